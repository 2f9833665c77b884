// Stand-in for the Unity engine (UnityEngine): Screen (a fixed 1920x1080), Cursor and their enums; only the members the client calls.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static bool fullScreen { get; set; } = true;
        public static int sleepTimeout { get; set; }

        /// <summary>The requested size is kept, not applied: the screen stays 1920x1080.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            RequestedWidth = width; RequestedHeight = height;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
        internal static int RequestedWidth, RequestedHeight;
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
