// Stand-in for UnityEngine.UI (Canvas, CanvasScaler, Graphic, Text, Image, RawImage — stored values, nothing drawn) — not the engine's code.
namespace UnityEngine
{
    public partial class CanvasRenderer : Component
    {
        public CanvasRenderer() { RectTransform.Ensure(gameObject); }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color GetColor() => color;
    }
}

namespace UnityEngine.UI
{

    public partial class Canvas : UnityEngine.Behaviour
    {
        /// <summary>
        /// Canvas sits in UnityEngine.UI in this stub, unlike Unity, where it is
        /// UnityEngine.Canvas.
        /// </summary>
        public Canvas() { RectTransform.Ensure(gameObject); }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    public partial class CanvasScaler : UnityEngine.Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public partial class Graphic : UnityEngine.Behaviour
    {
        public Graphic() { RectTransform.Ensure(gameObject); }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => RectTransform.Ensure(gameObject);
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class Text : MaskableGraphic
    {
        public Text() { color = new Color(0.196f, 0.196f, 0.196f, 1f); }
        string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
    }

    public partial class Image : MaskableGraphic
    {
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
