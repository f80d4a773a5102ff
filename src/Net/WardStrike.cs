/*
 * Both entry points resolve the attacker through Target and do nothing when it is gone. Strike
 * applies lightning damage and an optional stagger through Character.Damage. Burn adds the
 * MoltenBurn status with the fire amount. Each logs the result when LogAbsorb is on.
 */
using System.Globalization;
using UnityEngine;
using WardCores.Effects;

namespace WardCores.Net
{
    // Strikes and burns a ward's attacker, found by its id in this scene; the strike
    // also plays a lightning effect where it lands.
    internal static class WardStrike
    {
        private const string StrikeEffect = "fx_chainlightning_hit";
        /// <summary>
        /// Used as the hit's stagger multiplier when the attacker is to be staggered; otherwise 1
        /// leaves it unscaled.
        /// </summary>
        private const float GuaranteedStagger = 100f;
        private static bool _effectMissingLogged;

        internal static void Strike(ZDOID attacker, float damage)
        {
            var target = Target(attacker);
            if (target == null) return;

            bool stagger = Settings.StaggerAttackers.Value && Staggerable(target);
            // A hit is still sent with zero damage when it would stagger, so the stagger alone
            // lands.
            if (damage <= 0f && !stagger) return;

            var hit = Hit(target);
            hit.m_staggerMultiplier = stagger ? GuaranteedStagger : 1f;
            hit.m_damage.m_lightning = damage;
            target.Damage(hit);
            // The effect is spawned with Object.Instantiate on this machine only, at the hit
            // point.
            PlayEffect(hit.m_point);
            Log("Strike", target, damage, "lightning");
        }

        internal static void Burn(ZDOID attacker, float fire)
        {
            // Fire at or below zero skips the scene lookup and adds nothing.
            var target = fire > 0f ? Target(attacker) : null;
            if (target == null) return;

            target.GetSEMan().AddStatusEffect(MoltenBurn.Hash, true, 0, fire);
            Log("Burn", target, fire, "fire");
        }

        // Null unless the attacker is in this scene and still alive.
        private static Character Target(ZDOID attacker)
        {
            if (attacker.IsNone() || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(attacker);
            var target = go != null ? go.GetComponent<Character>() : null;
            if (target == null || target.IsDead()) return null;
            return target;
        }

        private static HitData Hit(Character target)
        {
            return new HitData { m_point = target.GetCenterPoint(), m_dir = Vector3.down, m_hitType = HitData.HitType.Undefined };
        }

        private static void Log(string what, Character target, float damage, string type)
        {
            if (Settings.LogAbsorb.Value)
                Plugin.Log.LogInfo(Plugin.Stamp() + what + " " + Localization.instance.Localize(target.m_name) +
                    " for " + damage.ToString("0.#", CultureInfo.InvariantCulture) + " " + type);
        }

        /// <summary>
        /// Players always qualify; other characters only qualify with a positive stagger damage
        /// factor.
        /// </summary>
        private static bool Staggerable(Character target) =>
            target.IsPlayer() || target.m_staggerDamageFactor > 0f;

        private static void PlayEffect(Vector3 position)
        {
            var prefab = ZNetScene.instance.GetPrefab(StrikeEffect);
            if (prefab != null)
            {
                Object.Instantiate(prefab, position, Quaternion.identity);
                return;
            }
            // The warning is written only for the first strike that finds no prefab; later ones
            // stay silent.
            if (!_effectMissingLogged)
            {
                _effectMissingLogged = true;
                Plugin.Log.LogWarning("[Thunder] The game has no effect '" + StrikeEffect + "'; strikes land without it");
            }
        }
    }
}
