/*
 * Registers the arena prefabs with Jotunn and answers size and wall-height questions about spawned
 * arena instances. Register hooks one handler per variant to OnVanillaPrefabsAvailable. Seven
 * variants clone a vanilla floor piece and wall piece as templates, strip and optionally tint
 * them, then lay out a circular tiled floor and a ring of stacked wall pieces under one networked
 * root carrying an ArenaLifecycleComponent. The Deep North variant gets no geometry here; its root
 * carries a DungeonBuilder instead. DiameterOf and BoundaryHeightOf match instance names by
 * prefix, so "(Clone)" suffixes still resolve.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Arena
{
    internal static class RiftArenaPrefab
    {
        internal const string PrefabName = "Rift_Arena";
        /// <summary>
        /// Arena variant built from the untinted stone floor and wall pieces.
        /// </summary>
        internal const string StonePrefabName = "Rift_ArenaStone";
        internal const string SwampPrefabName = "Rift_ArenaSwamp";
        /// <summary>
        /// The 100m arena variant. It is its own prefab, not a per-instance resize.
        /// </summary>
        internal const string MountainPrefabName = "Rift_ArenaMountain";
        /// <summary>
        /// The 80m Plains variant.
        /// </summary>
        internal const string PlainsPrefabName = "Rift_ArenaPlains";
        /// <summary>
        /// The 80m Mistlands variant.
        /// </summary>
        internal const string MistlandsPrefabName = "Rift_ArenaMistlands";
        /// <summary>
        /// The 100m Ashlands variant.
        /// </summary>
        internal const string AshlandsPrefabName = "Rift_ArenaAshlands";
        /// <summary>
        /// Built by RegisterDeepNorth without floor or walls; DiameterOf reports 520 m for it, and
        /// its boundary height comes from DungeonLayoutResource.
        /// </summary>
        internal const string DeepNorthPrefabName = "Rift_ArenaDeepNorth";
        /// <summary>
        /// Used by the wood, stone and swamp variants, and returned by DiameterOf for any name that
        /// matches no other prefix.
        /// </summary>
        internal const float DefaultDiameter = 60f;
        internal const float MountainDiameter = 100f;
        internal const float PlainsDiameter = 80f;
        internal const float MistlandsDiameter = 80f;
        /// <summary>
        /// Mistlands boundary wall height: 15 tiers of 2m.
        /// </summary>
        internal const int MistlandsWallTiers = 15;
        /// <summary>
        /// Equals MistlandsWallTiers × WallPieceHeight (15 × 2 = 30 m), so the boundary reaches the
        /// wall tops even when the configured height is lower.
        /// </summary>
        internal const float MistlandsBoundaryHeight = 30f;
        internal const float AshlandsDiameter = 100f;
        /// <summary>
        /// Ashlands boundary wall height: 20 tiers of 2m.
        /// </summary>
        internal const int AshlandsWallTiers = 20;
        /// <summary>
        /// Equals AshlandsWallTiers × WallPieceHeight (20 × 2 = 40 m).
        /// </summary>
        internal const float AshlandsBoundaryHeight = 40f;
        internal const float MaxDiameter = 100f;
        /// <summary>
        /// Floor tiles are laid on this grid step, matching the 2×2 floor pieces.
        /// </summary>
        private const float TileSize = 2f;
        private const float WallPieceHeight = 2f; // stone_wall_4x2 spans 0..2m above its bottom pivot
        private const float WallSpacing = 1f; // width fallback only

        // Used when the wall piece's width cannot be measured: the pieces overlap their
        // neighbours instead of leaving a seam.
        private const float WallOverlapFactor = 1.15f;
        /// <summary>
        /// Default stack of 10 tiers, giving 20 m walls.
        /// </summary>
        private const int WallTiers = 10;
        private const string StoneFloorPiece = "stone_floor_2x2";
        private const string StoneWallPiece = "stone_wall_4x2";
        // Fraction of the measured wall width used as the spacing between wall pieces.
        private const float WallJoinOverlap = 0.9f;
        /// <summary>
        /// A measured width below 1 m is treated as unmeasured, and BuildWalls falls back to
        /// wallSpacing and WallOverlapFactor.
        /// </summary>
        private const float MinMeasuredWidth = 1f;

        /// <summary>
        /// Every arena prefab name, used to recognize arena instances.
        /// </summary>
        internal static readonly string[] AllPrefabNames =
        {
            PrefabName, StonePrefabName, SwampPrefabName, MountainPrefabName,
            PlainsPrefabName, MistlandsPrefabName, AshlandsPrefabName, DeepNorthPrefabName
        };

        /// <summary>
        /// Multiplied into each material's _Color by TintMaterials; the wood, stone, swamp and Deep
        /// North variants are left untinted.
        /// </summary>
        private static readonly Color SnowFloorTint = new Color(0.86f, 0.93f, 1f, 1f);
        private static readonly Color SnowWallTint = new Color(0.7f, 0.82f, 0.95f, 1f);
        private static readonly Color SandFloorTint = new Color(1f, 0.88f, 0.62f, 1f);
        private static readonly Color SandWallTint = new Color(0.92f, 0.76f, 0.5f, 1f);
        private static readonly Color MistFloorTint = new Color(0.62f, 0.72f, 0.78f, 1f);
        private static readonly Color MistWallTint = new Color(0.5f, 0.62f, 0.7f, 1f);
        private static readonly Color AshFloorTint = new Color(0.34f, 0.28f, 0.27f, 1f);
        private static readonly Color AshWallTint = new Color(0.46f, 0.26f, 0.2f, 1f);

        /// <summary>
        /// Each handler unsubscribes itself before building, so every variant is built once even if
        /// the event fires again.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterWood;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterStone;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterSwamp;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMountain;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlains;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMistlands;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterAshlands;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterDeepNorth;
        }

        /// <summary>
        /// Prefix checks, in order. Since all names begin with "Rift_Arena", PrefabName itself is
        /// never tested, or it would match every variant; wood, stone, swamp and null names all
        /// fall to 60 m.
        /// </summary>
        internal static float DiameterOf(string instanceName) =>
            instanceName != null && instanceName.StartsWith(MountainPrefabName) ? MountainDiameter :
            instanceName != null && instanceName.StartsWith(PlainsPrefabName) ? PlainsDiameter :
            instanceName != null && instanceName.StartsWith(MistlandsPrefabName) ? MistlandsDiameter :
            instanceName != null && instanceName.StartsWith(AshlandsPrefabName) ? AshlandsDiameter :
            instanceName != null && instanceName.StartsWith(DeepNorthPrefabName) ? 520f :
            DefaultDiameter;

        /// <summary>
        /// Starts from the configured boundary height and raises it for tall-walled variants: with
        /// a config of 20, Mistlands gives 30 and Ashlands 40; with 50, both give 50.
        /// </summary>
        internal static float BoundaryHeightOf(string instanceName)
        {
            var barrier = (float)Plugin.Global.Arena.BoundaryHeight;
            return instanceName != null && instanceName.StartsWith(MistlandsPrefabName)
                ? Mathf.Max(barrier, MistlandsBoundaryHeight)
                : instanceName != null && instanceName.StartsWith(AshlandsPrefabName)
                    ? Mathf.Max(barrier, AshlandsBoundaryHeight)
                    : instanceName != null && instanceName.StartsWith(DeepNorthPrefabName)
                        ? Rift.Dungeon.DungeonLayoutResource.BoundaryHeight(barrier)
                        : barrier;
        }

        private static void RegisterWood()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterWood;
            // The wall spacing of 1 matters only when the wall piece's width cannot be measured.
            CreateAndRegister(PrefabName, "wood_floor", "wood_wall_log", DefaultDiameter, 1f, null, null, WallTiers);
        }

        private static void RegisterStone()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterStone;
            CreateAndRegister(StonePrefabName, StoneFloorPiece, StoneWallPiece, DefaultDiameter, 1f, null, null, WallTiers);
        }

        private static void RegisterSwamp()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSwamp;
            // Same arguments as the stone variant; the two prefabs differ only by name.
            CreateAndRegister(SwampPrefabName, StoneFloorPiece, StoneWallPiece, DefaultDiameter, 1f, null, null, WallTiers);
        }

        private static void RegisterMountain()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMountain;
            // Spacing 2 halves the fallback wall count; with a measured width it has no effect.
            CreateAndRegister(MountainPrefabName, StoneFloorPiece, StoneWallPiece, MountainDiameter, 2f, SnowFloorTint, SnowWallTint, WallTiers);
        }

        private static void RegisterPlains()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlains;
            CreateAndRegister(PlainsPrefabName, StoneFloorPiece, StoneWallPiece, PlainsDiameter, 1f, SandFloorTint, SandWallTint, WallTiers);
        }

        private static void RegisterMistlands()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMistlands;
            CreateAndRegister(MistlandsPrefabName, StoneFloorPiece, StoneWallPiece, MistlandsDiameter, 1f, MistFloorTint, MistWallTint, MistlandsWallTiers);
        }

        private static void RegisterAshlands()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterAshlands;
            CreateAndRegister(AshlandsPrefabName, StoneFloorPiece, StoneWallPiece, AshlandsDiameter, 1f, AshFloorTint, AshWallTint, AshlandsWallTiers);
        }

        private static void RegisterDeepNorth()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterDeepNorth;

            // Kept inactive while components are added, so their Awake does not run on the prefab
            // during setup.
            var root = new GameObject(DeepNorthPrefabName);
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);

            var netView = root.AddComponent<ZNetView>();
            netView.m_persistent = true;
            // Marked distant as well as persistent, unlike the floor-and-wall variants.
            netView.m_distant = true;

            root.AddComponent<ArenaLifecycleComponent>();
            // No Radius is set on the lifecycle component here, unlike CreateAndRegister.
            root.AddComponent<Rift.Dungeon.DungeonBuilder>();

            var customPrefab = new CustomPrefab(root, false);
            PrefabManager.Instance.AddPrefab(customPrefab);
            root.SetActive(true);
        }

        private static void CreateAndRegister(
            string prefabName,
            string floorPieceName,
            string wallPieceName,
            float diameter = DefaultDiameter,
            float wallSpacing = WallSpacing,
            Color? floorTint = null,
            Color? wallTint = null,
            int wallTiers = WallTiers)
        {
            // Template clones are only sources for Instantiate below and are destroyed once the
            // floor and walls are built.
            var floorTemplate = PrefabManager.Instance.CreateClonedPrefab(prefabName + "_FloorTemplate", floorPieceName);
            var wallTemplate = PrefabManager.Instance.CreateClonedPrefab(prefabName + "_WallTemplate", wallPieceName);
            // If either clone fails, nothing is registered for this variant.
            if (floorTemplate == null || wallTemplate == null)
            {
                Plugin.Log.LogError($"[Rift] {floorPieceName}/{wallPieceName} 클론 실패 — {prefabName} 등록 중단");
                return;
            }

            // DestroyImmediate in StripBuildingSystems removes the components before the copies
            // are made; a deferred Destroy would leave them in every copied tile and wall. The
            // copies then hold no network view of their own, leaving the root's as the only one.
            StripBuildingSystems(floorTemplate);
            StripBuildingSystems(wallTemplate);
            // Tinting uses material copies, so the vanilla pieces keep their look.
            if (floorTint.HasValue) TintMaterials(floorTemplate, floorTint.Value);
            if (wallTint.HasValue) TintMaterials(wallTemplate, wallTint.Value);

            var root = new GameObject(prefabName);
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);

            var netView = root.AddComponent<ZNetView>();
            // Only the root is networked; the tiles and walls are plain child objects.
            netView.m_persistent = true;

            BuildFloor(root.transform, floorTemplate, diameter);
            BuildWalls(root.transform, wallTemplate, diameter, wallSpacing, wallTiers);

            var lifecycle = root.AddComponent<ArenaLifecycleComponent>();
            // Lifecycle radius extends 10 m past the wall line: a 60 m arena gets 40, a 100 m
            // arena 60.
            lifecycle.Radius = diameter / 2f + 10f;

            // Every tile and wall is an independent copy by now, so the templates are no longer
            // needed.
            Object.Destroy(floorTemplate);
            Object.Destroy(wallTemplate);

            var customPrefab = new CustomPrefab(root, false);
            PrefabManager.Instance.AddPrefab(customPrefab);
            root.SetActive(true);
        }

        /// <summary>
        /// Removes every building component from a cloned piece so it acts as plain
        /// arena geometry.
        /// </summary>
        internal static void StripBuildingSystems(GameObject go)
        {
            foreach (var wear in go.GetComponentsInChildren<WearNTear>(true))
                Object.DestroyImmediate(wear);
            foreach (var destructible in go.GetComponentsInChildren<Destructible>(true))
                Object.DestroyImmediate(destructible);
            foreach (var piece in go.GetComponentsInChildren<Piece>(true))
                Object.DestroyImmediate(piece);
            foreach (var view in go.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(view);
        }

        private static void BuildFloor(Transform parent, GameObject floorTemplate, float diameter)
        {
            // A 60 m arena gives 30 tiles per side and a half extent of 30, so tile centres run
            // from -29 to 29 in 2 m steps.
            var tilesPerSide = Mathf.CeilToInt(diameter / TileSize);
            var halfExtent = tilesPerSide * TileSize / 2f;
            // The test circle is 1 m wider than the wall radius passed to BuildWalls.
            var shape = ArenaShape.Circle(diameter / 2f + 1f);

            for (var column = 0; column < tilesPerSide; column++)
            {
                for (var row = 0; row < tilesPerSide; row++)
                {
                    var x = column * TileSize - halfExtent + TileSize / 2f;
                    var z = row * TileSize - halfExtent + TileSize / 2f;
                    // Grid cells outside the circle are skipped: the corner centre (29, 29) lies
                    // about 41 m out, beyond the 31 m circle.
                    if (!shape.Contains(new Vector2(x, z), 0f)) continue;

                    var tile = Object.Instantiate(floorTemplate, parent);
                    tile.name = $"Floor_{column}_{row}";
                    tile.transform.localPosition = new Vector3(x, 0f, z);
                    tile.transform.localRotation = Quaternion.identity;
                }
            }
        }

        internal static void TintMaterials(GameObject template, Color tint)
        {
            foreach (var renderer in template.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back an array, so changes take effect only when it is
                // assigned back after the loop.
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;

                    // Each slot gets its own copy, even when the material has no _Color property
                    // and stays unchanged.
                    var material = new Material(materials[i]);
                    if (material.HasProperty("_Color"))
                        material.color = material.color * tint;
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
            }
        }

        // Width of the template's meshes along its local X axis, or 0 when there is none.
        private static float MeasureWidth(GameObject template)
        {
            // Extremes start inverted so the first corner sets both; with no meshes they stay
            // inverted and the result is 0.
            var minX = float.MaxValue;
            var maxX = float.MinValue;
            var worldToRoot = template.transform.worldToLocalMatrix;

            foreach (var filter in template.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;

                var bounds = filter.sharedMesh.bounds;
                // Maps mesh-local points into the template root's space, so the width is measured
                // along the axis that BuildWalls lays tangent to the ring.
                var meshToRoot = worldToRoot * filter.transform.localToWorldMatrix;
                for (var corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index pick the sign of the x, y and z extents,
                    // covering all eight box corners.
                    var point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    var x = meshToRoot.MultiplyPoint3x4(point).x;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                }
            }

            return maxX > minX ? maxX - minX : 0f;
        }

        private static void BuildWalls(Transform parent, GameObject wallTemplate, float diameter, float wallSpacing, int wallTiers)
        {
            var radius = diameter / 2f;
            var width = MeasureWidth(wallTemplate);
            var circumference = Mathf.PI * 2f * radius;
            // Pieces overlap so the ring has no gaps: a measured 4 m width on a 60 m ring (188.5 m
            // around) gives ceil(188.5 / 3.6) = 53 pieces; the fallback with spacing 1 gives
            // round(188.5 × 1.15) = 217. Neither path goes below 16.
            var count = width >= MinMeasuredWidth
                ? Mathf.Max(16, Mathf.CeilToInt(circumference / (width * WallJoinOverlap)))
                : Mathf.Max(16, Mathf.RoundToInt(circumference / wallSpacing * WallOverlapFactor));
            // With 53 pieces each column is turned about 6.8° from the last.
            var step = 360f / count;

            for (var i = 0; i < count; i++)
            {
                var rotation = Quaternion.Euler(0f, i * step, 0f);
                // Each column sits at the wall radius along its rotated +Z axis, facing the same
                // way, so the piece's local X runs along the ring.
                var basePosition = rotation * new Vector3(0f, 0f, radius);
                for (var tier = 0; tier < wallTiers; tier++)
                {
                    var wall = Object.Instantiate(wallTemplate, parent);
                    wall.name = $"Wall_{i}_{tier}";
                    // Tiers stack in 2 m steps from the floor: 10 tiers reach 20 m, 20 tiers reach
                    // 40 m.
                    wall.transform.localPosition = basePosition + new Vector3(0f, tier * WallPieceHeight, 0f);
                    wall.transform.localRotation = rotation;
                }
            }
        }
    }
}
