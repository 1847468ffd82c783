/*
 * Meadows boss-fight tests built on SharedFight. One drops the boss just below three-quarter
 * health and checks that the floor wave damages the player and pushes them back. The other runs a
 * one-pulse upper-pattern wave twice, first while the player crouches and then while they stand,
 * and compares the health lost.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class MeadowsTests
    {
        [Fact]
        public void FloorWaveAtThreeQuartersHitsAndKnocksThePlayerBack()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_Arena", "Rift_Eikthyr", 101000);
            float hp = f.Me.GetHealth();
            // 0.74 sits just under three quarters, the threshold named in the test.
            f.SetHp(0.74f);
            // Healing is turned off so the wave's damage stays visible. Each step pins the player
            // 6 m south of the centre, inside the wave's path.
            string log = f.Wait(6f, () => { f.Me.transform.position = f.Center + new Vector3(0f, 0f, -6f); }, heal: false);
            // The position is sampled after the pinning stops, so any later move of more than 0.5
            // m can only come from the knockback.
            Vector3 before = f.Me.transform.position;
            log += f.Wait(3f, heal: false);
            string seen = string.Join(",", f.Seen);
            f.End();
            Assert.True(f.Me.GetHealth() < hp, log);
            Assert.True(seen.Length > 0, seen + log);
            Assert.True(Vector3.Distance(before, f.Me.transform.position) > 0.5f, seen + log);
        }

        [Fact]
        public void AnUpperPatternWaveMissesOnlyAPlayerWhoHoldsCrouch()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_Arena", "Rift_Eikthyr", 103000);
            var owner = f.Boss.GetComponent<Rift.Boss.BossPhaseController>();
            // One upper wave (a pulse takes about 3.8 s); the stop at full health ends the skill after it.
            var up = new Dictionary<string, object> { ["pattern"] = new List<object> { "up" }, ["pulseCount"] = 1, ["stopAtHpPercent"] = 1.0 };
            float hp = f.Me.GetHealth();
            owner.StartCoroutine(Rift.Boss.Skills.PatternWaveSkill.Run(owner, f.Boss, up));
            // Holding LeftControl for 4.5 s covers the roughly 3.8 s pulse, so the first wave
            // passes while the player crouches.
            w.Run("key LeftControl 4.5");
            float crouched = f.Me.GetHealth();
            owner.StartCoroutine(Rift.Boss.Skills.PatternWaveSkill.Run(owner, f.Boss, up));
            // The second wave runs with no key held, so the player is standing.
            w.Run("wait 4.5");
            float standing = f.Me.GetHealth();
            f.End();
            // The boss's own blows land now and then (tens of points); the wave takes a share of the maximum health.
            Assert.True((hp - crouched) * 10f < crouched - standing, $"{hp} {crouched} {standing}");
        }
    }
}
