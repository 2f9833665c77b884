using UnityEngine;

namespace Tides
{
    /// <summary>Cape simulated as a cloth grid pinned to the shoulders of a humanoid skeleton, kept clear of the chest and hips.
    /// Its silhouette comes from a model under Resources/Capes when one exists, colored per vertex from the faction palette;
    /// otherwise a plain grid with a trim band is built.</summary>
    public sealed class Cape : MonoBehaviour
    {
        const int Cols = 7, Rows = 9;
        const float FixedDt = 1f / 90f;
        static Material modelMat;
        Transform root, chest, hips, lArm, rArm;
        Vector3[] pos, prev, verts, nrm;
        float seg, flare = 0.38f;
        float size, rowW;
        Mesh mesh, glowMesh;
        int[] weld;
        Vector3[] weldSum, smooth;
        readonly System.Collections.Generic.List<Vector3> nbuf = new System.Collections.Generic.List<Vector3>();
        bool placed, model;
        float carry;
        Vector3 lastPin;
        float[] gu, gv, gd;

        public static Color BodyColor(string type) => type switch
        {
            "guard" => new Color(0.27f, 0.33f, 0.47f), "duel" => new Color(0.60f, 0.13f, 0.15f),
            "tide" => new Color(0.09f, 0.09f, 0.11f), "leaf" => new Color(0.13f, 0.44f, 0.27f), _ => new Color(0.40f, 0.34f, 0.24f)
        };

        /// <summary>
        /// "tide" keeps its trim at every tier; otherwise tiers 4 and 3 take precedence over the
        /// leaf trim.
        /// </summary>
        public static Color TrimColor(string type, int tier) =>
            type == "tide" ? new Color(0.80f, 0.16f, 0.14f)
            : tier >= 4 ? new Color(0.95f, 0.76f, 0.30f)
            : tier == 3 ? new Color(0.80f, 0.83f, 0.88f)
            : type == "leaf" ? new Color(0.85f, 0.78f, 0.45f)
            : new Color(0.62f, 0.55f, 0.42f);

        public static Cape Attach(GameObject character, ItemDef def, int layer)
        {
            if (!character || def == null) return null;
            var an = character.GetComponent<Animator>();
            if (!an || !an.isHuman) return null;
            var go = new GameObject("Capa") { layer = layer };
            go.transform.SetParent(character.transform, false);
            var cape = go.AddComponent<Cape>();
            cape.Setup(an, def);
            return cape;
        }

