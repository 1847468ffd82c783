/*
 * Checks text lookup. Texts must change with the game's selected language, known keys must resolve
 * through both the localization chain and the mist chain, and unknown keys must come back
 * unchanged. Because unknown keys echo back, "not equal to the key" is the test for a key that
 * resolved.
 */
using Rift.Util;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class TextTests
    {
        [Fact]
        public void TextsFollowTheGamesSelectedLanguage()
        {
            World.Get();
            // The English text is captured before switching, so the Korean result can be shown to
            // differ.
            string en = RiftLocalization.Get("rift_ash_maze_warn");
            Localization.instance.SetLanguage("Korean");
            try
            {
                Assert.Equal("ko", GameLanguage.CurrentCode);
                string ko = RiftLocalization.Get("rift_ash_maze_warn");
                Assert.NotEqual(en, ko);
                Assert.NotEqual("rift_ash_maze_warn", ko);
            }
            finally { Localization.instance.SetLanguage("English"); }
            // Confirms that the restore took effect.
            Assert.Equal("en", GameLanguage.CurrentCode);
        }

        [Theory]
        [InlineData("rift_altar_fader_hover")]
        [InlineData("rift_taunt_ash_bridge")]
        [InlineData("rift_ash_spire_knock")]
        [InlineData("rift_taunt_ash_collapse")]
        [InlineData("rift_ash_maze_warn")]
        public void AshlandsKeysResolveThroughTheLocalizationChain(string key)
        {
            Assert.NotEqual(key, RiftLocalization.Get(key));
        }

        [Theory]
        [InlineData("rift_taunt_phase3_start")]
        [InlineData("rift_role_tank")]
        [InlineData("rift_role_tank_chosen")]
        [InlineData("rift_taunt_eggfield_start")]
        [InlineData("rift_taunt_ascent")]
        public void MistKeysResolveThroughTheMistChain(string key)
        {
            Assert.NotEqual(key, RiftMistTexts.Get(key));
        }

        [Fact]
        public void UnknownKeysComeBackAsThemselves()
        {
            Assert.Equal("rift_no_such_text", RiftLocalization.Get("rift_no_such_text"));
            Assert.Equal("rift_no_such_text", RiftMistTexts.Get("rift_no_such_text"));
        }
    }
}
