using System;
using UnityEngine;

namespace Tides
{
    /// Ferramentas de efeito compartilhadas por todas as armas e habilidades: projéteis, traçantes,
    /// clarões e ondas de choque.
    public static class Fx
    {
        /// Tipos de evento de efeito (Bot.Fx): buff aplicado num corpo, ricochete.
        public const int Buff = 1, Bounce = 2;

        /// Toca um efeito escalável de vida curta na posição. Sem o prefab, cria um clarão breve de luz
        /// que dura no máximo um quarto de segundo.
        public static GameObject Play(string key, Vector3 pos, Quaternion rot, float life = 3f, float scale = 1f, Transform parent = null)
        {
            // When Art.Spawn yields nothing, a bare light stands in, tinted warm and sized by
            // scale.
            var fx = Art.Spawn(key, pos, rot, parent, false);
            if (!fx)
            {
                fx = new GameObject("fx " + key);
                fx.transform.position = pos;
                if (parent)
                    fx.transform.SetParent(parent, true);
                var lt = fx.AddComponent<Light>();
                lt.range = 5f * scale;
                lt.intensity = 3f;
                lt.color = new Color(1f, 0.8f, 0.5f);
                // The fallback light never outlives a quarter second, whatever life was asked for.
                life = Mathf.Min(life, 0.25f);
            }
            // This multiplies the prefab's own scale rather than replacing it, so a prefab
            // authored at 2 with scale 1.5 ends at 3.
            fx.transform.localScale *= scale;
            // Todo o efeito vai para a camada 12.
            foreach (var t in fx.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 12;
            // Os colisores do efeito saem e o som dele fica espacializado.
            foreach (var c in fx.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            foreach (var s in fx.GetComponentsInChildren<AudioSource>(true))
                s.spatialBlend = 1f;
            // The whole effect, fallback or prefab, is destroyed after life seconds; callers must
            // not keep the returned object past that.
            UnityEngine.Object.Destroy(fx, life);
            return fx;
        }

        /// Traçante entre dois pontos. Quando o tiro da biblioteca de armas está disponível, o asset
        /// (`BulletYellow`) voa da ponta do cano ao alvo na velocidade do tiro; senão fica uma faixa
        /// aditiva desvanecendo na saída.
        public static void Tracer(Vector3 a, Vector3 b, Color c, float width = 0.05f, float life = 0.07f)
        {
            float dist = Vector3.Distance(a, b);
            // Tracers of 0.3 m or less skip the flying shot and always draw the line.
            if (dist > 0.3f)
            {
                // Speed is at least 90 m/s; life is floored at 0.05 to avoid dividing by zero.
                // Example: 10 m over 0.07 s gives about 143 m/s, but 3 m gives 43, raised to 90.
                float speed = Mathf.Max(90f, dist / Mathf.Max(0.05f, life));
                // Width 0.12 and up picks the sniper shot; its size is width × 30 clamped to
                // 1.5–5, so 0.05 gives 1.5, 0.1 gives 3, 0.2 gives 5.
                if (WeaponFx.FlyLib(width >= 0.12f ? "SniperBulletYellow" : "BulletYellow",
                    Mathf.Clamp(width * 30f, 1.5f, 5f), c, a, b, speed))
                    return;
            }
            var go = new GameObject("Traçante") { layer = 12 };
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startWidth = width;
            // The line tapers to 40% width and fades to alpha 0.2 toward b.
            lr.endWidth = width * 0.4f;
            lr.sharedMaterial = Mats.Additive(c);
            lr.startColor = c;
            lr.endColor = new Color(c.r, c.g, c.b, 0.2f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            UnityEngine.Object.Destroy(go, life);
        }

        /// Clarão breve na boca do cano.
        public static void Flash(Vector3 pos, Color c, float range, float life = 0.12f)
        {
            var go = new GameObject("Clarão") { transform = { position = pos } };
            var lt = go.AddComponent<Light>();
            lt.color = c;
            lt.range = range;
            lt.intensity = 4f;
            UnityEngine.Object.Destroy(go, life);
        }

        /// Pinta todas as partículas, luzes e rastros de um efeito já de pé. As partículas mantêm a
        /// opacidade que já tinham.
        public static GameObject Tint(GameObject go, Color c)
        {
            if (!go)
                return go;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var start = main.startColor;
                // Only constant and two-colour start modes keep their alpha (the higher of the
                // pair); gradient modes come back fully opaque.
                float alpha = start.mode == ParticleSystemGradientMode.Color ? start.color.a
                    : start.mode == ParticleSystemGradientMode.TwoColors ? Mathf.Max(start.colorMin.a, start.colorMax.a)
                    : 1f;
                // Any gradient or random range is replaced by one fixed colour.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(c.r, c.g, c.b, alpha));
            }
            foreach (var lt in go.GetComponentsInChildren<Light>(true))
                lt.color = c;
            foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true))
            {
                tr.startColor = c;
                // Trails end fully transparent whatever alpha c carries.
                tr.endColor = new Color(c.r, c.g, c.b, 0f);
            }
            return go;
        }

