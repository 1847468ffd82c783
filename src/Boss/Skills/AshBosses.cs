/*
 * Runs two boss skills as coroutines on the peer that owns the boss, plus a polling loop over
 * landed meteors. The eclipse run publishes its sanctuary radius in the boss ZDO, blocks the holy
 * zone and sweeps minions during the cast. It then brands players in timed waves whose spots burst
 * and leave searing patches, and finally blasts every player standing outside the sanctuary; the
 * outcome sets how long the boss staggers. Ember fall places warning marks each round, waits,
 * damages players under them and appends the landed meteors to a shared AshMeteorState.
 * TickMeteors reads that same list to expire meteors or detonate them on touch.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshEclipseSkill
    {
        /// <summary>
        /// MaskKey is declared but never read in this class; RadiusKey holds the sanctuary radius,
        /// and a positive value means an eclipse is in progress.
        /// </summary>
        internal const string Id = "fader_eclipse", MaskKey = "Rift_AshEclipseMask", RadiusKey = "Rift_AshEclipseR";
        /// <summary>
        /// Event codes passed to AshSkillCommon.Evt: each phase of one eclipse run sends its own
        /// code.
        /// </summary>
        internal const int EvStart = 190, EvMark = 191, EvLock = 192, EvBurst = 193, EvBlast = 194, EvResult = 195, EvClear = 196;
        /// <summary>
        /// Each brand gets its own block of event ids: player i of brand k uses k * 64 + i, so
        /// brand 2, player 3 is 131. Capping Players at 64 keeps the blocks from overlapping.
        /// </summary>
        private const int IdsPerBrand = 64;
        /// <summary>
        /// Returns 0 for a null ZDO or an unset key, so any positive result means a radius is still
        /// stored.
        /// </summary>
        internal static float Kept(ZDO zdo) => zdo != null ? zdo.GetFloat(RadiusKey, 0f) : 0f;
        internal static void Reset(ZNetView nview)
        {
            // Only the owner may write the ZDO, and it only acts when a radius is still kept, so
            // repeated calls send the clear event at most once.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || Kept(nview.GetZDO()) <= 0f) return;
            nview.GetZDO().Set(RadiusKey, 0f); AshHolyBlock.Set(nview, 0L);
            AshSkillCommon.Evt(nview, 0, EvClear, nview.transform.position, 0f);
        }
        /// <summary>
        /// Players and Spots are parallel lists, where Spots[i] is the last known position of
        /// Players[i]. The flags advance from Spawned to Locked to Burst, and a brand that has
        /// burst is skipped for the rest of the run.
        /// </summary>
        private sealed class Brand
        {
            internal bool Spawned, Locked, Burst;
            internal readonly List<Player> Players = new List<Player>();
            internal readonly List<Vector3> Spots = new List<Vector3>();
        }
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp, AshBossLeash leash, AshRubbleField rubble)
        {
            // The boss must be able to run, this peer must own a valid ZDO, and at least one
            // player must be in the arena; otherwise the skill ends at once with no side effects.
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>(); ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || !nview.IsOwner()) yield break;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count == 0) yield break;

            float cast = Mathf.Max(0f, (float)RiftJson.GetNum(p, "eclipseCastSeconds", 2.5));
            // The blast time is counted from t0 and the channel is at least 1 s, so the defaults
            // put it at 2.5 + 10 = 12.5 s.
            float blastAt = cast + Mathf.Max(1f, (float)RiftJson.GetNum(p, "eclipseChannelSeconds", 10));
            // A count of 0 is allowed: the run then skips straight to the blast check with no
            // brands.
            int brandCount = Mathf.Clamp(RiftJson.GetInt(p, "eclipseBrandCount", 3), 0, 8);
            float first = (float)RiftJson.GetNum(p, "eclipseBrandFirstSeconds", 3);
            float interval = (float)RiftJson.GetNum(p, "eclipseBrandIntervalSeconds", 3);
            float track = (float)RiftJson.GetNum(p, "eclipseBrandTrackSeconds", 1.5);
            float lockSeconds = (float)RiftJson.GetNum(p, "eclipseBrandLockSeconds", 1);
            float brandRadius = (float)RiftJson.GetNum(p, "eclipseBrandRadius", 2.5);
            double brandDamage = RiftJson.GetNum(p, "eclipseBrandDamagePercent", 0.12);
            double searTick = RiftJson.GetNum(p, "eclipseSearTickPercent", 0.05);
            float searInterval = Mathf.Max(.2f, (float)RiftJson.GetNum(p, "eclipseSearTickInterval", 1));
            float searLinger = Mathf.Max(0f, (float)RiftJson.GetNum(p, "eclipseSearLingerSeconds", 2));
            double blastDamage = RiftJson.GetNum(p, "eclipseDamagePercent", 0.65);
            float heightRange = (float)RiftJson.GetNum(p, "eclipseHeightRange", 2.5);
            float rubbleHeight = (float)RiftJson.GetNum(p, "eclipseRubbleHeight", 0.8);
            float staggerSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "eclipseStaggerSeconds", 30));
            float failStaggerSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "eclipseFailStaggerSeconds", 20));
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));
            Vector3 center = AshSkillCommon.ArenaCenter(arena, boss), floorCenter = new Vector3(center.x, MistLevel.BaseY(owner, arena, boss), center.z);
            // The sanctuary radius comes from the current holy-zone stage's kept radius, together
            // with a configured minimum.
            float sanct = AshP4Math.EclipseSanctuaryRadius(AshHolyZoneSkill.KeptRadius(owner, AshHolyZoneSkill.Stage(nview)), (float)RiftJson.GetNum(p, "eclipseSanctuaryMinRadius", 6));

            List<Brand> brands = new List<Brand>(brandCount); for (int k = 0; k < brandCount; k++) brands.Add(new Brand());
            List<AshPoint> patches = new List<AshPoint>();
            // The loop polls every 0.1 s, so every stage change and sear tick lands on that
            // granularity.
            var wait = new WaitForSeconds(0.1f);
            float nextSear = 0f;
            // These are declared outside the try so the finally block can undo the cast, the
            // minion sweep and the ZDO state however the run ends.
            BaseAI baseAI = null; bool completed = false; Coroutine sweep = null;
            try
            {
                zdo.Set(RadiusKey, sanct);
                // The holy block deadline is set 5 s past the planned blast: with the defaults,
                // NowMs + (12.5 + 5) * 1000 = NowMs + 17500 ms.
                AshHolyBlock.Set(nview, PlainsSkillCommon.NowMs() + (long)((blastAt + 5f) * 1000f));
                sweep = owner.StartCoroutine(AshHolyZoneSkill.SweepMinions(boss, nview, arena, "일식"));
                float t0 = Time.time;
                Plugin.Log.LogInfo($"[Rift] 일식: 시작, 성역 반경 {sanct:0.#}, 아레나 중심 ({center.x:0.#}, {center.z:0.#})");
                AshSkillCommon.Evt(nview, 0, EvStart, floorCenter, sanct);
                AshSkillCommon.Banner(nview, AshSkillCommon.BannerEclipse, boss.transform.position);
                yield return leash.Check(owner, boss, stopAtHp, true);
                // The leash check yields, so ownership and the boss state have to be checked again
                // before the cast starts.
                if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid() || !nview.IsOwner()) yield break;
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_eclipse");
                baseAI = SwampSkillCommon.BeginCast(boss, animTrigger, false);
                while (Time.time - t0 < blastAt)
                {
                    yield return wait;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid() || !nview.IsOwner()) yield break;
                    float t = Time.time - t0;
                    List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                    for (int k = 0; k < brandCount; k++)
                    {
                        Brand b = brands[k];
                        // Brand k starts at first + k * interval, which is 3, 6 and 9 s for the
                        // defaults with three brands.
                        float start = first + k * interval;
                        int stage = AshP4Math.EclipseBrandStage(t, start, track, lockSeconds);
                        // Stage 0 means this brand's window has not begun yet.
                        if (stage == 0 || b.Burst) continue;
                        // Players are captured once, on the first pass with a nonzero stage.
                        // Anyone entering the arena later is never branded by this brand, and at
                        // most 64 are captured.
                        if (!b.Spawned) { b.Spawned = true; foreach (Player pl in players) { if (b.Players.Count >= IdsPerBrand) break; b.Players.Add(pl); b.Spots.Add(pl.transform.position); } }
                        if (!b.Locked)
                        {
                            bool lockNow = stage >= 2;
                            for (int i = 0; i < b.Players.Count; i++)
                            {
                                Player pl = b.Players[i];
                                // A spot follows its player until the lock; a destroyed or dead
                                // player leaves the spot at its last recorded position.
                                if (pl != null && !pl.IsDead()) b.Spots[i] = pl.transform.position;
                                // The last argument is the time left until start + track + lock.
                                // For brand 0 at t = 3.5 with the defaults, that is 3 + 1.5 + 1 −
                                // 3.5 = 2 s.
                                AshSkillCommon.Evt(nview, k * IdsPerBrand + i, lockNow ? EvLock : EvMark, b.Spots[i], start + track + lockSeconds - t);
                            }
                            // Locked is set only after the loop, so the lock event goes out on
                            // exactly one pass: the first one where the stage is 2 or higher.
                            b.Locked = lockNow;
                        }
                        if (stage != 3) continue;
                        b.Burst = true;
                        List<AshPoint> spots = new List<AshPoint>(b.Spots.Count);
                        for (int i = 0; i < b.Spots.Count; i++) { spots.Add(new AshPoint(b.Spots[i].x, b.Spots[i].z)); AshSkillCommon.Evt(nview, k * IdsPerBrand + i, EvBurst, b.Spots[i], brandRadius); }
                        // Damage scales with how many of this brand's spots cover the player. Two
                        // overlapping spots at 0.12 give 0.24, and this check has no height test.
                        foreach (Player pl in players) { int covered = AshP4Math.EclipseCover(spots, pl.transform.position.x, pl.transform.position.z, brandRadius); if (covered > 0) BoneCycleCommon.HitFlat(boss, nview, pl, covered * brandDamage); }
                        // When the first patch appears, the first sear tick is pushed one interval
                        // later, so the burst and a sear never land together.
                        if (patches.Count == 0) nextSear = Time.time + searInterval;
                        // Patches only accumulate during a run, and every burst spot keeps searing
                        // until the linger ends.
                        patches.AddRange(spots);
                    }
                    if (patches.Count > 0 && Time.time >= nextSear)
                    {
                        nextSear = Time.time + searInterval;
                        Sear(boss, nview, players, patches, brandRadius, floorCenter.y, heightRange, searTick);
                    }
                }
                List<Player> alive = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                List<Player> exposed = new List<Player>();
                foreach (Player pl in alive)
                {
                    Vector3 pos = pl.transform.position;
                    bool onRubble = rubble != null && AshP4Math.EclipseOnRubble(rubble.Pieces, pos.x, pos.z);
                    // Exposure is decided from horizontal distance to the arena center, height
                    // above the floor and whether the player stands on rubble, with the rubble
                    // height allowance also passed in.
                    if (AshP4Math.EclipseExposed(SwampSkillCommon.Horizontal(pos, center), pos.y, floorCenter.y, sanct, onRubble, heightRange, rubbleHeight)) exposed.Add(pl);
                }
                // An empty arena counts as a failure, since success needs at least one player
                // present and none exposed.
                bool success = alive.Count > 0 && exposed.Count == 0;
                AshSkillCommon.Evt(nview, 0, EvBlast, floorCenter, sanct);
                foreach (Player pl in exposed) BoneCycleCommon.HitFlat(boss, nview, pl, blastDamage);
                AshSkillCommon.Evt(nview, 0, EvResult, floorCenter, success ? 0f : 1f);
                AshSkillCommon.Banner(nview, success ? AshSkillCommon.BannerEclipseOk : AshSkillCommon.BannerEclipseFail, boss.transform.position);
                Plugin.Log.LogInfo($"[Rift] 일식: 폭발, {(success ? "성공" : "실패")}, 생존 {alive.Count}명, 노출 {exposed.Count}명");
                SwampSkillCommon.EndCast(baseAI); baseAI = null;
                // The minion sweep and the holy block end at the blast, not after the stagger;
                // clearing sweep also tells the finally block the block was already released.
                owner.StopCoroutine(sweep); sweep = null; AshHolyBlock.Set(nview, 0L);
                float seconds = success ? staggerSeconds : failStaggerSeconds;
                Coroutine stagger = owner.StartCoroutine(PlainsSkillCommon.StaggerBoss(boss, seconds));
                float blast = Time.time;
                // The post-blast loop lasts for the longer of the sear linger and the stagger. On
                // success with the defaults that is max(2, 30) = 30 s, but patches only sear
                // during the first 2 s.
                float end = blast + Mathf.Max(searLinger, seconds);
                while (Time.time < end)
                {
                    yield return wait;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid() || !nview.IsOwner()) yield break;
                    if (patches.Count > 0 && Time.time - blast < searLinger && Time.time >= nextSear)
                    {
                        nextSear = Time.time + searInterval;
                        Sear(boss, nview, MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius), patches, brandRadius, floorCenter.y, heightRange, searTick);
                    }
                }
                // This waits for the stagger coroutine to finish before the run counts as
                // completed.
                yield return stagger;
                completed = true;
            }
            finally
            {
                // This runs on normal completion, on yield break and when the coroutine is
                // stopped; baseAI is null if the cast never began or was already ended after the
                // blast.
                SwampSkillCommon.EndCast(baseAI);
                if (owner != null && sweep != null) owner.StopCoroutine(sweep);
                bool dead = boss == null || boss.IsDead();
                if (nview != null && nview.IsValid())
                {
                    // A non-null sweep means the run stopped before the blast, so the holy block
                    // must be released here.
                    if (nview.IsOwner()) { zdo.Set(RadiusKey, 0f); if (sweep != null) AshHolyBlock.Set(nview, 0L); }
                    // The clear event is also sent when the boss is dead, even if this peer no
                    // longer owns it.
                    if (nview.IsOwner() || dead) AshSkillCommon.Evt(nview, 0, EvClear, floorCenter, 0f);
                }
                Plugin.Log.LogInfo($"[Rift] 일식: 종료({(completed ? "정상" : "중단")})");
            }
        }
        /// <summary>
        /// Each qualifying player takes the percent once per tick, however many patches overlap.
        /// Only players within heightRange of the floor are hit.
        /// </summary>
        private static void Sear(Character boss, ZNetView nview, List<Player> players, List<AshPoint> patches, float radius, float floorY, float heightRange, double percent)
        {
            foreach (Player pl in players)
            {
                Vector3 pos = pl.transform.position;
                if (Mathf.Abs(pos.y - floorY) <= heightRange && AshP4Math.EclipseCover(patches, pos.x, pos.z, radius) > 0)
                    BoneCycleCommon.HitFlat(boss, nview, pl, percent);
            }
        }
    }

    /// Phase 1 meteors that have landed.
    internal sealed class AshMeteorState
    {
        /// <summary>
        /// LandedAt is a Time.time value that TickMeteors compares against for arming and expiry.
        /// </summary>
        internal sealed class Meteor { internal int Id; internal Vector3 Pos; internal float LandedAt; }
        internal readonly List<Meteor> Items = new List<Meteor>();
        internal void Add(int id, Vector3 pos, float landedAt) => Items.Add(new Meteor { Id = id, Pos = pos, LandedAt = landedAt });
        /// <summary>
        /// The centers are flattened to XZ points so new marks can keep their spacing from meteors
        /// still on the field.
        /// </summary>
        internal List<AshPoint> Centers() { var r = new List<AshPoint>(Items.Count); foreach (Meteor m in Items) r.Add(new AshPoint(m.Pos.x, m.Pos.z)); return r; }
        internal void Clear() => Items.Clear();
    }

    internal static class AshEmberFallSkill
    {
        internal const string Id = "ash_ember_fall";
        /// <summary>
        /// This flag is static, so the short-placement warning is logged once per process, not once
        /// per run.
        /// </summary>
        private static bool _warnedShort;
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string,object> p, float arenaCheckRadius, double stopAtHp, AshMeteorState meteors)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;
            int rounds = Mathf.Max(1, RiftJson.GetInt(p, "rounds", 3));
            int meteorsBase = RiftJson.GetInt(p, "meteorsBase", 6);
            int meteorsPerPlayer = RiftJson.GetInt(p, "meteorsPerPlayer", 2);
            int meteorsMax = RiftJson.GetInt(p, "meteorsMax", 16);
            int footPerPlayer = Mathf.Max(0, RiftJson.GetInt(p, "footMarksPerPlayer", 1));
            float markRadius = (float)RiftJson.GetNum(p, "markRadius", 3.5);
            float minSpacing = (float)RiftJson.GetNum(p, "markMinSpacing", 8);
            float limitRadius = (float)RiftJson.GetNum(p, "arenaLimitRadius", 50);
            float warnStart = (float)RiftJson.GetNum(p, "warningSeconds", 2.4);
            float warnEnd = (float)RiftJson.GetNum(p, "warningSecondsEnd", 1.6);
            float fallSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "fallSeconds", 0.5));
            float roundGap = (float)RiftJson.GetNum(p, "roundGap", 1.5);
            float castSeconds = (float)RiftJson.GetNum(p, "castSeconds", 1.2);
            double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.12);
            int maxFields = Mathf.Max(1, RiftJson.GetInt(p, "maxFields", 40));
            string animTrigger = RiftJson.GetStr(p, "animTriggerName", "");
            System.Random rng = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
            AshSkillCommon.Taunt(boss, "rift_taunt_ash_ember");
            AshSkillCommon.Banner(nview, AshSkillCommon.BannerEmber, boss.transform.position);
            animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, animTrigger);
            BaseAI baseAI = SwampSkillCommon.BeginCast(boss, animTrigger, false);
            // The finally ends the cast animation even if the wait is cut short or the coroutine
            // is stopped.
            try { yield return MistSkillCommon.Wait(boss, castSeconds, stopAtHp); }
            finally { SwampSkillCommon.EndCast(baseAI); }
            int idle = 0;
            for (int round = 0; round < rounds; round++)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                // With no players present, the same round is retried every 0.5 s. idle is never
                // reset, so 121 empty checks across the whole skill (about 60 s) end it.
                if (players.Count == 0) { if (++idle > 120) break; yield return new WaitForSeconds(0.5f); round--; continue; }
                float floorY = MistLevel.BaseY(owner, arena, boss);
                Vector3 center = AshSkillCommon.ArenaCenter(arena, boss);
                // The mark radius is subtracted so a whole mark circle stays inside the limit: an
                // arena radius of 60 with a cap of 50 and 3.5 gives 46.5.
                float limit = Mathf.Min(AshSkillCommon.ArenaRadius(arena), limitRadius) - markRadius;
                int wanted = AshP1Math.MeteorCount(meteorsBase, meteorsPerPlayer, players.Count, meteorsMax);
                // At most players × footPerPlayer of the marks are placed from the players' probe
                // positions. Existing meteor centers are passed in so new marks keep their spacing
                // from them.
                List<AshPoint> pts = AshP1Math.PlaceMarksStrict(rng, AshSkillCommon.Probes(players), wanted, players.Count * footPerPlayer, new AshPoint(center.x, center.z), limit, minSpacing, meteors.Centers(), 80);
                if (pts.Count < wanted && !_warnedShort) { _warnedShort = true; Plugin.Log.LogWarning($"[Rift] ash_ember_fall: 간격 {minSpacing}m를 지키는 자리가 모자라 운석 {wanted}개 중 {pts.Count}개만 놓습니다(남은 운석 {meteors.Items.Count}개)"); }
                // If nothing could be placed, the round still counts as spent after the gap.
                if (pts.Count == 0) { yield return MistSkillCommon.Wait(boss, roundGap, stopAtHp); continue; }
                // The warning time shrinks linearly over the rounds: with 3 rounds it is 2.4, 2.0
                // and 1.6 s, and a single round uses warnEnd.
                float warn = Mathf.Lerp(warnStart, warnEnd, rounds <= 1 ? 1f : round / (float)(rounds - 1));
                Vector3[] marks = new Vector3[pts.Count]; int[] ids = new int[pts.Count];
                // Each mark gets a fresh id, and the same id follows it through the fall, into
                // AshMeteorState and onto its removal event.
                for (int i = 0; i < pts.Count; i++) { marks[i] = new Vector3(pts[i].X, floorY, pts[i].Z); ids[i] = MistSkillCommon.NextId(); AshSkillCommon.Evt(nview, ids[i], 11, marks[i], warn); }
                yield return MistSkillCommon.Wait(boss, warn, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                for (int i = 0; i < marks.Length; i++) AshSkillCommon.Evt(nview, ids[i], 12, marks[i], fallSeconds);
                yield return MistSkillCommon.Wait(boss, fallSeconds, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                foreach (Player player in Player.GetAllPlayers())
                {
                    // All same-level players are checked here, not only the arena list used for
                    // placement.
                    if (player == null || player.IsDead() || !SwampSkillCommon.SameLevel(boss.transform.position, player.transform.position)) continue;
                    // The break makes one landing hit a player at most once, even under
                    // overlapping marks.
                    foreach (Vector3 pt in marks) if (SwampSkillCommon.Horizontal(player.transform.position, pt) <= markRadius) { BoneCycleCommon.HitFlat(boss, nview, player, damagePercent); break; }
                }
                // Landed meteors are appended in time order, so Items[0] is always the oldest.
                float now = Time.time; for (int i = 0; i < marks.Length; i++) meteors.Add(ids[i], marks[i], now);
                int overflow = AshP1Math.FieldOverflow(meteors.Items.Count, maxFields);
                // The oldest meteors are removed first, as many as FieldOverflow reports, and each
                // removal sends event 96 with its id.
                for (int i = 0; i < overflow; i++) { AshSkillCommon.Evt(nview, meteors.Items[0].Id, 96, meteors.Items[0].Pos, 0f); meteors.Items.RemoveAt(0); }
                yield return MistSkillCommon.Wait(boss, roundGap, stopAtHp);
            }
        }
        /// Ticks landed meteors: expired ones despawn, armed ones touched by a player
        /// blow up, hitting every player in the blast.
        internal static IEnumerator TickMeteors(BossPhaseController owner, Character boss, Dictionary<string,object> p, AshMeteorState meteors)
        {
            float arm = (float)RiftJson.GetNum(p, "armSeconds", 1.5), touch = (float)RiftJson.GetNum(p, "touchRadius", 3.5), blast = (float)RiftJson.GetNum(p, "explosionRadius", 8);
            double percent = RiftJson.GetNum(p, "explosionDamagePercent", 0.15);
            float life = (float)RiftJson.GetNum(p, "meteorLifeSeconds", 25);
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            var wait = new WaitForSeconds(0.2f);
            // The loop stops when the boss dies or this peer loses ownership, and any meteors
            // still listed are left in place.
            while (boss != null && !boss.IsDead() && nview != null && nview.IsOwner())
            {
                float now = Time.time;
                List<AshMeteorState.Meteor> items = meteors.Items;
                // i advances only when a meteor is kept, because RemoveAt shifts the next item
                // into slot i.
                for (int i = 0; i < items.Count;)
                {
                    AshMeteorState.Meteor m = items[i];
                    if (AshP1Math.IsExpired(now, m.LandedAt, life)) { AshSkillCommon.Evt(nview, m.Id, 96, m.Pos, 0f); items.RemoveAt(i); continue; }
                    // A meteor detonates only once it is armed and some living, same-level player
                    // is within the touch radius; the blast then hits everyone inside the
                    // explosion radius, including players who never touched it.
                    if (AshP1Math.IsArmed(now, m.LandedAt, arm) && AnyTouching(boss, m.Pos, touch))
                    {
                        foreach (Player player in Player.GetAllPlayers()) if (Alive(boss, player) && AshP1Math.InBlast(SwampSkillCommon.Horizontal(player.transform.position, m.Pos), blast)) BoneCycleCommon.HitFlat(boss, nview, player, percent);
                        AshSkillCommon.Evt(nview, m.Id, 98, m.Pos, blast); items.RemoveAt(i); continue;
                    }
                    i++;
                }
                yield return wait;
            }
        }
        /// <summary>
        /// Living players on the boss's level count here, whether or not they are inside the arena.
        /// </summary>
        private static bool Alive(Character boss, Player player) => player != null && !player.IsDead() && SwampSkillCommon.SameLevel(boss.transform.position, player.transform.position);
        private static bool AnyTouching(Character boss, Vector3 pos, float touch) { foreach (Player pl in Player.GetAllPlayers()) if (Alive(boss, pl) && AshP1Math.Touched(SwampSkillCommon.Horizontal(pl.transform.position, pos), touch)) return true; return false; }
    }
}
