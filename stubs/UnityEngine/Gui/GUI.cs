// Stand-in for the Unity engine (UnityEngine): GUI, the immediate-mode controls; they draw nothing, record what a Repaint shows and answer the simulated input; only the members the client calls.
using System;
using System.Globalization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        /// <summary>Kept only: behaviours are called in their own order.</summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get => GuiHost.matrix; set => GuiHost.matrix = value; }

        static GUISkin current, builtIn;
        public static GUISkin skin
        {
            get => current ?? (builtIn ?? (builtIn = GUISkin.BuiltIn()));
            set => current = value;
        }

        // ---------------------------------------------------------------- labels and textures
        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void Label(Rect position, string text, GUIStyle style)
            => GuiHost.Record("Label", position, GUIStyle.Shown(text, style));

        public static void Label(Rect position, GUIContent content, GUIStyle style)
            => GuiHost.Record("Label", position, GUIStyle.Shown(content?.text, style));

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => RecordTexture(position, image);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => RecordTexture(position, image);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => RecordTexture(position, image);

        // only named textures (art loaded by name) go on the screen record; plain colour fills don't
        static void RecordTexture(Rect position, Texture image)
        {
            if ((object)image != null && !string.IsNullOrEmpty(image.name)) GuiHost.Record("Texture", position, image.name);
        }

        // ---------------------------------------------------------------- button
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, GUIStyle.Shown(text, style));

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, GUIStyle.Shown(content?.text, style));

        static bool DoButton(Rect r, string shown)
        {
            int id = GuiHost.NextId();
            var e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiHost.Hit(r)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (enabled && GuiHost.Hit(r)) { changed = true; return true; }
                    }
                    break;
                case EventType.Repaint:
                    GuiHost.Record("Button", r, shown);
                    break;
            }
            return false;
        }

        // ---------------------------------------------------------------- text fields
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
            => DoText(position, text, maxLength, false, '\0', "TextField");

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
            => DoText(position, password, maxLength, false, maskChar, "PasswordField");

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style)
            => DoText(position, text, maxLength, true, '\0', "TextArea");

        static string DoText(Rect r, string text, int maxLength, bool multiline, char mask, string kind)
        {
            text = text ?? "";
            int id = GuiHost.NextId();
            var e = Event.current;
            if (e == null) return text;
            string before = text;
            bool focus = GUIUtility.keyboardControl == id;
            if (focus) GuiHost.focusDrawn = true;
            if (focus && GuiHost.editId != id)
            {
                // focus given without a click (FocusControl): a single line is all selected, a text area starts at the top
                GuiHost.editId = id;
                GuiHost.cursor = multiline ? 0 : text.Length;
                GuiHost.select = 0;
            }
            if (focus)
            {
                GuiHost.cursor = Math.Min(GuiHost.cursor, text.Length);
                GuiHost.select = Math.Min(GuiHost.select, text.Length);
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiHost.Hit(r))
                    {
                        GUIUtility.hotControl = id;
                        GUIUtility.keyboardControl = id;
                        GuiHost.editId = id;
                        // A click puts the cursor at the end of the text with no selection,
                        // wherever the click lands. Unity places the cursor at the clicked
                        // character.
                        GuiHost.cursor = GuiHost.select = text.Length;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (focus && enabled && Edit(ref text, e, multiline)) e.Use();
                    break;
                case EventType.Repaint:
                    GuiHost.Record(kind, r, mask != '\0' ? new string(mask, text.Length) : text, focus);
                    break;
            }
            if (maxLength >= 0 && text.Length > maxLength)
            {
                text = text.Substring(0, maxLength);
                if (focus) { GuiHost.cursor = Math.Min(GuiHost.cursor, maxLength); GuiHost.select = Math.Min(GuiHost.select, maxLength); }
            }
            if (text != before) changed = true;
            return text;
        }

        // one key press in the focused field; true when the field took it
        static bool Edit(ref string text, Event e, bool multiline)
        {
            int lo = Math.Min(GuiHost.cursor, GuiHost.select), hi = Math.Max(GuiHost.cursor, GuiHost.select);
            // Only these keys and plain typed characters are handled: no Shift selection, no Up
            // and Down line moves, no select all and no cut, copy or paste, all of which Unity's
            // text editor supports. Any other key with no character is left unused.
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    if (hi > lo) { text = text.Remove(lo, hi - lo); GuiHost.cursor = lo; }
                    else if (lo > 0) { text = text.Remove(lo - 1, 1); GuiHost.cursor = lo - 1; }
                    GuiHost.select = GuiHost.cursor;
                    return true;
                case KeyCode.Delete:
                    if (hi > lo) text = text.Remove(lo, hi - lo);
                    else if (lo < text.Length) text = text.Remove(lo, 1);
                    GuiHost.cursor = GuiHost.select = lo;
                    return true;
                case KeyCode.LeftArrow:
                    GuiHost.cursor = GuiHost.select = hi > lo ? lo : Math.Max(0, lo - 1);
                    return true;
                case KeyCode.RightArrow:
                    GuiHost.cursor = GuiHost.select = hi > lo ? hi : Math.Min(text.Length, hi + 1);
                    return true;
                case KeyCode.Home:
                    GuiHost.cursor = GuiHost.select = multiline && lo > 0 ? text.LastIndexOf('\n', lo - 1) + 1 : 0;
                    return true;
                case KeyCode.End:
                    int nl = multiline ? text.IndexOf('\n', hi) : -1;
                    GuiHost.cursor = GuiHost.select = nl < 0 ? text.Length : nl;
                    return true;
            }
            char c = e.character;
            if (c == '\0' || c == '\t' || (c == '\n' && !multiline) || (char.IsControl(c) && c != '\n')) return false;
            text = text.Remove(lo, hi - lo).Insert(lo, c.ToString());
            GuiHost.cursor = GuiHost.select = lo + 1;
            return true;
        }

        // ---------------------------------------------------------------- slider
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GuiHost.NextId();
            var e = Event.current;
            if (e == null) return value;
            float v = value;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiHost.Hit(position)) { GUIUtility.hotControl = id; v = SliderAt(position, leftValue, rightValue); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { v = SliderAt(position, leftValue, rightValue); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    GuiHost.Record("Slider", position, value.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
            }
            if (v != value) changed = true;
            return v;
        }

        static float SliderAt(Rect r, float left, float right)
        {
            // The value runs linearly across the whole rect width, and the slider and thumb styles
            // are ignored. In Unity the thumb's width is taken off the track, so the ends are
            // reached before the mouse touches the rect's edges. Example: rect x 100, width 200,
            // range 0 to 10, mouse at x 150 gives t 0.25 and value 2.5.
            float t = r.width > 0f ? Mathf.Clamp01((Event.current.mousePosition.x - r.x) / r.width) : 0f;
            return left + (right - left) * t;
        }

        // ---------------------------------------------------------------- groups, clips, scroll views
        public static void BeginGroup(Rect position) => GuiHost.PushClip(position, Vector2.zero);
        public static void EndGroup() => GuiHost.PopClip();
        public static void BeginClip(Rect position) => GuiHost.PushClip(position, Vector2.zero);
        public static void EndClip() => GuiHost.PopClip();

        const float BarSize = 16f;

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            int id = GuiHost.NextId(), vId = GuiHost.NextId(), hId = GuiHost.NextId();   // the view and its two bars, shown or not
            if (!GuiHost.scrolls.TryGetValue(id, out var st)) GuiHost.scrolls[id] = st = new GuiHost.ScrollState();
            if (st.Apply) { scrollPosition = st.Scroll; st.Apply = false; }
            bool needV = viewRect.height > position.height, needH = viewRect.width > position.width;
            float cw = position.width - (needV ? BarSize : 0f), ch = position.height - (needH ? BarSize : 0f);
            if (!needH && viewRect.width > cw) { needH = true; ch -= BarSize; }
            if (!needV && viewRect.height > ch) { needV = true; cw -= BarSize; }
            float maxX = Math.Max(0f, viewRect.width - cw), maxY = Math.Max(0f, viewRect.height - ch);
            float sx = Mathf.Clamp(scrollPosition.x, 0f, maxX), sy = Mathf.Clamp(scrollPosition.y, 0f, maxY);
            if (needV) sy = Scrollbar(vId, new Rect(position.x + cw, position.y, BarSize, ch), sy, maxY, viewRect.height > 0 ? ch / viewRect.height : 1f, true);
            if (needH) sx = Scrollbar(hId, new Rect(position.x, position.y + ch, cw, BarSize), sx, maxX, viewRect.width > 0 ? cw / viewRect.width : 1f, false);
            var scroll = new Vector2(sx, sy);
            GuiHost.scrollFrames.Push(new GuiHost.ScrollFrame { Id = id, Position = position, Scroll = scroll, Max = new Vector2(maxX, maxY) });
            GuiHost.PushClip(new Rect(position.x, position.y, cw, ch), new Vector2(-sx - viewRect.x, -sy - viewRect.y));
            return scroll;
        }

        public static void EndScrollView()
        {
            GuiHost.PopClip();
            if (GuiHost.scrollFrames.Count == 0) return;
            var f = GuiHost.scrollFrames.Pop();
            var e = Event.current;
            if (e == null || e.type != EventType.ScrollWheel || (f.Max.x <= 0f && f.Max.y <= 0f) || !GuiHost.Hit(f.Position)) return;
            var st = GuiHost.scrolls[f.Id];
            var d = e.delta;
            st.Scroll = new Vector2(Mathf.Clamp(f.Scroll.x + d.x * 20f, 0f, f.Max.x), Mathf.Clamp(f.Scroll.y + d.y * 20f, 0f, f.Max.y));
            st.Apply = true;
            e.Use();
        }

        // the scroll view's bar: click or drag puts the thumb's middle under the mouse
        static float Scrollbar(int id, Rect bar, float value, float max, float frac, bool vertical)
        {
            var e = Event.current;
            if (e == null) return value;
            float v = value;
            float len = vertical ? bar.height : bar.width;
            float thumb = Math.Max(Math.Min(len, len * frac), Math.Min(len, 12f));
            bool follow = false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiHost.Hit(bar)) { GUIUtility.hotControl = id; follow = true; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { follow = true; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
            if (follow)
            {
                var m = e.mousePosition;
                float p = vertical ? m.y - bar.y : m.x - bar.x;
                // A click anywhere on the bar jumps the thumb there. Unity instead pages by one
                // view on a click off the thumb and keeps the grab point while dragging. Example:
                // bar length 100, thumb 40, max 300, mouse 50 in gives (50 - 20) / 60 = 0.5, so
                // 150.
                v = Mathf.Clamp01((p - thumb / 2f) / Math.Max(1f, len - thumb)) * max;
                if (v != value) changed = true;
            }
            return v;
        }

        // ---------------------------------------------------------------- names and keyboard focus
        public static void SetNextControlName(string name) => GuiHost.nextName = name;
        public static void FocusControl(string name) => GuiHost.Focus(name);
        public static string GetNameOfFocusedControl() => GuiHost.FocusedName();
    }
}
