/*
 * Manages the Rift config folder under the BepInEx config path: rift_global.json, one JSON file
 * per tier under tiers, and item_tiers.json. EnsureExtracted writes embedded defaults there, but
 * only for files that are missing, that still carry the stub marker, or that lack keys checked for
 * specific tiers. Files replaced for missing keys are first copied to a numbered .bak file. The
 * Load methods then parse these files with RiftJson. A failure is logged and gives defaults, a
 * skipped tier or null, so EnsureExtracted has to run first for the files to exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Rift.Config
{
    internal static class RiftConfigLoader
    {
        /// <summary>
        /// Each name gives both the file name under tiers and the embedded resource name
        /// "Rift.config.tiers.&lt;name&gt;.json". The order here is the load order in LoadAllTiers.
        /// </summary>
        private static readonly string[] TierFileNames =
        {
            "01_meadows",
            "02_blackforest",
            "03_swamp",
            "04_mountain",
            "05_plains",
            "06_mistlands",
            "07_ashlands",
            "08_deepnorth",
        };

        private static string ConfigRoot
        {
            get
            {
                return Path.Combine(BepInEx.Paths.ConfigPath, "Rift");
            }
        }

        private static string TiersFolder
        {
            get
            {
                return Path.Combine(ConfigRoot, "tiers");
            }
        }

        /// <summary>
        /// RaidGimmickConfig.Load also reads this same file.
        /// </summary>
        internal static string GlobalConfigPath
        {
            get { return Path.Combine(ConfigRoot, "rift_global.json"); }
        }

        internal static void EnsureExtracted()
        {
            // CreateDirectory also creates ConfigRoot on the way to the tiers folder.
            Directory.CreateDirectory(TiersFolder);

            ExtractIfMissing("Rift.config.rift_global.json",
                Path.Combine(ConfigRoot, "rift_global.json"));

            foreach (string name in TierFileNames)
            {
                ExtractIfMissing("Rift.config.tiers." + name + ".json",
                    Path.Combine(TiersFolder, name + ".json"));
            }

            ExtractIfMissing("Rift.config.item_tiers.json",
                Path.Combine(ConfigRoot, "item_tiers.json"));
        }

        private static void ExtractIfMissing(string logicalName, string destPath)
        {
            bool existed = File.Exists(destPath);
            bool missingLevelGate = false;
            if (existed)
            {
                // 구버전(05_plains: 용암 분출/등 털어내기/화염 기둥/운석 치유 구역/4페이즈 사이클 키 없음, 01_meadows: 링웨이브가 25%에서 멈춤, 03_swamp: 하수인 개편/독 항아리 의식/플로어 정체성/repeatHealPercent→repeatRitualHpFloor 반복 의식 키·독 숨결 기둥 키 없음)은 내장본으로 교체하되 사용자 손질분(.bak)은 보존한다
                string onDisk = File.ReadAllText(destPath);
                // Plains counts as stale when any of the six keys in the first group is missing,
                // or when "plains_phase4" is missing.
                bool stalePlains = destPath.EndsWith("05_plains.json", StringComparison.OrdinalIgnoreCase) &&
                    (!(onDisk.Contains("\"eruptPillarCount\"") && onDisk.Contains("\"back_guard\"") && onDisk.Contains("\"flame_pillars\"") && onDisk.Contains("\"healZoneSeconds\"") &&
                    onDisk.Contains("\"volcanoRespawnBlockSeconds\"") && onDisk.Contains("\"rage_volcano\"")) ||
                    !onDisk.Contains("\"plains_phase4\""));
                // This is a literal text match, so the old value is caught only with this exact
                // spacing and trailing comma.
                bool staleMeadows = destPath.EndsWith("01_meadows.json", StringComparison.OrdinalIgnoreCase) &&
                    onDisk.Contains("\"stopAtHpPercent\": 0.25,");
                bool staleMistlands = destPath.EndsWith("06_mistlands.json", StringComparison.OrdinalIgnoreCase) &&
                    !onDisk.Contains("\"mist_scream\"");
                // Swamp counts as stale unless every listed key is present and "enableBeam": true
                // is absent. It is also stale whenever the exact text "beamSpeed2": -25.6 appears.
                bool staleSwamp = destPath.EndsWith("03_swamp.json", StringComparison.OrdinalIgnoreCase) &&
                    (!(onDisk.Contains("\"extraLevelPerPlayer\"") && onDisk.Contains("\"poison_jar\"") && onDisk.Contains("\"giantJarKeepoutRadius\"") &&
                    onDisk.Contains("\"bone_cycle\"") && onDisk.Contains("\"pourHealPercent\"") && onDisk.Contains("\"floorMarkLift\"") &&
                    onDisk.Contains("\"repeatRitualHpFloor\"") && !onDisk.Contains("\"enableBeam\": true") && onDisk.Contains("\"requiredSolo\"") &&
                    onDisk.Contains("\"bombFirstRitualOnly\"") && onDisk.Contains("\"rockCount\"") && onDisk.Contains("\"ropeBarCount\"") && onDisk.Contains("\"bone_spike\"")) ||
                    onDisk.Contains("\"beamSpeed2\": -25.6"));
                bool staleBlackforest = destPath.EndsWith("02_blackforest.json", StringComparison.OrdinalIgnoreCase) &&
                    !onDisk.Contains("\"summon_minion\"");
                // This test covers every file under the tiers folder, not one tier.
                missingLevelGate = destPath.Contains(TiersFolder) && !onDisk.Contains("\"minPlayerLevel\"");

                if (stalePlains || staleMeadows || staleMistlands || staleSwamp || staleBlackforest || missingLevelGate)
                {
                    // Backups are never overwritten: the name becomes x.json.bak, then
                    // x.json.bak2, x.json.bak3 and so on. A failed copy is only logged, and the
                    // replacement still goes ahead.
                    string backupPath = destPath + ".bak";
                    for (int suffix = 2; File.Exists(backupPath); suffix++)
                        backupPath = destPath + ".bak" + suffix;
                    try
                    {
                        File.Copy(destPath, backupPath);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[Rift] " + Path.GetFileName(destPath) + " 백업 실패: " + ex.Message);
                    }
                    Plugin.Log.LogInfo("[Rift] " + Path.GetFileName(destPath) + "가 구버전(05_plains: 용암 분출/등 털어내기/화염 기둥/운석 치유 구역/4페이즈 사이클 키 없음, 01_meadows: 링웨이브가 25%에서 멈춤, 03_swamp: 하수인 개편/독 항아리 의식/3페이즈 bone_cycle/반복 의식/독 숨결 기둥 키 없음)이라 " + Path.GetFileName(backupPath) + "으로 백업하고 내장본으로 교체합니다");
                }
                else if (!ContainsStubMarker(onDisk))
                {
                    return;
                }
            }

            // Reached for a missing file, a stale file or a file that still has the stub marker.
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(logicalName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogError("[Rift] 임베디드 리소스 없음: " + logicalName);
                    return;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    string content = reader.ReadToEnd();
                    // An existing file is kept when the embedded copy itself still has the stub
                    // marker. The one exception is a file being replaced for a missing
                    // minPlayerLevel key.
                    if (existed && !missingLevelGate && ContainsStubMarker(content))
                        return;
                    File.WriteAllText(destPath, content);
                }
            }

            // Any replaced file, stale ones included, is logged with the stub-replacement message.
            Plugin.Log.LogInfo(existed
                ? "[Rift] 예전 스텁 컨피그를 완성본으로 교체: " + destPath
                : "[Rift] 기본 컨피그 추출: " + destPath);
        }

        private static bool ContainsStubMarker(string json)
        {
            return json.Contains("TODO_M1_PREFAB");
        }

        /// <summary>
        /// A read or parse failure is logged, and the result is whatever RiftGlobalConfig.FromJson
        /// makes of an empty object.
        /// </summary>
        internal static RiftGlobalConfig LoadGlobal()
        {
            string path = Path.Combine(ConfigRoot, "rift_global.json");
            try
            {
                string text = File.ReadAllText(path);
                Dictionary<string, object> root = (Dictionary<string, object>)RiftJson.Parse(text);
                return RiftGlobalConfig.FromJson(root);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Rift] rift_global.json 파싱 실패: " + ex.Message);
                return RiftGlobalConfig.FromJson(new Dictionary<string, object>());
            }
        }

        /// <summary>
        /// Each file fails on its own, so the list can be shorter than TierFileNames and its
        /// indices do not match the names. Validate runs after the tier is added, so a tier whose
        /// validation throws stays in the list and the error is logged.
        /// </summary>
        internal static List<TierConfig> LoadAllTiers()
        {
            List<TierConfig> tiers = new List<TierConfig>();
            foreach (string name in TierFileNames)
            {
                string path = Path.Combine(TiersFolder, name + ".json");
                try
                {
                    string text = File.ReadAllText(path);
                    Dictionary<string, object> root = (Dictionary<string, object>)RiftJson.Parse(text);
                    tiers.Add(TierConfig.FromJson(root));
                    TierValidator.Validate(name, tiers[tiers.Count - 1]);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[Rift] " + name + ".json 파싱 실패: " + ex.Message);
                }
            }
            return tiers;
        }

        /// <summary>
        /// A missing or broken item_tiers.json gives null, which leaves the item tier caps off.
        /// </summary>
        internal static ItemTierConfig LoadItemTiers()
        {
            string path = Path.Combine(ConfigRoot, "item_tiers.json");
            try
            {
                string text = File.ReadAllText(path);
                Dictionary<string, object> root = (Dictionary<string, object>)RiftJson.Parse(text);
                return ItemTierConfig.FromJson(root);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Rift] item_tiers.json 파싱 실패: " + ex.Message);
                return null;
            }
        }
    }
}
