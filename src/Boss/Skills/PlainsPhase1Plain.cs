/*
 * Runs the repeating phase-one cycle that follows the jar pattern. Cycle builds speed-scaled
 * copies of the wave and flame pillar parameters, waits for the frost_jar phase slot from the
 * hazard state, and runs the flame pillars once while holding it. An optional health-floor watcher
 * runs alongside and shares a FloorWatch object that Cycle switches off in its finally block. The
 * watcher sends one hint if the floor is reached with more than two seconds of rotation left. The
 * finally block ends the phase slot only when the ticket shows it was granted.
 */
using System;
using System.Collections;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 1페이즈에서 독 짐 패턴이 끝난 뒤 도는 사이클(화염 기둥)과 그 보조 기능.
    internal static class PlainsPhase1Plain
    {
        private const float FloorHintMinRemain = 2f;   // 회전 잔여 2초 초과 때만 하한 힌트

        internal static void ScaledCopies(BossPhaseController owner,
            System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.Dictionary<string, object> waveP,
            float phaseWait,
            out System.Collections.Generic.Dictionary<string, object> waveCopy,
            out System.Collections.Generic.Dictionary<string, object> flameCopy)
        {
            // New dictionaries keep the scaled values out of the ones passed in or returned by
            // Sub. A null waveP falls back to the rage_nova parameters.
            waveCopy = new System.Collections.Generic.Dictionary<string, object>(waveP ?? PlainsPhase4Skill.Sub(owner, "rage_nova", 0.35, phaseWait));
            flameCopy = new System.Collections.Generic.Dictionary<string, object>(PlainsPhase4Skill.Sub(owner, "flame_pillars", 0.35, phaseWait));
            // The scale is clamped to 0.1..2. Speeds are multiplied and the rotation time is
            // divided, so the default 0.8 turns a 6 s rotation into 7.5 s and a wave speed of 14
            // into 11.2.
            float speedScale = Mathf.Clamp((float)RiftJson.GetNum(p, "frostSpeedScale", 0.8), 0.1f, 2f);
            waveCopy["rotateDegPerSec"] = RiftJson.GetNum(waveCopy, "rotateDegPerSec", 37.5) * speedScale;
            waveCopy["waveSpeed"] = RiftJson.GetNum(waveCopy, "waveSpeed", 14d) * speedScale;
            flameCopy["rotateSeconds"] = RiftJson.GetNum(flameCopy, "rotateSeconds", 6d) / speedScale;
        }

        // 짐 이후 사이클: 페이즈 슬롯(frost_jar)을 잡고 화염 기둥을 한 번 돌린다.
        // 하한 감시 코루틴은 사이클이 끝나면 함께 멈춘다.
        internal static IEnumerator Cycle(BossPhaseController owner, Character boss,
            System.Collections.Generic.Dictionary<string, object> frostP,
            Func<bool> atHpFloor = null)
        {
            ZNetView nview = boss == null ? null : boss.GetComponent<ZNetView>();
            // Only the network owner runs the cycle.
            if (owner == null || nview == null || !nview.IsOwner()) yield break;
            float phaseWait = (float)RiftJson.GetNum(frostP, "phaseWaitSeconds", 40d);
            ScaledCopies(owner, frostP, null, phaseWait, out var waveCopy, out var flameCopy);
            PlainsHazardState.PhaseTicket ticket = new PlainsHazardState.PhaseTicket();
            // ticket.Got records whether the slot was actually granted, and the finally block
            // relies on it before calling EndPhase.
            yield return owner.Hazards.AcquirePhase(boss, "frost_jar",
                null, 10f, 0f, ticket);
            // This is a shared object rather than a local bool, so the watcher coroutine sees the
            // flag change when finally sets On to false.
            FloorWatch watching = new FloorWatch { On = true };
            if (!ReferenceEquals(atHpFloor, null))
                owner.StartCoroutine(WatchHpFloor(boss, nview, atHpFloor,
                    FlamePillarsSkill.TotalSeconds(flameCopy, 1f), watching));
            try
            {
                yield return FlamePillarsSkill.RunHeld(owner, boss, flameCopy, null);
            }
            finally
            {
                watching.On = false;
                if (ticket.Got) owner.Hazards.EndPhase("frost_jar");
            }
        }

        // 체력 하한 도달 시, 남은 회전 시간이 FloorHintMinRemain 초과일 때만 1회 힌트.
        private static IEnumerator WatchHpFloor(Character boss, ZNetView nview, Func<bool> atHpFloor,
            float totalSeconds, FloorWatch watching)
        {
            float t0 = Time.time;
            WaitForSeconds poll = new WaitForSeconds(0.25f);
            while (watching.On && boss != null && !boss.IsDead()
                && nview != null && nview.IsValid())
            {
                if (atHpFloor.Invoke())
                {
                    // Example: with 7.5 s total, reaching the floor 4 s in leaves 3.5 s, which is
                    // above 2, so the hint is sent. At 6 s only 1.5 s is left and no hint is sent.
                    // Either way the watcher stops at the first hit.
                    if (totalSeconds - (Time.time - t0) > FloorHintMinRemain)
                        PlainsHint.Send(nview, boss.transform.position, "rift_phase1_floor_invuln", -1f);
                    yield break;
                }
                yield return poll;
            }
        }

        // 짐 패턴 완료 문구를 한 번 띄운다.
        internal static void JarGoneHint(ZNetView nview, Character boss)
        {
            int hintIndex = RiftPlainsTexts.FrostIndexOf("rift_frost_hint_jar_gone");
            // A negative index means the text key was not found, so no event is sent.
            if (hintIndex >= 0 && nview != null && nview.IsValid() && boss != null)
                nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt", hintIndex, 15,
                    boss.transform.position, -1f);
        }

        private sealed class FloorWatch
        {
            internal bool On;
        }
    }
}
