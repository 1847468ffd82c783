using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rift.Command;
using Rift.Session;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>Jobs of spectating, the party failure notice and the Mistlands altar refund, and a raid gimmick's failure, through the host.</summary>
    [Collection("world")]
    public class ArenaMoreTests
    {
        private readonly World _w = World.Get();
        private static Player Me => Player.m_localPlayer;

        /// <summary>Closes every meadows event rift (standing by each so an unloaded arena loads), then opens one at x and walks into its gateway.</summary>
        private void EnterEvent(float x)
        {
            CloseEvent();
            if (Me.m_body != null) Me.m_body.velocity = Vector3.zero;
            _w.Run($"goto {x} 0 0", "riftopen meadows", "wait 2", $"goto {x} 1 4", "wait 3");
        }

        private void CloseEvent()
        {
            var gates = new List<ZDO>();
            var arenas = new List<ZDO>();
            for (int i = 0; i < 30; i++)
            {
                gates.Clear();
                arenas.Clear();
                RiftEventRpc.FindEvent("meadows", gates, arenas);
                if (gates.Count + arenas.Count == 0) return;
                Vector3 at = arenas.Concat(gates).First().GetPosition();
                _w.Run($"goto {at.x} 0 {at.z}", "riftclose meadows", "wait 1");
            }
        }

        [Fact]
        public void OutOfLivesInEventRiftSpectatesAndAltXEndsIt()
        {
            EnterEvent(130000);
            string log = "";
            for (int i = 0; i < 10 && !SpectateController.IsSpectating; i++)
            {
                log += _w.Run("hurt 1000000", "wait 1");
                if (!SpectateController.IsSpectating) _w.Run("wait 20");
            }
            Assert.Contains("You are now spectating", log);
            Assert.True(Me.IsDead());
            _w.Run("key LeftAlt+X", "wait 3");
            Assert.False(SpectateController.IsSpectating);
            Assert.False(Me.IsDead());
            CloseEvent();
        }

        [Fact]
        public void AbandonedEventArenaBroadcastsPartyFailure()
        {
            if (!Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Mate")) _w.Run("join Mate");
            Player.GetAllPlayers().First(p => p.GetPlayerName() == "Mate").transform.position = new Vector3(132000f, 0f, -500f);
            int Sent() => ZNet.instance.GetPeers().Sum(p => p.m_received.Count(n => n == "Rift.PartyFailed"));
            int before = Sent();
            EnterEvent(132000);
            Assert.Contains("Rift abandoned.", _w.Run("key LeftAlt+X", "wait 3"));
            Assert.True(Sent() > before);
            CloseEvent();
        }

        [Fact]
        public void BrokenPlacedMistlandsAltarIsRemovedAndRefunded()
        {
            // A placed altar whose offering bowl came out without its boss item is broken.
            OfferingBowl bowl = ZNetScene.instance.GetPrefab("Rift_AltarMistlands").GetComponentInChildren<OfferingBowl>(true);
            ItemDrop item = bowl.m_bossItem;
            bowl.m_bossItem = null;
            string log;
            try { log = _w.Run("goto 300 0 5500", "spawn Mistlands_DvergrBossEntrance1 300 0 5500", "place Rift_AltarMistlands 350 0 5500", "wait 2"); }
            finally { bowl.m_bossItem = item; }
            Assert.Contains("place Rift_AltarMistlands: True", log);
            Assert.DoesNotContain(EngineLoop.AllGameObjects(), g => g.activeInHierarchy && g.name.StartsWith("Rift_AltarMistlands") && Mathf.Abs(g.transform.position.x - 350f) < 5f);
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("TrophySeekerQueen") && Vector3.Distance(d.transform.position, new Vector3(350f, 1f, 5500f)) < 2f);
        }

        [Fact]
        public void FailedCrystalGimmickHurtsPlayersAndHealsBoss()
        {
            string global = Path.Combine(_w.ConfigPath, "Rift", "rift_global.json");
            string orig = File.ReadAllText(global);
            string said;
            float hp, healed, max;
            try
            {
                File.WriteAllText(global, orig.TrimEnd().TrimEnd('}') + ",\"raidGimmicks\":{\"minPlayers\":1,\"mode\":\"fixed\",\"fixedList\":[\"crystal_break\"]}}");
                EnterEvent(131000);
                _w.Run("spawn Rift_Eikthyr 131010 1001 4", "wait 3");
                Character boss = Character.GetAllCharacters().Where(c => c.name.StartsWith("Rift_Eikthyr"))
                    .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).First();
                Me.SetMaxHealth(100000f);
                Me.SetHealth(100000f);
                _w.Run("hit Rift_Eikthyr 130");
                hp = boss.GetHealth();
                said = _w.Run("wait 40");
                (healed, max) = (boss.GetHealth(), boss.GetMaxHealth());
                ZNetScene.instance.Destroy(boss.gameObject);
            }
            finally { File.WriteAllText(global, orig); CloseEvent(); }
            // One crystal (one player) left standing: 3% of the boss's max health back, 25% of the player's max health as damage.
            Assert.Equal(hp + 0.03f * max, healed, 1);
            Assert.Contains("[worldtext] 25000", said);
        }
    }
}
