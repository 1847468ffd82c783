/*
 * In the stone arena, standing far from the forest boss raises vines under the player. At half
 * health a single player gets 2 minions and at least two Greydwarf summons.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class ForestTests
    {
        [Fact]
        public void VinesSurfaceUnderAFarPlayerThenOneMinionPerSlotForOnePlayer()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaStone", "Rift_GDKing", 102000);
            f.SetHp(0.98f);
            // At 98 % health the player is held 12 m behind the boss for 6 s, long enough for a
            // ground burst to surface under them.
            f.Wait(6f, () => f.Me.transform.position = f.Boss.transform.position + new Vector3(0f, 0f, -12f));
            string vines = string.Join(",", f.Seen);
            // The drop to 49 % sets off the minion phase that the log is then checked for.
            f.SetHp(0.49f);
            string log = f.Wait(20f);
            f.End();
            Assert.Contains("Rift_GroundBurst", vines);
            Assert.Contains("하수인 개수: N=1, 2 -> 2", log);
            Assert.True(Regex.Matches(log, "하수인 소환: Greydwarf").Count >= 2, log);
        }
    }
}