        void Setup(Animator an, ItemDef def)
        {
            root = an.transform;
            hips = an.GetBoneTransform(HumanBodyBones.Hips);
            chest = an.GetBoneTransform(HumanBodyBones.UpperChest)
                ?? an.GetBoneTransform(HumanBodyBones.Chest)
                ?? an.GetBoneTransform(HumanBodyBones.Spine);
            lArm = an.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            rArm = an.GetBoneTransform(HumanBodyBones.RightUpperArm);
            // A missing bone destroys the cape at the end of the frame; pos stays null, so
            // LateUpdate does nothing until then.
            if (!hips || !chest || !lArm || !rArm) { Destroy(gameObject); return; }

            // The full 1..8 tier picks the model resource, for example Capes/duel_3.
            int tier = Mathf.Clamp(def.Tier, 1, 8);
            size = Mathf.Max(0.3f, root.lossyScale.y);
            // Without a family, "travel" matches no named case and takes the default colors.
            string type = def.Family ?? "travel";

            pos = new Vector3[Cols * Rows];
            prev = new Vector3[Cols * Rows];
            nrm = new Vector3[Cols * Rows];

            var rend = gameObject.AddComponent<MeshRenderer>();
            var filter = gameObject.AddComponent<MeshFilter>();

            if (SetupModel(type, tier, rend)) { filter.sharedMesh = mesh; return; }

            // Tiers above 4 have no grid look of their own and reuse tier 4.
            tier = Mathf.Min(tier, 4);
            // Index 0 is never read because tier is at least 1 here.
            float[] drop = { 0f, 0.78f, 0.90f, 1.02f, 1.12f }; // fraction of body height
            // The 8 is Rows - 1 segments, so the full length is drop * size; tier 2 at size 1.8
            // gives 1.62 total and a segment of 0.2025.
            seg = drop[tier] * size / 8f;

            verts = new Vector3[Cols * Rows * 2];
            var uv = new Vector2[Cols * Rows * 2];
            var front = new System.Collections.Generic.List<int>();
            var back = new System.Collections.Generic.List<int>();
            int flash = tier >= 4 ? 2 : tier >= 2 ? 1 : 0;
            // Both faces share UVs; v runs from 1 at the pinned row to 0 at the hem.
            for (int j = 0; j < Rows; j++)
                for (int i = 0; i < Cols; i++)
                    uv[j * Cols + i] = uv[Cols * Rows + j * Cols + i] = new Vector2(i / (Cols - 1f), 1f - j / (Rows - 1f));
            for (int j = 0; j < Rows - 1; j++)
                for (int i = 0; i < Cols - 1; i++)
                {
                    int a = j * Cols + i, b = a + 1, c = a + Cols, d = c + 1;
                    // The last flash rows of quads go to submesh 1, the trim: two rows at tier 4,
                    // one at tiers 2 and 3, none at tier 1.
                    var dst = j >= Rows - 1 - flash ? back : front;
                    dst.Add(a); dst.Add(c); dst.Add(b);
                    dst.Add(b); dst.Add(c); dst.Add(d);
                    // The back face repeats the quad with reversed winding so it faces the other
                    // way.
                    dst.Add(Cols * Rows + a); dst.Add(Cols * Rows + b); dst.Add(Cols * Rows + c);
                    dst.Add(Cols * Rows + b); dst.Add(Cols * Rows + d); dst.Add(Cols * Rows + c);
                }

            mesh = new Mesh { name = "Capa" };
            mesh.MarkDynamic();
            mesh.vertices = verts;
            mesh.uv = uv;
            mesh.subMeshCount = 2;
            mesh.SetTriangles(front, 0);
            // The bottom rows form the trim submesh.
            mesh.SetTriangles(back, 1);
            filter.sharedMesh = mesh;

            var trim = TrimColor(type, tier);
            // From tier 4 the trim glows.
            rend.sharedMaterials = new[] { Mats.Lit(BodyColor(type)), tier >= 4 ? Mats.Glow(trim, 0.55f) : Mats.Lit(trim) };
        }

        // ---- capa-modelo ----------------------------------------------

        bool SetupModel(string type, int tier, MeshRenderer r)
        {
            var prefab = Resources.Load<GameObject>("Capes/" + type + "_" + tier);
            var mf = prefab ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
            // Vertex data can be read at runtime only from a readable mesh; otherwise the plain
            // grid is built.
            if (!mf || !mf.sharedMesh || !mf.sharedMesh.isReadable) return false;
            var src = mf.sharedMesh;

            var l = mf.transform.localToWorldMatrix;
            var m = src.vertices;
            int n = m.Length;
            if (n == 0) return false;
            var up = new Vector3[n];
            var ob = new Bounds(l.MultiplyPoint3x4(m[0]), Vector3.zero);
            for (int i = 0; i < n; i++)
            {
                up[i] = l.MultiplyPoint3x4(m[i]);
                ob.Encapsulate(up[i]);
            }

            // The original pattern is centimeters; the more legible prefab is in meters.
            float unit = (ob.size.y > 10f ? 0.01f : 1f) * size * Grip.F("cape.scale", 1f);
            if (ob.size.x < 1e-4f || ob.size.y < 1e-4f) return false;
            bool flip = Grip.F("cape.flip", 0) > 0.5f;

            gu = new float[n]; gv = new float[n]; gd = new float[n];
            for (int i = 0; i < n; i++)
            {
                float u = (up[i].x - ob.min.x) / ob.size.x;
                if (flip) u = 1 - u;
                // gu spans 0..Cols-1 and gv spans 0..Rows-1, so the model is laid over the
                // simulated grid, with its top edge on the pinned row.
                gu[i] = u * 6;
                gv[i] = (ob.max.y - up[i].y) / ob.size.y * 8;
                // distância desde a linha das costas: positivo = para fora
                gd[i] = (flip ? up[i].z - ob.min.z : ob.max.z - up[i].z) * unit * Grip.F("cape.depth", 0.7f);
            }

            // The copy lets each cape rewrite its own vertices and colors without altering the
            // asset.
            mesh = Instantiate(src);
            mesh.name = "Capa " + type + " T" + tier;
            mesh.MarkDynamic();
            verts = new Vector3[n];
            // The grid spacing is taken from the model's scaled bounds, so the simulated cloth has
            // the model's size.
            seg = ob.size.y * unit / (Rows - 1);
            rowW = ob.size.x * unit / (Cols - 1);
            flare = 0;
            model = true;

            // One material is shared by every model cape and is created only once.
            if (!modelMat)
            {
                var sh = Resources.Load<Shader>("Capes/CapeVertexColor");
                modelMat = sh ? new Material(sh) { name = "Capa (cor por vértice)" }
                              : new Material(Mats.Lit(BodyColor(type)));
            }
            // The same material for all submeshes: fewer draw calls and less SRP-Batcher fuss.
            var shared = new Material[Mathf.Max(1, src.subMeshCount)];
            for (int k = 0; k < shared.Length; k++) shared[k] = modelMat;
            r.sharedMaterials = shared;

            mesh.colors = Recolor(src, type);
            return true;
        }

