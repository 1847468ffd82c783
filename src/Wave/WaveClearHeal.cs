/*
 * Apply heals each living player given by a configured percentage of max health and broadcasts
 * their player IDs as a comma-separated routed RPC. Each receiver restores stamina and eitr only
 * on its own local player if it is listed. It also plays a heal effect through SkillTreeBridge for
 * every listed player when that integration is installed. Exceptions in the receiver are caught
 * and logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rift.Integration;

namespace Rift.Wave
{
    internal static class WaveClearHeal
    {
        private const string RpcName = "Rift.WaveHealFx";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        internal static void Apply(IEnumerable<Player> players)
        {
            var ids = new List<string>();
            foreach (Player player in players)
            {
                if (player == null || player.IsDead()) continue;
                // A percentage of 0 or less skips the heal but the ID is still sent; 25 with max
                // health 200 heals 50.
                float amount = (float)Plugin.Global.General.ClearHealHealthPercent;
                if (amount > 0f) player.Heal(player.GetMaxHealth() * amount / 100f, true);
                ids.Add(player.GetPlayerID().ToString(CultureInfo.InvariantCulture));
            }
            // With no living player in the list no RPC is sent.
            if (ids.Count == 0) return;
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, string.Join(",", ids));
        }

        internal static void RestoreStaminaAndEitr(Player player, double staminaPercent, double eitrPercent)
        {
            if (staminaPercent > 0d) player.AddStamina(player.GetMaxStamina() * (float)staminaPercent / 100f);
            // Example: stamina 50% of 120 adds 60; players whose max eitr is 0 get no eitr.
            if (eitrPercent > 0d && player.GetMaxEitr() > 0f) player.AddEitr(player.GetMaxEitr() * (float)eitrPercent / 100f);
        }

        private static void OnReceive(long sender, string payload)
        {
            try
            {
                var ids = new HashSet<long>();
                foreach (string part in payload.Split(','))
                    if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) ids.Add(id);
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (!ids.Contains(player.GetPlayerID())) continue;
                    // Stamina and eitr are only changed on the client whose local player is in the
                    // list.
                    if (player == Player.m_localPlayer) RestoreStaminaAndEitr(player, Plugin.Global.General.ClearHealStaminaPercent, Plugin.Global.General.ClearHealEitrPercent);
                    if (SkillTreeBridge.IsInstalled) SkillTreeBridge.TryPlayHealFx(player);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Rift] 힐 연출 알림 처리 실패(무시): {ex.Message}"); }
        }
    }
}
