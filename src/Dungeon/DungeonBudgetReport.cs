using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>
    /// 한 층 던전을 짓는 데 든 예산. 값이 클수록 빌드 스파이크·
    /// 체인지로드 비용이 커진다.
    /// </summary>
    internal sealed class DungeonBudgetReport
    {
        internal int Floor;                  // 0-base, 출력할 때 +1
        internal string Layout;
        internal DungeonBuildMode RequestedMode;
        internal DungeonBuildMode EffectiveMode;
        internal string FallbackReason;
        internal int Rooms;
        internal int Corridors;
        internal int Tiles;
        internal int GameObjects;
        internal int MeshRenderers;
        internal int DistinctMaterials;
        internal int Colliders;
        /// <summary>
        /// Sums across all meshes, hence long.
        /// </summary>
        internal long Vertices;
        internal long Triangles;
        internal long BuildMs;
        internal string TileInfo;

        /// <summary>
        /// Any non-null reason, even an empty one, counts as a fallback.
        /// </summary>
        internal bool Fallback => FallbackReason != null;
    }
}
