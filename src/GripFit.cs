using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // A malha real de cada modelo vira colisores (desligados) na layer 30,
    // ligados só quando for preciso medir a pegada.
    public sealed class GripFit
    {
        public const int Layer = 30;
        public readonly List<Collider> Cols = new List<Collider>();
        public Quaternion[] Pose;
        public int Ver = -1;
        public float RcP, RcF, OffP, OffF, Slide;

        public void Enable(bool on)
        {
            foreach (var c in Cols) if (c) c.enabled = on;
            // Poses may have just moved, and physics must see the new transforms before any query.
            if (on) Physics.SyncTransforms(); // as poses acabaram de mudar
        }

        public static GripFit For(Transform model)
        {
            var gf = new GripFit();
            if (!model) return gf;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                // A mesh collider needs a mesh whose data can be read, so meshes without that get
                // no collider.
                if (!mf.sharedMesh || !mf.sharedMesh.isReadable) continue;
                var go = new GameObject("fit") { layer = Layer };
                // Each collider is a child of its mesh's transform, so it follows that part's
                // pose.
                go.transform.SetParent(mf.transform, false);
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = mf.sharedMesh;
                mc.enabled = false;
                gf.Cols.Add(mc);
            }
            return gf;
        }
    }
}
