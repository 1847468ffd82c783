using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class MeadowsTests
    {
        [Fact]
        public void FloorWaveAtThreeQuartersHitsAndKnocksThePlayerBack()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_Arena", "Rift_Eikthyr", 101000);
            float hp = f.Me.GetHealth();
            f.SetHp(0.74f);
            string log = f.Wait(6f, () => { f.Me.transform.position = f.Center + new Vector3(0f, 0f, -6f); }, heal: false);
            Vector3 before = f.Me.transform.position;
            log += f.Wait(3f, heal: false);
            string seen = string.Join(",", f.Seen);
            f.End();
            Assert.True(f.Me.GetHealth() < hp, log);
            Assert.True(seen.Length > 0, seen + log);
            Assert.True(Vector3.Distance(before, f.Me.transform.position) > 0.5f, seen + log);
        }
    }
}
