/*
 * Keeps the client's copy of the server's level-cap gates, as tier id and max level pairs, and of
 * the tiers this player has broken through. The server builds a "v1|gates|broken" string per peer
 * from Plugin.Tiers and ProgressStore. The client parses it into Gates and Broken, then computes
 * Cap and GateTierId without regard to level. CurrentCap and CurrentGateTierId recompute them for
 * a given level. Register clears all state at each ZNet.Awake, and CapChanged fires only when a
 * later sync lifts or raises the cap.
 */
namespace Rift.Altar;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Rift.Integration;
using Rift.Util;
using UnityEngine;

/// <summary>
/// 서버의 레벨 상한 관문과 돌파 상태를 클라이언트에 동기화한다.
/// 값은 서버 권위.
/// </summary>
internal static class LevelCapSync
{
    private const string RpcName = "Rift.LevelCapSync";

    /// <summary>
    /// Stays false until the first valid payload arrives; ItemCapRules and Enabled treat an
    /// unsynced state as no limit.
    /// </summary>
    internal static bool Synced { get; private set; }
    /// <summary>
    /// Lowest max among unbroken gates, ignoring level; 0 means no cap.
    /// </summary>
    internal static int Cap { get; private set; }

    internal static readonly List<(string TierId, int Max)> Gates = new List<(string, int)>();
    internal static readonly HashSet<string> Broken = new HashSet<string>(); // 이미 돌파한 관문
    internal static string GateTierId { get; private set; } = string.Empty;

    /// <summary>적용 상한이 풀리거나 올라갈 때. 인자는 (새 상한, 이전 관문 TierId).</summary>
    internal static event Action<int, string> CapChanged;

    internal static event Action Updated;

    /// <summary>어드민 레벨제한 예외 상태인지.</summary>
    internal static bool AdminBypass => Plugin.Global != null && Plugin.Global.Admin.BypassEnabled && AdminStatus.IsLocalAdmin;

    /// <summary>실제 적용 여부. 어드민 우회 중이면 적용하지 않는다.</summary>
    internal static bool Enabled => Plugin.Global != null && Plugin.Global.General.LevelCapEnabled && Synced && !AdminBypass;

    /// <summary>현재 레벨에서의 적용 상한. 적용 중이 아니면 0.</summary>
    internal static int CurrentCap(int level)
    {
        return Enabled ? LevelCapRules.Compute(Gates, Broken, level, out _) : 0;
    }

    /// <summary>현재 레벨에서 적용되는 관문 TierId. 없으면 빈 문자열.</summary>
    internal static string CurrentGateTierId(int level)
    {
        if (!Enabled)
        {
            return string.Empty;
        }

        LevelCapRules.Compute(Gates, Broken, level, out var tierId);
        return tierId;
    }

    /// <summary>
    /// Returns the first matching gate's max, or -1 when the tier is not a gate.
    /// </summary>
    internal static int MaxOf(string tierId)
    {
        foreach (var (id, max) in Gates)
        {
            if (id == tierId)
            {
                return max;
            }
        }

        return -1;
    }

    internal static bool IsBroken(string tierId) => Broken.Contains(tierId);

    /// <summary>상태를 초기화하고 RPC 핸들러를 등록한다. ZNet.Awake에서 호출한다.</summary>
    internal static void Register()
    {
        // Clearing here keeps the previous session's gates and breakthroughs from applying before
        // the new server sends its own.
        Gates.Clear();
        Broken.Clear();
        Synced = false;
        Cap = 0;
        GateTierId = string.Empty;
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        try
        {
            ZRoutedRpc.instance.Register<string>(RpcName, OnReceive);
        }
        catch (ArgumentException)
        {
        }
    }

    internal static void ServerSend(long peerId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || Plugin.Tiers == null)
        {
            return;
        }

        // 발신자 캐릭터를 서버가 아직 해석하지 못하면 보내지 않는다. 클라이언트가 다시 요청하면 그때 송신된다.
        if (!ProgressStore.ServerCanResolve(peerId))
        {
            Plugin.Log.LogInfo($"[Rift][캡동기화송신생략] 사유=발신자 캐릭터를 아직 못 찾음 peer={peerId} (클라이언트 재요청 대기)");
            return;
        }

