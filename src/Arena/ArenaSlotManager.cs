/*
 * Chooses where an arena goes. The slot id is derived from the gateway's ZDOID. The position sits
 * a configured altitude above the gateway, or above the terrain when the gateway is far above the
 * ground. TryAcquireSlot raises that position in fixed steps while it overlaps an occupied arena,
 * then reports whether the final spot is clear of the world.
 */
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>아레나 자리 관리 — 게이트웨이로 자리 ID 계산, 다른 아레나와 겹치면 위로 올림.</summary>
    internal static class ArenaSlotManager
    {
        private const float OverlapMarginH = 20f;

        private const float OverlapMarginV = 150f;

        private const float RaiseStep = 200f;

        private const int MaxRaises = 3;

        private const float InteriorGatewayMargin = 100f;

        private const float InteriorY = 3000f;

        /// <summary>
        /// Masking the sign bit keeps ids non-negative, and mapping 0 to 1 means a slot id is never
        /// zero.
        /// </summary>
        internal static int MakeSlotId(ZDOID id)
        {
            int v = ((int)id.ID ^ id.UserID.GetHashCode()) & 0x7fffffff;
            return v == 0 ? 1 : v;
        }

        internal static Vector3 GetSlotPosition(Vector3 gatewayPos)
        {
            float surfaceY = gatewayPos.y;
            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(gatewayPos);
                // A gateway more than 100 above the terrain is treated as an interior altar, and
                // the altitude is added to the ground height instead of the gateway's.
                if (surfaceY - ground > InteriorGatewayMargin)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "[Rift] 던전 내부 제단 감지: 게이트웨이 y={0:0}, 지형 y={1:0} - 아레나 높이를 지형 기준으로 계산",
                        gatewayPos.y, ground));
                    surfaceY = ground;
                }
            }
            return new Vector3(gatewayPos.x, surfaceY + (float)Plugin.Global.Arena.Altitude, gatewayPos.z);
        }

        /// <summary>살아 있는 아레나(내부에 플레이어 있음) 중 겹칠 것이 있나.</summary>
        private static bool OverlapsLiveArena(Vector3 pos, float candidateReach)
        {
            foreach (ArenaLifecycleComponent a in ArenaLifecycleComponent.Active)
            {
                if (a == null || a.IsDestroyed || !a.HasPlayerInside()) continue;
                Vector3 d = a.transform.position - pos;
                float v = Mathf.Abs(d.y);
                d.y = 0f;
                // Overlap needs two things: a horizontal distance below both reaches plus 20, and
                // a vertical gap below 150. Each raise of 200 therefore clears the vertical test
                // against an arena at the original height.
                if (d.magnitude < ArenaReach.OverlapDistance(ArenaReach.ReachRadius(a), candidateReach, OverlapMarginH)
                    && v < OverlapMarginV) return true;
            }
            return false;
        }

        internal static bool TryAcquireSlot(ZDOID gatewayId, Vector3 gatewayPos, float clearanceRadius,
            out int slotIndex, out Vector3 slotPos, out float raised,
            float candidateReach = ArenaReach.LegacyReach)
        {
            slotIndex = MakeSlotId(gatewayId);
            slotPos = GetSlotPosition(gatewayPos);
            raised = 0f;
            // At most three raises of 200, stopping as soon as no overlap remains. A slot at y
            // 2850 is not raised, because 3050 would cross InteriorY.
            for (int attempt = 0; attempt < MaxRaises && OverlapsLiveArena(slotPos, candidateReach); attempt++)
            {
                // 올리면 InteriorY를 넘는 자리는 더 올리지 않음
                if (slotPos.y < InteriorY && slotPos.y + RaiseStep >= InteriorY)
                    break;
                slotPos.y += RaiseStep;
                raised += RaiseStep;
            }
            if (raised > 0 && OverlapsLiveArena(slotPos, candidateReach))
                Plugin.Log.LogWarning(
                    $"[Rift] 아레나 위치가 다른 균열과 겹침(높이 {raised}m 올려도 해소 안 됨): {slotPos}");
            // The result ignores whether the overlap was resolved. Only the world-clearance check
            // decides, using the widened radius from ClearanceRadius for large reaches.
            return ArenaClearance.IsClearOfWorld(slotPos,
                ArenaReach.ClearanceRadius(clearanceRadius, candidateReach,
                    ArenaReach.LegacyReach, OverlapMarginH));
        }

        internal static void ReleaseSlot(int slotIndex) { }
    }
}
