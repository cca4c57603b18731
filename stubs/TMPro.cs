// Stand-in for TextMeshPro's UI text: the text and its style, without layout or rendering.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top }

    public enum TextOverflowModes { Ellipsis, Overflow }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public Color color = new Color(1f, 1f, 1f, 1f);
    }
}
