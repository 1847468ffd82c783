using System.Collections.Generic;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 보스 소유자(BossPhaseController 인스턴스)가 자기 스킬별로 등록해 두는 원(중심+반경) 영역 목록.
    /// 영역은 소유자별·id별로 누적 등록되며, 판정은 가장 깊이 들어온 원 하나를 기준으로 한다.
    /// 영역 id는 소유자별로 독립이라 Remove는 같은 소유자 것만 지우고,
    /// 유실 영역은 안전 만료 시간으로 스스로 정리된다.
    /// </summary>
    internal static class RaidZones
    {
        /// <summary>
        /// Zones older than 120 s disappear even if Remove is never called for them.
        /// </summary>
        private const float SafetyExpireSeconds = 120f; // 유실 방지 상한

        private struct Zone
        {
            internal Vector3 Center;
            internal float Radius;
            internal float AddedAt;
        }

        // 소유자별 독립 목록(BossPhaseController → id→Zone).
        private static readonly Dictionary<BossPhaseController, Dictionary<int, Zone>> ByOwner = new Dictionary<BossPhaseController, Dictionary<int, Zone>>();

        // 메인 스레드 전용 임시 버퍼 — Prune/PruneDeadOwners가 호출마다 할당하지 않도록 재사용한다.
        private static readonly List<int> ExpiredScratch = new List<int>();
        private static readonly List<BossPhaseController> DeadScratch = new List<BossPhaseController>();

        // 소유자에게 유효한 영역이 하나라도 있는지
        internal static bool Any(BossPhaseController owner)
        {
            if (owner == null || ByOwner.Count == 0)
            {
                return false;
            }

            Dictionary<int, Zone> zones;
            if (!ByOwner.TryGetValue(owner, out zones) || zones.Count == 0)
            {
                return false;
            }

            // Expired zones are pruned first, so an owner whose zones have all expired reports
            // false.
            Prune(zones);
            return zones.Count > 0;
        }

        // 같은 id는 덮어쓴다(반경은 0 이상으로 자른다)
        internal static void Add(BossPhaseController owner, int id, Vector3 center, float radius)
        {
            if (owner == null)
            {
                return;
            }

            PruneDeadOwners();
            Dictionary<int, Zone> zones;
            if (!ByOwner.TryGetValue(owner, out zones))
            {
                zones = new Dictionary<int, Zone>();
                ByOwner[owner] = zones;
            }

            // Re-adding the same id also resets AddedAt, which renews the 120 s expiry.
            zones[id] = new Zone { Center = center, Radius = Mathf.Max(0f, radius), AddedAt = Time.time };
        }

        // 같은 소유자의 id를 제거한다(id가 음수면 그 소유자의 영역 전부)
        internal static void Remove(BossPhaseController owner, int id)
        {
            if (owner == null)
            {
                return;
            }

            Dictionary<int, Zone> zones;
            if (!ByOwner.TryGetValue(owner, out zones))
            {
                return;
            }

            if (id < 0)
            {
                zones.Clear();
            }
            else
            {
                zones.Remove(id);
            }

            if (zones.Count == 0)
            {
                // Empty lists are dropped so the ByOwner.Count == 0 fast paths stay valid.
                ByOwner.Remove(owner);
            }
        }

        // 소유자의 영역을 전부 지운다
        internal static void ClearFor(BossPhaseController owner)
        {
            ByOwner.Remove(owner);
        }

        // 가장 깊이 들어온 '하나의' 원을 돌려준다.
        // margin=원 경계로부터 더해 주는 여유 반경.
        internal static bool TryGetPush(BossPhaseController owner, Vector3 pos, float margin, out Vector3 center, out float radius)
        {
            center = Vector3.zero;
            radius = 0f;
            if (owner == null || ByOwner.Count == 0)
            {
                return false;
            }

            Dictionary<int, Zone> zones;
            if (!ByOwner.TryGetValue(owner, out zones) || zones.Count == 0)
            {
                return false;
            }

            Prune(zones);
            float best = 0f;
            bool hit = false;
            foreach (Zone zone in zones.Values)
            {
                // Distance is measured horizontally only, so height is ignored.
                float distance = new Vector2(pos.x - zone.Center.x, pos.z - zone.Center.z).magnitude;
                // With radius 5, margin 1 and distance 4, the depth is 2. A point exactly on the
                // enlarged edge has depth 0 and does not count.
                float depth = zone.Radius + margin - distance;
                // If two zones have equal depth, the first one visited is kept.
                if (depth <= 0f || depth <= best)
                {
                    continue;
                }

                best = depth;
                center = zone.Center;
                radius = zone.Radius;
                hit = true;
            }

            return hit;
        }

        // 안에 포함됐는지만 필요한 호출처 — TryGetPush와 같은 기준·만료·소유자 규칙을 공유한다
        internal static bool Inside(BossPhaseController owner, Vector3 pos, float margin)
        {
            Vector3 center;
            float radius;
            return TryGetPush(owner, pos, margin, out center, out radius);
        }

        // 만료된(등록 후 오래된) 영역은 제거한다.
        // 순회 중 제거를 피하려 ExpiredScratch에 담은 뒤 별도 패스로 지운다.
        private static void Prune(Dictionary<int, Zone> zones)
        {
            // The scratch list is shared, so this must not run while another Prune on the same
            // thread is still iterating.
            ExpiredScratch.Clear();

            foreach (KeyValuePair<int, Zone> pair in zones)
            {
                if (Time.time - pair.Value.AddedAt > SafetyExpireSeconds)
                {
                    ExpiredScratch.Add(pair.Key);
                }
            }

            foreach (int id in ExpiredScratch)
            {
                zones.Remove(id);
            }
        }

        // 파괴된 소유자의 영역 목록을 거둔다
        private static void PruneDeadOwners()
        {
            if (ByOwner.Count == 0)
            {
                return;
            }

            DeadScratch.Clear();

            // Unity 오브젝트의 파괴 여부는 operator == null로 판정한다
            foreach (BossPhaseController owner in ByOwner.Keys)
            {
                if (owner == null)
                {
                    DeadScratch.Add(owner);
                }
            }

            foreach (BossPhaseController owner in DeadScratch)
            {
                ByOwner.Remove(owner);
            }
        }
    }
}
