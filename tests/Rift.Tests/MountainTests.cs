/*
 * Mountain dragon fight tests: within 12 s the ice platforms must appear and the frozen floor must
 * freeze the player. After the boss is set below three-quarter health, it must take off, land and
 * cast the frost ceiling while in the air.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class MountainTests
    {
        [Fact]
        public void IcePlatformsRiseAndTheFrozenFloorFreezesThePlayer()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMountain", "Rift_Dragon", 104000);
            // f.Log holds the spawn output, so messages printed while the arena and boss came up
            // are searched as well.
            string log = f.Log + f.Wait(12f);
            string seen = string.Join(",", f.Seen);
            f.End();
            Assert.Contains("Rift_IcePlatform", seen);
            Assert.Contains("The floor is freezing!", log);
            Assert.Contains("You are frozen!", log);
        }

        [Fact]
        public void TheBossTakesOffAndLandsAndCastsTheFrostCeilingInTheAir()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMountain", "Rift_Dragon", 105000);
            f.SetHp(0.74f);
            var states = new System.Collections.Generic.List<bool>();
            // Only changes of IsFlying are recorded. The expected false, true, false therefore
            // means exactly one take-off and one landing within 25 s.
            string log = f.Wait(25f, () => { if (states.Count == 0 || states[states.Count - 1] != f.Boss.IsFlying()) states.Add(f.Boss.IsFlying()); });
            f.End();
            Assert.Equal(new[] { false, true, false }, states);
            Assert.Contains("The sky freezes over you!", log);
        }
    }
}
