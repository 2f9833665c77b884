/*
 * Renders one orthographic top-down photo of the current zone into a texture, then restyles it
 * over several frames for the map screen and the corner minimap. Begin adds the component to the
 * zone and calls Shoot, which overrides fog, LOD bias, ambient and sun, renders, reads the pixels
 * back, restores every setting, and samples terrain heights when a water child exists. The Finish
 * coroutine classifies pixels as background, land or water, derives a brightness gain, styles the
 * rows in batches and uploads with mipmaps, and only then sets Ready. Static draw helpers read
 * Current; MobBoltView moves and retires monster projectiles kept in a static list.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Tides
{
    /// A photo of the zone, taken once and drawn over the map screen and the little corner map.
    public sealed class MapCapture : MonoBehaviour
    {
        /// <summary>
        /// Latest capture started by Begin. OnDestroy clears it only if it still points at the
        /// instance being destroyed, so an older capture going away leaves a newer one in place.
        /// </summary>
        public static MapCapture Current;

        /// <summary>
        /// Holds the raw render after Shoot and the styled image once Finish completes; Drop
        /// destroys it and sets it to null.
        /// </summary>
        public Texture2D Tex;
        /// <summary>
        /// World-space square the texture covers, with Rect.x/width along world X and Rect.y/height
        /// along world Z.
        /// </summary>
        public Rect World;
        public bool Ready;
        public float ShotMs, StyleMs;

        /// <summary>
        /// Clear colour of the map camera. Classify does not test for equality: any pixel with r
        /// above 230, g below 25 and b above 230 counts as this background.
        /// </summary>
        static readonly Color Key = new Color(1, 0, 1, 0);
        static readonly Color MapAmbient = new Color(0.50f, 0.51f, 0.54f);
        static readonly Color MapSun = new Color(1.00f, 0.97f, 0.92f);
        static readonly Color32 Coast = new Color32(238, 226, 184, 255);
        static readonly Color32 Rim = new Color32(214, 196, 150, 255);
        /// <summary>
        /// Read once from the argument that follows "-mapdump". When it is absent, every Dump call
        /// returns early and Upload discards the texture's CPU copy.
        /// </summary>
        static readonly string DumpDir = ArgAfter("-mapdump");
        /// <summary>
        /// Scratch buffer for the eight octagon corners; it is static, so each DrawOctagon call
        /// overwrites it.
        /// </summary>
        static readonly Vector2[] ring = new Vector2[8];

        /// <summary>
        /// Gain is TargetLum divided by the mean land luminance, clamped. Mean 50 gives 2.1; mean
        /// 30 gives 3.5, clamped to 2.4; mean 140 gives 0.75, raised to 0.85.
        /// </summary>
        const float TargetLum = 105f, MinGain = 0.85f, MaxGain = 2.4f, Saturation = 1.12f, Darken = 0.95f;

        // ---- taking the photo (main thread) ----

        public static void Begin(ZoneRuntime zone)
        {
            // A destroyed zone or a missing definition adds nothing and leaves Current unchanged.
            if (!zone || zone.Def == null) return;
            MapCapture m = null;
            try
            {
                // The component is added to the zone's own object, so it is destroyed with the
                // zone and OnDestroy then clears Current.
                m = zone.gameObject.AddComponent<MapCapture>();
                m.zone = zone;
                // Current is set before Shoot. After a failed shot it still points at the dropped
                // instance, but Ready stays false, so Live returns null.
                Current = m;
                float t0 = Time.realtimeSinceStartup;
                m.Shoot();
                m.ShotMs = (Time.realtimeSinceStartup - t0) * 1000f;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Mapa: a foto da zona falhou (fica o fundo escuro): " + e.Message);
                if (m) m.Drop();
                return;
            }
            // Styling starts only when Shoot produced a texture.
            if (m && m.Tex) m.StartCoroutine(m.Finish());
        }

        /// <summary>
        /// Per-capture state shared by Shoot and the batched Classify and Style calls. kind holds
        /// one byte per pixel (0 background, 1 land, 2 water), heights is the terrain heightmap,
        /// and lumSum/lumCount accumulate across every Classify batch.
        /// </summary>
        ZoneRuntime zone;
        int res;
        byte[] kind;
        float[,] heights;
        int hr;
        Vector3 tpos, tsize;
        float waterY;
        bool hasWater;
        double lumSum;
        long lumCount;
        float gain = 1f;

        void Shoot()
        {
            var def = zone.Def;
            bool city = def.Kind == "city";
            // A zone can be both city and dungeon; the city branches then decide the area,
            // resolution and camera height.
            bool dungeon = def.Rooms != null && def.Rooms.Count > 0;
            // The ground mask with bit 30 cleared is used both for the camera's culling mask and
            // for CityArea's renderer filter.
            int layers = Game.GroundMask & ~(1 << 30);

            if (city)
            {
                // Cities get a square around the spawn point sized by CityArea and always 2048
                // pixels.
                World = CityArea(def, layers);
                res = 2048;
            }
            else
            {
                World = new Rect(-def.Size / 2f, -def.Size / 2f, def.Size, def.Size);
                // Other zones get a Size-wide square centred on the origin. Size 800 gives 2048
                // px, about 0.39 m per pixel; Size 500 gives 1024 px, about 0.49 m per pixel.
                res = World.width > 640f ? 2048 : 1024;
            }
            // Mobile caps every case at 1024 px.
            if (UnityEngine.Application.isMobilePlatform) res = Mathf.Min(res, 1024);

            float height, far;
            if (city)
            {
                height = def.SpawnY + 35f;
                far = 140f;
            }
            else if (dungeon)
            {
                height = zone.BaseY + 4.7f;
                far = 40f;
            }
            else
            {
                // Open zones: the camera sits 300 above max(BaseY, 0) and sees 500 down, so it
                // reaches 200 below that reference height.
                height = Mathf.Max(zone.BaseY, 0f) + 300f;
                far = 500f;
            }

            // HideAndDontSave keeps the temporary camera out of the hierarchy and out of saved
            // scenes; the finally block destroys it.
            var camGo = new GameObject("Câmera do mapa") { hideFlags = HideFlags.HideAndDontSave };
            var cam = camGo.AddComponent<Camera>();
            cam.enabled = false;                             // rendered on demand, in the ground's own space
            cam.orthographic = true;
            // Half the height as orthographic size, with aspect 1, frames exactly the World
            // square.
            cam.orthographicSize = World.height / 2f;
            cam.aspect = 1f;
            // Pitching 90° looks straight down with world +Z at the top of the image. Texture row
            // 0 is therefore the lowest Z, the mapping that Wet and DrawPart both use.
            cam.transform.SetPositionAndRotation(new Vector3(World.center.x, height, World.center.y), Quaternion.Euler(90, 0, 0));
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = far;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Key;                       // far cliffs fill the page; it becomes clear
            cam.cullingMask = layers;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            // The URP per-camera data turns off shadows, post-processing, anti-aliasing and the
            // colour and depth copies for this one render.
            var cad = cam.GetUniversalAdditionalCameraData();
            cad.renderShadows = false;
            cad.renderPostProcessing = false;
            cad.antialiasing = AntialiasingMode.None;
            cad.requiresColorOption = CameraOverrideOption.Off;
            cad.requiresDepthOption = CameraOverrideOption.Off;

            // The temporary target has a 24-bit depth buffer and 8-bit sRGB colour; the finally
            // block releases it.
            var rt = RenderTexture.GetTemporary(res, res, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Every global changed below is captured first so the finally block can put it back.
            // dringed is true only for Flat ambient mode, the only case where ambientLight is
            // overridden.
            bool fog = RenderSettings.fog, dringed = RenderSettings.ambientMode == UnityEngine.Rendering.AmbientMode.Flat;
            var probe = RenderSettings.ambientProbe;
            var light0 = RenderSettings.ambientLight;
            float bias = QualitySettings.lodBias;
            // Cities keep the scene's own lighting, so no sun is looked up or changed for them.
            var sun = def.Kind == "city" ? null : MainLight();
            bool sunOn = sun && sun.enabled;
            float sunI = sun ? sun.intensity : 0f;
            var sunC = sun ? sun.color : Color.white;
            var sunRot = sun ? sun.transform.rotation : Quaternion.identity;

            // Only dungeons hide the terrain heightmap during the render.
            var terrain = dungeon ? zone.Terrain : null;
            bool drawHeight = terrain && terrain.drawHeightmap;

            var saved = RenderTexture.active;
            try
            {
                RenderSettings.fog = false;                  // the raw shape, no haze
                // A bias of 1 becomes 6, and so does a bias of 0.5, because values below 1 are
                // raised to 1 first.
                QualitySettings.lodBias = Mathf.Max(bias, 1f) * 6f;   // whole-zone view: coarse LODs

                if (def.Kind != "city")
                {
                    // The game's daylight at noon, never its sunset: the map wants bright open land.
                    if (dringed) RenderSettings.ambientLight = MapAmbient;
                    // A probe holding only the flat map ambient replaces the current probe for the
                    // duration of the render.
                    var p = new SphericalHarmonicsL2();
                    p.AddAmbientLight(MapAmbient);
                    RenderSettings.ambientProbe = p;
                    if (sun) { sun.enabled = true; sun.intensity = 1.05f; sun.color = MapSun; sun.transform.rotation = Quaternion.Euler(55, 135, 0); }
                }
                if (terrain) terrain.drawHeightmap = false;   // the shader draws this; the terrain supplies shape + water

                cam.targetTexture = rt;
                // Camera.Render draws immediately, so the target holds the image before
                // ReadPixels.
                cam.Render();

                // A mipmapped sRGB RGBA32 texture. Its mip levels are only built when Upload calls
                // Apply.
                Tex = new Texture2D(res, res, TextureFormat.RGBA32, true, false) { name = "Mapa " + def.Id, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                RenderTexture.active = rt;
                // ReadPixels copies from RenderTexture.active into mip level 0.
                Tex.ReadPixels(new Rect(0, 0, res, res), 0, 0, false);
            }
            finally
            {
                // Everything is restored even if the render or readback threw, and then the target
                // and the camera are released.
                RenderTexture.active = saved;
                RenderSettings.fog = fog;
                QualitySettings.lodBias = bias;
                if (def.Kind != "city")
                {
                    if (dringed) RenderSettings.ambientLight = light0;
                    RenderSettings.ambientProbe = probe;
                    if (sun) { sun.enabled = sunOn; sun.intensity = sunI; sun.color = sunC; sun.transform.rotation = sunRot; }
                }
                if (terrain) terrain.drawHeightmap = drawHeight;
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                Destroy(camGo);
            }
            // The unstyled photo is written with a "_bruto" suffix only when dumping is on.
            Dump("_bruto");

            // Water testing needs a direct child named "Água" plus terrain data. Without them
            // hasWater stays false and no pixel is classified as water.
            var water = transform.Find("Água");
            if (water && zone.Terrain && zone.Terrain.terrainData)
            {
                var td = zone.Terrain.terrainData;
                hr = td.heightmapResolution;
                // Normalised 0–1 samples indexed [z, x]; Wet scales them by tsize.y and adds
                // tpos.y.
                heights = td.GetHeights(0, 0, hr, hr);
                tpos = zone.Terrain.transform.position;
                tsize = td.size;
                waterY = water.position.y;
                // Wet reads sample i+1 and divides by the size, so it needs at least two samples
                // per side and a non-zero extent.
                hasWater = hr > 1 && tsize.x > 0f && tsize.z > 0f;
            }
        }

        static Light MainLight()
        {
            // Prefers RenderSettings.sun, then the first active, enabled directional light in
            // unspecified search order; it returns null when there is none.
            if (RenderSettings.sun) return RenderSettings.sun;
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l && l.type == LightType.Directional && l.isActiveAndEnabled) return l;
            return null;
        }

        /// <summary>
        /// Reach is the largest Chebyshev distance from the spawn point to the far edge of any
        /// enabled, active renderer on the mask. Bounds with a half-extent over 120 are skipped,
        /// and distances of 400 or more are ignored. A renderer centred 100 east with 10 of extent
        /// gives 110, then 118 after the margin, for a square 236 wide. With no renderers, reach is
        /// clamped to 80, a 160-wide square.
        /// </summary>
        static Rect CityArea(ZoneDef def, int mask)
        {
            var spawn = new Vector2(def.SpawnX, def.SpawnZ);
            float reach = 0f;
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if ((mask & (1 << r.gameObject.layer)) == 0) continue;
                var b = r.bounds;
                if (b.extents.x > 120f || b.extents.z > 120f) continue;    // a skydome or a stray sheet
                float far = Mathf.Max(Mathf.Abs(b.center.x - spawn.x) + b.extents.x, Mathf.Abs(b.center.z - spawn.y) + b.extents.z);
                if (far < 400f) reach = Mathf.Max(reach, far);
            }
            reach = Mathf.Clamp(reach + 8f, 80f, 300f);              // the whole town, kept square
            return new Rect(spawn.x - reach, spawn.y - reach, reach * 2f, reach * 2f);
        }

        // ---- what the photo shows ----

        IEnumerator Finish()
        {
            // Written by Classify and read by Style, at index y*res + x.
            kind = new byte[res * res];
            const long ColourFrame = 131072, MaskFrame = 65536;
            // Rows per frame come from a pixel budget divided by the width, with a minimum of 8.
            // On desktop at 2048 that is 64 rows, so 32 frames per pass; on mobile at 1024 it is
            // also 64 rows, so 16 frames.
            int rows = Mathf.Max(8, (int)((UnityEngine.Application.isMobilePlatform ? MaskFrame : ColourFrame) / res));

            // First the shape, and how bright the square's ground is, so one pass can set the gain.
            lumSum = 0; lumCount = 0; StyleMs = 0;
            // Classify must cover every row before Style starts: the gain needs the whole image's
            // mean, and Near reads kind in neighbouring rows. The Tex checks stop the loop if Drop
            // ran between frames.
            for (int y = 0; y < res;)
            {
                if (!Tex) yield break;
                int y0 = y, y1 = Mathf.Min(res, y + rows);
                // y0 and y1 are fresh locals each batch, so every lambda captures its own range.
                if (!Run(() => Classify(y0, y1))) yield break;
                yield return null;
                y += rows;
            }
            // An image that is all background has lumCount 0 and keeps a gain of 1.
            gain = lumCount > 0 ? Mathf.Clamp(TargetLum / (float)(lumSum / lumCount), MinGain, MaxGain) : 1f;
            for (int y = 0; y < res;)
            {
                if (!Tex) yield break;
                int y0 = y, y1 = Mathf.Min(res, y + rows);
                if (!Run(() => Style(y0, y1, gain))) yield break;
                yield return null;
                y += rows;
            }
            if (!Tex) yield break;
            if (!Run(Upload)) yield break;
            // The class map and heightmap are released once the texture is uploaded.
            kind = null; heights = null;

            // Ready is set only here, and Live requires it.
            Ready = true;
            Debug.Log("Mapa de " + zone.Def.Id + ": " + res + "² cobrindo " + World.width.ToString("0") + " m, foto " + ShotMs.ToString("0") + " ms, estilo " + StyleMs.ToString("0") + " ms (ganho " + gain.ToString("0.00") + ")");
        }

        void Upload()
        {
            bool keepPixels = DumpDir != null;
            // Apply builds mip levels from the styled level 0. Without dumping the CPU copy is
            // discarded, so later GetPixelData or EncodeToPNG calls on Tex are not possible.
            Tex.Apply(updateMipmaps: true, makeNoLongerReadable: !keepPixels);
            if (keepPixels) Dump("");
        }

        /// <summary>
        /// Adds the step's duration to StyleMs. On an exception it drops the texture and returns
        /// false, which ends Finish.
        /// </summary>
        bool Run(System.Action step)
        {
            float t0 = Time.realtimeSinceStartup;
            try { step(); StyleMs += (Time.realtimeSinceStartup - t0) * 1000f; return true; }
            catch (System.Exception e)
            {
                Debug.LogWarning("Mapa: estilo falhou (fica o fundo escuro): " + e.Message);
                Drop();
                return false;
            }
        }

        void Classify(int y0, int y1)
        {
            // GetPixelData gives a view onto level 0 of the texture's CPU data, so Style's writes
            // land in the texture itself.
            var px = Tex.GetPixelData<Color32>(0);
            for (int y = y0; y < y1; y++)
            {
                int row = y * res;
                for (int x = 0; x < res; x++)
                {
                    var p = px[row];
                    // Background pixels are left out of the luminance mean, so empty space does
                    // not raise the gain.
                    if (p.r > 230 && p.g < 25 && p.b > 230) { kind[row] = 0; }
                    else
                    {
                        kind[row] = hasWater && Wet(x, y) ? (byte)2 : (byte)1;
                        lumSum += p.r * 0.30f + p.g * 0.59f + p.b * 0.11f;
                        lumCount++;
                    }
                    row++;
                }
            }
        }

        /// <summary>
        /// Maps the pixel centre to world XZ, then to heightmap coordinates clamped to the terrain
        /// edges, and interpolates bilinearly. With hr 513, a point at the terrain's middle gives u
        /// = 256, i = 256 and fu = 0. Capping i at hr-2 turns the far edge into i = hr-2 with fu =
        /// 1.
        /// </summary>
        bool Wet(int x, int y)
        {
            float wx = World.x + (x + 0.5f) * World.width / res;
            float wz = World.y + (y + 0.5f) * World.height / res;
            float u = Mathf.Clamp((wx - tpos.x) / tsize.x, 0f, 1f) * (hr - 1);
            float v = Mathf.Clamp((wz - tpos.z) / tsize.z, 0f, 1f) * (hr - 1);
            int i = Mathf.Min((int)u, hr - 2), j = Mathf.Min((int)v, hr - 2);
            float fu = u - i, fv = v - j;
            float h = Mathf.Lerp(Mathf.Lerp(heights[j, i], heights[j, i + 1], fu), Mathf.Lerp(heights[j + 1, i], heights[j + 1, i + 1], fu), fv) * tsize.y + tpos.y;
            return h < waterY;
        }

        /// <summary>
        /// Looks only along the four axis directions out to r pixels, never diagonally; neighbours
        /// outside the image are ignored.
        /// </summary>
        bool Near(int x, int y, byte k, int r)
        {
            for (int d = 1; d <= r; d++)
            {
                if (x - d >= 0 && kind[y * res + x - d] == k) return true;
                if (x + d < res && kind[y * res + x + d] == k) return true;
                if (y - d >= 0 && kind[(y - d) * res + x] == k) return true;
                if (y + d < res && kind[(y + d) * res + x] == k) return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the gain, boosts saturation around each pixel's luminance, darkens, then tints
        /// water, coasts and rims. A grey (100,100,100) at gain 1.5 becomes 150, saturation leaves
        /// grey as it is, and Darken gives 142.5, stored as 142.
        /// </summary>
        void Style(int y0, int y1, float gain)
        {
            var px = Tex.GetPixelData<Color32>(0);
            for (int y = y0; y < y1; y++)
            {
                int row = y * res;
                for (int x = 0; x < res; x++)
                {
                    byte k = kind[row];
                    // Background becomes fully transparent.
                    if (k == 0) { px[row] = new Color32(0, 0, 0, 0); row++; continue; }

                    var p = px[row];
                    float r = p.r * gain, g = p.g * gain, b = p.b * gain;

                    // A little richer and a little darker.
                    float lum = r * 0.30f + g * 0.59f + b * 0.11f;
                    r = (lum + (r - lum) * Saturation) * Darken;
                    g = (lum + (g - lum) * Saturation) * Darken;
                    b = (lum + (b - lum) * Saturation) * Darken;

                    // The checks run in order, so a land pixel within 2 px of water and also next
                    // to background takes the coast colour, not the rim.
                    if (k == 2) { r *= 0.80f; g *= 0.87f; b *= 0.97f; }          // the lake body, under its own line
                    else if (hasWater && Near(x, y, 2, 2)) { r = Mathf.Lerp(r, Coast.r, 0.80f); g = Mathf.Lerp(g, Coast.g, 0.80f); b = Mathf.Lerp(b, Coast.b, 0.80f); }
                    else if (Near(x, y, 0, 1)) { r = Mathf.Lerp(r, Rim.r, 0.7f); g = Mathf.Lerp(g, Rim.g, 0.7f); b = Mathf.Lerp(b, Rim.b, 0.7f); }

                    // The gain can reach 2.4, so channels are clamped to 255; every non-background
                    // pixel ends opaque.
                    px[row] = new Color32((byte)Mathf.Clamp(r, 0f, 255f), (byte)Mathf.Clamp(g, 0f, 255f), (byte)Mathf.Clamp(b, 0f, 255f), 255);
                    row++;
                }
            }
        }

        /// <summary>
        /// Can run while Finish is mid-way; its Tex checks then end the coroutine.
        /// </summary>
        void Drop()
        {
            Ready = false;
            if (Tex) Destroy(Tex);
            Tex = null; kind = null; heights = null;
        }

        void OnDestroy()
        {
            Drop();
            if (Current == this) Current = null;
        }

        // ---- conferring it (offline pipeline only) ----

        static string ArgAfter(string flag)
        {
            // A flag in the last position has no value and is not matched. The first match wins,
            // and any exception yields null.
            try
            {
                var a = System.Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length - 1; i++) if (a[i] == flag) return a[i + 1];
            }
            catch (System.Exception) { }
            return null;
        }

        void Dump(string suffix)
        {
            // EncodeToPNG needs a readable texture, which is why Upload keeps the pixels when
            // dumping is on.
            if (DumpDir == null || !Tex) return;
            try
            {
                string id = zone && zone.Def != null ? zone.Def.Id : "zona";
                foreach (char c in Path.GetInvalidFileNameChars()) id = id.Replace(c, '_');
                Directory.CreateDirectory(DumpDir);
                string path = Path.Combine(DumpDir, "mapa_" + id + suffix + ".png");
                File.WriteAllBytes(path, Tex.EncodeToPNG());
                Debug.Log("Mapa gravado: " + path);
            }
            catch (System.Exception e) { Debug.LogWarning("Mapa: não deu para gravar a conferência: " + e.Message); }
        }

        // ---- drawing it ----

        static MapCapture Live()
        {
            var m = Current;
            var g = Game.I;
            // Returns the capture only when it is ready, has a texture, and belongs to
            // Game.I.Zone, so a capture of another zone is never drawn.
            return m && m.Ready && m.Tex && g && m.zone && m.zone == g.Zone ? m : null;
        }

        static Material overlay;
        static bool overlayTried;

        static Material Overlay()
        {
            // The shader is loaded only once. If it is missing or unsupported, overlay stays null
            // for the rest of the session and DrawOctagon uses rectangles.
            if (overlayTried) return overlay;
            overlayTried = true;
            var sh = Resources.Load<Shader>("Map/MapOverlay");
            if (sh && sh.isSupported) overlay = new Material(sh) { name = "Mapa no minimapa", hideFlags = HideFlags.HideAndDontSave };
            return overlay;
        }

        /// <summary>
        /// center is the world XZ point drawn at the middle of area, and span is the number of
        /// metres shown across its width and its height.
        /// </summary>
        public static void DrawSquare(Rect area, Vector2 center, float span, float alpha = 1f)
        {
            var m = Live();
            if (m) m.DrawPart(area, area, center, span, alpha);
        }

        /// A regular octagon inside the square: a fan through the overlay shader when there is one,
        /// otherwise a stack of axis-aligned rectangles.
        public static void DrawOctagon(Rect area, Vector2 center, float span, float alpha = 0.96f)
        {
            var m = Live();
            // GL drawing is done only during Repaint events.
            if (!m || Event.current == null || Event.current.type != EventType.Repaint) return;
            // R is the distance from the centre to each flat side and s is half a side's length. A
            // 200-wide area gives R = 98.5 and s ≈ 40.8.
            float R = area.width / 2f - 1.5f;
            float s = R * 0.41421f;                                      // tan 22.5° — the apothem step
            Vector2 c = area.center;

            var mat = Overlay();
            if (mat)
            {
                // GL wants its coordinates in device pixels, so the octagon's (GUI points) go
                // through the current GUI matrix.
                int n = 8, k = 0;
                ring[k++] = new Vector2(c.x - s, c.y - R); ring[k++] = new Vector2(c.x + s, c.y - R);
                ring[k++] = new Vector2(c.x + R, c.y - s); ring[k++] = new Vector2(c.x + R, c.y + s);
                ring[k++] = new Vector2(c.x + s, c.y + R); ring[k++] = new Vector2(c.x - s, c.y + R);
                ring[k++] = new Vector2(c.x - R, c.y + s); ring[k++] = new Vector2(c.x - R, c.y - s);

                var world = m.World;
                var gui = GUI.matrix;
                // Uses the same GUI-to-world mapping as DrawPart, with GUI y flipped because north
                // is up, then turns world position into UV within World.
                System.Action<Vector2> vertex = p =>
                {
                    float wx = center.x + (p.x - area.center.x) / area.width * span;
                    float wy = center.y - (p.y - area.center.y) / area.height * span;
                    GL.TexCoord2((wx - world.x) / world.width, (wy - world.y) / world.height);
                    var d = gui.MultiplyPoint3x4(new Vector3(p.x, p.y, 0));
                    GL.Vertex3(d.x, d.y, 0f);
                };

                mat.mainTexture = m.Tex;
                GL.PushMatrix();
                try
                {
                    GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
                    mat.SetPass(0);
                    GL.Begin(GL.TRIANGLES);
                    GL.Color(new Color(1, 1, 1, alpha * GUI.color.a));
                    // A fan of eight triangles, each from the centre to two neighbouring corners.
                    for (int i = 0; i < n; i++) { vertex(c); vertex(ring[i]); vertex(ring[(i + 1) % n]); }
                    GL.End();
                }
                finally { GL.PopMatrix(); }
                return;
            }

            // No overlay shader: the full-width middle band, then rectangles stepping out to the
            // flat top and bottom.
            m.DrawPart(new Rect(c.x - R, c.y - s, R * 2f, s * 2f), area, center, span, alpha);

            float step = 3f;
            for (float d = s; d < R; d += step)
            {
                float d1 = Mathf.Min(R, d + step);
                // The diagonal edges satisfy |x| + |y| = R + s = 1.41421R, so taking the
                // half-width at the outer edge keeps every strip inside. With R = 98.5, the first
                // strip ends at 43.8 and gets w ≈ 95.5.
                float w = Mathf.Min(R, R * 1.41421f - d1);               // half-width at the step's outer edge
                if (w <= 0f) break;
                m.DrawPart(new Rect(c.x - w, c.y - d1, w * 2f, d1 - d), area, center, span, alpha);
                m.DrawPart(new Rect(c.x - w, c.y + d, w * 2f, d1 - d), area, center, span, alpha);
            }
        }

        /// <summary>
        /// Maps part to world coordinates, clips that against World, maps the clipped part back to
        /// GUI space, and draws the matching UV rectangle. With a 200-wide area, a span of 100 and
        /// center 0, the part spans -50 to 50; a World starting at -30 moves the left edge in by 40
        /// GUI units.
        /// </summary>
        void DrawPart(Rect part, Rect area, Vector2 center, float span, float alpha)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || part.width <= 0f || part.height <= 0f || span <= 0f) return;
            float x0 = center.x + (part.xMin - area.center.x) / area.width * span;
            float x1 = center.x + (part.xMax - area.center.x) / area.width * span;
            float zN = center.y - (part.yMin - area.center.y) / area.height * span;     // north is up
            float zS = center.y - (part.yMax - area.center.y) / area.height * span;

            float cx0 = Mathf.Max(x0, World.xMin), cx1 = Mathf.Min(x1, World.xMax);
            float cz0 = Mathf.Max(zS, World.yMin), cz1 = Mathf.Min(zN, World.yMax);
            // Parts of the view outside World are left undrawn.
            if (cx1 <= cx0 || cz1 <= cz0) return;

            float sx0 = part.x + (cx0 - x0) / (x1 - x0) * part.width;
            float sx1 = part.x + (cx1 - x0) / (x1 - x0) * part.width;
            float sy0 = part.y + (zN - cz1) / (zN - zS) * part.height;
            float sy1 = part.y + (zN - cz0) / (zN - zS) * part.height;

            var uv = new Rect((cx0 - World.x) / World.width, (cz0 - World.y) / World.height, (cx1 - cx0) / World.width, (cz1 - cz0) / World.height);
            var prev = GUI.color;
            // The alpha is multiplied into GUI.color for this one draw and then restored.
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * alpha);
            GUI.DrawTextureWithTexCoords(new Rect(sx0, sy0, sx1 - sx0, sy1 - sy0), Tex, uv, true);
            GUI.color = prev;
        }
    }

    /// A monster's shot, flying over the ground until its range runs out or it hits.
    public sealed class MobBoltView : MonoBehaviour
    {
        /// <summary>
        /// Src is matched against e.A in Hit, and Left is the distance still to fly. Static lib
        /// only carries the last spawn's result into Lib.
        /// </summary>
        public int Src;
        public Vector3 Dir;
        public float Speed, Left;
        public bool Lib;
        static bool lib;

        /// <summary>
        /// Bolts in flight; both Die and OnDestroy remove from it.
        /// </summary>
        static readonly System.Collections.Generic.List<MobBoltView> live = new System.Collections.Generic.List<MobBoltView>();
        static readonly Color Purple = new Color(0.85f, 0.35f, 1f);

        public static void Spawn(Ev e, EntityView from)
        {
            // Yaw 0 points along +Z. e.B and e.C are in tenths: B = 150 gives 15 m/s and C = 200
            // gives 20 m, about 1.33 s of flight.
            float yaw = e.Y * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            var at = new Vector3(e.X, 0f, e.Z);
            // The ground query starts 4 above the source entity, or above the player when there is
            // no source, or above 0.
            float refY = from ? from.transform.position.y : (Game.I.Player ? Game.I.Player.transform.position.y : 0f);
            at.y = ZoneRuntime.GroundY(at.x, at.z, refY + 4f) + 1.25f;
            // The 0.6 forward offset is applied only when a source view exists.
            if (from) at += dir * 0.6f;

            // Library bolt: red for a pull, purple otherwise; a glowing sphere when the library has none.
            var go = WeaponFx.LibMissile(e.S == "pull" ? "SpikeMissileRed" : "ShadowPurpleMissile",
                e.S == "pull" ? 1.6f : 1.3f, null, at, dir);
            lib = go != null;
            if (!go)
            {
                // Fallback bolt: a glowing sphere with its collider removed, no shadows, a purple
                // light and a fading trail.
                go = Mats.Prim(PrimitiveType.Sphere, null, at, Vector3.one * 0.42f, Mats.Glow(Purple, 3f), false);
                go.layer = 12;
                var col = go.GetComponent<Collider>(); if (col) Destroy(col);
                go.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                var lt = go.AddComponent<Light>();
                lt.color = Purple; lt.range = 5f; lt.intensity = 2.2f;
                var tr = go.AddComponent<TrailRenderer>();
                tr.time = 0.25f; tr.startWidth = 0.32f; tr.endWidth = 0f;
                tr.sharedMaterial = Mats.Additive(Purple); tr.startColor = Purple; tr.endColor = new Color(Purple.r, Purple.g, Purple.b, 0f);
                tr.shadowCastingMode = ShadowCastingMode.Off;
            }
            go.name = "Projétil de monstro";
            var v = go.AddComponent<MobBoltView>();
            v.Lib = lib;
            v.Src = e.A;
            v.Dir = dir;
            v.Speed = e.B / 10f;
            v.Left = e.C / 10f;
            live.Add(v);
            Sfx.PlayAt("magic", at, 0.45f);
        }

        public static void Hit(Ev e)
        {
            var land = new Vector3(e.X, 0, e.Z);
            MobBoltView best = null;
            // Picks the nearest bolt from the same source within 3 m horizontally (squared
            // distance under 9); on a tie the earlier one wins. With no match, the effect plays at
            // ground + 1.2 at the event's point.
            float bd = 9f;
            foreach (var b in live)
            {
                if (!b || b.Src != e.A) continue;
                var bp = b.transform.position; bp.y = 0;
                float q = (bp - land).sqrMagnitude;
                if (q < bd) { bd = q; best = b; }
            }
            var at = best ? best.transform.position : new Vector3(e.X, ZoneRuntime.GroundY(e.X, e.Z, (Game.I.Player ? Game.I.Player.transform.position.y : 0f) + 4f) + 1.2f, e.Z);
            if (best) best.Die();
            // The particle effect is used only when SkillFields.Spawn returns false.
            if (!SkillFields.Spawn("ShadowPurpleExplosion", at, Quaternion.identity, 0.8f, 3f))
                Fx.Play("fx_magic_hit", at, Quaternion.identity, 1.5f, 0.4f);
            Fx.Flash(at, Purple, 5f, 0.15f);
        }

        void Update()
        {
            // The step is capped by Left, so the bolt never flies past its range and Left ends
            // exactly at 0. Height moves 35% toward ground + 1.25 each frame.
            float step = Mathf.Min(Left, Speed * Time.deltaTime);
            Left -= step;
            var p = transform.position + Dir * step;
            p.y = Mathf.Lerp(p.y, ZoneRuntime.GroundY(p.x, p.z, p.y + 3f) + 1.25f, 0.35f);
            transform.position = p;
            if (Left <= 0f) Die();
        }

        void Die()
        {
            // Removed from the list and disabled so Update stops. Library bolts stop emitting and
            // are destroyed after 1.6 s; fallback bolts hide their mesh, light and trail and are
            // destroyed after 0.35 s.
            live.Remove(this);
            enabled = false;
            if (Lib)
            {
                SkillFields.StopEmitting(gameObject, true);
                Destroy(gameObject, 1.6f);
                return;
            }
            var r = GetComponent<Renderer>();
            if (r) r.enabled = false;
            var lt = GetComponent<Light>();
            if (lt) lt.enabled = false;
            var tr = GetComponent<TrailRenderer>();
            if (tr) tr.emitting = false;
            Destroy(gameObject, 0.35f);
        }

        /// <summary>
        /// Also covers bolts destroyed without going through Die.
        /// </summary>
        void OnDestroy() { live.Remove(this); }
    }
}
