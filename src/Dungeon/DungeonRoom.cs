/*
 * Turns each layout room definition into a runtime room whose bounds are relative to the layout
 * origin. Build also sorts each door id into the lists of the room that owns it. Contains and
 * ContainsInner test a point in that same local space.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>
    /// 레이아웃의 방 하나를 원점 기준 로컬 좌표로 옮긴 런타임 상태 — 문 목록과 통과 칸 순서를 함께 든다.
    /// </summary>
    internal sealed class DungeonRoom
    {
        internal int Index;
        internal string Id = "";
        internal string SlotId = "";
        internal RoomType Type;
        internal bool IsGate;               // 통과 칸 — 봉인/개방 대상
        internal int GateOrdinal = -1;      // 갈림길 순서(통과 칸만, 0부터)
        internal float MinX, MaxX, MinZ, MaxZ;  // 레이아웃 원점 기준 로컬
        internal float Height;
        internal ZoneRuntime Zone;
        internal readonly List<int> DoorIds = new List<int>();      // 층 공용 인덱스(레이아웃 Doors 순서)
        internal readonly List<int> ZoneDoorIds = new List<int>();  // open_condition == zone_clear
        internal readonly List<int> EntryDoorIds = new List<int>(); // open_condition == entry_timer
        internal int InRoom;
        internal int Inner;

        /// <summary>
        /// All four edges count as inside.
        /// </summary>
        internal bool Contains(float x, float z) { return x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ; }
        internal bool ContainsInner(float x, float z)
        {
            // The margin is worked out separately for each axis from that axis's width, then taken
            // off both sides. With MinX 0, MaxX 10 and margin m, x must lie in [m, 10-m].
            float mx = DungeonRoomRules.InnerMarginFor(MaxX - MinX);
            float mz = DungeonRoomRules.InnerMarginFor(MaxZ - MinZ);
            return x >= MinX + mx && x <= MaxX - mx && z >= MinZ + mz && z <= MaxZ - mz;
        }

        internal static List<DungeonRoom> Build(DungeonLayout layout)
        {
            var rooms = new List<DungeonRoom>(layout.Rooms.Count);
            var byId = new Dictionary<string, DungeonRoom>();
            // Gate rooms are numbered in layout order. Rooms typed normal, gate, normal, gate get
            // the ordinals -1, 0, -1, 1.
            int gate = 0;
            for (int i = 0; i < layout.Rooms.Count; i++)
            {
                var rd = layout.Rooms[i];
                var room = new DungeonRoom
                {
                    Index = i,
                    Id = rd.Id,
                    SlotId = rd.SlotId,
                    Type = rd.Type,
                    IsGate = rd.IsGate,
                    GateOrdinal = rd.IsGate ? gate++ : -1,
                    MinX = rd.MinX - layout.OriginX,
                    MaxX = rd.MaxX - layout.OriginX,
                    MinZ = rd.MinZ - layout.OriginZ,
                    MaxZ = rd.MaxZ - layout.OriginZ,
                    Height = rd.Height,
                };
                rooms.Add(room);
                // If two rooms share an id, the later one replaces the earlier one here, so doors
                // attach to the later room.
                byId[rd.Id] = room;
            }
            foreach (var d in layout.Doors)
            {
                // Doors with an empty RoomId, or whose room id isn't in the layout, are skipped.
                if (d.RoomId.Length == 0 || !byId.TryGetValue(d.RoomId, out var room)) continue;
                room.DoorIds.Add(d.Id);
                // Every attached door goes into DoorIds. It is also added to the zone or entry
                // list only when its open condition matches exactly.
                if (d.OpenCondition == "zone_clear") room.ZoneDoorIds.Add(d.Id);
                else if (d.OpenCondition == "entry_timer") room.EntryDoorIds.Add(d.Id);
            }
            return rooms;
        }
    }
}
