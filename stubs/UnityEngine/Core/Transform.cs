// Stand-in for the Unity engine (UnityEngine): Transform (hierarchy and local/world position, rotation, scale) and the Space enum; only the members the client calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    // World = parent.localToWorld * TRS(localPosition, localRotation, localScale), computed on demand.
    public partial class Transform : Component, IEnumerable
    {
        Vector3 lp = Vector3.zero;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;
        Transform par;
        internal List<Transform> ChildList = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => par == null ? lp : par.TransformPoint(lp);
            set => localPosition = par == null ? value : par.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => par == null ? lr : par.rotation * lr;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale
        {
            get
            {
                if (par == null) return ls;
                // Diagonal of inverse(world rotation) * world rotation-scale matrix.
                Quaternion inv = Quaternion.Inverse(rotation);
                Vector3 ax = inv * TransformVector(new Vector3(1, 0, 0));
                Vector3 ay = inv * TransformVector(new Vector3(0, 1, 0));
                Vector3 az = inv * TransformVector(new Vector3(0, 0, 1));
                return new Vector3(ax.x, ay.y, az.z);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(lp, lr, ls);
                return par == null ? m : par.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var inv = Matrix4x4.Scale(new Vector3(Inv(ls.x), Inv(ls.y), Inv(ls.z))) * Matrix4x4.Rotate(Quaternion.Inverse(lr)) * Matrix4x4.Translate(-lp);
                return par == null ? inv : inv * par.worldToLocalMatrix;
            }
        }
        static float Inv(float s) => s == 0f ? 0f : 1f / s;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = lp + lr * Vector3.Scale(ls, p);
            return par == null ? v : par.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) p = par.InverseTransformPoint(p);
            var v = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(v.x * Inv(ls.x), v.y * Inv(ls.y), v.z * Inv(ls.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v)
        {
            var w = lr * Vector3.Scale(ls, v);
            return par == null ? w : par.TransformVector(w);
        }
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q;
            else rotation = q * rotation;
        }

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        // ---- hierarchy ----
        public Transform parent => par;
        public int childCount => ChildList.Count;
        public Transform GetChild(int index) => ChildList[index];
        /// <summary>
        /// Enumerates a snapshot of the children, so reparenting or destroying children inside a
        /// foreach still visits every one. Unity's enumerator reads GetChild by index live, so
        /// moving children out during the loop skips some.
        /// </summary>
        public IEnumerator GetEnumerator() => ChildList.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == par) return;
            if ((object)p != null && p.IsDestroyed) p = null;
            for (var a = p; a != null; a = a.par)
                if (a == this) { Debug.LogError("Transform.SetParent: would make a cycle"); return; }
            Vector3 wp = default, wsc = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; wsc = lossyScale; }
            par?.ChildList.Remove(this);
            par = p;
            p?.ChildList.Add(this);
            if (worldPositionStays)
            {
                if (p == null) { lp = wp; lr = wr; ls = wsc; }
                else
                {
                    lp = p.InverseTransformPoint(wp);
                    lr = Quaternion.Inverse(p.rotation) * wr;
                    var ps = p.lossyScale;
                    ls = new Vector3(wsc.x * Inv(ps.x), wsc.y * Inv(ps.y), wsc.z * Inv(ps.z));
                }
            }
            go?.SyncHierarchy();
        }
        internal void DetachFromParentQuiet() { par?.ChildList.Remove(this); par = null; }
        internal void AttachQuiet(Transform p) { par = p; p?.ChildList.Add(this); }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.par) if (t == parent) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.ChildList) if (!c.IsDestroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        // Transform copy for Instantiate (the hierarchy is rebuilt by the cloner).
        internal Transform CopyLocal() => new Transform { lp = lp, lr = lr, ls = ls };
    }
}