        /// Onda de choque que se expande e desaparece, usada em habilidades de área. Com o prefab
        /// `SpawnNovaGreen` o anel tem o tamanho do raio; sem ele, um cilindro achatado cresce e some.
        public static void Ring(Vector3 pos, Color c, float radius, float life = 0.4f)
        {
            var pfx = SkillFields.Spawn("SpawnNovaGreen", pos + Vector3.up * 0.05f,
                Quaternion.identity, SkillFields.Fit("SpawnNovaGreen", radius, 0.2f, 6f), life + 1.5f);
            // With the prefab, only tinting is done; the fallback path below is skipped.
            if (pfx)
            {
                Tint(pfx, c);
                return;
            }
            // The cylinder starts nearly flat; FxRing rewrites its scale every frame from its
            // first update.
            var go = Mats.Prim(PrimitiveType.Cylinder, null,
                pos + Vector3.up * 0.08f, new Vector3(0.1f, 0.01f, 0.1f),
                Mats.Transparent(new Color(c.r, c.g, c.b, 0.4f)), false);
            go.name = "Onda";
            go.layer = 12;
            var r = go.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var col = go.GetComponent<Collider>();
            // The collider is only disabled, not removed, so the ring never blocks movement or
            // casts.
            if (col)
                col.enabled = false;
            var ring = go.AddComponent<FxRing>();
            // Floors keep the ring visible and keep FxRing's age / Life division away from zero.
            ring.Radius = Mathf.Max(0.2f, radius);
            ring.Life = Mathf.Max(0.05f, life);
        }

        /// Eixos locais de uma peça: o do maior vão e o do meio, tirados das caixas das malhas no
        /// espaço do modelo.
        public static void Axes(GameObject model, out Vector3 longAxis, out Vector3 midAxis, out Bounds bounds)
        {
            bounds = default;
            bool has = false;
            var t = model.transform;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>())
            {
                if (!mf.sharedMesh)
                    continue;
                var b = mf.sharedMesh.bounds;
                // Each mesh's eight box corners go into model space, so rotated or scaled children
                // are measured as they sit in the model.
                for (int i = 0; i < 8; i++)
                {
                    var v = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var lp = t.InverseTransformPoint(mf.transform.TransformPoint(v));
                    if (!has)
                    {
                        bounds = new Bounds(lp, Vector3.zero);
                        has = true;
                    }
                    else
                        bounds.Encapsulate(lp);
                }
            }
            // With no mesh, bounds stays zero-sized, giving long axis X and mid axis Z.
            var s = bounds.size;
            // Ties go to X, then Y. Example: size (0.1, 2, 0.5) gives long Y, short X.
            int li = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
            int si = s.x <= s.y && s.x <= s.z ? 0 : s.y <= s.z ? 1 : 2;
            // On a cube both picks land on X; the short axis then moves to the next index.
            if (si == li)
                si = (li + 1) % 3;
            // The three indices sum to 3, so this is the one left over.
            int mi = 3 - li - si;
            longAxis = Vector3.zero;
            // The sign points toward the side the box sits on from the model origin; a centre
            // exactly on the origin counts as positive.
            longAxis[li] = bounds.center[li] >= 0f ? 1f : -1f;
            midAxis = Vector3.zero;
            midAxis[mi] = bounds.center[mi] >= 0f ? 1f : -1f;
        }

