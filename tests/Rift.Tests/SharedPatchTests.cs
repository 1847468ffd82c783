/*
 * Tests of game-behaviour rules on ordinary monsters and bosses: healing from a hit is blocked
 * only inside an arena, Plains minions tagged in their ZDO drop no loot, and a boss's health stops
 * at its invulnerability floor. Each theory case uses its own x, so objects left by one case stay
 * clear of the other's checks.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class SharedPatchTests
    {
        [Theory]
        [InlineData(true, 0f)]
        [InlineData(false, 10f)]
        public void HealWhileHittingAMonsterIsBlockedOnlyInAnArena(bool inArena, float healed)
        {
            World w = World.Get();
            // The arena case and the open-ground case sit 500 m apart on x.
            int x = inArena ? 110000 : 110500;
            if (inArena) w.Run($"spawn Rift_Arena {x} 0 0");
            w.Run($"goto {x} 0 0", $"spawn Greydwarf {x} 0 3");
            Character mob = Character.GetAllCharacters().Last(c => c.name.StartsWith("Greydwarf"));
            // The handler heals the attacker by 10 each time the mob is damaged. Outside an arena
            // the health therefore goes from 50 to 60, and inside it stays at 50.
            mob.m_onDamaged += (dmg, attacker) => attacker?.Heal(10f, false);
            Player me = Player.m_localPlayer;
            // A maximum of 100 with 50 current leaves room for the 10-point heal to show.
            me.SetMaxHealth(100f);
            me.SetHealth(50f);
            w.Run("hit Greydwarf 1");
            float after = me.GetHealth();
            ZNetScene.instance.Destroy(mob.gameObject);
            // Only an arena at exactly this case's x is removed.
            foreach (GameObject a in EngineLoop.AllGameObjects().Where(g => g.name == "Rift_Arena(Clone)" && g.transform.position.x == x).ToList())
                ZNetScene.instance.Destroy(a);
            w.Run("goto 0 0 0");
            Assert.Equal(50f + healed, after);
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void TaggedPlainsMinionsDropNothing(bool tagged, int drops)
        {
            World w = World.Get();
            int x = tagged ? 111000 : 111500;
            w.Run($"goto {x} 0 -20", $"spawn Goblin {x} 0 0");
            Character mob = Character.GetAllCharacters().Last(c => c.name.StartsWith("Goblin"));
            // A Coins drop is added so that the untagged goblin has an item to drop. The tagged
            // goblin must leave none.
            mob.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("Coins") });
            if (tagged) mob.GetComponent<ZNetView>().GetZDO().Set("Rift_PlainsMinion", 1);
            w.Run("hit Goblin 100000", "wait 1");
            // Only unparented ItemDrop objects within 5 m of the spawn point are counted.
            int found = EngineLoop.AllGameObjects().Count(g => g.GetComponent<ItemDrop>() != null && g.transform.parent == null && Vector3.Distance(g.transform.position, new Vector3(x, 0, 0)) < 5f);
            w.Run("goto 0 0 0");
            Assert.Equal(drops, found);
        }
    
        [Fact]
        public void HitsOnABossStopAtItsInvulnerabilityFloor()
        {
            World w = World.Get();
            var f = SharedFight.Start(w, "Rift_Arena", "Rift_Eikthyr", 114000);
            // With the floor at 0.5 and health at 60%, the 400-point hit must stop at exactly half
            // health, checked to 3 decimal places.
            f.Boss.GetComponent<ZNetView>().GetZDO().Set("Rift_InvFloor", 0.5f);
            f.SetHp(0.6f);
            w.Run("hit Rift_Eikthyr 400");
            float left = f.Boss.GetHealthPercentage();
            f.End();
            Assert.Equal(0.5f, left, 3);
        }
    }
}
