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
            string log = f.Log + f.Wait(12f);
            string seen = string.Join(",", f.Seen);
            f.End();
            Assert.Contains("Rift_IcePlatform", seen);
            Assert.Contains("The floor is freezing!", log);
            Assert.Contains("You are frozen!", log);
        }
    }
}
