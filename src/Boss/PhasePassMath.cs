/*
 * Plans HP steps between phase thresholds as fractions of max health. Next finds the nearest valid
 * thresholds below and above the current HP, splits that gap into thirds, and returns the next
 * step goal. When the next step is the last one, the goal is just under the lower threshold.
 * StartsNewAct tells whether a goal reaches any unfired threshold.
 */
using System.Collections.Generic;

namespace Rift.Boss
{
    internal static class PhasePassMath
    {
        /// <summary>
        /// A goal at 0.99 of the lower threshold lies strictly below it, so reaching the goal
        /// passes the threshold.
        /// </summary>
        internal const double CrossFactor = 0.99;

        internal static bool StartsNewAct(IEnumerable<double> unfiredThresholds, double goal)
        {
            foreach (var threshold in unfiredThresholds)
                if (goal <= threshold) return true;
            return false;
        }

        internal static bool Next(double hp, IEnumerable<double> thresholds, out double goal, out bool crosses)
        {
            double below = 0.0;
            double above = 1.0;
            foreach (var threshold in thresholds)
            {
                // Thresholds at or outside 0 and 1 are ignored. With no threshold below HP, below
                // stays 0, the goal becomes 0 and Next returns false.
                if (threshold <= 0.0 || threshold >= 1.0) continue;
                if (threshold < hp - 0.0001)
                {
                    if (threshold > below) below = threshold;
                }
                else if (threshold < above) above = threshold;
            }
            double step = (above - below) / 3.0;
            // Example: hp 0.9, thresholds {0.75, 0.5}. below is 0.75, above is 1, and step is
            // 0.0833. ceil(1.8 - 0.01) = 2 gives goal 0.8333. At hp 0.8333, ceil(0.99) = 1 crosses
            // and gives goal 0.7425. The -0.01 absorbs rounding right on a step.
            int steps = (int)System.Math.Ceiling((hp - below) / step - 0.01);
            crosses = steps <= 1;
            goal = crosses ? below * CrossFactor : below + (steps - 1) * step;
            return goal > 0.0 && goal < hp;
        }
    }
}
