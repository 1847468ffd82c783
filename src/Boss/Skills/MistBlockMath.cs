/*
 * Pure helpers for block checks: a grace window after the last block, a facing test and the scream
 * pull outcome.
 */
using System;
namespace Rift.Boss.Skills {
    internal static class MistBlockMath {
        internal const long None = -1L;
        /// <summary>
        /// None (-1) never counts, and neither does a now earlier than the block. Example: last
        /// 1000, now 1300, grace 500 gives true.
        /// </summary>
        internal static bool WasBlocking(long lastBlockMs, long nowMs, long graceMs) {
            return lastBlockMs >= 0L && nowMs >= lastBlockMs && nowMs - lastBlockMs <= graceMs;
        }
        /// <summary>
        /// Compares the cosine between forward and the player-to-boss direction with minDot; a
        /// zero-length vector gives false.
        /// </summary>
        internal static bool Facing(double forwardX, double forwardZ, double playerX, double playerZ, double bossX, double bossZ, double minDot) {
            double fl = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            double dx = bossX - playerX, dz = bossZ - playerZ;
            double dl = Math.Sqrt(dx * dx + dz * dz);
            if (fl < 1e-9 || dl < 1e-9) return false;
            return (forwardX * dx + forwardZ * dz) / (fl * dl) > minDot;
        }
        internal enum PullOutcome { Evade, Pull, BlockedHit }
        /// <summary>
        /// Being airborne evades regardless of blocking.
        /// </summary>
        internal static PullOutcome ScreamPull(bool airborne, bool blockRecent, bool blockArmed) {
            if (airborne) return PullOutcome.Evade;
            return (blockArmed && blockRecent) ? PullOutcome.BlockedHit : PullOutcome.Pull;
        }
    }
}
