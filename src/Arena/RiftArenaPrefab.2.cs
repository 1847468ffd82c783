using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Rift;
using Rift.Util;

namespace Rift.Arena
{
    /// <summary>
    /// Rift 아레나 프리팹 등록.
    ///
    /// 바닐라 바닥·벽 조각을 복제해 건축 시스템을 떼어낸 뒤, 2m 격자 바닥과 원형 벽으로 한 부모 아래 모은다.
    /// 부모에는 영구 ZNetView와 ArenaLifecycleComponent가 붙는다.
    /// </summary>
    internal static class RiftArenaPrefab
    {
        /// <summary>아레나 프리팹 이름.</summary>
        internal const string PrefabName = "Rift_Arena";

        /// <summary>돌 바닥·벽 아레나 프리팹 이름.</summary>
        internal const string StonePrefabName = "Rift_ArenaStone";
        internal const string SwampPrefabName = "Rift_ArenaSwamp";
        internal const string MountainPrefabName = "Rift_ArenaMountain";
        internal const string PlainsPrefabName = "Rift_ArenaPlains";
        internal const string MistlandsPrefabName = "Rift_ArenaMistlands";

        /// <summary>모든 아레나 프리팹 이름.</summary>
        internal static readonly string[] AllPrefabNames =
            { PrefabName, StonePrefabName, SwampPrefabName, MountainPrefabName, PlainsPrefabName, MistlandsPrefabName };

        /// <summary>아레나 바닥 지름(m).</summary>
        internal const float DefaultDiameter = 60f;

        /// <summary>산 아레나는 더 넓다(100m).</summary>
        internal const float MountainDiameter = 100f;

        /// <summary>평야 아레나 지름(m).</summary>
        internal const float PlainsDiameter = 80f;

        /// <summary>가장 큰 아레나 지름(m).</summary>
        internal const float MaxDiameter = 100f;

        /// <summary>바닥 조각 한 칸의 변 길이(m).</summary>
        private const float TileSize = 2f;

        /// <summary>벽 조각 한 단의 높이(m).</summary>
        private const float WallPieceHeight = 2f;

        /// <summary>조각 너비를 잴 수 없을 때 쓰는 벽 조각 간격(m).</summary>
        private const float WallSpacing = 1f;

        /// <summary>간격 기준 조각 수 배율 — 조각끼리 살짝 겹치도록(빈틈 방지).</summary>
        private const float WallOverlapFactor = 1.15f;

        /// <summary>벽을 쌓는 단 수.</summary>
        private const int WallTiers = 10;

        /// <summary>돌 아레나들의 바닥 조각.</summary>
        private const string SwampFloorPiece = "stone_floor_2x2";

        /// <summary>돌 아레나들의 벽 조각.</summary>
        private const string SwampWallPiece = "stone_wall_4x2";

        /// <summary>측정한 조각 너비에 곱하는 배율 — 벽 조각끼리 겹치게 한다.</summary>
        private const float WallJoinOverlap = 0.9f;

        /// <summary>너비로 간주할 최소 X 길이(m).</summary>
        private const float MinMeasuredWidth = 1f;

        /// <summary>등록된 아레나 프리팹을 담는 비활성 컨테이너.</summary>
        private static GameObject prefabContainer;

        /// <summary>비활성 컨테이너를 (처음 한 번) 만들어 돌려준다.</summary>
        private static Transform PrefabContainer()
        {
            if (prefabContainer == null)
            {
                prefabContainer = new GameObject("Rift_ArenaPrefabs");
                prefabContainer.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefabContainer);
            }
            return prefabContainer.transform;
        }

        /// <summary>조각 템플릿에서 떼어낼 건축 시스템 컴포넌트.</summary>
        private static readonly Type[] BuildingSystemComponents =
        {
            typeof(WearNTear), typeof(Destructible), typeof(Piece), typeof(ZNetView)
        };

