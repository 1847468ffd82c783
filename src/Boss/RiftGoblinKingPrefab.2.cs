using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss
{
    /// GoblinKing 클론(Rift_GoblinKing) — 보상 가지는 맵(진입로 밖 숲 트롤)은 이 클론이 맡는다.
    /// • Character.m_defeatSetGlobalKey를 비움 → 바닐라 defeat_goblinking이 붙지 않아 드루이드 진입로 ward가 원본 이름으로 깔리지 않음
    /// • CharacterDrop 비활성 — 처치 보상은 BossDefeatSystem이 지급
    /// • 바닐라 공격 아이템 제거 — 설정(기본 GoblinKing_Beam/GoblinKing_Meteor)에 맞는 기본 아이템을 빼고
    ///   BossCastLoop 패턴으로 대체한다. GoblinKing_Nova는 남긴다.
    /// • BossPhaseController 부착 — 안전 규칙과 단계 스킬은 진입로 보스와 같은 클래스가 돈다(공유 강제)
    /// 원본 무기(GoblinClub/Shield/GoblinExplodingShield, GoblinBomb, ThrowBone/SwingTool 공격)는
    /// 정체성의 일부라 유지 — 설정에 적힌 시전 아이템만 뺀다.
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
            // The handler removes itself so the clone is built only once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;
            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            if (clone == null)
            {
                Plugin.Log.LogError("[Rift] GoblinKing 클론 실패 — Rift_GoblinKing 등록 중단");
                return;
            }

            var nview = clone.GetComponent<ZNetView>();
            if (nview != null) nview.m_syncInitialScale = true;
            var character = clone.GetComponent<Character>();
            if (character != null) character.m_defeatSetGlobalKey = "";
            var drop = clone.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops.Clear();
                drop.SetDropsEnabled(false);
            }
            // Attacks are removed before AddPrefab, so every spawned instance starts with the
            // reduced item list.
            RemoveVanillaAttacks(clone);
            clone.AddComponent<BossPhaseController>();

            PrefabManager.Instance.AddPrefab(clone);
        }

        private static void RemoveVanillaAttacks(GameObject clone)
        {
            // Falls back to the Beam and Meteor items when config is missing; an empty string in
            // config removes nothing.
            string raw = Plugin.Global?.Boss?.GoblinKingRemoveItems ?? "GoblinKing_Beam,GoblinKing_Meteor";
            string[] patterns = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var hum = clone.GetComponent<Humanoid>();
            if (patterns.Length == 0 || hum == null || hum.m_defaultItems == null) return;

            var kept = new List<GameObject>();
            int removed = 0;
            foreach (var item in hum.m_defaultItems)
            {
                bool match = false;
                if (item != null)
                    foreach (var p in patterns)
                        if (item.name.IndexOf(p.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) { match = true; break; }
                // Null entries never match and are kept as they are.
                if (match) removed++;
                else kept.Add(item);
            }

            // When nothing matched, the array is left untouched and the real item names are
            // logged, so the config can be fixed.
            if (removed == 0)
            {
                var names = new List<string>();
                foreach (var i in hum.m_defaultItems) names.Add(i != null ? i.name : "(null)");
                Plugin.Log.LogWarning("[Rift] Rift_GoblinKing에서 뺄 바닐라 공격 아이템을 찾지 못함: 설정 [" + raw + "] / 기본 아이템 [" + string.Join(", ", names) + "]");
                return;
            }
            hum.m_defaultItems = kept.ToArray();
        }
    }
}
