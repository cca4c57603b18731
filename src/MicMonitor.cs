using UnityEngine;

namespace MicControl
{
    /// <summary>
    /// Plays the mic back locally so you can hear the noise gate and noise suppression.
    /// Fed from PreprocessPatch, which already runs on the capture thread - no extra capture path or device grab.
    ///
    /// Frames arrive at 48 kHz on the capture thread; playback runs on Unity's audio thread at the device rate.
    /// The ring is drained at the ratio of the two rates with linear interpolation.
    /// </summary>
    internal class MicMonitor : MonoBehaviour
    {
        private const int InputRate = 48000;    // rate frames are pushed at
        private const int Capacity = InputRate; // 1 s ring
        /// <summary>
        /// 3200 samples; playback waits until this much is queued after enabling or after an
        /// underrun.
        /// </summary>
        private const int PrimeSamples = InputRate / 15; // ~66 ms prefill so playback starts on a stable buffer
        /// <summary>
        /// 9600 samples; beyond this, the read position jumps forward to leave exactly PrimeSamples
        /// queued, dropping the older audio.
        /// </summary>
        private const int MaxBuffered = InputRate / 5;   // ~200 ms - resync instead of letting latency grow

        private static readonly object Lock = new object();
        private static readonly float[] Ring = new float[Capacity];
        private static long _write;     // absolute write index
        /// <summary>
        /// Example: a 44.1 kHz device gives 48000/44100 ≈ 1.088 input samples per output sample.
        /// </summary>
        private double _ratio = 1.0;    // InputRate / output rate - playback speed, computed in Awake
        private static double _read;    // absolute, fractional
        private static bool _primed;
        private static volatile bool _enabled;
        private static MicMonitor _instance;

        public static bool Enabled => _enabled;

        /// <summary>
        /// The monitor object is created once and kept across scene loads; disabling only stops
        /// Push and silences the output.
        /// </summary>
        public static void SetEnabled(bool value)
        {
            if (value)
            {
                if (_instance == null)
                {
                    var go = new GameObject("MicControl_Monitor");
                    Object.DontDestroyOnLoad(go);
                    _instance = go.AddComponent<MicMonitor>();
                }
                lock (Lock)
                {
                    // Skips any stale audio left in the ring, so playback starts from new frames.
                    _read = _write;
                    _primed = false;
                }
                _enabled = true;
            }
            else
            {
                _enabled = false;
            }
        }

        private void Awake()
        {
            _ratio = (double)InputRate / AudioSettings.outputSampleRate;
            // A looping silent clip keeps the AudioSource playing so OnAudioFilterRead is called.
            AudioClip clip = AudioClip.Create("MicControl_Silence", 1024, 1, AudioSettings.outputSampleRate, false);
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 0;
            src.playOnAwake = false;
            src.ignoreListenerPause = true;
            src.Play();
        }

        /// <summary>Called from the capture thread with each processed frame.</summary>
        public static void Push(float[] frame)
        {
            if (!_enabled)
                return;
            lock (Lock)
            {
                for (int i = 0; i < frame.Length; i++)
                    Ring[(_write + i) % Capacity] = frame[i];
                _write += frame.Length;
                if (_write - _read > MaxBuffered)
                    _read = _write - PrimeSamples;
            }
        }

        /// <summary>Audio thread. Ring samples are consumed at InputRate, emitted at the device rate.</summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Unity interleaves the channels, so one mono sample is copied into every channel of
            // each output frame.
            int frames = data.Length / channels;
            if (!_enabled)
            {
                System.Array.Clear(data, 0, data.Length);
                return;
            }

            lock (Lock)
            {
                double available = _write - _read;
                if (!_primed)
                {
                    if (available < PrimeSamples)
                    {
                        System.Array.Clear(data, 0, data.Length);
                        return;
                    }
                    _primed = true;
                }
                // Interpolation reads one sample past the integer position.
                if (available < frames * _ratio + 2)
                {
                    _primed = false;
                    System.Array.Clear(data, 0, data.Length);
                    return;
                }
                for (int i = 0; i < frames; i++)
                {
                    // Both _read and _write are absolute positions, so the modulo maps them into
                    // the ring and the difference gives the buffered amount.
                    long idx = (long)_read;
                    float frac = (float)(_read - idx);
                    float s0 = Ring[idx % Capacity];
                    float s1 = Ring[(idx + 1) % Capacity];
                    float s = s0 + (s1 - s0) * frac;
                    for (int c = 0; c < channels; c++)
                        data[i * channels + c] = s;
                    _read += _ratio;
                }
            }
        }
    }
}
