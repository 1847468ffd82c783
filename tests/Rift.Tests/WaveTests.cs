/*
 * Tests the floor-and-wave rift run in a shared world. Enter opens a rift and moves the player to
 * the arena centre with huge health. Press stands on the centre and sends Left Shift+F, and Leave
 * deletes the rift and puts the player back at 25 health. The run tests press, wait and read the
 * command output and world.Log. The other tests spawn one mob far from any arena to check ally
 * marks, scaled drops, damage multipliers, health floors and boss self-hits. Most tests undo their
 * changes in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Rift.Util;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>
    /// Runs in the world collection, one test at a time with the other world tests.
    /// </summary>
    [Collection("world")]
    public class WaveTests
    {
        /// <summary>Opens a rift at (x, 0, 0) — an event rift of the tier, or with no tier a solo meadows rift by key at its altar —
        /// walks in, stands by the arena's center stone and makes the player hard to kill.</summary>
        internal static Vector3 Enter(World world, int x, string tier = null)
        {
            if (tier != null) world.Run($"goto {x} 0 0", "riftopen " + tier, $"goto {x} 1 4", "wait 5");
            else world.Run($"goto {x} 0 0", $"spawn offeraltar_eikthyr {x} 0 3", "give Rift_Key_Meadows_1P", "use Rift_Key_Meadows_1P",
                "wait 1", $"goto {x} 2 3", "wait 5");
            // The arena is the first object named Rift_Arena within 50 m of x along the x axis.
            // Its position, not the entry point, becomes the centre for Press and Leave.
            Vector3 c = EngineLoop.AllGameObjects().First(g => g.name.StartsWith("Rift_Arena") && Mathf.Abs(g.transform.position.x - x) < 50f).transform.position;
            // 100000 health keeps the player alive through whole floors; Leave sets both values
            // back to 25.
            Player.m_localPlayer.SetMaxHealth(100000f);
            Player.m_localPlayer.SetHealth(100000f);
            return c;
        }

        /// <summary>
        /// Stands on the centre point first, then returns the output of the key press.
        /// </summary>
        internal static string Press(World world, Vector3 c) => world.Run(Goto(c), "key LeftShift+F");

        /// <summary>
        /// Invariant formatting keeps a dot as the decimal separator, so the goto parses under any
        /// locale.
        /// </summary>
        private static string Goto(Vector3 p) => FormattableString.Invariant($"goto {p.x} {p.y} {p.z}");

        internal static void Leave(World world, Vector3 c)
        {
            // Deletes the rift while standing on its centre, then returns to ground level at the
            // same x.
            world.Run(Goto(c), "rift del", "wait 5", Goto(new Vector3(c.x, 0, 0)), "wait 1");
            Player.m_localPlayer.SetMaxHealth(25f);
            Player.m_localPlayer.SetHealth(25f);
        }

        /// <summary>
        /// Every non-player character within 40 m of the centre counts, whether or not the run
        /// spawned it.
        /// </summary>
        private static List<Character> Mobs(Vector3 c) => Character.GetAllCharacters()
            .Where(m => !(m is Player) && Vector3.Distance(m.transform.position, c) < 40f).ToList();

        [Fact]
        public void ShiftFStartsTheFloorSpawnsMarkedWavesAndForceNextAdvances()
        {
            World world = World.Get();
            Vector3 c = Enter(world, -45000, "meadows");
            // The first spawn entry of normal meadows floor 1, wave 1 is edited in memory; the
            // finally block puts its scale back to 1.
            Config.SpawnEntryConfig greylings = Plugin.Tiers.Find(t => t.TierId == "meadows").Difficulties["normal"].Floors[0].Waves[0].Spawns[0];
            greylings.Scale = 0.5;   // as a tier's "scale": 0.5
            try
            {
                string log = Press(world, c) + world.Run("wait 2");
                Assert.Contains("1층 시작", log);
                List<Character> mobs = Mobs(c);
                Assert.Equal(4, mobs.Count(m => m.name.StartsWith("Greyling")));
                // Every mob near the centre must carry both the wave mark and the ally mark with
                // value 1.
                foreach (Character m in mobs)
                {
                    ZDO zdo = m.GetComponent<ZNetView>().GetZDO();
                    Assert.Equal((1, 1), (zdo.GetInt("Rift_WaveMob", 0), zdo.GetInt("Rift_Ally", 0)));
                }
                // A second press while waves remain is refused with the waves-left guide text, and
                // the log shows an 18 s next-wave timer.
                Assert.Contains(RiftGuideTexts.Get("rift_force_waves_left"), Press(world, c));
                Assert.Contains("[worldtext] " + RiftLocalization.Get("rift_next_wave_timer", 18), world.Log);

                // Waiting 19 s runs past the 18 s timer, so the next wave enters.
                log = world.Run("wait 19");
                Assert.Contains("Neck x3/3", log);
                Assert.All(mobs, m => Assert.Equal(0.5f, m.transform.localScale.x, 3));   // the size lock keeps it past its 1.5 s settling
                // Two presses advance the run, after which 6 mobs stand near the centre.
                log = Press(world, c) + Press(world, c) + world.Run("wait 2");
                Assert.Contains("2층 시작", log);
                Assert.Equal(6, Mobs(c).Count);
            }
            finally
            {
                greylings.Scale = 1.0;
                Leave(world, c);
            }
        }

        [Fact]
        public void FloorsClearIntoTheBossFloorAndTheFinalClearPaysAndRecords()
        {
            World world = World.Get();
            Inventory inv = Player.m_localPlayer.GetInventory();
            int coins = inv.CountItems("$item_coins");
            // No tier is given, so this is the solo meadows key rift.
            Vector3 c = Enter(world, -46000);
            try
            {
                string log = Press(world, c) + world.Run("wait 21");
                // Health set to 1000 must be back above 50000 once the next floor starts, which
                // shows the advance heals the player.
                Player.m_localPlayer.SetHealth(1000f);
                log += Press(world, c) + Press(world, c) + world.Run("wait 2");
                Assert.True(Player.m_localPlayer.GetHealth() > 50000f);
                Assert.Contains("링웨이브 시작: 2층", log);
                log = world.Run("wait 26") + Press(world, c) + Press(world, c) + world.Run("wait 5");
                Assert.Contains("3층 시작", log);
                Assert.Contains(RiftGuideTexts.Get("rift_force_boss"), Press(world, c));
                log = "";
                // Hits of 100000 repeat every 2 s, at most 12 times, until no Eikthyr clone
                // remains within 40 m.
                for (int i = 0; i < 12 && Mobs(c).Any(m => m.name.StartsWith("Rift_Eikthyr")); i++)
                    log += world.Run("hit Rift_Eikthyr 100000", "wait 2");
                log += world.Run("wait 3");
                Assert.Contains("보스 처치", log);
                // The final clear pays exactly 50 coins on top of the count taken before entering,
                // and records this player's run at over 50 s.
                Assert.Equal(coins + 50, inv.CountItems("$item_coins"));
                Assert.Contains(Rift.Altar.RecordStore.ServerGet("meadows"), e => e.Name == Player.m_localPlayer.GetPlayerName() && e.Seconds > 50f);
                Assert.Contains("Returning to the Rift location in 30s", log);
            }
            finally { Leave(world, c); }
        }

        /// <summary>
        /// Spawns 3 m ahead of the player and returns the matching character nearest that spot.
        /// </summary>
        private static Character SpawnAt(World world, string prefab, int x)
        {
            world.Run($"goto {x} 0 0", $"spawn {prefab} {x} 0 3");
            return Character.GetAllCharacters().Where(c => c.name.StartsWith(prefab))
                .OrderBy(c => Vector3.Distance(c.transform.position, new Vector3(x, 0, 3))).First();
        }

        [Fact]
        public void RiftAlliesDoNotFightEachOtherAndWaveDropsAreScaled()
        {
            World world = World.Get();
            Character grey = SpawnAt(world, "Greyling", -48000);
            Player me = Player.m_localPlayer;
            Assert.True(BaseAI.IsEnemy(grey, me));
            // One marked side is not enough. Only when both the greyling and the player carry the
            // ally mark do they stop being enemies, and the player's mark is cleared right after.
            Rift.Wave.RiftAllyPatch.Mark(grey);
            Assert.True(BaseAI.IsEnemy(grey, me));
            Rift.Wave.RiftAllyPatch.Mark(me);
            Assert.False(BaseAI.IsEnemy(grey, me));
            me.GetComponent<ZNetView>().GetZDO().Set("Rift_Ally", 0);

            var drop = grey.GetComponent<CharacterDrop>();
            // A fixed 4 coins makes the scaled amounts exact.
            drop.m_drops = new List<CharacterDrop.Drop> { new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("Coins"), m_amountMin = 4, m_amountMax = 4 } };
            double old = Plugin.Global.General.WaveDropPercent;
            try
            {
                Plugin.Global.General.WaveDropPercent = 50;
                // An unmarked mob ignores the wave drop percentage. Once marked, 50% halves 4 to 2
                // and 0% drops nothing.
                Assert.Equal(4, drop.GenerateDropList().Single().Value);
                Rift.Wave.WaveMobDropPatch.Mark(grey);
                Assert.Equal(2, drop.GenerateDropList().Single().Value);
                Plugin.Global.General.WaveDropPercent = 0;
                Assert.Empty(drop.GenerateDropList());
            }
            finally { Plugin.Global.General.WaveDropPercent = old; UnityEngine.Object.Destroy(grey.gameObject); }
        }

        /// <summary>
        /// The greyling's health works out at 20. Double attack turns 4 damage into 8 and leaves
        /// 12, while half taken damage leaves 18. A 0.5 floor stops 100 damage at 10, and a 0.75
        /// floor stops 10 damage at 15. The attack multiplier goes on the player as attacker, the
        /// rest on the greyling.
        /// </summary>
        [Theory]
        [InlineData("Rift_AtkMult", 2f, true, 4f, 12f, -48500)]
        [InlineData("Rift_TakenMult", 0.5f, false, 4f, 18f, -48600)]
        [InlineData("Rift_HpFloor", 0.5f, false, 100f, 10f, -48700)]
        [InlineData("Rift_GuardHpFloor", 0.75f, false, 10f, 15f, -48800)]
        public void DamageMultipliersAndHealthFloorsApply(string key, float value, bool onAttacker, float damage, float health, int x)
        {
            World world = World.Get();
            Character grey = SpawnAt(world, "Greyling", x);
            ZDO marked = (onAttacker ? Player.m_localPlayer : grey).GetComponent<ZNetView>().GetZDO();
            marked.Set(key, value);
            try
            {
                // The hit command's output reports the health left, written without trailing
                // zeros.
                Assert.Contains(FormattableString.Invariant($"health {health:0.#}"), world.Run(FormattableString.Invariant($"hit Greyling {damage}")));
            }
            finally { marked.Set(key, 1f); UnityEngine.Object.Destroy(grey.gameObject); }
        }

        [Fact]
        public void RunSurvivesItsBuilderLeaving()
        {
            World world = World.Get();
            Vector3 c = Enter(world, -51000, "mountain");
            try
            {
                Assert.Contains("1층 시작", Press(world, c) + world.Run("wait 4"));
                GameObject arena = EngineLoop.AllGameObjects().First(g => g.name.StartsWith("Rift_Arena") && Mathf.Abs(g.transform.position.x - c.x) < 50f);
                int mobs = Mobs(c).Count;
                // Removing the spawner and clearing the arena owner leaves the run without a
                // builder. Within 14 s a peer must take over, add the spawner back and restore
                // progress at floor index 0 with the same number of mobs.
                UnityEngine.Object.Destroy(arena.GetComponent<Rift.Wave.FloorWaveSpawner>());
                arena.GetComponent<ZNetView>().GetZDO().SetOwner(0L);
                string log = world.Run("wait 14");
                Assert.Contains("빌더 인수 시작", log);
                Assert.Contains("진행 상태 복원: 층=0", log);
                Assert.NotNull(arena.GetComponent<Rift.Wave.FloorWaveSpawner>());
                Assert.Equal(mobs, Mobs(c).Count);
            }
            finally { Leave(world, c); }
        }

        [Fact]
        public void BossSelfHitsAreZeroedAndBossHealsLogged()
        {
            World world = World.Get();
            Character boss = SpawnAt(world, "Rift_Eikthyr", -53500);
            try
            {
                Assert.NotNull(boss.GetComponent<Rift.Boss.BossPhaseController>());
                boss.SetHealth(boss.GetMaxHealth() * 0.9f);
                float before = boss.GetHealth();
                var hit = new HitData { m_point = boss.transform.position };
                hit.m_damage.m_damage = 100f;
                // The boss is its own attacker, so this 100 damage must be zeroed.
                hit.SetAttacker(boss);
                boss.Damage(hit);
                world.Run("wait 0.1");
                Assert.Equal(before, boss.GetHealth());
                // Keeps the log length, so only lines logged by the heal are searched.
                int mark = world.Log.Length;
                boss.Heal(5f, false);
                Assert.Contains("보스 회복 " + boss.name + " +5", world.Log.Substring(mark));
            }
            finally { ZNetScene.instance.Destroy(boss.gameObject); }
        }
    }
}
