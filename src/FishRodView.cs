/*
 * Shows a first-person fishing rod attached to the camera, plus a bob and a line out in the world.
 * Other code drives it only through the public state fields: State, timestamps, Flying, Water,
 * Fish01, Progress, Strain and Pull. Show builds one shared instance. Build measures the rod model
 * once to find its axis, grip and tip in local space. Each LateUpdate then poses the shaft from
 * those fields, publishes world-space anchors for other scripts, places the bob and redraws the
 * sagging line. Hide or OnDestroy tears everything down.
 */
using UnityEngine;

namespace Tides
{
    [DefaultExecutionOrder(-40)]
    public sealed class FishRodView : MonoBehaviour
    {
        public enum St { Cast, Wait, Bite, Reel, Lift }

        /// <summary>
        /// The single live rod. Show reuses it and Hide clears it.
        /// </summary>
        public static FishRodView Active;

        public St State;
        public bool Flying;
        public Vector3 Water;
        /// <summary>
        /// Timestamps default to -9 so that, with Time.time at zero or later, each "t - T0" check
        /// starts out past its short window. No cast swing or nibble plays until a caller sets
        /// them.
        /// </summary>
        public float CastT0 = -9f, FlyT0 = -9f, Fly = 1f, NibbleT0 = -9f, BiteT0 = -9f, LiftT0 = -9f;
        public float Fish01 = 0.5f;
        public float Progress, Strain;
        public bool Pull;

        // Anchors the fishing script reads, in world space:
        public Vector3 GripPoint;   // hand position on the shaft
        public Vector3 GripPole;    // unit vector from butt toward tip
        public Vector3 GripPalm;    // unit vector in the palm plane, toward the rod
        public Vector3 Tip;         // line anchor at the rod tip
        public Vector3 LineStart;   // where the first-person line leaves the rod

        public const float Length = 2.05f;
        public const float GripAt = 0.10f;   // fraction from the butt where the hand meets the shaft
        private const float RestElev = 26f, RestYaw = -2.5f;
        private static readonly Vector3 RestGrip = new Vector3(0.25f, -0.31f, 0.52f); // held down and to the right of the lens
        private const int Pts = 18;

        Transform cam;
        GameObject model, bob;
        LineRenderer line;
        Vector3 axisL = Vector3.up, reelL = Vector3.forward, tipL, gripL;
        float scale = 1f, nextSplash;
        Vector3 liftFrom;
        bool liftSet;
        Material lineCalm, lineTense;

        /// <summary>
        /// Falls back to the Water target before the bob has been created.
        /// </summary>
        public Vector3 BobPos => bob ? bob.transform.position : Water;

        // ---------------- life cycle ----------------

        public static FishRodView Show(Camera camera, int tier)
        {
            // An existing rod is returned as is, even when the camera or tier differ.
            if (Active) return Active;
            // Layer 2 is Unity's Ignore Raycast layer. Build later moves every child onto it too.
            var go = new GameObject("Vara de pesca") { layer = 2 };
            go.transform.SetParent(camera.transform, false);
            var v = go.AddComponent<FishRodView>();
            v.Build(camera.transform, tier);
            Active = v;
            return v;
        }

        public static void Hide()
        {
            // Destroy is deferred to the end of the frame, so Active is cleared right away to let
            // Show build a fresh rod at once.
            if (Active) Destroy(Active.gameObject);
            Active = null;
        }

        private void OnDestroy()
        {
            if (Active == this) Active = null;
            // The bob and line are parented to the zone rather than the rod, so they would outlive
            // it unless destroyed here.
            if (bob) Destroy(bob);
            if (line) Destroy(line.gameObject);
        }

