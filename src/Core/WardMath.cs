using System;
using System.Collections.Generic;

namespace WardCores.Core
{
    /// <summary>
    /// The charge as stored on the ward: energy and fuel at the moment it was stored, and from when the
    /// recharge runs at the full rate again.
    /// </summary>
    internal readonly struct StoredCharge
    {
        /// <summary>
        /// Times are DateTime ticks; FullFromTicks may lie before StoredAtTicks, and At treats that
        /// as no cooldown left.
        /// </summary>
        internal StoredCharge(float energy, float fuel, long storedAtTicks, long fullFromTicks)
        {
            Energy = energy;
            Fuel = fuel;
            StoredAtTicks = storedAtTicks;
            FullFromTicks = fullFromTicks;
        }

        internal float Energy { get; }
        internal float Fuel { get; }
        internal long StoredAtTicks { get; }
        internal long FullFromTicks { get; }
    }

    /// <summary>Where a ward stands right now, and what its shield has left to give.</summary>
    internal readonly struct Charge
    {
        internal Charge(float energy, float fuel)
        {
            Energy = energy;
            Fuel = fuel;
        }

        internal float Energy { get; }
        internal float Fuel { get; }
    }

    /// <summary>
    /// The rates a ward recharges at, in percent of capacity per second, and the factor applied to them
    /// during the cooldown.
    /// </summary>
    internal readonly struct RechargeRule
    {
        internal RechargeRule(float basePercent, float fuelPercent, float cooldownFactor)
        {
            BasePercent = basePercent;
            FuelPercent = fuelPercent;
            CooldownFactor = cooldownFactor;
        }

        internal float BasePercent { get; }
        internal float FuelPercent { get; }
        internal float CooldownFactor { get; }
    }

    internal static class WardMath
    {
        /// <summary>
        /// Charge and fuel at nowTicks, walked through the cooldown and then the full-rate regime in order so
        /// each is computed from where the other left off.
        /// </summary>
        internal static Charge At(StoredCharge stored, long nowTicks, float max, RechargeRule rule)
        {
            // Negative stored values are treated as zero.
            double fuel = Math.Max(0d, stored.Fuel);
            // Without a capacity there is nothing to charge, and the fuel is returned unspent.
            if (max <= 0f)
                return new Charge(0f, (float)fuel);

            double energy = Math.Max(0d, stored.Energy);
            // Clamping to StoredAtTicks keeps the cooldown span from going negative.
            long fullFrom = Math.Max(stored.StoredAtTicks, stored.FullFromTicks);

            // Cooldown span: from storage until now or the end of the cooldown, whichever is
            // earlier, at the clamped factor.
            Advance(ref energy, ref fuel, Seconds(Math.Min(nowTicks, fullFrom) - stored.StoredAtTicks),
                Clamp01(rule.CooldownFactor), max, rule);
            // Full-rate span: only the part of now past the cooldown; Seconds turns a negative
            // span into zero.
            Advance(ref energy, ref fuel, Seconds(nowTicks - fullFrom), 1d, max, rule);

            // Energy is capped at max here as well, since Advance may overshoot with only base
            // rate remaining.
            return new Charge((float)Math.Min(max, energy), (float)fuel);
        }

        private static void Advance(ref double energy, ref double fuel, double seconds, double factor, float max, RechargeRule rule)
        {
            // A zero factor freezes both energy and fuel for the span, so no fuel burns during a
            // fully stopped cooldown.
            if (seconds <= 0d || factor <= 0d || energy >= max)
                return;

            if (fuel > 0d && rule.FuelPercent > 0f)
            {
                double fueledRate = Gain(max, rule.BasePercent + rule.FuelPercent, factor, 1d);
                // Fuel is counted in seconds, and one second of fueled recharge burns one second
                // of fuel, regardless of factor.
                double fueledSeconds = Math.Min(seconds, fuel);
                double reach = (max - energy) / fueledRate;
                // If max is reached while fuel lasts, only the time actually needed is burnt, and
                // the rest of the fuel stays.
                if (reach <= fueledSeconds)
                {
                    energy = max;
                    fuel -= reach;
                    return;
                }

                energy += Gain(max, rule.BasePercent + rule.FuelPercent, factor, fueledSeconds);
                fuel -= fueledSeconds;
                seconds -= fueledSeconds;
            }
            // Whatever time is left runs at the base rate alone; the caller caps any overshoot
            // past max.
            energy += Gain(max, rule.BasePercent, factor, seconds);
        }

