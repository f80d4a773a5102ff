/*
 * Slows a character in proportion to a frost buildup. While the character stands in a freezing
 * aura, it also deals frost damage that the wards causing it pay for. Setup reads the frost
 * resistance once and steps at once; UpdateStatusEffect then steps once per StepSeconds of
 * accumulated time. Each Step recomputes _inside and _level, rescales the start effects, and calls
 * Freeze only when inside.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using WardCores.Core;
using WardCores.Net;

namespace WardCores.Effects
{
    // One buildup per character, stepped once a second while the effect lasts.
    internal sealed class Chilled : StatusEffect
    {
        internal const string Name = "WardCores_Chilled";
        internal static readonly int Hash = Name.GetStableHashCode();
        /// <summary>
        /// Static, so every Chilled instance shares it; Freeze passes it to FrostAura.Freezing and
        /// then reads it right away for the ward count and the payments.
        /// </summary>
        private static readonly List<PrivateArea> Freezing = new List<PrivateArea>();

        private const float StepSeconds = 1f;

        private float _level;
        private float _resistance;
        private float _timer;
        private bool _inside;
        private EffectSize _look;

        public override void Setup(Character character)
        {
            // Before Setup, which already builds the looks.
            _look = new EffectSize();
            base.Setup(character);
            // Read only here, so a change to the character's frost modifiers while the effect runs
            // is not picked up.
            _resistance = Modifiers.Multiplier(character.GetDamageModifiers().m_frost);
            _level = 0f;
            _timer = 0f;
            // Stepping now applies the first slow and look straight away instead of after the
            // first second.
            Step();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _timer += dt;
            if (_timer < StepSeconds) return;
            // Subtracting keeps the remainder, so 0.7 + 0.5 gives 1.2, one step, and 0.2 carried
            // over; at most one step runs per frame.
            _timer -= StepSeconds;
            Step();
        }

        // Done once the buildup is gone and the character is outside the aura or immune to frost.
        public override bool IsDone() => _level <= 0f && (!_inside || _resistance <= 0f);

        /// <summary>
        /// _level is a percentage of base speed: base 4 at level 25 takes 1 off, and Max keeps the
        /// result from going negative.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) =>
            speed = Mathf.Max(0f, speed - baseSpeed * _level / 100f);

        private void Step()
        {
            _inside = FrostAura.Chills(m_character);
            float next = Frostcore.NextLevel(_level, _inside, Settings.FrostSlowStepPercent.Value,
                Settings.FrostSlowPercent.Value, _resistance);
            if (Settings.LogAbsorb.Value && !Mathf.Approximately(next, _level))
                Plugin.Log.LogInfo(Plugin.Stamp() + "Chill " + Localization.instance.Localize(m_character.m_name) +
                    " to " + next.ToString("0.#", CultureInfo.InvariantCulture) + " %");
            _level = next;
            _look.Apply(m_startEffectInstances, Frostcore.LookScale(_level, Settings.FrostSlowPercent.Value));
            if (_inside) Freeze();
        }

        private void Freeze()
        {
            FrostAura.Freezing(m_character, Freezing);
            if (Freezing.Count == 0) return;

            var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Freezing };
            hit.m_damage.m_frost = LiquidFrost.Damage(m_character.GetMaxHealth(), Settings.LiquidFrostDamagePercent.Value);
            Mitigation.Apply(m_character, hit);
            // Mitigation can bring the frost down to nothing, in which case no damage is applied
            // and no ward pays.
            if (hit.m_damage.m_frost <= 0f) return;

            float before = m_character.GetHealth();
            m_character.ApplyDamage(hit, true, false);
            // Measured from health with health clamped at zero, so overkill is not billed: 3
            // health left and a 10 frost hit count as 3.
            float dealt = before - Mathf.Max(0f, m_character.GetHealth());
            if (dealt <= 0f) return;

            // The cost comes from what was actually dealt and the ward count, and every ward in
            // the list is sent that same amount.
            float cost = LiquidFrost.CostPerWard(dealt, Settings.LiquidFrostEnergyPerDamage.Value, Freezing.Count);
            foreach (var ward in Freezing) WardRpc.SendPay(ward, cost);
            if (Settings.LogAbsorb.Value)
                Plugin.Log.LogInfo(Plugin.Stamp() + "Freeze " + Localization.instance.Localize(m_character.m_name) +
                    " for " + dealt.ToString("0.##", CultureInfo.InvariantCulture) + " frost, " +
                    Freezing.Count + " ward(s) pay " +
                    cost.ToString("0.##", CultureInfo.InvariantCulture) + " each");
        }
    }
}
