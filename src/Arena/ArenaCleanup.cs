/*
 * Removes networked leftovers around an arena by scanning ZDOs rather than loaded objects, so
 * entries with no instance in the scene can still be found. ClearAround and ClearEggs each fill
 * the shared static Buffer from ZDOMan, copy it to a snapshot, empty it, and then filter by
 * position and prefab. Each match goes to DestroyZdo. RunAfterDelay schedules such work as a
 * coroutine on a lazily created host that survives scene loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Arena
{
    // 지정 반경 안의 몹과 드롭 잔재를 치운다(규칙 5.5).
    internal static class ArenaCleanup
    {
        private const float AltitudeMargin = 50f;
        private const string BossPrefix = "Rift_";
        private const string EggPrefix = "SeekerEgg";
        /// <summary>
        /// Shared by both clearing methods. Each method clears it before filling and again right
        /// after copying it, so it holds nothing between calls.
        /// </summary>
        private static readonly List<ZDO> Buffer = new List<ZDO>();

        internal static void ClearAround(Vector3 center, float radius, out int monsters, out int items)
        {
            monsters = 0;
            items = 0;
            // Without ZDOMan or ZNetScene nothing is scanned and both counts stay zero.
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;

            Buffer.Clear();
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(center),
                new SimulationDistance(1, 0, false),
                Buffer,
                null);

            // 열거 중 삭제가 컬렉션에 영향을 주지 않도록 스냅샷을 떠 둔다
            List<ZDO> snapshot = new List<ZDO>(Buffer);
            Buffer.Clear();

            // 아레나보다 AltitudeMargin 넘게 아래에 있는 일반 몹과 아이템은 아레나 것이 아니므로 남긴다.
            float airborneSummonLimit = center.y - AltitudeMargin;

            foreach (ZDO zdo in snapshot)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 pos = zdo.GetPosition();

                // 수평 거리만 쓴다
                float dx = pos.x - center.x;
                float dz = pos.z - center.z;
                // The squared comparison avoids a square root. A ZDO exactly on the edge stays a
                // candidate: dx 3 and dz 4 against radius 5 gives 25, which is not greater than
                // 25.
                if (dx * dx + dz * dz > radius * radius) continue;

                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // ZDOs whose prefab hash has no registered prefab are skipped, because their kind
                // can't be judged.
                if (prefab == null) continue;

                bool monster = false;
                if (prefab.GetComponent<Character>() != null)
                {
                    if (prefab.GetComponent<Player>() != null) continue;    // 플레이어는 못 건드린다
                    if (zdo.GetBool(ZDOVars.s_tamed, false)) continue;      // 길들인 동료
                    // With the arena centre at y 100 the limit is 50. An untagged mob at y 40
                    // survives, while a mob tagged Rift_WaveMob or Rift_Ally, or a prefab named
                    // Rift_..., is removed at any height.
                    if (zdo.GetInt("Rift_WaveMob", 0) != 1 && zdo.GetInt("Rift_Ally", 0) != 1 // 웨이브 몹/아군 소환
                        && !prefab.name.StartsWith(BossPrefix, StringComparison.Ordinal)
                        && pos.y < airborneSummonLimit) continue; // 아레나 아래쪽 일반 몹은 남긴다
                    monster = true;
                } else if (prefab.GetComponent<ItemDrop>() == null || pos.y < airborneSummonLimit) continue;

                // A failure on one ZDO is logged and the loop moves on without counting that
                // object.
                try
                {
                    DestroyZdo(zdo);
                    if (monster) monsters++;
                    else items++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Rift] 아레나 정리 실패({prefab.name}): {e.Message}");
                }
            }
        }

        // 아레나 바닥 위(수평 반경, 높이 차 AltitudeMargin 안)에 남은 보스 알(SeekerEgg)을 지우고 지운 수를 돌려준다.
        internal static int ClearEggs(Vector3 center, float radius)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
            Buffer.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(1, 0, false), Buffer, null);
            List<ZDO> snapshot = new List<ZDO>(Buffer);
            Buffer.Clear();

            int eggs = 0;
            foreach (ZDO zdo in snapshot)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 pos = zdo.GetPosition();
                float dx = pos.x - center.x;
                float dz = pos.z - center.z;
                if (dx * dx + dz * dz > radius * radius || Mathf.Abs(pos.y - center.y) > AltitudeMargin) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // The name test is ordinal and prefix-only, so every prefab whose name begins with
                // SeekerEgg matches.
                if (prefab == null || !prefab.name.StartsWith(EggPrefix, StringComparison.Ordinal)) continue;
                try
                {
                    DestroyZdo(zdo);
                    eggs++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Rift] 아레나 알 정리 실패({prefab.name}): {e.Message}");
                }
            }
            return eggs;
        }

        // 로컬 인스턴스는 DestroyNet, 없으면 소유권을 가져온 뒤 ZDOMan으로 지운다.
        private static void DestroyZdo(ZDO zdo)
        {
            ZNetView nview = ZNetScene.instance.FindInstance(zdo);
            if (nview != null)
            {
                ArenaLifecycleComponent.DestroyNet(nview);
                return;
            }

            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        // 지연 실행용 호스트. 씬 전환에도 살아남는다.
        private sealed class Host : MonoBehaviour { }
        /// <summary>
        /// Created on first use by RunAfterDelay. Every delayed action runs as a coroutine on this
        /// one component.
        /// </summary>
        private static Host _host;

        internal static void RunAfterDelay(float seconds, Action action)
        {
            if (_host == null)
            {
                // If the host object has been destroyed, Unity's null check makes _host compare
                // equal to null, and a new host is made on the next call.
                GameObject go = new GameObject("Rift_ArenaCleanup");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<Host>();
            }
            _host.StartCoroutine(Run(seconds, action));
        }

        private static IEnumerator Run(float seconds, Action action)
        {
            // This is a realtime wait, so the delay is not stretched or paused by Time.timeScale.
            yield return new WaitForSecondsRealtime(seconds);
            // An exception from the action is caught and logged as a warning instead of escaping
            // the coroutine.
            try { action(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Rift] 아레나 지연 정리 실패: {e}"); }
        }
    }
}
