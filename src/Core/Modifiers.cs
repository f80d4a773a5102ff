/*
 * Maps a hit's damage modifier to the factor it scales damage by. Resistances shrink it to 0.75,
 * 0.5 or 0.25, weaknesses grow it to 1.25, 1.5 or 2, and Immune and Ignore zero it. Any other
 * value leaves it at 1; FrostAura reads 0 as immune to frost.
 */
namespace WardCores.Core
{
    // The factor a damage modifier applies to damage.
    internal static class Modifiers
    {
        internal static float Multiplier(HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2f;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore:
                    return 0f;
                default: return 1f;
            }
        }
    }
}
