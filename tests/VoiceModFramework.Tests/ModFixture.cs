using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GameHost;
using Godot;
using Xunit;

namespace VoiceModFramework.Tests
{
    [CollectionDefinition("mod")]
    public class ModCollection : ICollectionFixture<ModFixture> { }

    /// <summary>Each test starts at the main menu, with the settings it changed put back.</summary>
    [Collection("mod")]
    public abstract class ModTest
    {
        protected readonly ModFixture Mod;

        protected ModTest(ModFixture mod)
        {
            Mod = mod;
            Mod.Fresh();
        }

        /// <summary>Sets both cooldowns to 0 for this test, so lines can follow each other at once.</summary>
        protected void NoCooldowns()
        {
            Mod.Set("category_cooldown", "0", "2");
            Mod.Set("global_cooldown", "0", "1");
        }

        protected static string Line(string category) => $"{category}/{category}1.ogg";

        /// <summary>Plays each event and checks the category of the line it starts, or that none starts.</summary>
        protected void Expect(params (string line, string? category)[] cases)
        {
            foreach (var (line, category) in cases)
                Assert.True(Mod.Heard(line) == (category == null ? null : Line(category)), $"{line} should play {category ?? "nothing"}");
        }
    }

    /// <summary>
    /// One mods folder, as a user lays it out: the built mod and the settings mod, packs in sibling
    /// folders and a stored setting. The example loads it once, as the game does; the mod's state is
    /// static, so every test shares it and runs one at a time.
    /// </summary>
    public sealed class ModFixture : IDisposable
    {
        public static readonly string[] IroncladCategories =
            ("card card_star card_bash damage damage_partial block buff debuff debuff_apply star_gain kill " +
             "orb_channel orb_evoke summon low_hp idle combat_start elite_start boss_start boss_victory victory defeat " +
             "rest_site event shop card_reward relic_get potion_use card_upgrade shop_buy char_select").Split(' ');

        public const string BrokenSubtitles = """{ "specific": "Mine!", }""";

        private readonly StringWriter _out = new();
        private readonly Dictionary<string, string> _restore = new();

        public string ModsDir { get; } = Path.Combine(Path.GetTempPath(), "voicemod-tests-" + Guid.NewGuid().ToString("N"));
        public string BuiltModsDir { get; } = typeof(ModFixture).Assembly.GetCustomAttribute<AssemblyMetadataAttribute>()!.Value!;
        public Game Game { get; }
        public string LoadLog { get; }

        public ModFixture()
        {
            foreach (var mod in new[] { "VoiceModFramework", "ModConfig" })
                CopyDir(Path.Combine(BuiltModsDir, mod), Path.Combine(ModsDir, mod));
            Write("ModConfig/settings.json", """{ "voicemod": { "subtitle_position": "右下", "subtitle_language": "EN" } }""");

            foreach (var category in IroncladCategories)
                Voice($"IRONCLAD_voicepack/voices/{category}/{category}1.ogg");
            Write("IRONCLAD_voicepack/voicepack.json", """{ "character_id": "IRONCLAD" }""");
            Voice("IRONCLAD_voicepack/voices/card_shout/Shout out 12.ogg");
            Write("IRONCLAD_voicepack/voices/card_boom/boom.mp3", "ID3 card_boom/boom.mp3");
            Write("IRONCLAD_voicepack/voices/card_broken/broken.ogg", "not audio");
            Write("IRONCLAD_voicepack/voices/subtitles_en.json", """{ "card": "Take this!", "damage": "", "gone": "no audio" }""");
            Png("IRONCLAD_voicepack/icon.png", "pack icon");
            Png("IRONCLAD_voicepack/voices/victory/icon.png", "victory icon");

            // Defaults: voices_<id> before voices, icon_<id>.png before icon.png.
            Write("REGENT_voicepack/voicepack.json", """{ "character_id": "Regent" }""");
            Voice("REGENT_voicepack/voices_regent/combat_start/specific.ogg");
            Voice("REGENT_voicepack/voices/combat_start/generic.ogg");
            Png("REGENT_voicepack/icon_regent.png", "regent icon");
            Png("REGENT_voicepack/icon.png", "generic icon");
            Write("REGENT_voicepack/voices_regent/subtitles_en.json", BrokenSubtitles);

            // Rooted and relative paths, fonts, bubble textures and colours.
            string rooted = Path.Combine(ModsDir, "elsewhere", "defect_voices");
            Voice("elsewhere/defect_voices/combat_start/hello.ogg");
            Write("defect/voicepack.json", $$"""
                { "character_id": "DEFECT", "display_name": "Defect Unit", "voices_dir": {{System.Text.Json.JsonSerializer.Serialize(rooted)}}, "subtitle_dir": "../defect/subs",
                  "font_path": "fonts/main.ttf", "font_paths": { "JA": "fonts/ja.otf", "en": "fonts/missing.ttf" },
                  "bubble_texture": "bubble.png", "bubble_shadow_texture": "no_shadow.png",
                  "subtitle_color": "#FF0000", "bubble_color": "#00FF00" }
                """);
            Write("defect/subs/subtitles_en.json", """{ "hello": "Beep." }""");
            Write("defect/fonts/main.ttf", "main font");
            Write("defect/fonts/ja.otf", "ja font");
            Png("defect/bubble.png", "bubble");

            // "" turns subtitles and the icon off.
            Write("necro/voicepack.json", """{ "character_id": "NECROBINDER", "subtitle_dir": "", "icon_path": "" }""");
            Voice("necro/voices/combat_start/hello.ogg");
            Write("necro/voices/subtitles_en.json", """{ "hello": "translated" }""");
            Png("necro/icon.png", "necro icon");

            // Skipped files, and one id twice in another case.
            Write("no_id/voicepack.json", """{ "display_name": "Nobody" }""");
            Write("broken/my_voicepack.json", "{ not json");
            Write("watcher_a/voicepack.json", """{ "character_id": "WATCHER" }""");
            Voice("watcher_a/voices/combat_start/a.ogg");
            Write("watcher_b/voicepack.json", """{ "character_id": "watcher" }""");
            Voice("watcher_b/voices/combat_start/b.ogg");

            Console.SetOut(_out);
            Game = new Game(_out);
            Game.LoadMods(ModsDir);
            Game.RunFrame();
            LoadLog = TakeOutput();
        }

