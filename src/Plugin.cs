/*
 * Starts the mod when the loader calls Awake. It extracts and loads the global, tier and item-tier
 * configuration into static fields that the rest of the mod reads, then binds the global settings
 * to the plugin config. If the global enabled flag is off it stops there. Otherwise it registers
 * the custom prefabs, creates persistent host objects and HUD windows, loads audio through the
 * hotkey component and applies Harmony patches. Configuration has to load first, because the later
 * steps read Plugin.Global and Plugin.Tiers.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Rift.Config;

namespace Rift
{
    /// <summary>
    /// Jotunn's compatibility check requires every peer to run the mod and compares versions at
    /// minor strictness.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "solmeLix.Rift";
        internal const string Name = "Captain Rift";
        internal const string Version = "1.0.28";

        /// <summary>
        /// These statics are null until Awake assigns them, so code that reads them must not run
        /// earlier.
        /// </summary>
        internal static ManualLogSource Log;
        internal static RiftGlobalConfig Global;
        internal static System.Collections.Generic.List<TierConfig> Tiers;
        internal static ItemTierConfig ItemTiers;

        private void Awake() {
            Log = Logger;
            // Extraction runs before the three loaders and before binding.
            RiftConfigLoader.EnsureExtracted();
            Global = RiftConfigLoader.LoadGlobal();
            Tiers = RiftConfigLoader.LoadAllTiers();
            ItemTiers = RiftConfigLoader.LoadItemTiers();
            ConfigManagerBridge.Bind(Config, Global);
            // Returning here skips all prefab registration, host objects, HUDs and Harmony
            // patches. Log and the loaded configuration stay assigned, and the config binding has
            // already happened.
            if (!Global.Enabled) {
                Log.LogInfo("[Rift] rift_global.json의 enabled=false — Rift 기능 전체 비활성화");
                return;
            }
            Rift.Integration.SkillTreeBridge.DetectInstalled();
            Rift.Gateway.RiftGatewayPrefab.Register();
            Rift.Arena.RiftArenaPrefab.Register();
            Rift.Arena.RiftAbandonStonePrefab.Register();
            Rift.Session.RiftBedPrefab.Register();
            Rift.Boss.RiftEikthyrPrefab.Register();
            Rift.Boss.RiftGDKingPrefab.Register();
            Rift.Boss.RiftBonemassPrefab.Register();
            Rift.Boss.RiftDragonPrefab.Register();
            Rift.Boss.RiftGoblinKingPrefab.Register();
            Rift.Boss.RiftSeekerQueenPrefab.Register();
            Rift.Boss.RiftFaderPrefab.Register();
            Rift.Altar.RiftMistlandsAltarPrefab.Register();

            // DontDestroyOnLoad keeps each host object alive across scene changes. The hotkey
            // component is kept in a variable so it can be passed to the audio loader below.
            GameObject hotkeyObject = new GameObject("RiftAbandonHotkey");
            UnityEngine.Object.DontDestroyOnLoad(hotkeyObject);
            Rift.Session.AbandonHotkeyComponent hotkey = hotkeyObject.AddComponent<Rift.Session.AbandonHotkeyComponent>();
            GameObject friendshipObject = new GameObject("RiftDistantFriendship");
            UnityEngine.Object.DontDestroyOnLoad(friendshipObject);
            friendshipObject.AddComponent<Rift.Gimmick.DistantFriendshipHost>();
            GameObject roleSwapObject = new GameObject("RiftRoleSwap");
            UnityEngine.Object.DontDestroyOnLoad(roleSwapObject);
            roleSwapObject.AddComponent<Rift.Gimmick.RoleSwapHost>();

            Rift.UI.BossHealthBarHud.Create();
            Rift.UI.LivesHud.Create();
            Rift.UI.RiftBoardWindow.Create();
            Rift.Audio.AudioFileLoader.LoadOnce(hotkey);

            // All patching shares one try block, so an exception from PatchAll also skips the
            // targeted guard patches after it. The error is logged instead of aborting Awake, and
            // the load message still prints.
            Harmony harmony = new Harmony(Guid);
            try {
                harmony.PatchAll();
                Rift.Integration.CllcGuard.PatchSizeScaling(harmony);
                Rift.Integration.CllcGuard.PatchExtraEffects(harmony);
                Rift.Integration.EpicMmoExpGuard.Patch(harmony);
            }
            catch (Exception ex) {
                Log.LogError(string.Format("[Rift] Harmony 패치 실패: {0}", ex));
            }

            // 콘솔이 있으면 로드 메시지를 색상으로 출력
            string loaded = "[Rift] Rift 1.0.28 Loaded!";
            try {
                // The console manager is found by reflection. If the type, the method or the
                // stream property is missing, the null-conditionals leave setColor or stdout null
                // and the message goes to the normal log. The colour is reset to Gray after the
                // cyan line.
                Type consoleManager = typeof(BaseUnityPlugin).Assembly.GetType("BepInEx.ConsoleManager");
                MethodInfo setColor = consoleManager?.GetMethod("SetConsoleColor", BindingFlags.Static | BindingFlags.Public);
                TextWriter stdout = consoleManager?.GetProperty("StandardOutStream", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as TextWriter;
                if (setColor != null && stdout != null) {
                    setColor.Invoke(null, new object[] { ConsoleColor.Cyan });
                    stdout.WriteLine(loaded);
                    setColor.Invoke(null, new object[] { ConsoleColor.Gray });
                }
                else {
                    Log.LogMessage(loaded);
                }
            }
            catch {
                Log.LogMessage(loaded);
            }
        }
    }
}
