/*
 * Places a single guide stone on the finished deck and removes deck stones later. Ensure and
 * Remove share FindDeckStones, which counts every non-altar guide stone within FloorR + 2
 * horizontally of the zone center and no lower than 1.5 below the deck top. Ensure skips creation
 * whenever that search finds one.
 */
using UnityEngine;
using Rift.Arena;
using Rift.Config;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 완성된 데크 위에 공략 비석 1개를 둔다(mistlands 티어).
    /// </summary>
    internal static class MistDeckStone
    {
        private const float OffsetX = 7f;  // 구역 중심 기준 +7,+7
        private const float OffsetZ = 7f;
        private const string TierId = "mistlands";

        internal static void Ensure(BossPhaseController owner, Character boss)
        {
            MistAscentState st = owner != null ? owner.Ascent : null;
            if (!(st != null && st.State == MistAscentState.Deck && st.DeckBuilt && MistSkillCommon.CanRun(boss, 0))) return;
            if (FindDeckStones(st).Count > 0) return; // 이미 있음 - 중복 생성 금지

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Rift_AbandonStone") : null;
            if (prefab == null) { Plugin.Log.LogWarning("[Rift] 데크 비석 프리팹 없음 - 건너뜀"); return; }
            // Example: a center of x 100 and z 50, Y0 10 and DeckTop 6 give (107, 16.05, 57), just
            // above the deck surface.
            var pos = new Vector3(st.Center.x + OffsetX, st.Y0 + st.DeckTop + 0.05f, st.Center.z + OffsetZ);
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            ZNetView nview = go.GetComponent<ZNetView>();
            // The tier id is written only when the view is valid.
            if (nview != null && nview.IsValid()) nview.GetZDO().Set("Rift_TierId", TierId);
            // 구역 정리 때 함께 제거되도록 보조 오브젝트로 등록한다
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            // With no arena nearby, the stone is not registered for cleanup.
            if (arena != null) arena.RegisterAuxObject(go);
            Plugin.Log.LogInfo($"[Rift] 데크 위 공략 비석 생성: y={pos.y:0.00}");
        }

        internal static void Remove(MistAscentState st)
        {
            if (st == null) return;
            // Destroys every stone the search matches, including ones not created by Ensure.
            foreach (RiftGuideStone s in FindDeckStones(st))
                ArenaLifecycleComponent.DestroyNet(s.GetComponent<ZNetView>());
        }

        private static System.Collections.Generic.List<RiftGuideStone> FindDeckStones(MistAscentState st)
        {
            var list = new System.Collections.Generic.List<RiftGuideStone>();
            foreach (RiftGuideStone s in Object.FindObjectsOfType<RiftGuideStone>())
            {
                if (s == null || s.IsAltarStone) continue; // 제단 비석은 제외
                Vector3 sp = s.transform.position;
                // Measured horizontally, so height does not affect this check.
                if (SwampSkillCommon.Horizontal(sp, st.Center) > st.FloorR + 2f) continue;
                if (sp.y < st.Y0 + st.DeckTop - 1.5f) continue; // 데크 높이 아래의 비석은 세지 않는다
                list.Add(s);
            }
            return list;
        }
    }
}
