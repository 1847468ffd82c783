/*
 * Runs fights against the shipped tier data in the shared world and checks what they visibly
 * produce: segmented boss health bars, throw-off messages, stun markers, and the phase-by-phase
 * skill hand-offs of the Ashlands and Mistlands bosses. Health is set directly to push a boss into
 * a phase, and WaitFor then steps the loop a second at a time until a log line or a watched count
 * shows up. The boss is destroyed and the player healed or sent home before asserting.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Rift.Boss.Skills;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>Jobs that run on the shipped data files and placeholder bundles.</summary>
    [Collection("world")]
    public class DataTests
    {
        /// <summary>
        /// Each row gives the boss, an x of its own, and its phase health edges from full to zero;
        /// the bar must have one segment between each pair of edges.
        /// </summary>
        [Theory]
        [InlineData("Rift_GDKing", 111000, new[] { 1f, 0.75f, 0.5f, 0f })]
        [InlineData("Rift_Bonemass", 112000, new[] { 1f, 0.8f, 0.6f, 0f })]
        [InlineData("Rift_Dragon", 113000, new[] { 1f, 0.75f, 0.5f, 0.25f, 0f })]
        public void HitBossGetsSegmentedBarOfItsPhaseShape(string boss, int x, float[] edges)
        {
            World w = World.Get();
            w.Run($"goto {x} 0 0", $"spawn {boss} {x} 0 30", "wait 2");
            Character c = Character.GetAllCharacters().First(ch => ch.name.StartsWith(boss) && Mathf.Abs(ch.transform.position.x - x) < 50f);
            // The hit is 30% of max health, written with invariant culture so the console command
            // gets a dot decimal.
            string dmg = (c.GetMaxHealth() * 0.3f).ToString(CultureInfo.InvariantCulture);
            w.Run($"hit {boss} {dmg}", "wait 3");
            float hp = c.GetHealthPercentage();
            GameObject bar = EngineLoop.AllGameObjects().First(g => g.name == "RiftBossBarCanvas" && g.activeInHierarchy);
            // Segments are the images whose names start with Seg, ordered by name; their fills are
            // read before the boss is killed.
            float[] fills = bar.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.name.StartsWith("Seg")).OrderBy(i => i.name).Select(i => i.fillAmount).ToArray();
            w.Run($"hit {boss} 100000000", "wait 1", "goto 0 0 0");
            Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth());
            // Health must already be below the first phase edge. Segment i spans edges[i] down to
            // edges[i+1]: with edges 1, 0.75, 0.5, 0 and health 0.7, segment 0 gives (0.7 − 0.75)
            // / 0.25 clamped to 0, segment 1 gives 0.2 / 0.25 = 0.8, and segment 2 gives 0.7 / 0.5
            // clamped to 1.
            Assert.True(hp < edges[1], "hp " + hp);
            Assert.Equal(edges.Length - 1, fills.Length);
            for (int i = 0; i < fills.Length; i++)
                Assert.Equal(Mathf.Clamp01((hp - edges[i + 1]) / (edges[i] - edges[i + 1])), fills[i], 2);
        }

        /// <summary>Runs the loop a second at a time (the player kept alive) until done says so or the time is up.</summary>
        private static string WaitFor(World w, int seconds, System.Func<string, bool> done)
        {
            string log = "";
            // done is checked before every wait, so a condition that already holds returns an
            // empty log at once.
            for (int i = 0; i < seconds && !done(log); i++)
            {
                Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth());
                log += w.Run("wait 1");
            }
            return log;
        }

        /// <summary>Enters a one-player rift of the tier though its fight test may have used today's run; the run is handed back after.</summary>
        private static Vector3 Enter(World w, string biome, string altar, float x)
        {
            Player.m_localPlayer.m_customData.Remove("RiftLastUseDay_" + biome.ToLowerInvariant());
            return AshArenaEntry.Enter(w, biome, altar, x);
        }

        private static void End(World w, Component boss, string biome)
        {
            ZNetScene.instance.Destroy(boss.gameObject);
            w.Run("wait 1");
            Player.m_localPlayer.m_customData.Remove("RiftLastUseDay_" + biome.ToLowerInvariant());
        }

        [Theory]
        [InlineData("Rift_Dragon", 124000, "Moder shakes you off her back!")]
        [InlineData("Rift_Fader", 124500, "Fader shakes you off his back!")]
        public void PlayerOnTheBossIsThrownOffWithItsOwnText(string boss, int x, string text)
        {
            World w = World.Get();
            Player me = Player.m_localPlayer;
            me.SetMaxHealth(100000f);
            me.SetHealth(100000f);
            w.Run($"goto {x} 0 0", $"spawn {boss} {x} 0 80", "wait 2");
            Character c = Character.GetAllCharacters().First(ch => ch.name.StartsWith(boss) && Mathf.Abs(ch.transform.position.x - x) < 50f);
            string said = "";
            // The player is put 2 m above the boss's current position every half second, up to ten
            // times, until the boss's own text appears.
            for (int i = 0; i < 10 && !said.Contains(text); i++)
            {
                Vector3 top = c.transform.position;
                said += w.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1} {2}", top.x, top.y + 2f, top.z), "wait 0.5");
            }
            ZNetScene.instance.Destroy(c.gameObject);
            w.Run("wait 1", "goto 0 0 0");
            Assert.Contains(text, said);
        }

        [Fact]
        public void FrostJarFreezeShowsTheStunMarkerOverTheBoss()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaPlains", "Rift_GoblinKing", 114000);
            // NaN marks "not yet seen"; a NaN left at the end fails the > 0 check.
            float over = float.NaN;
            f.Wait(45f, () =>
            {
                GameObject marker = EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == "Rift_BossStunHead" && g.activeInHierarchy);
                // The marker's height over the boss is taken the first time it appears; after that
                // the callback stops moving the player.
                if (marker != null && float.IsNaN(over)) over = marker.transform.position.y - f.Boss.transform.position.y;
                if (!float.IsNaN(over)) return;
                GameObject pool = EngineLoop.AllGameObjects().Where(g => g.name == "Rift_FrostPool" && g.activeInHierarchy && Vector3.Distance(g.transform.position, f.Center) < 60f)
                    .OrderBy(g => Vector3.Distance(g.transform.position, f.Me.transform.position)).FirstOrDefault();
                // Until then the player is moved onto the nearest frost pool within 60 m of the
                // arena center.
                if (pool != null) f.Me.transform.position = pool.transform.position;
            });
            f.End();
            Assert.True(over > 0f, "marker " + over + " m over the boss");
        }

        [Fact]
        public void AshFinalCycleSummonsValkyriesRaisesLavaStepsAndPurifies()
        {
            World w = World.Get();
            Vector3 c = Enter(w, "Ashlands", "offeraltar_fader", 115500f);
            string log = w.Run(string.Format(CultureInfo.InvariantCulture, "spawn Rift_Fader {0} {1} {2}", c.x, c.y, c.z), "wait 3");
            Character boss = AshArenaEntry.Boss("Rift_Fader", c).GetComponent<Character>();
            // AshVFX.LavaSteps is a private static dictionary read through Traverse; its count is
            // the number of lava steps standing.
            var steps = Traverse.Create(typeof(Rift.VFX.AshVFX)).Field("LavaSteps").GetValue<IDictionary>();
            int valkyries = 0, stones = 0;
            // At 24% health, the highest numbers of valkyrie-marked characters and of lava steps
            // seen are kept until both are above zero or 50 seconds pass.
            boss.SetHealth(boss.GetMaxHealth() * 0.24f);
            log += WaitFor(w, 50, _ =>
            {
                // Characters without a ZNetView or ZDO give null through ?. and so never count as
                // marked.
                valkyries = System.Math.Max(valkyries, Character.GetAllCharacters().Count(ch => ch.GetComponent<ZNetView>()?.GetZDO()?.GetInt(AshValkyrieSummonSkill.MarkKey, 0) == 1));
                stones = System.Math.Max(stones, steps.Count);
                return valkyries > 0 && stones > 0;
            });
            // At 9% health the test waits up to 40 seconds for the altar line in the log.
            boss.SetHealth(boss.GetMaxHealth() * 0.09f);
            log += WaitFor(w, 40, l => l.Contains("정화 제단:"));
            End(w, boss, "Ashlands");
            Assert.True(valkyries > 0, "no valkyrie");
            Assert.True(stones > 0, "no lava step");
            // The lava-step warning must never have been logged.
            Assert.DoesNotContain("용암 발판: 최저 윗면", log);
            Assert.Contains("정화 제단:", log);
        }

        [Fact]
        public void MistCyclesHandOverFromAscentToDeckToCollapseAndEggField()
        {
            World w = World.Get();
            Vector3 c = Enter(w, "Mistlands", "offeraltar_queen", 116500f);
            w.Run(string.Format(CultureInfo.InvariantCulture, "spawn Rift_SeekerQueen {0} {1} {2}", c.x, c.y, c.z), "wait 3");
            Rift.Boss.BossPhaseController boss = AshArenaEntry.Boss("Rift_SeekerQueen", c);
            Character ch = boss.GetComponent<Character>();
            // 59% health must move the ascent out of Idle, and the phase text read after it must
            // begin with 2:.
            ch.SetHealth(ch.GetMaxHealth() * 0.59f);
            WaitFor(w, 10, _ => boss.Ascent.State != AscentState.Idle);
            string phase2 = AshArenaEntry.Inv(boss);
            // 39% and then 19% health hand over to the deck and then to the collapse and egg
            // field; each wait ends on the line that creates its part, and that log must also hold
            // the end line of the previous phase's coordinator.
            ch.SetHealth(ch.GetMaxHealth() * 0.39f);
            string deck = WaitFor(w, 40, l => l.Contains("데크 위 공략 비석 생성"));
            ch.SetHealth(ch.GetMaxHealth() * 0.19f);
            string collapse = WaitFor(w, 40, l => l.Contains("붕괴 알밭"));
            // After the collapse, the phase text must begin with 4:.
            string phase4 = AshArenaEntry.Inv(boss);
            End(w, boss, "Mistlands");
            Assert.StartsWith("2:", phase2);
            Assert.Contains("안개 2페이즈 코디네이터 종료", deck);
            Assert.Contains("데크 위 공략 비석 생성", deck);
            Assert.Contains("안개 3페이즈 코디네이터 종료", collapse);
            Assert.Contains("붕괴 알밭", collapse);
            Assert.StartsWith("4:", phase4);
        }
    }
}
