// Stand-in for TextMeshPro (TMPro): a font asset and a text component that holds what it is given.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
    }

    /// <summary>
    /// Unlike TMPro, these properties only store values; nothing is laid out or drawn.
    /// </summary>
    public class TextMeshProUGUI : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public Color color { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; }
        public bool raycastTarget { get; set; }
        public string text { get; set; }
    }
}
