using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class HostTests
    {
        [Fact]
        public void AJoinedPlayerOpensAndEntersItsOwnGateAndItsArenaGoesAfterItLeaves()
        {
            World world = World.Get();
            world.Run("goto -57000 0 0", "join Ann", "spawn offeraltar_eikthyr -57000 0 3", "as Ann goto -57000 0 0",
                "as Ann give Rift_Key_Meadows_1P", "as Ann use Rift_Key_Meadows_1P", "wait 1");
            string denied = world.Run("goto -57000 2 3", "wait 2", "goto -57000 0 -6", "wait 1");
            Assert.Contains("소유자/파티원 아님", denied);
            Player ann = Player.GetAllPlayers().Single(p => p.GetPlayerName() == "Ann");
            world.Run("as Ann goto -57000 2 3", "wait 5");
            Assert.True(ann.transform.position.y > 900f);
            Assert.Contains(EngineLoop.AllGameObjects(), Arena);

            world.Run("leave Ann", "wait 45");
            Assert.False(ann);
            Assert.DoesNotContain(Player.GetAllPlayers(), p => p.GetPlayerName() == "Ann");
            Assert.DoesNotContain(EngineLoop.AllGameObjects(), Arena);
        }

        private static bool Arena(GameObject g) => g.name.StartsWith("Rift_Arena") && Mathf.Abs(g.transform.position.x + 57000f) < 50f;
    }
}
