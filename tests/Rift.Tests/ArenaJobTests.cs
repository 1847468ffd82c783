/*
 * Runs every test through one shared game host, sending it text commands with _w.Run and searching
 * the returned log for messages, then checks scene objects, ZDO fields, inventory counts and files
 * in the host's config folder. Tests that spawn or enter something each work at their own x
 * coordinate, at least 1000 units from the others, so that Find's 60-unit window only sees that
 * test's objects. Enter and Leave wrap the usual way into and out of a solo rift. Most tests that
 * enter also leave, so the next test does not start inside an arena. The local player is shared by
 * all tests, which is why the constructor and ClearDailyLimits reset parts of it first.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>Jobs of the altars, gateway, arena, session, board window and HUDs, one test each, through the host.</summary>
    [Collection("world")]
    public class ArenaJobTests
    {
        /// <summary>
        /// xUnit runs the tests of one collection one after another, so the player and the scene
        /// left by one test are what the next test starts from.
        /// </summary>
        private readonly World _w = World.Get();
        private static Player Me => Player.m_localPlayer;

        public ArenaJobTests()
        {
            // Other tests may leave the player moving (knockbacks); every test here starts standing still.
            if (Me.m_body != null) Me.m_body.velocity = Vector3.zero;
        }

        /// <summary>
        /// Only x is compared, and y and z are ignored. A prefix match also accepts names with a
        /// suffix such as "(Clone)". Returns null when nothing matches. Example:
        /// Find("Rift_Gateway", 22000) accepts a gateway at x 22003 but not one left behind at
        /// 21000.
        /// </summary>
        private static GameObject Find(string prefix, float x) => EngineLoop.AllGameObjects()
            .FirstOrDefault(g => g.activeInHierarchy && g.name.StartsWith(prefix) && Mathf.Abs(g.transform.position.x - x) < 60f);

        /// <summary>
        /// If Find matched nothing, go is null and the test fails here with an exception rather
        /// than an assertion.
        /// </summary>
        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private static void ClearDailyLimits()
        {
            // The keys are copied with ToList before any removal, so entries are not removed while
            // Keys is being enumerated. Removing every RiftLastUseDay entry keeps an earlier
            // test's use from carrying over.
            foreach (string k in Me.m_customData.Keys.Where(k => k.StartsWith("RiftLastUseDay")).ToList()) Me.m_customData.Remove(k);
        }

        /// <summary>Opens a solo meadows rift at x with a key, walks into its gateway and lands (the entry's slow fall takes some 3 s).</summary>
        private string Enter(float x)
        {
            ClearDailyLimits();
            // Sends the player to x and spawns the altar 3 units off in z. After the key is used,
            // the player moves to the altar's x and z, 2 units up. The final wait 4 leaves about a
            // second of margin beyond the fall. Returns the log of all these steps.
            return _w.Run($"goto {x} 0 0", $"spawn offeraltar_eikthyr {x} 0 3", "give Rift_Key_Meadows_1P", "use Rift_Key_Meadows_1P",
                "wait 1", $"goto {x} 2 3", "wait 4");
        }

        /// <summary>
        /// Pressing LeftAlt+X abandons the run (the abandon test expects "Rift abandoned."). The 3
        /// seconds of waiting cover the trip back to the ground.
        /// </summary>
        private string Leave() => _w.Run("key LeftAlt+X", "wait 3");

        [Fact]
        public void KeyOnTierAltarOpensGatewayAndSecondUseIsRefused()
        {
            ClearDailyLimits();
            // Two keys are given so that the second use can show that a refused use leaves its key
            // in the inventory.
            string log = _w.Run("goto 21000 0 0", "spawn offeraltar_eikthyr 21000 0 3", "give Rift_Key_Meadows_1P 2", "use Rift_Key_Meadows_1P", "wait 1");
            Assert.Contains("Rift Gateway opened.", log);
            ZDO gate = Zdo(Find("Rift_Gateway", 21000));
            Assert.Equal(Me.GetPlayerID(), gate.GetLong("Rift_OwnerId", 0L));
            Assert.Equal("meadows", gate.GetString("Rift_TierId", ""));
            Assert.Equal(1, Me.GetInventory().CountItems("$rift_key_meadows_1p"));

            log = _w.Run("use Rift_Key_Meadows_1P");
            Assert.Contains("Someone else is already in a Rift here", log);
            Assert.Equal(1, Me.GetInventory().CountItems("$rift_key_meadows_1p"));
            // Cleanup removes the remaining key and the gateway, so neither carries into later
            // tests.
            Me.GetInventory().RemoveItem("$rift_key_meadows_1p", 1);
            ZNetScene.instance.Destroy(Find("Rift_Gateway", 21000));
        }

        [Fact]
        public void WalkingIntoGatewayBuildsArenaAndMovesPlayerIn()
        {
            // The entry protection finds the feather cape's slow fall.
            Assert.DoesNotContain("상태이상을 찾지 못해", Enter(22000));
            GameObject arena = Find("Rift_Arena", 22000);
            Assert.NotNull(arena);
            // Passing requires the player to be standing at or above the arena's height, less 1
            // unit, rather than below it.
            Assert.True(Me.transform.position.y > arena.transform.position.y - 1f);
            Assert.NotNull(Find("Rift_Bed", 22000));
            Assert.Equal(1, Zdo(Find("Rift_Gateway", 22000)).GetInt("Rift_Entered", 0));
            // The custom spawn point is checked alongside the Rift_Bed that has to exist in the
            // arena.
            Assert.True(Game.instance.GetPlayerProfile().HaveCustomSpawnPoint());
            Leave();
        }

        [Fact]
        public void AltXAbandonsRunRemovesArenaAndSendsPlayerBack()
        {
            Enter(23000);
            string log = Leave();
            Assert.Contains("Rift abandoned.", log);
            Assert.Null(Find("Rift_Arena", 23000));
            Assert.True(Me.transform.position.y < 10f);
            // Precision 0 rounds both values to whole units, so x 23000.4 passes and 23000.6
            // fails.
            Assert.Equal(23000f, Me.transform.position.x, 0);
        }

        [Fact]
        public void ArenaGuardsPlayerShowsGuideStartsRoundAndBlocksBuilding()
        {
            Enter(24000);
            Assert.True(EnvMan.instance.m_debugTimeOfDay);
            // The player is placed 70 units past the arena's x. After 20 seconds they must be back
            // within 0 to 30 units of it.
            _w.Run("goto 24070 1002.5 3", "wait 20");
            Assert.InRange(Me.transform.position.x, 24000f, 24030f);
            // The player is dropped 100 units below the arena's height and must be above 1000
            // again within 3 seconds.
            _w.Run("goto 24000 900 3", "wait 3");
            Assert.True(Me.transform.position.y > 1000f);
            // Standing at x+3 and z 7 and pressing LeftShift+F starts the round. The clear test
            // below uses the same spot and keys.
            _w.Run("goto 24003 1002.5 7", "key LeftShift+F", "wait 2");
            Assert.Equal(1, Zdo(Find("Rift_Gateway", 24000)).GetInt("Rift_RunStarted", 0));
            Assert.Contains("Greyling", _w.Run("look"));
            // The place command reports whether the floor was placed. False means building is
            // refused inside the arena.
            Assert.Contains("place wood_floor: False", _w.Run("place wood_floor 24005 1002 3"));
            // A sword worn by the hit it lands is repaired at the stone (alt: Shift+E); then nothing needs repair.
            _w.Run("give SwordIron", "riftitem SwordIron", "spawn Greyling 24003 1002 9", "goto 24003 1002.5 8", "key Mouse0");
            ItemDrop.ItemData sword = Me.GetCurrentWeapon();
            Assert.True(sword.m_durability < sword.GetMaxDurability());
            Assert.Contains("All equipment repaired.", _w.Run("interact alt"));
            Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            // The sword is unequipped and removed so it does not stay in the shared player's
            // inventory.
            Me.UnequipItem(sword);
            Me.GetInventory().RemoveItem(sword);
            Assert.Contains("Nothing needs repair.", _w.Run("interact alt"));
            Assert.Contains("[text] Meadows Rift", _w.Run("interact"));
            // The text window is closed, so later tests do not start with it open.
            TextViewer.instance.Hide();
            Leave();
        }

        [Fact]
        public void MistlandsAltarPlacementFollowsItsRules()
        {
            // The player stands at x -5500 while the first placement is tried 1500 units away at x
            // -4000.
            string log = _w.Run("goto -5500 0 -300", "place Rift_AltarMistlands -4000 0 -300");
            Assert.Contains("This altar can only be built inside the Mistlands.", log);
            _w.Run("spawn Mistlands_DvergrBossEntrance1 -5500 0 -300");
            // With the entrance spawned at x -5500, a placement 10 units from it is refused, while
            // the next one, 50 units away, succeeds.
            Assert.Contains("place Rift_AltarMistlands: False", _w.Run("place Rift_AltarMistlands -5510 0 -300"));
            Assert.Contains("place Rift_AltarMistlands: True", _w.Run("place Rift_AltarMistlands -5550 0 -300", "wait 2"));
            Assert.NotNull(Find("Rift_AltarMistlands", -5550));
            // A second altar 10 units in z from the first one is refused.
            Assert.Contains("place Rift_AltarMistlands: False", _w.Run("place Rift_AltarMistlands -5550 0 -290"));
        }

        [Fact]
        public void DeathInsideRiftCostsALifeAndRespawnsInArena()
        {
            Enter(29000);
            // The hurt damage is far beyond the player's health. The 21-second wait lets the
            // respawn finish before the checks.
            string log = _w.Run("hurt 1000000", "wait 21");
            // The first death's log must contain this text with its 1/5 count.
            Assert.Contains("목숨 1/5", log);
            Assert.False(Me.IsDead());
            // Above 900 means the player came back at arena height rather than on the ground.
            Assert.True(Me.transform.position.y > 900f);
            // Four more deaths make five in all, and after the fifth death the run fails and the
            // player is sent down.
            log = _w.Run("hurt 1000000", "wait 21", "hurt 1000000", "wait 21", "hurt 1000000", "wait 21", "hurt 1000000", "wait 6");
            Assert.Contains("The Rift has failed", log);
            Assert.True(Me.transform.position.y < 10f);
            // The arena is gone only after about 31 more seconds, so Find is checked after that
            // wait.
            _w.Run("wait 31");
            Assert.Null(Find("Rift_Arena", 29000));
        }

        [Fact]
        public void LogoutInsideRiftMovesLogoutPointOutOfTheSky()
        {
            Enter(30000);
            _w.Run("relog", "wait 1");
            Vector3 logout = Game.instance.GetPlayerProfile().GetLogoutPoint();
            // Relogging inside the arena must store a logout point on the ground below it, at the
            // same x rounded to whole units.
            Assert.True(logout.y < 10f);
            Assert.Equal(30000f, logout.x, 0);
            Leave();
        }

        [Fact]
        public void CapTablesAreSyncedFromServer()
        {
            string log = _w.Run("riftitem TrophyEikthyr");
            Assert.Contains("synced=True", log);
        }

        [Fact]
        public void RecordBoardAndGuideStoneStandBesideTierAltar()
        {
            _w.Run("goto 25000 0 0", "spawn offeraltar_eikthyr 25000 0 3", "wait 2");
            GameObject altar = Find("offeraltar_eikthyr", 25000);
            Transform board = altar.transform.Find("Rift_RecordBoard");
            Assert.NotNull(board);
            // Passing true includes inactive children, so one board text that is not empty is
            // enough even if its object is hidden.
            Assert.Contains(board.GetComponentsInChildren<TextMesh>(true), t => t.text.Length > 0);
            Assert.NotNull(altar.transform.Find("Rift_AltarGuideStone"));
        }

        [Fact]
        public void ClearPaysRewardSavesRecordAndProgressThenCountdownReturnsPlayer()
        {
            Enter(36000);
            int coins = Me.GetInventory().CountItems("$item_coins");
            string log = "";
            // Each pass hits every living non-player within 80 units and then waits 0.5 s. When no
            // foe is near, it restarts the next round from the start spot. The loop stops as soon
            // as the accumulated log holds the return message. The cap of 150 passes bounds the
            // run to at least 75 s of game time.
            for (int i = 0; i < 150 && !log.Contains("Returning to the Rift location"); i++)
            {
                var foes = Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, Me.transform.position) < 80f).ToList();
                // The "(Clone)" suffix is stripped so that hit gets the name without it.
                foreach (Character foe in foes) log += _w.Run("hit " + foe.name.Replace("(Clone)", "") + " 100000");
                log += foes.Count > 0 ? _w.Run("wait 0.5") : _w.Run("goto 36003 1002.5 7", "key LeftShift+F", "wait 2");
            }
            Assert.Contains("Returning to the Rift location", log);
            // Coins are counted before the loop, so exactly 50 must come from the clear.
            Assert.Equal(coins + 50, Me.GetInventory().CountItems("$item_coins"));
            // The 31-second wait lets the countdown move the player back down and remove the
            // arena.
            _w.Run("wait 31");
            Assert.True(Me.transform.position.y < 10f);
            Assert.Null(Find("Rift_Arena", 36000));
            // The record and progress files are read from disk, so both must already be written
            // when the countdown ends.
            Assert.Contains(Me.GetPlayerName(), File.ReadAllText(Path.Combine(_w.ConfigPath, "Rift", "records_meadows_solo.txt")));
            Assert.Contains(Me.GetPlayerID().ToString(), File.ReadAllText(Path.Combine(_w.ConfigPath, "Rift", "progress.txt")));
        }

        [Fact]
        public void BossKillIsStoredInConfigFolder()
        {
            _w.Run("goto 26000 0 0", "spawn Eikthyr 26000 0 5", "hit Eikthyr 100000", "wait 1");
            string file = Path.Combine(_w.ConfigPath, "Rift", "bosskills.txt");
            // The line joins the player's ID and the tier with a bar, and killing Eikthyr must add
            // the meadows tier.
            Assert.Contains(Me.GetPlayerID() + "|meadows", File.ReadAllText(file));
        }

        [Fact]
        public void RiftBossWithin100mGetsSegmentedBar()
        {
            // The boss is spawned 30 units away in z, inside the 100-unit range named by the test.
            _w.Run("goto 27000 0 0", "spawn Rift_Eikthyr 27000 0 30", "wait 2");
            GameObject bar = EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == "RiftBossBarCanvas" && g.activeInHierarchy);
            Assert.NotNull(bar);
            Assert.Equal(4, bar.GetComponentsInChildren<UnityEngine.UI.Image>().Count(i => i.name.StartsWith("Seg")));
            // The boss is killed so it does not stay in the scene for later tests.
            _w.Run("hit Rift_Eikthyr 1000000", "wait 1");
        }

        [Fact]
        public void LivesHudShowsRemainingLivesInsideRift()
        {
            Enter(28000);
            _w.Run("wait 1");
            // The canvas is found by name whether it is active or not. The same object is checked
            // after leaving, so it must be hidden there, not replaced.
            GameObject canvas = EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == "RiftLivesCanvas");
            Assert.True(canvas != null && canvas.activeInHierarchy);
            Leave();
            _w.Run("wait 1");
            Assert.False(canvas.activeInHierarchy);
        }

        [Fact]
        public void BoardShowsTheSkillTreeJobByItsName()
        {
            // A separate host runs with a fresh temporary mods folder whose name is made unique by
            // a 32-hex-digit GUID. Its script is one command per line.
            string output = IntegrationTests.RunHost("--mods", Path.Combine(Path.GetTempPath(), "rift-job-" + System.Guid.NewGuid().ToString("N")),
                "cst_job Tanker\nkey F7\nwait 1\nclick Tab_Mine\nwait 0.5\nscreen\n");
            // The job was set as Tanker but must be shown as Tank, with two spaces after the
            // level.
            Assert.Contains("MyLevelJob: Lv 1  Tank\n", output);
        }

        [Fact]
        public void BoardHotkeyOpensTabsAndAdminEventTabOpensAndEndsEventRift()
        {
            _w.Run("goto 35000 0 0", "spawn offeraltar_eikthyr 35000 0 4", "key F7", "wait 1");
            GameObject board = EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == "RiftBoard" && g.activeInHierarchy);
            Assert.NotNull(board);
            Assert.True(InventoryGui.IsVisible());
            // Child searches inactive objects too. First throws when no object has the name.
            Transform Child(string n) => board.GetComponentsInChildren<Transform>(true).First(t => t.name == n);
            // Each click invokes the button's handlers directly and then waits 1 second on the
            // host.
            void Click(params string[] names) { foreach (string n in names) { Child(n).GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); _w.Run("wait 1"); } }
            Assert.True(Child("Page_Ranking").gameObject.activeSelf);
            Click("Tab_Region");
            Assert.True(Child("Page_Region").gameObject.activeSelf);
            Click("EventButton", "Event_Tier_meadows", "Event_BtnOpen");
            _w.Run("wait 2");
            GameObject gate = Find("Rift_Gateway", 35000);
            Assert.Equal(1, Zdo(gate).GetInt("Rift_Event", 0));
            // The force-end button is clicked twice, with a 1-second wait after each click.
            Click("Event_BtnForceEnd", "Event_BtnForceEnd");
            _w.Run("wait 2");
            // gate was found before the event ended, so this passes only if that object now
            // compares equal to null, as a destroyed engine object does.
            Assert.False(gate != null);
            // Pressing F7 a second time must hide the same board object.
            _w.Run("key F7", "wait 1");
            Assert.False(board.activeInHierarchy);
        }

    }
}
