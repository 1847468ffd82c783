/*
 * Runs the carriable lantern mechanic. Begin clears MistLanternState, restores lanterns from the
 * boss ZDO on a solo rerun or else places them at healer role slots and behind the boss, saves,
 * and starts Loop with the state's current Gen. Every 0.1 s Loop feeds player probes to
 * state.Tick, turns pick, drop and expiry results into FX events, tops lanterns back up to the
 * target count, and heals players inside held lanterns' auras through a HostHeal, until state.Gen
 * changes. Stop sends end events, clears the stored string on a normal end or when the boss is
 * gone or dead, and clears the state.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 랜턴 스킬. 랜턴 상태는 ZDO에 저장하고 표시는 FX 이벤트로만 보낸다.
    // 플레이어가 들고 있는 랜턴 주변의 플레이어를 치유한다.
    internal static class MistLanternSkill
    {
        /// <summary>
        /// ZDO key holding the serialized lantern list that Save writes and a solo Begin reads
        /// back.
        /// </summary>
        internal const string KeyLanterns = "Rift_MistLanterns";
        private const float TickSeconds = 0.1f;
        private const float RespawnDelay = 5f;   // 만료 후 새 랜턴 보충 대기
        private const float BehindDistance = 9f; // 후방 기준점(전방 벡터 기반)
        private const double EdgeMargin = 2;     // 맵 가장자리 여유
        // 치유 역할 플레이어 수.
        internal static int HealerCount(BossPhaseController owner, System.Collections.Generic.List<Player> players)
        {
            int count = 0;
            foreach (Player player in players) if (MistLanternState.IsHealerRole(RoleOf(owner, player.GetPlayerID()))) count++;
            return count;
        }
        private static int NoHealerCount(BossPhaseController owner)
        {
            // Lantern count used when no healer is present, read from mist_toxic3 and floored at
            // 1, so a configured 0 still yields 1.
            return Mathf.Max(1, RiftJson.GetInt(owner.PhaseParams("mist_toxic3", 0.4), "carriableLightCountLarge", 2));
        }
        private static int RoleOf(BossPhaseController owner, long playerId)
        {
            // Players without an assigned role count as role 0.
            int role; return owner.Roles.Roles.TryGetValue(playerId, out role) ? role : 0;
        }

        internal static void Begin(BossPhaseController owner, Character boss, double stopAtHp,
            float arenaCheckRadius, bool solo)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // With no valid view the call returns before clearing state, so a loop already running
            // is left as it was.
            if (nview == null || !nview.IsValid()) return;
            MistLanternState state = owner.Lanterns;
            // Clearing first discards lanterns from an earlier run before any new ones are added.
            state.Clear();
            LanternCfg cfg = new LanternCfg(owner.PhaseParams("mist_verdict")); state.AuraRadius = cfg.AuraRadius;
            MistAscentState ascent = owner.Ascent;
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 center = Center(owner, arena, boss);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            // 초기 랜턴은 발동 시점 인원 기준으로 배치한다.
            List<Player> players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
            bool restored = false;
            List<Lantern> snapshot;
            // Restore happens only for a lanterns-only (solo) rerun and when the stored string
            // parses. An empty restored list falls through to fresh placement.
            if (solo && MistLanternState.TryParse(nview.GetZDO().GetString(KeyLanterns, ""), out snapshot))
            {
                state.Restore(snapshot, floorY);
                restored = state.All.Count > 0;
                foreach (Lantern lantern in state.All)
                {
                    // Restored lanterns are shown at the current floorY.
                    Vector3 lanternPos = new Vector3((float)lantern.X, floorY, (float)lantern.Z);
                    MistSkillCommon.Evt(nview, lantern.Id, 110, lanternPos, cfg.AuraRadius);
                    // Holder FX is re-sent only when the stored holder is among the current
                    // players, and the first match ends the search.
                    if (lantern.Holder == 0) continue;
                    foreach (Player player in players) if (player.GetPlayerID() == lantern.Holder)
                    {
                        MistSkillCommon.Evt(nview, lantern.Id, 111, player.transform.position, 0f);
                        MistSkillCommon.Evt(nview, Rift.VFX.MistRoleLogic.PlayerHash(lantern.Holder),
                            124, player.transform.position, lantern.Id);
                        break;
                    }
                }
            }
            if (!restored) PlaceInitial(owner, boss, nview, cfg, ascent, arena, center, floorY, players);
            // Saved before the loop starts so the ZDO already reflects the initial placement.
            Save(nview, state);
            state.Running = true;
            // The loop receives state.Gen as it is now and stops once it changes.
            owner.StartCoroutine(Loop(owner, boss, stopAtHp, arenaCheckRadius, cfg, arena, state.Gen));
        }
        private static Vector3 Center(BossPhaseController owner, Rift.Arena.ArenaLifecycleComponent arena, Character boss)
        {
            // Center priority: the ascent center whenever an ascent state is active, else the
            // arena position, else the boss position.
            return owner.Ascent.State != MistAscentState.None ? owner.Ascent.Center
                : arena != null ? arena.transform.position : boss.transform.position;
        }
        // 초기 배치: 힐러 슬롯 위치에 먼저 두고, 나머지는 보스 후방에 둔다.
        private static void PlaceInitial(BossPhaseController owner, Character boss, ZNetView nview, LanternCfg cfg, MistAscentState ascent,
            Rift.Arena.ArenaLifecycleComponent arena, Vector3 center, float floorY, List<Player> players)
        {
            MistLanternState state = owner.Lanterns; int healers = HealerCount(owner, players);
            int targets = MistLanternState.TargetCount(players.Count, healers, NoHealerCount(owner));
            // 역할 배치의 힐러 슬롯 위치를 쓴다.
            RoleSlot[] roleSlots = MistRoleLayout.Slots(new RoleCfg(owner.PhaseParams("mist_roles")),
                owner.Roles.Yaw0Rad, center.x, center.z);
            List<Vector3> healerPositions = new List<Vector3>();
            foreach (Player player in players)
            {
                // At most targets healer spots are used, taken in player-list order.
                if (healerPositions.Count >= targets) break;
                long playerId = player.GetPlayerID();
                if (!MistLanternState.IsHealerRole(RoleOf(owner, playerId))) continue;
                int zone;
                // Skipped when the player has no zone, the zone index falls outside the slot
                // array, or that slot's Role is not 4.
                if (!owner.Roles.Zones.TryGetValue(playerId, out zone) || zone < 0 || zone >= roleSlots.Length
                    || roleSlots[zone].Role != 4) continue;
                healerPositions.Add(new Vector3((float)roleSlots[zone].X, floorY, (float)roleSlots[zone].Z));
            }
            // Remaining lanterns go behind the boss: with 3 targets and 1 healer spot, lantern 0
            // sits on the slot and lanterns 1 and 2 get behind indices 0 and 1 of 2.
            int behind = targets - healerPositions.Count;
            for (int i = 0; i < targets; i++)
            {
                Vector3 pos = i < healerPositions.Count
                    ? healerPositions[i]
                    : BehindPos(boss, ascent, arena, center, floorY, i - healerPositions.Count, behind);
                Create(nview, state, cfg, pos);
            }
        }
        private static Vector3 BehindPos(Character boss, MistAscentState ascent, Rift.Arena.ArenaLifecycleComponent arena,
            Vector3 center, float floorY, int index, int count)
        {
            Vector3 fwd = boss != null ? boss.transform.forward : Vector3.forward;
            // Boss facing as an angle in the XZ plane, measured from +X toward +Z.
            double heading = System.Math.Atan2(fwd.z, fwd.x);
            // The edge limit is the deck's outer radius once built, else the arena floor radius,
            // or 40 with no arena, minus 2: floor radius 30 gives 28.
            double limit = (ascent.DeckBuilt ? ascent.DeckOuter : (arena != null ? arena.FloorRadius : 40f)) - EdgeMargin;
            double px, pz;
            MistLanternState.BehindPoint(center.x, center.z, heading, BehindDistance, limit, index, count, out px, out pz);
            return new Vector3((float)px, floorY, (float)pz);
        }
        private static void Create(ZNetView nview, MistLanternState state, LanternCfg cfg, Vector3 pos)
        {
            Lantern lantern = state.Add(pos.x, pos.y, pos.z);
            // Each new lantern is announced with event 110 carrying the aura radius, the same
            // event a restore sends.
            MistSkillCommon.Evt(nview, lantern.Id, 110, pos, cfg.AuraRadius);
        }

        // 0.1초마다 랜턴 상태를 갱신하고 치유를 적용한다. 상태 세대가 바뀌면 멈춘다.
        private static IEnumerator Loop(BossPhaseController owner, Character boss, double stopAtHp,
            float arenaCheckRadius, LanternCfg cfg, Rift.Arena.ArenaLifecycleComponent arena, int gen)
        {
            MistLanternState state = owner.Lanterns; ZNetView nview = boss.GetComponent<ZNetView>(); MistAscentState ascent = owner.Ascent;
            var roleP = owner.PhaseParams("mist_roles");
            var healParams = owner.PhaseParams("mist_toxic3", 0.4);
            // Dot length is floored at 1 s and the instant-heal cooldown at 0.
            var heal = new ToxicMistSkill.HostHeal(
                (float)RiftJson.GetNum(healParams, "healInstantPercent", 0.1),
                (float)RiftJson.GetNum(healParams, "healDotPercentPerSecond", 0.02),
                Mathf.Max(1f, (float)RiftJson.GetNum(healParams, "healDotSeconds", 10)),
                Mathf.Max(0f, (float)RiftJson.GetNum(healParams, "healInstantCooldownSeconds", 10)));
            // Minimum seconds between repeat heal FX for one player, floored at 0.
            float fxInterval = Mathf.Max(0f, (float)RiftJson.GetNum(roleP, "fxHealTickMinInterval", 1));
            var wait = new WaitForSeconds(TickSeconds);
            // These lists are cleared and refilled each tick rather than reallocated.
            var probes = new List<LanternProbe>(); var activeLanterns = new List<Lantern>();
            var auraTargets = new List<List<LanternAuraTarget>>();
            while (state.Gen == gen)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                List<Player> players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
                probes.Clear();
                // Probes snapshot each player's id, role and position once per tick for state.Tick
                // and AuraTargets.
                foreach (Player player in players) { Vector3 p = player.transform.position; probes.Add(new LanternProbe(player.GetPlayerID(), RoleOf(owner, player.GetPlayerID()), p.x, p.y, p.z)); }
                float now = Time.time;
                List<LanternEvent> events = state.Tick(now, probes, cfg);
                foreach (LanternEvent ev in events)
                {
                    Lantern lantern = ev.L;
                    Vector3 lanternPos = new Vector3((float)lantern.X, (float)lantern.Y, (float)lantern.Z);
                    switch (ev.Kind)
                    {
                        case LanternEventKind.Picked:
                            // A pick sends event 111 for the lantern and event 124 keyed by the
                            // holder's hash carrying the lantern id.
                            MistSkillCommon.Evt(nview, lantern.Id, 111, lanternPos, 0f);
                            MistSkillCommon.Evt(nview, Rift.VFX.MistRoleLogic.PlayerHash(lantern.Holder),
                                124, lanternPos, lantern.Id);
                            break;
                        case LanternEventKind.Dropped:
                            // The drop event carries cfg.DropSeconds.
                            MistSkillCommon.Evt(nview, lantern.Id, 112, lanternPos, cfg.DropSeconds);
                            break;
                        case LanternEventKind.Expired:  // 만료 → 보충 대기
                            MistSkillCommon.Evt(nview, lantern.Id, 113, lanternPos, 0);
                            // Each expiry pushes the refill time 5 s out: an expiry at 100 s
                            // allows a new lantern from 105 s.
                            state.NextRespawn = now + RespawnDelay;
                            break;
                    }
                }
                // The ZDO is rewritten only on ticks that produced events.
                if (events.Count > 0) Save(nview, state);
                // 현재 인원 기준 목표 수를 다시 계산해 부족하면 새 랜턴을 보충한다.
                int howMany = MistLanternState.TargetCount(players.Count, HealerCount(owner, players), NoHealerCount(owner));
                // At most one lantern is added per tick, and only once NextRespawn has passed, so
                // a shortfall of two fills over at least two ticks.
                if (state.All.Count < howMany && now >= state.NextRespawn)
                {
                    Vector3 center = Center(owner, arena, boss);
                    // 초기 배치와 같은 바닥 높이를 쓴다.
                    Vector3 pos = BehindPos(boss, ascent, arena, center, MistLevel.BaseY(owner, arena, boss), state.All.Count, howMany);
                    Create(nview, state, cfg, pos);
                    Save(nview, state);
                }
                activeLanterns.Clear(); auraTargets.Clear();
                foreach (Lantern lantern in state.All)
                {
                    if (lantern.Holder == 0) continue;                 // 들고 있는 랜턴만 치유
                    activeLanterns.Add(lantern);
                    auraTargets.Add(MistLanternState.AuraTargets(lantern, probes, cfg));
                }
                foreach (Player p in players)
                {
                    long pid = p.GetPlayerID();
                    bool inside = false; bool accepted = false;
                    // A player inside several held lanterns' auras gets one Update per lantern
                    // with that lantern's id and factor, and any accepted call counts.
                    for (int i = 0; i < activeLanterns.Count; i++)
                        foreach (LanternAuraTarget target in auraTargets[i])
                        {
                            if (target.Id != pid) continue;
                            inside = true;
                            if (heal.Update(p, activeLanterns[i].Id, now, target.Factor)) accepted = true;
                        }
                    // Players outside every held aura still get an Update with id 0 and factor 1.
                    if (!inside && heal.Update(p, 0, now, 1f)) accepted = true;
                    // Heal FX is sent only when some Update call returned true.
                    if (accepted) SendHealFx(nview, state, p, pid, now, fxInterval);
                }
                yield return wait;
            }
        }

        private static void SendHealFx(ZNetView nview, MistLanternState state, Player p, long pid, float now, float minInterval)
        {
            int tag = Rift.VFX.MistRoleLogic.PlayerHash(pid);
            // A player's first accepted heal always sends FX with value 1 and starts the timer;
            // later ones send value 0 at most once per minInterval, so with 1 s and the last at
            // 10.0, a heal at 10.5 shows nothing and one at 11.0 is shown.
            if (state.FirstHealed.Add(pid)) { MistSkillCommon.Evt(nview, tag, 134, p.transform.position, 1f); state.LastHealFx[pid] = now; }
            else
            {
                float last; if (state.LastHealFx.TryGetValue(pid, out last) && now - last < minInterval) return;
                state.LastHealFx[pid] = now;
                MistSkillCommon.Evt(nview, tag, 134, p.transform.position, 0f);
            }
        }

        // 종료 FX를 보내고 랜턴 상태를 비운다.
        internal static void Stop(BossPhaseController owner, Character boss, bool normalEnd)
        {
            MistLanternState state = owner.Lanterns;
            // Nothing to do when the state is not marked running and holds no lanterns.
            if (!state.Running && state.All.Count == 0) return;
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            foreach (Lantern lantern in state.All)
                MistSkillCommon.Evt(nview, lantern.Id, 113,
                    new Vector3((float)lantern.X, (float)lantern.Y, (float)lantern.Z), normalEnd ? 0 : 1);
            // 정상 종료나 보스 소멸·사망 시 저장된 랜턴 상태를 지운다. 그 외에는 복원을 위해 남긴다.
            if (normalEnd || boss == null || boss.IsDead()) ClearZdo(nview);
            // The state is cleared only after the events above, which read each lantern's
            // position.
            state.Clear();
        }
        private static void Save(ZNetView nview, MistLanternState state)
        {
            // 소유자만 ZDO에 저장한다.
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Only the ZDO owner writes; on any other machine Save does nothing.
            if (zdo == null || !nview.IsOwner()) return;
            zdo.Set(KeyLanterns, state.Serialize());
        }
        private static void ClearZdo(ZNetView nview)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Same owner guard as Save.
            if (zdo == null || !nview.IsOwner()) return;
            zdo.Set(KeyLanterns, "");
        }
    }
}
