/*
 * Gates placement of pieces whose name starts with Rift_AltarMistlands. The TryPlacePiece prefix
 * validates the ghost's position and rotation. The checks run in order: Mistlands biome at the
 * centre and four points, distance to the nearest Dvergr boss entrance within the configured
 * range, no other such altar within the spacing, slope, then level ground on both sides and in
 * front. The first failure returns a text key that is shown to the player. A null result lets
 * placement proceed and records it for MistlandsAltarGuard. Admins with the bypass skip all of
 * this, and exceptions during validation or placement cancel it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Rift.Config;
using UnityEngine;

namespace Rift.Altar
{
    /// <summary>
    /// 안개지역 균열 제단 설치 조건 검사.
    /// </summary>
    internal static class MistlandsAltarPlacement
    {
        private const string EntrancePrefix = "Mistlands_DvergrBossEntrance";
        private const float SlopeProbeRadius = 4f;
        private const float ReturnProbeDistance = 3.5f;

        /// <summary>
        /// The guard and the placement code share this flag, so after the first warning every later
        /// exception in either place is silent for the session.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// 예외를 한 번만 경고로 남긴다.
        /// </summary>
        internal static void LogOnce(string what, Exception e)
        {
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogWarning($"[Rift] 안개지역 균열 제단 설치: {what}: {e}");
        }

        /// <summary>
        /// 설치 가능하면 null, 아니면 안내 문구 키를 돌려준다.
        /// 검사 중 예외가 나면 설치를 막는다.
        /// </summary>
        internal static string Validate(Vector3 pos, Quaternion rot)
        {
            // Any exception returns the error key, so a failed check blocks placement instead of
            // allowing it.
            try { return ValidateCore(pos, rot); }
            catch (Exception e) { LogOnce("검사 중 예외 - 설치를 막음", e); return "rift_altar_place_error"; }
        }

        private static string ValidateCore(Vector3 pos, Quaternion rot)
        {
            var cfg = Plugin.Global.MistlandsAltar;

            // 0) 중심과 주변 네 방향이 모두 안개지역인지
            if (!InMistlands(pos)) return "rift_altar_place_not_mistlands";
            // These probes use world axes, not the piece's rotation, at 4 m from the centre.
            foreach (var dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (!InMistlands(pos + dir * SlopeProbeRadius))
                    return "rift_altar_place_not_mistlands";

            // 1) 가장 가까운 보스 입구까지의 거리
            float nearest = float.MaxValue;
            // If no location's name starts with the entrance prefix, nearest stays at MaxValue and
            // placement is refused as having no entrance.
            foreach (var loc in Location.s_allLocations)
            {
                if (loc == null || !loc.name.StartsWith(EntrancePrefix)) continue;
                float d = Utils.DistanceXZ(loc.transform.position, pos);
                if (d < nearest) nearest = d;
            }
            if (nearest == float.MaxValue) return "rift_altar_place_no_entrance";
            if (nearest < cfg.MinEntranceDistance) return "rift_altar_place_too_close";
            if (nearest > cfg.MaxEntranceDistance) return "rift_altar_place_too_far";

            // 2) 주변에 다른 균열 제단이 있는지
            var nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, cfg.MinAltarSpacing, nearby);
            if (nearby.Any(p => p != null && p.name.StartsWith("Rift_AltarMistlands")))
                return "rift_altar_place_crowded";

            // 3) 경사
            float baseY = Ground(pos);
            // This is the height change a slope of MaxSlopeDegrees produces over 4 m. At 30
            // degrees it is 4 × tan 30° ≈ 2.31 m, and any probe point further above or below the
            // centre than that fails.
            float maxDrop = SlopeProbeRadius * Mathf.Tan(cfg.MaxSlopeDegrees * Mathf.Deg2Rad);
            foreach (var dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (Mathf.Abs(Ground(pos + dir * SlopeProbeRadius) - baseY) > maxDrop)
                    return "rift_altar_place_too_steep";

            // 4) 좌우/앞 높이 차
            var right = pos + rot * Vector3.right * 5.5f;
            var left = pos - rot * Vector3.right * 5.5f;
            var back = pos + rot * Vector3.forward * ReturnProbeDistance;
            if (Mathf.Abs(Ground(right) - baseY) > cfg.MaxHeightDifference
                || Mathf.Abs(Ground(left) - baseY) > cfg.MaxHeightDifference
                || Mathf.Abs(Ground(back) - baseY) > cfg.MaxHeightDifference)
                return "rift_altar_place_uneven";

            return null;
        }

        /// <summary>
        /// The biome comes from the world generator at that XZ position, so it does not depend on
        /// terrain being loaded.
        /// </summary>
        private static bool InMistlands(Vector3 pos) => WorldGenerator.instance.GetBiome(pos) == Heightmap.Biome.Mistlands;
        private static float Ground(Vector3 pos) => ZoneSystem.instance.GetGroundHeight(pos);
    }

    /// <summary>
    /// 안개지역 균열 제단 설치 시 위치 조건을 검사한다.
    /// 어드민 우회가 켜진 로컬 어드민은 검사를 건너뛴다.
    /// 설치 중 예외는 설치 취소로 처리한다.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class Player_TryPlacePiece_MistlandsAltarPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece)
        {
            if (piece == null || !piece.name.StartsWith("Rift_AltarMistlands")) return true;
            var ghost = __instance.m_placementGhost;
            if (ghost == null) return true;

            // The bypass also skips NotePlacement, so the guard never checks an altar placed by an
            // admin.
            if (Plugin.Global.Admin.BypassEnabled && AdminStatus.IsLocalAdmin) return true;

            string rsrcKey = MistlandsAltarPlacement.Validate(ghost.transform.position,
                                                              ghost.transform.rotation);
            if (rsrcKey == null)
            {
                MistlandsAltarGuard.NotePlacement(ghost.transform.position);
                return true;
            }

            __instance.Message(MessageHud.MessageType.Center, Rift.Util.RiftMistlandsTexts.Get(rsrcKey));
            // Returning false cancels the placement before vanilla runs.
            return false;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, ref bool __result,
                                            Player __instance, Piece piece)
        {
            // The finalizer sees exceptions from the prefix and from the original method. Those
            // for other pieces are rethrown unchanged. For altar pieces the exception is swallowed
            // by returning null, and __result = false reports the placement as failed.
            if (__exception == null) return null;
            if (piece == null || !piece.name.StartsWith("Rift_AltarMistlands")) return __exception;

            MistlandsAltarPlacement.LogOnce("설치 중 예외 - 취소", __exception);
            __result = false;
            try
            {
                if (__instance == null) return null;
                __instance.Message(MessageHud.MessageType.Center,
                    Rift.Util.RiftMistlandsTexts.Get("rift_altar_place_error"));
            }
            catch (Exception) { }
            return null;
        }
    }
}
