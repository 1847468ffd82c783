/*
 * Checks where a Mistlands altar may go and returns null, or a rift_ translation key for the
 * reason it is blocked. The checks run in order: the point and four points 4 m away must be in the
 * Mistlands, and the nearest Dvergr boss entrance must lie within the configured distance range.
 * No other altar may be within the spacing radius, the ground at the 4 m points must be within the
 * slope limit, and the ground in front and to both sides must be within the height limit. The
 * TryPlacePiece prefix runs this for altar pieces and notes accepted spots for
 * MistlandsAltarGuard. Its finalizer turns exceptions during altar placement into a cancelled
 * placement.
 */
namespace Rift.Altar;

using System;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Util;
using UnityEngine;

/// <summary>
/// 안개지역 제단 설치 위치 검증.
/// </summary>
internal static class MistlandsAltarPlacement
{
    private const string EntrancePrefix = "Mistlands_DvergrBossEntrance";

    /// <summary>바이옴 경계와 지형 경사를 잴 거리(미터).</summary>
    private const float SlopeProbeRadius = 4f;

    /// <summary>제단 앞쪽 높이차를 잴 거리(미터).</summary>
    private const float ReturnProbeDistance = 3.5f;

    /// <summary>
    /// Shared with MistlandsAltarGuard: only the first exception from either is logged per process.
    /// </summary>
    private static bool _logged;

    /// <summary>
    /// null이면 설치해도 된다. 문자열이면 막는 이유의 rift_ 번역 키.
    /// 예상치 못한 예외는 설치를 막는다.
    /// </summary>
    internal static string Validate(Vector3 pos, Quaternion rot)
    {
        try
        {
            return ValidateCore(pos, rot);
        }
        catch (System.Exception e)
        {
            LogOnce("검사 중 예외 - 설치를 막음", e);
            return "rift_altar_place_error";
        }
    }

    internal static void LogOnce(string what, System.Exception e)
    {
        if (_logged)
        {
            return;
        }

        _logged = true;
        Plugin.Log.LogWarning($"[Rift] 안개지역 균열 제단 설치: {what}: {e}");
    }

