using System.Collections.Generic;
using UnityEngine;

namespace Tides {
    // IK dos braços sobre o esqueleto modular (Sidekick) ou humanoide (Animator):
    // - a mão vai ao ponto de pegada, orientada pela barra;
    // - os dedos e o polegar se fecham até tocar a malha da barra.
    public sealed class ArmIk {
        public bool Left;
        public Transform Upper, Lower, Hand;
        public Transform Index1, Middle1, Pinky1;
        public bool Poly;
        /// <summary>
        /// Every bone the solver reads must exist. With the humanoid fallback this needs at least
        /// index and middle.
        /// </summary>
        public bool Ok => Upper && Lower && Hand && Index1 && Middle1 && Pinky1;
        public Vector3 Center => (Hand.position + Middle1.position) * 0.5f;
        /// <summary>
        /// Measured in the current pose.
        /// </summary>
        public float Length => Vector3.Distance(Upper.position, Lower.position) + Vector3.Distance(Lower.position, Hand.position);

        readonly List<Transform> bones = new List<Transform>();
        readonly List<Quaternion> rest = new List<Quaternion>();
        // dedos e polegar, dobrados sobre a barra depois que o braço foi posto
        readonly List<Transform[]> fingers = new List<Transform[]>();
        readonly List<Transform> thumb = new List<Transform>();
        readonly List<Transform> fingerBones = new List<Transform>();
        readonly List<Quaternion> fingerRest = new List<Quaternion>();

        public static ArmIk Find(Transform root, bool left) {
            string side = left ? "L" : "R";
            var arm = new ArmIk { Left = left };
            arm.Upper = CharacterBuilder.FindBone(root, side + "_Upperarm");
            arm.Lower = CharacterBuilder.FindBone(root, side + "_Forearm");
            arm.Hand = CharacterBuilder.FindBone(root, side + "_Hand");
            Transform umbilical;
            if (arm.Upper && arm.Lower && arm.Hand) {
                arm.Index1 = CharacterBuilder.FindBone(root, side + "_Hand_index1");
                arm.Middle1 = CharacterBuilder.FindBone(root, side + "_Hand_middle1");
                arm.Pinky1 = CharacterBuilder.FindBone(root, side + "_Hand_pinky1");
                // Without a clavicle, rest poses are recorded from the upper arm down.
                umbilical = CharacterBuilder.FindBone(root, side + "_Clavicle") ?? arm.Upper;
                string[] digits = { "index", "middle", "ring", "pinky" };
                foreach (string digit in digits) {
                    var chain = new List<Transform>();
                    for (int i = 1; i <= 3; i++) {
                        var bone = CharacterBuilder.FindBone(root, side + "_Hand_" + digit + i);
                        if (bone) chain.Add(bone);
                    }
                    // Missing digits are skipped, so fingers[0] and fingers[1] are the first two
                    // chains found.
                    if (chain.Count > 0) arm.fingers.Add(chain.ToArray());
                }
                for (int i = 1; i <= 3; i++) {
                    var bone = CharacterBuilder.FindBone(root, side + "_Hand_thumb" + i);
                    if (bone) arm.thumb.Add(bone);
                }
            } else {
                // sem os ossos do Sidekick: usa o esqueleto humanoide do Animator
                umbilical = FromHumanoid(arm, root, left);
            }
            if (umbilical) {
                // guarda a rotação de repouso de toda a cadeia a partir da clavícula (ou do ombro)
                foreach (var bone in umbilical.GetComponentsInChildren<Transform>(true)) {
                    arm.bones.Add(bone);
                    arm.rest.Add(bone.localRotation);
                }
            }
            foreach (var chain in arm.fingers) arm.fingerBones.AddRange(chain);
            arm.fingerBones.AddRange(arm.thumb);
            foreach (var bone in arm.fingerBones) arm.fingerRest.Add(bone.localRotation);
            return arm;
        }

