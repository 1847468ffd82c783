/*
 * Builds the guide stone prefab by cloning a vanilla runestone once vanilla prefabs are available.
 * It rewrites the stone's text, strips the clone's terrain-modifying and static-physics
 * components, and attaches RiftGuideStone. Register must subscribe before the Jotunn event fires,
 * and CreateAndRegister unsubscribes itself so the clone is built only once.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// 아레나 옆 안내 석상 프리팹 — Runestone_Meadows 클론이다.
    /// 감지·텔레포트는 <see cref="RiftGuideStone"/>이 맡고, 프리팹은 OnVanillaPrefabsAvailable 시점에 만든다.
    /// 클론이 가진 지형 변경·정적 물리 컴포넌트는 제거해 둔다.
    /// </summary>
    internal static class RiftAbandonStonePrefab
    {
        internal const string PrefabName = "Rift_AbandonStone";
        private const string BasePrefabName = "Runestone_Meadows";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // Unsubscribing first keeps any later raise of the event from cloning the same prefab
            // name again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            if (prefab == null)
            {
                Plugin.Log.LogError("[Rift] Runestone_Meadows 클론 실패 — Rift_AbandonStone 등록 중단");
                return;
            }

            // Passing true also finds a RuneStone on an inactive child.
            RuneStone rune = prefab.GetComponentInChildren<RuneStone>(true);
            if (rune != null)
            {
                rune.m_name = "Rift Guide Stone";
                rune.m_topic = "Rift";
                rune.m_text = Rift.Util.RiftLocalization.Get("rift_abandon_guide");
                // Clearing the random texts leaves m_text as the stone's only text entry.
                rune.m_randomTexts?.Clear();
            }
            else
            {
                Plugin.Log.LogWarning("[Rift] Runestone_Meadows 클론에 RuneStone 컴포넌트가 없음 — 실제 자식 컴포넌트: " +
                    string.Join(",", prefab.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name)));
            }

            // DestroyImmediate removes the components right away, so the prefab is registered
            // without them.
            foreach (var tm in prefab.GetComponentsInChildren<TerrainModifier>(true))
                Object.DestroyImmediate(tm);
            foreach (var sp in prefab.GetComponentsInChildren<StaticPhysics>(true))
                Object.DestroyImmediate(sp);

            // 저장되지 않는 오브젝트로 둔다.
            var netView = prefab.GetComponent<ZNetView>();
            if (netView == null) netView = prefab.AddComponent<ZNetView>();
            // A non-persistent view keeps spawned stones out of the saved world.
            netView.m_persistent = false;

            prefab.AddComponent<RiftGuideStone>();

            PrefabManager.Instance.AddPrefab(prefab);
        }
    }
}
