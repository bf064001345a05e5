// Stand-in for TextMesh Pro (TMP_Text, TextMeshPro, TextMeshProUGUI, TMP_FontAsset, TMP_Settings — stored values, nothing drawn) — not the package's code.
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

    public partial class TMP_Asset : ScriptableObject
    {
    }

    public partial class TMP_FontAsset : TMP_Asset
    {
    }

    public partial class TMP_Settings : ScriptableObject
    {
        /// <summary>
        /// Both are plain settable statics that start null here, whereas in TextMesh Pro they are
        /// read-only and instance loads the TMP Settings asset from Resources on first use.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static TMP_Settings instance { get; set; }
    }

    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMeshPro : TMP_Text
    {
    }
}
