using UnityEngine;

namespace Tides
{
    /// <summary>Onde cada mão pousa na arma, por tipo de arma.</summary>
    public static class WeaponGrips
    {
        /// <summary>Extensão do modelo ao longo do eixo do punho.</summary>
        public static void Extent(Bounds b, Vector3 axisL, out float lo, out float hi)
        {
            // Only the min and max corners are projected, which gives the exact range when axisL
            // is a signed unit axis. The Min/Max swap handles a negative axis: axis -Z with
            // min.z=-1, max.z=2 gives lo=-2, hi=1.
            float a = Vector3.Dot(b.min, axisL), c = Vector3.Dot(b.max, axisL);
            lo = Mathf.Min(a, c); hi = Mathf.Max(a, c);
        }

        /// <summary>Fator que passa um comprimento local do modelo a comprimento de mundo, medido ao longo do eixo.</summary>
        public static float Ws(Transform model, Vector3 axisL, float s)
        {
            // World length of one model unit along the axis, e.g. axisL=(0,0,1) and
            // lossyScale=(2,2,3) give 3. Without a model, |s| is used.
            float w = model ? Vector3.Scale(axisL, model.lossyScale).magnitude : Mathf.Abs(s);
            // Falls back to 1 below 1e-4, so callers that divide by this value never divide by
            // zero.
            return w > 1e-4f ? w : 1f;
        }

        /// <summary>Ponto de uma mão, a t ao longo do eixo. Sem modelo, a partir da origem ao longo do eixo.</summary>
        static Vector3 Point(Transform model, Vector3 o, Vector3 pole, Vector3 axisL, float s, float t)
        {
            return model ? model.TransformPoint(axisL * t) : o + pole * (t * s);
        }

        /// <summary>Posições das duas mãos ao longo do punho numa arma de duas mãos.</summary>
        public static void TwoHand(float lo, float hi, float ws, bool firstPerson,
                                   out float tr, out float tl)
        {
            // band and cap are world lengths converted to model units, so the hands keep a fixed
            // spacing in the world whatever the model's scale.
            float len = hi - lo, band = 0.05f / ws, cap = 0.11f / ws;
            // A zero-length grip gets fixed defaults instead of clamping into an empty range.
            if (len < 1e-4f) { tr = 0.03f; tl = -0.3f; return; }
            if (firstPerson)
            {
                // With ws=1, lo=0, hi=1: tr=Clamp(0.2, 0.16, 0.66)=0.2, then tl=Max(0.2-0.26,
                // 0.05)=0.05.
                tr = Mathf.Clamp(Grip.F("melee2h.rp", 0.2f) / ws, lo + band + cap, lo + len * 0.66f);
                tl = Mathf.Max(tr - Grip.F("melee2h.sep", 0.26f) / ws, lo + band);
            }
            else
            {   // Terceira pessoa: mãos mais afastadas.
                // The left hand sits near the lower end, at most a quarter of the way up. The
                // right hand stays within 62% of the length.
                tl = lo + Mathf.Min(Grip.F("melee2h.low", 0.1f) / ws, len * 0.25f);
                tr = Mathf.Min(lo + len * 0.62f, tl + Grip.F("melee2h.tp.sep", 0.4f) / ws);
            }
        }

