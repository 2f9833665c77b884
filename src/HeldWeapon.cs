/*
 * Builds and drives a weapon held by a character, plus a shield or a second weapon for some
 * families. Attach swaps out any previous instance and calls Build. Build spawns the model under a
 * holder child of the root, picks a rest pose, scale and orientation by weapon family, and
 * prepares grip fits. LateUpdate runs each frame after animation. It adds table overrides, run
 * carry, the kick arc set by Kick and smoothed hand and chest sway into the holder pose, then gets
 * grip targets from WeaponGrips and solves each arm with ArmIk.
 */
using UnityEngine;

namespace Tides {

    /// <summary>
    /// Arma na mão do personagem.
    ///
    /// Não é um parent: a arma mora num filho da raiz da personagem, e os
    /// braços são resolvidos depois do Animator, com as mãos sobre a
    /// empunhadura (ArmIk). Quem ataca chama Kick(); andar e correr balançam
    /// a arma e o escudo.
    /// </summary>
    public sealed class HeldWeapon : MonoBehaviour {

        /// <summary>
        /// id keeps the requested family string; fam is its archetype from GameData, or id itself
        /// when the table has no entry.
        /// </summary>
        string id, fam;
        /// <summary>
        /// The holder is repositioned every frame; the model sits inside it, offset so that its
        /// grip point lands on the holder origin.
        /// </summary>
        Transform holder, model;                // arma, e peça ajustada a mão
        Transform shieldHolder, shield;         // escudo (escudeira e espada)

        ArmIk right, left;

        /// <summary>
        /// Passed to ArmIk.Solve; fitR stays null for the bow, which is held by the left hand.
        /// </summary>
        GripFit fitR, fitL;                      // calibração por malha
        Vector3 basePos, baseRot;               // pose de repouso, arquétipo
        Vector3 shieldPos;                      // escudo em repouso
        /// <summary>
        /// Set in Build; it becomes exactly up when the measured long axis is mostly vertical.
        /// </summary>
        Vector3 axisL = Vector3.forward;        // eixo maior da peça
        /// <summary>
        /// Filled only when own is set; otherwise they stay zero.
        /// </summary>
        float extLo, extHi;                     // extremos da arma ao longo do eixo
        /// <summary>
        /// Starting far in the past keeps the kick phase clamped at its end, so there is no swing
        /// before the first Kick.
        /// </summary>
        float kickT0 = -9f;
        float scale = 1f;
        bool own;                               // empunhadura calculada

        ActorAnim anim;
        /// <summary>
        /// Makes LateUpdate look up ActorAnim only once; without it, walk and run weights read as
        /// zero.
        /// </summary>
        bool animTried;
        /// <summary>
        /// Set on the first frame with a chest and both arms valid; that frame seeds the averages
        /// and the idle reference.
        /// </summary>
        bool motionOn;
        Transform chest;
        /// <summary>
        /// Running averages of hands and chest in root-local space; sway is measured against them.
        /// </summary>
        Vector3 avgR, avgL, avgC;
        /// <summary>
        /// Chest pose while standing still, used as the pivot for two-handed weapons.
        /// </summary>
        Vector3 idleC;
        Quaternion avgCR = Quaternion.identity, idleCR = Quaternion.identity;
        float carryK;
        float moveK;                            // 0 parado, 1 em marcha
        public ArmIk Right { get { return right; } }
        public ArmIk Left { get { return left; } }
        /// <summary>
        /// Returns zero when the holder is missing or destroyed.
        /// </summary>
        public Vector3 HolderLocal { get { return (bool)holder ? holder.localPosition : Vector3.zero; } }
        public Vector3 GripR { get; private set; }
        public bool GripROn { get; private set; }
        public float CarryK { get { return carryK; } }
        public Transform Model { get { return model; } }
        public string Fam { get { return fam; } }
        public string FamilyId { get { return id; } }

