// Stand-in for the mod library's own plug-in: hooks the game's start so the managers can add their content.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>
        /// Only the Awake methods of the scene and the item database are patched here, while the
        /// library's plug-in hooks many more game methods.
        /// </summary>
        private void Awake() => new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            private static void Postfix(ZNetScene __instance) => PrefabManager.Instance.OnSceneAwake(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwake
        {
            private static void Postfix(ObjectDB __instance)
            {
                ItemManager.Instance.RegisterInto(__instance);
                PieceManager.Instance.RegisterInto(__instance);
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