        /// <summary>
        /// Qual o lado "da frente" do cabo, em coordenadas do modelo.
        /// Conta para onde saem os vértices da extremidade inferior; sem vértices, ou com média rasa, devolve o eixo médio.
        /// </summary>
        public static Vector3 GuardFront(GameObject model, Vector3 longAxis, Vector3 midAxis, Bounds b)
        {
            float lo, hi; Extent(b, longAxis, out lo, out hi);
            // k is the index (0=x, 1=y, 2=z) of the dominant component of midAxis.
            int k = Mathf.Abs(midAxis.x) > .5f ? 0 : Mathf.Abs(midAxis.y) > .5f ? 1 : 2;
            // Only vertices in the lowest 22% of the length along longAxis are counted.
            float edge = lo + (hi - lo) * .22f, sum = 0; int n = 0;
            Transform r = model.transform;
            foreach (var f in model.GetComponentsInChildren<MeshFilter>())
            {
                // Meshes that are not readable cannot give vertices, so they are skipped.
                if (!f.sharedMesh || !f.sharedMesh.isReadable) continue;
                foreach (var v in f.sharedMesh.vertices)
                { Vector3 p = r.InverseTransformPoint(f.transform.TransformPoint(v));
                  if (Vector3.Dot(p, longAxis) <= edge) { sum += p[k]; n++; } }
            }
            // A mean offset under 1% of the bounds size along k is too flat to choose a side.
            if (n == 0 || Mathf.Abs(sum / n) < b.size[k] * .01f) return midAxis;
            // Unit vector along k, signed by where the vertices lean.
            Vector3 d = Vector3.zero; d[k] = sum > 0 ? 1 : -1; return d;
        }

        static Vector3 Side(Vector3 pole, Transform frame, float sign)
        {
            // When the pole is within about 32° of frame.right (|dot| > 0.85), right/left would be
            // degenerate, so -frame.up is used instead.
            return Mathf.Abs(Vector3.Dot(pole, frame.right)) > .85f ? -frame.up : frame.right * sign;
        }

        /// <summary>Alvo de cada mão, por família de arma.</summary>
        public static void Get(string fam, Vector3 o, Quaternion q, Vector3 axisL, float s,
                               Transform shield, Transform frame, float charge, bool firstPerson,
                               out GripTarget r, out GripTarget l)
        { Get(fam, o, q, axisL, s, shield, frame, charge, firstPerson, null, null, 0f, 0f, out r, out l); }

        /// <summary>
        /// <paramref name="main"/>/<paramref name="off"/> são os modelos materializados; <paramref name="off"/> é o da segunda mão na dual.
        /// </summary>
        public static void Get(string fam, Vector3 o, Quaternion q, Vector3 axisL, float s,
                               Transform shield, Transform frame, float charge, bool firstPerson,
                               Transform main, Transform off, float lo, float hi, out GripTarget r, out GripTarget l)
        {
            // Families that set only one hand leave the other at its default value.
            r = l = default(GripTarget);
            Vector3 up = q * Vector3.up, rt = q * Vector3.right, fwd = q * Vector3.forward;
            Vector3 d = (q * axisL).normalized;
            switch (fam)
            {
                case "melee1h": r = GripTarget.At(Point(main, o, d, axisL, s, GripT(fam, lo, hi, Ws(main, axisL, s), firstPerson)), d, Side(d, frame, -1f)); break;
                case "melee2h":
                {   // Os dois na empunhadura, direita mais ao fundo.
                    float tr, tl; TwoHand(lo, hi, Ws(main, axisL, s), firstPerson, out tr, out tl);
                    r = GripTarget.At(Point(main, o, d, axisL, s, tr), d, Side(d, frame, -1f));
                    l = GripTarget.At(Point(main, o, d, axisL, s, tl), d, Side(d, frame, 1f));
                    break;
                }
                case "dual":
                {   // A segunda mão segura o modelo da outra arma.
                    r = GripTarget.At(Point(main, o, d, axisL, s, GripT(fam, lo, hi, Ws(main, axisL, s), firstPerson)), d, Side(d, frame, -1f));
                    // The off hand uses its own rotation and scale but reuses lo/hi measured on
                    // the main model.
                    if (off) { Vector3 du = (off.rotation * axisL).normalized; l = GripTarget.At(off.TransformPoint(axisL * GripT(fam, lo, hi, Ws(off, axisL, s), firstPerson)), du, Side(du, frame, 1f)); }
                    break;
                }
                case "pistol":
                    r = GripTarget.At(o + q * new Vector3(0f, -0.055f, -0.012f), up, -rt); break;
                case "rifle":
                    r = GripTarget.At(o + q * Grip.V("rifle.rp", 0f, -0.035f, -0.07f), (fwd * .9f + up * .45f).normalized, -rt);
                    l = GripTarget.At(o + q * Grip.V("rifle.lp", 0f, -0.012f, .22f), fwd, up, .9f);
                    break;
                case "bomb": r = GripTarget.At(o + q * new Vector3(0.01f, 0.01f * s, 0f), fwd, up, .5f, false); break;
                case "bow":
                    l = GripTarget.At(o, d, frame.right);
                    if (firstPerson && WeaponSystem.BowNockOn)
                        r = GripTarget.At(WeaponSystem.BowNock - frame.up * 0.035f + frame.right * 0.01f, frame.up, -frame.forward, 0.9f, false);
                    else if (charge > 0.01f)
                        r = GripTarget.At(o - frame.forward * (0.11f + 0.1f * charge) - frame.up * 0.05f, frame.up, -frame.forward, 0.85f);
                    break;
                case "sword":
                    r = GripTarget.At(o + d * (-0.11f * s), d, -frame.right);
                    if (shield) l = GripTarget.At(shield.position - shield.rotation * Vector3.forward * 0.05f, frame.right, shield.rotation * Vector3.forward, 0.9f, false);
                    break;
                default:
                    r = GripTarget.At(o + d * (0.03f * s), d, -frame.right);
                    if (firstPerson) l = GripTarget.At(o + d * (-0.3f * s), d, frame.right);
                    break;
            }
        }

