// Stand-in for the Unity engine (UnityEngine): Application, SystemInfo and SleepTimeout; only the members the client calls.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// These flags are fixed here, whereas Unity reports the real platform. In the editor
        /// outside play mode, Unity gives isEditor true and isPlaying false.
        /// </summary>
        public static bool isMobilePlatform => false;
        public static bool isEditor => false;
        public static bool isPlaying => true;

        static string persistent;
        // TIDES_DATA if set, else ~/.local/share/Tides; created on first use.
        public static string persistentDataPath
        {
            get
            {
                if (persistent != null) return persistent;
                var env = Environment.GetEnvironmentVariable("TIDES_DATA");
                var p = !string.IsNullOrEmpty(env) ? env
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Tides");
                Directory.CreateDirectory(p);
                return persistent = p;
            }
        }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static void Quit() => StandIn.Host.RequestQuit(0);
        public static void Quit(int exitCode) => StandIn.Host.RequestQuit(exitCode);

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var h = logMessageReceived;
            if (h == null) return;
            try { h(condition, stackTrace, type); } catch (Exception e) { Console.Error.WriteLine("logMessageReceived handler failed: " + e); }
        }
        internal static void ResetPaths() => persistent = null;
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// This is a fixed name here; Unity reports the actual graphics device.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
    }

    public static partial class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
}
