using System;
using System.Collections.Generic;
using Rift.Dungeon.Gen;

namespace Rift.Dungeon
{
    // Everything about the arrow wall that is pure geometry/timing, assembly-side and test-pinned. ArrowTrapSystem, the placer and
    // the hits protocol all call into this; keep the physics here so the tests cover what the world does.
    internal static class ArrowMath
    {
        internal const double ArrowRadius = 0.1;    // d.MeshScale 0.25 * the 0.4 m FBX cross-section
        internal const double PlayerRadius = 0.4;   // PlayerGuard.CollisionRadius
        internal const double BandHalf = 0.5;       // Y band around the deploy-fixed Z (movement cannot change feet height -1.0..+0.8 m)
        internal const int ReactionMs = 250;        // what a sprinting player needs to stop
        internal const double StopSlackM = 0.5;     // still closing in, it can cover this before actually slowing
        internal const double StopMarginM = 0.5;    // slack on the stopper's side: it might still be short of the room
        internal const double MinSafeGapM = 0.9;    // ~= 0.5 m channel + 2 x 0.12 m chosen contact band half (covers the FBX's ~0.4 m cross-section)
        internal const int TriggerDepthDm = 20;     // the sweep is ~= 0.7 + 0.3*fire m deep, so 2 m depth always overlaps a full sweep
        internal const int MinTriggerDepthDm = 15;  // below this the sweep test is too thin to trust across frame timing (FixedUpdate -> Update)
        internal const int WallInsetDm = 5;         // entry edge sits this far inside the shooting wall (idle icicles are deeper, out at 1.2 m; mesh front = pivot + 0.70 m)
        internal const int GroupGapDm = 80;         // 8 m: tile/platform gap, enough for its own arrow volley
        internal const int OpeningClearDm = 20;     // lane mouth -> first wall, kept clear of the entry trigger
        internal const int MaxTraps = 255;          // trap index rides in one uvarint message byte
        internal const int MaxEmitters = 32;
        internal const float EmitterW = 0.5f, EmitterH = 0.3f, EmitterD = 0.06f; // FBX extents x d.MeshScale(0.5): tip-to-tip x, knot-to-wall-face y (knot -0.18, head front +0.10 of pivot)
        internal const int TripSlackMs = 300;       // past the whole cycle minus this = stale half a cycle after uplink loss
        internal const int HitSlackMs = 1500;       // a late hit report rejects

        // Distance to cover at run before the same-direction wall arrow closes in: react, then pick up speed.
        internal static double LeadM(double rangeM, TrapTuning tn)
            => (tn.PendRunCmps / 100.0) * (tn.ArrowCueMs / 1000.0 + (rangeM / 2.0) / (tn.ArrowSpeedCmps / 100.0));

        /// <summary>
        /// The lead must cover the run during ReactionMs plus both slacks and a further 0.5 m. At
        /// 700 cm/s that is 7 × 0.25 + 0.5 + 0.5 + 0.5 = 3.25 m. The 1e-9 lets an exact boundary
        /// pass despite float rounding.
        /// </summary>
        internal static bool StopperSafe(double leadM, TrapTuning tn)
            => leadM + 1e-9 >= (tn.PendRunCmps / 100.0) * (ReactionMs / 1000.0) + StopSlackM + StopMarginM + 0.5;

        // True when the lead left over past LeadM lies within the stop slack.
        internal static bool RunnerThreat(double leadM, double rangeM, TrapTuning tn)
        {
            // tTo is how far the given lead reaches past LeadM. A lead short of LeadM counts as no
            // threat.
            double tTo = leadM - LeadM(rangeM, tn);
            return tTo >= -1e-9 && tTo <= StopSlackM;
        }

        // Widest gap between adjacent lanes (sorted, in dm) minus 1 m, never below 0.
        internal static double SafeGapM(IList<int> sortedLanesDm)
        {
            // Starting at 0 means an empty or single-lane list gives 0, and gaps under 1 m clamp
            // to 0. Lanes at 0, 15 and 40 dm give gaps of 1.5 and 2.5 m, so the result is 1.5 m.
            double worst = 0.0;
            for (int i = 1; i < sortedLanesDm.Count; i++)
                worst = Math.Max(worst, (sortedLanesDm[i] - sortedLanesDm[i - 1]) / 10.0 - 1.0);
            return worst;
        }

        /// <summary>
        /// Metres × 100000 / (cm/s) gives ms: 3.5 m at 700 cm/s is 500 ms. The sign of distM is
        /// ignored, and a non-positive speed gives 0.
        /// </summary>
        internal static int DelayMs(double distM, int runCmps) => runCmps <= 0 ? 0 : (int)Math.Round(Math.Abs(distM) * 100000.0 / runCmps);