    private static string ValidateCore(Vector3 pos, Quaternion rot)
    {
        // A null Plugin.Global or altar config throws here, which Validate turns into the error
        // key.
        var cfg = Plugin.Global.MistlandsAltar;
        if (!InMistlands(pos))
        {
            return "rift_altar_place_not_mistlands";
        }

        // The probes use world axes, not the altar's rotation, so each side of the spot must still
        // be Mistlands 4 m out.
        foreach (var probe in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
        {
            if (!InMistlands(pos + probe * SlopeProbeRadius))
            {
                return "rift_altar_place_not_mistlands"; // 경계 설치 차단
            }
        }

        var nearest = float.MaxValue;
        // Only locations whose name starts with the entrance prefix count, measured by
        // ground-plane distance.
        foreach (var location in Location.s_allLocations)
        {
            if (location == null || !location.name.StartsWith(EntrancePrefix))
            {
                continue;
            }

            var distance = Utils.DistanceXZ(location.transform.position, pos);
            if (distance < nearest)
            {
                nearest = distance;
            }
        }

        // The distance is still float.MaxValue only when no entrance location was found.
        if (nearest == float.MaxValue)
        {
            return "rift_altar_place_no_entrance";
        }

        if (nearest < cfg.MinEntranceDistance)
        {
            return "rift_altar_place_too_close";
        }

        if (nearest > cfg.MaxEntranceDistance)
        {
            return "rift_altar_place_too_far";
        }

        var nearbyAltars = new List<Piece>();
        // Any piece within MinAltarSpacing whose name starts with the altar prefix blocks
        // placement.
        Piece.GetAllPiecesInRadius(pos, (float)cfg.MinAltarSpacing, nearbyAltars);
        foreach (var other in nearbyAltars)
        {
            if (other != null && other.name.StartsWith("Rift_AltarMistlands"))
            {
                return "rift_altar_place_crowded";
            }
        }

        var baseHeight = Ground(pos);
        // The allowed rise over the 4 m probe distance: a 30 degree limit gives 4 × tan 30° ≈ 2.31
        // m.
        var slopeLimit = SlopeProbeRadius * Mathf.Tan((float)cfg.MaxSlopeDegrees * Mathf.Deg2Rad);
        foreach (var probe in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
        {
            if (Mathf.Abs(Ground(pos + probe * SlopeProbeRadius) - baseHeight) > slopeLimit)
            {
                return "rift_altar_place_too_steep";
            }
        }

        // 제단 앞쪽 지면이 제단 자리와 크게 다르면 막는다.
        var front = pos + rot * Vector3.forward * ReturnProbeDistance;
        if (Mathf.Abs(Ground(front) - baseHeight) > cfg.MaxHeightDifference)
        {
            return "rift_altar_place_uneven";
        }

        // The record board and the guide stone stand 6 m to either side, so the ground 5.5 m to
        // the left and right must be as level.
        foreach (var side in new[] { rot * Vector3.right, rot * Vector3.left })
        {
            if (Mathf.Abs(Ground(pos + side * 5.5f) - baseHeight) > cfg.MaxHeightDifference)
            {
                return "rift_altar_place_uneven";
            }
        }

        return null;
    }

    /// <summary>
    /// Relies on the WorldGenerator and ZoneSystem instances existing; if either is missing, the
    /// call throws and Validate blocks placement.
    /// </summary>
    private static bool InMistlands(Vector3 p) => WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.Mistlands;

    private static float Ground(Vector3 p) => ZoneSystem.instance.GetGroundHeight(p);
}

/// <summary>
/// 안개지역 제단 설치 검증과 실패 피드백.
/// </summary>
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class Player_TryPlacePiece_MistlandsAltarPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance, Piece piece)
    {
        // Returning true lets the original TryPlacePiece run unchanged for every other piece.
        if (piece == null || !piece.name.StartsWith("Rift_AltarMistlands"))
        {
            return true;
        }

        var ghost = __instance.m_placementGhost;
        if (ghost == null)
        {
            return true;
        }

        // Admin placements skip NotePlacement too, so the guard does not check them.
        if (Plugin.Global.Admin.BypassEnabled && AdminStatus.IsLocalAdmin)
        {
            return true; // 어드민 예외면 검증을 건너뛴다
        }

        var reason = MistlandsAltarPlacement.Validate(ghost.transform.position, ghost.transform.rotation);
        if (reason == null)
        {
            // Noted before the original method places the piece, so the guard's check one second
            // later falls inside its six-second window.
            MistlandsAltarGuard.NotePlacement(ghost.transform.position);
            return true;
        }

        __instance.Message(MessageHud.MessageType.Center, RiftMistlandsTexts.Get(reason));
        // Returning false skips the original method, so nothing is placed.
        return false;
    }

    /// <summary>
    /// 제단 설치 중 예외는 삼키고 설치를 취소한다.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception, ref bool __result, Player __instance, Piece piece)
    {
        if (__exception == null)
        {
            return null;
        }

        if (piece == null || !piece.name.StartsWith("Rift_AltarMistlands"))
        {
            // Exceptions from other pieces are passed on unchanged.
            return __exception; // 다른 조각의 예외는 그대로 둔다
        }

        MistlandsAltarPlacement.LogOnce("설치 중 예외 - 취소", __exception);
        // Setting the result to false and returning null swallows the exception and reports the
        // placement as failed.
        __result = false;
        // Showing the message is wrapped so that a second failure cannot escape the finalizer.
        try
        {
            if (__instance == null)
            {
                return null;
            }

            __instance.Message(MessageHud.MessageType.Center, RiftMistlandsTexts.Get("rift_altar_place_error"));
        }
        catch (Exception)
        {
        }

        return null;
    }
}