        void Build(Transform camT, int tier)
        {
            cam = camT;
            // Tries the tier-specific model first, then the generic one.
            model = Art.Spawn("fish_rod_" + tier, Vector3.zero, Quaternion.identity, transform) ?? Art.Spawn("fish_rod", Vector3.zero, Quaternion.identity, transform);
            float min, max;
            Vector3 cp;
            if (model)
            {
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one;
                Fx.Axes(model, out axisL, out _, out Bounds b);
                var mf = model.GetComponentInChildren<MeshFilter>();
                cp = mf ? model.transform.InverseTransformPoint(mf.transform.position) : b.center;
                // Projects the bounds corners onto the pole axis. A negative axis component can
                // swap the order, hence the Min and Max.
                float lo = Vector3.Dot(b.min, axisL), hi = Vector3.Dot(b.max, axisL);
                min = Mathf.Min(lo, hi); max = Mathf.Max(lo, hi);

                // Reel side = most of the pole lies that way, the way the winding cranks stick out.
                var off = b.center - (cp + axisL * (Vector3.Dot(b.center, axisL) - Vector3.Dot(cp, axisL)));
                if (off.sqrMagnitude > 1e-5f) reelL = off.normalized;
                else reelL = Mathf.Abs(axisL.z) < 0.5f ? Vector3.forward : Vector3.right;
            }
            else
            {
                model = new GameObject("Vara (reserva)");
                model.transform.SetParent(transform, false);
                var wood = Mats.Lit(Color.Lerp(new Color(0.42f, 0.28f, 0.16f), Ui.TierColor[Mathf.Clamp(tier, 1, 4)], 0.25f));
                // Unity's cylinder is 2 units tall, so at height scale 1 and centred at y=1 it
                // spans y 0..2. That matches min 0 and max 2 below.
                Mats.Prim(PrimitiveType.Cylinder, model.transform, new Vector3(0, 1f, 0), new Vector3(0.022f, 1f, 0.022f), wood); // shaft
                Mats.Prim(PrimitiveType.Cylinder, model.transform, new Vector3(0, 0.18f, 0), new Vector3(0.042f, 0.18f, 0.042f), Mats.Lit(new Color(0.25f, 0.17f, 0.10f))); // cork
                Mats.Prim(PrimitiveType.Cylinder, model.transform, new Vector3(0, 0.40f, -0.05f), new Vector3(0.070f, 0.02f, 0.07f), Mats.Lit(new Color(0.55f, 0.55f, 0.58f))); // guide ring
                axisL = Vector3.up; cp = Vector3.zero;
                min = 0f; max = 2f; reelL = -Vector3.forward;
            }
            float axZero = Vector3.Dot(cp, axisL);
            // Tip is the far end of the axis line through the pivot. Grip lies GripAt of the way
            // up from the butt. In the fallback rod that puts the tip at y=2 and the grip at
            // y=0.2.
            tipL = cp + axisL * (max - axZero);
            gripL = cp + axisL * (min + (max - min) * GripAt - axZero);

            // Scales the measured length to Length. The fallback rod gets 2.05/2 = 1.025. The Max
            // keeps a zero-length model from causing a divide by zero.
            scale = Length / Mathf.Max(GripAt, max - min);
            transform.localScale = Vector3.one * scale;

            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
            // Colliders are removed so the rod, which moves with the camera, cannot push against
            // the world.
            foreach (var c in GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void EnsureBobAndLine()
        {
            // The bob and line go under the current zone, keeping their world position, so they
            // stay in the scene rather than moving with the camera.
            var parent = Game.I && Game.I.Zone ? Game.I.Zone.transform : null;
            if (!bob)
            {
                bob = Art.Spawn("fish_bob", Water);
                if (!bob)
                {
                    bob = new GameObject("Boia");
                    Mats.Prim(PrimitiveType.Sphere, bob.transform, Vector3.zero, Vector3.one * 0.17f, Mats.Lit(Color.white));
                    Mats.Prim(PrimitiveType.Sphere, bob.transform, Vector3.up * 0.07f, Vector3.one * 0.12f, Mats.Glow(new Color(0.95f, 0.2f, 0.15f), 1.2f));
                }
                if (parent) bob.transform.SetParent(parent, true);
                foreach (var t in bob.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12; // not interactable
                foreach (var c in bob.GetComponentsInChildren<Collider>(true)) Destroy(c);
            }
            if (!line)
            {
                var go = new GameObject("Linha de pesca") { layer = 12 };
                if (parent) go.transform.SetParent(parent, true);
                line = go.AddComponent<LineRenderer>();
                // Points are written in world space each frame. Pts vertices run from the rod tip
                // to the bob.
                line.positionCount = Pts; line.useWorldSpace = true; line.numCapVertices = 1;
                line.startWidth = 0.007f; line.endWidth = 0.022f;
                line.sharedMaterial = Mats.Unlit(new Color(0.93f, 0.93f, 0.88f));
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
            }
        }

        static float Smooth(float a, float b, float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep easing. For example, t=0.25 becomes 0.15625 and t=0.5 stays 0.5.
            t = t * t * (3f - 2f * t);
            return a + (b - a) * t;
        }

        void LateUpdate()
        {
            // If the camera is gone, the rod removes itself, and OnDestroy cleans up the bob and
            // line.
            if (!cam) { Destroy(gameObject); return; }
            EnsureBobAndLine();
            float t = Time.time;

            // ---- shaft pose: cast swing, then per-state motion ----
            var grip = RestGrip;
            float elev = RestElev, yaw = RestYaw, twist = 0f;

            float tc = t - CastT0;
            // The cast swing lasts 0.95 s and overrides every State. It has three phases: raise to
            // 82° by 0.22 s, snap down to 4° by 0.38 s, then ease back to rest.
            if (tc >= 0f && tc < 0.95f)
            {
                if (tc < 0.22f)
                {
                    float p = tc / 0.22f;
                    elev = Smooth(RestElev, 82f, p);
                    grip += new Vector3(0.02f, 0.07f, -0.10f) * Smooth(0f, 1f, p);
                }
                else if (tc < 0.38f) // forward snap, straight into the shot, ending with a whip against the hand
                {
                    float p = (tc - 0.22f) / 0.16f;
                    // p*p starts slowly and speeds up, so the snap hits hardest at the end.
                    elev = Mathf.Lerp(82f, 4f, p * p);
                    grip += Vector3.Lerp(new Vector3(0.02f, 0.07f, -0.10f), new Vector3(0f, 0.01f, 0.07f), p);
                }
                else
                {
                    float p = (tc - 0.38f) / 0.57f;
                    elev = Smooth(4f, RestElev, p);
                    grip += new Vector3(0f, 0.01f, 0.07f) * (1f - Smooth(0f, 1f, p));
                }
            }
            else switch (State)
            {
                case St.Wait:
                    elev = RestElev + 1.2f * Mathf.Sin(t * 1.1f);           // the hand follows the swell
                    yaw = RestYaw + 0.8f * Mathf.Sin(t * 0.7f);
                    {
                        float n = t - NibbleT0;                            // small dip for a steal
                        // A half-sine dip lasting 0.4 s, peaking at 3.5°, with a 60 rad/s tremor
                        // scaling it by up to ±30%.
                        if (n >= 0f && n < 0.4f) elev -= 3.5f * Mathf.Sin(n / 0.4f * Mathf.PI) * (1f + 0.3f * Mathf.Sin(n * 60f));
                    }
                    break;
                case St.Bite:
                    elev = 17f - 3f * Mathf.Abs(Mathf.Sin(t * 26f));       // rod throbs with the heartbeat
                    grip += new Vector3(0f, -0.02f, 0.03f);
                    break;
                case St.Reel:
                {
                    // Shake amplitude grows with the square of Strain: 0.5° at no strain, 3.7° at
                    // full strain.
                    float load = 0.5f + 3.2f * Strain * Strain;
                    elev = 35f + (Pull ? 5f : 0f) + load * Mathf.Sin(t * 31f) - 6f * Strain;
                    // RestElev (26) acts as the yaw gain here, so Fish01 of 0 or 1 swings the rod
                    // 13° either side of rest.
                    yaw = RestYaw + (Fish01 - 0.5f) * RestElev + load * 0.6f * Mathf.Sin(t * 23f + 1.3f);
                    twist = (Fish01 - 0.5f) * (-14f);
                    grip += new Vector3(0f, Pull ? 0.04f : 0f, Pull ? -0.05f : 0f);
                } break;
                case St.Lift:
                {
                    float p = (t - LiftT0) / 0.5f;
                    elev = Smooth(38f, 60f, p);
                    grip += new Vector3(0f, 0.05f, -0.06f) * Smooth(0f, 1f, p);
                } break;
            }

            // A negative pitch raises the tip, since a positive X rotation tilts forward downward.
            var shaft = Quaternion.Euler(-elev, yaw, twist);
            Vector3 sF = shaft * Vector3.forward, sU = shaft * Vector3.up;
            var rot = Fx.Align(axisL, -reelL, sF, sU); // pole points where the shaft points
            transform.localRotation = rot;
            // Offsets the transform so the scaled, rotated grip point lands exactly on the grip
            // position in camera space.
            transform.localPosition = grip - rot * (gripL * scale);

            // ---- world-space anchors ----
            Tip = transform.TransformPoint(tipL);
            GripPoint = transform.TransformPoint(gripL);
            GripPole = transform.TransformDirection(axisL).normalized;
            GripPalm = (-cam.right - 0.25f * cam.up).normalized; // toward the camera's left, a touch down
            // A flat vector from the water target to the camera. Within 1 cm it falls back to the
            // camera's backward direction.
            var away = cam.position - Water; away.y = 0;
            float dist = away.magnitude;
            var toRod = dist > 0.01f ? away / dist : -cam.forward;
            var side = Vector3.Cross(Vector3.up, toRod);

            Vector3 bobTarget; float sag;
            // Before the line is out, the bob hangs 0.45 m below the tip with no sag.
            if (State == St.Cast || !Flying)
            {
                bobTarget = Tip + Vector3.down * 0.45f + cam.forward * 0.05f;
                sag = 0f;
            }
            else if (State == St.Lift)
            {
                // The bob's position is captured on the first Lift frame and cleared again
                // whenever State leaves Lift.
                if (!liftSet) { liftFrom = bob.transform.position; liftSet = true; }
                float p = Mathf.Clamp01((t - LiftT0) / 0.6f);
                bobTarget = Vector3.Lerp(liftFrom, Tip + Vector3.down * 0.7f, p * p)
                            + Vector3.up * Mathf.Sin(p * Mathf.PI) * 0.8f;
                sag = 0f;
            }
            else if (t - FlyT0 < Fly)
            {
                float p = Mathf.Clamp01((t - FlyT0) / Fly);
                // The bob flies in an arc that peaks 2.2 m above the straight path at mid-flight.
                bobTarget = Vector3.Lerp(Tip, Water, p) + Vector3.up * Mathf.Sin(p * Mathf.PI) * 2.2f;
                sag = 0.12f;
            }
            else if (State == St.Bite)
            {
                bobTarget = Water + Vector3.down * (0.18f + 0.05f * Mathf.Sin(t * 30f));
                sag = 0.015f * dist;
            }
            else if (State == St.Reel)
            {
                // For example, at dist 10 and Progress 0.5 the bob is drawn min(4.5, 4) × 0.5 = 2
                // m toward the rod.
                float stretch = Mathf.Min(dist * 0.45f, 4f) * Progress; // 0 the instant the fish slams in
                bobTarget = Water + toRod * stretch + side * ((Fish01 - 0.5f) * 3.2f) + Vector3.down * (0.22f + 0.05f * Mathf.Sin(t * 9f));
                sag = 0.018f * dist * (1f - Strain);
                if (t >= nextSplash)
                {
                    // Splash intervals shrink as strain rises: 0.42–0.84 s at Strain 0 and
                    // 0.245–0.49 s at Strain 1.
                    nextSplash = t + Random.Range(0.35f, 0.70f) * (1.2f - 0.5f * Strain);
                    Fx.Ring(new Vector3(bobTarget.x, Water.y, bobTarget.z),
                            new Color(0.9f, 0.97f, 1f), 0.5f + 0.6f * Strain, 0.35f);
                }
            }
            else // floating on the water, dipping briefly on a nibble
            {
                float n = t - NibbleT0;
                float steal = n >= 0f && n < 0.35f ? 0.08f * Mathf.Sin(n / 0.35f * Mathf.PI) : 0f;
                bobTarget = Water + Vector3.up * (0.03f * Mathf.Sin(t * 2.2f) - steal);
                // Sag drops by 40% while a nibble pulls the bob down, so the line looks tighter.
                sag = 0.032f * dist * (steal > 0f ? 0.6f : 1f);
            }

            bob.transform.position = bobTarget;
            if (State != St.Lift) liftSet = false;

            // The line runs from the rod tip to just above the bob, sagging in the middle
            // and shaking sideways under strain while reeling.
            var a = Tip;
            var z = bobTarget + Vector3.up * 0.06f;
            float shake = State == St.Reel ? 0.025f * Strain : 0f;
            for (int i = 0; i < Pts; i++)
            {
                float q = i / (float)(Pts - 1);
                // A parabola that is 0 at both ends and 1 at the midpoint. The line therefore
                // stays pinned to the tip and the bob while sagging and shaking most in the
                // middle.
                float bend = 4f * q * (1f - q);
                var pt = Vector3.Lerp(a, z, q) + Vector3.down * (sag * bend);
                if (shake > 0f) pt += side * (shake * bend * Mathf.Sin(t * 47f + q * 9f));
                line.SetPosition(i, pt);
            }
            LineStart = a;

            // Both colours are created lazily, once per rod.
            if (!lineCalm) { lineCalm = Mats.Unlit(new Color(0.93f, 0.93f, 0.88f)); lineTense = Mats.Unlit(new Color(1f, 0.55f, 0.45f)); }
            var wanted = Strain > 0.65f && State == St.Reel ? lineTense : lineCalm;
            // Reassigns the material only when the colour choice changes.
            if (line.sharedMaterial != wanted) line.sharedMaterial = wanted;
        }
    }
}
