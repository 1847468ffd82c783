/*
 * Builds a Rift_SeekerQueen prefab cloned from SeekerQueen once vanilla prefabs are available.
 * Register only subscribes the handler, and the handler does the work: it clears the defeat global
 * key, empties and disables drops, adds a BossPhaseController, then registers the clone with
 * Jotunn's PrefabManager.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Boss
{
    /// SeekerQueen 클론(Rift_SeekerQueen) — 서치스 밖에 소환되는 서치랲이 원본의
    /// defeat_queen 전역 키와 드롭을 가져가지 못하도록 원본 보스와 분리한다.
    internal static class RiftSeekerQueenPrefab
    {
        internal const string PrefabName = "Rift_SeekerQueen";
        private const string BasePrefabName = "SeekerQueen";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // Unsubscribing first means that later firings of the event do not run this handler
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;
            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            if (clone == null)
            {
                Plugin.Log.LogError("[Rift] SeekerQueen 클론 실패 — Rift_SeekerQueen 등록 중단");
                return;
            }

            var nview = clone.GetComponent<ZNetView>();
            if (nview != null) nview.m_syncInitialScale = true;
            var character = clone.GetComponent<Character>();
            // With an empty key, killing this clone sets no world-wide defeat key.
            if (character != null) character.m_defeatSetGlobalKey = "";
            var drop = clone.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops.Clear();
                drop.SetDropsEnabled(false);
            }
            clone.AddComponent<BossPhaseController>();

            PrefabManager.Instance.AddPrefab(clone);
        }
    }
}
