/*
 * Two duo-mode shared fights check gimmick outcomes through the fight's log and the names of
 * effects it saw. The chained bond should succeed when the boss sits between the partners. The
 * ember relay should explode when nobody carries it. Each test starts its fight at its own x,
 * waits (optionally with a placement callback), reads the log and the seen effects, and then ends
 * the fight.
 */
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class DuoTests
    {
        [Fact]
        public void ChainedBondAcrossTheBossSucceeds()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMountain", "Rift_Dragon", 107000, duo: true);
            // The callback puts the boss at the centre and the partners 6 m either side along x,
            // so the boss lies on the line between them. The snapping test in DuoRiftTests uses 12
            // m each side instead.
            string log = f.Wait(75f, () =>
            {
                f.Boss.transform.position = f.Center;
                f.Me.transform.position = f.Center + new Vector3(-6f, 0f, 0f);
                f.Mate.transform.position = f.Center + new Vector3(6f, 0f, 0f);
            });
            // Both the effect names and the positions are read before f.End(); where only serves
            // as the failure message for the first assertion.
            string fx = string.Join(",", f.Seen);
            string where = f.Boss.transform.position + " " + f.Me.transform.position + " " + f.Mate.transform.position + " " + f.Mate.IsDead();
            f.End();
            Assert.True(log.Contains("묶인 사슬 시작"), where + log);
            Assert.Contains("묶인 사슬 성공", log);
            Assert.Contains("Rift_FlameChain", fx);
        }

        [Fact]
        public void EmberRelayLeftAloneExplodes()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaPlains", "Rift_GoblinKing", 108000, duo: true);
            // With no callback nobody moves, so the relay is left alone to fail, yet its totem
            // still shows among the seen effects.
            string log = f.Wait(60f);
            string fx = string.Join(",", f.Seen);
            f.End();
            Assert.Contains("불씨 릴레이 시작", log);
            Assert.Contains("불씨 릴레이 실패", log);
            Assert.Contains("Rift_EmberTotem", fx);
        }
    }
}
