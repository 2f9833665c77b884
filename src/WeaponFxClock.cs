/*
 * WeaponFxClock queues actions to run once its own age, summed from scaled Time.deltaTime, passes
 * each action's due time. WeaponLook adjusts weapon models by family and tier. It tints their
 * materials from a per-family threshold tier, and rescales some families to the length of a
 * reference weapon model measured once and cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Scaled timers for visual layers added after an executor already exists.
    /// </summary>
    public sealed class WeaponFxClock : MonoBehaviour
    {
        readonly List<(float at, Action act)> steps = new List<(float, Action)>();
        float age;

        public void In(float seconds, Action act)
        {
            // A zero or negative delay runs the action at once, inside this call, without
            // queueing.
            if (seconds <= 0f) { act(); return; }
            steps.Add((age + seconds, act));
        }

        void Update()
        {
            age += Time.deltaTime;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited; entries an
            // action adds land past k and wait for a later frame.
            for (int k = steps.Count - 1; k >= 0; k--)
                if (k < steps.Count && steps[k].at <= age)
                {
                    // The action is taken and removed before it runs, so it fires only once even
                    // if it throws.
                    var act = steps[k].act;
                    steps.RemoveAt(k);
                    act();
                }
        }
    }

    public static class WeaponLook
    {
        // Tier per family from which the tint applies; Royal from tier 4 on, Steel below.
        static readonly Dictionary<string, int> repeats = new Dictionary<string, int>
        { ["blunderbuss"] = 3, ["rapier"] = 3, ["dualpistol"] = 4 };

        static readonly Color Steel = new Color(0.78f, 0.86f, 1f);
        /// <summary>
        /// Components above 1 brighten red and green when multiplied in; Steel slightly darkens red
        /// and green and keeps blue.
        /// </summary>
        static readonly Color Royal = new Color(1.25f, 1.02f, 0.55f);

        // Families whose length is fitted to another weapon's Art; a trailing "_" takes the tier.
        static readonly Dictionary<string, string> lengthRef = new Dictionary<string, string>
        { ["coral"] = "w_frost_", ["spear"] = "w_spear_1" };
        static readonly Dictionary<string, float> refLen = new Dictionary<string, float>();

        public static void FitLength(GameObject go, string famId, int tier)
        {
            if (!go || famId == null || !lengthRef.TryGetValue(famId, out string key)) return;
            // A trailing "_" takes the tier: coral at tier 2 measures "w_frost_2", while spear
            // always measures "w_spear_1".
            string fileName = key.EndsWith("_") ? key + tier : key;
            // A weapon that is its own reference, such as spear at tier 1, is left as is.
            if (fileName == "w_" + famId + "_" + tier) return;
            if (!refLen.TryGetValue(fileName, out float target))
            {
                // The reference is spawned far below the scene only to be measured, then
                // destroyed; if spawning fails nothing is cached and a later call tries again.
                GameObject ghost = Art.Spawn(fileName, new Vector3(0f, -500f, 0f), Quaternion.identity, null, strip: true);
                if (!ghost) return;
                Fx.Axes(ghost, out Vector3 ghostBack, out Vector3 _, out Bounds ghostBox);
                target = Mathf.Abs(Vector3.Dot(ghostBox.size, ghostBack));
                UnityEngine.Object.Destroy(ghost);
                refLen[fileName] = target;
            }
            Fx.Axes(go, out Vector3 back, out Vector3 _, out Bounds box);
            float len = Mathf.Abs(Vector3.Dot(box.size, back));
            // Lengths are the bounds' extent along the back axis; with a reference of 1.2 and a
            // model of 0.8 the scale grows by 1.5. Lengths at or under 0.05 are skipped to avoid
            // dividing by near zero.
            if (target > 0.05f && len > 0.05f) go.transform.localScale *= target / len;
        }

        public static void Apply(GameObject go, string famId, int tier)
        {
            // For example, rapier tier 3 gets Steel, rapier tier 4 gets Royal, and dualpistol tier
            // 3 or any family not listed is left untouched.
            if (!go || famId == null || !repeats.TryGetValue(famId, out int at) || tier < at) return;
            Color tint = tier >= 4 ? Royal : Steel;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // Reading materials yields per-renderer instances, which are tinted and then
                // assigned back below.
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (!m) continue;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * tint);
                    else if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * tint);
                    if (tier >= 4 && m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Max(m.GetFloat("_Smoothness"), 0.55f));
                }
                r.materials = mats;
            }
        }
    }
}
