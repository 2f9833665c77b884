// Stand-in for the Unity engine (UnityEngine): GUIStyle (with text measuring), GUIStyleState, GUIContent, GUISkin, GUISettings, RectOffset and the text enums; only the members the client calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        /// <summary>
        /// Unity exposes horizontal and vertical as public read-only properties, but this stub
        /// makes them internal, so code outside this assembly cannot read them here.
        /// </summary>
        internal int horizontal => left + right;
        internal int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public sealed partial class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }
        public GUISettings settings { get; } = new GUISettings();

        // the skin GUI.skin gives when none is set
        internal static GUISkin BuiltIn()
        {
            var s = new GUISkin();
            s.label = new GUIStyle { wordWrap = true, richText = true, clipping = TextClipping.Clip, padding = new RectOffset(2, 2, 1, 2), normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
            s.button = new GUIStyle { alignment = TextAnchor.MiddleCenter, richText = true, clipping = TextClipping.Clip, padding = new RectOffset(6, 6, 3, 3), border = new RectOffset(6, 6, 4, 4), normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
            s.textField = new GUIStyle { clipping = TextClipping.Clip, padding = new RectOffset(3, 3, 1, 2), border = new RectOffset(3, 3, 3, 3), normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
            return s;
        }
    }

    public sealed partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        /// <summary>Draws nothing (the stand-in has no pixels).</summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }

        // ---------------------------------------------------------------- text measuring
        // A plain model of a proportional font (Arial-like widths in ems, line height 1.15 em),
        // honouring rich-text <size=N> and <b> when richText is on. Size 0 means the default, 14.
        const float LineK = 1.15f;
        int BaseSize => fontSize > 0 ? fontSize : 14;

        public float lineHeight => BaseSize * LineK;

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content?.text, float.MaxValue);
            float w = 0f, h = 0f;
            foreach (var l in lines) { w = Math.Max(w, l.W); h += l.H; }
            return new Vector2(Mathf.Ceil(w) + padding.horizontal, Mathf.Ceil(h) + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            var lines = Lines(content?.text, wordWrap ? Math.Max(1f, width - padding.horizontal) : float.MaxValue);
            float h = 0f;
            foreach (var l in lines) h += l.H;
            return Mathf.Ceil(h) + padding.vertical;
        }

        partial struct Glyph { public char C; public float W, H; }
        partial struct Line { public float W, H; }

        // laid-out lines of the text, wrapped at spaces to maxWidth (a word wider than that is cut)
        List<Line> Lines(string text, float maxWidth)
        {
            var lines = new List<Line>();
            var gl = Glyphs(text ?? "");
            float emptyH = BaseSize * LineK;
            int i = 0;
            while (true)
            {
                // one source line
                int end = i; while (end < gl.Count && gl[end].C != '\n') end++;
                int s = i;
                if (s == end) lines.Add(new Line { W = 0, H = emptyH });
                while (s < end)
                {
                    float w = 0f, h = 0f; int j = s, lastSpace = -1;
                    while (j < end && (w + gl[j].W <= maxWidth || j == s))
                    {
                        if (gl[j].C == ' ') lastSpace = j;
                        w += gl[j].W; j++;
                    }
                    if (j < end && lastSpace > s) j = lastSpace + 1;   // break after the last space that fits
                    float lw = 0f;
                    for (int k = s; k < j; k++) { h = Math.Max(h, gl[k].H); if (!(k == j - 1 && gl[k].C == ' ')) lw += gl[k].W; }
                    lines.Add(new Line { W = lw, H = h > 0 ? h : emptyH });
                    s = j;
                }
                if (end >= gl.Count) break;
                i = end + 1;
            }
            return lines;
        }

        List<Glyph> Glyphs(string text)
        {
            var gl = new List<Glyph>(text.Length);
            var sizes = new Stack<int>();
            int bold = fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 1 : 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (richText && c == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i && Tag(text.Substring(i + 1, close - i - 1), sizes, ref bold)) { i = close; continue; }
                }
                int size = sizes.Count > 0 ? sizes.Peek() : BaseSize;
                // The width comes from a fixed em table, the font size and a 6% widening for bold.
                // Italic, whether from fontStyle or an <i> tag, leaves the width unchanged, and
                // the style's font is never read. Unity instead measures each glyph from the font
                // it actually renders with.
                gl.Add(new Glyph { C = c, W = c == '\n' ? 0f : Em(c) * size * (bold > 0 ? 1.06f : 1f), H = size * LineK });
            }
            return gl;
        }

        static bool Tag(string tag, Stack<int> sizes, ref int bold)
        {
            switch (tag)
            {
                case "b": bold++; return true;
                case "/b": bold = Math.Max(0, bold - 1); return true;
                case "i": case "/i": case "/color": return true;
                case "/size": if (sizes.Count > 0) sizes.Pop(); return true;
            }
            if (tag.StartsWith("color=", StringComparison.Ordinal)) return true;
            if (tag.StartsWith("size=", StringComparison.Ordinal) && int.TryParse(tag.Substring(5), out int n)) { sizes.Push(n); return true; }
            return false;
        }

        // advance width of a character, in ems
        static float Em(char c)
        {
            if (c == ' ') return 0.28f;
            if ("il.,:;'|!ĺíìïî".IndexOf(c) >= 0) return 0.25f;
            if ("fjrtI[]()-\"`".IndexOf(c) >= 0) return 0.34f;
            if (c == 'm' || c == 'w') return 0.83f;
            if (c == 'M' || c == 'W') return 0.85f;
            if (c >= '0' && c <= '9') return 0.56f;
            if (char.IsUpper(c)) return 0.68f;
            if (char.IsLetter(c)) return c < 0x2000 ? 0.53f : 1f;
            return c < 0x80 ? 0.58f : 0.8f;
        }

        /// <summary>The text as it shows on screen: with richText, the rich-text tags are not shown.</summary>
        internal static string Shown(string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || style == null || !style.richText || text.IndexOf('<') < 0) return text ?? "";
            var sb = new StringBuilder(text.Length);
            var sizes = new Stack<int>(); int bold = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i && Tag(text.Substring(i + 1, close - i - 1), sizes, ref bold)) { i = close; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
