// Stand-in for the Unity engine (UnityEngine): CharacterController (an upright capsule moved by Move, kept on the ground a ray finds); only the members the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Move works in two parts. Sideways: the capsule above the step height (its bottom
    /// raised by stepOffset) is moved in short steps and pushed back out of whatever it runs into,
    /// which also slides it along walls (CollisionFlags.Sides). Up and down: a ray from inside the
    /// capsule finds the ground under its centre; the feet land on it when the move reaches it,
    /// step up onto it when it is at most stepOffset higher, and, when the controller was grounded,
    /// follow it down by up to stepOffset (CollisionFlags.Below, isGrounded). Ground steeper than
    /// slopeLimit that rises ahead blocks the sideways move. A rising move stops under a ceiling
    /// (CollisionFlags.Above). Triggers, the controller itself and colliders under its own
    /// transform are ignored; all layers collide.</summary>
    public partial class CharacterController : Collider
    {
        internal Capsule Shape;
        float ht = 2f, rad = 0.5f;

        public float height { get => ht; set => ht = value; }
        public float radius { get => rad; set => rad = value; }
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        internal override Aabb Refresh()
        {
            Affine m = Affine.Of(transform);
            return Shape.Set(m.Point(center), Vector3.up, ht * PhysGeo.Len(m.Y), rad * Math.Max(PhysGeo.Len(m.X), PhysGeo.Len(m.Z)));
        }

        internal override bool CastRay(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 n) => Shape.Ray(o, d, out t, out n);
        internal override bool CastSphere(Vector3 o, Vector3 d, float r, float max, bool backfaces, out float t) => Shape.Sweep(o, d, r, out t);
        internal override float Distance(Vector3 p, out Vector3 q) => Shape.Distance(p, out q);
        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s) => Shape.SegmentDistance(a, b, out q, out s);

        // The colliders near the current move (Move does not nest, so one list serves all controllers).
        static readonly List<Collider> near = new List<Collider>();

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) { Debug.LogError("CharacterController.Move called on inactive controller"); return CollisionFlags.None; }
            if (motion.magnitude < minMoveDistance) { velocity = Vector3.zero; return CollisionFlags.None; }

            Transform tr = transform;
            Vector3 start = tr.position;
            Refresh();
            float r = Shape.R;
            Vector3 c = (Shape.P0 + Shape.P1) * 0.5f;
            float h = Math.Max(PhysGeo.Len(Shape.P1 - Shape.P0) + 2f * r, 2f * r);
            Vector3 feetOff = c - Vector3.up * (h * 0.5f) - start;
            float step = Math.Clamp(stepOffset, 0f, Math.Max(0f, h - 2f * r));
            // The sideways capsule: from just above the step height to the top.
            Vector3 lowOff = feetOff + Vector3.up * (step + r), highOff = feetOff + Vector3.up * (h - r);
            if (lowOff.y > highOff.y) lowOff = highOff;

            Collect(c, motion, h, step);

            var flags = CollisionFlags.None;
            bool wasGrounded = isGrounded;
            Vector3 pos = start;
            Vector3 side = new Vector3(motion.x, 0f, motion.z);
            float sideLen = side.magnitude;
            if (sideLen > 1e-6f)
            {
                int steps = Math.Clamp((int)Math.Ceiling(sideLen / Math.Max(0.02f, r * 0.5f)), 1, 256);
                Vector3 part = side / steps;
                for (int i = 0; i < steps; i++)
                {
                    pos += part;
                    if (PushOut(ref pos, lowOff, highOff, r, part)) flags |= CollisionFlags.Sides;
                }
            }

            // Up and down at the new place; ground too steep that rises ahead cancels the sideways move.
            bool grounded = Vertical(ref pos, start, motion.y, feetOff, lowOff, highOff, r, step, wasGrounded, ref flags, out Vector3 groundN, out float groundY);
            if (grounded && Vector3.Angle(groundN, Vector3.up) > slopeLimit + 0.01f && groundY > start.y + feetOff.y + 1e-3f && sideLen > 1e-6f)
            {
                pos = start;
                flags |= CollisionFlags.Sides;
                flags &= ~CollisionFlags.Below;
                grounded = Vertical(ref pos, start, motion.y, feetOff, lowOff, highOff, r, step, wasGrounded, ref flags, out _, out _);
            }

            tr.position = pos;
            isGrounded = grounded;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            near.Clear();
            return flags;
        }

        // The colliders that can be touched by this move, with their shapes prepared for the region.
        void Collect(Vector3 c, Vector3 motion, float h, float step)
        {
            near.Clear();
            Aabb region = Aabb.Of(c, c + motion, h * 0.5f + step + 0.5f);
            Transform own = transform;
            foreach (Collider k in Collider.All)
            {
                if (k == this || !k.Live || k.isTrigger || k.transform.IsChildOf(own)) continue;
                Aabb box = k.Refresh();
                if (!box.Overlaps(region)) continue;
                k.Gather(region.Intersect(box));
                near.Add(k);
            }
        }

        // Pushes the sideways capsule out of what it overlaps, sideways only; when there is no
        // sideways way out (inside a shape), the last step is undone.
        bool PushOut(ref Vector3 pos, Vector3 lowOff, Vector3 highOff, float r, Vector3 part)
        {
            bool any = false;
            for (int pass = 0; pass < 4; pass++)
            {
                bool pushed = false;
                foreach (Collider k in near)
                {
                    float dist = k.SegmentDistance(pos + lowOff, pos + highOff, out Vector3 q, out Vector3 s);
                    if (dist >= r) continue;
                    Vector3 away = s - q;
                    away.y = 0f;
                    float l = away.magnitude;
                    if (l <= 1e-6f) { pos -= part; return true; }
                    pos += away / l * (r - dist + 1e-3f);
                    pushed = any = true;
                }
                if (!pushed) break;
            }
            return any;
        }

        bool Vertical(ref Vector3 pos, Vector3 start, float dy, Vector3 feetOff, Vector3 lowOff, Vector3 highOff, float r, float step,
            bool wasGrounded, ref CollisionFlags flags, out Vector3 groundN, out float groundY)
        {
            groundN = Vector3.up; groundY = float.NegativeInfinity;
            float feet = pos.y + feetOff.y;
            if (dy > 0f)
            {
                // Rising: stops under a ceiling above the head.
                Vector3 head = pos + highOff;
                if (Cast(head, Vector3.up, r + dy, out float up, out _))
                {
                    float room = Math.Max(0f, up - r - 1e-3f);
                    if (room < dy) { dy = room; flags |= CollisionFlags.Above; }
                }
                pos.y += dy;
                return false;
            }
            Vector3 from = pos + lowOff;
            float reach = (from.y - feet) + (wasGrounded ? step : 0f) - dy + skinWidth;
            if (Cast(from, Vector3.down, reach, out float t, out Vector3 n))
            {
                float gy = from.y - t;
                if (gy >= feet + dy - (wasGrounded ? step : 0f) - 1e-4f)
                {
                    pos.y = gy - feetOff.y;
                    flags |= CollisionFlags.Below;
                    groundN = n; groundY = gy;
                    return true;
                }
            }
            pos.y += dy;
            return false;
        }

        bool Cast(Vector3 o, Vector3 d, float max, out float best, out Vector3 bestN)
        {
            best = float.PositiveInfinity; bestN = Vector3.up;
            foreach (Collider k in near)
                if (k.CastRay(o, d, max, false, out float t, out Vector3 n) && t <= max && t < best) { best = t; bestN = n; }
            return !float.IsPositiveInfinity(best);
        }
    }
}