        // Colors are read from the palette atlas at each vertex's UV and mapped onto the faction palette:
        // saturated colors whose hue covers little of the surface are accents and take the two trim tones (3, 4),
        // ordered by their luminosity; everything else is fabric, spread across the three body tones (0-2)
        // around the average luminosity of the fabric.
        static Color[] Palette(string type) => type switch
        {
            "guard"   => new[] { C(.10f, .11f, .13f), C(.30f, .32f, .36f), C(.66f, .68f, .72f), C(.34f, .46f, .60f), C(.72f, .83f, .93f) },
            "duel"    => new[] { C(.20f, .03f, .05f), C(.52f, .09f, .11f), C(.80f, .28f, .24f), C(.60f, .44f, .14f), C(.98f, .82f, .40f) },
            "tide"    => new[] { C(.03f, .03f, .04f), C(.12f, .12f, .14f), C(.34f, .34f, .38f), C(.48f, .05f, .06f), C(.92f, .18f, .14f) },
            "leaf"    => new[] { C(.05f, .17f, .10f), C(.14f, .40f, .24f), C(.50f, .74f, .48f), C(.62f, .52f, .20f), C(.98f, .88f, .50f) },
            _         => new[] { C(.23f, .16f, .10f), C(.47f, .36f, .24f), C(.80f, .70f, .54f), C(.50f, .33f, .12f), C(.86f, .66f, .30f) },
        };
        static Color C(float r, float g, float b) => new(r, g, b, 1);

        static Texture2D paletteTex;

        static Color[] Recolor(Mesh src, string type)
        {
            // Quantizes each channel to 5 bits, packing the color into 15 bits; pure red gives 31
            // << 10.
            int Key(Color bf) => (int)(bf.r * 31 + .5f) << 10 | (int)(bf.g * 31 + .5f) << 5 | (int)(bf.b * 31 + .5f);
            float Lum(Color cd) => 0.299f * cd.r + 0.587f * cd.g + 0.114f * cd.b;

            var uv = src.uv;
            int n = src.vertexCount;
            var col = new Color[n];
            var pal = Palette(type);
            if (!paletteTex) paletteTex = Resources.Load<Texture2D>("Capes/palette");
            bool lin = QualitySettings.activeColorSpace == ColorSpace.Linear;
            if (!paletteTex || !paletteTex.isReadable || uv == null || uv.Length != n)
            {
                // Vertex colors get no color-space conversion, so in Linear projects the palette
                // colors are converted here.
                for (int i = 0; i < n; i++) col[i] = lin ? pal[1].linear : pal[1];
                return col;
            }

            var colA = new Color[n];
            for (int i = 0; i < n; i++)
                colA[i] = paletteTex.GetPixel(
                    Mathf.Clamp((int)(Mathf.Repeat(uv[i].x, 1) * paletteTex.width), 0, paletteTex.width - 1),
                    Mathf.Clamp((int)(Mathf.Repeat(uv[i].y, 1) * paletteTex.height), 0, paletteTex.height - 1));

            // surface area per quantized color, each triangle counted by the color of its first vertex
            var area = new System.Collections.Generic.Dictionary<int, float>();
            var probe = src.vertices;
            var tris = src.triangles;
            float total = 0;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                var cross = Vector3.Cross(probe[tris[t + 1]] - probe[tris[t]], probe[tris[t + 2]] - probe[tris[t]]);
                // The cross product's magnitude is twice the triangle's area; that factor cancels
                // because only shares of the total are used.
                float ar = cross.magnitude;
                int k = Key(colA[tris[t]]);
                area.TryGetValue(k, out float v);
                area[k] = v + ar;
                total += ar;
            }

