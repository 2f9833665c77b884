// Stand-in for the Unity engine (UnityEngine): the Host, which boots the game and runs one frame of Unity's player loop per call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static partial class Host
    {
        static bool inFrame, quitPending;

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        public static IEnumerable<GameObject> Objects => World.Live();

        // Unity's start of a built player: an empty first scene and the [RuntimeInitializeOnLoadMethod] methods.
        public static void Boot(params Assembly[] game)
        {
            var early = new List<(RuntimeInitializeLoadType when, MethodInfo m)>();
            var late = new List<MethodInfo>();
            foreach (var asm in game)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || m.GetParameters().Length != 0 || m.IsGenericMethodDefinition) continue;
                        if (a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) late.Add(m);
                        else early.Add((a.loadType, m));
                    }
            }
            early.Sort((a, b) => Rank(a.when).CompareTo(Rank(b.when)));
            foreach (var e in early) Run(e.m);
            UnityEngine.SceneManagement.SceneManager.SetActive(0, null);
            foreach (var m in late) Run(m);
        }
        static int Rank(RuntimeInitializeLoadType t) => t switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            _ => 3,
        };
        static void Run(MethodInfo m)
        {
            try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // One frame of the player loop.
        public static void Frame()
        {
            if (QuitRequested) return;
            inFrame = true;
            try
            {
                Time.Advance();
                GuiHost.BeginFrame();
                World.Purge();

                // Start for behaviours that are enabled and have not started (also ones added by another Start).
                var list = World.Behaviours();
                for (bool again = true; again;)
                {
                    again = false;
                    foreach (var b in list)
                    {
                        if (b.started || !b.enabledFired || b.IsDestroyed) continue;
                        b.started = true;
                        if (b.Msg.Call(b.Msg.Start, b) is System.Collections.IEnumerator r && !b.IsDestroyed) b.StartCoroutine(r);
                    }
                    var now = World.Behaviours();
                    if (now != list) { list = now; foreach (var b in list) if (!b.started && b.enabledFired && !b.IsDestroyed) again = true; }
                }

                // FixedUpdate is never called by this loop, unlike Unity, which calls it on a
                // fixed timestep before Update; behaviours get Start, Update, LateUpdate and OnGUI
                // only.
                foreach (var b in list) if (b.started && b.enabledFired && !b.IsDestroyed && b.Msg.Update != null) b.Msg.Call(b.Msg.Update, b);
                Coroutines.PollOperations();
                Coroutines.Run(false);
                foreach (var b in list) if (b.started && b.enabledFired && !b.IsDestroyed && b.Msg.LateUpdate != null) b.Msg.Call(b.Msg.LateUpdate, b);

                GuiHost.Dispatch(CallOnGUI);

                Coroutines.Run(true);
                World.ProcessDestroys();
                World.ProcessSceneLoads();
                GuiHost.EndFrame();
            }
            finally { inFrame = false; }
            if (quitPending) DoQuit();
        }

        static void CallOnGUI()
        {
            foreach (var b in World.Behaviours())
                if (b.Msg.OnGUI != null && b.enabledFired && !b.IsDestroyed) { GuiHost.BeginOnGUI(); b.Msg.Call(b.Msg.OnGUI, b); }
        }

        // Application.Quit: inside a frame the quit happens at its end, as in Unity.
        internal static void RequestQuit(int code)
        {
            ExitCode = code;
            if (QuitRequested || quitPending) return;
            quitPending = true;
            if (!inFrame) DoQuit();
        }
        static void DoQuit()
        {
            quitPending = false;
            if (QuitRequested) return;
            foreach (var b in World.Behaviours())
                if (!b.IsDestroyed && b.Msg.OnApplicationQuit != null && b.gameObject.activeInHierarchy) b.Msg.Call(b.Msg.OnApplicationQuit, b);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            QuitRequested = true;
            foreach (var g in World.Roots()) World.DestroyNow(g);
        }

        // Back to a fresh engine (for tests that boot more than once in one process).
        public static void Reset()
        {
            World.Clear();
            Coroutines.Clear();
            Time.Reset();
            PlayerPrefs.Unload();
            Application.ResetPaths();
            QuitRequested = quitPending = inFrame = false;
            ExitCode = 0;
            GuiHost.Reset();
        }
    }
}
