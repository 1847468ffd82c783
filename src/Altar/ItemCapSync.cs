/*
 * Sends the server's item tier table to a peer as a serialized string over a routed RPC. The
 * client replaces Plugin.ItemTiers with it, clears the ItemCapRules cache and raises Updated. The
 * client's own table is kept in _localTable, so each later Register, run from ZNet.Awake, can
 * restore it before a new session receives its own copy. Payloads from any sender other than the
 * server peer are ignored.
 */
namespace Rift.Altar;

using System;
using HarmonyLib;
using Rift.Config;
using Rift.Util;

/// <summary>
/// 아이템 제한 표의 서버 → 클라이언트 동기화.
/// </summary>
internal static class ItemCapSync
{
    private const string RpcName = "Rift.ItemCapSync";

    private static ItemTierConfig _localTable; // 동기화 값을 Plugin에 덮어써도 로컬 표를 잃지 않게

    internal static event Action Updated;

    /// <summary>핸들러 등록.</summary>
    internal static void Register()
    {
        // The first call captures the local table. A later call with a replaced table restores it
        // and clears the cache, so tiers from the old table are not reused.
        if (_localTable == null)
        {
            _localTable = Plugin.ItemTiers;
        }
        else if (!ReferenceEquals(Plugin.ItemTiers, _localTable))
        {
            Plugin.ItemTiers = _localTable; // 세션이 바뀔 때 로컬 표로 되돌린다
            ItemCapRules.ClearCache();
        }

        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        try
        {
            // An ArgumentException from registration is ignored, so repeated Register calls do not
            // fail.
            ZRoutedRpc.instance.Register<string>(RpcName, OnReceive);
        }
        catch (ArgumentException)
        {
        }
    }

    internal static void ServerSend(long peerId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || Plugin.ItemTiers == null)
        {
            return;
        }

        try
        {
            // Only the server sends, and a failed send is logged rather than thrown.
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcName, Plugin.ItemTiers.Serialize());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 아이템 제한 표 동기화 전송 실패(무시): {e.Message}");
        }
    }

    private static void OnReceive(long sender, string payload)
    {
        if (ZNet.instance == null || string.IsNullOrEmpty(payload))
        {
            return;
        }

        // Only the peer that ServerPeer reports as the server may replace the table.
        if (sender != ServerPeer.Id())
        {
            Plugin.Log.LogWarning($"[Rift] 서버가 아닌 발신자의 아이템 제한 표 무시: sender={sender}");
            return;
        }

        try
        {
            var table = ItemTierConfig.Parse(payload);
            // An unparsable payload leaves the current table in place.
            if (table == null)
            {
                return;
            }

            if (_localTable == null)
            {
                _localTable = Plugin.ItemTiers; // 선행 Register() 없이 도착한 경우에도 로컬 표를 보존
            }

            // The cache is cleared after the swap so that tiers cached from the old table are not
            // returned, and only then are listeners told.
            Plugin.ItemTiers = table;
            ItemCapRules.ClearCache();
            Updated?.Invoke();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 아이템 제한 표 동기화 처리 실패(무시): {e.Message}");
        }
    }
}

/// <summary>
/// ZNet.Awake 이후에 핸들러를 등록한다.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_ItemCapSyncPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Both registrations run after every ZNet.Awake.
        ItemCapSync.Register();
        Rift.Items.ItemCapEquipGuard.Subscribe();
    }
}