        // esqueleto humanoide: ossos do Animator, com pontos virtuais na mão quando faltam dedos
        static Transform FromHumanoid(ArmIk a, Transform root, bool left) {
            a.Upper = a.Lower = a.Hand = null;
            // Poly turns off mesh fitting in Solve, so humanoid hands always use the fixed curl.
            a.Poly = true;
            var anim = root.GetComponent<Animator>();
            Transform B(HumanBodyBones l, HumanBodyBones r) => anim.GetBoneTransform(left ? l : r);
            Transform[] Chain(HumanBodyBones l1, HumanBodyBones r1) {
                var list = new List<Transform>();
                for (int i = 0; i < 3; i++) {
                    // Relies on HumanBodyBones listing the proximal, intermediate and distal bones
                    // of each digit in a row.
                    var t = anim.GetBoneTransform(left ? l1 + i : r1 + i);
                    if (t) list.Add(t);
                }
                return list.ToArray();
            }
            // The local functions read anim when they are called, so this fallback also applies to
            // them.
            if (!anim) anim = root.GetComponentInChildren<Animator>();
            if (!anim || !anim.isHuman) return null;
            a.Upper = B(HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm);
            a.Lower = B(HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm);
            a.Hand = B(HumanBodyBones.LeftHand, HumanBodyBones.RightHand);
            if (!a.Upper || !a.Lower || !a.Hand) return null;
            var index = Chain(HumanBodyBones.LeftIndexProximal, HumanBodyBones.RightIndexProximal);
            var middle = Chain(HumanBodyBones.LeftMiddleProximal, HumanBodyBones.RightMiddleProximal);
            var ring = Chain(HumanBodyBones.LeftRingProximal, HumanBodyBones.RightRingProximal);
            var little = Chain(HumanBodyBones.LeftLittleProximal, HumanBodyBones.RightLittleProximal);
            foreach (var d in new[] { index, middle, ring, little }) if (d.Length > 0) a.fingers.Add(d);
            a.thumb.AddRange(Chain(HumanBodyBones.LeftThumbProximal, HumanBodyBones.RightThumbProximal));
            a.Index1 = index.Length > 0 ? index[0] : null;
            // pontos da palma: dedos reais quando existem, senão pontos virtuais a partir do indicador e do médio
            if (a.Index1 && middle.Length > 0 && (ring.Length > 0 || little.Length > 0)) {
                a.Middle1 = middle[0];
                a.Pinky1 = little.Length > 0 ? little[0] : ring[0];
            } else if (a.Index1 && middle.Length > 0) {
                Vector3 ip = a.Index1.position, mp = middle[0].position;
                // Middle midpoint and a point half the index–middle spacing past the middle.
                // Example: ip=(0,0,0), mp=(0.02,0,0) gives (0.01,0,0) and (0.03,0,0). Without a
                // middle chain both stay null and Ok is false.
                a.Middle1 = Virtual(a.Hand, "MeioDaMao", (ip + mp) * 0.5f);
                a.Pinky1 = Virtual(a.Hand, "BordaDaMao", mp + (mp - ip) * 0.5f);
            }
            return B(HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder) ?? a.Upper;
        }

        static Transform Virtual(Transform hand, string name, Vector3 worldPos) {
            // Reuses the child of that name, so repeated calls do not add duplicates.
            var t = hand.Find(name);
            if (!t) {
                t = new GameObject(name).transform;
                t.SetParent(hand, false);
                t.gameObject.layer = hand.gameObject.layer;
            }
            t.position = worldPos;
            t.localRotation = Quaternion.identity;
            return t;
        }

        public void Reset() {
            for (int i = 0; i < bones.Count; i++) bones[i].localRotation = rest[i];
        }

        void ResetFingers() { for (int i = 0; i < fingerBones.Count; i++) fingerBones[i].localRotation = fingerRest[i]; }

