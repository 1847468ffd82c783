namespace Rift.Dungeon
{
    /// <summary>관문 방의 구역 상태 — Idle → Active(입장) → Cleared(최종).</summary>
    internal enum RoomState
    {
        Idle,
        Active,
        Cleared,
    }

    /// <summary>DungeonRoomRules.Step이 한 번에 여러 개 돌려줄 수 있는 구역 사건.</summary>
    [System.Flags]
    internal enum ZoneEvent
    {
        None = 0,
        Entered = 1,
        Locked = 2,
        Reset = 4,
    }

    /// <summary>입장 카운트다운 사건.</summary>
    internal enum EntryEvent
    {
        None,
        Started,
        Opened,
    }

    /// <summary>방 하나의 구역 잠금 런타임 — 호출자가 들고 ref로 넘긴다.</summary>
    internal struct ZoneRuntime
    {
        internal RoomState State;
        internal bool Locked;
        internal double FirstEntryAt;
        internal bool HasEmpty;
        internal double EmptySince;
    }

    /// <summary>층 입장 카운트다운 런타임.</summary>
    internal struct EntryRuntime
    {
        internal bool Started;
        internal bool Opened;
        internal double StartedAt;
    }

    /// <summary>
    /// 방 보고 판정. Validate answers Rejected for a jump between rooms that are not near each other,
    /// and the controller handles it as NotNear, so both carry the same value.
    /// </summary>
    internal enum ReportVerdict
    {
        Accept,
        TooSoon,
        BadRoom,
        Rejected,
        NotNear = Rejected,
    }
}
