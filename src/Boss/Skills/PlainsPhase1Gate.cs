using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 1페이즈 게이트: 켜져 있는 동안 Phase1Active를 세우고 보스 ZDO에 체력 하한(Rift_HpFloor)을 기록한다.
    internal static class PlainsPhase1Gate
    {
        // 짐 패턴(1회용) 완료 플래그 — 보스 ZDO.
        internal const string JarDoneKey = "Rift_Phase1JarDone";

        /// <summary>
        /// An invalid or missing view reads as not done.
        /// </summary>
        internal static bool JarDone(ZNetView nview)
        {
            ZDO zdo = nview == null || !nview.IsValid() ? null : nview.GetZDO();
            return zdo != null && zdo.GetBool(JarDoneKey, false);
        }

        internal static void MarkJarDone(ZNetView nview)
        {
            ZDO zdo = nview == null || !nview.IsValid() ? null : nview.GetZDO();
            // It writes only on the first change, so repeat calls cause no ZDO write.
            if (zdo != null && !zdo.GetBool(JarDoneKey, false)) zdo.Set(JarDoneKey, true);
        }

        // 게이트 켬: 체력 하한을 ZDO에 기록.
        internal static void Begin(BossPhaseController owner, ZNetView nview, float hpFloor)
        {
            owner.Hazards.Phase1Active = true;
            ZDO zdo = nview == null || !nview.IsValid() ? null : nview.GetZDO();
            // The floor is clamped to 0–1 before it is stored.
            if (zdo != null) zdo.Set("Rift_HpFloor", Mathf.Clamp01(hpFloor));
        }

        // 게이트 끔 — ZDO 하한 해제도 여기서.
        internal static void Release(BossPhaseController owner, ZNetView nview)
        {
            if (owner != null) owner.Hazards.Phase1Active = false;
            ZDO zdo = nview == null || !nview.IsValid() ? null : nview.GetZDO();
            // The write is skipped when the stored floor is already 0.
            if (zdo != null && zdo.GetFloat("Rift_HpFloor", 0f) != 0f) zdo.Set("Rift_HpFloor", 0f);
        }

        /// <summary>
        /// While Phase1Active is set, any threshold below 1 is blocked. A threshold of 1 or more
        /// passes.
        /// </summary>
        internal static bool Blocks(BossPhaseController owner, double hpThreshold)
            => owner.Hazards.Phase1Active && hpThreshold < 1d;
    }
}
