// Stand-in for TextMesh Pro (TMPro): text components hold their values and measure text from its length and font
// size; nothing is drawn; not the real TextMesh Pro.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight, CenterGeoAligned }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset defaultFont;

        public static TMP_FontAsset defaultFontAsset => defaultFont ??= new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [field: SerializeField] public string text { get; set; } = "";
        [field: SerializeField] public TMP_FontAsset font { get; set; }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public float fontSizeMin { get; set; } = 18f;
        [field: SerializeField] public float fontSizeMax { get; set; } = 72f;
        [field: SerializeField] public bool enableAutoSizing { get; set; }
        [field: SerializeField] public FontStyles fontStyle { get; set; }
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; }
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; }
        [field: SerializeField] public Vector4 margin { get; set; }
        [field: SerializeField] public bool extraPadding { get; set; }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        // Each character is half the font size wide and each line 1.2 font sizes high; with wrapping
        // on and a width given, lines break at that width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // Real TextMesh Pro measures text with the font asset's glyph metrics and the font
            // style. This stub ignores font, fontStyle, margin and the height argument. At
            // fontSize 36 and width 180, a 25-character line fits 10 characters per line, takes 3
            // lines and gives (180, 129.6).
            string plain = richText ? System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^<>]*>", "") : (text ?? "");
            float charWidth = fontSize * 0.5f;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && width > 0f && charWidth > 0f;
            int maxChars = wrap ? Math.Max(1, (int)(width / charWidth)) : 0;
            int lines = 0;
            int widest = 0;
            foreach (string line in plain.Split('\n'))
            {
                lines += wrap ? Math.Max(1, (line.Length + maxChars - 1) / maxChars) : 1;
                widest = Math.Max(widest, wrap ? Math.Min(line.Length, maxChars) : line.Length);
            }
            return new Vector2(widest * charWidth, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
