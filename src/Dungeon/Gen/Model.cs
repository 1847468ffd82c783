/*
 * Holds the plain data that dungeon generation passes around: a branch spec, room templates from
 * the blueprint catalog, slot definitions, and the layout result made of rooms, corridors and
 * anchors, plus parameters, metadata, violations and the final result. Only RoomTemplate has
 * logic. It finds an opening by role, turns an opening's side and offset into a boundary point on
 * the template's local grid, measures Manhattan distance between two such points, tests rotation
 * bits, and lists distinct trap types. Every other type is fields with defaults, and most list
 * fields start as empty lists rather than null.
 */
using System;
using System.Collections.Generic;

namespace Rift.Dungeon.Gen
{
    // ===== Spec data =====

    internal sealed class BranchSpec
    {
        /// <summary>
        /// Most limits come as Min/Max pairs that bound one measured quantity, and some pairs share
        /// a trailing comment that applies to both.
        /// </summary>
        internal int LenMin, LenMax;        // length in beats (main-path beats)
        internal int TargetMin, TargetMax;  // nav-path distance to Boss Entrance
        internal int RoomsMin, RoomsMax;    // rooms.count (slots)
        internal int RestMin, RestMax;      // beats.rest
        internal int MonsterMin, MonsterMax;
        internal int TurnMin, TurnMax;      // signed lever.turn_per_push range
        internal int TrapMin;               // room.traps_min
        internal int AnchorsMin, AnchorsMax;
        internal int AfterRoomsMin;         // checkpoint-free stretch >= this
        /// <summary>
        /// Defaults to the "side" role, which is matched against an opening's Role string, as
        /// RoomTemplate.Find does.
        /// </summary>
        internal string Opening = "side";   // main-approach opening role
        internal int PctMin, PctMax;        // valid along-fraction window on main path
        internal bool ForceLever;           // lever required
        internal int LeverPortalMin;        // min lever->portal nav distance
        internal int Width = 10;            // connector width when branch is mounted
        internal int Separation = 4;
        /// <summary>
        /// All four kind strings start empty instead of null, so they can be compared without null
        /// checks.
        /// </summary>
        internal string KindTrap = "", KindTurn = "", KindRest = "", KindMonster = "";
    }

    // ===== Blueprint Catalog =====

    internal sealed class RoomTemplate
    {
        internal string Id;
        internal RoomType Type;
        internal int W, D;                 // template-local dims
        internal int Height;               // vertical span
        internal string BeatKind = "";
        internal List<string> SlotKinds = new List<string>();
        internal bool HasIntro;
        internal IRect Intro;              // tx coords within template footprint
        internal List<TplOpening> Openings = new List<TplOpening>();
        internal List<TplAnchor> Anchors = new List<TplAnchor>();
        internal bool AllowMirror;
        /// <summary>
        /// The default 15 is binary 1111, which sets bits 0 to 3 so all four quarter turns pass
        /// RotAllowed; a value of 5 would allow only 0 and 180 degrees.
        /// </summary>
        internal int AllowRotate = 15;     // bitmask, bit k = k*90deg allowed
        internal List<FloorCutDef> Cuts = new List<FloorCutDef>();
        internal List<PlatformDef> Platforms = new List<PlatformDef>();
        internal List<PendulumDef> Pendulums = new List<PendulumDef>();
        internal int Difficulty;
        internal bool AllowBypass;

        /// <summary>
        /// Scans in list order and returns the first opening whose Role equals the given string by
        /// ordinal comparison, so with duplicate roles the earlier one wins; returns null when
        /// nothing matches.
        /// </summary>
        internal TplOpening Find(string role)
        {
            for (int i = 0; i < Openings.Count; i++) if (Openings[i].Role == role) return Openings[i];
            return null;
        }

        /// <summary>Local floor-grid Manhattan distance between two openings' outward tiles
        /// (missing role = room center floor tile).</summary>
        internal int Traversal(TplOpening ins, TplOpening outs)
        {
            int ax, az, bx, bz;
            // A null opening stands for the room centre, found with integer division; with W=10
            // and D=7 that is (5,3), and a north opening at offset 2 maps to (2,7), giving a
            // distance of 3+4=7.
            if (ins == null) { ax = W / 2; az = D / 2; } else PointOf(ins, out ax, out az);
            if (outs == null) { bx = W / 2; bz = D / 2; } else PointOf(outs, out bx, out bz);
            return Math.Abs(ax - bx) + Math.Abs(az - bz);
        }

        internal void PointOf(TplOpening o, out int x, out int z)
        {
            // Points lie on the footprint edge itself (z=D or x=W), not one tile inside, and
            // Offset runs along that edge; any Side other than 0, 1 or 2 falls through to the east
            // case.
            switch (o.Side) { // 0 north(+z) 1 west(-x) 2 south(-z) 3 east(+x)
                case 0: x = o.Offset; z = D; break;
                case 1: x = 0;        z = o.Offset; break;
                case 2: x = o.Offset; z = 0; break;
                default: x = W;       z = o.Offset; break;
            }
        }
        /// <summary>
        /// Checks bit k of the AllowRotate mask, so k is the number of quarter turns.
        /// </summary>
        internal bool RotAllowed(int k) => (AllowRotate & (1 << k)) != 0;

