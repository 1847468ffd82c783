using System.Collections.Generic;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class PoisonJarPlacement
    {
        /// <summary>
        /// Radius kept clear around the fixed point offset (3,0,3) from the arena origin.
        /// </summary>
        private const float AbandonStoneClear = 4f;

        /// <summary>
        /// The layer mask is resolved lazily once and cached; -1 marks it as not yet built.
        /// </summary>
        private static int _blockMask = -1;

        // 거인 항아리 위치: 보스에서 giantJarDistance(±0~3m) 떨어진 링의 24방향 후보 중
        // 막히지 않고 아레나 중심에 가장 가까운 칸을 고른다. 첫 바퀴는 발판 링 둘레까지 비어 있고
        // 벽에서 발판 바깥면만큼 띄운 자리만, 둘째 바퀴는 벽 여유만 본다.
        // 모두 실패하면 아레나 중심에서 보스 반대쪽 최대 6m, 그것도 막히면 아레나 중심을 쓴다.
        internal static Vector3 GiantJar(Character boss, ArenaLifecycleComponent arena,
            Dictionary<string, object> p, int playerCount = 1)
        {
            float dist = (float)RiftJson.GetNum(p, "giantJarDistance", 12);
            float radius = (float)RiftJson.GetNum(p, "giantJarRadius", 1.2);
            float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 4);
            Vector3 center = boss.transform.position;
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 arenaCenter = arena != null ? arena.transform.position : center;
            // Without an arena the floor radius defaults to 30 m and the arena centre becomes the
            // boss position.
            float floorRadius = arena != null ? arena.FloorRadius : Mathf.Max(0f, 30f);
            // Never below 1 m, so a small arena with large margins still has a valid limit.
            float maxR = Mathf.Max(1f, floorRadius - wallMargin - radius);
            // 발판 바깥 가장자리 반지름. 첫 바퀴엔 이만큼 벽에서 띄운다.
            float plateOuter = PoisonJarLaunch.RingRadius(playerCount,
                (float)RiftJson.GetNum(p, "plateRingRadius", 5.3)) + (float)RiftJson.GetNum(p, "plateRadius", 0.6) + 0.3f;
            // Preferred limit leaves the whole plate ring plus 1 m inside the floor; e.g. floor
            // 30, ring 5.3, plate 0.6 gives 30-6.2-1 = 22.8, capped by maxR.
            float preferR = Mathf.Max(1f, Mathf.Min(maxR, floorRadius - plateOuter - 1f));

            // 보스 거리 그대로부터 ±1m, ±2m, ±3m 순으로 넓혀 본다.
            float[] offsets = new float[] { 0f, -1f, 1f, -2f, 2f, -3f, 3f };
            for (int pass = 0; pass < 2; pass++)
            foreach (float off in offsets)
            {
                // Ring radius never drops below 3 m, so the jar is not placed on top of the boss.
                float ringR = Mathf.Max(3f, dist + off);
                // A fresh random rotation per ring keeps candidate directions from repeating
                // between fights.
                float spin = UnityEngine.Random.value * 360f;
                bool has = false;
                Vector3 preferred = default(Vector3);
                float preferredScore = float.MaxValue;
                for (int a = 0; a < 24; a++)
                {
                    Vector3 dir = Quaternion.Euler(0f, spin + a * 15f, 0f) * Vector3.forward;
                    Vector3 pos = center + dir * ringR;
                    pos.y = FloorAt(pos, arena, floorY);
                    float fromArenaCenter = SwampSkillCommon.Horizontal(pos, arenaCenter);
                    if (fromArenaCenter > (pass == 0 ? preferR : maxR) || Blocked(pos, arena)) continue;
                    // 첫 바퀴는 발판 링 둘레까지 막힘이 없어야 한다.
                    if (pass == 0 && RingBlocked(pos, plateOuter - 0.9f, arena, floorY)) continue;
                    // Among free candidates the one nearest the arena centre is kept, not the
                    // first found.
                    if (fromArenaCenter < preferredScore) { preferredScore = fromArenaCenter; preferred = pos; has = true; }
                }
                if (has) return preferred;
            }
            // 후보가 모두 막히면 아레나 중심에서 보스 반대쪽으로 최대 6m, 그것도 막히면 중심.
            Vector3 awayFromBoss = arenaCenter - center;
            awayFromBoss.y = 0f;
            // If boss and arena centre nearly coincide, forward is used as the direction.
            awayFromBoss = awayFromBoss.sqrMagnitude > 0.01f ? awayFromBoss.normalized : Vector3.forward;
            Vector3 fallback = arenaCenter + awayFromBoss * Mathf.Min(6f, maxR);
            fallback.y = FloorAt(fallback, arena, floorY);
            if (Blocked(fallback, arena))
            {
                fallback = arenaCenter;
                fallback.y = FloorAt(fallback, arena, floorY);
            }
            return fallback;
        }

        private static bool RingBlocked(Vector3 center, float ringR, ArenaLifecycleComponent arena, float floorY)
        {
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                Vector3 p = center + new Vector3(Mathf.Cos(a) * ringR, 0f, Mathf.Sin(a) * ringR);
                p.y = FloorAt(p, arena, floorY);
                if (Blocked(p, arena)) return true;
            }
            return false;
        }

        internal static float FloorAt(Vector3 p, ArenaLifecycleComponent arena, float fallback)
        {
            float y;
            // Falls back to the given height when no floor is found at this point.
            return ArenaFloor.TryGetFloorY(p, arena, out y) ? y : fallback;
        }

        // 아레나 기준 (3,0,3) 지점에서 4m 안이거나, 캐릭터·항아리가 아닌 고정 충돌체와 겹치면 막힌 자리다.
        internal static bool Blocked(Vector3 p, ArenaLifecycleComponent arena)
        {
            if (arena != null)
            {
                float pillar = SwampSkillCommon.Horizontal(p, arena.transform.position + new Vector3(3f, 0f, 3f));
                if (pillar < AbandonStoneClear) return true;
            }
            if (_blockMask < 0)
                _blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small", "piece_nonsolid");
            // The probe sphere sits 1.6 m up so ground colliders under the point are mostly
            // missed.
            Collider[] hits = Physics.OverlapSphere(p + Vector3.up * 1.6f, 1.4f, _blockMask, QueryTriggerInteraction.Ignore);
            foreach (Collider h in hits)
            {
                if (h == null || h.isTrigger) continue;
                // Characters move, so they never count as blocking a placement.
                if (h.GetComponentInParent<Character>() != null) continue;
                string n = h.transform.root.name;
                // Jar objects are skipped so existing jars never block their own placement.
                if (n.StartsWith("Rift_Jar") || n.StartsWith("Rift_GiantJar")) continue;
                return true;
            }
            return false;
        }

        // 회복 구역 위치: 보스에서 healZoneDistance 떨어진 무작위 방향을 아레나 안으로 당긴다.
        // 거인 항아리 발판 구역과 겹치면 다시 뽑고, 24번 모두 겹치면 마지막 후보를 쓴다.
        internal static Vector3 HealZone(JarCtx c)
        {
            float dist = c.Num("healZoneDistance", 12);
            float healRadius = c.Num("healRadius", 4);
            Vector3 boss = c.Boss.transform.position;
            Vector3 arena = c.Arena != null ? c.Arena.transform.position : boss;
            float floorRadius = c.Arena != null ? c.Arena.FloorRadius : 30f;
            // Keeps the whole heal circle plus 1 m inside the floor.
            float maxR = Mathf.Max(1f, floorRadius - healRadius - 1f);
            float floorY = PlainsSkillCommon.FloorY(c.Arena, c.Boss);
            Vector3 best = arena;
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                Vector3 p = MountainSkillCommon.ClampInside(boss + dir * dist, arena, maxR);
                // Height is the shared floor value, not sampled at this point.
                p.y = floorY;
                // Every candidate is remembered so the last one is returned if all 24 overlap the
                // plate zone.
                best = p;
                // Overlap test adds the heal radius so the two areas stay apart, not only their
                // centres.
                if (c.S.HasGiantJar && SwampSkillCommon.Horizontal(p, c.S.GiantJarPos) < c.S.NoPoolRadius + healRadius)
                    continue;
                return p;
            }
            return best;
        }
    }
}
