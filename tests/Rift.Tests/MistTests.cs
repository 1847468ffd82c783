/*
 * Checks the Seeker Queen's mist fight in a shared world and, in MistRuleTests, the pure math
 * behind its egg fields and pattern drains. The world tests enter an ash arena through
 * AshArenaEntry or start a SharedFight. They drive the boss with passes, RPCs, saved ZDO keys or
 * directly started skill coroutines, then read the boss controller, ZDO values and scene objects.
 * The SharedFight tests copy what they need into locals and call End before any assertion, so a
 * failing check still closes the fight.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rift.Boss;
using Rift.Boss.Skills;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>
    /// Shares the world collection, so these tests run one at a time against the same player and
    /// world.
    /// </summary>
    [Collection("world")]
    public class MistFightTests
    {
        [Fact]
        public void SeekerQueenStartsMistCyclesAtTheirThresholds()
        {
            World world = World.Get();
            Vector3 c = AshArenaEntry.Enter(world, "Mistlands", "offeraltar_queen", 65500f);
            // Invariant culture keeps a dot as the decimal separator in the spawn command's
            // coordinates under any machine locale.
            string start = world.Run(string.Format(CultureInfo.InvariantCulture, "spawn Rift_SeekerQueen {0} {1} {2}", c.x, c.y, c.z), "wait 10");
            BossPhaseController boss = AshArenaEntry.Boss("Rift_SeekerQueen", c);
            Assert.Contains("[msg] The Queen of the Mist awakens", start);
            // Above 80% the queen runs no cycle yet (her bar's phase 0).
            Assert.Equal("", AshArenaEntry.Inv(boss));

            var outs = new List<string>();
            // Three passes collect their output into outs and bring health under 80%, the first
            // cycle threshold.
            AshArenaEntry.Pass(world, 3, outs);
            Assert.True(boss.GetComponent<Character>().GetHealthPercentage() < 0.8f);
            // mist_cycle opens its invulnerability window and calls its seekers.
            Assert.StartsWith("1:", AshArenaEntry.Inv(boss));
            // Seeker clones are matched by prefab name plus the opening of their suffix, and only
            // those within 60 m of the arena centre count.
            Assert.Contains(Character.GetAllCharacters(), ch => ch.name.StartsWith("Seeker(") && Vector3.Distance(ch.transform.position, c) < 60f);
            ZNetScene.instance.Destroy(boss.gameObject);
            world.Run("wait 1");
        }

        [Fact]
        public void MistEventsBuildViewsAndTheDealerZoneRaisesAttack()
        {
            World world = World.Get();
            world.Run("goto 67500 0 0", "spawn Rift_SeekerQueen 67500 0 30", "wait 1");
            BossPhaseController boss = AshArenaEntry.Boss("Rift_SeekerQueen", new Vector3(67500f, 0f, 30f));
            ZNetView nv = boss.GetComponent<ZNetView>();
            ZDO me = Player.m_localPlayer.GetComponent<ZNetView>().GetZDO();
            // Role zone 9: role 2 (dealer) for 30 s, on the player.
            nv.InvokeRPC(ZNetView.Everybody, "Rift_MistEvt", 9, 59, new Vector3(67500f, 0f, 0f), 2030f);
            // The wait lets the RPC, sent to every peer including this one, build its zone at the
            // given x.
            world.Run("wait 1");
            Assert.Contains(EngineLoop.AllGameObjects(), g => g.activeInHierarchy && g.name == "Rift_MistRoleZone" && Mathf.Abs(g.transform.position.x - 67500f) < 0.1f);
            // Standing inside the dealer zone writes an attack multiplier of 1.5 to the player's
            // own ZDO.
            Assert.Equal(1.5f, me.GetFloat("Rift_AtkMult", 1f));
            world.Run("goto 67520 0 0", "wait 1");
            // Reading with a default of 0 proves the key was written back to 1 after the player
            // stepped 20 m out, not merely left unset.
            Assert.Equal(1f, me.GetFloat("Rift_AtkMult", 0f));
            ZNetScene.instance.Destroy(boss.gameObject);
            world.Run("wait 1");
        }

        [Fact]
        public void TheWitchLightsTauntShowsItsTextOverTheBoss()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMistlands", "Rift_SeekerQueen", 137000);
            // 0.79 sits just under the 80% threshold, so the phase whose taunt is expected begins.
            f.SetHp(0.79f);
            var shown = new HashSet<string>();
            // The callback is polled during the 15 s wait and adds every banner head text it sees
            // to a set, so the taunt only has to show once.
            f.Wait(15f, () =>
            {
                GameObject head = EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == "Head" && g.transform.parent?.name == "RiftCenterBannerCanvas");
                if (head != null) shown.Add(head.GetComponent<UnityEngine.UI.Text>().text);
            });
            f.End();
            Assert.Contains("Lead my clouds into the lights of the mist and trap them, if you can!", shown);
        }

        [Fact]
        public void RoleSelectionResumedAfterItsWindowStillGivesThePartyRoles()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMistlands", "Rift_SeekerQueen", 139000, duo: true);
            BossPhaseController owner = f.Boss.GetComponent<BossPhaseController>();
            // A selection saved a minute ago: its 15 s window has passed when it is resumed.
            f.Boss.GetComponent<ZNetView>().GetZDO().Set(MistRolesSkill.KeyRoles, "v1|3|1|" + (PlainsSkillCommon.NowMs() - 60000) + "|0|");
            owner.StartCoroutine(MistRolesSkill.Run(owner, f.Boss, 0, 80f));
            string log = f.Wait(4f);
            // State 2, with both players' ids among the role keys, means the whole party received
            // roles.
            int state = owner.Roles.State;
            var ids = owner.Roles.Roles.Keys.ToList();
            f.End();
            Assert.Equal(2, state);
            Assert.Contains(f.Me.GetPlayerID(), ids);
            Assert.Contains(f.Mate.GetPlayerID(), ids);
            Assert.DoesNotContain("Exception", log);
        }

        [Fact]
        public void ARestoredDeckAscentRestartsItsLeashOnTheRebuiltDeck()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMistlands", "Rift_SeekerQueen", 141000);
            BossPhaseController owner = f.Boss.GetComponent<BossPhaseController>();
            ZDO zdo = f.Boss.GetComponent<ZNetView>().GetZDO();
            // A deck-stage ascent saved before a reload: the deck keeps its build time, rings and sectors.
            zdo.Set(MistAscentState.KeyState, MistAscentState.Deck);
            // After Resume the leash must be running again and sit 2 m inside the rebuilt deck's
            // outer edge.
            zdo.Set(MistAscentState.KeyDeck, PlainsSkillCommon.NowMs() + ":2:8");
            MistAscentSkill.Resume(owner, f.Boss, owner.PhaseParams("mist_ascent"), 80f);
            MistAscentState st = owner.Ascent;
            float leash = st.LeashRadius, outer = st.DeckOuter;
            bool running = st.LeashRunning;
            f.End();
            Assert.Equal(outer - 2f, leash);
            Assert.True(running);
        }

        [Fact]
        public void PhaseTwoWithoutInvulnerabilityOpensItsDemoOnTheFirstCycleWithPlayers()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMistlands", "Rift_SeekerQueen", 143000);
            BossPhaseController owner = f.Boss.GetComponent<BossPhaseController>();
            // With invulnerability and the ascent both off, the first cycle with players present
            // must still write a demo gate whose value starts with 2:.
            var p = new Dictionary<string, object> { ["invulnEnabled"] = false, ["useAscent"] = false };
            // StartSubRun hands back the running enumerator, so StopSubRun below can stop exactly
            // this run.
            IEnumerator run = owner.StartSubRun(MistCycle2Skill.Run(owner, f.Boss, p));
            f.Wait(2f);
            string demo = f.Boss.GetComponent<ZNetView>().GetZDO().GetString(MistDemoGate.ZdoKey, "");
            owner.StopSubRun(run);
            f.End();
            Assert.StartsWith("2:", demo);
        }

        [Fact]
        public void PhaseFourStoppedInTheHandedOverCollapseReleasesItsInvulnerabilityFloor()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMistlands", "Rift_SeekerQueen", 145000);
            BossPhaseController owner = f.Boss.GetComponent<BossPhaseController>();
            ZDO zdo = f.Boss.GetComponent<ZNetView>().GetZDO();
            // Phase 3 handed over an ascent on the upper ledge.
            owner.Ascent.State = MistAscentState.Upper;
            owner.Ascent.Center = f.Center;
            IEnumerator run = owner.StartSubRun(MistCycle4Skill.Run(owner, f.Boss, owner.PhaseParams("mist_cycle_4")));
            f.Wait(1f);
            // The floor is read once while the run holds it and again after StopSubRun. Above zero
            // first and zero after shows that stopping releases it.
            float held = zdo.GetFloat(InvulnBonusWindow.FloorKey, 0f);
            owner.StopSubRun(run);
            float left = zdo.GetFloat(InvulnBonusWindow.FloorKey, 0f);
            f.End();
            Assert.True(held > 0f);
            Assert.Equal(0f, left);
        }
    }

    /// <summary>
    /// Pure math, so this class needs no world and stays outside the world collection.
    /// </summary>
    public class MistRuleTests
    {
        /// <summary>
        /// Zero and one player both get the first count, 2. Two and three players get 3 and 5, and
        /// six players get the last value, 7.
        /// </summary>
        [Theory]
        [InlineData(0, 2)]
        [InlineData(1, 2)]
        [InlineData(2, 3)]
        [InlineData(3, 5)]
        [InlineData(6, 7)]
        public void EggCountFollowsThePartySize(int players, int want)
            => Assert.Equal(want, MistEggFieldMath.TargetCount(players, 2, 3, 5, 7));

        [Fact]
        public void EggSpotsKeepTheirSpacingAndStopWhenNoRoomIsLeft()
        {
            // A fixed seed makes the sampled spots identical on every run, so the exact count of 8
            // holds.
            var rng = new System.Random(5);
            var avoid = new List<EggSpot> { new EggSpot(10, 0) };
            // Samples 8 spots in a 20 m disc around the origin. As the loop checks, they stay at
            // least 3 m from the centre, 4 m from each other and 5 m from the avoided spot at (10,
            // 0).
            List<EggSpot> spots = MistEggFieldMath.Sample(0, 0, 20, 8, 4, 4, 3, avoid, 5, rng.NextDouble);
            Assert.Equal(8, spots.Count);
            foreach (EggSpot s in spots)
            {
                double r = System.Math.Sqrt(s.X * s.X + s.Z * s.Z);
                Assert.InRange(r, 3, 20);
                Assert.True(System.Math.Sqrt((s.X - 10) * (s.X - 10) + s.Z * s.Z) >= 5);
                Assert.All(spots.Where(o => !o.Equals(s)), o => Assert.True(System.Math.Sqrt((s.X - o.X) * (s.X - o.X) + (s.Z - o.Z) * (s.Z - o.Z)) >= 4));
            }
            // A 1 m disc holds one egg when they must be 3 m apart.
            Assert.Single(MistEggFieldMath.Sample(0, 0, 1, 5, 3, 3, 0, null, 0, rng.NextDouble));
            // A requested count of 0 yields no spots.
            Assert.Empty(MistEggFieldMath.Sample(0, 0, 20, 0, 3, 3, 0, null, 0, rng.NextDouble));
        }

        /// <summary>
        /// The span is 1000 - 600 = 400. Row one drains 10% of it, 40. Row two caps the total at
        /// 25%, 100, and 80 is already drained, leaving 20. Row three would reach 620 - 40 = 580,
        /// but health may not fall below 600 + 5, so it drains 15. Row four is already under 600,
        /// so it drains 0.
        /// </summary>
        [Theory]
        [InlineData(1000, 600, 0.10, 0.25, 0, 900, 0, 40)]     // the wanted share of the span
        [InlineData(1000, 600, 0.10, 0.25, 80, 900, 0, 20)]    // capped by what is already drained
        [InlineData(1000, 600, 0.10, 0.25, 0, 620, 5, 15)]     // never below end + margin
        [InlineData(1000, 600, 0.10, 0.25, 0, 590, 0, 0)]      // already under the end
        public void PatternDrainStaysInsideTheSpanCapAndHp(double start, double end, double pct, double cap, double done, double hp, double margin, double want)
            => Assert.Equal(want, MistPatternDrainMath.Amount(start, end, pct, cap, done, hp, margin), 6);

        [Fact]
        public void DrainTicksSumToTheTotal()
        {
            // Three ticks of 10/3 each add back up to 10 within 12 decimals. A count of 0 yields
            // one tick carrying the whole amount.
            double[] ticks = MistPatternDrainMath.Ticks(10, 3);
            Assert.Equal(3, ticks.Length);
            Assert.Equal(10.0, ticks.Sum(), 12);
            Assert.Equal(10.0 / 3, ticks[0], 12);
            Assert.Equal(new[] { 10.0 }, MistPatternDrainMath.Ticks(10, 0));
        }
    }
}
