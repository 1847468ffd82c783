/*
 * Reads a JSON file naming which prefabs get boss skills and with which phase settings, and
 * matches spawned objects to those entries. The first Find call runs Load and caches the result in
 * _mobs, so later edits to the file are not picked up. Load keeps only enabled entries with a
 * non-blank prefab and at least one phase whose skillId is in Allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace Rift.Config
{
    // 보스스킬 장착. config/Rift/skillmobs.json — 스킬을 장착할 prefab과 단계별 스킬 설정.
    internal class SkillMobEntry
    {
        public string Prefab;
        public double StageRadius = 30.0;
        public List<PhaseConfig> Phases = new List<PhaseConfig>();
    }

    internal static class SkillMobConfig
    {
        // 1차 지원 스킬(A1+A2).
        private static readonly HashSet<string> Allowed = new HashSet<string> {
            "floor_wave", "pattern_wave", "thunderstorm", "thorn_vine",
            "bone_spike", "spore_orb", "frost_seeker", "ground_eruption",
            "poison_mire", "meteor_fall", "flame_pillars", "rage_nova"
        };

        private static List<SkillMobEntry> _mobs;

        private static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath, "Rift"), "skillmobs.json");

        // objectName은 Instantiate된 인스턴스 이름("…(Clone)") — (Clone) 떼고 접두 매칭.
        internal static SkillMobEntry Find(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return null;
            // Load always returns a list, even after a failure, so this runs only once.
            if (_mobs == null) _mobs = Load();
            // Seven is the length of "(Clone)".
            string name = objectName.EndsWith("(Clone)", StringComparison.Ordinal)
                ? objectName.Substring(0, objectName.Length - 7) : objectName;
            // The longest matching prefix wins: with entries "Wolf" and "WolfElite",
            // "WolfElite(Clone)" picks "WolfElite", and because case is ignored "wolf_pup" still
            // matches "Wolf".
            SkillMobEntry best = null;
            foreach (SkillMobEntry m in _mobs)
                if (name.StartsWith(m.Prefab, StringComparison.OrdinalIgnoreCase)
                    && (best == null || m.Prefab.Length > best.Prefab.Length)) best = m;
            return best;
        }

        private static List<SkillMobEntry> Load()
        {
            var list = new List<SkillMobEntry>();
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // A missing file is created with an empty mobs array, and this load yields no
                    // entries.
                    File.WriteAllText(path, "{\n  \"mobs\": []\n}\n");
                    return list;
                }
                // A root that is not a JSON object becomes null here, and GetArr then gives an
                // empty list.
                var root = RiftJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                foreach (object o in RiftJson.GetArr(root, "mobs"))
                {
                    var m = o as Dictionary<string, object>;
                    // enabled defaults to true, so entries without the flag are loaded.
                    if (m == null || !RiftJson.GetBool(m, "enabled", true)) continue;
                    string prefab = RiftJson.GetStr(m, "prefab", "").Trim();
                    if (prefab.Length == 0) continue;
                    var entry = new SkillMobEntry { Prefab = prefab,
                        StageRadius = RiftJson.GetNum(m, "stageRadius", 30.0) };
                    foreach (object po in RiftJson.GetArr(m, "phases"))
                    {
                        var p = po as Dictionary<string, object>;
                        if (p == null) continue;
                        PhaseConfig phase = PhaseConfig.FromJson(p);
                        // A phase with no skillId is checked as "" and rejected like any
                        // unsupported id.
                        if (!Allowed.Contains(phase.SkillId ?? ""))
                        {
                            Plugin.Log.LogWarning($"[Rift] skillmobs.json: '{prefab}'의 skillId '{phase.SkillId}'는 지원하지 않아 무시합니다(1차 범위: A1+A2 스킬만)");
                            continue;
                        }
                        entry.Phases.Add(phase);
                    }
                    // An entry left with no allowed phase is dropped entirely.
                    if (entry.Phases.Count > 0) list.Add(entry);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Rift] skillmobs.json 로드 실패(스킬 장착 없이 진행): {e.Message}");
            }
            // After a caught exception, entries added before the failure are still returned.
            return list;
        }
    }
}
