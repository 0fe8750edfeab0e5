/*
 * Public entry points for registering voice packs and playing a voice category from one. Register
 * rejects configs with a blank character ID or voices directory and otherwise passes them to the
 * registry, which replaces any pack with the same ID. The play methods build a category folder
 * under a pack's voices directory and hand it to VoicePlayer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MegaCrit.Sts2.Core.Logging;

namespace VoiceModFramework
{
    public static class VoiceModApi
    {
        public static void Register(VoicePackConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.CharacterId))
            {
                Log.Warn("[VoiceModFramework] Register: CharacterId must not be empty.");
                return;
            }
            if (string.IsNullOrWhiteSpace(config.VoicesDir))
            {
                Log.Warn("[VoiceModFramework] Register: VoicesDir must not be empty.");
                return;
            }
            VoicePackRegistry.Register(config);
            Log.Warn($"[VoiceModFramework] Registered voice pack: {config.CharacterId} → {config.VoicesDir}");
        }

        public static IReadOnlyList<string> GetRegisteredCharacterIds()
            => VoicePackRegistry.All.Select(p => p.CharacterId).ToList();

        /// <summary>
        /// Returns false when no pack matches the ID, compared case-insensitively; otherwise it
        /// returns VoicePlayer's result for a folder such as &lt;VoicesDir&gt;/attack.
        /// </summary>
        public static bool PlayVoice(string characterId, string category, bool bypassCooldown = false)
        {
            var pack = VoicePackRegistry.GetByCharacterId(characterId);
            if (pack == null) return false;
            return VoicePlayer.PlayCustomCategory(Path.Combine(pack.VoicesDir, category), bypassCooldown);
        }

        public static bool PlayCurrentPackVoice(string category, bool bypassCooldown = false)
        {
            // ActivePack is preferred over RunPack; only when both are null does this return
            // false.
            var pack = VoicePlayer.ActivePack ?? VoicePlayer.RunPack;
            if (pack == null) return false;
            return VoicePlayer.PlayCustomCategory(Path.Combine(pack.VoicesDir, category), bypassCooldown);
        }
    }
}
