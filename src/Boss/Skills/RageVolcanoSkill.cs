/*
 * Runs a boss skill on the owning client: the boss is pinned at an anchor point and made
 * invulnerable while casting, then a volcano body with health scaled from the boss's maximum is
 * spawned at the arena centre. A gauge fills as that body loses health, and the phase ends when
 * the body dies or the time limit passes. A timeout with a low gauge first hits every player on
 * the arena floor, after which the volcano explodes, the boss loses health and is stunned for
 * longer the fuller the gauge was. Run and the Harmony prefixes on Character.RPC_Damage share
 * static fields: Spawn sets the tracked body and boss view for the hit VFX, and Run arms
 * ImmuneBoss so the immune-hit flag can be raised and polled. The inner finally reverts
 * invulnerability, timers, VFX and spawns, and the outer finally clears the running flag.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 분노의 화산 몸체: 보스 최대 HP 비례 체력, 받는 피해 배율 적용, HUD 이름 지정.
    internal static class RageVolcanoBody
    {
        /// <summary>
        /// ZDO int flag set to 1 on spawned bodies; NamePatch reads it in Awake so any instance
        /// carrying it, not only the one Spawn returned, shows the HUD title.
        /// </summary>
        internal const string RageKey = "Rift_RageBody";
        /// <summary>
        /// Armed by Run only during the cast; ImmuneHitPatch raises ImmuneHit when this boss takes
        /// positive damage, and Run consumes and resets the flag each tick.
        /// </summary>
        internal static Character ImmuneBoss;
        internal static bool ImmuneHit;
        /// <summary>
        /// Only the most recent body from Spawn is tracked; a new Spawn replaces it together with
        /// HitBossView.
        /// </summary>
        private static Character HitBody;
        private static ZNetView HitBossView;
        /// <summary>
        /// Time.time before which hit events are suppressed, so with HitEvtInterval at most one VFX
        /// event goes out per 0.3 s.
        /// </summary>
        private static float _nextHitEvt;
        private const float HitEvtInterval = 0.3f;

        /// <summary>
        /// Health is the boss maximum times volcanoHpPercent / 100, at least 1; a boss with 10000
        /// max and the default 35 gives 3500. Returns null when the base body cannot be spawned.
        /// The boss's max health is read before any null check, so boss is needed non-null.
        /// </summary>
        internal static Character Spawn(Dictionary<string, object> p, Vector3 center, Character boss)
        {
            Character v = MiniVolcanoBody.Spawn(p, center);
            if (v == null) return null;
            float hp = Mathf.Max(1f, boss.GetMaxHealth() * (float)RiftJson.GetNum(p, "volcanoHpPercent", 35d) / 100f);
            v.SetMaxHealth(hp); v.SetHealth(hp);
            var cl = v.GetComponent<MiniVolcanoBody.BodyCleaner>();
            // A BodyCleaner on the body, when present, gets the same designed maximum.
            if (cl != null) cl.DesignMax = hp;
            v.m_name = RiftYagluthTexts.Get("rift_yag_hud_title");
            ZNetView nv = v.GetComponent<ZNetView>(); ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo != null)
            {
                // Taken-damage multiplier is stored clamped to zero or more, default 0.5.
                zdo.Set("Rift_TakenMult", Mathf.Max(0f, (float)RiftJson.GetNum(p, "damageTakenMult", 0.5d)));
                zdo.Set(RageKey, 1);
            }
            HitBody = v;
            HitBossView = boss != null ? boss.GetComponent<ZNetView>() : null;
            return v;
        }

        /// <summary>
        /// Makes three passes, 1.5 s, 3.5 s and 5.5 s after it starts, in a coroutine running
        /// beside Run. Each pass removes components named MonsterModifier, recomputes the design
        /// health from the boss's current maximum, and when the body's maximum is off by more than
        /// 1 rescales it while keeping the health fraction: max 5000 at health 4000 (0.8) with
        /// design 3500 becomes 3500 at 2800.
        /// </summary>
        internal static IEnumerator NormalizeAfterMods(Character body, Character boss, Dictionary<string, object> p)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                yield return new WaitForSeconds(pass == 0 ? 1.5f : 2f);
                if (body == null || boss == null || body.IsDead()) yield break;
                foreach (var mb in body.GetComponents<MonoBehaviour>())
                    if (mb != null && mb.GetType().Name == "MonsterModifier") Object.Destroy(mb);
                float design = Mathf.Max(1f, boss.GetMaxHealth() * (float)RiftJson.GetNum(p, "volcanoHpPercent", 35d) / 100f);
                float max = Mathf.Max(1f, body.GetMaxHealth());
                if (Mathf.Abs(max - design) > 1f)
                {
                    float ratio = Mathf.Clamp01(body.GetHealth() / max);
                    body.SetMaxHealth(design);
                    body.SetHealth(design * ratio);
                }
            }
        }

        /// <summary>화산 몸체 피격 → 보스 쪽 VFX 이벤트(0.3초 간격).</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class VolcanoHitEvtPatch
        {
            [HarmonyPriority(Priority.First)]
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Filters to the tracked body, then to the interval, then to a valid boss view and
                // positive total damage.
                if (HitBody == null || __instance != HitBody || hit == null) return;
                if (Time.time < _nextHitEvt) return;
                if (HitBossView == null || !HitBossView.IsValid() || hit.GetTotalDamage() <= 0f) return;
                // The next allowed time is set before sending, so hits within 0.3 s are dropped
                // rather than queued.
                _nextHitEvt = Time.time + HitEvtInterval;
                PlainsSkillCommon.Evt(HitBossView, 1, (int)RiftEventLog.PlainsVfxType.VolcanoRise, hit.m_point, 0f);
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class NamePatch
        {
            [HarmonyPriority(Priority.VeryLow)]
            [HarmonyPostfix]
            private static void Postfix(Character __instance)
            {
                // Runs for every Character; only those whose ZDO carries the rage flag are
                // renamed.
                ZNetView nv = __instance.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo != null && zdo.GetInt(RageKey, 0) == 1)
                    __instance.m_name = RiftYagluthTexts.Get("rift_yag_hud_title");
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ImmuneHitPatch
        {
            [HarmonyPriority(Priority.First)]
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (ImmuneBoss == null || __instance != ImmuneBoss || hit == null) return;
                // Only records that a damaging hit arrived; the hit itself is left unchanged, and
                // invulnerability is handled through the ZDO timestamp.
                if (hit.GetTotalDamage() > 0f) ImmuneHit = true;
            }
        }
    }

    /// <summary>분노의 화산(Rage Volcano) 스킬.</summary>
    internal static class RageVolcanoSkill
    {
        internal const string Id = "rage_volcano";
        internal const string GaugeKey = "Rift_RageGauge";
        internal const string EndTimeKey = "Rift_RageEndTime";
        private const float Tick = 0.2f;

        /// <summary>보스·네트뷰 소유권·아레나가 모두 유효한지.</summary>
        private static bool Alive(Character boss, ZNetView nview, ArenaLifecycleComponent arena)
        {
            // The boss must be alive, its view valid and owned by this client, and the arena not
            // destroyed; each loop in Run checks this and exits through the finally blocks when it
            // fails.
            return boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner()
                && arena != null && !arena.IsDestroyed;
        }

        /// <summary>보스가 중앙에서 distance 안쪽이면 같은 방향으로 distance만큼 떨어진 지점을 앵커로 쓴다.</summary>
        private static Vector3 AnchorPoint(Vector3 bossPos, Vector3 center, float distance)
        {
            // Works in the horizontal plane. Centre (0,0) with the boss at x 3, z 4 is 5 away,
            // inside 12, so the result is (0.6, 0.8) × 12 = x 7.2, z 9.6. A boss at the exact
            // centre is pushed along +x, and the boss's height is kept.
            Vector2 d = new Vector2(bossPos.x - center.x, bossPos.z - center.z);
            if (d.magnitude >= distance) return bossPos;
            d = d.sqrMagnitude > 0.0001f ? d.normalized * distance : Vector2.right * distance;
            return new Vector3(center.x + d.x, bossPos.y, center.z + d.y);
        }

        /// <summary>스킬이 건드리기 전의 무적을 돌려준다(이전값이 이미 지났으면 0).</summary>
        private static void RestoreInvuln(ZDO zdo, long prev)
        {
            // A previous timestamp still in the future is restored, so an invulnerability that
            // outlasts the cast is kept; an expired one becomes 0.
            zdo.Set("Rift_InvulnUntil", prev > PlainsSkillCommon.NowMs() ? prev : 0L);
        }

        private static void Shout(ZNetView nview, string textKey)
        {
            // Sends the text's index as the event value; an unknown key gives a negative index and
            // nothing is sent.
            int i = RiftYagluthTexts.IndexOf(textKey);
            if (i >= 0) PlainsSkillCommon.Evt(nview, i, (int)RiftEventLog.PlainsVfxType.BossShout, Vector3.zero, 0f);
        }

        /// <summary>마일스톤 값(0-1) → 해당 대사 키.</summary>
        private static string MilestoneKey(float milestone)
        {
            // Milestones are fractions, so 0.25, 0.5 and 0.75 round to 25, 50 and 75; any other
            // value returns null, Run shouts nothing, and that milestone is still consumed.
            switch (Mathf.RoundToInt(milestone * 100f))
            {
                case 25: return "rift_yag_gauge_25";
                case 50: return "rift_yag_gauge_50";
                case 75: return "rift_yag_gauge_75";
            }
            return null;
        }

        /// <summary>분노 폭발 — 아레나 안 같은 층의 플레이어 전원에게 최대 HP 비율 피해.</summary>
        private static void Wrath(Character boss, ZNetView nview, ArenaLifecycleComponent arena, double percent)
        {
            // percent is a fraction of each player's own maximum: 0.35 on a 200-health player
            // deals 70. Players count when they are within the floor radius plus 2 horizontally
            // and on the boss's level; the wrathRadius setting only sizes the VFX event in Run.
            // The hit cannot be dodged or blocked.
            if (percent <= 0) return;
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                if (SwampSkillCommon.Horizontal(pl.transform.position, arena.transform.position) > arena.FloorRadius + 2f) continue;
                if (!SwampSkillCommon.SameLevel(boss.transform.position, pl.transform.position)) continue;
                HitData blast = new HitData(pl.GetMaxHealth() * (float)percent) { m_dodgeable = false, m_blockable = false, m_point = pl.transform.position };
                blast.SetAttacker(boss);
                pl.Damage(blast);
                nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", pl.transform.position + Vector3.up * 0.3f);
            }
        }

        /// <summary>화산 폭발 — 보스 최대 HP 대상% (설정으로 최후의 일격 보호 선을 둔다).</summary>
        private static void ExplosionHit(Character boss, float percentOfMax, double stopAtHpPercent)
        {
            // percentOfMax is in percent while stopAtHpPercent is a 0–1 fraction. Damage is capped
            // so health stays above the floor: max 10000 at 3 gives 300, but at health 200 with no
            // stop line the floor is 1 and only 199 is removed. Health is set directly, so this
            // never kills.
            if (boss == null || boss.IsDead() || percentOfMax <= 0) return;
            float max = boss.GetMaxHealth();
            float floor = stopAtHpPercent > 0 ? max * (float)stopAtHpPercent + 1f : 1f;
            float dmg = Mathf.Min(max * percentOfMax / 100f, boss.GetHealth() - floor);
            if (dmg > 0) boss.SetHealth(boss.GetHealth() - dmg);
        }

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float castSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "castSeconds", 4d));
            float limit = Mathf.Max(1f, (float)RiftJson.GetNum(p, "limitSeconds", 120d));
            float stunMax = (float)RiftJson.GetNum(p, "stunMaxSeconds", 30d);
            // stunMin is clamped to at most stunMax so the stun interpolation never runs
            // backwards.
            float stunMin = Mathf.Min(stunMax, (float)RiftJson.GetNum(p, "stunMinSeconds", 20d));
            float wrathRatio = (float)RiftJson.GetNum(p, "wrathBelowRatio", 0.5d);
            float wrathStun = (float)RiftJson.GetNum(p, "wrathStunSeconds", 2d);
            float wrathRadius = (float)RiftJson.GetNum(p, "wrathRadius", 45d);
            double wrathPercent = RiftJson.GetNum(p, "wrathDamagePercent", 0.35d);
            float volcanoRadius = (float)RiftJson.GetNum(p, "volcanoRadius", 5d);
            float explosionPercent = (float)RiftJson.GetNum(p, "explosionDamagePercentOfBossMax", 3d);
            float anchorDistance = (float)RiftJson.GetNum(p, "bossAnchorDistance", 12d);
            float warnLast = (float)RiftJson.GetNum(p, "warnLastSeconds", 10d);
            double stopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0d);
            float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40d);

            var milestones = new List<float>();
            // Only numeric entries are kept, sorted ascending so the gauge loop can walk them with
            // a single index.
            foreach (object o in RiftJson.GetArr(p, "milestones"))
                if (o is double) milestones.Add((float)(double)o);
            milestones.Sort();

            // Skips when the boss's health fraction is already at or below the stop line, and on
            // clients that do not own the boss.
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAt) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) yield break;

            PlainsHazardState hz = owner.Hazards;
            // The outer finally clears this flag whether the phase was never acquired, ended early
            // or completed.
            hz.SetPhaseSkillRunning(Id, true);
            try
            {
                var ticket = new PlainsHazardState.PhaseTicket();
                // Waits up to phaseWait seconds for the phase; ticket.Got reports whether it was
                // granted.
                yield return hz.AcquirePhase(boss, Id, "", phaseWait, 0f, ticket);
                if (!ticket.Got) yield break;

                // 티켓 획득 중 죽었을 수 있다(긴 phaseWait). 죽은 보스로 화산 몸체를 만들지 않는다.
                if (boss == null || boss.IsDead()) { hz.EndPhase(Id); yield break; }
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                if (arena == null) { Plugin.Log.LogWarning("[Rift] rage_volcano: 아레나를 찾지 못해 건너뜀"); hz.EndPhase(Id); yield break; }
                ZDO zdo = nview.GetZDO();
                // These record what has actually been applied, so the inner finally undoes only
                // those parts.
                bool invulnSet = false, chargingSet = false;
                long invulnPrev = 0;
                Character volcano = null;
                RageVolcanoSpawns keeper = null;

                try
                {
                    float floorY = PlainsSkillCommon.FloorY(arena, boss);
                    Vector3 center = new Vector3(arena.transform.position.x, floorY, arena.transform.position.z);
                    // Marks the hazards busy for the longest possible run (cast, limit, maximum
                    // stun, wrath stun) plus 15 s; the finally resets it to now.
                    hz.BusyUntil = Time.time + castSeconds + limit + stunMax + wrathStun + 15f;
                    Vector3 keepPoint = AnchorPoint(boss.transform.position, center, anchorDistance);

                    // ── 시전: 앵커에 고정, 무적, 피격 시 알림(4초에 1회).
                    PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.RageCharge, keepPoint, castSeconds);
                    Shout(nview, "rift_yag_charge_start");
                    invulnPrev = zdo.GetLong("Rift_InvulnUntil", 0L);
                    // Invulnerable until cast end plus 0.5 s, in milliseconds, but never earlier
                    // than an existing later timestamp.
                    zdo.Set("Rift_InvulnUntil", System.Math.Max(invulnPrev, PlainsSkillCommon.NowMs() + (long)((castSeconds + 0.5f) * 1000)));
                    invulnSet = true;
                    // Cleared before arming so a flag left from an earlier hit is not announced.
                    RageVolcanoBody.ImmuneHit = false;
                    RageVolcanoBody.ImmuneBoss = boss;
                    float noticeCatchUp = 0f;
                    float chargeEnd = Time.time + castSeconds;
                    while (Time.time < chargeEnd)
                    {
                        if (!Alive(boss, nview, arena)) yield break;
                        // Every flagged hit is consumed, but the notice is shouted at most once
                        // per 4 s.
                        if (RageVolcanoBody.ImmuneHit)
                        {
                            RageVolcanoBody.ImmuneHit = false;
                            if (Time.time >= noticeCatchUp)
                            {
                                noticeCatchUp = Time.time + 4f;
                                Shout(nview, "rift_yag_immune_hit");
                            }
                        }
                        // Each iteration pins the boss at the anchor for one 0.2 s tick.
                        yield return BossAnchor.Hold(owner, boss, keepPoint, Tick, "pin", 0.5f);
                    }
                    // Normal end of the cast restores invulnerability here and clears invulnSet so
                    // the finally does not restore it again.
                    if (invulnSet) RestoreInvuln(zdo, invulnPrev);
                    invulnSet = false;
                    RageVolcanoBody.ImmuneBoss = null;
                    PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.RageChargeEnd, boss.transform.position, 0f);

                    // ── 화산 등장: 아레나 중앙에 몸체와 소환 관리자.
                    if (!Alive(boss, nview, arena)) yield break;
                    // Spawn also makes hits on this body send rise VFX events through the boss's
                    // view.
                    volcano = RageVolcanoBody.Spawn(p, center, boss);
                    if (volcano == null) { Plugin.Log.LogWarning("[Rift] rage_volcano: 화산 몸체를 만들지 못해 중단"); yield break; }
                    owner.StartCoroutine(RageVolcanoBody.NormalizeAfterMods(volcano, boss, p));
                    keeper = new RageVolcanoSpawns(p, nview, arena, center);
                    PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.VolcanoRise, center, volcanoRadius);
                    Shout(nview, "rift_yag_volcano_rise");

                    // ── 게이지: 화산 체력이 깎인 비율만큼 차오르고, 화산이 죽거나 제한 시간이 지나면 끝난다.
                    zdo.Set(GaugeKey, 0f);
                    // The end time uses network time for other clients, while the local deadline
                    // below uses Time.time.
                    zdo.Set(EndTimeKey, (float)(ZNet.instance.GetTimeSeconds() + limit));
                    PlainsSkillCommon.Evt(nview, 1, (int)RiftEventLog.PlainsVfxType.VolcanoGauge, Vector3.zero, limit);
                    chargingSet = true;
                    float deadline = Time.time + limit;
                    float nextAnchorRefresh = Time.time + 5f;
                    float gauge = 0f;
                    int nextMilestone = 0;
                    bool warnedLast = false;
                    bool timedOut = false;
                    while (true)
                    {
                        if (!Alive(boss, nview, arena)) yield break;

                        // 화산이 사라지거나 죽으면 게이지는 가득 찬 것으로 본다.
                        if (volcano == null || volcano.IsDead()) { gauge = 1f; break; }
                        // Gauge is the fraction of health removed: 3500 max at 1400 health gives
                        // 0.6.
                        gauge = Mathf.Clamp01(1f - volcano.GetHealth() / Mathf.Max(1f, volcano.GetMaxHealth()));
                        zdo.Set(GaugeKey, gauge);
                        // A loop, so several milestones crossed in one tick are all shouted in
                        // ascending order.
                        while (nextMilestone < milestones.Count && gauge >= milestones[nextMilestone])
                        {
                            string key = MilestoneKey(milestones[nextMilestone]);
                            if (key != null) Shout(nview, key);
                            nextMilestone++;
                        }

                        // Warns once when the remaining time first drops to warnLast seconds or
                        // less.
                        if (!warnedLast && deadline - Time.time <= warnLast) { warnedLast = true; Shout(nview, "rift_yag_remain"); }
                        if (Time.time >= deadline) { timedOut = true; break; }

                        keeper.Tick();
                        // Every 5 s the spawn keeper is told to keep chasing.
                        if (Time.time >= nextAnchorRefresh) { nextAnchorRefresh = Time.time + 5f; keeper.KeepChasing(); }
                        yield return BossAnchor.Hold(owner, boss, keepPoint, Tick, "pin", 0.5f);
                    }
                    // Final gauge is published and the end time and gauge VFX are cleared;
                    // chargingSet is reset so the finally does not send the clear again.
                    zdo.Set(GaugeKey, gauge);
                    zdo.Set(EndTimeKey, 0f);
                    PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.VolcanoGauge, Vector3.zero, 0f);
                    chargingSet = false;

                    // ── 분노의 폭발: 시간 초과이고 게이지가 기준 미만이면 아레나 안 플레이어에게 최대 HP 비율 피해 후 대기.
                    if (timedOut && gauge < wrathRatio)
                    {
                        PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.WrathWave, boss.transform.position, wrathRadius);
                        Shout(nview, "rift_yag_wrath");
                        Wrath(boss, nview, arena, wrathPercent);
                        PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.LocalStun, Vector3.zero, wrathStun);
                        // Waits the stun plus 0.3 s before checking the boss again.
                        yield return new WaitForSeconds(wrathStun + 0.3f);
                        if (!Alive(boss, nview, arena)) yield break;
                    }

                    // ── 화산 폭발: 소환물과 몸체 제거, 보스 피해, 게이지에 비례한 기절.
                    PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.VolcanoExplode, center, volcanoRadius);
                    Shout(nview, timedOut ? "rift_yag_timeout_blast" : "rift_yag_success");
                    keeper.DestroyAll();
                    if (volcano != null && !volcano.IsDead()) ArenaLifecycleComponent.DestroyNet(volcano.GetComponent<ZNetView>());
                    // Nulled so the finally does not try to destroy the body again.
                    volcano = null;
                    ExplosionHit(boss, explosionPercent, stopAt);

                    // Scales linearly with the gauge: min 20, max 30 and gauge 0.6 give 26 s.
                    float stunSec = stunMin + (stunMax - stunMin) * Mathf.Clamp01(gauge);
                    PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.BossStun, boss.transform.position, stunSec);
                    yield return PlainsSkillCommon.StaggerBoss(boss, stunSec);
                    if (boss != null && nview != null && nview.IsValid())
                        PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.BossStunEnd, boss.transform.position, 0f);
                }
                finally
                {
                    // 정리: 패치용 static을 풀고, 무적·타이머·VFX 상태와 소환물을 되돌린다.
                    RageVolcanoBody.ImmuneBoss = null;
                    RageVolcanoBody.ImmuneHit = false;
                    // ZDO cleanup and the closing VFX events need the boss and a valid view; spawn
                    // removal and phase release run regardless.
                    bool valid = boss != null && nview != null && nview.IsValid();
                    if (valid && zdo != null)
                    {
                        // Reached only when the cast loop was left early, since a normal cast end
                        // has already cleared invulnSet.
                        if (invulnSet) RestoreInvuln(zdo, invulnPrev);
                        zdo.Set(EndTimeKey, 0f);
                        if (invulnSet) PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.RageChargeEnd, boss.transform.position, 0f);
                        if (chargingSet) PlainsSkillCommon.Evt(nview, 0, (int)RiftEventLog.PlainsVfxType.VolcanoGauge, Vector3.zero, 0f);
                    }
                    if (keeper != null) keeper.DestroyAll();
                    if (volcano != null && !volcano.IsDead()) ArenaLifecycleComponent.DestroyNet(volcano.GetComponent<ZNetView>());
                    // Releases the busy window at once and ends the phase, including on every
                    // early yield break after the ticket was granted.
                    hz.BusyUntil = Time.time;
                    hz.EndPhase(Id);
                }
            }
            finally
            {
                // Runs even when no phase ticket was obtained.
                hz.SetPhaseSkillRunning(Id, false);
            }
        }
    }
}
