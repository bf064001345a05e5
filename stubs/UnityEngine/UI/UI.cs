// Stand-in for UnityEngine.UI (Canvas, CanvasScaler, Graphic, Text, Image, RawImage — stored values, nothing drawn) — not the engine's code.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class CanvasRenderer : Component
    {
        public CanvasRenderer() { RectTransform.Ensure(gameObject); }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public Color GetColor() => color;
        public void SetColor(Color c) => color = c;
    }
}

namespace UnityEngine.UI
{

    public partial class Canvas : UnityEngine.Behaviour
    {
        public Canvas() { RectTransform.Ensure(gameObject); }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int targetDisplay { get; set; }
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
    }

    public partial class CanvasScaler : UnityEngine.Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;

        // The canvas scale this scaler gives for the current screen (Unity's width/height log blend for ScaleWithScreenSize).
        internal static float FactorFor(CanvasScaler s)
        {
            if (!s || !s.enabled) return 1f;
            switch (s.uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    if (s.referenceResolution.x <= 0f || s.referenceResolution.y <= 0f || Screen.width <= 0 || Screen.height <= 0) return 1f;
                    double lw = Math.Log(Screen.width / s.referenceResolution.x, 2), lh = Math.Log(Screen.height / s.referenceResolution.y, 2);
                    switch (s.screenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return (float)Math.Min(Screen.width / s.referenceResolution.x, Screen.height / s.referenceResolution.y);
                        case ScreenMatchMode.Shrink: return (float)Math.Max(Screen.width / s.referenceResolution.x, Screen.height / s.referenceResolution.y);
                        default: return (float)Math.Pow(2, lw + (lh - lw) * s.matchWidthOrHeight);
                    }
                case ScaleMode.ConstantPixelSize: return s.scaleFactor > 0f ? s.scaleFactor : 1f;
                default: return 1f;
            }
        }
    }

    public partial class Graphic : UnityEngine.Behaviour
    {
        public Graphic() { RectTransform.Ensure(gameObject); }
        static Material s_Default;
        public static Material defaultGraphicMaterial => s_Default ? s_Default : (s_Default = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
        Material _material;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get => _material ? _material : defaultGraphicMaterial; set => _material = value; }
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => RectTransform.Ensure(gameObject);
        public Canvas canvas => GetComponentInParent<Canvas>();
        public int depth => -1;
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
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public float lineSpacing { get; set; } = 1f;
        public override Texture mainTexture => null;
        // Layout estimate: about half an em per character, one line per newline.
        public float preferredWidth => (_text.Split('\n').Max(l => l.Length)) * fontSize * 0.5f;
        public float preferredHeight => (_text.Count(c => c == '\n') + 1) * fontSize * lineSpacing;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => _override ? _override : sprite; set => _override = value; }
        Sprite _override;
        public Type type { get; set; }
        float _fill = 1f;
        public override Texture mainTexture => overrideSprite ? overrideSprite.texture : base.mainTexture;
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture ? texture : base.mainTexture;
    }
}
