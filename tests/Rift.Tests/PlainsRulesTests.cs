/*
 * Pure unit tests of ChainsMath that need no game world. They cover the slot text round-trip and
 * the dropping of bad entries, how many players get chained, the beam damage amount, and the
 * summon order for mixed kinds.
 */
using System.Collections.Generic;
using Rift.Boss.Skills;
using Xunit;

namespace Rift.Tests
{
    public class PlainsRulesTests
    {
        [Fact]
        public void ChainSlotsSurviveTheZdoTextAndBadSlotsAreDropped()
        {
            var slots = new List<ChainSlot>
            {
                new ChainSlot { Slot = 0, PlayerId = 123456789012L, Ax = -1234, Ay = 50, Az = 7, Tx = 1, Tz = -2, EndMs = 9876543210L, State = 2 },
                new ChainSlot { Slot = 1, PlayerId = 5L, State = 0 },
            };
            string text = ChainsMath.Serialize(slots);
            // Two bad entries are appended: one with only three fields and one whose slot is not a
            // number. Both must be dropped, so the result equals the two original slots.
            List<ChainSlot> back = ChainsMath.Parse(text + ";1:2:3;x:1:1:1:1:1:1:1:1");
            Assert.Equal(slots, back);
            // Null serializes to an empty string, and an empty string parses to an empty list.
            Assert.Equal("", ChainsMath.Serialize(null));
            Assert.Empty(ChainsMath.Parse(""));
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 1)]
        [InlineData(2, 1)]
        [InlineData(3, 2)]
        [InlineData(4, 3)]
        [InlineData(9, 3)]
        public void ChainTargetsLeaveOnePlayerFree(int players, int targets)
        {
            // From the cases: 0 to 2 players give 1 target, 3 give 2, and 4 or 9 give 3, so the
            // count is capped at 3.
            Assert.Equal(targets, ChainsMath.TargetCount(players));
        }

        [Theory]
        [InlineData(1000f, 200f, 30f, false, 199f)]
        [InlineData(1000f, 200f, 30f, true, 300f)]
        [InlineData(1000f, 1f, 30f, false, 0f)]
        public void ChainBeamIsNonLethalUnlessAllowed(float max, float cur, float pct, bool lethal, float expected)
        {
            // 30% of 1000 is 300. Non-lethal clamps it to current health minus 1, giving 199 at
            // 200 health and 0 at 1 health. Lethal returns the full 300.
            Assert.Equal(expected, ChainsMath.BeamAmount(max, cur, pct, lethal), 3);
        }

        [Fact]
        public void MixedSummonsAlternateKinds()
        {
            // Counts 2, 2, 1 give 0,1,2,0,1, taking the kinds in turn while each has some left. A
            // negative count for kind 1 leaves only kind 0, repeated twice.
            Assert.Equal(new[] { 0, 1, 2, 0, 1 }, ChainsMath.WaveOrder(2, 2, 1));
            Assert.Equal(new[] { 0, 0 }, ChainsMath.WaveOrder(2, -1, 0));
        }
    }
}
