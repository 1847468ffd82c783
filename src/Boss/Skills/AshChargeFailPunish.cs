/*
 * Runs a punishment sequence: several rune ring waves spread out from the boss's position, then a
 * large meteor at the arena center deals flat damage to every live non-spectator player still in
 * the arena. The sequence stops early when the boss can no longer run or no targets remain, both
 * at the start and after the ring waves. The ring waves run as separate coroutines on the owner,
 * and this routine waits for all of them to finish before the meteor cast.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Session;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshChargeFailPunish
    {
        internal const int EvMeteorSummon = 99;
        internal const int EvMeteorJudge = 100;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, Dictionary<string, object> p, float arenaCheckRadius,
            double stopAtHp, string castTrigger, float baseY)
        {
            // Clamps the settings: at least one ring, a gap of at least 0.1 s, a cast time of at
            // least 0 and a flight time of at least 0.5 s. A failRingCount of 0 therefore becomes
            // 1. Damage is not clamped.
            int ringCount = Mathf.Max(1, RiftJson.GetInt(p, "failRingCount", 3));
            float ringGap = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "failRingGap", 1.5));
            float castSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "failMeteorCastSeconds", 2.5));
            float flightSeconds = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "failMeteorFlightSeconds", 3.5));
            double meteorDamage = RiftJson.GetNum(p, "failMeteorDamagePercent", 0.25);

            if (Targets(boss, arena, arenaCheckRadius).Count == 0) yield break;

            // The config, origin and ring radius are computed once, so every wave starts from
            // where the boss stood at the beginning.
            AshRuneRingWaveSkill.Cfg cfg = new AshRuneRingWaveSkill.Cfg(owner, p);
            Vector3 origin = boss.transform.position;
            float ringRadius = cfg.RingRadius(origin, AshSkillCommon.ArenaCenter(arena, boss),
                AshSkillCommon.ArenaRadius(arena));
            List<Coroutine> waves = new List<Coroutine>(ringCount);
            for (int i = 0; i < ringCount; i++)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                Plugin.Log.LogInfo(i == 0
                    ? string.Format("[Rift] 돌진 실패 징벌: 링 웨이브 1/{0} (간격 {1:0.#}초, 반경 {2:0.#}) 뒤 거대 운석",
                        ringCount, ringGap, ringRadius)
                    : string.Format("[Rift] 돌진 실패 징벌: 링 웨이브 {0}/{1}", i + 1, ringCount));
                waves.Add(owner.StartCoroutine(AshRuneRingWaveSkill.RunOnce(boss, cfg, origin, ringRadius,
                    holdPersistent: true)));
                // Waves start at 0, ringGap, 2·ringGap and so on, with no wait after the last one.
                // With the defaults (3 rings, 1.5 s gap) they start at 0, 1.5 and 3.0 s.
                if (i < ringCount - 1) yield return MistSkillCommon.Wait(boss, ringGap, stopAtHp);
            }
            // Yielding a started Coroutine waits until it finishes, so the meteor begins only
            // after the last wave ends.
            foreach (Coroutine w in waves) yield return w;

            if (!MistSkillCommon.CanRun(boss, stopAtHp) || Targets(boss, arena, arenaCheckRadius).Count == 0)
                yield break;

            Plugin.Log.LogInfo(string.Format("[Rift] 돌진 실패 징벌: 거대 운석 시전 {0:0.#}초 + 접근 {1:0.#}초",
                castSeconds, flightSeconds));
            SwampSkillCommon.BeginCast(boss, castTrigger, holdHands: false);
            yield return MistSkillCommon.Wait(boss, castSeconds, stopAtHp);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            Vector3 c = AshSkillCommon.ArenaCenter(arena, boss);
            AshSkillCommon.Evt(nview, 0, EvMeteorSummon, new Vector3(c.x, baseY, c.z), flightSeconds);
            yield return MistSkillCommon.Wait(boss, flightSeconds, stopAtHp);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            AshSkillCommon.Evt(nview, 0, EvMeteorJudge, new Vector3(c.x, baseY, c.z), 0f);
            // This is a plain wait rather than the boss-aware Wait, so the next line checks CanRun
            // again.
            yield return new WaitForSeconds(0.5f);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            // Victims are gathered again at impact, so players who died or left the arena during
            // the flight are not hit.
            List<Player> victims = Targets(boss, arena, arenaCheckRadius);
            foreach (Player pl in victims) BoneCycleCommon.HitFlat(boss, nview, pl, meteorDamage);
            Plugin.Log.LogInfo(string.Format(
                "[Rift] 돌진 실패 징벌: 거대 운석 착탄, {0}명 피해 (최대 체력 {1:P0}, 회피/막기 불가)",
                victims.Count, meteorDamage));
        }

        /// <summary>
        /// Arena players with null, dead and spectator entries removed.
        /// </summary>
        private static List<Player> Targets(Character boss, ArenaLifecycleComponent arena,
            float arenaCheckRadius)
        {
            List<Player> all = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            all.RemoveAll(pl => pl == null || pl.IsDead() || SpectateController.IsSpectator(pl));
            return all;
        }
    }
}