        // The along-lane trigger between the stopper lane and the room's inner wall, depth >= MinTriggerDepthDm, or null if the
        // room cannot give the stopper its 250 ms of road + flight time (the placer must skip and count it).
        internal static int[] CrossTrigger(bool fireAlongX, int[] roomDm, int firstLaneDm, int s, TrapTuning tn)
        {
            // roomDm is {x0, z0, x1, z1} in dm. The span is measured along the firing axis, and
            // the block lies across the other axis.
            int span = fireAlongX ? roomDm[2] - roomDm[0] : roomDm[3] - roomDm[1];
            double lead = LeadM(span / 10.0, tn);
            // The lead in m becomes dm rounded up. The -1e-6 keeps 5.3 m at 53 dm instead of 54
            // when float error lands just above.
            int anchor = (int)Math.Ceiling(lead * 10.0 - 1e-6);   // stopper anchor in dm from its lane mouth
            int a = s > 0 ? firstLaneDm - anchor : firstLaneDm + anchor - TriggerDepthDm;   // block straddles the anchor
            int b = a + TriggerDepthDm;
            int lo = fireAlongX ? roomDm[1] : roomDm[0];
            int hi = fireAlongX ? roomDm[3] : roomDm[2];
            // Clamping to the room's cross extent can thin the block or pull its far edge toward
            // the lane, so depth and lead are checked again afterward.
            a = Math.Max(a, lo);
            b = Math.Min(b, hi);
            // The lead is measured from the lane to the block's far edge: a when s > 0, b
            // otherwise.
            if (b - a < MinTriggerDepthDm || !StopperSafe((s > 0 ? firstLaneDm - a : b - firstLaneDm) / 10.0, tn)) return null;
            // Along the firing axis the block is inset WallInsetDm from both shooting walls.
            return fireAlongX ? new int[] { roomDm[0] + WallInsetDm, a, roomDm[2] - WallInsetDm, b } : new int[] { a, roomDm[1] + WallInsetDm, b, roomDm[3] - WallInsetDm };
        }

        // A crossfire aimed at one wall only (laser alcove): the trigger block just inside the emitters' own wall.
        internal static int[] FacingTrigger(int[] roomDm, int side)
        {
            // side picks the wall the 20 dm block sits flush with: 0 high Z, 1 low X, 2 low Z, any
            // other value high X. The other edges keep the inset. For a room spanning 0..100 dm,
            // side 0 gives x 5..95 and z 80..100.
            int x0 = roomDm[0] + WallInsetDm, z0 = roomDm[1] + WallInsetDm, x1 = roomDm[2] - WallInsetDm, z1 = roomDm[3] - WallInsetDm;
            switch (side)
            {
                case 0: z1 = roomDm[3]; z0 = z1 - TriggerDepthDm; break;
                case 1: x0 = roomDm[0]; x1 = x0 + TriggerDepthDm; break;
                case 2: z0 = roomDm[1]; z1 = z0 + TriggerDepthDm; break;
                default: x1 = roomDm[2]; x0 = x1 - TriggerDepthDm; break;
            }
            return new int[] { x0, z0, x1, z1 };
        }

        // Which trigger a predictor walk is currently standing on (room i spans triggers 2i,2i+1): side 0/1 =
        // -travel/+travel side, don't-care for the crossfire's own facing block. Lane position alone is enough: the block
        // covers the full room-width cross section, so the along-sign picks the side any interior X/Z resolves to.
        internal static void Entry(ArrowTrapDef def, int k, int[] roomDm, out bool alongLane, out int sign)
        {
            int[] tb = def.Triggers[k];
            int d = def.Emitters[0].Dir;
            // Odd directions fire along X. At least one emitter is required.
            bool fireAlongX = (d & 1) == 1;
            // A block whose firing-axis width equals the room minus both insets is taken as a
            // CrossTrigger block. Any other block is treated as the facing block.
            alongLane = fireAlongX ? tb[2] - tb[0] == roomDm[2] - roomDm[0] - 2 * WallInsetDm : tb[3] - tb[1] == roomDm[3] - roomDm[1] - 2 * WallInsetDm;
            // For the facing block the sign comes from the emitter direction alone: -1 for 0 and
            // 3, +1 otherwise.
            if (!alongLane) { sign = (d == 0 || d == 3) ? -1 : 1; return; }
            int lo = int.MaxValue, hi = int.MinValue;
            foreach (ArrowEmitterDef e in def.Emitters) { lo = Math.Min(lo, e.LaneDm); hi = Math.Max(hi, e.LaneDm); }
            // Comparing sums compares the block's centre with the lanes' centre without halving. A
            // block on the low side of the lanes gives +1.
            sign = (fireAlongX ? tb[1] + tb[3] : tb[0] + tb[2]) < lo + hi ? 1 : -1;
        }

