/*
 * Picks icon names for a few item families by probing which textures exist, and runs an off-map
 * preview stage for the skin wardrobe. WardrobeStage owns a disabled camera and three stage lights
 * that only see layer 29. Each LateUpdate it destroys itself once the skins panel is closed, and
 * rebuilds the doll when the appearance, skin or equipped gear changes. It then renders at most
 * one queued skin thumbnail and, unless it is holding, renders the doll into View. Thumbnails sit
 * in a static cache tied to one appearance-and-faction string, and Shoot switches off fog and
 * world directional lights only for the length of each render.
 */
using System.Collections.Generic;
using UnityEngine;
using SidekickCharacters;

namespace Tides
{
    /// <summary>Quais peças usam ícone de verdade; as demais recebem null.</summary>
    public static class SaqueArt
    {
        /// <summary>
        /// Every lookup goes through Art2D.Tex, so a name is returned only when that texture
        /// exists, except the fixed fallbacks "map_icons_a_3" and "map_icons_c_4". Families not
        /// listed here, and a null def, give null.
        /// </summary>
        public static string Icon(ItemDef d, int tier)
        {
            if (d == null) return null;
            switch (d.Family)
            {
                case "rune":
                case "soul":
                case "relic":
                    string soul = d.Family + "_" + tier;
                    // Example: Family "soul", tier 3 tries "soul_3", then "essence_3", and returns
                    // null if neither exists.
                    return Art2D.Tex(soul) ? soul : (Art2D.Tex("essence_" + tier) ? "essence_" + tier : null);
                case "artfrag":
                case "artpiece":
                    string toka = d.Family + "_" + tier;
                    return Art2D.Tex(toka) ? toka : "map_icons_a_3";
                case "tmap":
                    // Tries, in order, the zone-specific map, the generic "tmap", the agenda
                    // treasure icon, then "dmap_" plus tier.
                    string tm = "tmap_" + d.Zone;
                    if (Art2D.Tex(tm)) return tm;
                    if (Art2D.Tex("tmap")) return "tmap";
                    if (Art2D.Tex("ic_agenda_treasure")) return "ic_agenda_treasure";
                    return Art2D.Tex("dmap_" + tier) ? "dmap_" + tier : "map_icons_c_4";
            }
            return null;
        }
    }

    /// <summary>O palco do guarda-roupa: um boneco longe do mundo, desenhado por uma câmera própria numa
    /// textura-alvo, para escolher a pele e ver como cada peça fica nele.</summary>
    public sealed class WardrobeStage : MonoBehaviour
    {
        /// <summary>
        /// ViewW and ViewH size the live preview texture, and ThumbW and ThumbH size each skin
        /// thumbnail.
        /// </summary>
        private const int ViewW = 860, ViewH = 1032, ThumbW = 288, ThumbH = 376;
        // Lá longe, fora do mapa.
        private static readonly Vector3 Base = new Vector3(0f, -1000f, 0f);
        // As miniaturas das peças são montadas aqui, uma por quadro, e a imagem de cada uma fica guardada (`thumbs`).
        private static readonly Vector3 ThumbSpot = new Vector3(24f, 0f, 0f);
        // Valem para a aparência em `thumbsFor` e são descartadas quando ela muda.
        private static readonly Dictionary<string, Texture2D> thumbs = new Dictionary<string, Texture2D>();
        /// <summary>
        /// The key is "appearance|faction", which always contains a '|', so the empty starting
        /// value never matches and the first LateUpdate always starts from an empty cache.
        /// </summary>
        private static string thumbsFor = "";

        private UnityEngine.Camera cam;
        private Light key, fill, rim;
        /// <summary>
        /// Skin ids asked for through Thumb, drawn first-in first-out, one per frame. Thumb keeps
        /// duplicates out.
        /// </summary>
        private readonly List<string> queue = new List<string>();
        // Luzes direcionais do mundo: apagadas durante o retrato e devolvidas ao estado anterior.
        private readonly List<Light> world = new List<Light>();
        private readonly List<bool> worldOn = new List<bool>();
        /// <summary>
        /// Starting at -99 makes the first Shoot scan the world lights right away.
        /// </summary>
        private float lightsAt = -99f;
        /// <summary>
        /// Null at first, so the first LateUpdate always builds a doll.
        /// </summary>
        private string builtKey;
        /// <summary>
        /// Number of LateUpdates that still skip the View render after a rebuild.
        /// </summary>
        private int hold;
        private bool firstShot = true;

        /// <summary>
        /// Yaw is in degrees added to a base of 180. Zoom feeds Mathf.Lerp in Shoot, which clamps
        /// it to 0..1.
        /// </summary>
        public float Yaw, Zoom;
        public string Skin = "";
        public bool Gear = true;