        /// <summary>
        /// Each style registers on its own handler, so a failed clone of one style's pieces stops
        /// only that style and the others still register.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterWood;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterStone;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterSwamp;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMountain;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlains;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMistlands;
        }

        /// <summary>아레나 인스턴스 이름의 시작으로 지름을 판별한다.</summary>
        internal static float DiameterOf(string instanceName)
        {
            // Matching by prefix lets names with a suffix (such as Unity's "(Clone)") still map to
            // their diameter; a null or unknown name falls back to 60m.
            if (instanceName != null && instanceName.StartsWith(MountainPrefabName)) return MountainDiameter;
            if (instanceName != null && instanceName.StartsWith(PlainsPrefabName)) return PlainsDiameter;
            return DefaultDiameter;
        }

        private static void RegisterWood()
        {
            // Unsubscribing on first run keeps a later raise of OnVanillaPrefabsAvailable from
            // cloning and registering the same prefab name twice.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterWood;
            CreateAndRegister(PrefabName, "wood_floor", "wood_wall_log", DefaultDiameter);
        }

        private static void RegisterStone()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterStone;
            CreateAndRegister(StonePrefabName, SwampFloorPiece, SwampWallPiece, DefaultDiameter);
        }

        private static void RegisterSwamp()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterSwamp;
            CreateAndRegister(SwampPrefabName, SwampFloorPiece, SwampWallPiece, DefaultDiameter);
        }

        private static void RegisterMountain()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMountain;
            // 산 = 100m 돌 아레나 + 눈 색조.
            CreateAndRegister(MountainPrefabName, SwampFloorPiece, SwampWallPiece, MountainDiameter, 2f,
                SnowFloorTint, SnowWallTint);
        }

        /// <summary>
        /// Tints are multiplied into each material's _Color, so white leaves a channel as it is and
        /// lower values darken it.
        /// </summary>
        private static readonly Color SnowFloorTint = new Color(0.86f, 0.93f, 1f, 1f);
        private static readonly Color SnowWallTint = new Color(0.7f, 0.82f, 0.95f, 1f);

        private static readonly Color SandFloorTint = new Color(1f, 0.88f, 0.62f, 1f);
        private static readonly Color SandWallTint = new Color(0.92f, 0.76f, 0.5f, 1f);

        private static void RegisterPlains()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlains;
            // 평야 = 모래색 돌 아레나.
            CreateAndRegister(PlainsPrefabName, SwampFloorPiece, SwampWallPiece, PlainsDiameter,
                floorTint: SandFloorTint, wallTint: SandWallTint);
        }

        private static readonly Color MistFloorTint = new Color(0.62f, 0.72f, 0.78f, 1f);
        private static readonly Color MistWallTint = new Color(0.5f, 0.62f, 0.7f, 1f);

        private static void RegisterMistlands()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMistlands;
            CreateAndRegister(MistlandsPrefabName, SwampFloorPiece, SwampWallPiece, DefaultDiameter,
                floorTint: MistFloorTint, wallTint: MistWallTint);
        }

        /// <summary>
        /// Floor and wall templates are built only as sources for copying and are destroyed again
        /// before the parent is registered.
        /// </summary>
        private static void CreateAndRegister(string prefabName, string floorPieceName, string wallPieceName,
                                              float diameter = DefaultDiameter, float wallSpacing = WallSpacing,
                                              Color? floorTint = null, Color? wallTint = null)
        {
            GameObject floorTemplate = PrefabManager.Instance.CreateClonedPrefab(prefabName + "_FloorTemplate", floorPieceName);
            GameObject wallTemplate = PrefabManager.Instance.CreateClonedPrefab(prefabName + "_WallTemplate", wallPieceName);
            // If either clone fails, nothing is built for this style and the other styles still
            // register.
            if (floorTemplate == null || wallTemplate == null)
            {
                Plugin.Log.LogError("[Rift] " + floorPieceName + "/" + wallPieceName + " 클론 실패 — " + prefabName + " 등록 중단");
                return;
            }

            // 건축 시스템 박리(부모로 모으기 전에).
            StripBuildingSystems(floorTemplate);
            // Stripping happens on the templates before copying, so every floor and wall copy
            // comes without WearNTear, Piece or its own ZNetView. Only the parent then carries
            // network state.
            StripBuildingSystems(wallTemplate);

            // 색조가 있으면 템플릿 머티리얼 복사본에 곱한다.
            if (floorTint.HasValue) TintMaterials(floorTemplate, floorTint.Value);
            if (wallTint.HasValue) TintMaterials(wallTemplate, wallTint.Value);

            GameObject parent = new GameObject(prefabName);
            // Keeping the parent inactive while children and components are added stops Awake and
            // OnEnable from running on a half-built arena.
            parent.SetActive(false); // 조각·컴포넌트가 전부 준비된 뒤에 켠다
            UnityEngine.Object.DontDestroyOnLoad(parent);
            parent.transform.SetParent(PrefabContainer(), false);
            ZNetView zView = parent.AddComponent<ZNetView>();
            // The single persistent ZNetView on the parent makes the whole arena save and sync as
            // one object.
            zView.m_persistent = true;

            BuildFloor(parent.transform, floorTemplate, diameter);
            BuildWalls(parent.transform, wallTemplate, diameter, wallSpacing);

            ArenaLifecycleComponent lifecycle = parent.AddComponent<ArenaLifecycleComponent>();
            // The lifecycle radius reaches 10m past the wall. For a 60m arena that is 30 + 10 =
            // 40m.
            lifecycle.Radius = diameter / 2f + 10f;

            UnityEngine.Object.Destroy(floorTemplate);
            UnityEngine.Object.Destroy(wallTemplate);

            CustomPrefab custom = new CustomPrefab(parent, false);
            PrefabManager.Instance.AddPrefab(custom);
            // The registered object sits under an inactive container kept by DontDestroyOnLoad, so it
            // stays alive across scene loads without waking up in the scene.
            parent.SetActive(true);
        }

        /// <summary>조각 템플릿(자식 포함)에서 건축 시스템 컴포넌트를 즉시 파괴한다.</summary>
        private static void StripBuildingSystems(GameObject go)
        {
            // DestroyImmediate is used because a deferred Destroy would still leave these
            // components on the template when it is copied in the next step. The true flag also
            // reaches inactive children.
            foreach (var t in BuildingSystemComponents)
                foreach (Component c in go.GetComponentsInChildren(t, true))
                    UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>(0,0) 중심 기준 격자 바닥 조각 배치.</summary>
        private static void BuildFloor(Transform parent, GameObject floorTemplate, float diameter)
        {
            int cells = Mathf.CeilToInt(diameter / TileSize); // 60m → 30x30, 80m → 40x40, 100m → 50x50
            float offset = (cells * TileSize) / 2f;           // 격자 전체 폭의 절반

            for (int gx = 0; gx < cells; gx++)
                for (int gz = 0; gz < cells; gz++)
                {
                    GameObject piece = UnityEngine.Object.Instantiate(floorTemplate, parent);
                    piece.name = string.Format("Floor_{0}_{1}", gx, gz);
                    // The centre of each tile is offset by half a tile, so the grid is centred on
                    // the parent. With 30 cells, offset is 30m and the first tile sits at -29m.
                    piece.transform.localPosition = new Vector3(gx * TileSize - offset + TileSize / 2f, 0f, gz * TileSize - offset + TileSize / 2f);
                    piece.transform.localRotation = Quaternion.identity;
                }
        }

        /// <summary>템플릿 조각의 모든 렌더러 머티리얼을 복사해 _Color를 색조로 곱한다.</summary>
        private static void TintMaterials(GameObject template, Color tint)
        {
            foreach (Renderer r in template.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material gets its own copy, so the shared vanilla material, and with it
                    // every ordinary building piece, keeps its colour.
                    Material tinted = new Material(mats[i]);
                    if (tinted.HasProperty("_Color")) tinted.color = tinted.color * tint;
                    mats[i] = tinted;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>조각의 실제 너비(루트 기준 X 범위, m). 메시가 없으면 0.</summary>
        private static float MeasureWidth(GameObject template)
        {
            // This starts as an empty range, so a template with no meshes returns 0 and makes
            // BuildWalls use the fixed-spacing count.
            float minX = float.MaxValue, maxX = float.MinValue;
            Matrix4x4 rootInverse = template.transform.worldToLocalMatrix;
            foreach (MeshFilter mf in template.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Each mesh corner is moved into the root's local space, so child offsets and
                // scales count toward the piece's width.
                Matrix4x4 localOfRoot = rootInverse * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i choose the sign on each axis, which gives all 8 corners of the
                    // bounds box.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    float x = localOfRoot.MultiplyPoint3x4(corner).x;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                }
            }
            return maxX > minX ? maxX - minX : 0f;
        }

        /// <summary>아레나 테두리 원형 벽 — 반지름 diameter/2 자리에 단을 쌓는다.</summary>
        private static void BuildWalls(Transform parent, GameObject wallTemplate, float diameter, float wallSpacing)
        {
            float radius = diameter / 2f;
            float pieceWidth = MeasureWidth(wallTemplate);
            // With a measured 4m piece and a 30m radius, the count is ceil(188.5 / 3.6) = 53
            // sections. The 0.9 factor makes neighbouring pieces overlap so no gaps open. There
            // are never fewer than 16.
            int sections = pieceWidth >= MinMeasuredWidth
                ? Mathf.Max(16, Mathf.CeilToInt(2f * Mathf.PI * radius / (pieceWidth * WallJoinOverlap)))
                : Mathf.Max(16, Mathf.RoundToInt(2f * Mathf.PI * radius / wallSpacing * WallOverlapFactor));
            float angleStep = 360f / sections;

            for (int i = 0; i < sections; i++)
            {
                float angle = i * angleStep;
                Quaternion rot = Quaternion.Euler(0f, angle, 0f);
                // Each piece stands at the radius along its own rotated forward axis and is turned
                // to the same angle, so its width follows the circle's tangent.
                Vector3 tangentPos = rot * new Vector3(0f, 0f, radius);

                for (int tier = 0; tier < WallTiers; tier++)
                {
                    GameObject piece = UnityEngine.Object.Instantiate(wallTemplate, parent);
                    piece.name = string.Format("Wall_{0}_{1}", i, tier);
                    piece.transform.localPosition = tangentPos + new Vector3(0f, tier * WallPieceHeight, 0f);
                    piece.transform.localRotation = rot;
                }
            }
        }
    }
}
