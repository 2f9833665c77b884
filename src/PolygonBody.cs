/*
 * Builds a humanoid character body from a prefab in the art catalog. The prefab can be replaced by
 * a skin row's art. Accessory renderers are hidden, and the player's skin tone is painted onto the
 * materials. A head built elsewhere is mounted on a proxy that follows the head bone, and bones
 * are thickened from the muscle slider. Two JSON tables in Resources are loaded lazily into static
 * caches. Build calls For, LoadSkins and Repaint, then ApplyBody, and ApplyBody only works on a
 * root that Build gave a PolygonBodyModel. That component keeps the per-body state and reapplies
 * bone scales and the proxy pose every LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>Corpo da loja, já separado da cabeça e rigado. O preview e o personagem jogável usam o mesmo caminho.</summary>
    public static class PolygonBody
    {
        /// <summary>
        /// True unless the variable is exactly "sidekick" (case-sensitive); an unset variable gives
        /// null, which also leaves it true.
        /// </summary>
        public static bool Enabled = System.Environment.GetEnvironmentVariable("TIDES_CORPO") != "sidekick";

        /// <summary>
        /// Multiplied by Grip.F("head.k", 1f) both when shrinking reparented head gear and when
        /// sizing the mounted head; with the default grip that factor is 0.88.
        /// </summary>
        public const float HeadShrink = 0.88f;

        /// <summary>
        /// Key is the art key checked with Art.Has and spawned; Scale is only used when it has
        /// exactly three entries; Skin is a flat list of RGB triples on a 0–255 scale.
        /// </summary>
        [Serializable] public class Body { public string Key; public int Faction; public bool Female; public float[] Scale; public int[] Skin; }
        [Serializable] private class Table { public List<Body> Bodies = new List<Body>(); }
        [Serializable] private class SkinRow
        {
            public string Id; public string Name; public string Art; public string Pack;
            public int Faction; public bool Female; public bool CoversHead; public bool Fused;
            public float[] Scale; public int[] Skin;
        }
        [Serializable] private class SkinTable { public List<SkinRow> Skins = new List<SkinRow>(); }
        /// <summary>
        /// Null means not loaded yet; Load and LoadSkins fill these once and never reload.
        /// </summary>
        private static List<Body> bodies;
        private static Dictionary<string, SkinRow> skinRows;
        /// <summary>
        /// A missing asset leaves an empty list rather than null, so later calls skip the load and
        /// For returns null.
        /// </summary>
        private static void Load()
        {
            if (bodies != null) return;
            var file = Resources.Load<TextAsset>("PolygonBodies");
            bodies = file ? JsonUtility.FromJson<Table>(file.text).Bodies : new List<Body>();
        }

        /// <summary>
        /// Resolves the body in four steps: exact faction and gender, then a faction-0 row of that
        /// gender, then any row of that gender, then the first row. It returns null only when the
        /// table is empty. For example, faction 3 female with only a faction-0 female row returns
        /// that row.
        /// </summary>
        public static Body For(int faction, bool female)
        {
            Load();
            // Faction 0 means unspecified: the account's faction is used, and if that is also 0
            // (or there is no Net instance) faction 2 is used.
            if (faction == 0) faction = Net.I ? Net.I.AccountFaction : 0;
            if (faction == 0) faction = 2;
            return bodies.FirstOrDefault(b => b.Faction == faction && b.Female == female)
                ?? bodies.FirstOrDefault(b => b.Faction == 0 && b.Female == female)
                ?? bodies.FirstOrDefault(b => b.Female == female)
                ?? bodies.FirstOrDefault();
        }

        /// <summary>
        /// With customization, BodyType 50 and above counts as female, regardless of Gender.
        /// </summary>
        public static bool IsFemale(AvatarData a)
        {
            if (a.Customization == null) return a.Gender == AvatarGender.Female;
            return a.Customization.BodyType >= 50;
        }

        /// <summary>
        /// Plain case-insensitive substring match anywhere in the name, so "Chr_Hood_01" matches
        /// "Hood".
        /// </summary>
        private static bool Named(string name, string[] list) => list.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Stricter than Named: the name is split on underscore, space and hyphen, and a part must
        /// start with an entry. "SM_Hair_02" matches "Hair", but "Chair" does not, because "Hair"
        /// is not at the start of that part.
        /// </summary>
        private static bool Tagged(string name, string[] list)
        {
            foreach (var part in name.Split('_', ' ', '-'))
                foreach (var f in list)
                    if (part.StartsWith(f, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Checked with Tagged; matching renderers are disabled in Build, except the main body mesh
        /// and, when a skin is applied, head gear.
        /// </summary>
        private static readonly string[] HideNames = {
            "Cape", "Cloak", "Hood", "Wep", "Weapon", "Hair", "Ear", "Helmet", "Crown", "Tiara", "Shoulders", "Glasses",
            "Beard", "Moustache", "Mustache", "Eyebrow", "Shield", "Backpack", "Bag", "Roll", "Quiver" };

        /// <summary>Gorro fundido com a cabeça não pode ser escondido, senão some o rosto.</summary>
        private static readonly string[] HeadCover = {
            "Helmet", "Hood", "Hat", "Attach_Soldier", "Headdress", "Headwrap", "Cowl", "Turban" };
        /// <summary>Coroa, tiara e óculos ficam com o visual do personagem, mas vão à cabeça.</summary>
        private static readonly string[] HeadAdorn = {
            "Crown", "Tiara", "Goggles", "Circlet", "Mask" };

        /// <summary>Cor de pele real do Polygon: tons fixos junto das roupas. As cores da paleta do Sidekick não
        /// batem com essa pele, então o tom do jogador não alcança as mãos e o pescoço.
        /// Aqui a paleta vira a referência do slider: onde a malha usa um desses tons, vira o tom do jogador.</summary>
        private static readonly Dictionary<string, Texture2D> skinCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by source material id, tone index and palette. A destroyed cached material fails
        /// the truthiness check and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Material> skinMats = new Dictionary<string, Material>();

        /// <summary>
        /// Fills skinRows even when the asset is missing, so a missing file is not retried. A later
        /// row with a repeated Id replaces the earlier one in skinRows, while GameData keeps the
        /// first definition and only gets its Art overwritten.
        /// </summary>
        private static void LoadSkins()
        {
            if (skinRows != null) return;
            skinRows = new Dictionary<string, SkinRow>();
            var file = Resources.Load<TextAsset>("Skins");
            if (!file) return;
            foreach (var s in JsonUtility.FromJson<SkinTable>(file.text).Skins)
            {
                skinRows[s.Id] = s;
                // Já catalogada só ganha o corpo; as demais entram aqui.
                var known = GameData.Skin(s.Id);
                if (known != null) { known.Art = s.Art; continue; }
                GameData.AddSkin(new SkinDef { Id = s.Id, Name = s.Name, Art = s.Art, Pack = s.Pack,
                    Faction = s.Faction, Female = s.Female, CoversHead = s.CoversHead });
            }
        }

        /// <summary>Todas as skins catalogadas, incluindo as carregadas da tabela de skins.</summary>
        public static IEnumerable<SkinDef> AllSkins() { LoadSkins(); return GameData.Skins.Values; }
        /// <summary>
        /// False for null or empty ids, unknown ids, or rows whose art is not in the catalog.
        /// </summary>
        public static bool HasSkinArt(string skin)
        {
            LoadSkins();
            return !string.IsNullOrEmpty(skin) && skinRows.TryGetValue(skin, out var r) && Art.Has(r.Art);
        }
        /// <summary>Skin fundida: um prefab só, cabeça inclusa.</summary>
        public static bool SkinFused(string skin)
        {
            LoadSkins();
            return !string.IsNullOrEmpty(skin) && skinRows.TryGetValue(skin, out var r) && r.Fused;
        }
        public static bool CoversHead(string skin)
        {
            LoadSkins();
            return !string.IsNullOrEmpty(skin) && skinRows.TryGetValue(skin, out var r) && r.CoversHead;
        }

        /// <summary>Monta o corpo Polygon. A cabeça vem do Sidekick, criada por makeHead.</summary>
        public static GameObject Build(AvatarData avatar, int faction, Func<bool, GameObject> makeHead, string skin = null)
        {
            // The default body must resolve and exist in the art catalog even when a skin will
            // replace it, or Build throws before skins are considered.
            var def = For(faction, IsFemale(avatar));
            if (def == null || !Art.Has(def.Key)) throw new InvalidOperationException("Corpo Polygon não encontrado no catálogo de arte.");
            LoadSkins();
            SkinRow srow = null;
            bool bald = false;
            // A skin row replaces the body definition. Its Scale is used only with exactly three
            // entries and its Skin palette only with at least three; otherwise the default body's
            // values carry over. Faction and gender come from the row.
            if (!string.IsNullOrEmpty(skin) && skinRows.TryGetValue(skin, out srow) && Art.Has(srow.Art))
            {
                def = new Body { Key = srow.Art, Faction = srow.Faction, Female = srow.Female,
                    Scale = srow.Scale is { Length: 3 } ? srow.Scale : def.Scale,
                    Skin = srow.Skin is { Length: >= 3 } ? srow.Skin : def.Skin };
                bald = srow.CoversHead;
            }
            else srow = null;
            var root = Art.Spawn(def.Key, Vector3.zero, Quaternion.identity, null, true);
            root.name = "Corpo " + def.Key;
            var anim = root.GetComponentInChildren<Animator>();
            if (!anim || !anim.isHuman)
            {
                UnityEngine.Object.Destroy(root);
                throw new InvalidOperationException("Corpo Polygon sem esqueleto humanoide: " + def.Key);
            }
            // When the Animator sits on a child, that child becomes the root: it is detached
            // keeping its world pose, the wrapper is destroyed, and the new root is moved back to
            // the origin.
            if (anim.gameObject != root)
            {
                var extracted = anim.gameObject;
                extracted.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(root);
                root = extracted;
                root.transform.position = Vector3.zero;
                root.transform.rotation = Quaternion.identity;
            }
            // Includes inactive renderers. The main body is the mesh with the most vertices among
            // the visible ones, or among all if none is visible.
            var smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.sharedMesh).ToList();
            var displayed = smrs.Where(s => s.enabled && s.gameObject.activeInHierarchy).ToList();
            if (smrs.Count == 0)
            {
                UnityEngine.Object.Destroy(root);
                throw new InvalidOperationException("Corpo Polygon sem malha: " + def.Key);
            }
            var body = (displayed.Count > 0 ? displayed : smrs).OrderByDescending(s => s.sharedMesh.vertexCount).First();
            var headGear = new List<Renderer>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == body) continue;
                // Skin com gorro: o gorro vai junto com o proxy da cabeça. Cabelo e orelha não contam como gorro.
                if (srow != null && (Named(r.name, HeadCover) || Named(r.name, HeadAdorn)) && !Named(r.name, new[] { "Hair", "Ear" }))
                {
                    headGear.Add(r);
                    continue;
                }
                if (Tagged(r.name, HideNames)) r.enabled = false;
            }
            body.updateWhenOffscreen = true;

            // Only renderers still enabled and active are repainted, so accessories hidden above
            // keep their original materials; particle renderers are skipped.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r.enabled && r.gameObject.activeInHierarchy && r is not ParticleSystemRenderer) Repaint(r, def, avatar);

            var head = anim.GetBoneTransform(HumanBodyBones.Head);
            if (!head) throw new InvalidOperationException("Corpo Polygon sem osso da cabeça: " + def.Key);
            // Proxy da cabeça: segue o movimento do osso da cabeça, mas não a escala minúscula que o esconde.
            var proxy = new GameObject("CabecaProcurador").transform;
            // The proxy is a sibling of the head bone with the same local pose. The head bone is
            // later shrunk to hide it, which would also shrink its children, so the head model and
            // gear ride on the proxy instead.
            proxy.SetParent(head.parent, false);
            proxy.localPosition = head.localPosition;
            proxy.localRotation = head.localRotation;
            proxy.localScale = Vector3.one;
            var pbm = root.AddComponent<PolygonBodyModel>();
            pbm.Animator = anim;
            pbm.Head = head;
            pbm.Proxy = proxy;
            pbm.Def = def;
            pbm.Bald = bald;
            pbm.Skin = srow != null ? srow.Id : "";
            // Skin com gorro: o gorro preso ao osso da cabeça passa a morar no proxy, para seguir o osso correto.
            foreach (var g in headGear)
            {
                var t = g.transform;
                while (t.parent && t.parent != head && t.parent != root.transform) t = t.parent;
                if (t.parent == head)
                {
                    // Local values are kept, because the proxy starts with the head's local pose.
                    // Multiplying by k, e.g. 0.88, pulls the gear toward the proxy origin and
                    // shrinks it by the same factor.
                    t.SetParent(proxy, false);
                    // Grip afina o gorro sobre a cabeça.
                    float k = HeadShrink * Grip.F("head.k", 1f);
                    t.localPosition *= k;
                    t.localScale *= k;
                }
                pbm.HeadGear.Add(g);
            }
            GameObject hm = null;
            // A throwing or null head factory leaves HideHead false, so the Polygon body's own
            // head stays visible.
            try { hm = makeHead(bald); }
            catch (Exception e) { Debug.LogWarning("Cabeça Sidekick falhou, mantendo a cabeça do boneco Polygon: " + e.Message); }
            if (hm)
            {
                hm.transform.position = Vector3.zero;
                hm.transform.rotation = Quaternion.identity;
                var bone = CharacterBuilder.FindBone(hm.transform, "Head", "head");
                var headAnim = hm.GetComponent<Animator>();
                // The head model's own Animator is removed; from here it only follows the proxy.
                if (headAnim) UnityEngine.Object.Destroy(headAnim);
                // Per-axis body scale times the shrink factor; Scale (1,1,1) with default grip
                // gives (0.88,0.88,0.88).
                var s = def.Scale is { Length: 3 } ? new Vector3(def.Scale[0], def.Scale[1], def.Scale[2]) : Vector3.one;
                s *= HeadShrink * Grip.F("head.k", 1f);

                // anchor is the body's head bone in root space. localBone is the head model's head
                // bone in the model's space, or anchor when no such bone is found.
                var anchor = root.transform.InverseTransformPoint(head.position);
                var localBone = bone ? hm.transform.InverseTransformPoint(bone.position) : anchor;
                var fitted = new GameObject("CabecaEncaixe").transform;
                fitted.SetParent(proxy, false);
                fitted.rotation = root.transform.rotation;
                // Divides by the proxy's world x scale so the mount's world size comes out close
                // to s. With a proxy lossy scale of 0.01 and s 0.88, the local scale is 88. The
                // floor avoids division by zero.
                float lossy = Mathf.Max(0.000001f, proxy.lossyScale.x);
                fitted.localScale = new Vector3(s.x / lossy, s.y / lossy, s.z / lossy);
                // Offsets the mount so the model's head bone lands on the anchor. With anchor y
                // 1.6, localBone y 1.7 and s 0.88, the origin goes to 0.104, and the bone ends at
                // 0.104 + 1.496 = 1.6.
                fitted.position = root.transform.TransformPoint(anchor - Vector3.Scale(s, localBone));

                hm.transform.SetParent(fitted, false);
                hm.transform.localPosition = Vector3.zero;
                hm.transform.localRotation = Quaternion.identity;
                hm.transform.localScale = Vector3.one;
                // Prefixes every transform in the head model, root included, so its bone names
                // stay distinct from the body's.
                foreach (var t in hm.GetComponentsInChildren<Transform>(true)) t.name = "SKH_" + t.name;

                pbm.HeadModel = hm;
                pbm.HideHead = true;
                // Hides the Polygon head; Apply repeats this every LateUpdate while HideHead is
                // set.
                head.localScale = Vector3.one * 0.0001f;
            }
            if (avatar.Customization != null) ApplyBody(root, avatar.Customization);
            return root;
        }

        /// <summary>
        /// Works in two stages on a cloned material: it sets the skin color properties, then
        /// recolors texture pixels close to the palette tones. Nothing changes without a material
        /// or without at least one palette triple.
        /// </summary>
        private static void Repaint(Renderer smr, Body def, AvatarData avatar)
        {
            var original = smr.sharedMaterial;
            if (!original || def.Skin == null || def.Skin.Length < 3) return;
            // A cache hit returns before the texture stage, because the cached clone already
            // received the recolored texture.
            string matKey = original.GetInstanceID() + "|" + avatar.SkinTone + "|" + string.Join(",", def.Skin);
            if (skinMats.TryGetValue(matKey, out var cached) && cached) { smr.sharedMaterial = cached; return; }
            // The tone index is clamped into the table, so -1 uses the first tone and out-of-range
            // values use the last.
            var tone = Tides.AvatarCatalog.SkinTones[Mathf.Clamp(avatar.SkinTone, 0, Tides.AvatarCatalog.SkinTones.Count - 1)];
            var skin = new Color(tone.R, tone.G, tone.B);

            // Canal de pele: materiais de pele expõem a cor em propriedade lisa (_Skin_Color).
            var mat = new Material(original) { name = original.name + " (pele do jogador)" };
            foreach (string p in new[] { "_Skin_Color", "_SkinColour" })
                if (mat.HasProperty(p)) mat.SetColor(p, skin);
            smr.sharedMaterial = mat;
            // Cached before the texture stage; the SetTexture at the end mutates this same cached
            // material.
            skinMats[matKey] = mat;

            // Além do canal de cor, o mapa de textura é repintado onde usa os tons de pele da paleta.
            Texture2D diffuse = null;
            // Named diffuse slots are tried first; otherwise the first Texture2D property of any
            // name is used.
            foreach (string p in new[] { "_BaseMap", "_MainTex", "_Base_Texture", "_Albedo_Map", "_Texture" })
                if (original.HasProperty(p) && original.GetTexture(p) is Texture2D t) { diffuse = t; break; }
            if (!diffuse) foreach (string p in original.GetTexturePropertyNames()) if (original.GetTexture(p) is Texture2D t) { diffuse = t; break; }
            if (!diffuse) return;

            string key = diffuse.GetInstanceID() + "|" + avatar.SkinTone + "|" + string.Join(",", def.Skin);
            if (!skinCache.TryGetValue(key, out var pixels) || !pixels)
            {
                // Na GPU, em sRGB, para ler o mapa mesmo quando a textura não é legível.
                pixels = new Texture2D(diffuse.width, diffuse.height, TextureFormat.RGBA32, false) { name = diffuse.name + " (pele do jogador)" };
                pixels.filterMode = diffuse.filterMode;
                pixels.wrapMode = diffuse.wrapMode;
                // Blitting through a temporary sRGB render texture and reading it back gives CPU
                // pixels even for non-readable textures. The previously active render target is
                // restored.
                var gpu = RenderTexture.GetTemporary(diffuse.width, diffuse.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(diffuse, gpu);
                var prev = RenderTexture.active;
                RenderTexture.active = gpu;
                pixels.ReadPixels(new Rect(0, 0, diffuse.width, diffuse.height), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(gpu);
                var data = pixels.GetPixels32();
                var keep = new List<Color32>();
                // Whole triples only; a trailing partial triple is ignored, so 7 values give 2
                // colors.
                for (int i = 0; i + 2 < def.Skin.Length; i += 3) keep.Add(new Color32((byte)def.Skin[i], (byte)def.Skin[i + 1], (byte)def.Skin[i + 2], 255));
                for (int i = 0; i < data.Length; i++)
                {
                    var p = data[i];
                    foreach (var k in keep)
                    {
                        int dr = p.r - k.r, dg = p.g - k.g, db = p.b - k.b;
                        // Squared RGB distance within 1600. Pixel (200,150,120) against tone
                        // (210,160,130) gives 300 and matches; the first matching tone wins.
                        if (dr * dr + dg * dg + db * db <= 40 * 40)
                        {
                            // Luminosidade referenciada ao tom original da paleta para preservar sombras.
                            float f = (p.r + p.g + p.b + 1f) / (k.r + k.g + k.b + 1f);
                            data[i] = (Color32)new Color(Mathf.Clamp01(skin.r * f), Mathf.Clamp01(skin.g * f), Mathf.Clamp01(skin.b * f), p.a / 255f);
                            break;
                        }
                    }
                }
                pixels.SetPixels32(data);
                pixels.Apply(false, false);
                skinCache[key] = pixels;
            }
            // Every texture slot that referenced the diffuse on the original gets the recolored
            // copy.
            foreach (string p in original.GetTexturePropertyNames()) if (original.GetTexture(p) == diffuse) mat.SetTexture(p, pixels);
        }

        // Ossos engrossados pelo slider de músculos: o eixo ao longo do osso fica intacto e os filhos
        // compensam a escala do pai.
        private static readonly (HumanBodyBones bone, int axis)[] Thick = {
            (HumanBodyBones.Hips, 0), (HumanBodyBones.Spine, 0),
            (HumanBodyBones.Chest, 1), (HumanBodyBones.UpperChest, 1),
            (HumanBodyBones.LeftUpperLeg, 2), (HumanBodyBones.RightUpperLeg, 2), (HumanBodyBones.LeftLowerLeg, 2), (HumanBodyBones.RightLowerLeg, 2),
            (HumanBodyBones.LeftUpperArm, 3), (HumanBodyBones.RightUpperArm, 3), (HumanBodyBones.LeftLowerArm, 3), (HumanBodyBones.RightLowerArm, 3)
        };

        /// <summary>
        /// Does nothing unless the object carries the PolygonBodyModel added by Build.
        /// </summary>
        public static void ApplyBody(GameObject go, AvatarCustomization c)
        {
            var m = go ? go.GetComponent<PolygonBodyModel>() : null;
            if (!m || c == null) return;
            var anim = m.Animator;
            // Muscles 50 gives 1, 100 gives 1.07 and 0 gives 0.93. The grow factor below is
            // thickScale for Thick axis values 1 and 3, and 1 for 0 and 2.
            float thickScale = 1f + (c.Muscles - 50) / 50f * 0.07f;
            var raw = new Dictionary<Transform, Vector3>();
            foreach (var tb in Thick)
            {
                var bone = anim.GetBoneTransform(tb.bone);
                if (!bone) continue;
                float grow = tb.axis == 2 ? 1f : (tb.axis == 1 ? 1f * thickScale : (tb.axis == 0 ? 1f : 1f * thickScale));
                Transform meshChild = null; float best = 0f;
                // The farthest child, ignoring the proxy's "Cabeca…" objects, marks the bone's
                // length direction. Its dominant component stays at 1: a child at (0, 0.3, 0.05)
                // gives ax 1 and scale (g, 1, g). With no child, ax defaults to 1.
                foreach (Transform ch in bone) if (!ch.name.StartsWith("Cabeca")) { var sp = (Vector3)ch.localPosition; float q = sp.sqrMagnitude; if (q > best) { best = q; meshChild = ch; } }
                int ax = 1; if (meshChild) { var sp = (Vector3)meshChild.localPosition; ax = Mathf.Abs(sp.x) > Mathf.Abs(sp.y) ? (Mathf.Abs(sp.x) > Mathf.Abs(sp.z) ? 0 : 2) : (Mathf.Abs(sp.y) > Mathf.Abs(sp.z) ? 1 : 2); }
                var s = new Vector3(grow, grow, grow); s[ax] = 1f;
                raw[bone] = s;
            }
            // Rest scales are captured on the first call only, so later calls compute from rest
            // and do not compound.
            if (m.Rest.Count == 0) foreach (Transform t in anim.GetComponentsInChildren<Transform>(true)) m.Rest[t] = t.localScale;
            m.Target.Clear();
            foreach (var kv in raw)
            {
                var bone = kv.Key;
                // Dividing by the parent's thickening keeps nested Thick bones from multiplying:
                // an upper chest at 1.07 under a chest at 1.07 ends at rest on that axis.
                var parentScale = bone.parent && raw.TryGetValue(bone.parent, out var p) ? p : Vector3.one;
                m.Target[bone] = Vector3.Scale(m.Rest[bone], new Vector3(kv.Value.x / parentScale.x, kv.Value.y / parentScale.y, kv.Value.z / parentScale.z));
                // Non-Thick children, except the hidden head bone, get the inverse scale so they
                // keep their size. The proxy is treated like any other child here, and Apply reads
                // its entry.
                foreach (Transform ch in bone)
                    if (!raw.ContainsKey(ch) && m.Rest.TryGetValue(ch, out var d) && ch != m.Head)
                        m.Target[ch] = Vector3.Scale(d, new Vector3(1f / kv.Value.x, 1f / kv.Value.y, 1f / kv.Value.z));
            }
            m.Apply();
        }
    }

    /// <summary>
    /// Holds the state Build sets up. LateUpdate runs after animation, so each frame the target
    /// scales, proxy pose and head hiding override what the Animator wrote.
    /// </summary>
    public sealed class PolygonBodyModel : MonoBehaviour
    {
        public Animator Animator;
        public Transform Head;
        public Transform Proxy;
        public GameObject HeadModel;
        public bool HideHead;
        public PolygonBody.Body Def;
        public bool Bald;
        public string Skin = "";
        public readonly List<Renderer> HeadGear = new List<Renderer>();
        public readonly Dictionary<Transform, Vector3> Rest = new Dictionary<Transform, Vector3>();
        public readonly Dictionary<Transform, Vector3> Target = new Dictionary<Transform, Vector3>();
        public void Apply()
        {
            // Destroyed transforms are skipped.
            foreach (var b in Target) if (b.Key) b.Key.localScale = b.Value;
            if (Head && Proxy)
            {
                Proxy.localPosition = Head.localPosition;
                Proxy.localRotation = Head.localRotation;
                // The proxy takes its counter-scale from Target when ApplyBody gave it one,
                // otherwise unit scale.
                Proxy.localScale = Target.TryGetValue(Proxy, out var hs) ? hs : Vector3.one;
                if (HideHead) Head.localScale = Vector3.one * 0.0001f;
            }
        }
        private void LateUpdate() => Apply();
    }
}
