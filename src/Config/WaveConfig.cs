/*
 * Describes one timed wave as a start time plus a list of spawn entries, each read from JSON with
 * per-field fallbacks. WaveConfig.FromJson builds a SpawnEntryConfig for each object in "spawns"
 * and skips any other element.
 */
using System.Collections.Generic;

namespace Rift.Config
{
    internal class SpawnEntryConfig
    {
        public string Prefab;
        public int Count;
        public int Level;
        public int LevelMax;
        public bool IsBoss;
        public bool SpawnAtCenter;
        public double Scale;
        public double SpeedMult;
        // 소환 높이/흩뿌리기/간격 설정.
        public double SpawnHeight;
        public double SpawnHeightMax;
        public bool Scatter;
        public double MinSpacing;

        /// <summary>
        /// Scale and SpeedMult fall back to 1.0 and MinSpacing to 8.0; every other missing number
        /// reads as 0, every missing flag as false, and a missing prefab as "".
        /// </summary>
        internal static SpawnEntryConfig FromJson(Dictionary<string, object> o) => new SpawnEntryConfig
        {
            Prefab = RiftJson.GetStr(o, "prefab", ""),
            Count = RiftJson.GetInt(o, "count", 0),
            Level = RiftJson.GetInt(o, "level", 0),
            LevelMax = RiftJson.GetInt(o, "levelMax", 0),
            IsBoss = RiftJson.GetBool(o, "isBoss", false),
            SpawnAtCenter = RiftJson.GetBool(o, "spawnAtCenter", false),
            Scale = RiftJson.GetNum(o, "scale", 1.0),
            SpeedMult = RiftJson.GetNum(o, "speedMult", 1.0),
            SpawnHeight = RiftJson.GetNum(o, "spawnHeight", 0),
            SpawnHeightMax = RiftJson.GetNum(o, "spawnHeightMax", 0),
            Scatter = RiftJson.GetBool(o, "scatter", false),
            MinSpacing = RiftJson.GetNum(o, "minSpacing", 8.0),
        };
    }

    internal class WaveConfig
    {
        /// <summary>
        /// A missing "at" reads as 0.
        /// </summary>
        public double At;
        public List<SpawnEntryConfig> Spawns = new List<SpawnEntryConfig>();

        internal static WaveConfig FromJson(Dictionary<string, object> o)
        {
            // A missing or non-array "spawns" leaves Spawns empty.
            var w = new WaveConfig { At = RiftJson.GetNum(o, "at", 0) };
            foreach (object e in RiftJson.GetArr(o, "spawns"))
            {
                if (e is Dictionary<string, object> d) w.Spawns.Add(SpawnEntryConfig.FromJson(d));
            }
            return w;
        }
    }
}
