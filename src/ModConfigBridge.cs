/*
 * Connects the voice settings to an optional config library that is found at runtime by
 * reflection, and keeps built-in defaults when that library is absent. DeferredRegister hooks the
 * next process frame. That one-shot handler looks up the library's API, entry and type-enum types.
 * Only when all three are found does Register build a typed array of entries, pass it to the
 * library's Register method, and read each stored value back into VoicePlayer's static settings.
 * Each entry's OnChanged delegate writes later edits into VoicePlayer and, for visual settings,
 * asks it to refresh. The reflected types and two flags are shared static state that Detect must
 * fill first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Logging;

namespace VoiceModFramework;

/// <summary>
/// sts2-mod-config Bridge
/// 登録は最初のフレーム後に行い sts2-mod-config ModContent の復元を待つ
/// </summary>
internal static class ModConfigBridge
{
    /// <summary>
    /// Mod identifier passed as the first argument both when registering and on every GetValue
    /// lookup, so stored values are keyed under it; changing it would orphan previously saved
    /// settings.
    /// </summary>
    private const string ModId = "voicemod";
    /// <summary>
    /// True only after Detect has found all three reflected types; GetValue returns its fallback
    /// while this is false.
    /// </summary>
    private static bool _available;
    /// <summary>
    /// Set at the start of Register so a second call returns at once, even if the first attempt
    /// failed partway.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Reflected handles to the library's API class, entry class and entry-type enum; null until
    /// Detect succeeds, and every `!` dereference below relies on Register being reached only when
    /// all three are set.
    /// </summary>
    private static Type? _apiType;
    private static Type? _entryType;
    private static Type? _configTypeEnum;

    /// <summary>
    /// Schedules detection and registration for the next ProcessFrame signal instead of doing it
    /// now; the cast assumes the engine's main loop is a SceneTree and throws otherwise.
    /// </summary>
    internal static void DeferredRegister()
    {
        ((SceneTree)Engine.GetMainLoop()).ProcessFrame += OnNextFrame;
    }

    /// <summary>
    /// Removing the handler before doing any work makes this a one-shot callback, so detection and
    /// registration happen on a single frame only, not every frame.
    /// </summary>
    private static void OnNextFrame()
    {
        ((SceneTree)Engine.GetMainLoop()).ProcessFrame -= OnNextFrame;
        // Registration is skipped entirely when the library is missing, leaving VoicePlayer on
        // whatever values it already holds.
        Detect();
        if (_available)
            Register();
    }

    /// <summary>
    /// Resolves the three library types by full name across every loaded assembly; any unexpected
    /// exception leaves the bridge marked unavailable rather than propagating into the frame
    /// callback.
    /// </summary>
    private static void Detect()
    {
        try
        {
            // GetTypes can throw for assemblies whose types fail to load; substituting an empty
            // array per assembly lets the scan continue past one bad assembly instead of aborting
            // the whole lookup.
            var allTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } }).ToArray();

            // FirstOrDefault returns the first match in assembly load order, so if two assemblies
            // define the same full name, the earlier one wins.
            _apiType        = allTypes.FirstOrDefault(t => t.FullName == "ModConfig.ModConfigApi");
            _entryType      = allTypes.FirstOrDefault(t => t.FullName == "ModConfig.ConfigEntry");
            _configTypeEnum = allTypes.FirstOrDefault(t => t.FullName == "ModConfig.ConfigType");
            // All three types are required, because Register needs the API, the entry type for
            // Array.CreateInstance and Activator, and the enum for EnumVal.
            _available      = _apiType != null && _entryType != null && _configTypeEnum != null;

            // Logged at warning level so the result shows in the game log either way.
            Log.Warn(_available ? "[VoiceModFramework] ModConfig detected." : "[VoiceModFramework] ModConfig not found — using defaults.");
        }
        catch { _available = false; }
    }

    /// <summary>
    /// Maps the engine locale to one of the subtitle codes offered by the subtitle_language
    /// dropdown, so the computed default is always one of its options.
    /// </summary>
    private static string DetectGameLanguage()
    {
        try
        {
            // Prefix checks ignore case and region, e.g. "zh_TW" and "zh_CN" both give "ZHS",
            // "en_GB" gives "EN", and "ko_KR" gives "KO".
            string locale = TranslationServer.GetLocale();
            if (locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "ZHS";
            if (locale.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) return "KO";
            if (locale.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "EN";
            if (locale.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return "JA";
        }
        catch { }
        // Any other locale, such as "fr" or "de", and any exception from TranslationServer fall
        // through to "JA".
        return "JA";
    }

    // -------------------------------------------------------
    // Register
    // -------------------------------------------------------
    private static void Register()
    {
        // Guards against a second run; the flag is set before the try block, so an exception below
        // still blocks retries.
        if (_registered) return;
        _registered = true;

        try
        {
            // Built before the Register method is looked up; if a required enum member is missing,
            // BuildEntries throws here and the catch at the end skips registration and read-back
            // entirely.
            dynamic entryArr = BuildEntries();

            // Per-language display names for the mod, keyed with the same "en"/"zhs"/"kor"/"jpn"
            // keys that L and D use; they are passed only to the four-parameter Register overload.
            var modNameLabels = new Dictionary<string, string>
            {
                ["en"]  = "VoiceModFramework",
                ["zhs"] = "VoiceModFramework",
                ["kor"] = "VoiceModFramework",
                ["jpn"] = "VoiceModFramework",
            };

            // Picks the public static Register overload with the most parameters, so a library
            // build that accepts localized names is preferred; First throws when no Register
            // exists, which the outer catch logs.
            var regMethod = _apiType!.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "Register")
                .OrderByDescending(m => m.GetParameters().Length)
                .First();

            // A four-parameter overload receives the labels dictionary as its third argument; any
            // other count is assumed to take (id, name, entries), and a signature mismatch makes
            // Invoke throw into the catch below.
            if (regMethod.GetParameters().Length == 4)
                regMethod.Invoke(null, new object[] { ModId, "VoiceModFramework", modNameLabels, entryArr });
            else
                regMethod.Invoke(null, new object[] { ModId, "VoiceModFramework", entryArr });

            // Computed once so the read-back fallback for subtitle_language matches the
            // DefaultValue that BuildEntries gave that entry.
            string defaultLang = DetectGameLanguage();

            // Read back values
            VoicePlayer.Enabled            = GetValue<bool> ("enabled",               true);
            // Each fallback here mirrors the DefaultValue set on the matching entry in
            // BuildEntries, so the two lists must be edited together; e.g. volume_db is 6f in both
            // places.
            VoicePlayer.VolumeDb           = GetValue<float>("volume_db",             6f);
            VoicePlayer.VoiceChance        = GetValue<float>("voice_chance",          100f);

            VoicePlayer.EnableCombatVoice      = GetValue<bool>("enable_combat_voice",    true);
            VoicePlayer.EnableNonCombatVoice   = GetValue<bool>("enable_noncombat_voice", true);
            VoicePlayer.EnableRewardVoice      = GetValue<bool>("enable_reward_voice",    true);
            VoicePlayer.EnableCardVoice        = GetValue<bool>("enable_card",            true);
            VoicePlayer.EnableDamageVoice      = GetValue<bool>("enable_damage",          true);
            VoicePlayer.EnableBlockVoice       = GetValue<bool>("enable_block",           true);
            VoicePlayer.EnableBuffVoice        = GetValue<bool>("enable_buff",            true);
            VoicePlayer.EnableDebuffVoice      = GetValue<bool>("enable_debuff",          true);
            VoicePlayer.EnableStarGainVoice    = GetValue<bool>("enable_star_gain",       true);
            VoicePlayer.EnableLowHpVoice       = GetValue<bool>("enable_low_hp",          true);
            // A value read back from storage is not clamped here; the Min and Max given to the
            // slider, 5 to 50 in this case, are the only range information this code supplies.
            VoicePlayer.LowHpThreshold         = GetValue<float>("low_hp_threshold",      30f);
            VoicePlayer.EnableOrbChannelVoice  = GetValue<bool>("enable_orb_channel",     true);
            VoicePlayer.EnableOrbEvokeVoice    = GetValue<bool>("enable_orb_evoke",       true);
            VoicePlayer.EnableSummonVoice      = GetValue<bool>("enable_summon",          true);
            // Both cooldowns are read as float, matching the float DefaultValue boxed on their
            // entries; GetValue needs an exact type match to unbox.
            VoicePlayer.CategoryCooldownSec    = GetValue<float>("category_cooldown",     2f);
            VoicePlayer.GlobalCooldownSec      = GetValue<float>("global_cooldown",       1f);

            VoicePlayer.UseNativeBubble        = GetValue<bool>  ("use_native_bubble",    false);
            // Falls back to the detected locale code, not a fixed language, when no stored value
            // can be read.
            VoicePlayer.SubtitleLanguage       = GetValue<string>("subtitle_language",    defaultLang);
            VoicePlayer.SubtitleEnabled        = GetValue<bool>  ("subtitle_enabled",     true);
            VoicePlayer.SubtitleColor          = GetValue<string>("subtitle_color",       "#FFFFFF");
            VoicePlayer.BubbleColor            = GetValue<string>("bubble_color",         "#0F0F14");
            VoicePlayer.EnableIdleVoice        = GetValue<bool>  ("enable_idle_voice",    true);
            VoicePlayer.IdleTriggerSec         = GetValue<float> ("idle_trigger_sec",     30f);
            VoicePlayer.IconAlwaysVisible      = GetValue<bool>  ("icon_always_visible",  false);
            VoicePlayer.ShowIcon               = GetValue<bool>  ("show_icon",            true);
            VoicePlayer.UseVanillaIcon         = GetValue<bool>  ("use_vanilla_icon",     false);
            VoicePlayer.BubbleOpacity          = GetValue<float> ("bubble_opacity",       0.82f);
            VoicePlayer.SubtitleDurationSec    = GetValue<float> ("subtitle_duration",    3f);
            VoicePlayer.SubtitleFadeSec        = GetValue<float> ("subtitle_fade",        0.5f);
            VoicePlayer.TypewriterEnabled      = GetValue<bool>  ("typewriter_enabled",   false);
            VoicePlayer.TypewriterCps          = GetValue<float> ("typewriter_cps",       20f);
            // The fallback is the first of the four position options and must stay spelled exactly
            // like the dropdown option and the entry default.
            VoicePlayer.SubtitlePosition       = GetValue<string>("subtitle_position",    "左上");
            VoicePlayer.SubtitleScale          = GetValue<float> ("subtitle_scale",       1f);
            VoicePlayer.DebugLogging           = GetValue<bool>  ("debug_logging",        false);
            // Falls back to an empty string, not to the first pack option that BuildEntries uses
            // as this entry's default.
            VoicePlayer.TestPackId             = GetValue<string>("test_char",            "");

            // Called only after every field above is assigned, so they see the loaded settings
            // rather than a mix of old and new values.
            VoicePlayer.ApplySubtitleTransform();
            VoicePlayer.ApplyIconVisibility();

            Log.Warn($"[VoiceModFramework] ModConfig registered. Enabled={VoicePlayer.Enabled}, " +
                             $"VolumeDb={VoicePlayer.VolumeDb}dB, Lang={VoicePlayer.SubtitleLanguage}");

            // Runs last and only on the success path; if any step above throws, the catch skips
            // it.
            VoicePlayer.ExportSubtitleTemplate();
        }
        catch (Exception ex)
        {
            // Catches failures from building entries, the Register lookup or the reflective
            // Invoke; the mod then keeps running on VoicePlayer's current values.
            Log.Warn($"[VoiceModFramework] ModConfig registration failed: {ex}");
        }
    }

    // -------------------------------------------------------
    // Value reading
    // -------------------------------------------------------
    internal static T GetValue<T>(string key, T fallback)
    {
        // Before detection succeeds, or when the library is absent, every call returns the
        // caller's fallback with no reflection at all.
        if (!_available) return fallback;
        try
        {
            // Looked up again on each call rather than cached; GetMethod throws if several public
            // static GetValue overloads exist, and that case also ends in the fallback.
            var m = _apiType!.GetMethod("GetValue", BindingFlags.Public | BindingFlags.Static);
            var g = m!.MakeGenericMethod(typeof(T));
            // Closes the library's generic GetValue over T and calls it with the mod id and key,
            // e.g. GetValue<float>("voicemod", "volume_db").
            object? raw = g.Invoke(null, new object[] { ModId, key });
            // A null result yields the fallback; a non-null value must be exactly T when unboxed,
            // so a stored double read as float throws InvalidCastException and the catch returns
            // the fallback.
            return raw != null ? (T)raw : fallback;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Adds a labelled section header entry; the whole add is wrapped in try so that a library
    /// without a SectionHeader enum member just drops the header instead of failing the build.
    /// </summary>
    private static void TryAddHeader(List<object> list, string key,
        string en, string zhs, string ko, string ja)
    {
        try
        {
            // Entry runs the configure delegate before list.Add, so an EnumVal failure inside it
            // means nothing is added to the list.
            list.Add(Entry(cfg => {
                Set(cfg, "Key",    key);
                Set(cfg, "Label",  en);
                Set(cfg, "Labels", L(en, zhs, ko, ja));
                Set(cfg, "Type",   EnumVal("SectionHeader"));
            }));
        }
        catch { }
    }

    /// <summary>
    /// Adds a visual separator keyed only by its unique key; like TryAddHeader, a missing Separator
    /// enum member silently omits it.
    /// </summary>
    private static void TryAddSeparator(List<object> list, string key)
    {
        try
        {
            list.Add(Entry(cfg => {
                Set(cfg, "Key",  key);
                Set(cfg, "Type", EnumVal("Separator"));
            }));
        }
        catch { }
    }

    // -------------------------------------------------------
    // Entry constructor
    // -------------------------------------------------------
    private static Array BuildEntries()
    {
        // Entries are collected untyped and copied into a typed array at the end; the order they
        // are added here is the order they appear in that array.
        var list = new List<object>();

        // ---- Basic ----
        TryAddHeader(list, "_hdr_basic",
            "Voice Basics", "基本设置", "기본 설정", "ボイス基本");

        // Unlike headers and separators, plain entries are not wrapped in try, so a missing
        // Toggle, Slider, Dropdown or Button member throws out of BuildEntries and Register
        // registers nothing.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enabled");
            Set(cfg, "Label",        "Enable Voice Lines");
            Set(cfg, "Labels",       L("Enable Voice Lines", "启用语音", "음성 활성화", "ボイス有効"));
            Set(cfg, "Description",  "Play character voice lines during combat.");
            Set(cfg, "Descriptions", D("Play character voice lines during combat.", "在战斗中播放角色语音。", "전투 중 캐릭터 음성을 재생합니다.", "戦闘中にキャラクターのボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            // Convert.ToBoolean accepts the boxed value in whatever type the library passes back;
            // a null converts to false.
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.Enabled = Convert.ToBoolean(v)));
        }));

        // Slider from -24 to +24 dB in 0.5 steps, displayed with no decimals; the DefaultValue 6f
        // is also the read-back fallback in Register.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "volume_db");
            Set(cfg, "Label",        "Voice Volume (dB)");
            Set(cfg, "Labels",       L("Voice Volume (dB)", "语音音量 (dB)", "음성 볼륨 (dB)", "音量 (dB)"));
            Set(cfg, "Description",  "Playback volume. 0 = original file level.");
            Set(cfg, "Descriptions", D("Playback volume. 0 = original file level.", "播放音量。0 = 原始文件音量。", "재생 볼륨. 0 = 원본 파일 음량.", "再生音量。0 = 元のファイル音量。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            // Boxed as float; the property receiving it must accept that type, or SetValue throws
            // and the whole build fails.
            Set(cfg, "DefaultValue", 6f);
            Set(cfg, "Min",          -24f);
            Set(cfg, "Max",          24f);
            Set(cfg, "Step",         0.5f);
            Set(cfg, "Format",       "F0");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.VolumeDb = Convert.ToSingle(v)));
        }));

        // Percentage slider from 0 to 100 in steps of 5; at 0 no chance-governed line should play,
        // at 100 every eligible event should.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "voice_chance");
            Set(cfg, "Label",        "Voice Trigger Chance (%)");
            Set(cfg, "Labels",       L("Voice Trigger Chance (%)", "语音触发率 (%)", "음성 발동 확률 (%)", "発動確率 (%)"));
            Set(cfg, "Description",  "Probability of playing a voice line per event. Does not apply to combat start/end, defeats, or kills.");
            Set(cfg, "Descriptions", D("Probability of playing a voice line per event. Does not apply to combat start/end, defeats, or kills.", "每次事件触发语音的概率。不适用于战斗开始/结束、失败或击杀。", "이벤트당 음성 발동 확률. 전투 시작/종료, 패배, 처치에는 적용되지 않습니다.", "各イベントでボイスが発動する確率。戦闘開始/終了、敗北、撃破には適用されません。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 100f);
            Set(cfg, "Min",          0f);
            Set(cfg, "Max",          100f);
            Set(cfg, "Step",         5f);
            Set(cfg, "Format",       "F0");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.VoiceChance = Convert.ToSingle(v)));
        }));

        // ---- Voice Categories ----
        TryAddSeparator(list, "_sep_category");
        TryAddHeader(list, "_hdr_category",
            "Voice Categories", "语音类别", "음성 카테고리", "カテゴリ別設定");

        // Master combat toggle; its description states that it overrides the per-category toggles
        // in the next section, which VoicePlayer has to enforce since this entry only stores the
        // flag.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_combat_voice");
            Set(cfg, "Label",        "Combat Voices");
            Set(cfg, "Labels",       L("Combat Voices", "战斗语音", "전투 음성", "戦闘ボイス"));
            Set(cfg, "Description",  "Master switch for all combat voice lines (card, damage, victory, orb, summon, idle, etc.). " +
                                     "Turning this OFF silences all combat voices regardless of individual category settings below.");
            Set(cfg, "Descriptions", D(
                "Master switch for all combat voice lines (card, damage, victory, orb, summon, idle, etc.). " +
                "Turning this OFF silences all combat voices regardless of individual category settings below.",
                "战斗语音总开关（出牌、受伤、胜利、法球、召唤、待机等）。关闭此项时，无论下方各类别设置如何，所有战斗语音都将静音。",
                "전투 음성 마스터 스위치 (카드, 피해, 승리, 오브, 소환, 대기 등). 이 항목을 끄면 아래 개별 설정과 관계없이 모든 전투 음성이 무음이 됩니다.",
                "戦闘ボイスのマスタースイッチ（カード・ダメージ・勝利・オーブ・召喚・アイドルなど）。OFFにすると下の個別設定がONでもすべての戦闘ボイスが無効になります。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableCombatVoice = Convert.ToBoolean(v)));
        }));

        // Each toggle below follows the same pattern: a bool default, and an OnChanged that
        // converts the value and assigns one VoicePlayer flag without any refresh call.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_noncombat_voice");
            Set(cfg, "Label",        "Non-Combat Voices");
            Set(cfg, "Labels",       L("Non-Combat Voices", "非战斗语音", "비전투 음성", "非戦闘ボイス"));
            Set(cfg, "Description",  "Enable voice lines when entering rooms outside of combat (rest site, shop, event, etc.).");
            Set(cfg, "Descriptions", D("Enable voice lines when entering rooms outside of combat (rest site, shop, event, etc.).", "启用进入非战斗房间时的语音（休息处、商人、事件等）。", "비전투 룸 입장 시 음성을 활성화합니다 (휴식, 상점, 이벤트 등).", "戦闘外のルーム入室時のボイスを有効にします（休憩所・商人・イベントなど）。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableNonCombatVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_reward_voice");
            Set(cfg, "Label",        "Reward Voices");
            Set(cfg, "Labels",       L("Reward Voices", "奖励语音", "보상 음성", "報酬ボイス"));
            Set(cfg, "Description",  "Enable voice lines when picking a card reward or obtaining a relic.");
            Set(cfg, "Descriptions", D("Enable voice lines when picking a card reward or obtaining a relic.", "选择卡牌奖励或获得遗物时播放语音。", "카드 보상 선택 또는 유물 획득 시 음성을 활성화합니다.", "カード報酬選択または遺物取得時のボイスを有効にします。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableRewardVoice = Convert.ToBoolean(v)));
        }));

        // Per-category switches; their keys, e.g. "enable_card", must match the key strings used
        // in Register's read-back, or the stored value is never reloaded.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_card");
            Set(cfg, "Label",        "Card Voice");
            Set(cfg, "Labels",       L("Card Voice", "启用卡牌语音", "카드 음성", "カードボイス"));
            Set(cfg, "Description",  "Play voice lines when playing cards.");
            Set(cfg, "Descriptions", D("Play voice lines when playing cards.", "打出卡牌时播放语音。", "카드 사용 시 음성을 재생합니다.", "カードを使用した時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableCardVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_damage");
            Set(cfg, "Label",        "Damage Voice");
            Set(cfg, "Labels",       L("Damage Voice", "启用受伤语音", "피해 음성", "ダメージボイス"));
            Set(cfg, "Description",  "Play voice lines when taking damage or partial block.");
            Set(cfg, "Descriptions", D("Play voice lines when taking damage or partial block.", "受到伤害或部分格挡时播放语音。", "피해를 받거나 일부 방어 시 음성을 재생합니다.", "ダメージを受けた時やブロックが一部残った時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableDamageVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_block");
            Set(cfg, "Label",        "Block Voice");
            Set(cfg, "Labels",       L("Block Voice", "启用格挡语音", "방어 음성", "ブロックボイス"));
            Set(cfg, "Description",  "Play voice lines when fully blocking an attack.");
            Set(cfg, "Descriptions", D("Play voice lines when fully blocking an attack.", "完全格挡攻击时播放语音。", "공격을 완전히 방어했을 때 음성을 재생합니다.", "攻撃を完全にブロックした時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableBlockVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_buff");
            Set(cfg, "Label",        "Buff Voice");
            Set(cfg, "Labels",       L("Buff Voice", "启用增益语音", "버프 음성", "バフボイス"));
            Set(cfg, "Description",  "Play voice lines when gaining a buff.");
            Set(cfg, "Descriptions", D("Play voice lines when gaining a buff.", "获得增益时播放语音。", "버프를 획득했을 때 음성을 재생합니다.", "バフを取得した時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableBuffVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_debuff");
            Set(cfg, "Label",        "Debuff Voice");
            Set(cfg, "Labels",       L("Debuff Voice", "启用减益语音", "디버프 음성", "デバフボイス"));
            Set(cfg, "Description",  "Play voice lines when receiving or applying a debuff.");
            Set(cfg, "Descriptions", D("Play voice lines when receiving or applying a debuff.", "受到或施加减益时播放语音。", "디버프를 받거나 부여할 때 음성을 재생합니다.", "デバフを受けた時やかけた時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableDebuffVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_low_hp");
            Set(cfg, "Label",        "Low HP Voice");
            Set(cfg, "Labels",       L("Low HP Voice", "启用低血量语音", "저체력 음성", "低HP時ボイス"));
            Set(cfg, "Description",  "Play a special voice when HP drops below the threshold (once per combat).");
            Set(cfg, "Descriptions", D("Play a special voice when HP drops below the threshold (once per combat).", "当HP低于阈值时播放特殊语音（每场战斗一次）。", "HP가 임계값 아래로 떨어지면 특수 음성을 재생합니다 (전투당 1회).", "HPが閾値を下回った時に専用ボイスを再生します（戦闘中1回）。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableLowHpVoice = Convert.ToBoolean(v)));
        }));

        // Threshold slider from 5% to 50% in 5-point steps; the 30f default matches the Register
        // fallback.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "low_hp_threshold");
            Set(cfg, "Label",        "Low HP Threshold (%)");
            Set(cfg, "Labels",       L("Low HP Threshold (%)", "低血量阈值 (%)", "저체력 임계값 (%)", "低HPしきい値 (%)"));
            Set(cfg, "Description",  "HP% at or below which the low-HP voice triggers.");
            Set(cfg, "Descriptions", D("HP% at or below which the low-HP voice triggers.", "触发低血量语音的HP百分比阈值。", "저체력 음성이 발동하는 HP 비율.", "低HPボイスが発動するHP割合。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 30f);
            Set(cfg, "Min",          5f);
            Set(cfg, "Max",          50f);
            Set(cfg, "Step",         5f);
            Set(cfg, "Format",       "F0");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.LowHpThreshold = Convert.ToSingle(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_star_gain");
            Set(cfg, "Label",        "Star Gain Voice");
            Set(cfg, "Labels",       L("Star Gain Voice", "启用星获得语音", "별 획득 음성", "スター獲得ボイス"));
            Set(cfg, "Description",  "Play voice lines when gaining stars.");
            Set(cfg, "Descriptions", D("Play voice lines when gaining stars.", "获得星星时播放语音。", "별을 획득했을 때 음성을 재생합니다.", "スターを獲得した時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableStarGainVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_orb_channel");
            Set(cfg, "Label",        "Orb Channel Voice");
            Set(cfg, "Labels",       L("Orb Channel Voice", "启用法球充能语音", "오브 충전 음성", "オーブ装填ボイス"));
            Set(cfg, "Description",  "Play voice lines when channeling an orb.");
            Set(cfg, "Descriptions", D("Play voice lines when channeling an orb.", "充能法球时播放语音。", "오브를 충전할 때 음성을 재생합니다.", "オーブをスロットに装填した時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableOrbChannelVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_orb_evoke");
            Set(cfg, "Label",        "Orb Evoke Voice");
            Set(cfg, "Labels",       L("Orb Evoke Voice", "启用法球触发语音", "오브 발동 음성", "オーブ発動ボイス"));
            Set(cfg, "Description",  "Play voice lines when an orb is evoked.");
            Set(cfg, "Descriptions", D("Play voice lines when an orb is evoked.", "法球触发时播放语音。", "오브가 발동될 때 음성을 재생합니다.", "オーブが発動した時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableOrbEvokeVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_summon");
            Set(cfg, "Label",        "Summon Voice");
            Set(cfg, "Labels",       L("Summon Voice", "启用召唤语音", "소환 음성", "召喚ボイス"));
            Set(cfg, "Description",  "Play voice lines when summoning a minion.");
            Set(cfg, "Descriptions", D("Play voice lines when summoning a minion.", "召唤随从时播放语音。", "미니언을 소환할 때 음성을 재생합니다.", "ミニオンを召喚した時にボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableSummonVoice = Convert.ToBoolean(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "enable_idle_voice");
            Set(cfg, "Label",        "Idle Voice");
            Set(cfg, "Labels",       L("Idle Voice", "待机语音", "대기 음성", "アイドルボイス"));
            Set(cfg, "Description",  "Play a voice line when no card has been played for a set time during the player's turn.");
            Set(cfg, "Descriptions", D("Play a voice line when no card has been played for a set time during the player's turn.", "在玩家回合中，指定时间内未打出牌时播放语音。", "플레이어 턴 중 지정 시간 동안 카드를 사용하지 않으면 음성을 재생합니다.", "プレイヤーのターン中、指定時間カードを使用しないとボイスを再生します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.EnableIdleVoice = Convert.ToBoolean(v)));
        }));

        // Idle delay slider from 3 to 60 seconds in one-second steps, paired with the
        // enable_idle_voice toggle above it.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "idle_trigger_sec");
            Set(cfg, "Label",        "Idle Trigger Time (s)");
            Set(cfg, "Labels",       L("Idle Trigger Time (s)", "待机触发时间 (秒)", "대기 트리거 시간 (초)", "アイドル発動時間 (秒)"));
            Set(cfg, "Description",  "Seconds of inactivity before the idle voice triggers.");
            Set(cfg, "Descriptions", D("Seconds of inactivity before the idle voice triggers.", "触发待机语音前的无操作秒数。", "아이들 음성이 발동되기까지 대기 시간(초).", "アイドルボイスが発動するまでの無操作秒数。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 30f);
            Set(cfg, "Min",          3f);
            Set(cfg, "Max",          60f);
            Set(cfg, "Step",         1f);
            Set(cfg, "Format",       "F0");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.IdleTriggerSec = Convert.ToSingle(v)));
        }));

        // ---- Cooldown ----
        TryAddSeparator(list, "_sep_cooldown");
        TryAddHeader(list, "_hdr_cooldown",
            "Cooldown", "冷却时间", "쿨타임", "クールダウン");

        // Per-category cooldown from 0 to 10 seconds in half-second steps, shown with one decimal,
        // e.g. "2.5".
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "category_cooldown");
            Set(cfg, "Label",        "Voice Cooldown (s)");
            Set(cfg, "Labels",       L("Voice Cooldown (s)", "单类冷却 (秒)", "음성 쿨타임 (초)", "クールダウン (秒)"));
            Set(cfg, "Description",  "Minimum seconds between voice lines of the same category.");
            Set(cfg, "Descriptions", D("Minimum seconds between voice lines of the same category.", "同一类别语音之间的最短间隔（秒）。", "같은 카테고리 음성 사이의 최소 대기 시간(초).", "同じカテゴリのボイス間の最短インターバル（秒）。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 2f);
            Set(cfg, "Min",          0f);
            Set(cfg, "Max",          10f);
            Set(cfg, "Step",         0.5f);
            Set(cfg, "Format",       "F1");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.CategoryCooldownSec = Convert.ToSingle(v)));
        }));

        // Global cooldown range is 0 to 5 seconds, half that of the per-category slider.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "global_cooldown");
            Set(cfg, "Label",        "Global Cooldown (s)");
            Set(cfg, "Labels",       L("Global Cooldown (s)", "全局冷却 (秒)", "전체 쿨타임 (초)", "全体クールダウン (秒)"));
            Set(cfg, "Description",  "Minimum seconds between any voice lines, across all categories.");
            Set(cfg, "Descriptions", D("Minimum seconds between any voice lines, across all categories.", "所有类别语音之间的最短全局间隔（秒）。", "모든 카테고리에 걸친 음성 사이의 최소 전체 대기 시간(초).", "全カテゴリを通じたボイス間の最短グローバルインターバル（秒）。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 1f);
            Set(cfg, "Min",          0f);
            Set(cfg, "Max",          5f);
            Set(cfg, "Step",         0.5f);
            Set(cfg, "Format",       "F1");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.GlobalCooldownSec = Convert.ToSingle(v)));
        }));

        // ---- Subtitle ----
        TryAddSeparator(list, "_sep_subtitle");
        TryAddHeader(list, "_hdr_subtitle",
            "Subtitle", "字幕设置", "자막 설정", "字幕設定");

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "subtitle_enabled");
            Set(cfg, "Label",        "Show Subtitles");
            Set(cfg, "Labels",       L("Show Subtitles", "显示字幕", "자막 표시", "字幕表示"));
            Set(cfg, "Description",  "Display voice line text as a speech bubble.");
            Set(cfg, "Descriptions", D("Display voice line text as a speech bubble.", "以对话气泡的形式显示语音文本。", "음성 텍스트를 말풍선으로 표시합니다.", "ボイスのテキストを吹き出しで表示します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.SubtitleEnabled = Convert.ToBoolean(v)));
        }));

        // After changing the bubble mode, the subtitle UI is invalidated so the next subtitle is
        // shown in the selected style.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "use_native_bubble");
            Set(cfg, "Label",        "Game-Style Bubble");
            Set(cfg, "Labels",       L("Game-Style Bubble", "游戏原生气泡", "게임 스타일 말풍선", "ゲーム標準の吹き出し"));
            Set(cfg, "Description",  "Use the game's native speech bubble VFX instead of the custom overlay. The bubble appears above the character in combat.");
            Set(cfg, "Descriptions", D("Use the game's native speech bubble VFX instead of the custom overlay. The bubble appears above the character in combat.", "使用游戏原生对话气泡特效代替自定义覆盖层。气泡显示在战斗中角色上方。", "커스텀 오버레이 대신 게임 본래의 말풍선 VFX를 사용합니다. 기포는 전투 중 캐릭터 위에 표시됩니다.", "カスタムUIの代わりにゲーム本来の吹き出しVFXを使用します。吹き出しは戦闘中にキャラクターの頭上に表示されます。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", false);
            Set(cfg, "OnChanged",    new Action<object>(v => {
                VoicePlayer.UseNativeBubble = Convert.ToBoolean(v);
                VoicePlayer.InvalidateSubtitleUI();
            }));
        }));

        // The four option codes are the only values DetectGameLanguage can return, so the
        // auto-detected default is always a valid choice.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "subtitle_language");
            Set(cfg, "Label",        "Subtitle Language");
            Set(cfg, "Labels",       L("Subtitle Language", "字幕语言", "자막 언어", "字幕言語"));
            Set(cfg, "Description",  "Language for subtitle display. Auto-detected from game language on first launch.");
            Set(cfg, "Descriptions", D("Language for subtitle display. Auto-detected from game language on first launch.", "字幕显示语言。首次启动时自动根据游戏语言检测。", "자막 표시 언어. 첫 실행 시 게임 언어에서 자동 감지됩니다.", "字幕の表示言語。初回起動時にゲーム言語から自動検出されます。"));
            Set(cfg, "Type",         EnumVal("Dropdown"));
            // Evaluated while entries are built, on the first frame, so the default follows the
            // locale active at that moment.
            Set(cfg, "DefaultValue", DetectGameLanguage());
            Set(cfg, "Options",      new[] { "JA", "EN", "ZHS", "KO" });
            Set(cfg, "OnChanged",    new Action<object>(v => {
                // A null value falls back to "JA", and translations are reloaded so the new
                // language applies without a restart.
                VoicePlayer.SubtitleLanguage = v?.ToString() ?? "JA";
                VoicePlayer.ReloadTranslations();
            }));
        }));

        // Position options are matched by exact string; the default "左上" must equal the first
        // option and Register's fallback.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "subtitle_position");
            Set(cfg, "Label",        "Subtitle Position");
            Set(cfg, "Labels",       L("Subtitle Position", "字幕位置", "자막 위치", "字幕位置"));
            Set(cfg, "Description",  "Where to display the speech bubble.");
            Set(cfg, "Descriptions", D("Where to display the speech bubble.", "对话气泡的显示位置。", "말풍선이 표시되는 위치.", "吹き出しの表示位置。"));
            Set(cfg, "Type",         EnumVal("Dropdown"));
            Set(cfg, "DefaultValue", "左上");
            Set(cfg, "Options",      new[] { "左上", "左下", "右上", "右下" });
            Set(cfg, "OnChanged",    new Action<object>(v => {
                VoicePlayer.SubtitlePosition = v?.ToString() ?? "左上";
                VoicePlayer.ApplySubtitleTransform();
            }));
        }));

        // Scale from 0.5x to 2.0x in 0.1 steps; the UI is invalidated so the new size is used on
        // the next draw.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "subtitle_scale");
            Set(cfg, "Label",        "Subtitle Size");
            Set(cfg, "Labels",       L("Subtitle Size", "字幕大小", "자막 크기", "字幕サイズ"));
            Set(cfg, "Description",  "Scale of the speech bubble (1.0 = default).");
            Set(cfg, "Descriptions", D("Scale of the speech bubble (1.0 = default).", "对话气泡的缩放比例（1.0 = 默认）。", "말풍선의 크기 배율 (1.0 = 기본값).", "吹き出しのサイズ倍率（1.0 = 標準）。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 1f);
            Set(cfg, "Min",          0.5f);
            Set(cfg, "Max",          2.0f);
            Set(cfg, "Step",         0.1f);
            Set(cfg, "Format",       "F1");
            Set(cfg, "OnChanged",    new Action<object>(v => {
                VoicePlayer.SubtitleScale = Convert.ToSingle(v);
                VoicePlayer.InvalidateSubtitleUI();
            }));
        }));

        // Opacity changes both invalidate the subtitle UI and reapply icon visibility, so the icon
        // is refreshed along with the bubble.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "bubble_opacity");
            Set(cfg, "Label",        "Bubble Opacity");
            Set(cfg, "Labels",       L("Bubble Opacity", "气泡不透明度", "말풍선 불투명도", "吹き出し不透明度"));
            Set(cfg, "Description",  "Background opacity of the speech bubble (0 = transparent, 1 = solid).");
            Set(cfg, "Descriptions", D("Background opacity of the speech bubble (0 = transparent, 1 = solid).", "对话气泡背景的不透明度（0 = 透明，1 = 不透明）。", "말풍선 배경의 불투명도 (0 = 투명, 1 = 불투명).", "吹き出し背景の不透明度（0 = 透明、1 = 不透明）。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 0.82f);
            Set(cfg, "Min",          0f);
            Set(cfg, "Max",          1f);
            Set(cfg, "Step",         0.05f);
            Set(cfg, "Format",       "F2");
            Set(cfg, "OnChanged",    new Action<object>(v => {
                VoicePlayer.BubbleOpacity = Convert.ToSingle(v);
                VoicePlayer.InvalidateSubtitleUI();
                VoicePlayer.ApplyIconVisibility();
            }));
        }));

        // subtitle_color / bubble_color: ModConfig.ConfigType.TextInput may not exist on all builds.
        object? textInputType = null;
        // Enum.Parse throws ArgumentException when TextInput is not a member, which leaves
        // textInputType null; the parsed value is kept so both color entries share it.
        try { textInputType = EnumVal("TextInput"); } catch { }

        // Without TextInput both color entries are omitted, and Register's read-back for those
        // keys returns "#FFFFFF" and "#0F0F14" whenever GetValue yields null or throws.
        if (textInputType != null)
        {
            list.Add(Entry(cfg => {
                Set(cfg, "Key",          "subtitle_color");
                Set(cfg, "Label",        "Subtitle Text Color");
                Set(cfg, "Labels",       L("Subtitle Text Color", "字幕文字颜色", "자막 글자색", "字幕テキスト色"));
                Set(cfg, "Description",  "Hex color for subtitle text (e.g. #FFFFFF = white, #FFCC88 = orange). Per-pack subtitle_color in voicepack.json takes priority.");
                Set(cfg, "Descriptions", D("Hex color for subtitle text (e.g. #FFFFFF = white, #FFCC88 = orange). Per-pack subtitle_color in voicepack.json takes priority.", "字幕文字颜色（如 #FFFFFF = 白，#FFCC88 = 橙）。voicepack.json 的 subtitle_color 优先。", "자막 글자색 Hex 코드 (예: #FFFFFF = 흰색, #FFCC88 = 주황). voicepack.json의 subtitle_color가 우선.", "字幕テキストの Hex カラー（例: #FFFFFF = 白、#FFCC88 = オレンジ）。voicepack.json の subtitle_color が優先。"));
                Set(cfg, "Type",         textInputType);
                Set(cfg, "DefaultValue", "#FFFFFF");
                Set(cfg, "OnChanged",    new Action<object>(v => {
                    VoicePlayer.SubtitleColor = v?.ToString() ?? "#FFFFFF";
                    VoicePlayer.InvalidateSubtitleUI();
                }));
            }));

            list.Add(Entry(cfg => {
                Set(cfg, "Key",          "bubble_color");
                Set(cfg, "Label",        "Bubble Background Color");
                Set(cfg, "Labels",       L("Bubble Background Color", "气泡背景颜色", "말풍선 배경색", "吹き出し背景色"));
                Set(cfg, "Description",  "Hex color for the custom overlay bubble background (e.g. #0F0F14 = dark, #1A0A2E = dark purple). Per-pack bubble_color in voicepack.json takes priority.");
                Set(cfg, "Descriptions", D("Hex color for the custom overlay bubble background (e.g. #0F0F14 = dark, #1A0A2E = dark purple). Per-pack bubble_color in voicepack.json takes priority.", "自定义气泡背景颜色（如 #0F0F14 = 深色，#1A0A2E = 深紫）。voicepack.json 的 bubble_color 优先。", "커스텀 말풍선 배경색 Hex 코드 (예: #0F0F14 = 어두운, #1A0A2E = 어두운 보라). voicepack.json의 bubble_color가 우선.", "カスタムオーバーレイ吹き出し背景の Hex カラー（例: #0F0F14 = 暗い、#1A0A2E = 暗い紫）。voicepack.json の bubble_color が優先。"));
                Set(cfg, "Type",         textInputType);
                Set(cfg, "DefaultValue", "#0F0F14");
                Set(cfg, "OnChanged",    new Action<object>(v => {
                    VoicePlayer.BubbleColor = v?.ToString() ?? "#0F0F14";
                    VoicePlayer.InvalidateSubtitleUI();
                }));
            }));
        }

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "subtitle_duration");
            Set(cfg, "Label",        "Subtitle Display Time (s)");
            Set(cfg, "Labels",       L("Subtitle Display Time (s)", "字幕显示时间 (秒)", "자막 표시 시간 (초)", "字幕表示時間 (秒)"));
            Set(cfg, "Description",  "How long the speech bubble stays on screen.");
            Set(cfg, "Descriptions", D("How long the speech bubble stays on screen.", "对话气泡在屏幕上显示的时长。", "말풍선이 화면에 표시되는 시간.", "吹き出しが画面に表示される時間。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 3f);
            Set(cfg, "Min",          1f);
            Set(cfg, "Max",          10f);
            Set(cfg, "Step",         0.5f);
            Set(cfg, "Format",       "F1");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.SubtitleDurationSec = Convert.ToDouble(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "subtitle_fade");
            Set(cfg, "Label",        "Subtitle Fade (s)");
            Set(cfg, "Labels",       L("Subtitle Fade (s)", "字幕淡出 (秒)", "자막 페이드 (초)", "字幕フェード (秒)"));
            Set(cfg, "Description",  "Fade-out duration of the speech bubble (0 = instant).");
            Set(cfg, "Descriptions", D("Fade-out duration of the speech bubble (0 = instant).", "对话气泡淡出持续时间（0 = 瞬间消失）。", "말풍선 페이드 아웃 시간 (0 = 즉시).", "吹き出しのフェードアウト時間（0 = 即時）。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 0.5f);
            Set(cfg, "Min",          0f);
            Set(cfg, "Max",          2f);
            Set(cfg, "Step",         0.1f);
            Set(cfg, "Format",       "F1");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.SubtitleFadeSec = Convert.ToSingle(v)));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "typewriter_enabled");
            Set(cfg, "Label",        "Typewriter Effect");
            Set(cfg, "Labels",       L("Typewriter Effect", "打字机效果", "타이프라이터 효과", "タイプライター効果"));
            Set(cfg, "Description",  "Reveal subtitle text character by character.");
            Set(cfg, "Descriptions", D("Reveal subtitle text character by character.", "逐字显示字幕文本。", "자막 텍스트를 한 글자씩 표시합니다.", "字幕を1文字ずつ表示します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", false);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.TypewriterEnabled = Convert.ToBoolean(v)));
        }));

        // Reveal speed from 5 to 60 characters per second in steps of 5; at the 20 default, a
        // 40-character line takes about two seconds to reveal.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "typewriter_cps");
            Set(cfg, "Label",        "Typewriter Speed (cps)");
            Set(cfg, "Labels",       L("Typewriter Speed (cps)", "打字机速度 (字/秒)", "타이프라이터 속도 (자/초)", "タイプライター速度 (字/秒)"));
            Set(cfg, "Description",  "Characters revealed per second (higher = faster).");
            Set(cfg, "Descriptions", D("Characters revealed per second (higher = faster).", "每秒显示的字符数（越大越快）。", "초당 표시되는 글자 수 (높을수록 빠름).", "1秒間に表示する文字数（大きいほど速い）。"));
            Set(cfg, "Type",         EnumVal("Slider"));
            Set(cfg, "DefaultValue", 20f);
            Set(cfg, "Min",          5f);
            Set(cfg, "Max",          60f);
            Set(cfg, "Step",         5f);
            Set(cfg, "Format",       "F0");
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.TypewriterCps = Convert.ToSingle(v)));
        }));

        // Icon toggles invalidate the subtitle UI and reapply icon visibility together, so the
        // next bubble and the standing icon agree.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "show_icon");
            Set(cfg, "Label",        "Show Icon");
            Set(cfg, "Labels",       L("Show Icon", "显示图标", "아이콘 표시", "アイコン表示"));
            Set(cfg, "Description",  "Show the character icon alongside subtitles.");
            Set(cfg, "Descriptions", D("Show the character icon alongside subtitles.", "在字幕旁显示角色图标。", "자막 옆에 캐릭터 아이콘을 표시합니다.", "字幕の横にキャラクターアイコンを表示します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", true);
            Set(cfg, "OnChanged",    new Action<object>(v => {
                VoicePlayer.ShowIcon = Convert.ToBoolean(v);
                VoicePlayer.InvalidateSubtitleUI();
                VoicePlayer.ApplyIconVisibility();
            }));
        }));

        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "use_vanilla_icon");
            Set(cfg, "Label",        "Use Game Icon");
            Set(cfg, "Labels",       L("Use Game Icon", "使用游戏图标", "게임 아이콘 사용", "ゲーム付属アイコン"));
            Set(cfg, "Description",  "Use the game's built-in character portrait instead of the icon_path specified in voicepack.json. Per-category icons (icon.png inside each voice folder) still take priority over this.");
            Set(cfg, "Descriptions", D("Use the game's built-in character portrait instead of the icon_path specified in voicepack.json. Per-category icons (icon.png inside each voice folder) still take priority over this.", "使用游戏内置角色立绘，而非 voicepack.json 中的 icon_path。各类别图标（音声文件夹中的 icon.png）仍优先于此设置。", "voicepack.json의 icon_path 대신 게임 내장 캐릭터 이미지를 사용합니다. 각 카테고리 아이콘 (음성 폴더 내 icon.png)은 이 설정보다 우선합니다.", "voicepack.json の icon_path の代わりにゲーム付属のキャラクターアイコンを使用します。各カテゴリフォルダ内の icon.png はこの設定より優先されます。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", false);
            Set(cfg, "OnChanged",    new Action<object>(v => {
                VoicePlayer.UseVanillaIcon = Convert.ToBoolean(v);
                VoicePlayer.InvalidateSubtitleUI();
                VoicePlayer.ApplyIconVisibility();
            }));
        }));

        // Only icon visibility is reapplied here; the subtitle UI is left as is.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "icon_always_visible");
            Set(cfg, "Label",        "Always Show Icon");
            Set(cfg, "Labels",       L("Always Show Icon", "常驻图标", "항상 아이콘 표시", "アイコン常時表示"));
            Set(cfg, "Description",  "Keep the character icon visible at all times during combat.");
            Set(cfg, "Descriptions", D("Keep the character icon visible at all times during combat.", "战斗中始终显示角色图标。", "전투 중 항상 캐릭터 아이콘을 표시합니다.", "戦闘中は常にキャラクターアイコンを表示します。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", false);
            Set(cfg, "OnChanged",    new Action<object>(v => {
                VoicePlayer.IconAlwaysVisible = Convert.ToBoolean(v);
                VoicePlayer.ApplyIconVisibility();
            }));
        }));

        // ---- Utility ----
        TryAddSeparator(list, "_sep_utility");
        TryAddHeader(list, "_hdr_utility",
            "Utility", "实用工具", "유틸리티", "ユーティリティ");

        // Plain flag with no refresh call; the new value is just stored in
        // VoicePlayer.DebugLogging.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "debug_logging");
            Set(cfg, "Label",        "Debug Logging");
            Set(cfg, "Labels",       L("Debug Logging", "调试日志", "디버그 로그", "デバッグログ"));
            Set(cfg, "Description",  "Write detailed voice playback info to godot.log. Disable in production to reduce log noise.");
            Set(cfg, "Descriptions", D("Write detailed voice playback info to godot.log. Disable in production to reduce log noise.", "将详细的语音播放信息写入 godot.log。正式发布时建议关闭以减少日志量。", "자세한 음성 재생 정보를 godot.log에 기록합니다. 배포 시에는 로그 노이즈 감소를 위해 비활성화하세요.", "詳細な音声再生ログを godot.log に出力します。配布時はオフにしてログのノイズを減らしてください。"));
            Set(cfg, "Type",         EnumVal("Toggle"));
            Set(cfg, "DefaultValue", false);
            Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.DebugLogging = Convert.ToBoolean(v)));
        }));

        // ---- Test Character ----
        {
            // The registry is read once while entries are built, so the dropdown options only
            // include packs registered by the first frame.
            var registeredPacks = VoicePackRegistry.All;
            // With no packs, a single "(none)" placeholder keeps the options array non-empty so
            // that packOptions[0] below cannot fail.
            string[] packOptions = registeredPacks.Count > 0
                ? registeredPacks.Select(p => p.CharacterId).ToArray()
                : new[] { "(none)" };
            // The first registered character id, or "(none)", becomes the default; selecting the
            // placeholder would set TestPackId to "(none)".
            string defaultPack = packOptions[0];

            list.Add(Entry(cfg => {
                Set(cfg, "Key",          "test_char");
                Set(cfg, "Label",        "Test Character");
                Set(cfg, "Labels",       L("Test Character", "测试角色", "테스트 캐릭터", "テストキャラ"));
                Set(cfg, "Description",  "Character voice pack to use for the test playback below.");
                Set(cfg, "Descriptions", D("Character voice pack to use for the test playback below.", "下方测试播放使用的角色语音包。", "아래 테스트 재생에 사용할 캐릭터 음성 팩.", "下のテスト再生で使用するキャラクターのボイスパック。"));
                Set(cfg, "Type",         EnumVal("Dropdown"));
                Set(cfg, "DefaultValue", defaultPack);
                Set(cfg, "Options",      packOptions);
                // A null selection is stored as an empty string, the same value Register uses as
                // its fallback.
                Set(cfg, "OnChanged",    new Action<object>(v => VoicePlayer.TestPackId = v?.ToString() ?? ""));
            }));
        }

        // Button entries carry no DefaultValue; their OnChanged is used as a click callback and
        // ignores its argument.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "test_voice");
            Set(cfg, "Label",        "Voice Test");
            Set(cfg, "Labels",       L("Voice Test", "语音测试", "음성 테스트", "ボイステスト"));
            Set(cfg, "Description",  "Play a random voice line to test volume and subtitle settings.");
            Set(cfg, "Descriptions", D("Play a random voice line to test volume and subtitle settings.", "播放随机语音以测试音量和字幕设置。", "볼륨 및 자막 설정 테스트용으로 음성을 재생합니다.", "音量と字幕設定のテスト再生。"));
            Set(cfg, "Type",         EnumVal("Button"));
            Set(cfg, "ButtonText",   "▶ Play");
            Set(cfg, "ButtonTexts",  L("▶ Play", "▶ 播放", "▶ 재생", "▶ 再生"));
            // Each press runs a fresh test playback through VoicePlayer.PlayTestVoice.
            Set(cfg, "OnChanged",    new Action<object>(_ => VoicePlayer.PlayTestVoice()));
        }));

        // Exports through VoicePlayer.ExportCharacterIds; any file writing happens in that method,
        // not in this bridge.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "export_char_ids");
            Set(cfg, "Label",        "Export Character IDs");
            Set(cfg, "Labels",       L("Export Character IDs", "导出角色 ID", "캐릭터 ID 내보내기", "キャラID書き出し"));
            Set(cfg, "Description",  "Write character_ids.json to the VoiceMod mod folder. Records character IDs registered via voicepack.json, character IDs detected in combat, and card IDs played per character. Useful when creating a new voicepack.json.");
            Set(cfg, "Descriptions", D("Write character_ids.json to the VoiceMod mod folder. Records character IDs registered via voicepack.json, character IDs detected in combat, and card IDs played per character. Useful when creating a new voicepack.json.", "将 character_ids.json 写入 VoiceMod 文件夹。记录通过 voicepack.json 注册的角色 ID、战斗中检测到的角色 ID 及各角色使用的卡牌 ID。", "VoiceMod 폴더에 character_ids.json을 저장합니다. voicepack.json으로 등록된 캐릭터 ID, 전투에서 감지된 캐릭터 ID, 캐릭터별 사용한 카드 ID를 기록합니다.", "voicemodフォルダに character_ids.json を書き出します。voicepack.json で登録されたキャラID・戦闘で検出されたキャラID・使用したカードIDを記録します。新しい voicepack.json 作成時に活用できます。"));
            Set(cfg, "Type",         EnumVal("Button"));
            Set(cfg, "ButtonText",   "📄 Export");
            Set(cfg, "ButtonTexts",  L("📄 Export", "📄 导出", "📄 내보내기", "📄 書き出し"));
            Set(cfg, "OnChanged",    new Action<object>(_ => VoicePlayer.ExportCharacterIds()));
        }));

        // ---- Voicepack Template ----
        TryAddSeparator(list, "_sep_template");
        TryAddHeader(list, "_hdr_template",
            "Voicepack Template", "语音包模板", "보이스팩 템플릿", "ひな型作成");

        // The button only triggers VoicePlayer.ExportVoicePackTemplate; detecting the character
        // and keeping existing files untouched is left to that method.
        list.Add(Entry(cfg => {
            Set(cfg, "Key",          "create_voicepack_template");
            Set(cfg, "Label",        "Create Template");
            Set(cfg, "Labels",       L("Create Template", "创建模板", "템플릿 생성", "ひな型を作成"));
            Set(cfg, "Description",  "Creates mods/{CharID}_voicepack/ for the current character. The character ID is auto-detected from the active run. voicepack.json and all category subfolders are generated. Existing files are not overwritten.");
            Set(cfg, "Descriptions", D("Creates mods/{CharID}_voicepack/ for the current character. The character ID is auto-detected from the active run. voicepack.json and all category subfolders are generated. Existing files are not overwritten.", "为当前角色创建 mods/{CharID}_voicepack/。角色 ID 自动从当前游戏中获取。生成 voicepack.json 及所有类别子文件夹。不会覆盖已有文件。", "현재 캐릭터의 mods/{CharID}_voicepack/ 을 생성합니다. 캐릭터 ID는 현재 진행 중인 런에서 자동으로 가져옵니다. voicepack.json 과 모든 카테고리 폴더 생성. 기존 파일은 덮어쓰지 않습니다.", "現在のキャラクターの mods/{CharID}_voicepack/ を作成します。キャラIDはアクティブなランから自動取得。voicepack.json と全カテゴリのサブフォルダを生成。既存ファイルは上書きしません。"));
            Set(cfg, "Type",         EnumVal("Button"));
            Set(cfg, "ButtonText",   "📁 Create");
            Set(cfg, "ButtonTexts",  L("📁 Create", "📁 创建", "📁 생성", "📁 作成"));
            Set(cfg, "OnChanged",    new Action<object>(_ => VoicePlayer.ExportVoicePackTemplate()));
        }));

        // ---- Create array ----
        var entries = Array.CreateInstance(_entryType!, list.Count);
        // The library expects an array of its own entry type, so the untyped list is copied
        // element by element into a typed array of the same length and order.
        for (int i = 0; i < list.Count; i++) entries.SetValue(list[i], i);
        return entries;
    }

    /// <summary>
    /// Creates an entry with the entry type's parameterless constructor and lets the caller fill
    /// its properties.
    /// </summary>
    private static object? Entry(Action<object> configure)
    {
        var obj = Activator.CreateInstance(_entryType!);
        // Runs all property assignments on the new instance; an exception here means the
        // half-built object is never returned or added.
        configure(obj!);
        return obj;
    }
    /// <summary>
    /// Looks up a public property by name and sets it; a property the entry type lacks is skipped
    /// silently, while a value of the wrong type makes SetValue throw.
    /// </summary>
    private static void Set(object obj, string name, object? value)
        => obj.GetType().GetProperty(name)?.SetValue(obj, value);

    /// <summary>
    /// Builds a per-language text map keyed "en", "zhs", "kor" and "jpn", which are separate from
    /// the subtitle codes "EN", "ZHS", "KO" and "JA" used elsewhere.
    /// </summary>
    private static Dictionary<string, string> L(string en, string zhs, string ko, string ja)
        => new() { ["en"]=en, ["zhs"]=zhs, ["kor"]=ko, ["jpn"]=ja };
    private static Dictionary<string, string> D(string en, string zhs, string ko, string ja)
        => new() { ["en"]=en, ["zhs"]=zhs, ["kor"]=ko, ["jpn"]=ja };
    /// <summary>
    /// Parses the case-sensitive member name into the library's enum and throws ArgumentException
    /// for unknown names, which the header, separator and TextInput paths rely on catching.
    /// </summary>
    private static object EnumVal(string name) => Enum.Parse(_configTypeEnum!, name);
}
