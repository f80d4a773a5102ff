using System.Collections.Generic;

namespace WardCores.Core
{
    // The numbers Frostcore needs, with no game classes.
    internal static class Frostcore
    {
        internal const string Prefab = "FrostCore";
        internal const float DefaultSlowPercent = 60f;
        internal const float DefaultStepPercent = 5f;

        // One step at a time: inside the ward the level climbs towards its ceiling
        // (maxPercent scaled by the frost resistance, at most 100), outside it falls
        // back towards 0.
        internal static float NextLevel(float level, bool inside, float stepPercent, float maxPercent,
            float resistance)
        {
            // Resistance here is a damage multiplier, so weak creatures climb faster. Example:
            // step 5 on a weak creature (1.5) gives 7.5 per poll, with a ceiling of 60 × 1.5 = 90.
            var step = stepPercent * resistance;
            return inside
                ? System.Math.Min(level + step, System.Math.Min(maxPercent * resistance, 100f))
                : System.Math.Max(level - step, 0f);
        }

        // The level as a fraction of maxPercent, at most 1.
        internal static float LookScale(float level, float maxPercent) =>
            maxPercent <= 0f ? 0f : System.Math.Min(level / maxPercent, 1f);
    }

    // Liquid frost damages a creature by a share of its own maximum health.
    internal static class LiquidFrost
    {
        internal const string Prefab = "FrozenFuel";
        internal const float DefaultDamagePercent = 1f;
        internal const float DefaultEnergyPerDamage = 0.5f;

        // percent of the creature's maximum health: 1 is one percent, 5 five.
        internal static float Damage(float maxHealth, float percent) => maxHealth * percent / 100f;

        // The energy each ward pays for the dealt damage, shared equally between the wards.
        internal static float CostPerWard(float dealt, float energyPerDamage, int wards) =>
            wards <= 0 ? 0f : dealt * energyPerDamage / wards;
    }

    // Molten core burns; the burning ticks once a second until its stacks run out.
    internal static class MoltenCore
    {
        internal const string Prefab = "MoltenCore";
        internal const float DefaultBurnSeconds = 8f;
        internal const int DefaultMaxStacks = 0;
        internal const float WetSpeed = 6f;

        internal const int OrangeVariant = 0;
        internal const float FlameGrowthPerStack = 0.1f;
        internal const float MaxFlameScale = 2f;

        // The first stack starts the flames at their game size; every further stack grows
        // them by 10 %, up to twice that size.
        internal static float FlameScale(int stacks) => System.Math.Min(1f + FlameGrowthPerStack * System.Math.Max(0, stacks - 1), MaxFlameScale);
    }

    // A share to each of three places.
    internal static class Retaliation
    {
        internal const int Kinds = 3;
        internal const float DefaultFactor = 0.5f;
        internal const bool DefaultFull = true;

        // Shares of kind 0 are the cost; the shares of every other kind are returned per
        // kind. Where full is set, a kind also gets its proportional part of the cost.
        internal static void Returned(IReadOnlyList<float> shares, IReadOnlyList<StrikeKind> kinds,
            IReadOnlyList<bool> full, float[] returned, bool[] strikes)
        {
            for (var i = 0; i < Kinds; i++)
            {
                returned[i] = 0f;
                strikes[i] = false;
            }

            var totalAsCost = 0f;
            var totalAsCharge = 0f;
            for (var i = 0; i < shares.Count; i++)
            {
                var kind = (int)kinds[i];
                if (kinds[i] == StrikeKind.None) { totalAsCost += shares[i]; continue; }
                // Non-positive shares of a returning kind neither return energy nor draw a strike.
                if (shares[i] <= 0f) continue;

                strikes[kind] = true;
                returned[kind] += shares[i];
                totalAsCharge += shares[i];
            }
            if (totalAsCost <= 0f || totalAsCharge <= 0f) return;

            for (var kind = 1; kind < Kinds; kind++)
                if (strikes[kind] && full[kind]) returned[kind] += totalAsCost * returned[kind] / totalAsCharge;
        }

