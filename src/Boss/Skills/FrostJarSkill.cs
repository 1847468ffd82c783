/*
 * Runs the frost-jar boss mechanic as a coroutine on the peer that owns the boss. It pins the boss
 * at the arena centre, shows one giant jar that needs players × capacity fills, and runs
 * flame-pillar rounds during which frost pools are spread over the pillar cycle. A separate Ticker
 * loop re-reads the party every 0.1 s, expires pools, and counts a pool when a same-level player
 * stands in it. Reaching the requirement calls SetFull, which clears the pools and hands off to
 * FrostJarLaunch.StartAuto. Run then waits for LaunchState 2 or the time limit. All loops share
 * one FrostCtx and stop through its AnchorOn, TickOn, Alive and Full flags, which Cleanup clears
 * in the finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 냉기 항아리: 보스가 아레나 중앙에 고정된 채 화염 기둥을 붓는 동안 냉기 웅덩이가 깔린다.
    // 플레이어가 웅덩이를 밟아 항아리를 (인원 × frostCapacity)만큼 채우면 발사 단계로 넘어간다.
    internal static class FrostJarSkill
    {
        /// <summary>
        /// Phase name passed to AcquirePhase and EndPhase, so the lock taken in Lock is the one
        /// released in Unlock.
        /// </summary>
        internal const string Id = "frost_jar";
        /// <summary>
        /// Polling interval in seconds shared by Ticker and ZonePools.
        /// </summary>
        private const float Step = 0.1f;

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, Dictionary<string, object> waveP, Func<bool> earlyStop = null)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Only the peer owning the boss's ZNetView drives the mechanic; on every other peer
            // the coroutine ends at once.
            if (owner == null || nview == null || !nview.IsOwner()) yield break;
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null)
            {
                Plugin.Log.LogWarning("[Rift] frost_jar: 아레나를 찾지 못해 건너뜀");
                yield break;
            }

            float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40);
            Dictionary<string, object> flameCopy;
            // ScaledCopies yields the flame-pillar parameter copy that FlameRound runs with; its
            // first output is discarded.
            PlainsPhase1Plain.ScaledCopies(owner, p, waveP, phaseWait, out _, out flameCopy);
            var c = new FrostCtx
            {
                Owner = owner, Boss = boss, NView = nview, Arena = arena, P = p,
                Hazards = owner.Hazards, FlameP = flameCopy,
                Cap = Mathf.Max(1, RiftJson.GetInt(p, "frostCapacity", 3)),
                StartTime = Time.time,
                EarlyStop = earlyStop,
            };
            // The finally block runs Cleanup on every exit through a yield break or the end of the
            // loop, so helper loops stop and invulnerability is restored.
            try
            {
                PlainsSkillCommon.TeleportToCenter(boss, nview, arena, p);
                // Horizontal position comes from the arena centre, but height is the boss's own
                // after the teleport, so holding it does not move the boss vertically.
                c.AnchorPos = new Vector3(arena.transform.position.x, boss.transform.position.y,
                    arena.transform.position.z);
                c.AnchorOn = true;
                c.TickOn = true;
                owner.StartCoroutine(AnchorLoop(c));
                // Begin must come after AnchorPos is set, because it sends the arena effect at
                // that position.
                Begin(c);
                owner.StartCoroutine(Ticker(c));

                // The time limit counts from StartTime and covers every flame round plus the wait
                // for the launch.
                float maxSeconds = c.Num("maxGimmickSeconds", 600);
                float pourGrace = c.Num("pourGraceSeconds", 3);
                int round = 0;
                while (c.Alive && Time.time - c.StartTime < maxSeconds)
                {
                    if (!c.Full)
                    {
                        // The first round starts silently after Begin; each later round gets the
                        // repeat taunt and hint.
                        if (round > 0)
                        {
                            PlainsSkillCommon.Taunt(boss, "rift_frost_taunt_repeat");
                            c.Hint("rift_frost_repeat_hint");
                        }
                        // The hazard phase is held only for the flame round itself; Unlock does
                        // nothing if the lock was never obtained.
                        yield return Lock(c);
                        yield return FlameRound(c);
                        Unlock(c);
                        if (!c.Alive) break;
                        round++;
                    }
                    // The grace gap between rounds is skipped once the jar is full, so the launch
                    // wait starts immediately.
                    if (!c.Full)
                    {
                        yield return RoundGap(c, pourGrace);
                    }
                    if (!c.Alive) break;
                    if (c.Full)
                    {
                        // 발사가 끝나거나 시간이 다할 때까지 기다린다.
                        while (c.Alive && c.LaunchState != 2
                               && Time.time - c.StartTime < maxSeconds)
                            yield return new WaitForSeconds(0.2f);
                        // Leaving through yield break still runs Cleanup in the finally block.
                        yield break;
                    }
                }
                // Still alive here means the loop ended because maxSeconds ran out.
                if (c.Alive)
                    Plugin.Log.LogWarning("[Rift] frost_jar: 제한 시간 초과로 중단");
            }
            finally
            {
                Cleanup(c);
            }
        }

        private static void Begin(FrostCtx c)
        {
            PlainsSkillCommon.Taunt(c.Boss, "rift_frost_taunt_start");
            c.Evt(FrostCtx.EvArenaFx, FrostCtx.EvArenaFx, c.AnchorPos, c.Cap);
            c.RefreshInvuln();

            var players = c.Players();
            // Required is never zero: with no players n is 1, and 3 players with Cap 3 need 9
            // fills.
            int n = Mathf.Max(1, players.Count);
            c.JarPos = FrostJarPlacement.GiantJar(c);
            c.HasJar = true;
            c.JarId = ++c.NextId;
            c.Required = n * c.Cap;
            c.Evt(c.JarId, FrostCtx.EvJarAppear, c.JarPos, c.Required);
            // Progress packs both counts into one float, Filled × 1000 + Required; 4 of 9 is sent
            // as 4009.
            c.Evt(c.JarId, FrostCtx.EvJarProgress, c.JarPos, c.Filled * 1000f + c.Required);

            // Introductory hints are sent only on the first cycle.
            if (c.Int("cycleIndex", 0) == 0)
            {
                c.Hint("rift_frost_hint_pools");
                c.Hint("rift_frost_hint_sectors");
            }
            Plugin.Log.LogInfo($"[Rift] 냉기 항아리 시작: n={n}, required={c.Required}, 거대 항아리={c.JarPos}");
        }

        /// <summary>
        /// Invulnerability is pushed 4 s ahead before each hold of about 0.5 s, so it never lapses
        /// while the boss is pinned.
        /// </summary>
        private static IEnumerator AnchorLoop(FrostCtx c)
        {
            while (c.AnchorOn && c.Alive)
            {
                c.RefreshInvuln();
                yield return BossAnchor.Hold(c.Owner, c.Boss, c.AnchorPos, 0.5f, "pin", 0.5f);
            }
        }

        /// <summary>
        /// The ticket reports whether the phase was granted; LockHeld records that so Unlock ends
        /// only a phase this skill actually holds.
        /// </summary>
        private static IEnumerator Lock(FrostCtx c)
        {
            var ticket = new PlainsHazardState.PhaseTicket();
            yield return c.Hazards.AcquirePhase(c.Boss, Id, null, 10f, 0f, ticket);
            c.LockHeld = ticket.Got;
        }

        private static void Unlock(FrostCtx c)
        {
            if (!c.LockHeld) return;
            c.LockHeld = false;
            c.Hazards.EndPhase(Id);
        }

        /// <summary>
        /// Pool count is players × poolPerPlayer + poolExtra, at least 1: 3 players with the
        /// defaults give 24, and an empty arena gives 8.
        /// </summary>
        private static int PoolTotal(FrostCtx c) =>
            Mathf.Max(1, Mathf.Max(1, c.Players().Count) *
                         Mathf.Max(1, c.Int("poolPerPlayer", 8))
                         + Mathf.Max(0, c.Int("poolExtra", 0)));

        private static IEnumerator FlameRound(FrostCtx c)
        {
            // Pools from the previous round are removed, and both seeds are reset to 0 so
            // ZonePools waits for the new round's pillar seed rather than the old one.
            c.Evt(0, FrostCtx.EvClearPools, Vector3.zero, 0f);
            foreach (var pool in c.Pools) pool.Alive = false;
            c.Pools.Clear();
            c.ZoneSeed = 0;
            FlamePillarsSkill.HeldSeed = 0;

            int total = PoolTotal(c);
            // The length of one pillar cycle sets the window over which ZonePools spreads the
            // pools.
            float cycleSeconds = FlamePillarsSkill.TotalSeconds(c.FlameP, FlamePillarsSkill.NextSpeedScale(c.Hazards));
            Plugin.Log.LogInfo($"[Rift] 냉기 항아리 화염 기둥 구간: 얼음 기둥 {total}개, 한 주기 {cycleSeconds:0.#}초");
            c.Owner.StartCoroutine(ZonePools(c, total, cycleSeconds));
            // The pillar run is told to stop as soon as the jar fills or the context is no longer
            // alive.
            yield return FlamePillarsSkill.RunHeld(c.Owner, c.Boss, c.FlameP, () => c.Full || !c.Alive);
        }

        private static void SpawnPool(FrostCtx c)
        {
            // With the defaults the radius is 2.5 × 0.6 = 1.5.
            float radius = c.Num("poolBaseRadius", 2.5) * c.Num("poolScale", 0.6);
            // A failed placement drops that pool, so a round can end up with fewer pools than
            // PoolTotal.
            if (!FrostJarPlacement.TryPoolSpot(c, radius, out Vector3 pos))
            {
                Plugin.Log.LogWarning("[Rift] 냉기 웅덩이 위치를 찾지 못해 1개 생략");
                return;
            }
            // A lifetime of 0 or less gives float.MaxValue, meaning the pool never expires.
            float life = c.Num("poolLifetimeSeconds", 0);
            var pool = new FrostPool
            {
                Id = ++c.NextId, Pos = pos, Radius = radius,
                Expire = life > 0 ? Time.time + life : float.MaxValue,
            };
            c.Pools.Add(pool);
            c.Evt(pool.Id, FrostCtx.EvPoolSpawn, pos, radius);
        }

        // 기둥이 시작되면 웅덩이를 구간(span)에 고르게 나눠 깔아, 수명이 기둥 주기 안에 끝나게 한다.
        private static IEnumerator ZonePools(FrostCtx c, int count, float seconds)
        {
            var wait = new WaitForSeconds(Step);
            // Waits until the pillar skill publishes a nonzero seed, which marks the start of the
            // pillars.
            while (c.TickOn && c.Alive && !c.Full && FlamePillarsSkill.HeldSeed == 0)
                yield return wait;
            c.ZoneSeed = FlamePillarsSkill.HeldSeed;
            c.ZoneT0 = FlamePillarsSkill.HeldT0;
            // Spawning must finish early enough for each pool's lifetime to end within the cycle:
            // seconds 30 with lifetime 5 gives span 24.
            float span = Mathf.Max(1f, seconds -
                Mathf.Max(0f, c.Num("poolLifetimeSeconds", 0)) - 1f);
            int spawned = 0;
            while (spawned < count && c.TickOn && c.Alive && !c.Full)
            {
                float t = Time.time - c.ZoneT0;
                // Pool k spawns at (k + 0.5) × span / count; with span 24 and 24 pools that is 0.5
                // s, 1.5 s, and so on. The inner loop catches up if several times passed within
                // one tick.
                while (spawned < count && t >= (spawned + 0.5f) * span / count)
                {
                    SpawnPool(c);
                    spawned++;
                }
                yield return wait;
            }
        }

        private static IEnumerator RoundGap(FrostCtx c, float seconds)
        {
            // Polls every 0.2 s for about the given seconds and ends early if the jar fills or the
            // boss dies.
            for (float t = 0; t < seconds; t += 0.2f)
            {
                if (!c.Alive || c.Full) yield break;
                yield return new WaitForSeconds(0.2f);
            }
        }

        private static IEnumerator Ticker(FrostCtx c)
        {
            var wait = new WaitForSeconds(Step);
            while (c.TickOn && c.Alive)
            {
                Tick(c);
                yield return wait;
            }
        }

        // 파티 인원에 맞춰 필요량을 갱신하고, 만료된 웅덩이를 치운 뒤 밟힌 웅덩이를 항아리에 담는다.
        private static void Tick(FrostCtx c)
        {
            var players = c.Players();
            // Required follows the current party size on every tick, so it can drop to or below
            // Filled.
            int required = Mathf.Max(1, players.Count) * c.Cap;
            if (required != c.Required)
            {
                c.Required = required;
                c.Evt(c.JarId, FrostCtx.EvJarProgress, c.JarPos, c.Filled * 1000f + c.Required);
            }
            // This check runs before pickups, so a shrinking party can fill the jar without anyone
            // stepping on a pool.
            if (!c.Full && c.Filled >= c.Required) SetFull(c);
            if (c.Full) return;

            float now = Time.time;
            // Iterates backwards so RemoveAt does not skip the next pool.
            for (int i = c.Pools.Count - 1; i >= 0; i--)
            {
                var pool = c.Pools[i];
                if (pool.Alive && now >= pool.Expire)
                {
                    pool.Alive = false;
                    c.Evt(pool.Id, FrostCtx.EvPoolGone, pool.Pos, 0f);
                }
                if (!pool.Alive) c.Pools.RemoveAt(i);
            }
            // The pickup radius is the larger of the pool radius and poolPickupRadius; with the
            // defaults, max(1.5, 1.8) = 1.8.
            float pickup = Mathf.Max(c.Num("poolBaseRadius", 2.5) * c.Num("poolScale", 0.6),
                c.Num("poolPickupRadius", 1.8));
            foreach (var pool in c.Pools)
            {
                // Stops counting as soon as the requirement is met, so Filled never passes
                // Required here.
                if (c.Filled >= c.Required) break;
                foreach (var pl in players)
                {
                    Vector3 q = pl.transform.position;
                    // A player counts only if within 3 m vertically and within the pickup radius
                    // horizontally.
                    if (Mathf.Abs(q.y - pool.Pos.y) > 3f || SwampSkillCommon.Horizontal(q, pool.Pos) > pickup) continue;
                    // The break means a pool counts once even if several players stand in it. The
                    // dead pool is removed on the next tick's sweep.
                    pool.Alive = false;
                    c.Filled++;
                    c.Evt(pool.Id, FrostCtx.EvPoolGone, pool.Pos, 1f);
                    c.Evt(c.JarId, FrostCtx.EvJarProgress, c.JarPos, c.Filled * 1000f + c.Required);
                    Plugin.Log.LogInfo($"[Rift] 냉기 항아리: 기둥 밟음 player={pl.GetPlayerID()} filled={c.Filled}/{c.Required}");
                    break;
                }
            }
            if (c.Filled >= c.Required) SetFull(c);
        }

        private static void SetFull(FrostCtx c)
        {
            // Full is set first, so Ticker returns early and ZonePools and the pillar stop
            // predicate end.
            c.Full = true;
            c.Evt(c.JarId, FrostCtx.EvJarFull, c.JarPos, 0f);
            c.Evt(0, FrostCtx.EvClearPools, Vector3.zero, 0f);
            foreach (var pool in c.Pools) pool.Alive = false;
            c.Pools.Clear();
            Plugin.Log.LogInfo("[Rift] 냉기 항아리: 가득 참");
            PlainsSkillCommon.Taunt(c.Boss, "rift_frost_taunt_full");
            c.Hint("rift_frost_hint_full", c.Num("stunSeconds", 20));
            // The launch runs on its own from here; Run waits for it to set LaunchState to 2.
            FrostJarLaunch.StartAuto(c);
        }

        private static void Cleanup(FrostCtx c)
        {
            // Clearing these flags stops AnchorLoop, Ticker and ZonePools at their next check.
            c.TickOn = false;
            c.AnchorOn = false;
            c.ReleaseInvuln();
            Unlock(c);
            // The end event is sent only while the view is still valid, at the boss's position
            // when one exists.
            if (c.NView != null && c.NView.IsValid()) c.Evt(0, FrostCtx.EvEnd, c.Boss != null ? c.Boss.transform.position : Vector3.zero, 0f);
            c.Pools.Clear();
        }
    }

    // 바닥에 깔린 냉기 웅덩이 하나.
    internal sealed class FrostPool
    {
        internal int Id;
        internal Vector3 Pos;
        internal float Radius;
        internal float Expire;   // Time.time 기준, float.MaxValue = 소멸 없음
        /// <summary>
        /// New pools start alive; Tick and SetFull clear the flag, and the sweep drops the pool
        /// afterwards.
        /// </summary>
        internal bool Alive = true;
    }

    // 냉기 항아리 한 번의 시전 상태(전부 메인 스레드).
    internal sealed class FrostCtx
    {
        /// <summary>
        /// Values for the type argument of the Rift_FrostEvt RPC.
        /// </summary>
        internal const int EvArenaFx = 1;
        internal const int EvJarAppear = 2;
        internal const int EvJarProgress = 3;
        internal const int EvJarFull = 4;
        internal const int EvPoolSpawn = 8;
        internal const int EvPoolGone = 9;
        internal const int EvHint = 15;
        internal const int EvEnd = 18;
        internal const int EvClearPools = 19;

        internal BossPhaseController Owner;
        internal Character Boss;
        internal ZNetView NView;
        internal ArenaLifecycleComponent Arena;
        internal Dictionary<string, object> P;
        internal Dictionary<string, object> FlameP;
        internal PlainsHazardState Hazards;
        internal int Cap;
        internal int Required;
        internal int Filled;
        internal int JarId;
        internal int NextId;
        internal bool Full;
        internal bool HasJar;
        internal Vector3 JarPos;
        /// <summary>
        /// Run treats 2 as the end of the launch.
        /// </summary>
        internal int LaunchState;
        internal int ZoneSeed;
        internal float ZoneT0;
        internal Func<bool> EarlyStop;
        internal Vector3 AnchorPos;
        internal bool AnchorOn;
        internal bool TickOn;
        internal bool Invuln;
        internal bool LockHeld;
        /// <summary>
        /// The Rift_InvulnUntil value captured on the first refresh, so ReleaseInvuln can put back
        /// a longer invulnerability from elsewhere.
        /// </summary>
        internal long PrevInvuln;
        internal float StartTime;
        internal readonly List<FrostPool> Pools = new List<FrostPool>();

        internal float Num(string key, double fallback) => (float)RiftJson.GetNum(P, key, fallback);

        internal int Int(string key, int fallback) => RiftJson.GetInt(P, key, fallback);

        /// <summary>
        /// Every loop of the skill checks this; losing ownership, the boss, the view or the arena
        /// ends them all.
        /// </summary>
        internal bool Alive =>
            Boss != null && !Boss.IsDead() && NView != null && NView.IsValid() && NView.IsOwner()
            && Arena != null && !Arena.IsDestroyed;

        // 보스와 같은 층에 있는 아레나 플레이어만.
        internal List<Player> Players()
        {
            // Arena players within 100 m, with those not on the boss's level filtered out.
            var list = MistSkillCommon.ArenaPlayers(Boss, Arena, 100f);
            list.RemoveAll(pl => !SwampSkillCommon.SameLevel(Boss.transform.position, pl.transform.position));
            return list;
        }

        internal int AlivePools()
        {
            int n = 0;
            foreach (var pool in Pools)
                if (pool.Alive) n++;
            return n;
        }

        internal void RefreshInvuln()
        {
            ZDO zdo = NView != null && NView.IsValid() ? NView.GetZDO() : null;
            if (zdo == null) return;
            if (!Invuln)
            {
                PrevInvuln = zdo.GetLong("Rift_InvulnUntil", 0L);
                Invuln = true;
            }
            // The deadline is moved only forward, so a later invulnerability already stored is
            // never shortened.
            long until = PlainsSkillCommon.NowMs() + 4000L;
            if (until > zdo.GetLong("Rift_InvulnUntil", 0L)) zdo.Set("Rift_InvulnUntil", until);
        }

        internal void ReleaseInvuln()
        {
            if (!Invuln) return;
            Invuln = false;
            ZDO zdo = NView != null && NView.IsValid() ? NView.GetZDO() : null;
            if (zdo != null)
                zdo.Set("Rift_InvulnUntil", PrevInvuln > PlainsSkillCommon.NowMs() ? PrevInvuln : 0L);
        }

        internal void Evt(int id, int type, Vector3 pos, float f)
        {
            if (NView != null && NView.IsValid())
                NView.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt", id, type, pos, f);
        }

        internal void Hint(string key, float arg = -1f)
        {
            // Unknown keys map to a negative index and send nothing; arg -1 is the default when no
            // value is given.
            int index = RiftPlainsTexts.FrostIndexOf(key);
            if (index >= 0) Evt(index, EvHint, Boss.transform.position, arg);
        }
    }
}
