// Stand-in for the Unity engine (UnityEngine): Mesh (vertex data, sub-mesh triangles, bounds, normals) and MeshFilter; only the members the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Getters hand out copies and setters keep copies, as Unity does; the stored arrays are
    /// only ever replaced, never written in place, so a copy made by Instantiate can share them.</summary>
    public sealed partial class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        internal int[][] subs = { new int[0] };
        Vector3[] norms = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Bounds box;

        // Local box of the vertices for the mesh collider, remade when the vertices change.
        Aabb localBox;
        bool boxStale = true;

        public Mesh() { }

        public bool isReadable => true;
        public int vertexCount => verts.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; boxStale = true; }
        }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = value != null ? (Color[])value.Clone() : new Color[0]; }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }

        /// <summary>All sub-meshes' triangles in order; setting makes a single sub-mesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subs = new[] { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => subs.Length;
            set
            {
                var n = new int[Math.Max(0, value)][];
                for (int i = 0; i < n.Length; i++) n[i] = i < subs.Length ? subs[i] : new int[0];
                subs = n;
            }
        }

        public Bounds bounds { get => box; set => box = value; }

        public void MarkDynamic() { }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(norms); }

        public void SetTriangles(int[] triangles, int submesh) => SetSub(triangles != null ? (int[])triangles.Clone() : new int[0], submesh);
        public void SetTriangles(List<int> triangles, int submesh) => SetSub(triangles != null ? triangles.ToArray() : new int[0], submesh);

        void SetSub(int[] t, int submesh)
        {
            if (submesh < 0 || submesh >= subs.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            var n = (int[][])subs.Clone();
            n[submesh] = t;
            subs = n;
            RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < subs.Length ? (int[])subs[submesh].Clone() : new int[0];

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = new Bounds(Vector3.zero, Vector3.zero); return; }
            Aabb a = LocalBox();
            box = a.ToBounds();
        }

        /// <summary>Each vertex gets the normalized sum of the (area-weighted) normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if ((uint)a >= (uint)n.Length || (uint)b >= (uint)n.Length || (uint)c >= (uint)n.Length) continue;
                    Vector3 f = PhysGeo.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = PhysGeo.Unit(n[i]);
            norms = n;
        }

        internal Aabb LocalBox()
        {
            if (boxStale)
            {
                localBox = new Aabb(verts.Length > 0 ? verts[0] : Vector3.zero, verts.Length > 0 ? verts[0] : Vector3.zero);
                foreach (Vector3 v in verts) localBox.Add(v);
                boxStale = false;
            }
            return localBox;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
