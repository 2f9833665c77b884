// Stand-in for the Unity engine (UnityEngine): Object, the base of every engine object (names, ids, Destroy, Instantiate, Find*, the null rule); only the members the client calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int nextId;
        int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        string objName = "";
        internal bool IsDestroyed;

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDestroyed;
        public override int GetHashCode() => instanceId;

        public static bool Alive(Object o) => (object)o != null && !o.IsDestroyed;

        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null || (object)b == null) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => StandIn.World.ScheduleDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => StandIn.World.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => StandIn.World.KeepOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)StandIn.Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandIn.Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StandIn.Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandIn.Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)StandIn.Cloner.Clone(original, parent, false, position, rotation);

        /// <summary>Called on a clone made by Instantiate, after the engine copied it (MemberwiseClone) and remapped its references; subclasses deep-copy their own arrays/lists here.</summary>
        internal virtual void OnCloned() { }
        internal Object ShallowCopy() => (Object)MemberwiseClone();
        internal void ResetIdentity() { instanceId = System.Threading.Interlocked.Increment(ref nextId); IsDestroyed = false; }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => StandIn.World.FindAll<T>(false, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => StandIn.World.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode);
        public static T FindFirstObjectByType<T>() where T : Object { var a = StandIn.World.FindAll<T>(false, FindObjectsSortMode.InstanceID); return a.Length > 0 ? a[0] : null; }
        public static T FindObjectOfType<T>() where T : Object { var a = StandIn.World.FindAll<T>(false, FindObjectsSortMode.None); return a.Length > 0 ? a[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object => StandIn.World.FindAll<T>(false, FindObjectsSortMode.None);
    }
}
