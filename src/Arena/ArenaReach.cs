/*
 * Computes how far an arena reaches and turns that reach into overlap distances, clearance radii,
 * keep-alive checks and a zone ring count. Dungeon arenas use a bounding radius: the shape's own,
 * or a fixed 260 when only a name, tier or ZDO is known. Every other arena uses LegacyReach of 50.
 * All ReachRadius variants go through Reach, so that choice is made in one place.
 */
using System;

namespace Rift.Arena
{
    /// <summary>Pure arena-reach arithmetic.</summary>
    internal static class ArenaReach
    {
        internal const float ZoneSize = 64f;
        internal const float SingleRingRadius = 60f;
        internal const int MaxRings = 6;
        internal const float LegacyReach = 50f;
        private const float ZoneCenterSpread = 91f;

        /// <summary>아레나 도달 경계 반경.</summary>
        internal static float Reach(bool isDungeon, float legacyReach, float dungeonBoundingRadius) =>
            isDungeon ? dungeonBoundingRadius : legacyReach;

        /// <summary>두 아레나가 안 겹칠 중심 거리 = 양쪽 도달 반경 + 틈.</summary>
        internal static float OverlapDistance(float existingReach, float candidateReach, float margin) =>
            existingReach + candidateReach + margin;

        /// <summary>
        /// Only a candidate reaching past the legacy reach widens the clearance. For example,
        /// config 40, reach 260 and margin 20 give max(40, 280) = 280, while a reach of 50 keeps
        /// 40.
        /// </summary>
        internal static float ClearanceRadius(float configRadius, float candidateReach,
            float legacyReach, float margin) =>
            candidateReach > legacyReach ? Math.Max(configRadius, candidateReach + margin) : configRadius;

        /// <summary>던전은 원형 50m 규칙을 넘겨받지 않음 — 도달 반경으로 분리.</summary>
        internal static float GroundDistance(bool isDungeon, float arenaRadius,
            float legacyDistance, float margin) =>
            isDungeon ? Math.Max(legacyDistance, arenaRadius + margin) : legacyDistance;

        /// <summary>
        /// Both conditions must hold, so a player inside the band but farther away horizontally
        /// than reach plus margin does not keep the arena alive.
        /// </summary>
        internal static bool ShouldKeepAlive(bool inBand, float horizontalDistance, float reach,
            float margin) =>
            inBand && horizontalDistance <= reach + margin;

        /// <summary>필요 구역 수 = ceil((반경+91)/64 − 0.5), 1~6 클램프.</summary>
        internal static int RingsFor(float radius) =>
            radius <= SingleRingRadius
                ? 1
                : Math.Min(MaxRings,
                    (int)Math.Ceiling((radius + ZoneCenterSpread) / ZoneSize - 0.5));

        internal static float ReachRadius(ArenaLifecycleComponent arena) =>
            Reach(IsDungeon(arena.gameObject.name), LegacyReach, arena.Shape.BoundingRadius);

        private static readonly int DeepNorthHash = "Rift_ArenaDeepNorth".GetStableHashCode();

        internal static bool IsDungeon(string instanceName) =>
            instanceName != null && instanceName.StartsWith("Rift_ArenaDeepNorth");

        internal static float ReachRadius(string instanceName) =>
            Reach(IsDungeon(instanceName), LegacyReach, 260f);

        /// <summary>
        /// A missing tier list, an unknown tier id or a tier without arena settings yields null,
        /// which is not equal to "deepnorth", so the tier counts as non-dungeon.
        /// </summary>
        internal static bool IsDungeonTier(string tierId) =>
            Plugin.Tiers?.Find(t => t.TierId == tierId)?.Arena?.DecoSet
            == "deepnorth";

        internal static float ReachRadiusForTier(string tierId) =>
            Reach(IsDungeonTier(tierId), LegacyReach, 260f);

        /// <summary>
        /// Compares the ZDO's prefab hash with the precomputed DeepNorthHash. A null ZDO falls back
        /// to the legacy reach.
        /// </summary>
        internal static float ReachRadiusOf(ZDO arena) =>
            Reach(arena != null && arena.GetPrefab() == DeepNorthHash, LegacyReach, 260f);

        /// <summary>
        /// The ring count comes from RingsFor. A radius of 60 or less gives 1, a radius of 100
        /// gives ceil(191/64 − 0.5) = ceil(2.48) = 3, and 260 gives ceil(4.98) = 5, capped at 6.
        /// </summary>
        internal static SimulationDistance SectorSearch(float radius) =>
            new SimulationDistance(RingsFor(radius), 0, false);
    }
}
