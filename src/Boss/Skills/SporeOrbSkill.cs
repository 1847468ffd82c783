/*
 * Runs a repeating boss attack on the owning peer. Each cycle picks living players who are inside
 * a check radius but not close to the boss, and launches one orb at each of them plus extra orbs
 * at random ones. Every launch broadcasts a launch RPC and starts an impact coroutine, whose
 * expanding ring damages and poisons each player at most once per volley through a set shared by
 * that volley. Below a health threshold, and while jars are inactive, a lighter set of counts and
 * intervals replaces the base values. Every Nth cycle a bone spike combo is chained on. Static
 * helpers play the launch and impact effects on each client.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Rift.Audio;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class SporeOrbSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            // --- JSON 파라미터 ---
            int extraOrbs = RiftJson.GetInt(p, "extraOrbs", 2);
            float flightTime = (float)RiftJson.GetNum(p, "flightTime", 1.8);
            float markerRadius = (float)RiftJson.GetNum(p, "markerRadius", 4.0);
            float waveEndRadius = (float)RiftJson.GetNum(p, "waveEndRadius", 9.0);
            float waveDuration = (float)RiftJson.GetNum(p, "waveDuration", 0.8);
            float launchGap = (float)RiftJson.GetNum(p, "launchGap", 0.35);
            double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.15);
            double poisonPercent = RiftJson.GetNum(p, "poisonPercentPerSecond", 0.02);
            int poisonSeconds = RiftJson.GetInt(p, "poisonSeconds", 3);
            int volleys = RiftJson.GetInt(p, "volleys", 2);
            float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 8.0);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0);
            float minDistance = (float)RiftJson.GetNum(p, "minDistance", 8.0);
            string animTriggerName = RiftJson.GetStr(p, "animTriggerName", "");
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            int comboEvery = RiftJson.GetInt(p, "comboEveryNthCycle", 0);
            int comboMireCount = RiftJson.GetInt(p, "comboMireCount", 2);
            int cycle = 0;
            // --- JSON 파라미터 끝 ---

            // 체력이 lightBelowHp 이하이고 항아리 연출이 꺼져 있으면 가벼운 변형(발사 수·추가 구체·콤보·간격)을 쓴다.
            double lightBelowHp = RiftJson.GetNum(p, "lightBelowHp", 0);
            // Base values are kept so each cycle can switch between the light and normal settings
            // without losing the configured ones.
            int baseVolleys = volleys, baseExtraOrbs = extraOrbs, baseComboEvery = comboEvery;
            float baseRepeat = repeatInterval;

            while (true)
            {
                // Each cycle, and each volley below, first waits out any pause before acting.
                yield return SwampSkillCommon.WaitPaused(owner, boss);
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) yield break;
                ZNetView nview = boss.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) yield break;

                // A lightBelowHp of 0 turns the light variant off; otherwise it applies at or
                // below that health and only while the jar sequence is inactive.
                bool light = lightBelowHp > 0 && boss.GetHealthPercentage() <= lightBelowHp && !owner.Jars.Active;
                volleys = light ? RiftJson.GetInt(p, "lightVolleys", 1) : baseVolleys;
                extraOrbs = light ? RiftJson.GetInt(p, "lightExtraOrbs", 0) : baseExtraOrbs;
                comboEvery = light ? RiftJson.GetInt(p, "lightComboEveryNthCycle", 0) : baseComboEvery;
                repeatInterval = light ? (float)RiftJson.GetNum(p, "lightRepeatInterval", 16) : baseRepeat;

                List<Player> earlyTargets = FarTargets(boss, arenaCheckRadius, minDistance);
                // With no valid targets, the skill retries after 0.5 s without casting or counting
                // a cycle.
                if (earlyTargets.Count == 0)
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                SwampSkillCommon.Taunt(boss, "rift_taunt_orb");
                BaseAI ai = SwampSkillCommon.BeginCast(boss, animTriggerName);

                for (int v = 0; v < volleys; v++)
                {
                    yield return SwampSkillCommon.WaitPaused(owner, boss);
                    List<Player> targets = FarTargets(boss, arenaCheckRadius, minDistance);
                    if (targets.Count == 0) break;

                    // For example, 3 targets and 2 extra orbs give 5 orbs: the first three go to
                    // one target each, and the last two go to random targets, possibly ones
                    // already hit.
                    int orbCount = targets.Count + extraOrbs;
                    // One set per volley, shared by all its impacts, so overlapping rings hit each
                    // player once in that volley.
                    HashSet<long> resolved = new HashSet<long>();
                    List<Coroutine> impacts = new List<Coroutine>();
                    for (int i = 0; i < orbCount; i++)
                    {
                        Player target = i < targets.Count ? targets[i] : targets[Random.Range(0, targets.Count)];
                        // Orbs start 1.5 above the boss's height; the target position is captured
                        // at launch, so orbs land where the player stood.
                        Vector3 from = boss.transform.position + Vector3.up * (boss.GetHeight() + 1.5f);
                        Vector3 to = target.transform.position;

                        nview.InvokeRPC(ZNetView.Everybody, "Rift_OrbLaunch", from, to, flightTime);
                        impacts.Add(owner.StartCoroutine(Impact(boss, nview, to, flightTime, markerRadius, waveEndRadius,
                            waveDuration, damagePercent, poisonPercent, poisonSeconds, resolved, owner)));
                        yield return new WaitForSeconds(launchGap);
                        // 보스가 쓰러지면 발사를 멈춘다.
                        if (boss == null || boss.IsDead()) yield break;
                    }
                    // The launch loop already waited one launchGap after the last orb, so this
                    // waits out the rest of its flight and wave; with defaults 1.8 + 0.8 − 0.35 =
                    // 2.25 s.
                    yield return new WaitForSeconds(Mathf.Max(0f, flightTime + waveDuration - launchGap));
                }

                SwampSkillCommon.EndCast(ai);
                // comboEvery 사이클마다 뼈 가시 콤보를 이어 건다.
                cycle++;
                // cycle counts finished casts, so with comboEvery 3 the combo follows cycles 3, 6
                // and 9; 0 disables it.
                if (comboEvery > 0 && cycle % comboEvery == 0 && boss != null && !boss.IsDead())
                    yield return BoneSpikeSkill.Cycle(owner, boss, owner.PhaseParams("bone_spike"), comboMireCount, 0);
                yield return new WaitForSeconds(repeatInterval);
            }
        }

        /// <summary>
        /// Keeps living players within arenaCheckRadius in 3D but at least minDistance away
        /// horizontally, so players hugging the boss are never targeted.
        /// </summary>
        private static List<Player> FarTargets(Character boss, float arenaCheckRadius, float minDistance)
        {
            List<Player> result = new List<Player>();
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null || candidate.IsDead()) continue;
                if (Vector3.Distance(candidate.transform.position, boss.transform.position) > arenaCheckRadius) continue;
                if (SwampSkillCommon.Horizontal(candidate.transform.position, boss.transform.position) < minDistance) continue;
                result.Add(candidate);
            }
            return result;
        }

        /// <summary>
        /// 비행 시간이 지나면 착탄 RPC를 보내고, waveDuration 동안 퍼지는 원 안의 플레이어에게
        /// 최대 체력 비례 피해와 독을 건다. resolved로 한 일제 사격에 플레이어당 한 번만 맞는다.
        /// </summary>
        private static IEnumerator Impact(Character boss, ZNetView nview, Vector3 pos, float flightTime, float startRadius,
            float endRadius, float waveDuration, double damagePercent, double poisonPercent, int poisonSeconds,
            HashSet<long> resolved, MonoBehaviour owner)
        {
            // Waits the same flightTime that was sent in the launch RPC, so damage begins as the
            // visual orb lands.
            yield return new WaitForSeconds(flightTime);
            if (boss == null || boss.IsDead() || nview == null) yield break;

            nview.InvokeRPC(ZNetView.Everybody, "Rift_OrbImpact", pos);

            // The radius grows each frame; with defaults 4→9 over 0.8 s, it is 6.5 at 0.4 s. A
            // player is hit the first frame they fall inside it.
            for (float elapsed = 0f; elapsed < waveDuration; elapsed += Time.deltaTime)
            {
                if (boss == null || boss.IsDead()) yield break;
                float radius = Mathf.Lerp(startRadius, endRadius, elapsed / waveDuration);
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead() || resolved.Contains(player.GetPlayerID())) continue;
                    if (SwampSkillCommon.Horizontal(player.transform.position, pos) > radius) continue;
                    resolved.Add(player.GetPlayerID());
                    SwampSkillCommon.Hit(boss, nview, player, damagePercent);
                    owner.StartCoroutine(SwampSkillCommon.Poison(boss, nview, player, poisonPercent, poisonSeconds));
                }
                yield return null;
            }
        }

        /// <summary>
        /// 발사 RPC가 각 클라이언트에서 재생하는 연출: 날아가는 구체와 착탄 표식을 만들고 상승 효과음을 낸다.
        /// </summary>
        internal static List<GameObject> PlayLaunchEffect(MonoBehaviour host, Vector3 from, Vector3 to, float flight,
            float markerRadius)
        {
            // Creates the orb and the landing marker, which last for the flight time, and returns
            // both to the caller.
            List<GameObject> effects = new List<GameObject>
            {
                SwampVFX.CreateOrb(host, from, to, flight, 5f),
                SwampVFX.CreateMarker(host, to, markerRadius, flight, MarkerColor, MarkerFlash),
            };
            SwampAudio.PlayOrbRise(from);
            return effects;
        }

        /// <summary>
        /// 착탄 연출과 효과음. 포자 파열이 startRadius에서 endRadius로 퍼진다.
        /// </summary>
        internal static GameObject PlayImpactEffect(MonoBehaviour host, Vector3 pos,
            float startRadius, float endRadius, float duration)
        {
            // Plays the burst and its sound at the impact point and returns the burst object.
            GameObject fx = SwampVFX.CreateSporeBurst(host, pos, startRadius, endRadius, duration);
            SwampAudio.PlayOrbImpact(pos);
            return fx;
        }

        // 독포자 표식 색: 자주색 바탕 + 밝은 연두 플래시.
        private static readonly Color MarkerColor = new Color(0.7f, 0.2f, 0.75f, 1f);
        private static readonly Color MarkerFlash = new Color(0.8f, 1f, 0.5f, 1f);
    }
}
