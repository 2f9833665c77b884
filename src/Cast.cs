/*
 * Two self-timed visual effects, both driven by Time.time measured from a start time recorded in
 * their static Spawn, which is the only place their state is set. CastGlow hangs a light, and
 * optionally a charge orb, under a caster. It grows the light and orb over the cast with a sine
 * flicker, then destroys itself shortly after the duration or as soon as the owner's EntityView is
 * Dead. MobThrow builds a projectile visual picked by kind and keeps it at the thrower's hand for
 * the first 45% of the cast. It then flies the visual along a sine arc to the target, spinning it
 * or pointing it along the path, and destroys it on arrival.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Tides
{
    // Conjuração: luz que cresce e pulsa durante `seconds` segundos, opcionalmente com uma esfera de carga
    // (prefab de `SkillFields`, ou uma esfera primitiva incandescente se o prefab não existir).
    // Some ao fim da duração ou quando o dono morre.
    public sealed class CastGlow : MonoBehaviour
    {
        /// <summary>
        /// t0 is the spawn time; dur is the cast length, never below 0.15s (a requested 0.05
        /// becomes 0.15).
        /// </summary>
        private float t0, dur;
        private Light glow;
        private Transform orb;
        private EntityView owner;
        /// <summary>
        /// True only when the fallback primitive sphere stands in for the orb prefab, which
        /// switches Update to a smaller, flickering scale curve.
        /// </summary>
        private bool prim;
        /// <summary>
        /// Assigned elsewhere; Update destroys it together with the glow when the owner dies, but
        /// not when the timer ends.
        /// </summary>
        public GameObject With;

        public static CastGlow Spawn(Transform parent, Vector3 localPos, Color c, float seconds, bool withOrb)
        {
            var go = new GameObject("Conjuração") { layer = 12 };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var g = go.AddComponent<CastGlow>();
            g.t0 = Time.time;
            g.dur = Mathf.Max(0.15f, seconds);
            // Null if the parent has no EntityView; the death check in Update is then false and
            // only the timer removes the glow.
            g.owner = parent.GetComponent<EntityView>();
            g.glow = go.AddComponent<Light>();
            g.glow.color = c;
            g.glow.range = 2.5f;
            g.glow.intensity = 0.6f;
            if (withOrb)
            {
                GameObject orb = SkillFields.Spawn(ChargeName(c), go.transform.position, Quaternion.identity,
                    0.35f, seconds + 0.5f, true, go.transform);
                // A falsy result from SkillFields.Spawn falls through to a small glowing primitive
                // sphere instead.
                if (orb)
                    g.orb = orb.transform;
                else
                {
                    GameObject o = Mats.Prim(PrimitiveType.Sphere, go.transform, Vector3.zero,
                        Vector3.one * 0.06f, Mats.Glow(c, 3f), false);
                    o.layer = 12;
                    o.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    g.orb = o.transform;
                    g.prim = true;
                }
            }

            return g;
        }

        /// <summary>Nome da esfera-prefab por tom predominante da cor pedida.</summary>
        public static string ChargeName(Color c)
        {
            // Greys and whites (saturation under 0.2) map to yellow, and red wraps around both
            // ends of the hue circle. For example, orange (1,0.5,0) has hue ≈0.083 → yellow, pure
            // green 0.333 → green, cyan 0.5 → blue, magenta 0.833 → purple.
            Color.RGBToHSV(c, out float h, out float s, out _);
            if (s < 0.2f) return "ChargeSphereYellow";
            if (h < 0.06f || h > 0.92f) return "ChargeSphereRed";
            if (h < 0.20f) return "ChargeSphereYellow";
            if (h < 0.45f) return "ChargeSphereGreen";
            if (h < 0.72f) return "ChargeSphereBlue";
            return "ChargeSpherePurple";
        }

        private void Update()
        {
            // k runs 0→1 over dur. At k=0.5 the intensity is 2.2 times the flicker factor
            // (0.88–1.12), and the range is 4.25.
            float k = Mathf.Clamp01((Time.time - t0) / dur);
            float flick = 1f + 0.12f * Mathf.Sin(Time.time * 24f);
            glow.intensity = (0.6f + 3.2f * k) * flick;
            glow.range = 2.5f + 3.5f * k;
            if (orb)
                orb.localScale = Vector3.one * (prim ? (0.06f + 0.26f * k) * flick : (0.2f + 0.5f * k));
            bool died = owner && owner.State == EntityState.Dead;
            if (died && With) Destroy(With);
            // Without a death, the object lingers 0.1s past dur, so the light reaches full
            // strength before removal.
            if (Time.time - t0 >= dur + 0.1f || died) Destroy(gameObject);
        }
    }

    // Uma parábola visível por arremesso: `kind` escolhe o objeto (tronco/machado/lança/rocha/bola de fogo).
    // O objeto fica na mão do inimigo durante parte do golpe e depois voa em arco até o alvo.
    // Sem collider (o visual não causa dano).
    public sealed class MobThrow : MonoBehaviour
    {
        private Transform owner;
        private Vector3 from, to, last, spin;
        private float t0, hold, dur, arc, ownerH;
        private bool pointed;

        /// <summary>
        /// Hand sits at 95% of the owner's height and 16% of it to the owner's right. Once the
        /// owner is gone it freezes at the last recorded start point.
        /// </summary>
        private Vector3 Hand => owner ? owner.position + Vector3.up * ownerH * 0.95f + owner.right * ownerH * 0.16f : from;

        public static string Pick(string spec)
        {
            // Empty spec gives a rock; "log|axe" picks one option uniformly at random.
            if (string.IsNullOrEmpty(spec)) return "rock";
            var opts = spec.Split('|');
            return opts[Random.Range(0, opts.Length)];
        }

        public static void Spawn(EntityView m, string kind, Vector3 target, float cast)
        {
            var go = new GameObject("Arremesso " + kind);
            var a = go.AddComponent<MobThrow>();
            // Size factor from body height: Height 3.6 → 2, clamped to 1..2.2.
            float y = Mathf.Clamp(m.Height / 1.8f, 1f, 2.2f);
            a.owner = m.transform;
            a.ownerH = m.Height;
            a.to = target + Vector3.up * 0.2f;
            a.t0 = Time.time;
            // With cast = 1s, the object stays in hand for 0.45s and flies for 0.55s.
            a.hold = cast * 0.45f;
            a.dur = cast;
            a.pointed = kind == "spear";
            a.last = a.from = a.Hand;
            go.transform.position = a.from;
            // Arc peak grows with distance: 10 units → 1.6, clamped to 0.6..3.5.
            a.arc = Mathf.Clamp(Vector3.Distance(a.from, a.to) * 0.16f, 0.6f, 3.5f);
            // Spin in degrees per second about local axes; ignored for the spear, which points
            // instead.
            a.spin = kind == "log" ? new Vector3(260f, 40f, 0f) : kind == "axe" ? new Vector3(720f, 0f, 0f) : new Vector3(200f, 140f, 90f);

            GameObject vis = null;
            switch (kind)
            {
                case "log":
                    List<string> swamp = Art.Group("swamp_tree");
                    if (swamp.Count > 0)
                        vis = Art.Spawn(swamp[Random.Range(0, swamp.Count)], go.transform.position, Quaternion.identity, go.transform, false);
                    Fit(vis, go.transform, 2.6f * y * 0.6f);
                    break;
                case "axe":
                    vis = Art.Spawn("w_axes_1", go.transform.position, Quaternion.identity, go.transform, false);
                    Fit(vis, go.transform, 0.75f);
                    break;
                case "spear":
                    // Ponta apontada ao voo: mede-se o eixo do modelo e alinha-se esse eixo a +Z.
                    vis = Art.Spawn("arrow", go.transform.position, Quaternion.identity, go.transform, false);
                    if (vis)
                    {
                        Fx.Axes(vis, out Vector3 axis, out _, out _);
                        Transform vt = vis.transform;
                        Vector3 z = Vector3.up;
                        // A mostly vertical measured axis gets forward rather than up as the
                        // alternate reference passed to Fx.Align.
                        if (Mathf.Abs(axis.y) > 0.5f) z = Vector3.forward;
                        vt.localRotation = Fx.Align(axis, z, Vector3.forward, Vector3.up);
                    }

                    Fit(vis, go.transform, 1.9f);
                    break;
                case "fire":
                    vis = Mats.Prim(PrimitiveType.Sphere, go.transform, Vector3.zero, Vector3.one * 0.55f,
                        Mats.Glow(new Color(1f, 0.45f, 0.1f), 3f), false);
                    // The light goes on the root, so it follows the fireball in flight.
                    Light light = go.AddComponent<Light>();
                    light.color = new Color(1f, 0.5f, 0.15f);
                    light.range = 7f;
                    light.intensity = 2.5f;
                    break;
                default:
                    List<string> rocks = Art.Group("rock");
                    if (rocks.Count > 0)
                        vis = Art.Spawn(rocks[Random.Range(0, rocks.Count)], go.transform.position, Quaternion.identity, go.transform, false);
                    Fit(vis, go.transform, 0.5f * y);
                    break;
            }

            // Grey fallback sphere whenever no visual was produced, for example an empty art group
            // or a failed spawn.
            if (!vis)
                Mats.Prim(PrimitiveType.Sphere, go.transform, Vector3.zero, Vector3.one * 0.5f * y, Mats.Lit(new Color(0.45f, 0.44f, 0.42f)), false);
            // Includes inactive children, so no collider on any spawned model remains.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                Destroy(col);
        }

        // Reenquadra o visual do arremesso (prefab ou primitiva) para um tamanho-alvo.
        private static void Fit(GameObject vis, Transform root, float size)
        {
            if (!vis) return;
            bool any = false;
            // Fit takes the union of renderer bounds and scales the visual so its largest side
            // equals size. A 2-unit model with size 0.5 gets s = 0.25.
            Bounds b = new Bounds(root.position, Vector3.zero);
            foreach (var r in vis.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;  // partículas distorceriam a caixa
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }

            float max = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // With no usable renderer or a degenerate box, the model is left untouched.
            if (!any || max < 0.001f) return;
            float s = size / max;
            vis.transform.localScale *= s;
            vis.transform.position += (root.position - b.center) * s;
        }

        private void Update()
        {
            float dt = Time.time - t0;
            if (dt < hold)
            {
                // Rewriting from each frame makes the flight start wherever the hand was at
                // release.
                transform.position = from = last = Hand;  // a carga acompanha a mão do inimigo
                if (owner && pointed) transform.rotation = Quaternion.LookRotation(to - from);  // mira a lança mesmo antes do voo
                return;
            }

            // The 0.05s floor keeps u finite when hold equals dur.
            float u = (dt - hold) / Mathf.Max(0.05f, dur - hold);
            if (u >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            // The lift is 0 at both ends and peaks at arc when u = 0.5.
            Vector3 p = Vector3.Lerp(from, to, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * arc;
            if (pointed)
            {
                // LookRotation(p - last) alinha +Z na direção do voo: a ponta aponta para onde vai.
                Vector3 v = p - last;
                // Tiny steps are skipped because LookRotation needs a non-zero direction.
                if (v.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(v);
            }
            else
            {
                transform.Rotate(spin * Time.deltaTime, Space.Self);
            }

            transform.position = p;
            // last keeps this frame's position so the next frame can derive the flight direction.
            last = p;
        }
    }
}
