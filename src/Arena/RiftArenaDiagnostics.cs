/*
 * Keeps each arena slot's ZDO id and turns it into a one-line snapshot of that arena's network
 * object (alive or deleted, owner, persistence), the reference position, area readiness, the
 * custom spawn point and the loaded arena count. A Harmony prefix on ZDO destruction logs a
 * warning with position, owner, persistence and a short call chain, but only when the destroyed
 * object's prefab is one of the arena prefab names. RememberZdo must run before Describe, or the
 * ZDO part reports no record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Rift.Arena
{
    // 아레나 진단 — 우리 코드가 띄운 아레나의 ZDO id 를 기억해뒀다가 ZDO 생사·소유자·기준위치·부활지점 등
    // 현장 정보를 한 줄 문자열로 만들어 로그에 붙인다.
    internal static class ArenaDiagnostics
    {
        /// <summary>
        /// Keyed by slot index, so remembering a slot again overwrites the older id and only the
        /// latest arena per slot is traced.
        /// </summary>
        private static readonly Dictionary<int, ZDOID> SlotZdoIds = new Dictionary<int, ZDOID>();

        internal static void RememberZdo(int slotIndex, ZDOID id)
        {
            SlotZdoIds[slotIndex] = id;
        }

        internal static string Describe(int slotIndex, Vector3 arenaPos)
        {
            var sb = new StringBuilder();
            // Any exception stops further appends and adds just the exception type name, keeping
            // the text built so far.
            try
            {
                sb.Append("slot=").Append(slotIndex);
                if (SlotZdoIds.TryGetValue(slotIndex, out ZDOID id))
                {
                    ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                    // The owner reads as "me" when it equals this session's id, otherwise as the
                    // raw owner id.
                    sb.Append(zdo == null
                        ? " ZDO=없음(삭제됨)"
                        : " ZDO=있음 소유자=" + (zdo.GetOwner() == ZDOMan.GetSessionID() ? "나" : zdo.GetOwner().ToString())
                          + " 영속=" + zdo.Persistent);
                }
                else sb.Append(" ZDO=기록없음(이 클라이언트가 지은 아레나가 아님)");

                // Without a ZNet instance the reference position falls back to the origin, so the
                // in-area check below is measured from the origin.
                Vector3 refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
                sb.Append(" 기준위치=").Append(refPos).Append(" 아레나좌표=").Append(arenaPos);
                if (ZNetScene.instance != null)
                    sb.Append(" 구역내=").Append(ZNetScene.InActiveArea(arenaPos, refPos))
                      .Append(" 영역준비=").Append(ZNetScene.instance.IsAreaReady(arenaPos));

                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                sb.Append(profile != null && profile.HaveCustomSpawnPoint()
                    ? " 부활지점=" + profile.GetCustomSpawnPoint()
                    : " 부활지점=없음");
                sb.Append(" 로드된아레나=").Append(ArenaLifecycleComponent.Active.Count);
            }
            catch (Exception e)
            {
                sb.Append(" (진단 실패: ").Append(e.GetType().Name).Append(')');
            }
            return sb.ToString();
        }

        // 호출 스택을 짧게 이어 붙인 문자열 — skip 으로 이 유틸 자신의 프레임을 건너뛰고 depth 만큼만 남긴다.
        internal static string Caller(int skip, int depth)
        {
            try
            {
                // The extra 1 also drops Caller's own frame; Caller(2, 7) from the patch skips
                // Caller, the prefix and one frame above it, then keeps up to seven.
                StackFrame[] frames = new StackTrace(skip + 1, false).GetFrames();
                if (frames == null) return "?";
                var sb = new StringBuilder();
                for (int i = 0; i < frames.Length && i < depth; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    // A frame with no method is skipped but still counts toward depth, because i
                    // still advances.
                    if (m == null) continue;
                    if (sb.Length > 0) sb.Append(" < ");
                    // Frames are joined innermost first, for example "A.b < C.d".
                    sb.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name);
                }
                return sb.ToString();
            }
            catch (Exception) { return "?"; }
        }
    }

    // 아레나 프리팹의 ZDO 가 삭제될 때 위치·소유자·영속 여부·호출 스택을 경고 로그로 남긴다.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO))]
    internal static class ZDOMan_DestroyZDO_ArenaDiagPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // A prefab hash the scene doesn't know yields null and is ignored, like any non-arena
            // prefab.
            if (prefab == null || Array.IndexOf(RiftArenaPrefab.AllPrefabNames, prefab.name) < 0) return;
            Plugin.Log.LogWarning(
                $"[Rift] 아레나 ZDO 삭제 호출: 위치={zdo.GetPosition()} 소유자={(zdo.GetOwner() == ZDOMan.GetSessionID() ? "나" : zdo.GetOwner().ToString())}"
                + $" 영속={zdo.Persistent} 호출자={ArenaDiagnostics.Caller(2, 7)}");
        }
    }
}
