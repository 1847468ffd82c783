namespace Rift.Dungeon
{
    /// <summary>바닥·천장 박스 하나(방 또는 통로), 월드 좌표.</summary>
    internal struct FloorBox
    {
        internal string Id;
        internal float CenterX, CenterZ, SizeX, SizeZ, Height;
        internal bool IsCorridor;
        internal bool AlongZ;
    }

    /// <summary>
    /// 벽 한 구간: AlongX면 Z=Fixed 위를 X From..To로 달리고, 아니면 X=Fixed 위를 Z로 달린다.
    /// HeightFrom..HeightTo is the vertical band (a lintel starts above 0).
    /// </summary>
    internal struct WallRun
    {
        internal string Id;
        internal bool AlongX;
        internal float Fixed, From, To;
        internal float HeightFrom, HeightTo;
    }

    /// <summary>함정 구덩이 경사로: 월드 사각형, 오르는 방향(Rise)·붙는 변(Edge), 깊이.</summary>
    internal struct PitRamp
    {
        internal PitRect Rect;
        internal int Rise;
        internal int Edge;
        internal float Depth;
    }

    /// <summary>구덩이 안쪽 벽 하나 — Plane 위 From..To, Out은 구덩이 바깥쪽 부호(-1/+1).</summary>
    internal struct PitWall
    {
        internal bool AlongX;
        internal float Plane, From, To;
        internal int Out;
    }

    /// <summary>구덩이 가장자리 바닥의 화살표 표식 위치.</summary>
    internal struct PitMarker
    {
        internal float X, Z;
        internal bool AlongX;
    }

    /// <summary>경사로 콜라이더 상자: 중심, 크기, 경사를 따르는 앞방향(F).</summary>
    internal struct RampSpec
    {
        internal float Cx, Cy, Cz;
        internal float Sx, Sy, Sz;
        internal float Fx, Fy, Fz;
    }
}