        /// <summary>
        /// Destroys the previous holders and component, then builds a new one at once. Unity defers
        /// Object.Destroy to the end of the frame, so both briefly coexist.
        /// </summary>
        public static HeldWeapon Attach(GameObject character, string family, int tier, int layer) {
            var prev = character.GetComponent<HeldWeapon>();
            if (prev) {
                if ((bool)prev.holder) Object.Destroy(prev.holder.gameObject);
                if ((bool)prev.shieldHolder) Object.Destroy(prev.shieldHolder.gameObject);
                Object.Destroy(prev);
            }
            var h = character.AddComponent<HeldWeapon>();
            h.Build(family, tier, layer);
            return h;
        }

        /// <summary>
        /// Starts a 0.38 s arc that LateUpdate reads from kickT0.
        /// </summary>
        public void Kick() { kickT0 = Time.time; }

        public void ShowShield(bool on) {
            // Only the sword family's shield is toggled; the second weapon of dual is not.
            if (fam == "sword" && (bool)shieldHolder) shieldHolder.gameObject.SetActive(on);
        }

        void Build(string family, int tier, int layer) {
            // A null family becomes empty, so the dictionary lookup and prefab names still work.
            id = family ?? "";
            fam = GameData.Weapons.TryGetValue(id, out var fm) ? fm.Arch : id;

            var root = transform;
            right = ArmIk.Find(root, false);
            left = ArmIk.Find(root, true);
            var an = GetComponent<Animator>();
            if (!an) an = GetComponentInChildren<Animator>();
            // Prefers upper chest, then chest, then spine on humanoid rigs.
            if ((bool)an && an.isHuman) {
                chest = an.GetBoneTransform(HumanBodyBones.UpperChest)
                     ?? an.GetBoneTransform(HumanBodyBones.Chest)
                     ?? an.GetBoneTransform(HumanBodyBones.Spine);
            }
            // Without a humanoid chest, falls back to the grandparent of the right upper arm.
            if (!chest && right != null && (bool)right.Upper && (bool)right.Upper.parent)
                chest = right.Upper.parent.parent;

            holder = new GameObject("Arma").transform;
            holder.SetParent(root, false);
            // Tries a prefab named after the exact id first, then one named after the family.
            var prefab = Art.Spawn("w_" + id + "_" + tier, Vector3.zero, Quaternion.identity, holder, false)
                      ?? Art.Spawn("w_" + fam + "_" + tier, Vector3.zero, Quaternion.identity, holder, false);
            // On failure the holder stays but model is null, so LateUpdate returns early.
            if (!prefab) return;
            WeaponLook.FitLength(prefab, id, tier);
            WeaponLook.Apply(prefab, id, tier);
            model = prefab.transform;
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            // Fx.Axes yields the long axis, a depth axis and the bounds used for grips and
            // extents.
            Fx.Axes(prefab, out var aLen, out var aDep, out var bnd);
            if (Mathf.Abs(aLen.y) > 0.5f) aLen = Vector3.up;
            axisL = aLen;
            var up = Vector3.up;
            var fwd = Vector3.forward;

            // Families not listed fall to default. Pistol, rifle and bomb keep the model
            // unrotated, and bomb keeps a zero base rotation.
            switch (fam) {
                case "pistol":
                    basePos = new Vector3(0.22f, 1.02f, 0.34f);
                    baseRot = new Vector3(6f, 0f, 0f);
                    break;
                case "rifle":
                    basePos = new Vector3(0.15f, 1.16f, 0.21f);
                    baseRot = new Vector3(6f, -45f, 0f);
                    break;
                case "bomb":
                    basePos = new Vector3(0.27f, 1.0f, 0.27f);
                    scale = 1.15f;
                    break;
                case "bow":
                    // arco em pé, seguro pela mão esquerda
                    scale = 0.8f;
                    basePos = new Vector3(-0.28f, 1.1f, 0.34f);
                    model.localRotation = Fx.Align(Fx.BowFront(prefab, aLen, aDep, bnd), aLen, fwd, up);
                    break;
                case "sword":
                    basePos = new Vector3(0.27f, 0.98f, 0.27f);
                    scale = 0.66f;
                    model.localRotation = Fx.Align(aDep, aLen, fwd, Quaternion.Euler(28f, 0f, 0f) * up);
                    break;
                case "melee1h":
                    // a empunhadura sai do modelo, com a guarda para a frente
                    basePos = new Vector3(0.27f, 0.98f, 0.27f);
                    baseRot = new Vector3(8f, 0f, -6f);
                    scale = 0.8f;
                    model.localRotation = Fx.Align(WeaponGrips.GuardFront(prefab, aLen, aDep, bnd), aLen, fwd, up);
                    own = true;
                    break;
                case "melee2h":
                    basePos = new Vector3(0.24f, 1.24f, 0.30f);
                    baseRot = new Vector3(22f, 0f, -44f);
                    scale = 0.8f;
                    model.localRotation = Fx.Align(aDep, aLen, fwd, up);
                    own = true;
                    break;
                case "dual":
                    // duas armas, uma em cada mão
                    basePos = new Vector3(0.27f, 0.98f, 0.27f);
                    baseRot = new Vector3(10f, 0f, -8f);
                    scale = 0.62f;
                    model.localRotation = Fx.Align(aDep, aLen, fwd, up);
                    own = true;
                    break;
                default: // staff, hammer, whip, claw, fan, sickle, flute
                    basePos = new Vector3(0.29f, 1.00f, 0.25f);
                    scale = 0.8f;
                    model.localRotation = Fx.Align(aDep, aLen, fwd, Quaternion.Euler(7f, 0f, 0f) * up);
                    break;
            }
            // calibração por tabela
            scale *= Grip.F(fam + ".tp.scale", 1f);
            // Multiplies whatever local scale the spawn and FitLength left on the model.
            model.localScale *= scale;
            if (fam == "bow") {
                // cabo do arco no ponto de pega
                model.localPosition = -(model.localRotation * Fx.BowGrip(prefab, aLen, bnd)) * scale;
            }
            if (own) {
                WeaponGrips.Extent(bnd, aLen, out extLo, out extHi);
                // ponto da empunhadura ao longo do eixo da arma, na origem do suporte
                model.localPosition = -(model.localRotation * Vector3.Scale(aLen
                    * WeaponGrips.GripT(fam, extLo, extHi,
                        WeaponGrips.Ws(model, aLen, scale), false), model.localScale));
            }
            if (fam == "dual") {
                shieldHolder = new GameObject("Arma esquerda").transform;
                shieldHolder.SetParent(root, false);
                shieldPos = new Vector3(-0.27f, 0.98f, 0.27f);
                // Clones the already posed and scaled model, so the left weapon shares its offset
                // and orientation.
                shield = Object.Instantiate(prefab, shieldHolder, false).transform;
                shield.name = prefab.name;
            }
            if (fam == "sword") {
                shieldHolder = new GameObject("Escudo").transform;
                shieldHolder.SetParent(root, false);
                shieldPos = new Vector3(-0.31f, 1.08f, 0.25f);
                // If the shield prefab is missing, shieldHolder exists but shield stays null.
                var sp = Art.Spawn("w_shield_" + tier, Vector3.zero, Quaternion.identity, shieldHolder, false);
                if (sp) {
                    shield = sp.transform;
                    Fx.Axes(sp, out var sAng, out var sDep, out var sB);
                    var se = sB.size;
                    // Picks the thinnest bounds axis as the face normal. For size (0.6, 0.7, 0.05)
                    // both tests fail, giving forward.
                    var sA = se.x <= se.y && se.x <= se.z ? Vector3.right
                        : se.y <= se.z ? Vector3.up : Vector3.forward;
                    float ss = 0.55f * Grip.F("shield.tp.scale", 1f);
                    shield.localScale *= ss;
                    // The thin axis faces forward; the second axis is forward when the thin axis
                    // is vertical, otherwise up.
                    shield.localRotation = Fx.Align(sA,
                        Mathf.Abs(sA.y) > 0.5f ? Vector3.forward : Vector3.up,
                        fwd, up);
                    // Centers the shield bounds on the holder origin, scaled like the mesh.
                    shield.localPosition = -(shield.localRotation * sB.center) * ss;
                }
            }
            // Removes colliders and sets the layer on every child, inactive ones included; a
            // missing shield holder is skipped.
            foreach (var t in new[] { holder, shieldHolder }) if ((bool)t) {
                foreach (var col in t.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
                foreach (var x in t.GetComponentsInChildren<Transform>(true)) x.gameObject.layer = layer;
            }
            // The left-hand fit exists only for families whose left hand holds the weapon or the
            // second weapon.
            fitR = fam == "bow" ? null : GripFit.For(model);
            fitL = fam == "dual" ? (shield ? GripFit.For(shield) : null)
                : fam == "bow" || fam == "rifle" || fam == "melee2h" ? GripFit.For(model) : null;
        }

        /// <summary>
        /// Runs after the Animator so the arm solve overrides the animated pose.
        /// </summary>
        void LateUpdate() {
            if (!holder || !model) return;
            var pa = transform;
            // Capping dt keeps the smoothing from jumping after a long frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // k goes 0 to 1 over 0.38 s and pk is a sine bump. At 0.095 s k is 0.25 and pk is
            // about 0.71; pk is 0 once k reaches 1.
            float k = Mathf.Clamp01((Time.time - kickT0) / 0.38f);
            float pk = k < 1f ? Mathf.Sin(k * Mathf.PI) : 0f;
            if (!animTried) { animTried = true; anim = GetComponent<ActorAnim>(); }
            float wk = anim ? anim.WalkK : 0f, rk = anim ? anim.RunK : 0f;
            moveK = Mathf.Clamp01(wk + rk);
            // Running counts fully and walking at 0.45, and the carry fades out during a kick.
            // Walking alone with no kick gives 0.45.
            carryK = Mathf.Clamp01(rk + 0.45f * wk) * (1f - pk);
            Vector3 sr = Vector3.zero, sl = Vector3.zero, sc = Vector3.zero, mov = Vector3.zero;
            Quaternion spCh = Quaternion.identity, movCh = Quaternion.identity;
            // Everything is measured in root-local space, so moving or turning the character is
            // not counted as sway.
            if (chest && right != null && right.Ok && left != null && left.Ok) {
                var hrL = pa.InverseTransformPoint(right.Hand.position);
                var hlL = pa.InverseTransformPoint(left.Hand.position);
                var cL = pa.InverseTransformPoint(chest.position);
                var cRot = Quaternion.Inverse(pa.rotation) * chest.rotation;
                // Seeding avoids easing in from zero on the first valid frame.
                if (!motionOn) { motionOn = true; avgR = hrL; avgL = hlL; avgC = idleC = cL; avgCR = idleCR = cRot; }
                // Frame-rate independent smoothing factor; at dt 0.02 it is about 0.043.
                float mauK = 1f - Mathf.Exp(-dt / 0.45f);   // média de 0,45 s
                avgR = Vector3.Lerp(avgR, hrL, mauK);
                avgL = Vector3.Lerp(avgL, hlL, mauK);
                avgC = Vector3.Lerp(avgC, cL, mauK);
                avgCR = Quaternion.Slerp(avgCR, cRot, mauK);
                // The idle reference follows the chest only when nearly still and not busy, so
                // movCh measures lean away from standing.
                if (moveK < 0.05f && (!anim || !anim.Busy)) {
                    idleC = Vector3.Lerp(idleC, cL, mauK);
                    idleCR = Quaternion.Slerp(idleCR, cRot, mauK);
                }
                // Sway is the deviation from the running average, clamped to 0.22 for hands and
                // 0.10 for the chest.
                sr = Vector3.ClampMagnitude(hrL - avgR, 0.22f);
                sl = Vector3.ClampMagnitude(hlL - avgL, 0.22f);
                sc = Vector3.ClampMagnitude(cL - avgC, 0.10f);
                spCh = cRot * Quaternion.Inverse(avgCR);
                mov = cL;
                // Movement lean is limited to 30 degrees.
                movCh = Quaternion.RotateTowards(Quaternion.identity, cRot * Quaternion.Inverse(idleCR), 30f);
            }

            // Table values override the base pose, which serves as the default.
            var rot = Grip.V(fam + ".tp.rot", baseRot);
            var pos = Grip.V(fam + ".tp.pos", basePos);
            RunCarry(fam, out var ccPos, out var ccRot);
            pos += Grip.V(fam + ".tp.run.pos", ccPos) * carryK;
            rot += Grip.V(fam + ".tp.run.rot", ccRot) * carryK;
            // Bow gets no kick. Families not named here, including rifle and pistol, recoil
            // backward instead of swinging forward.
            if (pk > 0f) {
                if (fam == "sword" || fam == "melee1h" || fam == "dual") {
                    rot.x += 75f * pk; pos += new Vector3(0f, 0.12f, 0.16f) * pk;
                } else if (fam == "melee2h") {
                    rot.x += 58f * pk; rot.z += 20f * pk; pos += new Vector3(0f, 0.08f, 0.18f) * pk;
                } else if (fam == "staff") {
                    rot.x += 30f * pk; pos.z += 0.10f * pk;
                } else if (fam == "bomb") {
                    pos += new Vector3(0f, 0.35f, 0.20f) * pk;  // arremesso alto
                } else if (fam != "bow") {
                    rot.x -= 14f * pk; pos.z -= 0.05f * pk;
                }
            }
            // Hand sway gain ranges from 0.17 standing to 0.85 moving with the default table
            // value.
            var qMove = Grip.F("run.tp.hand", 0.85f) * (0.2f + 0.8f * moveK);
            var tQ = Quaternion.Euler(rot);
            if (fam == "rifle" || fam == "melee2h") {
                // armas de duas mãos acompanham o peito
                float m2 = 0.35f + 0.65f * moveK;
                if (motionOn) {
                    // Chest sway is capped at 12 degrees and scaled by the table value times m2.
                    // SlerpUnclamped lets factors above 1 overshoot; movement lean is added on
                    // top.
                    var ch1 = Quaternion.SlerpUnclamped(Quaternion.identity,
                            Quaternion.RotateTowards(Quaternion.identity, spCh, 12f), Grip.F("run.tp.chest", 0.6f) * m2)
                        * Quaternion.SlerpUnclamped(Quaternion.identity, movCh, m2);
                    // Pivots the weapon around the idle chest, moved toward the current chest by
                    // m2. Before motionOn the pose is left unchanged.
                    pos = Vector3.Lerp(idleC, mov, m2) + sc * (0.3f * m2) + ch1 * (pos - idleC);
                    tQ = ch1 * tQ;
                }
            } else {
                // One-handed weapons follow the right hand's sway, the bow the left's.
                var d0 = (fam == "bow" ? sl : sr) * qMove;
                pos += d0;
                tQ = Swing(d0, fam == "bow", TiltOf(fam)) * tQ;
            }
            holder.localPosition = pos;
            holder.localRotation = tQ;
            if (shieldHolder && fam == "dual") {
                var rot2 = Grip.V("dual.tp.rot2", 10f, 0f, 8f);
                var pos2 = Grip.V("dual.tp.pos2", shieldPos);
                RunCarry(fam, out var c2Pos, out var c2Rot);
                // Carry is mirrored for the left weapon: x position and the y and z rotations are
                // negated.
                pos2 += new Vector3(-c2Pos.x, c2Pos.y, c2Pos.z) * carryK;
                rot2 += new Vector3(c2Rot.x, -c2Rot.y, -c2Rot.z) * carryK;
                // The second weapon's swing starts 0.12 s after the first's; before that ks clamps
                // to 0 and ps is zero.
                float ks = Mathf.Clamp01((Time.time - kickT0 - 0.12f) / 0.38f);
                float ps = ks > 0f && ks < 1f ? Mathf.Sin(ks * Mathf.PI) : 0f;
                if (ps > 0f) {
                    rot2.x += 75f * ps;
                    pos2 += new Vector3(0f, 0.12f, 0.16f) * ps;
                }
                var d1 = sl * qMove;
                shieldHolder.localPosition = pos2 + d1;
                shieldHolder.localRotation = Swing(d1, true, TiltOf(fam)) * Quaternion.Euler(rot2);
            } else if (shieldHolder) {
                // The shield takes half the left hand sway by default and tucks lower and back
                // while running.
                var dsh = sl * qMove * Grip.F("run.tp.shield", 0.5f);
                shieldHolder.localPosition = Grip.V("shield.tp.pos", shieldPos)
                    + new Vector3(-0.02f, -0.06f, -0.05f) * carryK + dsh;
                shieldHolder.localRotation = Quaternion.AngleAxis(-dsh.z * 60f, Vector3.right)
                    * Quaternion.Euler(Grip.V("shield.tp.rot", 0f, -18f, 0f)
                        + new Vector3(8f, -10f, 0f) * carryK);
            }

            // The holder pose is still applied when an arm is invalid; only the IK is skipped.
            if (right == null || !right.Ok || left == null || !left.Ok) return;
            // The sword shield holder is passed so the left hand can hold it; for dual the second
            // weapon is passed instead, and the model only when own is set.
            WeaponGrips.Get(fam, holder.position, model.rotation, axisL, scale,
                fam == "dual" ? null : shieldHolder, pa, 0f, false, own ? model : null,
                fam == "dual" ? shield : null, extLo, extHi,
                out var gR, out var gL);
            GripR = gR.Point; GripROn = gR.On;
            var hint = new Vector3(0.55f, -0.55f, -0.6f);
            // Each arm is solved only when its grip target is active.
            if (gR.On) right.Solve(gR, pa, hint, 1f, fam + ".tp.r", fitR);
            if (gL.On) left.Solve(gL, pa, hint, 1f, fam + ".tp.l", fitL);
        }

        // quanto a arma inclina com o balanço em cada tipo (negativo, a outra)
        static float TiltOf(string fam) {
            // Defaults are -70 for pistol and bomb, 80 for staff and 90 otherwise, overridable by
            // the table.
            return Grip.F(fam + ".tp.tilt",
                fam == "pistol" || fam == "bomb" ? -70f : fam == "staff" ? 80f : 90f);
        }

        // balanço da empunhadura ao andar, espelhado na mão esquerda
        static Quaternion Swing(Vector3 d, bool leftHand, float tilt) {
            // Pitch is forward sway times tilt and roll is sideways sway times 60, mirrored for
            // the left. For d (0.1, 0, 0.05) and tilt 90 that gives 4.5 and 6 degrees.
            return Quaternion.AngleAxis(d.z * tilt, Vector3.right)
                * Quaternion.AngleAxis((leftHand ? -1 : 1) * d.x * 60f, Vector3.forward);
        }

        // a arma quando se corre, conforme o tipo
        static void RunCarry(string fam, out Vector3 pos, out Vector3 rot) {
            // Offsets are scaled by carryK in LateUpdate and can be overridden there by run table
            // entries.
            switch (fam) {
                case "pistol":
                    pos = new Vector3(0.03f, -0.08f, -0.06f); rot = new Vector3(16f, 0f, 0f); break;
                case "bomb":
                    pos = new Vector3(0.02f, -0.08f, -0.08f); rot = new Vector3(0f, 0f, 0f); break;
                case "rifle":
                    pos = new Vector3(0f, -0.05f, 0.02f); rot = new Vector3(-14f, -8f, 0f); break;
                case "bow":
                    pos = new Vector3(-0.04f, -0.1f, -0.1f); rot = new Vector3(12f, 0f, 0f); break;
                case "melee2h":
                    pos = new Vector3(0.02f, -0.11f, 0.04f); rot = new Vector3(12f, 0f, -6f); break;
                case "sword": case "melee1h": case "dual":
                    pos = new Vector3(0.04f, -0.08f, -0.08f); rot = new Vector3(8f, 0f, -4f); break;
                default:
                    pos = new Vector3(0.03f, -0.06f, -0.06f); rot = new Vector3(8f, 0f, 0f); break;
            }
        }
    }
}
