/*
 * Keeps registered voice packs in memory, at most one per character ID compared
 * case-insensitively, and finds the pack for the local player's character in a run.
 */
using System.Collections.Generic;
using System.Linq;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Runs;

namespace VoiceModFramework
{
    internal static class VoicePackRegistry
    {
        private static readonly List<VoicePackConfig> _packs = new();

        public static IReadOnlyList<VoicePackConfig> All => _packs;

        internal static void Register(VoicePackConfig config)
        {
            // Removing before adding lets the newest registration replace older ones, e.g.
            // registering "ironclad" after "Ironclad" leaves only the later pack.
            _packs.RemoveAll(p => p.CharacterId.Equals(config.CharacterId, System.StringComparison.OrdinalIgnoreCase));
            _packs.Add(config);
        }

        public static VoicePackConfig? GetByCharacterId(string charId) =>
            _packs.FirstOrDefault(p => p.CharacterId.Equals(charId, System.StringComparison.OrdinalIgnoreCase));

        public static VoicePackConfig? FindActivePack(IRunState runState)
        {
            // Returns null when the run state, its player list, the local player or that player's
            // character is missing, or when no pack matches the ID.
            if (runState?.Players == null) return null;
            var localPlayer = LocalContext.GetMe(runState.Players);
            if (localPlayer == null) return null;
            var charId = localPlayer.Character?.Id.Entry;
            if (charId == null) return null;
            return GetByCharacterId(charId);
        }
    }
}
