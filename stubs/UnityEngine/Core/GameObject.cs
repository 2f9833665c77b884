// Stand-in for the Unity engine (UnityEngine): GameObject (components, active flags, layer, tag, Find); only the members the client calls.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool selfActive = true;
        Transform tr;

        public GameObject(string name)
        {
            this.name = name;
            tr = new Transform();
            tr.go = this;
            components.Add(tr);
            StandIn.World.Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        // Used by Instantiate: a GameObject whose Transform is supplied by the cloner.
        internal GameObject(string name, Transform cloneTransform)
        {
            this.name = name;
            tr = cloneTransform;
            tr.go = this;
            components.Add(tr);
            StandIn.World.Register(this);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here; Unity takes only layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// This is a plain string comparison here; Unity logs an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;
        /// <summary>
        /// Every object not kept on load reports the currently active scene here. Unity reports the
        /// scene the object was created or loaded in, so the two differ once another scene is made
        /// active.
        /// </summary>
        public Scene scene => Root().keepOnLoad ? Scene.DontDestroy : SceneManager.GetActiveScene();

        GameObject Root() { var t = tr; while (t.parent != null) t = t.parent; return t.gameObject; }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !IsDestroyed && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            SyncHierarchy();
        }

        internal void SetActiveQuiet(bool value) => selfActive = value;

        // Brings every component of this object and its children up to date with the active flags.
        internal void SyncHierarchy()
        {
            foreach (var c in components.ToArray()) if (!c.IsDestroyed) c.SyncState();
            foreach (var ch in tr.ChildList.ToArray()) if (!ch.IsDestroyed) ch.gameObject.SyncHierarchy();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return tr;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            c.SyncState();
            return c;
        }
        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) StandIn.World.AddBehaviour(mb);
            c.OnAttached();
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.IsDestroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.IsDestroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (var c in components) if (c is T t && !c.IsDestroyed) r.Add(t);
            return r.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var t = GetComponent<T>();
            if (t != null) return t;
            foreach (var ch in tr.ChildList)
            {
                t = ch.gameObject.GetComponentInChildren<T>(includeInactive);
                if (t != null) return t;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            CollectInChildren(r, includeInactive);
            return r.ToArray();
        }
        void CollectInChildren<T>(List<T> r, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t && !c.IsDestroyed) r.Add(t);
            foreach (var ch in tr.ChildList) ch.gameObject.CollectInChildren(r, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var p = tr; p != null; p = p.parent)
            {
                if (!includeInactive && !p.gameObject.activeInHierarchy) continue;
                var t = p.gameObject.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var r = new List<T>();
            for (var p = tr; p != null; p = p.parent)
                if (p.gameObject.activeInHierarchy) r.AddRange(p.gameObject.GetComponents<T>());
            return r.ToArray();
        }

        // Unity: by name (or a path with '/') among active objects.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/');
                int i = parts.IndexOf('/');
                string rootName = i < 0 ? parts : parts.Substring(0, i);
                foreach (var g in StandIn.World.Live())
                {
                    if (g.tr.parent != null || g.name != rootName || !g.activeInHierarchy) continue;
                    var t = i < 0 ? g.tr : g.tr.Find(parts.Substring(i + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var g in StandIn.World.Live()) if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }
    }
}
