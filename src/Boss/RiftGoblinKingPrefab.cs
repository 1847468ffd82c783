/*
 * Creates Rift_GoblinKing from the vanilla GoblinKing prefab once vanilla prefabs exist. The clone
 * gets the same setup as the other Rift bosses: scale sync, a blank defeat key, no drops and a
 * BossPhaseController. Before registration it also strips configured vanilla attack items from the
 * clone's default items.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.Boss
{
    /// <summary>차원 균열 보스 Goblin King의 관리 클론.</summary>
    internal static class RiftGoblinKingPrefab
    {
        internal const string PrefabName = "Rift_GoblinKing";
        private const string BasePrefabName = "GoblinKing";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // The handler unsubscribes first, so the clone is built and registered once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;

            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            // A failed clone logs an error and skips registration.
            if (clone == null) { Plugin.Log.LogError("[Rift] GoblinKing 클론 실패 — Rift_GoblinKing 등록 중단"); return; }

            var znv = clone.GetComponent<ZNetView>();
            if (znv != null) znv.m_syncInitialScale = true;

            var ch = clone.GetComponent<Character>();
            if (ch != null) ch.m_defeatSetGlobalKey = "";

            var drop = clone.GetComponent<CharacterDrop>();
            if (drop != null) { drop.m_drops.Clear(); drop.SetDropsEnabled(false); }

            // Items are removed from the clone before AddPrefab, so spawned instances never carry
            // them.
            RemoveVanillaAttacks(clone);

            clone.AddComponent<BossPhaseController>();

            PrefabManager.Instance.AddPrefab(clone);
        }

        /// <summary>설정에 적힌 바닐라 공격 아이템(기본 GoblinKing_Beam/Meteor)을 클론의 기본 아이템에서 뺀다.
        /// 하나도 찾지 못하면 경고를 남기고 그대로 둔다.</summary>
        private static void RemoveVanillaAttacks(GameObject clone)
        {
            // The comma-separated list comes from config. It falls back to GoblinKing_Beam and
            // GoblinKing_Meteor when Global, Boss or the setting is null.
            var removeCsv = Plugin.Global?.Boss?.GoblinKingRemoveItems ?? "GoblinKing_Beam,GoblinKing_Meteor";
            // Empty entries between commas are dropped. Surrounding spaces are trimmed per token
            // when matching.
            var remove = removeCsv.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            var humanoid = clone.GetComponent<Humanoid>();
            // With no tokens, no Humanoid or no default item array, the clone is left unchanged.
            if (remove.Length == 0 || humanoid == null || humanoid.m_defaultItems == null) return;
            var kept = new List<GameObject>();
            int removed = 0;
            // Each item is dropped when its name contains any token, case-insensitively. For
            // example, "meteor" matches GoblinKing_Meteor. Null items never match and stay in the
            // array.
            foreach (var item in humanoid.m_defaultItems)
            {
                bool drop = false;
                if (item != null)
                    foreach (var token in remove)
                        if (item.name.IndexOf(token.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0) { drop = true; break; }
                if (drop) removed++; else kept.Add(item);
            }
            // When nothing matched, the warning shows the configured list beside the actual item
            // names so the setting can be corrected.
            if (removed == 0)
            {
                var names = new List<string>();
                foreach (var item in humanoid.m_defaultItems) names.Add(item != null ? item.name : "(null)");
                Plugin.Log.LogWarning("[Rift] Rift_GoblinKing에서 뺄 바닐라 공격 아이템을 찾지 못함: 설정 [" + removeCsv + "]"
                    + " / 기본 아이템 [" + string.Join(", ", names) + "]");
            }
            else humanoid.m_defaultItems = kept.ToArray();
        }

    }
}
