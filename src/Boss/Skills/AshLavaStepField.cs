/*
 * Keeps a changing set of round stepping platforms on a jittered, randomly rotated hex grid, in a
 * ring between a floor edge and an outer radius; each step stays until it is armed, then sinks
 * when its life runs out. Tick drives everything: it prunes sunk steps and arms steps that players
 * stand on or that overlap the floor or blockers. It then repairs the layout so steps stay
 * jump-linked to each other and to the floor, and grows the set toward a target count. New steps
 * are reported through the caller's spawned list and armed ones through its armed list, and all
 * randomness comes from the one Random given to the constructor.
 */
using System;
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    internal sealed class AshLavaStepField
    {
        /// <summary>
        /// JumpForce, Gravity and RunSpeed only feed JumpRise, which gives the height a running
        /// jump still has once it has covered a horizontal gap.
        /// </summary>
        internal const float JumpForce = 8f;
        internal const float Gravity = 20f;
        internal const float RunSpeed = 5f;
        /// <summary>
        /// An armed step is dropped from Steps this many seconds after its SinkAt.
        /// </summary>
        internal const float SinkSeconds = 1.4f;
        /// <summary>
        /// Clearance from floor, players and blockers uses this enlarged radius, not Radius itself.
        /// </summary>
        internal const float ViewScale = 1.25f;
        internal const float EntryMaxRise = 1.2f;
        internal const float EntryGapMin = 1.5f;
        internal const float EntryGapMax = 3.2f;
        /// <summary>
        /// Below this floor radius no step counts as floor-linked and no entry steps are made.
        /// </summary>
        internal const float EntryFloorMin = 2.5f;
        private const float Eps = 0.001f;

        internal readonly AshLavaStepCfg C;
        private readonly Random _rng;
        private int _nextId;
        private readonly float _pitch;
        private readonly float _jitter;
        private readonly float _angle;
        internal readonly List<AshLavaStep> Steps = new List<AshLavaStep>();
        /// <summary>
        /// Caches each axial cell's jittered world position on first use, so a cell keeps one
        /// position for the field's whole life.
        /// </summary>
        private readonly Dictionary<(int, int), (float, float)> _cells = new Dictionary<(int, int), (float, float)>();

        internal AshLavaStepField(AshLavaStepCfg cfg, Random rng)
        {
            C = cfg;
            _rng = rng;
            // Order matters: GapMin is bounded by the already clamped GapMax, and Warn by the
            // already raised LifeMin.
            C.Radius = Clamp(C.Radius, 1f, 2.5f);
            C.GapMax = Clamp(C.GapMax, 1f, 4f);
            C.GapMin = Clamp(C.GapMin, 0.5f, C.GapMax);
            C.TopMax = Math.Max(C.TopMax, C.TopMin);
            C.MaxDiff = Clamp(C.MaxDiff, 0f, 1.2f);
            C.LifeMin = Math.Max(C.LifeMin, 1f);
            C.LifeMax = Math.Max(C.LifeMax, C.LifeMin);
            C.Warn = Clamp(C.Warn, 0f, C.LifeMin);
            C.MaxCount = Math.Max(1, Math.Min(C.MaxCount, 64));
            C.Count = Math.Max(0, Math.Min(C.Count, C.MaxCount));
            float spread = C.GapMax - C.GapMin;
            // With Radius 1.5, GapMin 1 and GapMax 3, jitter is 0.35 and pitch 4.7. Hex neighbours
            // then sit 4.0 to 5.4 apart, so their edge gaps fall in 1.0 to 2.4, inside the GapMin
            // to GapMax range.
            _jitter = spread * 0.175f;
            _pitch = 2f * C.Radius + C.GapMin + 2f * _jitter;
            _angle = (float)(rng.NextDouble() * Math.PI);
        }

        /// <summary>
        /// When false, Tick still prunes and arms steps but skips all layout repair and growth.
        /// </summary>
        internal bool Usable => C.TopMin <= EntryMaxRise + Eps;
        internal float ViewRadius => C.Radius * ViewScale;

        internal void Tick(float now, AshLavaStepWorld w,
                           List<AshLavaStep> spawned, List<AshLavaStep> armed)
        {
            Steps.RemoveAll(s => s.Armed && now >= s.SinkAt + SinkSeconds);
            foreach (AshLavaStep s in Steps)
            {
                if (s.Armed) continue;
                // A step a player stands on gets a random life between LifeMin and LifeMax, while
                // steps overlapping the floor or a blocker get only the Warn life.
                if (w.Players.Exists(p => Stands(p, s))) Arm(s, now, C.LifeMin + (float)_rng.NextDouble() * (C.LifeMax - C.LifeMin), armed);
                else if (Len(s.X, s.Z) - ViewRadius < w.FloorR - Eps || w.Blockers.Exists(b => Len(s.X - b.X, s.Z - b.Z) < ViewRadius + b.R))
                    Arm(s, now, C.Warn, armed);
            }
            if (!Usable) return;

            // Retires unarmed steps outside the inner band that no armed step links to and that
            // have no player within twice GapMax.
            foreach (AshLavaStep s in Steps)
                if (!s.Armed && Len(s.X, s.Z) > Math.Max(w.FloorR, C.InnerMin) + C.Band + ViewRadius &&
                    !Steps.Exists(a => a.Armed && Linked(a, s)) &&
                    !w.Players.Exists(p => Len(p.X - s.X, p.Z - s.Z) < C.GapMax * 2f))
                    Arm(s, now, C.Warn, armed);
            // ToArray snapshots the list because Add and Renew change Steps, and Contains skips
            // steps already removed. A new neighbour is tried only when no unarmed link exists,
            // and Renew runs only if that fails, little time is left and no exit remains.
            foreach (AshLavaStep s in Steps.ToArray())
                if (s.Armed && now < s.SinkAt && Steps.Contains(s) && !HasFreshNeighbor(s) &&
                    !Add(now, w, spawned, armed, NeighborCells(s), s) &&
                    s.SinkAt - now <= C.Warn + 0.5f && !HasExit(s))
                    Renew(s, now, w, spawned, armed);
            // Delays sinking by one second for a step close to sinking that was armed by a player
            // rather than by Warn, if it has no exit and no floor link. It is added to armed again
            // so the caller sees the new SinkAt.
            foreach (AshLavaStep s in Steps.ToArray())
                if (s.Armed && now < s.SinkAt && s.SinkAt - now <= 0.4f && s.Life > C.Warn + Eps &&
                    Steps.Contains(s) && !HasExit(s) && !FloorLinked(s, w.FloorR))
                { s.SinkAt += 1f; armed.Add(s); }

            if (w.FloorR >= EntryFloorMin)
            {
                // Counts unarmed floor-linked steps, and tops up entries from the floor ring while
                // there are fewer than EntrySteps.
                int link = 0;
                foreach (AshLavaStep s in Steps)
                    if (!s.Armed && FloorLinked(s, w.FloorR)) link++;
                if (link < C.EntrySteps && !Add(now, w, spawned, armed, FloorCells(w.FloorR), null, w.FloorR))
                    if (link == 0)
                    {
                        // With no entry at all and no free ring cell, rebuilds an existing ring
                        // step with floor-legal height limits. The old step leaves Steps with zero
                        // life.
                        List<(int, int)> ring = FloorCells(w.FloorR);
                        foreach (AshLavaStep s in Steps.ToArray())
                            if (!s.Armed && ring.Contains((s.Q, s.R)) &&
                                !w.Players.Exists(p => Len(p.X - s.X, p.Z - s.Z) < ViewRadius + 1f))
                            {
                                // Removing the step first keeps Add from treating its cell as
                                // occupied; it is put back if the rebuild fails.
                                Steps.Remove(s);
                                if (Add(now, w, spawned, armed, new List<(int, int)> { (s.Q, s.R) }, null, w.FloorR))
                                { Arm(s, now, 0f, armed); break; }
                                Steps.Add(s);
                            }
                    }
            }

            // An unarmed step with no link to the floor or any other step first tries to grow a
            // neighbour. Failing that it is retired, unless it is the only step.
            foreach (AshLavaStep s in Steps.ToArray())
                if (!s.Armed && Steps.Contains(s) && !FloorLinked(s, w.FloorR) && !Steps.Exists(a => a != s && Linked(s, a)))
                    if (!Add(now, w, spawned, armed, NeighborCells(s), s) && Steps.Count > 1)
                        Arm(s, now, C.Warn, armed);

            // At most Count attempts per tick, none evicting; only an empty field seeds from the
            // band, and if that fails Tick ends.
            for (int i = 0; i < C.Count && Steps.Count < C.Count; i++)
            {
                if (Steps.Count == 0) { if (!Add(now, w, spawned, armed, BandCells(w), null, -1f, false)) return; }
                else
                {
                    AshLavaStep a = Steps[_rng.Next(Steps.Count)];
                    AshLavaStep b = Steps[_rng.Next(Steps.Count)];
                    AshLavaStep from = Len(a.X, a.Z) < Len(b.X, b.Z) ? a : b;   // grow the inner band
                    Add(now, w, spawned, armed, NeighborCells(from), from, -1f, false);
                }
            }
        }

        private bool Retiring() => Steps.Exists(s => s.Armed && s.Life <= C.Warn + Eps);
        /// <summary>
        /// Horizontal reach is Radius plus 0.4; height must lie from 0.35 below to 0.6 above the
        /// top.
        /// </summary>
        private bool Stands((float X, float Y, float Z) p, AshLavaStep s) =>
            Len(p.X - s.X, p.Z - s.Z) <= C.Radius + 0.4f && p.Y >= s.Top - 0.35f && p.Y <= s.Top + 0.6f;

        /// <summary>
        /// A life of zero makes the step sink at once; armed may receive the same step more than
        /// once in a tick.
        /// </summary>
        private static void Arm(AshLavaStep s, float now, float life, List<AshLavaStep> armed)
        {
            s.Life = life;
            s.SinkAt = now + life;
            armed.Add(s);
        }

        // Swap a neighbour that leaves no later than this step for a fresh step on the same cell,
        // and sink the old one at once.
        private void Renew(AshLavaStep s, float now, AshLavaStepWorld w,
                           List<AshLavaStep> spawned, List<AshLavaStep> armed)
        {
            // Only the first neighbour that is successfully replaced counts; a failed replacement
            // is put back, so the count of steps is unchanged.
            foreach (AshLavaStep n in Steps.ToArray())
                if (n != s && n.SinkAt <= s.SinkAt && n.Armed && Gap(s, n) <= C.GapMax + Eps &&
                    !w.Players.Exists(p => Len(p.X - n.X, p.Z - n.Z) < ViewRadius + 1f))
                {
                    Steps.Remove(n);
                    if (ForceAdd(n, s, w, spawned))
                    {
                        if (n.SinkAt > now) { n.SinkAt = now; n.Life = 0; armed.Add(n); }
                        break;
                    }
                    Steps.Add(n);
                }
        }

        private bool ForceAdd(AshLavaStep old, AshLavaStep parent, AshLavaStepWorld w,
                              List<AshLavaStep> spawned)
        {
            // The new step reuses the old cell and position and takes its height from the parent.
            // MaxCount is not checked here, because the old step has already left Steps.
            var s = new AshLavaStep { Q = old.Q, R = old.R, X = old.X, Z = old.Z };
            if (!Fits(s, w, false) || !PickTop(s, parent, -1f)) return false;
            s.Id = _nextId++;
            Steps.Add(s);
            spawned.Add(s);
            return true;
        }

        internal bool FloorLinked(AshLavaStep s, float floorR)
        {
            if (floorR < EntryFloorMin) return false;
            // Edge gap from the floor rim: a gap of 3 allows tops up to 1.2, and a gap of 3.2 only
            // up to about 1.02.
            float gap = Len(s.X, s.Z) - C.Radius - floorR;
            return gap <= EntryGapMax + Eps && s.Top <= Math.Min(EntryMaxRise, JumpRise(gap)) + Eps;
        }

        private bool Add(float now, AshLavaStepWorld w, List<AshLavaStep> spawned,
                         List<AshLavaStep> armed, List<(int Q, int R)> cells,
                         AshLavaStep parent, float floorR = -1f, bool evict = true)
        {
            // Draws cells at random and removes them from the caller's list, skipping occupied
            // cells and cells that fail Fits or PickTop.
            while (cells.Count > 0)
            {
                int n = _rng.Next(cells.Count);
                int q = cells[n].Q, r = cells[n].R;
                cells.RemoveAt(n);
                if (Steps.Exists(o => o.Q == q && o.R == r)) continue;
                (float x, float z) = Cell(q, r);
                var s = new AshLavaStep { Q = q, R = r, X = x, Z = z };
                // The stricter preferred fit applies only to seeding, when there is neither a
                // parent nor a floor.
                if (!Fits(s, w, parent == null && floorR < 0) || !PickTop(s, parent, floorR)) continue;
                if (Steps.Count >= C.MaxCount)
                {
                    // At MaxCount without eviction, the call gives up at once instead of trying
                    // the remaining cells.
                    if (!evict) return false;
                    AshLavaStep most = null;
                    float keep = C.GapMax * 2f;
                    foreach (AshLavaStep o in Steps)
                    {
                        // Eviction spares armed steps, the parent, steps spawned this tick and
                        // anything linked to those. Among the rest it takes the step farthest from
                        // every player, and only if that distance exceeds twice GapMax.
                        if (o.Armed || o == parent || spawned.Contains(o) ||
                            Steps.Exists(a => (a.Armed || spawned.Contains(a)) && Linked(a, o))) continue;
                        float near = float.MaxValue;
                        foreach ((float X, float Y, float Z) p in w.Players) near = Math.Min(near, Len(p.X - o.X, p.Z - o.Z));
                        // With no players every distance is MaxValue, so the first eligible step
                        // is evicted.
                        if (near > keep) { keep = near; most = o; }
                    }
                    if (most == null) return false;
                    Arm(most, now, 0f, armed);
                    Steps.Remove(most);
                }
                s.Id = _nextId++;
                Steps.Add(s);
                spawned.Add(s);
                return true;
            }
            return false;
        }

        private bool PickTop(AshLavaStep s, AshLavaStep parent, float floorR)
        {
            // Hard limits come from the config range, the floor jump and the parent. An empty
            // range fails.
            float lo = C.TopMin, hi = C.TopMax;
            if (floorR >= 0)
            {
                float f = Len(s.X, s.Z) - C.Radius - floorR;
                if (f > EntryGapMax) return false;
                hi = Math.Min(hi, Math.Min(EntryMaxRise, JumpRise(f)));
            }
            if (parent != null)
            {
                float gap = Gap(s, parent), jd = AllowedDiff(gap);
                if (gap > C.GapMax + Eps) return false;
                lo = Math.Max(lo, parent.Top - jd);
                hi = Math.Min(hi, parent.Top + jd);
            }
            if (hi < lo - Eps) return false;
            // Other steps within GapMax narrow the range only when the overlap is non-empty;
            // otherwise they are ignored.
            foreach (AshLavaStep o in Steps)
            {
                float gap = Gap(s, o);
                if (o == parent || gap > C.GapMax + Eps) continue;
                float d = AllowedDiff(gap);
                float l = Math.Max(lo, o.Top - d), h = Math.Min(hi, o.Top + d);
                if (l <= h) { lo = l; hi = h; }
            }
            s.Top = Rand(lo, Math.Max(lo, hi));
            return true;
        }

        /// <summary>
        /// The six axial hex neighbour offsets.
        /// </summary>
        private static readonly int[,] Around = { { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 }, { 1, -1 }, { -1, 1 } };

        private (float X, float Z) Cell(int q, int r)
        {
            if (_cells.TryGetValue((q, r), out (float X, float Z) c)) return c;
            // Axial to planar coordinates, then rotated by the field angle and pushed up to
            // _jitter in a random direction.
            float d = _pitch * (q + r * 0.5f), e = _pitch * r * 0.8660254f;
            float a = Rand(0, 2 * (float)Math.PI), j = Rand(0, _jitter);
            float ca = (float)Math.Cos(_angle), sa = (float)Math.Sin(_angle);
            c = ((d * ca - e * sa) + (float)Math.Cos(a) * j, (d * sa + e * ca) + (float)Math.Sin(a) * j);
            _cells[(q, r)] = c;
            return c;
        }

        private List<(int Q, int R)> NeighborCells(AshLavaStep s)
        {
            var o = new List<(int, int)>(6);
            for (int i = 0; i < 6; i++) o.Add((s.Q + Around[i, 0], s.R + Around[i, 1]));
            return o;
        }

        private List<(int Q, int R)> RingCells(float lo, float hi)
        {
            var o = new List<(int, int)>();
            // Scans a square of axial coordinates sized from hi, caching every cell it visits, and
            // keeps cells whose centre distance lies in the range.
            int rmax = (int)(Math.Max(0f, hi) / (_pitch * 0.8660254f)) + 2;
            for (int q = -rmax; q <= rmax; q++)
                for (int r = -rmax; r <= rmax; r++)
                {
                    (float x, float z) = Cell(q, r);
                    float d = Len(x, z);
                    if (d >= lo && d <= hi) o.Add((q, r));
                }
            return o;
        }

        /// <summary>
        /// Cells whose edge lies from zero up to EntryGapMax beyond the floor rim.
        /// </summary>
        private List<(int Q, int R)> FloorCells(float floorR) =>
            RingCells(floorR + C.Radius, floorR + C.Radius + EntryGapMax);

        private List<(int Q, int R)> BandCells(AshLavaStepWorld w) =>
            RingCells(Math.Max(w.FloorR, C.InnerMin) + ViewRadius, w.OuterR - ViewRadius);

        private bool Fits(AshLavaStep s, AshLavaStepWorld w, bool preferred)
        {
            float d = Len(s.X, s.Z);
            float view = ViewRadius;
            float inner = Math.Max(w.FloorR, C.InnerMin);
            // The view disc must sit between the inner radius and OuterR and keep BossClear from
            // the boss. Seeding also requires the band and BossMax, plus fixed margins from
            // players and blockers.
            if (d - view < inner || d + view > w.OuterR || preferred && d > inner + C.Band + view) return false;
            float boss = Len(s.X - w.BossX, s.Z - w.BossZ);
            if (boss < C.BossClear || preferred && boss > C.BossMax) return false;
            foreach ((float X, float Y, float Z) p in w.Players)
                if (Len(s.X - p.X, s.Z - p.Z) < view + 1f) return false;
            foreach (var b in w.Blockers)
                if (Len(s.X - b.X, s.Z - b.Z) < view + b.R + 0.5f) return false;
            return true;
        }

        /// <summary>
        /// The time to cross the gap is floored at 0.4, the jump apex. Gaps up to 2 give 1.6, a gap
        /// of 3 gives 1.2 and a gap of 4 gives 0.
        /// </summary>
        internal static float JumpRise(float gap)
        {
            float a = Math.Max(gap / RunSpeed, 0.4f);
            return JumpForce * a - 0.5f * Gravity * a * a;
        }

        /// <summary>
        /// With MaxDiff 1, a gap of 3 allows 1.0 and a gap of 3.5 allows 0.7.
        /// </summary>
        private float AllowedDiff(float gap) => Math.Max(0f, Math.Min(C.MaxDiff, JumpRise(gap)));
        /// <summary>
        /// Edge-to-edge distance between two steps.
        /// </summary>
        internal float Gap(AshLavaStep a, AshLavaStep b) => Len(a.X - b.X, a.Z - b.Z) - 2f * C.Radius;

        internal bool Linked(AshLavaStep a, AshLavaStep b)
        {
            float gap = Gap(a, b);
            return gap >= C.GapMin - Eps && gap <= C.GapMax + Eps &&
                   Math.Abs(a.Top - b.Top) <= AllowedDiff(gap) + Eps;
        }

        // An escape is no use once it is leaving too: stand there and it is the same penning,
        // one spot later.
        internal bool HasExit(AshLavaStep s)
        {
            foreach (AshLavaStep o in Steps)
                if (o != s && !(o.Armed && o.SinkAt < s.SinkAt + 1f) && Linked(s, o)) return true;
            return false;
        }

        internal bool HasFreshNeighbor(AshLavaStep s)
        {
            foreach (AshLavaStep o in Steps)
                if (o != s && !o.Armed && Linked(s, o)) return true;
            return false;
        }

        private float Rand(float lo, float hi) => lo + (float)_rng.NextDouble() * (hi - lo);
        /// <summary>
        /// Horizontal length in the X-Z plane; height is ignored.
        /// </summary>
        private static float Len(float x, float z) => (float)Math.Sqrt(x * x + z * z);
        private static float Clamp(float v, float lo, float hi) => Math.Max(lo, Math.Min(hi, v));
    }
}