        private static double Gain(float max, float percentPerSecond, double factor, double seconds)
        {
            // Example: max 200, 5 % per second, factor 0.5 over 4 s gives 200·5·0.5·4/100 = 20.
            return (double)max * percentPerSecond * factor * seconds / 100.0;
        }

        private static double Seconds(long ticks)
        {
            // Negative spans count as zero.
            return Math.Max(0L, ticks) / (double)TimeSpan.TicksPerSecond;
        }

        private static double Clamp01(float value)
        {
            return Math.Min(1.0, Math.Max(0.0, value));
        }

        internal static bool HasReached(float energy, float max, float percent)
        {
            // Compares in percent without dividing, so a zero max is rejected before any division;
            // 50 of 200 reaches 25 %.
            return max > 0f && energy * 100.0 >= max * (double)percent;
        }

        /// <summary>The raw damage an attack dealt back out of a ward's weakness factor (> 1 takes extra damage).</summary>
        internal static float Unweakened(float dealt, float weaknessFactor)
        {
            // Example: 30 dealt with factor 1.5 gives 20 raw; factors at or below 1 are left as
            // is.
            return weaknessFactor > 1f ? dealt / weaknessFactor : dealt;
        }

        /// <summary>
        /// How long until the ward reaches the reactivation threshold again, or positive infinity when
        /// recharging never gets there. Walks the same regimes At does, so the estimate is the recharge
        /// itself run forward.
        /// </summary>
        internal static double SecondsUntil(StoredCharge stored, long nowTicks, float max, RechargeRule rule, float percent)
        {
            if (max <= 0f)
                return double.PositiveInfinity;

            Charge now = At(stored, nowTicks, max, rule);
            if (HasReached(now.Energy, max, percent))
                return 0d;

            double energy = now.Energy;
            double fuel = now.Fuel;
            double elapsed = 0d;

            // The cooldown left from now on, which is zero or less once it has passed, and then
            // Reach skips it.
            double cooldown = Seconds(Math.Max(stored.StoredAtTicks, stored.FullFromTicks) - nowTicks);
            bool reached = Reach(ref energy, ref fuel, ref elapsed, cooldown, Clamp01(rule.CooldownFactor), max, rule, percent)
                || Reach(ref energy, ref fuel, ref elapsed, double.PositiveInfinity, 1.0, max, rule, percent);
            return reached ? elapsed : double.PositiveInfinity;
        }

        private static bool Reach(ref double energy, ref double fuel, ref double elapsed, double seconds,
            double factor, float max, RechargeRule rule, float percent)
        {
            // An empty span yields no progress and is not counted as elapsed time.
            if (seconds <= 0d)
                return false;

            if (factor > 0d && fuel > 0d && rule.FuelPercent > 0f)
            {
                double fueledSeconds = Math.Min(seconds, fuel);
                double reach = SecondsToReach(energy, max, percent, rule.BasePercent + rule.FuelPercent, factor);
                if (reach <= fueledSeconds)
                {
                    elapsed += reach;
                    return true;
                }
                energy += Gain(max, rule.BasePercent + rule.FuelPercent, factor, fueledSeconds);
                fuel -= fueledSeconds;
                seconds -= fueledSeconds;
                elapsed += fueledSeconds;
            }

            if (factor > 0d && rule.BasePercent > 0f)
            {
                double reach = SecondsToReach(energy, max, percent, rule.BasePercent, factor);
                if (reach <= seconds)
                {
                    elapsed += reach;
                    return true;
                }
                energy += Gain(max, rule.BasePercent, factor, seconds);
            }
            // A span that does not reach the threshold still counts in full toward elapsed,
            // including a zero-factor cooldown.
            elapsed += seconds;
            return false;
        }

        private static double SecondsToReach(double energy, float max, float percent, float percentPerSecond, double factor)
        {
            // Example: energy 20 of max 200 toward 50 % at 5 %/s, factor 1: (10000−2000)/1000 = 8
            // s.
            return (max * (double)percent - energy * 100.0) / ((double)max * percentPerSecond * factor);
        }

