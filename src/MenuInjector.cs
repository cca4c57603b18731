/*
 * Adds a mic settings block to the game's settings menu by patching SettingsOption.OnEnable. When
 * a Title option is enabled, Inject clones existing menu objects into that option's parent to
 * build three config-bound slider rows, a mic-test toggle button, a note, a frame and a heading.
 * Every injected object is named with the Marker prefix, which stops a second injection into the
 * same parent and lets later steps find the block again. The call order in Inject matters: the
 * note looks up the button by name, and the frame measures everything added before it.
 */
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MicControl
{
    /// <summary>
    /// Harmony runs Postfix after every SettingsOption.OnEnable, including on the clones made
    /// during injection.
    /// </summary>
    [HarmonyPatch(typeof(SettingsOption), "OnEnable")]
    internal static class MenuInjector
    {
        // Marks injected rows so injection stays idempotent when the menu is shown again.
        private const string Marker = "MicControl_Row_";

        // Re-entrancy guard: the rows cloned during injection fire OnEnable themselves.
        private static bool _injecting;

        // The whole injected block is shifted right by this amount.
        private const float ShiftX = 18f;

        /// <summary>
        /// Only a Title option starts an injection, and its parent becomes the container for the
        /// new block. Any exception is logged instead of being passed back to the game's OnEnable.
        /// </summary>
        private static void Postfix(SettingsOption __instance)
        {
            if (_injecting || __instance == null)
                return;
            if (__instance.optionType != SettingsOptionType.Title)
                return;
            try
            {
                // The flag is cleared in the finally block, so a failed injection does not block
                // later attempts.
                _injecting = true;
                Inject(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Could not add mic sliders: " + e);
            }
            finally
            {
                _injecting = false;
            }
        }

        /// <summary>
        /// Injects three slider rows, a mic-test button, a note and a frame below the anchor option.
        /// </summary>
        private static void Inject(SettingsOption anchor)
        {
            // The injected objects become siblings of the anchor, so an anchor with no parent has
            // nowhere to put them.
            Transform anchorTf = anchor.transform;
            Transform parent = anchorTf.parent;
            if (parent == null)
                return;

            // If any sibling already carries the prefix, this menu has been built before, so
            // nothing is added again.
            foreach (Transform child in parent)
                if (child.name.StartsWith(Marker))
                    return;

            // Template: a slider option, preferring one from the same menu as the anchor.
            SettingsOption template = Object.FindObjectsOfType<SettingsOption>(true)
                .Where(o => o.optionType == SettingsOptionType.Slider && !o.name.StartsWith(Marker))
                .OrderByDescending(o => o.transform.root == anchorTf.root)
                .FirstOrDefault();
            // Candidates are slider options that were not injected here. OrderByDescending sorts
            // true first, so a slider under the anchor's root wins over any slider elsewhere.
            if (template == null)
            {
                Plugin.Log.LogWarning("No slider template (look sensitivity) found, sliders not added.");
                return;
            }

            // Logs the layout on every injection as an aid to matching positions.
            DumpHierarchy(anchor, template);

            RectTransform anchorRect = anchorTf as RectTransform;
            RectTransform templateRect = template.transform as RectTransform;
            // The row spacing is the taller of the two option heights, but never below 30.
            float step = Mathf.Max(templateRect.rect.height, anchorRect.rect.height, 30f);

            // Indices are multiples of step below the anchor. With step 40, the rows sit 116, 166
            // and 216 units down, 1.25 steps apart.
            AddRow(template, parent, anchorRect, 2.9f, step, "MicVolume", "MIC VOLUME", 0, 300, Plugin.MicVolume, "%");
            AddRow(template, parent, anchorRect, 4.15f, step, "NoiseGate", "NOISE GATE", 0, 100, Plugin.GateThreshold, "");
            AddRow(template, parent, anchorRect, 5.4f, step, "NoiseSuppression", "NOISE SUPPRESSION", 0, 100, Plugin.NoiseSuppression, "%");
            // The button goes 1.5 steps below the last row, at 276 units when step is 40.
            AddTestButton(anchor, parent, step, 6.9f);
            // Must run after AddTestButton, because it looks the button up by name.
            AddInfoText(template, parent, step);

            // Last call, because the frame has to be sized around the rows and the button above.
            AddFrame(parent, step);
        }

        /// <summary>
        /// A small note under the mic test button, cloned from a native label next to the template.
        /// </summary>
        private static void AddInfoText(SettingsOption template, Transform parent, float step)
        {
            // Looked up by name. The button object keeps this name even if AddTestButton stopped
            // early.
            Transform anchor = parent.Find(Marker + "MicTest");
            // The label style comes from the first text under the template's parent that is not
            // inside the template itself.
            TextMeshProUGUI source = template.transform.parent
                .GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(t => !t.transform.IsChildOf(template.transform));
            if (anchor == null || source == null)
                return;

            RectTransform anchorRect = anchor as RectTransform;
            GameObject go = Object.Instantiate(source.gameObject, parent);
            go.name = Marker + "MicTestInfo";
            go.SetActive(true);

            RectTransform rt = go.transform as RectTransform;
            rt.anchorMin = anchorRect.anchorMin;
            rt.anchorMax = anchorRect.anchorMax;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.localScale = Vector3.one;
            // About 1.3 times the button's width and 0.7 of a step tall, so short notes can wrap.
            rt.sizeDelta = new Vector2(anchorRect.rect.width * 1.3f, step * 0.7f);
            // The note's top edge (pivot y = 1) sits half the button's height plus a tenth of a
            // step below the button's pivot point.
            rt.localPosition = new Vector3(
                anchorRect.localPosition.x,
                // Just below the button.
                anchorRect.localPosition.y - anchorRect.rect.height * 0.5f - step * 0.1f,
                0f);

            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.text = "MIC TEST only works in-game.";
            label.fontSize = source.fontSize * 0.55f;
            label.alignment = TextAlignmentOptions.Top;
            label.enableWordWrapping = true;
            label.overflowMode = TextOverflowModes.Overflow;
            // Faded so it reads as a note.
            label.color = new Color(label.color.r, label.color.g, label.color.b, 0.7f);
        }

        /// <summary>
        /// A clone of BoxFrame wrapped around the injected block, placed first among the siblings so the
        /// rows render on top of it, plus a "MIC CONTROL" heading in its top-left corner.
        /// </summary>
        private static void AddFrame(Transform parent, float step)
        {
            // The frame is a copy of the menu's existing BoxFrame, so without one no frame is
            // drawn.
            Transform boxFrame = parent.Find("BoxFrame");
            if (boxFrame == null)
            {
                Plugin.Log.LogWarning("BoxFrame not found, no frame added.");
                return;
            }

            // Bounds across the rows AND their labels, so the frame holds the names as well as the controls.
            bool found = false;
            // min and max are in the parent's local space, so the frame can be sized and placed
            // there directly.
            Vector2 min = Vector2.zero, max = Vector2.zero;
            // Right edge taken from the rows only, not from the labels or the note.
            float? sliderRight = null;
            Vector3[] corners = new Vector3[4];
            // The first injected sibling found; its anchors are reused by the frame and the
            // heading.
            RectTransform first = null;
            foreach (Transform child in parent)
            {
                if (!child.name.StartsWith(Marker))
                    continue;
                RectTransform rt = child as RectTransform;
                if (rt == null)
                    continue;
                first = first ?? rt;

                // World corners are converted back into parent space, so this also works when the
                // rows are scaled or nested.
                rt.GetWorldCorners(corners);
                foreach (Vector3 world in corners)
                {
                    Vector3 local = parent.InverseTransformPoint(world);
                    if (!found)
                        min = max = local;
                    found = true;
                    min = Vector2.Min(min, local);
                    max = Vector2.Max(max, local);
                    // Only the rows and the button feed the right edge. The labels and the note
                    // (names ending in _Label or Info) are left out.
                    if (!child.name.EndsWith("_Label") && !child.name.EndsWith("Info"))
                        sliderRight = Mathf.Max(sliderRight ?? local.x, local.x);
                }
            }
            if (!found)
                return;

            float marginX = step * 0.25f;
            float marginBottom = step * 0.2f;
            // y points up, so max.y is the top edge; the larger top margin leaves room for the
            // heading placed just inside it.
            float marginTop = step * 0.9f;
            // With step 40, the margins are 10 on each side, 8 at the bottom and 36 at the top.
            min -= new Vector2(marginX, marginBottom);
            max += new Vector2(marginX, marginTop);
            // The right edge is then replaced, so text that sticks out past the controls does not
            // widen the frame.
            if (sliderRight != null)
                max.x = sliderRight.Value + marginX;

            GameObject frame = Object.Instantiate(boxFrame.gameObject, parent);
            frame.name = Marker + "Box";
            frame.SetActive(true);
            RectTransform frameRect = frame.transform as RectTransform;
            frameRect.anchorMin = first.anchorMin; // column-centred like the rows
            frameRect.anchorMax = first.anchorMax;
            frameRect.pivot = new Vector2(0.5f, 0.5f);
            frameRect.localScale = Vector3.one;
            // Setting size through the anchors gives the right size whether or not the anchors
            // stretch.
            frameRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, max.x - min.x);
            frameRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, max.y - min.y);
            // With a centre pivot, localPosition is the centre of the measured box.
            frameRect.localPosition = new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, 0f);
            // UI siblings draw in order, so moving the frame first puts it behind every row.
            frame.transform.SetAsFirstSibling();

            // Heading cloned from the native "CONTROLS" title so its style is native.
            TextMeshProUGUI source = Object.FindObjectsOfType<TextMeshProUGUI>(true)
                .Where(t => t.transform.root == parent.root && t.text != null && t.text.Trim().ToUpper() == "CONTROLS")
                .FirstOrDefault();
            // With no native title to copy, the frame is kept and the heading is left out.
            if (source == null)
                return;

            GameObject go = Object.Instantiate(source.gameObject, parent);
            go.name = Marker + "Title";
            go.SetActive(true);

            RectTransform titleRect = go.transform as RectTransform;
            titleRect.anchorMin = first.anchorMin;
            titleRect.anchorMax = first.anchorMax;
            titleRect.pivot = new Vector2(0f, 1f);
            titleRect.localScale = Vector3.one;
            // The pivot is the top-left corner, placed just inside the frame's top-left within the
            // larger top margin.
            titleRect.localPosition = new Vector3(min.x + marginX * 1.6f, max.y - step * 0.12f, 0f);

            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.text = "MIC CONTROL";
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>
        /// A button that toggles the local microphone test.
        /// </summary>
        private static void AddTestButton(SettingsOption anchor, Transform parent, float step, float index)
        {
            // The button is a copy of the Title anchor, moved 6.9 steps down and 18 units right
            // like the rows.
            GameObject go = Object.Instantiate(anchor.gameObject, parent);
            go.name = Marker + "MicTest";
            go.SetActive(true);

            RectTransform anchorRect = anchor.transform as RectTransform;
            RectTransform rt = go.transform as RectTransform;
            rt.anchorMin = anchorRect.anchorMin;
            rt.anchorMax = anchorRect.anchorMax;
            rt.pivot = anchorRect.pivot;
            rt.sizeDelta = anchorRect.sizeDelta;
            rt.localScale = Vector3.one;
            rt.anchoredPosition = anchorRect.anchoredPosition + new Vector2(ShiftX, -step * index);

            // This keeps the clone from passing Postfix's Title check when its OnEnable runs.
            go.GetComponent<SettingsOption>().optionType = SettingsOptionType.Button;

            Button button = go.GetComponentInChildren<Button>(true);
            TextMeshProUGUI text = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (button == null || text == null)
            {
                Plugin.Log.LogWarning("Push-to-talk button has no Button/Text, mic test button not added.");
                return;
            }

            // RemoveAllListeners only removes listeners added in code, so listeners set in the
            // Editor are switched off here. Without this, a click would still run the original
            // option's action.
            for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                button.onClick.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            button.onClick.RemoveAllListeners();

            // Reads MicMonitor.Enabled, so the label matches the actual state after each toggle.
            void ShowState()
            {
                text.text = MicMonitor.Enabled ? "MIC TEST: ON" : "MIC TEST: OFF";
            }

            ShowState();
            button.onClick.AddListener(() =>
            {
                MicMonitor.SetEnabled(!MicMonitor.Enabled);
                ShowState();
            });
        }

        /// <summary>
        /// A slider row cloned from the template, bound to a config entry, with a label showing its value.
        /// </summary>
        private static void AddRow(SettingsOption template, Transform parent, RectTransform anchorRect, float index, float step,
            string id, string label, int min, int max, ConfigEntry<int> entry, string unit)
        {
            // Each row is a clone of the template slider, placed index steps below the anchor and
            // shifted right by ShiftX.
            GameObject go = Object.Instantiate(template.gameObject, parent);
            go.name = Marker + id;
            go.SetActive(true);

            RectTransform rt = go.transform as RectTransform;
            rt.anchorMin = anchorRect.anchorMin;
            rt.anchorMax = anchorRect.anchorMax;
            rt.pivot = anchorRect.pivot;
            rt.anchoredPosition = anchorRect.anchoredPosition + new Vector2(ShiftX, -step * index);
            rt.localScale = Vector3.one;

            // After this, the clone no longer counts as a Slider option.
            go.GetComponent<SettingsOption>().optionType = SettingsOptionType.Button;

            Slider slider = go.GetComponentInChildren<Slider>(true);
            if (slider == null)
            {
                Plugin.Log.LogWarning("Template has no slider (" + id + ")");
                return;
            }

            // Switches off the template's Editor-set and code-added listeners so moving this
            // slider only changes this entry.
            for (int i = 0; i < slider.onValueChanged.GetPersistentEventCount(); i++)
                slider.onValueChanged.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            slider.onValueChanged.RemoveAllListeners();
            // wholeNumbers keeps the values integer, to match the int config entry.
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = true;

            TextMeshProUGUI text = null;
            // The label keeps the same offset from the row that the source text has from the
            // template.
            TextMeshProUGUI source = template.transform.parent
                .GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(t => !t.transform.IsChildOf(template.transform));
            if (source != null)
            {
                GameObject labelGo = Object.Instantiate(source.gameObject, parent);
                labelGo.name = Marker + id + "_Label";
                labelGo.SetActive(true);

                RectTransform labelRect = labelGo.transform as RectTransform;
                RectTransform sourceRect = source.transform as RectTransform;
                labelRect.anchorMin = rt.anchorMin;
                labelRect.anchorMax = rt.anchorMax;
                labelRect.pivot = sourceRect.pivot;
                labelRect.sizeDelta = sourceRect.sizeDelta;
                labelRect.localScale = Vector3.one;
                labelRect.localPosition = rt.localPosition + (sourceRect.localPosition - template.transform.localPosition);
                text = labelGo.GetComponent<TextMeshProUGUI>();
            }

            // Shows, for example, "MIC VOLUME: 150%". NOISE GATE has no unit, so it shows "NOISE
            // GATE: 40".
            void ShowValue(int value)
            {
                if (text != null)
                    text.text = string.Format("{0}: {1}{2}", label, value, unit);
            }

            // SetValueWithoutNotify sets the start value without firing the listener, so building
            // the menu writes nothing back to config.
            slider.SetValueWithoutNotify(entry.Value);
            ShowValue(entry.Value);
            slider.onValueChanged.AddListener(value =>
            {
                // Each move writes the rounded value to config and updates the cached DSP values.
                // NoiseSuppression is not used by Refresh; Plugin.Update picks up that change
                // instead.
                int rounded = Mathf.RoundToInt(value);
                entry.Value = rounded;
                ShowValue(rounded);
                AudioProcessor.Refresh();
            });
        }

        /// <summary>
        /// Logs the anchor and template paths, each sibling's position, size and option type, and
        /// the template's texts, all as one log entry.
        /// </summary>
        private static void DumpHierarchy(SettingsOption anchor, SettingsOption template)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[MicControl] anchor: " + PathOf(anchor.transform));
            sb.AppendLine("[MicControl] template: " + PathOf(template.transform));
            foreach (Transform child in anchor.transform.parent)
            {
                RectTransform rt = child as RectTransform;
                sb.AppendLine(string.Format("  sibling '{0}' pos={1} size={2} opt={3}",
                    child.name,
                    rt != null ? rt.anchoredPosition.ToString() : "-",
                    rt != null ? rt.rect.size.ToString() : "-",
                    child.GetComponent<SettingsOption>()?.optionType));
            }
            foreach (TextMeshProUGUI t in template.GetComponentsInChildren<TextMeshProUGUI>(true))
                sb.AppendLine("  template text '" + t.name + "' = '" + t.text + "'");
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Builds a slash-separated path from the root down, for example "Canvas/Settings/Option",
        /// by adding each parent's name to the front.
        /// </summary>
        private static string PathOf(Transform t)
        {
            StringBuilder sb = new StringBuilder(t.name);
            while (t.parent != null)
            {
                t = t.parent;
                sb.Insert(0, t.name + "/");
            }
            return sb.ToString();
        }
    }
}
