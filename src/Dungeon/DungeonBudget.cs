/*
 * Measures the cost of a finished dungeon build. It takes layout counts and timings from the
 * caller and walks the container's hierarchy, inactive children included, to total GameObjects,
 * colliders, renderers, distinct materials, vertices and triangles. Measure stores the newest
 * report in Last, and Format turns a report into one log line.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>
    /// 타일을 다 짓고 난 컨테이너를 훑어 예산을 센다.
    /// </summary>
    internal static class DungeonBudget
    {
        /// <summary>
        /// Overwritten by every Measure call and null until the first measurement.
        /// </summary>
        internal static DungeonBudgetReport Last;

        internal static DungeonBudgetReport Measure(Transform container, DungeonLayout layout,
            DungeonBuildMode requested, DungeonBuildMode effective, string fallbackReason,
            int tiles, long buildMs, string tileInfo, int floor = 0)
        {
            var report = new DungeonBudgetReport
            {
                Floor = floor,
                Layout = layout.Name,
                RequestedMode = requested,
                EffectiveMode = effective,
                FallbackReason = fallbackReason,
                Rooms = layout.Rooms.Count,
                Corridors = layout.Corridors.Count,
                Tiles = tiles,
                BuildMs = buildMs,
                TileInfo = tileInfo
            };

            // Counting Transforms gives one per GameObject, including the container itself and
            // inactive children, because the true flag includes inactive ones.
            report.GameObjects = container.GetComponentsInChildren<Transform>(true).Length;
            report.Colliders = container.GetComponentsInChildren<Collider>(true).Length;

            // Materials are deduplicated by reference across all renderers, so two renderers
            // sharing one material count once; null material slots are skipped.
            var materials = new HashSet<Material>();
            foreach (MeshRenderer mr in container.GetComponentsInChildren<MeshRenderer>(true))
            {
                report.MeshRenderers++;
                foreach (Material m in mr.sharedMaterials) if (m != null) materials.Add(m);
                // A renderer without a MeshFilter or mesh still counts toward MeshRenderers but
                // adds no vertices or triangles.
                Mesh mesh = mr.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                report.Vertices += mesh.vertexCount;
                // Each submesh adds its index count divided by three, e.g. 36 indices add 12
                // triangles.
                for (int s = 0; s < mesh.subMeshCount; s++) report.Triangles += mesh.GetIndexCount(s) / 3;
            }
            report.DistinctMaterials = materials.Count;

            Last = report;
            return report;
        }

        internal static string Format(DungeonBudgetReport r)
        {
            // The requested mode and reason appear only when FallbackReason is set; the floor is
            // printed one-based, so floor 0 reads as 1.
            string mode = r.Fallback
                ? $"{r.EffectiveMode}(요청={r.RequestedMode}, 결합 폴백: {r.FallbackReason})"
                : $"{r.EffectiveMode}";
            return $"[Rift][DungeonBudget] 층={r.Floor + 1} 레이아웃={r.Layout} 모드={mode} "
                + $"방={r.Rooms} 통로={r.Corridors} 타일={r.Tiles} GameObject={r.GameObjects} "
                + $"MeshRenderer={r.MeshRenderers} 서로다른재질={r.DistinctMaterials} 콜라이더={r.Colliders} "
                + $"정점={r.Vertices} 삼각형={r.Triangles} 빌드={r.BuildMs}ms 템플릿={r.TileInfo}";
        }
    }
}
