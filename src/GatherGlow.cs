using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tides
{
    /// <summary>A glow around a node you can still take something from: a tier-coloured rim on
    /// the very mesh, plus fireflies rising out of it.</summary>
    public sealed class GatherGlow : MonoBehaviour
    {
        const string RimName = "Brilho de coleta (borda)";
        const string SparkName = "Brilho de coleta (faíscas)";
        /// <summary>
        /// At most this many mesh copies per node; meshes past it get no rim.
        /// </summary>
        const int MaxRims = 6;

        /// <summary>How far from the player a node's glow is shown.</summary>
        public const float Range = 40f;
        /// <summary>Inside this the glow is always shown strong.</summary>
        public const float NearRange = 6f;
        /// <summary>The furthest a node the player is aiming at still reads as the target.</summary>
        public const float AimRange = 40f;
        int tier = 1;
        EntityView owner;
        readonly List<MeshRenderer> rims = new List<MeshRenderer>();
        readonly List<Material[]> rimFar = new List<Material[]>();
        readonly List<Material[]> rimNear = new List<Material[]>();

        float next;          // checks run at most ten times a second, not every frame
        float farRate, nearRate;
        bool built;
        bool on;
        bool strong;
        Vector3 localCenter;
        float halfH, radius;
        ParticleSystem sparks;

        static Shader rimShader;
        static bool shaderTried;
        /// <summary>
        /// Indexed tier * 2 + strong, so tier 3 strong is slot 7. The clamp in Attach keeps the
        /// index inside the array.
        /// </summary>
        static readonly Material[] rimMats = new Material[Ui.TierColor.Length * 2];
        static Material sparkMat;
        static Texture2D dotTex;

        public static GatherGlow Attach(EntityView v, int tier)
        {
            if (!v || !v.Visual) return null;
            var g = v.Visual.GetComponent<GatherGlow>();
            // An existing glow is reused, so a second Attach never stacks two.
            if (!g) g = v.Visual.AddComponent<GatherGlow>();
            g.owner = v;
            // Tier is clamped to 1 through the last colour, so slot 0 of TierColor is never used.
            g.tier = Mathf.Clamp(tier, 1, Ui.TierColor.Length - 1);
            // Nodes spawned together are staggered over half a second.
            g.next = Time.time + Random.value * 0.5f;   // nodes spawned together do not all check on the same frame
            return g;
        }

        void OnEnable()   // a re-enabled glow checks again soon
        {
            // Min means enabling can only bring the check sooner, never push it later.
            next = Mathf.Min(next, Time.time + Random.value * 0.1f);
        }

        void Update()
        {
            if (Time.time < next) return;
            var pl = Game.I ? Game.I.Player : null;
            // With no player or owner the node retries in half a second.
            if (!pl || !owner) { next = Time.time + 0.5f; return; }

            // The glow is a check of range and of the thing the player is aiming at, and
            // both are done with nothing but maths — a raycast per visible node, ten times a
            // second, is more work than the glow can be worth.
            var me = pl.transform.position;
            var p = transform.position;
            float dx = me.x - p.x, dz = me.z - p.z;
            float horiz = Mathf.Sqrt(dx * dx + dz * dz);
            // a little slack once shown, so a node at the edge does not flicker
            bool wanted = horiz <= (on ? Range + 4.8f : Range);
            // Nearby nodes are checked more often than distant ones.
            next = Time.time + (horiz < Range + 12f ? 0.1f : 0.5f);

            // Built on the first time in range and never again.
            if (wanted && !built) Build();

            // Strong needs the glow to be wanted, then closeness, being the HUD's current entity,
            // or being aimed at.
            bool near = wanted && (horiz <= NearRange
                || (Game.I.Hud && Game.I.Hud.CurrentEnt == owner) || Aimed(pl));
            Set(wanted, near);
        }

        /// <summary>The node's own box, seen as a target the crosshair could be on.</summary>
        bool Aimed(PlayerController pl)
        {
            // Without a camera the player's own facing is used.
            Transform cam = pl.Cam ? pl.Cam.transform : pl.transform;
            Vector3 dir = cam.forward;
            Vector3 rel = transform.TransformPoint(localCenter) - cam.position;
            float ahead = Vector3.Dot(rel, dir);
            // Only a node 0.5 to 40 ahead along the camera's forward can be aimed at.
            if (ahead < 0.5f || ahead > AimRange) return false;
            Vector3 axial = rel - dir * ahead;
            // a target the size of its own box at that distance, a hair more as it recedes
            float dy = Mathf.Max(0f, Mathf.Abs(axial.y) - halfH);
            axial.y = 0f;
            float r = radius + ahead * 0.01f;
            return axial.sqrMagnitude + dy * dy <= r * r;
        }

        void Set(bool want, bool st)
        {
            // Renderers and sparks are touched only when the state changes, not on every check.
            if (want != on)
            {
                on = want;
                foreach (var m in rims) if (m) m.enabled = want;
                if (sparks) sparks.gameObject.SetActive(want);
            }
            if (st != strong)
            {
                strong = st;
                for (int i = 0; i < rims.Count; i++)
                    if (rims[i]) rims[i].sharedMaterials = st ? rimNear[i] : rimFar[i];
                if (sparks)
                {
                    var emission = sparks.emission;
                    emission.rateOverTime = st ? nearRate : farRate;
                }
            }
        }

        void Build()
        {
            // Set first, so a build that returns early is never retried.
            built = true;
            // ----- the rim: a copy of the node's own meshes ---------------------------------

            // The bounds of every rendered mesh the node is built of.
            var box = new Bounds(transform.position, Vector3.zero);
            bool any = false;
            var shader = RimShader();
            foreach (var src in GetComponentsInChildren<MeshRenderer>())
            {
                var src_mf = src.GetComponent<MeshFilter>();
                if (!src_mf || !src_mf.sharedMesh) continue;
                // The node's own rim copies are skipped, so they never get rims or enter the
                // bounds.
                if (src.name == RimName) continue;
                // The box starts from the first mesh; the zero-size start at the node's position
                // is never included.
                if (!any) { box = src.bounds; any = true; } else box.Encapsulate(src.bounds);

                var srcMats = src.sharedMaterials;
                // Bounds are still gathered for meshes that get no rim.
                if (!shader || rims.Count >= MaxRims || Clipped(srcMats)) continue;
                // One rim material per submesh, sat over the same part.
                int subs = Mathf.Max(1, Mathf.Min(src_mf.sharedMesh.subMeshCount, srcMats.Length));
                var far = new Material[subs];
                var near = new Material[subs];
                var rm = RimMat(tier, false);
                var nm = RimMat(tier, true);
                for (int s = 0; s < subs; s++) { far[s] = rm; near[s] = nm; }

                // Same layer as the source, so masks treat the copy like the mesh it covers.
                var ro = new GameObject(RimName) { layer = src.gameObject.layer };
                ro.transform.SetParent(src.transform, false);
                ro.AddComponent<MeshFilter>().sharedMesh = src_mf.sharedMesh;
                var r = ro.AddComponent<MeshRenderer>();
                r.sharedMaterials = far;
                // Hidden until Set turns it on.
                r.enabled = false;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
                rims.Add(r); rimFar.Add(far); rimNear.Add(near);
            }

            // With no mesh the box is 1.2 wide, the owner's height tall (or 1.4), and stands on
            // the node.
            var sizes = any ? box.size : new Vector3(1.2f, owner ? owner.Height : 1.4f, 1.2f);
            if (!any) box.center = transform.position + Vector3.up * sizes.y * 0.5f;
            localCenter = transform.InverseTransformPoint(box.center);
            halfH = sizes.y * 0.5f;
            // Radius is 40% of the wider footprint, held to 0.5 to 2. Example: a 3 m wide node
            // gives 1.2.
            radius = Mathf.Clamp(Mathf.Max(sizes.x, sizes.z) * 0.4f, 0.5f, 2f);

            // The trickle scales with the node, and the near rate with the trickle.
            farRate = Mathf.Clamp(2f + sizes.y * 0.45f, 3f, 7f);
            nearRate = farRate * 2.5f;

            // ----- the fireflies -------------------------------------------------------------
            var mat = SparkMaterial();
            // With no spark material the node keeps only its rims.
            if (!mat) return;
            var go = new GameObject(SparkName) { layer = Game.LayerFx };
            go.transform.SetParent(transform, false);
            go.transform.position = box.center;
            go.transform.rotation = Quaternion.identity;

            sparks = go.AddComponent<ParticleSystem>();
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sparks.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = 48;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            main.startSpeed = 0f;
            // small at any size: a bigger node holds more of them, and they are not bigger ones
            float size = Mathf.Clamp(sizes.y * 0.02f, 0.07f, 0.16f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.gravityModifier = 0f;
            var c = Ui.TierColor[tier];
            main.startColor = new ParticleSystem.MinMaxGradient(c, Color.Lerp(c, Color.white, 0.5f));
            // In world space, sparks already emitted stay where they rose if the node moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var em = sparks.emission;
            em.enabled = true;
            em.rateOverTime = farRate;

            var shape = sparks.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(Mathf.Max(0.4f, sizes.x * 0.75f),
                                      Mathf.Max(0.4f, sizes.y * 0.85f),
                                      Mathf.Max(0.4f, sizes.z * 0.75f));

            var vel = sparks.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            vel.y = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);

            // They fade in, hold, then fade out.
            var col = sparks.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha is 0 at birth, full at 20%, 0.8 at 70% and 0 at death.
            g.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                      new GradientAlphaKey[] { new GradientAlphaKey(0f, 0), new GradientAlphaKey(1, 0.2f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1) });
            col.color = g;

            var size_ol = sparks.sizeOverLifetime;
            size_ol.enabled = true;
            size_ol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.3f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.2f)));

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // These are fractions of the screen, so sparks stay between 0.25% and 4% of it at any
            // distance.
            rend.minParticleSize = 0.0025f;
            rend.maxParticleSize = 0.04f;

            sparks = go.GetComponent<ParticleSystem>();
            sparks.Play();
            // Left inactive; Set activates it when the node is shown.
            go.SetActive(false);
        }

        static Shader RimShader()
        {
            // The load is tried once. A missing shader stays null and nodes get only sparks.
            if (!rimShader && !shaderTried)
            {
                shaderTried = true;
                rimShader = Resources.Load<Shader>("Fx/ItemGlow");
            }
            return rimShader;
        }

        /// <summary>One material per tier-and-strength, down the whole game.</summary>
        static Material RimMat(int tier, bool strong)
        {
            // Only reached after RimShader returned a shader, checked before rims are made.
            int idx = tier * 2 + (strong ? 1 : 0);
            var m = rimMats[idx];
            if (m) return m;
            // The scale read when a material is first made is kept for every later node.
            float scale = Grip.F("gather.glow", 1f);
            m = new Material(rimShader) { name = "Brilho de coleta T" + tier + (strong ? " (forte)" : " (fraco)") };
            m.SetColor("_Color", Ui.TierColor[tier]);
            // weak is a breath, strong is a throb
            m.SetFloat("_Intensity", (strong ? 1.7f : 1.1f) * scale);
            m.SetFloat("_Rim", strong ? 1.5f : 1f);
            m.SetFloat("_Pulse", strong ? 0.35f : 0.25f);
            m.SetFloat("_Width", 0f);
            m.SetFloat("_Shell", 0f);
            m.SetFloat("_Alpha", 0f);
            m.SetFloat("_RimMode", 1f);
            m.SetFloat("_Cull", (float)CullMode.Back);
            // A negative offset pulls the copy toward the camera, so it draws over the identical
            // mesh instead of fighting it for depth.
            m.SetFloat("_OffsetFactor", -1f);
            m.SetFloat("_OffsetUnits", -1f);
            rimMats[idx] = m;
            return m;
        }

        static Material SparkMaterial()
        {
            if (sparkMat) return sparkMat;
            var shader = Resources.Load<Material>("Mats/Additive");
            if (!shader) return null;
            if (!dotTex)
            {
                dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Ponto suave" };
                dotTex.wrapMode = TextureWrapMode.Clamp;
                dotTex.filterMode = FilterMode.Bilinear;
                for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // dx and dy run from -1 to 1 across the 32 pixels.
                    float dx = (x + 0.5f) / 16f - 1f, dy = (y + 0.5f) / 16f - 1f;
                    // Alpha is (1 - d) squared. Example: d 0.5 gives 0.25, and the corners are 0.
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    a *= a;          // fall off to nothing at the particle's edge, not a hard rim
                    dotTex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
                // No mipmaps, and the CPU copy is released once uploaded.
                dotTex.Apply(false, true);
            }
            sparkMat = new Material(shader) { name = SparkName };
            sparkMat.SetTexture("_BaseMap", dotTex);
            sparkMat.color = Color.white;
            return sparkMat;
        }

        /// <summary>A mesh carrying an alpha-clip material gets no rim: the rim ignores the
        /// holes, and every leaf would become a solid card with a glowing edge. Such a node
        /// keeps only the fireflies.</summary>
        static bool Clipped(Material[] ms)
        {
            foreach (var m in ms)
            {
                if (!m) continue;
                if (m.IsKeywordEnabled("_ALPHATEST_ON")) return true;
                if (m.HasProperty("_AlphaClip") && m.GetFloat("_AlphaClip") > 0.5f) return true;
                // 2450 up to 2500 is Unity's alpha-test queue range.
                if (m.renderQueue >= 2450 && m.renderQueue < 2500) return true;
            }
            return false;
        }

    }
}
