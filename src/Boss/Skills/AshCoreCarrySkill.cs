/*
 * Runs one core-carry round on the deck. It places a statue circle, spring circles and cores,
 * raises a boss shield, then polls every 0.1 s until every core is delivered or the time limit
 * ends. Each core is tracked in parallel arrays (state, holder, drop expiry, last holder position)
 * plus a player-to-core map. Every tick checks holders first, then pickups, then returns of
 * dropped cores, then heat damage on carriers once per second. Success staggers the boss, failure
 * hits every deck player and heals the boss, and the finally block clears the shield and the carry
 * visuals.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 단계 2: 코어 운반. 갑판 위에 흩어진 코어를 제한 시간 안에 재단으로 옮긴다.
    //   RunOnce = 코어 운반 시퀀스 1회. 성공하면 보스가 경직되고,
    //   실패하면 인원이 피해를 받고 보스가 회복한다.
    internal static class AshCoreCarrySkill
    {
        internal const string Id = "core_carry";
        private const float FootTolerance = 0.6f; // 홀더의 발 높이 여유 — 갑판 위에서만 집는다.
        private const int Idle = 0;
        private const int Carried = 1;
        private const int Delivered = 2;

        private const int EvLimitBar = 33;
        private const int EvCaptureEnd = 34;
        private const int EvCoreSpawn = 61;
        private const int EvCorePickup = 62;
        private const int EvCoreDrop = 63;
        private const int EvCorePlace = 64;
        private const int EvCoreReturn = 65;
        private const int EvSpringOpen = 66;
        private const int EvCarryStatue = 67;
        private const int EvCarryClear = 69;
        private const int EvStagger = 71;
        private const int AnnounceCarry = 13;
        private const int ShieldClass = 2;
        private const int BannerStart = 2;
        private const int BannerDone = 3;
        private const int BannerFail = 4;
        private const int BannerDrop = 5;
        private const float HeatInterval = 1f;

        internal static IEnumerator RunOnce(AshDeck deck, Dictionary<string, object> p, double stopAtHp)
        {
            Character boss = deck.Boss;
            ZNetView nview = deck.NView;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            List<Player> start = deck.Players();
            // With no players on the deck at the start, no round runs at all.
            if (start.Count == 0) yield break;

            int coreMax = Mathf.Max(1, RiftJson.GetInt(p, "coreMax", 2));
            float limit = (float)RiftJson.GetNum(p, "limitSeconds", 50);
            double heat = RiftJson.GetNum(p, "heatTickPercent", 0.015);
            float pickup = (float)RiftJson.GetNum(p, "pickupRadius", 1.5);
            float statueRadius = (float)RiftJson.GetNum(p, "statueRadius", 2);
            float statueOffset = (float)RiftJson.GetNum(p, "statueOffset", 5);
            float coreRing = (float)RiftJson.GetNum(p, "coreRingRadius", 24);
            int springCount = Mathf.Max(0, RiftJson.GetInt(p, "springCount", 3));
            float springRadius = (float)RiftJson.GetNum(p, "springRadius", 3);
            float springRing = (float)RiftJson.GetNum(p, "springRingRadius", 36);
            float dropLife = (float)RiftJson.GetNum(p, "dropLifeSeconds", 15);
            float stagger = (float)RiftJson.GetNum(p, "staggerSeconds", 8);
            float shieldMult = (float)RiftJson.GetNum(p, "shieldMult", 0.1);
            double failDamage = RiftJson.GetNum(p, "failDamagePercent", 0.1);
            double failHeal = RiftJson.GetNum(p, "failBossHealPercent", 0.006);

            // The core count is derived from the starting player count and coreMax, which is at
            // least 1.
            int count = AshP2Math.CoreCount(start.Count, coreMax);

            // 재단 위치는 다리 방향을 기준으로 잡는다.
            List<AscentPiece> bridges = deck.BridgePieces();
            // The first bridge's yaw orients the statue point. With no bridges, yaw 0 is used.
            float bridgeYaw = bridges.Count > 0 ? bridges[0].Yaw : 0f;
            AshPoint statue = AshP2Math.StatuePoint(deck.Center.x, deck.Center.z, statueOffset, bridgeYaw, bridges.Count);
            // 코어 자리와 샘 자리는 고리 위에서 서로 엇갈리게 놓는다.
            float startAngle = Random.value * Mathf.PI * 2f;
            List<AshPoint> home = AshP1Math.BeaconPositions(deck.Flat, coreRing, count, startAngle);
            // Springs use the same random start angle shifted by PI / count, so two cores shift
            // them by a quarter turn onto the gaps between core slots. Max(1, count) keeps the
            // division valid.
            List<AshPoint> springs = AshP1Math.BeaconPositions(deck.Flat, springRing, springCount, startAngle + Mathf.PI / Mathf.Max(1, count));
            // pos starts as a copy of home and changes when a core is dropped elsewhere. home
            // stays fixed as the return target.
            List<AshPoint> pos = new List<AshPoint>(home);
            int[] state = new int[count];
            long[] holder = new long[count];
            float[] dropAt = new float[count];
            AshPoint[] holderPos = new AshPoint[count];
            Dictionary<long, int> carrying = new Dictionary<long, int>(); // playerId → 들고 있는 코어 인덱스
            int delivered = 0;
            bool success = false;
            try
            {
                AshSkillCommon.TauntLong(boss, "rift_taunt_ash_core");
                deck.Banner(BannerStart);
                AshSkillCommon.Evt(nview, 0, EvCarryStatue, new Vector3(statue.X, deck.IslandY, statue.Z), statueRadius);
                for (int i = 0; i < springs.Count; i++)
                    AshSkillCommon.Evt(nview, i, EvSpringOpen, deck.DeckPoint(springs[i]), springRadius);
                for (int i = 0; i < count; i++)
                    AshSkillCommon.Evt(nview, i, EvCoreSpawn, deck.DeckPoint(home[i]), pickup);
                // 운반 중 보스 보호막.
                AshSkillCommon.SetShield(nview, shieldMult, ShieldClass);
                // The limit bar is sent with limit + 6 s.
                AshSkillCommon.Evt(nview, 0, EvLimitBar, boss.transform.position, limit + 6f);
                Plugin.Log.LogInfo(string.Format("[Rift] 코어 운반: 코어 {0}개, 샘 {1}곳, 인원 {2}",
                    count, springs.Count, start.Count));

                float t0 = Time.time;
                float lastHeat = t0;
                WaitForSeconds poll = new WaitForSeconds(0.1f);
                // The loop ends when time runs out or every core is delivered. After each poll,
                // the boss and view are checked, and an early yield break goes straight to the
                // finally block.
                while (Time.time - t0 < limit && delivered < count)
                {
                    yield return poll;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    float now = Time.time;
                    List<Player> players = deck.Players();
                    Dictionary<long, Player> byId = new Dictionary<long, Player>();
                    // byId is rebuilt every tick, so a holder missing from it is no longer among
                    // the deck players.
                    foreach (Player pl in players) byId[pl.GetPlayerID()] = pl;

                    // 홀더 상태 점검 — 갑판 아래로 내려가거나 이탈/사망하면 그 자리에 놓인다(재습득 가능).
                    for (int i = 0; i < count; i++)
                    {
                        if (state[i] != Carried) continue;
                        // A holder drops the core when absent from byId or when their feet are
                        // more than FootTolerance (0.6) below IslandY.
                        if (!byId.TryGetValue(holder[i], out Player h) || h.transform.position.y < deck.IslandY - FootTolerance)
                        {
                            // A holder who is still present drops the core at their current spot.
                            // An absent holder drops it at the position recorded on an earlier
                            // tick.
                            AshPoint from = (byId.TryGetValue(holder[i], out _))
                                ? new AshPoint(byId[holder[i]].transform.position.x, byId[holder[i]].transform.position.z)
                                : holderPos[i];
                            Drop(deck, i, SafeDropPoint(from, deck), state, holder, pos, dropAt, carrying, now, dropLife);
                            continue;
                        }
                        Vector3 hp = h.transform.position;
                        holderPos[i] = new AshPoint(hp.x, hp.z);
                        // Entering the statue circle delivers the core. The holder is freed, and
                        // delivered counts toward success.
                        if (AshP2Math.InCircle(hp.x, hp.z, statue, statueRadius))
                        {
                            state[i] = Delivered;
                            carrying.Remove(holder[i]);
                            holder[i] = 0L;
                            delivered++;
                            AshSkillCommon.Evt(nview, i, EvCorePlace, new Vector3(statue.X, deck.IslandY, statue.Z), 0f);
                        }
                    }

                    // 줍기 — 들고 있지 않은 인원만, 놓여 있는 코어 중 반경 안의 것.
                    List<bool> available = new List<bool>(count);
                    // available marks idle cores. Clearing an entry on pickup keeps two players
                    // from taking the same core in one tick.
                    for (int i = 0; i < count; i++) available.Add(state[i] == Idle);
                    foreach (Player pl in players)
                    {
                        long pid = pl.GetPlayerID();
                        // Each player carries at most one core, and players below the deck cannot
                        // pick one up.
                        if (carrying.ContainsKey(pid)) continue;
                        if (pl.transform.position.y < deck.IslandY - FootTolerance) continue;
                        int idx = AshP2Math.CoreInReach(pl.transform.position.x, pl.transform.position.z, pos, available, pickup);
                        if (idx < 0) continue;
                        available[idx] = false;
                        state[idx] = Carried;
                        holder[idx] = pid;
                        holderPos[idx] = new AshPoint(pl.transform.position.x, pl.transform.position.z);
                        dropAt[idx] = 0f;
                        carrying[pid] = idx;
                        AshSkillCommon.Evt(nview, AshDeck.PackId(pid), EvCorePickup, pl.transform.position, idx);
                        AshSkillCommon.AnnounceOnce(nview, AnnounceCarry, pl.transform.position);
                    }

                    // 떨어뜨린 코어는 시간이 지나면 제자리로 돌아간다.
                    for (int i = 0; i < count; i++)
                    {
                        // Only idle cores with a pending expiry return home. Cores at home have
                        // dropAt 0, and pickup resets it to 0, so a core that is picked up again
                        // is not pulled back.
                        if (!(state[i] == Idle && dropAt[i] > 0f) || now < dropAt[i]) continue;
                        dropAt[i] = 0f;
                        pos[i] = home[i];
                        AshSkillCommon.Evt(nview, i, EvCoreReturn, deck.DeckPoint(home[i]), 0f);
                        AshSkillCommon.Evt(nview, i, EvCoreSpawn, deck.DeckPoint(home[i]), pickup);
                    }

                    // Heat is checked at most once per HeatInterval (1 s). Each carrier that
                    // HeatApplies accepts takes heatTickPercent through HitFlat.
                    if (now - lastHeat >= HeatInterval)
                    {
                        lastHeat = now;
                        foreach (KeyValuePair<long, int> kv in carrying)
                        {
                            if (!byId.TryGetValue(kv.Key, out Player c)) continue;
                            if (AshP2Math.HeatApplies(true, c.transform.position.x, c.transform.position.z, springs, springRadius))
                                BoneCycleCommon.HitFlat(boss, nview, c, heat);
                        }
                    }
                }
                // Timing out with fewer deliveries than cores counts as failure.
                success = delivered >= count;
                AshSkillCommon.ClearShield(nview);
                if (success)
                {
                    AshSkillCommon.Evt(nview, 0, EvCaptureEnd, boss.transform.position, 0f);
                    deck.Banner(BannerDone);
                    AshSkillCommon.Evt(nview, 0, EvStagger, boss.transform.position, stagger);
                    yield return PlainsSkillCommon.StaggerBoss(boss, stagger);
                }
                else
                {
                    AshSkillCommon.Evt(nview, 0, EvCaptureEnd, boss.transform.position, 1f);
                    deck.Banner(BannerFail);
                    AshSkillCommon.TauntLong(boss, "rift_taunt_ash_core_fail");
                    foreach (Player pl in deck.Players()) BoneCycleCommon.HitFlat(boss, nview, pl, failDamage);
                    // Failure heals the boss by failBossHealPercent of its max health, so 0.006 of
                    // 10000 gives 60.
                    if (failHeal > 0d && boss != null && !boss.IsDead()) boss.Heal(boss.GetMaxHealth() * (float)failHeal, true);
                }
            }
            finally
            {
                // Repeats the shield clear on every exit, then sends EvCaptureEnd with -1 and the
                // carry clear, even after the success or failure events already sent.
                AshSkillCommon.ClearShield(nview);
                AshSkillCommon.Evt(nview, 0, EvCaptureEnd, boss != null ? boss.transform.position : Vector3.zero, -1f);
                AshSkillCommon.Evt(nview, 0, EvCarryClear, deck.Center, 0f);
            }
        }

        // 갑판 밖에서 떨어뜨린 코어는 갑판 위의 안전한 지점으로 옮긴다.
        private static AshPoint SafeDropPoint(AshPoint from, AshDeck deck)
        {
            // A point within BossR - 0.5 of the deck's flat center is kept. Any other point moves
            // to the nearest safe point between the inner and outer ring radii, given the intact
            // rects.
            if (AshPoint.Dist(from, deck.Flat) <= deck.Cfg.BossR - 0.5f) return from;
            return AshP2Math.NearestSafePoint(from.X, from.Z, deck.Center.x, deck.Center.z, deck.RingInner, deck.RingOuter, 1.2f, deck.IntactRects());
        }

        private static void Drop(AshDeck deck, int index, AshPoint at, int[] state, long[] holder, List<AshPoint> pos,
            float[] dropAt, Dictionary<long, int> carrying, float now, float life)
        {
            // Removes the holder's map entry, returns the core to Idle at the drop point and sets
            // its return time to now + life.
            carrying.Remove(holder[index]);
            holder[index] = 0L;
            state[index] = Idle;
            pos[index] = at;
            dropAt[index] = now + life;
            AshSkillCommon.Evt(deck.NView, index, EvCoreDrop, deck.DeckPoint(at), life);
            deck.Banner(BannerDrop);
        }
    }
}
