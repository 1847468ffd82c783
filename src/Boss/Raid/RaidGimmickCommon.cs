using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using UnityEngine;
using static Rift.Boss.Skills.SwampSkillCommon;

namespace Rift.Boss.Raid
{
    // ====================================================================
    // === 레이드 기믹 공용 헬퍼 =========================================
    // --------------------------------------------------------------------
    // 기믹 스크립트가 전부 재사용하는 얇은 유틸. 새 패턴이 필요하면 여기에 추가하고,
    // 한 기믹에서만 쓰는 것은 그 기믹 클래스 안에 둔다(필요하면 여기로 올려 공용화).
    // 비헤이비어 락 id (감독자와 기믹이 공유).
    // ====================================================================
    internal static class RaidGimmickCommon
    {
        internal const string LockId = "raid_gimmick";

        // ── 아레나 주변 플레이어 ─────────────────────────────────────
        // 새 플레이어 스캔 헬퍼는 만들지 않고 기존 MistSkillCommon.ArenaPlayers 를 감싼다.
        // 기본 반경 80m — 기믹 전역에서 판정을 맞추려고 하나로 고정.
        internal static List<Player> ArenaPlayers(Character boss, ArenaLifecycleComponent arena)
        {
            return MistSkillCommon.ArenaPlayers(boss, arena, 80f);
        }

        internal static List<Player> ArenaPlayers(RaidGimmickContext ctx)
            => ArenaPlayers(ctx.Boss, ctx.Arena);

        // ── 데미지 ───────────────────────────────────────────────────
        // HP 비례 데미지도 보스 등급 AttackMult 로 나눠서 나간다.
        internal static void HitCurrentPercent(Character boss, ZNetView nview, Player p, float pct)
        {
            // Percent hits apply only when boss and player stand on the same level, the same guard
            // Kill uses.
            if (boss == null || p == null || p.IsDead()) return;
            // 데미지는 같은 평면에만 — 용암 사망(Kill)과 같은 가드.
            if (!SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position)) return;
            // This reads current health, so the hit scales with what the player has left.
            float hp = p.GetHealth();
            // Capped at health minus 1 so this hit alone never kills. Example: 200 HP at pct 0.6
            // gives 120, and pct 1.0 gives 199.
            float dmg = Mathf.Min(hp * pct, hp - 1f);
            // At 1 HP or below the cap is zero or less and nothing is sent.
            if (dmg <= 0f) return;
            // The boss's attack multiplier divides the damage, and values below 1 are treated as
            // 1, so it only ever lowers it. Example: 120 with mult 2 sends 60.
            dmg /= Mathf.Max(1f, AttackMult(nview));
            SendHit(boss, nview, p, dmg);
        }

