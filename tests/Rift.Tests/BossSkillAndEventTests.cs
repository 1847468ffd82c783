/*
 * Drives boss skills and event features inside a shared running game world and checks what shows
 * up there: status effects, ZDO values, on-screen messages, board UI fields and command output.
 * Most tests spawn a boss or start a fight far from the origin, act through World.Run console
 * commands or direct calls on the boss component, then destroy what they made and return to 0 0 0
 * before asserting, so a failing assertion leaves no boss behind. Private fields and methods of
 * boss and board objects are reached through Harmony's Traverse.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Rift.Boss;
using Rift.Boss.Skills;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>
    /// xUnit runs test classes in the same named collection one after another, so these tests never
    /// use the world while another test is running in it.
    /// </summary>
    [Collection("world")]
    public class BossSkillAndEventTests
    {
        [Fact]
        public void MistCycleRunsTheWispVeilLightsThenItsCloud()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_ArenaMistlands", "Rift_SeekerQueen", 130000);
            // mist_cycle begins below its threshold (0.8).
            f.SetHp(0.79f);
            bool lit = false, clouded = false;
            // The callback runs repeatedly while the fight waits up to 40 seconds; the flags are
            // ORed, so seeing either status effect at any single moment is enough.
            string log = f.Wait(40f, () =>
            {
                // Stand under a witch light while one burns.
                GameObject light = EngineLoop.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == "vfx_magicmissile_light(Clone)"
                    && Vector3.Distance(g.transform.position, f.Center) < 30f);
                // Only x and z of the light are copied; y is set to 0.
                if (light != null) f.Me.transform.position = new Vector3(light.transform.position.x, 0f, light.transform.position.z);
                lit |= f.Me.GetSEMan().HaveStatusEffect("rift_temp_witchlight");
                clouded |= f.Me.GetSEMan().HaveStatusEffect("rift_temp_wisp_cloud");
            });
            f.End();
            // The effect is looked up by the stable hash of its id and must carry the display name
            // RiftWitchLight; the ?. turns a missing effect into a null that fails the check
            // instead of throwing.
            Assert.Equal("RiftWitchLight", ObjectDB.instance.GetStatusEffect("rift_temp_witchlight".GetStableHashCode())?.m_name);
            Assert.True(lit, log);
            Assert.True(clouded, log);
        }

        [Fact]
        public void FinalNovaHoldsTheBossWhereItMovesAndWarnsOfEachRing()
        {
            World w = World.Get();
            w.Run("goto 132000 0 0", "spawn Rift_Fader 132000 0 12", "wait 1");
            BossPhaseController owner = AshArenaEntry.Boss("Rift_Fader", new Vector3(132000f, 0f, 12f));
            // _activeWaveVfx is fetched once by reflection; its contents are sampled after each
            // wait below.
            var vfx = Traverse.Create(owner).Field("_activeWaveVfx").GetValue<List<GameObject>>();
            var seen = new HashSet<string>();
            // The boss gets a sideways velocity before the skill starts, so the test can see
            // whether the nova leaves it as it is.
            owner.GetComponent<Rigidbody>().velocity = new Vector3(2f, 0f, 0f);
            owner.StartCoroutine(AshFinalNovaSkill.RunOnce(owner, owner.GetComponent<Character>(),
                owner.PhaseParams("fader_final_nova"), 80f, 0d, false));
            // Unity runs a started coroutine up to its first yield inside StartCoroutine, so these
            // reads see the state right after the skill's opening step: velocity x must still be 2
            // and the BaseAI must be disabled.
            Vector3 kept = owner.GetComponent<Rigidbody>().velocity;
            bool held = !owner.GetComponent<BaseAI>().enabled;
            // Eight half-second waits sample the list over four seconds; the null check skips
            // effects Unity has destroyed, and at least one ring effect name must be seen.
            for (int i = 0; i < 8; i++) { w.Run("wait 0.5"); foreach (GameObject g in vfx) if (g != null) seen.Add(g.name); }
            ZNetScene.instance.Destroy(owner.gameObject);
            w.Run("goto 0 0 0", "wait 1");
            Assert.Equal(2f, kept.x);
            Assert.True(held);
            Assert.True(seen.Count > 0, string.Join(",", seen));
        }

        [Fact]
        public void RoleBattlePullWavesHitTheDealerRoundsPlayers()
        {
            World w = World.Get();
            w.Run("goto 133000 0 0", "spawn Rift_SeekerQueen 133000 0 10", "wait 1");
            BossPhaseController owner = AshArenaEntry.Boss("Rift_SeekerQueen", new Vector3(133000f, 0f, 10f));
            Player me = Player.m_localPlayer;
            // Health is raised to 100000 so the pull waves can be seen to do damage without
            // killing the player.
            me.SetMaxHealth(100000f); me.SetHealth(100000f);
            // With the Dealer vote and an empty parameter dictionary, after 4 seconds the boss's
            // ZDO must hold Rift_TakenMult 0.75 (the read falls back to 1 when unset) and the
            // player's health must have dropped.
            owner.StartCoroutine(MistRoleBattleSkill.Run(owner, owner.GetComponent<Character>(), MistRoleVote.Dealer,
                new Dictionary<string, object>(), 80f, 0d));
            w.Run("wait 4");
            float taken = owner.GetComponent<ZNetView>().GetZDO().GetFloat("Rift_TakenMult", 1f);
            float hp = me.GetHealth();
            ZNetScene.instance.Destroy(owner.gameObject);
            w.Run("goto 0 0 0", "wait 1");
            Assert.Equal(0.75f, taken);
            Assert.True(hp < 100000f);
        }

        [Fact]
        public void BoardEventSaveOnTheServerClientLandsItsReply()
        {
            World w = World.Get();
            // F7 opens the board here and is pressed again at the end to close it.
            w.Run("key F7", "wait 0.2");
            var board = Traverse.Create(Object.FindObjectOfType<Rift.UI.RiftBoardWindow>());
            // The private SwitchTab is called directly to reach tab 4.
            board.Method("SwitchTab", 4).GetValue();
            w.Run("wait 0.2");
            board.Method("EventSave").GetValue();
            // Status and saving flag are read straight after EventSave returns: on the server the
            // reply must already have landed, so the text reads "Settings saved." and _evSaving is
            // false; nine seconds later the text must be unchanged.
            string status = board.Field("_evStatusText").GetValue<string>();
            bool saving = board.Field("_evSaving").GetValue<bool>();
            w.Run("wait 9");
            string later = board.Field("_evStatusText").GetValue<string>();
            // Switching back to tab 0 before closing leaves the board on its first tab for later
            // tests.
            board.Method("SwitchTab", 0).GetValue();
            w.Run("key F7", "wait 0.2");
            Assert.Equal("Settings saved.", status);
            Assert.False(saving);
            Assert.Equal("Settings saved.", later);
        }

        [Fact]
        public void ClosingAnUnloadedEventArenaLetsItReopen()
        {
            World w = World.Get();
            // The player opens the plains event, walks into the gateway 4 m ahead, then goes back
            // to the origin and waits so the arena is no longer loaded near them.
            w.Run("goto -49000 0 13000", "riftopen plains", "wait 1", "goto -49000 1 13004", "wait 3", "goto 0 0 0", "wait 3");
            var arenas = new List<ZDO>();
            // FindEvent's third list collects arena ZDOs; exactly one must exist, and FindInstance
            // must return null for it, meaning it has no live instance in the scene.
            Rift.Command.RiftEventRpc.FindEvent("plains", new List<ZDO>(), arenas);
            ZDO arena = Assert.Single(arenas);
            Assert.Null(ZNetScene.instance.FindInstance(arena));
            // Closing must report a forced close, and opening again right after must succeed; the
            // last close removes that second event.
            string closed = w.Run("riftclose plains", "wait 2");
            string reopened = w.Run("riftopen plains");
            w.Run("riftclose plains", "wait 1");
            Assert.Contains("forcibly closed", closed);
            Assert.Contains("event Rift opened", reopened);
        }

        [Fact]
        public void MyRecordShowsTheEventEntriesAndAPlainBossKill()
        {
            World w = World.Get();
            // Joins and leaves a swamp event, then spawns Eikthyr and kills it with a 100000 hit,
            // so the record page has one event entry and one plain boss kill.
            w.Run("goto -49000 0 21000", "riftopen swamp", "wait 1", "goto -49000 1 21004", "wait 3", "riftclose swamp", "wait 6",
                "goto -49000 0 21000", "spawn Eikthyr -49000 0 21005", "hit Eikthyr 100000", "wait 3");
            string mine = w.Run("key F7", "wait 1", "click Tab_Mine", "wait 1", "screen", "click Tab_Ranking", "key F7", "wait 1", "goto 0 0 0");
            // The count after MyEventJoin must start with a digit from 1 to 9, so a zero or
            // missing count fails.
            Assert.Matches(@"MyEventJoin: [1-9]\d*x", mine);
            Assert.Contains("Page_Mine/Cell_0_vanilla: Defeated", mine);
        }

        [Fact]
        public void TheEventTabAddsAnItemWithTheTypedCount()
        {
            World w = World.Get();
            w.Run("key F7", "wait 1", "click EventButton", "wait 1");
            // The finally block closes the window even when the assertion fails.
            try
            {
                string added = w.Run("type Event_InItemName Coins", "type Event_InItemCount 3", "click Event_BtnAddItem", "wait 0.3", "screen");
                Assert.Contains("Event_ItemRowItem/Count: x3", added);
            }
            finally { w.Run("click Tab_Ranking", "key F7", "wait 1"); }
        }

        [Fact]
        public void DeepNorthEventTextsNameTheRegion()
        {
            World w = World.Get();
            string opened = w.Run("goto -49000 0 17000", "riftopen deepnorth", "wait 1");
            string closed = w.Run("riftclose deepnorth", "wait 1", "goto 0 0 0");
            Assert.Contains("[msg] Deep North Rift event Rift opened", opened);
            Assert.Contains("[msg] The Deep North Rift is disappearing.", closed);
        }

        [Fact]
        public void HittingTheAshShieldShowsTheAshShieldHitNotTheSwampHint()
        {
            World w = World.Get();
            w.Run("goto 134000 0 0", "spawn Rift_Fader 134000 0 4", "wait 1");
            BossPhaseController owner = AshArenaEntry.Boss("Rift_Fader", new Vector3(134000f, 0f, 4f));
            // A shield value of 0.25 is expected to show as damage taken -75%, that is 1 − 0.25 =
            // 0.75 taken off; the log must not mention the poison shield.
            AshSkillCommon.SetShield(owner.GetComponent<ZNetView>(), 0.25f);
            string log = w.Run("hit Rift_Fader 10");
            ZNetScene.instance.Destroy(owner.gameObject);
            w.Run("goto 0 0 0", "wait 1");
            Assert.Contains("[msg] Fire shield: damage taken -75%", log);
            Assert.DoesNotContain("poison shield", log);
        }
    }
}
