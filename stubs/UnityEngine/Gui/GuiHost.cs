// Stand-in for the Unity engine (UnityEngine): GuiHost, the engine's side of the immediate-mode GUI and input: a frame's events through OnGUI, the controls a frame draws (its "screen"), and the simulated keys and mouse that the start program and tests set.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.StandIn
{
    public static partial class GuiHost
    {
        // ---------------------------------------------------------------- the screen a frame drew
        /// <summary>One control drawn during a frame's Repaint; Rect is in screen pixels (top-left origin), clipped to what shows.</summary>
        public sealed partial class Control
        {
            public string Kind, Text;
            public Rect Rect;
            public bool Enabled, Focused;
            public override string ToString()
            {
                string t = (Text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
                return Kind + " \"" + t + "\" " + Mathf.RoundToInt(Rect.x) + " " + Mathf.RoundToInt(Rect.y) + " "
                    + Mathf.RoundToInt(Rect.width) + " " + Mathf.RoundToInt(Rect.height)
                    + (Enabled ? "" : " off") + (Focused ? " focus" : "");
            }
        }

        static List<Control> shown = new List<Control>();
        static List<Control> drawing;
        /// <summary>The controls of the last frame's Repaint, in drawing order.</summary>
        public static IReadOnlyList<Control> Controls => shown;

        // ---------------------------------------------------------------- simulated input
        sealed partial class Act { public int Kind; public KeyCode Key; public char Ch; public Vector2 Pos; public float Hold = -1; public float Lines; } // 0 move, 1 down, 2 up, 3 scroll
        static readonly object sync = new object();
        static readonly Queue<List<Act>> steps = new Queue<List<Act>>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly Dictionary<KeyCode, double> releaseAt = new Dictionary<KeyCode, double>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        /// <summary>Mouse position in screen pixels, top-left origin (the GUI's convention).</summary>
        internal static Vector2 mouse = new Vector2(960, 540);
        internal static Vector2 frameDelta;
        internal static float frameScroll;
        static readonly List<Event> frameEvents = new List<Event>();

        static void Enqueue(params Act[] acts) { lock (sync) steps.Enqueue(new List<Act>(acts)); }

        /// <summary>Moves the mouse (screen pixels, top-left origin) next frame; with a button held it is a drag.</summary>
        public static void MouseMove(float x, float y) => Enqueue(new Act { Kind = 0, Pos = new Vector2(x, y) });

        /// <summary>Moves there and presses the button next frame, releases it the frame after.</summary>
        public static void Click(float x, float y, int button = 0)
        {
            var k = KeyCode.Mouse0 + button;
            lock (sync)
            {
                steps.Enqueue(new List<Act> { new Act { Kind = 0, Pos = new Vector2(x, y) }, new Act { Kind = 1, Key = k } });
                steps.Enqueue(new List<Act> { new Act { Kind = 2, Key = k } });
            }
        }

        /// <summary>Presses a key (or a mouse button, Mouse0..) next frame and releases it after holdSeconds (0: the frame after).</summary>
        public static void PressKey(KeyCode key, float holdSeconds = 0f) => PressKeys(new[] { key }, holdSeconds);

        /// <summary>Presses the keys together next frame, and holds them for the seconds given.</summary>
        public static void PressKeys(KeyCode[] keys, float holdSeconds)
            => Enqueue(Array.ConvertAll(keys, key => new Act { Kind = 1, Key = key, Ch = CharOf(key), Hold = Math.Max(0f, holdSeconds) }));

        /// <summary>Types the text next frame: one key press per character (a KeyDown event with its character).</summary>
        public static void Type(string text)
        {
            var acts = new List<Act>();
            foreach (char c in text ?? "") acts.Add(new Act { Kind = 1, Key = KeyOf(c), Ch = c, Hold = 0f });
            lock (sync) steps.Enqueue(acts);
        }

        /// <summary>Moves there and turns the wheel next frame; lines > 0 scrolls down (Event.delta.y).</summary>
        public static void Scroll(float x, float y, float lines)
            => Enqueue(new Act { Kind = 0, Pos = new Vector2(x, y) }, new Act { Kind = 3, Lines = lines });

        /// <summary>True while simulated input is still queued or a pressed key waits for its release.</summary>
        public static bool Busy { get { lock (sync) return steps.Count > 0 || releaseAt.Count > 0; } }

        /// <summary>The kind and text of the text field that had keyboard focus in the last frame, or null.</summary>
        public static Control FocusedField { get { foreach (var c in shown) if (c.Focused) return c; return null; } }

        static char CharOf(KeyCode k)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)('a' + (k - KeyCode.A));
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            if (k == KeyCode.Space) return ' ';
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            return '\0';
        }

        static KeyCode KeyOf(char c)
        {
            char l = char.ToLowerInvariant(c);
            if (l >= 'a' && l <= 'z') return KeyCode.A + (l - 'a');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            switch (c)
            {
                case ' ': return KeyCode.Space;
                case '\n': return KeyCode.Return;
                case '\t': return KeyCode.Tab;
                case '.': return KeyCode.Period;
                case ',': return KeyCode.Comma;
                case '-': return KeyCode.Minus;
                case '/': return KeyCode.Slash;
                case '=': return KeyCode.Equals;
                default: return KeyCode.None;
            }
        }

        static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;

        static Event NewEvent(EventType t) => new Event { t = t, raw = t, screenPos = mouse };

        static void Release(KeyCode k)
        {
            releaseAt.Remove(k);
            if (!held.Remove(k)) return;
            up.Add(k);
            var e = NewEvent(IsMouse(k) ? EventType.MouseUp : EventType.KeyUp);
            if (IsMouse(k)) e.btn = k - KeyCode.Mouse0; else e.key = k;
            frameEvents.Add(e);
        }

        /// <summary>Start of a frame: releases keys whose hold ended, applies the next queued input step.</summary>
        public static void BeginFrame()
        {
            lock (sync)
            {
                down.Clear(); up.Clear(); frameEvents.Clear();
                frameScroll = 0f;
                var m0 = mouse;
                double now = clock.Elapsed.TotalSeconds;
                foreach (var kv in new List<KeyValuePair<KeyCode, double>>(releaseAt))
                    if (kv.Value <= now) Release(kv.Key);
                if (steps.Count > 0)
                    foreach (var a in steps.Dequeue())
                    {
                        switch (a.Kind)
                        {
                            case 0:
                                var from = mouse;
                                mouse = a.Pos;
                                bool dragging = false;
                                foreach (var k in held) if (IsMouse(k)) dragging = true;
                                if (dragging && (from.x != mouse.x || from.y != mouse.y))
                                {
                                    var e = NewEvent(EventType.MouseDrag);
                                    e.screenDelta = mouse - from;
                                    foreach (var k in held) if (IsMouse(k)) { e.btn = k - KeyCode.Mouse0; break; }
                                    frameEvents.Add(e);
                                }
                                break;
                            case 1:
                                if (a.Key != KeyCode.None)
                                {
                                    held.Add(a.Key); down.Add(a.Key);
                                    if (a.Hold >= 0) releaseAt[a.Key] = now + a.Hold;
                                }
                                var d = NewEvent(IsMouse(a.Key) ? EventType.MouseDown : EventType.KeyDown);
                                if (IsMouse(a.Key)) d.btn = a.Key - KeyCode.Mouse0;
                                else { d.key = a.Key; d.ch = a.Ch; }
                                frameEvents.Add(d);
                                break;
                            case 2:
                                Release(a.Key);
                                break;
                            case 3:
                                frameScroll += a.Lines;
                                var s = NewEvent(EventType.ScrollWheel);
                                s.screenDelta = new Vector2(0, a.Lines);
                                frameEvents.Add(s);
                                break;
                        }
                    }
                frameDelta = mouse - m0;
            }
        }

        /// <summary>Sends Event.current through Layout, this frame's input events, then Repaint, calling callOnGUI once for each; records the Repaint's controls.</summary>
        public static void Dispatch(Action callOnGUI)
        {
            List<Event> evs;
            lock (sync) evs = new List<Event>(frameEvents);
            focusDrawn = false;
            RunPass(NewEvent(EventType.Layout), callOnGUI);
            foreach (var e in evs)
            {
                RunPass(e, callOnGUI);
                if (e.raw == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            drawing = new List<Control>();
            try { RunPass(NewEvent(EventType.Repaint), callOnGUI); shown = drawing; }
            finally { drawing = null; }
            pendingFocus = null;
            if (!focusDrawn) GUIUtility.keyboardControl = 0;   // a field that is no longer drawn loses keyboard focus
            if (GUIUtility.keyboardControl != editId) editId = 0;   // a field that gets focus again starts editing anew
        }

        /// <summary>End of a frame (nothing is left to do: input changes are applied at BeginFrame).</summary>
        public static void EndFrame() { }

        /// <summary>Back to no input, no focus and an empty screen (for tests that boot more than once in one process).</summary>
        public static void Reset()
        {
            lock (sync)
            {
                steps.Clear(); releaseAt.Clear(); held.Clear(); down.Clear(); up.Clear(); frameEvents.Clear();
                mouse = new Vector2(960, 540); frameDelta = Vector2.zero; frameScroll = 0f;
            }
            shown = new List<Control>();
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            editId = 0; nextName = pendingFocus = null; scrolls.Clear();
            curNames = new Dictionary<int, string>(); prevNames = new Dictionary<int, string>();
            GUI.depth = 0;
        }

        static void RunPass(Event e, Action callOnGUI)
        {
            Event.current = e;
            nextId = 0;
            prevNames = curNames; curNames = new Dictionary<int, string>();
            BeginOnGUI();
            try { callOnGUI?.Invoke(); }
            finally { Event.current = null; clips.Clear(); scrollFrames.Clear(); }
        }

        /// <summary>
        /// Resets the GUI state that each OnGUI call starts with (matrix, groups, colors, enabled, changed, skin).
        /// Dispatch calls it before each event; the engine loop may also call it before each behaviour's OnGUI.
        /// </summary>
        internal static void BeginOnGUI()
        {
            clips.Clear();
            scrollFrames.Clear();
            matrix = Identity;
            GUI.color = Color.white;
            GUI.enabled = true;
            GUI.changed = false;
            GUI.skin = null;
        }

        // ---------------------------------------------------------------- controls: ids, names, focus
        static int nextId;
        static Dictionary<int, string> curNames = new Dictionary<int, string>(), prevNames = new Dictionary<int, string>();
        internal static string nextName, pendingFocus;

        internal static int NextId()
        {
            int id = ++nextId;
            if (nextName != null)
            {
                curNames[id] = nextName;
                if (pendingFocus == nextName) { GUIUtility.keyboardControl = id; pendingFocus = null; }
                nextName = null;
            }
            return id;
        }

        internal static void Focus(string name)
        {
            pendingFocus = null;
            if (name == null) { GUIUtility.keyboardControl = 0; return; }
            foreach (var kv in curNames) if (kv.Value == name) { GUIUtility.keyboardControl = kv.Key; return; }
            pendingFocus = name;
        }

        internal static string FocusedName()
        {
            int k = GUIUtility.keyboardControl;
            if (k == 0) return "";
            return curNames.TryGetValue(k, out var n) ? n : prevNames.TryGetValue(k, out n) ? n : "";
        }

        // the text being edited: one field at a time, like Unity's keyboard focus
        internal static int editId;
        internal static bool focusDrawn;   // the field holding keyboard focus was drawn this frame
        internal static int cursor, select;

        // scroll views keep their pending wheel scroll between events, by control id
        internal sealed partial class ScrollState { public Vector2 Scroll; public bool Apply; }
        internal static readonly Dictionary<int, ScrollState> scrolls = new Dictionary<int, ScrollState>();

        // ---------------------------------------------------------------- GUI space: matrix and clips (groups, clips, scroll views)
        internal static readonly Matrix4x4 Identity = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));
        internal static Matrix4x4 matrix = Identity;

        partial struct Clip { public Vector2 Offset; public Rect Visible; }   // both in unclipped GUI space (before the matrix)
        static readonly List<Clip> clips = new List<Clip>();
        static readonly Rect Everything = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        internal sealed partial class ScrollFrame { public int Id; public Rect Position; public Vector2 Scroll, Max; }
        internal static readonly Stack<ScrollFrame> scrollFrames = new Stack<ScrollFrame>();

        static Clip Top => clips.Count > 0 ? clips[clips.Count - 1] : new Clip { Offset = Vector2.zero, Visible = Everything };

        internal static void PushClip(Rect r, Vector2 contentShift)
        {
            var t = Top;
            var abs = new Rect(r.x + t.Offset.x, r.y + t.Offset.y, r.width, r.height);
            clips.Add(new Clip { Offset = new Vector2(abs.x + contentShift.x, abs.y + contentShift.y), Visible = Intersect(abs, t.Visible) });
        }

        internal static void PopClip() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }

        internal static Vector2 Unclip(Vector2 p) { var t = Top; return new Vector2(p.x + t.Offset.x, p.y + t.Offset.y); }

        internal static Vector2 GuiToScreen(Vector2 p)
        {
            var u = Unclip(p);
            var s = matrix.MultiplyPoint3x4(new Vector3(u.x, u.y, 0f));
            return new Vector2(s.x, s.y);
        }

        // inverse of the matrix's 2-D affine part (GUI matrices are translate/rotate/scale in x-y)
        static bool Affine(out Vector2 o, out Vector2 ex, out Vector2 ey)
        {
            var o3 = matrix.MultiplyPoint3x4(new Vector3(0, 0, 0));
            var x3 = matrix.MultiplyPoint3x4(new Vector3(1, 0, 0));
            var y3 = matrix.MultiplyPoint3x4(new Vector3(0, 1, 0));
            o = new Vector2(o3.x, o3.y); ex = new Vector2(x3.x - o3.x, x3.y - o3.y); ey = new Vector2(y3.x - o3.x, y3.y - o3.y);
            return Math.Abs(ex.x * ey.y - ey.x * ex.y) > 1e-9f;
        }

        internal static Vector2 ScreenToGuiVector(Vector2 v)
        {
            if (!Affine(out _, out var ex, out var ey)) return new Vector2(-1e7f, -1e7f);
            float det = ex.x * ey.y - ey.x * ex.y;
            return new Vector2((v.x * ey.y - ey.x * v.y) / det, (ex.x * v.y - v.x * ex.y) / det);
        }

        internal static Vector2 ScreenToGui(Vector2 s)
        {
            if (!Affine(out var o, out _, out _)) return new Vector2(-1e7f, -1e7f);
            var u = ScreenToGuiVector(new Vector2(s.x - o.x, s.y - o.y));
            var t = Top;
            return new Vector2(u.x - t.Offset.x, u.y - t.Offset.y);
        }

        /// <summary>Is the event's mouse inside r (GUI space) and inside the visible part of the current clip?</summary>
        internal static bool Hit(Rect r)
        {
            var e = Event.current;
            if (e == null) return false;
            var m = e.mousePosition;
            var t = Top;
            return r.Contains(m) && t.Visible.Contains(new Vector2(m.x + t.Offset.x, m.y + t.Offset.y));
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.x + a.width, b.x + b.width), y1 = Math.Min(a.y + a.height, b.y + b.height);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        /// <summary>Records a control drawn in this Repaint: its visible part in screen space; nothing if it doesn't show.</summary>
        internal static void Record(string kind, Rect r, string text, bool focused = false)
        {
            if (drawing == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            if (GUI.color.a <= 0.004f) return;
            var t = Top;
            var vis = Intersect(new Rect(r.x + t.Offset.x, r.y + t.Offset.y, r.width, r.height), t.Visible);
            if (vis.width <= 0f || vis.height <= 0f) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var p = matrix.MultiplyPoint3x4(new Vector3(i % 2 == 0 ? vis.x : vis.x + vis.width, i < 2 ? vis.y : vis.y + vis.height, 0f));
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            var scr = Intersect(new Rect(x0, y0, x1 - x0, y1 - y0), new Rect(0, 0, Screen.width, Screen.height));
            if (scr.width <= 0f || scr.height <= 0f) return;
            drawing.Add(new Control { Kind = kind, Text = text ?? "", Rect = scr, Enabled = GUI.enabled, Focused = focused });
        }
    }
}
