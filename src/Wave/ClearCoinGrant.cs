/*
 * Pays the coin reward for clearing an arena tier. The amount comes from the tier's "normal"
 * difficulty. The coins go into the inventory when they fit; otherwise they are spawned as a
 * single stacked drop in front of the player. ClearCoinRpc calls Grant for solo clears and calls
 * AmountFor when it reports progress.
 */
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Wave
{
    internal static class ClearCoinGrant
    {
        /// <summary>
        /// 아레나 클리어 시 금화 지급량. 해당 티어의 "normal" 난이도 Rewards.Coins — 없으면 0(지급 생략).
        /// </summary>
        internal static int AmountFor(string tierId)
        {
            // A null tier list, an unknown tierId or a missing "normal" entry all give 0, and
            // Grant then skips payment.
            var tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
            DifficultyConfig ov;
            if (tier == null || !tier.Difficulties.TryGetValue("normal", out ov)) return 0;
            return ov.Rewards != null ? ov.Rewards.Coins : 0;
        }

        /// <summary>
        /// 인벤토리가 가득 찼을 때 금화를 캐릭터 앞쪽에 드롭으로 내려놓는다. 최소 1.5m, Global.Rewards.DropDistance로 조정.
        /// </summary>
        private static void DropInFront(Player player, GameObject prefab, int amount)
        {
            const float SafeMinDistance = 1.5f;
            // For example, a DropDistance of 0.8 becomes 1.5, 3 stays 3, and a missing value falls
            // back to 1.5.
            float dist = Mathf.Max(SafeMinDistance, (float)(Plugin.Global?.Rewards?.DropDistance ?? 1.5));
            Vector3 candidate = player.transform.position + player.transform.forward * dist;
            Vector3 arenaCenter = MountainSkillCommon.FindArena(candidate);
            ArenaFloor.TryGetFloorY(candidate, arenaCenter, out float groundY);
            // The drop height is capped at half a metre above the lower of the player and the
            // floor. With the player at y 10 and the floor at y 12, the coins spawn at 10.5.
            candidate.y = Mathf.Min(player.transform.position.y + 0.5f, groundY + 0.5f);
            var dropped = Object.Instantiate(prefab, candidate, Quaternion.identity);
            var itemDrop = dropped.GetComponent<ItemDrop>();
            if (itemDrop == null) { Object.Destroy(dropped); return; }
            itemDrop.m_itemData.m_stack = amount;
            // The stack size is saved to the network object so other peers see the full amount.
            itemDrop.Save();
            Plugin.Log.LogInfo($"[Rift] 인벤토리가 가득 차서 금화 {amount}개를 캐릭터 앞에 떨어뜨림");
        }

        internal static void Grant(Player player, string tierId)
        {
            int amount = AmountFor(tierId);
            // AmountFor runs before the null check, but it does not touch the player.
            if (player == null || amount <= 0) return;
            string coinPrefab = Plugin.Global?.Rewards?.CoinPrefab;
            // If the prefab lookup fails, the warning below names the prefab and nothing is paid.
            if (string.IsNullOrEmpty(coinPrefab)) coinPrefab = "Coins"; // JSON이 Rewards.CoinPrefab을 생략한 경우
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(coinPrefab) : null;
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null) { Plugin.Log.LogWarning($"[Rift] 금화 보상 지급 실패 — 프리팹 없음: {coinPrefab}"); return; }
            var inv = player.GetInventory();
            // The whole amount is either added or dropped; it is never split between the two.
            if (inv.CanAddItem(prefab, amount))
                inv.AddItem(coinPrefab, amount, 1, 0, 0L, "", false);
            else
                DropInFront(player, prefab, amount);
            player.Message(MessageHud.MessageType.TopLeft, RiftLocalization.Get("rift_clear_coin_reward", amount), amount, itemDrop.m_itemData.GetIcon());
            Plugin.Log.LogInfo($"[Rift] 금화 보상 지급: {tierId} {amount}개");
        }
    }
}
