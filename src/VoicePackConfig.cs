/*
 * Describes one voice pack: paths for voices, subtitles, icon, fonts and bubble textures, plus
 * color strings and a display name that falls back to the ID.
 */
using System.Collections.Generic;

namespace VoiceModFramework
{
    public class VoicePackConfig
    {
        public string CharacterId { get; set; } = "";
        public string VoicesDir { get; set; } = "";
        public string? SubtitleDir { get; set; }
        public string? IconPath { get; set; }
        public string? FontPath { get; set; }
        public Dictionary<string, string>? FontPaths { get; set; }
        /// <summary>
        /// Lowercases lang before the lookup, so a case-sensitive dictionary needs lowercase keys;
        /// an empty or missing entry falls back to FontPath, e.g. "JA" finds "ja" or else FontPath.
        /// </summary>
        public string? GetFontPath(string lang) =>
            FontPaths != null && FontPaths.TryGetValue(lang.ToLowerInvariant(), out var p) && !string.IsNullOrEmpty(p)
                ? p : FontPath;
        public string? BubbleTexturePath { get; set; }
        public string? BubbleShadowTexturePath { get; set; }
        public string? SubtitleColor { get; set; }
        public string? BubbleColor { get; set; }

        private string _displayName = "";
        public string DisplayName =>
            string.IsNullOrEmpty(_displayName) ? CharacterId : _displayName;
        /// <summary>
        /// Sets the name and returns this same instance for chaining; an empty name leaves
        /// DisplayName showing CharacterId.
        /// </summary>
        public VoicePackConfig WithDisplayName(string name) { _displayName = name; return this; }
    }
}
