/*
 * Client-side gate for maze trap damage. Peek computes how much a hit may deal without changing
 * state, and Commit records the hit actually applied. The two calls are meant to be paired with
 * the same trap and time.
 */
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    // 玩家端的陷阱傷害守門：同一陷阱週期只算一次，並套用冷卻與傷害上限。
    internal sealed class AshMazeTrapGuard
    {
        /// <summary>
        /// Trap and cycle keys already hit, kept only for kinds other than KindP.
        /// </summary>
        readonly HashSet<long> _keys = new HashSet<long>();
        long _lastMs = long.MinValue;
        int _lastTrap = -1;
        float _taken;
        internal float Taken => _taken;

        internal float Peek(AshMazeTraps.Cfg cfg, AshMazeTraps.TrapSet set, int trapIndex,
                            AshMazeTraps.Trap t, long nowMs)
        {
            if (t.Kind != AshMazeTraps.KindP && _keys.Contains(AshMazeTraps.DamageKey(trapIndex, AshMazeTraps.CycleOf(set, t, nowMs)))) return 0f;
            // Hitting the same KindP trap again uses the pillar cooldown; everything else uses the
            // general hit cooldown.
            var cooldown = t.Kind == AshMazeTraps.KindP && _lastTrap == trapIndex ? cfg.PillarCooldown : cfg.HitCooldown;
            if (!AshMazeTraps.GapOk(_lastMs, nowMs, cooldown)) return 0f;
            return AshMazeTraps.ApplyCap(cfg, _taken, cfg.Damage(t.Kind));
        }

        internal void Commit(AshMazeTraps.TrapSet set, int trapIndex, AshMazeTraps.Trap t, long nowMs, float applied)
        {
            if (t.Kind != AshMazeTraps.KindP) _keys.Add(AshMazeTraps.DamageKey(trapIndex, AshMazeTraps.CycleOf(set, t, nowMs)));
            // _taken grows by each applied amount, and Peek passes it to ApplyCap.
            _lastMs = nowMs; _lastTrap = trapIndex; _taken += applied;
        }
    }
}
