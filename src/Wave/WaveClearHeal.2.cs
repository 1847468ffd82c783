/*
 * Heals players after a wave clear in two steps. Apply heals each living player passed to it by a
 * configured percentage of max health, then broadcasts their player ids. Every client receiving
 * the broadcast refills stamina and eitr for its own local player if that player is listed. It
 * also plays a heal effect on each listed player when the skill tree integration is installed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rift.Wave
{
    /// <summary>
    /// 웨이브(Wave) 클리어 체력 회복 동기화.
    /// </summary>
    internal static class WaveClearHeal
    {
        private const string RpcName = "Rift.WaveHealFx";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        internal static void Apply(IEnumerable<Player> players)
        {
            List<string> healedPlayerIds = new List<string>();
            foreach (Player player in players)
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                // Percent of max health: 20 with max health 300 heals 60. The id is recorded even
                // when the percentage is 0, so stamina, eitr and effects still follow.
                float healthPercent = (float)Plugin.Global.General.ClearHealHealthPercent;
                if (healthPercent > 0f)
                {
                    player.Heal(player.GetMaxHealth() * healthPercent / 100f, showText: true);
                }
                healedPlayerIds.Add(player.GetPlayerID().ToString(CultureInfo.InvariantCulture));
            }

            // Nothing is sent when every player was null or dead.
            if (healedPlayerIds.Count == 0)
            {
                return;
            }
            // 각 클라이언트는 자기 플레이어에게만 스태미나/정수를 채움.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, string.Join(",", healedPlayerIds));
            }
        }

        /// <summary>로컬 플레이어의 스태미나/정수를 채움.</summary>
        internal static void RestoreStaminaAndEitr(Player player, double staminaPercent, double eitrPercent)
        {
            if (staminaPercent > 0d)
            {
                player.AddStamina(player.GetMaxStamina() * (float)staminaPercent / 100f);
            }
            // Eitr is skipped for players whose max eitr is 0, and a non-positive percentage skips
            // either resource.
            if (eitrPercent > 0d && player.GetMaxEitr() > 0f)
            {
                player.AddEitr(player.GetMaxEitr() * (float)eitrPercent / 100f);
            }
        }

        private static void OnReceive(long sender, string payload)
        {
            // 회복 알림을 수신한 클라이언트가 로컬 측 마무리(스태미나/정수/FX).
            try
            {
                HashSet<long> targetIds = new HashSet<long>();
                // Ids that fail to parse are dropped without aborting. Any other exception is
                // caught and logged as a warning.
                foreach (string part in payload.Split(','))
                {
                    if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerId))
                    {
                        targetIds.Add(playerId);
                    }
                }
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (!targetIds.Contains(player.GetPlayerID()))
                    {
                        continue;
                    }
                    // Only the local player's stamina and eitr are changed here, so each client
                    // refills just its own player.
                    if (player == Player.m_localPlayer)
                    {
                        RestoreStaminaAndEitr(player,
                            Plugin.Global.General.ClearHealStaminaPercent,
                            Plugin.Global.General.ClearHealEitrPercent);
                    }
                    if (Integration.SkillTreeBridge.IsInstalled)
                    {
                        Integration.SkillTreeBridge.TryPlayHealFx(player);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Rift] 힐 연출 알림 처리 실패(무시): " + ex.Message);
            }
        }
    }
}