        // IK analítico de dois ossos + torção do antebraço: o punho no ponto, os dedos na direção
        // pedida e a palma segundo a orientação.
        void Place(Vector3 wrist, Vector3 fingersDir, Vector3 palm, Transform frame, Vector3 eh) {
            Vector3 shoulder = Upper.position;
            float a = Vector3.Distance(Lower.position, shoulder), b = Vector3.Distance(Hand.position, Lower.position);
            Vector3 toWrist = wrist - shoulder;
            // Keeps the shoulder-to-wrist distance a solvable triangle for segments a and b.
            // Example: a=0.30, b=0.25 and a target 0.70 away gives d=0.546, so an out-of-reach
            // grip leaves the arm almost straight instead of failing.
            float d = Mathf.Clamp(toWrist.magnitude, Mathf.Abs(a - b) + 0.01f, a + b - 0.004f);
            Vector3 u = toWrist.normalized;
            // Law of cosines for the shoulder angle. Example: a=0.30, b=0.25, d=0.50 gives
            // (0.09+0.25-0.0625)/0.30 = 0.925, about 22°. The clamp keeps rounding from pushing
            // Acos-style values outside -1..1.
            float cosE = Mathf.Clamp((a * a + d * d - b * b) / (2 * a * d), -1f, 1f);
            // The hint is given for the right arm, so its x is mirrored for the left one.
            Vector3 eDir = frame.right * (Left ? -eh.x : eh.x) + frame.up * eh.y + frame.forward * eh.z;
            // Only the part of the hint at right angles to shoulder→wrist decides which way the
            // elbow bends.
            Vector3 h = (eDir.normalized - u * Vector3.Dot(eDir.normalized, u)).normalized;
            Vector3 e = shoulder + u * (a * cosE) + h * (a * Mathf.Sqrt(Mathf.Max(0f, 1 - cosE * cosE)));
            Upper.rotation = Quaternion.FromToRotation(Lower.position - shoulder, e - shoulder) * Upper.rotation;
            // Aims the forearm at the clamped wrist (shoulder + u·d), not at the requested wrist,
            // so the hand stays on the reachable sphere.
            Lower.rotation = Quaternion.FromToRotation(Hand.position - Lower.position, shoulder + u * d - Lower.position) * Lower.rotation;
            // pose da mão: punho→médio em z, normal da palma em y
            var z0 = (Middle1.position - Hand.position).normalized;
            var zy = Index1.position - Pinky1.position;
            // The cross order is swapped for the left hand so y0 points out of the palm on both
            // mirrored hands.
            var y0 = (Left ? Vector3.Cross(zy, z0) : Vector3.Cross(z0, zy)).normalized;
            // A collapsed hand frame leaves the arm placed but the hand rotation untouched.
            if (z0.sqrMagnitude < 0.5f || y0.sqrMagnitude < 0.5f) return;
            // Turns the measured hand frame (z0, y0) onto the requested one (fingersDir, palm),
            // applied on top of the current world rotation.
            var q = Quaternion.LookRotation(fingersDir, palm) * Quaternion.Inverse(Quaternion.LookRotation(z0, y0)) * Hand.rotation;
            // torção final: a parte do giro da mão em torno do antebraço que fica no antebraço
            float tw = Grip.F("arm.twist", 0.5f);
            if (tw > 0.01f) {
                var ax = (Hand.position - Lower.position).normalized;
                var toHand = q * Quaternion.Inverse(Hand.rotation);
                var l = new Vector3(toHand.x, toHand.y, toHand.z);
                // Twist part of the swing-twist split about the forearm axis: 2·atan2(dot(xyz,
                // axis), w), wrapped into -180..180. Example: a 60° twist with arm.twist=0.5 puts
                // 30° into the forearm.
                float ang = 2f * Mathf.Atan2(Vector3.Dot(l, ax), toHand.w) * Mathf.Rad2Deg;
                if (ang > 180f) ang -= 360f;
                if (ang < -180f) ang += 360f;
                Lower.rotation = Quaternion.AngleAxis(ang * tw, ax) * Lower.rotation;
            }
            // Set last in world space, so the forearm share of the twist never changes the final
            // hand orientation. Turning about the forearm axis also leaves the wrist position in
            // place.
            Hand.rotation = q;
        }

