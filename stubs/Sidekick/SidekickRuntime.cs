// Stand-in for the Synty Sidekick Characters asset API: SidekickRuntime, which builds a character from its parts; only the members the client calls.
using System.Collections.Generic;
using Synty.SidekickCharacters.Database;
using UnityEngine;

namespace Synty.SidekickCharacters.API
{
    public class SidekickRuntime
    {
        readonly GameObject baseModel;
        readonly Material baseMaterial;
        readonly RuntimeAnimatorController animationController;
        readonly DatabaseManager database;

        public SidekickRuntime(GameObject baseModel, Material baseMaterial, RuntimeAnimatorController animationController, DatabaseManager dbManager)
        {
            this.baseModel = baseModel;
            this.baseMaterial = baseMaterial;
            this.animationController = animationController;
            database = dbManager;
        }

        // Body blends, -100..100 for the body type and muscles, 0..100 for the sizes.
        public float BodyTypeBlendValue { get; set; }
        public float BodySizeSkinnyBlendValue { get; set; }
        public float BodySizeHeavyBlendValue { get; set; }
        public float MusclesBlendValue { get; set; }

        // Blend shapes are art; nothing here draws them, so the values stay on the runtime.
        public void UpdateBlendShapes(GameObject model) { }

        /// <summary>
        /// A copy of the base model (its skeleton and animator) with the parts under it: one
        /// skinned renderer holding every part's mesh when combineMesh is set, else one renderer
        /// per part; every renderer is bound to the model's transforms and uses the base material.
        /// </summary>
        public GameObject CreateCharacter(string name, List<SkinnedMeshRenderer> toCombine, bool combineMesh, bool processBoneMovement,
            GameObject existingModel = null, bool useAnimator = true, bool processBlendShapes = true)
        {
            GameObject model = existingModel ? existingModel : baseModel ? Object.Instantiate(baseModel) : new GameObject(name);
            model.name = name;
            var parts = new List<SkinnedMeshRenderer>();
            if (toCombine != null) foreach (var p in toCombine) if (p) parts.Add(p);
            var bones = model.GetComponentsInChildren<Transform>(true);

            if (combineMesh)
            {
                var mesh = new Mesh { name = name };
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                foreach (var p in parts)
                {
                    if (!p.sharedMesh) continue;
                    int start = vertices.Count;
                    vertices.AddRange(p.sharedMesh.vertices);
                    foreach (int i in p.sharedMesh.triangles) triangles.Add(start + i);
                }
                mesh.vertices = vertices.ToArray();
                mesh.triangles = triangles.ToArray();
                mesh.RecalculateBounds();
                AddPart(model, name, mesh, bones);
            }
            else
                foreach (var p in parts) AddPart(model, p.name, p.sharedMesh, bones);

            var animator = model.GetComponent<Animator>();
            if (!animator) animator = model.AddComponent<Animator>();
            if (useAnimator) animator.runtimeAnimatorController = animationController;
            if (processBlendShapes) UpdateBlendShapes(model);
            return model;
        }

        void AddPart(GameObject model, string name, Mesh mesh, Transform[] bones)
        {
            var go = new GameObject(name);
            go.transform.SetParent(model.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            smr.sharedMaterial = baseMaterial;
        }
    }
}
