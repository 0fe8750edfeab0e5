using System.IO;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Modding;
using VoiceModFramework;

namespace VoicePackAddOn
{
    /// <summary>
    /// An add-on that brings its own voice pack: it registers the voices in its own folder through
    /// VoiceModApi, lists the registered characters and plays its greeting.
    /// </summary>
    [ModInitializer("Init")]
    public static class AddOnEntry
    {
        public static void Init()
        {
            string ownDir = Path.GetDirectoryName(typeof(AddOnEntry).Assembly.Location) ?? ".";
            VoiceModApi.Register(new VoicePackConfig
            {
                CharacterId = "SILENT",
                VoicesDir = Path.Combine(ownDir, "voices"),
            }.WithDisplayName("The Silent (add-on)"));

            Log.Warn("[VoicePackAddOn] Registered characters: " + string.Join(", ", VoiceModApi.GetRegisteredCharacterIds()));
            bool played = VoiceModApi.PlayVoice("SILENT", "greeting", bypassCooldown: true);
            Log.Warn($"[VoicePackAddOn] Greeting played: {played}");
        }
    }
}
