using System.Collections.Generic;

namespace Rift.Dungeon
{
    /// <summary>
    /// 하강형 층 스택의 순수 계산부. Unity에 의존하지 않는다. 층 인덱스는 0..count-1 로 들어온다.
    /// </summary>
    internal static class DungeonFloorStack
    {
        /// <summary>층 사이 수직 간격(m).</summary>
        internal const float FloorSpacing = 30f;

        /// <summary>
        /// Floors stack at fixed 30 m steps from y=0. For example, index 2 gives 60.
        /// </summary>
        internal static float BaseY(int floorIndex) => floorIndex * FloorSpacing;

        /// <summary>floor를 0..count-1 범위로 죈다 (count&lt;1 이면 0).</summary>
        internal static int Clamp(int floor, int count)
        {
            if (count < 1) return 0;
            // For count 5, -3 becomes 0 and 7 becomes 4.
            return floor < 0 ? 0 : (floor > count - 1 ? count - 1 : floor);
        }

        /// <summary>현재 층 주변에 그려야 하는 층(−1…+1). 범위 밖 층은 뺀다.</summary>
        internal static List<int> NeighborFloors(int current, int count)
        {
            List<int> r = new List<int>(3);
            if (count < 1) return r;
            int c = Clamp(current, count);
            // The window c-1..c+1 is trimmed at both ends. Floor 0 gives [0,1], and count 1 gives
            // only [0].
            for (int f = c - 1; f <= c + 1; f++)
                if (f >= 0 && f < count) r.Add(f);
            return r;
        }

        /// <summary>[current±1]에서 built(이미 그려진 층 목록) 안에 없는 층 = 새로 만들어야 하는 것.</summary>
        internal static List<int> FloorsToBuild(ICollection<int> built, int current, int count)
        {
            List<int> r = new List<int>(3);
            foreach (int f in NeighborFloors(current, count))
                if (built == null || !built.Contains(f)) r.Add(f);
            return r;
        }

        /// <summary>이미 그려진 층 중 [current±1]에서 빠진 것 = 치워야 하는 것(현재 층은 항상 남는다). 반환은 오름차순.</summary>
        internal static List<int> FloorsToRemove(ICollection<int> built, int current, int count)
        {
            List<int> r = new List<int>();
            if (built == null) return r;
            List<int> keep = NeighborFloors(current, count);
            foreach (int f in built)
                if (!keep.Contains(f)) r.Add(f);
            // Sorting makes the result ascending whatever order built enumerates in.
            r.Sort();
            return r;
        }

        /// <summary>스택 전체의 경계 높이: (count-1)*FloorSpacing + maxCeiling + margin. count&lt;1 이면 층 항은 0.</summary>
        internal static float BoundaryHeight(int count, float maxCeiling, float margin)
        {
            // For count 3, ceiling 8 and margin 2: 2*30+8+2 = 70.
            int n = count < 1 ? 0 : count - 1;
            return n * FloorSpacing + maxCeiling + margin;
        }

        /// <summary>globalHeight와 <see cref="BoundaryHeight"/> 중 큰 값.</summary>
        internal static float BoundaryHeightAtLeast(float globalHeight, int count, float maxCeiling, float margin)
        {
            float boundary = BoundaryHeight(count, maxCeiling, margin);
            return globalHeight > boundary ? globalHeight : boundary;
        }
    }
}
