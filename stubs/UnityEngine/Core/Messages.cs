// Stand-in for the Unity engine (UnityEngine): lookup of a script's lifecycle messages (Awake, Start, Update, ...) by reflection, cached per type; internal to the stand-in.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal sealed partial class Messages
    {
        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        public MethodInfo OnApplicationFocus, OnApplicationPause;   // (bool)
        public int Order;

        public static Messages For(Type t)
        {
            if (cache.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"), Update = Find(t, "Update"),
                LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"), OnGUI = Find(t, "OnGUI"),
                OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                OnApplicationFocus = Find(t, "OnApplicationFocus", typeof(bool)), OnApplicationPause = Find(t, "OnApplicationPause", typeof(bool)),
                Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            cache[t] = m;
            return m;
        }

        // The most derived method of that name (any access) declared below MonoBehaviour.
        public static MethodInfo Find(Type t, string name, params Type[] args)
        {
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(object); k = k.BaseType)
                foreach (var mi in k.GetMethods(Flags))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && Same(mi.GetParameters(), args)) return mi;
            return null;
        }
        static bool Same(ParameterInfo[] p, Type[] args)
        {
            if (p.Length != args.Length) return false;
            for (int i = 0; i < p.Length; i++) if (p[i].ParameterType != args[i]) return false;
            return true;
        }

        public object Call(MethodInfo m, MonoBehaviour b, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null); }
            catch (Exception e)
            {
                if (e.GetType().Name != "ExitGUIException") Debug.LogException(e);
                return null;
            }
        }
    }
}
