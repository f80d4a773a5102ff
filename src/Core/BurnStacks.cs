using System.Collections.Generic;

namespace WardCores.Core
{
    // The burning stacks on a creature. Every hit keeps its own stack, burning its fire
    // evenly over its seconds; on a wet creature the seconds run out faster.
    internal sealed class BurnStacks
    {
        private readonly List<Stack> _stacks = new List<Stack>();

        internal int Count => _stacks.Count;

        // seconds of per-second fire from the stack added, the oldest stack dropping off
        // once maxStacks are reached (0 for no limit).
        internal void Add(float fire, float seconds, int maxStacks)
        {
            // Each pass where the cap is full removes the oldest stack and tries again. Zero or
            // negative fire or seconds add nothing. Example: with maxStacks 2 and two stacks
            // present, the first is dropped and the new one takes its place.
            for (; fire > 0f && seconds > 0f; _stacks.RemoveAt(0)) // oldest first
            {
                if (maxStacks > 0 && _stacks.Count >= maxStacks) continue;

                _stacks.Add(new Stack { PerSecond = fire / seconds, SecondsLeft = seconds });
                return;
            }
        }

        // The fire all the stacks amount to over this tick, dropping the expired ones.
        internal float Tick(float tickSeconds, float speed)
        {
            var fire = 0f;
            for (var i = _stacks.Count - 1; i >= 0; i--)
            {
                var stack = _stacks[i];
                // Speed shortens only the remaining time, not the rate. Example: 4 s left at wet
                // speed 6 burns for 4/6 s of a 1 s tick.
                fire += stack.PerSecond * System.Math.Min(tickSeconds, stack.SecondsLeft / speed);
                stack.SecondsLeft -= tickSeconds * speed;
                if (stack.SecondsLeft <= 0f) _stacks.RemoveAt(i);
            }
            return fire;
        }

        private sealed class Stack
        {
            internal float PerSecond;
            internal float SecondsLeft;
        }
    }
}
