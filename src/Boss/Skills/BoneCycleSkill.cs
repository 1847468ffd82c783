/*
 * Runs the endless third-phase loop of the boss on the owning client only. Run first clears
 * leftover ritual and stun state in Entry, then plays an intro, then repeats rounds until c.CanRun
 * turns false or no gimmick is enabled. Each round builds an order of the enabled gimmicks with
 * BuildOrder and runs them one by one through RunGimmick, with a gap between them. Each round ends
 * with Rest and may end with RepeatRitual. A gimmick is restarted when NoPlayerWatch sets c.Abort.
 * The shared BoneCycleCtx carries the round, enrage flag, floor height and players between these
 * steps.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 본매스 3페이즈 코디네이터.
    // 순서/로테이션/휴식(15s, 광폭 10s)/무한 순회는 전부 여기서 돈다.
    internal static class BoneCycleSkill
    {
        /// <summary>
        /// Parallel to EnableKeys: index k pairs a gimmick id with its enable flag. Run defaults
        /// every flag to true except index 3, the beam sweep. RunGimmick sends index + 1 as the
        /// gimmick code.
        /// </summary>
        private static readonly string[] Ids =
            { "poison_breath", "mire_flood", "bone_rope", "poison_beam_sweep" };
        // 마지막 기믹(poison_beam_sweep)만 기본 off.
        private static readonly string[] EnableKeys =
            { "enableBreath", "enableFlood", "enableRope", "enableBeam" };

        /// <summary>
        /// Returns a new list, so the caller's enabled list is never reordered.
        /// </summary>
        internal static List<string> BuildOrder(int round, List<string> enabled, string lastOfPrev, bool firstFixed)
        {
            List<string> result = new List<string>(enabled);
            // In round 1 with firstFixed, the configured order is kept as it is.
            if (round == 1 & firstFixed) return result;
            // Fisher-Yates shuffle: the int Random.Range upper bound is exclusive, so j falls
            // in 0..i and every permutation is equally likely.
            for (int i = result.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                string tmp = result[i];
                result[i] = result[j];
                result[j] = tmp;
            }
            // Stops the last gimmick of the previous round from opening the next one. Example:
            // lastOfPrev is "bone_rope" and the shuffle gives [bone_rope, poison_breath,
            // mire_flood]. Then j is 1 or 2, giving for instance [poison_breath, bone_rope,
            // mire_flood]. With a single enabled gimmick no swap is possible, so it repeats.
            if (lastOfPrev != null && result.Count > 1 && result[0] == lastOfPrev)
            {
                int j = Random.Range(1, result.Count);
                string tmp = result[0];
                result[0] = result[j];
                result[j] = tmp;
            }

            return result;
        }

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Only the network owner drives the cycle. Other clients leave at once.
            if (nview == null || !nview.IsOwner()) yield break;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            // Without an arena, the boss position is the center and the radius falls back to 30.
            var c = new BoneCycleCtx
            {
                Owner = owner, Boss = boss, NView = nview, P = p, Arena = arena,
                StopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0.0),
                CheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0),
                AnimTrigger = RiftJson.GetStr(p, "animTriggerName", ""),
                Center = (arena != null) ? arena.transform.position : boss.transform.position,
                Radius = (arena != null) ? arena.FloorRadius : 30f
            };
            Plugin.Log.LogInfo(string.Format(
                "[Rift] 본매스 3페이즈 시작: 체력={0:0.000}, 아레나 {1}, 반경={2:0.#}",
                (double)boss.GetHealthPercentage(), (arena != null) ? "있음" : "없음", (double)c.Radius));
            // The finally block runs whether the loop ends by break, by CanRun failing, or by the
            // coroutine being stopped. So the hold is always released and the end is logged.
            try
            {
                yield return Entry(c);
                if (c.CanRun)
                {
                    float intro = c.Num("introSeconds", 3.0);
                    BoneCycleCommon.Evt(nview, 0, 1, boss.transform.position, new Vector3(intro, 0f, 0f));
                    BoneCycleCommon.Taunt(boss, "rift_taunt_p3_start");
                    // The hold lasts past the intro by a 0.5 s margin. Release then ends it as
                    // soon as the wait returns.
                    c.Hold(Time.time + intro + 0.5f);
                    yield return c.Wait(intro);
                    c.Release();
                    string lastOfPrev = null;
                    bool enrageShown = false;
                    while (c.CanRun)
                    {
                        c.Round++;
                        // Enable flags are read again each round, so changes to p take effect at
                        // the next round.
                        List<string> enabled = new List<string>();
                        for (int k = 0; k < Ids.Length; k++)
                        {
                            if (RiftJson.GetBool(p, EnableKeys[k], k != 3)) enabled.Add(Ids[k]);
                        }

                        if (enabled.Count == 0)
                        {
                            Plugin.Log.LogWarning("[Rift] 본매스 3페이즈: 켜진 기믹이 없어 코디네이터를 종료합니다(enableBreath/Flood/Rope/Beam 모두 false)");
                            break;
                        }

                        List<string> order = BuildOrder(c.Round, enabled, lastOfPrev,
                            RiftJson.GetBool(p, "firstRoundFixed", true));
                        Plugin.Log.LogInfo(string.Format(
                            "[Rift] 본매스 3페이즈 라운드 {0} 시작: 순서={1}", c.Round, string.Join(" → ", order)));
                        for (int i = 0; i < order.Count && c.CanRun; i++)
                        {
                            bool done = false;
                            // One gimmick slot is retried until it finishes without c.Abort.
                            // Before each attempt, the loop waits for the raid gate and for at
                            // least one live player.
                            while (!done && c.CanRun)
                            {
                                yield return MistSkillCommon.WaitRaid(owner, boss, c.StopAt);
                                yield return WaitPlayers(c);
                                if (!c.CanRun) break;
                                yield return RunGimmick(c, order[i], !enrageShown);
                                // enrageShown makes the enrage notice play only on the first
                                // gimmick that starts enraged.
                                if (c.Enraged) enrageShown = true;
                                done = !c.Abort;
                            }
                            lastOfPrev = order[i];
                            // No gap follows the last gimmick, because Rest comes next. The gap
                            // length is 3 s when enraged and 4 s otherwise.
                            if (i < order.Count - 1 && c.CanRun)
                            {
                                float gap = c.Num(IsEnraged(c) ? "enrageGapSeconds" : "gimmickGapSeconds",
                                    IsEnraged(c) ? 3.0 : 4.0);
                                c.Release();
                                yield return c.Wait(gap);
                            }
                        }

                        if (!c.CanRun) break;
                        yield return Rest(c);
                        if (!c.CanRun) break;
                        yield return RepeatRitual(c);
                    }
                }
            }
            finally
            {
                c.Release();
                // The closing event is sent only while the view is valid and the boss is alive.
                if (nview != null && nview.IsValid() && boss != null && !boss.IsDead())
                    BoneCycleCommon.Evt(nview, 1, 6, boss.transform.position, Vector3.zero);
                LogEnd(c);
            }
        }

        private static bool IsEnraged(BoneCycleCtx c)
        {
            double threshold = RiftJson.GetNum(c.P, "enrageBelowHp", 0.25);
            // A threshold of 0 or below turns enrage off. With the default 0.25, a boss at 0.20
            // health is enraged.
            return threshold > 0.0 && c.Boss != null && (double)c.Boss.GetHealthPercentage() <= threshold;
        }

        private static IEnumerator Entry(BoneCycleCtx c)
        {
            BossPhaseController o = c.Owner;
            // Reads the ritual history before Jars.Clear wipes it.
            bool hadRitual = o.Jars.CycleNo > 0;
            // Bumps the stun generation before waiting for a running stun.
            o.StunGen++;
            float limit = Time.time + c.Num("entryCleanupWaitSeconds", 2.0);
            // Waits up to entryCleanupWaitSeconds (default 2 s), polling every 0.1 s, for any
            // running jar ritual or stun to end. After that the state is reset anyway.
            while (c.CanRun && Time.time < limit && (o.Jars.Current != 0 || o.StunActive))
                yield return new WaitForSeconds(0.1f);
            ZDO zdo = c.NView.GetZDO();
            if (zdo != null)
            {
                // Puts guard values back to neutral: multiplier 1 and HP floor 0.
                zdo.Set("Rift_GuardMult", 1f);
                zdo.Set("Rift_GuardHpFloor", 0f);
            }

            o.Jars.Clear();
            if (hadRitual) PoisonJarState.Evt(c.NView, 0, 15, c.Boss.transform.position, 1f);
            o.SkillsPausedUntil = 0f;
            BaseAI ai = c.Boss.GetComponent<BaseAI>();
            // Turns the boss AI back on after it may have been disabled.
            if (ai != null) ai.enabled = true;
            Plugin.Log.LogInfo(string.Format("[Rift] 본매스 3페이즈 진입 정리: 의식 이력={0}, 의식 상태={1}, 기절 진행={2}",
                    hadRitual, o.Jars.Current, o.StunActive));
        }

        private static IEnumerator WaitPlayers(BoneCycleCtx c)
        {
            while (c.CanRun && c.LivePlayers().Count == 0)
                yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator RunGimmick(BoneCycleCtx c, string id, bool allowEnrageNotice)
        {
            Dictionary<string, object> gp = c.Owner.PhaseParams(id);
            // With pauseOthers (the default), the hold is given float.MaxValue, so it lasts until
            // a Release. Otherwise it is given 0.
            bool pause = RiftJson.GetBool(gp, "pauseOthers", true);
            c.Abort = false;
            c.GimmickDone = false;
            c.Hold(pause ? float.MaxValue : 0f);
            c.Enraged = IsEnraged(c);
            if (c.Enraged & allowEnrageNotice)
            {
                BoneCycleCommon.Evt(c.NView, 0, 4, c.Boss.transform.position, Vector3.zero);
                Plugin.Log.LogInfo("[Rift] 본매스 3페이즈: 광폭 진입(체력 25% 이하)");
                // The enrage notice adds a 1.5 s pause before the gimmick, and the gimmick is
                // skipped if the cycle stopped meanwhile.
                yield return c.Wait(1.5f);
                if (!c.CanRun) yield break;
            }

            List<Player> players = c.LivePlayers();
            // Sorting by player ID gives the gimmick the same player order on every run.
            players.Sort((Player a, Player b) => a.GetPlayerID().CompareTo(b.GetPlayerID()));
            c.Players = players;
            float rootY = PlainsSkillCommon.FloorY(c.Arena, c.Boss);
            c.FloorY = SwampSkillCommon.SurfaceY(c.Center, c.Radius, c.Arena, rootY, false);
            Plugin.Log.LogInfo(string.Format("[Rift] 3페이즈 바닥 높이: 루트 y={0:0.##}, 실제 윗면 y={1:0.##} ({2})",
                    rootY, c.FloorY, id));
            // Only the rope and beam sweep start from the arena center. The other gimmicks start
            // where the boss stands.
            if (id == "bone_rope" || id == "poison_beam_sweep") TeleportBossToCenter(c, id);
            Vector3 position = c.Boss.transform.position;
            // c.S is the boss position dropped onto the measured floor surface. The gimmicks use
            // it as their origin.
            c.S = new Vector3(position.x, c.FloorY, position.z);
            // Gives 1 to 4 in Ids order.
            int code = System.Array.IndexOf(Ids, id) + 1;
            BoneCycleCommon.Evt(c.NView, code, 5, c.S, new Vector3(c.Enraged ? 1f : 0f, 0f, 0f));
            Plugin.Log.LogInfo(string.Format("[Rift] 본매스 3페이즈 기믹 시작: {0}(라운드 {1}), 인원 n={2}, 광폭={3}, 체력={4:0.000}",
                    id, c.Round, players.Count, c.Enraged, c.Boss.GetHealthPercentage()));
            BaseAI ai = SwampSkillCommon.BeginCast(c.Boss, c.AnimTrigger);
            // The watcher runs alongside the gimmick. It only sets c.Abort, and the retry loop in
            // Run reacts to that flag.
            c.Owner.StartCoroutine(NoPlayerWatch(c));
            switch (id)
            {
                case "poison_breath":
                    yield return PoisonBreathSkill.Run(c, gp);
                    break;
                case "mire_flood":
                    yield return MireFloodSkill.Run(c, gp);
                    break;
                case "bone_rope":
                    yield return BoneRopeSkill.Run(c, gp);
                    break;
                case "poison_beam_sweep":
                    yield return PoisonBeamSweepSkill.Run(c, gp);
                    break;
            }
            // Setting GimmickDone ends the watcher's loop at its next check.
            c.GimmickDone = true;
            SwampSkillCommon.EndCast(ai);
            if (c.Abort) Plugin.Log.LogWarning("[Rift] 본매스 3페이즈: " + id + " 중단(아레나 플레이어 0명 3초) — 같은 기믹을 다시 시작합니다");
        }

        private static void TeleportBossToCenter(BoneCycleCtx c, string gimmick)
        {
            Character boss = c.Boss;
            if (boss == null || !c.NView.IsOwner()) return;
            Vector3 position = boss.transform.position;
            Vector3 target = new Vector3(c.Center.x, c.FloorY, c.Center.z);
            // Teleport is skipped when the boss is already within 0.5 m of the center
            // horizontally.
            if (SwampSkillCommon.Horizontal(position, target) < 0.5f) return;
            BoneCycleCommon.Evt(c.NView, 0, 8, position, Vector3.zero);
            boss.GetComponent<BaseAI>()?.StopMoving();
            boss.transform.position = target;
            // The Rigidbody position is set too, and its velocity zeroed, so physics does not keep
            // the old position or momentum.
            Rigidbody body = boss.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = target;
                body.velocity = Vector3.zero;
            }
            BoneCycleCommon.Evt(c.NView, 0, 8, target, Vector3.zero);
            foreach (var pl in c.LivePlayers())
            {
                float dist = SwampSkillCommon.Horizontal(pl.transform.position, target);
                // Pushes players off the landing spot. Strength is 3 - dist, so a player 0.5 m
                // away gets 2.5, and one at 1.9 m gets 1.1.
                if (dist < 2f) WaveKnockback.Send(pl, target, 3f - dist);
            }
            Plugin.Log.LogInfo(string.Format("[Rift] {0}: 보스를 아레나 중앙으로 순간이동 ({1:0.#},{2:0.#}) -> ({3:0.#},{4:0.#})",
                    gimmick, position.x, position.z, target.x, target.z));
        }

        private static IEnumerator NoPlayerWatch(BoneCycleCtx c)
        {
            float since = -1f;
            // Each new watcher takes a new generation. An older watcher sees the mismatch and
            // exits, so only the newest one can set Abort.
            int gen = ++c.WatchGen;
            while (c.WatchGen == gen && !c.GimmickDone && c.CanRun)
            {
                yield return new WaitForSeconds(0.5f);
                // Empty checks must stay empty for at least 3 s. At the 0.5 s poll, Abort is
                // therefore set about 3 to 3.5 s after the arena empties. Any live player resets
                // the timer.
                if (c.LivePlayers().Count == 0)
                {
                    if (since < 0f)
                        since = Time.time;
                    else if (Time.time - since >= 3f)
                    {
                        c.Abort = true;
                        break;
                    }
                }
                else
                    since = -1f;
            }
        }

        private static IEnumerator Rest(BoneCycleCtx c)
        {
            bool enr = IsEnraged(c);
            // Rest lasts 10 s when enraged and 15 s otherwise, with the hold kept 0.5 s past it.
            float rest = c.Num(enr ? "enrageRestSeconds" : "restSeconds", enr ? 10.0 : 15.0);
            float vuln = c.Num("restVulnPercent", 0.0);
            BoneCycleCommon.Evt(c.NView, c.Round, 2, c.Boss.transform.position, new Vector3(rest, 0f, 0f));
            c.Hold(Time.time + rest + 0.5f);
            Plugin.Log.LogInfo(string.Format("[Rift] 본매스 3페이즈 휴식 시작: 라운드 {0}, {1:0.#}초, 광폭={2}, restVulnPercent={3:0.#}(0 초과 값은 아직 미구현), 체력={4:0.000}",
                    c.Round, rest, enr, vuln, c.Boss.GetHealthPercentage()));
            yield return c.Wait(rest);
            BoneCycleCommon.Evt(c.NView, c.Round, 3, c.Boss.transform.position, Vector3.zero);
            c.Release();
            Plugin.Log.LogInfo(string.Format("[Rift] 본매스 3페이즈 휴식 종료: 라운드 {0}", c.Round));
        }

        private static IEnumerator RepeatRitual(BoneCycleCtx c)
        {
            Dictionary<string, object> jp = c.Owner.PhaseParams("poison_jar");
            // Skipped when no poison_jar parameters exist or when repeatRitual is false.
            if (jp.Count == 0 || !RiftJson.GetBool(jp, "repeatRitual", true)) yield break;
            int every = System.Math.Max(1, RiftJson.GetInt(jp, "repeatRitualEveryRounds", 1));
            // every is at least 1. With every = 2, the ritual runs after rounds 2, 4, 6 and so on.
            if (c.Round % every != 0) yield break;
            yield return MistSkillCommon.WaitRaid(c.Owner, c.Boss, c.StopAt);
            yield return WaitPlayers(c);
            if (!c.CanRun) yield break;
            // The hold is released both before and after the ritual, so the ritual and the next
            // round start without it.
            c.Release();
            Plugin.Log.LogInfo(string.Format("[Rift] 본매스 순회: 라운드 {0} 종료 → 독 항아리 의식 재시작 (체력={1:0.000}, 광폭={2})",
                    c.Round, c.Boss.GetHealthPercentage(), IsEnraged(c)));
            yield return PoisonJarSkill.RunRepeat(c.Owner, c.Boss, jp);
            c.Release();
            if (c.CanRun)
                Plugin.Log.LogInfo(string.Format("[Rift] 본매스 순회: 의식 종료 → 3페이즈 라운드 시작 (다음 라운드 {0}, 체력={1:0.000})",
                        c.Round + 1, c.Boss.GetHealthPercentage()));
        }

        private static void LogEnd(BoneCycleCtx c)
        {
            // Handles a boss that is already gone, logging placeholders instead of reading from
            // it.
            string state = (c.Boss == null)
                ? "null"
                : (c.Boss.IsDead() ? "사망" : "생존");
            string health = (c.Boss != null)
                ? c.Boss.GetHealthPercentage().ToString("0.000")
                : "-";
            string isOwner = "-";
            ZNetView nview = (c.Boss != null)
                ? c.Boss.GetComponent<ZNetView>()
                : null;
            if (nview != null) isOwner = nview.IsOwner().ToString();
            Plugin.Log.LogWarning(string.Format("[Rift] 본매스 3페이즈 코디네이터 종료: 보스={0}, 체력={1}, 라운드={2}, IsOwner={3}",
                    state, health, c.Round, isOwner));
        }
    }
}
