/*
 * Integration tests for the compatibility guards and the prefab audit, run against the shared test
 * world, plus one test that starts the built host as a child process with the other plugins
 * loaded. Each in-world test takes the single World from World.Get and puts back what it changes,
 * such as the removed prefab or the entered arena, in a finally block, because every class in the
 * "world" collection uses that same world. RunHost feeds a script of console commands to the child
 * on stdin and returns its combined output, which the tests then search for expected and forbidden
 * substrings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Rift.Diagnostics;
using Rift.Integration;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel with each other, so their tests
    /// never overlap inside the one shared world.
    /// </summary>
    [Collection("world")]
    public class IntegrationTests
    {
        [Fact]
        public void WithoutTheOtherPluginsEveryGuardIsSkippedQuietly()
        {
            World world = World.Get();
            // With no skill-tree plugin present, the bridge must report that it is not installed,
            // yet the reward command's reply still has to contain that plugin's name.
            Assert.False(SkillTreeBridge.IsInstalled);
            foreach (string word in new[] { "CLLC", "EpicMMO", "스킬트리", "CaptainLevel" })
                Assert.DoesNotContain(word, world.Log);
            // No Harmony patch may sit on a method declared in an assembly named Mods, so the
            // guards patch nothing while their target plugins are absent.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => m.DeclaringType.Assembly.GetName().Name == "Mods");
            Assert.Contains("CaptainSkillTree", world.Run("riftreward Player meadows 2p"));
        }

        [Fact]
        public void PrefabAuditLogsOnlyPrefabsTheGameLacks()
        {
            World world = World.Get();
            // The stock world has every prefab the audit checks, so the log written at start-up
            // holds no MISSING line.
            Assert.DoesNotContain("[RiftPrefabAudit] MISSING", world.Log);
            GameObject coins = ZNetScene.instance.m_prefabs.First(p => p.name == "Coins");
            ZNetScene.instance.m_prefabs.Remove(coins);
            try
            {
                // Only log text written after this offset is searched, so audit lines from
                // start-up cannot satisfy the assertion.
                int before = world.Log.Length;
                PrefabAudit.RunAndLog(ZNetScene.instance);
                // Assert.Single requires exactly one MISSING line, which shows that the audit
                // reports the removed prefab and nothing else.
                string line = Assert.Single(world.Log.Substring(before).Split('\n'), l => l.Contains("MISSING"));
                Assert.EndsWith("[RiftPrefabAudit] MISSING Coins", line.Trim());
            }
            finally { ZNetScene.instance.m_prefabs.Add(coins); }
        }

        /// <summary>Runs the built host as a child process on its own config folder, feeding the lines; returns stdout and stderr.</summary>
        internal static string RunHost(string options, string dir, string input)
        {
            // The host dll sits next to the test binaries, and each run gets its own --config
            // folder so settings written by one run cannot leak into another.
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "RiftHost.dll")}\" {options} --config \"{dir}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
            using Process host = Process.Start(psi);
            host.StandardInput.Write(input);
            host.StandardInput.Close();
            // Stderr is drained in the background while stdout is read to the end, so a child that
            // fills the stderr pipe cannot block the read of stdout.
            var err = host.StandardError.ReadToEndAsync();
            string output = host.StandardOutput.ReadToEnd();
            // The child gets 120 seconds, and a timeout fails the test instead of leaving it
            // hanging.
            Assert.True(host.WaitForExit(120000));
            return output + err.Result;
        }

        [Fact]
        public void WithTheOtherPluginsPresentTheGuardsPatchThemQuietly()
        {
            // The script opens a meadows rift, moves the player, waits, moves the player 1000
            // units higher, sends LeftShift+F and ends with look. This runs the guarded code paths
            // while the other plugins are loaded.
            string output = RunHost("--mods", Path.Combine(Path.GetTempPath(), "rift-mods-" + Guid.NewGuid().ToString("N")),
                "riftopen meadows\ngoto 0 1 4\nwait 5\ngoto 0 1001 4\nkey LeftShift+F\nwait 3\nlook\n");
            Assert.Contains("Rift 1.0.28 Loaded!", output);
            Assert.Contains("1층 시작", output);
            Assert.Contains("Greyling(Clone)", output);
            Assert.Contains("스킬트리 연동 감지: standin.captainskilltree", output);
            // While those plugins are loaded, their names, patch-failure lines, exceptions and
            // member-lookup warnings must all stay out of the output.
            foreach (string word in new[] { "CLLC", "EpicMMO", "Harmony 패치 실패", "Exception", "스킬트리 멤버를 찾지 못해" })
                Assert.DoesNotContain(word, output);
        }

        [Fact]
        public void GuardsResetSizeAndScaleExperienceOnlyInsideAnActiveArena()
        {
            World world = World.Get();
            Vector3 c = WaveTests.Enter(world, -52000, "swamp");
            try
            {
                // Arguments go in object arrays because MethodInfo.Invoke writes ref parameters
                // back into the array. Reading inside[0] and outside[0] afterwards shows what the
                // prefix changed. The outside point is 300 units south of the arena centre.
                object[] inside = { 40, c }, outside = { 40, new Vector3(-52000, 0, -300) };
                MethodInfo group = typeof(EpicMmoExpGuard).GetMethod("GroupExpPrefix", BindingFlags.NonPublic | BindingFlags.Static);
                group.Invoke(null, inside);
                group.Invoke(null, outside);
                // For example, with WaveExpPercent at 25, 40 × 0.25 gives 10. Clamp01 caps the
                // percent at 100, and Math.Max keeps the result at 1 or more. Outside the arena
                // the value must stay at 40.
                int expected = Math.Max(1, Mathf.RoundToInt(40 * Mathf.Clamp01((float)Plugin.Global.General.WaveExpPercent / 100f)));
                Assert.Equal((expected, 40), ((int)inside[0], (int)outside[0]));

                MethodInfo size = typeof(CllcGuard).GetMethod("SizePostfix", BindingFlags.NonPublic | BindingFlags.Static);
                world.Run(FormattableString.Invariant($"spawn Greyling {c.x} {c.y} {c.z + 3}"));
                // The Greyling nearest the centre is chosen, so other Greylings elsewhere in the
                // world are ignored.
                Character grey = Character.GetAllCharacters().Where(m => m.name.StartsWith("Greyling")).OrderBy(m => Vector3.Distance(m.transform.position, c)).First();
                object[] args = { grey, 1.4f };
                size.Invoke(null, args);
                object[] mine = { Player.m_localPlayer, 1.4f };
                size.Invoke(null, mine);
                // Inside the arena the size postfix sets the monster's scale back to 1, while the
                // local player's 1.4 is left as it was.
                Assert.Equal((1f, 1.4f), ((float)args[1], (float)mine[1]));
            }
            finally { WaveTests.Leave(world, c); }
        }
    }
}
