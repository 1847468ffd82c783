/*
 * Tests for the rift key items: a key given to the player must be localized and backed by a
 * recipe, and a dropped key must show its model, beam and drop sound and move each frame. Both
 * tests remove the key they create from the shared world.
 */
using System.Linq;
using Rift.Items;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class KeyTests
    {
        [Fact]
        public void KeysAreRegisteredWithRecipesAndNames()
        {
            World world = World.Get();
            // The give command's reply must contain "x1: True" for the key to count as added.
            Assert.Contains("x1: True", world.Run("give Rift_Key_Swamp_2P"));
            ItemDrop.ItemData key = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Rift_Key_Swamp_2P");
            Assert.Equal("$rift_key_swamp_2p", key.m_shared.m_name);
            string shown = Localization.instance.Localize(key.m_shared.m_name);
            // A leftover $ would mean that the name token was not resolved by the localization
            // table.
            Assert.DoesNotContain("$", shown);
            Assert.DoesNotContain("$", Localization.instance.Localize("$rift_key_meadows_1p_desc"));
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_Rift_Key_Swamp_2P");
            Assert.Equal(("TrophyBonemass", 3), (recipe.m_resources[0].m_resItem.name, recipe.m_resources[0].m_amount));
            // Every listed biome must have both of the prefabs named by Prefab(false) and
            // Prefab(true). The complete biomes are counted and doubled, and the result must be
            // 14, which means seven complete biomes.
            Assert.Equal(14, RiftKeyItems.Biomes.Count(b => ZNetScene.instance.GetPrefab(b.Prefab(false)) && ZNetScene.instance.GetPrefab(b.Prefab(true))) * 2);
            Player.m_localPlayer.GetInventory().RemoveItem(key);
        }

        [Fact]
        public void DroppedKeySpinsBobsPlaysItsSoundAndShowsItsBeam()
        {
            World world = World.Get();
            world.Run("goto -44000 0 14000", "spawn Rift_Key_Plains_1P -44000 1 14003", "wait 0.25");
            GameObject drop = EngineLoop.AllGameObjects().Last(g => g.name == "Rift_Key_Plains_1P(Clone)");
            // Even a plains key carries the Meadows beam child.
            Assert.NotNull(drop.transform.Find("RiftKeyBeam_Meadows(Clone)"));
            Transform model = drop.transform.Find("RiftKeyModel_1P(Clone)");
            Assert.Contains(EngineLoop.AllGameObjects(), g => g.name == "Rift_KeyDropSfx" && g.GetComponent<AudioSource>().clip.name == "Rift_rift_key_drop");
            // Rotation and height are sampled half a second apart. Both must have changed, which
            // shows that the spin and bob keep running after the drop.
            Quaternion r0 = model.localRotation;
            float y0 = model.localPosition.y;
            world.Run("wait 0.5");
            Assert.NotEqual(r0, model.localRotation);
            Assert.NotEqual(y0, model.localPosition.y);
            Object.Destroy(drop);
        }
    }
}
