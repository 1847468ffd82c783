/*
 * Tests of boss effects shared across tiers, each driven directly through the boss's ZDO or RPCs
 * in a meadows arena. They cover the invulnerability counter with its banner, two overlapping roar
 * silences, and the fallback drawing shown for each raid gimmick type.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class SharedEffectsTests
    {
        [Fact]
        public void InvulnerabilityCountAppearsOverTheBossWithABannerAndGoesAtZero()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_Arena", "Rift_Eikthyr", 109000);
            ZDO z = f.Boss.GetComponent<ZNetView>().GetZDO();
            // Writing Rift_InvLeft directly makes the counter appear without a skill. The value is
            // set back to 0 later to check that the counter goes away.
            z.Set("Rift_InvLeft", 2);
            f.Wait(1f);
            GameObject counter = GameObject.Find("RiftInvulnCounter");
            string number = counter != null ? counter.transform.Find("Number").GetComponent<TextMesh>().text : null;
            // The counter counts as overhead when it sits more than 1.5 m above the boss's root
            // position.
            bool overHead = counter != null && counter.transform.position.y > f.Boss.transform.position.y + 1.5f;
            // The text of every UI Text is joined, so the banner phrase can be found in any of
            // them.
            string banner = string.Join("|", Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text));
            z.Set("Rift_InvLeft", 0);
            f.Wait(3f);
            bool gone = GameObject.Find("RiftInvulnCounter") == null;
            f.End();
            Assert.Equal("2", number);
            Assert.True(overHead);
            Assert.Contains("survive the number of skills", banner);
            Assert.True(gone);
        }

        [Fact]
        public void ASecondRoarSilenceKeepsTheBlockAndTheMarkPastTheFirstOnesEnd()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_Arena", "Rift_Eikthyr", 111000);
            ZNetView nv = f.Boss.GetComponent<ZNetView>();
            int pack = Rift.Boss.Skills.AshDeck.PackId(f.Me.GetPlayerID());
            nv.InvokeRPC(ZNetView.Everybody, "Rift_AshEvt", pack, 142, f.Me.transform.position, 4f);
            f.Wait(3f);
            // The same event is sent a second time 3 s after the first. The checks at 6.5 s and
            // 8.5 s after the first send test the block and the ring beyond the first silence and
            // then after the second one.
            nv.InvokeRPC(ZNetView.Everybody, "Rift_AshEvt", pack, 142, f.Me.transform.position, 4f);
            f.Wait(3.5f);
            bool blocking = Rift.VFX.AshRoarSilence.Blocking;
            bool marked = GameObject.Find("Rift_AshSilenceRing") != null;
            f.Wait(2f);
            bool ended = !Rift.VFX.AshRoarSilence.Blocking;
            f.End();
            Assert.True(blocking);
            Assert.True(marked);
            Assert.True(ended);
        }

        [Theory]
        [InlineData(10, "Rift_RaidFallback_Raid_CurseSkyCircle")]
        [InlineData(20, "Rift_RaidFallback_Raid_BrandMark")]
        [InlineData(30, "Rift_RaidFallback_Raid_AltarFlame")]
        [InlineData(40, "Rift_RaidFallback_Raid_Crystal")]
        public void RaidGimmickEventsDrawTheirProceduralFallback(int type, string drawn)
        {
            World w = World.Get();
            // Each gimmick type gets its own x: type 10 fights at 112100 and type 40 at 112400.
            var f = SharedFight.Start(w, "Rift_Arena", "Rift_Eikthyr", 112000 + type * 10);
            // The event is fired 3 m off the centre on both axes, and only its named fallback
            // object is looked for half a second later.
            f.Boss.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "Rift_GimmickEvt", 0, type, f.Center + new Vector3(3f, 0f, 3f), 3f);
            f.Wait(0.5f);
            bool shown = GameObject.Find(drawn) != null;
            f.End();
            Assert.True(shown);
        }
    }
}
