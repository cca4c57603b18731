/*
 * Drives the MicControl plug-in through the game, Unity and Dissonance classes it hooks, and
 * checks its config entries, its Harmony patches, the rows it adds to a settings menu and its
 * handling of mic frames. The static constructor sets a 44.1 kHz output rate and loads the plug-in
 * once, so every test shares one plug-in, one config and its patches. Each test then builds and
 * opens its own menu and works only through what a player or the engine would touch. That means
 * moving the added sliders and clicking MIC TEST, feeding frames to PreprocessAudioFrame and
 * pulling device output with EngineLoop.PullAudio. Dispose destroys every menu a test built, so
 * later tests and template searches no longer see them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using HarmonyLib;
using MicControl;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches once per process and the audio and monitor state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MicControl.Tests
{
    /// <summary>
    /// Loads the plug-in as the example does, opens a game settings menu for each test, and goes through
    /// the stand-ins as the game would. Each test ends with the three settings back at their defaults.
    /// </summary>
    public class MicControlTests : IDisposable
    {
        /// <summary>
        /// One 10 ms frame at 48 kHz: 48000 / 100 = 480 samples, the length Process feeds.
        /// </summary>
        private const int Frame = 480;
        /// <summary>
        /// Shared by every test, as the plug-in is loaded once in the static constructor.
        /// </summary>
        private static readonly Plugin Plugin;
        private readonly List<GameObject> _menus = new List<GameObject>();
        private readonly GameObject _panel;
        /// <summary>
        /// Harmony patches the method, not the object, so a fresh instance per test still goes
        /// through the plug-in's processing.
        /// </summary>
        private readonly WebRtcPreprocessingPipeline _pipeline = new WebRtcPreprocessingPipeline();

        public MicControlTests()
        {
            // Activating the panel sends OnEnable to its SettingsOption components; the
            // MicControl_ rows the tests look up are present only after this.
            _panel = Menu("Menu");
            _panel.SetActive(true);
        }

        static MicControlTests()
        {
            // A 44.1 kHz device, set before the mic test's monitor first reads it.
            AudioSettings.outputSampleRate = 44100;
            Plugin = Game.LoadPlugin();
        }

        public void Dispose()
        {
            // The rows are gone when a test has destroyed every menu, as
            // MissingSliderTemplateOrBoxFrameIsWarnedAbout does, and then there are no sliders to
            // reset through.
            if (Row(_panel, "MicVolume") != null)
            {
                Move("MicVolume", 100);
                Move("NoiseGate", 0);
                Move("NoiseSuppression", 0);
                MicTest(false);
            }
            // root is the canvas that Game.BuildSettingsMenu put above each panel, so the whole
            // menu leaves the live objects and no later FindObjectsOfType call finds it.
            foreach (GameObject menu in _menus)
                Object.DestroyImmediate(menu.transform.root.gameObject);
        }

        [Fact]
        public void LoadingBindsTheSettingsAndPatchesTheGame()
        {
            // DefaultValue is an object, so these pass only if the bound defaults are ints: a
            // boxed 100f does not equal 100.
            Assert.Equal(100, Plugin.Config["Mic", "MicVolume"].DefaultValue);
            Assert.Equal(0, Plugin.Config["Mic", "NoiseGate"].DefaultValue);
            Assert.Equal(0, Plugin.Config["Mic", "NoiseSuppression"].DefaultValue);
            // Each patch's owner is the Harmony id it was applied with, compared here with
            // Plugin.Guid for the frame prefix and postfix and the OnEnable postfix.
            Patches pipeline = Harmony.GetPatchInfo(AccessTools.Method(typeof(WebRtcPreprocessingPipeline), "PreprocessAudioFrame"));
            Assert.Contains(pipeline.Prefixes, p => p.owner == Plugin.Guid);
            Assert.Contains(pipeline.Postfixes, p => p.owner == Plugin.Guid);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(SettingsOption), "OnEnable")).Postfixes,
                p => p.owner == Plugin.Guid);
        }

        [Fact]
        public void MicVolumeScalesEachFrameWithinFullScale()
        {
            // 150 scales by 1.5: 0.5 becomes 0.75 and -0.25 becomes -0.375, while 0.8 × 1.5 = 1.2
            // and -0.9 × 1.5 = -1.35 are held to 1 and -1.
            Move("MicVolume", 150);
            float[] frame = { 0.5f, -0.25f, 0.8f, -0.9f };
            _pipeline.PreprocessAudioFrame(frame);
            Assert.Equal(new[] { 0.75f, -0.375f, 1f, -1f }, frame);
        }

        [Fact]
        public void NoiseGateHoldsThenFadesQuietFramesAndReopensOnLoudOnes()
        {
            // 0.1 is -20 dBFS and 0.001 is -60 dBFS, so at 50 the loud frames open the gate and
            // the quiet ones fall below it. Quiet frames 1 to 20 still pass whole (200 ms of
            // hold), frame 21 is fading by its end, and by quiet frame 27 the gate is shut from
            // the first sample; a loud frame then reopens it fully by its last sample.
            Move("NoiseGate", 50);
            Assert.Equal(0.1f, Process(0.1f)[Frame - 1]);
            for (int i = 0; i < 20; i++)
                Assert.Equal(0.001f, Process(0.001f)[Frame - 1]);
            Assert.InRange(Process(0.001f)[Frame - 1], 0.0005f, 0.00099f);
            for (int i = 0; i < 5; i++)
                Process(0.001f);
            Assert.Equal(0f, Process(0.001f)[0]);
            Assert.Equal(0.1f, Process(0.1f)[Frame - 1]);

            // At 0 the gate is off: 30 quiet frames, well past the hold and fade above, all pass
            // unchanged.
            Move("NoiseGate", 0);
            for (int i = 0; i < 30; i++)
                Assert.Equal(0.001f, Process(0.001f)[Frame - 1]);
        }

        [Fact]
        public void NoiseSuppressionDrivesBackgroundSoundRemovalOnTheNextFrame()
        {
            VoiceSettings vs = VoiceSettings.Instance;
            Move("NoiseSuppression", 40);
            // The setting reaches VoiceSettings only in the Update that RunFrame sends: 40 turns
            // removal on with amount 40 / 100 = 0.4, and 0 turns it off.
            EngineLoop.RunFrame();
            Assert.True(vs.BackgroundSoundRemovalEnabled);
            Assert.Equal(0.4f, vs.BackgroundSoundRemovalAmount);
            Move("NoiseSuppression", 0);
            EngineLoop.RunFrame();
            Assert.False(vs.BackgroundSoundRemovalEnabled);
        }

        [Fact]
        public void OpeningTheMenuAddsTheFramedBlockOnce()
        {
            // The defaults in each label's format: a percentage for volume and suppression, a
            // plain number for the gate.
            Assert.Equal("MIC VOLUME: 100%", Label("MicVolume"));
            Assert.Equal("NOISE GATE: 0", Label("NoiseGate"));
            Assert.Equal("NOISE SUPPRESSION: 0%", Label("NoiseSuppression"));
            Assert.Equal("MIC TEST: OFF", Text("MicTest"));
            Assert.Equal("MIC TEST only works in-game.", Text("MicTestInfo"));
            Assert.Equal("MIC CONTROL", Text("Title"));

            // The frame is drawn first, behind the rows, their labels and the button, which it holds.
            Transform box = _panel.transform.Cast<Transform>().First();
            Assert.Equal("MicControl_Row_Box", box.name);
            // Each row's world rect must lie inside the box's; the info and title rows are not
            // checked.
            Rect frame = WorldRect(box);
            foreach (Transform row in _panel.transform.Cast<Transform>()
                         .Where(t => t.name.StartsWith("MicControl_Row_") && t != box && !t.name.EndsWith("Info") && !t.name.EndsWith("Title")))
            {
                Rect r = WorldRect(row);
                Assert.True(r.x >= frame.x && r.y >= frame.y && r.x + r.width <= frame.x + frame.width &&
                            r.y + r.height <= frame.y + frame.height, row.name);
            }

            // Reopening sends OnEnable again; an unchanged child count shows the second opening
            // adds no rows.
            int count = _panel.transform.Cast<Transform>().Count();
            _panel.SetActive(false);
            _panel.SetActive(true);
            Assert.Equal(count, _panel.transform.Cast<Transform>().Count());
        }

        [Fact]
        public void SlidersWriteTheirSettingsAndLabelsButNotTheGameSetting()
        {
            Move("MicVolume", 150);
            Move("NoiseGate", 30);
            Move("NoiseSuppression", 70);
            Assert.Equal(150, Plugin.Config["Mic", "MicVolume"].BoxedValue);
            Assert.Equal(30, Plugin.Config["Mic", "NoiseGate"].BoxedValue);
            Assert.Equal(70, Plugin.Config["Mic", "NoiseSuppression"].BoxedValue);
            Assert.Equal("MIC VOLUME: 150%", Label("MicVolume"));
            Assert.Equal("NOISE GATE: 30", Label("NoiseGate"));
            Assert.Equal("NOISE SUPPRESSION: 70%", Label("NoiseSuppression"));
            // The cloned sliders keep the template's persistent listener, yet moving them must
            // leave Game.LookSensitivity at its starting 1.
            Assert.Equal(1f, Game.LookSensitivity);
        }

        [Fact]
        public void MicTestPlaysProcessedFramesBackAfterThePrefill()
        {
            // Six 480-sample frames, 2880 samples or 60 ms at 48 kHz, are still below the prefill,
            // so the pull is silent; the seventh makes 3360 and the output then carries the
            // frames' 0.25.
            MicTest(true);
            Assert.Equal("MIC TEST: ON", Text("MicTest"));
            for (int i = 0; i < 6; i++)
                Process(0.25f);
            Assert.All(Pull(1), s => Assert.Equal(0f, s));
            Process(0.25f);
            Assert.All(Pull(1), s => Assert.Equal(0.25f, s));

            // Once switched off, frames fed are no longer played, so the pull is silent.
            MicTest(false);
            Assert.Equal("MIC TEST: OFF", Text("MicTest"));
            Process(0.25f);
            Assert.All(Pull(1), s => Assert.Equal(0f, s));
        }

        [Fact]
        public void GateThresholdRunsFromMinus70ToMinus25Dbfs()
        {
            // Each pair brackets the threshold at one end. At 1, 0.00033 (about -69.6 dBFS) opens
            // and 0.0003 (about -70.5) does not. At 100, 0.0575 (about -24.8) opens and 0.055
            // (about -25.2) does not.
            Move("NoiseGate", 1);
            Assert.True(Opens(0.00033f));
            Assert.False(Opens(0.0003f));
            Move("NoiseGate", 100);
            Assert.True(Opens(0.0575f));
            Assert.False(Opens(0.055f));
        }

        [Fact]
        public void MonitorRefillsThePrefillAfterAnUnderrunAndResyncsWhenTooFarBehind()
        {
            // A 1024-frame pull at 44.1 kHz takes 1024 × 48000 / 44100 ≈ 1114.6 input samples, so
            // 3360 samples cover three pulls (≈ 3343.7) and the fourth runs dry.
            MicTest(true);
            _pipeline.PreprocessAudioFrame(Constant(0.25f, 3360));
            for (int i = 0; i < 3; i++)
                Assert.Equal(0.25f, Pull(1)[1023]);
            Assert.All(Pull(1), s => Assert.Equal(0f, s));
            // After the underrun, 1440 samples are below the prefill, so output stays silent until
            // 1800 more arrive.
            _pipeline.PreprocessAudioFrame(Constant(0.25f, 1440));
            Assert.All(Pull(1), s => Assert.Equal(0f, s));
            _pipeline.PreprocessAudioFrame(Constant(0.25f, 1800));
            Assert.Equal(0.25f, Pull(1)[0]);

            // Past 200 ms queued, playback jumps to the newest 3200 samples.
            MicTest(false);
            MicTest(true);
            // 9600 samples of 0.1 (200 ms) plus 3200 of 0.2 go past that limit, so the first pull
            // reads only the 0.2 samples.
            _pipeline.PreprocessAudioFrame(Constant(0.1f, 9600));
            _pipeline.PreprocessAudioFrame(Constant(0.2f, 3200));
            Assert.All(Pull(1), s => Assert.Equal(0.2f, s));
        }

        [Fact]
        public void MonitorResamplesToTheDeviceRateIntoEveryChannel()
        {
            MicTest(true);
            // Input sample k holds k / 10000. Output frame 1000 sits at input position 1000 ×
            // 48000 / 44100 ≈ 1088.4, so its value is about 0.10884, and interleaved stereo puts
            // it at indexes 2000 and 2001.
            _pipeline.PreprocessAudioFrame(Enumerable.Range(0, 4000).Select(k => k / 10000f).ToArray());
            float[] stereo = Pull(2);
            Assert.Equal(1000 * 48000f / 44100 / 10000, stereo[2000], 4);
            Assert.Equal(stereo[2000], stereo[2001]);
        }

        [Fact]
        public void TemplateIsTheMenusOwnSliderAndNeverAnInjectedRow()
        {
            // With the fixture's menu also live, the second menu must clone its own
            // look-sensitivity slider, as the logged template path shows.
            GameObject other = Menu("OtherMenu");
            Assert.Contains("template: OtherMenu/Panel/LookSensitivityRow/LookSensitivity", Capture(() => other.SetActive(true)));

            // With its own slider gone, the menu takes a game slider from a live menu, never one
            // of the added MicControl_ rows.
            GameObject noSlider = Menu("NoSliderMenu");
            Object.DestroyImmediate(noSlider.transform.Find("LookSensitivityRow").gameObject);
            string log = Capture(() => noSlider.SetActive(true));
            Assert.Matches("template: (Menu|OtherMenu)/Panel/LookSensitivityRow/LookSensitivity", log);
        }

        [Fact]
        public void MissingSliderTemplateOrBoxFrameIsWarnedAbout()
        {
            // Without BoxFrame the MIC TEST row is still added, but the Box row is not.
            GameObject noFrame = Menu("NoFrameMenu");
            Object.DestroyImmediate(noFrame.transform.Find("BoxFrame").gameObject);
            Assert.Contains("BoxFrame not found, no frame added.", Capture(() => noFrame.SetActive(true)));
            Assert.NotNull(Row(noFrame, "MicTest"));
            Assert.Null(Row(noFrame, "Box"));

            // Every menu, the fixture's included, is destroyed first so no live slider is left to
            // serve as a template.
            foreach (GameObject menu in _menus)
                Object.DestroyImmediate(menu.transform.root.gameObject);
            GameObject noSlider = Menu("NoSliderMenu");
            Object.DestroyImmediate(noSlider.transform.Find("LookSensitivityRow").gameObject);
            Assert.Contains("No slider template (look sensitivity) found, sliders not added.",
                Capture(() => noSlider.SetActive(true)));
            Assert.DoesNotContain(noSlider.transform.Cast<Transform>(), t => t.name.StartsWith("MicControl_"));
        }

        /// <summary>
        /// Every menu is recorded so that Dispose can destroy it.
        /// </summary>
        private GameObject Menu(string name)
        {
            GameObject panel = Game.BuildSettingsMenu(name);
            _menus.Add(panel);
            return panel;
        }

        private static Transform Row(GameObject panel, string id) => panel.transform.Find("MicControl_Row_" + id);

        private void Move(string id, int value) => Row(_panel, id).GetComponentInChildren<Slider>(true).value = value;

        private string Text(string id) => Row(_panel, id).GetComponentInChildren<TextMeshProUGUI>(true).text;

        private string Label(string id) => Text(id + "_Label");

        /// <summary>Clicks MIC TEST until its label shows the wanted state.</summary>
        private void MicTest(bool on)
        {
            Button button = Row(_panel, "MicTest").GetComponentInChildren<Button>(true);
            button.onClick.Invoke();
            if (Text("MicTest") != (on ? "MIC TEST: ON" : "MIC TEST: OFF"))
                button.onClick.Invoke();
        }

        private static float[] Constant(float level, int length) => Enumerable.Repeat(level, length).ToArray();

        private float[] Process(float level)
        {
            float[] frame = Constant(level, Frame);
            _pipeline.PreprocessAudioFrame(frame);
            return frame;
        }

        /// <summary>Closes the gate with silence, then tells whether a frame at this level opens it.</summary>
        private bool Opens(float level)
        {
            // 30 silent frames are more than the 27 quiet frames that shut the gate in the hold
            // test, so each call starts shut; the new frame's last sample shows whether it opened.
            for (int i = 0; i < 30; i++)
                Process(0f);
            return Process(level)[Frame - 1] > 0f;
        }

        /// <summary>
        /// The count is in frames, so a stereo pull returns 2048 interleaved samples.
        /// </summary>
        private static float[] Pull(int channels) => EngineLoop.PullAudio(1024, channels);

        private static Rect WorldRect(Transform t)
        {
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            // Corners 0 and 2 are bottom-left and top-right, so together they span the whole rect.
            return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
        }

        private static string Capture(Action action)
        {
            // ManualLogSource writes to Console, so swapping Console.Out catches the plug-in's
            // log; finally puts the old writer back even when the action throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
