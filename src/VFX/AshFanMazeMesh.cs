/*
 * Turns a fan-shaped maze layout into wall geometry and scene objects. BuildMeshes walks every
 * ring and cell of each quadrant and fills closed cells solid. For open cells it adds radial walls
 * and curved walls made of straight pieces, all through AshMazeView helpers. BuildVisual wraps the
 * four meshes in renderers and adds exit and entry markers. CheckNow moves a player found inside
 * solid geometry to an entrance of an active quadrant and shows a message.
 */
using System.Collections.Generic;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX;

// 부채꼴 미로 벽 메시 - 사분면마다 메시 하나
internal static class AshFanMazeMesh
{
    /// <summary>
    /// Mesh q covers cells q·k to q·k + k − 1 of every ring, where k is that ring's per-quadrant
    /// cell count.
    /// </summary>
    internal static Mesh[] BuildMeshes(AshFanMaze.Layout l, float wall)
    {
        var meshes = new Mesh[4];
        float top = l.CeilingTop, floor = l.FloorTop, half = wall * 0.5f;
        for (int q = 0; q < 4; q++)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            for (int ring = 1; ring <= l.Rings; ring++)
            {
                int k = l.PerQuadrant(ring);
                float step = l.SectorDeg(ring) * Mathf.Deg2Rad;
                float rin = l.RowInner(ring), rout = l.RowOuter(ring);
                for (int idx = q * k; idx < (q + 1) * k; idx++)
                {
                    float a0 = (l.BaseYaw + idx * l.SectorDeg(ring)) * Mathf.Deg2Rad;
                    float a1 = a0 + step;
                    if (!AshFanMaze.Open(l, ring, idx))
                    {
                        // 폐쇄 셀은 통째로 채운다
                        Solid(v, c, t, ring == 1 ? rin - wall : rin, rout, a0, a1, top);
                        continue;
                    }
                    // Each open cell draws the radial wall on its higher-angle edge; the lower
                    // edge is checked only for a quadrant's first cell, whose neighbour on that
                    // side is in another quadrant's mesh.
                    if (AshFanMaze.HasWall(l, ring, idx, 1, 0, 0))
                        AshMazeView.Wall(v, c, t, AshMazeView.P(rin, a1), AshMazeView.P(rout, a1), half, floor, top);
                    if (idx % k == 0 && AshFanMaze.HasWall(l, ring, idx, -1, 0, 0))
                        AshMazeView.Wall(v, c, t, AshMazeView.P(rin, a0), AshMazeView.P(rout, a0), half, floor, top);
                    if (ring == 1 && AshFanMaze.HasWall(l, ring, idx, 0, -1, 0))
                        Arc(v, c, t, rin - half, a0, a1, 2, half, floor, top);
                    // The last ring's outer boundary is built from two chords, pulled in by half a
                    // wall.
                    if (ring == l.Rings)                                    // 외곽 arc
                        Arc(v, c, t, rout - half, a0, a1, 2, half, floor, top);
                    else if (ring + 1 == l.SplitRow)                        // 분할줄: 바깥 arc를 2등분
                    {
                        // On the row before SplitRow each half of the outer edge is checked on its
                        // own and built as a single chord.
                        for (int h = 0; h < 2; h++)
                            if (AshFanMaze.HasWall(l, ring, idx, 0, 1, h))
                                Arc(v, c, t, rout, Mathf.Lerp(a0, a1, h * 0.5f), Mathf.Lerp(a0, a1, (h + 1) * 0.5f),
                                    1, half, floor, top);
                    }
                    else if (AshFanMaze.HasWall(l, ring, idx, 0, 1, 0))
                        Arc(v, c, t, rout, a0, a1, 2, half, floor, top);
                }
            }
            var mesh = new Mesh { name = "Rift_AshFanMaze" + q };
            mesh.SetVertices(v);
            mesh.SetColors(c);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            meshes[q] = mesh;
        }
        return meshes;
    }

    private static void Arc(List<Vector3> v, List<Color> c, List<int> t, float r, float a0, float a1, int n,
        float half, float floor, float top)
    {
        // Approximates an arc at radius r with n straight wall pieces, each spanning an equal
        // share of the angle.
        for (int i = 0; i < n; i++)
            AshMazeView.Wall(v, c, t, AshMazeView.P(r, Mathf.Lerp(a0, a1, (float)i / n)),
                AshMazeView.P(r, Mathf.Lerp(a0, a1, (float)(i + 1) / n)), half, floor, top);
    }

    private static void Solid(List<Vector3> v, List<Color> c, List<int> t, float rin, float rout,
        float a0, float a1, float top) => AshMazeView.SolidCell(v, c, t, rin, rout, a0, a1, top);

    internal static Transform BuildVisual(Transform parent, AshFanMaze.Layout l, Mesh[] meshes)
    {
        var root = new GameObject("Visual");
        root.transform.SetParent(parent, false);

        Material? bundle = AshMazeView.BundleMaterial("Rift_AshMazeWall");
        // Uses the bundle material when AshMazeView accepts it, otherwise a vertex-colour
        // material.
        Material? mat = AshMazeView.UsableOrVertex(bundle, "벽") ?? MistAscentMesh.VertexMaterial();
        int verts = 0;
        foreach (Mesh m in meshes) verts += m.vertexCount;
        Plugin.Log.LogInfo($"[Rift] 미로 뷰: 벽 시각 재질={AshMazeView.MatInfo(mat)} 번들재질={bundle != null} "
            + $"정점={verts}(사분면 {meshes.Length}개)");
        for (int q = 0; q < meshes.Length; q++)
        {
            var go = new GameObject("MazeWall" + q);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = meshes[q];
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // 출구 표시와 입구 링
        float markY = l.FloorTop + 0.15f + 0.02f;
        for (int e = 0; e < 4; e++)
        {
            if (AshFanMaze.DoorCell(l, e) >= 0)
            {
                AshFanMaze.DoorPoint(l, e, out float dx, out float dz);
                float ang = Mathf.Atan2(dz, dx);
                // The exit marker stands 0.9 past the inner radius along the door's direction, not
                // at the door point itself.
                float ix = (l.Inner + 0.9f) * Mathf.Cos(ang);
                float iz = (l.Inner + 0.9f) * Mathf.Sin(ang);
                // Example: a door at angle 0 lies on +x; atan2(-1, -0) gives -90 degrees, which
                // points the marker's forward along -x, toward the center.
                float yaw = Mathf.Atan2(-Mathf.Cos(ang), -Mathf.Sin(ang)) * Mathf.Rad2Deg;   // 내부 = 입구→중심
                GameObject? door = AshBundle.Spawn("Rift_FxMazeExit", Vector3.one);
                if (door != null)
                {
                    door.transform.SetParent(root.transform, false);
                    door.transform.localPosition = new Vector3(ix, markY, iz);
                    door.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                    door.AddComponent<AshMazeExitFx>();
                }
                else
                    AshFx.Ring(root.transform, "ExitMark" + e, 1.3f, 0.18f, AshFx.Flame, markY)
                        .transform.localPosition = new Vector3(ix, markY, iz);
            }
            // Entry rings appear only for quadrants whose bit is set in ActiveMask.
            if ((l.ActiveMask & (1 << e)) != 0)
            {
                AshFanMaze.EntrancePoint(l, e, 0, 1, out float ex, out float ez);
                AshFx.Ring(root.transform, "EntryMark" + e, 1.5f, 0.18f, AshFx.Green, markY)
                    .transform.localPosition = new Vector3(ex, markY, ez);
            }
        }
        return root.transform;
    }

    // 벽 안에 끼인 플레이어를 가장 가까운 활성 사분면의 입구로 옮기고 알린다
    internal static void CheckNow(AscentDriver d, Player p)
    {
        AshFanMaze.Layout l = d.Fan;
        Vector3 pos = p.transform.position;
        float cx = pos.x - d.Center.x, cz = pos.z - d.Center.z;
        // Nothing happens unless the player's offset from the center lies inside solid maze
        // geometry.
        if (!AshFanMaze.IsInsideSolid(l, d.MazeWall, d.Cfg.LedgeTop, cx, cz, pos.y - d.Center.y))
            return;
        // The angle is measured from BaseYaw and wrapped to 0–360 before dividing by 90; for
        // example 100 degrees with a BaseYaw of 10 gives quadrant 1.
        int q = Mathf.Clamp((int)(Mathf.Repeat(Mathf.Atan2(cz, cx) * Mathf.Rad2Deg - l.BaseYaw, 360f) / 90f), 0, 3);
        // Walks forward through the quadrants until one is active; if none is, the four steps
        // return to the starting quadrant.
        for (int guard = 0; guard < 4 && (l.ActiveMask & (1 << q)) == 0; guard++) q = (q + 1) % 4;
        AshFanMaze.EntrancePoint(l, q, 0, 1, out float ex, out float ez);
        Rift.Session.ArenaRespawnInvulnerability.PlaceAt(p,
            new Vector3(d.Center.x + ex, d.Center.y + l.FloorTop + 0.3f, d.Center.z + ez));
        p.Message(MessageHud.MessageType.Center, Rift.Util.RiftLocalization.Get("rift_ash_maze_stuck"));
    }
}