        // coloca a mão no alvo de pegada e fecha os dedos; com GripFit mede a barra uma vez
        // e depois reaproveita a pose dos dedos guardada
        public void Solve(GripTarget g, Transform frame, Vector3 elbowHint, float scale, string key, GripFit fit = null) {
            var pole = g.Pole.normalized;
            var palm = Quaternion.AngleAxis(Grip.F(key + "roll", 0f), pole) * g.Palm;
            float curl = Grip.F(key + "curl", g.Curl);
            // The palm must be at right angles to the bar. If it was parallel to the pole, a
            // sideways fallback is used.
            palm = (palm - pole * Vector3.Dot(palm, pole)).normalized;
            if (palm.sqrMagnitude < 0.01f) palm = Left ? frame.right : -frame.right;
            var fingersDir = (Left ? Vector3.Cross(palm, pole) : Vector3.Cross(pole, palm)).normalized;
            var point = g.Point + frame.TransformVector(Grip.V(key, 0f, 0f, 0f));
            var elbow = Grip.V(key + "elbow", elbowHint);
            // Every raycast and overlap test below sees only layer 30.
            const int mundo = 1 << 30;
            // com colisores da barra o punho e a palma são medidos contra a malha
            bool useFit = !Poly && fit != null && fit.Cols.Count > 0 && Grip.F("fit.on", 1f) > 0.5f;
            // a medição só vale para a versão dos ajustes em que foi feita
            bool measure = useFit && (fit.Pose == null || !(fit.Ver == Grip.Version));
            Vector3 wrist;
            if (useFit) {
                if (measure) {
                    // mede com os dedos abertos, a partir da pose de repouso
                    ResetFingers();
                    fit.Enable(true);
                    Measure(fit, point, pole, palm, fingersDir, scale, mundo, g.Auto);
                }
                float len = Vector3.Distance(Hand.position, Middle1.position);
                float t = Grip.F("hand.t", 0.01f) * scale;
                float skin = Grip.F("hand.skin", 0.012f) * scale;
                // How deep the bar sits in the hand, capped so it never passes the palm. Example
                // at scale 1: t=0.01, RcF=0.015, len=0.09, palmc=0.055 gives min(0.025,
                // 0.035)=0.025, so the wrist sits 0.065 behind the point and 0.027 off it along
                // the palm.
                float gut = Mathf.Min(t + fit.RcF, len - Grip.F("hand.palmc", 0.055f) * scale)
                    + Grip.F(key + "back", 0f) * scale;
                point += palm * fit.OffP + fingersDir * fit.OffF;
                wrist = point - fingersDir * (len - gut) - palm * (skin + fit.RcP + Grip.F(key + "gap", 0f) * scale);
            } else {
                // sem medição: punho a uma distância fixa atrás do ponto e afastado pela palma
                wrist = point - fingersDir * Grip.F("hand.fwd", 0.085f) * scale
                    - palm * Grip.F("hand.palm", 0.028f) * scale;
            }
            // While measuring, the slide is found and applied by the search below instead.
            if (useFit && !measure) wrist += fingersDir * fit.Slide;
            Place(wrist, fingersDir, palm, frame, elbow);
            if (measure) {
                // fecha os dedos até tocarem a barra; no modo AUTO, se a pegada ficar aberta demais,
                // avança a mão em passos e fica com o passo que mais fecha os dedos
                Physics.SyncTransforms();
                float prox;
                int used = FitFingers(scale, fingersDir, palm, curl, mundo, point, out prox);
                float slide = 0f;
                if (g.Auto && prox < Grip.F("fit.minprox", 45f)) {
                    float best = prox, bestS = 0f;
                    // At most 8 steps of 0.006·scale, so at most 0.048·scale forward. Only a
                    // strictly better closure replaces the best one, so ties keep the shorter
                    // slide.
                    for (int k = 1; k <= 8 && best < 45f; k++) {
                        float s = k * 0.006f * scale;
                        ResetFingers();
                        Place(wrist + fingersDir * s, fingersDir, palm, frame, elbow);
                        Physics.SyncTransforms();
                        float p;
                        FitFingers(scale, fingersDir, palm, curl, mundo, point, out p);
                        if (p > best) { best = p; bestS = s; }
                    }
                    slide = bestS;
                    // The last trial left the hand at the last step, so the pose is rebuilt at the
                    // chosen slide before it is stored.
                    ResetFingers();
                    Place(wrist + fingersDir * slide, fingersDir, palm, frame, elbow);
                    Physics.SyncTransforms();
                    used = FitFingers(scale, fingersDir, palm, curl, mundo, point, out prox);
                }
                fit.Slide = slide;
                // Stored in fingerBones order (fingers, then thumb). Reapplying relies on that
                // same order.
                fit.Pose = new Quaternion[fingerBones.Count];
                for (int i = 0; i < fingerBones.Count; i++) fit.Pose[i] = fingerBones[i].localRotation;
                fit.Ver = Grip.Version;
                fit.Enable(false);
                Debug.Log("[Grip] " + key + " raio palma=" + (fit.RcP / scale).ToString("0.000")
                    + " raio dedos=" + (fit.RcF / scale).ToString("0.000") + " desvio=" + (fit.OffP / scale).ToString("0.000")
                    + "," + (fit.OffF / scale).ToString("0.000") + " nó=" + (Vector3.Distance(Hand.position, Middle1.position) / scale).ToString("0.000")
                    + " falanges=" + (fingers.Count > 1 && fingers[1].Length > 2
                        ? (Vector3.Distance(fingers[1][0].position, fingers[1][1].position) / scale).ToString("0.000") + "/"
                        + (Vector3.Distance(fingers[1][1].position, fingers[1][2].position) / scale).ToString("0.000") : "?")
                    + " fecho=" + prox.ToString("0") + " avanço=" + (fit.Slide / scale).ToString("0.000")
                    + " dedos em contato=" + used.ToString() + "/" + (fingers.Count + 1).ToString());
            } else if (useFit) {
                // já medida: reaplica a pose dos dedos guardada
                for (int i = 0; i < fingerBones.Count && i < fit.Pose.Length; i++) fingerBones[i].localRotation = fit.Pose[i];
            } else {
                // sem medição: flexão fixa por articulação, escalada pela dobra
                var flex = Vector3.Cross(fingersDir, palm).normalized;
                // Degrees per joint at full curl. Joints past the third reuse the third angle.
                float[] per = { 55f, 72f, 50f };
                foreach (var chain in fingers)
                    for (int i = 0; i < chain.Length; i++)
                        chain[i].rotation = Quaternion.AngleAxis(per[Mathf.Min(i, 2)] * curl, flex) * chain[i].rotation;
                float thumbFlex = Grip.F("hand.thumb", -0.8f) * curl;
                float[] thumbAng = { 28f, 34f, 30f };
                for (int i = 0; i < thumb.Count; i++) {
                    var bone = thumb[i];
                    var fold = Quaternion.AngleAxis(thumbAng[Mathf.Min(i, 2)] * thumbFlex, flex);
                    float spread = (Left ? 1 : -1) * 22f * thumbFlex;
                    // Sideways spread goes only on the first thumb joint.
                    bone.rotation = fold * Quaternion.AngleAxis(spread * (i == 0 ? 1 : 0), fingersDir) * thumb[i].rotation;
                }
            }
        }

