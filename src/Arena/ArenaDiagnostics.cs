/*
 * Keeps each slot's arena ZDO ID and builds one-line diagnostic strings for logging. Describe
 * looks up the remembered ID and reports whether the ZDO still exists, its owner and persistence,
 * the reference position, area state, the spawn point and the loaded arena count. Caller turns the
 * call stack into a short chain of type and method names. The DestroyZDO prefix returns void, so
 * the original always runs, and it logs only gateway or arena prefabs. Describe reports "no
 * record" for any slot that RememberZdo was never called for.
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
    /// <summary>
    /// 아레나 소멸 원인 포착용 진단 — 관측 도구일 뿐 원인 확정 근거로 쓰지 않는다.
    /// </summary>
    internal static class ArenaDiagnostics
    {
        // 슬롯별 ZDO ID(파괴 시점 조회용).
        private static readonly Dictionary<int, ZDOID> SlotZdoIds = new Dictionary<int, ZDOID>();

        internal static void RememberZdo(int slotIndex, ZDOID id)
        {
            // A later call for the same slot replaces the earlier ID, and no shown code removes
            // entries.
            SlotZdoIds[slotIndex] = id;
        }

        /// <summary>파괴 시점 진단 — ZDO 현황·기준 위치·부활 지점.
        /// 전부 try/catch(실패해도 판단 경로에 영향 없음).</summary>
        internal static string Describe(int slotIndex, Vector3 arenaPos)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append($"slot={slotIndex}");
                if (SlotZdoIds.TryGetValue(slotIndex, out ZDOID id))
                {
                    // If ZDOMan.instance is null, zdo is null and is reported the same as a
                    // deleted ZDO.
                    ZDO zdo = ZDOMan.instance?.GetZDO(id);
                    sb.Append(zdo == null
                        ? " ZDO=없음(삭제됨)"
                        : $" ZDO=있음 소유자={(zdo.GetOwner() == ZDOMan.GetSessionID() ? "나" : zdo.GetOwner().ToString())} 영속={zdo.Persistent}");
                }
                else
                {
                    sb.Append(" ZDO=기록없음(이 클라이언트가 지은 아레나가 아님)");
                }

                // Falls back to Vector3.zero when ZNet is not up, so the area checks below still
                // get a position.
                Vector3 refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
                sb.Append($" 기준위치={refPos} 아레나좌표={arenaPos}");
                if (ZNetScene.instance != null)
                    sb.Append($" 구역내={ZNetScene.InActiveArea(arenaPos, refPos)} 영역준비={ZNetScene.instance.IsAreaReady(arenaPos)}");

                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                sb.Append(profile != null && profile.HaveCustomSpawnPoint()
                    ? $" 부활지점={profile.GetCustomSpawnPoint()}"
                    : " 부활지점=없음");
                sb.Append($" 로드된아레나={ArenaLifecycleComponent.Active.Count}");
            }
            catch (Exception ex)
            {
                // Whatever was appended before the exception is kept, and the exception type name
                // is added after it.
                sb.Append(" (진단 실패: " + ex.GetType().Name + ")");
            }

            return sb.ToString();
        }

        /// <summary>호출자 귀속용 스택 요약(skip=0 이 바로 이 메서드를 부른 곳). 구분자 `<` 뒤가
        /// 바깥 호출자.</summary>
        internal static string Caller(int skip, int depth)
        {
            try
            {
                // The +1 drops Caller's own frame, so skip=0 starts at its caller, and false skips
                // file and line info.
                StackFrame[] frames = new StackTrace(skip + 1, false).GetFrames();
                if (frames == null) return "?";
                StringBuilder sb = new StringBuilder();
                // Null methods are skipped but still use up depth, so depth=7 can yield fewer than
                // seven names.
                for (int i = 0; i < frames.Length && i < depth; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    if (m == null) continue;
                    if (sb.Length > 0) sb.Append(" < ");
                    sb.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name);
                }

                return sb.ToString();
            }
            catch (Exception)
            {
                return "?";
            }
        }
    }

    /// <summary>ZDOMan.DestroyZDO 호출 시점에 아레나/게이트웨이 ZDO 삭제를 기록한다 — 진단 전용.</summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO))]
    internal static class ZDOMan_DestroyZDO_ArenaDiagPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null) return;

            bool isGateway = prefab.name == "Rift_Gateway";
            // IndexOf returns -1 for names outside the arena prefab list, so other ZDOs are
            // ignored.
            if (!isGateway && Array.IndexOf(RiftArenaPrefab.AllPrefabNames, prefab.name) < 0) return;

            // Caller(2, 7) skips Prefix and the next frame up, then lists up to seven frames above
            // those.
            Plugin.Log.LogWarning(
                $"[Rift] {(isGateway ? "게이트웨이" : "아레나")} ZDO 삭제 호출: 위치={zdo.GetPosition()} " +
                $"소유자={(zdo.GetOwner() == ZDOMan.GetSessionID() ? "나" : zdo.GetOwner().ToString())} " +
                $"영속={zdo.Persistent} 호출자={ArenaDiagnostics.Caller(2, 7)}");
        }
    }
}
