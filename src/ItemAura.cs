/*
 * Adds a quality-tier glow to an item model. Apply first strips any aura already on the model,
 * then, for up to three child mesh renderers, adds one child shell object per halo material; each
 * shell draws that mesh, or a normal-smoothed copy of it, with its own glow-shader settings. Level
 * 3 and above also adds particle sparks on the first two meshes and a point light whose intensity
 * Update oscillates. The component owns the shell materials and smoothed meshes it creates and
 * destroys them when it is stripped or destroyed; the child objects are found again by their fixed
 * names. WeldGroups and Smooth build the smoothed normals by averaging across vertices that share
 * a position.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tides
{
    /// <summary>
    /// Colour-coded quality aura, applied to any 3D item model (world, hand
    /// and first-person).  Quality levels: 0 = none, 1 = green, 2 = blue,
    /// 3 = purple.
    ///
    /// Around the object a halo grows in the object's own shape: the mesh is
    /// rendered once per thickness shell (Fx/ItemGlow shader), the outer
    /// shells in back-face mode and the innermost one in rim mode hugging
    /// the silhouette.  Top-tier items (level 3) also get golden sparks
    /// rising from their first meshes and a soft pulsing point light.
    /// In first person the halo is 0.75 dimmer because it's close to the lens.
    /// </summary>
    public sealed class ItemAura : MonoBehaviour
    {
        /// <summary>
        /// Levels 3 and above give purple and 2 gives blue; every other value, including 0 and
        /// negatives, falls through to green, though Apply only calls this with quality of at least
        /// 1.
        /// </summary>
        public static Color QualityColor(int level)
        {
            if (level >= 3) return new Color(0.74f, 0.4f, 1f);
            if (level == 2) return new Color(0.36f, 0.66f, 1f);
            return new Color(0.36f, 1f, 0.48f);
        }

        /// <summary>
        /// Apply uses these names both to create the aura's child objects and to find them again
        /// when stripping, so any child carrying one of these names is destroyed on reapply.
        /// </summary>
        const string ShellName = "Halo de qualidade";
        const string SparkName = "Brilho de qualidade";
        const string LightName = "Luz de qualidade";

        // Shell offsets from the mesh: the halo grows outward from the
        // object, its own shape, in translucent thickness shells.
        static readonly float[] ShellK = { .125f, .25f, .375f, .5f, .625f, .75f, .875f, 1 };
        // Shell alphas: strongest near the mesh, fading outward.
        static readonly float[] ShellA = { .2f, .18f, .16f, .14f, .12f, .1f, .07f, .04f };

        /// <summary>
        /// Static cache shared by all auras: matTried makes the spark search run at most once, even
        /// when it found nothing, while glowShader is reloaded in Apply as long as it is still
        /// null.
        /// </summary>
        static Material sparkMat;
        static bool matTried;
        static Shader glowShader;

        // The per-shell halo materials + the optional point light.
        Light glow;
        /// <summary>
        /// Set by Apply; Update swings the light between 0.6 and 1.0 times this value.
        /// </summary>
        float baseIntensity;
        /// <summary>
        /// Nine materials (eight outer shells plus one rim) shared by every shell renderer on this
        /// model; stays null when the glow shader could not be loaded.
        /// </summary>
        Material[] shellMats;
        // Smoothed shell meshes are runtime objects the item loaders never
        // see: track them ourselves so strip/destroy never leak them.
        readonly List<Mesh> owned = new List<Mesh>();

        // Borrows the particle material of an existing FX prefab, trying
        // each candidate in turn until one yields a material.
        static Material SparkMaterial()
        {
            // Later calls return the first result, whether or not a material was found.
            if (matTried) return sparkMat;
            matTried = true;

            foreach (string src in new[]
                { "fx_sword_hit", "fx_hit", "fx_magic_hit", "fx_magic_muzzle", "fx_stars" })
            {
                // Spawned far below the scene so the temporary instance is not seen during the
                // frame before Destroy removes it; only its renderer's sharedMaterial reference is
                // kept.
                GameObject fx = Art.Spawn(src, new Vector3(0, -5000, 0), Quaternion.identity);
                if (!fx) continue;
                var psr = fx.GetComponentInChildren<ParticleSystemRenderer>(true);
                if (psr && psr.sharedMaterial) sparkMat = psr.sharedMaterial;
                Destroy(fx);
                if (sparkMat) break;
            }
            return sparkMat;
        }

        public static Color WeaponColor(string family)
        {
            return Color.white;
        }

        /// <summary>
        /// Safe to call repeatedly on the same model: an existing aura is fully removed first, and
        /// a quality below 1 just removes it.
        /// </summary>
        public static void Apply(GameObject model, int quality, Color unused = default, bool firstPerson = false)
        {
            if (!model) return;
            var old = model.GetComponent<ItemAura>();
            if (old)
            {
                var strip = new List<GameObject>();
                foreach (var tr in model.GetComponentsInChildren<Transform>(true))
                    if (tr && (tr.name == ShellName || tr.name == SparkName
                        || tr.name == LightName)) strip.Add(tr.gameObject);
                // The strip list is gathered before anything new is added, so the shells created
                // below are never caught by it.
                foreach (var g in strip) Destroy(g);
                old.DestroyMats();
                foreach (var m in old.owned) if (m) Destroy(m);
                old.owned.Clear();
                Destroy(old);
            }
            if (quality < 1) return;
            bool light = quality >= 3;
            // Blend factor for all the Lerps below: 0 for level 1, 0.5 for level 2, 1 for level
            // 3+. For example, level 2 gives intensity Lerp(.5, .95, .5) = 0.725, times hot.
            float t = quality >= 3 ? 1 : quality == 2 ? .5f : 0f;
            Color col = QualityColor(quality);
            if (!glowShader) glowShader = Resources.Load<Shader>("Fx/ItemGlow");

            var ia = model.AddComponent<ItemAura>();
            int count = 0;

            // --- the energy halo: the mesh itself, grown outward ------------
            if (glowShader)
            {
                // First-person views scale the value from Grip.F by 0.75, e.g. 1 becomes 0.75.
                float hot = Grip.F("aura.intensity", 1f) * (firstPerson ? .75f : 1f);
                ia.shellMats = new Material[ShellK.Length + 1];
                for (int i = 0; i < ia.shellMats.Length; i++)
                {
                    // Only the last slot, index 8, is the rim material; indices 0–7 map onto
                    // ShellK and ShellA.
                    bool inner = i == ShellK.Length;
                    var mat = new Material(glowShader)
                    {
                        name = "Halo " + (light ? "obra-prima" : "excelente")
                            + (inner ? " (borda)" : " (casca " + (i + 1) + ")")
                    };
                    mat.SetColor("_Color", col);
                    mat.SetFloat("_Intensity", Mathf.Lerp(.5f, .95f, t) * hot);
                    mat.SetFloat("_Rim", Mathf.Lerp(.18f, .45f, t));
                    mat.SetFloat("_Pulse", Mathf.Lerp(.14f, .26f, t));
                    // Third person at level 3 gives .032 × 1.45 = 0.0464, first person .007 × 1.45
                    // = 0.01015, each then multiplied by the aura.width value.
                    mat.SetFloat("_Width", (firstPerson ? .007f : .032f) * Mathf.Lerp(.9f, 1.45f, t)
                        * Grip.F("aura.width", 1f));
                    // Outer shells get their ShellK fraction and ShellA alpha; the rim material
                    // gets zero for both and switches _RimMode on instead.
                    mat.SetFloat("_Shell", inner ? 0f : ShellK[i]);
                    mat.SetFloat("_Alpha", inner ? 0f : ShellA[i]);
                    mat.SetFloat("_RimMode", inner ? 1f : 0f);
                    // Outer shells cull front faces so only their back faces draw, while the rim
                    // culls back faces and gets a negative depth offset that pulls it towards the
                    // camera so it is not hidden by the item's own coincident surface.
                    mat.SetFloat("_Cull", inner ? (float)CullMode.Back : (float)CullMode.Front);
                    mat.SetFloat("_OffsetFactor", inner ? -1f : 0);
                    mat.SetFloat("_OffsetUnits", inner ? -1f : 0);
                    ia.shellMats[i] = mat;
                }
            }

            Material spark = light ? SparkMaterial() : null;

            // Inactive children are not included, and the model's own renderer counts if it has
            // one.
            foreach (var r in model.GetComponentsInChildren<MeshRenderer>())
            {
                var mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh || r.name == ShellName
                    || r.GetComponent<ParticleSystem>()) continue;
                // The post-increment lets the loop body run for counts 1, 2 and 3, so the fourth
                // eligible renderer stops the loop.
                if (count++ >= 3) break;     // only the first few meshes get the aura
                if (ia.shellMats != null)
                {
                    Cape cape = r.GetComponent<Cape>();
                    // A mesh supplied by Cape is used as is and is not added to owned, so this
                    // component never destroys it.
                    Mesh smooth = cape ? cape.EnableGlow() : null;
                    // Reading vertices needs a readable mesh; non-readable meshes fall back to
                    // their original, unsmoothed geometry.
                    if (!smooth && mf.sharedMesh.isReadable)
                    {
                        smooth = Smoothed(mf.sharedMesh);   // smooth the halo's pleats
                        ia.owned.Add(smooth);
                    }
                    foreach (var sm in ia.shellMats)
                    {
                        var shell = new GameObject(ShellName) { layer = r.gameObject.layer };
                        shell.transform.SetParent(r.transform, false);
                        shell.AddComponent<MeshFilter>().sharedMesh = smooth ? smooth : mf.sharedMesh;
                        var smr = shell.AddComponent<MeshRenderer>();
                        // Every submesh slot gets the same shell material so the whole mesh glows;
                        // Max guards against a count of zero.
                        var mats = new Material[Mathf.Max(1, mf.sharedMesh.subMeshCount)];
                        for (int k = 0; k < mats.Length; k++) mats[k] = sm;
                        smr.sharedMaterials = mats;
                        smr.shadowCastingMode = ShadowCastingMode.Off;
                        smr.receiveShadows = false;
                        smr.lightProbeUsage = LightProbeUsage.Off;
                        smr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    }
                }

                // --- golden sparks rising off the surface of the first two meshes
                if (spark && mf.sharedMesh.isReadable && count <= 2)
                {
                    var sparkGo = new GameObject(SparkName) { layer = r.gameObject.layer };
                    sparkGo.transform.SetParent(r.transform, false);
                    var ps = sparkGo.AddComponent<ParticleSystem>();
                    // The freshly added system is stopped and cleared before it is configured, and
                    // Play at the end starts it.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = ps.main;
                    main.loop = true;
                    main.playOnAwake = true;
                    main.maxParticles = 80;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(.45f, 1f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(firstPerson ? .08f : .25f, firstPerson ? .28f : .8f);
                    float size = (firstPerson ? .024f : .075f) * Grip.F("aura.spark", 1f);
                    main.startSize = new ParticleSystem.MinMaxCurve(size * .45f, size);
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, .78f, .22f), new Color(1f, .96f, .62f));
                    main.gravityModifier = .12f;
                    // In world space, sparks already emitted stay behind as the item moves; in
                    // first person they stay local so they move with the view model.
                    main.simulationSpace = firstPerson ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    var emission = ps.emission;
                    emission.rateOverTime = firstPerson ? 14f : 26f;
                    var shape = ps.shape;
                    // Sparks are emitted from the triangles of renderer r and pushed 0.004 out
                    // along the surface normal.
                    shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                    shape.meshRenderer = r;
                    shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                    shape.normalOffset = .004f;
                    var colour = ps.colorOverLifetime;
                    colour.enabled = true;
                    var fade = new Gradient();
                    // Alpha fades in from 0 to 0.9 over the first quarter of each spark's life,
                    // then fades back to 0.
                    fade.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.9f, .25f), new GradientAlphaKey(0f, 1f) });
                    colour.color = fade;
                    var psr = sparkGo.GetComponent<ParticleSystemRenderer>();
                    psr.sharedMaterial = spark;
                    psr.renderMode = ParticleSystemRenderMode.Stretch;
                    psr.lengthScale = 1.6f;
                    psr.velocityScale = .12f;
                    psr.shadowCastingMode = ShadowCastingMode.Off;
                    psr.receiveShadows = false;
                    ps.Play();
                }
            }

            // --- a soft pulsing point light for top-tier items
            if (light && count > 0)
            {
                // Parented to the model root rather than to a mesh, and only added when at least
                // one mesh received the aura.
                var lightGo = new GameObject(LightName) { layer = model.layer };
                lightGo.transform.SetParent(model.transform, false);
                ia.glow = lightGo.AddComponent<Light>();
                ia.glow.type = LightType.Point;
                ia.glow.color = col;
                ia.glow.range = firstPerson ? .9f : 2.4f;
                ia.baseIntensity = firstPerson ? .22f : .6f;
                ia.glow.intensity = ia.baseIntensity;
                ia.glow.shadows = LightShadows.None;
            }
        }

        void Update()
        {
            // The sine term ranges over ±1, so the factor runs from 0.6 to 1.0, e.g. 0.36 to 0.6
            // for a world item, with a period of about 2.86 s; items with no light skip this.
            if (glow) glow.intensity = baseIntensity * (.8f + .2f * Mathf.Sin(Time.time * 2.2f));
        }

        void DestroyMats()
        {
            if (shellMats != null)
                foreach (var m in shellMats) if (m) Destroy(m);
            // Nulling the array makes a second call harmless, which matters because Apply calls
            // this and then OnDestroy calls it again.
            shellMats = null;
        }

        void OnDestroy()
        {
            DestroyMats();
            // The list is not cleared here; Apply clears it itself when stripping an old aura.
            foreach (var m in owned) if (m) Destroy(m);
        }

        // Positions grouped by coordinates so every split seam (flat shading,
        // UV splits...) shares one normal — the glow shell closes up.
        public static int[] WeldGroups(Vector3[] v, out int groups)
        {
            var index = new Dictionary<Vector3Int, int>();
            var g = new int[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Positions snap to a 1/2000-unit grid, so (0.0001, 0, 0) and (0.0002, 0, 0) both
                // round to key (0, 0, 0) and share a group; two nearly equal points on either side
                // of a rounding boundary can still land in different groups.
                var key = new Vector3Int(Mathf.RoundToInt(v[i].x * 2000),
                    Mathf.RoundToInt(v[i].y * 2000), Mathf.RoundToInt(v[i].z * 2000));
                // Group ids are handed out in first-seen order, so they run densely from 0 to
                // groups − 1 and can index the sum array directly.
                if (!index.TryGetValue(key, out int id)) { id = index.Count; index[key] = id; }
                g[i] = id;
            }
            groups = index.Count;
            return g;
        }

        /// <summary>
        /// sum must have one slot per group and result one per vertex; normals must be at least as
        /// long as group.
        /// </summary>
        public static void Smooth(IList<Vector3> normals, int[] group,
            Vector3[] sum, Vector3[] result)
        {
            System.Array.Clear(sum, 0, sum.Length);
            for (int i = 0; i < group.Length; i++) sum[group[i]] += normals[i];
            for (int i = 0; i < group.Length; i++)
            {
                Vector3 s = sum[group[i]];
                // When a group's normals cancel out, e.g. two opposite faces meeting at one
                // position, the vertex keeps its own normal instead of a zero vector.
                result[i] = s.sqrMagnitude > 1e-10f ? s.normalized : normals[i];
            }
        }

        // Welded-normal copy of a readable mesh.
        static Mesh Smoothed(Mesh src)
        {
            // Works on a copy so the shared source mesh is never changed; the caller tracks the
            // copy in owned.
            var m = Object.Instantiate(src);
            m.name = src.name + " (alisada)";
            var v = m.vertices;
            var n = m.normals;
            // Meshes with no normals, or a mismatched count, get recalculated normals before
            // welding.
            if (n == null || n.Length != v.Length) { m.RecalculateNormals(); n = m.normals; }
            var group = WeldGroups(v, out int groups);
            var result = new Vector3[v.Length];
            Smooth(n, group, new Vector3[groups], result);
            m.normals = result;
            return m;
        }
    }
}
