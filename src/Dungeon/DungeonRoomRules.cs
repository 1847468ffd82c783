/*
 * Holds the state-transition rules for dungeon rooms, the entry hold and client room reports. Step
 * moves a room from Idle to Active when someone is in the inner area. It locks the room once
 * everyone alive is inside or the gather time passes, and returns it to Idle after it stays empty
 * for ResetEmptySeconds. TryClear ends the cycle. EntryStartMet feeds EntryStep, which starts the
 * hold timer once and opens after holdSeconds. Validate judges each reported room against the
 * previous one using graph hop distance and a rejection streak.
 */
namespace Rift.Dungeon;

internal static class DungeonRoomRules {
    internal const double DefaultGatherSeconds = 10.0;
    internal const double DefaultEntryHoldSeconds = 20.0;
    internal const double ResetEmptySeconds = 5.0;

    internal const double MinReportInterval = 0.25;
    internal const double ReportStaleSeconds = 6.0;
    internal const int MaxHops = 2;

    internal const int StreakAccept = 3;
    internal const float InnerMargin = 3f;
    /// <summary>
    /// Caps the margin at a quarter of the room size, so an 8-unit room uses 2 instead of 3.
    /// </summary>
    internal static float InnerMarginFor(float size) => System.Math.Min(InnerMargin, size / 4f);

    internal static ZoneEvent Step(ref ZoneRuntime z, int innerCount, int inRoomCount, int aliveCount, double now, double gatherSeconds) {
        if (z.State == RoomState.Cleared) return ZoneEvent.None;

        var ev = ZoneEvent.None;

        if (z.State == RoomState.Idle) {
            // Entry is triggered by the inner count, while emptiness and locking below use the
            // whole-room count.
            if (innerCount <= 0) return ZoneEvent.None;
            z.State = RoomState.Active;
            z.Locked = false;
            z.FirstEntryAt = now;
            z.HasEmpty = false;
            ev |= ZoneEvent.Entered;
        }

        if (inRoomCount <= 0) {
            // EmptySince is stamped only on the first empty tick, so the reset measures continuous
            // emptiness. Any occupied tick clears HasEmpty.
            if (!z.HasEmpty) {
                z.HasEmpty = true;
                z.EmptySince = now;
            }

            // Example: empty from now=100 and still empty at 105 gives Reset.
            if (now - z.EmptySince >= ResetEmptySeconds) {
                z.State = RoomState.Idle;
                z.Locked = false;
                z.HasEmpty = false;
                return ev | ZoneEvent.Reset;
            }
            return ev;
        }

        z.HasEmpty = false;

        // Example: 2 of 3 alive players inside, first entry at 10, gatherSeconds 10. The room
        // stays unlocked at 19.9 and locks at 20. Lock fires once per activation.
        if (!z.Locked && (inRoomCount >= aliveCount || now - z.FirstEntryAt >= gatherSeconds)) {
            z.Locked = true;
            ev |= ZoneEvent.Locked;
        }

        return ev;
    }

    internal static bool TryClear(ref ZoneRuntime z) {
        if (z.State != RoomState.Active) return false;
        z.State = RoomState.Cleared;
        z.Locked = false;
        z.HasEmpty = false;
        return true;
    }


    // ---- 입장 구간 ---------------------------------------------------
    internal static bool EntryStartMet(bool isEvent, bool party, int enteredCount, int inEntryRoom) {
        if (inEntryRoom <= 0) return false;
        if (isEvent || !party) return true;
        // A party needs at least two players in the entry room, and at least two entered unless
        // enteredCount is negative. Events and solo runs start with one player.
        return (enteredCount < 0 || enteredCount >= 2) && inEntryRoom >= 2;
    }

    internal static EntryEvent EntryStep(ref EntryRuntime e, bool met, double now,
            double holdSeconds) {
        if (e.Opened) return EntryEvent.None;

        bool started = false;
        if (!e.Started) {
            if (!met) return EntryEvent.None;
            e.Started = true;
            e.StartedAt = now;
            started = true;
        }

        // Checked on the same call that starts the timer, so a holdSeconds of 0 or less opens at
        // once.
        if (now - e.StartedAt >= holdSeconds) {
            e.Opened = true;
            return EntryEvent.Opened;
        }
        return started ? EntryEvent.Started : EntryEvent.None;
    }

    internal static double EntryRemaining(EntryRuntime e, double now,
            double holdSeconds) {
        if (e.Opened) return 0;
        if (!e.Started) return holdSeconds;
        return System.Math.Max(0, holdSeconds - (now - e.StartedAt));
    }


    // ---- 보고 검증 ---------------------------------------------------
    internal static ReportVerdict Validate(DungeonRoomGraph graph, int roomCount, int entryRoom,
            bool hasPrev, int prevRoom, int room, double sinceLast, int rejectStreak) {
        // Rooms -1 and -2 pass as non-room values and are accepted below. Indices at or past
        // roomCount are rejected.
        if (room < -2 || room >= roomCount) return ReportVerdict.BadRoom;
        if (hasPrev && sinceLast < 0.249999) return ReportVerdict.TooSoon;
        if (!hasPrev || room < 0 || prevRoom < 0 || room == prevRoom || room == entryRoom) return ReportVerdict.Accept;
        if (graph != null && graph.Near(prevRoom, room, MaxHops)) return ReportVerdict.Accept;
        // A jump farther than MaxHops is rejected until the third consecutive one, which is
        // accepted.
        return rejectStreak + 1 >= StreakAccept ? ReportVerdict.Accept : ReportVerdict.Rejected;
    }

    internal static int FindEntryRoom(DungeonLayout layout) {
        for (int i = 0; i < layout.Rooms.Count; i++)
            if (layout.Rooms[i].SlotId == "entry") return i;
        // Returns the first room whose SlotId is "entry", or -1 if there is none.
        return -1;
    }
}
