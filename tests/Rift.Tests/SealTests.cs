/*
 * Swamp duo fight test: with the two players kept on the two seals at every step, the shield must
 * break, the success line must be logged, and the boss's ZDO must get a vulnerability end time.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class SealTests
    {
        [Fact]
        public void BothPlayersOnTheSealsBreakTheShield()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaSwamp", "Rift_Bonemass", 105000, duo: true);
            string log = f.Wait(35f, () =>
            {
                GameObject a = GameObject.Find("Rift_Seal0"), b = GameObject.Find("Rift_Seal1");
                // The seals may not exist yet in the early steps, so the step does nothing until
                // both are found.
                if (a == null || b == null) return;
                f.Me.transform.position = a.transform.position;
                f.Mate.transform.position = b.transform.position;
            });
            long vuln = f.Boss.GetComponent<ZNetView>().GetZDO().GetLong("Rift_VulnUntil", 0L);
            f.End();
            Assert.Contains("Seals appeared!", log);
            Assert.Contains("쌍둥이 봉인 성공", log);
            // An absent key reads as 0, so any positive value shows that a vulnerable-until time
            // was written.
            Assert.True(vuln > 0L);
        }
    }
}
