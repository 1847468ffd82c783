/*
 * Plains goblin-king fight tests. The first fills phase 1's frost jar by parking the player on
 * pools, releases the phase at 79% health and enters the next one at 74%. It then checks the rage
 * body, which is hidden and unmoving but can still be hit. The second runs a phase-3 sequence
 * holding only an empty entry on a background thread, to show that it returns instead of looping.
 * Results are captured before f.End and asserted after it, so a failing check still leaves the
 * world cleared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class PlainsTests
    {
        [Fact]
        public void FrostJarGateThenReleaseThenRageVolcanoPhase()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaPlains", "Rift_GoblinKing", 106000);
            // Each half-second step moves the player onto the nearest active frost pool within 60
            // m. The log is later checked for the jar start, fill and freeze lines.
            string jar = f.Log + f.Wait(40f, () =>
            {
                GameObject pool = EngineLoop.AllGameObjects().Where(g => g.name == "Rift_FrostPool" && g.activeInHierarchy && Vector3.Distance(g.transform.position, f.Center) < 60f)
                    .OrderBy(g => Vector3.Distance(g.transform.position, f.Me.transform.position)).FirstOrDefault();
                if (pool != null) f.Me.transform.position = pool.transform.position;
            });
            string jarFx = string.Join(",", f.Seen);
            // At 79% health the release is logged. Seen is cleared after the drop to 74%, so the
            // effects of phase 2 are kept apart from the jar effects.
            f.SetHp(0.79f);
            string release = f.Wait(10f);
            f.SetHp(0.74f);
            f.Seen.Clear();
            string phase2 = f.Wait(30f);
            string phase2Fx = string.Join(",", f.Seen);
            // The rage body is the character within 60 m whose ZDO has Rift_RageBody set to 1.
            // Each check on the network view and ZDO skips characters that lack them.
            Character body = Character.GetAllCharacters().FirstOrDefault(c => c != null && c.GetComponent<ZNetView>() != null && c.GetComponent<ZNetView>().GetZDO() != null
                && c.GetComponent<ZNetView>().GetZDO().GetInt("Rift_RageBody", 0) == 1 && Vector3.Distance(c.transform.position, f.Center) < 60f);
            Vector3 at = body != null ? body.transform.position : Vector3.zero;
            // The player is placed 3 m south of the body before the hit, and the hit reply is kept
            // to show that the body was the target.
            string hit = body != null ? w.Run($"goto {at.x} 0 {at.z - 3f}", "hit " + body.name + " 50") : "";
            // After the hit the body must be at the same position, every renderer including
            // inactive ones must be disabled, and its MonsterAI must be off.
            bool hiddenAndStill = body != null && body.transform.position == at
                && body.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled) && !body.GetComponent<MonsterAI>().enabled;
            string name = body != null ? body.m_name : null;
            f.End();
            // The body must carry the boss's HUD title as its name.
            Assert.Equal(Rift.Util.RiftYagluthTexts.Get("rift_yag_hud_title"), name);
            Assert.True(hiddenAndStill);
            Assert.Contains("hit " + body.name, hit);
            Assert.Contains("냉기 항아리 시작: n=1, required=3", jar);
            Assert.Contains("filled=3/3", jar);
            Assert.Contains("명중, 동결", jar);
            Assert.Contains("Rift_FrostGiantJar", jarFx);
            Assert.Contains("Rift_FrostPool", jarFx);
            Assert.Contains("1페이즈 사이클 종료", release);
            Assert.Contains("Rift_RageVolcano", phase2Fx);
            Assert.Contains("Rift_RotaryWave", phase2Fx);
            Assert.DoesNotContain("Exception", jar + release + phase2);
        }

        [Fact]
        public void Phase3SequenceWithNothingToRunEndsInsteadOfSpinning()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaPlains", "Rift_GoblinKing", 138000);
            // Only the first MoveNext is driven, and it runs on its own background thread, so a
            // step that never yields blocks that thread and not the test.
            var run = Rift.Boss.Skills.PlainsPhase3Skill.Run(f.Boss.GetComponent<Rift.Boss.BossPhaseController>(), f.Boss,
                new Dictionary<string, object> { ["sequence"] = new List<object> { "" } });
            // The boss's removal in End stops a run that never yields.
            var step = new Thread(() => run.MoveNext()) { IsBackground = true };
            step.Start();
            // Join waits at most 5 s; false means the first step never returned.
            bool ended = step.Join(5000);
            f.End();
            Assert.True(ended);
        }
    }
}
