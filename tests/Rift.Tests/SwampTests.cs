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

        [Fact]
        public void SporeOrbsFlyAtAFarPlayerFromTheStart()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaSwamp", "Rift_Bonemass", 117000);
            string log = f.Wait(12f, () => f.Me.transform.position = f.Boss.transform.position + new Vector3(0f, 0f, -12f));
            string seen = string.Join(",", f.Seen);
            f.End();
            Assert.Contains("Rift_SporeOrb", seen);
            Assert.DoesNotContain("Exception", log);
        }
    }
}
