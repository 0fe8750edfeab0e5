/*
 * Finds voice pack JSON files in the sibling folders of this mod's folder and registers each one.
 * DiscoverAndRegister walks each immediate subfolder of the mods directory. TryLoad parses each
 * matching file and resolves relative paths against that file's folder with Resolve. It fills in
 * default locations, drops font and texture paths that do not exist, and passes the result to
 * VoiceModApi.Register. Failures are logged rather than thrown, so one broken pack does not stop
 * the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MegaCrit.Sts2.Core.Logging;

namespace VoiceModFramework
{
    internal static class VoicePackLoader
    {
        /// <summary>
        /// An exception while listing directories ends the scan with a log line; packs already
        /// registered before it stay registered.
        /// </summary>
        internal static void DiscoverAndRegister()
        {
            try
            {
                var asmPath = typeof(VoicePackLoader).Assembly.Location;
                var modDir  = Path.GetDirectoryName(asmPath);
                // The assembly's folder is taken as this mod's folder, so its parent is treated as
                // the mods directory; this mod's own folder is scanned too.
                var modsDir = modDir != null ? Path.GetDirectoryName(modDir) : null;

                if (modsDir == null || !Directory.Exists(modsDir))
                {
                    Log.Warn("[VoiceModFramework] Auto-discovery: mods directory not found, skipping.");
                    return;
                }

                Log.Warn($"[VoiceModFramework] Scanning for *voicepack*.json in: {modsDir}");
                int found = 0;

                foreach (var dir in Directory.GetDirectories(modsDir))
                {
                    // Only files placed directly in each subfolder match, not nested ones; one
                    // folder may hold several pack files, and each one that loads is counted.
                    foreach (var jsonPath in Directory.GetFiles(dir, "*voicepack*.json"))
                    {
                        if (TryLoad(jsonPath, dir)) found++;
                    }
                }

                Log.Warn($"[VoiceModFramework] Auto-discovery complete: {found} pack(s) registered.");
            }
            catch (Exception ex)
            {
                Log.Warn("[VoiceModFramework] DiscoverAndRegister: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true once the pack has been passed to VoiceModApi.Register; any read, parse or
        /// path exception is logged and yields false.
        /// </summary>
        private static bool TryLoad(string jsonPath, string packDir)
        {
            try
            {
                var json = File.ReadAllText(jsonPath, Encoding.UTF8);
                // Case-insensitive matching lets keys such as "Character_ID" bind to the
                // snake_case names declared on VoicePackJson.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var meta = JsonSerializer.Deserialize<VoicePackJson>(json, opts);

                // Deserialize yields null for a JSON null literal; IDs made only of whitespace are
                // rejected here as well.
                if (meta == null || string.IsNullOrWhiteSpace(meta.CharacterId))
                {
                    Log.Warn($"[VoiceModFramework] {jsonPath}: character_id が空のためスキップ。");
                    return false;
                }

                // The lowercased ID is used only to build default file names; the registered
                // CharacterId keeps its original case.
                var charIdLower = meta.CharacterId.ToLowerInvariant();

                // voices_dir: 未指定なら voices_<charId> → voices の優先順で探す
                string voicesDir;
                // An explicit voices_dir is used even when it is empty, and then resolves to the
                // pack folder itself. When the key is absent, voices_<id> wins if it exists, e.g.
                // voices_ironclad for "Ironclad"; otherwise voices is used without checking that
                // it exists.
                if (meta.VoicesDir != null)
                    voicesDir = Resolve(packDir, meta.VoicesDir);
                else
                {
                    var specific    = Resolve(packDir, $"voices_{charIdLower}");
                    var fallback    = Resolve(packDir, "voices");
                    voicesDir = Directory.Exists(specific) ? specific : fallback;
                }

                // subtitle_dir: 未指定なら voices_dir と同じ
                string? subtitleDir;
                // Three cases: an absent key reuses voicesDir, an empty string turns subtitles off
                // (null), and anything else is resolved against the pack folder.
                if (meta.SubtitleDir != null)
                    subtitleDir = string.IsNullOrEmpty(meta.SubtitleDir) ? null : Resolve(packDir, meta.SubtitleDir);
                else
                    subtitleDir = voicesDir;

                // icon_path: 未指定なら icon_<charId>.png → icon.png の優先順で探す
                string? iconPath;
                // Same absent/empty/explicit split as subtitle_dir; when the key is absent,
                // icon_<id>.png beats icon.png, and the path stays null if neither file exists.
                if (meta.IconPath != null)
                    iconPath = string.IsNullOrEmpty(meta.IconPath) ? null : Resolve(packDir, meta.IconPath);
                else
                {
                    var specific = Resolve(packDir, $"icon_{charIdLower}.png");
                    var fallback = Resolve(packDir, "icon.png");
                    iconPath = File.Exists(specific) ? specific : File.Exists(fallback) ? fallback : null;
                }

                string? fontPath = null;
                // Only an existing .ttf or .otf file is kept, and the extension check ignores
                // case, e.g. Font.OTF passes; anything else is logged and dropped.
                if (!string.IsNullOrEmpty(meta.FontPath))
                {
                    var resolved = Resolve(packDir, meta.FontPath);
                    var ext = Path.GetExtension(resolved).ToLowerInvariant();
                    if ((ext == ".ttf" || ext == ".otf") && File.Exists(resolved))
                        fontPath = resolved;
                    else
                        Log.Warn($"[VoiceModFramework] font_path 無効 (見つからないか非対応拡張子): {resolved}");
                }

                // font_paths resolution
                Dictionary<string, string>? fontPaths = null;
                // Keys are lowercased and stored with a case-insensitive comparer, so the
                // lowercased lookup in GetFontPath matches; a later key that differs only in case
                // overwrites an earlier one.
                if (meta.FontPaths != null && meta.FontPaths.Count > 0)
                {
                    fontPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in meta.FontPaths)
                    {
                        // Empty entries are skipped silently, unlike paths that fail the checks,
                        // which are logged.
                        if (string.IsNullOrEmpty(kv.Value)) continue;
                        var resolved = Resolve(packDir, kv.Value);
                        var ext = Path.GetExtension(resolved).ToLowerInvariant();
                        if ((ext == ".ttf" || ext == ".otf") && File.Exists(resolved))
                            fontPaths[kv.Key.ToLowerInvariant()] = resolved;
                        else
                            Log.Warn($"[VoiceModFramework] font_paths[\"{kv.Key}\"] 無効: {resolved}");
                    }
                    // A map left with no valid entries becomes null, so GetFontPath falls back to
                    // FontPath.
                    if (fontPaths.Count == 0) fontPaths = null;
                }

                string? bubbleTexturePath = null;
                // Bubble textures only have to exist; unlike fonts, no extension is checked.
                if (!string.IsNullOrEmpty(meta.BubbleTexture))
                {
                    var resolved = Resolve(packDir, meta.BubbleTexture);
                    if (File.Exists(resolved)) bubbleTexturePath = resolved;
                    else Log.Warn($"[VoiceModFramework] bubble_texture 無効: {resolved}");
                }

                string? bubbleShadowTexturePath = null;
                if (!string.IsNullOrEmpty(meta.BubbleShadowTexture))
                {
                    var resolved = Resolve(packDir, meta.BubbleShadowTexture);
                    if (File.Exists(resolved)) bubbleShadowTexturePath = resolved;
                    else Log.Warn($"[VoiceModFramework] bubble_shadow_texture 無効: {resolved}");
                }

                // A missing display_name leaves DisplayName falling back to CharacterId.
                VoiceModApi.Register(new VoicePackConfig
                {
                    CharacterId            = meta.CharacterId,
                    VoicesDir              = voicesDir,
                    SubtitleDir            = subtitleDir,
                    IconPath               = iconPath,
                    FontPath               = fontPath,
                    FontPaths              = fontPaths,
                    BubbleTexturePath      = bubbleTexturePath,
                    BubbleShadowTexturePath = bubbleShadowTexturePath,
                    SubtitleColor          = string.IsNullOrWhiteSpace(meta.SubtitleColor) ? null : meta.SubtitleColor,
                    BubbleColor            = string.IsNullOrWhiteSpace(meta.BubbleColor) ? null : meta.BubbleColor,
                }.WithDisplayName(meta.DisplayName ?? ""));

                Log.Warn($"[VoiceModFramework] Pack: {meta.CharacterId} | voices={voicesDir}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] voicepack.json 読み込み失敗 ({jsonPath}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Rooted paths pass through unchanged; relative ones are joined to the pack folder and
        /// normalized, so "../shared/voices" resolves outside that folder.
        /// </summary>
        private static string Resolve(string baseDir, string path) =>
            Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(baseDir, path));

        /// <summary>
        /// Shape of a pack JSON file, with attributes mapping its snake_case keys. A missing key
        /// leaves a property null, or empty for character_id, and TryLoad reads that as "not
        /// specified".
        /// </summary>
        private sealed class VoicePackJson
        {
            [JsonPropertyName("character_id")]     public string CharacterId { get; set; } = "";
            [JsonPropertyName("display_name")]     public string? DisplayName { get; set; }
            [JsonPropertyName("voices_dir")]       public string? VoicesDir { get; set; }
            [JsonPropertyName("subtitle_dir")]     public string? SubtitleDir { get; set; }
            [JsonPropertyName("icon_path")]        public string? IconPath { get; set; }
            [JsonPropertyName("font_path")]        public string? FontPath { get; set; }
            [JsonPropertyName("font_paths")]       public Dictionary<string, string>? FontPaths { get; set; }
            [JsonPropertyName("bubble_texture")]   public string? BubbleTexture { get; set; }
            [JsonPropertyName("bubble_shadow_texture")] public string? BubbleShadowTexture { get; set; }
            [JsonPropertyName("subtitle_color")]   public string? SubtitleColor { get; set; }
            [JsonPropertyName("bubble_color")]     public string? BubbleColor { get; set; }
        }
    }
}
