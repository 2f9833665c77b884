// Stand-in for the Unity engine (UnityEngine): the engine's scene registry (live objects, behaviours, deferred Destroy, scene loads); internal to the stand-in.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    internal static partial class World
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] sorted;
        static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();

        public static void Register(GameObject g) => objects.Add(g);
        public static void AddBehaviour(MonoBehaviour b) { behaviours.Add(b); sorted = null; }

        public static IEnumerable<GameObject> Live()
        {
            for (int i = 0; i < objects.Count; i++) if (!objects[i].IsDestroyed) yield return objects[i];
        }
        public static List<GameObject> Roots()
        {
            var r = new List<GameObject>();
            foreach (var g in objects) if (!g.IsDestroyed && g.transform.parent == null) r.Add(g);
            return r;
        }

        // Live behaviours ordered by [DefaultExecutionOrder], then by creation.
        public static MonoBehaviour[] Behaviours()
        {
            if (sorted != null) return sorted;
            behaviours.RemoveAll(b => b.IsDestroyed);
            var list = new List<MonoBehaviour>(behaviours);
            var keyed = new List<(int order, int idx, MonoBehaviour b)>();
            for (int i = 0; i < list.Count; i++) keyed.Add((list[i].Msg.Order, i, list[i]));
            // Behaviours with equal order run in creation order here. Unity leaves that order
            // undefined.
            keyed.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.idx.CompareTo(b.idx));
            sorted = new MonoBehaviour[keyed.Count];
            for (int i = 0; i < keyed.Count; i++) sorted[i] = keyed[i].b;
            return sorted;
        }

        public static T[] FindAll<T>(bool includeInactive, FindObjectsSortMode sort) where T : Object
        {
            var r = new List<T>();
            foreach (var g in Live())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (g is T tg) { r.Add(tg); continue; }
                foreach (var c in g.components) if (c is T t && !c.IsDestroyed) r.Add(t);
            }
            if (sort == FindObjectsSortMode.InstanceID) r.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return r.ToArray();
        }

        public static void KeepOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            if (g == null) return;
            if (g.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            g.keepOnLoad = true;
        }

        public static void ScheduleDestroy(Object obj, float t)
        {
            if (!Object.Alive(obj)) return;
            pending.Add((obj, Time.time + Math.Max(0f, t)));
        }

        // End of frame: destroys what is due.
        public static void ProcessDestroys()
        {
            if (pending.Count == 0) return;
            var due = new List<Object>();
            for (int i = pending.Count - 1; i >= 0; i--)
                if (pending[i].at <= Time.time || !Object.Alive(pending[i].obj)) { due.Add(pending[i].obj); pending.RemoveAt(i); }
            for (int i = due.Count - 1; i >= 0; i--) DestroyNow(due[i]);
        }

        public static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject g) DestroyGameObject(g);
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
            else if (obj is Component c) DestroyComponent(c);
            else obj.IsDestroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.enabledFired) { mb.enabledFired = false; mb.Msg.Call(mb.Msg.OnDisable, mb); }
                if (mb.awoken && !mb.destroyFired) { mb.destroyFired = true; mb.Msg.Call(mb.Msg.OnDestroy, mb); }
                Coroutines.StopAll(mb);
                sorted = null;
            }
            if (c.IsDestroyed) return;
            c.IsDestroyed = true;
            try { c.OnDetached(); } catch (Exception e) { Debug.LogException(e); }
            c.gameObject?.components.Remove(c);
        }

        static void DestroyGameObject(GameObject g)
        {
            var all = new List<GameObject>();
            Collect(g, all);
            foreach (var o in all)
                foreach (var c in o.components.ToArray())
                    if (c is MonoBehaviour mb && mb.enabledFired) { mb.enabledFired = false; mb.Msg.Call(mb.Msg.OnDisable, mb); }
            foreach (var o in all)
                foreach (var c in o.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyFired) { mb.destroyFired = true; mb.Msg.Call(mb.Msg.OnDestroy, mb); }
            foreach (var o in all)
            {
                foreach (var c in o.components.ToArray())
                {
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    if (c.IsDestroyed) continue;
                    c.IsDestroyed = true;
                    try { c.OnDetached(); } catch (Exception e) { Debug.LogException(e); }
                }
                o.IsDestroyed = true;
            }
            g.transform.DetachFromParentQuiet();
            sorted = null;
        }
        static void Collect(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (var ch in g.transform.ChildList) Collect(ch.gameObject, all);
        }

        // Drops destroyed objects from the lists (once per frame).
        public static void Purge()
        {
            objects.RemoveAll(o => o.IsDestroyed);
            if (behaviours.RemoveAll(b => b.IsDestroyed) > 0) sorted = null;
        }

        // ---- scenes ----
        static readonly List<(int index, string name, AsyncOperation op)> loads = new List<(int, string, AsyncOperation)>();
        public static void RequestLoad(int index, string name, AsyncOperation op) => loads.Add((index, name, op));
        public static void ProcessSceneLoads()
        {
            while (loads.Count > 0)
            {
                var l = loads[0];
                loads.RemoveAt(0);
                LoadNow(l.index, l.name);
                l.op?.Complete();
            }
        }
        public static void LoadNow(int index, string name)
        {
            foreach (var g in Roots()) if (!g.keepOnLoad) DestroyNow(g);
            SceneManager.SetActive(index, name);
        }

        public static void Clear()
        {
            foreach (var g in Roots()) DestroyNow(g);
            objects.Clear(); behaviours.Clear(); pending.Clear(); loads.Clear(); sorted = null;
        }
    }
}
