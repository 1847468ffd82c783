using System.Linq;
using System.Text.RegularExpressions;
using Rift.Dungeon;
using Rift.Dungeon.Gen;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class DungeonTests
    {
        [Fact]
        public void DeepNorthBuildsFloorsRunsRoomsAndMovesTheParty()
        {
            World world = World.Get();
            world.Run("riftdn floors seed,test", "riftdn env Crypt", "goto 5000 0 0", "riftopen deepnorth", "wait 2");
            Object.FindObjectsOfType<Rift.Gateway.RiftGatewayComponent>().Last().Enter(Player.m_localPlayer);
            try
            {
                string zone = world.Run("wait 3", "riftdn zone status");
                Assert.Contains("입구 카운트다운 시작", zone);
                Assert.Contains("reports (1)", zone);
                Assert.Contains("entry: counting", zone);
                Assert.Equal("Crypt", EnvMan.instance.GetCurrentEnvironmentName());

                Match door = Regex.Match(world.Run("riftdn door status"), @"#(\d+) (\S+) ZoneLock bit=(\d+) zdo=open");
                Assert.True(door.Success);
                Assert.Contains($"#{door.Groups[1].Value} {door.Groups[2].Value} ZoneLock bit={door.Groups[3].Value} zdo=closed",
                    world.Run("riftdn door close " + door.Groups[1].Value, "wait 1", "riftdn door status"));
                Assert.Contains("lever=1", world.Run("riftdn lever", "wait 1", "riftdn portal status"));

                // Standing in the portal room after the lever raises the boss portal (a jump report is
                // accepted on its third heartbeat); a boss kill
                // turns it into the next-floor portal, which moves the party up.
                Vector3 p = Object.FindObjectsOfType<DungeonPortal>(true).Last().transform.position;
                string near = $"goto {p.x} {p.y} {p.z - 4}", inside = $"goto {p.x} {p.y} {p.z}";
                Assert.Contains("The boss portal has appeared.", world.Run(near, "wait 7"));
                Assert.Contains("The portal to the next floor has opened.", world.Run("riftdn bosskill", "wait 1"));
                Assert.Contains("층 이동: 로컬 플레이어를 층 2", world.Run(near, "wait 4", inside, "wait 3"));
                Assert.True(Player.m_localPlayer.transform.position.y > p.y + 20f);
                Assert.Contains("층 이동: 로컬 플레이어를 층 1", world.Run("riftdn floor 1", "wait 3"));
            }
            finally { world.Run("riftdn layout seed", "riftdn env auto", "goto 5000 0 -300", "wait 1"); }
        }

        [Fact]
        public void RiftdnSubcommandsAnswerAndRefuseBadInput()
        {
            World world = World.Get();
            Assert.Contains("Usage: riftdn layout", world.Run("riftdn"));
            Assert.Contains("Unknown layout.", world.Run("riftdn layout bogus"));
            Assert.Contains("mode = Combined", world.Run("riftdn mode combined"));
            Assert.Contains("mode = Mesh", world.Run("riftdn mode mesh"));
            Assert.Contains("Usage: riftdn tint", world.Run("riftdn tint 2 0.5"));
            Assert.Contains("Unknown environment 'Nowhere'", world.Run("riftdn env Nowhere"));
            string gen = world.Run("riftdn gen 12345 2");
            Assert.Contains("seed=12345 floor=2 genVer=4", gen);
            float radius = float.Parse(Regex.Match(gen, @"radius=([\d.]+) m").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(radius, 1f, 260f);
        }

        [Fact]
        public void GeneratedFloorIsDeterministicAndItsCorridorsMeetTheirRooms()
        {
            World.Get();
            GenResult a = DungeonGenResource.Generator.Generate(777, new GenParams { FloorIndex = 0 });
            GenResult b = DungeonGenResource.Generator.Generate(777, new GenParams { FloorIndex = 0 });
            Assert.False(a.Fallback);
            Assert.Equal(a.Meta.LayoutHash, b.Meta.LayoutHash);
            Assert.DoesNotContain(a.LastViolations, v => !v.Warning);
            foreach (CorridorDef c in a.Layout.Corridors)
            {
                Assert.True(c.MaxX > c.MinX && c.MaxZ > c.MinZ, c.Id);
                Assert.Contains(c.A, a.Layout.Rooms);
                Assert.True(c.Height > 0f);
            }
            Assert.InRange(a.Layout.Shape.BoundingRadius, 1f, DungeonLayout.MaxReachRadius);
        }

        [Theory]
        [InlineData((int)FloorReason.Admin, true, 0, 0, 3, (int)FloorVerdict.Ok)]
        [InlineData((int)FloorReason.AdminRemote, false, 0, 0, 1, (int)FloorVerdict.NotAdmin)]
        [InlineData((int)FloorReason.Portal, false, 2, 1, 2, (int)FloorVerdict.Ok)]
        [InlineData((int)FloorReason.Cleared, false, 1, 1, 2, (int)FloorVerdict.PortalNotOpen)]
        [InlineData((int)FloorReason.Cleared, false, 2, 1, 3, (int)FloorVerdict.FloorMismatch)]
        [InlineData((int)FloorReason.Cleared, false, 2, 3, 4, (int)FloorVerdict.OutOfRange)]
        [InlineData(0, true, 2, 0, 1, (int)FloorVerdict.UnknownReason)]
        public void FloorMoveRules(int reason, bool admin, int portal, int current, int requested, int expected)
        {
            Assert.Equal((FloorVerdict)expected, DungeonFloorRules.Validate(reason, admin, portal, current, requested, DungeonFloorRules.MaxFloorIndex));
        }

        [Theory]
        [InlineData("42", true, 42)]
        [InlineData("0", false, 0)]
        [InlineData("+5", false, 0)]
        [InlineData("2147483648", false, 0)]
        public void SeedTextParsesOnlyPositiveInts(string text, bool ok, int seed)
        {
            Assert.Equal(ok, DungeonSeedRules.TryParseSeed(text, out int s));
            Assert.Equal(seed, s);
        }

        [Fact]
        public void OpenArgAndVersionChecks()
        {
            Assert.Equal("t1", DungeonSeedRules.SplitOpenArg("t1|42", out int seed, out bool bad));
            Assert.Equal(42, seed);
            Assert.False(bad);
            DungeonSeedRules.SplitOpenArg("t1|4|2", out _, out bad);
            Assert.True(bad);
            Assert.False(DungeonSeedRules.IsMismatch(0, "", 4, "ab"));
            Assert.True(DungeonSeedRules.IsMismatch(4, "aa", 4, "ab"));
            Assert.False(DungeonSeedRules.IsDoorVerMismatch(0, 1));
        }

        [Fact]
        public void ZoneLocksWhenAllInsideAndResetsWhenLeftEmpty()
        {
            var z = new ZoneRuntime();
            Assert.Equal(ZoneEvent.Entered | ZoneEvent.Locked, DungeonRoomRules.Step(ref z, 1, 2, 2, 0, 10));
            Assert.Equal(ZoneEvent.None, DungeonRoomRules.Step(ref z, 0, 0, 2, 1, 10));
            Assert.Equal(ZoneEvent.Reset, DungeonRoomRules.Step(ref z, 0, 0, 2, 6.5, 10));
            Assert.Equal(RoomState.Idle, z.State);
            Assert.False(DungeonRoomRules.TryClear(ref z));
        }

        [Fact]
        public void RoomReportsRefuseBadRoomsAndTooFastReports()
        {
            Assert.Equal(ReportVerdict.BadRoom, DungeonRoomRules.Validate(null, 5, 0, false, -1, 5, 1, 0));
            Assert.Equal(ReportVerdict.TooSoon, DungeonRoomRules.Validate(null, 5, 0, true, 1, 2, 0.1, 0));
            Assert.Equal(ReportVerdict.Accept, DungeonRoomRules.Validate(null, 5, 0, true, 3, 0, 1, 0));
            Assert.Equal(ReportVerdict.NotNear, DungeonRoomRules.Validate(null, 5, 0, true, 1, 3, 1, 0));
            Assert.Equal(ReportVerdict.Accept, DungeonRoomRules.Validate(null, 5, 0, true, 1, 3, 1, 2));
        }

        [Fact]
        public void ZoneCodesRoundTripThroughTheRoomStateWord()
        {
            long word = DungeonSyncCodec.SetCode(0L, 31, DungeonSyncCodec.ZoneCode(RoomState.Active, true));
            DungeonSyncCodec.ZoneFromZdo(true, word, 31, out RoomState s, out bool locked);
            Assert.Equal((RoomState.Active, true), (s, locked));
            DungeonSyncCodec.ZoneFromZdo(false, word, 31, out s, out locked);
            Assert.Equal((RoomState.Idle, false), (s, locked));
            Assert.True(DungeonSyncCodec.EntryOpened(1000, 21000, 20));
            Assert.False(DungeonSyncCodec.EntryOpened(0, 21000, 20));
        }
    }
}
