using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class SwampTests
    {
        [Fact]
        public void PoisonJarRitualShieldsBonemassAndRaisesTheGiantJar()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaSwamp", "Rift_Bonemass", 103000);
            f.SetHp(0.79f);
            string log = f.Wait(25f);
            string seen = string.Join(",", f.Seen);
            f.End();
            Assert.Contains("shield of poison", log);
            Assert.Contains("Rift_GiantJar", seen + log);
            Assert.DoesNotContain("Exception", log);
        }
    }
}