        public static float GripT(string arch, float lo, float hi, float ws, bool firstPerson)
        {
            float len = hi - lo, band = 0.05f / ws;
            switch (arch)
            {
                case "melee2h": float a, b; TwoHand(lo, hi, ws, firstPerson, out a, out b); return a;
                // The grip stays between lo+band and 40% of the length. A zero length returns the
                // raw default.
                case "dual": return len < 1e-4f ? -0.05f : Mathf.Clamp(Grip.F("dual.grip", -0.05f), lo + band, lo + len * 0.4f);
                default: return len < 1e-4f ? -0.035f : Mathf.Clamp(Grip.F("melee1h.grip", -0.035f), lo + band, lo + len * 0.4f);
            }
        }
    }

    /// <summary>
    /// Braços em primeira pessoa: uma cópia do personagem só com os braços, presa à câmara e levada pelos alvos de aderência.
    /// </summary>
    public sealed class FirstPersonArms : MonoBehaviour
    {
        /// <summary>Modelo da segunda mão, quando outro código o indica.</summary>
        public static Transform OffHand;

        static bool offPropTried;
        static System.Reflection.PropertyInfo offProp;

        PlayerController pc;
        WeaponSystem weapons;
        GameObject rig;
        /// <summary>
        /// Any key built in Rebuild contains "|", so this initial value forces a build on the first
        /// frame.
        /// </summary>
        string key = "~";
        ArmIk right, left;

        GripFit fitR, fitL;
        GameObject fitFor;
        Transform fitOff;
        float extLo, extHi;      // Extensão do modelo ao longo do eixo do punho.

        /// <summary>Modelo da segunda mão, lido por reflexão se o sistema de armas o expuser.</summary>
        static Transform OffHandOf(WeaponSystem w)
        {
            // The flag caches a missing property too, so the lookup runs only once.
            if (!offPropTried) { offPropTried = true; offProp = typeof(WeaponSystem).GetProperty("OffHandModel"); }
            return offProp != null && w ? offProp.GetValue(w, null) as Transform : null;
        }

        /// <summary>Os braços resolvidos, para outros componentes.</summary>
        public ArmIk Right { get { return right; } }
        public ArmIk Left { get { return left; } }

        public void Init(PlayerController p, WeaponSystem w)
        {
            pc = p; weapons = w;
        }