        internal List<string> TrapTypes()
        {
            var l = new List<string>();
            // Only anchors whose Kind is "trap" count, and each Type is added once; the ordinal
            // sort makes the result independent of the order of the anchor list.
            for (int i = 0; i < Anchors.Count; i++) if (Anchors[i].Kind == "trap" && !l.Contains(Anchors[i].Type)) l.Add(Anchors[i].Type);
            l.Sort(StringComparer.Ordinal);
            return l;
        }
    }

    /// <summary>A slot in the DAG before layout: resolved on the main path or in a branch subgraph.</summary>
    internal sealed class SlotDef
    {
        /// <summary>
        /// Position on the main path; slots that belong to a branch instead carry a BranchSpec and
        /// a non-empty BranchOf.
        /// </summary>
        internal int Order;                 // index on the main path
        internal string Id;
        internal RoomType Type;
        internal List<string> Candidates = new List<string>();
        internal bool Gate;                 // key/boss slot
        internal BranchSpec Branch;         // non-null for branch slots
        internal string BranchOf = "";      // branch id, "" on main path
    }

    // ===== Layout result =====

    internal sealed class GenAnchor
    {
        internal string Kind, Id, Type;
        internal int X, Z, Dir;        // local tiles in room template
        internal bool Ambush;
        /// <summary>
        /// Defaults to "both" when the phase is not set.
        /// </summary>
        internal string Phase = "both";
    }

    internal sealed class GenRoom
    {
        internal string Id;
        internal GenKind Kind;
        internal RoomTemplate Template;
        internal GXf Xf;
        /// <summary>
        /// The world-tile footprint after the template is placed with Xf, as opposed to the
        /// template-local W and D.
        /// </summary>
        internal IRect Rect;            // PRIMARY world tile footprint
        internal int Height;
        internal string SlotId = "";
        internal bool HasIntro;
        internal IRect Intro;               // entrance intro slice
        internal string BeatKind = "";
        internal bool IsDeadEnd;
        internal bool IsBranch;
        internal bool LeverSwap;
        internal List<GenOpening> Openings = new List<GenOpening>();
        internal List<GenAnchor> Anchors = new List<GenAnchor>();
    }

    internal sealed class GenCorridor
    {
        internal string Id, From, To;
        internal int Width;
        internal CorrKind Kind;
        internal IRect Rect;
        internal bool AlongZ;
    }

    internal struct GenCircle
    {
        internal int X, Z, R;
        internal GenCircle(int x, int z, int r) { X = x; Z = z; R = r; }
    }

    internal sealed class GenParams
    {
        internal int FloorIndex = 0;
        /// <summary>
        /// Captures the generator's current version constant when the object is created.
        /// </summary>
        internal int GenVer = DungeonGenerator.GenVersion;
        internal List<GenCircle> Forbidden = new List<GenCircle>();
        /// <summary>
        /// Boss area size defaults to 60 unless the caller sets it.
        /// </summary>
        internal int BossDiameter = 60;
    }

    internal sealed class GenMeta
    {
        internal int Seed;
        internal int Attempt = -1;
        internal int GenVer;
        internal int FloorIndex;
        internal int EffectiveSeed;
        internal int PlacementTries;
        internal string Signature = "";
        internal List<string> MainPath = new List<string>();
        internal List<string> SlotOrder = new List<string>();
        internal int MainPathLength;
        internal int MaxBeatlessStretch;
        internal int CycleCount;
        internal int DeadEndCount;
        internal ulong SignatureHash;
        internal ulong LayoutHash;
        internal float BaseY;
        internal int BossCenterX, BossCenterZ, BossDiameter;
        internal float BossFloorY;
        internal GenCircle NextFloorForbidden;
        internal int BranchLength, BranchRooms, BranchTrapAnchors, BranchSwapRooms, LeverPortalDist;
        internal ulong AnchorHash;
    }

    internal sealed class GenViolation
    {
        internal string Code, Message;
        internal bool Warning;
        /// <summary>
        /// Warning defaults to false, so a violation is treated as an error unless it is marked
        /// otherwise.
        /// </summary>
        internal GenViolation(string code, string message, bool warning = false) { Code = code; Message = message; Warning = warning; }
        /// <summary>
        /// For code "X", message "m" and Warning set, this yields "X(warn): m"; without the flag it
        /// yields "X: m".
        /// </summary>
        public override string ToString() => Code + (Warning ? "(warn)" : "") + ": " + Message;
    }

    internal sealed class GenResult
    {
        internal List<GenRoom> Rooms = new List<GenRoom>();
        internal List<GenCorridor> Corridors = new List<GenCorridor>();
        /// <summary>
        /// Layout and Params start null, while Meta and the lists are created empty, so only the
        /// first two need null checks before they are filled.
        /// </summary>
        internal DungeonLayout Layout;
        internal GenParams Params;
        internal GenMeta Meta = new GenMeta();
        internal bool Fallback;
        internal List<GenViolation> LastViolations = new List<GenViolation>();
        internal List<string> AttemptFailures = new List<string>();
        internal string FailReason = "";
    }
}
