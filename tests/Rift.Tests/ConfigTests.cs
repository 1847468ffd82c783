/*
 * Checks how the Rift config files are extracted, loaded, bound to BepInEx entries and synced over
 * the network. Some tests edit files under the shared world's config path and call
 * RiftConfigLoader.EnsureExtracted directly. Others start a separate host through
 * IntegrationTests.RunHost on a fresh temporary config directory and read its console output. The
 * sync tests change BepInEx entries and set their old values back at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using Rift.Config;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class ConfigTests
    {
        /// <summary>
        /// The plugin's BepInEx config file, reached through its Chainloader entry.
        /// </summary>
        private static ConfigFile Cfg => Chainloader.PluginInfos[Plugin.Guid].Instance.Config;

        [Fact]
        public void StaleTierFileIsBackedUpAndReplacedCurrentOneLeftAlone()
        {
            World world = World.Get();
            string tiers = Path.Combine(world.ConfigPath, "Rift", "tiers");
            string stale = Path.Combine(tiers, "02_blackforest.json"), current = Path.Combine(tiers, "04_mountain.json");
            // A tier file holding only minPlayerLevel is written as the stale file, while the
            // mountain file only gains a trailing newline.
            File.WriteAllText(stale, "{ \"minPlayerLevel\": 1 }");
            string edited = File.ReadAllText(current) + "\n";
            File.WriteAllText(current, edited);

            // The stale file must be kept as .bak with its text intact and replaced by the shipped
            // one, which contains summon_minion; the edited mountain file must stay exactly as
            // written.
            RiftConfigLoader.EnsureExtracted();

            Assert.Equal("{ \"minPlayerLevel\": 1 }", File.ReadAllText(stale + ".bak"));
            Assert.Contains("\"summon_minion\"", File.ReadAllText(stale));
            Assert.Equal(edited, File.ReadAllText(current));
            File.Delete(stale + ".bak");
        }

        [Fact]
        public void EveryExtractedTierLoadsAndIsNotSeenAsStale()
        {
            World world = World.Get();
            // All eight tier files must have loaded, and running extraction again over them must
            // create no backup in any subfolder.
            Assert.Equal(8, Plugin.Tiers.Count);
            Assert.NotNull(Plugin.ItemTiers);
            RiftConfigLoader.EnsureExtracted();
            Assert.Empty(Directory.GetFiles(Path.Combine(world.ConfigPath, "Rift"), "*.bak*", SearchOption.AllDirectories));
        }

        [Fact]
        public void MisspeltRingKindInATierFileIsWarnedAtBoot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rift-ring-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Rift", "tiers"));
            // The shipped meadows tier is read from the embedded resource and written out with its
            // low ring kind misspelt.
            using (var shipped = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("Rift.config.tiers.01_meadows.json")))
                File.WriteAllText(Path.Combine(dir, "Rift", "tiers", "01_meadows.json"), shipped.ReadToEnd().Replace("\"kind\": \"low\"", "\"kind\": \"hihg\""));
            // The temporary directory serves as the config path of a new host given no console
            // input.
            string output = IntegrationTests.RunHost("", dir, "");
            Assert.Contains("01_meadows.json difficulties.normal 2층 ringWave: kind가 알 수 없는 값이라 링웨이브가 꺼집니다", output);
        }

        [Fact]
        public void DisabledInTheGlobalFileItStopsAfterBinding()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rift-off-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Rift"));
            string global = File.ReadAllText(Path.Combine(World.Get().ConfigPath, "Rift", "rift_global.json"));
            // 15 is the length of "enabled": true, so Remove and Insert swap exactly that text for
            // the false form; if it is absent, IndexOf gives -1 and Remove throws.
            int at = global.IndexOf("\"enabled\": true", StringComparison.Ordinal);
            File.WriteAllText(Path.Combine(dir, "Rift", "rift_global.json"), global.Remove(at, 15).Insert(at, "\"enabled\": false"));
            // riftopen is fed as console input; with the plugin disabled it must be an unknown
            // command, the load message must be absent, and the BepInEx cfg in the temporary
            // directory must record Rift = false.
            string output = IntegrationTests.RunHost("", dir, "riftopen meadows\n");
            Assert.Contains("enabled=false", output);
            Assert.DoesNotContain("Loaded!", output);
            Assert.Contains("Unknown command: riftopen", output);
            Assert.Contains("Rift = false", File.ReadAllText(Path.Combine(dir, "solmeLix.Rift.cfg")));
        }

        [Fact]
        public void BoundEntryLiveAppliesToGlobal()
        {
            World.Get();
            // BepInEx's Bind returns the entry already bound for an existing section and key, so
            // setting it goes through the plugin's live binding and must show in Plugin.Global at
            // once.
            var entry = Cfg.Bind("General", "party2AttackPowerPercent", 0d);
            double old = entry.Value;
            entry.Value = 37d;
            Assert.Equal(37d, Plugin.Global.General.Party2AttackPowerPercent);
            entry.Value = old;
        }

        [Fact]
        public void JoiningPeerGetsConfigAndEditsAreDebouncedIntoOneBroadcast()
        {
            World world = World.Get();
            string log = world.Run("goto -49000 0 9000", "join SyncBob", "wait 3");
            Assert.Contains("신규 접속자 Config 동기화", log);
            ZNetPeer bob = ZNet.instance.GetPeers().Last(p => p.m_playerName == "SyncBob");
            // Counts the Rift.ConfigSync messages the joined peer has received.
            int Syncs() => bob.m_received.Count(n => n == "Rift.ConfigSync");
            Assert.Equal(1, Syncs());

            var entry = Cfg.Bind("General", "party2MobHealthPercent", 0d);
            double old = entry.Value;
            // Two quick edits must still leave only the join sync after half a second; after about
            // 1.6 s more of real time, exactly one further broadcast must have arrived.
            entry.Value = old + 1d;
            entry.Value = old + 2d;
            world.Run("wait 0.5");
            Assert.Equal(1, Syncs());
            Thread.Sleep(1600);
            world.Run("wait 0.5");
            Assert.Equal(2, Syncs());
            entry.Value = old;
            foreach (Player p in Player.GetAllPlayers().Where(p => p.GetPlayerName() == "SyncBob").ToList()) UnityEngine.Object.Destroy(p.gameObject);
        }

        [Fact]
        public void ClientEditIsRevertedToTheServerValue()
        {
            World.Get();
            Type sync = typeof(RiftConfigSync);
            // The private static server flag is set to false by reflection, so RPC_Receive treats
            // this process as a client.
            FieldInfo isServer = sync.GetField("_isServer", BindingFlags.NonPublic | BindingFlags.Static);
            var entry = Cfg.Bind("General", "party2DamageTakenReducePercent", 0d);
            double old = entry.Value;
            isServer.SetValue(null, false);
            try
            {
                // The payload is lines of tab-separated section, key and value, followed by an
                // unparsable line; the valid line must still apply 12.
                sync.GetMethod("RPC_Receive", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { Rift.Util.ServerPeer.Id(), "General\tparty2DamageTakenReducePercent\t12\nbad line\n" });
                Assert.Equal(12d, entry.Value);
                // A local edit to 55 must be undone back to the server value 12, both on the entry
                // and in Plugin.Global.
                entry.Value = 55d;
                Assert.Equal(12d, entry.Value);
                Assert.Equal(12d, Plugin.Global.General.Party2DamageTakenReducePercent);
            }
            finally { isServer.SetValue(null, true); }
            // The old value is written after the server flag is back to true, so it is not
            // reverted.
            entry.Value = old;
        }
    }
}
