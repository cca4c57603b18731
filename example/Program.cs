// The host's part, through the stand-ins in stubs/: BepInEx loads the plug-in, the game lays out and
// opens its settings menu, the user moves the sliders and clicks MIC TEST, Dissonance's capture side
// feeds mic frames and Unity's audio loop pulls the mic test's playback.
using System;
using System.Linq;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using MicControl;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;

Plugin plugin = Game.LoadPlugin();
GameObject panel = Game.BuildSettingsMenu("SettingsCanvas");

Console.WriteLine("== open the settings menu");
panel.SetActive(true);
int opened = panel.transform.Cast<Transform>().Count();
panel.SetActive(false);
panel.SetActive(true);
Console.WriteLine($"== opened again: {opened} children before, {panel.transform.Cast<Transform>().Count()} after");
foreach (RectTransform row in panel.transform.Cast<RectTransform>().Where(t => t.name.StartsWith("MicControl_")))
    Console.WriteLine($"  {row.name,-38} pos={row.anchoredPosition} size={row.rect.size} " +
                      $"text='{row.GetComponentInChildren<TextMeshProUGUI>(true)?.text}'");

EngineLoop.RunFrame();
Show();
Slider("MicVolume").value = 150;
Slider("NoiseGate").value = 40;
Slider("NoiseSuppression").value = 60;
Transform micTest = panel.transform.Find("MicControl_Row_MicTest");
micTest.GetComponentInChildren<Button>(true).onClick.Invoke();
Console.WriteLine($"== sliders moved to 150, 40 and 60, then {micTest.GetComponentInChildren<TextMeshProUGUI>(true).text}");
EngineLoop.RunFrame();
Show();

Console.WriteLine("== 48 kHz mic frames of 10 ms, loud then quiet, each followed by 10 ms of device output");
var pipeline = new WebRtcPreprocessingPipeline();
for (int n = 0; n < 34; n++)
{
    float amplitude = n < 8 ? 0.2f : 0.002f;
    float[] frame = Enumerable.Range(0, 480).Select(i => amplitude * MathF.Sin(i * MathF.PI / 24)).ToArray();
    float before = Level(frame);
    pipeline.PreprocessAudioFrame(frame);
    float[] played = EngineLoop.PullAudio(AudioSettings.outputSampleRate / 100, 2);
    Console.WriteLine($"  frame {n,2}: in {Db(before)}, out {Db(Level(frame))}, mic test plays {Db(Level(played))}");
}
Console.WriteLine($"== game setting behind the cloned slider: LookSensitivity = {Game.LookSensitivity}");

Slider Slider(string id) => panel.transform.Find("MicControl_Row_" + id).GetComponentInChildren<Slider>(true);

void Show()
{
    foreach (string key in new[] { "MicVolume", "NoiseGate", "NoiseSuppression" })
        Console.WriteLine($"  Mic/{key} = {plugin.Config["Mic", key].BoxedValue}, label " +
                          $"'{panel.transform.Find($"MicControl_Row_{key}_Label").GetComponent<TextMeshProUGUI>().text}'");
    VoiceSettings vs = VoiceSettings.Instance;
    Console.WriteLine($"  VoiceSettings: BackgroundSoundRemovalEnabled={vs.BackgroundSoundRemovalEnabled}, " +
                      $"BackgroundSoundRemovalAmount={vs.BackgroundSoundRemovalAmount}");
}

static float Level(float[] samples) => MathF.Sqrt(samples.Sum(s => s * s) / samples.Length);

static string Db(float rms) => rms > 0 ? $"{20 * MathF.Log10(rms),6:F1} dBFS" : "silence    ";

/// <summary>What BepInEx and the game do to start the plug-in and lay out its settings menu.</summary>
public static class Game
{
    /// <summary>The game setting that the look-sensitivity slider drives.</summary>
    public static float LookSensitivity = 1f;

    /// <summary>As BepInEx does: on its manager object, where Awake binds, refreshes and patches.</summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// A settings panel laid out like the game's, closed: a BoxFrame, the CONTROLS heading, the
    /// push-to-talk Title row and the look-sensitivity slider row with its label beside it.
    /// </summary>
    public static GameObject BuildSettingsMenu(string canvas)
    {
        GameObject panel = Ui("Panel", Ui(canvas, null, 0, 0, 1920, 1080).transform, 0, 0, 800, 600);
        panel.SetActive(false);
        Ui("BoxFrame", panel.transform, 0, 0, 700, 500);
        Text(Ui("Heading", panel.transform, -250, 260, 200, 40), "CONTROLS", 36);

        GameObject pushToTalk = Ui("PushToTalk", panel.transform, 0, 200, 500, 40);
        pushToTalk.AddComponent<SettingsOption>().optionType = SettingsOptionType.Title;
        GameObject button = Ui("Button", pushToTalk.transform, 0, 0, 500, 40);
        button.AddComponent<Button>();
        Text(Ui("Text", button.transform, 0, 0, 500, 40), "PUSH TO TALK: V", 28);

        Transform row = Ui("LookSensitivityRow", panel.transform, 0, 150, 500, 40).transform;
        Text(Ui("Label", row, -150, 0, 200, 40), "LOOK SENSITIVITY", 28);
        GameObject look = Ui("LookSensitivity", row, 100, 0, 300, 30);
        look.AddComponent<SettingsOption>().optionType = SettingsOptionType.Slider;
        Slider slider = Ui("Slider", look.transform, 0, 0, 300, 30).AddComponent<Slider>();
        slider.minValue = 0.1f;
        slider.maxValue = 10f;
        slider.SetValueWithoutNotify(LookSensitivity);
        UnityEventTools.AddPersistentListener(slider.onValueChanged, value => LookSensitivity = value);
        return panel;
    }

    private static GameObject Ui(string name, Transform parent, float x, float y, float width, float height)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(width, height);
        return go;
    }

    private static void Text(GameObject go, string text, float size)
    {
        var label = go.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
    }
}
