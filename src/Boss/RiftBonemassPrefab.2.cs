using Jotunn.Managers;
using UnityEngine;

namespace Rift.Boss
{
    /// Bonemass 클론(Rift_Bonemass) — 진입로 밖 본모스는 이 클론이 맡는다.
    /// • Character.m_defeatSetGlobalKey를 비워 바닐라 defeat_bonemass가 붙지 않음 → 바닐라 진입로
    ///   ward가 원본 이름으로 깔리지 않는다.
    /// • CharacterDrop 비활성 — 보상은 BossDefeatSystem이 진입로 보스와 완전히 동일하게 지급.
    /// • BossPhaseController 부착 — 안전 규칙과 단계 스킬은 진입로 보스와 같은 클래스가 돈다(공유 강제).
    internal static class RiftBonemassPrefab
    {
        internal const string PrefabName = "Rift_Bonemass";
        private const string BasePrefabName = "Bonemass";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // The handler removes itself first, so the clone is created only once even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;
            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            if (clone == null)
            {
                Plugin.Log.LogError("[Rift] Bonemass 클론 실패 — Rift_Bonemass 등록 중단");
                return;
            }

            var nview = clone.GetComponent<ZNetView>();
            // The instance scale is synced over the network, so a boss spawned at a changed size
            // looks the same on all clients.
            if (nview != null) nview.m_syncInitialScale = true;
            var character = clone.GetComponent<Character>();
            // An empty key means defeating the clone sets no world-progress key.
            if (character != null) character.m_defeatSetGlobalKey = "";
            var drop = clone.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops.Clear();
                // The drop list is cleared and drops are also turned off, so nothing drops even if
                // a list is added back later.
                drop.SetDropsEnabled(false);
            }
            // The controller is on the prefab, so every spawned clone has it from Awake, and
            // FieldSkillAttach skips these clones.
            clone.AddComponent<BossPhaseController>();

            PrefabManager.Instance.AddPrefab(clone);
        }
    }
}
