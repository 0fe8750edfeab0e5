/*
 * Plays voice lines from a character's voice pack folders and shows a matching subtitle, either in
 * a custom icon-and-bubble overlay or in the game's own combat speech bubble. Most public Play
 * methods check their toggles and a per-category timestamp, build a folder path under the pack's
 * voices directory and pass it to TryPlayFromFolder. That method rolls the chance, applies the
 * global cooldown, picks a random file other than the folder's last one, decodes it through a
 * path-keyed cache, plays it on one shared AudioStreamPlayer and calls ShowSubtitle. All state is
 * static and shared: timestamps, caches, generation counters that cancel stale timers, and
 * loaded-value markers that decide when a font, colour or icon must be reapplied. Export helpers
 * write ID lists, pack skeleton folders and subtitle key files to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Rooms;

namespace VoiceModFramework;

/// <summary>
/// ボイス再生と字幕表示を担当する。
/// </summary>
public static class VoicePlayer
{
    // Audio / Timing State
    private static AudioStreamPlayer? _player;
    /// <summary>
    /// Repeating timer created once alongside the player; it mirrors the scene tree's pause state
    /// onto the stream, because the player itself is set to process always.
    /// </summary>
    private static Timer? _pausePoller;
    /// <summary>
    /// Last pause state the poller saw, so the stream is only paused or resumed when the state
    /// actually changes.
    /// </summary>
    private static bool _wasPaused;
    private static readonly Random _rng = new();
    /// <summary>
    /// Decoded streams keyed by full file path, case-insensitive, so each file is read and decoded
    /// at most once until ClearVoiceCache.
    /// </summary>
    private static readonly Dictionary<string, AudioStream> _audioCache
        = new(StringComparer.OrdinalIgnoreCase);
    // フォルダパス → 最後に再生したファイルパス (連続重複防止)
    private static readonly Dictionary<string, string> _lastPlayedPerFolder
        = new(StringComparer.OrdinalIgnoreCase);

    // ── クールダウン (戦闘) ──────────────────────────────────────────────
    private static ulong CooldownMs => (ulong)(CategoryCooldownSec * 1000);
    /// <summary>
    /// Time of the last successful play in any category, in engine milliseconds; TryPlayFromFolder
    /// compares it with GlobalCooldownMs unless the caller bypasses the global cooldown.
    /// </summary>
    private static ulong _lastAnyMs;
    /// <summary>
    /// Each of these category timestamps starts at 0, so the first call in a category is never
    /// blocked; with the default 2 s, a second call within 2000 ms returns early.
    /// </summary>
    private static ulong _lastCardMs;
    private static ulong _lastDamageMs;
    private static ulong _lastDamagePartialMs;  // partial攻撃用クールダウン
    private static ulong _lastBlockMs;
    private static ulong _lastDebuffMs;
    private static ulong _lastDebuffApplyMs;
    private static ulong _lastBuffMs;
    private static ulong _lastCombatStartMs;
    private static ulong _lastVictoryMs;
    private static ulong _lastDefeatMs;
    private static ulong _lastStarGainMs;           // スター獲得専用クールダウン
    private static ulong _lastKillMs;               // キル専用クールダウン
    private static ulong _lastLowHpMs;              // 低HPクールダウン
    /// <summary>
    /// Stays true after one low-HP line has played, so the line plays once per low-HP stretch until
    /// ResetLowHpFlag clears it.
    /// </summary>
    private static bool _lowHpTriggered;                   // 低HP帯に入ったら true

    // ── クールダウン (非戦闘) ────────────────────────────────────────────
    private static ulong _lastPotionMs;             // ポーション使用
    private static ulong _lastCardUpgradeMs;        // カード強化
    private static ulong _lastShopBuyMs;            // ショップ購入

    // ── クールダウン (オーブ・召喚) ──────────────────────────────────────
    private static ulong _lastOrbChannelMs;         // オーブ生成クールダウン
    private static ulong _lastOrbEvokeMs;           // オーブ発動クールダウン
    private static ulong _lastSummonMs;             // 召喚クールダウン

    // ── アイドル ─────────────────────────────────────────────────────────
    private static int _idleTimerGen;                   // アイドルタイマー世代カウンター (古いタイマー無効化用)
    /// <summary>
    /// Reset by turn start, ResetIdleTimer and each idle line; PollIdle measures idle time from
    /// here.
    /// </summary>
    private static ulong _lastPlayerActionMs;       // 最後のプレイヤー行動 (idle リセット用)
    /// <summary>
    /// Checked inside the idle timer callback and by PlayIdleVoice, so an idle line already
    /// scheduled cannot play once the turn has ended.
    /// </summary>
    private static bool _isPlayerTurn;                  // プレイヤーターン中フラグ (非同期切替漏れ防止)

    /// <summary>
    /// Routes diagnostic messages through the game's warning log only when DebugLogging is on;
    /// failures elsewhere log unconditionally.
    /// </summary>
    private static void DebugLog(string msg)
    {
        if (DebugLogging)
            MegaCrit.Sts2.Core.Logging.Log.Warn(msg);
    }

    // Voice Playback Logic
    public static bool Enabled { get; set; } = true;
    public static float VolumeDb { get; set; } = 6f;

    /// <summary>ボイス発火確率 (0〜100%、デフォルト100%)。</summary>
    public static float VoiceChance { get; set; } = 100f;

    /// <summary>戦闘ボイス (カード再生・ダメージ・ブロック・状態異常付与・バフ/デバフ・ターン開始) の有効化。全体オン/オフ。</summary>
    public static bool EnableCombatVoice { get; set; } = true;

    /// <summary>非戦闘ボイスの有効化。</summary>
    public static bool EnableNonCombatVoice { get; set; } = true;

    /// <summary>報酬ボイス (カード/遺物報酬) の個別オン/オフ。</summary>
    public static bool EnableRewardVoice { get; set; } = true;

    /// <summary>
    /// Per-category switches; each is read together with EnableCombatVoice by its own Play method,
    /// so turning either one off silences that category.
    /// </summary>
    public static bool EnableCardVoice { get; set; } = true;   // カード使用
    public static bool EnableDamageVoice { get; set; } = true;   // ダメージを受けた
    public static bool EnableBlockVoice { get; set; } = true;    // ブロック(防護)した
    public static bool EnableBuffVoice { get; set; } = true;    // バフを得た
    public static bool EnableDebuffVoice { get; set; } = true;  // 状態異常を受けた
    public static bool EnableStarGainVoice { get; set; } = true;  // スターを得た
    public static bool EnableLowHpVoice { get; set; } = true;    // 低HP
    /// <summary>
    /// Held here as a setting; no method in this class reads it, so the caller deciding when to
    /// call PlayLowHpVoice is what applies it.
    /// </summary>
    public static float LowHpThreshold { get; set; } = 30f;
    public static bool EnableOrbChannelVoice { get; set; } = true;  // オーブ生成
    public static bool EnableOrbEvokeVoice { get; set; } = true;  // オーブ発動
    public static bool EnableSummonVoice { get; set; } = true;  // 召喚

    /// <summary>同一カテゴリ再生の最小間隔 (秒)。0 = 制限なし。</summary>
    public static float CategoryCooldownSec { get; set; } = 2.0f;

    /// <summary>任意カテゴリをまたいだ全体クールダウン (秒)。0 = 制限なし。</summary>
    public static float GlobalCooldownSec { get; set; } = 1.0f;

    public static bool SubtitleEnabled { get; set; } = true;
    public static string SubtitleColor { get; set; } = "#FFFFFF";
    public static string BubbleColor { get; set; } = "#0F0F14";
    /// <summary>吹き出しの背景色の不透明度 (0.0〜1.0)。</summary>
    public static float BubbleOpacity { get; set; } = 0.82f;
    public static bool DebugLogging { get; set; } = false;  // デバッグログ
    // idleボイスの有効化
    public static bool EnableIdleVoice { get; set; } = true;  // idleボイス有効
    /// <summary>
    /// Seconds of no recorded player action before PollIdle plays an idle line; 30 becomes a 30000
    /// ms comparison.
    /// </summary>
    public static float IdleTriggerSec { get; set; } = 30f; // idle判定秒数
    /// <summary>
    /// The subtitle overlay counts as usable only when all four core nodes exist and are not freed;
    /// the icon is left out, so a hidden icon does not force a rebuild.
    /// </summary>
    private static bool IsSubtitleUIValid()
    {
        // IsInstanceValid catches nodes freed with the scene, for example after
        // InvalidateSubtitleUI queues the canvas for deletion.
        return _canvas != null && GodotObject.IsInstanceValid(_canvas)
            && _subtitleRoot != null && GodotObject.IsInstanceValid(_subtitleRoot)
            && _bubbleRoot != null && GodotObject.IsInstanceValid(_bubbleRoot)
            && _subtitleLabel != null && GodotObject.IsInstanceValid(_subtitleLabel);
    }
    // ── 字幕 UI ────────────────────────────────────────────────────────────
    /// <summary>アイコンを常時表示するか (false の場合は音声再生中のみ表示)。</summary>
    public static bool IconAlwaysVisible { get; set; } = false;

    /// <summary>アイコンを表示するか。false にするとアイコンが完全に非表示になる。</summary>
    public static bool ShowIcon { get; set; } = true;

    /// <summary>iconファイルがないときにバニラキャラアイコンを使うか。</summary>
    public static bool UseVanillaIcon { get; set; } = false;

    // バニラアイコンテクスチャ
    private static Texture2D? _vanillaIconTexture = null;

    /// <summary>
    /// Stores the game's own character portrait for the vanilla-icon mode.
    /// </summary>
    public static void SetVanillaIconTexture(Texture2D texture)
    {
        _vanillaIconTexture = texture;
        // Clearing the marker makes the next icon update treat any path as new and reapply a
        // texture.
        _loadedIconPath = null; // 次回 TryLoadIcon で再読み込み
    }

    /// <summary>
    /// 吹き出しの表示位置。
    /// "左上" / "左下" / "右上" / "右下"
    /// </summary>
    public static string SubtitlePosition { get; set; } = "左上";

    /// <summary>
    /// 吹き出しのスケール。1.0 = 標準、1.5 = 50%大、0.7 = 30%小
    /// </summary>
    public static float SubtitleScale { get; set; } = 1.0f;

    /// <summary>
    /// 字幕表示言語。"JA" または "EN"。
    /// </summary>
    public static string SubtitleLanguage { get; set; } = "JA";

    /// <summary>
    /// Seconds a subtitle stays fully visible before the hide timer runs; also passed as the
    /// lifetime of the native speech bubble.
    /// </summary>
    public static double SubtitleDurationSec { get; set; } = 3.0;

    /// <summary>字幕フェードアウト時間 (秒)。0 = 即座に消える。</summary>
    public static float SubtitleFadeSec { get; set; } = 0.5f;

    /// <summary>吹き出しテキストを1文字ずつタイプ表示するか。</summary>
    public static bool TypewriterEnabled { get; set; } = false;

    /// <summary>タイプライター表示速度 (文字/秒)。</summary>
    public static float TypewriterCps { get; set; } = 20f;

    /// <summary>ロビー試聴用: 選択中のキャラID。非空なら ActivePack/RunPack より優先する。</summary>
    public static string TestPackId { get; set; } = "";

    /// <summary>戦闘中に使用しているボイスパック。</summary>
    public static VoicePackConfig? ActivePack { get; set; } = null;

    /// <summary>
    /// 現在のランで選択しているボイスパック。
    /// null = 未選択 (パック設定なし)。
    /// </summary>
    public static VoicePackConfig? RunPack { get; set; } = null;

    // ── 字幕言語リソース ─────────────────────────────────────────────────
    // パックの字幕フォルダにある subtitles_{lang}.json を使用する。
    private static string? UserTranslationPath(string lang)
    {
        // With no active pack there is no subtitle directory, so no file is looked up.
        string? dir = ActivePack?.SubtitleDir;
        // Language codes are lowered, so "JA" reads subtitles_ja.json in the pack's subtitle
        // folder.
        return dir == null ? null : Path.Combine(dir, $"subtitles_{lang.ToLower()}.json");
    }
    /// <summary>
    /// Key-to-text table for the currently loaded language and pack; LoadTranslations refills it
    /// when either changes.
    /// </summary>
    private static Dictionary<string, string> _translations = new();
    /// <summary>
    /// Language and pack directory that _translations was last loaded for; a mismatch with the
    /// current values triggers a reload.
    /// </summary>
    private static string? _loadedLanguage;
    private static string? _loadedPackDir;

    // ── 字幕レイアウト ─────────────────────────────────────────────────────
    // 表示位置は左上/左下/右上/右下。SubtitleScale の影響を受ける。
    private const int BaseFontSz = 14;
    /// <summary>
    /// Offsets in pixels used by ApplySubtitleTransform; the top margin and the deck margin are not
    /// scaled by SubtitleScale.
    /// </summary>
    private const float MarginTop = 180f; // 上部用 (エネルギー・マップ等の被り回避)
    private const float MarginEdge = 8f;    // 左右下端からの距離
    private const float MarginDeck = 108f;  // 山札/捨札アイコンの被り回避 (下部のみ)

    // ── 字幕 UI ノード ─────────────────────────────────────────────────────
    private static CanvasLayer? _canvas;
    /// <summary>
    /// Holds the icon and the bubble; this node is what ApplySubtitleTransform moves and what the
    /// icon-visibility settings show or hide.
    /// </summary>
    private static Control? _subtitleRoot;
    /// <summary>
    /// Holds only the bubble background and text, so the bubble can fade or hide while the icon
    /// stays up.
    /// </summary>
    private static Control? _bubbleRoot;
    private static RichTextLabel? _subtitleLabel;
    private static TextureRect? _iconRect;
    /// <summary>
    /// True from ShowSubtitle until the hide timer runs; ApplyIconVisibility leaves a showing
    /// bubble to that timer.
    /// </summary>
    private static bool _isSubtitleShowing;
    /// <summary>
    /// Incremented for each shown subtitle; a hide timer only acts if the counter still matches the
    /// value it captured, so an older line cannot hide a newer one early.
    /// </summary>
    private static int _subtitleGen;
    /// <summary>
    /// Kept so a new subtitle can stop a running fade and a running typewriter reveal before it
    /// starts its own.
    /// </summary>
    private static Tween? _fadeTween;
    private static Tween? _typewriterTween;

    // ── 動的アイコン・色 ──────────────────────────────────────────────────
    private static string? _loadedIconPath;
    /// <summary>
    /// When true ShowSubtitle hands the text to the game's combat speech bubble and never builds
    /// the overlay.
    /// </summary>
    public static bool UseNativeBubble { get; set; } = false;  // ゲーム標準の吹き出しを使う
    // ネイティブ吹き出しの表示対象。
    public static MegaCrit.Sts2.Core.Entities.Creatures.Creature? ActiveCreature { get; set; } = null;
    /// <summary>
    /// Colour passed to the native speech bubble; ActiveCreature above must be set for that bubble
    /// to show at all.
    /// </summary>
    public static MegaCrit.Sts2.Core.Nodes.Vfx.VfxColor ActiveVfxColor { get; set; } = MegaCrit.Sts2.Core.Nodes.Vfx.VfxColor.Orange;

    // 再生中のボイスがあるフォルダパス (アイコン切替の起点)
    private static string _lastVoiceFolderPath = "";

    /// <summary>
    /// Unscaled sizes in pixels; EnsureSubtitleUI and ApplySubtitleTransform multiply them by
    /// SubtitleScale.
    /// </summary>
    private const float IconSize = 52f;  // アイコンサイズ
    private const float BubbleW = 195f;  // 吹き出し幅
    private const float BubbleH = 48f;  // 吹き出し高さ

    /// <summary>
    /// Left offset of the bubble: past the icon plus a 10 px gap when the icon is shown, otherwise
    /// 0; at scale 1 this is 52 + 10 = 62.
    /// </summary>
    static float BubbleX_s(float s) => ShowIcon ? IconSize * s + 10f : 0f;
    /// <summary>
    /// Full overlay width; at scale 1 with an icon, 62 + 195 = 257, which ApplySubtitleTransform
    /// uses to keep right-side placement on screen.
    /// </summary>
    static float TotalW_s(float s) => BubbleX_s(s) + BubbleW * s;

    /// <summary>
    /// Seconds converted to milliseconds; the default 1.0 gives 1000 ms between any two
    /// non-bypassed plays.
    /// </summary>
    private static ulong GlobalCooldownMs => (ulong)(GlobalCooldownSec * 1000);

    /// <summary>
    /// Card lines roll VoiceChance here, once per played card, and then pass bypassChance to every
    /// folder attempt so the fallbacks are not rolled again.
    /// </summary>
    public static void PlayCardVoice(string cardId, bool usedStars)
    {
        if (!EnableCombatVoice || !EnableCardVoice || ActivePack == null) return;
        // Early exit while the card category is cooling down; the card timestamp below is the only
        // per-category timer involved.
        if (Godot.Time.GetTicksMsec() - _lastCardMs < CooldownMs) return;   // TryPlayFromFolder 内でも確認

        // With VoiceChance 30, a roll of NextDouble * 100 in [30, 100) fails, so about 70% of
        // cards stay silent.
        if (VoiceChance < 100f && (float)_rng.NextDouble() * 100f >= VoiceChance)
        {
            // A failed roll still starts the card cooldown, so rapid plays do not each get a fresh
            // chance.
            _lastCardMs = Godot.Time.GetTicksMsec();             // 確率失敗でもCDをリセットして再試行を防ぐ
            return;
        }

        string dir = ActivePack.VoicesDir;
        // 優先順位:
        //   1. card_<カードID>  カード固有ボイス (card_strike/, card_defend/ など)
        //   2. card_star        スター使用時専用フォルダ (存在する場合)
        //   3. card             汎用ボイス
        bool played = TryPlayFromFolder(Path.Combine(dir, $"card_{cardId}"), bypassChance: true);
        // The star folder is only tried when no card-specific line played and the card used stars.
        if (!played && usedStars)
            played = TryPlayFromFolder(Path.Combine(dir, "card_star"), bypassChance: true);
        // The result of the last fallback is not needed, since the timestamp below is set either
        // way.
        if (!played)
            TryPlayFromFolder(Path.Combine(dir, "card"), bypassChance: true);

        // The cooldown starts even if no folder had files or the global cooldown blocked the play.
        _lastCardMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// The simple combat categories follow the same shape: toggles and pack check, category
    /// cooldown, one folder, then the timestamp set whether or not a line played.
    /// </summary>
    public static void PlayDamageVoice()
    {
        if (!EnableCombatVoice || !EnableDamageVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastDamageMs < CooldownMs) return;
        // Chance and global cooldown both apply here because neither bypass flag is passed.
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "damage"));
        _lastDamageMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// 守りを残した被弾ボイス。
    /// ブロック残しの被弾で優先再生。フォルダ未存在なら再生なし。
    /// </summary>
    public static void PlayDamagePartialVoice()
    {
        // This category shares EnableDamageVoice with plain damage, but has its own timestamp so
        // the two can play close together.
        if (!EnableCombatVoice || !EnableDamageVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastDamagePartialMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "damage_partial"));
        _lastDamagePartialMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// Same gate, cooldown and timestamp pattern as damage, for the block folder.
    /// </summary>
    public static void PlayBlockVoice()
    {
        if (!EnableCombatVoice || !EnableBlockVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastBlockMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "block"));
        _lastBlockMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// 状態異常を受けた (デバフが付与された) とき。debuff/ フォルダをランダム再生する。
    /// </summary>
    public static void PlayDebuffVoice()
    {
        // Uses the same EnableDebuffVoice switch as PlayDebuffApplyVoice, with a separate
        // timestamp.
        if (!EnableCombatVoice || !EnableDebuffVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastDebuffMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "debuff"));
        _lastDebuffMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// 自分についているバフが増えたとき。
    /// buff/ フォルダの音声をランダム再生する。
    /// </summary>
    public static void PlayBuffVoice()
    {
        // Same pattern for the buff folder.
        if (!EnableCombatVoice || !EnableBuffVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastBuffMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "buff"));
        _lastBuffMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// 状態異常を付与した (カードで相手にデバフを与えた) とき。debuff_apply/ フォルダをランダム再生する。
    /// </summary>
    public static void PlayDebuffApplyVoice()
    {
        // Same pattern for the debuff_apply folder, gated by EnableDebuffVoice.
        if (!EnableCombatVoice || !EnableDebuffVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastDebuffApplyMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "debuff_apply"));
        _lastDebuffApplyMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// Combat start lines ignore chance and the global cooldown, so they play even right after
    /// another line.
    /// </summary>
    public static void PlayCombatStartVoice(RoomType roomType = RoomType.Monster)
    {
        // No category switch here; only EnableCombatVoice and an active pack gate the start line.
        if (!EnableCombatVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastCombatStartMs < CooldownMs) return;

        // RoomType.Boss reads boss_start, Elite reads elite_start, and every other room type,
        // including the default Monster, reads normal_start.
        string voicesDir = ActivePack.VoicesDir;
        // ボス/エリート/通常でフォルダを切り替え、fallback として combat_start を使う。
        bool played = roomType switch
        {
            RoomType.Boss => TryPlayFromFolder(Path.Combine(voicesDir, "boss_start"), bypassGlobalCooldown: true, bypassChance: true),
            RoomType.Elite => TryPlayFromFolder(Path.Combine(voicesDir, "elite_start"), bypassGlobalCooldown: true, bypassChance: true),
            _ => TryPlayFromFolder(Path.Combine(voicesDir, "normal_start"), bypassGlobalCooldown: true, bypassChance: true),
        };
        // The shared combat_start folder is the fallback when the room-specific folder is missing,
        // empty or fails to decode.
        if (!played)
            TryPlayFromFolder(Path.Combine(voicesDir, "combat_start"), bypassGlobalCooldown: true, bypassChance: true);

        // Set even when nothing played, so a repeated start event within the cooldown stays
        // silent.
        _lastCombatStartMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>戦闘終了時。boss_victory / elite_victory / normal_victory からランダム再生し、なければ victory にフォールバックする。</summary>
    public static void PlayVictoryVoice(RoomType roomType = RoomType.Monster)
    {
        // Victory follows the same room-type switch as combat start, with victory as the fallback
        // folder.
        if (!EnableCombatVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastVictoryMs < CooldownMs) return;

        string voicesDir = ActivePack.VoicesDir;
        // ボス/エリート/通常でフォルダを切り替え、fallback として victory を使う。
        bool played = roomType switch
        {
            RoomType.Boss => TryPlayFromFolder(Path.Combine(voicesDir, "boss_victory"), bypassGlobalCooldown: true, bypassChance: true),
            RoomType.Elite => TryPlayFromFolder(Path.Combine(voicesDir, "elite_victory"), bypassGlobalCooldown: true, bypassChance: true),
            _ => TryPlayFromFolder(Path.Combine(voicesDir, "normal_victory"), bypassGlobalCooldown: true, bypassChance: true),
        };
        if (!played)
            TryPlayFromFolder(Path.Combine(voicesDir, "victory"), bypassGlobalCooldown: true, bypassChance: true);

        _lastVictoryMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>ゲームオーバー発生時。確率をバイパスして defeat/ から再生する。</summary>
    public static void PlayDefeatVoice()
    {
        // Defeat has no category switch; it plays from defeat with both bypasses whenever combat
        // voice is on and a pack is active.
        if (!EnableCombatVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastDefeatMs < CooldownMs) return;

        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "defeat"), bypassGlobalCooldown: true, bypassChance: true);

        _lastDefeatMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>報酬ボイスの再生。報酬タイプに応じたフォルダ (card_reward / relic_get) から再生する。</summary>
    public static void PlayRewardVoice(MegaCrit.Sts2.Core.Rewards.Reward reward)
    {
        // Reward lines read RunPack rather than ActivePack and are not gated by EnableCombatVoice
        // or EnableNonCombatVoice; Enabled is still checked inside TryPlayFromFolder.
        if (!EnableRewardVoice) return;
        VoicePackConfig? pack = RunPack;
        if (pack == null) return;

        // Card and special card rewards share card_reward, relic rewards use relic_get, and any
        // other reward type plays nothing.
        string? category = reward switch
        {
            MegaCrit.Sts2.Core.Rewards.CardReward => "card_reward",
            MegaCrit.Sts2.Core.Rewards.SpecialCardReward => "card_reward",
            MegaCrit.Sts2.Core.Rewards.RelicReward => "relic_get",
            _ => null
        };
        if (category == null) return;
        // No category cooldown is kept for rewards, so each reward call can play.
        TryPlayFromFolder(Path.Combine(pack.VoicesDir, category), bypassGlobalCooldown: true, bypassChance: true);
    }

    /// <summary>スター獲得時。独立したクールダウンを持つ。</summary>
    public static void PlayStarGainVoice()
    {
        // Same pattern for star_gain, with its own timestamp.
        if (!EnableCombatVoice || !EnableStarGainVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastStarGainMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "star_gain"));
        _lastStarGainMs = Godot.Time.GetTicksMsec();
    }

    // ── 低HPボイス ──────────────────────────────────────────────────
    /// <summary>
    /// 低HP通知。一度再生すると ResetLowHpFlag() が呼ばれるまで再生しない。
    /// </summary>
    public static void PlayLowHpVoice()
    {
        // Checks run cheapest first: switches, the once-per-stretch flag, then the cooldown.
        if (!EnableCombatVoice || !EnableLowHpVoice || ActivePack == null) return;
        if (_lowHpTriggered) return;
        if (Godot.Time.GetTicksMsec() - _lastLowHpMs < CooldownMs) return;
        // Chance is bypassed so the line is not lost to a roll; if the folder is missing or empty
        // the method returns before setting the flag, so a later call can still try.
        if (!TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "low_hp"), bypassChance: true)) return;
        _lastLowHpMs = Godot.Time.GetTicksMsec();
        // Only a successful play marks the stretch as handled.
        _lowHpTriggered = true;
    }

    /// <summary>戦闘開始時に呼び出して低HPフラグをリセット。</summary>
    public static void ResetLowHpFlag() => _lowHpTriggered = false;

    // ── キルボイス ──────────────────────────────────────────────────
    /// <summary>
    /// キル通知。
    /// フォルダ未存在なら再生なし。「よくやった」「見事じゃ」などのボイス用。
    /// </summary>
    public static void PlayKillVoice()
    {
        // Kill lines bypass the chance roll but still respect the global cooldown.
        if (!EnableCombatVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastKillMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "kill"), bypassChance: true);
        _lastKillMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// ポーション使用時。potion_use/ からランダム再生する。
    /// </summary>
    public static void PlayPotionVoice()
    {
        // Potion lines are gated only by Enabled and a pack, not by the combat or non-combat
        // switches, so they can play in and out of combat.
        if (!Enabled) return;
        // ActivePack wins over RunPack here, the opposite order from the upgrade and shop methods
        // below.
        VoicePackConfig? pack = ActivePack ?? RunPack;
        if (pack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastPotionMs < CooldownMs) return;
        // Chance and global cooldown both apply to potion lines.
        TryPlayFromFolder(Path.Combine(pack.VoicesDir, "potion_use"));
        _lastPotionMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// カード強化時。
    /// RunPack (なければ ActivePack) の card_upgrade/ からランダム再生する。
    /// </summary>
    public static void PlayCardUpgradeVoice()
    {
        // Upgrade and shop lines are non-combat lines: Enabled and EnableNonCombatVoice gate them,
        // and RunPack is preferred over ActivePack.
        if (!Enabled || !EnableNonCombatVoice) return;
        VoicePackConfig? pack = RunPack ?? ActivePack;
        if (pack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastCardUpgradeMs < CooldownMs) return;
        // Both bypasses are passed, so only the category cooldown limits these lines.
        TryPlayFromFolder(Path.Combine(pack.VoicesDir, "card_upgrade"), bypassGlobalCooldown: true, bypassChance: true);
        _lastCardUpgradeMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>
    /// ショップ購入時。
    /// RunPack (なければ ActivePack) の shop_buy/ から再生する。
    /// </summary>
    public static void PlayShopBuyVoice()
    {
        // Same rules as the upgrade voice, reading shop_buy.
        if (!Enabled || !EnableNonCombatVoice) return;
        VoicePackConfig? pack = RunPack ?? ActivePack;
        if (pack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastShopBuyMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(pack.VoicesDir, "shop_buy"), bypassGlobalCooldown: true, bypassChance: true);
        _lastShopBuyMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>オーブ生成時。orb_channel/ フォルダから再生する。</summary>
    public static void PlayOrbChannelVoice()
    {
        // Orb and summon lines follow the simple combat pattern with their own switches and
        // timestamps.
        if (!EnableCombatVoice || !EnableOrbChannelVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastOrbChannelMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "orb_channel"));
        _lastOrbChannelMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>オーブ発動時。orb_evoke/ フォルダから再生する。</summary>
    public static void PlayOrbEvokeVoice()
    {
        // Same pattern for orb_evoke.
        if (!EnableCombatVoice || !EnableOrbEvokeVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastOrbEvokeMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "orb_evoke"));
        _lastOrbEvokeMs = Godot.Time.GetTicksMsec();
    }

    /// <summary>召喚時。summon/ フォルダから再生する。</summary>
    public static void PlaySummonVoice()
    {
        // Same pattern for summon.
        if (!EnableCombatVoice || !EnableSummonVoice || ActivePack == null) return;
        if (Godot.Time.GetTicksMsec() - _lastSummonMs < CooldownMs) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "summon"));
        _lastSummonMs = Godot.Time.GetTicksMsec();
    }

    // ── ロビーボイス ──────────────────────────────────────────────────
    /// <summary>
    /// キャラ選択ボイスを強制再生。
    /// ボイス発火確率・全体クールダウンをバイパスする。
    /// </summary>
    public static void PlayCharSelectVoice(VoicePackConfig pack)
    {
        // No cooldown is kept, so every call from the character screen can play; the pack is
        // passed in rather than taken from the run.
        if (!Enabled || !EnableNonCombatVoice) return;
        TryPlayFromFolder(Path.Combine(pack.VoicesDir, "char_select"), bypassGlobalCooldown: true, bypassChance: true);
    }

    // ── Idle ボイス ─────────────────────────────────────────────────
    /// <summary>
    /// idle タイマー発火時の実際の再生処理。
    /// プレイヤーターン外では再生しない。
    /// </summary>
    public static void PlayIdleVoice()
    {
        // All four conditions are checked again here because the timer callback and any direct
        // caller can reach this after the turn has ended.
        if (!EnableCombatVoice || !EnableIdleVoice || ActivePack == null || !_isPlayerTurn) return;
        TryPlayFromFolder(Path.Combine(ActivePack.VoicesDir, "idle"), bypassGlobalCooldown: true, bypassChance: true);
    }

    /// <summary>プレイヤーターン開始時に呼び出す。</summary>
    public static void OnPlayerTurnStart()
    {
        // The turn flag is set before the timer starts, since every timer tick and PlayIdleVoice
        // require it.
        _isPlayerTurn = true;
        // Idle time counts from the start of the turn, so a line cannot fire on the first tick.
        _lastPlayerActionMs = Godot.Time.GetTicksMsec();
        StartIdleTimer();
    }

    /// <summary>プレイヤーターン終了時に呼び出す。idle タイマーを無効化する。</summary>
    public static void OnPlayerTurnEnd()
    {
        // Clearing the flag and bumping the generation together stop the current polling chain at
        // its next tick.
        _isPlayerTurn = false;
        // Any timer callback still pending holds the old generation and returns without
        // rescheduling, which ends its loop.
        _idleTimerGen++;
    }

    /// <summary>プレイヤー行動時に呼び出してidle タイマーをリセット。</summary>
    public static void ResetIdleTimer() => _lastPlayerActionMs = Godot.Time.GetTicksMsec();

    /// <summary>idle タイマー停止。</summary>
    public static void StopIdleTimer()
    {
        // Same two steps as OnPlayerTurnEnd, for callers outside the turn flow.
        _isPlayerTurn = false;
        _idleTimerGen++;
    }

    /// <summary>
    /// Starts a fresh polling chain; the new generation makes any older chain stop at its next
    /// tick, so at most one chain keeps running.
    /// </summary>
    private static void StartIdleTimer()
    {
        // With either switch off no chain starts at all; turning them on mid-turn takes effect at
        // the next turn start.
        if (!EnableIdleVoice || !EnableCombatVoice) return;

        // Pre-incremented so this chain's value differs from every earlier one.
        int gen = ++_idleTimerGen;
        PollIdle(gen);
    }

    /// <summary>
    /// Each tick schedules the next one, forming a one-second loop that lasts until the generation
    /// changes or the turn flag clears.
    /// </summary>
    private static void PollIdle(int gen)
    {
        // Without a scene tree no timer can be created and the loop does not start.
        if (Engine.GetMainLoop() is not SceneTree tree) return;
        // Polls once per second, so an idle line can fire up to about one second after
        // IdleTriggerSec has passed. The timer does not process while the tree is paused, so it
        // follows the tree's own pause handling.
        SceneTreeTimer timer = tree.CreateTimer(1.0, processAlways: false);
        // The callback captures gen, so it compares against the value current when this chain
        // started.
        timer.Timeout += delegate
        {
            if (_idleTimerGen != gen) return;
            if (!_isPlayerTurn) return;
            // With IdleTriggerSec 30 and the last action at tick 10000, a tick at 40000 or later
            // plays a line.
            if (ActivePack != null && EnableCombatVoice && EnableIdleVoice
                && Godot.Time.GetTicksMsec() - _lastPlayerActionMs
                    >= (ulong)(IdleTriggerSec * 1000))
            {
                // PlayIdleVoice checks the turn flag and pack again and passes both bypasses, so
                // the line does not compete with the chance roll or the global cooldown.
                PlayIdleVoice();
                // Resetting the action time spaces idle lines at least IdleTriggerSec apart even
                // if the player stays idle.
                _lastPlayerActionMs = Godot.Time.GetTicksMsec();
            }
            // Rescheduled whether or not a line played, so waiting continues through the rest of
            // the turn.
            PollIdle(gen);
        };
    }

    /// <summary>
    /// 戦闘外から手動でボイスを再生する。
    /// TestPackId → ActivePack → 登録パックの先頭 の順でパックを決定し、
    /// card → combat_start の順でフォルダを探し、どちらかが見つかった時点で再生する。
    /// </summary>
    public static void PlayTestVoice()
    {
        // TestPackId is used first; if it names no registered pack the lookup result is null and
        // the fallbacks below apply.
        VoicePackConfig? pack = null;
        if (!string.IsNullOrEmpty(TestPackId))
            pack = VoicePackRegistry.GetByCharacterId(TestPackId);
        // The first entry of VoicePackRegistry.All is the last resort when no test or active pack
        // is set.
        pack ??= ActivePack ?? VoicePackRegistry.All.FirstOrDefault();
        if (pack == null) return;

        string dir = pack.VoicesDir;

        // Both bypasses are passed, so a test line plays on demand regardless of chance and recent
        // plays.
        if (!TryPlayFromFolder(Path.Combine(dir, "card"), bypassGlobalCooldown: true, bypassChance: true))
            TryPlayFromFolder(Path.Combine(dir, "combat_start"), bypassGlobalCooldown: true, bypassChance: true);
    }

    /// <summary>
    /// Central play path: returns true only when a file was decoded and started, which callers use
    /// to decide on a fallback folder.
    /// </summary>
    private static bool TryPlayFromFolder(string folderPath, bool bypassGlobalCooldown = false, bool bypassChance = false)
    {
        // The master switch is checked here, so every Play method respects it even when it does
        // not check Enabled itself.
        if (!Enabled) return false;

        // 発生確率チェック
        if (!bypassChance && VoiceChance < 100f)
        {
            // The chance roll happens before any disk access, so a failed roll costs no directory
            // listing.
            if ((float)_rng.NextDouble() * 100f >= VoiceChance) return false;
        }

        // A missing folder is a normal case; it lets callers fall through to a more general
        // category.
        if (!Directory.Exists(folderPath)) return false;

        // Only files ending in .ogg or .mp3, in any letter case, are candidates; other files such
        // as icon images in the folder are ignored.
        var files = Directory.GetFiles(folderPath)
            .Where(f => f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // An existing but empty folder counts as not played, so fallbacks still run.
        if (files.Count == 0) return false;

        // The global cooldown is checked after the folder checks, so a missing folder returns
        // false the same way whether or not the cooldown is active.
        ulong now = Godot.Time.GetTicksMsec();

        // グローバルクールダウン
        if (!bypassGlobalCooldown && now - _lastAnyMs < GlobalCooldownMs) return false;

        // 同じフォルダで前回と異なるファイルをランダム選択
        _lastPlayedPerFolder.TryGetValue(folderPath, out string? lastPlayed);
        // With files a, b and c and b played last, the pool is a and c; with a single file the
        // pool is that file, so the only line can repeat.
        var pool = (files.Count > 1 && lastPlayed != null)
            ? files.Where(f => !f.Equals(lastPlayed, StringComparison.OrdinalIgnoreCase)).ToList()
            : files;
        // Random.Next(count) returns an index from 0 to count - 1, so every pool entry can be
        // chosen.
        string fullPath = pool[_rng.Next(pool.Count)];

        // Recorded before decoding, so a file that fails to decode still counts as this folder's
        // last pick.
        _lastPlayedPerFolder[folderPath] = fullPath;

        // A decode failure returns false and skips the subtitle, letting callers try a fallback
        // folder.
        AudioStream? stream = GetOrLoadStream(fullPath);
        if (stream == null) return false;

        // One shared player means a new line replaces whatever line is still playing.
        AudioStreamPlayer player = GetOrCreatePlayer();
        // VolumeDb is reapplied on every play, so a changed setting takes effect on the next line.
        player.VolumeDb = VolumeDb;
        player.Stream = stream;
        player.Play(0.0f);

        // The global timestamp is taken after the play starts, so the global cooldown counts from
        // actual playback.
        _lastAnyMs = Godot.Time.GetTicksMsec();
        DebugLog($"[VoiceModFramework] Playing: {fullPath}");
        // The folder is stored before ShowSubtitle runs, because the subtitle code uses it to pick
        // a folder-specific icon.
        _lastVoiceFolderPath = folderPath;
        // Only the file name is passed, since the subtitle key comes from the name alone.
        ShowSubtitle(Path.GetFileName(fullPath));
        return true;
    }

    // ── キャッシュ ────────────────────────────────────────────────────────
    private static AudioStream? GetOrLoadStream(string fullPath)
    {
        // A cache hit skips disk access entirely.
        if (_audioCache.TryGetValue(fullPath, out AudioStream? cached)) return cached;
        try
        {
            byte[] bytes = File.ReadAllBytes(fullPath);
            // The decoder is chosen by extension: .mp3 in any case uses the MP3 loader, anything
            // else the Ogg Vorbis loader.
            AudioStream? stream = fullPath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                ? AudioStreamMP3.LoadFromBuffer(bytes)
                : AudioStreamOggVorbis.LoadFromBuffer(bytes);
            // Only successful decodes are cached, so a file that fails is read and decoded again
            // on each attempt.
            if (stream != null)
                _audioCache[fullPath] = stream;
            else
                MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] Failed to decode: {fullPath}");
            return stream;
        }
        catch (Exception ex)
        {
            // Read errors such as a missing or locked file are logged and reported as null, which
            // TryPlayFromFolder treats as not played.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] Failed to read audio: {fullPath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>パックの voices/ 以下の音声を事前に読み込んでキャッシュする。</summary>
    public static void PreloadVoicePack(VoicePackConfig pack)
    {
        // Only the immediate subfolders of voices are scanned; files directly in voices or in
        // deeper folders are not preloaded.
        if (!Directory.Exists(pack.VoicesDir)) return;
        int count = 0;
        foreach (string subDir in Directory.GetDirectories(pack.VoicesDir))
        {
            foreach (string file in Directory.GetFiles(subDir))
            {
                // The same .ogg and .mp3 filter as playback, so every file preloaded here is one
                // playback could pick.
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".ogg" && ext != ".mp3") continue;
                // The count includes only files newly decoded here, not ones already cached or
                // ones that failed.
                if (!_audioCache.ContainsKey(file) && GetOrLoadStream(file) != null)
                    count++;
            }
        }
        if (count > 0)
            DebugLog($"[VoiceModFramework] Preloaded {count} audio file(s) for {pack.CharacterId}");
    }

    /// <summary>
    /// Only decoded streams are dropped; the per-folder last-played record is kept, so repeat
    /// avoidance still holds.
    /// </summary>
    public static void ClearVoiceCache() => _audioCache.Clear();

    /// <summary>
    /// The bypass flag maps to the global cooldown only; the chance roll always applies and no
    /// category cooldown is kept.
    /// </summary>
    internal static bool PlayCustomCategory(string folderPath, bool bypassCooldown = false)
        => TryPlayFromFolder(folderPath, bypassCooldown, false);

    /// <summary>部屋進入時 (休憩所・ショップ・宝箱・イベント等)。category フォルダから再生する。</summary>
    public static void PlayRoomEnterVoice(VoicePackConfig pack, string category)
    {
        // Room entry lines use the given pack and category folder with both bypasses, so they are
        // limited only by the two switches.
        if (!Enabled || !EnableNonCombatVoice) return;
        TryPlayFromFolder(Path.Combine(pack.VoicesDir, category), bypassGlobalCooldown: true, bypassChance: true);
    }

    /// <summary>
    /// Reuses the player until it has been freed, then builds a new one.
    /// </summary>
    private static AudioStreamPlayer GetOrCreatePlayer()
    {
        // IsInstanceValid also catches a player freed together with the scene tree root's
        // children.
        if (_player != null && GodotObject.IsInstanceValid(_player)) return _player;
        SceneTree? tree = Engine.GetMainLoop() as SceneTree;
        _player = new AudioStreamPlayer();
        // Always processing lets the player keep working while the game is paused; the pause
        // poller decides when the stream actually pauses.
        _player.ProcessMode = Node.ProcessModeEnum.Always;
        // With no scene tree the player is created but not added, and the poller is not created.
        tree?.Root.AddChild(_player);
        // Called on every rebuild so a freed poller is replaced too.
        EnsurePausePoller(tree);
        return _player;
    }

    // ゲームの一時停止に合わせてボイス再生も一時停止する
    private static void EnsurePausePoller(SceneTree? tree)
    {
        // The poller is created once and reused while valid.
        if (_pausePoller != null && GodotObject.IsInstanceValid(_pausePoller)) return;
        if (tree == null) return;
        _pausePoller = new Timer();
        // It must keep running while the tree is paused, otherwise it could never notice the
        // pause.
        _pausePoller.ProcessMode = Node.ProcessModeEnum.Always;
        // 0.05 seconds between checks, so pausing or resuming reaches the voice within about 50
        // ms.
        _pausePoller.WaitTime = 0.05f;
        _pausePoller.Autostart = true;
        _pausePoller.Timeout += OnPausePoll;
        tree.Root.AddChild(_pausePoller);
        // Starts from the current pause state, so a poller created during a pause does not react
        // until the state changes.
        _wasPaused = tree.Paused;
    }

    /// <summary>
    /// Mirrors tree pause onto StreamPaused only on a state change, so a line resumes from where it
    /// stopped when the game unpauses.
    /// </summary>
    private static void OnPausePoll()
    {
        if (Engine.GetMainLoop() is not SceneTree tree) return;
        bool paused = tree.Paused;
        // No change since the last tick means nothing to do.
        if (paused == _wasPaused) return;
        _wasPaused = paused;
        // A freed player is skipped; the new state is still recorded so the next change is seen.
        if (_player != null && GodotObject.IsInstanceValid(_player))
            _player.StreamPaused = paused;
    }

    // ── 字幕 ―――――――――――――――――――――――――――――――――――――――――――――――――――――
    //
    // ファイル名から拡張子・末尾番号を除いたキー (例: "victory", "combat_start") を
    // パックの subtitles_{lang}.json で字幕に変換して表示する。
    // 未収録のキーはそのまま表示する。
    private static string Translate(string text)
    {
        // Reloads only when the language or active pack changed since the last call.
        LoadTranslations();
        // Keys with no entry or an empty value fall back to the key itself, so a pack without a
        // subtitles file still shows text.
        return _translations.TryGetValue(text, out string? result) && !string.IsNullOrEmpty(result) ? result : text;
    }

    /// <summary>
    /// 登録済みパックのキャラ ID と、戦闘で検出したキャラ ID・カード ID を character_ids.json に書き出す。
    /// パック作成時に「どんな ID があるか」すぐ分かるようにするための補助機能。
    /// </summary>
    public static string ExportCharacterIds()
    {
        // Any failure is logged and turned into an empty return value instead of an exception.
        try
        {
            // The file goes next to this mod's assembly; if the directory cannot be found, the
            // current directory is used.
            string outPath = Path.Combine(
                Path.GetDirectoryName(typeof(VoicePlayer).Assembly.Location) ?? ".",
                "character_ids.json");

            // Ordinal sort of registered pack IDs so the file is stable from run to run.
            var characters = VoicePackRegistry.All
                .Select(p => p.CharacterId)
                .OrderBy(id => id)
                .ToList();

            // Characters and cards are read from VoicePatch's detection sets as they stand at the
            // moment of export.
            var detectedCharacters = VoicePatch.DetectedCharacters
                .OrderBy(id => id)
                .ToList();

            // Case-insensitive sorted map, so card groups appear in a predictable order and keys
            // that differ only in case share one entry.
            var detectedCards = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in VoicePatch.DetectedCards)
                detectedCards[kvp.Key] = kvp.Value.OrderBy(id => id).ToList();

            // The note, the registered packs and both detected lists become the top-level
            // properties of the JSON object.
            var json = new Dictionary<string, object>
            {
                ["_note"] = "Character and card IDs for voicepack.json / card_{id} folders. Play cards in-game to populate 'detected_cards'.",
                ["registered_packs"] = characters,
                ["detected_in_combat"] = detectedCharacters,
                ["detected_cards"] = detectedCards,
            };

            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            // Overwrites any earlier export at the same path.
            File.WriteAllText(outPath, JsonSerializer.Serialize(json, opts), System.Text.Encoding.UTF8);

            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] Exported character_ids.json → {outPath}");
            // The path is returned so the caller can show where the file went.
            return outPath;
        }
        catch (Exception ex)
        {
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ExportCharacterIds: {ex.Message}");
            return "";
        }
    }

    // ── ひな型作成 ───────────────────────────────────────────────────

    /// <summary>
    /// 現在のランのキャラに合わせたボイスパックのひな型フォルダを mods/ 以下に生成する。
    /// フォルダ名: {CharacterId}_voicepack
    /// </summary>
    public static void ExportVoicePackTemplate()
    {
        // The character is taken from the run pack, then the active pack, then the last character
        // VoicePatch detected.
        try
        {
            // 現在のキャラ ID を確認
            string? charId = RunPack?.CharacterId ?? ActivePack?.CharacterId ?? VoicePatch.LastDetectedCharId;
            // With no character known there is nothing to name the folder after, so a message is
            // logged and nothing is created.
            if (string.IsNullOrEmpty(charId))
            {
                MegaCrit.Sts2.Core.Logging.Log.Warn("[VoiceModFramework] ひな型作成: キャラクターを検出できません。先にランを開始してください。");
                return;
            }

            // Upper-cased so the folder name and the JSON character_id match whatever case the
            // source ID used.
            string charIdUpper = charId.ToUpperInvariant();
            // Two directory levels up from the assembly, the mod's folder and then its parent;
            // that parent is where the skeleton folder is created.
            string? modsRoot = Path.GetDirectoryName(Path.GetDirectoryName(typeof(VoicePlayer).Assembly.Location));
            // GetDirectoryName returns null at a root, so a path with no parent stops here.
            if (modsRoot == null)
            {
                MegaCrit.Sts2.Core.Logging.Log.Warn("[VoiceModFramework] ひな型作成: mods フォルダを特定できませんでした。");
                return;
            }

            // For a character ID of "abc" this gives ABC_voicepack next to the mod's own folder.
            string templateDir = Path.Combine(modsRoot, $"{charIdUpper}_voicepack");
            string voicesDir = Path.Combine(templateDir, "voices");

            // フォルダを作成
            Directory.CreateDirectory(templateDir);
            // CreateDirectory succeeds on folders that already exist, so running the export again
            // only adds missing category folders.
            Directory.CreateDirectory(voicesDir);

            // カテゴリ分のフォルダを作成
            foreach (string cat in new[] { "char_select", "combat_start", "boss_start", "elite_start",
                 "victory", "boss_victory", "elite_victory", "defeat", "card", "damage", "damage_partial",
                 "block", "buff", "debuff", "debuff_apply", "star_gain", "kill",
                 "low_hp", "idle", "potion_use", "card_upgrade", "shop_buy", "rest_site", "shop", "treasure", "event",
                 "normal_start", "normal_victory", "card_star", "orb_channel", "orb_evoke", "summon", "card_reward", "relic_get", "room_enter" })
                Directory.CreateDirectory(Path.Combine(voicesDir, cat));

            // voicepack.json ひな型を書き出す
            string vpPath = Path.Combine(templateDir, "voicepack.json");
            // An existing voicepack.json is never overwritten, so edited pack settings survive a
            // re-run.
            if (!File.Exists(vpPath))
            {
                // A fixed two-property JSON text with the upper-cased ID and the voices folder
                // name.
                string json =
                    $"{{\n" +
                    $"  \"character_id\": \"{charIdUpper}\",\n" +
                    $"  \"voices_dir\": \"voices\"\n" +
                    $"}}";
                // Written with UTF-8 encoding.
                File.WriteAllText(vpPath, json, System.Text.Encoding.UTF8);
            }

            // Success is logged at warning level, so it shows even with DebugLogging off.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ひな型を作成しました: {templateDir}");
        }
        catch (Exception ex)
        {
            // Any IO error aborts the rest of the template and is logged.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ExportVoicePackTemplate: {ex.Message}");
        }
    }

    /// <summary>
    /// 登録済み全パックの voices/ サブフォルダ内ファイル名から字幕キーを抽出し、
    /// パックごとに subtitles_{lang}.json (ja / en / zhs / ko) のキー一覧を最新に更新する。
    /// </summary>
    public static void ExportSubtitleTemplate()
    {
        // Each pack is handled separately, so one failing pack does not stop the others.
        foreach (var pack in VoicePackRegistry.All)
        {
            // Packs without a voices folder or a subtitle folder setting are skipped.
            if (string.IsNullOrEmpty(pack.VoicesDir) || !Directory.Exists(pack.VoicesDir) || pack.SubtitleDir == null) continue;
            try
            {
                // Ordinal sorted set: duplicate keys from numbered variants collapse into one
                // entry.
                var keys = new SortedSet<string>(StringComparer.Ordinal);
                // Like preloading, only direct subfolders of voices are scanned.
                foreach (string subDir in Directory.GetDirectories(pack.VoicesDir))
                {
                    foreach (string file in Directory.GetFiles(subDir))
                    {
                        // The same .ogg and .mp3 filter as playback, so every key written has a
                        // file that can trigger it.
                        if (Path.GetExtension(file).ToLowerInvariant() is not ".ogg" and not ".mp3") continue;
                        string key = Path.GetFileNameWithoutExtension(file);
                        // Same stripping as ShowSubtitle, which must match for the keys to be
                        // found: "victory03" becomes "victory", and "combat start 2" loses "2" and
                        // then the trailing space.
                        key = System.Text.RegularExpressions.Regex.Replace(key, @"\d+$", "").TrimEnd();
                        // A name made only of digits strips to empty and is not written.
                        if (!string.IsNullOrEmpty(key)) keys.Add(key);
                    }
                }

                // Created before writing, since the subtitle folder may not exist yet.
                Directory.CreateDirectory(pack.SubtitleDir);
                // One file each for JA, EN, ZHS and KO, all with the same key set.
                foreach (string lang in new[] { "JA", "EN", "ZHS", "KO" })
                    ExportLanguageFile(pack, lang, keys);
            }
            catch (Exception ex)
            {
                MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ExportSubtitleTemplate ({pack.CharacterId}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 1パック・1言語分のエクスポート処理。
    /// 既存値は保持し、新規キーはキー自体を値として追加する。
    /// </summary>
    private static void ExportLanguageFile(VoicePackConfig pack, string lang, SortedSet<string> keys)
    {
        // Failures are logged per language, so one bad file leaves the others untouched.
        try
        {
            // Same lower-cased name that LoadTranslations reads, for example subtitles_zhs.json.
            string outPath = Path.Combine(pack.SubtitleDir, $"subtitles_{lang.ToLower()}.json");

            // 既存テーブルを保持し、新出キーのみ追加 (値はキー自体)
            var existing = new Dictionary<string, string>(StringComparer.Ordinal);
            // An existing file supplies the translations to carry over.
            if (File.Exists(outPath))
            {
                try
                {
                    // A file containing JSON null deserializes to null and is treated as empty.
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(outPath, System.Text.Encoding.UTF8));
                    if (loaded != null) foreach (var kvp in loaded) existing[kvp.Key] = kvp.Value;
                }
                catch (Exception ex)
                {
                    // A file that does not parse is left as it is, so its translations are not lost.
                    MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ExportLanguageFile {lang} ({pack.CharacterId}): kept {outPath}: {ex.Message}");
                    // Returning here skips the rewrite below for this language only.
                    return;
                }
            }

            // Only keys found in the voice files are written; an entry for a key with no matching
            // file is not carried over.
            var merged = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in keys)
                merged[key] = existing.TryGetValue(key, out string? v) ? v : key;

            // Indented with relaxed escaping so translations in any script stay readable and
            // editable.
            var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            // Overwrites the file with the merged, key-sorted table.
            File.WriteAllText(outPath, JsonSerializer.Serialize(merged, opts), System.Text.Encoding.UTF8);
            DebugLog($"[VoiceModFramework] Exported {lang} subtitles ({pack.CharacterId}, {merged.Count} entries) → {outPath}");
        }
        catch (Exception ex)
        {
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ExportLanguageFile {lang} ({pack.CharacterId}): {ex.Message}");
        }
    }

    /// <summary>
    /// Turns a played file name into text and shows it either in the native bubble or in the
    /// overlay, restarting the display timer for each new line.
    /// </summary>
    private static void ShowSubtitle(string fileName)
    {
        // Any exception is logged so a subtitle problem never interrupts the voice that is already
        // playing.
        try
        {
            // The voice has already started; this switch only suppresses the text.
            if (!SubtitleEnabled) return;

            // ファイル名から拡張子・末尾番号を除いた部分をキーとして翻訳
            string key = Path.GetFileNameWithoutExtension(fileName);
            // Trailing digits and then trailing spaces are removed, so numbered variants share one
            // subtitle key.
            key = System.Text.RegularExpressions.Regex.Replace(key, @"\d+$", "").TrimEnd();
            // Translate falls back to the key, so the text is empty only when the key itself is
            // empty.
            string text = Translate(key);
            // A file name made only of digits gives an empty key and shows nothing.
            if (string.IsNullOrEmpty(text)) return;

            // フォントは EnsureSubtitleFont で言語変更に追従して再読み込み
            // 色は EnsureSubtitleColor で言語変更・使用中パック切替に追従して再適用
            EnsureSubtitleFont();
            // Font and colour are brought up to date before either display path, since the native
            // bubble also uses them.
            EnsureSubtitleColor();

            // The native bubble skips all overlay nodes, so the icon and the overlay state are not
            // touched on this path.
            if (UseNativeBubble)
            {
                // That path also needs ActiveCreature and a combat room; without them nothing is
                // shown.
                ShowNativeBubble(text);
                // No hide timer is scheduled here; the native bubble receives its own duration.
                return;
            }

            // Builds the overlay on first use or after its nodes were freed.
            EnsureSubtitleUI();
            // If building failed the subtitle is dropped rather than touching invalid nodes.
            if (!IsSubtitleUIValid()) return;

            // 音声ファイルのフォルダが異なる場合はアイコンを切り替え
            UpdateActiveIcon(_lastVoiceFolderPath);

            // フェードアウト中なら即座に不透明に戻す
            _fadeTween?.Kill();
            // The old fade may have left the bubble partly transparent, so it is stopped and alpha
            // restored before the new text appears.
            _fadeTween = null;
            // Modulate white is the neutral value, returning the bubble to full opacity.
            _bubbleRoot!.Modulate = Colors.White;

            // タイプライター前の状態をリセット
            _typewriterTween?.Kill();
            // Cleared together with the fade, so a half-revealed older line is not finished on top
            // of the new text.
            _typewriterTween = null;
            // Text is fully visible unless the typewriter path below hides it again.
            _subtitleLabel!.VisibleRatio = 1f;

            // 位置・スケールを現在の設定で適用してから表示
            ApplySubtitleTransform();
            // Text is set after positioning, so the new line appears in the current corner.
            _subtitleLabel.Text = text;
            // Both containers are made visible, since the root may have been hidden when the icon
            // is not always shown.
            _bubbleRoot!.Visible = true;
            // The root also carries the icon, so the icon appears with the bubble.
            _subtitleRoot!.Visible = true;

            // Marks a bubble as on screen, so ApplyIconVisibility leaves hiding it to the timer
            // below.
            _isSubtitleShowing = true;

            // Without a scene tree there are no tweens or timers, and the subtitle stays visible
            // until the next one replaces it.
            SceneTree? tree = Engine.GetMainLoop() as SceneTree;

            // タイプライター効果: visible_ratio を 0→1 に Tween で変化させる
            if (TypewriterEnabled && TypewriterCps > 0f && tree != null)
            {
                // The reveal starts from no visible characters.
                _subtitleLabel.VisibleRatio = 0f;
                // At 20 characters per second a 40-character line takes 2 s; very short lines get
                // at least 0.05 s.
                double typewriterSec = Math.Max(0.05, text.Length / TypewriterCps);
                // The reveal runs alongside the display timer, so a reveal longer than
                // SubtitleDurationSec is still running when the fade begins.
                _typewriterTween = tree.CreateTween();
                // Tweens the label's visible_ratio from 0 to 1 over the computed time, revealing
                // characters in order.
                _typewriterTween.TweenProperty(_subtitleLabel, "visible_ratio", 1.0f, typewriterSec);
                // The callback drops the finished tween so the next subtitle has nothing left to
                // kill.
                _typewriterTween.TweenCallback(Callable.From(() => { _typewriterTween = null; }));
            }

            // This subtitle's generation; only the hide timer created for the newest subtitle can
            // hide the bubble.
            int gen = ++_subtitleGen;
            // The timer starts counting once the text has been set.
            if (tree != null)
                tree.CreateTimer(SubtitleDurationSec).Timeout += delegate
                {
                    // A newer subtitle or a rebuilt overlay makes this callback a no-op.
                    if (_subtitleGen != gen || !IsSubtitleUIValid()) return;
                    // Cleared before hiding, so icon-visibility changes during the fade apply
                    // straight away.
                    _isSubtitleShowing = false;

                    // フェードなし
                    if (SubtitleFadeSec <= 0f)
                    {
                        // Without a fade the bubble hides at once, with opacity reset for the next
                        // line.
                        _bubbleRoot!.Modulate = Colors.White;
                        // The bubble hides while the icon stays, unless the icon is not set to
                        // always show.
                        _bubbleRoot.Visible = false;
                        // With IconAlwaysVisible off, the whole root, icon included, is hidden.
                        if (!IconAlwaysVisible) _subtitleRoot!.Visible = false;
                        // Returning skips the tween path below.
                        return;
                    }

                    // Tween でフェードアウト
                    _fadeTween = tree.CreateTween();
                    // Only the alpha channel of the bubble's modulate is tweened, so the icon,
                    // which is outside the bubble, does not fade.
                    _fadeTween.TweenProperty(_bubbleRoot, "modulate:a", 0f, SubtitleFadeSec);
                    // After the fade the bubble is hidden and its opacity restored, so the next
                    // show starts opaque.
                    _fadeTween.TweenCallback(Callable.From(() =>
                    {
                        // The overlay may have been rebuilt during the fade; the callback then
                        // leaves the new nodes alone.
                        if (!IsSubtitleUIValid()) return;
                        // Restoring full alpha after hiding keeps the next show from starting
                        // transparent.
                        _bubbleRoot!.Modulate = Colors.White;
                        // Same hiding rule as the no-fade path.
                        _bubbleRoot.Visible = false;
                        // The icon hides with the bubble only when IconAlwaysVisible is off.
                        if (!IconAlwaysVisible) _subtitleRoot!.Visible = false;
                        // Cleared after finishing, so ShowSubtitle has nothing to stop.
                        _fadeTween = null;
                    }));
                };
        }
        catch (Exception ex)
        {
            // Logged and swallowed so the calling play still reports success.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ShowSubtitle: {ex.Message}");
        }
    }

    /// <summary>
    /// ゲーム標準の NSpeechBubbleVfx を使って戦闘中に吹き出しを表示する。
    /// </summary>
    private static void ShowNativeBubble(string text)
    {
        // Any exception from the game's bubble or node lookups is caught and logged.
        try
        {
            // Both a speaker and a live combat room are needed; outside combat this method shows
            // nothing.
            MegaCrit.Sts2.Core.Entities.Creatures.Creature? c = ActiveCreature;
            MegaCrit.Sts2.Core.Nodes.Rooms.NCombatRoom? room
                = MegaCrit.Sts2.Core.Nodes.Rooms.NCombatRoom.Instance;
            // Returns without a fallback to the overlay.
            if (c == null || room == null) return;

            // Lifetime and colour come from the subtitle duration and ActiveVfxColor settings.
            MegaCrit.Sts2.Core.Nodes.Vfx.NSpeechBubbleVfx? bubble
                = MegaCrit.Sts2.Core.Nodes.Vfx.NSpeechBubbleVfx.Create(
                    text, c, SubtitleDurationSec, ActiveVfxColor);
            // A null bubble is skipped silently.
            if (bubble == null) return;

            // Added to the room's combat VFX container so it is drawn with the other combat
            // effects.
            room.CombatVfxContainer.AddChild(bubble);

            // NSpeechBubbleVfx の RichTextLabel にフォントとカスタムテキスト色を適用
            var label = bubble.GetNodeOrNull<Godot.RichTextLabel>("%Text");
            // The label is looked up by the unique name %Text; if the scene has none, the game's
            // own font and colour stay.
            if (label != null)
            {
                // BBCode is turned on so colour tags in translated text render instead of showing
                // as raw text.
                label.BbcodeEnabled = true;  // 字幕テキストに含まれる色コード対応
                // The custom font replaces all four faces, so bold or italic tags do not switch
                // back to the game's font.
                if (_subtitleFont != null)
                {
                    // Applied to normal, bold, italics and bold-italics faces in turn.
                    label.AddThemeFontOverride("normal_font", _subtitleFont);
                    label.AddThemeFontOverride("bold_font", _subtitleFont);
                    label.AddThemeFontOverride("italics_font", _subtitleFont);
                    label.AddThemeFontOverride("bold_italics_font", _subtitleFont);
                }
                // SubtitleColorを設定
                label.AddThemeColorOverride("default_color", GetActiveSubtitleColor());
            }

            // BubbleTexturePath が設定されていれば背景テクスチャを差し替える。
            // Sprite2D ノード名: "Bubble" (背景), "Shadow" (影)。
            if (_bubbleTexture != null)
            {
                // The bubble and shadow sprites are looked up by unique name; either may be
                // missing and is then left as it is.
                var bubbleSprite = bubble.GetNodeOrNull<Godot.Sprite2D>("%Bubble");
                // Only a found sprite gets the pack texture.
                if (bubbleSprite != null)
                {
                    // Replaces the background texture with the pack's bubble image.
                    bubbleSprite.Texture = _bubbleTexture;
                    // テクスチャ自身の色を使うためシェーダーマテリアルを無効化
                    bubbleSprite.Material = null;
                }
                // The shadow reuses the bubble texture when the pack has no separate shadow image.
                var shadowSprite = bubble.GetNodeOrNull<Godot.Sprite2D>("%Shadow");
                // Null-coalescing picks the shadow image first and the bubble image as fallback.
                if (shadowSprite != null)
                    shadowSprite.Texture = _bubbleShadowTexture ?? _bubbleTexture;
            }
        }
        catch (Exception ex)
        {
            // A failure leaves the bubble, if already added, with the game's default look.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ShowNativeBubble: {ex.Message}");
        }
    }

    /// <summary>
    /// Clearing both markers forces LoadTranslations to read the file again on the next subtitle,
    /// even when language and pack are unchanged.
    /// </summary>
    public static void ReloadTranslations()
    {
        // Null never equals a current language string, so the next comparison fails.
        _loadedLanguage = null;
        _loadedPackDir = null;
        _translations.Clear();
    }

    /// <summary>
    /// Loads the subtitle table once per language and pack pair; Translate calls it before every
    /// lookup.
    /// </summary>
    private static void LoadTranslations()
    {
        string? dir = ActivePack?.SubtitleDir;
        // Language is compared as stored, so "JA" and "ja" count as different and trigger a
        // reload.
        if (_loadedLanguage == SubtitleLanguage && _loadedPackDir == dir) return;
        // The markers are set before reading, so a missing or broken file is not retried on every
        // subtitle.
        _loadedLanguage = SubtitleLanguage;
        _loadedPackDir = dir;
        _translations.Clear();

        // パック側 subtitles_{lang}.json を読み込む
        if (dir == null) return;
        // Builds the pack's subtitle file path for the current language.
        string? userPath = UserTranslationPath(SubtitleLanguage);
        // A missing file leaves the table empty, and every subtitle shows its key.
        if (userPath == null || !File.Exists(userPath)) return;
        try
        {
            // Read as UTF-8 into a flat string-to-string map.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(userPath, System.Text.Encoding.UTF8));
            // Empty values are not stored, so Translate falls back to the key for them.
            if (dict != null)
                foreach (var kvp in dict)
                    if (!string.IsNullOrEmpty(kvp.Value))
                        _translations[kvp.Key] = kvp.Value;
            // The count logged is the number of non-empty entries kept.
            DebugLog($"[VoiceModFramework] Loaded {_translations.Count} translations ({SubtitleLanguage}) from {userPath}");
        }
        catch (Exception ex)
        {
            // A parse error leaves the table empty for this language and pack until
            // ReloadTranslations or a change.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] LoadTranslations: {ex.Message}");
        }
    }

    /// <summary>
    /// Frees the overlay and resets every loaded marker so the next subtitle rebuilds the nodes and
    /// reapplies icon, font and colour.
    /// </summary>
    public static void InvalidateSubtitleUI()
    {
        // Freeing is attempted only on a valid canvas; any error is ignored, since the references
        // are dropped either way.
        try
        {
            // QueueFree removes the canvas and its children at the end of the frame; the fields
            // are nulled right away.
            if (_canvas != null && GodotObject.IsInstanceValid(_canvas))
                _canvas.QueueFree();
        }
        catch { }
        // With these null, IsSubtitleUIValid fails and EnsureSubtitleUI builds a fresh overlay.
        _canvas = null;
        _subtitleRoot = null;
        _bubbleRoot = null;
        _subtitleLabel = null;
        _iconRect = null;
        // Any pending hide timer sees an invalid overlay and does nothing, so the flag is cleared
        // here instead.
        _isSubtitleShowing = false;
        _loadedIconPath = null; // アイコン再読み込みを強制
        _loadedFontLang = null; // フォント再読み込みを強制
        _loadedSubtitleColor = null; // 字幕色再適用を強制
        // Font and bubble textures are reloaded now, against whichever pack is current, rather
        // than on the next subtitle.
        LoadSubtitleFont();
        // Needed for the native bubble, which reads these textures directly.
        LoadBubbleTextures(); // バブルテクスチャも再読込
    }

    /// <summary>
    /// アイコン常時表示の設定変更を即時反映する。
    /// </summary>
    public static void ApplyIconVisibility()
    {
        // Errors are logged rather than thrown.
        try
        {
            // The icon can only be pinned when subtitles are on; otherwise the overlay is not
            // built.
            if (IconAlwaysVisible && SubtitleEnabled)
            {
                // UIオブジェクトが未作成でも作成して表示を確実に反映する
                EnsureSubtitleUI();
                // Building may fail without a scene tree, so validity is checked again.
                if (IsSubtitleUIValid())
                {
                    // Position is reapplied, since the corner or scale setting may have changed.
                    ApplySubtitleTransform();
                    // Showing the root shows the icon; the bubble inside it stays hidden until a
                    // subtitle plays.
                    _subtitleRoot!.Visible = true;
                }
            }
            else if (IsSubtitleUIValid() && !_isSubtitleShowing)
            {
                // 吹き出し表示中はボイス終了タイマーに任せる
                _subtitleRoot!.Visible = false;
            }
        }
        catch (Exception ex)
        {
            // A failure leaves visibility as it was.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] ApplyIconVisibility: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the overlay tree once: canvas, root, optional icon, and a bubble holding a diamond
    /// pointer, a rounded panel and the text label.
    /// </summary>
    private static void EnsureSubtitleUI()
    {
        // Nothing is rebuilt while the existing nodes are valid, so sizes reflect the scale and
        // icon settings from the time of building.
        if (IsSubtitleUIValid()) return;

        // Every size is derived from this scale; at 1.5 the icon is 78 px and the bubble 292.5 by
        // 72 px.
        float s = SubtitleScale;
        float iconSz = IconSize * s;
        float bubbleX = BubbleX_s(s);
        float bubbleW = BubbleW * s;
        float bubbleH = BubbleH * s;
        float totalW = TotalW_s(s);
        // The diamond side is 14 px at scale 1.
        float coreSz = 14f * s;
        // At scale 0.5, 14 * 0.5 = 7 rounds down and is raised to the 8 px minimum.
        int fontSz = Math.Max(8, (int)(BaseFontSz * s));

        // Canvas layer 100 draws above layers with lower numbers, such as the default layer 0.
        _canvas = new CanvasLayer { Layer = 100 };

        // 全体を入れるコンテナ
        _subtitleRoot = new Control();
        // The root is as tall as the icon, and the bubble is centred vertically within it.
        _subtitleRoot.Size = new Vector2(totalW, iconSz);
        // Hidden at creation unless the icon is pinned, matching ApplyIconVisibility.
        _subtitleRoot.Visible = IconAlwaysVisible && SubtitleEnabled;

        // With ShowIcon off no icon node is made, and BubbleX_s puts the bubble at x 0.
        if (ShowIcon)
        {
            _iconRect = new TextureRect();
            _iconRect.Position = Vector2.Zero;
            _iconRect.Size = new Vector2(iconSz, iconSz);
            // The icon is scaled to the fixed square regardless of the image size, keeping its
            // aspect ratio and clipping any overflow.
            _iconRect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            _iconRect.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            _iconRect.ClipContents = true;
            // Loads the initial texture; UpdateActiveIcon may swap it when a subtitle plays.
            TryLoadIcon();
        }

        // Same size as the root, so child positions share one coordinate space.
        _bubbleRoot = new Control();
        _bubbleRoot.Size = new Vector2(totalW, iconSz);
        // The bubble starts hidden; ShowSubtitle shows it.
        _bubbleRoot.Visible = false;

        // 吹き出し背景 (左端にコアのダイヤ + 角丸長方形)
        Color bubbleCol = GetActiveBubbleColor();

        // The diamond points from the bubble toward the icon, so it is only drawn with an icon.
        if (ShowIcon)
        {
            var core = new ColorRect();
            core.Color = bubbleCol;
            core.Size = new Vector2(coreSz, coreSz);
            // At scale 1 the square sits at x 62 - 5.6 = 56.4 and y (52 - 14) / 2 = 19,
            // overlapping the panel's left edge.
            core.Position = new Vector2(bubbleX - coreSz * 0.4f, (iconSz - coreSz) * 0.5f);
            // Pivot at the centre so the 45-degree rotation turns it into a diamond in place.
            core.PivotOffset = new Vector2(coreSz * 0.5f, coreSz * 0.5f);
            // Pi / 4 radians is 45 degrees.
            core.Rotation = Mathf.Pi / 4f;
            _bubbleRoot.AddChild(core);
        }

        // At scale 1 the panel is 195 by 48 px at y (52 - 48) / 2 = 2.
        var bg = new Panel();
        bg.Position = new Vector2(bubbleX, (iconSz - bubbleH) * 0.5f);
        bg.Size = new Vector2(bubbleW, bubbleH);
        // A flat style with 10 px rounded corners in the pack's bubble colour, including its
        // opacity.
        var bgStyle = new StyleBoxFlat();
        bgStyle.BgColor = bubbleCol;
        // The corner radius is not scaled, unlike the content margins below.
        bgStyle.SetCornerRadiusAll(10);
        bgStyle.ContentMarginLeft = 10f * s;
        bgStyle.ContentMarginRight = 10f * s;
        bgStyle.ContentMarginTop = 6f * s;
        bgStyle.ContentMarginBottom = 6f * s;
        bg.AddThemeStyleboxOverride("panel", bgStyle);

        // テキスト
        _subtitleLabel = new RichTextLabel();
        // BBCode allows colour tags inside subtitle text.
        _subtitleLabel.BbcodeEnabled = true;
        // Scrolling is off, so text longer than the box is not scrollable.
        _subtitleLabel.ScrollActive = false;
        // The label is inset by 10 px and 6 px at scale 1, the same amounts as the panel's content
        // margins, keeping the text inside the rounded box.
        _subtitleLabel.Position = new Vector2(bubbleX + 10f * s, (iconSz - bubbleH) * 0.5f + 6f * s);
        // Insets come off both sides: 195 - 20 = 175 px wide and 48 - 12 = 36 px tall at scale 1.
        _subtitleLabel.Size = new Vector2(bubbleW - 20f * s, bubbleH - 12f * s);
        // The current pack's colour at build time; EnsureSubtitleColor updates it later.
        Color subtitleTextColor = GetActiveSubtitleColor();
        _subtitleLabel.AddThemeColorOverride("default_color", subtitleTextColor);
        // A 1 px offset shadow at 70% black keeps text readable on light bubble colours.
        _subtitleLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.7f));
        _subtitleLabel.AddThemeConstantOverride("shadow_offset_x", 1);
        _subtitleLabel.AddThemeConstantOverride("shadow_offset_y", 1);
        // Only the normal font size is set, from the scaled value above.
        _subtitleLabel.AddThemeFontSizeOverride("normal_font_size", fontSz);
        // Without a pack font the theme default is used.
        if (_subtitleFont != null)
            _subtitleLabel.AddThemeFontOverride("normal_font", _subtitleFont);

        // The panel is added first and the label second, so the text draws over the background.
        _bubbleRoot.AddChild(bg);
        _bubbleRoot.AddChild(_subtitleLabel);

        // The bubble goes in before the icon, so the icon draws on top where the diamond overlaps
        // it.
        _subtitleRoot.AddChild(_bubbleRoot);   // bubbleRoot は Control
        // Only added when an icon node was created.
        if (ShowIcon && _iconRect != null)
            _subtitleRoot.AddChild(_iconRect);

        // The canvas joins the scene root last; with no scene tree the nodes are built but never
        // shown.
        _canvas.AddChild(_subtitleRoot);
        (Engine.GetMainLoop() as SceneTree)?.Root.AddChild(_canvas);
        // Sets the corner position from the current settings.
        ApplySubtitleTransform();
    }

    /// <summary>
    /// 吹き出しの表示位置とスケールをリアルタイムで反映する。
    /// _subtitleRoot が未生成の場合はスキップ (EnsureSubtitleUI で生成する時に正しい値で初期化される)。
    /// 画面サイズは Window.GetVisibleRect() で取得する。
    /// </summary>
    public static void ApplySubtitleTransform()
    {
        // Errors are logged, and the root keeps its old position.
        try
        {
            // Only the root's position changes here; node sizes stay as built.
            if (_subtitleRoot == null || !GodotObject.IsInstanceValid(_subtitleRoot)) return;

            // The visible rectangle of the root window gives the screen size used for right and
            // bottom placement.
            var win = (Engine.GetMainLoop() as SceneTree)?.Root;
            // 1920 by 1080 is used only when no scene tree is available.
            Vector2 vp = win?.GetVisibleRect().Size ?? new Vector2(1920f, 1080f);

            float s = SubtitleScale;
            // Width uses the current scale and icon settings, which can differ from those the
            // nodes were built with.
            float totalW = TotalW_s(s);
            float iconSz = IconSize * s;

            // On a 1920 by 1080 screen at scale 1 with an icon: left top is (8, 180), left bottom
            // (108, 1020), right top (1655, 180), right bottom (1555, 1020); any unknown value
            // uses left top.
            Vector2 pos = SubtitlePosition switch
            {
                "左下" => new Vector2(MarginDeck, vp.Y - iconSz - MarginEdge),
                "右上" => new Vector2(vp.X - totalW - MarginEdge, MarginTop),
                "右下" => new Vector2(vp.X - totalW - MarginDeck, vp.Y - iconSz - MarginEdge),
                _ => new Vector2(MarginEdge, MarginTop)
            };

            // The position is set on the root, so icon and bubble move together.
            _subtitleRoot.Position = pos;
        }
        catch (Exception ex) { MegaCrit.Sts2.Core.Logging.Log.Warn("[VoiceModFramework] ApplySubtitleTransform: " + ex.Message); }
    }

    // ── アイコン読み込み ──────────────────────────────────────────────────
    public static void TryLoadIcon()
    {
        // Without a valid icon node there is nothing to set.
        if (_iconRect == null || !GodotObject.IsInstanceValid(_iconRect)) return;

        // バニラアイコンモード
        if (UseVanillaIcon && _vanillaIconTexture != null)
        {
            // The vanilla texture is used only when the mode is on and a texture was supplied.
            _iconRect.Texture = _vanillaIconTexture;
            // A marker string stands for the vanilla texture, so UpdateActiveIcon can tell it
            // apart from any file path.
            _loadedIconPath = "__vanilla__";
            DebugLog("[VoiceModFramework] TryLoadIcon: using vanilla icon.");
            // The pack icon is not consulted in vanilla mode.
            return;
        }

        // The active pack's icon wins over the run pack's.
        string? candidate = ActivePack?.IconPath ?? RunPack?.IconPath;
        // No pack icon leaves whatever texture the node already has.
        if (candidate == null) { DebugLog("[VoiceModFramework] TryLoadIcon: no icon path."); return; }
        // Decoding and error handling happen in TryLoadIconFromPath.
        TryLoadIconFromPath(candidate);
    }

    /// <summary>
    /// Reads an image file into the icon node and records its path as loaded only when decoding
    /// succeeds.
    /// </summary>
    private static void TryLoadIconFromPath(string path)
    {
        // Checked again because callers may reach this after the node was freed.
        if (_iconRect == null || !GodotObject.IsInstanceValid(_iconRect)) return;
        // A missing file is logged and leaves the current icon.
        if (!File.Exists(path))
        {
            // Logged at warning level even with DebugLogging off.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] TryLoadIconFromPath: not found: {path}");
            return;
        }
        try
        {
            // Read from disk as raw bytes and decoded in memory.
            byte[] bytes = File.ReadAllBytes(path);
            var img = new Image();
            // The decoder is chosen by extension, so each icon file UpdateActiveIcon offers loads.
            Godot.Error err = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => img.LoadJpgFromBuffer(bytes),
                ".webp" => img.LoadWebpFromBuffer(bytes),
                _ => img.LoadPngFromBuffer(bytes),
            };
            // On failure the marker keeps the old path, so the next subtitle tries this file
            // again.
            if (err == Godot.Error.Ok)
            {
                // A new texture is built from the decoded image on each successful load.
                _iconRect.Texture = ImageTexture.CreateFromImage(img);
                // Recording the path lets UpdateActiveIcon skip reloading the same file.
                _loadedIconPath = path;
                DebugLog($"[VoiceModFramework] TryLoadIconFromPath: OK ({path})");
            }
            else MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] TryLoadIconFromPath: failed ({err}) {path}");
        }
        catch (Exception ex) { MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] TryLoadIconFromPath: {ex.Message}"); }
    }

    /// <summary>
    /// 再生中のフォルダ内の icon.png を優先して切り替える。
    /// フォルダ内に icon.png がない場合はバニラアイコン → パックの IconPath の順。
    /// </summary>
    private static void UpdateActiveIcon(string folderPath)
    {
        // Per-subtitle icon choice: an icon file in the playing folder, else the vanilla portrait,
        // else the pack icon.
        if (!ShowIcon || _iconRect == null || !GodotObject.IsInstanceValid(_iconRect)) return;

        // ① フォルダ内 icon.png / .jpg / .jpeg / .webp
        if (!string.IsNullOrEmpty(folderPath))
        {
            // The extensions are tried in this order, so icon.png wins when several exist.
            string[] candidates = { ".png", ".jpg", ".jpeg", ".webp" };
            foreach (string ext in candidates)
            {
                // For a folder voices/victory this checks voices/victory/icon.png first.
                string path = Path.Combine(folderPath, $"icon{ext}");
                if (File.Exists(path))
                {
                    // The exact path is compared with the marker, so the same file is not decoded
                    // on every line.
                    if (path != _loadedIconPath) TryLoadIconFromPath(path);
                    // Returns after the first existing file even if it fails to decode.
                    return;
                }
            }
        }

        // ② バニラキャラアイコン (UseVanillaIcon が true の場合のみ)
        if (UseVanillaIcon && _vanillaIconTexture != null)
        {
            // The marker string avoids setting the same texture again.
            if ("__vanilla__" != _loadedIconPath)
            {
                _iconRect.Texture = _vanillaIconTexture;
                _loadedIconPath = "__vanilla__";
            }
            // In vanilla mode the pack icon is never used as fallback.
            return;
        }

        // ③ パックの IconPath (汎用フォールバック)
        string? fallback = (ActivePack ?? RunPack)?.IconPath;
        // Nothing is loaded when the pack has no icon; the previous texture stays.
        if (fallback != null && fallback != _loadedIconPath)
            TryLoadIconFromPath(fallback);
        // ②③ はパスが同じなら読み直さない
    }

    // ── フォント ─────────────────────────────────────────────────────────────
    private static FontFile? _subtitleFont;
    /// <summary>
    /// Lower-cased language the font was last loaded for; null forces a reload.
    /// </summary>
    private static string? _loadedFontLang;
    /// <summary>
    /// Colour string last applied to the label; null forces reapplying.
    /// </summary>
    private static string? _loadedSubtitleColor;

    // ── 吹き出し画像テクスチャ ────────────────────────────────────────────
    // ShowNativeBubble() で NSpeechBubbleVfx の Sprite2D に反映する。
    private static ImageTexture? _bubbleTexture;
    /// <summary>
    /// Optional shadow image for the native bubble; when null the shadow reuses the bubble texture.
    /// </summary>
    private static ImageTexture? _bubbleShadowTexture;

    /// <summary>
    /// パックの字幕フォントを SubtitleLanguage (小文字) に応じて読み込む。
    /// ttf または otf 形式。設定がない場合はデフォルトフォントを使用。
    /// </summary>
    private static void LoadSubtitleFont()
    {
        // The pack's font lookup is keyed by the lower-cased language.
        string lang = SubtitleLanguage.ToLowerInvariant();
        // Cleared first, so a language without a font falls back to the default instead of keeping
        // the previous font.
        _subtitleFont = null;
        // The marker is set even if loading fails, so EnsureSubtitleFont does not retry on every
        // subtitle.
        _loadedFontLang = lang;

        // Prefers the active pack and falls back to the run pack.
        var pack = ActivePack ?? RunPack;
        if (pack == null) return;

        string fontPath = pack.GetFontPath(lang);
        // A missing or empty path means no pack font.
        if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath)) return;
        string ext = Path.GetExtension(fontPath).ToLowerInvariant();
        // Only TrueType and OpenType files are accepted; other extensions keep the default font.
        if (ext != ".ttf" && ext != ".otf") return;
        try
        {
            // The font is built from the file's bytes in memory.
            _subtitleFont = new FontFile { Data = File.ReadAllBytes(fontPath) };
            // Logged only with debug logging on.
            DebugLog($"[VoiceModFramework] Font loaded ({lang}): {fontPath}");
        }
        catch (Exception ex) { MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] LoadSubtitleFont: {ex.Message}"); }
    }

    /// <summary>字幕言語が変更されたら既存ラベルのフォント上書きも追従更新する。</summary>
    private static void EnsureSubtitleFont()
    {
        // Only the language is compared; the marker cleared in InvalidateSubtitleUI is what forces
        // a reload after a pack change.
        string lang = SubtitleLanguage.ToLowerInvariant();
        if (_loadedFontLang == lang) return;
        // Reloads for the new language before the label is updated.
        LoadSubtitleFont();
        // The label may not exist yet; EnsureSubtitleUI then applies the font when it builds one.
        if (_subtitleLabel != null && GodotObject.IsInstanceValid(_subtitleLabel))
        {
            // Without a font for the new language the override is removed, so the previous
            // language's font does not stay.
            if (_subtitleFont != null)
                _subtitleLabel.AddThemeFontOverride("normal_font", _subtitleFont);
            else
                _subtitleLabel.RemoveThemeFontOverride("normal_font");
        }
    }

    /// <summary>
    /// Colour priority is active pack, then run pack, then the global setting.
    /// </summary>
    private static Color GetActiveSubtitleColor()
    {
        string? hex = ActivePack?.SubtitleColor ?? RunPack?.SubtitleColor ?? SubtitleColor;
        // White is used when the string is empty or cannot be parsed.
        return ParseHexColor(hex, Colors.White);
    }

    /// <summary>
    /// Same priority as the text colour.
    /// </summary>
    private static Color GetActiveBubbleColor()
    {
        string? hex = ActivePack?.BubbleColor ?? RunPack?.BubbleColor ?? BubbleColor;
        // The fallback is a near-black colour matching the default BubbleColor setting.
        Color c = ParseHexColor(hex, new Color(0.06f, 0.06f, 0.08f, 1f));
        // The parsed alpha is replaced by BubbleOpacity, so the default 0.82 applies even to
        // colours given with their own alpha.
        return new Color(c.R, c.G, c.B, BubbleOpacity);
    }

    /// <summary>
    /// Empty strings and strings that throw while parsing both give the fallback.
    /// </summary>
    private static Color ParseHexColor(string? hex, Color fallback)
    {
        // Blank input skips parsing.
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        // Color.FromHtml reads strings such as "#FFFFFF".
        try { return Color.FromHtml(hex); }
        catch { return fallback; }
    }

    /// <summary>字幕文字色が変更されたら既存ラベルの色上書きも追従更新する。</summary>
    private static void EnsureSubtitleColor()
    {
        // Same priority as GetActiveSubtitleColor, so the label matches what a new build would
        // use.
        string? hex = ActivePack?.SubtitleColor ?? RunPack?.SubtitleColor ?? SubtitleColor;
        // The raw string is compared, so the colour is reapplied only when the choice changes.
        if (_loadedSubtitleColor == hex) return;
        // Recorded before the label check, so a colour picked before the label exists is applied
        // when EnsureSubtitleUI builds it.
        _loadedSubtitleColor = hex;
        // A parse failure gives white, as at build time.
        if (_subtitleLabel != null && GodotObject.IsInstanceValid(_subtitleLabel))
            _subtitleLabel.AddThemeColorOverride("default_color", ParseHexColor(hex, Colors.White));
    }

    /// <summary>
    /// Reloads the native bubble textures from the current pack; called from InvalidateSubtitleUI.
    /// </summary>
    private static void LoadBubbleTextures()
    {
        // Both are cleared first, so a pack without images returns to the game's own bubble look.
        _bubbleTexture = null;
        _bubbleShadowTexture = null;
        // Active pack first, then run pack.
        var pack = ActivePack ?? RunPack;
        if (pack == null) return;

        // Each image is optional; an empty path leaves that texture null.
        if (!string.IsNullOrEmpty(pack.BubbleTexturePath))
            _bubbleTexture = TryLoadImageTexture(pack.BubbleTexturePath, "bubble_texture");

        if (!string.IsNullOrEmpty(pack.BubbleShadowTexturePath))
            _bubbleShadowTexture = TryLoadImageTexture(pack.BubbleShadowTexturePath, "bubble_shadow_texture");
    }

    /// <summary>
    /// Shared loader for bubble images; the label only tags log lines so the failing setting can be
    /// identified.
    /// </summary>
    private static ImageTexture? TryLoadImageTexture(string path, string label = "")
    {
        // A missing file is logged and gives null.
        if (!File.Exists(path))
        {
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] TryLoadImageTexture({label}): not found: {path}");
            return null;
        }
        try
        {
            // Read as raw bytes and decoded in memory.
            byte[] bytes = File.ReadAllBytes(path);
            var img = new Image();
            // The decoder is chosen by extension; anything other than jpg, jpeg or webp is decoded
            // as PNG.
            Godot.Error err = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => img.LoadJpgFromBuffer(bytes),
                ".webp" => img.LoadWebpFromBuffer(bytes),
                _ => img.LoadPngFromBuffer(bytes),
            };
            // A decode error gives null rather than an empty texture.
            if (err != Godot.Error.Ok)
            {
                MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] TryLoadImageTexture({label}): failed ({err}): {path}");
                return null;
            }
            // A new texture is built from the decoded image on each call.
            var tex = ImageTexture.CreateFromImage(img);
            DebugLog($"[VoiceModFramework] TryLoadImageTexture({label}): OK ({path})");
            return tex;
        }
        catch (Exception ex)
        {
            // Read errors are logged and give null, so the caller keeps the default bubble.
            MegaCrit.Sts2.Core.Logging.Log.Warn($"[VoiceModFramework] TryLoadImageTexture({label}): {ex.Message}");
            return null;
        }
    }
}
