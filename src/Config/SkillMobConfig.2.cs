/*
 * Maps game object names to skill schedules loaded from a skillmobs.json file under the BepInEx
 * config folder. Find loads the file on first use and caches the list in a static field. It then
 * picks the entry whose prefab name is the longest case-insensitive prefix of the object's name.
 * Load fills the list from the file's mobs array, dropping disabled entries, blank prefabs and
 * phases whose skill id is not in the allowed set. An entry is kept only if at least one of its
 * phases survives.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rift.Config
{
    // 스탠드얼론 마물 스킬 장착 목록(config/Rift/skillmobs.json) — 매칭되는 마물에 스킬 스케줄이 장착된다.
    // prefab 접두 매칭(가장 긴 일치 우선), enabled:false 항목은 건너뜀.
    internal class SkillMobEntry
    {
        /// <summary>
        /// Prefix matched against object names; Load trims it and never keeps an empty one.
        /// </summary>
        public string Prefab;
        /// <summary>
        /// Read from stageRadius, and stays 30 when that key is absent or not a number.
        /// </summary>
        public double StageRadius = 30;
        public List<PhaseConfig> Phases = new List<PhaseConfig>();
    }

    internal static class SkillMobConfig
    {
        // 미지원 스킬 id는 로딩 시 경고 후 무시
        private static readonly HashSet<string> Allowed = new HashSet<string>
        {
            "floor_wave", "pattern_wave",               // A1
            "thunderstorm", "thorn_vine", "bone_spike", "spore_orb", "frost_seeker",    // A2
            "ground_eruption", "poison_mire", "meteor_fall", "flame_pillars", "rage_nova",
        };

        /// <summary>
        /// Null until the first Find; after that it holds whatever Load returned, even an empty or
        /// partial list, so the file is read only once.
        /// </summary>
        private static List<SkillMobEntry> _mobs;
        private static string FilePath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "Rift"), "skillmobs.json");

        internal static SkillMobEntry Find(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return null;
            if (_mobs == null) _mobs = Load();
            // A trailing "(Clone)", seven characters, is cut off so that instantiated copies match
            // their prefab's entry.
            string name = objectName.EndsWith("(Clone)", StringComparison.Ordinal)
                ? objectName.Substring(0, objectName.Length - 7) : objectName;
            SkillMobEntry best = null;
            // The strictly-longer test makes the first listed entry win between prefixes of equal
            // length; for "Troll_Cave", entries "Troll" and "Troll_C" both match and "Troll_C" is
            // chosen.
            foreach (var m in _mobs)
                if (name.StartsWith(m.Prefab, StringComparison.OrdinalIgnoreCase)
                    && (best == null || m.Prefab.Length > best.Prefab.Length))
                    best = m;
            return best;
        }

        private static List<SkillMobEntry> Load()
        {
            List<SkillMobEntry> mobs = new List<SkillMobEntry>();
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    // A missing file is replaced by a template with an empty mobs array, and no
                    // mobs are returned.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, "{\n  \"mobs\": []\n}\n");
                    return mobs;
                }
                // A root that is not an object becomes null, which GetArr treats as an empty
                // array.
                var dict = RiftJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                foreach (object item in RiftJson.GetArr(dict, "mobs"))
                {
                    if (!(item is Dictionary<string, object> m)) continue;
                    // enabled defaults to true, so only an explicit false skips the entry.
                    if (!RiftJson.GetBool(m, "enabled", true)) continue;
                    string prefab = RiftJson.GetStr(m, "prefab", "").Trim();
                    if (prefab.Length == 0) continue;
                    SkillMobEntry entry = new SkillMobEntry { Prefab = prefab,
                        StageRadius = RiftJson.GetNum(m, "stageRadius", 30) };
                    foreach (object p in RiftJson.GetArr(m, "phases"))
                    {
                        if (!(p is Dictionary<string, object> po)) continue;
                        PhaseConfig ph = PhaseConfig.FromJson(po);
                        if (!Allowed.Contains(ph.SkillId ?? ""))
                        {
                            Plugin.Log.LogWarning($"[Rift] skillmobs.json: '{prefab}'의 skillId '{ph.SkillId}'는 지원하지 않아 무시합니다(1차 범위: A1+A2 스킬만)");
                            continue;
                        }
                        entry.Phases.Add(ph);
                    }
                    if (entry.Phases.Count > 0) mobs.Add(entry);
                }
            }
            catch (Exception e)
            {
                // Any exception while reading or parsing is logged here, and the entries added
                // before it are still returned.
                Plugin.Log.LogWarning($"[Rift] skillmobs.json 로드 실패(스킬 장착 없이 진행): {e.Message}");
            }
            return mobs;
        }
    }
}
