/*
 * Works out how much health a drain takes and splits it into per-tick pieces. Amount picks the
 * tightest of three limits, and Ticks spreads that total.
 */
using System;

namespace Rift.Boss.Skills {
    internal static class MistPatternDrainMath {
        internal static double Amount(
            double start,
            double end,
            double drainPercentOfSpan,
            double capPercentOfSpan,
            double alreadyDrained,
            double currentHp,
            double marginAboveEnd) {
            double span = Math.Max(0.0, start - end);
            double desired = span * Math.Max(0.0, drainPercentOfSpan);
            double cap = span * Math.Max(0.0, capPercentOfSpan) - Math.Max(0.0, alreadyDrained);
            double survivable = currentHp - (end + Math.Max(0.0, marginAboveEnd));
            // This is the smallest of the wanted amount, the remaining cap, and what keeps hp at
            // the margin above end, floored at 0. For example, start 1000, end 600, 25%, 50% with
            // 150 drained, hp 700 and margin 20 give 100, 50 and 80, so 50.
            return Math.Max(0.0, Math.Min(desired, Math.Min(cap, survivable)));
        }

        internal static double[] Ticks(double total, int count) {
            int n = Math.Max(1, count);
            double[] ticks = new double[n];
            double even = total / n;
            double sum = 0.0;
            for (int i = 0; i < n - 1; i++) {
                ticks[i] = even;
                sum += even;
            }
            // The last tick takes the remainder, so the ticks add back to total.
            ticks[n - 1] = total - sum;
            return ticks;
        }
    }
}