        public RenderTexture View;
        public GameObject Doll;
        /// <summary>Maior tempo gasto numa miniatura, em milissegundos.</summary>
        public float SlowestThumbMs;
        public PolygonBodyModel Model => Doll ? Doll.GetComponent<PolygonBodyModel>() : null;
        /// <summary>
        /// Counts only cached textures that Unity still considers alive, so destroyed entries are
        /// left out.
        /// </summary>
        public int ThumbsReady =>
            System.Linq.Enumerable.Count(thumbs, t => t.Value);

        private static void DropThumbs()
        {
            foreach (var t in thumbs.Values) if (t) Destroy(t);
            thumbs.Clear();
            thumbsFor = "";
        }
        /// <summary>
        /// Frees the static thumbnail textures when the application quits, since no instance owns
        /// them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void HookQuit() => Application.quitting += DropThumbs;

        /// <summary>
        /// AddComponent runs Awake at once, so the camera, lights and floor are created as children
        /// already placed at Base.
        /// </summary>
        public static WardrobeStage Create()
            => new GameObject("Guarda-roupa (prévia)") { transform = { position = Base } }.AddComponent<WardrobeStage>();

        private void Awake()
        {
            // Stage lights are directional, cast no shadows, touch only layer 29 and start
            // disabled. Shoot switches them on only while it renders.
            Light L(string n, Vector3 dir, float power, Color c)
            {
                var light = new GameObject(n).AddComponent<Light>();
                light.transform.SetParent(transform, false);
                light.type = LightType.Directional;
                light.transform.rotation = Quaternion.LookRotation(dir.normalized);
                light.intensity = power; light.color = c; light.shadows = LightShadows.None;
                light.cullingMask = 1 << 29; light.enabled = false;
                return light;
            }

            var cg = new GameObject("Câmera");
            cg.transform.SetParent(transform, false);
            cam = cg.AddComponent<UnityEngine.Camera>();
            // While disabled, the camera draws only when Shoot calls Render explicitly.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.075f, 0.095f, 0.135f, 1f);
            cam.cullingMask = 1 << 29;
            cam.fieldOfView = 28f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 30f;
            cam.allowHDR = false;

            key = L("Luz principal", new Vector3(0.55f, -0.55f, 0.8f), 1.25f, new Color(1f, 0.97f, 0.92f));
            fill = L("Luz de preenchimento", new Vector3(-0.8f, -0.15f, 0.5f), 0.45f, new Color(0.75f, 0.85f, 1f));
            rim = L("Luz de contorno", new Vector3(0.2f, -0.35f, -1f), 0.55f, new Color(1f, 0.92f, 0.8f));

            // Floor disc under the doll, moved to layer 29 so only the stage camera sees it.
            var floor = Mats.Prim(PrimitiveType.Cylinder, transform,
                                  new Vector3(0f, -0.03f, 0f), new Vector3(1.9f, 0.03f, 1.9f),
                                  Mats.Lit(new Color(0.16f, 0.18f, 0.23f)), false);
            floor.name = "Chão";
            floor.layer = 29;

            // 24-bit depth with 4x MSAA. The texture is released and destroyed in OnDestroy.
            View = new RenderTexture(ViewW, ViewH, 24, RenderTextureFormat.ARGB32)
            {
                name = "Guarda-roupa",
                antiAliasing = 4,
            };
        }

        private void OnDestroy()
        {
            if (cam) cam.targetTexture = null;
            if (View) { View.Release(); Destroy(View); }
        }

        /// <summary>Miniatura da pele `id`, ou `null` enquanto o palco ainda não a desenhou (ela entra na fila).</summary>
        public Texture Thumb(string id)
        {
            // A null id is treated as "" for both the cache and the queue.
            if (thumbs.TryGetValue(id ?? "", out var t) && t) return t;
            if (!queue.Contains(id ?? "")) queue.Add(id ?? "");
            return null;
        }

