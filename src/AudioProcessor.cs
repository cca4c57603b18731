/*
 * Applies a volume gain to each audio frame, clipped to the range -1 to 1, and then, if a
 * threshold is set, a noise gate. The gate opens when the frame's RMS reaches the threshold, stays
 * open for a set number of frames after it drops, and fades per sample. Refresh turns the config
 * values into cached numbers, and Process reads them once per frame. The gate state carries over
 * from one Process call to the next, so frames must arrive in stream order.
 */
using BepInEx.Configuration;

namespace MicControl
{
    internal static class AudioProcessor
    {
        /// <summary>
        /// Written by Refresh and read by Process, which can run on different threads.
        /// </summary>
        private static volatile float _gain = 1f;
        private static volatile float _gateThresholdRms;
        /// <summary>
        /// Current gate multiplier, from 0 (closed) to 1 (open). It persists between frames so a
        /// fade can continue across frame boundaries.
        /// </summary>
        private static float _gateGain = 1f;

        private const int HoldFrames = 20;
        private const float ReleasePerSample = 0.00041666668f; // full release over 2400 samples
        private const float AttackPerSample = 0.004166667f;    // full attack over 240 samples
        private static int _holdLeft;

        public static void Refresh()
        {
            // For example, 150 gives a gain of 1.5 and 0 mutes the mic.
            _gain = Plugin.MicVolume.Value / 100f;
            int threshold = Plugin.GateThreshold.Value;
            // 0 = gate off. 1..100 sweeps the threshold from -70 dBFS up to -25 dBFS.
            _gateThresholdRms = threshold <= 0
                ? 0f
                : (float)System.Math.Pow(10, (-70 + 45.0 * (threshold - 1) / 99) / 20);
        }

        public static void Process(float[] frame)
        {
            // Both values are read once, so one frame uses the same settings even if Refresh runs
            // partway through it.
            float gain = _gain;
            float gateRms = _gateThresholdRms;

            if (gain != 1f)
            {
                for (int i = 0; i < frame.Length; i++)
                {
                    float v = frame[i] * gain;
                    frame[i] = v > 1f ? 1f : (v < -1f ? -1f : v);
                }
            }

            // Turning the gate off resets its state, so turning it back on starts fully open with
            // no hold.
            if (gateRms <= 0f)
            {
                _gateGain = 1f;
                _holdLeft = 0;
                return;
            }

            double sumSq = 0;
            for (int i = 0; i < frame.Length; i++)
                sumSq += frame[i] * frame[i];
            // The RMS is measured after the gain, so the threshold applies to the amplified
            // signal.
            bool open = (float)System.Math.Sqrt(sumSq / frame.Length) >= gateRms;

            if (open)
            {
                _holdLeft = HoldFrames;
            }
            else if (_holdLeft > 0)
            {
                _holdLeft--;
                open = true;
            }

            // A full close from 1 takes 2400 samples, while a full open takes 240.
            float target = open ? 1f : 0f;
            // Per-sample ramp gives a click-free fade without needing a DSP dependency.
            for (int i = 0; i < frame.Length; i++)
            {
                if (_gateGain < target)
                    _gateGain = System.Math.Min(target, _gateGain + AttackPerSample);
                else if (_gateGain > target)
                    _gateGain = System.Math.Max(target, _gateGain - ReleasePerSample);
                frame[i] *= _gateGain;
            }
        }
    }
}
