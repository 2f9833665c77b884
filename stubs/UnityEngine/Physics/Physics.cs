// Stand-in for the Unity engine (UnityEngine): Physics queries (rays, line casts, sphere casts, overlaps, checks) against the colliders in the scene, RaycastHit, QueryTriggerInteraction, CollisionFlags; only the members the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public partial struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        /// <summary>
        /// In this stub the transform is always the hit collider's own. Unity returns the transform
        /// of the Rigidbody attached to the collider when there is one, and the collider's
        /// transform only otherwise.
        /// </summary>
        public Transform transform => hitCollider != null ? hitCollider.transform : null;
    }

    /// <summary>Queries read each collider's transform as it is at the time of the query, so
    /// SyncTransforms has nothing left to do. A collider counts when it is enabled, on an active
    /// GameObject, its layer is in the mask (1 &lt;&lt; layer) and, for triggers, the trigger rule lets it.
    /// As in Unity, a ray or sphere that starts inside a solid collider does not hit it.</summary>
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;

        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Nearest(start, d, 0f, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Linecast(Vector3 start, Vector3 end,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>Every collider the ray hits (its nearest hit each), in no particular order, up to results.Length.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            if (results == null || !Direction(direction, maxDistance, out Vector3 d)) return 0;
            var hit = default(RaycastHit);
            var all = Collider.All;
            for (int i = 0; i < all.Count && n < results.Length; i++)
                if (Passes(all[i], layerMask, queryTriggerInteraction) && RayOne(all[i], origin, d, maxDistance, ref hit)) results[n++] = hit;
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, null) > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction, null) > 0;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            results == null ? 0 : Overlap(position, position, radius, layerMask, queryTriggerInteraction, results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            results == null ? 0 : Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, results);

        // ---------------- engine side ----------------

        internal static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c.go == null || (mask & (1 << c.go.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return c.Live;
        }

        static bool Direction(Vector3 direction, float max, out Vector3 d)
        {
            d = PhysGeo.Unit(direction);
            return d != Vector3.zero && max >= 0f && !float.IsNaN(max);
        }

        static bool Nearest(Vector3 o, Vector3 direction, float r, float max, int mask, QueryTriggerInteraction q, out RaycastHit best)
        {
            best = default;
            if (!Direction(direction, max, out Vector3 d)) return false;
            float bt = max;
            bool found = false;
            var hit = default(RaycastHit);
            var all = Collider.All;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (!Passes(c, mask, q)) continue;
                bool ok = r > 0f ? SphereOne(c, o, d, r, bt, ref hit) : RayOne(c, o, d, bt, ref hit);
                if (ok && (!found || hit.distance < best.distance)) { best = hit; bt = hit.distance; found = true; }
            }
            return found;
        }

        static Aabb Region(Vector3 o, Vector3 d, float max, float r, Aabb box) =>
            float.IsInfinity(max) || max > 1e6f ? box : Aabb.Of(o, o + d * max, r + 1e-3f).Intersect(box);

        /// <summary>Ray (unit direction d) against one collider.</summary>
        internal static bool RayOne(Collider c, Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            Aabb box = c.Refresh();
            if (!box.RayHits(o, d, max, 1e-4f)) return false;
            if (c is MeshCollider) c.Gather(Region(o, d, max, 0f, box));
            if (!c.CastRay(o, d, max, queriesHitBackfaces, out float t, out Vector3 n) || t > max) return false;
            hit = new RaycastHit { hitCollider = c, point = o + d * t, normal = n, distance = t };
            return true;
        }

        /// <summary>Sphere of radius r swept along unit direction d against one collider; the hit point is
        /// where the sphere touches the collider, the distance how far its centre travelled.</summary>
        internal static bool SphereOne(Collider c, Vector3 o, Vector3 d, float r, float max, ref RaycastHit hit)
        {
            Aabb box = c.Refresh();
            if (!box.RayHits(o, d, max, r + 1e-4f)) return false;
            c.Gather(Region(o, d, max, r, box));
            if (c.Distance(o, out _) < r) return false;
            if (!c.CastSphere(o, d, r, max, queriesHitBackfaces, out float t) || t > max) return false;
            Vector3 at = o + d * t;
            c.Distance(at, out Vector3 q);
            Vector3 n = PhysGeo.Unit(at - q);
            if (n == Vector3.zero) n = -d;
            hit = new RaycastHit { hitCollider = c, point = q, normal = n, distance = t };
            return true;
        }

        /// <summary>Colliders touching the capsule a-b of radius r (a sphere when a == b); with no
        /// results array, stops at the first.</summary>
        static int Overlap(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q, Collider[] results)
        {
            int n = 0;
            r = Math.Max(0f, r);
            Aabb region = Aabb.Of(a, b, r);
            bool sphere = a.x == b.x && a.y == b.y && a.z == b.z;
            var all = Collider.All;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (!Passes(c, mask, q)) continue;
                Aabb box = c.Refresh();
                if (!box.Overlaps(region)) continue;
                c.Gather(region.Intersect(box));
                float dist = sphere ? c.Distance(a, out _) : c.SegmentDistance(a, b, out _, out _);
                if (dist > r) continue;
                if (results == null) return 1;
                results[n++] = c;
                if (n >= results.Length) break;
            }
            return n;
        }
    }
}
