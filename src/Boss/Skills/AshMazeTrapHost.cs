using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// The boss side of the maze traps: places them on the fan maze, saves and sends the set, and
    /// judges the hits (each player's AshMazeTrapGuard keeps one hit per trap cycle, the cooldowns
    /// and the damage cap). Clients only draw the set.
    /// </summary>
    internal sealed class AshMazeTrapHost
    {
        internal const int EvStop = 170, EvHit = 171;
        private const float TickSeconds = 0.1f;

        private readonly BossPhaseController _owner;
        private readonly Character _boss;
        private readonly ZNetView _nview;
        private readonly ArenaLifecycleComponent _arena;
        private readonly float _arenaCheckRadius;
        private readonly MistAscentState _st;
        private readonly AshFanMaze.Layout _fan;
        private readonly AshFanTraps.Cfg _fc;
        private readonly AshMazeTraps.TrapSet _set;
        private readonly Dictionary<long, AshMazeTrapGuard> _guards = new Dictionary<long, AshMazeTrapGuard>();
        private Coroutine _loop;
        private bool _stopped;

        private AshMazeTrapHost(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            float arenaCheckRadius, MistAscentState st, AshFanMaze.Layout fan, AshFanTraps.Cfg fc, AshMazeTraps.TrapSet set)
        {
            _owner = owner; _boss = boss; _nview = nview; _arena = arena; _arenaCheckRadius = arenaCheckRadius;
            _st = st; _fan = fan; _fc = fc; _set = set;
        }

        /// <summary>
        /// Places a new set. The traps start after the pieces have warned and risen (from
        /// spawnMs) plus the start delay. Null when traps are off or none fit the maze.
        /// </summary>
        internal static AshMazeTrapHost Start(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            float arenaCheckRadius, MistAscentState st, AscentCfg c, Dictionary<string, object> p, AshFanMaze.Layout fan, long spawnMs)
        {
            if (owner == null || fan == null) return null;
            var fc = new AshFanTraps.Cfg(p);
            if (!fc.Base.Enabled) return null;
            List<AshMazeTraps.Trap> traps = AshFanTraps.Place(fan, fc, UnityEngine.Random.Range(1, int.MaxValue), fan.ActiveMask);
            if (traps.Count == 0)
            {
                Plugin.Log.LogInfo("[Rift] 애쉬랜드 미로 함정: 놓을 자리가 없어 함정 없음");
                return null;
            }
            var errs = new List<string>();
            if (AshFanTraps.Check(fan, fc, traps, errs) > 0)
                Plugin.Log.LogWarning("[Rift] 애쉬랜드 미로 함정 검증 위반 " + errs.Count + "건: " + string.Join(" / ", errs.GetRange(0, Mathf.Min(3, errs.Count))));
            long startMs = spawnMs + (long)((c.WarnSeconds + c.PieceRise + fc.Base.StartDelay) * 1000f);
            AshMazeTraps.TrapSet set = AshMazeTraps.MakeSet(fc.Base, traps, startMs);
            string text = AshFanTraps.Encode(set);
            st.TrapText = text;
            st.Save(nview);
            BossPhaseController.SendAshMaze(nview, 2, st.Y0, text);
            Plugin.Log.LogInfo(string.Format("[Rift] 애쉬랜드 미로 함정 {0}개 배치, 시작까지 {1:0.0}초", traps.Count, (startMs - PlainsSkillCommon.NowMs()) / 1000f));
            return Begin(owner, boss, nview, arena, arenaCheckRadius, st, fan, fc, set);
        }

        /// <summary>Picks the saved set back up (a new owner, a reload). Null when none is saved.</summary>
        internal static AshMazeTrapHost Resume(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            float arenaCheckRadius, MistAscentState st, Dictionary<string, object> p, AshFanMaze.Layout fan)
        {
            if (owner == null || fan == null) return null;
            AshMazeTraps.TrapSet set = AshFanTraps.Decode(st.TrapText);
            if (set == null) return null;
            return Begin(owner, boss, nview, arena, arenaCheckRadius, st, fan, new AshFanTraps.Cfg(p), set);
        }

        private static AshMazeTrapHost Begin(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            float arenaCheckRadius, MistAscentState st, AshFanMaze.Layout fan, AshFanTraps.Cfg fc, AshMazeTraps.TrapSet set)
        {
            var host = new AshMazeTrapHost(owner, boss, nview, arena, arenaCheckRadius, st, fan, fc, set);
            host._loop = owner.StartCoroutine(host.Loop());
            return host;
        }

        /// <summary>Ends the judging and tells every peer (the view fades, or goes at once when immediate).</summary>
        internal void Stop(bool immediate)
        {
            if (_stopped) return;
            _stopped = true;
            if (_loop != null && _owner != null) _owner.StopCoroutine(_loop);
            _loop = null;
            AshSkillCommon.Evt(_nview, 0, EvStop, _st.Center, immediate ? 1f : 0f);
        }

        private IEnumerator Loop()
        {
            var wait = new WaitForSeconds(TickSeconds);
            while (!_stopped)
            {
                // Only the owning peer judges; a new owner resumes with its own host.
                if (_boss == null || _boss.IsDead() || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) yield break;
                long now = PlainsSkillCommon.NowMs();
                if (now >= _set.StartMs) Tick(now);
                yield return wait;
            }
        }

        private void Tick(long now)
        {
            foreach (Player player in MistSkillCommon.ArenaPlayers(_boss, _arena, _arenaCheckRadius))
            {
                if (player == null || player.IsDead()) continue;
                Vector3 pos = player.transform.position;
                float foot = pos.y - _st.Y0;
                // Only bodies down in the corridors: from just under the floor to the ceiling.
                if (foot < _fan.FloorTop - 1f || foot > _fan.CeilingTop) continue;
                float dx = pos.x - _st.Center.x, dz = pos.z - _st.Center.z;
                long id = player.GetPlayerID();
                for (int i = 0; i < _set.Traps.Count; i++)
                {
                    AshMazeTraps.Trap t = _set.Traps[i];
                    if (AshMazeTraps.StateAt(_set, t, now, out float _) == AshMazeTraps.Hit.None) continue;
                    if (!AshFanTraps.Hits(_fan, _fc.Base, t, dx, dz)) continue;
                    if (!_guards.TryGetValue(id, out AshMazeTrapGuard guard)) _guards[id] = guard = new AshMazeTrapGuard();
                    float amount = guard.Peek(_fc.Base, _set, i, t, now);
                    if (amount <= 0f) continue;
                    BoneCycleCommon.HitFlat(_boss, _nview, player, amount);
                    guard.Commit(_set, i, t, now, amount);
                    AshSkillCommon.Evt(_nview, AshDeck.PackId(id), EvHit, pos, amount);
                    // One trap hit per player per tick.
                    break;
                }
            }
        }
    }
}
