/*
 * Pays out an event reward to one player and returns the number of coins given. Grant caps the
 * reward first. When the player has customData and an eventId is given, it writes a per-tier,
 * per-event flag and saves the profile before giving anything. It then hands coins to
 * ClearCoinGrant and each item to GrantItem, which puts stacks in the inventory or drops them in
 * front of the player. Any exception is logged and swallowed, and the coins counted up to that
 * point are returned.
 */
using System;
using System.Collections.Generic;
using Rift.Wave;
using UnityEngine;

namespace Rift.Event;

/// <summary>
/// 이벤트 보상 지급. 이벤트 id마다 한 번만 지급하고(플레이어 customData 플래그),
/// 코인은 최대 100,000개, 아이템은 최대 8종까지 지급한다.
/// </summary>
internal static class EventRewardGrant
{
    private const string KeyPrefix = "Rift_EvItem_";

    /// <returns>지급한 코인 수(최대 100,000).</returns>
    internal static int Grant(Player player, string tierId, string eventId, RewardSnapshot snap)
    {
        var grantedCoins = 0;
        // Returns 0 when there is no player, no snapshot, or neither gold nor items; in that case
        // the once-per-event flag is not written.
        if (player == null || snap == null || (snap.Gold <= 0 && snap.Items.Count == 0))
            return 0;

        try
        {
            // With no customData or an empty eventId there is no once-only check, so the same
            // reward can be paid on every call.
            if (player.m_customData != null && !string.IsNullOrEmpty(eventId))
            {
                // The tier is part of the key, so the same eventId under another tier counts as a
                // separate reward.
                var flag = KeyPrefix + tierId + "_" + eventId;
                if (player.m_customData.ContainsKey(flag))
                    return 0; // 이미 지급한 이벤트 — 중복 지급 안 됨.
                player.m_customData[flag] = "1";
                if (Game.instance != null)
                    Game.instance.SavePlayerProfile(false, false);
            }

            if (snap.Gold > 0)
            {
                // Example: a snapshot with 250,000 gold pays and returns 100,000.
                grantedCoins = Math.Min(100_000, snap.Gold);
                ClearCoinGrant.Grant(player, tierId, grantedCoins);
            }

            var slot = 0;
            foreach (var item in snap.Items)
            {
                // The check uses post-increment, so items 1 to 8 are granted and the loop stops at
                // the ninth.
                if (slot++ >= 8) break;
                // Counts are clamped into 1..9999, so 0 becomes 1 and 20000 becomes 9999.
                GrantItem(player, item.Prefab, Math.Min(9999, Math.Max(1, item.Count)));
            }
        }
        catch (Exception e)
        {
            // 보상 처리 실패로 이벤트 흐름이 끊기면 안 된다.
            Plugin.Log.LogWarning($"[Rift] 이벤트 보상 지급 실패(무시): {e.Message}");
        }

        return grantedCoins;
    }

    /// <summary>
    /// Holds prefab names already warned about, plus "full:"-prefixed names for full-inventory
    /// warnings, so each warning is logged once.
    /// </summary>
    private static readonly HashSet<string> Warned = new();

    private static void GrantItem(Player player, string prefabName, int count)
    {
        var prefab = !string.IsNullOrEmpty(prefabName) && ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(prefabName) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            LogItemSkipped(prefabName ?? "");
            return;
        }

        var directToInventory = Plugin.Global?.Rewards?.DirectToInventory ?? true;
        // Missing settings default to sending items to the inventory and dropping them when it is
        // full; only an explicit false turns off the drop.
        var dropOnFull = Plugin.Global?.Rewards?.DropOnInventoryFull != false;
        var inventory = player.GetInventory();
        var stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        var remaining = count;
        while (remaining > 0)
        {
            // Splits the count into stacks no larger than the max stack size, which is floored at
            // 1 so the loop always advances; 250 with a stack of 100 goes out as 100, 100, 50.
            var amount = Math.Min(remaining, stack);
            remaining -= amount;
            if (directToInventory && inventory.CanAddItem(prefab, amount))
                inventory.AddItem(prefabName, amount, 1, 0, 0, "", false, false);
            else if (!directToInventory || dropOnFull)
                ClearCoinGrant.DropInFront(player, prefab, amount);
            else if (Warned.Add("full:" + prefabName))
                Plugin.Log.LogWarning($"[Rift] 이벤트 아이템 보상 일부 못 받음 - 인벤토리가 가득 찼고 dropOnInventoryFull=false: {prefabName}");
        }
        // A single message shows the full requested count once every stack has been handled.
        player.Message(MessageHud.MessageType.TopLeft,
            Localization.instance.Localize(drop.m_itemData.m_shared.m_name),
            count, drop.m_itemData.GetIcon(), false);
    }

    private static void LogItemSkipped(string prefabName)
    {
        if (Warned.Add(prefabName))
            Plugin.Log.LogWarning($"[Rift] 이벤트 아이템 보상 건너뜀 - 프리팹/아이템 없음: {prefabName}");
    }

}
