/*
 * Lets player wards soak up damage to building pieces with their stored energy, by patching three
 * game methods through Harmony. For each piece hit, the ApplyDamage prefix first collects the
 * enabled player wards covering the piece (Protects). It then reshapes the hit (Reshape) and
 * splits the energy cost among those wards, letting only what they don't cover reach the piece. A
 * hit with a known attacker is not drained at once. Its shares are gathered per attacker and frame
 * in a batch, and FlushSplashes later drains the wards and sends back any lightning or fire
 * retaliation. The Aoe patches give a piece hit by an ownerless area effect that effect's id as
 * attacker, so its hits are batched too.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using WardCores.Core;
using WardCores.Net;

namespace WardCores.Patches
{
    /// <summary>
    /// Absorbs damage on protected pieces with the player's wards' energy,
    /// before the piece takes anything.
    /// </summary>
    internal static class DamagePatch
    {
        /// <summary>
        /// Working lists for the current hit, refilled by Protects and read by index alongside each
        /// other: the ward at index i in Paying has its energy in Available[i], its charge percent
        /// in Charge[i] and its retaliation kind in Payback[i].
        /// </summary>
        private static readonly List<PrivateArea> Paying = new List<PrivateArea>();
        private static readonly List<float> Available = new List<float>();
        private static readonly List<float> Charge = new List<float>();
        private static readonly List<StrikeKind> Payback = new List<StrikeKind>();
        /// <summary>
        /// Per-kind scratch arrays indexed by (int)StrikeKind, filled by Retaliation.Returned for
        /// each splash hit before being handed to the batch.
        /// </summary>
        private static readonly float[] Returned = new float[Retaliation.Kinds];
        private static readonly bool[] Strikes = new bool[Retaliation.Kinds];
        private static readonly bool[] Full = new bool[Retaliation.Kinds];

        /// <summary>
        /// Collects splash shares keyed by attacker id and frame until FlushSplashes drains them.
        /// Closed is reused as the output list of TakeClosed.
        /// </summary>
        private static readonly SplashBatch<ZDOID, PrivateArea> Batch = new SplashBatch<ZDOID, PrivateArea>();
        private static readonly List<SplashBatch<ZDOID, PrivateArea>.Splash> Closed = new List<SplashBatch<ZDOID, PrivateArea>.Splash>();

        // While an ownerless Aoe hits, pieces it damages without an attacker are
        // attributed to the Aoe itself.
        private static ZDOID _ownerlessArea = ZDOID.None;

        /// <summary>
        /// Must run once at startup. Without the Aoe prefix and finalizer, _ownerlessArea stays
        /// None and PieceDamagePrefix changes nothing.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(WardAccess.ApplyDamage, prefix: new HarmonyMethod(typeof(DamagePatch), nameof(ApplyDamagePrefix)));
            harmony.Patch(WardAccess.AreaEffectHit,
                prefix: new HarmonyMethod(typeof(DamagePatch), nameof(AreaEffectHitPrefix)),
                finalizer: new HarmonyMethod(typeof(DamagePatch), nameof(AreaEffectHitFinalizer)));
            harmony.Patch(WardAccess.PieceDamage, prefix: new HarmonyMethod(typeof(DamagePatch), nameof(PieceDamagePrefix)));
        }

        private static void AreaEffectHitPrefix(Aoe __instance, Character ___m_owner, ZNetView ___m_nview)
        {
            // Only set when the Aoe has no owner and its own valid net view sits on the same
            // GameObject; otherwise any earlier value is replaced by None.
            _ownerlessArea = (___m_owner == null && ___m_nview != null && ___m_nview.IsValid() && ___m_nview.gameObject == __instance.gameObject)
                ? ___m_nview.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>
        /// A Harmony finalizer runs even if the hit throws, so the id never carries over to damage
        /// from other sources.
        /// </summary>
        private static void AreaEffectHitFinalizer() => _ownerlessArea = ZDOID.None;

        private static void PieceDamagePrefix(HitData hit)
        {
            // Only fills in a missing attacker, so a hit that already names one keeps it.
            if (!_ownerlessArea.IsNone() && hit != null && hit.m_attacker.IsNone())
            {
                hit.m_attacker = _ownerlessArea;
            }
        }

        /// <summary>
        /// Returning false skips the game's method and hands back __result. Returning true lets it
        /// run with the possibly lowered damage, since damage is passed by ref.
        /// </summary>
        private static bool ApplyDamagePrefix(WearNTear __instance, ref float damage, HitData hitData, ref bool __result)
        {
            // Damage without hit data passes unchanged.
            if (hitData == null || damage <= 0f || !Protects(__instance, hitData))
            {
                return true;
            }

            // Kept only so the log can show the damage before reshaping.
            float vanilla = damage;
            // Reshape also rewrites the per-type amounts in hitData, so the game's method sees the
            // reshaped hit whenever it still runs.
            damage = Reshape(hitData, __instance.m_damages, damage);
            if (damage <= 0.001f)
            {
                // Nothing is left after reshaping: the piece takes nothing and no ward pays.
                NumbersPatch.ShowPiece(hitData, 0f);
                __result = true;
                return false;
            }

            float factor = Settings.DamageToEnergyFactor.Value;
            float[] shares = new float[Paying.Count];
            // The split works in energy, so the remainder is divided by factor to get back to
            // damage. For example, damage 40 at factor 2 costs 80 energy; if 20 energy is left
            // over, 10 damage reaches the piece.
            float left = WardMath.SplitWithBleed(damage * factor, Available, Charge, Settings.BleedBelowPercent.Value, Settings.BleedMaxPercent.Value, shares) / factor;

            // A hit with an attacker, including one tagged by PieceDamagePrefix, is batched
            // instead of drained at once.
            bool splash = !hitData.m_attacker.IsNone();
            if (splash)
            {
                // One attack on many pieces must return no more than it dealt.
                Full[(int)StrikeKind.Lightning] = Settings.FullRetaliation.Value;
                Full[(int)StrikeKind.Fire] = Settings.MoltenFullRetaliation.Value;
                Retaliation.Returned(shares, Payback, Full, Returned, Strikes);
                // The shares join the attacker's batch for this frame; wards are drained only when
                // FlushSplashes takes that batch.
                Batch.Add(hitData.m_attacker, Time.frameCount, Paying, shares, Returned, Strikes);
            }

            for (int i = 0; i < Paying.Count; i++)
            {
                // A ward given no share neither pays nor flashes.
                if (shares[i] <= 0f)
                {
                    continue;
                }
                if (!splash)
                {
                    // Without an attacker there is nothing to batch or strike back at, so the ward
                    // pays at once.
                    Drain(Paying[i], shares[i]);
                }
                WardAccess.Flash(Paying[i]);
            }

            NumbersPatch.ShowPiece(hitData, left);

            if (Settings.LogAbsorb.Value)
            {
                Plugin.Log.LogInfo(Describe(__instance, vanilla, damage, left, shares, splash));
            }

            // Same 0.001 cutoff as after reshaping: a leftover this small skips the game's damage
            // entirely.
            if (left <= 0.001f)
            {
                __result = true;
                return false;
            }
            damage = left;
            return true;
        }

        /// Wards that protect the hit are added to Paying, with their available energy.
        /// A ward the attacking player has access to leaves Paying empty: the hit lands as usual.
        internal static bool Protects(WearNTear piece, HitData hit)
        {
            // The lists are static and shared by each hit, so they are cleared before every scan.
            Paying.Clear();
            Available.Clear();
            Charge.Clear();
            Payback.Clear();

            Vector3 position = piece.transform.position;
            Player attacker = hit.GetAttacker() as Player;
            // 0 means no player attacker; the access check below is then skipped.
            long attackerId = attacker != null ? attacker.GetPlayerID() : 0;
            long now = WardStore.Now();

            foreach (PrivateArea ward in WardAccess.AllAreas)
            {
                if (ward == null || !WardStore.IsPlayerWard(ward) || !WardAccess.IsEnabled(ward) || !WardAccess.IsInside(ward, position))
                {
                    continue;
                }
                ZDO zdo = WardStore.Zdo(ward);
                if (zdo == null)
                {
                    continue;
                }
                // A player with access hits the piece as always.
                if (attackerId != 0 && WardStore.HasAccess(ward, attackerId))
                {
                    // One ward granting access is enough to lift protection from every ward over
                    // the piece, however many were already collected.
                    Paying.Clear();
                    return false;
                }
                // Drained wards protect nothing until recharged.
                if (WardStore.IsDepleted(zdo) || !WardStore.TryGetMax(zdo, out float max))
                {
                    continue;
                }
                // Drains already sent but not yet settled are not available again.
                float available = WardStore.Energy(zdo, max, now) - WardRpc.PendingFor(zdo.m_uid);
                // Wards at or below Empty are left out, so a near-empty ward takes no share.
                if (available > WardStore.Empty)
                {
                    Paying.Add(ward);
                    Available.Add(available);
                    Charge.Add(WardStore.ChargePercent(available, max));
                    Payback.Add(WardStore.PaybackOf(ward));
                }
            }
            // Protects also fills Paying, Available, Charge and Payback, which ApplyDamagePrefix
            // and Describe read right after.
            return Paying.Count > 0;
        }

        /// Every damage type counts with weaknesses overruled to normal;
        /// chop and pickaxe count at ToolDamageFactor.
        private static float Reshape(HitData hit, HitData.DamageModifiers modifiers, float damage)
        {
            // damage starts as the game's total and each Adjust adds how much one type changed, so
            // the total follows the rewritten per-type amounts.
            float tools = Settings.ToolDamageFactor.Value;
            damage += Adjust(ref hit.m_damage.m_blunt, modifiers.m_blunt);
            damage += Adjust(ref hit.m_damage.m_slash, modifiers.m_slash);
            damage += Adjust(ref hit.m_damage.m_pierce, modifiers.m_pierce);
            damage += Adjust(ref hit.m_damage.m_chop, modifiers.m_chop, tools);
            damage += Adjust(ref hit.m_damage.m_pickaxe, modifiers.m_pickaxe, tools);
            damage += Adjust(ref hit.m_damage.m_fire, modifiers.m_fire);
            damage += Adjust(ref hit.m_damage.m_frost, modifiers.m_frost);
            damage += Adjust(ref hit.m_damage.m_lightning, modifiers.m_lightning);
            damage += Adjust(ref hit.m_damage.m_poison, modifiers.m_poison);
            damage += Adjust(ref hit.m_damage.m_spirit, modifiers.m_spirit);
            damage += Adjust(ref hit.m_damage.m_nonPlayer, modifiers.m_nonPlayer);
            // The total never goes below zero.
            return Mathf.Max(0f, damage);
        }

        /// Scales a type's dealt amount, returning how much the value changed by.
        private static float Adjust(ref float dealt, HitData.DamageModifier modifier, float scale = 1f)
        {
            // The scaled result replaces the dealt amount. For example, a result of 5 from a dealt
            // 10 returns -5, lowering the total by 5.
            float result = WardMath.Unweakened(dealt, WeaknessFactor(modifier)) * scale;
            float delta = result - dealt;
            dealt = result;
            return delta;
        }

        /// <summary>
        /// Any multiplier below 1 is raised to 1, so only modifiers above 1 reach Unweakened.
        /// </summary>
        private static float WeaknessFactor(HitData.DamageModifier modifier) =>
            Mathf.Max(1f, Modifiers.Multiplier(modifier));

        internal static void FlushSplashes()
        {
            // Skips the work when no batch is open.
            if (Batch.Open == 0)
            {
                return;
            }

            // Hands over the batches TakeClosed treats as finished at this frame.
            Batch.TakeClosed(Time.frameCount, Closed);
            foreach (SplashBatch<ZDOID, PrivateArea>.Splash splash in Closed)
            {
                foreach (KeyValuePair<PrivateArea, float> charge in splash.Charges())
                {
                    // A ward destroyed since the hit is left out; it has nothing to drain.
                    if (charge.Key != null && charge.Value > 0f)
                    {
                        Drain(charge.Key, charge.Value);
                    }
                }

                float factor = Settings.DamageToEnergyFactor.Value;
                if (splash.StrikesBack(StrikeKind.Lightning))
                {
                    WardStrike.Strike(splash.Attacker, Retaliation.StrikeDamage(splash.Returned(StrikeKind.Lightning), factor, Settings.RetaliationDamageFactor.Value));
                }
                if (splash.StrikesBack(StrikeKind.Fire))
                {
                    WardStrike.Burn(splash.Attacker, Retaliation.StrikeDamage(splash.Returned(StrikeKind.Fire), factor, Settings.MoltenRetaliationDamageFactor.Value));
                }

                if (Settings.LogAbsorb.Value)
                {
                    // Shows the average charged per hit; for example, a sum of 90 over 3 hits logs
                    // 30 (90 ÷ 3).
                    Plugin.Log.LogInfo($"{Plugin.Stamp()}Splash of {splash.Hits} hit(s): charged {Number(splash.Sum / splash.Hits)} ({Number(splash.Sum)} ÷ {splash.Hits})");
                }
            }
        }

        private static void Drain(PrivateArea ward, float amount)
        {
            // The drain is sent over RPC. Until it settles, Protects subtracts it through
            // WardRpc.PendingFor.
            WardRpc.SendDrain(ward, amount);
            NumbersPatch.ShowDrain(ward, amount);
        }

        private static string Describe(WearNTear piece, float vanilla, float damage, float left, float[] shares, bool splash)
        {
            StringBuilder text = new StringBuilder(Plugin.Stamp());
            text.Append("Absorbed ").Append(Number(damage - left)).Append(" of ").Append(Number(damage));
            // The vanilla figure is added only when reshaping changed the damage.
            if (Mathf.Abs(vanilla - damage) > 0.001f)
            {
                text.Append(" (vanilla ").Append(Number(vanilla)).Append(')');
            }
            text.Append(" on ").Append(Utils.GetPrefabName(piece.gameObject)).Append(", wards:");
            // Reads the same static lists Protects filled for this hit, so it must be called
            // before the next hit refills them.
            for (int i = 0; i < Paying.Count; i++)
            {
                text.Append(' ').Append(Utils.GetPrefabName(Paying[i].gameObject))
                    .Append('@').Append(Number(Available[i]))
                    .Append(" (").Append(Number(Charge[i])).Append("%) ")
                    .Append(splash ? "share " : "pays ").Append(Number(shares[i]));
            }
            return text.Append(", reaches piece: ").Append(Number(left)).ToString();
        }

        /// <summary>
        /// At most one decimal with a dot whatever the locale: 12.34 gives 12.3 and 5 gives 5.
        /// </summary>
        private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
