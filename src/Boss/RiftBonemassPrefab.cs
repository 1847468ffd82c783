/*
 * Builds Rift_Bonemass from the vanilla Bonemass prefab once vanilla prefabs are available. Its
 * scale syncs, its defeat global key is blanked and its drops are cleared and disabled. It gets a
 * BossPhaseController before registration.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.Boss
{
    /// <summary>차원 균열 보스 Bonemass의 관리 클론.</summary>
    internal static class RiftBonemassPrefab
    {
        internal const string PrefabName = "Rift_Bonemass";
        private const string BasePrefabName = "Bonemass";

        internal static void Register()
        {
            // Register only subscribes, and the clone is made later when the event fires.
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // The handler unsubscribes first, so the clone is built and added only once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;

            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            // A failed clone logs an error and nothing is registered.
            if (clone == null) { Plugin.Log.LogError("[Rift] Bonemass 클론 실패 — Rift_Bonemass 등록 중단"); return; }

            var znv = clone.GetComponent<ZNetView>();
            if (znv != null) znv.m_syncInitialScale = true;

            var ch = clone.GetComponent<Character>();
            if (ch != null) ch.m_defeatSetGlobalKey = "";

            var drop = clone.GetComponent<CharacterDrop>();
            if (drop != null) { drop.m_drops.Clear(); drop.SetDropsEnabled(false); }

            // Because the prefab already carries this controller, FieldSkillAttach skips spawned
            // instances.
            clone.AddComponent<BossPhaseController>();

            PrefabManager.Instance.AddPrefab(clone);
        }
    }
}
