/*
 * Turns game events into character voice lines by installing Harmony prefixes and postfixes whose
 * handlers call VoicePlayer when a voice pack is loaded. Register wires each handler through
 * PatchMethod, and most handlers then check that the event concerns the local player and that the
 * pack's CharacterId matches that player's character. Shared static state links the handlers:
 * BeforeCombatStartPostfix sets VoicePlayer.ActivePack and RunPack, and victory, game over and
 * return to main menu clear ActivePack. IsPotionBeingUsed silences damage, block and power voices
 * between the two potion hooks, and _lastCombatRoomType carries the room type from room entry to
 * the combat start and victory voices. Every handler catches and logs its own exceptions, so a
 * voice failure does not escape into the patched game method.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Powers;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.CharacterSelect;
using MegaCrit.Sts2.Core.Nodes.Vfx;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

// ─── 语音模块 Harmony 补丁 ────────────────────────────
// COMBAT_START/VICTORY/DEFEAT/DAMAGE/BLOCKED/KILL/BUFF/DEBUFF/CHAR_SELECT
// 触发接口都在此文件中
namespace VoiceModFramework
{
    public static class VoicePatch
    {
        /// <summary>
        /// Set by BeforePotionUsedPrefix only when the pack matches the local character, and
        /// cleared by AfterPotionUsedPrefix. While it is true, the damage, block and power handlers
        /// return before playing anything.
        /// </summary>
        internal static bool IsPotionBeingUsed = false;
        /// <summary>
        /// One-shot latch for SelectCharacterPostfix, so at most one selection voice plays until
        /// BeforeCombatStartPostfix or ReturnToMainMenuPrefix clears it.
        /// </summary>
        internal static bool _charSelectTriggered = false;

        // 最近检测到的本地玩家角色 ID
        internal static string LastDetectedCharId = null;

        // 战斗中检测到的角色 ID
        internal static readonly HashSet<string> DetectedCharacters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 每个角色打出过的卡牌 ID
        internal static readonly Dictionary<string, HashSet<string>> DetectedCards = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>注册所有语音相关 Harmony 补丁</summary>
        public static void Register(Harmony harmony)
        {
            // OnPlayWrapper is looked up by string rather than nameof, the same as
            // ShowGameOverScreen, ReturnToMainMenu and SelectCharacter below. A rename in the game
            // is therefore only reported at runtime, through the not-found log in PatchMethod.
            PatchMethod(harmony,
                typeof(CardModel), "OnPlayWrapper",
                BindingFlags.Public | BindingFlags.Instance,
                nameof(OnPlayWrapperPostfix),
                "CardModel.OnPlayWrapper");

            // Registered as a postfix, so the handler runs after the game's hook body with the
            // finished DamageResult.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterDamageReceived),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterDamageReceivedPostfix),
                "Hook.AfterDamageReceived");

            // Block voice is tied to the creation of the block spark effect, so it plays whenever
            // the game spawns that effect on the local player.
            PatchMethod(harmony,
                typeof(NBlockSparkVfx), nameof(NBlockSparkVfx.Create),
                BindingFlags.Public | BindingFlags.Static,
                nameof(NBlockSparkVfxCreatePostfix),
                "NBlockSparkVfx.Create");

            // Postfix on the power change hook; the handler receives the change amount and decides
            // between buff, debuff and debuff-applied voices.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterPowerAmountChanged),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterPowerAmountChangedPostfix),
                "Hook.AfterPowerAmountChanged");

            // Postfix on the combat start hook: pack selection, preloading and the combat start
            // voice all happen after the game's own hook body.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.BeforeCombatStart),
                BindingFlags.Public | BindingFlags.Static,
                nameof(BeforeCombatStartPostfix),
                "Hook.BeforeCombatStart");

            // Victory clears ActivePack, so combat-only voices stay silent until the next combat
            // start picks a pack again.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterCombatVictory),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterCombatVictoryPostfix),
                "Hook.AfterCombatVictory");

            // Defeat is detected from the game over screen being shown rather than from a hook.
            PatchMethod(harmony,
                typeof(NRun), "ShowGameOverScreen",
                BindingFlags.Public | BindingFlags.Instance,
                nameof(ShowGameOverScreenPostfix),
                "NRun.ShowGameOverScreen");

            // Star gain voice, limited in the handler to the local player's matching character.
            PatchMethod(harmony,
                typeof(PlayerCmd), nameof(PlayerCmd.GainStars),
                BindingFlags.Public | BindingFlags.Static,
                nameof(GainStarsPostfix),
                "PlayerCmd.GainStars");

            // Fires for every death, and the handler filters out player deaths.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterDeath),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterDeathPostfix),
                "Hook.AfterDeath");

            // Registered as a prefix, so the room type and local character are recorded before the
            // game's hook body runs.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterRoomEntered),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterRoomEnteredPrefix),
                "Hook.AfterRoomEntered",
                isPrefix: true);

            // Reward voice; the handler prefers RunPack because ActivePack is cleared after
            // victory.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterRewardTaken),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterRewardTakenPrefix),
                "Hook.AfterRewardTaken",
                isPrefix: true);

            // 药水语音：药水使用时抑制玩家受击/护盾/buff/debuff语音
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.BeforePotionUsed),
                BindingFlags.Public | BindingFlags.Static,
                nameof(BeforePotionUsedPrefix),
                "Hook.BeforePotionUsed",
                isPrefix: true);

            // Prefix on AfterPotionUsed: clearing IsPotionBeingUsed here ends the suppression
            // window opened by BeforePotionUsedPrefix.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterPotionUsed),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterPotionUsedPrefix),
                "Hook.AfterPotionUsed",
                isPrefix: true);

            // Rest site upgrade voice; uses RunPack first, like the other out-of-combat handlers.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterRestSiteSmith),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterRestSiteSmithPrefix),
                "Hook.AfterRestSiteSmith",
                isPrefix: true);

            // Shop purchase voice, with the same pack lookup order as the rest site handler.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterItemPurchased),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterItemPurchasedPrefix),
                "Hook.AfterItemPurchased",
                isPrefix: true);

            // 缺陷语音
            PatchMethod(harmony, typeof(Hook), nameof(Hook.AfterOrbChanneled),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterOrbChanneledPrefix),
                "Hook.AfterOrbChanneled",
                isPrefix: true);

            // Evoke handler takes no parameters, so it cannot filter by player.
            PatchMethod(harmony, typeof(Hook), nameof(Hook.AfterOrbEvoked),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterOrbEvokedPrefix),
                "Hook.AfterOrbEvoked",
                isPrefix: true);

            // 储君语音
            PatchMethod(harmony, typeof(Hook), nameof(Hook.AfterSummon),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterSummonPrefix),
                "Hook.AfterSummon",
                isPrefix: true);

            // 回合语音
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.AfterPlayerTurnStart),
                BindingFlags.Public | BindingFlags.Static,
                nameof(AfterPlayerTurnStartPrefix),
                "Hook.AfterPlayerTurnStart",
                isPrefix: true);

            // Turn end hook; the handler forwards to VoicePlayer.OnPlayerTurnEnd without any
            // filter.
            PatchMethod(harmony,
                typeof(Hook), nameof(Hook.BeforeTurnEnd),
                BindingFlags.Public | BindingFlags.Static,
                nameof(BeforeTurnEndPrefix),
                "Hook.BeforeTurnEnd",
                isPrefix: true);

            // 返回主菜单时重置状态
            PatchMethod(harmony,
                typeof(NGame), "ReturnToMainMenu",
                BindingFlags.Public | BindingFlags.Instance,
                nameof(ReturnToMainMenuPrefix),
                "NGame.ReturnToMainMenu",
                isPrefix: true);

            // 角色选择界面：选角时立刻播放角色语音
            PatchMethod(harmony,
                typeof(NCharacterSelectScreen), "SelectCharacter",
                BindingFlags.Public | BindingFlags.Instance,
                nameof(SelectCharacterPostfix),
                "NCharacterSelectScreen.SelectCharacter");
        }

        /// <summary>
        /// Resolves one target method by reflection and attaches the named VoicePatch method as
        /// either a prefix or a postfix, never both.
        /// </summary>
        private static void PatchMethod(Harmony harmony, Type type, string methodName,
            BindingFlags flags, string patchName, string label, bool isPrefix = false)
        {
            // Only the given binding flags are searched, so a target whose visibility or
            // static-ness differs from the flags yields null.
            var method = type.GetMethod(methodName, flags);
            // A missing target is only logged, so the remaining patches in Register still get
            // installed.
            if (method != null)
            {
                // Success is logged at warning level too, so each patch attempt shows up in the
                // log.
                Log.Warn($"[VoiceModFramework] Patching {label}...");
                // HarmonyMethod finds the handler on VoicePatch by its name string, which is why
                // Register passes nameof of each handler.
                harmony.Patch(method,
                    prefix: isPrefix ? new HarmonyMethod(typeof(VoicePatch), patchName) : null,
                    postfix: isPrefix ? null : new HarmonyMethod(typeof(VoicePatch), patchName));
            }
            else
            {
                // Reached when GetMethod returns null; the voice for that event simply never
                // plays.
                Log.Warn($"[VoiceModFramework] ERROR: {label} not found!");
            }
        }

        // ═══════════════════════════════════════════════
        // 打牌语音 — 记录所有已打出的牌
        // ═══════════════════════════════════════════════

        public static void OnPlayWrapperPostfix(CardModel __instance)
        {
            // Card recording and voice playback share one try block, so an exception in either is
            // logged and swallowed.
            try
            {
                var owner = __instance.Owner;
                // Cards played by other players in a multiplayer run are neither recorded nor
                // voiced.
                if (owner == null || !LocalContext.IsMe(owner)) return;

                var charEntry = owner.Character?.Id.Entry;
                // Without a character id there is no key for DetectedCards, so the card is dropped
                // entirely.
                if (string.IsNullOrEmpty(charEntry)) return;

                var cardEntry = __instance.Id.Entry;
                if (!string.IsNullOrEmpty(cardEntry))
                {
                    // Per-character sets are created lazily on the first card played by that
                    // character.
                    if (!DetectedCards.TryGetValue(charEntry, out var cards))
                    {
                        cards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        DetectedCards[charEntry] = cards;
                    }
                    // Case-insensitive set: "Strike" and "STRIKE" count as one entry, and
                    // replaying a card adds nothing.
                    cards.Add(cardEntry);
                }

                // Recording happens before this check, so cards are tracked even when no voice
                // pack is active.
                if (VoicePlayer.ActivePack == null) return;
                // A pack for a different character must not voice this character's cards.
                if (!VoicePlayer.ActivePack.CharacterId.Equals(charEntry, StringComparison.OrdinalIgnoreCase)) return;

                // The card id is lowercased for the voice lookup. The second argument is true when
                // stars were spent, for example LastStarsSpent 2 gives true and 0 gives false.
                VoicePlayer.PlayCardVoice(__instance.Id.Entry.ToLowerInvariant(),
                    __instance.LastStarsSpent > 0);
                // Playing a card counts as activity for the idle voice timer.
                VoicePlayer.ResetIdleTimer();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] OnPlayWrapperPostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 玩家受击 / 受格挡 / 有效格挡
        // ═══════════════════════════════════════════════

        public static void AfterDamageReceivedPostfix(Creature target, DamageResult result)
        {
            try
            {
                // Damage taken from a potion's effects is kept silent.
                if (IsPotionBeingUsed) return;
                // Only damage to the local player's own creature is voiced; enemy and ally hits
                // return here.
                if (!target.IsPlayer || !LocalContext.IsMe(target)) return;
                if (VoicePlayer.ActivePack == null) return;

                // Unblocked 5 and blocked 3 plays the partial voice, unblocked 5 and blocked 0
                // plays the damage voice, and unblocked 0 plays nothing in this handler.
                if (result.UnblockedDamage > 0 && result.BlockedDamage > 0)
                    VoicePlayer.PlayDamagePartialVoice();
                else if (result.UnblockedDamage > 0)
                    VoicePlayer.PlayDamageVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterDamageReceivedPostfix: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony binds the target parameter by name to the patched Create method's argument of
        /// the same name.
        /// </summary>
        public static void NBlockSparkVfxCreatePostfix(Creature target)
        {
            try
            {
                // Block gained from a potion does not trigger the block voice.
                if (IsPotionBeingUsed) return;
                if (!target.IsPlayer || !LocalContext.IsMe(target)) return;
                if (VoicePlayer.ActivePack == null) return;
                VoicePlayer.PlayBlockVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] NBlockSparkVfxCreatePostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 增益 / 减益（PowerHolder）
        // ═══════════════════════════════════════════════

        public static void AfterPowerAmountChangedPostfix(PowerModel power, decimal amount, Creature? applier)
        {
            try
            {
                if (IsPotionBeingUsed) return;
                // Only increases are voiced: an amount of 0 or less, such as a power ticking down,
                // returns here.
                if (amount <= 0) return;
                if (VoicePlayer.ActivePack == null) return;

                // Owner is null-checked before LocalContext.IsMe is called.
                bool isMyPlayer = power.Owner?.IsPlayer == true && LocalContext.IsMe(power.Owner!);
                if (isMyPlayer)
                {
                    // Powers typed as neither Buff nor Debuff produce no voice for the local
                    // player.
                    if (power.Type == PowerType.Debuff)
                        VoicePlayer.PlayDebuffVoice();
                    else if (power.Type == PowerType.Buff)
                        VoicePlayer.PlayBuffVoice();
                }
                else if (power.Owner?.IsPlayer != true &&
                         applier?.IsPlayer == true && LocalContext.IsMe(applier!) &&
                         power.Type == PowerType.Debuff)
                {
                    // Reached only when the power's owner is not a player and the local player is
                    // the applier of a debuff. Debuffs applied by enemies or other players to
                    // non-players stay silent.
                    VoicePlayer.PlayDebuffApplyVoice();
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterPowerAmountChangedPostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 战斗开始
        // ═══════════════════════════════════════════════

        public static void BeforeCombatStartPostfix(IRunState runState)
        {
            try
            {
                // Re-arms the character select voice for the next time the selection screen is
                // used.
                _charSelectTriggered = false;

                // 收集所有角色 ID（每场战斗都重新收集，确保民间 MOD 角色被检测到）
                try
                {
                    // Ids accumulate across combats and are never removed here, so the set grows
                    // to every character seen this session.
                    foreach (var p in runState.Players)
                    {
                        var cid = p.Character?.Id.Entry;
                        if (!string.IsNullOrEmpty(cid))
                            DetectedCharacters.Add(cid);
                    }
                    // The local player's character becomes LastDetectedCharId, and an empty id
                    // leaves the previous value in place.
                    var localPlayer = LocalContext.GetMe(runState.Players);
                    var localId = localPlayer?.Character?.Id.Entry;
                    if (!string.IsNullOrEmpty(localId))
                        LastDetectedCharId = localId;
                }
                catch { }

                // Pack choice is redone every combat from the current run state and may be null.
                var pack = VoicePackRegistry.FindActivePack(runState);
                // Translations, subtitle UI and icon visibility are refreshed only when the pack
                // actually changes, which avoids reloading for the same pack each combat.
                if (pack != VoicePlayer.ActivePack)
                {
                    VoicePlayer.ActivePack = pack;
                    VoicePlayer.ReloadTranslations();
                    VoicePlayer.InvalidateSubtitleUI();
                    VoicePlayer.ApplyIconVisibility();
                }
                // Speaker state is reset before the search below. If no player matches the pack,
                // it stays at a null creature and red bubble color.
                VoicePlayer.ActiveCreature = null;
                VoicePlayer.ActiveVfxColor = VfxColor.Red;

                if (pack != null)
                {
                    try
                    {
                        foreach (var player in runState.Players)
                        {
                            // The first player whose character id matches the pack speaks, and the
                            // loop stops there.
                            if (player.Character?.Id.Entry.Equals(pack.CharacterId, StringComparison.OrdinalIgnoreCase) == true)
                            {
                                VoicePlayer.ActiveCreature = player.Creature;
                                VoicePlayer.ActiveVfxColor = player.Character.SpeechBubbleColor;
                                // A failure to set the icon is ignored so the speaker creature and
                                // color chosen above still apply.
                                try { VoicePlayer.SetVanillaIconTexture(player.Character.CharacterSelectIcon); } catch { }
                                break;
                            }
                        }
                    }
                    catch { }
                }

                // 预加载当前角色的语音包
                if (pack != null && pack != VoicePlayer.RunPack)
                {
                    // RunPack only changes to a different non-null pack. A null pack leaves it as
                    // is, so out-of-combat handlers keep the last pack used in the run.
                    VoicePlayer.RunPack = pack;
                    VoicePlayer.PreloadVoicePack(pack);
                }

                // Low-HP state and the idle timer are reset at every combat start, before the pack
                // check, so they are cleared even with no pack.
                VoicePlayer.ResetLowHpFlag();
                VoicePlayer.StopIdleTimer();

                // Combat start voice needs an active pack; all state setup above happens
                // regardless.
                if (VoicePlayer.ActivePack == null) return;
                // Uses the type of the last room entered, or Monster if no room has been entered
                // since load.
                VoicePlayer.PlayCombatStartVoice(_lastCombatRoomType);
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] BeforeCombatStartPostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 胜利
        // ═══════════════════════════════════════════════

        public static void AfterCombatVictoryPostfix(IRunState runState)
        {
            try
            {
                // The idle timer stops on every victory, even when no pack was active.
                VoicePlayer.StopIdleTimer();

                if (VoicePlayer.ActivePack == null) return;
                // Victory voice gets the room type recorded at room entry, so it can differ
                // between room types.
                VoicePlayer.PlayVictoryVoice(_lastCombatRoomType);
                // Clearing ActivePack and ActiveCreature ends combat voicing, while RunPack is
                // kept for the reward, rest, shop and room voices.
                VoicePlayer.ActivePack = null;
                VoicePlayer.ActiveCreature = null;
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterCombatVictoryPostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 失败
        // ═══════════════════════════════════════════════

        public static void ShowGameOverScreenPostfix(SerializableRun serializableRun)
        {
            try
            {
                // Idle voices are stopped before the defeat line plays.
                VoicePlayer.StopIdleTimer();

                // Defeat voice plays only if a combat pack was active when the game over screen
                // appeared.
                if (VoicePlayer.ActivePack != null)
                    VoicePlayer.PlayDefeatVoice();

                // ActivePack is cleared even when no defeat voice played.
                VoicePlayer.ActivePack = null;
                // ActiveCreature 在 finally 中重置
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] ShowGameOverScreenPostfix: {ex.Message}");
            }
            finally
            {
                // In finally so the speaker creature is cleared even if the defeat voice throws.
                VoicePlayer.ActiveCreature = null;
            }
        }

        // ═══════════════════════════════════════════════
        // 获得星星
        // ═══════════════════════════════════════════════

        public static void GainStarsPostfix(Player player)
        {
            try
            {
                // Stars gained by other players are not voiced.
                if (VoicePlayer.ActivePack == null || !LocalContext.IsMe(player)) return;

                var charEntry = player.Character?.Id.Entry;
                // A null character id never equals the pack id, so the method returns.
                if (!VoicePlayer.ActivePack.CharacterId.Equals(charEntry, StringComparison.OrdinalIgnoreCase)) return;

                VoicePlayer.PlayStarGainVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] GainStarsPostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 击杀
        // ═══════════════════════════════════════════════

        public static void AfterDeathPostfix(IRunState runState, Creature creature)
        {
            try
            {
                // Player deaths are skipped here, so only non-player deaths trigger the kill
                // voice.
                if (creature.IsPlayer) return;   // 玩家死亡由其他事件处理
                if (VoicePlayer.ActivePack == null) return;

                // The killer is not checked: any non-player death during an active pack plays the
                // kill voice.
                VoicePlayer.PlayKillVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterDeathPostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 取走奖励
        // ═══════════════════════════════════════════════

        public static void AfterRewardTakenPrefix(IRunState runState, Player player, Reward reward)
        {
            try
            {
                if (!LocalContext.IsMe(player)) return;

                // RunPack is checked first because rewards are taken after victory has cleared
                // ActivePack.
                var pack = VoicePlayer.RunPack ?? VoicePlayer.ActivePack;
                if (pack == null) return;

                var charEntry = player.Character?.Id.Entry;
                // A pack belonging to another character stays silent for this player's rewards.
                if (!pack.CharacterId.Equals(charEntry, StringComparison.OrdinalIgnoreCase)) return;

                VoicePlayer.PlayRewardVoice(reward);
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterRewardTakenPrefix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 药水语音：BeforePotionUsed
        // 药水使用流程：
        //   1. BeforePotionUsed → 开始抑制玩家受击/护盾/buff/debuff语音
        //   2. 药水效果触发 NBlockSparkVfx.Create 等事件
        //   3. AfterPotionUsed → 解除抑制 + 播放药水语音
        // ═══════════════════════════════════════════════

        public static void BeforePotionUsedPrefix(IRunState runState, CombatState? combatState, PotionModel potion, Creature? target)
        {
            try
            {
                // Potions can be used in combat or outside it, so ActivePack is preferred and
                // RunPack is the fallback.
                var pack = VoicePlayer.ActivePack ?? VoicePlayer.RunPack;
                if (pack == null) return;
                // In the potion hooks the local player comes from the run's player list; the
                // potion's user is not checked.
                var player = LocalContext.GetMe(runState.Players);
                if (player == null) return;
                var charEntry = player.Character?.Id.Entry;
                if (!pack.CharacterId.Equals(charEntry, StringComparison.OrdinalIgnoreCase)) return;
                // Suppression only starts for a matching pack, so other characters' potions never
                // silence anything.
                IsPotionBeingUsed = true;
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] BeforePotionUsedPrefix: {ex.Message}");
            }
        }

        public static void AfterPotionUsedPrefix(IRunState runState, CombatState? combatState, PotionModel potion, Creature? target)
        {
            try
            {
                // Cleared first, before any check, so the suppression ends even when the checks
                // below return early.
                IsPotionBeingUsed = false;
                var pack = VoicePlayer.ActivePack ?? VoicePlayer.RunPack;
                if (pack == null) return;
                var player = LocalContext.GetMe(runState.Players);
                if (player == null) return;
                var charEntry = player.Character?.Id.Entry;
                if (!pack.CharacterId.Equals(charEntry, StringComparison.OrdinalIgnoreCase)) return;

                // Potion voice plays after suppression has ended, once the potion's effects have
                // finished.
                VoicePlayer.PlayPotionVoice();
            }
            catch (Exception ex)
            {
                // Cleared again on the error path before logging.
                IsPotionBeingUsed = false;
                Log.Warn($"[VoiceModFramework] AfterPotionUsedPrefix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 强化卡（休息处）
        // ═══════════════════════════════════════════════

        public static void AfterRestSiteSmithPrefix(Player player)
        {
            try
            {
                // Only the local player's upgrades at the rest site are voiced.
                if (!LocalContext.IsMe(player)) return;
                // RunPack first, since the rest site is outside combat where ActivePack is
                // normally null.
                var pack = VoicePlayer.RunPack ?? VoicePlayer.ActivePack;
                if (pack == null) return;
                var charEntry = player.Character?.Id.Entry;
                if (!pack.CharacterId.Equals(charEntry, StringComparison.OrdinalIgnoreCase)) return;

                VoicePlayer.PlayCardUpgradeVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterRestSiteSmithPrefix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 购物
        // ═══════════════════════════════════════════════

        public static void AfterItemPurchasedPrefix(Player player)
        {
            try
            {
                // Purchases by other players are ignored.
                if (!LocalContext.IsMe(player)) return;
                // Uses the same lookup order as the other out-of-combat handlers: RunPack, then
                // ActivePack.
                var pack = VoicePlayer.RunPack ?? VoicePlayer.ActivePack;
                if (pack == null) return;
                var charEntry = player.Character?.Id.Entry;
                if (!pack.CharacterId.Equals(charEntry, StringComparison.OrdinalIgnoreCase)) return;

                VoicePlayer.PlayShopBuyVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterItemPurchasedPrefix: {ex.Message}");
            }
        }

        // 缺陷语音 - 充能球
        public static void AfterOrbChanneledPrefix(Player player)
        {
            try
            {
                // Orb voices require an active combat pack and the local player.
                if (VoicePlayer.ActivePack == null || !LocalContext.IsMe(player)) return;
                // A null character id does not equal the pack id, so the method returns.
                if (!VoicePlayer.ActivePack.CharacterId.Equals(player.Character?.Id.Entry, StringComparison.OrdinalIgnoreCase)) return;

                VoicePlayer.PlayOrbChannelVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterOrbChanneledPrefix: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes no parameters and only checks ActivePack, so it plays for any orb evoke while a
        /// pack is active.
        /// </summary>
        public static void AfterOrbEvokedPrefix()
        {
            try
            {
                if (VoicePlayer.ActivePack == null) return;
                VoicePlayer.PlayOrbEvokeVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterOrbEvokedPrefix: {ex.Message}");
            }
        }

        // 储君语音 - 召唤
        public static void AfterSummonPrefix(Player summoner)
        {
            try
            {
                // Summons by other players or with a non-matching pack are ignored.
                if (VoicePlayer.ActivePack == null || !LocalContext.IsMe(summoner)) return;
                if (!VoicePlayer.ActivePack.CharacterId.Equals(summoner.Character?.Id.Entry, StringComparison.OrdinalIgnoreCase)) return;

                VoicePlayer.PlaySummonVoice();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterSummonPrefix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 回合开始 / 结束
        // ═══════════════════════════════════════════════

        public static void AfterPlayerTurnStartPrefix(Player player)
        {
            try
            {
                if (VoicePlayer.ActivePack == null || !LocalContext.IsMe(player)) return;
                if (!VoicePlayer.ActivePack.CharacterId.Equals(player.Character?.Id.Entry, StringComparison.OrdinalIgnoreCase)) return;

                var creature = player.Creature;
                // MaxHp above 0 guards the division, and decimal division keeps the fraction. For
                // example CurrentHp 12 and MaxHp 40 give 30, which plays the voice if
                // LowHpThreshold is 30 or more.
                if (creature != null && creature.MaxHp > 0 &&
                    (float)((decimal)creature.CurrentHp / creature.MaxHp * 100) <= VoicePlayer.LowHpThreshold)
                    VoicePlayer.PlayLowHpVoice();

                // Turn start processing in VoicePlayer runs whether or not the low-HP voice
                // played.
                VoicePlayer.OnPlayerTurnStart();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterPlayerTurnStartPrefix: {ex.Message}");
            }
        }

        /// <summary>
        /// No player or pack filter: every turn end reaches VoicePlayer.OnPlayerTurnEnd.
        /// </summary>
        public static void BeforeTurnEndPrefix()
        {
            try
            {
                VoicePlayer.OnPlayerTurnEnd();
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] BeforeTurnEndPrefix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 返回主菜单时重置角色语音状态
        // ═══════════════════════════════════════════════

        public static void ReturnToMainMenuPrefix()
        {
            try
            {
                // Leaving to the menu ends combat voicing. RunPack is left as is and is replaced
                // only when a different non-null pack is found later.
                VoicePlayer.StopIdleTimer();
                VoicePlayer.ActivePack = null;
                VoicePlayer.ActiveCreature = null;
                _charSelectTriggered = false;
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] ReturnToMainMenuPrefix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 角色选择（点击角色按钮时立刻播放语音）
        // ═══════════════════════════════════════════════

        public static void SelectCharacterPostfix(CharacterModel characterModel)
        {
            try
            {
                // After one selection voice, further clicks are silent until the latch is cleared
                // at combat start or on return to the main menu.
                if (_charSelectTriggered) return;

                var charEntry = characterModel?.Id.Entry;
                // A null CharacterModel gives a null id and returns here.
                if (string.IsNullOrEmpty(charEntry)) return;

                // Looks up the pack directly by character id, without any run state.
                var pack = VoicePackRegistry.GetByCharacterId(charEntry);
                if (pack == null) return;

                // The latch is set only after a pack is found, so clicking a character without a
                // pack does not use up the one-shot.
                _charSelectTriggered = true;
                VoicePlayer.PlayCharSelectVoice(pack);
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] SelectCharacterPostfix: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════
        // 进入事件 / 商店 / 篝火 / 宝箱
        // ═══════════════════════════════════════════════

        public static void AfterRoomEnteredPrefix(IRunState runState, AbstractRoom room)
        {
            // The room type is stored before any other check, including for combat rooms and when
            // no pack exists.
            try
            {
                // 始终同步更新房间类型（供战斗开始 / 胜利语音使用）
                _lastCombatRoomType = room.RoomType;
                // 始终检测本地玩家角色（无论有没有语音包）
                try
                {
                    // The local character is recorded on every room entry, with or without a voice
                    // pack.
                    var localPlayer = LocalContext.GetMe(runState.Players);
                    var localCharId = localPlayer?.Character?.Id.Entry;
                    if (!string.IsNullOrEmpty(localCharId))
                        LastDetectedCharId = localCharId;
                }
                catch { }

                // 以下只在有语音包时运行
                if (room is CombatRoom) return;
                // Reached only for non-combat rooms; combat rooms get their pack from
                // BeforeCombatStartPostfix.
                var pack = VoicePackRegistry.FindActivePack(runState);
                if (pack == null) return;

                // Same rule as at combat start: the voice pack is preloaded only when a different
                // pack becomes the run pack.
                if (pack != VoicePlayer.RunPack)
                {
                    VoicePlayer.RunPack = pack;
                    VoicePlayer.PreloadVoicePack(pack);
                }

                // RestSiteRoom maps to "rest_site", EventRoom to "event", MerchantRoom to "shop"
                // and TreasureRoom to "treasure". Any other non-combat room gets the generic
                // "room_enter" key.
                var roomType = room is RestSiteRoom ? "rest_site" :
                               room is EventRoom ? "event" :
                               room is MerchantRoom ? "shop" :
                               room is TreasureRoom ? "treasure" : "room_enter";

                // The pack is passed explicitly because ActivePack is usually null outside combat.
                VoicePlayer.PlayRoomEnterVoice(pack, roomType);
            }
            catch (Exception ex)
            {
                Log.Warn($"[VoiceModFramework] AfterRoomEnteredPrefix: {ex.Message}");
            }
        }

        /// <summary>
        /// Written on every room entry, combat or not, so at combat start it holds the type of the
        /// most recently entered room. Monster is used until the first room entry.
        /// </summary>
        internal static RoomType _lastCombatRoomType = RoomType.Monster;
    }
}