        private void LateUpdate()
        {
            var g = Game.I; var net = Net.I;
            // Any missing piece of game state, or a panel other than "skins", ends the stage.
            if (g == null || net == null || g.State != Game.St.World || g.Hud == null
                || g.Hud.Panel != "skins" || net.Self == null)
            { Destroy(gameObject); return; }     // saiu do mundo ou fechou o guarda-roupa
            var self = net.Self;
            var look = self.Appearance + "|" + self.Faction;
            // A new look makes every cached thumbnail and every pending request obsolete.
            if (thumbsFor != look) { DropThumbs(); queue.Clear(); thumbsFor = look; }

            // Com `Gear`, a arma e a capa equipadas entram na prévia.
            var wid = Gear ? self.Equipped("weapon").Id : "";
            var cid = Gear ? self.Equipped("cape").Id : "";
            // Example: look "A|F", Skin "s1" and Gear off give "A|F|s1||", so changing skin,
            // weapon or cape forces a Rebuild.
            var key = look + "|" + Skin + "|" + wid + "|" + cid;
            if (key != builtKey) { builtKey = key; Rebuild(self, wid, cid); }
            // With Yaw 0 the doll turns 180° to face the camera, which sits on the -z side.
            if (Doll) Doll.transform.localRotation = Quaternion.Euler(0f, 180f + Yaw, 0f);

            // Uma miniatura por quadro.
            if (queue.Count > 0)
            {
                var id = queue[0]; queue.RemoveAt(0);
                var t0 = Time.realtimeSinceStartup;
                // A failed thumbnail is logged and not re-queued. A later Thumb call for the same
                // id queues it again.
                try { MakeThumb(self, id); } catch (System.Exception e) { Debug.LogWarning("Guarda-roupa: miniatura de '" + id + "' falhou: " + e.Message); }
                SlowestThumbMs = Mathf.Max(SlowestThumbMs, (Time.realtimeSinceStartup - t0) * 1000f);
            }

            // If the render texture lost its GPU storage it is recreated and drawn this frame with
            // no hold.
            if (!View.IsCreated()) { View.Create(); hold = 0; }
            if (hold > 0)
            {
                // Logo após trocar o boneco, reaplica o modelo por dois quadros antes de voltar a desenhar.
                hold--;
                var model = Model;
                if (model) model.Apply();
            }
            else
            {
                Shoot(View, Base, Zoom);
            }
        }

        /// <summary>Refaz o boneco da prévia com a pele `Skin`, a arma <paramref name="weapon"/> na mão e a
        /// capa <paramref name="cape"/>.</summary>
        private void Rebuild(SelfState self, string weapon, string cape)
        {
            // Unity's Destroy takes effect at the end of the frame, so the old doll still exists
            // during this one.
            if (Doll) Destroy(Doll);
            var data = CharacterBuilder.Parse(self.Appearance);
            // The outfit comes from the equipped chest piece, and 29 puts the doll on the stage
            // layer.
            Doll = CharacterBuilder.Build(data, CharacterBuilder.OutfitFor(self.Equipped("chest").Id),
                                          29, false, false, self.Faction, Skin);
            Doll.name = "Boneco da prévia";
            Doll.transform.SetParent(transform, false);
            Doll.transform.localPosition = Vector3.zero;

            var wdef = GameData.Item(weapon);
            var armed = wdef != null && wdef.Kind == "weapon";
            var anim = Doll.GetComponent<Animator>();
            // Armed dolls get humanoid clips in the style of the weapon family, and unarmed ones
            // get the creator clips for their gender.
            if (anim) Doll.AddComponent<ActorAnim>().Init(anim, armed ? Clips.Humanoid(Clips.StyleFor(wdef.Family)) : Clips.Creator(data.Gender == AvatarGender.Female));
            // Example: tier 6 is drawn as 4 and tier 0 as 1.
            if (armed) HeldWeapon.Attach(Doll, wdef.Family, Mathf.Clamp(wdef.Tier, 1, 4), 29);
            var cdef = GameData.Item(cape);
            if (cdef != null && cdef.Kind == "cape") Cape.Attach(Doll, cdef, 29);
            var model = Doll.GetComponent<PolygonBodyModel>();
            if (model) model.Apply();
            // Only the very first build renders at once. After later builds hold = 2, so the same
            // LateUpdate drops it to 1 and the next to 0, and View is drawn again on the third
            // frame.
            if (firstShot) { firstShot = false; return; }
            hold = 2;
        }

