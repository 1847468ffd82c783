/*
 * Builds surface geometry from a layout without Unity objects: a floor box for each room and
 * corridor, plus vertical wall runs along room edges and corridor sides. Room edges are split
 * where corridors meet them, with a lintel above each opening when the room is taller than the
 * corridor. Estimate turns the boxes and runs into tile and collider counts for given tile sizes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>타일 수 추정 결과.</summary>
    internal struct TileEstimate
    {
        internal int Rooms;
        internal int Corridors;
        internal int FloorTiles;
        internal int CeilingTiles;
        internal int WallTiles;
        internal int WallRuns;
        internal int Colliders;
        internal int TotalTiles { get { return FloorTiles + CeilingTiles + WallTiles; } }
    }

    /// <summary>
    /// 레이아웃에서 뽑아낸 표면 기하학(플로어 박스 + 벽 런). Unity 오브젝트 없이 계산하는 순수 계산부.
    /// </summary>
    internal sealed class DungeonGeometry
    {
        private const float Eps = 0.001f;

        internal int RoomCount, CorridorCount;
        internal readonly List<FloorBox> Boxes = new List<FloorBox>();
        internal readonly List<WallRun> Runs = new List<WallRun>();

        /// <summary>
        /// Reads each corridor's A, B, AlongZ and bounds, so the corridors must already be resolved
        /// as DungeonLayout.Validate does.
        /// </summary>
        internal static DungeonGeometry Build(DungeonLayout layout)
        {
            DungeonGeometry g = new DungeonGeometry();
            g.RoomCount = layout.Rooms.Count;
            g.CorridorCount = layout.Corridors.Count;

            foreach (RoomDef r in layout.Rooms)
            {
                g.Boxes.Add(new FloorBox { Id = r.Id, CenterX = r.CenterX, CenterZ = r.CenterZ, SizeX = r.SizeX, SizeZ = r.SizeZ, Height = r.Height });
                List<Opening> n = new List<Opening>(), s = new List<Opening>(), e = new List<Opening>(), w = new List<Opening>();
                foreach (CorridorDef c in layout.Corridors)
                {
                    if (c.A != r && c.B != r) continue;
                    if (c.AlongZ)
                    {
                        Opening o = new Opening { Start = c.MinX, End = c.MaxX, CorridorHeight = c.Height };
                        // A corridor along Z meets the room's north edge when its MinZ equals the
                        // room's MaxZ, and the south edge otherwise; the opening spans the
                        // corridor's X range.
                        if (Math.Abs(r.MaxZ - c.MinZ) < Eps) n.Add(o); else s.Add(o);
                    }
                    else
                    {
                        Opening o = new Opening { Start = c.MinZ, End = c.MaxZ, CorridorHeight = c.Height };
                        // Same test on X: the opening is on the east edge when the corridor starts
                        // at the room's MaxX, and on the west edge otherwise.
                        if (Math.Abs(r.MaxX - c.MinX) < Eps) e.Add(o); else w.Add(o);
                    }
                }
                g.AddEdge(r.Id + "_S", true, r.MinZ, r.MinX, r.MaxX, r.Height, s);
                g.AddEdge(r.Id + "_N", true, r.MaxZ, r.MinX, r.MaxX, r.Height, n);
                g.AddEdge(r.Id + "_W", false, r.MinX, r.MinZ, r.MaxZ, r.Height, w);
                g.AddEdge(r.Id + "_E", false, r.MaxX, r.MinZ, r.MaxZ, r.Height, e);
            }

            foreach (CorridorDef c in layout.Corridors)
            {
                g.Boxes.Add(new FloorBox
                {
                    Id = c.Id, CenterX = (c.MinX + c.MaxX) / 2f, CenterZ = (c.MinZ + c.MaxZ) / 2f,
                    SizeX = c.MaxX - c.MinX, SizeZ = c.MaxZ - c.MinZ, Height = c.Height,
                    IsCorridor = true, AlongZ = c.AlongZ
                });
                // Corridor ends open into the rooms, so only the two long sides get walls, from
                // the floor up to the corridor height.
                if (c.AlongZ)
                {
                    g.Runs.Add(new WallRun { Id = c.Id + "_W", AlongX = false, Fixed = c.MinX, From = c.MinZ, To = c.MaxZ, HeightFrom = 0, HeightTo = c.Height });
                    g.Runs.Add(new WallRun { Id = c.Id + "_E", AlongX = false, Fixed = c.MaxX, From = c.MinZ, To = c.MaxZ, HeightFrom = 0, HeightTo = c.Height });
                }
                else
                {
                    g.Runs.Add(new WallRun { Id = c.Id + "_S", AlongX = true, Fixed = c.MinZ, From = c.MinX, To = c.MaxX, HeightFrom = 0, HeightTo = c.Height });
                    g.Runs.Add(new WallRun { Id = c.Id + "_N", AlongX = true, Fixed = c.MaxZ, From = c.MinX, To = c.MaxX, HeightFrom = 0, HeightTo = c.Height });
                }
            }

            return g;
        }

        private struct Opening { internal float Start, End, CorridorHeight; }

        private void AddEdge(string id, bool alongX, float fixedCoord, float from, float to, float roomHeight, List<Opening> openings)
        {
            // The walk below needs openings in ascending order; the caller's list is sorted in
            // place.
            openings.Sort((a, b) => a.Start.CompareTo(b.Start));
            float cur = from;
            foreach (Opening o in openings)
            {
                // Example: edge 0..10 with an opening 4..6, corridor height 3 and room height 5
                // gives a wall 0..4 up to 5, a lintel over 4..6 from 3 to 5, and a wall 6..10 up
                // to 5.
                if (o.Start - cur > Eps)
                    Runs.Add(new WallRun { Id = id, AlongX = alongX, Fixed = fixedCoord, From = cur, To = o.Start, HeightFrom = 0, HeightTo = roomHeight });
                // Corridor height is the lower of its two rooms' heights, so only the taller room
                // gets a lintel.
                if (roomHeight - o.CorridorHeight > Eps)
                    Runs.Add(new WallRun { Id = id + "_lintel", AlongX = alongX, Fixed = fixedCoord, From = o.Start, To = o.End, HeightFrom = o.CorridorHeight, HeightTo = roomHeight });
                cur = o.End;
            }
            if (to - cur > Eps)
                Runs.Add(new WallRun { Id = id, AlongX = alongX, Fixed = fixedCoord, From = cur, To = to, HeightFrom = 0, HeightTo = roomHeight });
        }

        /// <summary>길이를 타일 크기로 나눈 값의 올림(최소 1).</summary>
        internal static int CountTiles(float length, float tile) { return Math.Max(1, (int)Math.Ceiling(length / tile - Eps)); }

        /// <summary>세로 칸 인덱스.</summary>
        internal static int TierIndex(float height, float tileHeight) { return (int)Math.Ceiling(height / tileHeight - Eps); }

        internal TileEstimate Estimate(float floorTileX, float floorTileZ, float wallTileWidth, float wallTileHeight)
        {
            TileEstimate e = new TileEstimate { Rooms = RoomCount, Corridors = CorridorCount, WallRuns = Runs.Count };
            foreach (FloorBox b in Boxes)
            {
                // Floor and ceiling use the same count: a 10 x 6 box with 4 m tiles gives 3 x 2 =
                // 6 of each, and each box adds two colliders.
                int tiles = CountTiles(b.SizeX, floorTileX) * CountTiles(b.SizeZ, floorTileZ);
                e.FloorTiles += tiles;
                e.CeilingTiles += tiles;
                e.Colliders += 2;
            }
            foreach (WallRun r in Runs)
            {
                // With 2 m tiles, a lintel from 3 to 5 gives TierIndex 3 - 2 = 1 tier; Eps keeps
                // an exact multiple such as 4 / 2 at index 2 rather than 3.
                int tiers = TierIndex(r.HeightTo, wallTileHeight) - TierIndex(r.HeightFrom, wallTileHeight);
                // A zero or negative tier difference still counts as one row of tiles; each run
                // adds one collider.
                e.WallTiles += CountTiles(r.To - r.From, wallTileWidth) * Math.Max(1, tiers);
                e.Colliders++;
            }
            return e;
        }
    }
}
