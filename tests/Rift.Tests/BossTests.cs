/*
 * Drives boss behaviour through a shared running world. Console commands spawn and hit bosses, and
 * the assertions read components, health, ZDO values and command output. Spawned finds the nearest
 * spawned component of a prefab. Remove destroys it and refills the local player's health, so the
 * next test starts at full. Each test that spawns works at its own x coordinate, so leftovers from
 * earlier tests stay out of range. The last three tests call the phase-pass and stun math directly
 * and need no world.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Rift.Boss;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>
    /// Tests in the world collection share one world and its local player, and xUnit runs tests of
    /// one collection one after another, so state carries from test to test.
    /// </summary>
    [Collection("world")]
    public class BossTests
    {
        /// <summary>
        /// Matches by name prefix because spawned clones carry a suffix after the prefab name. It
        /// orders by distance on the x–z plane only, so a boss that rose or fell still matches its
        /// spawn point. First throws when nothing matches.
        /// </summary>
        private static T Spawned<T>(string prefab, float x, float z) where T : Component =>
            Object.FindObjectsOfType<T>().Where(c => c.name.StartsWith(prefab))
                .OrderBy(c => Vector2.Distance(new Vector2(c.transform.position.x, c.transform.position.z), new Vector2(x, z))).First();

        private static void Remove(Component c)
        {
            ZNetScene.instance.Destroy(c.gameObject);
            Player me = Player.m_localPlayer;
            me.SetHealth(me.GetMaxHealth());
        }

        [Fact]
        public void BossClonesCarryControllerWithoutKeyOrDrops()
        {
            // Only prefabs are read here, so World.Get just makes sure the world and its ZNetScene
            // exist.
            World.Get();
            // Every boss clone must keep the phase controller while having an empty defeat global
            // key and an empty drop list.
            foreach (string name in new[] { "Rift_Eikthyr", "Rift_GDKing", "Rift_Bonemass", "Rift_Dragon", "Rift_GoblinKing", "Rift_SeekerQueen", "Rift_Fader" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Assert.NotNull(prefab);
                Assert.NotNull(prefab.GetComponent<BossPhaseController>());
                Assert.Equal("", prefab.GetComponent<Character>().m_defeatSetGlobalKey);
                Assert.Empty(prefab.GetComponent<CharacterDrop>().m_drops);
            }
            // The Goblin King clone's default items must be exactly the single nova entry.
            var items = ZNetScene.instance.GetPrefab("Rift_GoblinKing").GetComponent<Humanoid>().m_defaultItems.Select(i => i.name);
            Assert.Equal(new[] { "GoblinKing_Nova" }, items);
        }

        [Fact]
        public void CrossedThresholdFiresSkillOnEveryPeerAndPassAdvances()
        {
            World world = World.Get();
            // The health config lands on the boss's first guard tick, so the hit waits for it.
            world.Run("goto 1000 0 0", "spawn Rift_Eikthyr 1080 0 0", "wait 3");
            var boss = Spawned<Character>("Rift_Eikthyr", 1080, 0);
            // Counts the wave objects already present, so the assertion below detects only the new
            // one.
            int waves = Object.FindObjectsOfType<Transform>().Count(t => t.name == "Rift_ProceduralWave");
            // With the 500 max health implied by the assertion below, 130 damage leaves 370 (74%),
            // just under the 75% threshold.
            boss.Damage(new HitData(130f));
            world.Run("wait 1");
            // floor_wave at 75%: its warning RPC reached this peer and drew the wave.
            Assert.True(Object.FindObjectsOfType<Transform>().Count(t => t.name == "Rift_ProceduralWave") > waves);
            string said = world.Run("rift pass", "wait 1");
            Assert.Contains("Lowered the Meadows Rift boss to 67% HP.", said);
            // The goal of 2/3 of 500, about 333.3, is compared at zero decimal places, so the
            // health only has to match to the whole point.
            Assert.Equal(500f * 2f / 3f, boss.GetHealth(), 0);
            Remove(boss);
        }

        [Fact]
        public void FieldMonsterListedInSkillMobsGetsPhases()
        {
            World world = World.Get();
            string file = Path.Combine(world.ConfigPath, "Rift", "skillmobs.json");
            // The static _mobs field caches the parsed skill-mob list. Nulling it makes the next
            // lookup read the file written here.
            var cache = AccessTools.Field(AccessTools.TypeByName("Rift.Config.SkillMobConfig"), "_mobs");
            // Greyling gets two phases, floor_wave at 50% and blizzard at 40%. Greydwarf is left
            // out as the control.
            File.WriteAllText(file, "{\"mobs\":[{\"prefab\":\"Greyling\",\"phases\":[{\"hpThreshold\":0.5,\"skillId\":\"floor_wave\"},{\"hpThreshold\":0.4,\"skillId\":\"blizzard\"}]}]}");
            cache.SetValue(null, null);
            world.Run("goto 2000 0 0", "spawn Greyling 2000 0 40", "spawn Greydwarf 2000 0 -40");
            Assert.NotNull(Spawned<Character>("Greyling", 2000, 40).GetComponent<BossPhaseController>());
            Assert.NotNull(Spawned<Character>("Greyling", 2000, 40).GetComponent<Rift.Boss.Skills.FieldStage>());
            Assert.Null(Spawned<Character>("Greydwarf", 2000, -40).GetComponent<BossPhaseController>());
            // Writes an empty list back and clears the cache again, so later spawns in other tests
            // get no phases.
            File.WriteAllText(file, "{\"mobs\":[]}");
            cache.SetValue(null, null);
            Remove(Spawned<Character>("Greyling", 2000, 40));
            Remove(Spawned<Character>("Greydwarf", 2000, -40));
        }

        [Fact]
        public void PlayerOnTheBossIsThrownOffHurtAndSparedFallDamage()
        {
            World world = World.Get();
            Player me = Player.m_localPlayer;
            world.Run("goto 4000 0 0", "spawn Rift_GoblinKing 4000 0 80");
            // Waits up to 30 one-second steps for any arena respawn shield to end, since the
            // shield would block the hurt this test checks for.
            for (int i = 0; i < 30 && Rift.Session.ArenaRespawnInvulnerability.Active(me); i++) world.Run("wait 1");
            // A very low max air altitude reads as a long fall in progress. The check below shows
            // it was reset above -1000, which is how the thrown player is spared fall damage.
            me.m_maxAirAltitude = -10000f;
            string said = world.Run("goto 4000 2 80", "wait 1");
            Assert.Contains("Yagluth shakes you off his body!", said);
            // Being thrown must carry the player more than 2 m from the spot on the boss.
            Assert.True(Vector3.Distance(me.transform.position, new Vector3(4000f, 2f, 80f)) > 2f);
            Assert.True(me.GetHealth() < me.GetMaxHealth());
            Assert.True(me.m_maxAirAltitude > -1000f);
            Remove(Spawned<Character>("Rift_GoblinKing", 4000, 80));
        }

        [Fact]
        public void NovaIsCancelledWhileSuppressedAndSafeCircleBlocksDamage()
        {
            World world = World.Get();
            world.Run("goto 3000 0 0", "spawn Rift_GoblinKing 3080 0 0");
            var king = Spawned<Humanoid>("Rift_GoblinKing", 3080, 0);
            var ctrl = king.GetComponent<BossPhaseController>();
            // A 30 s lull suppresses the king, so StartAttack must refuse to start the nova.
            ctrl.Hazards.StartLull(30f);
            Assert.False(king.StartAttack(null, false));

            Player me = Player.m_localPlayer;
            // A rift entered by another test may still hold its respawn shield.
            for (int i = 0; i < 30 && Rift.Session.ArenaRespawnInvulnerability.Active(me); i++) world.Run("wait 1");
            // The circle is centred on the player. One hit inside it changes nothing, while the
            // same hit after stepping 10 m away lowers health.
            Rift.VFX.PlainsSafeCircleVFX.Show(ctrl, 0, me.transform.position, 5f, 3f);
            float before = me.GetHealth();
            me.Damage(new HitData(5f));
            Assert.Equal(before, me.GetHealth());
            world.Run("goto 3000 0 10");
            me.Damage(new HitData(5f));
            Assert.True(me.GetHealth() < before);
            Remove(king);
        }

        [Fact]
        public void EventRiftRunsRaidGimmickAtItsHpSlot()
        {
            World world = World.Get();
            string global = Path.Combine(world.ConfigPath, "Rift", "rift_global.json");
            string orig = File.ReadAllText(global);
            string said;
            try
            {
                // Strips the original JSON's closing brace and appends a raidGimmicks block that
                // needs one player and fixes the list to meteor_sacrifice. The finally block
                // restores the original text.
                File.WriteAllText(global, orig.TrimEnd().TrimEnd('}') + ",\"raidGimmicks\":{\"minPlayers\":1,\"mode\":\"fixed\",\"fixedList\":[\"meteor_sacrifice\"]}}");
                // Close is called before opening here and again at the end, so each run starts and
                // ends without this rift.
                DungeonTests.Close(world, 7000, "meadows", "Rift_Arena");
                world.Run("goto 7000 0 0", "riftopen meadows", "wait 2", "goto 7000 1 4", "wait 1");
                world.Run("wait 3", "spawn Rift_Eikthyr 7010 1001 4", "wait 3");
                said = world.Run("hit Rift_Eikthyr 130", "wait 15");
                // The event arena's mid slot first waits for a phase skill in progress to end.
                for (int i = 0; i < 4 && !said.Contains("희생의 운석 판정"); i++) said += world.Run("wait 5");
            }
            finally { File.WriteAllText(global, orig); }
            var boss = Spawned<Character>("Rift_Eikthyr", 7010, 4);
            Assert.Contains("Who will make the sacrifice!", said);
            Assert.Contains("희생의 운석 판정: 희생자 0명", said);
            // After the one gimmick has run, the gimmick index on the boss's ZDO has moved from 0
            // to 1.
            Assert.Equal(1, boss.GetComponent<ZNetView>().GetZDO().GetInt("Rift_GimmickIdx", 0));
            Remove(boss);
            DungeonTests.Close(world, 7000, "meadows", "Rift_Arena");
            world.Run("wait 4");
        }

        /// <summary>
        /// The expected goals match steps of a third of the span between the slots 1.0 and 0.5.
        /// From 0.9 the next step is 1.0 - 0.5/3 = 0.8333, which stays above the slot. From 0.6 the
        /// next step reaches the slot itself, so the goal is set 0.005 under it at 0.495 and counts
        /// as crossing.
        /// </summary>
        [Theory]
        [InlineData(0.9, 0.5, 0.8333, false)]   // three steps down to the next slot
        [InlineData(0.6, 0.5, 0.495, true)]     // last step crosses just under the slot
        public void PassStepsTowardAndAcrossTheNextThreshold(double hp, double slot, double goal, bool crosses)
        {
            Assert.True(PhasePassMath.Next(hp, new[] { slot, 1.0 }, out double g, out bool c));
            Assert.Equal(goal, g, 3);
            Assert.Equal(crosses, c);
        }

        [Fact]
        public void PassRefusesWhenNoThresholdRemainsBelow()
        {
            // At hp 0.1 no threshold in {0.5} lies below, so Next returns false. A goal of 0.495
            // is under the 0.5 threshold and starts a new act. A goal of 0.4 is still above 0.25
            // and does not.
            Assert.False(PhasePassMath.Next(0.1, new[] { 0.5 }, out _, out _));
            Assert.True(PhasePassMath.StartsNewAct(new[] { 0.5 }, 0.495));
            Assert.False(PhasePassMath.StartsNewAct(new[] { 0.25 }, 0.4));
        }

        [Fact]
        public void StunWindowsOnlyExtend()
        {
            // UntilFor gives now plus the seconds in milliseconds, 1000 + 4 × 1000 = 5000, unless
            // the current window already ends later, as 9000 does.
            Assert.Equal(5000L, BossStunMath.UntilFor(1000L, 4f, 2000L));
            Assert.Equal(9000L, BossStunMath.UntilFor(1000L, 4f, 9000L));
            Assert.Equal(2f, BossStunMath.Scale(4.4f));
        }
    }
}
