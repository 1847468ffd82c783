/*
 * Fires bone spikes from the boss outward in evenly spaced straight lanes. Run repeats Cycle on a
 * timer until the boss dies, falls to stopAtHpPercent, or loses ownership. Cycle sends a warning
 * RPC, waits, and then fires volleys. Each volley grows a spike front along every lane and hits a
 * player at most once. InAnyLane does the hit geometry, and the two Play methods build the
 * client-side visuals and sound.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 보스 위치에서 방사형 직선 뼈 가시 줄들이 순차 솟구치는 스킬.
    // 워닝 -> 버스트를 volleys 만큼 반복하고, 각 줄은 폭/길이 기준으로 피격을 판정한다.
    internal static class BoneSpikeSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 12.0);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            int mireCount = RiftJson.GetInt(p, "mireCount", 0);
            int mireUnderPlayer = RiftJson.GetInt(p, "mireUnderPlayerCount", 0);
            while (true)
            {
                // Each repeat first waits while skills are paused, then checks death, the HP
                // threshold and ownership.
                yield return SwampSkillCommon.WaitPaused(owner, boss);
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) yield break;
                ZNetView nview = boss.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) yield break;
                yield return Cycle(owner, boss, p, mireCount, mireUnderPlayer);
                yield return new WaitForSeconds(repeatInterval);
            }
        }

        internal static IEnumerator Cycle(BossPhaseController owner, Character boss, Dictionary<string, object> p, int mireCount, int mireUnderPlayer)
        {
            int laneCount = RiftJson.GetInt(p, "laneCount", 8);
            float laneWidth = (float)RiftJson.GetNum(p, "laneWidth", 2.5);
            float laneLength = (float)RiftJson.GetNum(p, "laneLength", 25.0);
            float warningDuration = (float)RiftJson.GetNum(p, "warningDuration", 2.5);
            float spikeSpeed = (float)RiftJson.GetNum(p, "spikeSpeed", 20.0);
            double damagePercentOfMaxHealth = RiftJson.GetNum(p, "damagePercentOfMaxHealth");
            int volleys = RiftJson.GetInt(p, "volleys", 2);
            float volleyGap = (float)RiftJson.GetNum(p, "volleyGap", 1.0);
            string animTriggerName = RiftJson.GetStr(p, "animTriggerName");
            ZNetView nview = ((boss != null) ? boss.GetComponent<ZNetView>() : null);
            if (nview == null || !nview.IsOwner()) yield break;
            SwampSkillCommon.Taunt(boss, "rift_taunt_spike");
            if (mireCount > 0)
                owner.StartCoroutine(PoisonMireSkill.Pools(owner, boss, mireCount, mireUnderPlayer, false, ""));
            Vector3 origin = boss.transform.position;
            // A random offset within one lane spacing, which is 45° for the default 8 lanes.
            float baseAngle = Random.Range(0f, 360f / laneCount);
            BaseAI ai = SwampSkillCommon.BeginCast(boss, animTriggerName);
            nview.InvokeRPC(ZNetView.Everybody, "Rift_SpikeWarn",
                new object[4] { origin, baseAngle, laneCount, warningDuration });
            yield return new WaitForSeconds(warningDuration);
            SwampSkillCommon.EndCast(ai);
            if (boss == null || boss.IsDead()) yield break;
            var hit = new HashSet<long>();
            for (int v = 0; v < volleys; v++)
            {
                // Each later volley turns by half a lane spacing per step. With 8 lanes, volley 1
                // is offset 22.5° and volley 2 is offset 45°, which lines up with the first
                // volley's lanes again.
                float angle = baseAngle + (v * (360f / laneCount) * 0.5f);
                if (v > 0)
                {
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_SpikeWarn",
                        new object[4] { origin, angle, laneCount, volleyGap });
                    yield return new WaitForSeconds(volleyGap);
                    if (boss == null || boss.IsDead()) yield break;
                    // The hit set is cleared per volley, so the same player can be hit once in
                    // each volley.
                    hit.Clear();
                }
                nview.InvokeRPC(ZNetView.Everybody, "Rift_SpikeBurst",
                    new object[3] { origin, angle, laneCount });
                // Time for the front to reach the lane end. The defaults give 25 / 20 = 1.25 s,
                // and the loop runs 0.3 s longer. Speeds below 1 are treated as 1 to avoid a huge
                // or infinite time.
                float travel = laneLength / Mathf.Max(1f, spikeSpeed);
                float elapsed = 0f;
                while (elapsed < travel + 0.3f)
                {
                    if (boss == null || boss.IsDead()) yield break;
                    // The front starts at 0 on the first frame and is capped at laneLength.
                    float len = Mathf.Min(spikeSpeed * elapsed, laneLength);
                    foreach (Player alivePlayer in Player.GetAllPlayers())
                    {
                        if (alivePlayer == null || alivePlayer.IsDead() || hit.Contains(alivePlayer.GetPlayerID()))
                            continue;
                        if (!InAnyLane(alivePlayer.transform.position, origin, angle, laneCount, laneWidth, len)) continue;
                        hit.Add(alivePlayer.GetPlayerID());
                        SwampSkillCommon.Hit(boss, nview, alivePlayer, damagePercentOfMaxHealth);
                    }
                    yield return null;
                    // Elapsed is advanced after the frame yield, so the front grows with real
                    // frame time.
                    elapsed += Time.deltaTime;
                }
            }
        }

        // origin 에서 각 줄 방향으로 front 까지, 폭 width 안에 있으면 true.
        private static bool InAnyLane(Vector3 pos, Vector3 origin, float baseAngleDeg, int count, float width, float front)
        {
            Vector3 rel = pos - origin;
            rel.y = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, baseAngleDeg + i * (360f / count), 0f) * Vector3.forward;
                // along is the distance along the lane direction. Points behind the origin or
                // beyond the current front are skipped.
                float along = Vector3.Dot(rel, dir);
                if (along < 0f || along > front) continue;
                // Perpendicular distance to the lane's center line. With the default width 2.5, a
                // player within 1.25 m of that line is inside.
                float side = (rel - dir * along).magnitude;
                if (side <= width * 0.5f) return true;
            }
            return false;
        }

        // 워닝/버스트 시각 연출은 Rift.VFX.SwampVFX, 소리는 Rift.Audio.SwampAudio 가 맡는다.
        internal static GameObject PlayWarningEffect(MonoBehaviour host, Vector3 origin, float angle, int count, float length, float width, float duration)
        {
            // Returns the created lane object to the caller.
            var obj = SwampVFX.CreateLanes(host, origin, angle, count, length, width, duration);
            SwampAudio.PlaySpikeWarning(origin, duration);
            return obj;
        }

        internal static GameObject PlayBurstEffect(MonoBehaviour host, Vector3 origin, float angle, int count, float length, float width, float speed)
        {
            var obj = SwampVFX.CreateSpikeBurst(host, origin, angle, count, length, width, speed);
            SwampAudio.PlaySpikeBurst(origin);
            return obj;
        }
    }
}
