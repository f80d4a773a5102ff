/*
 * Looks up non-public members of PrivateArea, WearNTear, Aoe, DamageText, ItemDrop.ItemData and
 * ObjectDB by reflection, once, in Resolve. Resolve caches the ward members it calls as typed
 * delegates, keeps the rest as MethodInfo fields, and returns one description for each member it
 * could not find or bind. An empty list means everything resolved. The thin wrappers below call
 * the cached delegates directly, so they may only be used after Resolve returned an empty list;
 * otherwise they hit a null delegate or field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WardCores.Core
{
    /// <summary>
    /// The ward's private surface, resolved once at startup. Whatever cannot be found is reported by name
    /// instead of leaving a half-initialized plugin.
    /// </summary>
    internal static class WardAccess
    {
        /// <summary>
        /// DeclaredOnly skips inherited members, so each lookup must name the type that declares
        /// the member; Instance and Static together let one flag set find either kind.
        /// </summary>
        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        private static FieldInfo _allAreas;
        /// <summary>
        /// These are open instance delegates: the PrivateArea comes first, so one delegate serves
        /// every ward without reflection on each call.
        /// </summary>
        private static Func<PrivateArea, bool> _isEnabled;
        private static Action<PrivateArea, bool> _setEnabled;
        private static Func<PrivateArea, long, bool> _isPermitted;
        private static Func<PrivateArea, Vector3, float, bool> _isInside;
        private static Action<PrivateArea, bool> _flashShield;

        /// <summary>
        /// Each stays null when its lookup fails, and that failure is already named in Resolve's
        /// list.
        /// </summary>
        internal static MethodInfo AreaAwake;
        internal static MethodInfo AreaUpdateStatus;
        internal static MethodInfo AreaGetHoverText;
        internal static MethodInfo AreaUseItem;
        internal static MethodInfo AreaInteract;
        internal static MethodInfo AreaToggleEnabled;
        internal static MethodInfo AreaTogglePermitted;

        internal static MethodInfo RpcDamage;
        internal static MethodInfo ApplyDamage;
        internal static MethodInfo PieceDamage;
        internal static MethodInfo AreaEffectHit;

        internal static MethodInfo ItemTooltip;
        internal static MethodInfo DamageNumber;
        internal static MethodInfo AddWorldText;

        internal static MethodInfo ObjectDbAwake;

        internal static List<string> Resolve()
        {
            // Every failed lookup or bind appends here rather than stopping, so one run reports
            // all gaps at once.
            var missing = new List<string>();
            var t = typeof(PrivateArea);

            _allAreas = t.GetField("m_allAreas", Any);
            // The field must exist, be a static List<PrivateArea>, or AllAreas would fail its cast
            // or need an instance.
            if (_allAreas == null || _allAreas.FieldType != typeof(List<PrivateArea>) || !_allAreas.IsStatic)
                missing.Add("PrivateArea.m_allAreas (static List<PrivateArea>)");

            // When Method returns null it has already reported the name, and Bind passes null
            // through silently, so each absent method is listed once.
            _isEnabled = Bind<Func<PrivateArea, bool>>(Method(t, "IsEnabled", missing), missing);
            _setEnabled = Bind<Action<PrivateArea, bool>>(Method(t, "SetEnabled", missing, typeof(bool)), missing);
            _isPermitted = Bind<Func<PrivateArea, long, bool>>(Method(t, "IsPermitted", missing, typeof(long)), missing);
            _isInside = Bind<Func<PrivateArea, Vector3, float, bool>>(
                Method(t, "IsInside", missing, typeof(Vector3), typeof(float)), missing);
            _flashShield = Bind<Action<PrivateArea, bool>>(Method(t, "FlashShield", missing, typeof(bool)), missing);

            AreaAwake = Method(t, "Awake", missing);
            AreaUpdateStatus = Method(t, "UpdateStatus", missing);
            AreaGetHoverText = Method(t, "GetHoverText", missing);
            AreaUseItem = Method(t, "UseItem", missing, typeof(Humanoid), typeof(ItemDrop.ItemData));
            AreaInteract = Method(t, "Interact", missing, typeof(Humanoid), typeof(bool), typeof(bool));
            AreaToggleEnabled = Method(t, "RPC_ToggleEnabled", missing, typeof(long), typeof(long));
            AreaTogglePermitted = Method(t, "RPC_TogglePermitted", missing, typeof(long), typeof(long), typeof(string));

            RpcDamage = Method(typeof(WearNTear), "RPC_Damage", missing, typeof(long), typeof(HitData));
            ApplyDamage = Method(typeof(WearNTear), "ApplyDamage", missing, typeof(float), typeof(HitData));
            PieceDamage = Method(typeof(WearNTear), "Damage", missing, typeof(HitData));
            AreaEffectHit = Method(typeof(Aoe), "OnHit", missing, typeof(Collider), typeof(Vector3));
            DamageNumber = Method(typeof(DamageText), "ShowText", missing,
                typeof(HitData.DamageModifier), typeof(Vector3), typeof(float), typeof(bool));
            AddWorldText = Method(typeof(DamageText), "AddInworldText", missing,
                typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(string), typeof(bool));
            ItemTooltip = Method(typeof(ItemDrop.ItemData), "GetTooltip", missing,
                typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool));

            ObjectDbAwake = Method(typeof(ObjectDB), "Awake", missing);
            return missing;
        }

        internal static List<PrivateArea> AllAreas => (List<PrivateArea>)_allAreas.GetValue(null);
        internal static bool IsEnabled(PrivateArea area) => _isEnabled(area);
        internal static void SetEnabled(PrivateArea area, bool enabled) => _setEnabled(area, enabled);
        internal static bool IsPermitted(PrivateArea area, long playerId) => _isPermitted(area, playerId);
        /// <summary>
        /// Always passes 0f for the float parameter.
        /// </summary>
        internal static bool IsInside(PrivateArea area, Vector3 point) => _isInside(area, point, 0f);
        internal static void Flash(PrivateArea area) => _flashShield(area, false);

        private static MethodInfo Method(Type type, string name, List<string> missing, params Type[] args)
        {
            // The parameter types must match exactly; with no args only a parameterless overload
            // matches, as for Awake.
            var method = type.GetMethod(name, Any, null, args, null);
            if (method == null)
            {
                var parts = new string[args.Length];
                for (int i = 0; i < args.Length; i++)
                    parts[i] = args[i].Name;
                // Example: a missing UseItem is reported as "PrivateArea.UseItem(Humanoid,
                // ItemData)", since Type.Name drops the enclosing type.
                missing.Add(type.Name + "." + name + "(" + string.Join(", ", parts) + ")");
            }
            return method;
        }

        /// <summary>Binds a resolved method to a delegate, reporting a signature that does not fit.</summary>
        private static T Bind<T>(MethodInfo method, List<string> missing) where T : class
        {
            if (method == null)
                return null;
            try
            {
                // CreateDelegate throws ArgumentException when the method's signature does not fit
                // T. The cast goes through object because a Delegate cannot be cast straight to a
                // type parameter constrained only to class.
                return (T)(object)Delegate.CreateDelegate(typeof(T), method);
            }
            catch (ArgumentException)
            {
                missing.Add(method.DeclaringType?.Name + "." + method.Name + " has an unexpected signature");
                return null;
            }
        }
    }
}
