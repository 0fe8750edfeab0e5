// Stand-in for the optional settings mod, which cannot be had here. It is a mod of its own: it
// keeps each mod's entries and values, and keeps the values between runs in settings.json in its
// own folder. SetValue is the menu's part: a person changing a value or pressing a button.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Modding;

namespace ModConfig
{
    public enum ConfigType { Toggle, Slider, Dropdown, TextInput, Button, SectionHeader, Separator }

    public class ConfigEntry
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public Dictionary<string, string>? Labels { get; set; }
        public string Description { get; set; } = "";
        public Dictionary<string, string>? Descriptions { get; set; }
        public ConfigType Type { get; set; }
        public object? DefaultValue { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Step { get; set; }
        public string Format { get; set; } = "";
        public string[]? Options { get; set; }
        public Action<object>? OnChanged { get; set; }
        public string ButtonText { get; set; } = "";
        public Dictionary<string, string>? ButtonTexts { get; set; }
    }

    [ModInitializer("Init")]
    public static class ModConfigApi
    {
        private static readonly Dictionary<string, ConfigEntry[]> _entries = new();
        private static Dictionary<string, Dictionary<string, JsonElement>> _values = new();

        private static string SettingsPath =>
            Path.Combine(Path.GetDirectoryName(typeof(ModConfigApi).Assembly.Location) ?? ".", "settings.json");

        /// <summary>Reads the values stored by earlier runs.</summary>
        public static void Init()
        {
            if (File.Exists(SettingsPath))
                _values = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(SettingsPath)) ?? new();
            Log.Warn($"[ModConfig] Loaded. Settings file: {SettingsPath}");
        }

        public static void Register(string modId, string displayName, ConfigEntry[] entries)
            => Register(modId, displayName, new Dictionary<string, string>(), entries);

        public static void Register(string modId, string displayName, Dictionary<string, string> displayNames, ConfigEntry[] entries)
        {
            _entries[modId] = entries;
            Log.Warn($"[ModConfig] {displayName}: {entries.Length} entries registered.");
        }

        /// <summary>The value stored for the key, else the entry's default, else null.</summary>
        public static T? GetValue<T>(string modId, string key)
        {
            if (_values.TryGetValue(modId, out var values) && values.TryGetValue(key, out var stored))
                return stored.Deserialize<T>();
            return FindEntry(modId, key)?.DefaultValue is T value ? value : default;
        }

        /// <summary>
        /// A person changes a value in the menu, or presses a button: the value is stored, converted
        /// to the type of the entry's default, and the entry's OnChanged is called with it.
        /// </summary>
        public static void SetValue(string modId, string key, object? value)
        {
            var entry = FindEntry(modId, key);
            if (entry == null)
            {
                Log.Warn($"[ModConfig] {modId} has no entry {key}.");
                return;
            }
            if (entry.DefaultValue != null)
            {
                value = Convert.ChangeType(value, entry.DefaultValue.GetType(), CultureInfo.InvariantCulture);
                if (!_values.TryGetValue(modId, out var values)) _values[modId] = values = new();
                values[key] = JsonSerializer.SerializeToElement(value);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
            }
            entry.OnChanged?.Invoke(value!);
        }

        private static ConfigEntry? FindEntry(string modId, string key)
            => _entries.TryGetValue(modId, out var entries) ? entries.FirstOrDefault(e => e.Key == key) : null;
    }
}
