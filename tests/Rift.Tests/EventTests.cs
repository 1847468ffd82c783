/*
 * Covers the event settings and event list RPCs, one-time reward granting, and the reward snapshot
 * text format. The RPC tests hook the static Received events and remove their handlers again. The
 * settings test restores empty settings in finally, so later tests in the shared "world"
 * collection start from defaults.
 */
using System.Collections.Generic;
using System.IO;
using Rift.Event;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class EventTests
    {
        [Fact]
        public void SetSettingsIsSanitizedSavedAndReplied()
        {
            World world = World.Get();
            // Each reply is stored as "code|body", and the checks read codes[^1], the latest
            // reply.
            var codes = new List<string>();
            void OnReceived(string code, string body) => codes.Add(code + "|" + body);
            RiftEventSettingsRpc.Received += OnReceived;
            try
            {
                // The payload exercises sanitising. skillPoints 99 is clamped to 20 and the
                // unknown tier "bogus" is dropped. The two Coins entries (3 and 2) become a single
                // item of 5. The preset key " p1 " is stored trimmed as "p1".
                Assert.True(RiftEventSettingsRpc.SendSet("{\"tiers\":{\"swamp\":{\"reward\":{\"skillPoints\":99,\"gold\":5,"
                    + "\"items\":[{\"prefab\":\"Coins\",\"count\":3},{\"prefab\":\"Coins\",\"count\":2}]}},\"bogus\":{}},"
                    + "\"presets\":{\" p1 \":{\"tiers\":{}}}}"));
                world.Run("wait 0.1");
                string file = File.ReadAllText(Path.Combine(world.ConfigPath, "Rift", "event_settings.json"));
                // Spaces are removed before matching, so the check holds however the saved file is
                // indented.
                Assert.Contains("\"skillPoints\":20", file.Replace(" ", ""));
                Assert.DoesNotContain("bogus", file);
                Assert.StartsWith("ok|", codes[^1]);
                EventTierSettings swamp = RiftEventSettingsRpc.LastSettings.Tiers["swamp"];
                Assert.Equal(5, Assert.Single(swamp.Reward.Items).Count);
                Assert.True(RiftEventSettingsRpc.LastSettings.Presets.ContainsKey("p1"));

                // A prefab that does not exist is refused with the code "invalid" and a body
                // naming the prefab.
                RiftEventSettingsRpc.SendSet("{\"tiers\":{\"swamp\":{\"reward\":{\"items\":[{\"prefab\":\"NoSuchThing\"}]}}}}");
                Assert.Equal("invalid|prefab_missing:NoSuchThing", codes[^1]);
                // A 32769-character payload is refused by SendSet itself, which returns false.
                Assert.False(RiftEventSettingsRpc.SendSet(new string('x', 32769)));
                RiftEventSettingsRpc.SendRequest();
                Assert.StartsWith("data|", codes[^1]);
            }
            finally { RiftEventSettingsRpc.Received -= OnReceived; RiftEventSettingsRpc.SendSet("{}"); }
        }

        [Fact]
        public void EventListNamesOpenEvents()
        {
            World world = World.Get();
            string reply = null;
            void OnList(string p) => reply = p;
            RiftEventListRpc.Received += OnList;
            world.Run("goto -43000 0 13000", "riftopen plains");
            RiftEventListRpc.SendRequest();
            // The handler is removed right after SendRequest with no wait in between, so reply
            // must already be set by the time the request returns.
            RiftEventListRpc.Received -= OnList;
            world.Run("riftclose plains", "wait 1");
            Assert.Contains("plains,", reply);
        }

        [Fact]
        public void EventRewardIsGrantedOncePerEvent()
        {
            World world = World.Get();
            Player me = Player.m_localPlayer;
            // start marks the log length, so only messages written by these grants are searched.
            int before = me.GetInventory().CountItems("$item_coins"), start = world.Log.Length;
            RewardSnapshot.TryParse("sp=1;gold=0;items=Coins:4,ArrowWood:2", out RewardSnapshot snap);
            // Both grants use the event id "evtest1", so only the first pays: coins rise by 4, not
            // 8, and the arrow message appears once.
            EventRewardGrant.Grant(me, "swamp", "evtest1", snap);
            EventRewardGrant.Grant(me, "swamp", "evtest1", snap);
            Assert.Equal(before + 4, me.GetInventory().CountItems("$item_coins"));
            Assert.Single(world.Log.Substring(start).Split('\n'), l => l.StartsWith("[msg] Wood arrow x2"));
        }

        [Theory]
        [InlineData("sp=50;gold=-3;card=yes;ch=NaN;cs=300;items=Wood:0,:5,Stone:12", 20, 0, false, 10f, 200f, "Wood:1,Stone:12")]
        [InlineData("junk;=1;sp=2", 2, 0, true, 10f, 8f, "")]
        public void SnapshotParseClampsAndDefaults(string text, int sp, int gold, bool card, float ch, float cs, string items)
        {
            Assert.True(RewardSnapshot.TryParse(text, out RewardSnapshot s));
            Assert.Equal((sp, gold, card, ch, cs), (s.SkillPoints, s.Gold, s.CardCoin, s.CardHp, s.CardStamina));
            Assert.Equal(items, string.Join(",", s.Items.ConvertAll(i => i.Prefab + ":" + i.Count)));
        }

        [Fact]
        public void SnapshotBuildRoundTrips()
        {
            var r = new EventReward { SkillPoints = 3, Gold = 7, CardHp = 7.456f };
            r.Items.Add(new EventItem { Prefab = "Wood", Count = 5 });
            // Build rounds ch to two places (7.456 becomes 7.46), writes card=1, and fills cs and
            // ce with 8 because those fields were not set.
            string text = RewardSnapshot.Build(r);
            Assert.Equal("sp=3;gold=7;card=1;ch=7.46;cs=8;ce=8;items=Wood:5", text);
            Assert.True(RewardSnapshot.TryParse(text, out RewardSnapshot s));
            Assert.Equal((3, 7, 7.46f, "Wood", 5), (s.SkillPoints, s.Gold, s.CardHp, s.Items[0].Prefab, s.Items[0].Count));
            Assert.False(RewardSnapshot.TryParse("", out _));
        }
    }
}
