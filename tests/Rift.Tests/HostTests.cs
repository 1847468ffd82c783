/*
 * Host-side tests run in the shared world. They cover a joined player's own gate and arena
 * cleanup, the board's tabs and admin-only event tab, and the event form. They also cover the boss
 * bar, an altar's record board, relogging inside an arena, the guide stone, and a second run in
 * another language. Most tests work far from the others at their own x; some start fights or runs
 * and tear them down in finally.
 */
using System;
using System.IO;
using System.Linq;
using Rift.Altar;
using Rift.Event;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class HostTests
    {
        private readonly World _w = World.Get();

        /// <summary>
        /// Counts only arenas near this test's gate. For example x -56980 is within 50 m of -57000,
        /// while -56900 is not.
        /// </summary>
        private static bool Arena(GameObject g) => g.name.StartsWith("Rift_Arena") && Mathf.Abs(g.transform.position.x + 57000f) < 50f;

        /// <summary>
        /// Only objects active in the hierarchy count, so a built but hidden page reads as not
        /// shown.
        /// </summary>
        private static bool Shown(string name) => EngineLoop.AllGameObjects().Any(g => g.name == name && g.activeInHierarchy);

        [Fact]
        public void AJoinedPlayerOpensAndEntersItsOwnGateAndItsArenaGoesAfterItLeaves()
        {
            _w.Run("goto -57000 0 0", "join Ann", "spawn offeraltar_eikthyr -57000 0 3", "as Ann goto -57000 0 0",
                "as Ann give Rift_Key_Meadows_1P", "as Ann use Rift_Key_Meadows_1P", "wait 1");
            // The gate was opened from Ann's key, so the host trying to enter is refused as
            // neither owner nor party member.
            string denied = _w.Run("goto -57000 2 3", "wait 2", "goto -57000 0 -6", "wait 1");
            Assert.Contains("소유자/파티원 아님", denied);
            Player ann = Player.GetAllPlayers().Single(p => p.GetPlayerName() == "Ann");
            _w.Run("as Ann goto -57000 2 3", "wait 5");
            // A height above 900 shows Ann was moved up into the arena, which stands about 1000 m
            // above the ground.
            Assert.True(ann.transform.position.y > 900f);
            Assert.Contains(EngineLoop.AllGameObjects(), Arena);

            _w.Run("leave Ann", "wait 45");
            // Assert.False(ann) relies on Unity's bool conversion: a destroyed object tests false,
            // so Ann's player object is gone.
            Assert.False(ann);
            Assert.DoesNotContain(Player.GetAllPlayers(), p => p.GetPlayerName() == "Ann");
            Assert.DoesNotContain(EngineLoop.AllGameObjects(), Arena);
        }

        [Fact]
        public void TheBoardOpensWithItsHotkeyItsTabsSwitchAndOnlyAnAdminReachesTheEventTab()
        {
            // F7 opens the board, and the finally block presses F7 again to close it before
            // checking that RiftBoard is hidden.
            _w.Run("key F7", "wait 1");
            try
            {
                foreach (string tab in new[] { "Region", "Mine", "Rewards", "Ranking" })
                {
                    _w.Run("click Tab_" + tab);
                    Assert.True(Shown("Page_" + tab));
                }
                _w.Run("click EventButton");
                Assert.True(Shown("Page_Event"));
                // Switching to Tab_Ranking first hides the event page, so the final check sees
                // only the effect of Nia's click. Nia is a joined player, not the admin, and is
                // kept off the event tab.
                _w.Run("join Nia", "click Tab_Ranking", "wait 0.3", "as Nia click EventButton");
                Assert.False(Shown("Page_Event"));
            }
            finally { _w.Run("key F7", "wait 1", "leave Nia"); }
            Assert.False(Shown("RiftBoard"));
        }

        [Fact]
        public void TheEventFormRefusesAnOutOfRangeValueSavesOpensAndForceEndsAnEvent()
        {
            _w.Run("goto -58000 0 0", "key F7", "wait 1", "click EventButton");
            try
            {
                // 99 lies outside the range 0 to 20, so the form shows the range message instead
                // of saving.
                Assert.Contains("Skill Points: enter a number from 0 to 20.", _w.Run("type Event_InSkillPoints 99", "screen"));
                Assert.Contains("Event_Status: Settings saved.", _w.Run("type Event_InSkillPoints 5", "click Event_BtnSave", "wait 1", "screen"));
                // Leaving the tab and coming back shows the saved 5, so the value was stored and
                // not only typed.
                Assert.Contains("Event_InSkillPoints/Text: 5", _w.Run("click Tab_Ranking", "click EventButton", "wait 0.3", "screen"));
                Assert.Contains("Meadows: Rift open", _w.Run("click Event_Tier_meadows", "click Event_BtnOpen", "wait 3", "screen"));
                Assert.Contains("No event is running.", _w.Run("click Event_BtnForceEnd", "wait 0.3", "click Event_BtnForceEnd", "wait 3", "screen"));
            }
            finally { _w.Run("click Tab_Ranking", "key F7", "wait 1"); RiftEventSettingsRpc.SendSet("{}"); _w.Run("wait 0.1"); }
        }

        [Fact]
        public void TheBossBarShowsTheHitBossesHealthAndSegments()
        {
            var f = SharedFight.Start(_w, "Rift_Arena", "Rift_Eikthyr", 102000);
            try
            {
                // At 60 % health one hit of 10 is made. The bar text is the current and maximum
                // health, each rounded up and formatted with N0 separators.
                f.SetHp(0.6f);
                string screen = _w.Run("hit Rift_Eikthyr 10", "wait 2", "screen");
                int max = Mathf.CeilToInt(f.Boss.GetMaxHealth());
                Assert.Contains(Mathf.CeilToInt(f.Boss.GetHealth()).ToString("N0") + " / " + max.ToString("N0"), screen);
                Assert.Contains("Seg0: fill 0.00", screen);
                Assert.Contains("NameText: Eikthyr", screen);
            }
            finally { f.End(); }
        }

        [Fact]
        public void AnAltarsRecordBoardShowsASubmittedRecord()
        {
            // 123 s is shown on the dragon altar's board as 2:03, that is 2 minutes and 3 seconds.
            RecordStore.Submit("mountain", "Boardie", "", 123f);
            string screen = _w.Run("wait 0.1", "goto -59000 0 0", "spawn offeraltar_dragon -59000 0 4", "wait 1", "screen");
            Assert.Contains("Boardie", screen);
            Assert.Contains("2:03", screen);
        }

        [Fact]
        public void RelogInsideAnArenaLeavesNoSecondPlayer()
        {
            // Clears every RiftLastUseDay entry before the key is used; ToList copies the keys so
            // the dictionary is not changed while it is being enumerated.
            foreach (string k in Player.m_localPlayer.m_customData.Keys.Where(k => k.StartsWith("RiftLastUseDay")).ToList()) Player.m_localPlayer.m_customData.Remove(k);
            _w.Run("goto -60000 0 0", "spawn offeraltar_eikthyr -60000 0 3", "give Rift_Key_Meadows_1P", "use Rift_Key_Meadows_1P", "wait 1", "goto -60000 2 3", "wait 3");
            _w.Run("relog", "wait 3");
            // After relogging inside the arena, exactly one player carries the local name and no
            // stray Player(Clone) object is left.
            Assert.Single(Player.GetAllPlayers(), p => p.GetPlayerName() == Player.m_localPlayer.GetPlayerName());
            Assert.DoesNotContain(EngineLoop.AllGameObjects(), g => g.name == "Player(Clone)");
            _w.Run("goto -60000 1002 3", "wait 1", "key LeftAlt+X", "wait 3");
        }

        [Fact]
        public void TheGuideStoneScrollsItsTextClosesOnEscapeAndShiftFStillStarts()
        {
            // WaveTests.Enter returns the arena centre c; the guide stone is read from c plus 3 m
            // on x and z, and Leave runs in finally.
            Vector3 c = WaveTests.Enter(_w, -61000, "meadows");
            try
            {
                // Invariant formatting keeps '.' as the decimal point in the command whatever the
                // machine's culture.
                string read = _w.Run(FormattableString.Invariant($"goto {c.x + 3} {c.y} {c.z + 3}"), "interact", "screen");
                Assert.Contains("Rift_ScrollViewport/Text: [Shift+F]", read);
                _w.Run("key Escape");
                Assert.False(TextViewer.instance.IsVisible());
                // After Escape closes the text, Shift+F still starts the first floor.
                Assert.Contains("1층 시작", _w.Run("key LeftShift+F", "wait 1"));
            }
            finally { WaveTests.Leave(_w, c); }
        }

        [Fact]
        public void AnotherLanguageAndASecondRunOnTheSameConfigRecogniseTheCharacter()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rift-lang-" + Guid.NewGuid().ToString("N"));
            // Both host runs share dir, so the second run, without a language flag, finds the
            // meadows kill from the first run's Eikthyr and reports personalKill(meadows)=True.
            string first = IntegrationTests.RunHost("--lang German", dir, "spawn Eikthyr 0 0 5\nhit Eikthyr 100000\nwait 3\nkey F7\nwait 1\nscreen\n");
            Assert.Contains("RIFT Fortschrittstafel", first);
            string second = IntegrationTests.RunHost("", dir, "spawn offeraltar_eikthyr 0 0 3\ngive Rift_Key_Meadows_1P\nuse Rift_Key_Meadows_1P\n");
            Assert.Contains("personalKill(meadows)=True", second);
        }
    }
}
