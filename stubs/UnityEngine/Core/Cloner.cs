// Stand-in for the Unity engine (UnityEngine): Instantiate's copy of a GameObject hierarchy with its components; internal to the stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static partial class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.ShallowCopy();
                copy.ResetIdentity();
                copy.name = original.name + "(Clone)";
                copy.OnCloned();
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var made = new List<Component>();
            var root = CopyTree(srcGo, map, made);
            root.name = srcGo.name + "(Clone)";

            // References to objects inside the copied hierarchy now point at their copies.
            foreach (var c in made) Remap(c, map);

            // Without a parent, or with worldPositionStays, the clone takes the original's world pose;
            // under a parent otherwise, its local pose.
            var rt = root.transform;
            var st = srcGo.transform;
            if (parent != null) rt.AttachQuiet(parent);
            if (parent == null ? st.parent != null : worldPositionStays) { rt.position = st.position; rt.rotation = st.rotation; }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;

            foreach (var c in made)
            {
                try { c.OnAttached(); c.OnCloned(); } catch (Exception e) { Debug.LogException(e); }
            }
            root.SyncHierarchy();
            return original is GameObject ? root : map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<Component> made)
        {
            var st = src.transform;
            var g = new GameObject(src.name, st.CopyLocal()) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            if (!src.activeSelf) g.SetActiveQuiet(false);
            map[src] = g;
            map[st] = g.transform;
            foreach (var c in src.components)
            {
                if (c is Transform || c.IsDestroyed) continue;
                var k = (Component)c.ShallowCopy();
                k.ResetIdentity();
                k.go = g;
                if (k is MonoBehaviour mb) { mb.awoken = mb.started = mb.enabledFired = mb.destroyFired = false; }
                g.components.Add(k);
                if (k is MonoBehaviour m2) World.AddBehaviour(m2);
                map[c] = k;
                made.Add(k);
            }
            foreach (var ch in st.ChildList)
            {
                if (ch.IsDestroyed) continue;
                var cg = CopyTree(ch.gameObject, map, made);
                cg.transform.AttachQuiet(g.transform);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Only fields typed as an Object, an Object array or a List of Objects are remapped. The
        /// search walks every instance field, private and non-serialized ones included. Unity, by
        /// contrast, copies only serialized fields and also remaps references inside nested
        /// serializable classes and structs, which this walk leaves pointing at the originals.
        /// </summary>
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(Component) && k != typeof(object); k = k.BaseType)
                foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (RefersToObjects(fi.FieldType)) list.Add(fi);
            return fieldCache[t] = list.ToArray();
        }
        static bool RefersToObjects(Type t)
        {
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return typeof(Object).IsAssignableFrom(t.GetElementType());
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(t.GetGenericArguments()[0]);
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var fi in Fields(c.GetType()))
            {
                var v = fi.GetValue(c);
                if (v == null) continue;
                if (v is Object o) { if (map.TryGetValue(o, out var n)) fi.SetValue(c, n); }
                else if (v is Array a)
                {
                    var copy = (Array)a.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var n)) copy.SetValue(n, i);
                    fi.SetValue(c, copy);
                }
                else if (v is IList l)
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) copy.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                    fi.SetValue(c, copy);
                }
            }
        }
    }
}
