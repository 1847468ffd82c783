/*
 * Builds text lines that compare where a built dungeon floor is drawn with where its colliders
 * are. Register or RegisterMesh store the layout, container and mode in static fields, and
 * LogTemplate collects templates in a list. Report dumps every collected template's parts and then
 * appends the floor check. LogFloorProbe runs only the floor check and throws its lines away. The
 * floor check has two paths: template mode looks at the Safe room's Floor_ face and raycasts down
 * through it, and mesh mode compares a Room_ mesh's top with the hit on that room's own collider.
 * Only the mesh path logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>
    /// 던전 층 진단(console `riftprobe`).
    /// 바닥면 면(Floor) 월드 Y·콜라이더 본 월드 Y·루트 로컬 Y를 한 줄로 덤프한다.
    /// 게임플레이에 무영향(읽기 전용 + 경고 로그).
    /// </summary>
    internal static class DungeonProbe
    {
        private const string Tag = "[Rift][DungeonProbe]";

        private static DungeonLayout _layout;
        private static Transform _container;
        private static DungeonTileTemplate _floor;
        /// <summary>
        /// Chooses the branch in FloorLines. Register sets it false and RegisterMesh sets it true;
        /// RegisterMesh also clears _floor, so a later fall-through into the template path reports
        /// "no dungeon built".
        /// </summary>
        private static bool _meshMode;
        /// <summary>
        /// Largest allowed gap between the rendered top and the collider hit before MeshFloorLines
        /// warns. The test is strict: a diff of 0.06 warns, and exactly 0.05 does not.
        /// </summary>
        private const float MeshMismatchWarn = 0.05f;

        /// <summary>템플릿 덤프 때 찍는 높이·덮개 계열 머티리얼 속성.</summary>
        private static readonly string[] HeightProps = { "_Displacement", "_DisplacementStrength", "_Height", "_HeightScale", "_Parallax", "_SnowAmount", "_Snow", "_MossAmount", "_Cover", "_TerrainBlend" };
        /// <summary>
        /// Every LogTemplate call adds to this list and nothing here clears it, so a template
        /// logged twice shows up twice in Report.
        /// </summary>
        private static readonly List<DungeonTileTemplate> Templates = new List<DungeonTileTemplate>();
        internal static void LogTemplate(DungeonTileTemplate t) { Templates.Add(t); }

        /// <summary>
        /// Switches to template mode; FloorLines needs all three values to be non-null to get past
        /// its first guard.
        /// </summary>
        internal static void Register(DungeonLayout layout, Transform container, DungeonTileTemplate floor)
        {
            _layout = layout; _container = container; _floor = floor; _meshMode = false;
        }

        internal static void RegisterMesh(DungeonLayout layout, Transform container)
        {
            _layout = layout; _container = container; _floor = null; _meshMode = true;
        }

        /// <summary>
        /// The returned lines are dropped. In template mode this call has no visible effect, and in
        /// mesh mode it can still emit the mismatch warning.
        /// </summary>
        internal static void LogFloorProbe() { FloorLines(); }

        /// <summary>`riftprobe` 보고서 — 바닥 지오메트리(템플릿) + 실빌드 면 대조.</summary>
        internal static List<string> Report()
        {
            var list = new List<string>();
            foreach (var t in Templates) list.AddRange(TemplateLines(t));
            // The placeholder line goes before the floor lines, so Report always returns at least
            // one template-section line.
            if (Templates.Count == 0) list.Add(Tag + " template: none prepared yet (open a dungeon with riftopen 8)");
            list.AddRange(FloorLines());
            return list;
        }

        private static List<string> TemplateLines(DungeonTileTemplate t)
        {
            var list = new List<string>();
            // The reported collider bottom is at least 0.5 below the top. With MinY=0 and MaxY=0.2
            // it gives min(0, -0.3) = -0.3. With MinY=-1 it stays -1.
            float floorMinY = Mathf.Min(t.MinY, t.MaxY - 0.5f);
            list.Add(string.Format("{0} template {1} Size={2:0.###}x{3:0.###}x{4:0.###} MinY={5:0.###} MaxY={6:0.###} (floor collider top={7:0.###} bottom={8:0.###}) parts={9} readable={10}",
                Tag, t.PieceName, t.Size.x, t.Size.y, t.Size.z, t.MinY, t.MaxY, t.MaxY, floorMinY, t.Parts.Count, t.AllReadable));
            for (int i = 0; i < t.Parts.Count; i++)
            {
                var part = t.Parts[i];
                var lb = part.Mesh.bounds;
                float yMin = float.MaxValue, yMax = float.MinValue;
                // Transforms all eight corners of the mesh's local bounds, because a rotated box's
                // Y range can't be read from its transformed min and max alone. Bits 0, 1 and 2 of
                // k choose the sign on x, y and z. For example, k=5 (binary 101) gives (+x, -y,
                // +z).
                for (int k = 0; k < 8; k++)
                {
                    Vector3 c = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    float yy = part.Local.MultiplyPoint3x4(c).y;
                    yMin = Mathf.Min(yMin, yy); yMax = Mathf.Max(yMax, yy);
                }
                // Column 3 of the part's matrix holds its translation, that is, the part's
                // position relative to the template root.
                Vector3 pos = part.Local.GetColumn(3);
                var ls = part.Local.lossyScale;
                var sb = new StringBuilder();
                sb.Append(string.Format("{0}   part[{1}] go={2} mesh={3} verts={4} rootY[{5:0.###}..{6:0.###}] localPos=({7:0.###},{8:0.###},{9:0.###}) scale=({10:0.###},{11:0.###},{12:0.###}) mats=",
                    Tag, i, part.Name, part.Mesh.name, part.Mesh.vertexCount, yMin, yMax, pos.x, pos.y, pos.z, ls.x, ls.y, ls.z));
                // A null materials array prints nothing after "mats=". Null entries inside it
                // print as [null].
                if (part.Materials != null) foreach (var mat in part.Materials)
                    {
                        if (mat == null) { sb.Append("[null]"); continue; }
                        sb.Append("[" + mat.name + "|" + (mat.shader != null ? mat.shader.name : "?"));
                        // Only properties the material actually has are appended, each as
                        // |name=value. The remaining names in HeightProps are skipped without
                        // notice.
                        foreach (var p in HeightProps) if (mat.HasProperty(p)) sb.Append(string.Format("|{0}={1:0.###}", p, mat.GetFloat(p)));
                        sb.Append(']');
                    }
                list.Add(sb.ToString());
            }
            return list;
        }

        /// <summary>실빌드 floor이 템플릿/레이아웃 불변식과 맞는지 — 어긋나면 시각·충돌이 갈라진다.</summary>
        private static List<string> FloorLines()
        {
            var list = new List<string>();
            // Mesh mode wins whenever the container and layout are set. It does not need _floor.
            if (_meshMode && _container != null && _layout != null) return MeshFloorLines();
            if (_container == null || _layout == null || _floor == null)
            {
                list.Add(Tag + " floor: no dungeon built");
                return list;
            }

            // Only the first Safe room in layout order is probed.
            RoomDef r = _layout.Rooms.Find(room => room.Type == RoomType.Safe);
            if (r == null)
            {
                list.Add(Tag + " floor: no Safe room in layout");
                return list;
            }

            // Heights are measured against the container's parent if it has one, otherwise against
            // the container itself.
            Transform firstRoot = _container.parent != null ? _container.parent : _container;
            // Transform.Find with a plain name only looks at direct children of the container.
            Transform floor = _container.Find("Floor_" + r.Id);
            if (floor == null)
            {
                list.Add(Tag + " floor: face Floor_" + r.Id + " not found");
                return list;
            }

            // Converts the room centre to layout-local coordinates, which is the space used under
            // firstRoot when the ray origin is built.
            float lx = r.CenterX - _layout.OriginX;
            float lz = r.CenterZ - _layout.OriginZ;
            // colliderTopWorldY is computed, not measured: root Y plus the template MaxY. For
            // example, root 10 and MaxY 0.2 give 10.2.
            list.Add(string.Format("{0} floor: room={1} rootY={2:0.###} faceWorldY={3:0.###} colliderTopWorldY={4:0.###} (template MaxY={5:0.###})",
                Tag, r.Id, firstRoot.position.y, floor.position.y, firstRoot.position.y + _floor.MaxY, _floor.MaxY));

            // 면 실제 월드 Y — 루트 밑 Renderer 합성 경계(런타임이라 렌더러 검사가 타당).
            var renderers = floor.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                list.Add(Tag + " floor: no renderer under face");
            }
            else
            {
                // Starts from the first renderer's bounds and not from a default Bounds, which
                // would pull the world origin into the union.
                var b = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
                list.Add(string.Format("{0} floor: renderers={1} first={2} worldY[{3:0.###}..{4:0.###}] (rel root {5:0.###}..{6:0.###})",
                    Tag, renderers.Length, renderers[0].name, b.min.y, b.max.y, b.min.y - firstRoot.position.y, b.max.y - firstRoot.position.y));
            }

            // 면 윗면 위쪽에서 내려쏴 최초 히트 = 유효 표면.
            var origin = firstRoot.TransformPoint(new Vector3(lx, _floor.MaxY + 2f, lz));
            // The ray starts at the room centre, 2 units above the template top in root-local
            // space. It travels 6 world units down through all layers and ignores triggers.
            var hits = Physics.RaycastAll(origin, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first before
            // being listed.
            Array.Sort(hits, (a, c) => a.distance.CompareTo(c.distance));
            if (hits.Length == 0)
            {
                list.Add(string.Format("{0} raycast: from y={1:0.###} down: no hit", Tag, origin.y));
            }
            // At most the four nearest hits are reported.
            for (int i = 0; i < hits.Length && i < 4; i++)
            {
                list.Add(string.Format("{0} raycast: from y={1:0.###} hit[{2}] y={3:0.###} (rel root {4:0.###}) collider={5} layer={6}",
                    Tag, origin.y, i, hits[i].point.y, hits[i].point.y - firstRoot.position.y, hits[i].collider.name, LayerMask.LayerToName(hits[i].collider.gameObject.layer)));
            }
            return list;
        }

        private static List<string> MeshFloorLines()
        {
            var list = new List<string>();
            // If there is no Safe room it falls back to the first room, so this path needs at
            // least one room in the layout.
            RoomDef sample = _layout.Rooms.Find(r => r.Type == RoomType.Safe) ?? _layout.Rooms[0];
            Transform roomGo = _container.Find("Room_" + sample.Id);
            var mf = roomGo != null ? roomGo.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) { list.Add(Tag + " mesh floor: Room_" + sample.Id + " mesh not found"); return list; }
            var mesh = mf.sharedMesh;
            // The rendered top is the highest point of submesh 0's local bounds, converted to
            // world space at the room's local x=z=0. Only Y is used.
            float renderTopWorldY = roomGo.TransformPoint(new Vector3(0, mesh.GetSubMesh(0).bounds.max.y, 0)).y;

            // The ray starts 2 local units above the room object's pivot and travels 6 world units
            // down.
            Vector3 origin = roomGo.TransformPoint(new Vector3(0f, 2f, 0f));
            var hits = Physics.RaycastAll(origin, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, c) => a.distance.CompareTo(c.distance));
            var rootGo = _container.parent != null ? _container.parent : _container;
            list.Add(string.Format("{0} mesh floor: room={1} verts={2} floorRendererWorldYMax={3:0.###} rootY={4:0.###}",
                Tag, sample.Id, mesh.vertexCount, renderTopWorldY, rootGo.position.y));
            bool matched = false;
            foreach (var h in hits)
            {
                // Hits on other colliders are skipped. After the sort, the first hit on this
                // room's own collider is the nearest one, and the loop stops after it.
                if (h.collider.transform != roomGo) continue;
                matched = true;
                // For example, a hit at 10.02 against a top of 10.1 gives 0.08, which is above
                // 0.05 and logs the warning.
                float diff = Mathf.Abs(h.point.y - renderTopWorldY);
                list.Add(string.Format("{0} mesh floor: raycast hit.y={1:0.###} diff={2:0.###} collider={3} layer={4}",
                    Tag, h.point.y, diff, h.collider.name, LayerMask.LayerToName(h.collider.gameObject.layer)));
                if (diff > MeshMismatchWarn)
                    Plugin.Log.LogWarning(string.Format("{0} 시각면과 충돌면 불일치 {1:0.###}m (기준 {2}m 초과)", Tag, diff, MeshMismatchWarn));
                break;
            }
            if (!matched) list.Add(string.Format("{0} mesh floor: raycast did not hit this room's collider (hits={1})", Tag, hits.Length));
            return list;
        }
    }
}
