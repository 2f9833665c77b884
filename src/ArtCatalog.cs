using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides {
    /// <summary>
    /// The cast catalog: one named entry per character prefab with its clips.
    /// </summary>
    public sealed class ArtCatalog : ScriptableObject {
        [Serializable] public class Entry {
            public string Key;
            public GameObject Prefab;     // textured skinned-model prefab
            public AnimationClip[] Clips; // possibly empty
        }
        public List<Entry> Entries = new List<Entry>();
    }

    public static class Art {
        static readonly Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();
        static Dictionary<string, ArtCatalog.Entry> map;

        static void Load() {
            // Loads once per domain; if the catalog is absent, the empty map stays and is never
            // retried.
            if (map != null) return;
            map = new Dictionary<string, ArtCatalog.Entry>();
            var cat = Resources.Load<ArtCatalog>("ArtCatalog");
            if (cat)
                foreach (var e in cat.Entries)
                    if (e.Prefab) map[e.Key] = e;
        }

        /// <summary>
        /// An unknown or null key gives false here, and null from Prefab and Clips, rather than
        /// throwing.
        /// </summary>
        public static bool Has(string key) { Load(); return key != null && map.ContainsKey(key); }
        public static GameObject Prefab(string key) {
            Load();
            return key != null && map.TryGetValue(key, out var e) ? e.Prefab : null;
        }
        public static AnimationClip[] Clips(string key) {
            Load();
            return key != null && map.TryGetValue(key, out var e) ? e.Clips : null;
        }
        /// <summary>All registered keys named exactly prefix_0, prefix_1, ... in order.</summary>
        public static List<string> Group(string prefix) {
            Load();
            // Results are cached and shared, so callers must not modify the returned list.
            if (groups.TryGetValue(prefix, out var cached)) return cached;
            var l = new List<string>();
            for (int i = 0; i < 64; i++) {
                // Stops at the first gap: with a_0, a_1 and a_3 registered, Group("a") is [a_0,
                // a_1]. At most 64 keys.
                if (!map.ContainsKey(prefix + "_" + i)) break;
                l.Add(prefix + "_" + i);
            }
            groups[prefix] = l;
            return l;
        }

        // Sem rotação (identidade), sem pai.
        public static GameObject Spawn(string key, Vector3 pos) => Spawn(key, pos, Quaternion.identity);

        /// <summary>
        /// Spawn an art prop by key, keeping the prefab's own materials and local
        /// transform. With strip set, the copy's behaviours and physics/audio/camera
        /// components (colliders included) are removed before it is activated.
        /// </summary>
        public static GameObject Spawn(string key, Vector3 pos, Quaternion rot,
                                       Transform parent = null, bool strip = false) {
            var pre = Prefab(key);
            if (!pre) return null;
            if (!strip) {
                var go = UnityEngine.Object.Instantiate(pre, pos, rot, parent);
                go.name = key;
                return go;
            }
            // Instantiate a MUTED copy, strip that, then activate: the prefab's own
            // Awake/Start never gets to run.
            bool wasActive = pre.activeSelf;
            // Cloning an inactive prefab yields an inactive copy, so no Awake or OnEnable runs
            // before stripping; the finally block restores the asset's state even if Instantiate
            // throws.
            pre.SetActive(false);
            GameObject sp;
            try { sp = UnityEngine.Object.Instantiate(pre, pos, rot, parent); }
            finally { pre.SetActive(wasActive); }
            sp.name = key;
            StripNow(sp);
            sp.SetActive(true);
            return sp;
        }
        /// <summary>Immediate, dormant-safe asset cleanup (no deferred Destroy).</summary>
        static void StripNow(GameObject go) {
            // Deferred Destroy would be too late, since the copy is activated next. Behaviours go
            // first so their RequireComponent cannot block removing the rest.
            foreach (var ms in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (ms) UnityEngine.Object.DestroyImmediate(ms);
            foreach (var comp in go.GetComponentsInChildren<Component>(true)) {
                if (!comp) continue;
                // Components of a type in neither list are kept too.
                if (comp is Transform || comp is Animator || comp is Renderer ||
                    comp is MeshFilter || comp is ParticleSystem) continue;
                if (comp is Rigidbody || comp is AudioSource || comp is CharacterController ||
                    comp is UnityEngine.AI.NavMeshAgent || comp is Camera || comp is AudioListener ||
                    comp is Collider)
                    UnityEngine.Object.DestroyImmediate(comp);
            }
        }

        /// <summary>Remove every behaviour a character prefab ships with, except
        /// ActorAnim, plus its physics, audio, camera and (optionally) collider
        /// components.</summary>
        public static void Strip(GameObject go, bool colliders = true) {
            // Destroy is deferred, so stripped components remain until the end of the frame;
            // ActorAnim always survives.
            foreach (var ms in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (ms && !(ms is ActorAnim)) UnityEngine.Object.Destroy(ms);
            foreach (var comp in go.GetComponentsInChildren<Component>(true)) {
                if (!comp) continue;
                if (comp is Rigidbody || comp is AudioSource || comp is CharacterController ||
                    comp is UnityEngine.AI.NavMeshAgent || comp is Camera || comp is AudioListener ||
                    (colliders && comp is Collider))
                    UnityEngine.Object.Destroy(comp);
            }
        }
    }
}
