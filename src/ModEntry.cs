/*
 * Mod entry point: the game calls Init, which creates a Harmony instance for the voice patches,
 * registers voice packs found on disk, and then defers config registration.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Modding;

namespace VoiceModFramework
{
    [ModInitializer("Init")]
    public static class ModEntry
    {
        private static Harmony? _harmony;

        public static void Init()
        {
            Log.Warn("[VoiceModFramework] Initializing...");
            _harmony = new Harmony("com.peldarel.voicemodframework");
            VoicePatch.Register(_harmony);
            VoicePackLoader.DiscoverAndRegister();
            ModConfigBridge.DeferredRegister();
            Log.Warn("[VoiceModFramework] Loaded.");
        }
    }
}
