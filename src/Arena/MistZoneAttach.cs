using Rift.VFX;

namespace Rift.Arena
{
    /// <summary>
    /// Attaches the Mistlands particle rig (<see cref="MistZoneAmbience"/>) to a Mistlands
    /// arena instance. It applies only to instances whose name starts with the Mistlands
    /// prefab name, and it skips instances that already carry the component.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ArenaLifecycleComponent), "Awake")]
    internal static class MistZoneAttach
    {
        /// <summary>
        /// The name is matched by prefix because instance names can carry a suffix. The component
        /// check keeps repeated calls from stacking rigs.
        /// </summary>
        internal static void Postfix(ArenaLifecycleComponent __instance)
        {
            if (__instance == null || !__instance.gameObject.name.StartsWith(RiftArenaPrefab.MistlandsPrefabName)) return;
            if (__instance.GetComponent<MistZoneAmbience>() == null)
                __instance.gameObject.AddComponent<MistZoneAmbience>();
        }
    }
}
