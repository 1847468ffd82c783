/*
 * Turns each generated room's template traps into world-placed layout records and then
 * fingerprints the result. Build keeps only rooms whose template has cuts, platforms or pendulums,
 * orders them by id, and maps each rect or point through the room transform onto the room origin.
 * Each pit anchor is emitted right after its cut. Build first clears the layout lists, then sets
 * the versions and tuning, and hands the arrow plan to DungeonArrowPlan.Build last. Canonical
 * writes the layout to a string in list order, and TrapHash hashes that string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rift.Dungeon.Gen;

namespace Rift.Dungeon
{
    internal static class DungeonTrapPlan
    {
        internal const int TrapPlanVersion = 8;                     // v7 + arrow volleys

        internal static void Build(GenResult r, TrapTuning tuning)
        {
            DungeonLayout l = r.Layout;
            // Clearing first lets Build run again on the same layout without duplicating entries.
            l.FloorCuts.Clear();
            l.Platforms.Clear();
            l.TrapDefs.Clear();
            l.Pendulums.Clear();

            List<GenRoom> rooms = new List<GenRoom>();
            foreach (GenRoom g in r.Rooms) if (g.Template != null &&
                (g.Template.Cuts.Count > 0 || g.Template.Platforms.Count > 0 || g.Template.Pendulums.Count > 0)) rooms.Add(g);
            // An ordinal sort by id makes the output order independent of the order of r.Rooms and
            // of culture, which keeps Canonical and TrapHash deterministic.
            rooms.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));

            foreach (GenRoom g in rooms)
            {
                RoomTemplate t = g.Template;

                List<FloorCutDef> cuts = new List<FloorCutDef>();
                foreach (FloorCutDef c in t.Cuts)
                {
                    // Template rects are room-local; Place turns them into world cells.
                    IRect p = Place(g, c.X0, c.Z0, c.X1, c.Z1);
                    cuts.Add(new FloorCutDef
                    {
                        Id = g.Id + "/" + c.Id, Room = g.Id, Trap = c.Trap, Depth = c.Depth, RampWidth = c.RampWidth,
                        X0 = p.X0, Z0 = p.Z0, X1 = p.X1, Z1 = p.Z1,
                        RampEdge = g.Xf.Dir(c.RampEdge), RampRise = g.Xf.Dir(c.RampRise),
                    });
                }
                cuts.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
                foreach (FloorCutDef cut in cuts)
                {
                    l.FloorCuts.Add(cut);
                    // An anchor is tied to a cut only by matching its Id against cut.Trap, so pit
                    // anchors that match no cut are never emitted. For example, cut Trap "p1" in
                    // room "r3" yields TrapDef "r3/p1".
                    foreach (GenAnchor a in g.Anchors)   // the pit trap anchors that belong to this cut
                        if (a.Kind == "trap" && a.Type == "pit" && a.Id == cut.Trap)
                            l.TrapDefs.Add(new TrapDef { Id = g.Id + "/" + a.Id, Room = g.Id, Type = a.Type, X = a.X, Z = a.Z, Phase = a.Phase, Swap = g.LeverSwap });
                }

                List<PlatformDef> pl = new List<PlatformDef>();
                foreach (PlatformDef p in t.Platforms)
                {
                    IRect m = Place(g, p.X0, p.Z0, p.X1, p.Z1);
                    pl.Add(new PlatformDef
                    {
                        Id = g.Id + "/" + p.Id, Room = g.Id, Cut = g.Id + "/" + p.Cut, Kind = p.Kind,
                        X0 = m.X0, Z0 = m.Z0, X1 = m.X1, Z1 = m.Z1,
                        PathDir = p.Kind == PlatformKind.Moving ? g.Xf.Dir(p.PathDir) : 0,
                        Travel = p.Travel, SpeedCmps = p.SpeedCmps, PauseMs = p.PauseMs, PhaseMs = p.PhaseMs,
                    });
                }
                pl.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
                l.Platforms.AddRange(pl);

                List<PendulumDef> pd = new List<PendulumDef>();
                // Scaling the transform's W and D by 10 lets Apply map decimetre offsets, which
                // are then added to the room origin times 10. For example, origin X0 = 12 and rx =
                // 35 give XDm = 155.
                GXf dx = g.Xf; dx.W *= 10; dx.D *= 10;     // pendulum offsets live on the 0.1-m grid
                foreach (PendulumDef pend in t.Pendulums)
                {
                    int rx, rz;
                    dx.Apply(pend.XDm, pend.ZDm, out rx, out rz);
                    pd.Add(new PendulumDef
                    {
                        Id = g.Id + "/" + pend.Id, Room = g.Id,
                        XDm = g.Rect.X0 * 10 + rx, ZDm = g.Rect.Z0 * 10 + rz,
                        SwingDir = g.Xf.Dir(3), PhaseMs = pend.PhaseMs, PeriodMs = pend.PeriodOr(tuning),
                    });
                }
                pd.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
                l.Pendulums.AddRange(pd);
            }
            // Version 2 is set only when cuts or platforms exist; a layout with only pendulums
            // stays at 1.
            l.FormatVersion = l.FloorCuts.Count + l.Platforms.Count > 0 ? 2 : 1;
            l.TrapPlanVersion = TrapPlanVersion;
            l.TrapTuning = tuning;
            // Arrows are emptied here because DungeonArrowPlan.Build fills them after the other
            // trap lists are done.
            l.Arrows.Clear();
            DungeonArrowPlan.Build(r, tuning);
        }

        private static IRect Place(GenRoom room, int x0, int z0, int x1, int z1)
        {
            int ax, ay, bx, by;
            room.Xf.Apply(x0, z0, out ax, out ay);
            room.Xf.Apply(x1, z1, out bx, out by);
            // Rotation or mirroring can swap corners, so min and max restore X0 <= X1 and Z0 <=
            // Z1. For example, transformed corners (4,1) and (1,3) give the local rect
            // (1,1)-(4,3).
            return new IRect(room.Rect.X0 + Math.Min(ax, bx), room.Rect.Z0 + Math.Min(ay, by), room.Rect.X0 + Math.Max(ax, bx), room.Rect.Z0 + Math.Max(ay, by));
        }

        internal static string Canonical(DungeonLayout l)
        {
            StringBuilder b = new StringBuilder();
            // Each record has a letter prefix, '|' between fields and ';' after it, in list order,
            // so reordering any list changes the hash.
            b.Append('v').Append(l.FormatVersion).Append(';');
            foreach (FloorCutDef c in l.FloorCuts)
            {
                b.Append("C|").Append(c.Id).Append('|').Append(c.X0).Append(',').Append(c.Z0).Append(',').Append(c.X1).Append(',').Append(c.Z1).Append('|').Append(c.Depth).Append('|')
                    .Append(TrapDir.Name(c.RampEdge)).Append(TrapDir.Name(c.RampRise)).Append(c.RampWidth).Append('|').Append(c.Trap).Append(';');
            }
            foreach (PlatformDef p in l.Platforms)
            {
                b.Append("P|").Append(p.Id).Append('|').Append(p.Cut).Append('|').Append(p.Kind).Append('|').Append(p.X0).Append(',').Append(p.Z0).Append(',').Append(p.X1).Append(',').Append(p.Z1);
                // Static platforms carry no path fields.
                if (p.Kind == PlatformKind.Moving) b.Append('|').Append(TrapDir.Name(p.PathDir)).Append(p.Travel).Append(',').Append(p.SpeedCmps).Append(',').Append(p.PauseMs).Append(',').Append(p.PhaseMs);
                b.Append(';');
            }
            foreach (TrapDef t in l.TrapDefs) b.Append("T|").Append(t.Id).Append('|').Append(t.Type).Append('|').Append(t.X).Append(',').Append(t.Z).Append('|').Append(t.Phase).Append('|').Append(t.Swap ? 1 : 0).Append(';');
            foreach (PendulumDef d in l.Pendulums) b.Append("D|").Append(d.Id).Append('|').Append(d.XDm).Append(',').Append(d.ZDm).Append('|').Append(TrapDir.Name(d.SwingDir)).Append('|').Append(d.PeriodMs).Append('|').Append(d.PhaseMs).Append(';');
            foreach (ArrowTrapDef a in l.Arrows)
            {
                b.Append("A|").Append(a.Id).Append('|').Append(a.Room).Append('|').Append(a.Phase).Append('|').Append(a.Pattern).Append('|').Append(a.Source).Append('|').Append(a.RangeDm).Append("|e:");
                // Emitters and triggers are written in stored order, each trigger as its four
                // ints.
                foreach (ArrowEmitterDef e in a.Emitters) b.Append(e.XDm).Append(',').Append(e.ZDm).Append(',').Append(TrapDir.Name(e.Dir)).Append(',').Append(e.LaneDm).Append(',').Append(e.DelayFwdMs).Append(',').Append(e.DelayRevMs).Append(';');
                b.Append("|t:");
                foreach (int[] t in a.Triggers) b.Append(t[0]).Append(',').Append(t[1]).Append(',').Append(t[2]).Append(',').Append(t[3]).Append(';');
            }
            return b.ToString();
        }

        /// <summary>
        /// Any change to a written field, or to the order of any list, changes this value.
        /// </summary>
        internal static ulong TrapHash(DungeonLayout l) => DungeonRng.Fnv1a64(Canonical(l));
    }
}
