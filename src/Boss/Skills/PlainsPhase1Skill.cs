/*
 * Drives phase one of the boss. It sets a health floor through PlainsPhase1Gate and then loops: it
 * runs the frost jar pattern until the boss ZDO marks it done, and runs the flame cycle after
 * that, resting between cycles. The loop ends when health reaches floor plus margin, or when the
 * boss dies or its network view stops being valid and owned. The finally block releases the gate
 * and clears the floor.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // plains_phase1: 체력 하한(phase1HpFloor) 게이트를 켜고, 체력이 하한+여유(phase1ReleaseMargin)
    // 이하가 될 때까지 사이클을 돈다. 독 짐 패턴은 한 번만(보스 ZDO 플래그), 그 뒤로는 화염 사이클.
    // 사이클 사이에 cycleGapSeconds만큼 쉰다.
    internal static class PlainsPhase1Skill
    {
        internal const string Id = "plains_phase1";

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            if (owner == null || boss == null) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) yield break;

            float floor = (float)RiftJson.GetNum(p, "phase1HpFloor", 0.805);
            float margin = (float)RiftJson.GetNum(p, "phase1ReleaseMargin", 0.002);
            float gap = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "cycleGapSeconds", 3d));
            double waveThreshold = RiftJson.GetNum(p, "waveParamsHpThreshold", 0.8);
            float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40d);
            // With defaults, 0.805 + 0.002 = 0.807, so the phase ends once health is at or below
            // 80.7%.
            float releaseAt = floor + margin;
            // Entering at or below the release point skips the phase and clears any floor left on
            // the ZDO.
            if (boss.GetHealthPercentage() <= releaseAt)   // 이미 종료 구간
            {
                PlainsPhase1Gate.Release(owner, nview);
                yield break;
            }

            PlainsPhase1Gate.Begin(owner, nview, floor);
            try
            {
                int cycle = 0;
                while (true)
                {
                    if (!Running(boss, nview)) break;
                    // The jar branch is taken only while the ZDO flag is unset. Once the flag is
                    // set, later cycles, and later runs on the same boss, go straight to the flame
                    // cycle.
                    if (!PlainsPhase1Gate.JarDone(nview))
                    {
                        System.Collections.Generic.Dictionary<string, object> fp = new System.Collections.Generic.Dictionary<string, object>(
                            PlainsPhase4Skill.Sub(owner, "frost_jar", 1d, phaseWait));
                        // Passes the number of finished cycles to the jar skill.
                        fp["cycleIndex"] = cycle;
                        yield return FrostJarSkill.Run(owner, boss, fp,
                            PlainsPhase4Skill.Sub(owner, "rage_nova", waveThreshold, phaseWait),
                            () => boss.GetHealthPercentage() <= releaseAt);
                        if (!Running(boss, nview)) break;
                        // 짐이 끝났고 아직 종료 구간이 아니면 완료 문구를 띄운다.
                        if (PlainsPhase1Gate.JarDone(nview) && boss.GetHealthPercentage() > releaseAt)
                            PlainsPhase1Plain.JarGoneHint(nview, boss);
                    }
                    else
                        yield return PlainsPhase1Plain.Cycle(owner, boss,
                            PlainsPhase4Skill.Sub(owner, "frost_jar", 1d, phaseWait),
                            () => boss.GetHealthPercentage() <= releaseAt);
                    if (!Running(boss, nview)) break;
                    if (boss.GetHealthPercentage() <= releaseAt)
                    {
                        Plugin.Log.LogInfo(string.Format(
                            "[Rift] 야글루스 1페이즈 사이클 종료(hp={0:0.000}): 게이트/체력 하한 해제",
                            boss.GetHealthPercentage()));
                        break;
                    }
                    // cycle is incremented only after the rest, so it counts completed cycles.
                    yield return new WaitForSeconds(gap);
                    cycle++;
                }
            }
            finally
            {
                PlainsPhase1Gate.Release(owner, nview);
            }
        }

        /// <summary>
        /// Checked before and after each awaited step. Because it requires ownership, a client that
        /// loses ownership stops driving the phase.
        /// </summary>
        private static bool Running(Character boss, ZNetView nview)
            => boss != null && !boss.IsDead()
               && nview != null && nview.IsValid() && nview.IsOwner();
    }
}