        /// <summary>Monta a miniatura da pele `id`: um boneco temporário em `ThumbSpot`, fotografado numa
        /// textura com antialiasing e copiado para uma Texture2D.</summary>
        private void MakeThumb(SelfState self, string id)
        {
            // An empty outfit, so the thumbnail shows the skin alone, without the equipped chest
            // piece.
            var d = CharacterBuilder.Build(CharacterBuilder.Parse(self.Appearance),
                                           CharacterBuilder.OutfitFor(""), 29, false, false, self.Faction, id);
            d.transform.SetParent(transform, false);
            d.transform.localPosition = ThumbSpot;
            d.transform.localRotation = Quaternion.Euler(0f, 196f, 0f);
            var an = d.GetComponent<Animator>();
            if (an)
            {
                var a = d.AddComponent<ActorAnim>();
                a.Init(an, Clips.Humanoid("melee"));
                a.Snap();
            }
            var m = d.GetComponent<PolygonBodyModel>();
            if (m) m.Apply();

            // Re-rendering an id destroys its previous texture first, so the cache never keeps two
            // for one skin.
            if (thumbs.TryGetValue(id, out var old) && old) Destroy(old);
            // The draft texture has depth and 4x MSAA for rendering. The flat one has neither and
            // is the texture read back.
            var draft = RenderTexture.GetTemporary(ThumbW, ThumbH, 16, RenderTextureFormat.ARGB32,
                                                   RenderTextureReadWrite.sRGB, 4);
            var flat = RenderTexture.GetTemporary(ThumbW, ThumbH, 0, RenderTextureFormat.ARGB32,
                                                  RenderTextureReadWrite.sRGB, 1);
            var t = new Texture2D(ThumbW, ThumbH, TextureFormat.RGBA32, false) { name = "Miniatura " + id };
            t.wrapMode = TextureWrapMode.Clamp;
            try
            {
                // With zoom 0 and pull 0.9 the camera sits 5.2 × 0.9 = 4.68 back, aiming 1.1 above
                // ThumbSpot.
                Shoot(draft, Base + ThumbSpot, 0f, 0.9f);
                Graphics.Blit(draft, flat);                                // resolve o MSAA
                var prev = RenderTexture.active;
                RenderTexture.active = flat;
                t.ReadPixels(new Rect(0, 0, ThumbW, ThumbH), 0, 0);
                // Uploads the pixels and frees the CPU-side copy, so the texture can no longer be
                // read on the CPU.
                t.Apply(false, true);
                RenderTexture.active = prev;
            }
            finally
            {
                RenderTexture.ReleaseTemporary(draft);
                RenderTexture.ReleaseTemporary(flat);
                // Deactivating hides the temporary doll at once, since Destroy only acts at the
                // end of the frame.
                d.SetActive(false);
                Destroy(d);
            }
            thumbs[id] = t;
        }

        /// <summary>Fotografa o ponto <paramref name="spot"/> em <paramref name="target"/> com as luzes do palco,
        /// sem neblina e sem as luzes direcionais do mundo.</summary>
        private void Shoot(RenderTexture target, Vector3 spot, float zoom, float pull = 1f)
        {
            // Zoom 0 aims 1.1 up from 5.2 away with the camera 0.2 higher. Zoom 1 aims 1.6 up from
            // 1.35 away, 0.04 higher.
            var aim = spot + Vector3.up * Mathf.Lerp(1.1f, 1.6f, zoom);
            var dist = Mathf.Lerp(5.2f, 1.35f, zoom) * pull;
            cam.transform.position = aim + new Vector3(0f, Mathf.Lerp(0.2f, 0.04f, zoom), -dist);
            cam.transform.LookAt(aim);
            // Matches the target's shape: 860/1032 ≈ 0.83 for View and 288/376 ≈ 0.77 for
            // thumbnails.
            cam.aspect = (float)target.width / target.height;
            cam.targetTexture = target;

            // A lista de luzes direcionais do mundo é revista a cada 2 s.
            if (Time.unscaledTime - lightsAt > 2f)
            {
                lightsAt = Time.unscaledTime;
                world.Clear();
                // Skips inactive objects, the stage's own three lights and any non-directional
                // light.
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (l && l != key && l != fill && l != rim && l.type == LightType.Directional)
                        world.Add(l);
            }
            // worldOn lines up with world by index, so each light gets back its own earlier state.
            worldOn.Clear();
            foreach (var l in world)
            {
                worldOn.Add(l && l.enabled);
                if (l) l.enabled = false;
            }
            bool fog = RenderSettings.fog;
            // Only the Flat ambient mode is overridden. Other ambient modes are left as they are.
            bool envAmbient = RenderSettings.ambientMode == UnityEngine.Rendering.AmbientMode.Flat;
            var ambColor = RenderSettings.ambientLight;
            RenderSettings.fog = false;
            // Com ambiente de cor fixa, usa um tom neutro durante o retrato.
            if (envAmbient) RenderSettings.ambientLight = new Color(0.40f, 0.42f, 0.48f);
            key.enabled = fill.enabled = rim.enabled = true;
            try
            {
                // The inner finally restores fog, ambient light and world lights even if Render
                // throws. The outer one then turns the stage lights off and unbinds the target.
                try { cam.Render(); }
                finally { RenderSettings.fog = fog; if (envAmbient) RenderSettings.ambientLight = ambColor; for (int i = 0; i < world.Count; i++) if (world[i]) world[i].enabled = worldOn[i]; }
            }
            finally
            {
                key.enabled = fill.enabled = rim.enabled = false;
                cam.targetTexture = null;
            }
        }
    }
}
