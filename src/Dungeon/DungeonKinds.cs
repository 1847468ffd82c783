namespace Rift.Dungeon
{
    /// <summary>방 종류 — 레이아웃·슬롯 JSON의 "type" 문자열에서 읽는다.</summary>
    internal enum RoomType
    {
        Safe,
        // The parsers never produce a separate "normal" type: the ordinary room a party spawns in
        // is the safe room, so Normal carries the same value.
        Normal = Safe,
        Combat,
        Trap,
        Puzzle,
        Hub,
        BossWait,
    }

    /// <summary>문 종류 — DungeonDoorPlan.Classify가 정하고 OpenCondition이 따라온다.</summary>
    internal enum DoorKind
    {
        Open,
        Side,
        EntryHold,
        ZoneLock,
        SwitchDoor,
        SwitchIn,
        RuneDoor,
        LeverDoor,
        Sealed,
        BossPortal,
        NextPortal,
    }

    /// <summary>층을 짓는 방식 — riftdn mode tiles|combined|mesh.</summary>
    internal enum DungeonBuildMode
    {
        Tiles,
        Combined,
        Mesh,
    }

    /// <summary>아레나 ZDO "Rift_DnPortal" 값 (DungeonLeverRules.Portal* 과 같은 수).</summary>
    internal enum PortalState
    {
        Hidden = DungeonLeverRules.PortalSealed,
        BossSpawned = DungeonLeverRules.PortalBoss,
        NextFloorReady = DungeonLeverRules.PortalNext,
        Used = DungeonLeverRules.PortalUsed,
    }

    /// <summary>
    /// 층 이동 요청 사유 — RPC로 정수값이 간다. The server knows only Cleared and AdminRemote, so the
    /// portal's Portal and the console's Admin carry those same values.
    /// </summary>
    internal enum FloorReason
    {
        Cleared = 1,
        Portal = Cleared,
        AdminRemote = 2,
        Admin = AdminRemote,
    }

    /// <summary>DungeonFloorRules.Validate 판정.</summary>
    internal enum FloorVerdict
    {
        Ok,
        UnknownReason,
        OutOfRange,
        NotAdmin,
        PortalNotOpen,
        FloorMismatch,
    }

    /// <summary>플랫폼 종류 — "kind": fixed | sinking | moving.</summary>
    internal enum PlatformKind
    {
        Fixed,
        Sinking,
        Moving,
    }

    /// <summary>화살 함정의 출처 — 고정 배치 또는 추첨(앵커·허브·방).</summary>
    internal enum ArrowSource
    {
        Fixed,
        RandomAnchor,
        RandomHub,
        RandomRoom,
    }

    /// <summary>화살 일제 발사 방식 — 동시 또는 물결(지연 차등).</summary>
    internal enum ArrowPattern
    {
        Simul,
        Ripple,
    }

    /// <summary>진자 쓸기 판정 — 닿음 없음, 직접 닿음, 프레임 사이 관통.</summary>
    internal enum PendSweep
    {
        None,
        Hit,
        Tunnel,
    }

    /// <summary>ArrowMath.TripDecision 판정. Ok and Accept are the same outcome.</summary>
    internal enum ArrowTripVerdict
    {
        Ok,
        Accept = Ok,
        WrongFloor,
        BadIndex,
        Inactive,
        WrongRoom,
        Reloading,
    }

    /// <summary>ArrowMath.HitDecision 판정. Ok and Accept are the same outcome.</summary>
    internal enum ArrowHitVerdict
    {
        Ok,
        Accept = Ok,
        WrongFloor,
        BadIndex,
        WrongRoom,
        Rehit,
        NoVolley,
        Stale,
    }
}
