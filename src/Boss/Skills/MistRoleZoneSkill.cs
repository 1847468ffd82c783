/*
 * Coroutine that, for the tank (role 1) or dealer (role 2) only, keeps placing one zone around the
 * boss inside the arena floor. Each zone is announced by a network event, held for a configured
 * number of seconds, then announced as removed. A tank zone also writes position, radius and
 * expiry into static fields that TankShield reads. The finally block sends the removal and ends
 * the shield when the coroutine stops while a zone is still shown.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // One marked zone at a time, placed around the boss and moved every `seconds` while the
    // boss may still run the skill. A tank zone also acts as a shield.
    internal static class MistRoleZoneSkill
    {
        internal const int EventType = 59;

        // True while `pos` is inside the current tank zone.
        internal static bool TankShield(Vector3 pos) { return UnityEngine.Time.time < _shieldUntil && SwampSkillCommon.Horizontal(pos, _shieldPos) <= _shieldRadius; }
        /// <summary>
        /// Static and shared by every run, so a second tank run overwrites the first one's shield.
        /// </summary>
        private static Vector3 _shieldPos;
        private static float _shieldRadius;
        private static float _shieldUntil;
        /// <summary>
        /// Polling interval in seconds, so a stop is noticed at most about 0.2 s late.
        /// </summary>
        private const float Tick = 0.2f;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, int role,
                                        System.Collections.Generic.Dictionary<string, object> p,
                                        float arenaCheckRadius, double stopAtHp)
        {
            bool tank = role == 1;
            if (!tank && role != 2) yield break;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) yield break;

            string key = tank ? "roleTank" : "roleDealer";
            // Keys are built from the prefix, e.g. "roleTankZoneSeconds"; durations under 3 s are
            // raised to 3.
            float seconds = Mathf.Max(3f, (float)Rift.Config.RiftJson.GetNum(p, key + "ZoneSeconds", 15.0));
            // Passed as the min and max to PickAroundBoss; tank defaults to 8 and dealer to 3.
            float min = (float)Rift.Config.RiftJson.GetNum(p, key + "ZoneMin", tank ? 8.0 : 3.0);
            float max = (float)Rift.Config.RiftJson.GetNum(p, key + "ZoneMax", 15.0);
            float radius = Mathf.Max(1f, (float)Rift.Config.RiftJson.GetNum(p, key + "ZoneRadius", 6.0));
            float wallMargin = (float)Rift.Config.RiftJson.GetNum(p, "roleHealZoneWallMargin", 3.0);

            Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            Vector3 center = arena != null ? new Vector3(arena.transform.position.x, floorY, arena.transform.position.z)
                                           : new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
            // E.g. floor radius 30, margin 3, zone radius 6 gives 30 - 3 - 3 = 24; without an
            // arena 25 is used, giving 19; never below 3.
            float limit = Mathf.Max(3f, (arena != null ? arena.FloorRadius : 25f) - wallMargin - radius * 0.5f);
            // Zero means no zone is shown, which the finally block relies on.
            int zoneId = 0;
            Vector3 pos = center;
            try
            {
                while (MistSkillCommon.CanRun(boss, stopAtHp))
                {
                    Vector3 bossPos = boss.transform.position;
                    double nx;
                    double nz;
                    MistHealZoneMath.PickAroundBoss(bossPos.x, bossPos.z, center.x, center.z, limit, min, max,
                        () => UnityEngine.Random.value, out nx, out nz, 60);
                    pos = new Vector3((float)nx, floorY, (float)nz);
                    zoneId = MistSkillCommon.NextId();
                    // Last value packs role and duration, e.g. tank for 15 s sends 1015.
                    MistSkillCommon.Evt(nview, zoneId, EventType, pos, role * 1000f + seconds);
                    if (tank) { _shieldPos = pos; _shieldRadius = radius; _shieldUntil = UnityEngine.Time.time + seconds; }
                    Plugin.Log.LogInfo(string.Format("[Rift] {0} 구역 이동: ({1:0.0}, {2:0.0}), 보스 거리 {3:0.0} m",
                        tank ? "방패" : "공격", pos.x, pos.z, SwampSkillCommon.Horizontal(pos, bossPos)));
                    float end = UnityEngine.Time.time + seconds;
                    while (UnityEngine.Time.time < end)
                    {
                        // Stop as soon as the boss may no longer run the skill or its view is gone;
                        // the finally block clears the current zone.
                        if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                        yield return new WaitForSeconds(Tick);
                    }
                    // Removal carries only role times 1000, e.g. 1000 for the tank.
                    MistSkillCommon.Evt(nview, zoneId, EventType, pos, role * 1000f);
                    // Reset so the finally block does not send a second removal.
                    zoneId = 0;
                    if (tank) _shieldUntil = 0f;
                }
            }
            finally
            {
                // Sends the removal only when the coroutine ends while a zone is still shown.
                if (zoneId != 0) MistSkillCommon.Evt(nview, zoneId, EventType, pos, role * 1000f);
                if (tank) _shieldUntil = 0f;
            }
        }
    }
}
