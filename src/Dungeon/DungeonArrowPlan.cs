/*
 * Fills a generated floor's layout with arrow traps in four steps. Build first turns each fixed
 * arrow room, plus the entry of the fork room, into volleys that are always present. It then
 * gathers random candidates from rooms that pass the exclusion checks: arrow_wall anchors, hub
 * blank walls and side-wall spots. One DungeonRng, seeded from the floor seed and floor index,
 * picks a variant for each candidate, one near arrow on the main route and a distance-spread set
 * for each route. Every candidate list is sorted by id before the shared RNG is consumed, so the
 * same floor always yields the same arrows, which Schedule then sets to Simul or Ripple timing.
 */
using System;
using System.Collections.Generic;
using Rift.Dungeon.Gen;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>План стрел: фиксированные залпы в стрелковых комнатах и случайные кандидаты на
    /// floor-комнатах с пешей дистанцией от входа; одна ближняя стрела + разброс остальных по
    /// дистанции. Выбор — лутбокс на сиде этажа.
    /// Геометрия стен и срабатывание у края — по ArrowMath; корректность — DungeonGenValidator.</summary>
    internal static class DungeonArrowPlan
    {
        // ── классификация комнат ───────────────────────────────────────────────────────
        private const string FixedTemplate = "br_arrow_a";
        /// <summary>
        /// Minimum walking distance from the entrance for random main-path candidates; branch rooms
        /// are exempt from it.
        /// </summary>
        private const int MinPathM = 30;
        /// <summary>
        /// Clearance radius in Dm units that a RoomOptions emitter must keep from every opening
        /// segment and every trap anchor.
        /// </summary>
        private const int SpotClearDm = 30;
        /// <summary>
        /// Lowest template-local z that RoomOptions will place an emitter at, even when a quarter
        /// of the depth is smaller.
        /// </summary>
        private const int MinSpotZ = 8;

        /// <summary>
        /// Fixed rooms get their volleys from AddFixed in Build and are therefore also excluded
        /// from random candidates.
        /// </summary>
        internal static bool IsFixed(GenRoom room)
        {
            return room.SlotId == "C_arrow" || room.SlotId == "H_final"
                || (room.Template != null && room.Template.Id == FixedTemplate);
        }

        /// <summary>Триггер/обход/кат-сцена/путь на арену — стрелы там опасны или лишние.</summary>
        internal static bool Excluded(GenRoom room)
        {
            // Exclusion goes by slot id first; only unlisted slots reach the fixed, side-room,
            // quiet-beat and cut/pendulum checks.
            switch (room.SlotId)
            {
                case "entry": case "MZ1": case "MZ2": case "MZ3": case "MZ4":
                case "F_switch": case "I_wait": case "exit_alt": case "portal":
                case "B_blade":
                case "D_fire_jump":
                    return true;
                default:
                    if (IsFixed(room)) return true;
                    // Side rooms are excluded except the lever slot.
                    if (room.Kind == GenKind.Side && room.SlotId != "lever") return true;
                    if (IsQuietBeat(room)) return true;
                    return room.Template != null && (room.Template.Cuts.Count > 0 || room.Template.Pendulums.Count > 0);
            }
        }

        private static bool IsQuietBeat(GenRoom room)
        {
            return room.BeatKind == "rest" || room.BeatKind == "ambush" || room.BeatKind == "gallery";
        }

        /// <summary>Хаб исключён при ≥3 рёбрах или если исключён любой его сосед, не являющийся хабом;
        /// прочие комнаты — по Excluded.
        /// quietNeighborOk: сосед с тихим beat_kind не исключает хаб.</summary>
        internal static bool[] ExcludedRooms(GenResult r, GenGraph g, bool quietNeighborOk = false)
        {
            // Indexed like r.Rooms, true meaning the room gets no random candidate.
            bool[] a = new bool[r.Rooms.Count];
            for (int i = 0; i < a.Length; i++)
            {
                GenRoom ri = r.Rooms[i];
                if (ri.Kind == GenKind.Hub)
                {
                    // A hub with three or more edges is excluded outright; the loop below can only
                    // add exclusions, never clear this one.
                    a[i] = g.Adj[i].Count >= 3;
                    foreach (int e in g.Adj[i])
                    {
                        GenRoom nb = r.Rooms[g.Other(e, i)];
                        // Hub neighbours never exclude a hub; a quiet neighbour is forgiven only
                        // when quietNeighborOk is set. Non-hub rooms use Excluded directly, so the
                        // flag changes only hub results.
                        if (nb.Kind != GenKind.Hub && Excluded(nb) && (!quietNeighborOk || !IsQuietBeat(nb))) a[i] = true;
                    }
                }
                else a[i] = Excluded(ri);
            }
            return a;
        }

        /// <summary>
        /// Side uses the room convention 0 +Z, 1 -X, 2 -Z, 3 +X; Center is the coordinate along
        /// that wall: x for even sides, z for odd ones.
        /// </summary>
        internal struct Opening { internal int Side, Center, Width; }

        /// <summary>Все проёмы комнаты: статический слот — как рассчитан, хаб — по рёбрам. Side
        /// в терминах комнаты: 0 +Z,1 -X,2 -Z,3 +X.</summary>
        internal static List<Opening> Openings(GenResult r, GenGraph g, int i)
        {
            List<Opening> op = new List<Opening>();
            GenRoom room = r.Rooms[i];
            if (room.Kind != GenKind.Hub)
            {
                foreach (GenOpening o in room.Openings)
                    op.Add(new Opening { Side = o.Dir, Center = (o.Dir & 1) == 0 ? o.X : o.Z, Width = o.Width });
                return op;
            }
            foreach (int e in g.Adj[i])
            {
                // Face2 returns the shared face in half-units: they are compared with doubled rect
                // bounds and halved for Center.
                g.Face2(i, e, out int c0, out int c1);
                // A corridor along Z meets the +Z wall when its face reaches twice Z1, otherwise
                // -Z; one along X meets -X when at or below twice X0, otherwise +X.
                int side = g.CAlongZ[e]
                    ? (c1 >= 2 * room.Rect.Z1 ? 0 : 2)
                    : (c0 <= 2 * room.Rect.X0 ? 1 : 3);
                op.Add(new Opening { Side = side, Center = (side & 1) == 0 ? c0 / 2 : c1 / 2,
                    Width = r.Corridors[e].Width });
            }
            return op;
        }

        internal static int[] RoomDm(GenRoom room)
        {
            // Room rectangle in the x0, z0, x1, z1 order the trigger arrays share, scaled by 10 to
            // the Dm units of emitters.
            return new int[] { room.Rect.X0 * 10, room.Rect.Z0 * 10, room.Rect.X1 * 10, room.Rect.Z1 * 10 };
        }

        // ── кандидаты ──────────────────────────────────────────────────────────────────

        private sealed class Cand
        {
            /// <summary>
            /// Room id plus a local tag; sorting by it fixes the order in which the RNG is
            /// consumed.
            /// </summary>
            internal string Id;
            /// <summary>
            /// Index into r.Rooms, used by TakeSpread to allow at most one pick per room.
            /// </summary>
            internal int Room;
            internal int Dist;
            internal bool Branch;
            /// <summary>
            /// Every option already carries Id, room, distance and branch flag from AddCand; Pick
            /// is the one variant chosen.
            /// </summary>
            internal List<ArrowTrapDef> Options;
            internal ArrowTrapDef Pick;
        }

        internal static void Build(GenResult r, TrapTuning tn)
        {
            DungeonLayout l = r.Layout;
            // Clearing first lets Build run again on the same result without keeping old arrows.
            l.Arrows.Clear();
            if (r.Rooms.Count == 0) return;
            GenGraph g = new GenGraph(r);
            int wait = -1;
            // If several rooms use I_wait, the last one wins.
            for (int i = 0; i < r.Rooms.Count; i++) if (r.Rooms[i].SlotId == "I_wait") wait = i;
            // Walking distances over the room graph from room 0; they are halved below because two
            // units are one step.
            long[] fromEntry = DungeonGenMetrics.Dist2All(g, 0);
            long[] fromWait = wait >= 0 ? DungeonGenMetrics.Dist2All(g, wait) : null;

            // дистанция пешего пути (2 = 1 шаг) от входа; для ветки — от I_wait
            int Dist(int i)
            {
                long[] d = r.Rooms[i].IsBranch ? fromWait : fromEntry;
                // Unreachable rooms, or branch rooms on a floor with no I_wait, get -1 and are
                // skipped as random candidates.
                return d != null && d[i] != long.MaxValue ? (int)(d[i] / 2) : -1;
            }

            foreach (GenRoom room in r.Rooms)
            {
                if (IsFixed(room))
                    AddFixed(l, room, room.Anchors, Math.Max(0, Dist(r.Rooms.IndexOf(room))), tn);
                else if (room.SlotId == "A_fork" && room.Template != null)
                    // Вход: template-local x=W, z=14/18
                    AddFixed(l, room, EntryAnchors(room), Math.Max(0, Dist(r.Rooms.IndexOf(room))), tn);
            }

            // ── случайные кандидаты: на основном пути не ближе 30 м от входа
            bool[] excluded = ExcludedRooms(r, g);
            List<Cand> cand = new List<Cand>();
            for (int i = 0; i < r.Rooms.Count; i++)
            {
                GenRoom room = r.Rooms[i];
                int dist = Dist(i);
                // Example: with MinPathM 30, a main-path room at distance 25 is skipped, but a
                // branch room at distance 5 stays.
                if (excluded[i] || dist < 0 || (!room.IsBranch && dist < MinPathM)) continue;
                // A hub yields at most one candidate, h0, whose options are its possible
                // blank-wall volleys.
                if (room.Kind == GenKind.Hub) { AddCand(cand, r, i, "h0", HubOptions(r, g, i, tn), dist); continue; }
                if (room.Template == null) continue;
                foreach (GenAnchor a in room.Anchors)
                {
                    if (a.Kind != "trap" || a.Type != "arrow_wall") continue;
                    List<ArrowTrapDef> op = new List<ArrowTrapDef>();
                    // An anchor candidate has a single option, or none if it gets no trigger or
                    // fails the spot validator; AddCand drops empty lists.
                    AddOption(op, r, g, i, Single(room, a.X, a.Z, a.Dir, a.Phase, ArrowSource.RandomAnchor), tn, a.Id);
                    AddCand(cand, r, i, a.Id, op, dist);
                }
                if (room.SlotId == "E_frost" || room.SlotId == "G_lightning" || room.BeatKind == "obstacle")
                    AddCand(cand, r, i, "r0", RoomOptions(r, g, i, tn), dist);
            }

            // стабильный порядок до выбора: выбор ВАРИАНТА — лутбокс на сиде этажа
            cand.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            // The seed, the floor index and the hash of "arrowAmbush" are mixed, so this stream
            // does not depend on other uses of the floor seed.
            DungeonRng vr = new DungeonRng(DungeonRng.Mix((ulong)(uint)r.Meta.Seed, (ulong)(uint)r.Meta.FloorIndex,
                DungeonRng.Fnv1a64("arrowAmbush")));
            // Variants are drawn in sorted id order; if that order changed, the same seed would
            // give different arrows.
            foreach (Cand c in cand) c.Pick = c.Options[vr.Next(c.Options.Count)];

            List<Cand> main = cand.FindAll(c => !c.Branch);
            List<Cand> side = cand.FindAll(c => c.Branch);
            List<Cand> mainPick = new List<Cand>();
            if (tn.ArrowRandomMain > 0)
            {
                // The near arrow must lie within ArrowNearMinM..ArrowNearMaxM metres on the main
                // route.
                List<Cand> near = main.FindAll(c => c.Dist >= tn.ArrowNearMinM && c.Dist <= tn.ArrowNearMaxM);
                Cand nc = null;
                if (near.Count == 0)
                {
                    // Основной маршрут не должен терять раннюю стрелу только из-за тихого соседа хаба.
                    bool[] strict = ExcludedRooms(r, g, true);
                    for (int i = 0; i < r.Rooms.Count; i++)
                        if (excluded[i] && !strict[i] && !r.Rooms[i].IsBranch && Dist(i) >= tn.ArrowNearMinM && Dist(i) <= tn.ArrowNearMaxM)
                            AddCand(near, r, i, "h0", HubOptions(r, g, i, tn), Dist(i));
                    // The extra candidates are sorted and given variants in the same way before
                    // one is drawn from them.
                    near.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
                    foreach (Cand c in near) c.Pick = c.Options[vr.Next(c.Options.Count)];
                }
                if (near.Count > 0) nc = near[vr.Next(near.Count)];
                else foreach (Cand c in main) if (c.Dist >= tn.ArrowNearMinM && (nc == null || c.Dist < nc.Dist)) nc = c;
                // The near pick counts toward ArrowRandomMain, and TakeSpread measures its gap
                // against it.
                if (nc != null) { mainPick.Add(nc); main.Remove(nc); }
            }
            // When ArrowRandomMain is zero or less, no near pick is made and TakeSpread adds
            // nothing.
            TakeSpread(vr, main, mainPick, tn.ArrowRandomMain, tn.ArrowPickGapM);

            List<Cand> sidePick = new List<Cand>();
            TakeSpread(vr, side, sidePick, tn.ArrowRandomBranch, tn.ArrowPickGapM);

            foreach (Cand c in mainPick) l.Arrows.Add(c.Pick);
            foreach (Cand c in sidePick) l.Arrows.Add(c.Pick);
            // This sort also interleaves the fixed volleys added earlier, so Schedule walks all
            // arrows in id order.
            l.Arrows.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            foreach (ArrowTrapDef d in l.Arrows) Schedule(d, r.Meta, tn);
        }

        /// <summary>Случайный порядок + разброс между выбранными — фиксированный gap по дистанции,
        /// не больше одной стрелы на комнату.</summary>
        private static void TakeSpread(DungeonRng rng, List<Cand> pool, List<Cand> picked, int max, int gapM)
        {
            // The shuffle comes from the same seeded stream, so the acceptance order is still
            // repeatable.
            rng.Shuffle(pool);
            foreach (Cand c in pool)
            {
                if (picked.Count >= max) break;
                // Greedy acceptance. Example: with gapM 20 and a pick at distance 35, a candidate
                // at 50 is rejected (15 < 20) and one at 60 is accepted, unless it lies in an
                // already used room.
                if (picked.TrueForAll(p => p.Room != c.Room && System.Math.Abs(p.Dist - c.Dist) >= gapM))
                    picked.Add(c);
            }
        }

        /// <summary>Диапазон lane по эмиттерам залпа.</summary>
        private static void LaneRange(ArrowTrapDef d, out int lo, out int hi)
        {
            // With no emitters lo stays above hi; Schedule then sees lo != hi.
            lo = int.MaxValue; hi = int.MinValue;
            foreach (ArrowEmitterDef e in d.Emitters) { lo = Math.Min(lo, e.LaneDm); hi = Math.Max(hi, e.LaneDm); }
        }

        /// <summary>Pattern залпа: у многострельных залпов по сиду и id — Ripple (волна с задержками
        /// по эмиттерам), иначе Simul.</summary>
        private static void Schedule(ArrowTrapDef d, GenMeta meta, TrapTuning tn)
        {
            LaneRange(d, out int lo, out int hi);
            // Only volleys whose emitters span more than one lane can ripple; the low bit of a
            // per-id hash decides, so the choice is stable per floor and trap.
            d.Pattern = lo != hi && (DungeonRng.Mix((ulong)(uint)meta.Seed, (ulong)(uint)meta.FloorIndex,
                DungeonRng.Fnv1a64(d.Id)) & 1) != 0 ? ArrowPattern.Ripple : ArrowPattern.Simul;
            if (d.Pattern != ArrowPattern.Ripple) return;
            // An odd Dir fires along X, so lanes are z values and the trigger's z bounds (indices
            // 1 and 3) are summed.
            bool xAxis = (d.Emitters[0].Dir & 1) == 1;
            for (int ti = 0; ti < d.Triggers.Count; ti++)
            {
                int[] t = d.Triggers[ti];
                // центр триггера по оси lane → волна идёт от ближнего к нему края
                int coord = xAxis ? t[1] + t[3] : t[0] + t[2];
                // Both sides are doubled: the trigger centre is compared with the lane midpoint.
                // Example: lanes 100..300 and trigger z 60..100 give 160 < 400, so the wave starts
                // at lane 100.
                int start = coord < lo + hi ? lo : hi;
                foreach (ArrowEmitterDef e in d.Emitters)
                {
                    // The lane offset from the start edge, divided by 10, is turned into a delay
                    // at PendRunCmps; in the example the lane-300 emitter is timed for 20.
                    int ms = ArrowMath.DelayMs((e.LaneDm - start) / 10.0, tn.PendRunCmps);
                    // Trigger 0 sets the forward delays; every later trigger writes the reverse
                    // delays.
                    if (ti == 0) e.DelayFwdMs = ms; else e.DelayRevMs = ms;
                }
            }
        }

        private static ArrowTrapDef Single(GenRoom room, int x, int z, int dir, string phase, ArrowSource src)
        {
            ArrowTrapDef d = new ArrowTrapDef
            {
                Phase = phase,
                Source = src,
                RangeDm = ((dir & 1) == 1 ? room.Rect.W : room.Rect.D) * 10
            };
            d.Emitters.Add(Emitter(x, z, dir));
            return d;
        }

        private static ArrowEmitterDef Emitter(int x, int z, int dir)
        {
            // LaneDm is the coordinate across the firing direction: z for odd Dir, x for even.
            return new ArrowEmitterDef { XDm = x * 10, ZDm = z * 10, Dir = dir,
                LaneDm = ((dir & 1) == 1 ? z : x) * 10 };
        }

        /// <summary>Триггеры поперёк залпа: первый — со стороны входного проёма,
        /// при bothWays — ещё и с противоположной.</summary>
        private static void AddCrossTriggers(ArrowTrapDef d, GenRoom room, bool bothWays, TrapTuning tn)
        {
            bool xAxis = (d.Emitters[0].Dir & 1) == 1;
            LaneRange(d, out int lo, out int hi);
            // сторона входного проёма по оси lane
            int first = 1;
            // Doubled so it can be compared with lo + hi; if several openings have role "in", the
            // last one decides. Example: lanes 140..180 and an entrance at z 5 give 100 < 320, so
            // the first trigger starts from lo.
            foreach (GenOpening o in room.Openings) if (o.Role == "in") first = ((xAxis ? o.Z : o.X) * 20 < lo + hi ? 1 : -1);
            int ways = bothWays ? 2 : 1;
            // First flips after each pass, so with bothWays the second trigger starts from the
            // opposite lane edge.
            for (int w = 0; w < ways; w++, first = -first)
            {
                int[] trig = ArrowMath.CrossTrigger(xAxis, RoomDm(room), first > 0 ? lo : hi, first, tn);
                // CrossTrigger may return null; such a side simply gets no trigger.
                if (trig != null) d.Triggers.Add(trig);
            }
        }

        private static List<GenAnchor> EntryAnchors(GenRoom room)
        {
            // два arrow_wall у входа: template-local x=W, z=14/18, Phase «both»
            List<GenAnchor> list = new List<GenAnchor>();
            foreach (int edge in new int[] { 14, 18 })
            {
                // Xf maps the template point (W, 14 or 18) into room-local coordinates, which are
                // then offset by the room's rect origin.
                room.Xf.Apply(room.Template.W, edge, out int lx, out int lz);
                list.Add(new GenAnchor
                {
                    Kind = "trap", Id = "entry" + edge, Type = "arrow_wall",
                    X = room.Rect.X0 + lx, Z = room.Rect.Z0 + lz,
                    Dir = room.Xf.Dir(1), Phase = "both"
                });
            }
            return list;
        }

        // ── соседние anchor одной phase и оси с шагом ≤8 единиц → один залп ──

        internal static int AnchorCoord(GenAnchor a) { return (a.Dir & 1) == 1 ? a.Z : a.X; }
        private static void AddFixed(DungeonLayout l, GenRoom room, List<GenAnchor> source, int dist, TrapTuning tn)
        {
            // Only arrow_wall trap anchors form volleys; other anchors in the list are ignored.
            List<GenAnchor> anchors = source.FindAll(a => a.Kind == "trap" && a.Type == "arrow_wall");
            // Sorting by phase, axis parity and lane coordinate puts volley members next to each
            // other; the id breaks ties for a stable order.
            anchors.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.Phase, b.Phase);
                if (c == 0) c = (a.Dir & 1).CompareTo(b.Dir & 1);
                if (c == 0) c = AnchorCoord(a).CompareTo(AnchorCoord(b));
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });
            int run = 0;
            // The loop runs to Count so the last run is flushed; an empty list never enters it.
            for (int i = 1; i <= anchors.Count; i++)
            {
                // Gaps are checked between neighbours, not against the run start. Example: coords
                // 10, 16, 22, 35 group 10..22 (gaps of 6) and leave 35 alone (gap 13). Only axis
                // parity is compared, so opposite-facing anchors on one axis can merge.
                if (i < anchors.Count && anchors[i].Phase == anchors[run].Phase
                    && (anchors[i].Dir & 1) == (anchors[run].Dir & 1)
                    && (AnchorCoord(anchors[i]) - AnchorCoord(anchors[i - 1])) * 10 <= 80) continue;
                GenAnchor f = anchors[run];
                ArrowTrapDef d = new ArrowTrapDef
                {
                    Room = room.Id,
                    Phase = f.Phase,
                    Source = ArrowSource.Fixed,
                    Branch = room.IsBranch,
                    PathDistM = dist,
                    RangeDm = ((f.Dir & 1) == 1 ? room.Rect.W : room.Rect.D) * 10
                };
                string minId = f.Id;
                for (int j = run; j < i; j++)
                {
                    d.Emitters.Add(Emitter(anchors[j].X, anchors[j].Z, anchors[j].Dir));
                    if (string.CompareOrdinal(anchors[j].Id, minId) < 0) minId = anchors[j].Id;
                }
                // The volley id uses the smallest anchor id in the run, so it does not depend on
                // the sort tie-break.
                d.Id = room.Id + "/" + minId;
                // Fixed volleys get triggers from both sides only in branch rooms.
                AddCrossTriggers(d, room, room.IsBranch, tn);
                // A run with no trigger adds no volley.
                if (d.Triggers.Count > 0) l.Arrows.Add(d);
                run = i;
            }
        }

        private static void AddCand(List<Cand> cand, GenResult r, int i, string local,
            List<ArrowTrapDef> options, int dist)
        {
            // An empty option list adds no candidate, so every Cand has at least one option to
            // pick from.
            if (options.Count == 0) return;
            GenRoom room = r.Rooms[i];
            string id = room.Id + "/" + local;
            foreach (ArrowTrapDef d in options)
            {
                // All options share one id, so whichever variant is picked sorts and ripples the
                // same way.
                d.Id = id; d.Room = room.Id; d.PathDistM = dist; d.Branch = room.IsBranch;
            }
            cand.Add(new Cand { Id = id, Room = i, Dist = dist, Branch = room.IsBranch, Options = options });
        }

        private static void AddOption(List<ArrowTrapDef> options, GenResult r, GenGraph g, int i,
            ArrowTrapDef d, TrapTuning tn, string ownAnchor)
        {
            // Hub volleys arrive with triggers already set by HubOptions; others get cross
            // triggers from both sides here.
            if (d.Source != ArrowSource.RandomHub) AddCrossTriggers(d, r.Rooms[i], true, tn);
            // ownAnchor names the anchor the volley comes from, empty for generated spots; any
            // validator error drops the option.
            if (d.Triggers.Count > 0 && DungeonGenValidator.ArrowSpotError(r, g, i, d, ownAnchor) == null) options.Add(d);
        }

        /// <summary>Хаб: каждая глухая стена (без проёма) — залп из её середины перпендикулярно стене.
        /// Триггеры — у проёмов: напротив стены фронтальный, сбоку поперечный. Вариант с более чем
        /// двумя триггерами отбрасывается.</summary>
        private static List<ArrowTrapDef> HubOptions(GenResult r, GenGraph g, int i, TrapTuning tn)
        {
            List<ArrowTrapDef> options = new List<ArrowTrapDef>();
            GenRoom room = r.Rooms[i];
            List<Opening> open = Openings(r, g, i);
            // стабильный порядок проёмов по стороне
            open.Sort((a, b) => a.Side.CompareTo(b.Side));
            IRect rr = room.Rect;
            for (int wall = 0; wall < 4; wall++)
            {
                // Walls that have an opening never host an emitter; only blank walls are tried.
                if (open.Exists(o => o.Side == wall)) continue;
                // The emitter sits on the blank wall's line at its midpoint, rounded down, and
                // fires toward the opposite wall.
                int px = wall == 1 ? rr.X0 : wall == 3 ? rr.X1 : (rr.X0 + rr.X1) / 2;
                int pz = wall == 2 ? rr.Z0 : wall == 0 ? rr.Z1 : (rr.Z0 + rr.Z1) / 2;
                ArrowTrapDef d = Single(room, px, pz, GDir.Opp(wall), "both", ArrowSource.RandomHub);
                bool px2 = (wall & 1) == 1;
                foreach (Opening o in open)
                {
                    // An opening on the wall the arrows fly toward gets a facing trigger; one on a
                    // flank gets a cross trigger, +1 when it is on the low side (-Z or -X) of the
                    // lane axis.
                    int[] trig = o.Side == GDir.Opp(wall)
                        ? ArrowMath.FacingTrigger(RoomDm(room), o.Side)
                        : ArrowMath.CrossTrigger(px2, RoomDm(room), d.Emitters[0].LaneDm,
                            o.Side == (px2 ? 2 : 1) ? 1 : -1, tn);
                    if (trig != null) d.Triggers.Add(trig);
                }
                // не больше двух триггеров
                if (d.Triggers.Count <= 2) AddOption(options, r, g, i, d, tn, "");
            }
            return options;
        }

        private static List<ArrowTrapDef> RoomOptions(GenResult r, GenGraph g, int i, TrapTuning tn)
        {
            List<ArrowTrapDef> options = new List<ArrowTrapDef>();
            GenRoom room = r.Rooms[i];
            RoomTemplate tpl = room.Template;
            // позиции на двух боковых стенах шаблона (x=0 и x=W) в средней части глубины
            for (int side = 0; side < 2; side++)
            {
                // The range covers the middle half of the template depth, from its ceiling
                // quarter. Example: D 40 gives lz 10..30, D 20 gives 8..15 because of MinSpotZ.
                for (int lz = Math.Max(MinSpotZ, (tpl.D + 3) / 4); lz <= 3 * tpl.D / 4; lz++)
                {
                    // The left wall fires along template +X (Dir 3), the right one along -X (Dir
                    // 1), both rotated into the room by Xf.
                    room.Xf.Apply(side == 0 ? 0 : tpl.W, lz, out int x, out int z);
                    ArrowTrapDef d = Single(room, room.Rect.X0 + x, room.Rect.Z0 + z,
                        room.Xf.Dir(side == 0 ? 3 : 1), "both", ArrowSource.RandomRoom);
                    ArrowEmitterDef e = d.Emitters[0];
                    bool ok = true;
                    // не ближе SpotClearDm к любому проёму
                    foreach (GenOpening o in room.Openings)
                    {
                        int half = o.Width * 5;
                        // The distance is measured to the opening segment: its half width is taken
                        // off the axis along its wall, x for even Dir and z for odd Dir.
                        long dx = Math.Max(Math.Abs(e.XDm - o.X * 10) - ((o.Dir & 1) == 0 ? half : 0), 0);
                        long dz = Math.Max(Math.Abs(e.ZDm - o.Z * 10) - ((o.Dir & 1) == 1 ? half : 0), 0);
                        if (dx * dx + dz * dz < SpotClearDm * SpotClearDm) ok = false;
                    }
                    // и к другим trap-anchor комнаты
                    foreach (GenAnchor a in room.Anchors)
                    {
                        long dx = e.XDm - a.X * 10, dz = e.ZDm - a.Z * 10;
                        // Only trap anchors count; other anchor kinds do not block a spot.
                        if (a.Kind == "trap" && dx * dx + dz * dz < SpotClearDm * SpotClearDm) ok = false;
                    }
                    // Each spot that passes becomes a separate option, so one r0 candidate can
                    // hold many variants for the RNG to choose from.
                    if (ok) AddOption(options, r, g, i, d, tn, "");
                }
            }
            return options;
        }
    }
}
