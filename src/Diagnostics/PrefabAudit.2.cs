/*
 * Right after ZNetScene.Awake, a Harmony postfix runs an audit that compares the prefab names the
 * loaded config refers to against the names registered in the scene. The config names include the
 * global coin and key trophy, each tier's altar boss, unlock consume and hold items, wave spawns
 * and reward items. A warning is logged for each name that is not registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace Rift.Diagnostics {
  // ZNetScene 적재 직후 설정이 참조하는 프리팹 중 등록되지 않은 것을 로그로 지목한다.
  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  internal static class ZNetScene_Awake_PrefabAuditPatch {
    [HarmonyPostfix]
    static void Postfix(ZNetScene __instance) {
      PrefabAudit.RunAndLog(__instance);
    }
  }

  internal static class PrefabAudit {
    internal static void RunAndLog(ZNetScene scene) {
      // Hashing the registered names once makes each check below a set lookup instead of a scan of
      // m_prefabs.
      var present = new HashSet<string>(scene.m_prefabs.Select(go => go.name));
      var missing = new List<string>();
      // The source set already drops duplicates, so each missing name is reported once. Sorting
      // keeps the warnings in alphabetical order on every run.
      foreach (var name in CollectExpectedPrefabNames()
                             .OrderBy(n => n)) {
        if (!present.Contains(name)) missing.Add(name);
      }
      foreach (var name in missing)
        Plugin.Log.LogWarning("[RiftPrefabAudit] MISSING " + name);
    }

    static HashSet<string> CollectExpectedPrefabNames() {
      var names = new HashSet<string>();
      // A null Global, or a null Tiers list below, just adds no names instead of throwing.
      if (Plugin.Global != null) {
        if (!string.IsNullOrEmpty(Plugin.Global.Rewards?.CoinPrefab)) names.Add(Plugin.Global.Rewards.CoinPrefab);
        if (!string.IsNullOrEmpty(Plugin.Global.Hell?.KeyTrophy)) names.Add(Plugin.Global.Hell.KeyTrophy);
      }
      foreach (var tier in Plugin.Tiers ?? new List<Rift.Config.TierConfig>()) {
        if (!string.IsNullOrEmpty(tier.Altar?.BossPrefab) && !tier.Altar.BossPrefab.StartsWith("TODO")) names.Add(tier.Altar.BossPrefab);
        foreach (var diff in tier.Difficulties.Values) {
          foreach (var a in diff.Unlock.Consume) if (!string.IsNullOrEmpty(a.Prefab)) names.Add(a.Prefab);
          foreach (var a in diff.Unlock.Hold) if (!string.IsNullOrEmpty(a.Prefab)) names.Add(a.Prefab);
          foreach (var floor in diff.Floors) foreach (var wave in floor.Waves) foreach (var s in wave.Spawns)
            if (!string.IsNullOrEmpty(s.Prefab)) names.Add(s.Prefab);
          foreach (var r in diff.Rewards.Items) if (!string.IsNullOrEmpty(r.Prefab)) names.Add(r.Prefab);
        }
      }
      return names;
    }
  }
}
