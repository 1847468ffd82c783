using System.Collections;
using System.Collections.Generic;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Raid
{
    internal static class MeteorSacrificeGimmick
    {
        private const int ZoneCurse = 1001;
        private const int ZoneShield = 1002;

        internal static IEnumerator Run(RaidGimmickContext ctx)
        {
            // Only the owner of the boss's net view runs the mechanic, so judgement and damage are
            // applied once rather than by every client.
            if (ctx.Nview == null || !ctx.Nview.IsOwner())
                yield break;
            // Cleared up front so an early exit (host dead, boss gone) reports failure.
            ctx.Success = false;

            Dictionary<string, object> p = ctx.Params;
            float curseR = (float)RiftJson.GetNum(p, "curseRadius", 3d);
            float shieldR = (float)RiftJson.GetNum(p, "shieldRadius", 4.5);
            float shieldDist = (float)RiftJson.GetNum(p, "shieldDistance", 8d);
            // Countdown has a floor of 2 seconds, and the meteor fall time is clamped into [0.3,
            // countdown] below, so the fall never starts before the circles appear.
            float countdown = Mathf.Max(2f, (float)RiftJson.GetNum(p, "countdownSeconds", 8d));
            float sacrificePct = (float)RiftJson.GetNum(p, "sacrificeHpPercent", 0.5);
            float failPct = (float)RiftJson.GetNum(p, "failHpPercent", 0.5);
            int minSacrifice = Mathf.Max(1, RiftJson.GetInt(p, "minSacrifice", 2));
            float staggerSec = (float)RiftJson.GetNum(p, "staggerSeconds", 8d);
            float fallSec = Mathf.Clamp((float)RiftJson.GetNum(p, "meteorFallSeconds", 2), 0.3f, countdown);
            float waveSpeed = (float)RiftJson.GetNum(p, "shockwaveSpeed", 40d);
            // Extra radius granted at judgement so players standing on the drawn edge still count;
            // negative values are treated as zero.
            float judgeMargin = Mathf.Max(0f, (float)RiftJson.GetNum(p, "judgeMargin", 0.5));
            float postImpact = (float)RiftJson.GetNum(p, "shieldImmuneAfterSeconds", 1.5);

            BaseAI baseAI = null;
            bool zonesAdded = false;
            // Stays true until impact; the final cleanup event is sent with 1 while quiet and 0
            // afterwards.
            bool quiet = true;
            try
            {
                yield return RaidGimmickCommon.ShoutName(ctx, ctx.GimmickIndex);
                if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                RaidGimmickCommon.Announce(ctx, 4);

                baseAI = SwampSkillCommon.BeginCast(ctx.Boss, "");

                Vector3 curse = RaidGimmickCommon.RandomPointInArena(ctx.Arena, ctx.Boss, 4f, curseR + 2f);
                // Circles must be at least this far apart centre to centre so the curse and shield
                // areas never overlap. With radii 3 and 4.5 this is 9 m.
                float minGap = curseR + shieldR + 1.5f;
                float baseDist = Mathf.Max(shieldDist, minGap);
                Vector3 shield = curse;
                float bestGap = -1f;
                // Up to 16 random directions are tried. Clamping into the arena can pull a
                // candidate closer, so the farthest one seen is kept as a fallback.
                for (int attempt = 0; attempt < 16; attempt++)
                {
                    Vector2 dir = Random.insideUnitCircle.normalized;
                    float dist = Random.Range(minGap, baseDist + 1.5f);
                    Vector3 cand = RaidGimmickCommon.ClampInside(ctx.Arena, ctx.Boss,
                        curse + new Vector3(dir.x, 0f, dir.y) * dist, shieldR + 1f);
                    float gap = SwampSkillCommon.Horizontal(curse, cand);
                    if (gap > bestGap) { bestGap = gap; shield = cand; }
                    if (gap >= minGap) break;
                }
                // Reaching here below the gap means every attempt was squeezed by the arena edge;
                // the circles may overlap, and the mechanic continues anyway.
                if (bestGap < minGap)
                    Plugin.Log.LogWarning(
                        $"[Rift] 희생의 운석: 두 원 간격 부족({bestGap:0.0}m < {minGap:0.0}m) - 아레나가 좁아 겹칠 수 있음");
                RaidGimmickCommon.Evt(ctx.Nview, 0, 10, curse, curseR);
                RaidGimmickCommon.Evt(ctx.Nview, 0, 11, shield, shieldR);
                RaidGimmickCommon.AddZone(ctx, ZoneCurse, curse, curseR);
                RaidGimmickCommon.AddZone(ctx, ZoneShield, shield, shieldR);
                // From this point the finally block must remove both zones if the coroutine ends
                // early.
                zonesAdded = true;
                RaidGimmickCommon.Announce(ctx, 12);

                // Impact time is fixed now, so the fall visuals and the judgement both key off one
                // deadline instead of drifting with frame time.
                float impactAt = Time.time + countdown;
                RaidGimmickCommon.Countdown(ctx, countdown);
                yield return RaidGimmickCommon.WaitUntil(impactAt - fallSec,
                    () => RaidGimmickUtil.HostAlive(ctx));
                if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                // Remaining time is recomputed because WaitUntil ends on the first frame past its
                // target; the 0.05 floor keeps the fall duration positive.
                float fall = Mathf.Max(0.05f, impactAt - Time.time);
                RaidGimmickCommon.Evt(ctx.Nview, 0, 12, (curse + shield) * 0.5f, fall);
                RaidGimmickCommon.Evt(ctx.Nview, 0, 13, curse, fall);
                RaidGimmickCommon.Evt(ctx.Nview, 1, 13, shield, fall);

                yield return RaidGimmickCommon.WaitUntil(impactAt,
                    () => RaidGimmickUtil.HostAlive(ctx));
                if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                RaidGimmickCommon.Evt(ctx.Nview, 0, 14, curse, 0f);
                RaidGimmickCommon.Evt(ctx.Nview, 1, 14, shield, 0f);
                RaidGimmickCommon.Evt(ctx.Nview, 0, 15, curse, waveSpeed);
                RaidGimmickCommon.Evt(ctx.Nview, 0, 16, shield, 0f);
                // Impact has happened, so the final cleanup event switches to its non-quiet value.
                quiet = false;

                List<Player> victims = new List<Player>();
                List<Player> shielded = new List<Player>();
                var victimPos = new List<Vector3>();
                List<Player> impactPlayers = RaidGimmickCommon.ArenaPlayers(ctx);
                // The required sacrifice count is capped at the number of players present, so a
                // small group can still succeed. Example: minSacrifice 2 with one player gives 1.
                minSacrifice = Mathf.Max(1, Mathf.Min(minSacrifice, impactPlayers.Count));
                foreach (Player pl in impactPlayers)
                {
                    if (pl == null || pl.IsDead()) continue;
                    Vector3 pos = pl.transform.position;
                    // Shield is checked first, so a player inside both circles is counted as
                    // shielded, not as a victim. Anyone in neither circle is killed.
                    if (SwampSkillCommon.Horizontal(pos, shield) <= shieldR + judgeMargin) shielded.Add(pl);
                    else if (SwampSkillCommon.Horizontal(pos, curse) <= curseR + judgeMargin)
                    {
                        victims.Add(pl);
                        victimPos.Add(pos);
                    }
                    else RaidGimmickCommon.Kill(ctx.Boss, ctx.Nview, pl);
                }
                foreach (Player v in victims) RaidGimmickCommon.HitCurrentPercent(ctx.Boss, ctx.Nview, v, sacrificePct);
                Plugin.Log.LogInfo(
                    $"[Rift] 희생의 운석 판정: 희생자 {victims.Count}명, 방패 {shielded.Count}명 (필요 {minSacrifice})");

                // Success needs victims >= minSacrifice; shielded players do not count toward it.
                if (!(victims.Count < minSacrifice))
                {
                    ctx.Success = true;
                    RaidGimmickCommon.Announce(ctx, 5);
                    // The zones stay up briefly after impact before being removed.
                    yield return new WaitForSeconds(postImpact);
                    RaidGimmickCommon.RemoveZone(ctx, ZoneCurse);
                    RaidGimmickCommon.RemoveZone(ctx, ZoneShield);
                    zonesAdded = false;
                    RaidGimmickCommon.Evt(ctx.Nview, 0, 19, Vector3.zero, 0f);
                    // Cast state ends before the stagger so the stun is not overridden by the cast
                    // pose; baseAI is nulled so the finally block does not end it again.
                    SwampSkillCommon.EndCast(baseAI);
                    baseAI = null;
                    yield return RaidGimmickCommon.StaggerBoss(ctx.Boss, staggerSec);

                    if (RaidGimmickUtil.HostAlive(ctx))
                        yield return MeteorSacrificeHeal.Run(ctx, victims, victimPos);
                }
                else
                {
                    RaidGimmickCommon.Announce(ctx, 6);
                    // On failure, shielded players and victims take failPct of current health.
                    // Players outside both circles were already killed.
                    foreach (Player pl in shielded) RaidGimmickCommon.HitCurrentPercent(ctx.Boss, ctx.Nview, pl, failPct);
                    foreach (Player pl in victims) RaidGimmickCommon.HitCurrentPercent(ctx.Boss, ctx.Nview, pl, failPct);
                    yield return new WaitForSeconds(postImpact);
                }
            }
            finally
            {
                // Runs on every exit path, including a host death or the coroutine being stopped,
                // so the boss never stays stuck in its cast.
                SwampSkillCommon.EndCast(baseAI);
                // A destroyed net view cannot send RPCs, so zone and end events are skipped then.
                if (ctx.Nview != null && ctx.Nview.IsValid())
                {
                    if (zonesAdded)
                    {
                        RaidGimmickCommon.RemoveZone(ctx, ZoneCurse);
                        RaidGimmickCommon.RemoveZone(ctx, ZoneShield);
                    }
                    RaidGimmickCommon.Evt(ctx.Nview, 0, 19, Vector3.zero, quiet ? 1f : 0f);
                }
            }
        }
    }

    internal sealed class RaidGimmickContext
    {
        internal BossPhaseController Owner;
        internal Character Boss;
        internal ZNetView Nview;
        internal Rift.Arena.ArenaLifecycleComponent Arena;
        internal Dictionary<string, object> Params;
        internal RaidGimmickConfig Cfg;
        internal string GimmickId;
        internal int GimmickIndex;
        public bool Success;
        public List<Character> Extras = new List<Character>();
        public List<Character> TempBodies = new List<Character>();
        // Set by RaidGimmickDirector: a late trigger on a non-hold slot, so WaitForSlot first lets
        // the running phase skill finish.
        internal bool MidSlot;
    }

#if false // repeat of RaidGimmickCommon.cs (older copy: WaitForSlot has no MidSlot wait)
    internal static class RaidGimmickCommon
    {
        internal const string LockId = "raid_gimmick";

        private const float PlainsLockWaitSeconds = 40f;

        private const float OtherTierGraceSeconds = 2f;

        internal static List<Player> ArenaPlayers(Character boss, Rift.Arena.ArenaLifecycleComponent arena)
        {
            return MistSkillCommon.ArenaPlayers(boss, arena, 80f);
        }

        internal static List<Player> ArenaPlayers(RaidGimmickContext ctx)
        {
            return ArenaPlayers(ctx.Boss, ctx.Arena);
        }

        /// <summary>
        /// Damage is a fraction of the player's current health and always leaves at least 1 HP.
        /// Example: 100 HP at 0.5 gives 50, 1 HP gives nothing. It is divided by the boss attack
        /// multiplier, presumably so that scaling does not inflate it.
        /// </summary>
        internal static void HitCurrentPercent(Character boss, ZNetView nview, Player p, float pct)
        {
            if (boss == null || p == null || p.IsDead()) return;
            if (!SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position)) return;
            float current = p.GetHealth();
            // current - 1 caps the hit so it cannot be lethal by itself before the multiplier
            // division.
            float amount = Mathf.Min(current * pct, current - 1f);
            if (amount <= 0f) return;
            // A multiplier below 1 is treated as 1, so this division can only shrink damage, never
            // raise it.
            amount /= Mathf.Max(1f, AttackMult(nview));
            SendHit(boss, nview, p, amount);
        }

        internal static void HitMaxPercent(Character boss, ZNetView nview, Player p, float pct)
        {
            if (boss == null || p == null || p.IsDead()) return;
            if (!SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position)) return;
            float amount = p.GetMaxHealth() * pct / Mathf.Max(1f, AttackMult(nview));
            if (amount <= 0f) return;
            SendHit(boss, nview, p, amount);
        }

        private static float AttackMult(ZNetView nview)
        {
            ZDO z = nview != null ? nview.GetZDO() : null;
            return z != null ? z.GetFloat("Rift_AtkMult", 1f) : 1f;
        }

        private static void SendHit(Character boss, ZNetView nview, Player p, float amount)
        {
            HitData hit = new HitData(amount);
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_point = p.transform.position;
            hit.SetAttacker(boss);
            p.Damage(hit);
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx",
                new object[] { p.transform.position + Vector3.up * 0.3f });
        }

        internal static void Kill(Character boss, ZNetView nview, Player p)
        {
            if (boss == null || p == null || p.IsDead()) return;
            if (!SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position)) return;
            // At least ten times max health, with a 99999 floor, so buffs or armour cannot let the
            // player survive; it cannot be dodged or blocked.
            float dmg = Mathf.Max(p.GetMaxHealth() * 10f, 99999f);
            HitData hit = new HitData(dmg);
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_point = p.transform.position;
            hit.SetAttacker(boss);
            p.Damage(hit);
        }

        internal static IEnumerator StaggerBoss(Character boss, float seconds)
        {
            return PlainsSkillCommon.StaggerBoss(boss, seconds);
        }

        internal static void Evt(ZNetView nview, int id, int type, Vector3 pos, float f)
        {
            nview.InvokeRPC(ZNetView.Everybody, "Rift_GimmickEvt", new object[] { id, type, pos, f });
        }

        internal static void Announce(RaidGimmickContext ctx, int keyIndex)
        {
            Evt(ctx.Nview, keyIndex, 2, ctx.Boss.transform.position, 0f);
        }

        internal static void Countdown(RaidGimmickContext ctx, float seconds, int captionKeyIndex = -1)
        {
            Evt(ctx.Nview, captionKeyIndex, 3, ctx.Boss.transform.position, seconds);
        }

        internal static IEnumerator ShoutName(RaidGimmickContext ctx, int gimmickIndex)
        {
            // The shout count is at least 1 so the interval division never divides by zero; the
            // shouts spread evenly over NameShoutSeconds.
            int count = Mathf.Max(1, ctx.Cfg.NameShoutCount);
            float interval = (float)ctx.Cfg.NameShoutSeconds / count;
            for (int i = 0; i < count; i++)
            {
                if (ctx.Boss == null || ctx.Boss.IsDead()) yield break;
                Evt(ctx.Nview, gimmickIndex, 1, ctx.Boss.transform.position, i);
                yield return new WaitForSeconds(interval);
            }
        }

        internal static void AddZone(RaidGimmickContext ctx, int zoneId, Vector3 center, float radius)
        {
            Evt(ctx.Nview, zoneId, 4, center, radius);
        }

        internal static void RemoveZone(RaidGimmickContext ctx, int zoneId)
        {
            Evt(ctx.Nview, zoneId, 5, Vector3.zero, 0f);
        }

        internal static void ClearZones(RaidGimmickContext ctx)
        {
            if (ctx.Nview != null && ctx.Nview.IsValid())
                Evt(ctx.Nview, -1, 5, Vector3.zero, 0f);
        }

        internal static void SendAbort(RaidGimmickContext ctx, int type, Vector3? pos = null)
        {
            if (ctx.Nview == null || !ctx.Nview.IsValid()) return;
            Vector3 center = pos ?? (ctx.Boss != null ? ctx.Boss.transform.position : Vector3.zero);
            Evt(ctx.Nview, -1, type, center, -1f);
        }

        internal static void Succeed(RaidGimmickContext ctx, float vulnSeconds, float vulnPercent)
        {
            PlainsSkillCommon.ApplyVuln(ctx.Nview, vulnSeconds, vulnPercent * 100.0);
            ctx.Success = true;
            Announce(ctx, 10);
        }

        /// <summary>
        /// Returns at endTime, or earlier as soon as keepGoing is false. Callers must recheck their
        /// condition after it, since both ends look alike.
        /// </summary>
        internal static IEnumerator WaitUntil(float endTime, System.Func<bool> keepGoing)
        {
            while (Time.time < endTime)
            {
                if (!keepGoing()) yield break;
                yield return null;
            }
        }

        internal sealed class RaidSlot
        {
            internal bool Got;

            internal bool UsesHazards;

            internal readonly PlainsHazardState.PhaseTicket Ticket = new PlainsHazardState.PhaseTicket();
        }

        internal static IEnumerator WaitForSlot(RaidGimmickContext ctx, RaidSlot slot)
        {
            slot.Got = false;
            slot.UsesHazards = false;
            // RaidActive is set before waiting. EndSlot must be called afterwards even when the
            // slot was not obtained, or the flag stays set.
            ctx.Owner.RaidActive = true;
            bool plains = ctx.Owner.Tier != null && ctx.Owner.Tier.TierId == "plains";
            if (plains)
            {
                slot.UsesHazards = true;
                yield return ctx.Owner.Hazards.AcquirePhase(ctx.Boss, LockId, null, PlainsLockWaitSeconds,
                    PlainsLockWaitSeconds, slot.Ticket);
                slot.Got = slot.Ticket.Got;
            }
            else
            {
                yield return new WaitForSeconds(OtherTierGraceSeconds);
                slot.Got = ctx.Boss != null && !ctx.Boss.IsDead();
            }
        }

        internal static void EndSlot(RaidGimmickContext ctx, RaidSlot slot)
        {
            // The plains hazard phase is only released when it was actually acquired.
            if (slot.UsesHazards && slot.Got) ctx.Owner.Hazards.EndPhase(LockId);
            slot.Got = false;
            if (ctx.Owner != null) ctx.Owner.RaidActive = false;
        }

        internal static Vector3 RandomPointInArena(Rift.Arena.ArenaLifecycleComponent arena, Character boss, float minFromBoss, float margin)
        {
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            // Without an arena, a 30 m radius around the boss is used; the usable radius never
            // drops below 1.
            float radius = Mathf.Max(1f, (arena != null ? arena.FloorRadius : 30f) - margin);
            Vector3 point = new Vector3(center.x, floorY, center.z);
            // Up to 30 tries for a point at least minFromBoss from the boss. If all fail, the last
            // clamped point is returned even if it is close to the boss.
            for (int i = 0; i < 30; i++)
            {
                Vector2 flat = Random.insideUnitCircle * radius;
                point = MountainSkillCommon.ClampInside(
                    new Vector3(center.x + flat.x, floorY, center.z + flat.y), center, radius);
                point.y = floorY;
                if (SwampSkillCommon.Horizontal(point, boss.transform.position) >= minFromBoss)
                    return point;
            }
            return point;
        }

        internal static Vector3 ClampInside(Rift.Arena.ArenaLifecycleComponent arena, Character boss, Vector3 pos, float margin)
        {
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            float radius = Mathf.Max(1f, (arena != null ? arena.FloorRadius : 30f) - margin);
            Vector3 cand = MountainSkillCommon.ClampInside(pos, center, radius);
            cand.y = PlainsSkillCommon.FloorY(arena, boss);
            return cand;
        }
    }
#endif
}