        /// <summary>Constrói, ou reconstrói se a aparência ou o peito mudaram.</summary>
        void Rebuild()
        {
            SelfState s = Net.I.Self;
            key = s.Appearance + "|" + s.Chest.Id;
            if (rig) Destroy(rig);
            right = left = null;
            // The key is already updated, so an empty appearance is not retried until appearance
            // or chest changes.
            if (string.IsNullOrEmpty(s.Appearance)) return;

            rig = CharacterBuilder.Build(CharacterBuilder.Parse(s.Appearance),
                CharacterBuilder.OutfitFor(s.Chest.Id), 2, true, false, 0, null);
            rig.name = "Braços"; rig.transform.SetParent(transform, false);
            Animator a = rig.GetComponent<Animator>();
            // With the Animator off, the bones start from the rest pose that Reset restores each
            // frame.
            if (a) a.enabled = false;          // Pose de repouso do modelo.
            foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // Sem sombras.
            right = ArmIk.Find(rig.transform, false); left = ArmIk.Find(rig.transform, true);
            // The key stays set, so a rig with missing bones is not rebuilt every frame.
            if (!right.Ok || !left.Ok) { Debug.LogWarning("Braços em primeira pessoa: ossos não encontrados."); Destroy(rig); rig = null; }
        }

        void LateUpdate()
        {
            if (!pc || Game.I.State != Game.St.World) return;
            SelfState s = Net.I.Self;
            // The comparison runs every frame and Rebuild runs only on a change.
            if (s.Appearance + "|" + s.Chest.Id != key) Rebuild();
            FishRodView rod = FishRodView.Active;
            // Visíveis com a cana ou com uma arma na mão.
            bool on = rig && !s.Dead && (rod || weapons.Fam != null && weapons.Holder.gameObject.activeInHierarchy);
            if (rig && rig.activeSelf != on) rig.SetActive(on);
            if (!on) return;
            if (rod) { HoldRod(pc.Cam.transform, rod); return; }
            Transform cam = pc.Cam.transform;
            Transform model = weapons.Model ? weapons.Model.transform : weapons.Holder;
            string arch = weapons.Fam.Arch;
            // Only melee families with a real model use grip points in model space.
            bool firstPerson = weapons.Model && (arch == "melee1h" || arch == "melee2h" || arch == "dual");
            float scale = Grip.F("arms.scale", 1f);
            Vector3 root = Grip.V("arms.root", 0f, -(1.45f * scale + 0.25f), -0.03f);  // Busto por baixo do olho.
            float yaw = Grip.F(arch + ".yaw", arch == "rifle" ? 12f : 0f);        // Rodado para a direita do olho.
            Quaternion yawQ = cam.rotation * Quaternion.Euler(0f, yaw, 0f);
            rig.transform.localScale = Vector3.one * scale;
            // root.x/z follow the camera and root.y follows the yawed up axis, so the yaw does not
            // shift the bust sideways.
            rig.transform.SetPositionAndRotation(cam.position + cam.TransformVector(root.x, 0f, root.z) + yawQ * new Vector3(0f, root.y, 0f), yawQ);
            right.Reset(); left.Reset();

            Transform off = null;
            if (arch == "dual")
            {   // Só os modelos reais: um slot declarado mas não materializado não é um alvo.
                off = OffHand ? OffHand : OffHandOf(weapons);
                // An off hand that is the main model itself would put both hands on the same
                // weapon.
                if (off && (!off.gameObject.activeInHierarchy || off == model)) off = null;
            }

            // Afinação por modelo, refeita quando o modelo muda.
            if (fitFor != weapons.Model)
            {
                fitFor = weapons.Model; fitOff = null; extLo = extHi = 0f;
                fitR = arch == "bow" || !weapons.Model ? null : GripFit.For(model);
                fitL = arch == "sword" || arch == "pistol" || arch == "bomb" || arch == "melee1h"
                       || arch == "dual" || !weapons.Model ? null : GripFit.For(model);
                // Extents are measured only for first-person grips. Otherwise they stay 0 and
                // GripT takes its zero-length defaults.
                if (firstPerson) { Bounds b; Vector3 a, m; Fx.Axes(weapons.Model, out a, out m, out b);
                                   WeaponGrips.Extent(b, weapons.AxisL, out extLo, out extHi); }
            }
            if (arch == "dual" && fitOff != off)
            {   // A segunda mão da dual pode mudar à parte.
                fitOff = off;
                fitL = off ? GripFit.For(off) : null;
            }
            GripTarget hr, hl;
            // The layout argument is always true here. The local firstPerson only decides whether
            // model-space points are used.
            WeaponGrips.Get(arch, firstPerson ? model.position : weapons.Holder.position, model.rotation, weapons.AxisL,
                model.localScale.x, arch == "sword" ? weapons.ShieldHolder : null,
                cam, weapons.Charging ? weapons.Charge01 : 0f, true, firstPerson ? model : null, off, extLo, extHi, out hr, out hl);

            Vector3 polePose = new Vector3(0.75f, -0.7f, -0.15f);                // Cotovelo em baixo.
            bool r1 = hr.On, r2 = hl.On;
            // Moving the body changes both distances, so up to three passes are made. Each pass
            // sums both corrections and stops under 1 mm (sqrMagnitude 1e-6).
            for (int i = 0; i < 3; i++)
            {   // Se um alvo fica fora do alcance, aproxima o corpo.
                Vector3 adj = Vector3.zero;
                float reach = Grip.F("arms.reach", 0.98f);
                if (r1) { Vector3 d = hr.Point - right.Upper.position; float e = d.magnitude - right.Length * reach; if (e > 0) adj += d.normalized * e; }
                if (r2) { Vector3 d = hl.Point - left.Upper.position; float e = d.magnitude - left.Length * reach; if (e > 0) adj += d.normalized * e; }
                if (adj.sqrMagnitude < 1e-6f) break;
                rig.transform.position += adj;
            }
            // Rest targets are set after the reach loop, so an idle hand never pulls the body.
            if (!hr.On) hr = GripTarget.At(cam.position + cam.TransformVector(0.34f, -0.8f, 0.05f), cam.up, -cam.right, 0.4f);
            if (!hl.On) hl = GripTarget.At(cam.position + cam.TransformVector(-0.34f, -0.8f, 0.05f), cam.up, cam.right, 0.4f);
            Vector3 twoHand = new Vector3(0.35f, -1f, -0.2f);                    // Cotovelo para arco e espingarda.
            // A fit is applied only to a hand that had a real weapon target.
            right.Solve(hr, cam, arch == "bow" || arch == "rifle" ? twoHand : polePose, scale, arch + ".r", r1 ? fitR : null);
            left.Solve(hl, cam, arch == "bow" ? twoHand : arch == "rifle" ? new Vector3(1f, -0.45f, 0.1f) : polePose, scale, arch + ".l", r2 ? fitL : null);
        }

