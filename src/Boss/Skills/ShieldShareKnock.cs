/*
 * Pushes raid monsters away from the shield circle in three cases: the success blast, a throttled
 * per-monster approach push, and a stun wave when gatherers grow. Each entry reads its own
 * distances and percents from the skill's parameter dictionary, then selects monsters through
 * Targets and hits them through Knock. Knock turns a wanted distance into a mass-scaled push
 * force, clipped so it does not carry a monster past the arena floor edge.
 */
using System.Collections.Generic;
using HarmonyLib;
using Rift.Arena;
using Rift.Boss.Raid;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 분담의 방패: 마법진 주변 레이드 몬스터 넉백 (성공 넉백 / 접근 넉백 / 모이기 파문)
    internal static class ShieldShareKnock
    {
        /// <summary>
        /// Push force is allowed*7*mass/2.5, so a 10 m push on mass 1 gives 28.
        /// </summary>
        private const float PushForcePerMeter = 7f;
        private const float PushForceScale = 2.5f;
        /// <summary>
        /// Keeps pushes this far short of the floor edge.
        /// </summary>
        private const float WallMargin = 1.5f;
        /// <summary>
        /// Added upward before normalizing, so the push direction lifts slightly.
        /// </summary>
        private const float UpTilt = 0.3f;

        // 분담 성공 시: 마법진 주변 몬스터를 바깥으로 넉백.
        internal static void Apply(Dictionary<string, object> p, Character boss, ArenaLifecycleComponent arena, Vector3 site, float radius)
        {
            float dmgPct = Mathf.Max(0f, (float)RiftJson.GetNum(p, "blockMonsterDamagePercent", 0.3));
            float knock = Mathf.Max(0f, (float)RiftJson.GetNum(p, "blockKnockDistance", 10));
            float reach = radius + Mathf.Max(0f, (float)RiftJson.GetNum(p, "blockKnockExtra", 4));

            // Does nothing only when both values are zero; a zero distance with some damage still
            // hits.
            if (dmgPct <= 0f && knock <= 0f) return;
            foreach (Character m in Targets(boss, site, reach)) Knock(m, arena, site, knock, dmgPct);
        }

        // 텔레그래프 중: 마법진에 다가온 몬스터를 바깥으로 (몬스터별 쿨다운)
        internal static void ApproachTick(Dictionary<string, object> p, Character boss, ArenaLifecycleComponent arena, Vector3 site, float radius, Dictionary<Character, float> cooldowns)
        {
            float knock = Mathf.Max(0f, (float)RiftJson.GetNum(p, "approachKnockDistance", 10));
            float dmgPct = Mathf.Max(0f, (float)RiftJson.GetNum(p, "approachKnockDamagePercent", 0));
            float breakCd = Mathf.Max(0f, (float)RiftJson.GetNum(p, "approachKnockCooldown", 1.5));
            float reach = radius + Mathf.Max(0f, (float)RiftJson.GetNum(p, "approachKnockExtra", 2));

            // A zero distance turns approach pushes off entirely, even if damage is set.
            if (knock <= 0f) return;
            float now = Time.time;
            foreach (Character m in Targets(boss, site, reach))
            {
                float cd;
                // A monster is skipped until its stored time passes, then re-armed for another
                // breakCd seconds.
                if (cooldowns.TryGetValue(m, out cd) && now < cd) continue;
                cooldowns[m] = now + breakCd;
                Knock(m, arena, site, knock, dmgPct);
            }
        }

        // 모이기 파문: 반지름 + gatherWaveExtra 안의 몬스터를 넉백하고 기절시킨다.
        internal static void GatherWave(Dictionary<string, object> p, Character boss, ZNetView nview, ArenaLifecycleComponent arena, Vector3 site, float radius, int ringEvt = 101)
        {
            float waveReach = radius + Mathf.Max(0f, (float)RiftJson.GetNum(p, "gatherWaveExtra", 14));
            float waveKnock = Mathf.Max(0f, (float)RiftJson.GetNum(p, "gatherWaveKnockDistance", 10));
            float waveDmg = Mathf.Max(0f, (float)RiftJson.GetNum(p, "gatherWaveDamagePercent", 0));
            float waveStun = Mathf.Max(0f, (float)RiftJson.GetNum(p, "gatherWaveStunSeconds", 2));

            // The ring event carries radius*10 as an integer and the reach as the value.
            PlainsSkillCommon.Evt(nview, Mathf.RoundToInt(radius * 10f), ringEvt, site, waveReach);  // 파문 연출
            foreach (Character m in Targets(boss, site, waveReach))
            {
                Knock(m, arena, site, waveKnock, waveDmg);
                if (waveStun > 0f) ShieldShareStun.Send(m, waveStun);
            }
        }

        // 마법진과 같은 레이어에 있고 마법진에서 reach 이내인 레이드 몬스터 (본체 제외)
        private static List<Character> Targets(Character boss, Vector3 site, float reach)
        {
            List<Character> list = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Leaves out non-raid characters and MiniVolcanoBody bodies.
                if (!RaidGimmickUtil.IsRaidMonster(c, boss) || MiniVolcanoBody.IsBody(c)) continue;
                if (!SwampSkillCommon.SameLevel(site, c.transform.position)) continue;
                if (SwampSkillCommon.Horizontal(c.transform.position, site) > reach) continue;
                list.Add(c);
            }
            return list;
        }

        private static void Knock(Character c, ArenaLifecycleComponent arena, Vector3 site, float distance, float damagePercent)
        {
            if (c == null || c.IsDead()) return;

            Vector3 dir = c.transform.position - site;
            dir.y = 0f;
            // A monster standing exactly on the site gets a random horizontal direction.
            if (dir.sqrMagnitude < 0.0001f)
            {
                float ang = Random.value * Mathf.PI * 2f;
                dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            }
            dir.Normalize();

            // 아레나 밖으로 넉백하지 않게
            float allowed = LimitToArena(c.transform.position, dir, arena, distance);

            // 질량에 비례해 밀어내는 힘을 보정
            float mass = c.m_body != null ? Mathf.Max(0.1f, c.m_body.mass) : 1f;
            HitData hit = new HitData
            {
                m_dodgeable = false,
                m_blockable = false,
                m_point = c.transform.position,
                m_dir = (dir + Vector3.up * UpTilt).normalized,
                m_pushForce = allowed * PushForcePerMeter * mass / PushForceScale,
            };
            // Damage is max health times the percent, so a percent of 0 still pushes but deals no
            // damage.
            hit.m_damage.m_damage = c.GetMaxHealth() * damagePercent;
            c.Damage(hit);
        }

        // pos에서 dir 방향으로 아레나 바닥 경계(벽 여유 제외)까지 갈 수 있는 거리, distance로 제한
        private static float LimitToArena(Vector3 pos, Vector3 dir, ArenaLifecycleComponent arena, float distance)
        {
            // Without an arena, the distance is not clipped.
            if (arena == null) return distance;
            Vector2 d0 = new Vector2(pos.x - arena.transform.position.x, pos.z - arena.transform.position.z);
            Vector2 dd = new Vector2(dir.x, dir.z);
            float limit = arena.FloorRadius - WallMargin;
            float b = Vector2.Dot(d0, dd);
            float c2 = d0.sqrMagnitude - limit * limit;
            // Uses the same ray–circle root as EdgeDistance, with the discriminant floored at 0,
            // and the result is clamped to 0..distance. Example: a monster 10 m out moving outward
            // on a 30 m floor gets limit 28.5 and t 18.5, capped at 10.
            float t = -b + Mathf.Sqrt(Mathf.Max(0f, b * b - c2));
            return Mathf.Clamp(t, 0f, distance);
        }
    }
}
