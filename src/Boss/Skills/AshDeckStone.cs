/*
 * Places one networked stone on the upper ledge of an ascent arena, at a fixed 45° bearing from
 * the arena center, and removes it again. Ensure spawns it only while the ascent is in its Upper
 * state and no matching stone already stands nearby. It then stores the tier id on the stone's
 * network object and registers the stone with the arena found at the boss. Remove destroys
 * whatever Find matches near the same point. Both paths call Position, so the stone is found again
 * only while the ascent state and config still yield the same spot.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshDeckStone
    {
        const float AngleDeg = 45f;
        const float InnerOffset = 4f;
        const float OuterMargin = 2f;
        const float MatchRadius = 3f;
        const string TierId = "ashlands";
        internal static Vector3 Position(MistAscentState st, AscentCfg c)
        {
            // The radius sits InnerOffset past the inner ledge edge, pulled in to stay OuterMargin
            // short of the outer edge but never inside LedgeInner; e.g. inner 10, outer 13 gives
            // min(14, max(10, 11)) = 11.
            float radius = Mathf.Min(c.LedgeInner + InnerOffset, Mathf.Max(c.LedgeInner, c.LedgeOuter(st.FloorR) - OuterMargin));
            float angle = AngleDeg * Mathf.Deg2Rad;
            float x = st.Center.x + radius * Mathf.Cos(angle);
            float z = st.Center.z + radius * Mathf.Sin(angle);
            float top = st.TopAt(c, x, z);
            // Negative infinity from TopAt means no surface height was found, so the configured
            // ledge top is used instead.
            if (float.IsNegativeInfinity(top)) top = c.LedgeTop;
            return new Vector3(x, st.Y0 + top, z);
        }

        internal static void Ensure(BossPhaseController owner, Character boss, AscentCfg c)
        {
            MistAscentState st = owner != null ? owner.Ascent : null;
            if (st == null || st.State != MistAscentState.Upper || !MistSkillCommon.CanRun(boss, 0.0)) return;
            Vector3 p = Position(st, c);
            // An existing stone at the spot makes repeated calls add nothing.
            if (Find(p).Count > 0) return;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Rift_AbandonStone") : null;
            if (prefab == null) { Plugin.Log.LogWarning("[Rift] 애쉬랜드 2층 비석 프리팹 없음 - 건너뜀"); return; }
            // Raises the spawn point slightly above the computed surface height.
            p.y += 0.05f;
            GameObject go = Object.Instantiate(prefab, p, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set("Rift_TierId", TierId);
            ArenaLifecycleComponent lifecycle = MountainSkillCommon.FindArena(boss.transform.position);
            // Registering ties the stone to the arena found at the boss's position; with no arena
            // there it stays unregistered.
            if (lifecycle != null) lifecycle.RegisterAuxObject(go);
        }

        internal static void Remove(MistAscentState st, AscentCfg c)
        {
            // Unlike Ensure, removal runs in any state except None, so a stone can still be
            // cleared after the ascent leaves Upper.
            if (st == null || st.State == MistAscentState.None) return;
            foreach (var stone in Find(Position(st, c)))
                ArenaLifecycleComponent.DestroyNet(stone.GetComponent<ZNetView>());
        }

        static System.Collections.Generic.List<RiftGuideStone> Find(Vector3 pos)
        {
            var result = new System.Collections.Generic.List<RiftGuideStone>();
            foreach (var stone in Object.FindObjectsOfType<RiftGuideStone>())
            {
                if (stone == null || stone.IsAltarStone) continue;
                Vector3 p = stone.transform.position;
                // Matches stones within MatchRadius horizontally that are no more than 1.5 below
                // the spot; stones higher up match at any height.
                if (SwampSkillCommon.Horizontal(p, pos) > MatchRadius || p.y < pos.y - 1.5f) continue;
                result.Add(stone);
            }
            return result;
        }
    }
}
