/*
 * Tests the mod's settings: all entries register with the settings mod and are read back at start.
 * Changes to position, scale, volume and colour apply at once and are stored. The mod still runs
 * on defaults when the settings mod is absent; that case starts a separate GameHost process on a
 * temporary copy of the mods folder and feeds it commands on standard input. The voice-test,
 * export and template buttons are also covered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Xunit;

namespace VoiceModFramework.Tests
{
    public class SettingsTests : ModTest
    {
        public SettingsTests(ModFixture mod) : base(mod) { }

        [Fact]
        public void Settings_are_registered_read_back_at_start_and_each_change_applies_at_once()
        {
            Assert.Contains("[ModConfig] VoiceModFramework: 52 entries registered.", Mod.LoadLog);
            Mod.InCombat();
            // The stored corner, bottom right, was read back at start.
            Assert.Equal(new Vector2(1555, 1020), ((Control)Mod.Subtitle.GetParent()!.GetParent()!).Position);
            // 1655 is 1920 - 257 - 8, the same scale-1 box width as in the bottom-right case but
            // with an 8 pixel margin.
            Assert.Contains("at (1655, 180)", Mod.Run("set subtitle_position 右上"));
            Mod.Set("subtitle_scale", "2", "1");
            Mod.Set("volume_db", "-3", "6");
            Mod.Set("subtitle_color", "#0FF", "#FFFFFF");
            // At scale 2 the box is 52 * 2 + 10 + 195 * 2 wide.
            Assert.Contains("at (1408, 180)", Mod.Run("card STRIKE"));
            Assert.Equal(-3f, Mod.Player.VolumeDb);
            Assert.Equal(new Color(0, 1, 1), Mod.Subtitle.GetThemeColor("default_color"));
            // The new volume is also written to ModConfig/settings.json under the "voicemod" key.
            var stored = JsonDocument.Parse(File.ReadAllText(Mod.InMods("ModConfig/settings.json"))).RootElement.GetProperty("voicemod");
            Assert.Equal(-3f, stored.GetProperty("volume_db").GetSingle());
            // Sets the corner back to bottom right, the stored corner that other tests expect.
            Mod.Run("set subtitle_position 右下");
        }

        [Fact]
        public void Without_the_settings_mod_the_example_runs_on_the_defaults()
        {
            // A unique temporary mods folder that holds only the built mod and the Ironclad pack,
            // with no settings mod.
            string mods = Path.Combine(Path.GetTempPath(), "voicemod-no-settings-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(Mod.BuiltModsDir, "VoiceModFramework")))
                Copy(file, Path.Combine(mods, "VoiceModFramework", Path.GetFileName(file)));
            foreach (var file in Directory.GetFiles(Mod.InMods("IRONCLAD_voicepack"), "*", SearchOption.AllDirectories))
                Copy(file, Path.Combine(mods, "IRONCLAD_voicepack", Path.GetRelativePath(Mod.InMods("IRONCLAD_voicepack"), file)));

            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameHost.dll"));
            start.ArgumentList.Add(mods);
            using var game = Process.Start(start)!;
            game.StandardInput.Write("players IRONCLAD\nwait 2.1\nroom elite\ncombat\nset volume_db 1\n");
            // Closing standard input ends the command list, so the host can exit and ReadToEnd
            // returns all of its output.
            game.StandardInput.Close();
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            // The temporary folder is removed before the asserts, so a failing assert still leaves
            // nothing behind.
            Directory.Delete(mods, recursive: true);

            Assert.Contains("ModConfig not found — using defaults.", output);
            // With no stored settings, the subtitle sits at the default position (8, 180).
            Assert.Contains("💬 subtitle \"elite_start\" at (8, 180), shown", output);
            Assert.Contains("the settings mod is not loaded", output);
        }

        [Fact]
        public void The_voice_test_button_plays_the_test_characters_card_else_combat_start()
        {
            // "REGENT" finds the Regent pack regardless of case, and out of combat the button
            // plays its combat_start line.
            Mod.Set("test_char", "REGENT", "");
            Assert.Equal("combat_start/specific.ogg", Mod.Heard("press test_voice"));
            Mod.InCombat();
            // An id with no pack makes the button fall back to the card line of the current
            // combat.
            Mod.Set("test_char", "NOBODY", "");
            Assert.Equal(Line("card"), Mod.Heard("press test_voice"));
        }

        [Fact]
        public void The_export_button_writes_packs_characters_seen_in_combat_and_their_cards()
        {
            Mod.InCombat("IRONCLAD DEFECT");
            // ZAP is played by DEFECT, yet the export lists DEFECT as seen in combat while
            // recording no cards under it.
            Mod.Run("card BASH", "card ZAP by DEFECT", "press export_char_ids");
            var json = JsonDocument.Parse(File.ReadAllText(Mod.InMods("VoiceModFramework/character_ids.json"))).RootElement;
            Assert.Contains("Regent", json.GetProperty("registered_packs").EnumerateArray().Select(e => e.GetString()));
            Assert.Contains("DEFECT", json.GetProperty("detected_in_combat").EnumerateArray().Select(e => e.GetString()));
            var cards = json.GetProperty("detected_cards");
            Assert.Contains("BASH", cards.GetProperty("IRONCLAD").EnumerateArray().Select(e => e.GetString()));
            Assert.False(cards.TryGetProperty("DEFECT", out _));
        }

        [Fact]
        public void The_template_button_creates_a_pack_folder_for_the_current_character_keeping_its_voicepack_json()
        {
            Mod.Run("players DEFECT", "room rest", "press create_voicepack_template");
            var made = JsonDocument.Parse(File.ReadAllText(Mod.InMods("DEFECT_voicepack/voicepack.json"))).RootElement;
            Assert.Equal("DEFECT", made.GetProperty("character_id").GetString());
            // Every category that the mod plays has its folder.
            foreach (var category in ModFixture.IroncladCategories.Where(c => !c.StartsWith("card_") || c is "card_star" or "card_reward" or "card_upgrade")
                         .Concat(new[] { "normal_start", "normal_victory", "elite_victory", "treasure", "room_enter" }))
                Assert.True(Directory.Exists(Mod.InMods($"DEFECT_voicepack/voices/{category}")), category);

            string kept = File.ReadAllText(Mod.InMods("REGENT_voicepack/voicepack.json"));
            // Regent already has a pack. Pressing the button again leaves its voicepack.json
            // unchanged, byte for byte, but still creates folders such as low_hp.
            Mod.Run("players Regent", "room rest", "press create_voicepack_template");
            Assert.Equal(kept, File.ReadAllText(Mod.InMods("REGENT_voicepack/voicepack.json")));
            Assert.True(Directory.Exists(Mod.InMods("REGENT_voicepack/voices/low_hp")));
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to);
        }
    }
}
