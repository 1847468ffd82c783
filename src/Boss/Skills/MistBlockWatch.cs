/*
 * Every 0.1 s a coroutine records the last time each blocking player was seen, and Recent combines
 * a live block with that history through a grace window. The state is static, so only one watch
 * runs at a time. Begin bumps _gen through Stop, so any older loop sees a mismatched generation
 * and ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace Rift.Boss.Skills {
    internal static class MistBlockWatch {
        private const float TickSeconds = 0.1f;
        private static readonly Dictionary<long, long> Last = new Dictionary<long, long>();
        private static int _gen;
        /// <summary>
        /// Times in Last come from this clock, so Recent must compare against the same one.
        /// </summary>
        internal static long NowMs() { return (long)(Time.time * 1000f); }
        internal static void Begin(BossPhaseController owner, Character boss, double stopAtHp) {
            Stop();
            int myGen = _gen;
            owner.StartCoroutine(Loop(boss, stopAtHp, myGen));
        }
        /// <summary>
        /// Clearing the history keeps a new run from seeing blocks from an earlier one.
        /// </summary>
        internal static void Stop() { _gen++; Last.Clear(); }
        internal static bool Recent(Player player, long graceMs) {
            if (player == null || player.IsDead()) return false;
            if (player.IsBlocking()) return true;
            long t;
            return Last.TryGetValue(player.GetPlayerID(), out t) && MistBlockMath.WasBlocking(t, NowMs(), graceMs);
        }
        private static IEnumerator Loop(Character boss, double stopAtHp, int gen) {
            var wait = new WaitForSeconds(TickSeconds);
            while (_gen == gen) {
                // The loop also ends once MistSkillCommon.CanRun rejects the boss, even if Stop
                // was never called.
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                long now = NowMs();
                foreach (Player p in Player.GetAllPlayers()) {
                    if (p != null && !p.IsDead() && p.IsBlocking()) Last[p.GetPlayerID()] = now;
                }
                yield return wait;
            }
        }
    }
}