        public void Dispose() => Directory.Delete(ModsDir, recursive: true);

        public static SceneTree Tree => (SceneTree)Engine.GetMainLoop();
        public AudioStreamPlayer Player => Nodes<AudioStreamPlayer>().Single();
        public RichTextLabel Subtitle => Nodes<CanvasLayer>().SelectMany(Game.Descendants).OfType<RichTextLabel>().Single();
        public TextureRect? Icon => Nodes<CanvasLayer>().SelectMany(Game.Descendants).OfType<TextureRect>().SingleOrDefault();

        public IEnumerable<T> Nodes<T>() => Game.Descendants(Tree.Root).OfType<T>().Where(n => GodotObject.IsInstanceValid(n as GodotObject));

        /// <summary>Plays the events and returns what the example printed and the mod logged meanwhile.</summary>
        public string Run(params string[] lines)
        {
            foreach (var line in lines) Game.Handle(line);
            return TakeOutput();
        }

        /// <summary>Plays the events; returns the file (below its pack's voices folder) of the last line that started, or null.</summary>
        public string? Heard(params string[] lines)
            => Run(lines).Contains("♪ voice line starts") ? Encoding.UTF8.GetString(Player.Stream!.Data)[4..] : null;

        /// <summary>Changes a setting through the settings menu; Fresh puts it back.</summary>
        public void Set(string key, string value, string restore)
        {
            _restore.TryAdd(key, restore);
            Run($"set {key} {value}");
        }

        /// <summary>Back to the menu with the settings restored; waits out the cooldowns and the last subtitle.</summary>
        public void Fresh()
        {
            foreach (var (key, value) in _restore) Run($"set {key} {value}");
            _restore.Clear();
            Run("resume", "endturn", "menu", "wait 4");
        }

        /// <summary>A combat of the given players in a monster room, then past the cooldowns; returns the line heard at its start.</summary>
        public string? InCombat(string players = "IRONCLAD")
        {
            Run($"players {players}", "room monster");
            string? heard = Heard("combat");
            Run("wait 2.1");
            return heard;
        }

        /// <summary>The name written after the PNG signature of the icon shown beside the subtitle.</summary>
        public string? IconName => Icon?.Texture is ImageTexture texture ? ImageName(texture) : null;

        public static string ImageName(Texture2D? texture) => Encoding.UTF8.GetString(((ImageTexture)texture!).GetImage().GetData()[8..]);

        public string InMods(string relative) => Path.Combine(ModsDir, relative);

        public void Write(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InMods(relative))!);
            File.WriteAllText(InMods(relative), text, new UTF8Encoding(false));
        }

        /// <summary>An image with the PNG signature, then its name.</summary>
        public void Png(string relative, string name)
        {
            Write(relative, "");
            File.WriteAllBytes(InMods(relative), new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.Concat(Encoding.UTF8.GetBytes(name)).ToArray());
        }

        /// <summary>A voice file whose data names it: "OggS" and its path below the voices folder.</summary>
        public void Voice(string relative)
        {
            var parts = relative.Split('/');
            Write(relative, "OggS" + string.Join('/', parts[^2..]));
        }

        public string TakeOutput()
        {
            string text = _out.ToString();
            _out.GetStringBuilder().Clear();
            return text;
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }
    }
}