        // mede a barra em volta do ponto: raio livre e desvio do centro na direção da palma
        // e na dos dedos, a partir de raios lançados contra a malha.
        static void Measure(GripFit fit, Vector3 point, Vector3 pole, Vector3 palm, Vector3 F, float scale, int mask, bool auto) {
            float rStart = Grip.F("hand.rc", 0.015f) * scale;
            // Every measure restarts from the default radius and zero offset. Without Auto, these
            // are the values used.
            fit.RcP = fit.RcF = rStart;
            fit.OffP = fit.OffF = 0f;
            if (!auto || Grip.F("fit.measure", 1f) < 0.5f) return;
            float reach = 0.30f * scale;
            float maxOff = Grip.F("fit.maxoff", 0.06f) * scale;
            // duas passadas: a segunda parte do centro corrigido pela primeira
            for (int k = 0; k < 2; k++) {
                if (Span(point + palm * fit.OffP + F * fit.OffF, pole, palm, reach, scale, mask, out float a, out float b)) {
                    // The midpoint of the two faces is the corrected centre. Example: a=-0.01,
                    // b=0.03 shifts it by 0.01 with radius 0.02. The shift is clamped to ±maxoff
                    // and the radius is floored at 0.005·scale.
                    fit.OffP = Mathf.Clamp(fit.OffP + (a + b) * 0.5f, -maxOff, maxOff);
                    fit.RcP = Mathf.Max(0.005f * scale, (b - a) * 0.5f);
                }
                // Uses the palm offset that was just updated, so the two axes refine each other.
                if (Span(point + palm * fit.OffP + F * fit.OffF, pole, F, reach, scale, mask, out float c, out float d)) {
                    fit.OffF = Mathf.Clamp(fit.OffF + (c + d) * 0.5f, -maxOff, maxOff);
                    fit.RcF = Mathf.Max(0.005f * scale, (d - c) * 0.5f);
                }
            }
        }

