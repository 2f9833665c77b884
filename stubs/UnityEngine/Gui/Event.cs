// Stand-in for the Unity engine (UnityEngine): Event and EventType, the GUI event that OnGUI is called for; only the members the client calls.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    public sealed partial class Event
    {
        internal EventType t, raw;
        internal Vector2 screenPos, screenDelta;     // screen pixels, top-left origin; a wheel's delta is in lines
        internal int btn;
        internal KeyCode key;
        internal char ch;

        internal Event() { }

        /// <summary>The event OnGUI is handling; null outside OnGUI.</summary>
        public static Event current { get; internal set; }

        public EventType type => t;
        /// <summary>The type even after Use().</summary>
        public EventType rawType => raw;
        /// <summary>The mouse in the current GUI space (GUI.matrix, groups and scroll views applied).</summary>
        public Vector2 mousePosition => GuiHost.ScreenToGui(screenPos);
        /// <summary>Mouse movement of a drag in GUI space; the wheel's lines for ScrollWheel (y > 0 scrolls down).</summary>
        public Vector2 delta => raw == EventType.ScrollWheel ? screenDelta : GuiHost.ScreenToGuiVector(screenDelta);
        public int button => btn;
        public KeyCode keyCode => key;
        internal char character => ch;

        public void Use()
        {
            if (t == EventType.Repaint || t == EventType.Layout) return;
            t = EventType.Used;
        }
    }
}
