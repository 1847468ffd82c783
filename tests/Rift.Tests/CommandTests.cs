/*
 * Checks the Rift console commands by running them through World.Run and reading their output text
 * and the ZDOs they leave in the world. Event gateways are found through RiftEventRpc.FindEvent,
 * and each world test closes or deletes what it opened. Region alias resolution and the admin
 * sender check are called directly with fixed inputs.
 */
using System.Collections.Generic;
using Rift.Command;
using Rift.Config;
using Rift.Util;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class CommandTests
    {
        /// <summary>
        /// Returns only the tier's gateway ZDOs; FindEvent's arena list is given a throwaway list.
        /// </summary>
        private static List<ZDO> EventGateways(string tier)
        {
            var gateways = new List<ZDO>();
            RiftEventRpc.FindEvent(tier, gateways, new List<ZDO>());
            return gateways;
        }

        [Fact]
        public void RiftOpenSpawnsGatewayInFrontAndRiftCloseRemovesIt()
        {
            World world = World.Get();
            // One run opens blackforest, tries its bf alias while it is still open (expected to
            // answer with the Busy text), then an unknown region, then no region at all.
            string log = world.Run("goto -41000 0 11000", "riftopen blackforest", "riftopen bf", "riftopen narnia", "riftopen");
            Assert.Contains("Black Forest", log);
            Assert.Contains(RiftEventTexts.Get(RiftEventTexts.Busy, RiftEventTexts.TierName("blackforest")), log);
            Assert.Contains("Unknown region: narnia", log);
            Assert.Contains("Usage: riftopen <region>", log);
            ZDO gate = Assert.Single(EventGateways("blackforest"));
            // The gateway must stand within 6 m of where the player stood when opening.
            Assert.True(Vector3.Distance(gate.GetPosition(), new Vector3(-41000, 0, 11000)) < 6f);

            // The second close finds nothing and must answer with the rift_event_none text for the
            // tier.
            log = world.Run("riftclose blackforest", "wait 1", "riftclose blackforest");
            Assert.Empty(EventGateways("blackforest"));
            Assert.Contains(RiftEventTexts.Get("rift_event_none", RiftEventTexts.TierName("blackforest")), log);
        }

        [Fact]
        public void RiftOpenNearATierAltarOpensAtTheAltar()
        {
            World world = World.Get();
            // With an Eikthyr altar 15 m ahead, the meadows gateway must open within 3 m of the
            // altar rather than in front of the player.
            world.Run("goto -53000 0 0", "spawn offeraltar_eikthyr -53000 0 15", "riftopen meadows");
            ZDO gate = Assert.Single(EventGateways("meadows"));
            Assert.True(Vector3.Distance(gate.GetPosition(), new Vector3(-53000, 0, 15)) < 3f);
            world.Run("riftclose meadows", "wait 1");
        }

        [Fact]
        public void RiftDelRemovesRiftObjectsAndReportsCounts()
        {
            World world = World.Get();
            world.Run("goto -42000 0 12000", "riftopen swamp");
            Assert.NotEmpty(EventGateways("swamp"));
            // The first del must report at least one gateway; the second, after the first has had
            // five seconds, reports nothing removed, and no Rift_Gateway ZDO may remain.
            string log = world.Run("rift del", "wait 5", "rift del", "wait 3");
            Assert.Matches(@"Removed \d+ Rift objects \(gateways [1-9]\d*, arenas \d+, monsters \d+, other \d+\)", log);
            Assert.Contains(RiftEventTexts.Get(RiftEventTexts.DelNone), log);
            Assert.Empty(ZDOMan.instance.GetAllZDOsWithPrefab("Rift_Gateway"));
        }

        [Fact]
        public void RiftPassWithoutBossSaysSoAfterTheTimeout()
        {
            World world = World.Get();
            // The no-boss answer must not appear within the first second, but must appear within
            // the next three.
            string log = world.Run("rift pass", "wait 1");
            Assert.DoesNotContain(RiftEventTexts.Get(RiftEventTexts.PassNoBoss), log);
            Assert.Contains(RiftEventTexts.Get(RiftEventTexts.PassNoBoss), world.Run("wait 3"));
        }

        [Fact]
        public void OtherCommandsAnswerUsageAndVerdict()
        {
            World world = World.Get();
            Assert.Contains("Usage: riftreward", world.Run("riftreward Player"));
            Assert.Contains("Usage: riftitem", world.Run("riftitem"));
            Assert.Contains("region verdict", world.Run("riftitem Coins"));
        }

        [Theory]
        [InlineData(" MEADOWS ", "meadows")]
        [InlineData("bf", "blackforest")]
        [InlineData("8", "deepnorth")]
        [InlineData("9", null)]
        [InlineData("", null)]
        public void RegionAliasesResolve(string input, string expected)
        {
            // Input is trimmed and matched regardless of case, and a number such as 8 resolves to
            // a tier while 9 does not; empty input fails, and on failure the out tier is null.
            Assert.Equal(expected != null, RiftEventTiers.TryResolve(input, out string tier));
            Assert.Equal(expected, tier);
        }

        [Fact]
        public void OnlyTheHostOrListedAdminsAreAdminSenders()
        {
            World world = World.Get();
            // A second peer named CmdEve joins; only the server peer id counts as admin, while
            // Eve's uid and the unknown id 424242 do not.
            world.Run("join CmdEve");
            ZNetPeer eve = ZNet.instance.GetPeers().FindLast(p => p.m_playerName == "CmdEve");
            Assert.True(RiftEventRpc.IsAdminSender(ServerPeer.Id()));
            Assert.False(RiftEventRpc.IsAdminSender(eve.m_uid));
            Assert.False(RiftEventRpc.IsAdminSender(424242L));
            // Removes the CmdEve player objects so they do not linger in the shared world.
            foreach (Player p in Player.GetAllPlayers().FindAll(p => p.GetPlayerName() == "CmdEve")) Object.Destroy(p.gameObject);
        }
    }
}
