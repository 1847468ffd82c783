/*
 * Boots the shared world and checks the startup log. It requires every class in the plugin
 * assembly that carries a Harmony patch attribute to own at least one patch applied under the
 * plugin's Harmony id. It also checks that the default config files were written into the run's
 * config folder.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class StartTests
    {
        [Fact]
        public void PluginStartsAppliesEveryPatchAndExtractsDefaults()
        {
            World world = World.Get();
            Assert.Contains("Rift 1.0.28 Loaded!", world.Log);
            Assert.DoesNotContain("Harmony 패치 실패", world.Log);

            var patchClasses = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
                .Where(p => p.owner == "solmeLix.Rift")
                .Select(p => p.PatchMethod.DeclaringType)
                .ToHashSet();
            var declared = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>(false).Any() || t.GetCustomAttributes<HarmonyPatchAll>(false).Any())
                .ToList();
            // Guards against the next assert passing vacuously on an empty list.
            Assert.NotEmpty(declared);
            // Listing the missing class names makes a failure show which classes were never
            // patched.
            Assert.Empty(declared.Where(t => !patchClasses.Contains(t)).Select(t => t.FullName));

            Assert.True(File.Exists(Path.Combine(world.ConfigPath, "Rift", "rift_global.json")));
            Assert.Equal(8, Directory.GetFiles(Path.Combine(world.ConfigPath, "Rift", "tiers"), "*.json").Length);
        }
    }
}
