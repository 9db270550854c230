// Stand-in for Unity's UI package (UnityEngine.UI): the Image and CanvasScaler members that the plug-in sets.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize
        }

        /// <summary>
        /// These are only stored here, while Unity's CanvasScaler resizes its Canvas from them.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
