/*
 * Checks what the mod does at load time against a shared fixture. It covers how many hooks Init
 * patches, which voice packs on disk end up registered, and how a pack's paths, fonts, colours and
 * icon apply. It also checks how VoiceModApi registers and plays packs. Many assertions read the
 * accumulated Mod.LoadLog, so they depend on the exact wording of log messages as well as on
 * behaviour.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Xunit;

namespace VoiceModFramework.Tests
{
    public class LoadAndPackTests : ModTest
    {
        public LoadAndPackTests(ModFixture mod) : base(mod) { }

        [Fact]
        public void Init_patches_every_hook_then_a_card_played_plays_from_the_card_folder()
        {
            // Each hook logs one "Patching <name>..." line, so 22 matches means every hook was
            // patched. A hook whose target was missing would also log "not found", which the next
            // line rules out.
            Assert.Equal(22, Regex.Matches(Mod.LoadLog, @"Patching \S+\.\.\.").Count);
            Assert.DoesNotContain("not found", Mod.LoadLog);
            Assert.Contains("Auto-discovery complete", Mod.LoadLog);
            // The settings are registered on the frame after Init.
            Assert.True(Mod.LoadLog.IndexOf("ModConfig registered") > Mod.LoadLog.IndexOf("[VoiceModFramework] Loaded."));

            Mod.InCombat();
            Assert.Equal(Line("card"), Mod.Heard("card STRIKE_IRONCLAD"));
        }

        [Fact]
        public void Packs_on_disk_are_registered_bad_files_skipped_and_a_later_id_replaces_an_earlier()
        {
            var ids = VoiceModApi.GetRegisteredCharacterIds();
            // Assert.Subset takes the superset first. All four ids must be registered, and other
            // ids may be registered too.
            Assert.Subset(ids.ToHashSet(), new[] { "IRONCLAD", "Regent", "DEFECT", "NECROBINDER" }.ToHashSet());
            // More than one pack registers a Watcher id in some letter case, yet exactly one id
            // remains, matched ignoring case.
            Assert.Single(ids, id => id.ToUpperInvariant() == "WATCHER");
            Assert.Contains(Mod.InMods("no_id/voicepack.json") + ": character_id", Mod.LoadLog);
            Assert.Contains($"読み込み失敗 ({Mod.InMods("broken/my_voicepack.json")})", Mod.LoadLog);

            // Takes the folder from the last case-insensitive "Registered voice pack: watcher →
            // ..." line. Because the later registration replaces the earlier, the line played must
            // come from that folder: a.ogg for watcher_a, b.ogg otherwise.
            string lastWatcher = Regex.Matches(Mod.LoadLog, @"Registered voice pack: (?i:watcher) → (.+)").Last().Groups[1].Value.Trim();
            Assert.True(VoiceModApi.PlayVoice("WATCHER", "combat_start"));
            Assert.Equal(lastWatcher.EndsWith("watcher_a/voices") ? "combat_start/a.ogg" : "combat_start/b.ogg", Mod.Heard("wait 0"));
        }

        [Fact]
        public void Default_paths_take_the_characters_own_voices_folder_and_icon()
        {
            // Regent's pack relies on default paths, so it plays combat_start/specific.ogg from
            // its own voices folder and shows its own icon.
            Assert.Equal("combat_start/specific.ogg", Mod.InCombat("Regent"));
            Assert.Equal("regent icon", Mod.IconName);
        }

        [Fact]
        public void Rooted_and_relative_paths_fonts_and_colours_of_a_pack_apply()
        {
            Assert.Equal("combat_start/hello.ogg", Mod.InCombat("DEFECT"));
            Assert.Equal("Defect Unit", VoicePlayer.ActivePack!.DisplayName);
            Assert.Equal("Beep.", Mod.Subtitle.Text);
            Assert.Equal(new Color(1, 0, 0), Mod.Subtitle.GetThemeColor("default_color"));
            var panel = Mod.Nodes<Panel>().Single();
            Assert.Equal(new Color(0, 1, 0, 0.82f), ((StyleBoxFlat)panel.GetThemeStylebox("panel")!).BgColor);
            // "en" names a missing font, so English falls back to font_path; "JA" has its own.
            Assert.Equal("main font", System.Text.Encoding.UTF8.GetString(((FontFile)Mod.Subtitle.GetThemeFont("normal_font")!).Data));
            Mod.Set("subtitle_language", "JA", "EN");
            // bypassCooldown lets combat_start play again right after InCombat's line, so a fresh
            // subtitle picks up the newly chosen language's font.
            Assert.True(VoiceModApi.PlayCurrentPackVoice("combat_start", bypassCooldown: true));
            Assert.Equal("ja font", System.Text.Encoding.UTF8.GetString(((FontFile)Mod.Subtitle.GetThemeFont("normal_font")!).Data));
        }

        [Fact]
        public void An_empty_subtitle_dir_or_icon_path_turns_them_off()
        {
            // NECROBINDER's pack sets the subtitle directory and the icon path to empty. The
            // subtitle therefore shows the bare key "hello", and the icon has no texture.
            Assert.Equal("combat_start/hello.ogg", Mod.InCombat("NECROBINDER"));
            Assert.Equal("hello", Mod.Subtitle.Text);
            Assert.Null(Mod.Icon!.Texture);
        }

        [Fact]
        public void Api_refuses_blank_packs_and_plays_registered_ones_by_id()
        {
            // A whitespace-only CharacterId and an empty VoicesDir are each refused with a logged
            // message, and neither leaves an id registered.
            VoiceModApi.Register(new VoicePackConfig { CharacterId = " ", VoicesDir = "voices" });
            VoiceModApi.Register(new VoicePackConfig { CharacterId = "TESTER", VoicesDir = "" });
            string log = Mod.TakeOutput();
            Assert.Contains("CharacterId must not be empty", log);
            Assert.Contains("VoicesDir must not be empty", log);
            Assert.DoesNotContain("TESTER", VoiceModApi.GetRegisteredCharacterIds());

            Mod.Voice("tester/voices/hello/hi.ogg");
            VoiceModApi.Register(new VoicePackConfig { CharacterId = "TESTER", VoicesDir = Mod.InMods("tester/voices") });
            Assert.Contains("TESTER", VoiceModApi.GetRegisteredCharacterIds());
            // Both an unknown id and a known id with no such category return false. Asking for
            // "tester" still finds "TESTER", so ids are matched ignoring case.
            Assert.False(VoiceModApi.PlayVoice("NOBODY", "hello"));
            Assert.False(VoiceModApi.PlayVoice("tester", "missing"));
            Assert.True(VoiceModApi.PlayVoice("tester", "hello"));
            Assert.Equal("hello/hi.ogg", Mod.Heard("wait 0"));
        }

        [Fact]
        public void Current_pack_voice_comes_from_the_active_pack_else_the_runs_pack()
        {
            Mod.InCombat();
            Assert.True(VoiceModApi.PlayCurrentPackVoice("kill"));
            Assert.Equal(Line("kill"), Mod.Heard("wait 0"));

            // After leaving combat and starting a Regent run, the current pack's line comes from
            // Regent's pack instead of the Ironclad one heard above.
            Mod.Run("menu", "players Regent", "room rest", "wait 1.1");
            Assert.True(VoiceModApi.PlayCurrentPackVoice("combat_start"));
            Assert.Equal("combat_start/specific.ogg", Mod.Heard("wait 0"));
        }
    }
}
