/*
 * Unit checks for the shared boss rules, with no fight running. Invuln records are round-tripped,
 * broken records are rejected, and the resume decision is tested. Hit clipping and the stepping
 * health floor are checked against fixed numbers. Wave tiers are parsed from a loose dictionary
 * and looked up by distance.
 */
using System.Collections.Generic;
using Rift.Boss.Skills;
using Xunit;
using S = Rift.Boss.Skills.InvulnBonusMath.Stage;

namespace Rift.Tests
{
    [Collection("world")]
    public class SharedRulesTests
    {
        [Fact]
        public void InvulnRecordRoundTrips()
        {
            // Six values go in, and the same six must come back. The same string then drives
            // Decide for a matching phase, a different phase and a disabled rule.
            string s = InvulnBonusMath.Serialize(3, S.Mid, 2, 120000L, 4500L, true);
            Assert.True(InvulnBonusMath.TryParse(s, out int phase, out S st, out int left, out long begin, out long elapsed, out bool skip));
            Assert.Equal((3, S.Mid, 2, 120000L, 4500L, true), (phase, st, left, begin, elapsed, skip));
            Assert.Equal(InvulnBonusMath.Decision.Resume, InvulnBonusMath.Decide(true, s, 3));
            // A record stored for phase 3 gives Fresh when phase 2 is asked for, so a stale record
            // is not resumed.
            Assert.Equal(InvulnBonusMath.Decision.Fresh, InvulnBonusMath.Decide(true, s, 2));
            Assert.Equal(InvulnBonusMath.Decision.Off, InvulnBonusMath.Decide(false, s, 3));
        }

        [Theory]
        [InlineData("")]
        [InlineData("1:1:1:0:0")]
        [InlineData("5:1:1:0:0:0")]
        [InlineData("1:0:1:0:0:0")]
        [InlineData("1:1:4:0:0:0")]
        [InlineData("1:1:1:-5:0:0")]
        [InlineData("1:1:1:0:0:2")]
        public void BrokenInvulnRecordsAreRejected(string s)
        {
            // Each string is either too short or holds a single value outside what the parser
            // accepts, so every case must fail.
            Assert.False(InvulnBonusMath.TryParse(s, out _, out _, out _, out _, out _, out _));
        }

        [Theory]
        [InlineData(600, 1000, 0.5, 400, 0.25)]
        [InlineData(600, 1000, 0.5, 50, 1.0)]
        [InlineData(500, 1000, 0.5, 50, 0.0)]
        [InlineData(600, 1000, 0.5, 0, 1.0)]
        public void HitsAreClippedAtTheHealthFloor(double hp, double max, double floor, double total, double scale)
        {
            // The expected scales fit the room above the floor divided by the hit. For example,
            // 600 − 0.5 × 1000 = 100 of room against a 400 hit gives 0.25. A hit that fits, or a
            // zero hit, gives 1.0, and no room gives 0.
            Assert.Equal(scale, InvulnBonusMath.ClipScale(hp, max, floor, total), 6);
        }

        [Theory]
        [InlineData(3, 2, 0.33, 1.0, 0.6675)]
        [InlineData(3, 3, 0.33, 1.0, 0.75)]
        [InlineData(3, 0, 0.33, 1.0, 0.0)]
        [InlineData(3, 1, 0.9, 1.0, 0.5)]
        [InlineData(3, 2, 0.33, 0.7, 0.6675)]
        [InlineData(3, 3, 0.33, 0.6, 0.6)]
        public void TheFloorStepsDownPerCastAndNeverAboveHealth(int casts, int left, double unlock, double hp, double floor)
        {
            // The floor runs from 0.75 toward 0.5. With 3 casts and 2 left at unlock 0.33, it is
            // 0.75 − 0.25 × 0.33 = 0.6675. With 0 left it is 0, and health below the floor (0.6)
            // caps it.
            Assert.Equal(floor, InvulnBonusMath.StepFloor(0.75, 0.5, casts, left, unlock, hp), 4);
        }

        [Fact]
        public void WaveTiersSortByDistanceAndTakeTheTierOverrides()
        {
            World.Get();
            var p = new Dictionary<string, object>
            {
                ["distanceDamageTiers"] = new List<object>
                {
                    new Dictionary<string, object> { ["damagePercent"] = 0.05 },
                    new Dictionary<string, object> { ["maxDistance"] = 20.0, ["damagePercent"] = 0.1 },
                    new Dictionary<string, object> { ["maxDistance"] = 10.0 },
                }
            };
            // The tiers are given out of order. The 10 tier has no percent of its own, so it takes
            // 0.3 from the tier config. The tier with no distance catches everything past 20.
            var tiers = WaveDamage.ParseTiers(p, 0.4, new Rift.Config.TierConfig { WaveDamagePercents = new[] { 0.3 } });
            Assert.Equal(0.3, WaveDamage.GetPercentForDistance(tiers, 10f));
            Assert.Equal(0.1, WaveDamage.GetPercentForDistance(tiers, 15f));
            Assert.Equal(0.05, WaveDamage.GetPercentForDistance(tiers, 999f));
            // No tiers and no config leave only the 0.4 default.
            Assert.Equal(0.4, WaveDamage.GetPercentForDistance(WaveDamage.ParseTiers(new Dictionary<string, object>(), 0.4, null), 5f));
        }
    }
}
