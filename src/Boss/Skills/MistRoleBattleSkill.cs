/*
 * Runs a timed role battle for the boss and then waits out a normal-attack period. Light, wave and
 * pull tuning comes from the "mist_scream" phase. Lights are scattered on the floor. Every 0.05 s
 * step the loop launches pull waves at pullInterval, advances them, and counts touched lights
 * every 0.1 s until all lights are counted or time runs out. The voted role adds effects: Tank
 * raises boss attack and starts a zone skill, Dealer lowers damage the boss takes and starts a
 * zone skill, Healer starts healer waves and a heal zone. A finally-run local function restores
 * the boss ZDO multipliers and removes any leftover waves and lights.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Raid;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills {
internal static class MistRoleBattleSkill {
    private const float Step = 0.05f;
    private const float TouchInterval = 0.1f;
    internal const int HealerWaveEvent = 58;

    internal static IEnumerator Run(BossPhaseController owner, Character boss, int role, Dictionary<string, object> p,
        float arenaCheckRadius, double stopAtHp) {
        // If MistSkillCommon.CanRun rejects the boss, nothing is sent, placed or changed.
        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
        ZNetView nview = boss.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) yield break;
        // The light, wave and pull settings below read from this phase map, not from p, so the
        // battle reuses that skill's tuning.
        Dictionary<string, object> light = owner.PhaseParams("mist_scream", 0.4);
        // Clamped lower bounds keep a bad config usable: the battle lasts at least 5 s, pulls are
        // at least 0.5 s apart and the explode radius is at least 1.
        float battleSeconds = Mathf.Max(5f, (float)RiftJson.GetNum(p, "roleBattleSeconds", 60d));
        float pullInterval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "roleBattlePullInterval", 2.5d));
        float explodePercent = (float)RiftJson.GetNum(p, "roleBattleExplodePercent", 0.2d);
        float explodeRadius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "roleBattleExplodeRadius", 6d));
        double failPercent = RiftJson.GetNum(p, "roleBattleFailPercent", 0.25d);
        float normalAttackSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "roleBattleNormalAttackSeconds", 10d));
        float litRadius = (float)RiftJson.GetNum(light, "lightRadius", 2.5d);
        float lightTouchRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(light, "lightTouchRadius", 1.5d));
        float lightMinSeparation = (float)RiftJson.GetNum(light, "lightMinSeparation", 6d);
        float lightMinBossDistance = (float)RiftJson.GetNum(light, "lightMinBossDistance", 8d);
        float lightWallMargin = (float)RiftJson.GetNum(light, "lightWallMargin", 3d);
        float waveSpeed = Mathf.Max(1f, (float)RiftJson.GetNum(light, "waveSpeed", 14d));
        float waveStartRadius = Mathf.Max(3f, (float)RiftJson.GetNum(light, "waveStartRadius", 28d));
        float pullDistance = (float)RiftJson.GetNum(light, "pullDistance", 4d);
        float pullMinBossDistance = (float)RiftJson.GetNum(light, "pullMinBossDistance", 1.5d);
        float pullDamagePercent = (float)RiftJson.GetNum(light, "pullDamagePercent", 0.15d);
        Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
        // Without an arena near the boss, the center falls back to the boss position at the mist
        // base height, and the floor radius falls back to 25.
        float baseY = MistLevel.BaseY(owner, arena, boss);
        Vector3 center = arena != null ? new Vector3(arena.transform.position.x, baseY, arena.transform.position.z)
            : new Vector3(boss.transform.position.x, baseY, boss.transform.position.z);
        float floorRadius = arena != null ? arena.FloorRadius : 25f;
        List<Player> arenaPlayers = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
        // With no players, neither the battle nor the later normal-attack wait happens.
        if (arenaPlayers.Count == 0) yield break;

        // The light count depends on the player count, using the solo, base and per-player
        // settings (defaults 6, 6 and 2).
        int litCount = MistRoleVote.ShieldLightCount(arenaPlayers.Count,
            RiftJson.GetInt(p, "roleBattleLightSolo", 6),
            RiftJson.GetInt(p, "roleBattleLightBase", 6),
            RiftJson.GetInt(p, "roleBattleLightPerPlayer", 2));
        var lights = new List<MistScreamSkill.ScreamLight>();
        var waves = new List<MistScreamSkill.PullWave>();
        ZDO bossZdo = nview.GetZDO();
        // The prior multipliers are read before any change so Cleanup can write back exactly them.
        // atkSet and takenSet make it restore only values this run actually wrote.
        float priorAtk = bossZdo != null ? bossZdo.GetFloat("Rift_AtkMult", 1f) : 1f;
        bool atkSet = false;
        float priorTaken = bossZdo != null ? bossZdo.GetFloat("Rift_TakenMult", 1f) : 1f;
        bool takenSet = false;
        // For Tank, StepWaves skips players standing in a tank shield. For the other roles nobody
        // is excluded.
        System.Func<Player, bool> excluded = role == MistRoleVote.Tank
            ? (System.Func<Player, bool>)(pl => MistRoleZoneSkill.TankShield(pl.transform.position))
            : null;
        // baseAI lives outside the try block so Cleanup can end the cast however the coroutine
        // leaves.
        BaseAI baseAI = null;
        Plugin.Log.LogInfo($"[Rift] 4페이즈 역할 전투 시작: 역할 {role}, 플레이어 {arenaPlayers.Count}명, 불씨 {litCount}개, 제한 {battleSeconds:0}초");
        try {
            MistRoleAnnounce.Send(boss, MistRoleAnnounce.BattleStart, role);
            baseAI = SwampSkillCommon.BeginCast(boss, PlainsSkillCommon.ResolveCastTrigger(boss, ""), false);
            if (role == MistRoleVote.Tank && bossZdo != null) {
                // The multiplier compounds on the saved value. For example, a prior 1.2 with the
                // default 1.5 gives 1.8.
                bossZdo.Set("Rift_AtkMult", priorAtk * (float)RiftJson.GetNum(p, "tankBossAtkMult", 1.5d));
                atkSet = true;
            }
            if (role == MistRoleVote.Tank || role == MistRoleVote.Dealer)
                owner.StartCoroutine(MistRoleZoneSkill.Run(owner, boss, role, p, arenaCheckRadius, stopAtHp));
            if (role == MistRoleVote.Dealer && bossZdo != null) {
                bossZdo.Set("Rift_TakenMult", priorTaken * (float)RiftJson.GetNum(p, "dealerBossDamageMult", 0.75d));
                takenSet = true;
            }
            if (role == MistRoleVote.Healer) {
                MistRoleAnnounce.Send(boss, MistRoleAnnounce.HealerWave, role);
                MistSkillCommon.Evt(nview, 0, MistRoleAnnounce.HealerStartHpEvent, boss.transform.position,
                    (float)RiftJson.GetNum(p, "healerStartHpRatio", 0.5d));
                // The first healer wave runs with startWave true. Later pulses in the loop pass
                // false.
                owner.StartCoroutine(HealerWave(boss, nview, p, arenaCheckRadius, stopAtHp, true));
                owner.StartCoroutine(MistHealZoneSkill.Run(owner, boss, p, arenaCheckRadius, stopAtHp));
            }

            // Player positions at battle start go to Place as points to avoid, with a clearance of
            // lightTouchRadius + 2 (3.5 with defaults).
            var avoid = new List<Vector3>();
            foreach (Player player in arenaPlayers) avoid.Add(player.transform.position);
            // The placement radius is the floor radius minus the wall margin, but never below 1.
            // With defaults that is 25 − 3 = 22.
            foreach (Vector3 position in MistSkillCommon.Place(center,
                Mathf.Max(1f, floorRadius - lightWallMargin), litCount, lightMinSeparation,
                boss.transform.position, lightMinBossDistance, avoid, lightTouchRadius + 2f)) {
                var item = new MistScreamSkill.ScreamLight { Id = MistSkillCommon.NextId(), Pos = position };
                lights.Add(item);
                MistSkillCommon.Evt(nview, item.Id, 84, position, litRadius);
            }

            // nextPull and nextTouch start at now, so the first wave and the first touch check
            // happen on the first step. The first healer pulse comes only after healerPulseSeconds
            // (at least 1, default 20).
            float startTime = Time.time;
            float nextPull = startTime;
            float nextTouch = startTime;
            float nextRolePulse = startTime + Mathf.Max(1f,
                (float)RiftJson.GetNum(p, "healerPulseSeconds", 20d));
            int won = 0;
            bool cleared = false;
            while (Time.time - startTime < battleSeconds) {
                // Leaving here skips the result block and the normal-attack wait, but the finally
                // block still runs Cleanup.
                if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                float now = Time.time;
                // The player list is fetched again each step, so players who enter or leave the
                // arena count from then on.
                List<Player> targets = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                if (now >= nextPull) {
                    nextPull = now + pullInterval;
                    MistScreamSkill.LaunchWave(nview, boss, waves, targets, baseY, waveStartRadius, waveSpeed, now);
                }
                MistScreamSkill.StepWaves(nview, boss, waves, targets, waveStartRadius, waveSpeed,
                    pullDistance, pullMinBossDistance, pullDamagePercent, now, onRemove: null,
                    explodePercent: explodePercent, explodeRadius: explodeRadius, exclude: excluded);
                if (now >= nextTouch) {
                    nextTouch = now + TouchInterval;
                    won += MistScreamSkill.TouchLights(nview, lights, targets, lightTouchRadius);
                }
                if (role == MistRoleVote.Healer && now >= nextRolePulse) {
                    nextRolePulse = now + Mathf.Max(1f, (float)RiftJson.GetNum(p, "healerPulseSeconds", 20d));
                    owner.StartCoroutine(HealerWave(boss, nview, p, arenaCheckRadius, stopAtHp, false));
                }
                // If Place returned no lights, 0 >= 0 holds and the first step counts as a clear.
                if (won >= lights.Count) {
                    cleared = true;
                    break;
                }
                yield return new WaitForSeconds(Step);
            }

            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            MistScreamSkill.StopWaves(nview, waves, cleared ? 0f : 0f);
            // Marking each light Gone stops Cleanup from sending a second removal event for it.
            foreach (MistScreamSkill.ScreamLight item in lights) {
                item.Gone = true;
                MistSkillCommon.Evt(nview, item.Id, 86, item.Pos, 0f);
            }
            if (!cleared) {
                // Fail damage scales with the share of lights not counted. For example, 0.25 × (6
                // − 2) / 6 ≈ 0.167 goes to each player still in the arena.
                double fail = failPercent * (lights.Count - won) / lights.Count;
                foreach (Player target in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    SwampSkillCommon.Hit(boss, nview, target, fail);
            }
            MistRoleAnnounce.Send(boss, cleared ? MistRoleAnnounce.BattleClear : MistRoleAnnounce.BattleFail, role);
            Plugin.Log.LogInfo($"[Rift] 4페이즈 역할 전투 종료: {(cleared ? "불씨 모두 끔" : "시간 초과")}, 불씨 {won}/{lights.Count}");
            // The number of brutes kept comes from KeepCount of the players present at the end,
            // not at the start.
            if (cleared) TrimToBrutes(boss, arena, MistBruteTrimMath.KeepCount(MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count));
            avoid = null;
        } finally {
            // Cleanup runs on normal completion and on every yield break inside the try block.
            Cleanup();
        }
        // The normal-attack wait (at least 0, default 10 s) sits outside the try block, so Cleanup
        // has already run by then.
        yield return MistSkillCommon.Wait(boss, normalAttackSeconds, stopAtHp);

        void Cleanup() {
            SwampSkillCommon.EndCast(baseAI);
            MistScreamSkill.StopWaves(nview, waves, 1f);
            foreach (MistScreamSkill.ScreamLight item in lights)
                if (!item.Gone) MistSkillCommon.Evt(nview, item.Id, 86, item.Pos, 1f);
            // A multiplier is restored only if this run wrote it and the ZDO is still reachable.
            if (atkSet && nview.IsValid() && nview.GetZDO() != null)
                nview.GetZDO().Set("Rift_AtkMult", priorAtk);
            if (takenSet && nview.IsValid() && nview.GetZDO() != null)
                nview.GetZDO().Set("Rift_TakenMult", priorTaken);
        }
    }

    // 역할 전투 성공 정리: 보스에 가까운 SeekerBrute만 keep마리 남기고 나머지 병사와 소환물은 제거한다.
    internal static void TrimToBrutes(Character boss, ArenaLifecycleComponent arena, int keep) {
        if (boss == null) return;
        // The search circle is the floor radius plus 2, which is 27 around the boss when there is
        // no arena.
        Vector3 c = arena != null ? arena.transform.position : boss.transform.position;
        float r = (arena != null ? arena.FloorRadius : 25f) + 2f;
        var brutes = new List<Character>();
        var others = new List<Character>();
        foreach (Character candidate in Character.GetAllCharacters()) {
            // The boss, players, tamed creatures and dead characters are never removed.
            if (candidate == null || candidate == boss || candidate.IsPlayer() || candidate.IsTamed() || candidate.IsDead())
                continue;
            if (SwampSkillCommon.Horizontal(candidate.transform.position, c) > r) continue;
            if (Utils.GetPrefabName(candidate.gameObject) == "SeekerBrute") brutes.Add(candidate);
            else others.Add(candidate);
        }
        // distances stays index-aligned with brutes, so the indices PickNearest returns map
        // straight back to brutes entries.
        var distances = new List<float>(brutes.Count);
        foreach (Character brute in brutes)
            distances.Add(SwampSkillCommon.Horizontal(brute.transform.position, boss.transform.position));
        var keepSet = new HashSet<int>(MistBruteTrimMath.PickNearest(distances, keep));
        int removed = 0;
        for (int i = 0; i < brutes.Count; i++) {
            if (keepSet.Contains(i)) continue;
            ArenaLifecycleComponent.DestroyNet(brutes[i].GetComponent<ZNetView>());
            removed++;
        }
        // Every other creature inside the circle is removed, whatever its kind.
        foreach (Character other in others) {
            ArenaLifecycleComponent.DestroyNet(other.GetComponent<ZNetView>());
            removed++;
        }
        Plugin.Log.LogInfo($"[Rift] 역할 전투 성공 정리: 제거 {removed}마리, 병사 {keepSet.Count}마리 남김" +
            $"(목표 {keep}, 살아 있던 병사 {brutes.Count})");
    }

    // 힐러 웨이브: 중심에서 퍼지는 링이 닿은 플레이어마다 1회만 판정한다.
    private static IEnumerator HealerWave(Character boss, ZNetView nview, Dictionary<string, object> p,
        float arenaCheckRadius, double stopAtHp, bool startWave) {
        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
        Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
        float waveSpeed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "roleHealerWaveSpeed", 20d));
        // The ring stops one unit past the floor edge, or at 41 without an arena. At the default
        // speed of 20 it finishes after about 2.05 s.
        float maxRadius = (arena != null ? arena.FloorRadius : 40f) + 1f;
        // excludeHp and pulsePercent go to HealerWaveHitPercent together with startWave and each
        // player's health ratio. A non-positive result means no hit.
        float excludeHp = (float)RiftJson.GetNum(p, "healerStartHpRatio", 0.5d);
        double pulsePercent = RiftJson.GetNum(p, "healerPulsePercent", 0.15d);
        // 중심은 시작 시점 보스 위치에 고정된다.
        Vector3 center = boss.transform.position;
        // Player IDs seen so far, so each player is judged at most once per wave.
        var hit = new HashSet<long>();
        MistSkillCommon.Evt(nview, MistSkillCommon.NextId(), HealerWaveEvent, center, waveSpeed);
        float start = Time.time;
        while (MistSkillCommon.CanRun(boss, stopAtHp) && nview.IsValid()) {
            float traveled = waveSpeed * (Time.time - start);
            // Once the ring passes maxRadius, every player not yet judged is judged in that step
            // whatever their distance, and then the loop ends.
            bool fullyOut = traveled >= maxRadius;
            foreach (Player pl in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius)) {
                if (pl == null || pl.IsDead()) continue;
                long id = pl.GetPlayerID();
                if (hit.Contains(id)) continue;
                if (!fullyOut && SwampSkillCommon.Horizontal(pl.transform.position, center) > traveled) continue;
                hit.Add(id);
                // The maximum health is floored at 1 before dividing, so a zero max health cannot
                // divide by zero.
                float sent = MistRoleVote.HealerWaveHitPercent(startWave,
                    pl.GetHealth() / Mathf.Max(1f, pl.GetMaxHealth()), excludeHp, pulsePercent);
                if (sent > 0f) RaidGimmickCommon.HitMaxPercent(boss, nview, pl, sent);
            }
            if (fullyOut) break;
            yield return new WaitForSeconds(Step);
        }
    }
}
}
