/*
 * BepInEx entry point. Awake binds the three integer mic settings, fills AudioProcessor's cached
 * values, and applies every Harmony patch in the assembly. Each frame, Update copies
 * NoiseSuppression into Dissonance's VoiceSettings, but only when the value differs from the one
 * last applied.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Dissonance.Config;

namespace MicControl
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "cytedex.miccontrol";
        public const string Name = "MicControl";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<int> MicVolume;
        internal static ConfigEntry<int> GateThreshold;
        internal static ConfigEntry<int> NoiseSuppression;

        /// <summary>
        /// Starts at -1, outside the 0..100 range the entry is bound with, so the first Update
        /// always tries to apply it.
        /// </summary>
        private int _appliedSuppression = -1;

        private void Awake()
        {
            Log = Logger;
            MicVolume = Config.Bind("Mic", "MicVolume", 100,
                new ConfigDescription("Microphone input volume in percent.",
                    new AcceptableValueRange<int>(0, 300)));
            GateThreshold = Config.Bind("Mic", "NoiseGate", 0,
                new ConfigDescription("Noise gate threshold (0 = off, 100 = very strict).",
                    new AcceptableValueRange<int>(0, 100)));
            NoiseSuppression = Config.Bind("Mic", "NoiseSuppression", 0,
                new ConfigDescription("RNNoise background noise removal in percent (0 = off).",
                    new AcceptableValueRange<int>(0, 100)));

            // Runs before PatchAll, so the processing patch never uses gain and threshold values
            // that have not been computed.
            AudioProcessor.Refresh(); // compute the cached DSP values now, not on the first frame
            // PatchAll picks up each [HarmonyPatch] class in this assembly, which covers the menu
            // and the capture patches.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{Name} {Version} loaded");
        }

        private void Update()
        {
            ApplySuppression();
        }

        /// <summary>
        /// NoiseSuppression drives Dissonance's own background sound removal. Retried every frame until
        /// VoiceSettings is available, and applied again whenever the value changes.
        /// </summary>
        internal void ApplySuppression()
        {
            int want = NoiseSuppression.Value;
            // Makes the per-frame call do nothing until the value changes.
            if (want == _appliedSuppression)
                return;
            try
            {
                VoiceSettings vs = VoiceSettings.Instance;
                // Returns without recording the value, so the next frame tries again.
                if (vs == null)
                    return;
                vs.BackgroundSoundRemovalEnabled = want > 0;
                // For example, 40 turns removal on with amount 0.4, while 0 turns it off with
                // amount 0.
                vs.BackgroundSoundRemovalAmount = want / 100f;
                // Recorded only after both assignments succeed.
                _appliedSuppression = want;
            }
            catch (System.Exception e)
            {
                // _appliedSuppression stays unchanged, so the next frame tries again and logs
                // again if it fails.
                Log.LogWarning("Could not apply noise suppression yet: " + e.Message);
            }
        }
    }
}
