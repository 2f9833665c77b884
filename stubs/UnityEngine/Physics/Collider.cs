// Stand-in for the Unity engine (UnityEngine): Collider and its shapes (box, sphere, capsule, mesh, terrain) in world space for the queries; only the members the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A collider is in the scene from AddComponent (or Instantiate) until it is destroyed.
    /// Each query first calls Refresh (world shape from the transform as it is now, and the world
    /// box), then Gather for the region it looks at (triangle shapes), then the shape tests.</summary>
    public abstract partial class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// The box comes from the transform as it is now, even when the collider is disabled or its
        /// GameObject is inactive; Unity returns an empty bounding box in those cases.
        /// </summary>
        public Bounds bounds => Refresh().ToBounds();

        internal override void OnAttached() { base.OnAttached(); All.Add(this); }
        internal override void OnDetached() { All.Remove(this); base.OnDetached(); }
        internal override void OnCloned() { base.OnCloned(); Tris = new List<Vector3>(); }

        /// <summary>In the scene and taking part in queries: enabled, alive, on an active GameObject.</summary>
        internal bool Live => enabled && !IsDestroyed && go != null && go.activeInHierarchy;

        /// <summary>This collider alone, whatever its layer or trigger flag.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live) return false;
            Vector3 d = PhysGeo.Unit(ray.direction);
            if (d == Vector3.zero) return false;
            return Physics.RayOne(this, ray.origin, d, maxDistance, ref hitInfo);
        }

        internal abstract Aabb Refresh();
        internal virtual void Gather(Aabb region) { }
        internal abstract bool CastRay(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 n);
        internal abstract bool CastSphere(Vector3 o, Vector3 d, float r, float max, bool backfaces, out float t);
        /// <summary>Distance from p (0 inside a solid shape), with the nearest point of the shape; +inf when nothing is there.</summary>
        internal abstract float Distance(Vector3 p, out Vector3 q);
        /// <summary>Distance from segment ab, with the nearest points on the shape and on the segment.</summary>
        internal abstract float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s);

        // ---- triangle shapes (mesh, terrain): world triangles of the gathered region, 3 corners each ----
        internal List<Vector3> Tris = new List<Vector3>();

        internal bool TriRay(Vector3 o, Vector3 d, bool twoSided, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            for (int i = 0; i + 2 < Tris.Count; i += 3)
                if (PhysGeo.RayTriangle(o, d, Tris[i], Tris[i + 1], Tris[i + 2], twoSided, out float ti, out Vector3 ni) && ti < t) { t = ti; n = ni; }
            return !float.IsPositiveInfinity(t);
        }

        internal bool TriSweep(Vector3 o, Vector3 d, float r, bool twoSided, out float t)
        {
            t = float.PositiveInfinity;
            for (int i = 0; i + 2 < Tris.Count; i += 3)
                if (PhysGeo.SweepTriangle(o, d, r, Tris[i], Tris[i + 1], Tris[i + 2], twoSided, out float ti) && ti < t) t = ti;
            return !float.IsPositiveInfinity(t);
        }

        internal float TriDistance(Vector3 p, out Vector3 q)
        {
            float best = float.PositiveInfinity; q = p;
            for (int i = 0; i + 2 < Tris.Count; i += 3)
            {
                Vector3 c = PhysGeo.OnTriangle(p, Tris[i], Tris[i + 1], Tris[i + 2]);
                float l = PhysGeo.Len(p - c);
                if (l < best) { best = l; q = c; }
            }
            return best;
        }

        internal float TriSegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s)
        {
            float best = float.PositiveInfinity; q = a; s = a;
            for (int i = 0; i + 2 < Tris.Count && best > 0f; i += 3)
            {
                float l = PhysGeo.SegmentTriangle(a, b, Tris[i], Tris[i + 1], Tris[i + 2], out Vector3 qi, out Vector3 si);
                if (l < best) { best = l; q = qi; s = si; }
            }
            return best;
        }

        /// <summary>Distance from segment ab to a convex solid, from its point distance (convex along the segment).</summary>
        internal float ConvexSegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s)
        {
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = Distance(a + (b - a) * x1, out _), f2 = Distance(a + (b - a) * x2, out _);
            for (int i = 0; i < 40 && hi - lo > 1e-5f; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = Distance(a + (b - a) * x1, out _); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = Distance(a + (b - a) * x2, out _); }
            }
            float best = float.PositiveInfinity; s = a; q = a;
            foreach (float t in new[] { 0f, 1f, (lo + hi) * 0.5f })
            {
                Vector3 p = a + (b - a) * t;
                float l = Distance(p, out Vector3 qq);
                if (l < best) { best = l; s = p; q = qq; }
            }
            return best;
        }

    }

    /// <summary>A transform's local-to-world map as origin and scaled axes, composed in one walk up
    /// the parents from their local position, rotation and scale.</summary>
    internal partial struct Affine
    {
        public Vector3 O, X, Y, Z;

        public static Affine Of(Transform t)
        {
            Affine a = Local(t);
            for (Transform p = t.parent; p != null; p = p.parent) a = Local(p).Then(a);
            return a;
        }

        static Affine Local(Transform t)
        {
            Vector3 p = t.localPosition, s = t.localScale;
            Quaternion q = t.localRotation;
            float x = q.x, y = q.y, z = q.z, w = q.w;
            float xx = x * x, yy = y * y, zz = z * z, xy = x * y, xz = x * z, yz = y * z, wx = w * x, wy = w * y, wz = w * z;
            return new Affine
            {
                O = p,
                X = new Vector3((1f - 2f * (yy + zz)) * s.x, 2f * (xy + wz) * s.x, 2f * (xz - wy) * s.x),
                Y = new Vector3(2f * (xy - wz) * s.y, (1f - 2f * (xx + zz)) * s.y, 2f * (yz + wx) * s.y),
                Z = new Vector3(2f * (xz + wy) * s.z, 2f * (yz - wx) * s.z, (1f - 2f * (xx + yy)) * s.z),
            };
        }

        /// <summary>This map applied after a (a's result seen in this map's parent space).</summary>
        Affine Then(Affine a) => new Affine { O = Point(a.O), X = Vector(a.X), Y = Vector(a.Y), Z = Vector(a.Z) };

        public Vector3 Point(Vector3 p) => new Vector3(
            O.x + X.x * p.x + Y.x * p.y + Z.x * p.z, O.y + X.y * p.x + Y.y * p.y + Z.y * p.z, O.z + X.z * p.x + Y.z * p.y + Z.z * p.z);
        public Vector3 Vector(Vector3 p) => new Vector3(
            X.x * p.x + Y.x * p.y + Z.x * p.z, X.y * p.x + Y.y * p.y + Z.y * p.z, X.z * p.x + Y.z * p.y + Z.z * p.z);
    }

    public partial class BoxCollider : Collider
    {
        Vector3 c, s = Vector3.one;
        public Vector3 center { get => c; set => c = value; }
        public Vector3 size { get => s; set => s = value; }

        Vector3 wc, a0, a1, a2, h;

        internal override Aabb Refresh()
        {
            Affine m = Affine.Of(transform);
            wc = m.Point(c);
            Vector3 x = m.X, y = m.Y, z = m.Z;
            float lx = PhysGeo.Len(x), ly = PhysGeo.Len(y), lz = PhysGeo.Len(z);
            a0 = lx > 0f ? x / lx : Vector3.right; a1 = ly > 0f ? y / ly : Vector3.up; a2 = lz > 0f ? z / lz : Vector3.forward;
            h = new Vector3(Math.Abs(s.x * lx), Math.Abs(s.y * ly), Math.Abs(s.z * lz)) * 0.5f;
            Vector3 e = new Vector3(
                Math.Abs(a0.x) * h.x + Math.Abs(a1.x) * h.y + Math.Abs(a2.x) * h.z,
                Math.Abs(a0.y) * h.x + Math.Abs(a1.y) * h.y + Math.Abs(a2.y) * h.z,
                Math.Abs(a0.z) * h.x + Math.Abs(a1.z) * h.y + Math.Abs(a2.z) * h.z);
            return new Aabb(wc - e, wc + e);
        }

        internal override bool CastRay(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 n) =>
            PhysGeo.RayBox(o, d, wc, a0, a1, a2, h, out t, out n);
        internal override bool CastSphere(Vector3 o, Vector3 d, float r, float max, bool backfaces, out float t) =>
            PhysGeo.SweepBox(o, d, r, wc, a0, a1, a2, h, out t);
        internal override float Distance(Vector3 p, out Vector3 q)
        {
            q = PhysGeo.OnBox(p, wc, a0, a1, a2, h);
            return PhysGeo.Len(p - q);
        }
        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s) =>
            ConvexSegmentDistance(a, b, out q, out s);
    }

    public partial class SphereCollider : Collider
    {
        Vector3 c;
        float r = 0.5f;
        public Vector3 center { get => c; set => c = value; }
        public float radius { get => r; set => r = value; }

        Vector3 wc;
        float wr;

        internal override Aabb Refresh()
        {
            Affine m = Affine.Of(transform);
            wc = m.Point(c);
            Vector3 x = m.X, y = m.Y, z = m.Z;
            wr = Math.Abs(r) * Math.Max(PhysGeo.Len(x), Math.Max(PhysGeo.Len(y), PhysGeo.Len(z)));
            return Aabb.Around(wc, wr);
        }

        internal override bool CastRay(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 n)
        {
            n = Vector3.zero;
            if (!PhysGeo.RaySphere(o, d, wc, wr, out t)) return false;
            n = PhysGeo.Unit(o + d * t - wc);
            return true;
        }
        internal override bool CastSphere(Vector3 o, Vector3 d, float r, float max, bool backfaces, out float t) =>
            PhysGeo.RaySphere(o, d, wc, wr + r, out t);
        internal override float Distance(Vector3 p, out Vector3 q)
        {
            Vector3 v = p - wc;
            float l = PhysGeo.Len(v);
            if (l <= wr) { q = p; return 0f; }
            q = wc + v / l * wr;
            return l - wr;
        }
        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s)
        {
            s = PhysGeo.OnSegment(wc, a, b);
            return Distance(s, out q);
        }
    }

    /// <summary>Capsule shape shared by CapsuleCollider and CharacterController: the segment P0-P1 grown by R.</summary>
    internal partial struct Capsule
    {
        public Vector3 P0, P1;
        public float R;

        public Aabb Set(Vector3 wc, Vector3 axis, float height, float radius)
        {
            R = Math.Abs(radius);
            float half = Math.Max(0f, Math.Abs(height) * 0.5f - R);
            P0 = wc - axis * half; P1 = wc + axis * half;
            return Aabb.Of(P0, P1, R);
        }

        public bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n) => PhysGeo.RayCapsule(o, d, P0, P1, R, out t, out n);
        public bool Sweep(Vector3 o, Vector3 d, float r, out float t) => PhysGeo.RayCapsule(o, d, P0, P1, R + r, out t, out _);
        public float Distance(Vector3 p, out Vector3 q)
        {
            Vector3 s = PhysGeo.OnSegment(p, P0, P1), v = p - s;
            float l = PhysGeo.Len(v);
            if (l <= R) { q = p; return 0f; }
            q = s + v / l * R;
            return l - R;
        }
        public float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s)
        {
            PhysGeo.SegSeg(a, b, P0, P1, out s, out _);
            return Distance(s, out q);
        }
    }

    public partial class CapsuleCollider : Collider
    {
        internal Capsule Shape;
        Vector3 c;
        float r = 0.5f, ht = 2f;
        int dir = 1;
        public Vector3 center { get => c; set => c = value; }
        public float radius { get => r; set => r = value; }
        public float height { get => ht; set => ht = value; }
        public int direction { get => dir; set => dir = value; }

        internal override Aabb Refresh()
        {
            Affine m = Affine.Of(transform);
            Vector3 x = m.X, y = m.Y, z = m.Z;
            Vector3 axis = dir == 0 ? x : dir == 2 ? z : y;
            float la = PhysGeo.Len(axis);
            float radial = dir == 0 ? Math.Max(PhysGeo.Len(y), PhysGeo.Len(z))
                         : dir == 2 ? Math.Max(PhysGeo.Len(x), PhysGeo.Len(y))
                         : Math.Max(PhysGeo.Len(x), PhysGeo.Len(z));
            return Shape.Set(m.Point(c), la > 0f ? axis / la : Vector3.up, ht * la, r * radial);
        }

        internal override bool CastRay(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 n) => Shape.Ray(o, d, out t, out n);
        internal override bool CastSphere(Vector3 o, Vector3 d, float r, float max, bool backfaces, out float t) => Shape.Sweep(o, d, r, out t);
        internal override float Distance(Vector3 p, out Vector3 q) => Shape.Distance(p, out q);
        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s) => Shape.SegmentDistance(a, b, out q, out s);
    }

    public partial class MeshCollider : Collider
    {
        Mesh mesh;
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
        /// <summary>
        /// Stored but never read in this stub: the mesh is always tested as its triangle surface,
        /// with nothing solid inside, whereas Unity treats a convex MeshCollider as the solid
        /// convex hull of its mesh.
        /// </summary>
        public bool convex { get; set; }

        Affine m;
        Vector3[] world = new Vector3[0];

        internal override void OnCloned() { base.OnCloned(); world = new Vector3[0]; }

        internal override Aabb Refresh()
        {
            m = Affine.Of(transform);
            if (!Alive(mesh) || mesh.verts.Length == 0) return new Aabb(Vector3.one * float.PositiveInfinity, Vector3.one * float.NegativeInfinity);
            Aabb local = mesh.LocalBox();
            Aabb w = new Aabb(m.Point(local.Lo), m.Point(local.Lo));
            for (int i = 1; i < 8; i++)
                w.Add(m.Point(new Vector3((i & 1) != 0 ? local.Hi.x : local.Lo.x, (i & 2) != 0 ? local.Hi.y : local.Lo.y, (i & 4) != 0 ? local.Hi.z : local.Lo.z)));
            return w;
        }

        internal override void Gather(Aabb region)
        {
            Tris.Clear();
            if (!Alive(mesh)) return;
            // Vertices and triangles are read from the mesh again on every query, so edits to the
            // mesh take effect at once; Unity bakes the mesh when sharedMesh is assigned and keeps
            // using that shape until the property is set again.
            Vector3[] v = mesh.verts;
            if (world.Length != v.Length) world = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) world[i] = m.Point(v[i]);
            foreach (int[] sub in mesh.subs)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int ia = sub[i], ib = sub[i + 1], ic = sub[i + 2];
                    if ((uint)ia >= (uint)world.Length || (uint)ib >= (uint)world.Length || (uint)ic >= (uint)world.Length) continue;
                    Vector3 a = world[ia], b = world[ib], c = world[ic];
                    Aabb t = new Aabb(a, a); t.Add(b); t.Add(c);
                    if (!t.Overlaps(region)) continue;
                    Tris.Add(a); Tris.Add(b); Tris.Add(c);
                }
        }

        internal override bool CastRay(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 n) =>
            TriRay(o, d, backfaces, out t, out n);
        internal override bool CastSphere(Vector3 o, Vector3 d, float r, float max, bool backfaces, out float t) =>
            TriSweep(o, d, r, backfaces, out t);
        internal override float Distance(Vector3 p, out Vector3 q) => TriDistance(p, out q);
        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s) =>
            TriSegmentDistance(a, b, out q, out s);
    }

    /// <summary>The terrain's heightmap as a surface of two triangles per cell (diagonal from the
    /// cell's low corner to its high corner), solid below; it stands at the transform's position.</summary>
    public partial class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        Vector3 pos;

        bool Ready => Alive(terrainData) && terrainData.res >= 2;

        internal override Aabb Refresh()
        {
            pos = transform.position;
            if (!Ready) return new Aabb(Vector3.one * float.PositiveInfinity, Vector3.one * float.NegativeInfinity);
            Vector3 sz = terrainData.size;
            return new Aabb(pos + new Vector3(0f, terrainData.minH * sz.y, 0f), pos + new Vector3(sz.x, terrainData.maxH * sz.y, sz.z));
        }

        Vector3 Corner(int ix, int iz)
        {
            TerrainData td = terrainData;
            Vector3 sz = td.size;
            int n = td.res - 1;
            return new Vector3(pos.x + sz.x * ix / n, pos.y + td.heights[iz, ix] * sz.y, pos.z + sz.z * iz / n);
        }

        void Cell(int ix, int iz, List<Vector3> into)
        {
            Vector3 p00 = Corner(ix, iz), p10 = Corner(ix + 1, iz), p01 = Corner(ix, iz + 1), p11 = Corner(ix + 1, iz + 1);
            into.Add(p00); into.Add(p01); into.Add(p11);
            into.Add(p00); into.Add(p11); into.Add(p10);
        }

        internal override void Gather(Aabb region)
        {
            Tris.Clear();
            if (!Ready) return;
            Vector3 sz = terrainData.size;
            int n = terrainData.res - 1;
            float cx = sz.x / n, cz = sz.z / n;
            if (cx <= 0f || cz <= 0f) return;
            int x0 = Math.Max(0, (int)Math.Floor((region.Lo.x - pos.x) / cx)), x1 = Math.Min(n - 1, (int)Math.Floor((region.Hi.x - pos.x) / cx));
            int z0 = Math.Max(0, (int)Math.Floor((region.Lo.z - pos.z) / cz)), z1 = Math.Min(n - 1, (int)Math.Floor((region.Hi.z - pos.z) / cz));
            for (int iz = z0; iz <= z1; iz++)
                for (int ix = x0; ix <= x1; ix++) Cell(ix, iz, Tris);
        }

        /// <summary>World height of the triangle surface at x, z; false outside the terrain.</summary>
        internal bool SurfaceY(float x, float z, out float y)
        {
            y = 0f;
            if (!Ready) return false;
            Vector3 sz = terrainData.size;
            int n = terrainData.res - 1;
            float u = (x - pos.x) / sz.x * n, v = (z - pos.z) / sz.z * n;
            if (!(u >= 0f && u <= n && v >= 0f && v <= n)) return false;
            int ix = Math.Min((int)u, n - 1), iz = Math.Min((int)v, n - 1);
            float fx = u - ix, fz = v - iz;
            float[,] h = terrainData.heights;
            float h00 = h[iz, ix], h10 = h[iz, ix + 1], h01 = h[iz + 1, ix], h11 = h[iz + 1, ix + 1];
            float hn = fz >= fx ? h00 + fz * (h01 - h00) + fx * (h11 - h01) : h00 + fx * (h10 - h00) + fz * (h11 - h10);
            y = pos.y + hn * sz.y;
            return true;
        }

        internal override bool CastRay(Vector3 o, Vector3 d, float max, bool backfaces, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            if (!Ready) return false;
            Aabb box = Refresh();
            // Clip the ray to the terrain's box, then walk the cells it crosses in order.
            float t0 = 0f, t1 = max;
            for (int i = 0; i < 3; i++)
            {
                float oi = PhysGeo.C(o, i), di = PhysGeo.C(d, i), lo = PhysGeo.C(box.Lo, i) - 1e-3f, hi = PhysGeo.C(box.Hi, i) + 1e-3f;
                if (Math.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return false; continue; }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) { float s = a; a = b; b = s; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            Vector3 sz = terrainData.size;
            int cells = terrainData.res - 1;
            float cx = sz.x / cells, cz = sz.z / cells;
            Vector3 p = o + d * t0;
            int ix = Math.Clamp((int)Math.Floor((p.x - pos.x) / cx), 0, cells - 1);
            int iz = Math.Clamp((int)Math.Floor((p.z - pos.z) / cz), 0, cells - 1);
            int sx = d.x > 0f ? 1 : -1, sz2 = d.z > 0f ? 1 : -1;
            float nx = Math.Abs(d.x) < 1e-12f ? float.PositiveInfinity : ((pos.x + (ix + (sx > 0 ? 1 : 0)) * cx) - o.x) / d.x;
            float nz = Math.Abs(d.z) < 1e-12f ? float.PositiveInfinity : ((pos.z + (iz + (sz2 > 0 ? 1 : 0)) * cz) - o.z) / d.z;
            float dx = Math.Abs(d.x) < 1e-12f ? float.PositiveInfinity : cx / Math.Abs(d.x);
            float dz = Math.Abs(d.z) < 1e-12f ? float.PositiveInfinity : cz / Math.Abs(d.z);
            var cell = new List<Vector3>(6);
            for (int guard = 0; guard < 4 * (cells + 2); guard++)
            {
                cell.Clear();
                Cell(ix, iz, cell);
                float best = float.PositiveInfinity;
                for (int k = 0; k < 6; k += 3)
                    if (PhysGeo.RayTriangle(o, d, cell[k], cell[k + 1], cell[k + 2], backfaces, out float tk, out Vector3 nk) && tk < best) { best = tk; n = nk; }
                if (!float.IsPositiveInfinity(best)) { t = best; return t <= max; }
                float next = Math.Min(nx, nz);
                if (next > t1) return false;
                if (nx < nz) { ix += sx; nx += dx; } else { iz += sz2; nz += dz; }
                if (ix < 0 || iz < 0 || ix >= cells || iz >= cells) return false;
            }
            return false;
        }

        internal override bool CastSphere(Vector3 o, Vector3 d, float r, float max, bool backfaces, out float t) =>
            TriSweep(o, d, r, backfaces, out t);

        internal override float Distance(Vector3 p, out Vector3 q)
        {
            if (SurfaceY(p.x, p.z, out float y) && p.y <= y) { q = p; return 0f; }
            return TriDistance(p, out q);
        }

        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 s)
        {
            if (SurfaceY(a.x, a.z, out float y) && a.y <= y) { q = s = a; return 0f; }
            if (SurfaceY(b.x, b.z, out y) && b.y <= y) { q = s = b; return 0f; }
            return TriSegmentDistance(a, b, out q, out s);
        }
    }
}
