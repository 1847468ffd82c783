/*
 * Runs a healing zone that moves around the boss floor as a coroutine, with no networked object:
 * each placement is announced through an FX event on the boss's view and later withdrawn the same
 * way. The outer loop picks a spot, sends the start event with RoleCode plus the duration, then
 * for that duration heals players standing inside through one shared HostHeal, sends the end event
 * and moves on. It repeats while MistSkillCommon.CanRun holds, and the finally block withdraws a
 * zone still on show when the coroutine stops early.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 힐러 치유 구역. 네트워크 오브젝트를 만들지 않고 FX 이벤트로 모든 클라이언트에 표시하며,
    // 일정 시간마다 새 위치로 이동한다.
    internal static class MistHealZoneSkill
    {
        internal const int EventType = 59;
        private const float RoleCode = 4000f;
        private const float Tick = 0.2f;
        private const float HeightTolerance = 3f;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p,
            float arenaCheckRadius, double stopAtHp)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) yield break;

            // Duration is floored at 3 s and radius at 1 m, so a configured 2 s zone still lasts 3
            // s.
            float seconds = Mathf.Max(3f, (float)RiftJson.GetNum(p, "roleHealZoneSeconds", 15));
            float radius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "roleHealZoneRadius", 6));
            float moveMin = (float)RiftJson.GetNum(p, "roleHealZoneMoveMin", 10);
            float moveMax = (float)RiftJson.GetNum(p, "roleHealZoneMoveMax", 15);
            float bossMin = (float)RiftJson.GetNum(p, "roleHealZoneBossMin", 8);
            float wallMargin = (float)RiftJson.GetNum(p, "roleHealZoneWallMargin", 3);
            var heal = new ToxicMistSkill.HostHeal(
                (float)RiftJson.GetNum(p, "roleHealZoneInstantPercent", 0.1),
                (float)RiftJson.GetNum(p, "roleHealZoneDotPercent", 0.02),
                (float)RiftJson.GetNum(p, "roleHealZoneDotSeconds", 10), 99999f);

            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            Vector3 center = arena != null
                ? new Vector3(arena.transform.position.x, floorY, arena.transform.position.z)
                : new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
            // Farthest distance from center the zone may sit so its whole radius stays off the
            // wall: arena FloorRadius 30, margin 3 and radius 6 give 21; with no arena 25 - 3 - 6
            // = 16; anything below 3 becomes 3.
            float limit = Mathf.Max(3f, (arena != null ? arena.FloorRadius : 25f) - wallMargin - radius);
            bool havePrev = false;
            Vector3 pos = center;
            int zoneId = 0;
            try
            {
                while (MistSkillCommon.CanRun(boss, stopAtHp))
                {
                    Vector3 bossPos = boss.transform.position;
                    if (!havePrev)
                    {
                        List<Vector3> first = MistSkillCommon.Place(center, limit, 1, 0f,
                            bossPos, bossMin, null, 0f, null, 0f);
                        // The first spot keeps bossMin from the boss, and an empty result from
                        // Place falls back to the floor center.
                        pos = first.Count > 0 ? first[0] : center;
                    }
                    else
                    {
                        // 직전 위치 기준 이동 거리와 보스와의 최소 거리를 지켜 다음 위치를 고른다.
                        double nx, nz;
                        MistHealZoneMath.PickNext(pos.x, pos.z, bossPos.x, bossPos.z,
                            center.x, center.z, limit, moveMin, moveMax, bossMin,
                            () => UnityEngine.Random.value, out nx, out nz);
                        pos = new Vector3((float)nx, floorY, (float)nz);
                    }
                    havePrev = true;
                    pos.y = floorY;
                    // Each placement gets a fresh id, and that id marks its start and end events
                    // and is what heal.Update receives for players inside.
                    zoneId = MistSkillCommon.NextId();
                    MistSkillCommon.Evt(nview, zoneId, EventType, pos, RoleCode + seconds);
                    Plugin.Log.LogInfo($"[Rift] 힐러 치유 구역 이동: ({pos.x:0.0}, {pos.z:0.0}), 보스 거리 {SwampSkillCommon.Horizontal(pos, bossPos):0.0} m");

                    float end = Time.time + seconds;
                    while (Time.time < end)
                    {
                        // Leaving here keeps zoneId set, so the finally block sends the end event
                        // for this zone.
                        if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                        float now = Time.time;
                        foreach (Player player in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                        {
                            if (player == null || player.IsDead()) continue;
                            Vector3 pp = player.transform.position;
                            // Inside means within radius horizontally and within 3 m vertically,
                            // so players on another level are not counted.
                            bool inside = SwampSkillCommon.Horizontal(pp, pos) <= radius &&
                                          Mathf.Abs(pp.y - pos.y) <= HeightTolerance;
                            // Players outside pass id 0 instead of the zone id.
                            heal.Update(player, inside ? zoneId : 0, now, 1f);
                        }
                        yield return new WaitForSeconds(Tick);
                    }
                    MistSkillCommon.Evt(nview, zoneId, EventType, pos, RoleCode);
                    // Reset so the finally block does not withdraw the same zone a second time.
                    zoneId = 0;
                }
            }
            finally { if (zoneId != 0) MistSkillCommon.Evt(nview, zoneId, EventType, pos, RoleCode); }
        }
    }
}