        /// <summary>
        /// Braços com a cana: a mão direita no ponto de aderência da cana, a esquerda em repouso.
        /// </summary>
        void HoldRod(Transform cam, FishRodView rod)
        {
            float scale = Grip.F("arms.scale", 1f);
            Vector3 root = Grip.V("arms.root", 0f, -(1.45f * scale + 0.25f), -0.03f);
            Quaternion q = cam.rotation;
            rig.transform.localScale = Vector3.one * scale;
            rig.transform.SetPositionAndRotation(cam.position + cam.TransformVector(root.x, 0f, root.z) + q * new Vector3(0f, root.y, 0f), q);
            right.Reset(); left.Reset();

            // O alvo da mão direita vem da cana.
            GripTarget hr = GripTarget.At(rod.GripPoint, rod.GripPole, rod.GripPalm, Grip.F("rod.curl", 1f), false);
            // Only the right hand is checked, because the left one rests beside the camera.
            for (int i = 0; i < 3; i++)
            {   // Aproxima o corpo se a mão não chega.
                Vector3 d = hr.Point - right.Upper.position;
                float e = d.magnitude - right.Length * Grip.F("arms.reach", 0.98f);
                if (e <= 0) break;
                rig.transform.position += d.normalized * e;
            }
            GripTarget hl = GripTarget.At(cam.position + cam.TransformVector(-0.34f, -0.8f, 0.05f), cam.up, cam.right, 0.4f);
            Vector3 down = new Vector3(0.75f, -0.7f, -0.15f);
            right.Solve(hr, cam, down, scale, "rod.r");
            left.Solve(hl, cam, down, scale, "rod.l");
        }
    }
}