        internal static void HitMaxPercent(Character boss, ZNetView nview, Player p, float pct)
        {
            if (boss == null || p == null || p.IsDead()) return;
            if (!SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position)) return;
            // Can be lethal, since there is no health-minus-one cap. Example: max 300, pct 0.25,
            // mult 1.5 gives 50.
            float dmg = p.GetMaxHealth() * pct / Mathf.Max(1f, AttackMult(nview));
            if (dmg <= 0f) return;
            SendHit(boss, nview, p, dmg);
        }

        private static float AttackMult(ZNetView nview)
        {
            var zdo = nview != null ? nview.GetZDO() : null;
            // Read from the boss ZDO, and 1 when the key or ZDO is absent.
            return zdo != null ? zdo.GetFloat("Rift_AtkMult", 1f) : 1f;
        }

        private static void SendHit(Character boss, ZNetView nview, Player p, float amount)
        {
            // 블록·회피로 막히지 않는 고정 데미지.
            var hit = new HitData(amount)
            {
                m_dodgeable = false,
                m_blockable = false,
                m_point = p.transform.position,
            };
            // The boss is the attacker, so the hit is credited to it.
            hit.SetAttacker(boss);
            p.Damage(hit);
            // Every client plays the hit effect slightly above the player's feet.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", p.transform.position + Vector3.up * 0.3f);
        }

        // ── 용암 즉사 ────────────────────────────────────────────────
        // 10×최대HP, 비회피·비블록 고정 데미지.
        internal static void Kill(Character boss, ZNetView nview, Player p)
        {
            if (boss == null || p == null || p.IsDead()) return;
            if (!SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position)) return;
            // hp×10, 하한 99999 — 확실히 즉사시키는 값.
            float maxHp = p.GetMaxHealth();
            // Example: max 150 gives 1500, so the 99999 floor is used. Unlike the percent hits,
            // this is not divided by the attack multiplier.
            var hit = new HitData(Mathf.Max(maxHp * 10f, 99999f))
            {
                m_dodgeable = false,
                m_blockable = false,
                m_point = p.transform.position,
            };
            hit.SetAttacker(boss);
            p.Damage(hit);
        }

        // ── 보스 스태거 ──────────────────────────────────────────────
        internal static IEnumerator StaggerBoss(Character boss, float seconds)
            => PlainsSkillCommon.StaggerBoss(boss, seconds);

        // ── 위치 연출 (Rift_GimmickEvt RPC) ──
        internal static void Evt(ZNetView nview, int id, int type, Vector3 pos, float f)
            => nview.InvokeRPC(ZNetView.Everybody, "Rift_GimmickEvt", id, type, pos, f);

        /// <summary>
        /// Evt type codes used in this file: 1 name shout, 2 announce, 3 countdown, 4 add zone, 5
        /// remove zone.
        /// </summary>
        internal static void Announce(RaidGimmickContext ctx, int keyIndex)
            => Evt(ctx.Nview, keyIndex, 2, ctx.Boss.transform.position, 0f);

        /// <summary>
        /// The duration travels in the float slot, and a caption index of -1 means no caption.
        /// </summary>
        internal static void Countdown(RaidGimmickContext ctx, float seconds, int captionKeyIndex = -1)
            => Evt(ctx.Nview, captionKeyIndex, 3, ctx.Boss.transform.position, seconds);

        // 기믹 이름 알림 — 설정된 시간 동안 N회 나눠 재생.
        internal static IEnumerator ShoutName(RaidGimmickContext ctx, int gimmickIndex)
        {
            // Count is at least 1, so the interval never divides by zero.
            int count = Mathf.Max(1, ctx.Cfg.NameShoutCount);
            // Example: 3 seconds over 3 shouts plays one per second. The float carries the shout
            // number i.
            float interval = (float)ctx.Cfg.NameShoutSeconds / count;
            for (int i = 0; i < count; i++)
            {
                if (ctx.Boss == null || ctx.Boss.IsDead()) yield break;
                Evt(ctx.Nview, gimmickIndex, 1, ctx.Boss.transform.position, i);
                yield return new WaitForSeconds(interval);
            }
        }

        // ── 지면 구역
        internal static void AddZone(RaidGimmickContext ctx, int zoneId, Vector3 center, float radius)
            => Evt(ctx.Nview, zoneId, 4, center, radius);

        internal static void RemoveZone(RaidGimmickContext ctx, int zoneId)
            => Evt(ctx.Nview, zoneId, 5, Vector3.zero, 0f);

        internal static void ClearZones(RaidGimmickContext ctx)
        {
            // Sends the type-5 remove event with zone id -1, and does nothing when the view is
            // gone.
            if (ctx.Nview != null && ctx.Nview.IsValid())
                Evt(ctx.Nview, -1, 5, Vector3.zero, 0f);
        }

        // ── 중단 ────────
        // 위치가 없으면 보스 위치로 type 을 그대로 전달.
        internal static void SendAbort(RaidGimmickContext ctx, int type, Vector3? pos = null)
        {
            if (ctx.Nview == null || !ctx.Nview.IsValid()) return;
            Vector3 p = pos ?? (ctx.Boss != null ? ctx.Boss.transform.position : Vector3.zero);
            // The float -1 marks this event as an abort.
            Evt(ctx.Nview, -1, type, p, -1f);
        }

        // ── 기믹 성공 연출 ──
        internal static void Succeed(RaidGimmickContext ctx, float vulnSeconds, float vulnPercent)
        {
            // The percent is a fraction here. Example: 0.25 becomes 25.
            PlainsSkillCommon.ApplyVuln(ctx.Nview, vulnSeconds, vulnPercent * 100.0);
            // Set before announcing, and the director reads it to decide whether extra monsters
            // are removed.
            ctx.Success = true;
            Announce(ctx, 10);
        }

        // ── 한 번 끝나는 대기 패턴 ──────────────────────────────────
        // 경과 시간은 Time.time 기준. keepGoing 이 false 면 즉시 종료(전멸·보스 사망).
        internal static IEnumerator WaitUntil(float endTime, Func<bool> keepGoing)
        {
            // If endTime has already passed, this returns without ever calling keepGoing.
            while (Time.time < endTime)
            {
                if (!keepGoing()) yield break;
                yield return null;
            }
        }

        // 비헤이비어 락 + "1페이즈"를 한 슬롯에 배타로 점유한다.
        //  · 평야: 페이즈 락을 최대 40초까지 기다려 획득한다.
        //  · 그 외 지형: 2초 대기하고, 중간 슬롯만 페이즈 스킬 종료를 추가로 기다린다.
        internal static IEnumerator WaitForSlot(RaidGimmickContext ctx, RaidSlot slot)
        {
            // Reset first so a reused slot carries no result from an earlier wait.
            slot.Got = false;
            slot.UsesHazards = false;
            // RaidActive goes up before any lock is held, and EndSlot lowers it again.
            ctx.Owner.RaidActive = true;
            bool plains = ctx.Owner.Tier != null && ctx.Owner.Tier.TierId == "plains";
            if (plains)
            {
                slot.UsesHazards = true;
                // Both wait limits are 40 s. Got mirrors the ticket, so it stays false if the lock
                // never came.
                yield return ctx.Owner.Hazards.AcquirePhase(ctx.Boss, LockId, null, PlainsLockWaitSeconds, PlainsLockWaitSeconds, slot.Ticket);
                slot.Got = slot.Ticket.Got;
                yield break;
            }
            yield return new WaitForSeconds(OtherTierGraceSeconds);
            if (ctx.MidSlot)
                yield return RaidGimmickHold.WaitPhaseSkills(ctx);
            // Outside plains no lock is taken, and Got only means the boss is still alive.
            slot.Got = ctx.Boss != null && !ctx.Boss.IsDead();
        }

        internal static void EndSlot(RaidGimmickContext ctx, RaidSlot slot)
        {
            // The phase is ended only when it was actually acquired through hazards.
            if (slot.UsesHazards && slot.Got)
                ctx.Owner.Hazards.EndPhase(LockId);
            slot.Got = false;
            if (ctx.Owner != null)
                ctx.Owner.RaidActive = false;
        }

        private const float PlainsLockWaitSeconds = 40f;
        private const float OtherTierGraceSeconds = 2f;

        // ── 아레나 내부 임의 지점 ───────────────────────────────────
        // 보스에서 minFromBoss 이상 떨어지고 벽에 margin 만큼 떨어진 바닥 지점을 고른다(없으면 가장
        // 나중 후보).
        internal static Vector3 RandomPointInArena(ArenaLifecycleComponent arena, Character boss, float minFromBoss, float margin)
        {
            Vector3 c = arena != null ? arena.transform.position : boss.transform.position;
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            // Radius is at least 1 m. Without an arena, the boss is the centre and the radius is
            // 30. Example: FloorRadius 30 with margin 4 gives 26.
            float innerR = Mathf.Max(1f, (arena != null ? arena.FloorRadius : 30f) - margin);
            var result = new Vector3(c.x, floorY, c.z);
            // At most 30 tries. If none is far enough from the boss, the last candidate is
            // returned anyway.
            for (int i = 0; i < 30; i++)
            {
                Vector2 d = UnityEngine.Random.insideUnitCircle * innerR;
                result = MountainSkillCommon.ClampInside(new Vector3(c.x + d.x, floorY, c.z + d.y), c, innerR);
                // Y is forced back to the floor after clamping.
                result.y = floorY;
                if (Horizontal(result, boss.transform.position) >= minFromBoss) return result;
            }
            return result;
        }

        internal static Vector3 ClampInside(ArenaLifecycleComponent arena, Character boss, Vector3 pos, float margin)
        {
            Vector3 c = arena != null ? arena.transform.position : boss.transform.position;
            float innerR = Mathf.Max(1f, (arena != null ? arena.FloorRadius : 30f) - margin);
            Vector3 p = MountainSkillCommon.ClampInside(pos, c, innerR);
            // The input height is discarded and the floor height is used.
            p.y = PlainsSkillCommon.FloorY(arena, boss);
            return p;
        }

        internal sealed class RaidSlot
        {
            /// <summary>
            /// Got is meaningful only after WaitForSlot has finished.
            /// </summary>
            internal bool Got;
            internal bool UsesHazards;
            internal readonly PlainsHazardState.PhaseTicket Ticket = new PlainsHazardState.PhaseTicket();
        }
    }
}
