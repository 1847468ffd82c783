/*
 * After ZNetScene.Awake runs, a Harmony postfix compares every prefab name the loaded config
 * refers to with the prefabs the scene has registered, and logs a warning for each one that is
 * absent. Names come from the global coin and key trophy settings. They also come from each tier's
 * altar boss and, for every difficulty, its unlock consumes, keys and holds, wave spawns and
 * reward items. The audit only logs and changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Rift.Diagnostics
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_PrefabAuditPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            PrefabAudit.RunAndLog(__instance);
        }
    }

    internal static class PrefabAudit
    {
        internal static void RunAndLog(ZNetScene scene)
        {
            // Only registered names matter here, so duplicate prefab names collapse into one
            // entry.
            var present = new HashSet<string>(scene.m_prefabs.Select(go => go.name));
            // Sorting keeps the warnings in the same alphabetical order on every run.
            foreach (var name in CollectExpectedPrefabNames().OrderBy(n => n))
            {
                if (!present.Contains(name))
                    Plugin.Log.LogWarning("[RiftPrefabAudit] MISSING " + name);
            }
        }

        private static HashSet<string> CollectExpectedPrefabNames()
        {
            var names = new HashSet<string>();

            if (Plugin.Global != null)
            {
                if (!string.IsNullOrEmpty(Plugin.Global.Rewards?.CoinPrefab))
                    names.Add(Plugin.Global.Rewards.CoinPrefab);
                if (!string.IsNullOrEmpty(Plugin.Global.Hell?.KeyTrophy))
                    names.Add(Plugin.Global.Hell.KeyTrophy);
            }

            // Null Tiers is treated as an empty list, so only the global names are checked.
            foreach (var tier in Plugin.Tiers ?? new List<Config.TierConfig>())
            {
                if (!string.IsNullOrEmpty(tier.Altar?.BossPrefab) && !tier.Altar.BossPrefab.StartsWith("TODO"))
                    names.Add(tier.Altar.BossPrefab);

                // Unlike Altar, the Difficulties map and the Unlock, Floors, Waves, Spawns and
                // Rewards collections are read without null checks, so each must be set.
                foreach (var diff in tier.Difficulties.Values)
                {
                    foreach (var consume in diff.Unlock.Consume)
                    {
                        if (!string.IsNullOrEmpty(consume.Prefab))
                            names.Add(consume.Prefab);
                    }

                    foreach (var key in diff.Unlock.Keys)
                    {
                        if (!string.IsNullOrEmpty(key.Prefab))
                            names.Add(key.Prefab);
                    }

                    foreach (var hold in diff.Unlock.Hold)
                    {
                        if (!string.IsNullOrEmpty(hold.Prefab))
                            names.Add(hold.Prefab);
                    }

                    foreach (var floor in diff.Floors)
                    {
                        foreach (var wave in floor.Waves)
                        {
                            foreach (var spawn in wave.Spawns)
                            {
                                if (!string.IsNullOrEmpty(spawn.Prefab))
                                    names.Add(spawn.Prefab);
                            }
                        }
                    }

                    foreach (var reward in diff.Rewards.Items)
                    {
                        if (!string.IsNullOrEmpty(reward.Prefab))
                            names.Add(reward.Prefab);
                    }
                }
            }

            return names;
        }
    }
}