            // Surface area per hue of the saturated colors: a hue that covers a large share
            // of the cape belongs to the fabric, not to the accents.
            var hueArea = new float[12];
            foreach (var kv in area)
            {
                Color.RGBToHSV(new Color((kv.Key >> 10 & 31) / 31f, (kv.Key >> 5 & 31) / 31f, (kv.Key & 31) / 31f),
                    out float hh, out float ss, out float bb);
                // Twelve hue bins of 30 degrees; a hue of exactly 1 would index 12, hence the Min.
                if (ss > .42f && bb > .30f) hueArea[Mathf.Min(11, (int)(hh * 12))] += kv.Value;
            }
            bool Accent(Color bo)
            {
                Color.RGBToHSV(bo, out float h, out float s, out float b);
                // An accent is saturated and bright, and its hue bin covers under 18% of the
                // cape's area.
                return s > .42f && b > .30f && hueArea[Mathf.Min(11, (int)(h * 12))] < total * .18f;
            }

            // With no accent vertex, vmax stays below vmin and the accent fallback of .7 applies.
            float vmin = 9, vmax = -9, dw = 0, da = 0;
            for (int i = 0; i < n; i++) if (Accent(colA[i]))
            {
                float lm = Lum(colA[i]);
                vmin = Mathf.Min(vmin, lm);
                vmax = Mathf.Max(vmax, lm);
            }
            // area-weighted average luminosity of the fabric colors
            foreach (var kv in area)
            {
                var cu = new Color((kv.Key >> 10 & 31) / 31f, (kv.Key >> 5 & 31) / 31f, (kv.Key & 31) / 31f);
                if (!Accent(cu)) { dw += Lum(cu) * kv.Value; da += kv.Value; }
            }
            // With no fabric area at all, .40 stands in as the average.
            float mid = da > 0 ? dw / da : .40f;

            for (int i = 0; i < n; i++)
            {
                float lm = Lum(colA[i]);
                Color c;
                if (Accent(colA[i]))
                {
                    // accent: mapped onto the trim tones by its luminosity
                    c = Color.Lerp(pal[3], pal[4], vmax - vmin > .02f ? Mathf.InverseLerp(vmin, vmax, lm) : .7f);
                }
                else
                {
                    // fabric: the drawing around its own average tone, with moderate contrast
                    float bn = Mathf.Clamp01(.45f + (lm - mid) * 1.5f);
                    // The lower half of bn blends tones 0 and 1 and the upper half tones 1 and 2,
                    // so bn .25 lands halfway between tones 0 and 1.
                    c = bn < .5f ? Color.Lerp(pal[0], pal[1], bn * 2) : Color.Lerp(pal[1], pal[2], (bn - .5f) * 2);
                }
                col[i] = lin ? c.linear : c;
            }
            return col;
        }

        // ---- physics ------------------------------------------------

        // Pinned point i of the top row: spread across the shoulders, pushed behind the back
        // (a little more in the middle) and raised slightly.
        Vector3 Pin(int i)
        {
            float v = i / (Cols - 1f);
            var l = lArm.position;
            var r = rArm.position;
            var half = (l + r) * 0.5f;
            var fwd = Forward();
            Vector3 p;
            if (model)
            {
                p = half + (r - l).normalized * ((v - 0.5f) * rowW * (Cols - 1));
            }
            else
            {
                // An unclamped lerp at -0.04 moves each end 4% of the half-width outward, past the
                // shoulder bone.
                p = Vector3.Lerp(Vector3.LerpUnclamped(l, half, -0.04f), Vector3.LerpUnclamped(r, half, -0.04f), v);
            }
            // The back offset peaks in the middle, where the sine is 1: 0.12 * size at the
            // defaults.
            return p - fwd * (Grip.F("cape.back", 0.085f) + 0.035f * Mathf.Sin(v * Mathf.PI)) * size
                 + Vector3.up * Grip.F("cape.up", model ? 0.12f : 0.05f) * size; // raised a little above the shoulders
        }

        Vector3 Forward()
        {
            // Crossing the shoulder line with up gives a horizontal forward; if the shoulders are
            // nearly vertical, the root's forward is used instead.
            var across = Vector3.Cross(rArm.position - lArm.position, Vector3.up);
            return across.sqrMagnitude > 1e-6f ? across.normalized : root.forward;
        }

