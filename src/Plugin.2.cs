/*
 * Bootstraps the mod when BepInEx loads it. It assigns the shared logger, extracts default config
 * files, loads the global and per-tier settings, and binds the global settings to the config
 * manager. If the global settings disable the mod, it stops there, so no prefabs, host objects,
 * HUDs or patches are registered. Otherwise it registers prefabs, creates host objects that
 * persist across scenes, builds the HUDs, loads audio, applies Harmony patches and prints a load
 * banner. The static Log, Global and Tiers fields are assigned first because later steps read
 * them, and so do other classes such as the clear-reward code.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Rift.Config;
using Rift.Gateway;
using Rift.Arena;
using Rift.Audio;
using Rift.Boss;
using Rift.Session;

namespace Rift
{
    /// <summary>
    /// Jotunn's check requires every peer to run the mod, with versions compared down to the minor
    /// part, so a 0.6.73 peer matches any 0.6.x peer but not a 0.7.x one.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "solmeLix.Rift";
        internal const string Name = "Captain Rift";
        internal const string Version = "0.6.73";

        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Filled once from the JSON config and later adjusted in place by the config manager
        /// binding, so readers always see the current values.
        /// </summary>
        internal static Rift.Config.RiftGlobalConfig Global;
        /// <summary>
        /// Read by tier lookups such as ClearCoinGrant.AmountFor; a tier that is missing from this
        /// list yields no coin reward.
        /// </summary>
        internal static System.Collections.Generic.List<Rift.Config.TierConfig> Tiers;

        private void Awake()
        {
            Log = Logger;
            Rift.Config.RiftConfigLoader.EnsureExtracted(); // 최초 실행 시 기본 설정 파일 자동 생성
            Global = Rift.Config.RiftConfigLoader.LoadGlobal();
            // Loading runs after extraction, so the first run reads the freshly generated defaults
            // instead of finding no files.
            Tiers = Rift.Config.RiftConfigLoader.LoadAllTiers();
            // Binding must follow LoadGlobal, because it writes the slider values into the object
            // that was just loaded.
            Rift.Config.ConfigManagerBridge.Bind(base.Config, Global); // F1 메뉴/기어 슬라이더로 로드된 Global에 반영
            // The check comes after binding, so the enabled flag can already reflect the config
            // manager.
            if (!Global.Enabled)
            {
                Log.LogInfo("[Rift] rift_global.json의 enabled=false — Rift 기능 전체 비활성화");
                return;
            }

            Rift.Integration.SkillTreeBridge.DetectInstalled();
            RiftGatewayPrefab.Register();
            RiftArenaPrefab.Register();
            RiftAbandonStonePrefab.Register();
            Rift.Session.RiftBedPrefab.Register();

            RiftEikthyrPrefab.Register();
            RiftGDKingPrefab.Register();
            RiftBonemassPrefab.Register();
            RiftDragonPrefab.Register();
            RiftGoblinKingPrefab.Register();
            RiftSeekerQueenPrefab.Register();

            Rift.Altar.RiftMistlandsAltarPrefab.Register();

            var hotkeyHost = new UnityEngine.GameObject("RiftAbandonHotkey");
            UnityEngine.Object.DontDestroyOnLoad(hotkeyHost);
            // The component is kept in a local because audio loading receives it below.
            var comp = hotkeyHost.AddComponent<AbandonHotkeyComponent>();

            var distHost = new UnityEngine.GameObject("RiftDistantFriendship");
            UnityEngine.Object.DontDestroyOnLoad(distHost);
            distHost.AddComponent<Gimmick.DistantFriendshipHost>();

            var swapHost = new UnityEngine.GameObject("RiftRoleSwap");
            UnityEngine.Object.DontDestroyOnLoad(swapHost);
            swapHost.AddComponent<Gimmick.RoleSwapHost>();

            Rift.UI.BossHealthBarHud.Create();
            Rift.UI.LivesHud.Create();
            Rift.UI.RiftBoardWindow.Create();
            AudioFileLoader.LoadOnce(comp); // AudioClip 로딩(1회)

            // The plugin GUID serves as the Harmony ID, which keeps these patches separate from
            // those of other mods.
            var harmony = new Harmony(Guid);
            // A throw from PatchAll skips the integration patches after it; the error is logged
            // and loading continues without them.
            try
            {
                harmony.PatchAll();
                Rift.Integration.CllcGuard.PatchSizeScaling(harmony);
                Rift.Integration.CllcGuard.PatchExtraEffects(harmony);
                Rift.Integration.EpicMmoExpGuard.Patch(harmony);
            }
            catch (Exception ex)
            {
                Log.LogError($"[Rift] Harmony 패치 실패: {ex}");
            }

            string loadedMessage = $"[Rift] Rift {Version} Loaded!";
            try
            {
                // BepInEx's console manager is found by reflection so the banner can be printed in
                // colour; if it or its members are missing, the plain log is used instead.
                Type consoleMgrType = typeof(BaseUnityPlugin).Assembly.GetType("BepInEx.ConsoleManager");
                var setColorMethod = consoleMgrType?.GetMethod("SetConsoleColor", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                var stdoutProp = consoleMgrType?.GetProperty("StandardOutStream", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                var stdout = stdoutProp?.GetValue(null) as System.IO.TextWriter;
                if (setColorMethod != null && stdout != null)
                {
                    setColorMethod.Invoke(null, new object[] { ConsoleColor.Cyan });
                    stdout.WriteLine(loadedMessage);
                    setColorMethod.Invoke(null, new object[] { ConsoleColor.Gray }); // BepInEx 콘솔 기본색(회색)으로 복귀
                }
                else
                {
                    Log.LogMessage(loadedMessage);
                }
            }
            catch
            {
                Log.LogMessage(loadedMessage);
            }
        }
    }
}
