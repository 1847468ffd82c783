using System.Linq;
using HarmonyLib;
using Rift.Diagnostics;
using Rift.Integration;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class IntegrationTests
    {
        [Fact]
        public void WithoutTheOtherPluginsEveryGuardIsSkippedQuietly()
        {
            World world = World.Get();
            Assert.False(SkillTreeBridge.IsInstalled);
            foreach (string word in new[] { "CLLC", "EpicMMO", "스킬트리", "CaptainLevel" })
                Assert.DoesNotContain(word, world.Log);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => m.DeclaringType.Assembly.GetName().Name == "Mods");
            Assert.Contains("CaptainSkillTree", world.Run("riftreward Player meadows 2p"));
            Assert.False(SkillTreeBridge.TryAddPermanentPoints(Player.m_localPlayer, 1));
        }

        [Fact]
        public void PrefabAuditLogsOnlyPrefabsTheGameLacks()
        {
            World world = World.Get();
            Assert.DoesNotContain("[RiftPrefabAudit] MISSING", world.Log);
            GameObject coins = ZNetScene.instance.m_prefabs.First(p => p.name == "Coins");
            ZNetScene.instance.m_prefabs.Remove(coins);
            try
            {
                int before = world.Log.Length;
                PrefabAudit.RunAndLog(ZNetScene.instance);
                string line = Assert.Single(world.Log.Substring(before).Split('\n'), l => l.Contains("MISSING"));
                Assert.EndsWith("[RiftPrefabAudit] MISSING Coins", line.Trim());
            }
            finally { ZNetScene.instance.m_prefabs.Add(coins); }
        }
    }
}
