/*
 * Fight scenarios in the swamp arena. Each starts a shared fight against the swamp boss and drives
 * the player through console commands or per-step callbacks. Each collects the printed output and
 * the names the fight has seen. Each calls End before asserting, so a failed assert does not leave
 * the fight running for the next test in the shared world.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class SwampTests
    {
        [Fact]
        public void PoisonJarRitualShieldsBonemassAndRaisesTheGiantJar()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaSwamp", "Rift_Bonemass", 103000);
            f.SetHp(0.79f);
            string log = f.Wait(25f);
            string seen = string.Join(",", f.Seen);
            // The player walks to the nearest purple pool where `look` shows it and stands in it until the jar is full.
            string fill = "";
            // At most 30 half-second steps, stopping as soon as the jar message has been printed.
            for (int i = 0; i < 30 && !fill.Contains("Your jar is full"); i++)
            {
                // Pool coordinates are read fresh from `look` each step, because a pool can appear
                // or move while the fight runs.
                Match pool = Regex.Match(w.Run("look"), @"Rift_PurpleMire at \((\S+), (\S+), (\S+)\)");
                if (pool.Success) w.Run($"goto {pool.Groups[1]} {pool.Groups[2]} {pool.Groups[3]}");
                fill += f.Wait(0.5f);
            }
            f.End();
            Assert.Contains("shield of poison", log);
            // The giant jar may show up either as a seen name or only in the log, so both are
            // searched.
            Assert.Contains("Rift_GiantJar", seen + log);
            Assert.Contains("Your jar is full", fill);
            Assert.DoesNotContain("Exception", log + fill);
        }

        [Fact]
        public void BoneSpikesAfterTheRopeHurtAPlayerInTheirLanes()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaSwamp", "Rift_Bonemass", 125000);
            f.SetHp(0.59f);
            float worst = 0f;
            string log = "";
            // Right beside the boss every lane covers the player; the rope's own hits all come before the lanes show.
            for (int i = 0; i < 240 && !log.Contains("Bonemass is exhausted"); i++)
                log += f.Wait(0.5f, () =>
                {
                    // Health is refilled every step, so this measures the damage taken within a
                    // single half-second step once the lanes exist. Hits taken before the lanes
                    // show are ignored.
                    if (f.Seen.Contains("Rift_BoneLanes")) worst = Mathf.Max(worst, 1f - f.Me.GetHealth() / f.Me.GetMaxHealth());
                    f.Me.SetHealth(f.Me.GetMaxHealth());
                    // The player is pinned 1.5 units behind the boss on z every step, so boss
                    // movement cannot carry them out of the lanes.
                    f.Me.transform.position = f.Boss.transform.position + new Vector3(0f, 0f, -1.5f);
                }, heal: false);
            f.End();
            Assert.Contains("Bone spikes!", log);
            Assert.True(worst > 0.05f, "worst hit in the lanes: " + worst + " of max health");
        }

        [Fact]
        public void SporeOrbsFlyAtAFarPlayerFromTheStart()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaSwamp", "Rift_Bonemass", 117000);
            // The player is pinned 12 units from the boss for the whole 12 seconds, so orbs must
            // be fired at range from the start of the fight.
            string log = f.Wait(12f, () => f.Me.transform.position = f.Boss.transform.position + new Vector3(0f, 0f, -12f));
            string seen = string.Join(",", f.Seen);
            f.End();
            Assert.Contains("Rift_SporeOrb", seen);
            Assert.DoesNotContain("Exception", log);
        }
    }
}