        // extensão da malha na reta c+R·dir: lo é a face de trás e hi a da frente, medidas a partir
        // do centro. False = sem malha perto o bastante.
        static bool Span(Vector3 c, Vector3 pole, Vector3 dir, float R, float scale, int mask,
            out float lo, out float hi) {
            lo = float.NegativeInfinity; hi = float.PositiveInfinity;
            bool hit = false, wall = false;
            // Three parallel rays spaced 0.018·scale along the bar. The nearest face across them
            // wins on each side.
            for (int k = -1; k <= 1; k++) {
                Vector3 o = c + pole * (k * 0.018f * scale);
                if (Physics.Raycast(o + dir * R, -dir, out var up, R * 2f, mask, QueryTriggerInteraction.Ignore)) {
                    // Signed position of the face along dir, with the centre at 0. Faces more than
                    // 0.03·scale past the centre on the wrong side are ignored.
                    float g = R - up.distance;
                    if (g > -0.03f * scale) { hi = Mathf.Min(hi, g); hit = true; }
                }
                if (Physics.Raycast(o - dir * R, dir, out var dn, R * 2f, mask, QueryTriggerInteraction.Ignore)) {
                    float g = -(R - dn.distance);
                    if (g < 0.03f * scale) { lo = Mathf.Max(lo, g); wall = true; }
                }
            }
            if (!hit && !wall) return false;
            float maxW = Grip.F("fit.maxw", 0.05f) * scale;
            // Both faces found and no wider than fit.maxw: accepted as they are.
            if (hit && wall && hi > lo && hi - lo <= maxW) return true;
            // sem as duas faces dentro da largura máxima: usa a espessura do material atravessado
            float tf = hit ? Thick(c + dir * (hi - 0.003f * scale), -dir, maxW, mask) : 0f;
            float tb = wall ? Thick(c + dir * (lo + 0.003f * scale), dir, maxW, mask) : 0f;
            if (tf <= 0f && tb <= 0f) return false;
            // Keeps the side with the thicker material and rebuilds the other face from it.
            if (tf >= tb) lo = hi - tf - 0.003f * scale; else hi = lo + tb + 0.003f * scale;
            return hi > lo;
        }

