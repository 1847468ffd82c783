/*
 * Adds a "riftitem" console command that looks up an item prefab and prints how the item cap rules
 * judge it: the cap switches, the sync state, the gate, the highest allowed region, the item's
 * region and the equip-rule verdict. It then tries EquipItem on the first matching item in the
 * local inventory. The command is registered from a FejdStartup.Awake postfix. Run only reads
 * LevelCapSync, ItemCapRules and the config, so the report itself changes no state.
 */
using HarmonyLib;
using System;
using Rift.Altar;
using Rift.Util;

namespace Rift.Command
{
    /// <summary>
    /// riftitem &lt;prefab&gt; — 아이템 상한 판정 결과를 게이트/허용 최고 지역/아이템 지역/장비·제작 판정으로
    /// 콘솔에 출력하고, 대상 아이템이 가방에 있으면 EquipItem을 시도한다.
    /// riftitem &lt;prefab&gt; — print the item cap result (gate, allowed top region, item region,
    /// equip/craft verdict) to the console and try EquipItem if the item is in the inventory.
    /// </summary>
    internal static class RiftItemCapCommand
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand(
                "riftitem",
                "<prefab> - show the item cap result (gate, allowed top region, item region, " +
                "equip/craft verdict) and try to equip it if it is in your inventory",
                args => Run(args));
        }

        /// <summary>
        /// Formats a tier id as "id (name)". A null or empty id prints as "-" so that a blank
        /// region still shows something.
        /// </summary>
        private static string Tier(string id)
            => string.IsNullOrEmpty(id) ? "-" : id + " (" + RiftEventTexts.TierName(id) + ")";

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var terminal = args.Context;
            if (args.Length < 2)
            {
                terminal.AddString("Usage: riftitem <prefab>   e.g. riftitem SwordIron");
                return;
            }

            string prefab = args[1];
            FindItemDrop(prefab, out ItemDrop drop);
            if (drop == null)
            {
                terminal.AddString("Unknown item prefab: " + prefab);
                return;
            }

            string gate = LevelCapSync.GateTierId;
            // A negative rank means there is no top limit. Otherwise it indexes
            // Plugin.ItemTiers.Order, which is why the print below checks both the rank and
            // ItemTiers before indexing.
            int allowedTop = ItemCapRules.AllowedTopRank();
            bool equipCap = Plugin.Global != null && Plugin.Global.General.EquipCapEnabled;
            bool craftCap = Plugin.Global != null && Plugin.Global.General.CraftCapEnabled;
            terminal.AddString($"equipCapEnabled={equipCap}, craftCapEnabled={craftCap}, " +
                $"synced={LevelCapSync.Synced}, adminBypass={LevelCapSync.AdminBypass}");
            terminal.AddString("gate: " + (LevelCapSync.Synced ? Tier(gate) : "(not synced)")
                + ", allowed top: " + (allowedTop >= 0 && Plugin.ItemTiers != null
                    ? Tier(Plugin.ItemTiers.Order[allowedTop]) : "no limit"));

            // The verdict uses the equip rule. blockedTier and blockedGate are only printed when
            // the item is denied.
            bool regionAllowed = ItemCapRules.IsPrefabAllowed(prefab, drop.m_itemData,
                out string itemTier, out string blockedTier, out string blockedGate);
            terminal.AddString($"item region ({drop.m_itemData.m_shared.m_itemType}): " + Tier(itemTier));
            terminal.AddString("region verdict (equip rule): " + (regionAllowed
                ? "ALLOWED"
                : "DENIED, need to break through " + Tier(blockedTier) + " (gate " + Tier(blockedGate) + ")"));

            var player = Player.m_localPlayer;
            // With no local player, the report ends here and no equip is tried.
            if (player == null) return;

            foreach (var item in player.GetInventory().GetAllItems())
            {
                // The match is an exact, case-sensitive compare with the drop prefab name. Only
                // the first matching stack is tried before returning.
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != prefab) continue;
                // The equipped state is captured before the call, so the output shows whether
                // EquipItem actually changed it.
                bool wasEquipped = player.IsItemEquiped(item);
                bool result = player.EquipItem(item, true);
                terminal.AddString($"EquipItem try: result={result}, equipped now={player.IsItemEquiped(item)} (was equipped={wasEquipped})");
                return;
            }
            terminal.AddString("Not in your inventory, EquipItem not tried.");
        }

        /// <summary>
        /// Leaves drop null when ObjectDB is not loaded, the prefab is unknown or it has no
        /// ItemDrop. Run reports all three cases as an unknown prefab.
        /// </summary>
        private static void FindItemDrop(string prefab, out ItemDrop drop)
        {
            drop = null;
            if (ObjectDB.instance == null) return;
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go != null) drop = go.GetComponent<ItemDrop>();
        }
    }

    /// <summary>
    /// FejdStartup.Awake 뒤 1회 한정으로 riftitem 명령을 등록한다.
    /// Registers the riftitem command once, after FejdStartup.Awake.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class FejdStartup_Awake_RiftItemCapCommandPatch
    {
        private static bool _registered;

        [HarmonyPostfix]
        private static void Postfix()
        {
            // Stops the command from being added again on later FejdStartup.Awake calls. The flag
            // stays false if Register throws, so the next Awake retries.
            if (_registered) return;
            try
            {
                RiftItemCapCommand.Register();
                _registered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Rift] riftitem 명령 등록 실패: " + e.Message);
            }
        }
    }
}
