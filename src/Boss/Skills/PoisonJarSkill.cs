/*
 * Runs the boss's poison jar ritual as coroutines, only on the peer that owns the boss's network
 * view. Run repeats cycles until CanRun fails, while RunRepeat runs a single cycle with its own
 * health floor and bomb setting. A cycle shields the boss, places the giant jar and sets the
 * required count. It then alternates FillingStage with PoisonJarLaunch.ChargedStage until a launch
 * hits, and waits out the stun and rest times. All progress lives in the shared PoisonJarState
 * (owner.Jars) and is broadcast through RPC events. Cleanup runs in a finally block and empties
 * that state.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 보스 독 항아리 의식.
    //
    // 1) 의식 시작 시 보스에 실드(damageReduction)를 걸고 거대 항아리 위치를 정한다.
    // 2) 유저에게 빈 항아리를 차례로 설치한다. 보라 풀 안에 있으면 채워지고, 가득 차면
    //    거대 항아리 근처(pourRadius)에서 붓는다. 부을 때마다 채움 +1.
    // 3) required = n * max(1, perPlayerBase + perPlayerStep * (n-1)), requiredMax가 있으면 상한.
    //    n=1이면 requiredSolo.
    // 4) required 도달 시 보스에게 투사. 명중하면 기절(stunSeconds) 후 휴식(restAfterStunSeconds).
    internal static class PoisonJarSkill
    {
        /// <summary>
        /// Seconds between polls in the filling, stun and rest loops.
        /// </summary>
        private const float PollStep = 0.2f;

        /// <summary>
        /// Example with the defaults: n=3 gives 3 * max(1, 5 + 1*2) = 21, and requiredMax 0 leaves
        /// it uncapped. n=1 gives requiredSolo (4), and n of 0 or less counts as 1.
        /// </summary>
        internal static int RequiredFor(JarCtx c, int n)
        {
            n = Mathf.Max(1, n);
            if (n == 1) return Mathf.Max(1, c.Int("requiredSolo", 4));
            int total = n * Mathf.Max(1, c.Int("perPlayerBase", 5) + c.Int("perPlayerStep", 1) * (n - 1));
            int cap = c.Int("requiredMax", 0);
            return cap > 0 ? Mathf.Min(total, cap) : total;
        }

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Peers that do not own the boss exit at once, so only one peer drives the ritual
            // state and its RPCs.
            if (nview == null || !nview.IsOwner()) yield break;

            JarCtx c = new JarCtx
            {
                Owner = owner, Boss = boss, NView = nview, P = p, S = owner.Jars,
                Arena = MountainSkillCommon.FindArena(boss.transform.position),
                StopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0.6),
                CheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0),
            };
            // The finally block runs Cleanup whenever this iterator finishes or is disposed,
            // including when Cycle ends early.
            try
            {
                yield return MistSkillCommon.Wait(boss, c.Num("firstCycleDelay", 2.0), c.StopAt);
                while (c.CanRun)
                {
                    // CanRun is checked again after the wait, because the wait can outlast the
                    // fight or the health threshold.
                    yield return MistSkillCommon.WaitRaid(owner, boss, c.StopAt);
                    if (!c.CanRun) yield break;
                    yield return Cycle(c);
                }
            }
            finally
            {
                Cleanup(c);
            }
        }

        // 반복 모드: 의식을 한 번만 돈다. 체력 하한은 repeatRitualHpFloor를 쓰고,
        // 폭탄은 bombFirstRitualOnly가 꺼져 있을 때만 켠다.
        internal static IEnumerator RunRepeat(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsOwner()) yield break;

            JarCtx c = new JarCtx
            {
                Owner = owner, Boss = boss, NView = nview, P = p, S = owner.Jars,
                Arena = MountainSkillCommon.FindArena(boss.transform.position),
                StopAt = 0.0,
                CheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0),
            };
            // Setting a non-negative floor makes Cycle use it in place of hpFloorWhileShielded.
            c.HpFloor = c.Num("repeatRitualHpFloor", 0.02);
            // bombFirstRitualOnly defaults to true, so repeat rituals run without bombs unless it
            // is set to false.
            c.BombEnabled = !RiftJson.GetBool(p, "bombFirstRitualOnly", true);
            try
            {
                yield return Cycle(c);
            }
            finally
            {
                Cleanup(c);
                // PoisonJarStun ends its loop once StunGen differs from the value it captured, so
                // this ends a stun that is still running.
                owner.StunGen++;
            }
        }

        private static IEnumerator Cycle(JarCtx c)
        {
            PoisonJarState s = c.S;
            ZNetView nv = c.NView;
            // Clear keeps CycleNo and the id counter, so cycle numbers and jar ids keep rising
            // across cycles.
            s.Clear();
            s.Current = PoisonJarState.Stage.Filling;
            s.CycleNo++;

            // The guard gets 1 - reduction as its multiplier: the default 0.8 gives 0.2.
            float reduction = Mathf.Clamp01(c.Num("damageReduction", 0.8));
            PoisonJarState.Taunt(c.Boss, "rift_taunt_jar_start");
            BaseAI ai = SwampSkillCommon.BeginCast(c.Boss,
                RiftJson.GetStr(c.P, "animTriggerName", ""));
            PoisonJarState.Evt(nv, s.CycleNo, PoisonJarState.Ev.ShieldOn, c.Boss.transform.position, reduction);
            PoisonJarLaunch.SetGuard(c, 1f - reduction, c.HpFloor >= 0f ? c.HpFloor : c.Num("hpFloorWhileShielded", 0.61));

            List<Player> players = c.Players();
            // An empty arena still counts as one player, so required and the ring radius never use
            // zero.
            int n = Mathf.Max(1, players.Count);
            s.GiantJarPos = PoisonJarPlacement.GiantJar(c.Boss, c.Arena, c.P, n);
            s.HasGiantJar = true;
            s.JarId = s.NextId();
            s.NoPoolRadius = NoPoolFor(c, n);
            s.Required = RequiredFor(c, n);
            s.Filled = 0;
            PoisonJarState.Evt(nv, s.JarId, PoisonJarState.Ev.GiantJar, s.GiantJarPos, s.Required);
            // Filled and Required share one float as Filled*1000 + Required: 3 poured of 21 is
            // sent as 3021.
            PoisonJarState.Evt(nv, s.JarId, PoisonJarState.Ev.FilledChanged, s.GiantJarPos, s.Filled * 1000.0f + s.Required);
            Plugin.Log.LogInfo($"[Rift] 독 항아리 의식 시작: cycle={s.CycleNo}, n={n}, required={s.Required}, 거대 항아리={s.GiantJarPos}");
            // The boss holds its cast pose for one second before casting ends.
            yield return new WaitForSeconds(1.0f); // 캐스팅 시간
            SwampSkillCommon.EndCast(ai);

            while (true)
            {
                yield return FillingStage(c);
                if (!c.CanRun) yield break; // 전투 종료
                bool launched = false;
                // ChargedStage reports through the callback whether the launch hit the boss.
                yield return PoisonJarLaunch.ChargedStage(c, ok => { launched = ok; });
                // A hit still goes on to the stun phase even if the fight has stopped meanwhile.
                if (!c.CanRun && !launched) yield break;
                if (launched) break; // 명중: 기절 단계로
                // 실패: 채움 단계로 복귀
                if (s.Current != PoisonJarState.Stage.Filling) yield break;
            }

            // 기절: 보스가 죽거나 체력이 StopAt 이하가 되면 중단
            float stun = c.Num("stunSeconds", 30.0);
            Plugin.Log.LogInfo($"[Rift] 독 항아리 의식: 명중, 기절 {stun:0.#}초");
            // With the default 30 s, this polls about 150 times. It stops early on death, on lost
            // ownership, or when health is at or below StopAt.
            for (float t = 0; t < stun; t += PollStep)
            {
                yield return new WaitForSeconds(PollStep);
                if (!Alive(c) || c.Boss.GetHealthPercentage() <= c.StopAt) yield break;
            }
            // Rest is reached only after the full stun time has passed.
            s.Current = PoisonJarState.Stage.Rest;
            float rest = c.Num("restAfterStunSeconds", 10.0);
            for (float t = 0; t < rest; t += PollStep)
            {
                yield return new WaitForSeconds(PollStep);
                if (!Alive(c) || c.Boss.GetHealthPercentage() <= c.StopAt) yield break;
            }
        }

        /// <summary>
        /// Losing ownership of the network view counts as not alive, so a peer that is no longer
        /// owner stops waiting.
        /// </summary>
        private static bool Alive(JarCtx c) => c.Boss != null && !c.Boss.IsDead() && c.NView != null && c.NView.IsValid() && c.NView.IsOwner();

        /// <summary>
        /// Takes the larger of noPoolRadius and the plate ring radius for n players plus
        /// plateRadius plus 0.3 of margin.
        /// </summary>
        private static float NoPoolFor(JarCtx c, int n) =>
            Mathf.Max(c.Num("noPoolRadius", 3.0),
                PoisonJarLaunch.RingRadius(n, c.Num("plateRingRadius", 5.3)) + c.Num("plateRadius", 0.6) + 0.3f);

        // ============================================================
        // 채움 단계
        // ============================================================
        private static IEnumerator FillingStage(JarCtx c)
        {
            PoisonJarState s = c.S;
            // Filling is set again here because this stage is re-entered after a missed launch.
            s.Current = PoisonJarState.Stage.Filling;
            float last = Time.time;
            float nextInstall = last + c.Num("firstInstallDelay", 2.0);
            // Required is first rechecked one second in, then once per second.
            float nextReqCheck = last + 1f;
            // -1 means no shrink is pending. Being local, a pending shrink restarts after each
            // failed launch.
            float shrinkSince = -1f;
            while (true)
            {
                yield return new WaitForSeconds(PollStep);
                if (!c.CanRun) yield break;
                float now = Time.time;
                // dt is capped at 0.5 s so a long pause cannot fill a jar in one step. With
                // fillSeconds 2, one tick adds at most 0.25.
                float dt = Mathf.Min(0.5f, now - last);
                last = now;
                List<Player> players = c.Players();

                TickJars(c, now, dt, players);
                if (c.BombEnabled)
                {
                    PoisonJarBomb.TickContagion(c, now, players);
                    PoisonJarBomb.TickExplosions(c, now, players);
                }

                if (now >= nextReqCheck)
                {
                    nextReqCheck = now + 1f;
                    RecomputeRequired(c, players.Count, now, ref shrinkSince);
                }

                if (now >= nextInstall)
                {
                    // The next install time counts from now, and at most one player gets a jar per
                    // interval.
                    nextInstall = now + c.Num("installInterval", 15.0);
                    Player target = PickInstallTarget(s, players);
                    // No target means every present player already has a jar; the next try comes
                    // after another interval.
                    if (target != null) Install(c, target, now);
                }

                // This runs after the required recompute, so lowering Required can also finish the
                // stage.
                if (s.Filled >= s.Required) yield break; // 채움 완료
            }
        }

        // required 증가는 즉시, 감소는 지연 후 반영한다(인원 변화 플래핑 방지).
        private static void RecomputeRequired(JarCtx c, int playerCount, float now, ref float shrinkSince)
        {
            PoisonJarState s = c.S;
            int n = Mathf.Max(1, playerCount);
            // The no-pool radius only grows, even when players leave.
            s.NoPoolRadius = Mathf.Max(s.NoPoolRadius, NoPoolFor(c, n));
            int target = RequiredFor(c, n);
            // Example: Required 21 for three players, then one leaves, so the target is 2 * 6 =
            // 12. The lower target must hold on every check for requiredShrinkDelaySeconds (30 s)
            // before it applies. A target at or above Required resets the timer.
            if (target >= s.Required)
            {
                shrinkSince = -1f;
            }
            else
            {
                if (shrinkSince < 0f) shrinkSince = now;
                if (now - shrinkSince < c.Num("requiredShrinkDelaySeconds", 30.0)) return;
                // The timer is reset after the shrink is applied, so any further drop waits the
                // full delay again.
                shrinkSince = -1f; // 감소 1회 실행 후 다시 지연 카운트
            }
            if (target == s.Required) return;
            Plugin.Log.LogInfo($"[Rift] 독 항아리: required n={n} -> {s.Required} -> {target}");
            s.Required = target;
            PoisonJarState.Evt(c.NView, s.JarId, PoisonJarState.Ev.FilledChanged, s.GiantJarPos,
                s.Filled * 1000.0f + s.Required);
            // The toast's id is the index of its text key, and its value is the new required
            // count.
            PoisonJarState.Evt(c.NView, RiftSwampTexts.IndexOf("rift_jar_required_changed"),
                PoisonJarState.Ev.Toast, c.Boss.transform.position, target);
        }

        // 항아리가 없는 유저 중 가장 오래전에 항아리를 잃은(또는 잃은 적 없는) 유저. 동률은 무작위.
        private static Player PickInstallTarget(PoisonJarState s, List<Player> players)
        {
            Player best = null;
            float bestAge = float.MaxValue;
            int ties = 0;
            foreach (Player p in players)
            {
                long id = p.GetPlayerID();
                if (s.Jars.ContainsKey(id)) continue;
                float age = s.LastLostAt.TryGetValue(id, out float t) ? t : float.MinValue;
                if (age < bestAge)
                {
                    bestAge = age;
                    best = p;
                    ties = 1;
                }
                else if (Mathf.Approximately(age, bestAge) && Random.Range(0, ++ties) == 0)
                {
                    best = p;
                }
            }
            return best;
        }

        private static void Install(JarCtx c, Player player, float now)
        {
            long id = player.GetPlayerID();
            // The same jarSeconds sets the deadline here and in the reinstall and pour paths.
            float size = c.Num("jarSeconds", 30.0); // 채움·보관 공통
            PoisonJarState.HeadJar jar = new PoisonJarState.HeadJar
            {
                State = PoisonJarState.JarStage.Empty,
                Deadline = now + size,
            };
            jar.GroupId = c.BombEnabled ? PoisonJarBomb.NewGroup(c, id, jar.Deadline) : 0;
            c.S.Jars[id] = jar;
            // The sign of the duration sent carries whether bombs are on: positive with bombs,
            // negative without.
            PoisonJarState.PlayerEvt(c.NView, id, PoisonJarState.PS.Installed, c.BombEnabled ? size : -size);
            Plugin.Log.LogInfo($"[Rift] 독 항아리: 설치 player={id} group={jar.GroupId}");
        }

        private static void TickJars(JarCtx c, float now, float dt, List<Player> players)
        {
            PoisonJarState s = c.S;
            ZNetView nview = c.NView;
            // Presence is judged against the filtered list, so a player who changes level counts
            // as absent.
            HashSet<long> present = new HashSet<long>();
            foreach (Player p in players) present.Add(p.GetPlayerID());

            // 이탈한 유저의 항아리 제거
            foreach (long id in new List<long>(s.Jars.Keys))
            {
                if (present.Contains(id)) continue;
                s.Jars.Remove(id);
                // Recording the loss time puts this player behind those who lost jars earlier when
                // PickInstallTarget runs.
                s.LastLostAt[id] = now;
                PoisonJarState.PlayerEvt(nview, id, PoisonJarState.PS.Lost, 0);
            }
            // 이탈한 폭탄 보유자 제거. 보유자가 없는 그룹은 지운다
            foreach (PoisonJarState.BombGroup g in new List<PoisonJarState.BombGroup>(s.Bombs.Values))
            {
                foreach (long id in new List<long>(g.Holders))
                {
                    if (present.Contains(id)) continue;
                    g.Holders.Remove(id);
                    // The origin holder gets no -1 bomb event here.
                    if (id != g.Origin) PoisonJarState.BombEvt(nview, id, g.Id, -1f);
                }
                if (g.Holders.Count == 0) s.Bombs.Remove(g.Id);
            }

            float fillT = Mathf.Max(0.1f, c.Num("fillSeconds", 2.0));
            float pourRadius = c.Num("pourRadius", 2.8);
            foreach (KeyValuePair<long, PoisonJarState.HeadJar> kv in new List<KeyValuePair<long, PoisonJarState.HeadJar>>(s.Jars))
            {
                Player p = JarCtx.Find(players, kv.Key);
                PoisonJarState.HeadJar j = kv.Value;
                if (p == null) continue;

                // Without bombs, an expired jar is reset to empty even when it is full, so an
                // unpoured full jar is lost. With bombs on, this method never acts on the
                // deadline.
                if (!c.BombEnabled && now >= j.Deadline)
                {
                    // 폭탄 없음: 제한 시간이 지나면 빈 항아리로 재설치한다
                    float size = c.Num("jarSeconds", 30.0);
                    j.State = PoisonJarState.JarStage.Empty;
                    j.Progress = 0f;
                    j.Inside = false;
                    j.Deadline = now + size;
                    PoisonJarState.PlayerEvt(nview, kv.Key, PoisonJarState.PS.Installed, -size);
                    Plugin.Log.LogInfo($"[Rift] 독 항아리: 시간 초과(폭탄 없음) 재설치 player={kv.Key}");
                    continue;
                }
                if (j.State == PoisonJarState.JarStage.Full)
                {
                    // A full jar ignores pools and only pours within the horizontal pourRadius of
                    // the giant jar.
                    if (SwampSkillCommon.Horizontal(p.transform.position, s.GiantJarPos) <= pourRadius)
                        Pour(c, kv.Key, j, now);
                    continue;
                }

                // This call also prunes expired pools, so pruning happens once per jar on every
                // tick.
                bool inPool = s.InActivePurple(p.transform.position, now);
                if (inPool)
                {
                    if (!j.Inside)
                    {
                        j.Inside = true;
                        j.State = PoisonJarState.JarStage.Filling;
                        PoisonJarState.PlayerEvt(nview, kv.Key, PoisonJarState.PS.Filling, j.Progress);
                    }
                    // Example: fillSeconds 2 and dt 0.2 add 0.1 per tick, so ten ticks in a pool
                    // fill a jar. fillT has a floor of 0.1 s.
                    j.Progress += dt / fillT;
                    if (j.Progress >= 1f)
                    {
                        j.Progress = 1f;
                        j.State = PoisonJarState.JarStage.Full;
                        j.Inside = false;
                        PoisonJarState.PlayerEvt(nview, kv.Key, PoisonJarState.PS.Full,
                            Mathf.Max(0f, j.Deadline - now));
                        Plugin.Log.LogInfo($"[Rift] 독 항아리: 가득 참 player={kv.Key}");
                    }
                }
                else if (j.Inside)
                {
                    j.Inside = false;
                    // Progress is kept on leaving the pool and the state stays Filling, so
                    // re-entering resumes from the same point.
                    PoisonJarState.PlayerEvt(nview, kv.Key, PoisonJarState.PS.Emptying, j.Progress);
                }
            }
        }

        private static void Pour(JarCtx c, long id, PoisonJarState.HeadJar head, float now)
        {
            PoisonJarState s = c.S;
            // Required is not checked here: several pours in one tick can push Filled past it, and
            // FillingStage ends on >=.
            s.Filled++;
            float size = c.Num("jarSeconds", 30.0);
            PoisonJarState.Evt(c.NView, s.JarId, PoisonJarState.Ev.FilledChanged, s.GiantJarPos,
                s.Filled * 1000.0f + s.Required);
            PoisonJarState.PlayerEvt(c.NView, id, PoisonJarState.PS.Poured, size);
            // The old bomb group is defused before the jar gets a new group with a fresh deadline.
            PoisonJarBomb.Defuse(c, head.GroupId);
            head.State = PoisonJarState.JarStage.Empty;
            head.Progress = 0f;
            head.Inside = false;
            head.Deadline = now + size;
            head.GroupId = c.BombEnabled ? PoisonJarBomb.NewGroup(c, id, head.Deadline) : 0;
            Plugin.Log.LogInfo($"[Rift] 독 항아리: 붓기 player={id} filled={s.Filled}/{s.Required}");
        }

        // 의식 상태를 모두 비운다.
        private static void Cleanup(JarCtx c)
        {
            PoisonJarState s = c.S;
            ZNetView nview = c.NView;
            try
            {
                // RPCs need a valid view. The finally block still clears state if the view is gone
                // or a step throws.
                if (nview != null && nview.IsValid())
                {
                    foreach (long id in new List<long>(s.Jars.Keys))
                        PoisonJarState.PlayerEvt(nview, id, PoisonJarState.PS.Removed, 0);
                    foreach (int gid in new List<int>(s.Bombs.Keys))
                        PoisonJarBomb.Defuse(c, gid);
                    // 가드 해제(1.0), 풀 연출 종료(RemovePurple)
                    PoisonJarLaunch.SetGuard(c, 1f, 0f);
                    // CycleNo is never reset by Clear, so once any cycle has run, every later
                    // cleanup sends RemovePurple.
                    if (s.CycleNo > 0)
                        PoisonJarState.Evt(nview, 0, PoisonJarState.Ev.RemovePurple,
                            c.Boss != null ? c.Boss.transform.position : Vector3.zero, 0f);
                }
            }
            finally
            {
                if (s.CycleNo > 0) Plugin.Log.LogInfo("[Rift] 독 항아리 의식 종료");
                s.Clear();
            }
        }
    }
}
