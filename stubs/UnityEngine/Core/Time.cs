// Stand-in for the Unity engine (UnityEngine): Time (advanced once per frame by the Host from the real clock); only the members the client calls.
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastReal;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        // One frame: real delta, clamped to maximumDeltaTime for the scaled clock.
        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            float real = (float)(now - lastReal);
            lastReal = now;
            if (frameCount == 0) real = 0f;
            frameCount++;
            unscaledDeltaTime = real;
            unscaledTime += real;
            deltaTime = System.Math.Min(real, maximumDeltaTime) * timeScale;
            time += deltaTime;
            smoothDeltaTime = frameCount <= 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        }

        internal static void Reset()
        {
            lastReal = clock.Elapsed.TotalSeconds;
            time = deltaTime = unscaledTime = unscaledDeltaTime = smoothDeltaTime = 0f;
            frameCount = 0; timeScale = 1f;
        }
    }
}
