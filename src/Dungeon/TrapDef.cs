/*
 * Plain data definitions for dungeon traps, floor cuts and platforms, with TrapDir mapping N, W, S
 * and E to 0-3. Positions are in tiles, or in decimeters for fields ending in Dm. Times are in
 * milliseconds. PlatformDef adds the derived loop period, the area a moving platform sweeps, and a
 * range check on its moving parameters.
 */
using System.Collections.Generic;

namespace Rift.Dungeon;

internal static class TrapDir {
    internal static bool TryParse(string s, out int d) {
        switch (s) {
            case "N": d = 0; return true;
            case "W": d = 1; return true;
            case "S": d = 2; return true;
            case "E": d = 3; return true;
            // An unknown string gives false with d set to 0.
            default:  d = 0; return false;
        }
    }
    /// <summary>
    /// Only the low two bits are used, so 4 maps back to N.
    /// </summary>
    internal static char Name(int d) => "NWSE"[d & 3];
}

internal sealed class FloorCutDef {
    internal const int MinSide = 3;
    internal const int MinDepth = 2;
    internal const int MaxDepth = 5;
    internal const int DefaultDepth = 3;
    internal const int MinRampWidth = 2;

    internal string Id = "";
    internal string Room = "";
    internal int X0, Z0, X1, Z1;
    internal string Trap = "";
    internal int Depth = DefaultDepth;
    internal int RampEdge;                  // 0N1W2S3E
    internal int RampRise;
    internal int RampWidth;
}

internal sealed class PlatformDef {
    internal const int SpeedMinCmps = 150;
    internal const int SpeedMaxCmps = 250;
    internal const int PauseMinMs = 1000;
    internal const int PauseMaxMs = 2000;
    internal const int TravelMin = 2;
    internal const int PeriodMaxMs = 20000;

    internal string Id = "";
    internal string Room = "";
    internal string Cut = "";
    internal PlatformKind Kind;
    internal int X0, Z0, X1, Z1;     // 타일, 닫힌 구간
    internal int PathDir;            // Moving. 0N1W2S3E, Z+가 북
    internal int Travel;             // 타일
    internal int SpeedCmps;
    internal int PauseMs;
    internal int PhaseMs;

    internal int PeriodMs => Kind == PlatformKind.Moving && SpeedCmps > 0
        ? 2 * (Travel * 100000 / SpeedCmps) + 2 * PauseMs : 0;

    /// <summary>
    /// Grows the rectangle by Travel along PathDir to cover the whole path. Any PathDir other than
    /// 0-2 grows east.
    /// </summary>
    internal void Swept(out int x0, out int z0, out int x1, out int z1) {
        x0 = X0; z0 = Z0; x1 = X1; z1 = Z1;
        if (Kind != PlatformKind.Moving) return;
        switch (PathDir) {
            case 0: z1 += Travel; break;
            case 1: x0 -= Travel; break;
            case 2: z0 -= Travel; break;
            default: x1 += Travel; break;
        }
    }

    /// <summary>
    /// Returns the first failing rule as a message, or null when the platform is valid or not
    /// moving. By the phase check, speed, pause and travel have passed, so PeriodMs is positive.
    /// </summary>
    internal string MovingError() {
        if (Kind != PlatformKind.Moving) return null;
        if (SpeedCmps < SpeedMinCmps || SpeedCmps > SpeedMaxCmps)
            return "speedCmps " + SpeedCmps + "는 " + SpeedMinCmps + "~" + SpeedMaxCmps + "여야 함";
        if (PauseMs < PauseMinMs || PauseMs > PauseMaxMs)
            return "pauseMs " + PauseMs + "는 " + PauseMinMs + "~" + PauseMaxMs + "여야 함";
        if (Travel < TravelMin) return "travel " + Travel + "은 " + TravelMin + " 이상이어야 함";
        // At 150 cm/s with 1000 ms pauses, travel 13 gives 2*8666 + 2000 = 19332 and passes.
        // Travel 14 gives 2*9333 + 2000 = 20666 and fails.
        if (PeriodMs > PeriodMaxMs) return "주기 " + PeriodMs + "ms가 " + PeriodMaxMs + "ms를 넘음";
        if (PhaseMs < 0 || PhaseMs >= PeriodMs) return "phaseMs " + PhaseMs + "는 0.." + (PeriodMs - 1) + "여야 함";
        return null;
    }
}

internal sealed class TrapDef {
    internal string Id = "";
    internal string Room = "";
    internal string Type = "";
    internal int X, Z;
    internal string Phase = "both";
    internal bool Swap;
}

internal sealed class ArrowEmitterDef {
    internal int XDm, ZDm;
    internal int Dir;                 // TrapDir. 화살이 날아가는 방향
    internal int LaneDm;
    internal int DelayFwdMs, DelayRevMs;
}

internal sealed class ArrowTrapDef {
    internal string Id = "";
    internal string Room = "";
    internal string Phase = "both";
    internal ArrowSource Source;
    internal ArrowPattern Pattern;
    internal bool Branch;
    internal int RangeDm;
    internal int PathDistM;
    internal readonly List<ArrowEmitterDef> Emitters = new List<ArrowEmitterDef>();
    internal readonly List<int[]> Triggers = new List<int[]>();   // 이미터 인덱스
}

internal sealed class PendulumDef {
    internal string Id = "";
    internal string Room = "";
    internal int XDm, ZDm;            // 데시미터(x10)
    internal int SwingDir;            // TrapDir 0~3
    internal int PhaseMs;
    internal int PeriodMs;            // >0 이면 기본값을 덮어씀

    /// <summary>
    /// A PeriodMs of 0 or less uses the tuning default.
    /// </summary>
    internal int PeriodOr(TrapTuning tn) => PeriodMs > 0 ? PeriodMs : tn.PendPeriodMs;
}
