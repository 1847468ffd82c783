/*
 * Shows one player the seconds left until the next wave. Send broadcasts the target player id and
 * the count to every peer. Each receiver shows the localized text only if its local player has
 * that id.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Rift.Util;

namespace Rift.Wave
{
    /// <summary>클라이언트(Client)별 다음 웨이브까지 남은 초 화면 표시 RPC.</summary>
    internal static class WaveCountdownRpc
    {
        private const string RpcName = "Rift.WaveCountdown";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        /// <summary>지정 플레이어에게만 남은 초 표시 — 해당 플레이어 위치에 DamageText로.</summary>
        internal static void Send(Player player, int remainingSeconds)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            string payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "|" + remainingSeconds.ToString(CultureInfo.InvariantCulture);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, payload);
        }

        private static void OnReceive(long sender, string payload)
        {
            Player local = Player.m_localPlayer;
            if (local == null || DamageText.instance == null)
            {
                return;
            }
            string[] parts = payload.Split('|');
            // Messages for other players and malformed payloads are ignored, as is every message
            // on a client without a local player or a damage text instance.
            if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long targetId) || local.GetPlayerID() != targetId)
            {
                return;
            }
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds))
            {
                return;
            }
            string text = RiftLocalization.Get("rift_next_wave_timer", seconds);
            // AddInworldText is called through reflection and looked up on each message; if the
            // method is not found, nothing is shown. The text appears 2.2 units above the local
            // player.
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(DamageText), "AddInworldText");
            method?.Invoke(DamageText.instance, new object[]
            {
                DamageText.TextType.Normal,
                local.transform.position + Vector3.up * 2.2f,
                0f,
                text,
                false
            });
        }
    }
}
