/*
 * Shows a next-wave countdown as floating text above one player. Send broadcasts the player ID and
 * the remaining seconds joined by "|". Each receiver shows the text only when the ID matches its
 * local player. The text comes from the "rift_next_wave_timer" localization entry and is drawn 2.2
 * units above the player through DamageText's non-public AddInworldText method, found by
 * reflection.
 */
using System.Globalization;
using HarmonyLib;
using Rift.Util;
using UnityEngine;

namespace Rift.Wave
{
    internal static class WaveCountdownRpc
    {
        private const string RpcName = "Rift.WaveCountdown";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        internal static void Send(Player player, int remainingSeconds)
        {
            if (ZRoutedRpc.instance == null) return;
            // Example: player 42 with 5 seconds left sends "42|5".
            string payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "|" + remainingSeconds.ToString(CultureInfo.InvariantCulture);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, payload);
        }

        private static void OnReceive(long sender, string payload)
        {
            Player local = Player.m_localPlayer;
            // Clients with no local player or no DamageText instance drop the message.
            if (local == null || DamageText.instance == null) return;
            string[] parts = payload.Split('|');
            if (parts.Length != 2) return;
            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerId) || local.GetPlayerID() != playerId) return;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds)) return;
            string text = RiftLocalization.Get("rift_next_wave_timer", seconds);
            // The method is looked up on every call, and if it is not found the ?. skips the call;
            // the argument array must match its parameter order.
            AccessTools.Method(typeof(DamageText), "AddInworldText")?.Invoke(
                DamageText.instance,
                new object[] { DamageText.TextType.Normal, local.transform.position + Vector3.up * 2.2f, 0f, text, false });
        }
    }
}
