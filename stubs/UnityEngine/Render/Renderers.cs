// Stand-in for the Unity engine (UnityEngine): Renderer and its kinds (mesh, skinned, line, trail), LOD groups and bone weights; plain holders, only the members the client calls.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] shared = System.Array.Empty<Material>();
        // Copies this renderer made through material/materials, so a second read hands back the same copy.
        HashSet<Material> instances = new();
        MaterialPropertyBlock block = new();

        internal override void OnCloned()
        {
            base.OnCloned();
            shared = (Material[])shared.Clone();
            instances = new HashSet<Material>();
            var b = new MaterialPropertyBlock(); b.CopyFrom(block); block = b;
        }

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>Nothing is culled here: a renderer is seen while it is enabled on an active object.</summary>
        public bool isVisible => enabled && gameObject && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; else shared = (Material[])shared.Clone(); shared[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? System.Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>As Unity: the first read copies the shared material for this renderer alone.</summary>
        public Material material
        {
            get { if (shared.Length == 0) return null; shared = (Material[])shared.Clone(); shared[0] = Own(shared[0]); return shared[0]; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { shared = (Material[])shared.Clone(); for (int i = 0; i < shared.Length; i++) shared[i] = Own(shared[i]); return (Material[])shared.Clone(); }
            set => sharedMaterials = value;
        }

        Material Own(Material m)
        {
            if (!m || instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            instances.Add(copy);
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock b) => block.CopyFrom(b);
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.CopyFrom(block);

        /// <summary>World-space box of what the renderer draws: the mesh's box through the transform, else a point at its position.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalMeshBounds();
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                var b = local.Value;
                Vector3 c = b.center, e = b.extents, min = default, max = default;
                for (int i = 0; i < 8; i++)
                {
                    var p = transform.TransformPoint(new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z)));
                    if (i == 0) { min = p; max = p; continue; }
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal virtual Bounds? LocalMeshBounds() => null;
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalMeshBounds()
        {
            var f = GetComponent<MeshFilter>();
            return f && f.sharedMesh ? f.sharedMesh.bounds : null;
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = System.Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds? LocalMeshBounds() => sharedMesh ? sharedMesh.bounds : null;

        /// <summary>No skinning runs here, so the baked mesh is the shared mesh in its bind pose.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // Only vertices and normals are written, and useScale is ignored; Unity's BakeMesh
            // fills in a full snapshot of the skinned pose, triangles and UVs included.
            mesh.vertices = sharedMesh ? sharedMesh.vertices : System.Array.Empty<Vector3>();
            mesh.normals = sharedMesh ? sharedMesh.normals : System.Array.Empty<Vector3>();
        }
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = System.Array.Empty<Vector3>();

        internal override void OnCloned() { base.OnCloned(); points = (Vector3[])points.Clone(); }

        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, Mathf.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        LOD[] lods = System.Array.Empty<LOD>();

        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = value == null ? System.Array.Empty<LOD>() : (LOD[])value.Clone();

        /// <summary>Size becomes the largest side of the box around the levels' renderers, in the group's own scale.</summary>
        public void RecalculateBounds()
        {
            bool any = false; Bounds b = default;
            foreach (var l in lods)
                if (l.renderers != null)
                    foreach (var r in l.renderers)
                        if (r) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            // Only size is set here; Unity's RecalculateBounds also moves localReferencePoint to
            // the centre of the box.
            if (!any) return;
            var s = transform.lossyScale;
            float k = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) / (k > 0 ? k : 1f);
        }
    }

    public partial struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }
}
