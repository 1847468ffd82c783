namespace Rift.Dungeon.Traps
{
    /// <summary>시간 구동 함정의 단계 — 경고, 작동, 복귀, 재사용 대기.</summary>
    internal enum TrapState
    {
        Idle,
        Warning,
        Active,
        Recovery,
        Cooldown,
    }

    /// <summary>DungeonTrapRules.StateAt 결과: 단계와 그 단계에 들어선 뒤 지난 시간.</summary>
    internal struct TrapPhase
    {
        internal TrapState State;
        internal long ElapsedMs;
    }

    /// <summary>가라앉는 발판의 단계.</summary>
    internal enum SinkStage
    {
        Idle,
        Shake,
        Sinking,
        Down,
        Rising,
    }

    /// <summary>DungeonTrapRules.SinkAt 결과: 단계, 경과, 내려간 비율(0~1), 콜라이더 켜짐.</summary>
    internal struct SinkPhase
    {
        internal SinkStage Stage;
        internal long ElapsedMs;
        internal float Drop01;
        internal bool ColliderOn;
    }

    /// <summary>구덩이 피격 보고 판정. Ok and Accept are the same outcome.</summary>
    internal enum PitHitVerdict
    {
        Ok,
        Accept = Ok,
        WrongFloor,
        WrongRoom,
        Rehit,
        OutOfVolume,
    }

    /// <summary>진자 피격 보고 판정. Ok and Accept are the same outcome.</summary>
    internal enum PendHitVerdict
    {
        Ok,
        Accept = Ok,
        WrongFloor,
        WrongRoom,
        Rehit,
        OutOfRange,
    }

    /// <summary>발판 밟기 보고 판정. Ok and Accept are the same outcome.</summary>
    internal enum PlatStepVerdict
    {
        Ok,
        Accept = Ok,
        WrongFloor,
        NotSinking,
        WrongRoom,
        Busy,
    }
}
