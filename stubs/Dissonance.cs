// Stand-in for the Dissonance voice chat library: its voice settings and the capture side's
// preprocessing stage. The WebRTC and background sound removal processing is not rebuilt: the frame
// passes through.
using System.Runtime.CompilerServices;

namespace Dissonance.Config
{
    public class VoiceSettings
    {
        public static VoiceSettings Instance { get; } = new VoiceSettings();

        public bool BackgroundSoundRemovalEnabled { get; set; }

        public float BackgroundSoundRemovalAmount { get; set; }
    }
}

namespace Dissonance.Audio.Capture
{
    public class WebRtcPreprocessingPipeline
    {
        /// <summary>The capture side calls this with each 48 kHz mono frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreprocessAudioFrame(float[] frame)
        {
        }
    }
}
