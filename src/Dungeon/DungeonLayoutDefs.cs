/*
 * Plain data records for a layout. RoomDef derives its axis-aligned bounds from its center and
 * size. CorridorDef holds the JSON room references plus the fields that DungeonLayout fills in
 * during validation. DoorDef holds door data with sentinel defaults.
 */
namespace Rift.Dungeon
{
    /// <summary>레이아웃의 방 정의.</summary>
    internal sealed class RoomDef
    {
        internal string Id;
        internal RoomType Type;
        internal float CenterX, CenterZ;   // 방 AABB 중심
        internal float SizeX, SizeZ;       // 그리는 치수
        internal float Height;
        internal int Rot;                  // 0,90,180,270
        internal bool Mirror;
        internal bool IsMainPath, IsGate;
        internal string SlotId = "";       // 슬롯 id
        internal string TemplateId = "";   // 특별 방 템플릿 이름

        /// <summary>
        /// Example: a center of 10 and a size of 6 give MinX 7 and MaxX 13.
        /// </summary>
        internal float MinX { get { return CenterX - SizeX / 2f; } }
        internal float MaxX { get { return CenterX + SizeX / 2f; } }
        internal float MinZ { get { return CenterZ - SizeZ / 2f; } }
        internal float MaxZ { get { return CenterZ + SizeZ / 2f; } }
    }

    /// <summary>두 방을 잇는 축 정렬 통로.</summary>
    internal sealed class CorridorDef
    {
        internal string Id;
        internal string From, To;
        internal float Width;
        /// <summary>
        /// A and B are set in DungeonLayout.Validate, and AlongZ, the bounds and Height are set in
        /// TryResolveCorridor; before that they hold defaults.
        /// </summary>
        internal RoomDef A, B;
        internal bool AlongZ;
        internal float MinX, MaxX, MinZ, MaxZ;
        internal float Height;
    }

    /// <summary>문 정의.</summary>
    internal sealed class DoorDef
    {
        internal DoorKind Kind;
        internal int X2, Z2;
        internal int Dir;
        internal int Width, Height;
        internal bool InitialOpen;
        /// <summary>
        /// Id and Bit start at -1, and OpenCondition starts at "none", until they are set.
        /// </summary>
        internal int Id = -1;
        internal string Key = "";
        internal string CorridorId = "";
        internal string RoomId = "";
        internal string Role = "";
        internal string OpenCondition = "none";
        internal int Bit = -1;
    }
}
