using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tides
{
    /// Decalques de área que mostram onde um golpe cai ANTES de doer: área que
    /// ninguém vê é área de que ninguém escapa. O aviso usa os campos de chão
    /// (SkillFields) com a cor do golpe, e um disco que cresce até a hora do impacto.
    public sealed class Telegraph : MonoBehaviour
    {
        float t0, dur, radius;
        Transform fill;

        public static void Spawn(Vector3 pos, float radius, float duration, Color color)
        {
            Create(pos, radius, duration, color);
        }

        /// Aviso que devolve o handle — quem lança o golpe pode mantê-lo e
        /// movê-lo (MoveTo) ou cancelá-lo antes do impacto.
        public static Telegraph Create(Vector3 pos, float radius, float duration, Color color)
        {
            GameObject go = new GameObject("Aviso de golpe") { layer = 12 };
            // The heights are staggered (field 0.05, halo 0.06, fill 0.08) so the layers do not
            // flicker against each other.
            go.transform.position = pos + Vector3.up * 0.06f;
            Telegraph t = go.AddComponent<Telegraph>();
            t.t0 = Time.time;
            // The floor of 0.1 keeps Update from dividing by zero. Destroy still uses the raw
            // duration.
            t.dur = Mathf.Max(0.1f, duration);
            t.radius = radius;

            // Aviso no mesmo campo de chão que os efeitos de habilidade usam, escolhido
            // pela cor do golpe; o campo branco recebe a própria cor e fica aquecido.
            string zone = color.r > 0.8f && color.g < 0.4f && color.b < 0.3f ? "GlowZoneRed"
                         : (color.b > color.r && color.b > color.g) ? "GlowZoneBlue"
                         : (color.g > color.r && color.g > color.b) ? "GlowZoneGreen" : "GlowZoneWhite";
            GameObject zzz = SkillFields.Spawn(zone, pos + Vector3.up * 0.05f, Quaternion.identity,
                SkillFields.Fit(zone, radius, 0.2f, 8f), duration + 0.3f, true, go.transform);
            if (zzz) { if (zone == "GlowZoneWhite") Fx.Tint(zzz, color); SkillFields.Warm(zzz, 0.4f); }

            Mats.Prim(PrimitiveType.Cylinder, go.transform, Vector3.zero,
                new Vector3(radius * 2, 0.02f, radius * 2),
                Mats.Transparent(new Color(color.r, color.g, color.b, zzz ? 0.08f : 0.22f)), false).layer = 12; // halo fraco quando o campo já pinta o chão
            GameObject fg = Mats.Prim(PrimitiveType.Cylinder, go.transform,
                Vector3.up * 0.02f, new Vector3(0.1f, 0.02f, 0.1f),
                Mats.Transparent(new Color(color.r, color.g, color.b, 0.5f)), false);
            fg.layer = 12;
            t.fill = fg.transform;

            // Os decalques não jogam sombra nem recebem, e não colidem.
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>())
            { mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false; }
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) c.enabled = false;

            Destroy(go, duration + 0.15f);
            return t;
        }

        /// Reposiciona o aviso sobre um novo ponto.
        public void MoveTo(Vector3 pos) { transform.position = pos + Vector3.up * 0.06f; }

        /// O comando desfez-se: o aviso some na hora em vez de cobrar um golpe que não vem.
        public void Cancel() { Destroy(gameObject); }

        void Update()
        {
            float p = Mathf.Clamp01((Time.time - t0) / dur);
            // The disc reaches full size at the impact moment: radius 3 at half time gives a
            // diameter of 3.
            if (fill) fill.localScale = new Vector3(radius * 2 * p, 0.02f, radius * 2 * p);
        }
    }

    /// Forma de mira no chão: Leque para golpes em cone, Faixa para golpes em linha.
    public sealed class AimShape : MonoBehaviour
    {
        const int Seg = 12, Rings = 5;
        Mesh mesh;
        Vector3[] verts;
        float range, angle, width;
        bool cone;

        public static AimShape Cone(float range, float angle, Color c) { return Make(true, range, angle, 0f, c); }
        public static AimShape Line(float range, float width, Color c) { return Make(false, range, 0f, width, c); }

        static AimShape Make(bool cone, float range, float angle, float width, Color c)
        {
            // Seg is 12, so the shape shares layer 12 with the telegraph pieces. Changing Seg also
            // changes the layer.
            GameObject go = new GameObject("Mira de habilidade") { layer = Seg };
            AimShape a = go.AddComponent<AimShape>();
            a.cone = cone; a.range = range; a.angle = angle; a.width = width;
            // (5 + 1) * (12 + 1) = 78 vertices, 13 per ring. All of them sit at the origin until
            // the first Set, so the mesh shows nothing before then.
            a.verts = new Vector3[(Rings + 1) * (Seg + 1)];
            List<int> tris = new List<int>();
            for (int r = 0; r < Rings; r++)
                for (int i = 0; i < Seg; i++)
                {
                    // k2 is the same column on the next ring, e.g. r = 1, i = 0 gives k = 13 and
                    // k2 = 26.
                    int k = r * (Seg + 1) + i, k2 = k + Seg + 1;
                    tris.Add(k); tris.Add(k2); tris.Add(k + 1); tris.Add(k + 1); tris.Add(k2); tris.Add(k2 + 1);
                    tris.Add(k); tris.Add(k + 1); tris.Add(k2); tris.Add(k + 1); tris.Add(k2 + 1); tris.Add(k2); // face de baixo
                }
            a.mesh = new Mesh { name = "Mira" };
            a.mesh.vertices = a.verts; a.mesh.triangles = tris.ToArray();
            a.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = a.mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.Transparent(new Color(c.r, c.g, c.b, 0.30f));
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            return a;
        }

        /// Redesenha a partir da origem e da direção no plano do chão.
        public void Set(Vector3 origin, Vector3 dir)
        {
            dir.y = 0f;
            // A near-vertical or zero direction leaves the previous shape as it was.
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            // This is dir turned a quarter turn in the ground plane: forward (0,0,1) gives right
            // (1,0,0).
            Vector3 side = new Vector3(dir.z, 0, -dir.x);
            for (int r = 0; r <= Rings; r++)
                for (int i = 0; i <= Seg; i++)
                {
                    // Rings run from 0.6 out to range. With range 8, each ring adds (8 - 0.6) / 5
                    // = 1.48.
                    float u = i / (float)Seg, v = r / (float)Rings, dist = 0.6f + (range - 0.6f) * v, half;
                    Vector3 p;
                    if (cone)
                    {
                        half = Mathf.Lerp(-angle * 0.5f, angle * 0.5f, u);
                        p = origin + Quaternion.Euler(0, half, 0) * dir * dist;
                    }
                    else
                    {
                        half = Mathf.Lerp(-width * 0.5f, width * 0.5f, u);
                        p = origin + dir * dist + side * half;
                    }
                    // O chão é ondulado: a forma acompanha a altura do terreno.
                    p.y = ZoneRuntime.GroundY(p.x, p.z, origin.y + 3f) + 0.09f;
                    verts[r * (Seg + 1) + i] = p;
                }
            mesh.vertices = verts; mesh.RecalculateBounds();
        }

        public void Cancel() { Destroy(gameObject); }
        void OnDestroy() { if (mesh) Destroy(mesh); }
    }
    /// Teclas por intenção: a tecla lida é a que o jogador escolheu nos atalhos (Binds).
    /// Leitura RAW — não olha os eixos do Input Manager.
    public static class Keys
    {
        /// Injeção de teste: Act devolve verdadeiro uma vez para este id e o apaga.
        public static string TestPress;

        public static bool Down(KeyCode k) { return Input.GetKeyDown(k) || TouchUi.Down(k); }
        public static bool Held(KeyCode k) { return Input.GetKey(k) || TouchUi.Held(k); }
        /// <summary>
        /// 323 is KeyCode.Mouse0, so button b maps to the matching mouse code: b = 1 gives 324,
        /// Mouse1. The touch layer is then queried with that code.
        /// </summary>
        public static bool Mouse(int b) { if (!TouchUi.On) return Input.GetMouseButton(b); return TouchUi.Held((KeyCode)(323 + b)); }
        /// Clique do mouse, ou o botão equivalente do toque quando TouchUi está ligado.
        public static bool MouseDown(int b) { if (!TouchUi.On) return Input.GetMouseButtonDown(b); return TouchUi.Down((KeyCode)(323 + b)); }
        public static bool MouseUp(int b) { if (!TouchUi.On) return Input.GetMouseButtonUp(b); return TouchUi.Up((KeyCode)(323 + b)); }
        /// Códigos 323…329 são os cliques do mouse — no Input do Unity,
        /// tecla e botão do mouse são a mesma enum.
        static bool IsMouse(KeyCode k) { return k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6; }
        /// A tecla vale? Cliques do mouse não contam com o toque ligado; nenhuma tecla
        /// conta enquanto um atalho é capturado nem no frame logo depois da captura.
        static bool Real(KeyCode k)
        { return IsMouse(k) && TouchUi.On ? false : k != 0 && !Binds.Capturing && Time.frameCount > Binds.CaptureEndFrame + 1; }
        /// Ação por id: tecla escolhida, botão de toque padrão ou, em Act, a injeção de teste.
        public static bool Act(string id)
        { if (TestPress == id) { TestPress = null; return true; } KeyCode k = Binds.Get(id); return (Real(k) && Input.GetKeyDown(k)) || TouchUi.Down(Binds.Def(id)); }
        /// <summary>
        /// Unlike Act, ActHeld and ActUp ignore TestPress.
        /// </summary>
        public static bool ActHeld(string id) { KeyCode k = Binds.Get(id); return (Real(k) && Input.GetKey(k)) || TouchUi.Held(Binds.Def(id)); }
        public static bool ActUp(string id) { KeyCode k = Binds.Get(id); return (Real(k) && Input.GetKeyUp(k)) || TouchUi.Up(Binds.Def(id)); }
    }
}