        /// Sentido da frente de um arco: o lado para onde pendem os vértices da faixa central do eixo
        /// longo. Sem viés claro mantém o eixo do meio.
        public static Vector3 BowFront(GameObject model, Vector3 longAxis, Vector3 midAxis, Bounds b)
        {
            // Both axes are expected to be unit vectors along X, Y or Z; this picks which.
            int u = Mathf.Abs(longAxis.x) > 0.5f ? 0 : Mathf.Abs(longAxis.y) > 0.5f ? 1 : 2;
            int p = Mathf.Abs(midAxis.x) > 0.5f ? 0 : Mathf.Abs(midAxis.y) > 0.5f ? 1 : 2;
            // Only vertices within 12% of the long size on either side of the centre count.
            float band = b.size[u] * 0.12f, bias = 0f;
            int n = 0;
            var t = model.transform;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>())
            {
                // Meshes whose vertices can't be read from script are skipped.
                if (!mf.sharedMesh || !mf.sharedMesh.isReadable)
                    continue;
                foreach (var v in mf.sharedMesh.vertices)
                {
                    var lp = t.InverseTransformPoint(mf.transform.TransformPoint(v));
                    if (Mathf.Abs(lp[u] - b.center[u]) <= band)
                    {
                        bias += lp[p] - b.center[p];
                        n++;
                    }
                }
            }
            // Mean offsets under 2% of the mid-axis size count as no lean: with size 1, anything
            // under 0.02 keeps midAxis.
            if (n == 0 || Mathf.Abs(bias / n) < b.size[p] * 0.02f)
                return midAxis;
            var f = Vector3.zero;
            f[p] = bias > 0f ? 1f : -1f;
            return f;
        }

        /// Onde a mão pousa num cabo: a média dos vértices que caem na banda central do eixo longo,
        /// centrada nesse eixo. Sem vértices legíveis na banda devolve o centro da caixa.
        public static Vector3 BowGrip(GameObject model, Vector3 longAxis, Bounds b)
        {
            int a = Mathf.Abs(longAxis.x) > 0.5f ? 0 : Mathf.Abs(longAxis.y) > 0.5f ? 1 : 2;
            // The grip band is narrower than the bow's: 7% on each side of the centre.
            float band = b.size[a] * 0.07f;
            var mean = Vector3.zero;
            int n = 0;
            var t = model.transform;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>())
            {
                if (!mf.sharedMesh || !mf.sharedMesh.isReadable)
                    continue;
                foreach (var v in mf.sharedMesh.vertices)
                {
                    var lp = t.InverseTransformPoint(mf.transform.TransformPoint(v));
                    if (Mathf.Abs(lp[a] - b.center[a]) <= band)
                    {
                        mean += lp;
                        n++;
                    }
                }
            }
            if (n == 0)
                return b.center;
            var g = mean / n;
            // The grip stays on the box centre along the long axis; only the cross-section is
            // averaged.
            g[a] = b.center[a];
            return g;
        }

        public static Quaternion Align(Vector3 modelForward, Vector3 modelUp, Vector3 forward, Vector3 up)
        {
            // Undoes the model's own forward/up frame, then applies the target frame, so the
            // model's forward lands on forward and its up on up.
            return Quaternion.LookRotation(forward, up) * Quaternion.Inverse(Quaternion.LookRotation(modelForward, modelUp));
        }
    }

    /// Projétil visual: viaja em reta com queda de gravidade e some ao bater num obstáculo ou ao fim
    /// da vida. Isto é só a aparência do tiro.
    public sealed class Projectile : MonoBehaviour
    {
        public float Life = 5f;
        public Vector3 Velocity;
        public float Gravity;                 // queda extra por segundo (metros de velocidade descendente)
        public float Radius = 0.12f;          // esfera do SphereCast de impacto
        public bool AlignToVelocity = true;
        public Action<Vector3, EntityView> OnHit;
        public int IgnoreId;                  // id da entidade de onde o tiro sai

        float age;
        bool done;

        public static Projectile Launch(GameObject visual, Vector3 pos, Vector3 velocity,
            float gravity, float life, Action<Vector3, EntityView> onHit)
        {
            visual.transform.position = pos;
            var p = visual.AddComponent<Projectile>();
            p.Velocity = velocity;
            p.Gravity = gravity;
            p.Life = life;
            p.OnHit = onHit;
            foreach (var t in visual.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 12;
            // O projétil anda por SphereCast, nunca por física: os colisores do visual saem.
            foreach (var c in visual.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            return p;
        }

        void Update()
        {
            if (done)
                return;
            float dt = Time.deltaTime;
            age += dt;
            // Gravity adds downward speed each second; zero keeps a straight line.
            Velocity += Vector3.down * Gravity * dt;
            var step = Velocity * dt;
            var pos = transform.position;
            int mask = Game.GroundMask | 2048;
            // The 0.05 extra reach catches surfaces the sphere would otherwise reach just after
            // this frame's step.
            if (Physics.SphereCast(pos, Radius, step.normalized, out var hit, step.magnitude + 0.05f,
                mask, QueryTriggerInteraction.Ignore))
            {
                var ev = hit.collider.GetComponentInParent<EntityView>();
                // Nunca atinge quem atirou.
                if (!ev || ev.Id != IgnoreId)
                {
                    Finish(hit.point, ev);
                    return;
                }
            }
            transform.position = pos + step;
            // Below 0.1 m/s the facing is kept, since a near-zero velocity gives no usable
            // direction.
            if (AlignToVelocity && Velocity.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(Velocity);
            // Life is checked after moving, so expiry reports the final position with no entity.
            if (age >= Life)
                Finish(transform.position, null);
        }

        void Finish(Vector3 point, EntityView ev)
        {
            // Marking done first stops Update from finishing twice; finally destroys the shot even
            // if OnHit throws.
            done = true;
            try { OnHit?.Invoke(point, ev); }
            finally { UnityEngine.Object.Destroy(gameObject); }
        }
    }

    /// Anel de chão que cresce até o raio e some.
    public sealed class FxRing : MonoBehaviour
    {
        public float Radius = 1f;
        public float Life = 0.4f;

        float age;
        Material mat;
        Color col;

        void Start()
        {
            var r = GetComponent<Renderer>();
            if (r)
            {
                // Renderer.material hands back a per-renderer copy; OnDestroy frees it.
                mat = r.material;
                col = mat.color;
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            float a = Mathf.Clamp01(age / Life);
            // Ease-out: the diameter goes from 15% to 100% of 2 × Radius. At half life: 1 − 0.25 =
            // 0.75, lerp 0.7875, so the diameter is 1.575 × Radius.
            float d = Radius * 2f * Mathf.Lerp(0.15f, 1f, 1f - (1f - a) * (1f - a));
            transform.localScale = new Vector3(d, 0.01f, d);
            if (mat)
                mat.color = new Color(col.r, col.g, col.b, col.a * (1f - a));
            if (a >= 1f)
                Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (mat)
                Destroy(mat);
        }
    }
}
