// Stand-in for UnityEngine.UI graphics (Unity UI): Graphic, Image, Text, RawImage, Canvas hold their values, no rendering.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get => fill; set => fill = System.Math.Clamp(value, 0f, 1f); }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Canvas : Behaviour
    {
        // No layout or rendering pass exists here: sizes and positions stay as the code set them.
        public static void ForceUpdateCanvases() { }
    }
}
