/*
 * Turns an avatar description into an animated model. Parse reads a list of 17 comma-separated
 * numbers into AvatarData, and ToCsv writes it back. Build tries the POLYGON body first, then a
 * Sidekick body, then a plain capsule. Each Sidekick body goes through Paint, which gives the
 * renderer its own material and, through ApplyPalette, a new texture with the skin, hair and eye
 * colours written into fixed 2×2 cells. The finished object gets the requested layer on every
 * child, and its Animator, if any, is set to skip root motion and always animate.
 */
using System;
using System.Linq;
using SidekickCharacters;
using SidekickCharacters.Variant;
using UnityEngine;

namespace Tides
{
    /// <summary>Ponto único de montar um personagem: avatar vira csv, csv vira modelo animado.</summary>
    public static class CharacterBuilder
    {
        /// <summary>
        /// Used whenever the csv is empty or does not have exactly 17 fields.
        /// </summary>
        public const string DefaultCsv = "1,1,0,0,1,2,0,100,0,0,1,0,0,0,0,0,0";
        /// <summary>
        /// True unless the environment variable is exactly "0"; an unset variable also gives true.
        /// </summary>
        public static bool UseSidekickShader =
            Environment.GetEnvironmentVariable("TIDES_SIDEKICK_SHADER") != "0";

        public static AvatarData Parse(string csv)
        {
            // Fields that are not integers become 0 instead of failing the parse.
            var raw = (string.IsNullOrEmpty(csv) ? DefaultCsv : csv).Split(',').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
            if (raw.Length != 17) raw = DefaultCsv.Split(',').Select(int.Parse).ToArray();
            // Out-of-range values are clamped, so a skin tone of 9 becomes 5. Gender is female
            // only for 0; any other value gives male.
            var data = new AvatarData
            {
                SkinTone = Mathf.Clamp(raw[0], 0, 5),
                HairColor = Mathf.Clamp(raw[1], 0, 5),
                HairStyle = Mathf.Clamp(raw[2], 0, 2), FaceStyle = Mathf.Clamp(raw[3], 0, 2),
                Gender = raw[4] == 0 ? AvatarGender.fem : AvatarGender.masc,
            };
            // Customization is parsed from field 6 onward (11 values). When that gives null, it is
            // derived from the basic fields set above.
            data.Customization = AvatarCustomization.Parse(raw.Skip(6).ToArray()) ?? AvatarCustomization.From(data);
            return data;
        }

        public static string ToCsv(AvatarData a) => AvatarCustomization.Payload(a.SkinTone, a.HairColor, a.HairStyle, a.FaceStyle, a.Gender, a.Customization);

        public static int OutfitFor(string chestId)
        {
            var item = GameData.Item(chestId);
            if (item == null) return 0;
            // No item gives 0, plate gives 1, leather gives 2, and any other family gives 3.
            return item.Family == "plate" ? 1 : item.Family == "leather" ? 2 : 3;
        }

        /// <summary>Pinta a skin do Sidekick com o tom e o cabelo escolhidos.</summary>
        private static GameObject Paint(GameObject go, AvatarData avatar)
        {
            var smr = go.GetComponentInChildren<SkinnedMeshRenderer>();
            var original = smr.sharedMaterial;
            Material mat;
            // Keeps the Sidekick shader only when it is enabled, supported on this device and
            // exposes _ColorMap. Otherwise a copy of the Lit material from Resources is used.
            if (UseSidekickShader && original && original.shader && original.shader.isSupported && original.HasProperty("_ColorMap"))
            {
                // A new Material is made on each call, so recolouring one character leaves the
                // shared asset used by the others unchanged.
                mat = new Material(original) { name = "Sidekick (paleta do personagem)" };
                if (mat.HasProperty("_DirtAmount")) mat.SetFloat("_DirtAmount", 0);
            }
            else
            {
                mat = new Material(Resources.Load<Material>("Mats/Lit")) { name = "Sidekick (URP/Lit)" };
                mat.SetFloat("_Smoothness", 0.12f);
            }
            ApplyPalette(mat, original, avatar);
            smr.sharedMaterial = mat;
            smr.updateWhenOffscreen = true;
            return go;
        }

        public static void ApplyBody(GameObject model, AvatarCustomization c)
        {
            // Models with a PolygonBodyModel are handled by PolygonBody. Anything else, including
            // a null model, goes to the Sidekick factory.
            if (model && model.GetComponent<PolygonBodyModel>()) { PolygonBody.ApplyBody(model, c); return; }
            SidekickCharacterFactory.ApplyBody(model, c);
        }

