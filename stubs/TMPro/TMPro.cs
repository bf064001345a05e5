// Stand-in for TextMesh Pro (TMP_Text, TextMeshPro, TextMeshProUGUI, TMP_FontAsset, TMP_Settings — stored values, nothing drawn) — not the package's code.
using System;
using System.Linq;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
        Converted = 65535
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public partial class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public partial class TMP_FontAsset : TMP_Asset
    {
        public bool HasCharacter(char c) => true;
    }

    public partial class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static bool enableWordWrapping { get; set; } = true;
        public static bool enableKerning { get; set; } = true;
        public static TMP_Settings instance { get; set; }
    }

    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public void SetText(string t) => text = t;
        public void SetText(string format, float arg0) => text = format.Replace("{0}", arg0.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableKerning { get; set; } = true;
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float preferredWidth => (_text.Split('\n').Max(l => l.Length)) * fontSize * 0.5f;
        public float preferredHeight => (_text.Split('\n').Length) * fontSize * 1.2f;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Renderer renderer => GetComponent<MeshRenderer>();
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
