using Jotunn.Managers;
using UnityEngine;

namespace Rift.Boss
{
    /// Dragon 클론(Rift_Dragon) — 진입로 밖 모더(gd_king)는 이 클론이 맡는다.
    /// • Character.m_defeatSetGlobalKey를 비움 → 바닐라 defeat_gdking이 붙지 않아 모더 진입로 ward가 원본 이름으로 깔리지 않음
    /// • CharacterDrop 비활성 — 보상은 BossDefeatSystem이 진입로 보스와 완전히 동일하게 지급
    /// • BossPhaseController 부착 — 안전 규칙과 단계 스킬은 진입로 보스와 같은 클래스가 돈다(공유 강제)
    internal static class RiftDragonPrefab
    {
        internal const string PrefabName = "Rift_Dragon";
        private const string BasePrefabName = "Dragon";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // The handler removes itself so the clone is built only once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;
            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            if (clone == null)
            {
                Plugin.Log.LogError("[Rift] Dragon 클론 실패 — Rift_Dragon 등록 중단");
                return;
            }

            var nview = clone.GetComponent<ZNetView>();
            if (nview != null) nview.m_syncInitialScale = true;
            var character = clone.GetComponent<Character>();
            // An empty key means defeating the clone sets no world-progress key.
            if (character != null) character.m_defeatSetGlobalKey = "";
            var drop = clone.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops.Clear();
                // The list is cleared and drops are turned off, so nothing drops from the clone.
                drop.SetDropsEnabled(false);
            }
            clone.AddComponent<BossPhaseController>();

            PrefabManager.Instance.AddPrefab(clone);
        }
    }
}
