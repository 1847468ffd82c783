using System.Linq;
using Jotunn.Managers;
using Rift.Util;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// Registers <c>Rift_AbandonStone</c>, the guide stone at a rift entrance. It is a clone
    /// of the vanilla rune stone, so the stock <see cref="RuneStone"/> component supplies the
    /// interaction and the text display.
    /// It is deliberately left out of <see cref="RiftArenaPrefab.AllPrefabNames"/>, so it is
    /// never read as an arena.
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
            // The handler unsubscribes first, so the stone is cloned and registered only once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;

            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            // If cloning fails, no guide stone prefab exists at all.
            if (clone == null)
            {
                Plugin.Log.LogError($"[Rift] {BasePrefabName} 클론 실패 — {PrefabName} 등록 중단");
                return;
            }

            var stone = clone.GetComponentInChildren<RuneStone>(true);
            if (stone != null)
            {
                stone.m_name = "Rift Guide Stone";
                stone.m_topic = "Rift";
                stone.m_text = RiftLocalization.Get("rift_abandon_guide");
                // Random texts are cleared so that m_text is the only configured text.
                stone.m_randomTexts?.Clear();
            }
            else
            {
                // The warning lists the clone's actual component types to show where the text
                // component went.
                Plugin.Log.LogWarning(
                    $"[Rift] {BasePrefabName} 클론에 RuneStone 컴포넌트가 없음 — 실제 자식 컴포넌트: " +
                    string.Join(",", clone.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name)));
            }

            // The stone is decoration: drop the terrain modifier and static physics inherited
            // from the vanilla stone and keep its network view non-persistent.
            foreach (var terrain in clone.GetComponentsInChildren<TerrainModifier>(true))
                Object.DestroyImmediate(terrain);
            foreach (var physics in clone.GetComponentsInChildren<StaticPhysics>(true))
                Object.DestroyImmediate(physics);
            var netView = clone.GetComponent<ZNetView>();
            if (netView == null) netView = clone.AddComponent<ZNetView>();
            // A non-persistent net view keeps stones out of saved world data.
            netView.m_persistent = false;

            clone.AddComponent<RiftGuideStone>();

            // The prefab is registered last, so the registered copy already lacks terrain and
            // physics parts.
            PrefabManager.Instance.AddPrefab(clone);
        }
    }
}
