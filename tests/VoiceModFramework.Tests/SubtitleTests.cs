/*
 * Checks what the player sees with each line: the subtitle text and how its key comes from the
 * file name and translations. It also covers the subtitle's corner, fade and typewriter reveal,
 * and which icon is shown. The game's own speech bubble, when chosen, and the subtitle key files
 * written for each pack are tested as well. Tests read back the subtitle, icon and bubble nodes of
 * the shared fixture.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Nodes.Vfx;
using Xunit;

namespace VoiceModFramework.Tests
{
    public class SubtitleTests : ModTest
    {
        public SubtitleTests(ModFixture mod) : base(mod) { }

        [Fact]
        public void A_line_shows_its_translated_subtitle_at_the_corner_then_fades_and_hides()
        {
            Mod.InCombat();
            string shown = Mod.Run("card STRIKE");
            Assert.Contains("♪ voice line starts", shown);
            // The stored corner is bottom right: 1920 - (52 + 10 + 195) - 108, 1080 - 52 - 8.
            Assert.Contains("💬 subtitle \"Take this!\" at (1555, 1020), shown", shown);
            // Nothing happens for the first 2.9 s. The fade has begun by 3.2 s with the label
            // still visible, and the label is hidden by 3.7 s.
            Assert.Empty(Mod.Run("wait 2.9"));
            Assert.Contains("fading", Mod.Run("wait 0.3"));
            Assert.True(Mod.Subtitle.IsVisibleInTree());
            Assert.Contains("hidden", Mod.Run("wait 0.5"));
            Assert.False(Mod.Subtitle.IsVisibleInTree());
        }

        [Fact]
        public void The_subtitle_key_drops_extension_and_trailing_digits_and_untranslated_keys_show_as_they_are()
        {
            Mod.InCombat();
            NoCooldowns();
            // SHOUT's key has a translation. BOOM's file boom.mp3 gives the key "boom", which has
            // none, so the key itself is shown.
            Mod.Run("card SHOUT");
            Assert.Equal("Shout out", Mod.Subtitle.Text);
            Assert.Equal("card_boom/boom.mp3", Mod.Heard("card BOOM"));
            Assert.Equal("boom", Mod.Subtitle.Text);
            Mod.Run("damage 5 0");
            Assert.Equal("damage", Mod.Subtitle.Text);
        }

        [Fact]
        public void The_icon_is_the_folders_else_the_games_when_chosen_else_the_packs()
        {
            Mod.InCombat();
            NoCooldowns();
            // By default the pack's icon shows. With use_vanilla_icon the game's character-select
            // icon replaces it, yet a category folder's own icon, here victory's, still takes
            // precedence.
            Mod.Run("card STRIKE");
            Assert.Equal("pack icon", Mod.IconName);
            Mod.Set("use_vanilla_icon", "true", "false");
            Mod.Run("card STRIKE");
            Assert.Same(LocalContext.LocalPlayer!.Character.CharacterSelectIcon, Mod.Icon!.Texture);
            Mod.Run("victory");
            Assert.Equal("victory icon", Mod.IconName);
        }

        [Fact]
        public void The_typewriter_reveals_the_text_over_its_length()
        {
            Mod.InCombat();
            Mod.Set("typewriter_enabled", "true", "false");
            Mod.Run("card STRIKE");
            // Almost nothing is visible at first, 50 to 70 percent after 0.3 s, and all of the
            // text by 0.6 s.
            Assert.InRange(Mod.Subtitle.VisibleRatio, 0f, 0.1f);
            Mod.Run("wait 0.3");
            Assert.InRange(Mod.Subtitle.VisibleRatio, 0.5f, 0.7f);
            Mod.Run("wait 0.3");
            Assert.Equal(1f, Mod.Subtitle.VisibleRatio);
        }

        [Fact]
        public void The_games_speech_bubble_shows_over_the_character_with_the_packs_textures()
        {
            Mod.Set("use_native_bubble", "true", "false");
            Assert.Equal("combat_start/hello.ogg", Mod.InCombat("DEFECT"));
            var bubble = Mod.Nodes<NSpeechBubbleVfx>().Single();
            Assert.Equal("DEFECT", bubble.Speaker!.Name);
            var text = bubble.GetNodeOrNull<RichTextLabel>("%Text")!;
            Assert.Equal("Beep.", text.Text);
            Assert.Equal(new Color(1, 0, 0), text.GetThemeColor("default_color"));
            // bubble_shadow_texture names no file, so the shadow takes the bubble's texture too.
            Assert.Equal("bubble", ModFixture.ImageName(bubble.GetNodeOrNull<Sprite2D>("%Bubble")!.Texture));
            Assert.Null(bubble.GetNodeOrNull<Sprite2D>("%Bubble")!.Material);
            Assert.Equal("bubble", ModFixture.ImageName(bubble.GetNodeOrNull<Sprite2D>("%Shadow")!.Texture));
            Assert.Contains("is gone", Mod.Run("wait 1"));
        }

        [Fact]
        public void Key_files_list_each_packs_audio_keys_keeping_translations()
        {
            var en = Keys("IRONCLAD_voicepack/voices/subtitles_en.json");
            // Keys with translations keep them, while a key with none maps to itself, as "victory"
            // does.
            Assert.Equal("Take this!", en["card"]);
            Assert.Equal("victory", en["victory"]);
            Assert.Equal("Shout out", en["Shout out"]);
            // "gone" must not appear, because only the pack's audio keys are listed.
            Assert.False(en.ContainsKey("gone"));
            foreach (var lang in new[] { "ja", "zhs", "ko" })
                Assert.Equal(en.Keys.OrderBy(k => k), Keys($"IRONCLAD_voicepack/voices/subtitles_{lang}.json").Keys.OrderBy(k => k));
            // DEFECT's pack gets its key file in its own subtitle folder, subs, while
            // NECROBINDER's empty subtitle directory gets none.
            Assert.Equal("Beep.", Keys("defect/subs/subtitles_en.json")["hello"]);
            Assert.False(File.Exists(Mod.InMods("necro/voices/subtitles_ja.json")));
            // A file that does not parse keeps its translations.
            Assert.Equal(ModFixture.BrokenSubtitles, File.ReadAllText(Mod.InMods("REGENT_voicepack/voices_regent/subtitles_en.json")));
        }

        /// <summary>
        /// Reads a key file under the mods folder as a flat string-to-string map.
        /// </summary>
        private Dictionary<string, string> Keys(string file)
            => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Mod.InMods(file)))!;
    }
}
