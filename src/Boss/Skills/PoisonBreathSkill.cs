/*
 * Runs a boss poison-breath attack and a poison-jar bomb mechanic, and pushes non-player
 * characters out of a circle. PoisonBreathSkill.Run places cover rocks through PlaceRocks,
 * broadcasts rock and charge events, and then fires a number of blasts. Each blast damages only
 * the players whose straight line to the boss misses every rock. PoisonJarBomb keeps bomb groups
 * in the shared c.S.Bombs map: NewGroup creates one, TickContagion adds nearby players before the
 * deadline, TickExplosions resolves groups whose deadline has passed, and Defuse removes a group
 * early. PoisonJarKeepout.Push moves locally owned non-player characters outward each time it is
 * called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 독 숨결 — 바위 배치 → 충전 텔레그래프(+도발 대사) → N발 분출(기본 3발).
    /// 각 분출마다 보스와의 사이가 바위에 가리지 않은 플레이어만 최대 HP 비율 피해.
    /// </summary>
    internal static class PoisonBreathSkill
    {
        internal const string Id = "poison_breath";

        // 바위 크기 배율 / 반경(배율 반영).
        internal static float RockScale(Dictionary<string, object> p)
            => Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "rockScale", 1.4));
        /// <summary>
        /// Both Run and PlaceRocks read this radius, so rock spacing and the cover test use the
        /// same size. The scale is floored at 0.5, and the defaults give 1.2 × 1.4 = 1.68.
        /// </summary>
        internal static float RockRadius(Dictionary<string, object> p)
            => (float)RiftJson.GetNum(p, "rockRadius", 1.2) * RockScale(p);

        /// <summary>
        /// The coroutine places the rocks, announces them and the charge, waits out the charge,
        /// then fires the blasts at set intervals and finishes with end event 14.
        /// </summary>
        internal static IEnumerator Run(BoneCycleCtx c,
                                        Dictionary<string, object> p)
        {
            // When enraged, it reads the enrage keys and uses harsher defaults: a 4 s charge
            // instead of 5, a 1.2 s interval instead of 1.5, and damage of 0.55 instead of 0.45.
            bool enr = c.Enraged;
            float charge = (float)RiftJson.GetNum(p,
                enr ? "enrageChargeSeconds" : "chargeSeconds", enr ? 4.0 : 5.0);
            // The blast count is floored at 1, so a value of zero or less in the config still
            // gives one blast.
            int blasts = Mathf.Max(1, RiftJson.GetInt(p, "blasts", 3));
            float interval = (float)RiftJson.GetNum(p,
                enr ? "enrageBlastInterval" : "blastInterval", enr ? 1.2 : 1.5);
            double damage = RiftJson.GetNum(p,
                enr ? "enrageDamagePercent" : "damagePercent", enr ? 0.55 : 0.45);
            float rockR = RockRadius(p);
            float rockH = (float)RiftJson.GetNum(p, "rockHeight", 3.5) * RockScale(p);
            // The pad widens only the disk used by the cover test in Blast. Placement spacing
            // still uses the bare rock radius.
            float pad = (float)RiftJson.GetNum(p, "shadowPad", 0.15);
            int want = Mathf.Max(1, RiftJson.GetInt(p, "rockCount", 2));

            // Rocks are placed once, before the telegraph, and every blast tests against this same
            // list.
            List<Vector3> rocks = PlaceRocks(c, p, c.Players, want);

            Plugin.Log.LogInfo($"[Rift] 독 숨결: n={c.Players.Count}, 바위 {rocks.Count}개(요청 {want}), 광폭={enr}, 충전 {charge:0.#}초");

            ZNetView nv = c.NView;
            // One random id ties charge event 11 to end event 14. Rock events use the rock index
            // as their id, and blast events use the blast number.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            // 중단돼도 finally에서 종료 이벤트(14)를 보장.
            bool ended = false;
            try
            {
                // 이벤트 10 바위 표식 — (반경, 높이, 수명).
                float lifetime = charge + interval * (blasts - 1) + 6f;
                // The marker lifetime spans the charge, the gaps between blasts and 6 s of slack.
                // With the defaults that is 5 + 1.5 × 2 + 6 = 14 s.
                for (int i = 0; i < rocks.Count; i++)
                    BoneCycleCommon.Evt(nv, i, 10, rocks[i],
                        new Vector3(rockR, rockH, lifetime));

                // 이벤트 11 충전 텔레그래프 — (충전, 발수, 간격).
                BoneCycleCommon.Evt(nv, seed, 11, c.S,
                    new Vector3(charge, blasts, interval));
                BoneCycleCommon.Taunt(c.Boss, "rift_taunt_p3_breath");

                yield return c.Wait(charge);

                for (int k = 1; k <= blasts && c.Alive; k++)
                {
                    if (k > 1)
                    {
                        yield return c.Wait(interval);
                        if (!c.Alive) break;
                    }
                    BoneCycleCommon.Evt(nv, k, 12, c.S, Vector3.zero);
                    Blast(c, rocks, rockR + pad, damage, k);
                }

                yield return c.Wait(0.6f); // 마지막 분출 후 여유.
                BoneCycleCommon.Evt(nv, seed, 14, c.S, Vector3.zero); // 종료 이벤트
                // The flag is set only after event 14 has been sent, so the finally block never
                // sends it a second time.
                ended = true;
                yield return c.Wait(1.5f);
            }
            finally
            {
                if (!ended && nv != null && nv.IsValid())
                    BoneCycleCommon.Evt(nv, seed, 14, c.S, Vector3.zero);
            }
        }

        // 분출 1발 — 안 가린 자(= 바위 뒤가 아닌 자)만 피해.
        private static void Blast(BoneCycleCtx c, List<Vector3> rocks,
                                  float coverRadius, double damage, int k)
        {
            // Cover is tested in the XZ plane only, so height differences between the boss, rocks
            // and players are ignored.
            Vector2 boss = new Vector2(c.S.x, c.S.z);
            List<long> covered = new List<long>();
            List<long> hit = new List<long>();
            // 보스→플레이어 선분이 바위 원반(coverRadius)을 지나면 가림.
            foreach (Player player in c.LivePlayers())
            {
                long pid = player.GetPlayerID();
                Vector2 ppos = new Vector2(player.transform.position.x,
                                           player.transform.position.z);
                int rock = -1;
                // The search stops at the first rock that blocks the line. The index is used only
                // for the log.
                for (int r = 0; r < rocks.Count && rock < 0; r++)
                    if (BoneCycleMath.SegmentBlocked(
                        boss, ppos, new Vector2(rocks[r].x, rocks[r].z), coverRadius))
                        rock = r;
                if (rock >= 0)
                {
                    covered.Add(pid);
                    BoneCycleCommon.PlayerEvt(c.NView, pid, 1, 0f); // 무사 텍스트만
                    Plugin.Log.LogInfo($"[Rift] 숨결 가림 분출{k}: player={pid}, 바위#{rock}");
                }
                else
                {
                    hit.Add(pid);
                    // Damage is applied only to players who are not covered. The percent is passed
                    // through to HitFlat unchanged.
                    BoneCycleCommon.HitFlat(c.Boss, c.NView, player, damage);
                    // 맞음 텍스트(피해 %).
                    BoneCycleCommon.PlayerEvt(c.NView, pid, 2,
                        Mathf.Round((float)damage * 100f));
                }
            }
            Plugin.Log.LogInfo($"[Rift] 독 숨결 분출 {k}: 가림 {covered.Count}({string.Join(",", covered)}) / 피격 {hit.Count}({string.Join(",", hit)})");
        }

        // 바위 배치
        //   ① 각 플레이어 주변 near~far
        //   ② 시야 보강: 플레이어 주변 visMin~visMax
        //   ③ 부족분: 보스에서 minBoss~maxBoss
        //   ④ 그래도 부족: 보스 원주 12m
        //   ⑤ 최후: 물리 막힘 검사 없이 보스에서 minBoss~maxBoss
        internal static List<Vector3> PlaceRocks(BoneCycleCtx c,
                                                 Dictionary<string, object> p,
                                                 List<Player> players, int target)
        {
            float rockR = RockRadius(p);
            // This limit keeps whole rocks a wall margin inside the arena. For example, radius 30
            // − 3 − 1.68 = 25.32.
            float limit = c.Radius - (float)RiftJson.GetNum(p, "wallMargin", 3.0) - rockR;
            float minBoss = (float)RiftJson.GetNum(p, "rockMinFromBoss", 8.0);
            float maxBoss = (float)RiftJson.GetNum(p, "rockMaxFromBoss", 20.0);
            float near = (float)RiftJson.GetNum(p, "rockNearMin", 3.0);
            float far = (float)RiftJson.GetNum(p, "rockNearMax", 7.0);
            float sep = (float)RiftJson.GetNum(p, "rockSeparation", 5.0);
            float playerClear = rockR + (float)RiftJson.GetNum(p, "rockPlayerClear", 1.0);
            // Candidates within 4 m of this fixed point, 3 m off the centre on both x and z, are
            // rejected as rej[4].
            Vector3 keep = c.Center + new Vector3(3f, 0f, 3f);
            List<Vector3> rocks = new List<Vector3>();
            int[] rej = new int[7]; // 0 반경 1 보스서클 2 과밀 3 플레이어 4 비석 5 그림자 6 물리

            // A candidate keeps its x and z, and its height is replaced by the floor height at
            // that spot.
            Vector3 Lift(Vector3 v) => new Vector3(v.x, PoisonJarPlacement.FloorAt(v, c.Arena, c.FloorY), v.z);
            // 한 후보 심사. minSep: 다른 바위와의 최소 간격. checkBlocked: 물리 막힘 후보 제외.
            bool TryAdd(Vector3 q, float minSep, bool checkBlocked = true)
            {
                // Checks run in a fixed order, and only the first failing rule is counted in rej.
                if (SwampSkillCommon.Horizontal(q, c.Center) > limit) { rej[0]++; return false; }
                float bd = SwampSkillCommon.Horizontal(q, c.S);
                if (bd < minBoss || bd > maxBoss) { rej[1]++; return false; }
                foreach (Vector3 r in rocks)
                    if (SwampSkillCommon.Horizontal(q, r) < minSep) { rej[2]++; return false; }
                foreach (Player player in players)
                    if (SwampSkillCommon.Horizontal(q,
                            player.transform.position) < playerClear) { rej[3]++; return false; }
                if (SwampSkillCommon.Horizontal(q, keep) < 4f) { rej[4]++; return false; }
                // 그림자 규칙 — 바위 뒤(보스 반대쪽) 가림 자리가 아레나 안이어야 함.
                Vector3 outDir = q - c.S; outDir.y = 0f;
                // The probe point lies rockR + 1.5 beyond the rock, on the side away from the
                // boss. It must stay within Radius − 1 of the centre, so the hiding spot behind
                // each rock can be reached.
                Vector3 shadow = q + outDir.normalized * (rockR + 1.5f);
                if (SwampSkillCommon.Horizontal(shadow, c.Center) > c.Radius - 1f)
                    { rej[5]++; return false; }
                // Only step ⑤ passes false here, so physics blocking is skipped only as a last
                // resort.
                if (checkBlocked && PoisonJarPlacement.Blocked(q, c.Arena)) { rej[6]++; return false; }
                return true;
            }

            // 어느 플레이어에게서든 visMax 이내에 있는 바위 수.
            float visMax = (float)RiftJson.GetNum(p, "rockVisibleMax", 16.0);
            // A rock counts once if any player is within visMax of it; the inner break stops it
            // being counted again for other players.
            int Vis()
            {
                int count = 0;
                foreach (Vector3 r in rocks)
                    foreach (Player pl in players)
                        if (SwampSkillCommon.Horizontal(r,
                                pl.transform.position) <= visMax) { count++; break; }
                return count;
            }

            // ① 각 생존자 주변(near~far)
            foreach (Player player in players)
            {
                if (rocks.Count >= target) break;
                // Each player gets up to 30 random tries and at most one rock. The outer check
                // ends this step once the target is reached.
                for (int t = 0; t < 30; t++)
                {
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    Vector3 q = Lift(player.transform.position
                        + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                          * UnityEngine.Random.Range(near, far));
                    if (TryAdd(q, sep)) { rocks.Add(q); break; }
                }
            }
            // 시야 보강 목표 = 바위 수
            int wantVis = target;
            // ② 시야 보강 — 플레이어에게서 visMin~visMax 안에 추가(분리 완화: sep → 3.5)
            float visMin = (float)RiftJson.GetNum(p, "rockVisibleMin", 6.0);
            // With no players, the stage count is 0, which avoids Random.Range(0, 0) on an empty
            // list.
            for (int stage = 0; stage < (players.Count > 0 ? 2 : 0)
                                && Vis() < wantVis; stage++)
            {
                float s = stage == 0 ? sep : 3.5f;
                // Because wantVis equals target and rocks.Count must stay below target, this step
                // can only add rocks while the total is still short.
                for (int t = 0; t < 80 && Vis() < wantVis && rocks.Count < target; t++)
                {
                    Player pl = players[UnityEngine.Random.Range(0, players.Count)];
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    Vector3 q = Lift(pl.transform.position
                        + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                          * UnityEngine.Random.Range(visMin, visMax));
                    if (TryAdd(q, s)) rocks.Add(q);
                }
            }
            // ③ 부족분: 보스에서 minBoss~maxBoss(분리 완화: sep → 3.5)
            for (int stage = 0; stage < 2 && rocks.Count < target; stage++)
            {
                float s = stage == 0 ? sep : 3.5f;
                // Each missing rock gets 40 tries. One run of failures ends this stage, and the
                // next stage repeats with 3.5 m spacing.
                while (rocks.Count < target)
                {
                    bool added = false;
                    for (int t = 0; t < 40 && !added; t++)
                    {
                        float a = UnityEngine.Random.value * Mathf.PI * 2f;
                        Vector3 q = Lift(c.S
                            + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                              * UnityEngine.Random.Range(minBoss, maxBoss));
                        if (TryAdd(q, s)) { rocks.Add(q); added = true; }
                    }
                    if (!added) break;
                }
            }
            // ④ 그래도 부족: 보스 원주 12m, 분리 거리를 각도 간격으로 강제
            if (rocks.Count < target)
            {
                float a0 = UnityEngine.Random.value * Mathf.PI * 2f;
                for (int k = 0; k < target && rocks.Count < target; k++)
                {
                    // The angles are spread evenly; for a target of 2 the two points sit on
                    // opposite sides of the boss. The 12 m ring passes the default 8–20 m
                    // boss-distance rule, but it would fail if those keys exclude 12.
                    float ang = a0 + k * Mathf.PI * 2f / target;
                    Vector3 q = Lift(c.S + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 12f);
                    if (TryAdd(q, 0f)) rocks.Add(q);
                }
            }
            // ⑤ 최후 — 물리 막힘 검사를 풀고 분리 거리를 단계별로 완화(sep → 3.5 → 0), 위치 규칙은 유지.
            if (rocks.Count < target)
            {
                for (int stage = 0; stage < 3 && rocks.Count < target; stage++)
                {
                    // Spacing relaxes from sep to 3.5 and then to 0, while the arena,
                    // boss-distance, player, fixed-point and shadow rules still apply.
                    float s = stage == 0 ? sep : (stage == 1 ? 3.5f : 0f);
                    for (int t = 0; t < 60 && rocks.Count < target; t++)
                    {
                        float a = UnityEngine.Random.value * Mathf.PI * 2f;
                        Vector3 q = Lift(c.S
                            + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                              * UnityEngine.Random.Range(minBoss, maxBoss));
                        if (TryAdd(q, s, false)) rocks.Add(q);
                    }
                }
                if (rocks.Count < target)
                    Plugin.Log.LogWarning($"[Rift] 독 숨결 바위 부족: {rocks.Count}/{target}개 (위치 규칙만으로도 후보 없음, limit={limit:0.#}, 보스 거리 {minBoss:0.#}~{maxBoss:0.#})");
            }
            Plugin.Log.LogInfo($"[Rift] 독 숨결 거절: 반경 {rej[0]}, 보스거리 {rej[1]}, 간격 {rej[2]}, 플레이어 {rej[3]}, 비석 {rej[4]}, 그림자 {rej[5]}, 물리막힘 {rej[6]}");
            Plugin.Log.LogInfo($"[Rift] 독 숨결 바위 배치: {rocks.Count}/{target}개, 시야 안(플레이어 {visMax:0.#}m 이내) {Vis()}개, 반경 {rockR:0.##}");
            // The list can hold fewer rocks than the target, or none at all. With no rocks, Blast
            // treats every live player as uncovered.
            return rocks;
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  독 항아리 폭탄
    // ════════════════════════════════════════════════════════════════

    /// <summary>
    /// 폭탄 그룹 — 생성/해체, 접촉 반경 안의 플레이어에게 전이, 만료 시 보유자 전원
    /// 최대체력 비율 피해 + 회복 지대.
    /// </summary>
    internal static class PoisonJarBomb
    {
        // 폭발 피해 비율 — 보유자 k명: basePct × 0.5^(k-1), 하한 minPct.
        // 인원 n≥2이고 전원(k≥n)이 보유하면 하한.
        internal static double BlastPercent(int k, int n, double basePct, double minPct)
            => n >= 2 && k >= n ? minPct
                : Math.Max(minPct, basePct * Math.Pow(0.5, k - 1));

        // ── 생성 ──

        internal static int NewGroup(JarCtx c, long origin, float deadline)
        {
            // The thrower starts as the only holder. The id from NextId is the key into c.S.Bombs
            // and is also returned to the caller.
            PoisonJarState.BombGroup g = new PoisonJarState.BombGroup
            {
                Id = c.S.NextId(),
                Origin = origin,
                Deadline = deadline,
            };
            g.Holders.Add(origin);
            c.S.Bombs[g.Id] = g;
            return g.Id;
        }

        /// <summary>그룹 해체 — 투척자를 제외한 보유자에게 해제 이벤트(-2).</summary>
        internal static void Defuse(JarCtx c, int groupId)
        {
            // An unknown id does nothing. The group is removed from the map before the release
            // events are sent.
            if (!c.S.Bombs.TryGetValue(groupId, out PoisonJarState.BombGroup g)) return;
            c.S.Bombs.Remove(groupId);
            // 투척자(Origin)는 제외
            foreach (long h in g.Holders)
                if (h != g.Origin) PoisonJarState.BombEvt(c.NView, h, groupId, -2f);
        }

        /// <summary>
        /// Spreads each bomb from its holders to any player within contactRadius, but only once the
        /// remaining time is at or below contagionFromSeconds.
        /// </summary>
        internal static void TickContagion(JarCtx c, float now,
                                           List<Player> players)
        {
            float radius = c.Num("contactRadius", 1.5);
            // 폭발 contagionFromSeconds초 전부터 전이(0이면 항상).
            float from = c.Num("contagionFromSeconds", 10.0);
            // It iterates over copies because Holders grows during the loop. Since holders are
            // copied per group, a player infected in this tick does not spread it further until
            // the next tick.
            foreach (PoisonJarState.BombGroup g in new List<PoisonJarState.BombGroup>(c.S.Bombs.Values))
            {
                float left = g.Deadline - now;
                // Groups at or past their deadline are skipped here and left for TickExplosions.
                if (left <= 0f) continue; // 이미 종료된 그룹(폭발 루프가 곧 처리)
                if (from > 0f && left > from) continue; // 아직 전이창 전
                foreach (long hid in new List<long>(g.Holders))
                {
                    Player holder = JarCtx.Find(players, hid);
                    if (holder == null) continue;
                    foreach (Player cand in players)
                    {
                        long qid = cand.GetPlayerID();
                        if (g.Holders.Contains(qid)) continue;
                        // 접촉 반경 밖이면 전이 안 함.
                        if (SwampSkillCommon.Horizontal(
                                holder.transform.position,
                                cand.transform.position) > radius) continue;
                        g.Holders.Add(qid);
                        // The new holder is sent the current remaining time, so every holder's
                        // timer ends at the same deadline.
                        PoisonJarState.BombEvt(c.NView, qid, g.Id,
                            left); // 잔여시간 승계
                        Plugin.Log.LogInfo($"[Rift] 독 항아리: 폭탄 전이 group={g.Id} h={hid} -> q={qid} k={g.Holders.Count}");
                    }
                }
            }
        }

        /// <summary>
        /// Resolves every group whose deadline has passed: it removes the group, clears the
        /// thrower's jar, releases the other holders, damages the holders who are present and then
        /// opens a heal zone.
        /// </summary>
        internal static void TickExplosions(JarCtx c, float now, List<Player> players)
        {
            // The player count is floored at 1, so the explosion percent is computed even when the
            // player list is empty.
            int n = Mathf.Max(1, players.Count); // 참가 인원
            double basePct = Pct(c, "blastBasePercent", 0.50);
            double minPct = Pct(c, "blastMinPercent", 0.10);
            foreach (PoisonJarState.BombGroup g in new List<PoisonJarState.BombGroup>(c.S.Bombs.Values))
            {
                if (now < g.Deadline) continue;

                c.S.Bombs.Remove(g.Id);

                // 투척자 항아리 소멸은 보유자 처리 전에 수행.
                List<Player> holderList = new List<Player>();
                // Holders who are not in the current player list take no damage, but they still
                // receive the release event below.
                foreach (long hid in g.Holders)
                {
                    Player h = JarCtx.Find(players, hid);
                    if (h != null) holderList.Add(h);
                }
                // The thrower's jar is removed only if it still belongs to this group. LastLostAt
                // records the time of loss.
                if (c.S.Jars.TryGetValue(g.Origin, out PoisonJarState.HeadJar origin)
                    && origin.GroupId == g.Id)
                {
                    c.S.Jars.Remove(g.Origin);
                    c.S.LastLostAt[g.Origin] = now;
                    PoisonJarState.PlayerEvt(c.NView, g.Origin, 6, 0f); // 개별 해제 — 그룹의 다른 보유자 유지
                }
                // Value −1 marks release by explosion, while Defuse sends −2.
                foreach (long hid in g.Holders)
                    if (hid != g.Origin)
                        PoisonJarState.BombEvt(c.NView, hid, g.Id,
                            -1f); // 해제

                // ── 폭발 ──
                if (holderList.Count == 0) continue;
                int k = holderList.Count;
                // With base 0.5 and min 0.1: k=1 gives 0.5, k=2 gives 0.25, and k=3 with n=3 gives
                // the floor of 0.1. With n=1 the all-hold rule is off, so k=1 gives 0.5.
                double p = BlastPercent(k, n, basePct, minPct);
                Plugin.Log.LogInfo($"[Rift] 독 항아리: 폭발 group={g.Id} k={k} n={n} p={p:0.###}");
                foreach (Player holder in holderList)
                {
                    BlastHit(c, holder, p);
                    // The event value packs the holder count and the percent together; k=2 and
                    // p=0.25 send 2.25.
                    PoisonJarState.Evt(c.NView, g.Id, 13, holder.transform.position,
                        k + (float)p); // k + 피해 비율
                }
                // ── 회복 지대(폭발 직후) ──
                Vector3 healCenter = PoisonJarPlacement.HealZone(c);
                // The heal zone gets a new id and lasts healZoneSeconds. It is not created when no
                // holders were present, because the loop has already continued.
                PoisonJarState.Evt(c.NView, c.S.NextId(), 14, healCenter,
                    c.Num("healZoneSeconds", 10.0));
            }
        }

        private static double Pct(JarCtx c, string key, double fallback)
            => RiftJson.GetNum(c.P, key, fallback);

        // 폭발 피해 1건 — 최대체력 × percent. 보스 공격 배율(Rift_AtkMult)로 나눠
        // 배율을 상쇄하고, 회피·막기 불가.
        private static void BlastHit(JarCtx c, Player player, double percent)
        {
            // Null or dead players are skipped. Without a ZDO, the multiplier defaults to 1, and
            // it is floored at 0.01 so the division stays finite.
            if (player == null || player.IsDead()) return;
            ZDO zdo = c.NView.GetZDO();
            float atkMult = zdo != null ? zdo.GetFloat("Rift_AtkMult", 1f) : 1f;
            // For example, max health 200 with percent 0.25 and an attack multiplier of 2 gives
            // 200 × 0.25 / 2 = 25.
            float dmg = player.GetMaxHealth() * (float)percent / Mathf.Max(0.01f, atkMult);
            HitData hit = new HitData(dmg)
            {
                m_dodgeable = false,
                m_blockable = false,
                m_point = player.transform.position,
            };
            hit.SetAttacker(c.Boss);
            player.Damage(hit);
            // A hit effect is broadcast to all clients, 0.3 m above each damaged player.
            c.NView.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx",
                player.transform.position + Vector3.up * 0.3f);
        }
    }

    /// <summary>
    /// 반경 안의 비플레이어 캐릭터(이 클라이언트 소유)를 바깥으로 밀어냄 —
    /// 1회당 최대 StepMax, 아레나가 있으면 그 안으로 제한.
    /// </summary>
    internal static class PoisonJarKeepout
    {
        private const float StepMax = 1.5f; // 한 번에 밀어내는 최대 거리
        private const float Extra = 0.2f;
        /// <summary>
        /// Characters more than this vertical distance from the centre are ignored.
        /// </summary>
        private const float MaxDy = 8f;

        /// <summary>
        /// A radius of zero or less does nothing. Each call moves a character by at most StepMax,
        /// so repeated calls are needed to clear a large circle.
        /// </summary>
        internal static void Push(Vector3 center, float radius)
        {
            if (radius <= 0f) return;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(center);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                // Only characters owned by this client are moved, since position changes are made
                // on the owner's side.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                Vector3 p = c.transform.position;
                if (Mathf.Abs(p.y - center.y) > MaxDy) continue;
                Vector2 d = new Vector2(p.x - center.x, p.z - center.z);
                if (d.sqrMagnitude >= radius * radius) continue;
                float m = d.magnitude;
                // A character almost exactly at the centre is sent in a random direction.
                Vector2 dir = m > 0.01f ? d / m : UnityEngine.Random.insideUnitCircle.normalized;
                // The step aims for radius + 0.2 and is capped at 1.5. With radius 3, a character
                // at 1 m moves 1.5 m and one at 2.5 m moves 0.7 m, ending at 3.2 m.
                float step = Mathf.Min(StepMax, radius + Extra - m);
                Vector3 np = new Vector3(p.x + dir.x * step, p.y, p.z + dir.y * step);
                // When an arena is found, the new position is held within its floor radius minus 1
                // m, which can leave the character inside the circle.
                if (arena != null)
                    np = MountainSkillCommon.ClampInside(np, arena.transform.position,
                        arena.FloorRadius - 1f);
                c.transform.position = np;
                if (c.m_body != null) c.m_body.position = np; // 리지드바디 위치도 동기화
            }
        }
    }
}
