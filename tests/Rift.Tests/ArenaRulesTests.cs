using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>Rules and error paths under the altar and arena jobs: altar refusals, daily limit, caps, arena shape and reach, boss bar layout.</summary>
    [Collection("world")]
    public class ArenaRulesTests
    {
        private readonly World _w = World.Get();
        private static Player Me => Player.m_localPlayer;

        private static List<(string, int)> Gates(string csv) => csv.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(p => (p.Split(':')[0], int.Parse(p.Split(':')[1]))).ToList();

        [Theory]
        [InlineData("A:20,B:35,C:50", "A", 0, 35, "B")]   // a broken gate is skipped, the lowest left applies
        [InlineData("A:0,B:35", "", 0, 35, "B")]           // max 0 is no gate
        [InlineData("A:20,B:35", "A,B", 0, 0, "")]         // all broken: no cap
        [InlineData("A:20,B:35,C:50", "", 35, 35, "B")]    // level at a gate still faces it
        [InlineData("A:20,B:35,C:50", "", 36, 50, "C")]    // level past a gate skips it
        public void LevelCapIsLowestUnbrokenGate(string gates, string broken, int level, int cap, string gate)
        {
            Assert.Equal(cap, Altar.LevelCapRules.Compute(Gates(gates), new HashSet<string>(broken.Split(',', System.StringSplitOptions.RemoveEmptyEntries)), level, out string applied));
            Assert.Equal(gate, applied);
        }

        [Theory]
        [InlineData(true, 20, 30, 25, false)]   // duo needs the max level
        [InlineData(false, 20, 30, 25, true)]   // solo needs only the min level
        [InlineData(false, 20, 30, 0, false)]   // unknown level never breaks through
        [InlineData(true, 20, 0, 0, true)]      // no cap is always broken
        public void BreakthroughRule(bool duo, int min, int max, int level, bool expected) =>
            Assert.Equal(expected, Altar.LevelCapRules.IsBreakthrough(duo, min, max, level));

        [Theory]
        [InlineData(false, 20f, 0f, 19f, 5f, 0f, true)]
        [InlineData(false, 20f, 0f, 19f, 8f, 0f, false)]
        [InlineData(false, 20f, 0f, 19f, 8f, 2f, true)]     // margin widens the circle
        [InlineData(true, 30f, 10f, 39f, 0f, 0f, true)]     // rect is measured from its own centre
        [InlineData(true, 30f, 10f, -21f, 0f, 0f, false)]
        public void ArenaShapeContains(bool rect, float half, float centerX, float x, float z, float margin, bool inside)
        {
            var shape = rect ? Arena.ArenaShape.Rect(half, 20f, new Vector2(centerX, 0f)) : Arena.ArenaShape.Circle(half);
            Assert.Equal(inside, shape.Contains(new Vector2(x, z), margin));
        }

        [Theory]
        [InlineData(60f, 1)]
        [InlineData(61f, 2)]
        [InlineData(260f, 5)]
        [InlineData(5000f, 6)]
        public void ArenaZoneRingsGrowWithRadiusUpToSix(float radius, int rings) =>
            Assert.Equal(rings, Arena.ArenaReach.RingsFor(radius));

        [Theory]
        [InlineData(40f, 260f, 280f)]   // wide arena widens the clearance check
        [InlineData(40f, 50f, 40f)]     // legacy reach keeps the config radius
        public void ClearanceRadiusOnlyWidensForWideArenas(float config, float reach, float expected) =>
            Assert.Equal(expected, Arena.ArenaReach.ClearanceRadius(config, reach, 50f, 20f));

        [Theory]
        [InlineData("Rift_Eikthyr(Clone)", 4)]
        [InlineData("Eikthyr(Clone)", 0)]
        public void BossBarSegmentsOnlyForRiftBosses(string name, int segments) =>
            Assert.Equal(segments, UI.BossBarLayout.Resolve(name)?.SegCount ?? 0);

        [Theory]
        [InlineData(null, true)]       // never used
        [InlineData("today", false)]   // used today, cooldown 1 day
        [InlineData("-1", true)]       // used yesterday
        [InlineData("+5", true)]       // a day after today is not trusted
        [InlineData("x", true)]        // unreadable record
        public void DailyLimitPerTier(string lastUse, bool allowed)
        {
            int today = EnvMan.instance.GetCurrentDay();
            Me.m_customData.Remove("RiftLastUseDay_rules");
            if (lastUse != null)
                Me.m_customData["RiftLastUseDay_rules"] = lastUse == "today" ? today.ToString() : lastUse == "x" ? "x" : (today + int.Parse(lastUse)).ToString();
            Assert.Equal(allowed, Session.RiftDailyLimit.CanUseToday(Me, "rules", false));
            Me.m_customData.Remove("RiftLastUseDay_rules");
        }

        [Fact]
        public void AltarRefusesDuoKeyWithoutPartnerAndKeepsIt()
        {
            string log = _w.Run("goto 31000 0 0", "spawn offeraltar_eikthyr 31000 0 3", "give Rift_Key_Meadows_2P", "use Rift_Key_Meadows_2P");
            Assert.Contains("The Duo key needs exactly one party member.", log);
            Assert.Equal(1, Me.GetInventory().CountItems("$rift_key_meadows_2p"));
            Me.GetInventory().RemoveItem("$rift_key_meadows_2p", 1);
        }

        [Fact]
        public void AltarRefusesSecondSoloRunTheSameDay()
        {
            Me.m_customData["RiftLastUseDay_meadows"] = EnvMan.instance.GetCurrentDay().ToString();
            string log = _w.Run("goto 32000 0 0", "spawn offeraltar_eikthyr 32000 0 3", "give Rift_Key_Meadows_1P", "use Rift_Key_Meadows_1P");
            Me.m_customData.Remove("RiftLastUseDay_meadows");
            Assert.Contains("You've already used this Rift today.", log);
            Assert.Equal(1, Me.GetInventory().CountItems("$rift_key_meadows_1p"));
            Me.GetInventory().RemoveItem("$rift_key_meadows_1p", 1);
        }

        [Fact]
        public void KeyOfAnotherTierOnThisAltarIsLeftToTheGame()
        {
            string log = _w.Run("goto 33000 0 0", "spawn offeraltar_gdking 33000 0 3", "give Rift_Key_Meadows_1P", "use Rift_Key_Meadows_1P");
            Assert.DoesNotContain("Rift Gateway opened.", log);
            Assert.Equal(1, Me.GetInventory().CountItems("$rift_key_meadows_1p"));
            Me.GetInventory().RemoveItem("$rift_key_meadows_1p", 1);
        }

        [Fact]
        public void SharedLivesStayWhenTheLowestIdMemberLeaves()
        {
            if (!Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Mate")) _w.Run("join Mate");
            Player mate = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Mate");
            _w.Run("goto 36000 0 0", "riftopen meadows", "wait 2", "goto 36000 1 4", "as Mate goto 36000 1 4", "wait 3");
            // The member with the smaller id keys the shared lives; it dies once and leaves.
            string As(string line) => mate.GetPlayerID() < Me.GetPlayerID() ? "as Mate " + line : line;
            long stays = System.Math.Max(mate.GetPlayerID(), Me.GetPlayerID());
            _w.Run(As("hurt 1000000"), "wait 12", As("key LeftAlt+X"));
            bool counted = Session.ArenaDeathState.TryGetDeathCount(stays, out int deaths);
            _w.Run("goto 36000 0 0", "riftclose meadows", "as Mate goto 36000 0 -20", "wait 8", "goto 0 0 0", "wait 1");
            Assert.True(counted);
            Assert.Equal(1, deaths);
        }

        [Fact]
        public void BuildingIsAllowedOutsideARift() =>
            Assert.Contains("place wood_floor: True", _w.Run("goto 34000 0 0", "place wood_floor 34002 0 2"));
    }
}
