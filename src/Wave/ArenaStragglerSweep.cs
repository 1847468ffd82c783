/*
 * Removes rift monsters that are still alive after a wave should have ended. It scans the
 * networked objects in the sectors around the arena centre and keeps characters that lie inside a
 * horizontal circle and within 50 m vertically. Players, tamed creatures, characters without the
 * wave or ally marker, dead characters and volcano bodies are skipped. Each remaining character is
 * destroyed through its loaded view, or through its network object directly when it is not loaded
 * here. The floor, aliveTracked and players arguments only appear in the log lines.
 */
using System.Collections.Generic;
using UnityEngine;
using Rift.Arena;

namespace Rift.Wave
{
    /// <summary>
    /// 웨이브 종료 판정이 놓친 잔존 몬스터 정리 — ZDOMan 섹터 스캔으로 아레나 반경 내를 검사해
    /// Rift_WaveMob/Rift_Ally 마커가 있는 살아 있는 캐릭터를 파괴한다.
    ///
    /// 보호(파괴 금지): 마커가 없는 것 / 플레이어 / 길들여진(tamed) 생물(ZDOVars.s_tamed) / 이미 죽은 캐릭터 /
    /// MiniVolcanoBody 본체.
    /// </summary>
    internal static class ArenaStragglerSweep
    {
        /// <summary>
        /// The list is shared and reused between calls. Its contents are copied out before
        /// iteration, and then it is cleared so it holds no stale references.
        /// </summary>
        private static readonly List<ZDO> Buffer = new List<ZDO>();

        /// <summary>
        /// 청소된 개수를 반환한다.
        /// </summary>
        internal static int Run(Vector3 center, float radius, int floor, int aliveTracked, int players)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
            Buffer.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(1, 0, false), Buffer, null);
            var scanned = new List<ZDO>(Buffer);
            Buffer.Clear();

            int culled = 0;
            foreach (var zdo in scanned)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 zp = zdo.GetPosition();
                float dx = zp.x - center.x, dz = zp.z - center.z;
                // The radius check is horizontal and squared. For example, with radius 30, an
                // object 25 m east and 20 m north gives 625 + 400 = 1025, which is more than 900,
                // so it is skipped.
                if (dx * dx + dz * dz > radius * radius || Mathf.Abs(zp.y - center.y) > 50f) continue;
                GameObject pzdo = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (pzdo == null || pzdo.GetComponent<Character>() == null || pzdo.GetComponent<Player>() != null)
                    continue; // 비캐릭터/플레이어는 애초에 대상 아님 — 로그/보호 판정 없이 건너뜀
                if (zdo.GetBool(ZDOVars.s_tamed, false)) continue;
                if (zdo.GetInt("Rift_WaveMob", 0) != 1 && zdo.GetInt("Rift_Ally", 0) != 1) continue;
                ZNetView znv = ZNetScene.instance.FindInstance(zdo);
                Character zc = znv != null ? znv.GetComponent<Character>() : null;
                // When the character is not loaded on this peer, zc is null, so dead and body
                // checks cannot run and the object is culled anyway.
                if (zc != null && (zc.IsDead() || Boss.Skills.MiniVolcanoBody.IsBody(zc))) continue;
                culled++;
                Plugin.Log.LogWarning($"[Rift] 층 클리어 확인: 남은 몬스터 {pzdo.name} 위치={zp} 소유자={zdo.GetOwner()} 로컬로드={znv != null} 체력={zdo.GetFloat(ZDOVars.s_health, -1f):F0} (층={floor}, 추적={aliveTracked}, 인원={players}, 내세션={ZDOMan.GetSessionID()}) — 정리");
                try
                {
                    if (znv != null) ArenaLifecycleComponent.DestroyNet(znv);
                    else
                    {
                        // Ownership is claimed first, so the network object can be destroyed from
                        // this peer.
                        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"[Rift] 층 클리어 잔존 몬스터 정리 실패({pzdo.name}): {ex.Message}");
                }
            }
            // The summary is logged even when nothing was culled, together with the tracked count
            // for comparison.
            Plugin.Log.LogInfo($"[Rift] 층 클리어 확인: {floor}층 잔존 균열 몬스터 {culled}마리 (추적 {aliveTracked}, 인원 {players})");
            return culled;
        }
    }
}
