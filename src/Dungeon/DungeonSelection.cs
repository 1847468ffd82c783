using BepInEx.Configuration;
using UnityEngine;

namespace Rift.Dungeon
{
    // Which layout keys the dungeon floors are built from.
    internal static class DungeonSelection
    {
        internal const string TestKey = "test";
        internal const string FullKey = "full";
        internal const string SeedKey = "seed";

        // Per-floor layout keys; null = the single LayoutKey floor.
        internal static string[] FloorKeysOverride;
        internal static bool ForceFixed;
        /// <summary>
        /// With no override set, each call returns a new one-item array.
        /// </summary>
        internal static string[] FloorKeys => FloorKeysOverride ?? new[] { LayoutKey };

        // Seeded floors unless fixed layouts are forced.
        internal static bool UseSeeded => !ForceFixed && (FloorKeysOverride == null || FloorKeysOverride[0] == SeedKey);

        internal static string LayoutKey = "test";
        internal static DungeonBuildMode Mode = DungeonBuildMode.Mesh;
    }
}
