using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    /// <summary>Jobs that run on the shipped data files and placeholder bundles (issue 16).</summary>
    [Collection("world")]
    public class DataTests
    {
        [Theory]
        [InlineData("Rift_GDKing", 111000, new[] { 1f, 0.75f, 0.5f, 0f })]
        [InlineData("Rift_Bonemass", 112000, new[] { 1f, 0.8f, 0.6f, 0f })]
        [InlineData("Rift_Dragon", 113000, new[] { 1f, 0.75f, 0.5f, 0.25f, 0f })]
        public void HitBossGetsSegmentedBarOfItsPhaseShape(string boss, int x, float[] edges)
        {
            World w = World.Get();
            w.Run($"goto {x} 0 0", $"spawn {boss} {x} 0 30", "wait 2");
            Character c = Character.GetAllCharacters().First(ch => ch.name.StartsWith(boss) && Mathf.Abs(ch.transform.position.x - x) < 50f);
            string dmg = (c.GetMaxHealth() * 0.3f).ToString(CultureInfo.InvariantCulture);
            w.Run($"hit {boss} {dmg}", "wait 3");
            float hp = c.GetHealthPercentage();
            GameObject bar = EngineLoop.AllGameObjects().First(g => g.name == "RiftBossBarCanvas" && g.activeInHierarchy);
            float[] fills = bar.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.name.StartsWith("Seg")).OrderBy(i => i.name).Select(i => i.fillAmount).ToArray();
            w.Run($"hit {boss} 100000000", "wait 1", "goto 0 0 0");
            Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth());
            Assert.True(hp < edges[1], "hp " + hp);
            Assert.Equal(edges.Length - 1, fills.Length);
            for (int i = 0; i < fills.Length; i++)
                Assert.Equal(Mathf.Clamp01((hp - edges[i + 1]) / (edges[i] - edges[i + 1])), fills[i], 2);
        }
    }
}
