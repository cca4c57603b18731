using System.Reflection;
using HarmonyLib;

namespace MicControl
{
    [HarmonyPatch]
    internal static class PreprocessPatch
    {
        /// <summary>
        /// Resolved by name at patch time; if the type or method is missing, the Harmony patch for
        /// this class cannot be applied.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            const string type = "Dissonance.Audio.Capture.WebRtcPreprocessingPipeline";
            return AccessTools.Method(AccessTools.TypeByName(type), "PreprocessAudioFrame");
        }

        /// <summary>
        /// Runs before the pipeline, so Dissonance's own processing sees the gained and gated
        /// signal.
        /// </summary>
        private static void Prefix(float[] frame)
        {
            AudioProcessor.Process(frame);
        }

        // Postfix sees the processed frame, so the mic test plays back the filtered signal.
        private static void Postfix(float[] frame)
        {
            MicMonitor.Push(frame);
        }
    }
}
