/*
 * Checks the deep north dungeon in two ways. In the running world, the event rift is opened with a
 * fixed seed and rooms, doors, the lever, the boss portal, traps and floor moves are driven with
 * riftdn commands, with output text as the verdict. Separately, the pure rule, seed, codec and
 * generator classes are called with fixed inputs and their results compared. World tests start
 * through OpenAndEnter and end with Close in a finally block, so settings and the event are set
 * back even when an assertion fails.
 */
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
        /// <summary>Ends the deep north event and waits until its arena is gone, so the next open is not refused.</summary>
        internal static void Close(World world, float x, string tier = "deepnorth", string arena = "Rift_ArenaDeepNorth")
        {
            world.Run("riftclose " + tier);
            // Up to 30 one-second waits, stopping once no arena ZDO lies within 300 m of the given
            // x.
            for (int i = 0; i < 30 && ZDOMan.instance.GetAllZDOsWithPrefab(arena).Any(z => Mathf.Abs(z.GetPosition().x - x) < 300f); i++)
                world.Run("wait 1");
        }

        /// <summary>Opens the deep north event rift at x with a fixed seed and walks into its gateway.</summary>
        private static void OpenAndEnter(World world, float x, int seed)
        {
            Close(world, x);
            // The seed follows the tier as a second argument; the gateway is taken to lie 4 m
            // ahead of the opening spot.
            world.Run($"goto {x} 0 0", "riftopen deepnorth " + seed, "wait 2", $"goto {x} 1 4", "wait 1");
        }

        [Fact]
        public void DeepNorthBuildsFloorsRunsRoomsAndMovesTheParty()
        {
            World world = World.Get();
            // The floor list and environment are set before opening so they are in force for this
            // floor; the finally block sets both back.
            world.Run("riftdn floors seed,test", "riftdn env Crypt");
            OpenAndEnter(world, 5000, 4242);
            try
            {
                // After three seconds the entry countdown must have begun, with one report counted
                // and the entry in its counting state.
                string zone = world.Run("wait 3", "riftdn zone status");
                Assert.Contains("입구 카운트다운 시작", zone);
                Assert.Contains("reports (1)", zone);
                Assert.Contains("entry: counting", zone);
                Assert.Equal("Crypt", EnvMan.instance.GetCurrentEnvironmentName());

                // Walking into the gate room locks it and its doors; only a zone clear opens them.
                DungeonBuilder builder = Object.FindObjectsOfType<DungeonBuilder>().OrderBy(q => Vector3.Distance(q.transform.position, new Vector3(5000, 1001, 4))).First();
                // The builder nearest the rift is used, and the MZ1 room center is turned into
                // world space by adding its offset to the builder's position.
                RoomDef gate = builder.LayoutOf(0).Rooms.First(r => r.Id == "MZ1");
                Vector3 g = builder.transform.position + new Vector3(gate.CenterX, 0.5f, gate.CenterZ);
                // Seven seconds in the gate room must show MZ1 active and locked, with its
                // zone-lock door ZDO closed.
                string locked = world.Run($"goto {g.x} {g.y} {g.z}", "wait 7", "riftdn zone status", "riftdn door status");
                Assert.Matches(@"MZ1\[MZ1\]#\d+ state=Active LOCKED", locked);
                Assert.True(Regex.IsMatch(locked, @"@MZ1 ZoneLock bit=\d+ zdo=closed"), locked);
                string cleared = world.Run("riftdn zone clear", "wait 2", "riftdn zone status", "riftdn door status", "riftdn portal status");
                Assert.Matches(@"MZ1\[MZ1\]#\d+ state=Cleared", cleared);
                Assert.Matches(@"@MZ1 ZoneLock bit=\d+ zdo=open", cleared);
                // The generated floor needs its lever: walking the branch to the lever room and pulling it
                // is what lets the boss portal rise.
                Assert.Contains("leverRequired=True", cleared);
                Assert.Contains("host: lever=0 LeverPulled=False effective=False", cleared);
                Vector3 l = builder.GetComponentsInChildren<DungeonLever>(true).Single().transform.position;
                // The player stands 2 m short of the lever along z and half a metre above it, then
                // interacts.
                string pulled = world.Run($"goto {l.x} {l.y + 0.5f} {l.z - 2f}", "wait 7", "interact", "wait 2", "riftdn portal status");
                Assert.Contains("interact Lever: True", pulled);
                Assert.Contains("host: lever=1 LeverPulled=True effective=True", pulled);

                // Standing in the portal room after the lever raises the boss portal (a jump report is
                // accepted on its third heartbeat); a boss kill turns it into the next-floor portal,
                // which moves the party up.
                Vector3 p = builder.GetComponentsInChildren<DungeonPortal>(true).First().transform.position;
                string near = $"goto {p.x} {p.y} {p.z - 4}", inside = $"goto {p.x} {p.y} {p.z}";
                Assert.Contains("The boss portal has appeared.", world.Run(near, "wait 7"));
                Assert.Contains("The portal to the next floor has opened.", world.Run("riftdn bosskill", "wait 1"));
                // Walking from near the portal to inside it moves the player to floor 2, which
                // must lie more than 20 m above the portal; the floor command then brings them
                // back to floor 1.
                Assert.Contains("층 이동: 로컬 플레이어를 층 2", world.Run(near, "wait 4", inside, "wait 3"));
                Assert.True(Player.m_localPlayer.transform.position.y > p.y + 20f);
                Assert.Contains("층 이동: 로컬 플레이어를 층 1", world.Run("riftdn floor 1", "wait 3"));
            }
            finally { world.Run("riftdn layout seed", "riftdn env auto", "wait 1"); Close(world, 5000); }
        }

        [Fact]
        public void PitPendulumAndSinkingPlatformVerdictsApply()
        {
            World world = World.Get();
            Player me = Player.m_localPlayer;
            OpenAndEnter(world, 9000, 4243);
            try
            {
                Assert.Contains("pend #0 MZ2/pd1", world.Run("wait 3", "riftdn trap log on", "riftdn trap list"));
                // Waits up to 30 seconds for the respawn invulnerability to end before the traps
                // are tried.
                for (int i = 0; i < 30 && Rift.Session.ArenaRespawnInvulnerability.Active(me); i++) world.Run("wait 1");
                world.Run("riftdn trap goto 0", "wait 5");
                // Spike damage must come out as 0.22 of max health.
                Assert.Contains("가시 피해 적용: 최대 체력의 0.22", world.Run("riftdn trap hit 0", "wait 1"));
                // The risen spikes face outward, so they show from outside: the apex normal points up.
                Mesh spike = Object.FindObjectsOfType<MeshFilter>().First(f => f.name == "Spike").sharedMesh;
                // The first normal of the first mesh named Spike must point up.
                Assert.True(spike.normals[0].y > 0f, spike.name);
                // Sinking platform 1 and then hitting pendulum 0 must each log their own verdict.
                Assert.Contains("침강 시작: 발판 #1", world.Run("riftdn trap sink 1", "wait 1"));
                Assert.Contains("진자 피해 적용", world.Run("riftdn trap pgoto 0", "wait 5", "riftdn trap phit 0", "wait 1"));
            }
            finally { world.Run("riftdn trap log off"); Close(world, 9000); me.SetHealth(me.GetMaxHealth()); }
        }

        [Fact]
        public void RiftdnSubcommandsAnswerAndRefuseBadInput()
        {
            World world = World.Get();
            Assert.Contains("Usage: riftdn layout", world.Run("riftdn"));
            Assert.Contains("Unknown layout.", world.Run("riftdn layout bogus"));
            Assert.Contains("mode = Combined", world.Run("riftdn mode combined"));
            Assert.Contains("mode = Mesh", world.Run("riftdn mode mesh"));
            // tint with these two arguments is refused with its usage text.
            Assert.Contains("Usage: riftdn tint", world.Run("riftdn tint 2 0.5"));
            Assert.Contains("Unknown environment 'Nowhere'", world.Run("riftdn env Nowhere"));
            // The gen report must carry seed, floor and generator version 4, and its radius,
            // parsed with invariant culture, must lie between 1 and 260 m.
            string gen = world.Run("riftdn gen 12345 2");
            Assert.Contains("seed=12345 floor=2 genVer=4", gen);
            float radius = float.Parse(Regex.Match(gen, @"radius=([\d.]+) m").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(radius, 1f, 260f);
        }

        [Fact]
        public void GeneratedFloorIsDeterministicAndItsCorridorsMeetTheirRooms()
        {
            World.Get();
            // Two runs with seed 777 and floor 0 must give the same layout hash, no fallback, and
            // no violation that is not a warning.
            GenResult a = DungeonGenResource.Generator.Generate(777, new GenParams { FloorIndex = 0 });
            GenResult b = DungeonGenResource.Generator.Generate(777, new GenParams { FloorIndex = 0 });
            Assert.False(a.Fallback);
            Assert.Equal(a.Meta.LayoutHash, b.Meta.LayoutHash);
            Assert.DoesNotContain(a.LastViolations, v => !v.Warning);
            // Every corridor must have positive extent on x and z, a positive height, and an A end
            // that is one of the layout's rooms.
            foreach (CorridorDef c in a.Layout.Corridors)
            {
                Assert.True(c.MaxX > c.MinX && c.MaxZ > c.MinZ, c.Id);
                Assert.Contains(c.A, a.Layout.Rooms);
                Assert.True(c.Height > 0f);
            }
            // The whole shape must fit within DungeonLayout.MaxReachRadius.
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
            // The rows pin these verdicts: an admin may jump from 0 to 3; AdminRemote without
            // admin rights is NotAdmin; Portal with portal 2 may go from 1 to 2; Cleared with
            // portal 1 is PortalNotOpen, asking for 3 from 1 is FloorMismatch, and asking for 4
            // from 3 is OutOfRange; reason 0 is UnknownReason even for an admin.
            Assert.Equal((FloorVerdict)expected, DungeonFloorRules.Validate(reason, admin, portal, current, requested, DungeonFloorRules.MaxFloorIndex));
        }

        [Theory]
        [InlineData("42", true, 42)]
        [InlineData("0", false, 0)]
        [InlineData("+5", false, 0)]
        [InlineData("2147483648", false, 0)]
        public void SeedTextParsesOnlyPositiveInts(string text, bool ok, int seed)
        {
            // Only plain positive digits pass: 0 and a leading plus fail, and 2147483648, one past
            // int.MaxValue, overflows and fails; on failure the out seed is 0.
            Assert.Equal(ok, DungeonSeedRules.TryParseSeed(text, out int s));
            Assert.Equal(seed, s);
        }

        [Fact]
        public void OpenArgAndVersionChecks()
        {
            // The open argument is split on |: t1|42 gives tier t1 and seed 42, while two
            // separators mark it bad.
            Assert.Equal("t1", DungeonSeedRules.SplitOpenArg("t1|42", out int seed, out bool bad));
            Assert.Equal(42, seed);
            Assert.False(bad);
            DungeonSeedRules.SplitOpenArg("t1|4|2", out _, out bad);
            Assert.True(bad);
            // Version 0 with an empty hash is not a mismatch, but equal versions with different
            // hashes are; door version 0 against 1 is not a mismatch.
            Assert.False(DungeonSeedRules.IsMismatch(0, "", 4, "ab"));
            Assert.True(DungeonSeedRules.IsMismatch(4, "aa", 4, "ab"));
            Assert.False(DungeonSeedRules.IsDoorVerMismatch(0, 1));
        }

        [Fact]
        public void ZoneLocksWhenAllInsideAndResetsWhenLeftEmpty()
        {
            var z = new ZoneRuntime();
            // A fresh zone enters and locks in one step; with the second and third arguments at
            // zero, a step at time 1 gives nothing, one at 6.5 resets it to Idle, and an idle zone
            // cannot be cleared.
            Assert.Equal(ZoneEvent.Entered | ZoneEvent.Locked, DungeonRoomRules.Step(ref z, 1, 2, 2, 0, 10));
            Assert.Equal(ZoneEvent.None, DungeonRoomRules.Step(ref z, 0, 0, 2, 1, 10));
            Assert.Equal(ZoneEvent.Reset, DungeonRoomRules.Step(ref z, 0, 0, 2, 6.5, 10));
            Assert.Equal(RoomState.Idle, z.State);
            Assert.False(DungeonRoomRules.TryClear(ref z));
        }

        [Fact]
        public void RoomReportsRefuseBadRoomsAndTooFastReports()
        {
            // BadRoom, TooSoon, Accept and NotNear are each pinned by one call; the last two calls
            // differ only in their final argument, 0 against 2, which turns NotNear into Accept.
            Assert.Equal(ReportVerdict.BadRoom, DungeonRoomRules.Validate(null, 5, 0, false, -1, 5, 1, 0));
            Assert.Equal(ReportVerdict.TooSoon, DungeonRoomRules.Validate(null, 5, 0, true, 1, 2, 0.1, 0));
            Assert.Equal(ReportVerdict.Accept, DungeonRoomRules.Validate(null, 5, 0, true, 3, 0, 1, 0));
            Assert.Equal(ReportVerdict.NotNear, DungeonRoomRules.Validate(null, 5, 0, true, 1, 3, 1, 0));
            Assert.Equal(ReportVerdict.Accept, DungeonRoomRules.Validate(null, 5, 0, true, 1, 3, 1, 2));
        }

        [Fact]
        public void ZoneCodesRoundTripThroughTheRoomStateWord()
        {
            // Slot 31 of a zero word is set to the code for an active, locked zone; decoding with
            // the first flag true gives it back, while with false the same word reads as Idle and
            // unlocked.
            long word = DungeonSyncCodec.SetCode(0L, 31, DungeonSyncCodec.ZoneCode(RoomState.Active, true));
            DungeonSyncCodec.ZoneFromZdo(true, word, 31, out RoomState s, out bool locked);
            Assert.Equal((RoomState.Active, true), (s, locked));
            DungeonSyncCodec.ZoneFromZdo(false, word, 31, out s, out locked);
            Assert.Equal((RoomState.Idle, false), (s, locked));
            // EntryOpened holds for 1000, 21000 and 20, and not when the first value is 0.
            Assert.True(DungeonSyncCodec.EntryOpened(1000, 21000, 20));
            Assert.False(DungeonSyncCodec.EntryOpened(0, 21000, 20));
        }
    }
}