        // The damage a strike deals for the energy it returns. A strike that drained
        // nothing deals none.
        internal static float StrikeDamage(float energy, float damageToEnergyFactor, float retaliationFactor) =>
            damageToEnergyFactor <= 0f ? 0f : energy / damageToEnergyFactor * retaliationFactor;
    }

    // One hit that meets several wards is one splash, collected per attacker and frame.
    internal sealed class SplashBatch<TAttacker, TWard>
    {
        /// <summary>
        /// Keying by frame keeps hits from different frames in separate splashes, even from the
        /// same attacker.
        /// </summary>
        private readonly Dictionary<(TAttacker attacker, int frame), Splash> _open = new Dictionary<(TAttacker, int), Splash>();

        // Keys of the splashes being closed, removed once the enumeration is over.
        private readonly List<(TAttacker attacker, int frame)> _closing = new List<(TAttacker, int)>();

        internal void Add(TAttacker attacker, int frame, IReadOnlyList<TWard> wards, float[] shares,
            float[] returned = null, bool[] strikes = null)
        {
            var key = (attacker, frame);
            if (!_open.TryGetValue(key, out var splash))
            {
                splash = new Splash(attacker);
                _open.Add(key, splash);
            }
            splash.Add(wards, shares, returned, strikes);
        }

        // Moves every splash from an earlier frame into closed.
        internal void TakeClosed(int frame, List<Splash> closed)
        {
            closed.Clear();
            _closing.Clear();
            // Keys are gathered first, because removing from the dictionary while it is being
            // enumerated would throw.
            foreach (var pair in _open)
            {
                // Splashes of the current frame stay open, since more hits may still arrive in it.
                if (pair.Key.frame >= frame) continue;
                _closing.Add(pair.Key);
                closed.Add(pair.Value);
            }
            foreach (var key in _closing) _open.Remove(key);
        }

        internal int Open => _open.Count;

        internal sealed class Splash
        {
            private readonly Dictionary<TWard, float> _shares = new Dictionary<TWard, float>();
            private readonly float[] _returned = new float[Retaliation.Kinds];
            private readonly bool[] _strikes = new bool[Retaliation.Kinds];

            internal Splash(TAttacker attacker)
            {
                Attacker = attacker;
            }

            internal TAttacker Attacker { get; }

            internal int Hits { get; private set; }
            internal float Sum { get; private set; }

            // Whether any of its hits drew a strike of this kind.
            internal bool StrikesBack(StrikeKind kind) => _strikes[(int)kind];

            /// <summary>
            /// The sum over the splash's hits becomes a mean per hit.
            /// </summary>
            internal float Returned(StrikeKind kind) => Hits > 0 ? _returned[(int)kind] / Hits : 0f;

            // Each ward once, at its mean share over the splash.
            internal IEnumerable<KeyValuePair<TWard, float>> Charges()
            {
                foreach (var pair in _shares)
                    yield return new KeyValuePair<TWard, float>(pair.Key, pair.Value / Hits);
            }

            internal void Add(IReadOnlyList<TWard> wards, float[] shares, float[] returned, bool[] strikes)
            {
                Hits++;
                // When returned is given, strikes must be given too.
                for (var kind = 0; returned != null && kind < Retaliation.Kinds; kind++)
                {
                    if (!strikes[kind]) continue;
                    _strikes[kind] = true;
                    _returned[kind] += returned[kind];
                }
                for (var i = 0; i < wards.Count; i++)
                {
                    _shares.TryGetValue(wards[i], out var sum);
                    // shares must hold at least one entry per ward; a ward met twice in a hit is
                    // counted twice.
                    _shares[wards[i]] = sum + shares[i];
                    Sum += shares[i];
                }
            }
        }
    }
}
