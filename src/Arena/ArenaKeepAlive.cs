using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// 던전 아레나의 ZDO 를 ZNetScene.RemoveObjects 의 가까운 객체 목록에 넣어,
    /// 로컬 플레이어가 멀리 있어도 아레나 인스턴스가 제거되지 않게 한다.
    /// 원본 몸체는 항상 실행된다 — 목록에 추가만 한다. 예외는 로그 한 번 남기고 원본으로 흘린다.
    /// </summary>
    [HarmonyPatch]
    internal static class ArenaKeepAlive
    {
        private const float Margin = 30f; // 유지 반경 여유(m)

        private static bool _warned;
        private static readonly HashSet<ArenaLifecycleComponent> Logged = new HashSet<ArenaLifecycleComponent>();

        // 대상: ZNetScene.RemoveObjects(List<ZDO>, List<ZDO>).
        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase Target()
            => AccessTools.Method(typeof(ZNetScene), "RemoveObjects", new[] { typeof(List<ZDO>), typeof(List<ZDO>) });

        [HarmonyPrefix]
        private static bool Prefix(List<ZDO> currentNearObjects)
        {
            try
            {
                // With no list or no loaded arenas, the original runs unchanged.
                if (currentNearObjects == null || ArenaLifecycleComponent.Active.Count == 0) return true;

                Player local = Player.m_localPlayer;
                // Without a local player there is no reference point, so nothing is added.
                if (local == null) return true;
                Vector3 requester = local.transform.position;
                bool remoteInDungeon = Rift.Session.RiftSessionPersistence.InRiftBand(requester);

                foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
                {
                    // 던전 아레나만 대상으로 한다.
                    if (arena == null || !ArenaReach.IsDungeon(arena.gameObject.name)) continue;

                    Vector3 pos = arena.transform.position;
                    // 수평 거리로 유지 여부를 판정한다(판정 규칙은 ArenaReach 에 모아 둔다).
                    float dist = Mathf.Sqrt((requester.x - pos.x) * (requester.x - pos.x) + (requester.z - pos.z) * (requester.z - pos.z));
                    if (!ArenaReach.ShouldKeepAlive(remoteInDungeon, dist, ArenaReach.ReachRadius(arena), Margin)) continue;

                    ZNetView view = arena.GetComponent<ZNetView>();
                    ZDO zdo = view != null ? view.GetZDO() : null;
                    // Skipping ZDOs already in the list avoids adding duplicates.
                    if (zdo == null || currentNearObjects.Contains(zdo)) continue; // 이미 목록에 있으면 그대로 원본 실행

                    currentNearObjects.Add(zdo);
                    // Logged once per arena instance.
                    if (Logged.Add(arena))
                    {
                        Plugin.Log.LogInfo($"[Rift][던전] 아레나 원거리 유지: 거리={dist:0}m near반경(존)={ZNet.instance?.GetSyncedSimulationDistance().NearSimulationDistance}");
                    }
                }
            }
            catch (Exception ex) // 게임 진행 중단 방지: 실패해도 원본은 실행된다
            {
                // Only the first exception is logged, and later ones are silent.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[Rift] 아레나 원거리 유지 패치 예외(원본 실행): " + ex.Message);
                }
            }

            return true;
        }
    }
}
