/*
 * Reads dungeon layout JSON embedded in the assembly, parses it by key and caches each result, so
 * every later lookup of that key reuses the first outcome. The floor helpers turn a floor index
 * into a key through DungeonSelection.FloorKeys, using the selected LayoutKey in place of the seed
 * key. They then merge the loaded floor layouts into one outline rectangle or one wall height.
 * Every lookup goes through Get, so all helpers share the one cache.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Rift.Arena;
using UnityEngine;

namespace Rift.Dungeon
{
    // Loads dungeon layouts from embedded JSON. LayoutKey selects the embedded floor ("test" | "full").
    internal static class DungeonLayoutResource
    {
        /// <summary>
        /// A null value records a failed load, so that key is never read or logged again.
        /// </summary>
        private static readonly Dictionary<string, DungeonLayout> Cache = new Dictionary<string, DungeonLayout>();

        internal static bool IsKnownKey(string key) => key == DungeonSelection.TestKey || key == DungeonSelection.FullKey;

        private static string ResourceName(string key) => "Rift.config.dungeon.deepnorth_floor1_" + key + ".json";

        internal static DungeonLayout Get(string key)
        {
            // A cached null also returns here, so a missing or invalid layout is reported only
            // once.
            if (Cache.TryGetValue(key, out var cached)) return cached;
            DungeonLayout layout = null;
            string json = ReadEmbedded(ResourceName(key));
            if (json == null)
                Plugin.Log.LogError("[Rift][Dungeon] 내장 레이아웃 리소스 없음: " + ResourceName(key));
            else if (!DungeonLayout.TryParse(key, json, out layout, out var error))
            {
                Plugin.Log.LogError($"[Rift][Dungeon] 레이아웃 '{key}' 검증 실패:\n{error}");
                // TryParse may have written into layout before failing, so it is reset to make the
                // failure cache as null.
                layout = null;
            }
            Cache[key] = layout;
            return layout;
        }

        internal static DungeonLayout Current => Get(DungeonSelection.LayoutKey);

        // Number of stacked floors.
        internal static int FloorCount => DungeonSelection.FloorKeys.Length;

        internal static DungeonLayout FloorLayout(int floor)
        {
            string[] keys = DungeonSelection.FloorKeys;
            string key = keys[DungeonFloorStack.Clamp(floor, keys.Length)];
            // The seed key has no embedded resource of its own, so that floor loads the current
            // LayoutKey layout.
            return Get(key == DungeonSelection.SeedKey ? DungeonSelection.LayoutKey : key);
        }

        // Union of every floor's outline; a single floor is its own outline.
        internal static bool TryShape(out ArenaShape shape)
        {
            shape = default;
            // A single floor keeps its own shape as it is instead of being turned into a bounding
            // rectangle.
            if (FloorCount == 1)
            {
                DungeonLayout only = FloorLayout(0);
                if (only == null) return false;
                shape = only.Shape;
                return true;
            }
            bool any = false;
            float minX = 0, maxX = 0, minZ = 0, maxZ = 0;
            for (int i = 0; i < FloorCount; i++)
            {
                DungeonLayout lay = FloorLayout(i);
                // Floors that fail to load are skipped, and if none load the method returns false.
                if (lay == null) continue;
                Vector2 c = lay.OutlineCenterLocal;
                float l = c.x - lay.OutlineHalfX, r = c.x + lay.OutlineHalfX;
                float bz = c.y - lay.OutlineHalfZ, f = c.y + lay.OutlineHalfZ;
                if (!any) { minX = l; maxX = r; minZ = bz; maxZ = f; any = true; }
                else
                {
                    minX = Mathf.Min(minX, l);
                    maxX = Mathf.Max(maxX, r);
                    minZ = Mathf.Min(minZ, bz);
                    maxZ = Mathf.Max(maxZ, f);
                }
            }
            if (!any) return false;
            // Example: floor A centred at (0,0) with halves 10×5 spans x −10..10 and z −5..5;
            // floor B at (20,0) with halves 5×5 spans x 15..25. The union is x −10..25, giving
            // half-width 17.5, half-depth 5 and centre (7.5, 0).
            shape = ArenaShape.Rect((maxX - minX) / 2f, (maxZ - minZ) / 2f, new Vector2((minX + maxX) / 2f, (minZ + maxZ) / 2f));
            return true;
        }

        // Boundary wall height: at least globalHeight, tall enough for the whole floor stack.
        internal static float BoundaryHeight(float globalHeight)
        {
            bool any = false;
            float tallest = 0f;
            for (int i = 0; i < FloorCount; i++)
            {
                DungeonLayout lay = FloorLayout(i);
                if (lay == null) continue;
                any = true;
                if (lay.MaxHeight > tallest) tallest = lay.MaxHeight;
            }
            // Only the tallest loaded floor feeds DungeonFloorStack.BoundaryHeight, together with
            // the floor count and 2f. If no floor loads, the result is just globalHeight.
            return any
                ? Mathf.Max(globalHeight, DungeonFloorStack.BoundaryHeight(FloorCount, tallest, 2f))
                : globalHeight;
        }

        private static string ReadEmbedded(string logicalName)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream(logicalName))
            {
                // GetManifestResourceStream gives null when no resource has that name, and Get
                // then logs that it is missing.
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

    }
}