        float RowWidth(int j) => model ? rowW
            : Vector3.Distance(lArm.position, rArm.position) * 1.02f * Mathf.Lerp(1f, 1.45f, j / (Rows - 1f)) / (Cols - 1);

        void Place()
        {
            var back = -Forward();
            for (int j = 0; j < Rows; j++)
                for (int i = 0; i < Cols; i++)
                {
                    int a = j * Cols + i;
                    // The first drape hangs seg per row, leans 0.03 * size back per row and
                    // spreads by flare toward the hem.
                    pos[a] = prev[a] = Pin(i) + Vector3.down * seg * j + back * (0.03f * j * size)
                        + (Pin(i) - Pin(Cols / 2)) * (flare * j / (Rows - 1)); // stiff tips spread the bottom a little
                }
            placed = true;
            lastPin = Pin(Cols / 2);
        }

        // LateUpdate, and not Update: the Animator has already posed the bones,
        // so the cape follows them without a frame of delay.
        void LateUpdate()
        {
            if (pos == null || !chest) return;

            var pin = Pin(Cols / 2);
            // A squared jump of 4 means the shoulder midpoint moved more than 2 units in one
            // frame.
            if (!placed || (pin - lastPin).sqrMagnitude > 4f) Place(); // teleported: reset, not dragged
            lastPin = pin;

            // Capping the frame time at 0.05 s and the loop at four substeps bounds the physics
            // cost after a hitch; four substeps advance about 0.044 s.
            carry += Mathf.Min(Time.deltaTime, 0.05f);
            int n = 0;
            while (carry >= FixedDt && n++ < 4) { carry -= FixedDt; Step(FixedDt); }
            // When no substep ran this frame, the top row is still snapped to the shoulders so the
            // cape never lags the pose.
            if (n == 0) for (int i = 0; i < Cols; i++) pos[i] = Pin(i);

            var inv = transform.worldToLocalMatrix;
            if (!model)
            {
                // Grid: both sides share the simulated positions.
                for (int i = 0, k = pos.Length; i < k; i++) verts[k + i] = verts[i] = inv.MultiplyPoint3x4(pos[i]);
            }
            else
            {
                // Model mesh: each vertex follows the simulated grid, offset along its normal by its depth.
                for (int a = 0; a < Rows; a++)
                    for (int i = 0; i < Cols; i++)
                    {
                        var t = pos[a * Cols + Mathf.Min(i + 1, Cols - 1)] - pos[a * Cols + Mathf.Max(i - 1, 0)];
                        var s = pos[Mathf.Min(a + 1, Rows - 1) * Cols + i] - pos[Mathf.Max(a - 1, 0) * Cols + i];
                        var nn = Vector3.Cross(t, s);
                        nrm[a * Cols + i] = nn.sqrMagnitude > 1e-10f ? nn.normalized : -Forward();
                    }
                for (int k = 0; k < verts.Length; k++)
                {
                    // Clamping to Cols-2 and Rows-2 keeps ix + 1 and ix + Cols inside the grid; at
                    // gu = 6 the cell is 5 with fu = 1.
                    int i = Mathf.Min((int)gu[k], Cols - 2);
                    int a = Mathf.Min((int)gv[k], Rows - 2);
                    float fu = gu[k] - i, fv = gv[k] - a;
                    int ix = a * Cols + i;
                    var p = Vector3.Lerp(Vector3.Lerp(pos[ix], pos[ix + 1], fu), Vector3.Lerp(pos[ix + Cols], pos[ix + Cols + 1], fu), fv);
                    var nm = Vector3.Lerp(Vector3.Lerp(nrm[ix], nrm[ix + 1], fu), Vector3.Lerp(nrm[ix + Cols], nrm[ix + Cols + 1], fu), fv);
                    verts[k] = inv.MultiplyPoint3x4(p + nm * gd[k]);
                }
            }
            mesh.vertices = verts;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            if (glowMesh)
            {
                // The halo copy follows the deformed cape, with welded and smoothed normals.
                mesh.GetNormals(nbuf);
                ItemAura.Smooth(nbuf, weld, weldSum, smooth);
                glowMesh.vertices = verts;
                glowMesh.normals = smooth;
                glowMesh.bounds = mesh.bounds;
            }
        }

