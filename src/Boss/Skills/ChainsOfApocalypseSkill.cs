/*
 * Runs a boss skill as a coroutine that binds randomly chosen arena players until another player
 * frees them or a beam hits them. Run waits out a busy hazard window up to a configured cap,
 * retries until it holds the phase ticket, then runs Event and ends the phase in a finally block.
 * Event reads its tuning from the parameter dictionary, picks targets, stores each one as a
 * ChainSlot in the ZDO under ZdoKey, and every 0.1 seconds counts how long another player stands
 * on each slot's anchor. Slots go from pending to released, timed out or cancelled. On exit Event
 * clears the key and broadcasts a clear event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Session;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 2단계 이벤트「멸망의 구속」.
    /// 아레나 플레이어 수를 구하고 그 수에 맞춰 무작위 대상을 구속한다.
    /// 모두 같은 지속시간을 받으며, 다른 플레이어가 대상의 고정점 위에 일정 시간 머물면 그 대상이 해제된다.
    /// 지속시간이 끝날 때까지 해제되지 않은 대상은 광선 대미지를 받는다.
    /// skillId: "chainsOfApocalypseBind".
    /// </summary>
    static class ChainsOfApocalypseSkill
    {
        /// <summary>구속 슬롯 상태를 담는 ZDO 키.</summary>
        internal const string ZdoKey = "Rift_Chains";

        /// <summary>
        /// Distinct codes passed to PlainsSkillCommon.Evt so each broadcast event kind can be told
        /// apart.
        /// </summary>
        const int EvtCast = 120;
        const int EvtBind = 121;
        const int EvtLink = 122;
        const int EvtHit = 123;
        const int EvtEnd = 124;
        const int EvtBeam = 125;
        const int EvtGuide = 126;
        const int EvtClear = 127;

        /// <summary>
        /// Each wait loop checks this, so a dead boss or lost ownership ends the coroutine at its
        /// next tick.
        /// </summary>
        static bool Running(Character boss, ZNetView nview)
        {
            return boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner();
        }

        /// <summary>BossPhaseController의 시전 자리 코루틴이다.</summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview,
            Dictionary<string, object> p, float phaseWait)
        {
            PlainsHazardState hazards = owner.Hazards;

            // Waits in half-second steps while the hazard state is busy, but stops after maxDefer
            // seconds counted in steps: 20 seconds allows at most 40 waits, then the skill goes
            // ahead even if still busy.
            float maxDefer = (float)RiftJson.GetNum(p, "maxDeferSeconds", 20.0);
            for (float waited = 0f; Time.time < hazards.BusyUntil && waited < maxDefer; waited += 0.5f)
            {
                if (!Running(boss, nview)) yield break;
                yield return new WaitForSeconds(0.5f);
            }
            // The same ticket is passed to every attempt, and AcquirePhase is retried until it
            // reports Got; the Running check ends the retry loop if the boss dies meanwhile.
            PlainsHazardState.PhaseTicket ticket = new PlainsHazardState.PhaseTicket();
            do
            {
                if (!Running(boss, nview)) yield break;
                yield return hazards.AcquirePhase(boss, "chains_apocalypse", null, phaseWait, 0f, ticket);
            } while (!ticket.Got);

            // The finally ends the named phase when Event finishes, throws or breaks early, so the
            // phase is not left held.
            try
            {
                yield return Event(owner, boss, nview, p, hazards);
            }
            finally
            {
                hazards.EndPhase("chains_apocalypse");
            }
        }

        static IEnumerator Event(BossPhaseController owner, Character boss, ZNetView nview,
            Dictionary<string, object> p, PlainsHazardState hazards)
        {
            // Without an arena there is no floor or player set to work with, so the event is
            // skipped; Run's finally still ends the phase.
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null)
            {
                Plugin.Log.LogWarning("[Rift] 멸망의 구속: 아레나를 찾지 못해 건너뜀");
                yield break;
            }

            // Each tuning value is clamped to a floor, so zero or negative config values cannot
            // reach the timing and contact checks.
            float castSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chainCastSeconds", 1.5));
            float beamWindup = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chainBeamWindupSeconds", 1.0));
            float contactRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "chainContactRadius", 1.5));
            float contactRequired = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "chainContactSeconds", 2.0));
            bool beamLethal = RiftJson.GetBool(p, "chainBeamLethal", true);
            float linkDistance = Mathf.Max(1f, (float)RiftJson.GetNum(p, "chainLinkDistance", 3.0));
            // The player count drives bind length, beam percent and target count through
            // ChainsMath.
            int playerTotal = ArenaPlayerCount.Get(boss, arena, 100f);
            float bindSeconds = Mathf.Max(1f, ChainsMath.BindSeconds(playerTotal,
                (float)RiftJson.GetNum(p, "chainBaseSeconds", 15.0),
                (float)RiftJson.GetNum(p, "chainPerExtraSeconds", 8.0)));
            float beamPct = ChainsMath.BeamPercent(playerTotal,
                (float)RiftJson.GetNum(p, "chainSoloPercent", 20.0),
                (float)RiftJson.GetNum(p, "chainHeavyPercent", 50.0));

            List<Player> targets = PickTargets(boss, arena, ChainsMath.TargetCount(playerTotal));
            if (targets.Count == 0)
            {
                Plugin.Log.LogInfo("[Rift] 멸망의 구속: 대상이 될 플레이어가 없어 건너뜀");
                yield break;
            }

            // The counters and endReason are declared outside the try so the finally log can
            // report them even after an early yield break; endReason keeps its interrupted value
            // unless the event reaches its end.
            ZDO zdo = nview.GetZDO();
            List<ChainSlot> slots = new List<ChainSlot>();
            BaseAI castAi = null;
            int released = 0;
            int beamHits = 0;
            int cancelled = 0;
            string endReason = "중단";

            try
            {
                Vector3 castAnchor = boss.transform.position;

                // 보스는 시전 구간과 구속 구간 내내 그 자리에 고정된다.
                owner.StartCoroutine(BossAnchor.Hold(owner, boss, castAnchor, castSeconds + bindSeconds + beamWindup + 1f, "pin", 0.5f));
                // castAi is kept so the finally can end the cast if the coroutine exits during the
                // cast window; it is set to null after the normal EndCast.
                castAi = SwampSkillCommon.BeginCast(boss,
                    PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", "")), true);
                PlainsSkillCommon.Taunt(boss, "rift_chains_taunt");
                long nowMs = PlainsSkillCommon.NowMs();
                // All slots share one end time: a 1.5 s cast plus a 15 s bind gives endMs 16500 ms
                // after nowMs.
                long endMs = nowMs + (long)((castSeconds + bindSeconds) * 1000f);

                // The slot number equals the list position, and that number is sent with every
                // per-slot event.
                for (int i = 0; i < targets.Count; i++)
                {
                    slots.Add(new ChainSlot
                    {
                        Slot = i,
                        PlayerId = targets[i].GetPlayerID(),
                        EndMs = endMs,
                        State = 0, // 대기
                    });
                }
                // This first write publishes the pending slots before any positions are set.
                WriteZdo(zdo, slots);

                PlainsSkillCommon.Evt(nview, targets.Count, EvtCast, castAnchor, castSeconds);
                // The cast is waited out in 0.1 s steps so Running is checked often; a 1.5 s cast
                // gives about 15 checks.
                for (float elapsed = 0f; elapsed < castSeconds; elapsed += 0.1f)
                {
                    if (!Running(boss, nview)) yield break;
                    yield return new WaitForSeconds(0.1f);
                }
                SwampSkillCommon.EndCast(castAi);
                castAi = null;
                if (!Running(boss, nview)) yield break;

                // ---- 대상 위치와 연결선 고정점을 정한다 ----
                for (int i = 0; i < slots.Count; i++)
                {
                    // s is written back to slots[i] after each change so the list holds the
                    // updated values.
                    ChainSlot s = slots[i];
                    Player player = FindPlayer(s.PlayerId);
                    // Targets who left or died during the cast are cancelled here and get no bind
                    // or link events.
                    if (player == null || player.IsDead())
                    {
                        s.State = 3; // 취소
                        slots[i] = s;
                        cancelled++;
                        continue;
                    }

                    Vector3 target = player.transform.position;
                    Vector3 anchor = LinkPoint(arena, hazards, bossAnchor: boss.transform.position,
                        targetPos: target, distance: linkDistance);
                    // Positions are stored as integer hundredths, so 12.347 becomes 1235 and reads
                    // back as 12.35 after dividing by 100.
                    s.Tx = Mathf.RoundToInt(target.x * 100f);
                    s.Tz = Mathf.RoundToInt(target.z * 100f);
                    s.Ax = Mathf.RoundToInt(anchor.x * 100f);
                    s.Ay = Mathf.RoundToInt(anchor.y * 100f);
                    s.Az = Mathf.RoundToInt(anchor.z * 100f);
                    slots[i] = s;
                }
                WriteZdo(zdo, slots);

                // The bind event uses the target's x and z with the anchor's height, because no
                // target height was stored.
                for (int i = 0; i < slots.Count; i++)
                {
                    ChainSlot s = slots[i];
                    if (s.State != 0) continue;
                    PlainsSkillCommon.Evt(nview, s.Slot, EvtBind,
                        new Vector3(s.Tx / 100f, s.Ay / 100f, s.Tz / 100f), bindSeconds);
                    PlainsSkillCommon.Evt(nview, s.Slot, EvtLink,
                        new Vector3(s.Ax / 100f, s.Ay / 100f, s.Az / 100f), bindSeconds);
                }

                // With one player the solo text carries the bind time and with zero players it
                // carries -1; with two or more the bound text carries -1. Everyone also gets the
                // free text with the bind time.
                SendGuide(nview, boss, playerTotal < 2 ? "rift_chains_guide_solo" : "rift_chains_guide_bound",
                    playerTotal == 1 ? bindSeconds : -1f);
                SendGuide(nview, boss, "rift_chains_guide_free", bindSeconds);

                float guideStart = Time.time;
                // 광선 예고는 지속시간이 끝나기 windup 초 전에 보낸다.
                float beamAt = bindSeconds - beamWindup;
                bool beamSent = false;
                // Per-slot arrays indexed like slots: accumulated contact time, the last progress
                // sent, and the earliest time the next progress update may go out.
                float[] contactAccumulated = new float[slots.Count];
                float[] contactSentProgress = new float[slots.Count];
                float[] contactSentAt = new float[slots.Count];

                while (Time.time - guideStart < bindSeconds)
                {
                    if (!Running(boss, nview)) yield break;

                    bool changed = false;
                    bool anyPending = false;
                    // The arena player list is rebuilt once per tick and shared by the leave check
                    // and the contact check of every slot.
                    List<Player> arenaPlayers = MistSkillCommon.ArenaPlayers(boss, arena, 80f);
                    for (int i = 0; i < slots.Count; i++)
                    {
                        ChainSlot s = slots[i];
                        if (s.State != 0) continue;
                        Vector3 point = new Vector3(s.Ax / 100f, s.Ay / 100f, s.Az / 100f);

                        // 대상이 아레나를 벗어나면 구속을 취소한다.
                        if (!arenaPlayers.Exists(x => x != null && x.GetPlayerID() == s.PlayerId))
                        {
                            // The end event carries -1 for a cancel and 0 for a release, so the
                            // two outcomes differ on the wire.
                            s.State = 3;
                            cancelled++;
                            changed = true;
                            PlainsSkillCommon.Evt(nview, s.Slot, EvtEnd, point, -1f);
                        }
                        else
                        {
                            bool touching = IsTouching(arenaPlayers, s.PlayerId, point, contactRadius);
                            // The 0.1 s step passed here matches the tick wait at the bottom of
                            // the loop.
                            contactAccumulated[i] = ChainsMath.ContactAccum(contactAccumulated[i], touching, 0.1f);
                            if (ChainsMath.ContactDone(contactAccumulated[i], contactRequired))
                            {
                                s.State = 1; // 해제
                                released++;
                                changed = true;
                                PlainsSkillCommon.Evt(nview, s.Slot, EvtEnd, point, 0f);
                                SendGuide(nview, boss, "rift_chains_released", -1f);
                            }
                            else
                            {
                                anyPending = true;
                                float progress = ChainsMath.ContactProgress(contactAccumulated[i], contactRequired);
                                // 진행이 끊긴 경우(0)는 즉시, 그 외에는 0.2초 간격으로 전송한다.
                                if (!Mathf.Approximately(progress, contactSentProgress[i])
                                    && (progress == 0f || Time.time >= contactSentAt[i]))
                                {
                                    // Storing the sent value means an unchanged progress sends
                                    // nothing, so a slot with no change in contact adds no
                                    // traffic.
                                    contactSentProgress[i] = progress;
                                    contactSentAt[i] = Time.time + 0.2f;
                                    PlainsSkillCommon.Evt(nview, s.Slot, EvtHit, point, progress);
                                }
                            }
                        }

                        slots[i] = s;
                    }
                    // The ZDO is rewritten only when a slot changes state; contact progress
                    // travels only as events.
                    if (changed) WriteZdo(zdo, slots);
                    // When no slot is pending, because all were released or cancelled, the loop
                    // stops early and the beam warning is never sent.
                    if (!anyPending) break;
                    // The warning is sent once; its duration of windup plus 0.6 s covers the rest
                    // of the bind and the 0.6 s wait after the hit.
                    if (!beamSent && Time.time - guideStart >= beamAt)
                    {
                        beamSent = true;
                        foreach (ChainSlot s in slots)
                        {
                            if (s.State != 0) continue;
                            Player player = FindPlayer(s.PlayerId);
                            if (player != null)
                                PlainsSkillCommon.Evt(nview, s.Slot, EvtBeam, player.transform.position, beamWindup + 0.6f);
                        }
                    }

                    yield return new WaitForSeconds(0.1f);
                }

                // Every slot still pending after the timer becomes timed out and is hit; a target
                // who is gone or dead at that moment is recorded as cancelled instead.
                bool beamFired = false;
                for (int i = 0; i < slots.Count; i++)
                {
                    ChainSlot s = slots[i];
                    if (s.State != 0) continue;
                    s.State = 2; // 시간 초과
                    slots[i] = s;
                    Player target = FindPlayer(s.PlayerId);
                    if (target == null || target.IsDead())
                    {
                        s.State = 3;
                        slots[i] = s;
                        cancelled++;
                        continue;
                    }

                    beamFired = true;
                    beamHits++;
                    // If the loop ended before beamAt, no warning went out, so a short 0.6 s beam
                    // event is sent just before the hit.
                    if (!beamSent)
                        PlainsSkillCommon.Evt(nview, s.Slot, EvtBeam, target.transform.position, 0.6f);
                    BeamHit(boss, nview, target, beamPct, beamLethal);
                }
                WriteZdo(zdo, slots);

                // The 0.6 s pause after a hit keeps the phase held while the beam plays out,
                // checking Running every 0.1 s.
                if (beamFired)
                {
                    SendGuide(nview, boss, "rift_chains_beam_hit", -1f);
                    for (float elapsed = 0f; elapsed < 0.6f; elapsed += 0.1f)
                    {
                        if (!Running(boss, nview)) { yield break; }
                        yield return new WaitForSeconds(0.1f);
                    }
                }

                // Reaching here with no beam fired means every slot was released or cancelled.
                endReason = !beamFired ? "전원 해제" : "시간 초과";
            }
            finally
            {
                // Cleanup runs on a normal end, on an exception and on an early yield break; the
                // key is emptied and the clear event sent only while this instance still owns a
                // valid view.
                SwampSkillCommon.EndCast(castAi);
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    if (zdo != null) zdo.Set(ZdoKey, "");
                    PlainsSkillCommon.Evt(nview, 0, EvtClear, Vector3.zero, 0f);
                }
                Plugin.Log.LogInfo(string.Format(
                    "[Rift] 멸망의 구속 종료({0}): 대상 {1}/{2}명, 해제 {3}, 광선 {4}, 취소 {5}, 구속 {6:0.#}초, 광선 {7:0.#}%",
                    endReason, targets.Count, playerTotal, released, beamHits, cancelled, bindSeconds, beamPct));
            }
        }

        /// <summary>
        /// A null ZDO is skipped, so callers need no check of their own.
        /// </summary>
        static void WriteZdo(ZDO zdo, List<ChainSlot> slots)
        {
            if (zdo != null) zdo.Set(ZdoKey, ChainsMath.Serialize(slots));
        }

        /// <summary>
        /// Contact counts only for a living, non-spectating player other than the bound one, so a
        /// target cannot free themselves; the first match returns true.
        /// </summary>
        static bool IsTouching(List<Player> players, long ownerId, Vector3 anchor, float radius)
        {
            foreach (Player other in players)
            {
                if (other == null || other.IsDead() || other.GetPlayerID() == ownerId || SpectateController.IsSpectator(other))
                    continue;
                Vector3 playerPos = other.transform.position;
                // Horizontal distance and height difference go to ChainsMath.InContact as separate
                // values.
                if (ChainsMath.InContact(SwampSkillCommon.Horizontal(playerPos, anchor), playerPos.y - anchor.y, radius))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search over all players by id; returns null once the player is no longer present.
        /// </summary>
        static Player FindPlayer(long id)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        static List<Player> PickTargets(Character boss, ArenaLifecycleComponent arena, int count)
        {
            List<Player> result = new List<Player>();
            // Candidates must be on the boss's level and not spectating.
            foreach (Player p in MistSkillCommon.ArenaPlayers(boss, arena, 80f))
                if (SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position) && !SpectateController.IsSpectator(p))
                    result.Add(p);

            // Fisher–Yates shuffle: each position i swaps with a random j in [0, i], so every
            // order is equally likely.
            for (int i = result.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Player tmp = result[i];
                result[i] = result[j];
                result[j] = tmp;
            }

            // With two or more candidates at least one stays unbound to free the others, so 4
            // candidates and a count of 4 give 3 targets; a lone candidate can still be bound.
            if (result.Count >= 2 && count > result.Count - 1)
                count = result.Count - 1;
            if (result.Count > count)
                result.RemoveRange(count, result.Count - count);
            return result;
        }

        /// <summary>연결선의 고정점 — 대상에서 보스 반대쪽으로 일정 거리 떨어진,
        /// 위험 지대가 아닌 아레나 바닥 지점.</summary>
        static Vector3 LinkPoint(ArenaLifecycleComponent arena, PlainsHazardState hazards, Vector3 bossAnchor, Vector3 targetPos, float distance)
        {
            // Direction from boss to target on the ground plane; when the two are within 0.1 m,
            // forward is used so a zero vector is never normalized.
            Vector3 away = targetPos - bossAnchor;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();

            Vector3 chosen = targetPos;
            // Up to 8 random directions within 60 degrees of away are tried, each clamped inside
            // the floor radius minus 3; the first point outside a hazard wins, and if all 8 are
            // hazards the last point is kept.
            for (int tries = 0; tries < 8; tries++)
            {
                Vector3 direction = Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f) * away;
                chosen = MountainSkillCommon.ClampInside(targetPos + direction * distance,
                    arena.transform.position, arena.FloorRadius - 3f);
                if (!hazards.IsHazard(chosen))
                {
                    break;
                }
            }
            // The anchor's height comes from the arena floor at the chosen point, and that height
            // is later used for both the bind and link events.
            float floorY;
            ArenaFloor.TryGetFloorY(chosen, arena, out floorY);
            chosen.y = floorY;
            return chosen;
        }

        static void SendGuide(ZNetView nview, Character boss, string key, float seconds)
        {
            // The text key becomes an index for the guide event; a negative index sends nothing.
            int index = Rift.Util.RiftPlainsTexts.FrostIndexOf(key);
            if (index >= 0)
                PlainsSkillCommon.Evt(nview, index, EvtGuide, boss.transform.position, seconds);
        }

        static void BeamHit(Character boss, ZNetView nview, Player player, float pct, bool lethal)
        {
            // A target who died or changed level since the timeout takes no damage here.
            if (player == null || player.IsDead()) return;
            if (!SwampSkillCommon.SameLevel(boss.transform.position, player.transform.position)) return;

            // The hit cannot be dodged or blocked; its amount comes from ChainsMath.BeamAmount,
            // using max health, current health, the percent and the lethal flag.
            HitData hit = new HitData(ChainsMath.BeamAmount(player.GetMaxHealth(), player.GetHealth(), pct, lethal)) { m_dodgeable = false, m_blockable = false, m_point = player.transform.position };
            hit.SetAttacker(boss);
            player.Damage(hit);
            // The hit effect is sent to every peer at the player's position, raised 0.3 m.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", player.transform.position + Vector3.up * 0.3f);
        }
    }
}
