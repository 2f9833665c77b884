/*
 * Builds a purely visual marker under an entity view and animates it each frame. The marker is
 * either a fishing-school pool with rising bubbles and a leaping fish, or three footprints shaped
 * by species. Build chooses the kind from the entity key, seeds per-entity timing from its id and
 * tears down any earlier marker first, so it can be called again when the entity changes.
 * BuildSchool and BuildTrack fill the shared root and record the bubbles, jumper and glow that
 * Update then moves, while Flat supplies every flattened, shadowless sphere of the footprints.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // Rastros e cardumes, em desenho procedural: cada espécie tem sua pegada
    // (garra/casco/pata); o cardume é uma poça translúcida com bolhinhas e um
    // peixe saltando. A marca é só visual.
    public sealed class PescaMark : MonoBehaviour
    {
        public bool School;
        /// <summary>
        /// Stays -99 until Build copies the entity's state into it.
        /// </summary>
        public int State = -99;
        public bool Built;
        Transform root;
        Transform jumper;
        Light glow;
        readonly List<Transform> bubbles = new List<Transform>();
        float seed;

        static readonly string[] Hoof = { "deer", "buffalo", "rhino" };
        static readonly string[] Claw = { "croc", "serpent", "treant", "giant", "golem" };

        public void Build(EntityView v, Ent e, ZoneRuntime zone)
        {
            // Rebuilding replaces the old marker entirely; clearing the references keeps Update
            // from touching destroyed objects.
            if (root) Destroy(root.gameObject);
            bubbles.Clear(); jumper = null; glow = null;
            State = e.S; Built = true;
            School = (e.K ?? "").StartsWith("school_");
            // Id 200 gives 200 % 97 = 6 and a seed of 2.22; seeds stay between 0 and 35.52 and
            // offset both bubble placement and animation timing.
            seed = (e.Id % 97) * 0.37f;
            root = new GameObject("Marca").transform;
            root.SetParent(v.transform, false);
            if (School) BuildSchool(e, zone);
            else BuildTrack(v, e, root);
            // The true argument includes inactive children, so the hidden jumper also gets layer
            // 12.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12;
        }

        // cardume: poça translúcida com bolhinhas que sobem e um salto de peixe
        void BuildSchool(Ent e, ZoneRuntime zone)
        {
            // Uses the fishing-water height when the spot has one, otherwise the level of the
            // zone's water at that point; the pool then sits 0.03 above it.
            float y = zone.FishWater(e.X, e.Z, out _, out float fy)
                ? fy : zone.WaterY(GameData.WaterAt(zone.Def, e.X, e.Z));
            root.position = new Vector3(e.X, y + 0.03f, e.Z);
            var pool = Mats.Prim(PrimitiveType.Cylinder, root, Vector3.zero,
                new Vector3(3.2f, 0.005f, 3.2f), Mats.Transparent(new Color(0.85f, 0.95f, 1f, 0.22f)));
            pool.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var bub = Mats.Glow(new Color(0.8f, 0.95f, 1f), 1.1f);
            for (int i = 0; i < 7; i++)
            {
                // Bubbles spiral outward: the radius grows from 0.35 at i = 0 to 1.31 at i = 6,
                // and sizes cycle 0.10, 0.12, 0.14, though Update resets their scale every frame.
                float a = i * 0.9f + seed, r = 0.35f + 0.16f * i;
                bubbles.Add(Mats.Prim(PrimitiveType.Sphere, root,
                    new Vector3(Mathf.Sin(a) * r, 0, Mathf.Cos(a) * r),
                    Vector3.one * (0.10f + 0.02f * (i % 3)), bub).transform);
            }
            jumper = Mats.Prim(PrimitiveType.Sphere, root, Vector3.zero,
                new Vector3(0.10f, 0.14f, 0.36f), Mats.Lit(new Color(0.62f, 0.72f, 0.8f))).transform;
        }

        static float SizeOf(string species) =>
            species == "giant" || species == "golem" || species == "treant" || species == "rhino" ? 1.9f
            : species == "buffalo" || species == "serpent" ? 1.4f : 1f;

        /// Três passadas na direção do bicho: casco fendido (cervo, búfalo, rinoceronte),
        /// garra (croc, serpente, treant, gigante, golem) ou pata; tamanho pela espécie.
        /// Rastro quente (estado 0) brilha e ganha uma luz.
        void BuildTrack(EntityView v, Ent e, Transform path)
        {
            // Species is the key after its first six characters, so a key like "track_deer" gives
            // "deer"; a null or short key falls back to wolf, which gets the paw print.
            string species = (e.K ?? "wolf").Length > 6 ? e.K.Substring(6) : "wolf";
            bool hot = e.S == 0;
            path.position = v.transform.position + Vector3.up * 0.05f;
            path.rotation = Quaternion.Euler(0f, e.Yaw, 0f);
            // Arte pronta da espécie, se houver; senão a pegada procedural.
            if (!Art.Spawn(e.K, path.position, path.rotation, path, false))
            {
                var mat = hot ? Mats.Glow(new Color(1f, 0.72f, 0.25f), 1.6f)
                              : Mats.Lit(new Color(0.2f, 0.17f, 0.14f));
                float w = SizeOf(species);
                for (int i = 0; i < 3; i++)
                {
                    var step = new GameObject("Passada").transform;
                    step.SetParent(path, false);
                    // Steps alternate left and right and run back to front; with w = 1.9 they sit
                    // at x = -0.247, 0.247, -0.247 and z = -0.912, 0, 0.912.
                    step.localPosition = new Vector3((i % 2 == 0 ? -0.13f : 0.13f) * w, 0f, (i - 1) * 0.48f * w);
                    step.localScale = Vector3.one * w;
                    if (System.Array.IndexOf(Hoof, species) >= 0)
                    {
                        Flat(step, new Vector3(-0.05f, 0f, 0f), new Vector3(0.08f, 0.02f, 0.20f), 0f, mat);
                        Flat(step, new Vector3(0.05f, 0f, 0f), new Vector3(0.08f, 0.02f, 0.20f), 0f, mat);
                    }
                    else if (System.Array.IndexOf(Claw, species) >= 0)
                    {
                        // Three toes splayed at -24, 0 and 24 degrees ahead of a heel pad.
                        for (int c = -1; c <= 1; c++)
                            Flat(step, new Vector3(c * 0.07f, 0f, 0.09f), new Vector3(0.05f, 0.02f, 0.22f), c * 24f, mat);
                        Flat(step, new Vector3(0f, 0f, -0.07f), new Vector3(0.11f, 0.02f, 0.10f), 0f, mat);
                    }
                    else
                    {
                        Flat(step, new Vector3(0f, 0f, -0.04f), new Vector3(0.15f, 0.02f, 0.13f), 0f, mat);
                        for (int d = 0; d < 4; d++)
                        {
                            // Four toes fanned from -36 to 36 degrees in 24-degree steps around
                            // the pad.
                            float a = (-36f + 24f * d) * Mathf.Deg2Rad;
                            Flat(step, new Vector3(Mathf.Sin(a) * 0.11f, 0f, 0.02f + Mathf.Cos(a) * 0.11f),
                                new Vector3(0.055f, 0.02f, 0.07f), 0f, mat);
                        }
                    }
                }
            }
            // The light is added for a hot track whether the ready-made art or the procedural
            // prints were used.
            if (hot)
            {
                var lo = new GameObject("Brilho");
                lo.transform.SetParent(path, false);
                lo.transform.localPosition = Vector3.up * 0.5f;
                glow = lo.AddComponent<Light>();
                glow.color = new Color(1f, 0.75f, 0.3f);
                glow.range = 4.5f;
                glow.intensity = 1.6f;
            }
        }

        static void Flat(Transform parent, Vector3 pos, Vector3 scale, float yaw, Material mat)
        {
            var g = Mats.Prim(PrimitiveType.Sphere, parent, pos, scale, mat);
            g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void Update()
        {
            if (!root) return;
            // Adding the seed keeps marks from different entities out of step with each other.
            float t = Time.time + seed;
            if (glow) glow.intensity = 1.3f + 0.6f * Mathf.Sin(t * 3f);
            // bolhinhas sobem, cada uma no seu ritmo, e encolhem ao estourar
            for (int i = 0; i < bubbles.Count; i++)
            {
                // Each bubble loops u from 0 to 1 at 0.55 + 0.07 i cycles per second; it rises to
                // 0.30, grows from 0.06 to 0.16, and drops to 30% size above u = 0.92 so it reads
                // as popping.
                float u = Mathf.Repeat(t * (0.55f + 0.07f * i) + i * 0.31f, 1f);
                var p = bubbles[i].localPosition; p.y = u * 0.30f;
                bubbles[i].localPosition = p;
                bubbles[i].localScale = Vector3.one * (0.06f + 0.10f * u) * (u > 0.92f ? 0.3f : 1f);
            }
            // silhueta de peixe saltando: aparece a cada ~4.2 s e dura 0.7 s
            if (jumper)
            {
                // c is the time within a 4.2 s cycle; the fish shows only during the first 0.7 s
                // of it.
                float c = Mathf.Repeat(t / 4.2f, 1f) * 4.2f;
                bool on = c < 0.7f;
                jumper.gameObject.SetActive(on);
                if (on)
                {
                    // The fish crosses the pool along direction ang from -0.6 to 0.6, peaking 0.55
                    // high at u = 0.5 while pitching from -50 to 50 degrees.
                    float u = c / 0.7f, ang = seed * 7f;
                    jumper.localPosition = new Vector3(Mathf.Sin(ang) * (u - 0.5f) * 1.2f,
                        Mathf.Sin(u * Mathf.PI) * 0.55f, Mathf.Cos(ang) * (u - 0.5f) * 1.2f);
                    jumper.localRotation = Quaternion.Euler(Mathf.Lerp(-50f, 50f, u), ang * Mathf.Rad2Deg, 0f);
                }
            }
        }
    }
}
