// Stand-in for the Unity engine (UnityEngine): GameObject.CreatePrimitive and PrimitiveType (Unity's primitive meshes, a default material, and each primitive's collider); only the members the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material primitiveMaterial;

        /// <summary>As Unity: a GameObject named after the type with a MeshFilter (a mesh shared by all
        /// primitives of the type), a MeshRenderer with the default material, and a collider: Cube a
        /// BoxCollider of size 1, Sphere a SphereCollider of radius 0.5, Capsule and Cylinder a
        /// CapsuleCollider of radius 0.5 and height 2, Plane (10 x 10 on XZ) and Quad (1 x 1 on XY,
        /// facing -Z) a MeshCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The shared material is made on the first call, and again after it has been
            // destroyed, from the Universal Render Pipeline Lit shader and named "Lit". Unity
            // instead gives the active render pipeline's default material, so this stub matches
            // Unity only in a URP project; under the built-in pipeline Unity's primitives get its
            // Standard-shader default material.
            if (!primitiveMaterial) primitiveMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            go.AddComponent<MeshRenderer>().sharedMaterial = primitiveMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitiveMeshes.TryGetValue(type, out Mesh m) && m) return m;
            var b = new MeshBuilder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int f = 0; f < 6; f++)
                    {
                        Vector3 n = f == 0 ? Vector3.right : f == 1 ? Vector3.left : f == 2 ? Vector3.up : f == 3 ? Vector3.down : f == 4 ? Vector3.forward : Vector3.back;
                        Vector3 u = f < 2 ? Vector3.up : f < 4 ? Vector3.forward : Vector3.up;
                        Vector3 r = PhysGeo.Cross(u, n);
                        b.Quad(n * 0.5f, r * 0.5f, u * 0.5f, n);
                    }
                    break;
                case PrimitiveType.Sphere:
                    // Sphere, capsule and cylinder meshes are tessellated here with 24 segments
                    // around, so their vertex counts and vertex order are not Unity's. This sphere
                    // has 17 rings of 25 vertices, 425 in all, while Unity's built-in sphere has
                    // 515.
                    b.Rings(24, 16, 0.5f, 0f);
                    break;
                case PrimitiveType.Capsule:
                    b.Rings(24, 16, 0.5f, 0.5f);
                    break;
                case PrimitiveType.Cylinder:
                    b.Cylinder(24, 0.5f, 1f);
                    break;
                case PrimitiveType.Plane:
                    b.Grid(10, 5f);
                    break;
                default:
                    b.Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f, Vector3.back);
                    break;
            }
            m = b.Build(type.ToString());
            primitiveMeshes[type] = m;
            return m;
        }

        /// <summary>Collects vertices and triangles; each triangle is wound so that its front face
        /// (Cross(b - a, c - a)) points along the outward direction given.</summary>
        sealed partial class MeshBuilder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Add(Vector3 p, Vector3 normal, Vector2 tex) { v.Add(p); n.Add(normal); uv.Add(tex); return v.Count - 1; }

            void Tri(int a, int b, int c, Vector3 outward)
            {
                if (PhysGeo.Dot(PhysGeo.Cross(v[b] - v[a], v[c] - v[a]), outward) < 0f) { int s = b; b = c; c = s; }
                t.Add(a); t.Add(b); t.Add(c);
            }

            public void Quad(Vector3 c, Vector3 r, Vector3 u, Vector3 normal)
            {
                int a = Add(c - r - u, normal, new Vector2(0, 0)), b = Add(c + r - u, normal, new Vector2(1, 0));
                int d = Add(c - r + u, normal, new Vector2(0, 1)), e = Add(c + r + u, normal, new Vector2(1, 1));
                Tri(a, d, e, normal); Tri(a, e, b, normal);
            }

            /// <summary>Sphere of radius r, or (half &gt; 0) a capsule: its hemispheres moved apart by ±half.</summary>
            public void Rings(int seg, int lat, float r, float half)
            {
                var rings = new List<(float theta, float dy)>();
                for (int j = 0; j <= lat; j++)
                {
                    float th = (float)Math.PI * j / lat;
                    if (half > 0f && j == lat / 2) { rings.Add((th, half)); rings.Add((th, -half)); }
                    else rings.Add((th, half > 0f ? (j < lat / 2 ? half : -half) : 0f));
                }
                int start = v.Count;
                for (int j = 0; j < rings.Count; j++)
                    for (int i = 0; i <= seg; i++)
                    {
                        float ph = 2f * (float)Math.PI * i / seg, th = rings[j].theta;
                        Vector3 dir = new Vector3((float)(Math.Sin(th) * Math.Cos(ph)), (float)Math.Cos(th), (float)(Math.Sin(th) * Math.Sin(ph)));
                        Add(dir * r + Vector3.up * rings[j].dy, dir, new Vector2((float)i / seg, 1f - (float)j / (rings.Count - 1)));
                    }
                for (int j = 0; j + 1 < rings.Count; j++)
                    for (int i = 0; i < seg; i++)
                    {
                        int a = start + j * (seg + 1) + i, b = a + 1, c = a + seg + 1, d = c + 1;
                        Vector3 mid = (v[a] + v[b] + v[c] + v[d]) * 0.25f;
                        Vector3 outw = half > 0f ? new Vector3(mid.x, 0f, mid.z) + Vector3.up * (mid.y > half ? mid.y - half : mid.y < -half ? mid.y + half : 0f) : mid;
                        if (j > 0) Tri(a, b, d, outw);
                        if (j + 2 < rings.Count) Tri(a, d, c, outw);
                    }
            }

            /// <summary>Cylinder along Y, radius r, from -half to +half, with flat caps.</summary>
            public void Cylinder(int seg, float r, float half)
            {
                int side = v.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float ph = 2f * (float)Math.PI * i / seg;
                    Vector3 dir = new Vector3((float)Math.Cos(ph), 0f, (float)Math.Sin(ph));
                    Add(dir * r + Vector3.down * half, dir, new Vector2((float)i / seg, 0f));
                    Add(dir * r + Vector3.up * half, dir, new Vector2((float)i / seg, 1f));
                }
                for (int i = 0; i < seg; i++)
                {
                    int a = side + 2 * i, b = a + 1, c = a + 2, d = a + 3;
                    Vector3 outw = v[a] + v[c];
                    outw.y = 0f;
                    Tri(a, b, d, outw); Tri(a, d, c, outw);
                }
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 up = Vector3.up * s;
                    int centre = Add(up * half, up, new Vector2(0.5f, 0.5f));
                    int ring = v.Count;
                    for (int i = 0; i <= seg; i++)
                    {
                        float ph = 2f * (float)Math.PI * i / seg;
                        float cx = (float)Math.Cos(ph), cz = (float)Math.Sin(ph);
                        Add(new Vector3(cx * r, s * half, cz * r), up, new Vector2(0.5f + cx * 0.5f, 0.5f + cz * 0.5f));
                    }
                    for (int i = 0; i < seg; i++) Tri(centre, ring + i, ring + i + 1, up);
                }
            }

            /// <summary>Flat grid on XZ from -half to +half, facing up, cells x cells.</summary>
            public void Grid(int cells, float half)
            {
                int start = v.Count;
                for (int j = 0; j <= cells; j++)
                    for (int i = 0; i <= cells; i++)
                        Add(new Vector3(-half + 2f * half * i / cells, 0f, -half + 2f * half * j / cells), Vector3.up, new Vector2(1f - (float)i / cells, 1f - (float)j / cells));
                for (int j = 0; j < cells; j++)
                    for (int i = 0; i < cells; i++)
                    {
                        int a = start + j * (cells + 1) + i, b = a + 1, c = a + cells + 1, d = c + 1;
                        Tri(a, c, d, Vector3.up); Tri(a, d, b, Vector3.up);
                    }
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetNormals(n);
                m.uv = uv.ToArray();
                m.SetTriangles(t, 0);
                return m;
            }
        }
    }
}
