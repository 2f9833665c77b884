using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tides
{
    /// <summary>City performance pass, runs once when the scene loads.
    ///   -- LOD: every LODGroup sets its transition heights by world size.
    ///   -- Lights: point lights stop casting shadows, only the nearest stay on.
    ///   -- Layers: small and medium props get their own cull distances.
    ///   -- Particles: effects far from the camera are switched off.</summary>
    public sealed class CityTune : MonoBehaviour
    {
        /// <summary>
        /// This is read once when the class loads. Only the exact value "0" turns the tuning off;
        /// an unset variable leaves it on.
        /// </summary>
        public static bool Enabled = System.Environment.GetEnvironmentVariable("TIDES_CITYTUNE") != "0";
        public static string Report = "";

        const int MaxLights = 8;
        const float LightReach = 55f;

        /// <summary>Small props go to a layer culled at 85 m, medium ones to a layer culled at 190 m.</summary>
        public const int LayerSmall = 13, LayerMedium = 14;
        const float FxReach = 60f;

        Light[] points;
        (GameObject go, Vector3 pos)[] effects;
        float next;          // the per-frame work (light scan, effect switch) runs 4 times a second
        Camera cam;
        bool camSet;
        float[] oldCull;
        bool oldSpherical;
        int oldPixel, oldCascades;
        float oldShadow, oldLod;

        void Start()
        {
            oldLod = QualitySettings.lodBias;
            // A bias of 1 makes the heights set below apply as written; OnDestroy puts the old
            // bias back.
            QualitySettings.lodBias = 1f;
            int lodded = 0;
            foreach (var g in Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
            {
                g.RecalculateBounds();
                var s = g.transform.lossyScale;
                // Using the largest absolute axis of the lossy scale means mirrored or
                // non-uniformly scaled groups use their biggest world extent.
                float world = g.size * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                if (world < 0.01f) continue;
                // A 10 m object gives far 30 and near 10 / 42 ≈ 0.24, while a 100 m one gives far
                // 90 and near ≈ 0.79. Below about 0.84 m the 0.02 floor applies.
                float far = Mathf.Max(30f, world * 0.9f), near = Mathf.Clamp(world / (1.4f * far), 0.02f, 0.9f);
                var lods = g.GetLODs();
                // Each level is 0.45 of the previous (0.24, 0.11, 0.05), keeping the heights
                // strictly decreasing as SetLODs expects.
                for (int i = 0; i < lods.Length; i++) lods[i].screenRelativeTransitionHeight = near * Mathf.Pow(0.45f, i);
                g.SetLODs(lods);
                lodded++;
            }
            // LOD heights are applied even when the tuning is off. In that case points stays null,
            // so OnDestroy restores only the bias.
            if (!Enabled) { Report = "lod=" + lodded + " (otimizações desligadas)"; enabled = false; return; }

            points = FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.type != LightType.Directional).ToArray();
            foreach (var l in points) l.shadows = LightShadows.None;
            oldPixel = Gfx.MaxLights; Gfx.MaxLights = 3;
            oldShadow = Gfx.ShadowDistance;
            oldCascades = Gfx.Cascades;
            Gfx.ShadowDistance = FxReach;
            Gfx.Cascades = 2;

            // Culling layers by renderer size; all materials in use get GPU instancing.
            int small = 0, medium = 0;
            var mats = new HashSet<Material>();
            foreach (var r in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var go = r.gameObject;
                foreach (var m in r.sharedMaterials) if (m) mats.Add(m);
                // Materials are gathered before this check, so instancing covers every renderer.
                // Only default-layer objects outside entity views move to the cull layers.
                if (go.layer != 0 || r.GetComponentInParent<EntityView>()) continue;
                // This is the bounds diagonal: a 1 m cube measures about 1.73, so it lands in the
                // medium layer.
                float size = r.bounds.size.magnitude;
                if (size < 1.6f)
                {
                    go.layer = LayerSmall; small++;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                else if (size < 4.5f) { go.layer = LayerMedium; medium++; }
            }
            // These are shared materials, so the change reaches every renderer that uses them.
            foreach (var m in mats) if (!m.enableInstancing) m.enableInstancing = true;

            // Particle effects: lights and collision modules off; root effects outside entities and the
            //   ambient layer are switched on and off by distance.
            var fxList = new List<(GameObject go, Vector3 pos)>();
            foreach (var p in FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                var lights = p.lights;
                if (lights.enabled) lights.enabled = false;
                var col = p.collision;
                if (col.enabled) col.enabled = false;
                if (p.GetComponentInParent<EntityView>()) continue;
                // Only root effects are toggled, and a nested system follows its parent's active
                // state.
                if (p.transform.parent && p.transform.parent.GetComponentInParent<ParticleSystem>()) continue;
                if (AmbientFx.I && AmbientFx.I.Root && p.transform.IsChildOf(AmbientFx.I.Root)) continue;   // leaves, fireflies, motes, smoke
                // The position is captured once, so an effect that moves later is still judged
                // from where it started.
                fxList.Add((p.gameObject, p.transform.position));
            }
            effects = fxList.ToArray();

            Report = "lod=" + lodded + " efeitos=" + effects.Length + " luzes=" + points.Length + " pequenos=" + small + " medios=" + medium + " materiais=" + mats.Count;
            Debug.Log("[Cidade] " + Report);
        }

        void Update()
        {
            if (points == null || Time.unscaledTime < next) return;
            // Unscaled time keeps the checks running while the game is paused with a zero time
            // scale.
            next = Time.unscaledTime + 0.25f;
            if (!cam)
            {
                // The player camera may appear after Start; until it does, every tick returns
                // here.
                cam = Game.I.Player ? Game.I.Player.Cam : null;
                if (!cam) return;
            }

            if (!camSet)
            {
                camSet = true;
                oldCull = cam.layerCullDistances;
                oldSpherical = cam.layerCullSpherical;
                // The original array is left untouched so OnDestroy can restore it.
                var c = (float[])oldCull.Clone();
                c[LayerSmall] = 85f; c[LayerMedium] = 190f;
                cam.layerCullDistances = c; cam.layerCullSpherical = true;   // a sphere, not a box behind the camera
            }
            var pivot = cam.transform.position;

            foreach (var (go, pos) in effects) if (go)
            {
                // The 60 m here equals FxReach.
                bool near = (pos - pivot).sqrMagnitude < 60f * 60f;
                if (go.activeSelf != near) go.SetActive(near);
            }

            // Only the MaxLights nearest point lights stay on; the rest are switched off.
            var order = new List<(float d, Light l)>();
            foreach (var l in points) if (l)
            {
                // This measures distance to the edge of the light's range, not its centre. A light
                // of range 20 at 70 m scores 50 and stays a candidate; inside the range the score
                // is negative.
                float d = Vector3.Distance(pivot, l.transform.position) - l.range;
                if (d < LightReach) order.Add((d, l));
                else if (l.enabled) l.enabled = false;
            }
            order.Sort((a, b) => a.d.CompareTo(b.d));
            for (int i = 0; i < order.Count; i++)
            {
                bool on = i < MaxLights;
                if (order[i].l.enabled != on) order[i].l.enabled = on;
            }
        }

        void OnDestroy()
        {
            QualitySettings.lodBias = oldLod > 0f ? oldLod : 2f;
            if (points == null) return;   // the exit came before this scene was actually tuned
            Gfx.MaxLights = oldPixel;
            Gfx.ShadowDistance = oldShadow;
            Gfx.Cascades = oldCascades;
            // oldCull is set only once the camera was found, so a camera that was never found is
            // left alone.
            if (cam && oldCull != null) { cam.layerCullDistances = oldCull; cam.layerCullSpherical = oldSpherical; }
        }
    }
}
