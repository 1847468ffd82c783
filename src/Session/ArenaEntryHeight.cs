using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 아레나 진입 높이 정책.
    /// (1) 일반 티어: 슬롯 10m 상공에서 진입/리스폰.
    /// (2) 던전 티어: 던전 레이아웃의 첫 일반방 바닥 1.5m 위(층 기초고도 반영).
    /// (3) 던전 낙하 구제 목표와 낙하 기준 높이도 던전이면 따로 잡는다.
    /// 일반 차원은 보정 없이 그대로다.
    /// </summary>
    internal static class ArenaEntryHeight
    {
        internal const float NormalHeight = 10f;
        internal const float DungeonHeight = 1.5f;
        private const string DungeonDecoSet = "deepnorth";

        /// <summary>
        /// A tier counts as a dungeon only when its arena DecoSet is deepnorth. Empty or unknown
        /// tiers, or a null Plugin.Tiers, never do.
        /// </summary>
        internal static bool IsDungeonTier(string tierId)
            => !string.IsNullOrEmpty(tierId) && Plugin.Tiers?.Find(t => t.TierId == tierId)?.Arena?.DecoSet == DungeonDecoSet;

        internal static bool IsDungeonLocal()
        {
            Player p = Player.m_localPlayer;
            return p != null && ArenaDeathState.TryGetTierId(p.GetPlayerID(), out string t) && IsDungeonTier(t);
        }

        // 진입 완료·리스폰 목표: 일반은 슬롯+10m, 던전은 던전 스폰 지점
        internal static Vector3 EntryPoint(Vector3 slotPos, string tierId)
        {
            // Falls back to slot + 10 m when no dungeon layout is available.
            if (IsDungeonTier(tierId) && TryDungeonSpot(slotPos, Dungeon.DungeonBuilder.CurrentFloorAt(slotPos), out Vector3 p)) return p;
            return slotPos + Vector3.up * NormalHeight;
        }

        /// <summary>
        /// Same as above, but with the floor given explicitly instead of read from CurrentFloorAt.
        /// </summary>
        internal static Vector3 EntryPoint(Vector3 slotPos, string tierId, int floor)
        {
            if (IsDungeonTier(tierId) && TryDungeonSpot(slotPos, floor, out Vector3 p)) return p;
            return slotPos + Vector3.up * NormalHeight;
        }

        // 구제 목표: 던전이면 던전 스폰 지점, 아니면 보정 없는 목표
        internal static Vector3 Rescue(Vector3 arenaRoot, Vector3 normalTarget)
        {
            // The dungeon test uses the local player's tier, not one passed in.
            if (IsDungeonLocal() && TryDungeonSpot(arenaRoot, Dungeon.DungeonBuilder.CurrentFloorAt(arenaRoot), out Vector3 p)) return p;
            return normalTarget;
        }

        // 낙하 기준: 던전은 0.5, 일반은 5
        internal static float LowLimit() => IsDungeonLocal() ? 0.5f : 5f;

        /// <summary>던전 스폰 지점: 첫 일반방 중심(없으면 레이아웃 원점)의 바닥 1.5m 위, 층 기초고도 반영.
        /// 레이아웃이 없으면 false.</summary>
        internal static bool TryDungeonSpot(Vector3 root, int floor, out Vector3 spot)
        {
            // The layout registered at this root is preferred, and the static floor layout is used
            // only if none is registered.
            Dungeon.DungeonLayout layout = Dungeon.DungeonSeedRegistry.TryLayoutAt(root, floor)
                                           ?? Dungeon.DungeonLayoutResource.FloorLayout(floor);
            if (layout == null)
            {
                spot = default;
                return false;
            }
            float cx = 0f, cz = 0f; // 일반방이 없으면 레이아웃 원점
            foreach (Dungeon.RoomDef def in layout.Rooms)
            {
                if (def.Type != Dungeon.RoomType.Normal) continue;
                cx = def.CenterX;
                cz = def.CenterZ;
                break;
            }
            // (0,0) is read as "no Normal room", which leaves the origin and a zero offset.
            if (cx == 0f && cz == 0f)
            {
                cx = layout.OriginX;
                cz = layout.OriginZ;
            }
            // Offsets are taken from the layout origin. With origin (100,100), room centre
            // (112,96) and BaseY 20, the result is root + (12, 21.5, -4).
            spot = root + new Vector3(cx - layout.OriginX, DungeonHeight + Dungeon.DungeonFloorStack.BaseY(floor), cz - layout.OriginZ);
            return true;
        }
    }
}