        /// <summary>
        /// Splits a cost as evenly as the wards' available charge allows: a ward that cannot cover its share
        /// gives all it has and the rest spreads over the others. Whatever no ward can cover is returned.
        /// shares needs one slot per ward.
        /// </summary>
        internal static float Split(float cost, IReadOnlyList<float> available, float[] shares)
        {
            int count = available.Count;
            // Checked before clearing, so a mismatched array is left untouched.
            if (shares.Length != count)
                throw new ArgumentException("shares must have one slot per ward", nameof(shares));

            Array.Clear(shares, 0, count);
            if (cost <= 0f)
                return 0f;

            float[] pool = new float[count];
            int[] order = new int[count];
            for (int i = 0; i < count; i++)
            {
                pool[i] = Math.Max(0f, available[i]);
                order[i] = i;
            }
            // Sorting by available charge ascending lets the poorest wards settle first, so each
            // later ward's even share already includes what the earlier ones could not give.
            Array.Sort(pool, order);

            double remaining = cost;
            for (int i = 0; i < count && remaining > 0d; i++)
            {
                // Example: cost 30 across 2, 10, 50 gives 2, then 10, then 18, with nothing left
                // over.
                double take = Math.Min(pool[i], remaining / (count - i));
                shares[order[i]] = (float)take;
                remaining -= take;
            }
            // Positive only when the wards together hold less than the cost.
            return (float)Math.Max(0d, remaining);
        }

        /// <summary>
        /// How much of a ward's cost-share it actually takes, given its charge: 1.0 from the threshold up,
        /// easing to (1 - maxPercent/100) at empty — the share a low ward declines falls to the others.
        /// </summary>
        internal static float Holds(float chargePercent, float bleedBelowPercent, float bleedMaxPercent)
        {
            // A zero or negative threshold turns the bleed off entirely.
            if (bleedBelowPercent <= 0f || chargePercent >= bleedBelowPercent)
                return 1f;

            // Example: threshold 20, max 50, charge 10: empty 0.5, so the ward holds 1 − 0.5·0.5 =
            // 0.75.
            float max = Math.Min(100f, Math.Max(0f, bleedMaxPercent)) / 100f;
            float empty = 1f - Math.Max(0f, chargePercent) / bleedBelowPercent;
            return 1f - max * empty;
        }

        /// <summary>
        /// Split with the charge bleed applied: wards below the threshold take a thinned even share, and what
        /// they decline spreads over the wards that hold.
        /// </summary>
        internal static float SplitWithBleed(float cost, IReadOnlyList<float> available,
            IReadOnlyList<float> chargePercent, float bleedBelowPercent, float bleedMaxPercent, float[] shares)
        {
            int count = available.Count;
            if (chargePercent.Count != count)
                throw new ArgumentException("chargePercent must have one entry per ward", nameof(chargePercent));

            // Common case: no ward below the threshold, so the cost splits as if none were bleeding.
            var holdingIdx = new List<int>(count);
            var holdingAvail = new List<float>(count);
            for (int i = 0; i < count; i++)
            {
                // A ward is treated as holding only when it takes its full share; anything less
                // marks it as bleeding.
                if (Holds(chargePercent[i], bleedBelowPercent, bleedMaxPercent) >= 1f)
                {
                    holdingIdx.Add(i);
                    holdingAvail.Add(available[i]);
                }
            }
            if (holdingIdx.Count == count)
                return Split(cost, available, shares);

            if (shares.Length != count)
                throw new ArgumentException("shares must have one slot per ward", nameof(shares));

            Array.Clear(shares, 0, count);
            if (cost <= 0f)
                return 0f;

            // An even share, thinned where a ward's charge is low; what the thinned wards decline then
            // spreads over those that hold.
            double even = (double)cost / count;
            double released = 0d;
            for (int i = 0; i < count; i++)
            {
                float hold = Holds(chargePercent[i], bleedBelowPercent, bleedMaxPercent);
                if (hold < 1f)
                {
                    // A bleeding ward gives the thinned share, further capped by its charge; any
                    // shortfall is added to the released amount.
                    double take = Math.Min(hold * even, Math.Max(0f, available[i]));
                    shares[i] = (float)take;
                    released += even - take;
                }
            }
            if (holdingIdx.Count == 0)
                return (float)released;

            var redistributed = new float[holdingIdx.Count];
            // The holding wards split their own even shares plus everything released, again sorted
            // by their available charge.
            float unabsorbed = Split((float)(even * holdingIdx.Count + released), holdingAvail, redistributed);
            for (int i = 0; i < holdingIdx.Count; i++)
                shares[holdingIdx[i]] = redistributed[i];
            return unabsorbed;
        }
    }
}