        void Step(float h)
        {
            var fwd = Forward();
            float t = Time.time;
            var gravity = Vector3.down * 13f;

            var neck = chest.position;
            var tail = hips.position + Vector3.down * (0.95f * size); // below the hips
            float floor = root.position.y + 0.040f * size;

            for (int j = 1; j < Rows; j++)
                for (int i = 0; i < Cols; i++)
                {
                    int a = j * Cols + i;
                    // Verlet velocity, damped by 0.9% each substep.
                    var vel = (pos[a] - prev[a]) * 0.991f;
                    prev[a] = pos[a];
                    // a wind in its own (constant) direction — not one that rotates with the body —
                    // oscillating over time and across the cloth
                    var lift = new Vector3(0.7f, 0, 0.35f) * (Mathf.Sin(t * 1.3f + i * 0.6f + j * 0.35f) * 0.55f + 0.20f);
                    pos[a] += vel + (gravity + lift) * (h * h);
                }

            // Five relaxation passes; fewer leave the cloth stretchier.
            for (int it = 0; it < 5; it++)
            {
                for (int i = 0; i < Cols; i++) pos[i] = Pin(i); // the top row stays pinned

                for (int j = 1; j < Rows; j++)
                    for (int i = 0; i < Cols; i++) Link(j * Cols + i, (j - 1) * Cols + i, seg, j == 1);
                for (int j = 1; j < Rows; j++)
                {
                    float w = RowWidth(j);
                    for (int i = 1; i < Cols; i++) Link(j * Cols + i, j * Cols + i - 1, w, false);
                }

                for (int j = 1; j < Rows; j++)
                    for (int i = 0; i < Cols; i++)
                    {
                        int a = j * Cols + i;
                        var ax = tail - neck;
                        var p = pos[a];
                        // closest point on the spine, to estimate the radius of the body with the cape
                        float u = Mathf.Clamp01(Vector3.Dot(p - neck, ax) / ax.sqrMagnitude);
                        var cl = neck + ax * u;
                        // the body radius grows from the chest toward the hips
                        float r = Mathf.Lerp(0.13f, 0.19f, Mathf.Clamp01(u * 2.2f)) * size;
                        // keep the cloth behind a plane just behind the spine, then outside the body radius
                        float dot = Vector3.Dot(p - cl, fwd), lim = -0.07f * size;
                        if (dot > lim) { p -= fwd * (dot - lim); cl = neck + ax * u; }
                        float dn = (p - cl).magnitude;
                        // A point lying on the axis has no direction to push along, so it is left
                        // in place.
                        if (dn < r && dn > 1e-5f) p = cl + (p - cl) / dn * r;
                        // Keeps the cloth 0.04 * size above the root's height.
                        if (p.y < floor) p.y = floor;
                        pos[a] = p;
                    }
            }
        }

        void Link(int a, int b, float rest, bool pinnedB)
        {
            var d = pos[a] - pos[b];
            float dist = d.magnitude;
            // Coincident points have no direction to separate along.
            if (dist < 1e-6f) return;
            var shift = d * ((dist - rest) / dist);
            if (pinnedB) pos[a] -= shift;
            else { pos[a] -= shift * 0.5f; pos[b] += shift * 0.5f; }
        }

        /// <summary>Creates a copy of the cape mesh for an aura to draw. LateUpdate keeps its vertices
        /// and its welded, smoothed normals in step with the cloth.</summary>
        public Mesh EnableGlow()
        {
            // Repeated calls return the same copy; with no mesh, they return null.
            if (glowMesh || !mesh || verts == null) return glowMesh;
            glowMesh = Instantiate(mesh);
            glowMesh.name = mesh.name + " (halo)";
            glowMesh.MarkDynamic();
            weld = ItemAura.WeldGroups(mesh.vertices, out int g);
            if (!model)
            {
                g = pos.Length;
                // On the grid, front vertex i and back vertex k + i map to the same point, so the
                // two faces share one smoothed normal.
                for (int i = 0; i < weld.Length; i++) weld[i] = i % pos.Length; // grid: each vertex welds to its simulated point
            }
            weldSum = new Vector3[g];
            smooth = new Vector3[weld.Length];
            return glowMesh;
        }

        void OnDestroy()
        {
            // Both meshes were created by this cape, so it is the one that frees them.
            if (mesh) Destroy(mesh);
            if (glowMesh) Destroy(glowMesh);
        }

    }
}
