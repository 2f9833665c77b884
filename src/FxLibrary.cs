/*
 * Lazily loads the FxLibrary asset from Resources on first use and indexes its entries by Name, so
 * every lookup and Count share one map; entries lacking a prefab are skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides {
    public sealed class FxLibrary : ScriptableObject {
        [Serializable]
        public class Entry {
            public string   Name;
            public GameObject Prefab;
            public float    Radius;
            public float    High;
            public float    Low;
        }
        public List<Entry> Entries = new List<Entry>();
    }

    public static class FxLib {
        static Dictionary<string, FxLibrary.Entry> map;
        static void Load() {
            // The map is built only once; if the asset is missing, it stays empty and loading is
            // never retried.
            if (map != null) return;
            map = new Dictionary<string, FxLibrary.Entry>();
            var lib = Resources.Load<FxLibrary>("FxLibrary");
            // When names repeat, the last entry wins.
            if (lib) foreach (var e in lib.Entries) if (e.Prefab) map[e.Name] = e;
        }
        public static int Count { get { Load(); return map.Count; } }
        public static GameObject Prefab(string name) {
            Load();
            // Null or unknown names give null rather than throwing.
            return name != null && map.TryGetValue(name, out var e) ? e.Prefab : null;
        }
        public static FxLibrary.Entry Entry(string name) {
            Load();
            return name != null && map.TryGetValue(name, out var e) ? e : null;
        }
    }
}
