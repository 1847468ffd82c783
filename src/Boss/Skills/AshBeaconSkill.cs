/*
 * Holds four pieces of the 4P boss fight. AshBeaconSkill places beacons near the boss and shields
 * it through a horn wind-up, then summons soldiers. Players then have a time limit to stand on
 * every beacon long enough to light it, which ends in a stagger or in punishment. AshBossLeash
 * roars and teleports a straying boss back to the arena centre, and AshBossRegen scales the boss's
 * natural regeneration time. AshBridgeBurnSkill breaks some bridges for a while and restores them;
 * each coroutine rechecks MistSkillCommon.CanRun after its waits and undoes its effects in finally
 * blocks.
 */
using System; using System.Collections; using System.Collections.Generic; using Rift.Arena; using Rift.Config; using UnityEngine;
namespace Rift.Boss.Skills
{
    /// <summary>4P beacon ignition. Δv5.17 / doc 06 §18.</summary>
    internal static class AshBeaconSkill
    {
        internal const string Id = "beacon_ignite";

        /// <summary>
        /// Exits with no effect unless the boss can run the skill, has a ZNetView and has at least
        /// one player in the arena. Every later exit, including the yield breaks inside the try,
        /// passes through the finally that clears the shield and sends the closing event.
        /// </summary>
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            var nview = boss.GetComponent<ZNetView>(); if (nview == null) yield break;
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count == 0) yield break;
            // Parameters come from the phase dictionary with the defaults shown; beaconCount is at
            // least 1.
            int beaconCount = Mathf.Max(1, RiftJson.GetInt(p, "beaconCount", 4));
            float beaconMin = (float)RiftJson.GetNum(p, "beaconMinDistance", 15), beaconMax = (float)RiftJson.GetNum(p, "beaconMaxDistance", 25), beaconSpacing = (float)RiftJson.GetNum(p, "beaconMinSpacing", 8);
            float occupyRadius = (float)RiftJson.GetNum(p, "occupyRadius", 2.5), hornSeconds = (float)RiftJson.GetNum(p, "hornSeconds", 8), limitSeconds = (float)RiftJson.GetNum(p, "limitSeconds", 20);
            float holdSeconds = (float)RiftJson.GetNum(p, "holdSeconds", 2), staggerSeconds = (float)RiftJson.GetNum(p, "staggerSeconds", 6), shieldMult = (float)RiftJson.GetNum(p, "shieldMult", 0.1), healSeconds = (float)RiftJson.GetNum(p, "healZoneSeconds", 12);
            double failDamage = RiftJson.GetNum(p, "failDamagePercent", 0.1), failHeal = RiftJson.GetNum(p, "failBossHealPercent", 0.006);
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));
            var center = AshSkillCommon.ArenaCenter(arena, boss); float floorY = MistLevel.BaseY(owner, arena, boss);
            var bp = boss.transform.position;
            // Placement uses its own System.Random seeded from UnityEngine.Random, with the arena
            // radius minus 4 passed as the outer limit; flat must hold at least beaconCount
            // points, which are lifted to floor height below.
            var flat = AshP1Math.BeaconPositionsNearBoss(new AshPoint(bp.x, bp.z), new AshPoint(center.x, center.z), beaconMin, beaconMax, beaconCount, beaconSpacing, AshSkillCommon.ArenaRadius(arena) - 4f, new System.Random(UnityEngine.Random.Range(1, int.MaxValue)));
            var beacons = new Vector3[beaconCount]; var lit = new bool[beaconCount]; for (int i = 0; i < beaconCount; i++) beacons[i] = new Vector3(flat[i].X, floorY, flat[i].Z);
            bool success = false;
            try
            {
                for (int i = 0; i < beaconCount; i++) AshSkillCommon.Evt(nview, i, 31, beacons[i], occupyRadius);
                // The shield is set before the horn and cleared after the occupation loop, then
                // cleared again in finally.
                AshSkillCommon.TauntLong(boss, "rift_taunt_ash_horn"); AshSkillCommon.Evt(nview, 0, 38, boss.transform.position, hornSeconds); AshSkillCommon.Banner(nview, AshSkillCommon.BannerBeacon, boss.transform.position); AshSkillCommon.SetShield(nview, shieldMult, 1);
                AshSkillCommon.Evt(nview, 0, 33, boss.transform.position, hornSeconds + limitSeconds + 6f);
                // EndCast runs even if the wait is abandoned, so the cast state is released on
                // every path.
                var ai = SwampSkillCommon.BeginCast(boss, animTrigger, false); try { yield return MistSkillCommon.Wait(boss, hornSeconds, stopAtHp); } finally { SwampSkillCommon.EndCast(ai); }
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                SummonSoldiers(boss, p, arenaCheckRadius);
                var hold = new AshP1Math.HoldTimer(); var occupied = new bool[beaconCount]; var wasOccupied = new bool[beaconCount]; var lastSent = new float[beaconCount];
                var flatBeacons = flat; float start = Time.time, last = start; int litCount = 0;
                // Polls every 0.1 s until limitSeconds pass or every beacon is lit; dt is the real
                // elapsed time, so a slow tick still feeds the hold timer its true interval.
                while (Time.time - start < limitSeconds && litCount < beaconCount)
                {
                    yield return new WaitForSeconds(0.1f);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    float now = Time.time, dt = now - last; last = now;
                    var players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius); int alive = players.Count;
                    // With no living players, ClearFlags resets all occupancy and reports zero, so
                    // the progress events below see each occupied beacon drop.
                    int occ = alive > 0 ? AshP1Math.Occupy(flatBeacons, lit, AshSkillCommon.Probes(players), occupyRadius, occupied) : ClearFlags(occupied);
                    // required depends on living players and on the beacons still unlit; hold.Step
                    // decides from occ, required, dt and holdSeconds whether ignition happens this
                    // tick.
                    int required = AshP1Math.RequiredOccupants(alive, beaconCount, beaconCount - litCount);
                    bool ignite = alive > 0 && hold.Step(occ, required, dt, holdSeconds);
                    float ratio = hold.Ratio(holdSeconds);
                    for (int i = 0; i < beaconCount; i++)
                    {
                        if (lit[i]) continue;
                        // A progress event goes out when a beacon's occupancy changes, and
                        // otherwise at most every 0.5 s while it stays occupied; it carries the
                        // hold ratio, or -1 when the beacon was just vacated.
                        if (occupied[i] != wasOccupied[i] || (occupied[i] && now - lastSent[i] >= 0.5f)) { AshSkillCommon.Evt(nview, i, 32, beacons[i], occupied[i] ? ratio : -1f); lastSent[i] = now; }
                        wasOccupied[i] = occupied[i];
                    }
                    if (!ignite) continue;
                    // Ignition lights every unlit beacon occupied at that moment, so several can
                    // light in one tick; lit beacons are skipped from then on.
                    for (int i = 0; i < beaconCount; i++) if (!lit[i] && occupied[i]) { lit[i] = true; litCount++; AshSkillCommon.Evt(nview, i, 36, beacons[i], 0f); }
                }
                // Success needs every beacon lit; a timeout with any beacon unlit takes the
                // failure branch.
                success = litCount >= beaconCount; AshSkillCommon.ClearShield(nview);
                if (success)
                {
                    AshSkillCommon.Evt(nview, 0, 34, boss.transform.position, 0f); AshSkillCommon.Banner(nview, AshSkillCommon.BannerBeaconSuccess, boss.transform.position);
                    for (int i = 0; i < beaconCount; i++) AshSkillCommon.Evt(nview, i, AshSkillCommon.EvHealZone, beacons[i], healSeconds);
                    yield return PlainsSkillCommon.StaggerBoss(boss, staggerSeconds);
                }
                else
                {
                    AshSkillCommon.Evt(nview, 0, 34, boss.transform.position, 1f); AshSkillCommon.Banner(nview, AshSkillCommon.BannerBeaconFail, boss.transform.position);
                    AshSkillCommon.Taunt(boss, "rift_taunt_ash_beacon_fail");
                    // On failure, each player in the arena is hit through HitFlat with failDamage,
                    // and the boss heals failHeal of its max health; the default 0.006 of 10000 is
                    // 60.
                    foreach (var player in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius)) BoneCycleCommon.HitFlat(boss, nview, player, failDamage);
                    if (failHeal > 0d && boss != null && !boss.IsDead()) boss.Heal(boss.GetMaxHealth() * (float)failHeal, true);
                }
            }
            finally { AshSkillCommon.ClearShield(nview); AshSkillCommon.Evt(nview, 0, 35, center, 0f); }
        }

        /// <summary>
        /// Resets every flag and returns 0, so the call can stand in for an occupancy count.
        /// </summary>
        private static int ClearFlags(bool[] flags)
        {
            for (int i = 0; i < flags.Length; i++) flags[i] = false;
            return 0;
        }

        private static void SummonSoldiers(Character boss, Dictionary<string, object> p, float arenaCheckRadius)
        {
            int players = ArenaPlayerCount.Get(boss, arenaCheckRadius);
            int room = Mathf.Max(0, RiftJson.GetInt(p, "summonMaxAlive", 14) - MistMilestoneSummon.CountAliveMinions(boss));
            int melee = Mathf.Max(0, RiftJson.GetInt(p, "meleePerPlayer", 1)) * players, archer = Mathf.Max(0, RiftJson.GetInt(p, "archerPerPlayer", 1)) * players, wanted = melee + archer;
            if (wanted <= 0 || room <= 0) return;
            // room is summonMaxAlive minus the minions still alive. When the wanted total exceeds
            // it, melee shrinks by integer division and archers take the rest: 4 players with one
            // of each want 8, and room 5 gives 2 melee and 3 archers.
            if (wanted > room) { melee = melee * room / wanted; archer = room - melee; }
            var mix = new List<MistMilestoneSummon.MixEntry> { new MistMilestoneSummon.MixEntry(RiftJson.GetStr(p, "meleePrefab", "Charred_Melee"), melee, 0f), new MistMilestoneSummon.MixEntry(RiftJson.GetStr(p, "archerPrefab", "Charred_Archer"), archer, 0f) };
            MistMilestoneSummon.SummonMix(boss, p, arenaCheckRadius, "ash_beacon", mix, 1f, 0);
        }
    }
    /// <summary>Fade-out return to the arena center.</summary>
    internal sealed class AshBossLeash
    {
        /// <summary>
        /// _next is the earliest Time.time at which an unforced check may act.
        /// </summary>
        private readonly float _radius; private readonly float _roar, _cooldown; private readonly string _trigger; private readonly ArenaLifecycleComponent _arena; private float _next;
        /// <summary>
        /// The radius is at least 1, and the roar time and cooldown are never negative.
        /// </summary>
        internal AshBossLeash(Dictionary<string, object> p, ArenaLifecycleComponent arena)
        { _radius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "bossLeashRadius", 24)); _roar = Mathf.Max(0f, (float)RiftJson.GetNum(p, "bossLeashRoarSeconds", 1)); _cooldown = Mathf.Max(0f, (float)RiftJson.GetNum(p, "bossLeashCooldown", 5)); _trigger = RiftJson.GetStr(p, "bossLeashAnimTrigger", "roar"); _arena = arena; }
        internal IEnumerator Check(BossPhaseController owner, Character boss, double stopAtHp, bool force = false)
        {
            // A forced check ignores the cooldown and acts whenever the boss is more than 1 unit
            // from the centre; otherwise it acts only beyond _radius.
            if (!force && Time.time < _next) yield break; if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            var center = AshSkillCommon.ArenaCenter(_arena, boss); var pos = boss.transform.position;
            // Distance is horizontal only, and nothing happens unless a living player is within 80
            // of the centre.
            float dist = Mathf.Sqrt((pos.x - center.x) * (pos.x - center.x) + (pos.z - center.z) * (pos.z - center.z)); if (dist <= (force ? 1f : _radius) || !AnyPlayerNear(center)) yield break;
            // The cooldown starts before the roar, so an interrupted roar still delays the next
            // check.
            _next = Time.time + _cooldown; Plugin.Log.LogInfo($"[Rift] 4P 보스 이탈: 거리 {dist:0.#} > {_radius:0.#}, 포효 후 중앙 복귀");
            BaseAI ai = null;
            try
            {
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_roar");
                ai = SwampSkillCommon.BeginCast(boss, AshRoarSkill.ResolveMotion(boss, _trigger), false);
                yield return MistSkillCommon.Wait(boss, _roar, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                // The teleport keeps the boss's current height and moves it only horizontally.
                MistBossGuard.TeleportTo(boss, new Vector3(center.x, boss.transform.position.y, center.z));
            }
            finally { SwampSkillCommon.EndCast(ai); }
        }
        /// <summary>
        /// Uses full 3D distance, unlike the horizontal leash distance.
        /// </summary>
        private static bool AnyPlayerNear(Vector3 center) { foreach (var player in Player.GetAllPlayers()) if (player != null && !player.IsDead() && Vector3.Distance(player.transform.position, center) <= 80f) return true; return false; }
    }
    /// <summary>4P natural regeneration multiplier. Δv5.23 / Phase 3-1.</summary>
    internal static class AshBossRegen
    {
        /// <summary>Δv5.23-1: 4P natural regen x bossRegenMultiplier(0.3).</summary>
        internal static void Apply(BossPhaseController owner, Character boss)
        {
            // Reads the ash_cycle_1 phase parameters and does nothing when they are empty or the
            // boss is null.
            var p = owner.PhaseParams("ash_cycle_1"); if (boss == null || p.Count == 0) return;
            float mult = Mathf.Clamp((float)RiftJson.GetNum(p, "bossRegenMultiplier", 0.3), 0.001f, 1f);
            // m_regenAllHPTime is the time to regenerate fully, so dividing by mult slows
            // regeneration: 0.3 turns 100 s into about 333 s. The 0.001 floor keeps the divisor
            // positive, and each call divides again.
            boss.m_regenAllHPTime /= mult;
            Plugin.Log.LogInfo($"[Rift] 페이더 자연 재생 x{mult:0.###}: 전체 회복 시간 {boss.m_regenAllHPTime:0}초");
        }
    }
    /// <summary>Phase 3-4: bridge burn. Doc 13 §18.</summary>
    internal static class AshBridgeBurnSkill
    {
        internal const string Id = "fader_bridge_burn";
        /// <summary>
        /// OnBridgeMargin pads the bridge areas when counting players on them; FootTolerance lets
        /// players slightly below island height still count as on the sand.
        /// </summary>
        private const float OnBridgeMargin = 0.25f, FootTolerance = 0.6f;
        internal static IEnumerator RunOnce(AshDeck deck, Dictionary<string, object> p, double stopAtHp)
        {
            var boss = deck.Boss; var nview = deck.NView; if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            float warnSeconds = (float)RiftJson.GetNum(p, "warnSeconds", 5), brokenSeconds = (float)RiftJson.GetNum(p, "brokenSeconds", 12), sinkSeconds = (float)RiftJson.GetNum(p, "sinkSeconds", 1.5);
            int maxBridges = Mathf.Max(1, RiftJson.GetInt(p, "maxBridges", 2)), minPlayers = Mathf.Max(1, RiftJson.GetInt(p, "twoBridgesFromPlayers", 3));
            var bridges = deck.BridgePieces(); if (bridges.Count == 0) yield break;
            var players = deck.Players(); if (players.Count == 0) yield break;
            var intact = new List<bool>(bridges.Count); int intactCount = 0;
            foreach (var b in bridges) { bool u = !b.Removed; intact.Add(u); if (u) intactCount++; }
            // At least one intact bridge always survives: with three intact and a wanted count of
            // 2 both burn, with two intact only one burns, and with one intact the skill exits.
            int count = Mathf.Min(AshP2Math.BridgeBurnCount(players.Count, maxBridges, minPlayers), intactCount - 1);
            if (count <= 0) yield break;
            var onSand = new List<Player>();                     // Δv5.29-2: 모래 위 플레이어만 세보고 다리를 태운다.
            foreach (var player in players) if (player.transform.position.y >= deck.IslandY - FootTolerance) onSand.Add(player);
            int[] occupied = AshP2Math.CountOnBridges(deck.BridgeRects(bridges), intact, AshSkillCommon.Probes(onSand), OnBridgeMargin);
            // occupied holds one count per bridge, with the intact flags passed in; PickBridges
            // returns indices into bridges.
            var picked = AshP2Math.PickBridges(occupied, count, new System.Random(UnityEngine.Random.Range(1, int.MaxValue)));
            if (picked.Count == 0) yield break;
            var broke = new List<int>();
            try
            {
                AshSkillCommon.TauntLong(boss, "rift_taunt_ash_bridge"); deck.Banner(AshDeck.BannerBridge);
                // Events are keyed by the bridge's rounded yaw and placed at the bridge centre at
                // island height.
                foreach (var idx in picked) AshSkillCommon.Evt(nview, Mathf.RoundToInt(bridges[idx].Yaw), 51, BridgeCenter(deck, bridges[idx]), warnSeconds);
                Plugin.Log.LogInfo($"[Rift] 다리 불태움: 지정 {string.Join(",", picked)} (인원 {players.Count}, 다리별 {string.Join("/", occupied)})");
                yield return MistSkillCommon.Wait(boss, warnSeconds, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                // Only bridges whose SetBridgeBroken call reports success go into broke, so
                // restoration touches only those.
                foreach (var idx in picked) if (deck.St.SetBridgeBroken(nview, idx, true, sinkSeconds)) { broke.Add(idx); AshSkillCommon.Evt(nview, Mathf.RoundToInt(bridges[idx].Yaw), 52, BridgeCenter(deck, bridges[idx]), brokenSeconds); }
                yield return MistSkillCommon.Wait(boss, brokenSeconds, stopAtHp);
            }
            finally
            {
                // Restoring a bridge needs a valid, owned ZNetView, but the closing event for
                // every picked bridge is sent regardless.
                bool valid = nview != null && nview.IsValid() && nview.IsOwner();
                foreach (var idx in picked) { if (valid && broke.Contains(idx)) deck.St.SetBridgeBroken(nview, idx, false, 1.5f); AshSkillCommon.Evt(nview, Mathf.RoundToInt(bridges[idx].Yaw), 53, BridgeCenter(deck, bridges[idx]), 0f); }
            }
        }
        private static Vector3 BridgeCenter(AshDeck deck, AscentPiece bridge) => new Vector3(bridge.X, deck.IslandY, bridge.Z);
    }
}
