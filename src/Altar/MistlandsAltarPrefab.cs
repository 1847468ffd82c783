/*
 * Builds a hammer-buildable Mistlands piece by cloning the altar child of a vanilla location
 * prefab, stripping its network, wear and piece components, and pointing its OfferingBowl at the
 * SeekerQueen boss and trophy. TryCreate is reached both from Jotunn's vanilla-prefabs event and
 * from a ZoneSystem.Start postfix. The first call that finds ZoneSystem and ZNetScene ready does
 * the work. After that, _done blocks every later call, whether creation succeeded or failed. The
 * clone sits under an inactive container that persists across scene loads, so it serves as a
 * template rather than a live object.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Util;
using UnityEngine;

namespace Rift.Altar
{
    // 안개지역 보스 트로피를 제물로 바치던 제단(GDKing 장소의 offeraltar_gdking)을 copy-and-tweak 로
    // 건설 가능한 피스로 뜬다. OfferingBowl 의 보스 프리팹/아이템은 직접 주입한다.
    internal static class RiftMistlandsAltarPrefab
    {
        internal const string PrefabName = "Rift_AltarMistlands";
        private const string SourceLocation = "GDKing";
        private const string SourceChild = "offeraltar_gdking";
        private const string BossPrefabName = "SeekerQueen";
        private const string TrophyPrefabName = "TrophySeekerQueen";
        /// <summary>
        /// Number of trophies the bowl consumes per summon.
        /// </summary>
        private const int BossItemAmount = 2;

        // true 면 피스 생성 자체를 건너뛴다.
        private static readonly bool Disabled = false;

        /// <summary>
        /// Set on success and on every failure path, so later callbacks or hooks never rebuild or
        /// re-log.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Holds the root while it is being assembled, so the catch in TryCreate can destroy a
        /// half-built tree.
        /// </summary>
        private static GameObject _building;
        private static GameObject _container;

        /// <summary>
        /// The container is created once, on first use. It stays inactive so the template's
        /// children never run Awake or OnEnable, and DontDestroyOnLoad keeps it across scene
        /// changes.
        /// </summary>
        private static Transform GetContainer()
        {
            if (_container == null)
            {
                _container = new GameObject(PrefabName + "_Container");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            return _container.transform;
        }

        internal static void Register()
        {
            // 바닐라 프리팹이 모두 떠서 이름으로 찾을 수 있게 된 뒤 타는 Jotunn 콜백.
            // ZoneSystem.Start 훅과 함께 콜백에도 걸어둔다.
            PrefabManager.OnVanillaPrefabsAvailable += TryCreate;
        }

        internal static void TryCreate()
        {
            if (Disabled || _done) return;
            // Either entry path may fire before these singletons exist. Returning without setting
            // _done leaves a later call free to retry.
            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;

            try
            {
                CreateCore();
            }
            catch (Exception e)
            {
                if (_building != null) UnityEngine.Object.DestroyImmediate(_building);
                _building = null;
                // 재시도로 같은 예외가 반복돼 로그를 도배하지 않도록 실패도 _done 으로 막는다.
                Fail($"예외: {e}");
            }
        }

        private static void CreateCore()
        {
            // The IsValid check comes before Name is read. Find yields null when no location
            // matches, which is handled just below.
            ZoneSystem.ZoneLocation location = ZoneSystem.instance.m_locations.Find(l =>
                l.m_prefab.IsValid && l.m_prefab.Name == SourceLocation);
            if (location == null) { Fail($"{SourceLocation} 장소를 찾지 못함"); return; }

            // Loading fills Asset before the search. Passing true to GetComponentsInChildren also
            // matches inactive children.
            location.m_prefab.Load();
            GameObject asset = location.m_prefab.Asset;
            Transform sourceAltar = asset != null
                ? asset.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == SourceChild)
                : null;
            if (sourceAltar == null) { Fail($"{SourceLocation} 장소에서 {SourceChild} 를 찾지 못함"); return; }

            GameObject bossPrefab = PrefabManager.Instance.GetPrefab(BossPrefabName);
            GameObject trophyPrefab = PrefabManager.Instance.GetPrefab(TrophyPrefabName);
            ItemDrop trophyItemDrop = trophyPrefab != null ? trophyPrefab.GetComponent<ItemDrop>() : null;
            if (bossPrefab == null || trophyItemDrop == null) { Fail($"{BossPrefabName}/{TrophyPrefabName} 프리팹을 찾지 못함"); return; }

            GameObject root = new GameObject(PrefabName);
            _building = root;
            root.transform.SetParent(GetContainer(), false);
            // 복사 트리를 채우는 동안 자식들의 Awake/OnEnable 이 돌지 않도록 root 를 비활성으로 둔다.
            root.SetActive(false);

            // The clone inherits the inactive state of root, so its components stay dormant while
            // they are edited.
            GameObject copy = UnityEngine.Object.Instantiate(sourceAltar.gameObject, root.transform);
            // 원본의 건설/파괴 컴포넌트를 모두 제거 - 이 트리의 최상위는 곧 Piece 가 된다.
            foreach (ZNetView nv in copy.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(nv);
            foreach (WearNTear wnt in copy.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(wnt);
            foreach (Destructible des in copy.GetComponentsInChildren<Destructible>(true)) UnityEngine.Object.DestroyImmediate(des);
            foreach (Piece p in copy.GetComponentsInChildren<Piece>(true)) UnityEngine.Object.DestroyImmediate(p);

            OfferingBowl bowl = root.GetComponentInChildren<OfferingBowl>(true);
            if (bowl == null)
            {
                // 보상 핵심이므로 추측으로 진행하지 않고 실제 컴포넌트 목록을 남긴다.
                Plugin.Log.LogWarning("[Rift] " + SourceChild + " 에 OfferingBowl 이 없음 - 실제 컴포넌트: " +
                    string.Join(",", root.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct()));
                // The root is discarded and _done is set directly instead of calling Fail, so only
                // the component-list warning is logged.
                UnityEngine.Object.DestroyImmediate(root);
                _building = null;
                _done = true;
                return;
            }
            bowl.m_bossPrefab = bossPrefab;
            bowl.m_bossItem = trophyItemDrop;
            bowl.m_bossItems = BossItemAmount;
            bowl.m_setGlobalKey = "";
            // 이 피스는 아이템 스탠드를 쓰지 않는다.
            bowl.m_useItemStands = false;
            // 전시물 없이 순수 제물로 동작시킨다.
            bowl.m_itemPrefab = null;

            ZNetView rootView = root.AddComponent<ZNetView>();
            rootView.m_persistent = true;
            root.AddComponent<MistlandsAltarGuard>();

            Piece rootPiece = root.AddComponent<Piece>();
            rootPiece.m_name = RiftMistlandsTexts.Get("rift_piece_altar_mistlands");
            rootPiece.m_description = RiftMistlandsTexts.Get("rift_piece_altar_mistlands_desc");
            rootPiece.m_category = Piece.PieceCategory.Misc;
            rootPiece.m_onlyInBiome = Heightmap.Biome.Mistlands;
            // Uses the trophy's first icon, or null when the icon array is null or empty.
            rootPiece.m_icon = trophyItemDrop.m_itemData.m_shared.m_icons is { Length: > 0 } icons ? icons[0] : null;

            // A missing config gives 1, and values below 1 are clamped. For example, TrophyCost 0
            // gives 1, and 3 stays 3.
            int trophyCost = Math.Max(1, Plugin.Global?.MistlandsAltar?.TrophyCost ?? 1);
            PieceConfig pieceConfig = new PieceConfig
            {
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = new[] { new RequirementConfig(TrophyPrefabName, trophyCost, 0, true) },
            };
            PieceManager.Instance.AddPiece(new CustomPiece(root, false, pieceConfig));

            // The parent here is the inactive container, so this makes root active in itself while
            // it stays inactive in the hierarchy. Copies instantiated from the template then come
            // out active.
            if (root.transform.parent == null || !root.transform.parent.gameObject.activeInHierarchy) root.SetActive(true);

            // Cleared so the finished prefab is no longer treated as a partial build.
            _building = null;
            _done = true;
        }

        private static void Fail(string reason)
        {
            _done = true;
            Plugin.Log.LogWarning("[Rift] 안개지역 균열 제단 피스를 만들지 못함: " + reason);
        }
    }

    /// <summary>
    /// A second entry point alongside the Jotunn event. Whichever runs first with the singletons
    /// ready creates the piece.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    internal static class ZoneSystem_Start_MistlandsAltarPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            RiftMistlandsAltarPrefab.TryCreate();
        }
    }
}