        // material atravessado pelo raio: do ponto de dentro até a outra face
        static float Thick(Vector3 inside, Vector3 dir, float max, int mask) {
            bool bf = Physics.queriesHitBackfaces;
            // Lets a ray that starts inside a mesh collider hit its inner face. The previous
            // setting is restored.
            Physics.queriesHitBackfaces = true;
            float t = 0f;
            if (Physics.Raycast(inside, dir, out var h, max, mask, QueryTriggerInteraction.Ignore)) t = h.distance;
            Physics.queriesHitBackfaces = bf;
            return t;
        }

        // ponta do dedo = extrapolação do último segmento, no espaço local do último osso
        static Vector3 TipLocal(IList<Transform> chain) {
            int n = chain.Count;
            // Chains of fewer than 2 bones have their tip at the last bone's origin.
            if (n < 2) return Vector3.zero;
            var segment = chain[n - 1].position - chain[n - 2].position;
            // Stored in local space so the tip follows the bone as it rotates.
            return chain[n - 1].InverseTransformPoint(chain[n - 1].position + segment * Grip.F("fit.tip", 0.85f));
        }

        // algum segmento da cadeia, a partir de from, encosta na malha
        static bool Hits(IList<Transform> chain, int from, Vector3 tipLocal, float r, int mask) {
            for (int i = from; i < chain.Count; i++) {
                var p0 = chain[i].position;
                var p1 = i + 1 < chain.Count ? chain[i + 1].position : chain[i].TransformPoint(tipLocal);
                // Each capsule starts partway along its segment (half for the base by default, 20%
                // after that), so the knuckle at the palm does not count as contact.
                if (Physics.CheckCapsule(Vector3.Lerp(p0, p1, i == 0 ? Grip.F("fit.skip0", 0.5f) : 0.2f), p1, r,
                    mask, QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }

        // dobra a articulação i em passos de 2,5° até o dedo tocar a malha (no máximo max); se já
        // começa dentro, primeiro dobra até sair. Sem contato fica na dobra natural.
        static bool Sweep(IList<Transform> chain, int i, Vector3 tipLocal, Vector3 axis, float max, float natural,
            float r, int mask, out float angle) {
            var start = chain[i].rotation;
            float from = 0f;
            bool escaped = false;
            angle = natural;
            // Starting inside the mesh: bend in 2.5° steps up to fit.escape. If it never gets
            // free, the joint takes the natural bend and reports contact.
            if (Hits(chain, i, tipLocal, r, mask)) {
                float limit = Grip.F("fit.escape", 50f);
                bool free = false;
                for (from = 2.5f; from <= limit; from += 2.5f) {
                    chain[i].rotation = Quaternion.AngleAxis(from, axis) * start;
                    if (!Hits(chain, i, tipLocal, r, mask)) { free = true; break; }
                }
                if (!free) {
                    chain[i].rotation = Quaternion.AngleAxis(natural, axis) * start;
                    return true;
                }
                angle = from;
                escaped = true;
            }
            bool touched = false;
            for (float a = from + 2.5f; a <= max; a += 2.5f) {
                chain[i].rotation = Quaternion.AngleAxis(a, axis) * start;
                // Keeps the last step that was still free.
                if (Hits(chain, i, tipLocal, r, mask)) { angle = a - 2.5f; touched = true; break; }
            }
            // An escaped joint that never touched bends at least to the natural angle.
            if (!touched && escaped) angle = Mathf.Max(angle, natural);
            chain[i].rotation = Quaternion.AngleAxis(angle, axis) * start;
            return touched || escaped;
        }

        // ponto sobre o dedo (meio das falanges distais), afastado do centro da barra por off
        static Vector3 Over(Transform[] chain, Vector3 center, float off) {
            var mid = chain.Length > 2 ? (chain[1].position + chain[2].position) * 0.5f : chain[chain.Length - 1].position;
            var away = mid - center;
            return mid + (away.sqrMagnitude > 1e-8f ? away.normalized : Vector3.zero) * off;
        }

        // gira a articulação i para apontar o segmento ao alvo, limitado a max graus, e para
        // antes de encostar na malha quando collide
        static bool Aim(IList<Transform> chain, int i, Vector3 target, float max, Vector3 tipLocal, float r, int mask, bool collide) {
            var end = i + 1 < chain.Count ? chain[i + 1].position : chain[i].TransformPoint(tipLocal);
            Quaternion.FromToRotation(end - chain[i].position, target - chain[i].position).ToAngleAxis(out float angle, out Vector3 axis);
            // Parallel or zero-length directions give no usable axis, and the joint is left as it
            // is.
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 0.5f) return false;
            if (angle > 180f) angle -= 360f;
            angle = Mathf.Clamp(angle, -max, max);
            var start = chain[i].rotation;
            float done = 0f;
            bool hit = false;
            // 14 even steps. The joint stops at the last one that did not collide.
            for (int s = 1; s <= 14; s++) {
                float step = angle * s / 14f;
                chain[i].rotation = Quaternion.AngleAxis(step, axis) * start;
                if (collide && Hits(chain, i, tipLocal, r, mask)) { hit = true; break; }
                done = step;
            }
            chain[i].rotation = Quaternion.AngleAxis(done, axis) * start;
            return hit;
        }

        // fecha cada dedo sobre a barra e leva o polegar por cima do indicador e do médio.
        // prox = média da dobra da base do indicador e do médio; retorna os dedos em contato.
        int FitFingers(float scale, Vector3 F, Vector3 P, float curl, int mask, Vector3 center, out float prox) {
            prox = 0f;
            int index = 0;
            float r = Grip.F("fit.r", 0.0085f) * scale;
            float[] natural = { Grip.F("nat.0", 68f), Grip.F("nat.1", 84f), Grip.F("nat.2", 56f) };
            float[] nmax = { 92f, 105f, 80f };
            int used = 0;
            var axis = Vector3.Cross(F, P).normalized;
            foreach (var chain in fingers) {
                var tip = TipLocal(chain);
                bool touched = false;
                // Base joints are swept first, while the outer joints are still unbent. This order
                // shapes the contact found.
                for (int i = 0; i < chain.Length; i++) {
                    touched |= Sweep(chain, i, tip, axis, nmax[Mathf.Min(i, 2)], natural[Mathf.Min(i, 2)] * curl, r, mask, out float angle);
                    // Mean base bend of the first two chains found, the value compared with
                    // fit.minprox.
                    if (i == 0 && index < 2) prox += angle * 0.5f;
                }
                if (touched) used++;
                index++;
            }
            // The thumb aims over fingers[0] and fingers[1], so it needs two chains and two thumb
            // bones.
            if (thumb.Count >= 2 && fingers.Count >= 2) {
                var thumbTip = TipLocal(thumb);
                float thumbR = r * 1.1f;
                float off = Grip.F("thumb.off", 0.017f) * scale;
                // A thumb that already starts inside the mesh aims without collision, or it would
                // stop at the first step.
                bool collide = !Hits(thumb, 0, thumbTip, thumbR, mask);
                var overIndex = Over(fingers[0], center, off);
                var overMiddle = Over(fingers[1], center, off);
                bool touched = false;
                touched |= Aim(thumb, 0, overIndex, Grip.F("thumb.max0", 80f), thumbTip, thumbR, mask, collide);
                for (int i = 1; i < thumb.Count; i++)
                    touched |= Aim(thumb, i, overMiddle, Grip.F("thumb.max1", 55f), thumbTip, thumbR, mask, collide);
                if (touched) used++;
            }
            return used;
        }
    }

    // o alvo de uma mão: ponto na barra, o eixo da barra, a direção da palma na pegada
    // e a dobra da mão fechada. Auto = a medição ajusta a pegada à malha.
    public struct GripTarget {
        public bool On, Auto;
        public Vector3 Point, Pole, Palm;
        public float Curl;
        public static GripTarget At(Vector3 point, Vector3 pole, Vector3 palm, float curl = 1f, bool auto = true) =>
            new GripTarget { On = true, Auto = auto, Point = point, Pole = pole, Palm = palm, Curl = curl };
    }
}
