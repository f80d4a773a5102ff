/*
 * Adjusts floating damage numbers around wards. While the game's piece damage RPC handles a hit
 * that a ward protects, the game's own number at that hit point is suppressed, leaving ShowPiece
 * to show what actually reached the piece. Freeze payments are gathered per ward by AddPayment and
 * shown by FlushPayments as one energy number each second. The world text postfix turns on rich
 * text for those numbers so their tint shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using WardCores.Core;

namespace WardCores.Patches
{
    internal static class NumbersPatch
    {
        // One tint tag marks the drain numbers, so they can be told apart from the game's own.
        private static readonly string DrainTag = Palette.Tag(Palette.Energy);
        private const string EnergySymbol = "⚡";
        private const float PaymentSeconds = 1f;

        internal static void Apply(Harmony harmony)
        {
            // The finalizer clears the protected hit after the damage RPC whether it returns or
            // throws, so a stale hit cannot hide later numbers.
            harmony.Patch(WardAccess.RpcDamage,
                prefix: new HarmonyMethod(typeof(NumbersPatch), nameof(RpcDamagePrefix)),
                finalizer: new HarmonyMethod(typeof(NumbersPatch), nameof(RpcDamageFinalizer)));
            harmony.Patch(WardAccess.DamageNumber,
                prefix: new HarmonyMethod(typeof(NumbersPatch), nameof(DamageNumberPrefix)));
            harmony.Patch(WardAccess.AddWorldText,
                postfix: new HarmonyMethod(typeof(NumbersPatch), nameof(AddWorldTextPostfix)));
        }

        // The hit being handled by the piece's damage RPC, when a ward protects that piece.
        private static HitData _protectedHit;
        private static float _paymentTimer;

        internal static void ShowPiece(HitData hit, float reaches)
        {
            if (DamageText.instance == null) return;

            // Nothing reached the piece: the strike was absorbed whole.
            bool absorbed = reaches <= 0.001f;
            DamageText.instance.ShowText(
                absorbed ? DamageText.TextType.Immune : DamageText.TextType.Normal,
                hit.m_point, absorbed ? 0f : reaches);
        }

        internal static void ShowDrain(PrivateArea ward, float amount)
        {
            if (DamageText.instance == null || ward == null) return;

            // Placed at least 1.5 above the ward's position, higher when its hover offset is
            // larger.
            Vector3 at = ward.transform.position +
                         Vector3.up * Mathf.Max(1.5f, ward.m_hoverOffset);
            string number = amount.ToString("0.#", CultureInfo.InvariantCulture);
            DamageText.instance.ShowText(
                DamageText.TextType.Bonus, at, Palette.Paint(Palette.Energy, EnergySymbol + number));
        }

        internal static void AddPayment(PrivateArea ward, float amount)
        {
            Payments.TryGetValue(ward, out float owed);
            Payments[ward] = owed + amount;
        }

        private static readonly Dictionary<PrivateArea, float> Payments = new Dictionary<PrivateArea, float>();

        // Every drained freeze bite on its own would be a screenful of tiny numbers,
        // so one number comes out per ward per second, worth the sum of its bites.
        internal static void FlushPayments(float dt)
        {
            _paymentTimer += dt;
            if (_paymentTimer < PaymentSeconds) return;
            // Reset to zero rather than reduced, so a long frame does not trigger catch-up
            // flushes.
            _paymentTimer = 0f;
            // Two bites of 0.4 and 0.3 on one ward within the same second come out as a single
            // 0.7.
            foreach (KeyValuePair<PrivateArea, float> paid in Payments)
                ShowDrain(paid.Key, paid.Value);
            Payments.Clear();
        }

        private static void AddWorldTextPostfix(DamageText __instance)
        {
            var texts = __instance.transform;
            if (texts.childCount == 0) return;
            // The newest text is taken to be the last child of the DamageText transform.
            var root = texts.GetChild(texts.childCount - 1);
            var number = root.GetComponent<TMP_Text>();
            if (number != null && number.text != null && number.text.StartsWith(DrainTag, StringComparison.Ordinal))
                number.richText = true;
        }

        private static void RpcDamagePrefix(WearNTear __instance, HitData hit)
        {
            var nview = __instance.GetComponent<ZNetView>();
            // Set only on the owner of a valid piece when DamagePatch.Protects accepts this hit;
            // every other case clears it.
            _protectedHit = hit != null && nview != null && nview.IsValid() && nview.IsOwner() &&
                DamagePatch.Protects(__instance, hit)
                ? hit
                : null;
        }

        private static void RpcDamageFinalizer() => _protectedHit = null;

        private static bool DamageNumberPrefix(Vector3 pos, float dmg) =>
            _protectedHit == null || dmg <= 0f || pos != _protectedHit.m_point;
    }
}