        internal static int MaxDelayMs(ArrowTrapDef d)
        {
            int max = 0;
            // An empty emitter list gives 0.
            foreach (ArrowEmitterDef e in d.Emitters) max = Math.Max(max, Math.Max(e.DelayFwdMs, e.DelayRevMs));
            return max;
        }

        /// <summary>
        /// Flight time is RangeDm × 10000 / (cm/s) in ms, truncated: 100 dm at 2000 cm/s is 500 ms.
        /// A non-positive speed adds no flight time.
        /// </summary>
        internal static int DurationMs(ArrowTrapDef d, TrapTuning tn) => tn.ArrowCueMs + MaxDelayMs(d) + (tn.ArrowSpeedCmps > 0 ? d.RangeDm * 10000 / tn.ArrowSpeedCmps : 0);
        internal static int CycleMs(ArrowTrapDef d, TrapTuning tn) => DurationMs(d, tn) + tn.ArrowReloadMs;
        /// <summary>
        /// Hit reports get the whole volley plus HitSlackMs before they become stale.
        /// </summary>
        internal static int HitWindowMs(ArrowTrapDef d, TrapTuning tn) => DurationMs(d, tn) + HitSlackMs;

        // Slide test vs the swept lane band (half-thickness) and the player's height.
        internal static bool SweepHit(double laneOff, double along0, double along1, double pAlong, double pLane, double footY, double arrowY)
            => Math.Abs(pLane - laneOff) <= BandHalf + 1e-9 && along1 >= pAlong - PlayerRadius && along0 <= pAlong + PlayerRadius
               && footY - ArrowRadius <= arrowY && arrowY <= footY + 1.8 + ArrowRadius;

        // The room the report is for, from whatever the client last walked now: a crossing player's own trigger lands first, its
        // AdjacentOrEqual neighbor can lag one physics tick. the facing one-shot has no phase, so everything in the room is adjacent.
        private static bool RoomMatches(int reported, int lastRoom, int trapRoom, bool lastNeighbor)
            => trapRoom >= 0 && (reported == trapRoom || lastRoom == trapRoom || (lastNeighbor && (reported == -1 || reported == lastRoom)));

        /// <summary>
        /// Floor and index are checked before the test flag, so test trips still need a valid floor
        /// and index. A negative trapRoom never matches any room.
        /// </summary>
        internal static ArrowTripVerdict TripDecision(bool sameFloor, bool indexOk, bool active, int reportedRoom, int lastRoom, int trapRoom, bool lastNeighbor, long lastVolleyMs, long nowMs, int cycleMs, bool test)
        {
            if (!sameFloor) return ArrowTripVerdict.WrongFloor;
            if (!indexOk) return ArrowTripVerdict.BadIndex;
            if (test) return ArrowTripVerdict.Ok;
            if (!active) return ArrowTripVerdict.Inactive;
            if (!RoomMatches(reportedRoom, lastRoom, trapRoom, lastNeighbor)) return ArrowTripVerdict.WrongRoom;
            // A negative lastVolleyMs means no volley has fired yet, so there is no reload wait.
            // Otherwise a trip is refused until the cycle minus 300 ms has passed: a 3000 ms cycle
            // allows the next trip after 2700 ms.
            if (lastVolleyMs >= 0 && nowMs - lastVolleyMs < cycleMs - TripSlackMs) return ArrowTripVerdict.Reloading;
            return ArrowTripVerdict.Ok;
        }

        /// <summary>
        /// Uses the same floor, index and test order as TripDecision but has no active check. A
        /// rehit is refused before the volley time is looked at.
        /// </summary>
        internal static ArrowHitVerdict HitDecision(bool sameFloor, bool indexOk, int reportedRoom, int lastRoom, int trapRoom, bool lastNeighbor, bool rehitAllowed, long volleyMs, long nowMs, int windowMs, bool test)
        {
            if (!sameFloor) return ArrowHitVerdict.WrongFloor;
            if (!indexOk) return ArrowHitVerdict.BadIndex;
            if (test) return ArrowHitVerdict.Ok;
            if (!RoomMatches(reportedRoom, lastRoom, trapRoom, lastNeighbor)) return ArrowHitVerdict.WrongRoom;
            if (!rehitAllowed) return ArrowHitVerdict.Rehit;
            if (volleyMs < 0) return ArrowHitVerdict.NoVolley;
            // A report arriving exactly at windowMs is still accepted.
            if (nowMs - volleyMs > windowMs) return ArrowHitVerdict.Stale;
            return ArrowHitVerdict.Ok;
        }
    }
}
