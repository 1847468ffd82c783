namespace Rift.Dungeon.Gen
{
    /// <summary>생성된 방의 출신 — 슬롯, 비트, 레버, 곁가지 끝, 통로 허브.</summary>
    internal enum GenKind
    {
        Slot,
        Beat,
        Lever,
        Side,
        Hub,
    }

    /// <summary>통로 종류 — 주 경로, 순환 고리, 곁가지.</summary>
    internal enum CorrKind
    {
        Main,
        Loop,
        Side,
    }

    /// <summary>배치 조각 종류. Reserve는 곁가지 자리를 미리 잡아 둔 빈 영역.</summary>
    internal enum PieceKind
    {
        Room,
        Corridor,
        Hub,
        Reserve,
    }

    /// <summary>층 시드의 출처 — 아레나 ZDO, 넘겨받은 시드, 없음.</summary>
    internal enum SeedSource
    {
        None,
        Zdo,
        Handoff,
    }

    /// <summary>방의 개구부(월드 타일 좌표) — 템플릿 개구부를 방 변환으로 옮긴 것.</summary>
    internal sealed class GenOpening
    {
        internal string Role = "";
        internal int X, Z, Dir;
        internal int Width;
    }
}
