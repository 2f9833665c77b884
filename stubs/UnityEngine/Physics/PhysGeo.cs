// Stand-in for the Unity engine (UnityEngine): geometry behind the physics queries (rays, sphere sweeps, closest points); internal.
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned box as min/max corners, for broad-phase tests.</summary>
    internal partial struct Aabb
    {
        public Vector3 Lo, Hi;
        public Aabb(Vector3 lo, Vector3 hi) { Lo = lo; Hi = hi; }

        public static Aabb Around(Vector3 c, float r) => new Aabb(c - new Vector3(r, r, r), c + new Vector3(r, r, r));

        public static Aabb Of(Vector3 a, Vector3 b, float r)
        {
            var lo = new Vector3(Math.Min(a.x, b.x) - r, Math.Min(a.y, b.y) - r, Math.Min(a.z, b.z) - r);
            var hi = new Vector3(Math.Max(a.x, b.x) + r, Math.Max(a.y, b.y) + r, Math.Max(a.z, b.z) + r);
            return new Aabb(lo, hi);
        }

        public void Add(Vector3 p)
        {
            Lo = new Vector3(Math.Min(Lo.x, p.x), Math.Min(Lo.y, p.y), Math.Min(Lo.z, p.z));
            Hi = new Vector3(Math.Max(Hi.x, p.x), Math.Max(Hi.y, p.y), Math.Max(Hi.z, p.z));
        }

        public bool Overlaps(Aabb o) =>
            Lo.x <= o.Hi.x && Hi.x >= o.Lo.x && Lo.y <= o.Hi.y && Hi.y >= o.Lo.y && Lo.z <= o.Hi.z && Hi.z >= o.Lo.z;

        public Aabb Intersect(Aabb o) => new Aabb(
            new Vector3(Math.Max(Lo.x, o.Lo.x), Math.Max(Lo.y, o.Lo.y), Math.Max(Lo.z, o.Lo.z)),
            new Vector3(Math.Min(Hi.x, o.Hi.x), Math.Min(Hi.y, o.Hi.y), Math.Min(Hi.z, o.Hi.z)));

        /// <summary>Does the ray o + d*t, 0 &lt;= t &lt;= max, pass through the box grown by r?</summary>
        public bool RayHits(Vector3 o, Vector3 d, float max, float r)
        {
            if (Lo.x > Hi.x || Lo.y > Hi.y || Lo.z > Hi.z) return false;
            float t0 = 0f, t1 = max;
            for (int i = 0; i < 3; i++)
            {
                float lo = PhysGeo.C(Lo, i) - r, hi = PhysGeo.C(Hi, i) + r, oi = PhysGeo.C(o, i), di = PhysGeo.C(d, i);
                if (Math.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return false; continue; }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) { float s = a; a = b; b = s; }
                if (a > t0) t0 = a;
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return true;
        }

        public Bounds ToBounds() => new Bounds((Lo + Hi) * 0.5f, Hi - Lo);
    }

    internal static partial class PhysGeo
    {
        public static float C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Len(Vector3 v) => (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static Vector3 Unit(Vector3 v) { float l = Len(v); return l > 1e-20f ? v / l : Vector3.zero; }
        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// <summary>Closest point of segment ab to p.</summary>
        public static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Dot(ab, ab);
            if (l < 1e-20f) return a;
            return a + ab * Clamp01(Dot(p - a, ab) / l);
        }

        /// <summary>Closest points of segments p1q1 and p2q2; returns their distance.</summary>
        public static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
            float s, t;
            if (a <= 1e-20f && e <= 1e-20f) { s = 0f; t = 0f; }
            else if (a <= 1e-20f) { s = 0f; t = Clamp01(f / e); }
            else
            {
                float c = Dot(d1, r);
                if (e <= 1e-20f) { t = 0f; s = Clamp01(-c / a); }
                else
                {
                    float b = Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-9f * a * e ? Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return Len(c1 - c2);
        }

        /// <summary>Closest point of triangle abc to p.</summary>
        public static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Dot(ab, ap), d2 = Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Dot(ab, bp), d4 = Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Dot(ab, cp), d6 = Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float sum = va + vb + vc;
            if (Math.Abs(sum) < 1e-30f)
            {
                // Degenerate triangle: the nearest of its edges.
                Vector3 e1 = OnSegment(p, a, b), e2 = OnSegment(p, b, c), e3 = OnSegment(p, c, a);
                float l1 = Len(p - e1), l2 = Len(p - e2), l3 = Len(p - e3);
                return l1 <= l2 && l1 <= l3 ? e1 : l2 <= l3 ? e2 : e3;
            }
            return a + ab * (vb / sum) + ac * (vc / sum);
        }

        /// <summary>Ray against triangle abc. Front faces are those whose corners run clockwise seen
        /// from the ray (normal = Cross(b - a, c - a) against the ray). n faces the ray.</summary>
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool twoSided, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 pv = Cross(d, e2);
            float det = Dot(e1, pv);
            if (twoSided ? Math.Abs(det) < 1e-30f : det <= 1e-30f) return false;
            float inv = 1f / det;
            Vector3 tv = o - a;
            float u = Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Cross(tv, e1);
            float v = Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Dot(e2, qv) * inv;
            if (t < 0f) return false;
            n = Unit(Cross(e1, e2));
            if (det < 0f) n = -n;
            return true;
        }

        /// <summary>Does segment pq cross triangle abc (either side)?</summary>
        public static bool SegmentCrossesTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 d = q - p;
            float len = Len(d);
            if (len < 1e-12f) return false;
            return RayTriangle(p, d / len, a, b, c, true, out float t, out _) && t <= len;
        }

        /// <summary>Distance of segment pq to triangle abc, with the closest point on the triangle.</summary>
        public static float SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onTri, out Vector3 onSeg)
        {
            Vector3 d = q - p;
            float len = Len(d);
            if (len > 1e-12f && RayTriangle(p, d / len, a, b, c, true, out float t, out _) && t <= len)
            {
                onSeg = p + d / len * t; onTri = onSeg;
                return 0f;
            }
            onTri = OnTriangle(p, a, b, c); onSeg = p;
            float best = Len(p - onTri);
            Vector3 x = OnTriangle(q, a, b, c);
            float l = Len(q - x);
            if (l < best) { best = l; onTri = x; onSeg = q; }
            for (int k = 0; k < 3; k++)
            {
                Vector3 e0 = k == 0 ? a : k == 1 ? b : c, e1 = k == 0 ? b : k == 1 ? c : a;
                l = SegSeg(p, q, e0, e1, out Vector3 s1, out Vector3 s2);
                if (l < best) { best = l; onSeg = s1; onTri = s2; }
            }
            return best;
        }

        /// <summary>Ray entering a sphere from outside; false when the origin is inside or it misses.</summary>
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Dot(oc, d), cc = Dot(oc, oc) - r * r;
            if (cc < 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>Ray entering the capsule around segment p0p1 from outside; n is the surface normal.</summary>
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p0, Vector3 p1, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            Vector3 axis = p1 - p0;
            float L = Len(axis);
            bool found = false;
            if (L > 1e-12f)
            {
                Vector3 u = axis / L, op = o - p0;
                Vector3 dp = d - u * Dot(d, u), opp = op - u * Dot(op, u);
                float A = Dot(dp, dp), B = 2f * Dot(opp, dp), Cc = Dot(opp, opp) - r * r;
                if (A > 1e-20f && Cc >= 0f)
                {
                    float disc = B * B - 4f * A * Cc;
                    if (disc >= 0f)
                    {
                        float tc = (-B - (float)Math.Sqrt(disc)) / (2f * A);
                        float y = Dot(op + d * tc, u);
                        if (tc >= 0f && y >= 0f && y <= L)
                        {
                            t = tc; found = true;
                            n = Unit(opp + dp * tc);
                        }
                    }
                }
            }
            if (RaySphere(o, d, p0, r, out float ts) && ts < t) { t = ts; n = Unit(o + d * ts - p0); found = true; }
            if (L > 1e-12f && RaySphere(o, d, p1, r, out ts) && ts < t) { t = ts; n = Unit(o + d * ts - p1); found = true; }
            return found;
        }

        /// <summary>Ray entering an oriented box (centre c, unit axes a0..a2, half sizes h) from outside.</summary>
        public static bool RayBox(Vector3 o, Vector3 d, Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 rel = o - c;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = i == 0 ? a0 : i == 1 ? a1 : a2;
                float hi = C(h, i), lo = Dot(rel, ax), ld = Dot(d, ax);
                if (Math.Abs(ld) < 1e-12f) { if (lo < -hi || lo > hi) return false; continue; }
                float t1 = (-hi - lo) / ld, t2 = (hi - lo) / ld, s = -1f;
                if (t1 > t2) { float sw = t1; t1 = t2; t2 = sw; s = 1f; }
                if (t1 > tmin) { tmin = t1; n = ax * s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // Unity reports nothing for a ray that starts inside the box.
            if (float.IsNegativeInfinity(tmin) || tmin < 0f) return false;
            t = tmin;
            return true;
        }

        /// <summary>Closest point of an oriented box (solid) to p.</summary>
        public static Vector3 OnBox(Vector3 p, Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h)
        {
            Vector3 rel = p - c;
            float x = Math.Clamp(Dot(rel, a0), -h.x, h.x), y = Math.Clamp(Dot(rel, a1), -h.y, h.y), z = Math.Clamp(Dot(rel, a2), -h.z, h.z);
            return c + a0 * x + a1 * y + a2 * z;
        }

        /// <summary>A sphere of radius r moving from o along d against an oriented box: the box grown by r
        /// is the union of three boxes grown along one axis each and the twelve edge capsules.</summary>
        public static bool SweepBox(Vector3 o, Vector3 d, float r, Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h, out float t)
        {
            t = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < 3; i++)
            {
                Vector3 g = new Vector3(h.x + (i == 0 ? r : 0f), h.y + (i == 1 ? r : 0f), h.z + (i == 2 ? r : 0f));
                if (RayBox(o, d, c, a0, a1, a2, g, out float tb, out _) && tb < t) { t = tb; found = true; }
            }
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = i == 0 ? a0 : i == 1 ? a1 : a2, bx = i == 0 ? a1 : a0, cx = i == 2 ? a1 : a2;
                float ha = C(h, i), hb = C(h, i == 0 ? 1 : 0), hc = C(h, i == 2 ? 1 : 2);
                for (int k = 0; k < 4; k++)
                {
                    Vector3 m = c + bx * ((k & 1) == 0 ? -hb : hb) + cx * ((k & 2) == 0 ? -hc : hc);
                    if (RayCapsule(o, d, m - ax * ha, m + ax * ha, r, out float te, out _) && te < t) { t = te; found = true; }
                }
            }
            return found;
        }

        /// <summary>A sphere of radius r moving from o along d against triangle abc (its face grown by r,
        /// then its edge capsules). One-sided unless twoSided.</summary>
        public static bool SweepTriangle(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, bool twoSided, out float t)
        {
            t = float.PositiveInfinity;
            Vector3 n = Unit(Cross(b - a, c - a));
            float dn = Dot(d, n);
            if (!twoSided && dn >= 0f) return false;
            bool found = false;
            float s = Dot(o - a, n);
            if (Math.Abs(dn) > 1e-12f && ((dn < 0f && s >= r) || (dn > 0f && s <= -r)))
            {
                float tp = (Math.Abs(s) - r) / Math.Abs(dn);
                Vector3 q = o + d * tp - n * (dn < 0f ? r : -r);
                if (InTriangle(q, a, b, c, n)) { t = tp; found = true; }
            }
            for (int k = 0; k < 3; k++)
            {
                Vector3 e0 = k == 0 ? a : k == 1 ? b : c, e1 = k == 0 ? b : k == 1 ? c : a;
                if (RayCapsule(o, d, e0, e1, r, out float te, out _) && te < t) { t = te; found = true; }
            }
            return found;
        }

        static bool InTriangle(Vector3 q, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            return Dot(Cross(b - a, q - a), n) >= 0f && Dot(Cross(c - b, q - b), n) >= 0f && Dot(Cross(a - c, q - c), n) >= 0f;
        }
    }
}
