using System.Collections.Generic;
using HarmonyLib;
using Rift.Altar;
using Rift.Util;
using UnityEngine;

namespace Rift.Items
{
    /// <summary>
    /// 아이템 관문제 장비 제한(Max 지정) 집행.
    ///
    /// 등급 = ItemDrop.m_itemData.m_quality, 관문 = LevelCapSync.Highest. 환수 CaptureItem은 완제품 장착만
    /// 매칭(Torva는 Dvergr Belt에 안 걸림). 클라 제작이 서버와 독립이므로 UI/클라 훅으로 거부:
    ///  - 제작 버튼(InventoryGui.OnCraftPressed)과 키보드 제작(DoCrafting) 양쪽 차단(+경고 메시지).
    ///  - 장착 가능 표시(AddRecipeToList)에서 장착류만 canCraft=false로 회색 처리(환수 제작은 영향 없음).
    ///  - 장착 시도(Humanoid.EquipItem)는 로컬 클라만 거부, 관문 해제/테이블 갱신(Changed) 때 재검사해 자동 해제.
    /// </summary>
    [HarmonyPatch]
    internal static class ItemCapCraftGuard
    {
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPriority(Priority.Normal)]
        [HarmonyPrefix]
        private static bool OnCraftPressedPrefix(InventoryGui __instance, bool __runOriginal)
        {
            // An earlier prefix already skipped the original, and returning false keeps it
            // skipped.
            if (!__runOriginal) return false;
            var recipe = __instance.m_selectedRecipe.Recipe;
            if (recipe == null || recipe.m_item == null) return true;
            // A denial shows the notice and stops crafting. Recipes without an item pass through.
            string needTierId, gateTierId; if (ItemCapRules.IsCraftAllowed(recipe, out needTierId, out gateTierId)) return true;
            ItemCapNotice.CraftDenied(needTierId, gateTierId);
            return false;
        }

        // 핫키/엔터의 직접 호출까지 차단(다른 모드 경유 Prefix 우선순위 위)
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPriority(800)]
        [HarmonyPrefix]
        private static bool DoCraftingPrefix(InventoryGui __instance)
        {
            // Checks the recipe being crafted, not the selected one. Priority 800 runs ahead of
            // default-priority prefixes.
            var recipe = __instance.m_craftRecipe;
            if (recipe == null || recipe.m_item == null) return true;
            string _, gateTierId; return ItemCapRules.IsCraftAllowed(recipe, out _, out gateTierId);
        }

        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        [HarmonyPrefix]
        private static void AddRecipeToListPrefix(Recipe recipe, ref bool canCraft)
        {
            // Only recipes that are craftable so far are re-checked, and a cap only turns canCraft
            // off.
            if (!canCraft || recipe == null || recipe.m_item == null) return;
            string _, gateTierId; if (!ItemCapRules.IsCraftAllowed(recipe, out _, out gateTierId)) canCraft = false;  // 비활성 전 홍경고 버튼 생성 방지
        }
    }

    /// <summary>
    /// 잉여 장착 거부: 로컬만(서버 감사 겸용). 이미 들고 있는 잉여 장비는 관문 내려오거나
    /// 구루미르 6단계 해제 시(Changed -> Recheck) 즉시 인벤으로 내려간다.
    /// </summary>
    internal static class ItemCapEquipGuard
    {
        private static bool _subscribed;
        private static int _prevTop = -1;   // 직전 허용최고 순번(증가 감지=해금 알림 1회용)

        internal static void Subscribe()
        {
            // The baseline is reset even when already subscribed, so no unlock notice fires until
            // a new baseline exists.
            _prevTop = -1;  // 구독자 재등록 시 기준 재설정
            // Handlers are attached once so events never run them twice.
            if (_subscribed) return;
            _subscribed = true;
            LevelCapSync.Updated += OnLevelCapUpdated;
            ItemCapSync.Updated += OnTableUpdated;
        }

        /// <summary>관문 갱신 시: 자동 해제 + (순위가 올랐으면) 해금 알림 1회.</summary>
        private static void OnLevelCapUpdated()
        {
            RecheckEquipped();
            int top = ItemCapRules.AllowedTopRank();
            // Notice only when the rank rises from a known baseline. The first update just records
            // it.
            if (_prevTop >= 0 && top > _prevTop && Plugin.ItemTiers != null)
                ItemCapNotice.Released(Plugin.ItemTiers.Order[top]);
            _prevTop = top;
        }

        /// <summary>테이블 갱신 시: 자동 해제 + 기준만 갱신(돌파 배지는 InventoryPanel이 자체 폴링).</summary>
        private static void OnTableUpdated()
        {
            RecheckEquipped();
            // Table updates move the baseline silently.
            _prevTop = ItemCapRules.AllowedTopRank();
        }

        internal static void RecheckEquipped()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            if (inv == null) return;
            int removed = 0;
            string lastNeedTierId = "";
            // Iterates over a copy because UnequipItem changes the equipped set.
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetEquippedItems()))
            {
                string needTierId;
                if (ItemCapRules.IsEquipAllowed(item, out needTierId, out _)) continue;
                p.UnequipItem(item);
                removed++;
                // Only the last reason is passed to the notice.
                lastNeedTierId = needTierId;
            }
            if (removed > 0) ItemCapNotice.Unequipped(removed, lastNeedTierId);
        }

        /// <summary>
        /// Deduplicates per prefab for the process lifetime.
        /// </summary>
        private static readonly HashSet<string> LoggedPrefabs = new HashSet<string>();

        /// <summary>Equip Prefix 차단 로그 - 프리팹별 1회.</summary>
        internal static void LogOnce(string prefabName, string needTierId, string gateTierId)
            { if (LoggedPrefabs.Add(prefabName)) Plugin.Log.LogInfo($"[Rift] 아이템 제한으로 장착 차단: {prefabName} (필요 돌파={needTierId}, 현재 관문={gateTierId})"); }
    }

    // ---- Equip 거부(로컬: 거부+자동해제 / remote: 허용) ----
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class Humanoid_EquipItem_ItemCapPatch
    {
        [HarmonyPriority(Priority.Normal)]
        [HarmonyPrefix]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            // Non-players and remote players pass through, so only the local player is capped.
            if (item == null || !(__instance is Player p) || p != Player.m_localPlayer) return true;
            string needTierId, gateTierId; if (ItemCapRules.IsEquipAllowed(item, out needTierId, out gateTierId)) return true;
            ItemCapNotice.EquipDenied(needTierId, gateTierId);  // 장착 시도 시 1회(팁) / 교환 직후 감사 경고 1회
            ItemCapEquipGuard.LogOnce(item.m_dropPrefab != null ? item.m_dropPrefab.name : "?",
                needTierId, gateTierId);
            // Reports failure to the caller while the original is skipped.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_ItemCapPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Re-checks after spawn, because gear equipped from before may exceed the current cap.
            if (__instance == Player.m_localPlayer) ItemCapEquipGuard.RecheckEquipped();
        }
    }
}