        try
        {
            // Example payload: "v1|T1:20,T2:40|T1" means gates T1 at level 20 and T2 at level 40,
            // with T1 already broken.
            var sb = new StringBuilder("v1|");
            var first = true;
            foreach (var gate in LevelCapRules.GatesFrom(Plugin.Tiers))
            {
                if (!first)
                {
                    sb.Append(',');
                }

                first = false;
                // Invariant culture keeps the number format in line with the receiver's invariant
                // parse.
                sb.Append(gate.TierId).Append(':').Append(gate.Max.ToString(CultureInfo.InvariantCulture));
            }

            sb.Append('|').Append(string.Join(",", ProgressStore.ServerBrokenOf(peerId)));
            Plugin.Log.LogInfo($"[Rift][캡동기화송신] peer={peerId} 페이로드={sb}");
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcName, sb.ToString());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 레벨 제한 동기화 전송 실패(무시): {e.Message}");
        }
    }

    private static void OnReceive(long sender, string payload)
    {
        if (ZNet.instance == null || string.IsNullOrEmpty(payload))
        {
            return;
        }

        if (sender != ServerPeer.Id())
        {
            Plugin.Log.LogWarning($"[Rift] 서버가 아닌 발신자의 레벨 제한 값 무시: sender={sender}");
            return;
        }

        try
        {
            var parts = payload.Split('|');
            // Fewer than three sections, or any version other than v1, leaves the current state
            // untouched.
            if (parts.Length < 3 || parts[0] != "v1")
            {
                return;
            }

            var gates = new List<(string, int)>();
            // Empty entries are dropped, so "v1||" yields no gates. Any pair without exactly one
            // ':' or with a non-integer max is skipped.
            foreach (var pair in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tierAndMax = pair.Split(':');
                if (tierAndMax.Length == 2 && int.TryParse(tierAndMax[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var max))
                {
                    gates.Add((tierAndMax[0], max));
                }
            }

            // Repeated broken ids collapse into one set entry.
            var broken = new HashSet<string>(parts[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            // 상한이 풀렸는지 판단하기 위해 변경 전 값을 남긴다.
            var previousCap = Cap;
            var previousGateTierId = GateTierId;
            var wasSynced = Synced;

            Gates.Clear();
            Gates.AddRange(gates);
            Broken.Clear();
            foreach (var tierId in broken)
            {
                Broken.Add(tierId);
            }

            // Cap here is level-independent; level-aware callers use CurrentCap instead.
            Cap = LevelCapRules.Compute(Gates, Broken, out var gateTierId);
            GateTierId = gateTierId;
            Synced = true;
            Plugin.Log.LogInfo($"[Rift][캡동기화수신] Cap={Cap} 관문티어={(gateTierId.Length > 0 ? gateTierId : "없음")} 돌파={string.Join(",", Broken)} 제한켜짐={Enabled}");
            // Only a change after an earlier sync counts, and only if there was a cap before. From
            // 20, a new cap of 40 or 0 fires, but a new cap of 10 does not.
            if (wasSynced && previousCap > 0 && (Cap == 0 || Cap > previousCap))
            {
                CapChanged?.Invoke(Cap, previousGateTierId);
            }

            Updated?.Invoke();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 레벨 제한 동기화 처리 실패(무시): {e.Message}");
        }
    }
}

/// <summary>
/// ZNet.Awake 이후에 핸들러를 등록한다.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_LevelCapSyncPatch
{
    /// <summary>
    /// Register and Subscribe run on every ZNet.Awake, but the Harmony patches for the two level
    /// integrations are applied only once per process.
    /// </summary>
    private static bool _patched;

    [HarmonyPostfix]
    private static void Postfix()
    {
        LevelCapSync.Register();
        LevelCapNotice.Subscribe();
        if (_patched)
        {
            return;
        }

        _patched = true; // 패치는 한 번만 건다
        var harmony = new Harmony("solmeLix.Rift.levelcap");
        EpicMmoLevelCap.Patch(harmony);
        CaptainLevelCap.Patch(harmony);
    }
}