        public static GameObject Build(AvatarData avatar, int outfit, int layer, bool armsOnly = false, bool liveBody = false, int faction = 0, string skin = null)
        {
            GameObject go = null;
            // Corpo Synty POLYGON é o corpo do jogo; cai no Sidekick se não houver.
            if (!armsOnly && PolygonBody.Enabled)
            {
                // PolygonBody passes a bald flag to the callback, which builds a painted Sidekick
                // model with outfit 0. If anything throws, the error is logged and the Sidekick
                // path below runs.
                try { go = PolygonBody.Build(avatar, faction, bald => Paint(SidekickCharacterFactory.Create(
                    new AvatarAppearance { Avatar = avatar, PreviewOutfit = 0 }, false, false, true, bald), avatar), skin); }
                catch (Exception e) { Debug.LogWarning("Corpo Polygon falhou, usando o corpo Sidekick: " + e.Message); go = null; }
            }
            // Also reached when armsOnly is set or PolygonBody is disabled.
            if (!go) try
            {
                go = Paint(SidekickCharacterFactory.Create(new AvatarAppearance { Avatar = avatar, PreviewOutfit = outfit }, armsOnly, liveBody, false, false), avatar);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Sidekick falhou, usando boneco simples: " + e.Message);
                var cap = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
                // Unity's capsule is 2 units tall, so this scale makes it 1.8 tall, and raising it
                // by 0.9 puts its base on the holder's origin.
                cap.transform.localScale = new Vector3(0.6f, 0.9f, 0.6f);
                var holder = new GameObject("Boneco"); cap.transform.SetParent(holder.transform, false);
                cap.transform.localPosition = Vector3.up * 0.9f;
                go = holder;
            }
            // Includes inactive children.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            var anim = go.GetComponent<Animator>();
            if (anim) { anim.applyRootMotion = false; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
            return go;
        }

        // ---- tons numa textura editada, cores 2x2 por fora do tecido ----
        private static void ApplyPalette(Material material, Material original, AvatarData avatar)
        {
            Texture2D baseTex = null;
            // Takes the first texture found in this property order; a value that is not a
            // Texture2D counts as none.
            foreach (var key in new[] { "_ColorMap", "_MainTex", "_BaseMap" })
                if (!baseTex && original && original.HasProperty(key)) baseTex = original.GetTexture(key) as Texture2D;
            // If the Resources fallback is also missing, the material is left untouched.
            if (!baseTex) baseTex = Resources.Load<Texture2D>("Textures/T_ColorMap");
            if (!baseTex) return;
            // Point filtering and clamping keep each 2×2 colour cell sharp, with no bleeding into
            // its neighbours.
            var tex = new Texture2D(baseTex.width, baseTex.height, TextureFormat.RGBA32, false) { name = "Sidekick appearance", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Cell (u, v) fills pixels 2u..2u+1 by 2v..2v+1, so Cell(6, 5) writes x 12–13 and y
            // 10–11.
            void Cell(int u, int v, Color col) { for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) tex.SetPixel(u * 2 + i, v * 2 + j, col); }
            if (baseTex.isReadable) tex.SetPixels(baseTex.GetPixels());
            else
            {
                // Textura não legível: a GPU copia para uma RenderTexture e lemos de lá.
                var rt = RenderTexture.GetTemporary(baseTex.width, baseTex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The previously active render target is restored afterwards.
                Graphics.Blit(baseTex, rt);
                var prev = RenderTexture.active; RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, baseTex.width, baseTex.height), 0, 0);
                RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            }
            // Pele: células no tom escolhido; rosto um tom mais rosado.
            var tone = AvatarCatalog.SkinTones[avatar.SkinTone];
            var hair = AvatarCatalog.HairColors[avatar.HairColor];
            var skinC = new Color(tone.R, tone.G, tone.B);
            var hairC = new Color(hair.R, hair.G, hair.B);
            // Fills 14 skin cells: u 0–2 and v 1–5, except (2,1). Column 0 below row 5 is darkened
            // to 92%.
            for (int u = 0; u <= 2; u++)
                for (int v = 1; v <= 5; v++)
                    if (!(u == 2 && v == 1))
                        Cell(u, v, skinC * (u == 0 && v < 5 ? 0.92f : 1f));
            // Written after the loop, so the face tint overwrites cell (0,1).
            Cell(0, 1, Color.Lerp(skinC, new Color(0.56f, 0.26f, 0.25f), 0.28f)); // rosto
            Cell(6, 5, hairC); // cabelo
            Cell(7, 5, hairC);
            Cell(6, 2, skinC * 0.94f);
            // Brow, beard and eye cells are written only when customization data exists.
            if (avatar.Customization != null)
            {
                Cell(6, 3, hairC);   // sobrancelha
                Cell(6, 4, hairC);
                Cell(7, 3, hairC);   // bigode
                Cell(7, 4, hairC);
                Cell(7, 2, hairC);   // cavanhaque
                var eye = SidekickCharacterFactory.EyeColors[avatar.Customization.Eyes];
                Cell(4, 2, eye);
                Cell(5, 2, eye);
                Cell(4, 4, eye * 0.72f);
                Cell(5, 4, eye * 0.72f);
            }
            // Here the loop variable is the column: columns 4 and 5 get light grey in row 5, dark
            // grey in row 3 and white in row 1.
            for (int v = 4; v <= 5; v++)
            {
                Cell(v, 5, new Color(0.84f, 0.84f, 0.84f));
                Cell(v, 3, new Color(0.13f, 0.13f, 0.13f));
                Cell(v, 1, Color.white);
            }
            // Uploads without mipmaps and keeps the pixels readable.
            tex.Apply(false, false);
            // Without _ColorMap, the texture becomes the main texture with a white tint, so its
            // colours are not shifted.
            if (material.HasProperty("_ColorMap")) material.SetTexture("_ColorMap", tex);
            else { material.mainTexture = tex; material.color = Color.white; }
        }

        /// <summary>Acha um osso por um dos nomes dados, sem diferenciar maiúsculas.</summary>
        public static Transform FindBone(Transform root, params string[] names)
        {
            // The first transform in hierarchy order that matches any of the names wins, not the
            // first name in the list. Returns null when nothing matches.
            var all = root.GetComponentsInChildren<Transform>(true);
            foreach (var t in all)
                foreach (var name in names)
                    if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }
}
