/*
 * Runs the bone-rope gimmick inside the third-phase cycle and then chains into a bone spike
 * volley. Run sends one start event that holds the random seed, the rope length, the warning time
 * and the enrage flag. It then waits out the warning plus the full rotation and sends the end
 * event. A finally block sends that end event if the coroutine stops before reaching it. When
 * enraged, the follow-up spikes use enrageSpikeVolleys instead of the configured volley count.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 뼈 줄넘기 — 줄 회전이 끝나면 뼈 가시로 이어진다.
    // 광폭이면 가시 웨이브 수가 늘어난다.
    internal static class BoneRopeSkill
    {
        internal const string Id = "bone_rope";

        /// <summary>
        /// Rotation length comes from the rope segments, which depend on enrage.
        /// </summary>
        internal static float RotationSeconds(Dictionary<string, object> p, bool enraged)
        {
            return BoneCycleMath.TotalSeconds(BoneCycleMath.RopeSegs(p, enraged));
        }

        internal static IEnumerator Run(BoneCycleCtx c, Dictionary<string, object> p)
        {
            bool enr = c.Enraged;
            float warn = (float)RiftJson.GetNum(p, "ropeWarnSeconds", 3.0);
            float rotation = RotationSeconds(p, enr);
            float spikeDelay = (float)RiftJson.GetNum(p, "spikeDelay", 1.0);
            // Distance from the origin to the center plus the radius plus 1 m. The rope therefore
            // reaches past the floor edge in every direction.
            float length = SwampSkillCommon.Horizontal(c.S, c.Center) + c.Radius + 1f;
            // The seed is sent in the start event, and its value also appears in the log as the
            // bar's start-angle seed.
            int seed = Random.Range(1, int.MaxValue);
            ZNetView nv = c.NView;
            bool ended = false;
            Plugin.Log.LogInfo(string.Format(
                    "[Rift] 뼈 줄넘기: 광폭={0}, 회전 {1:0.#}초, 길이 {2:0.#}m, 막대 시작각 seed={3} (줄넘기 판정은 각 클라이언트 로그 '뼈 줄넘기: 통과 #k'로 확인)",
                    enr, rotation, length, seed));
            try
            {
                BoneCycleCommon.Evt(nv, seed, 30, c.S, new Vector3(length, warn, enr ? 1f : 0f));
                BoneCycleCommon.Taunt(c.Boss, "rift_taunt_p3_rope");
                // The extra 1 s lets the last rotation finish before the end event.
                yield return c.Wait(warn + rotation + 1f);

                BoneCycleCommon.Evt(nv, seed, 31, c.S, Vector3.zero);
                ended = true;

                yield return c.Wait(spikeDelay);

                if (!c.Alive) yield break;
                BoneCycleCommon.Evt(nv,
                    Rift.Util.RiftSwampPhase3Texts.IndexOf("rift_p3_rope_spikes"),
                    7, c.Boss.transform.position, new Vector3(-1f, 0f, 0f));
                // The spike parameters are copied, so the enrage override does not change the
                // shared bone_spike settings.
                Dictionary<string, object> spike = new Dictionary<string, object>(c.Owner.PhaseParams("bone_spike"));
                if (enr)
                    spike["volleys"] = (double)RiftJson.GetInt(p, "enrageSpikeVolleys", 3);
                // Passes mire counts of 0, so no poison pools are started.
                yield return BoneSpikeSkill.Cycle(c.Owner, c.Boss, spike, 0, 0);
            }
            finally
            {
                // ended keeps the end event from being sent twice.
                if (!ended && nv != null && nv.IsValid())
                    BoneCycleCommon.Evt(nv, seed, 31, c.S, Vector3.zero);
            }
        }
    }
}
