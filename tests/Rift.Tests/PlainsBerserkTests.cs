/*
 * Drives the plains goblin-king fight through phase 1, then down to 34% health, and checks that
 * berserk runs its lava climb and then its chain summon. It reads the boss's ZDO flags and the
 * Rift_ objects seen within 80 m of the arena centre.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class PlainsBerserkTests
    {
        [Fact]
        public void BerserkAt35PercentRunsLavaClimbThenChains()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaPlains", "Rift_GoblinKing", 120000);
            // Phase 1 holds every lower slot until its frost jar is filled from the pools.
            f.Wait(40f, () =>
            {
                // Each step moves the player onto the nearest active frost pool within 60 m of the
                // centre, so the jar can be filled.
                GameObject pool = EngineLoop.AllGameObjects().Where(g => g.name == "Rift_FrostPool" && g.activeInHierarchy && Vector3.Distance(g.transform.position, f.Center) < 60f)
                    .OrderBy(g => Vector3.Distance(g.transform.position, f.Me.transform.position)).FirstOrDefault();
                if (pool != null) f.Me.transform.position = pool.transform.position;
            });
            // 79% lets phase 1 release, as PlainsTests checks. The later drop to 34% crosses the
            // 35% line named in the test.
            f.SetHp(0.79f);
            f.Wait(10f);
            f.SetHp(0.34f);
            var objs = new HashSet<string>();
            string log = "";
            // Up to 70 ten-second waits, 700 s in all, run until the log contains the marker
            // string. Every step records the name of each Rift_ object within 80 m of the centre.
            for (int i = 0; i < 70 && !log.Contains("구속 소환 1/"); i++)
                log += f.Wait(10f, () => { foreach (GameObject g in EngineLoop.AllGameObjects()) if (g != null && g.name.StartsWith("Rift_") && Vector3.Distance(g.transform.position, f.Center) < 80f) objs.Add(g.name); });
            ZDO z = f.Boss.GetComponent<ZNetView>().GetZDO();
            int berserk = z.GetInt("Rift_Berserk", 0);
            // Both keys are read with their defaults (0 and 1), so a berserk value of 1 and a
            // multiplier below 1 prove that the fight wrote them.
            float taken = z.GetFloat("Rift_TakenMult", 1f);
            f.End();
            Assert.Equal(1, berserk);
            Assert.True(taken < 1f);
            Assert.Contains("광폭화 사이클 1 시작", log);
            Assert.Contains("용암 오르기 시작", log);
            Assert.Contains("멸망의 구속 종료", log);
            Assert.Contains("Rift_BerserkAura", objs);
            Assert.Contains("Rift_LavaFlood", objs);
            Assert.Contains("Rift_LavaSummit", objs);
            Assert.Contains("Rift_ChainSkyFallback", objs);
            Assert.DoesNotContain("Exception", log);
        }
    }
}
