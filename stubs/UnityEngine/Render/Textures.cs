// Stand-in for the Unity engine (UnityEngine): Texture, Texture2D (keeps its pixels; PNG in and out), RenderTexture (a pixel buffer), Graphics.Blit, GL and ScreenCapture; only the members the client calls.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public partial class Texture : Object
    {
        internal int w, h;
        // Bottom row first, as Unity lays them out; null for a render texture nothing was drawn into yet.
        internal Color32[] pixels;

        public virtual int width => w;
        public virtual int height => h;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => true;

        internal override void OnCloned() { base.OnCloned(); if (pixels != null) pixels = (Color32[])pixels.Clone(); }

        /// <summary>Copies src's pixels into dst, scaled to the nearest pixel when the sizes differ.</summary>
        internal static void CopyPixels(Texture src, Texture dst)
        {
            if (src?.pixels == null || dst == null || dst.w <= 0 || dst.h <= 0) return;
            var d = new Color32[dst.w * dst.h];
            for (int y = 0; y < dst.h; y++)
            {
                int sy = y * src.h / dst.h;
                for (int x = 0; x < dst.w; x++) d[y * dst.w + x] = src.pixels[sy * src.w + x * src.w / dst.w];
            }
            dst.pixels = d;
        }
    }

    public sealed partial class Texture2D : Texture
    {
        readonly bool noAlpha;
        bool readable = true;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // mipChain and linear are ignored, and a single pixel level is kept; Unity would add
            // mipmap levels when mipChain is true.
            w = width; h = height; noAlpha = textureFormat == TextureFormat.RGB24;
            pixels = new Color32[w * h];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public override bool isReadable => readable;

        Color32 Store(Color32 c) { if (noAlpha) c.a = 255; return c; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = Store(color);
        }

        /// <summary>Out-of-range coordinates clamp or wrap by the wrap mode, as in Unity.</summary>
        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return new Color(0, 0, 0, 0);
            x = Wrap(x, w, wrapModeU); y = Wrap(y, h, wrapModeV);
            return pixels[y * w + x];
        }

        static int Wrap(int v, int n, TextureWrapMode m) => m == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Clamp(v, 0, n - 1);

        public Color[] GetPixels()
        {
            var r = new Color[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = pixels[i];
            return r;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(colors[i]);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(colors[i]);
        }

        /// <summary>The texture's own pixel memory: writes through it change the texture.</summary>
        public Unity.Collections.NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (typeof(T) != typeof(Color32)) throw new ArgumentException("Only Color32 pixel data is kept by this stand-in.");
            return new Unity.Collections.NativeArray<T>((T[])(object)pixels, true);
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        /// <summary>Reads from RenderTexture.active: its pixels if anything was drawn into it, else black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture this reads black; Unity reads from the screen when
            // RenderTexture.active is null. recalculateMipMaps has no effect here.
            var from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    int fx = sx + x, fy = sy + y;
                    Color32 c = new Color32(0, 0, 0, 255);
                    if (from != null && from.pixels != null && fx >= 0 && fy >= 0 && fx < from.w && fy < from.h) c = from.pixels[fy * from.w + fx];
                    pixels[dy * w + dx] = Store(c);
                }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded, since the pixels stay in memory. After makeNoLongerReadable only
        /// isReadable changes: GetPixels and the other readers still work here, while Unity refuses
        /// them on a texture that is not readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }

        public byte[] EncodeToPNG() => Png.Encode(pixels, w, h);

        /// <summary>PNG data only; the texture takes the image's size. False when the data can't be read.</summary>
        public bool LoadImage(byte[] data)
        {
            var px = Png.Decode(data, out int iw, out int ih);
            if (px == null) return false;
            w = iw; h = ih; pixels = px;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(pixels[i]);
            return true;
        }
    }

    public partial class RenderTexture : Texture
    {
        bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.depth = depth; this.format = format; }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        /// <summary>
        /// Each call builds a fresh texture, and ReleaseTemporary only releases it; Unity keeps a
        /// pool and hands back matching released textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
            => new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing, name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }

        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; pixels = null; }

        internal void Fill(Color c)
        {
            Color32 k = c;
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = k;
            pixels = px;
            created = true;
        }
    }

    public static partial class Graphics
    {
        /// <summary>Copies the pixels across (scaled to the nearest pixel when the sizes differ); a null target is the screen, which keeps nothing.</summary>
        public static void Blit(Texture source, RenderTexture dest) => Texture.CopyPixels(source, dest);
    }

    /// <summary>Immediate-mode drawing: nothing is drawn here.</summary>
    public sealed partial class GL
    {
        public const int TRIANGLES = 4;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static partial class ScreenCapture
    {
        /// <summary>Writes a PNG of the screen's size filled with the main camera's background colour (nothing is drawn here), black without one.</summary>
        public static void CaptureScreenshot(string filename)
        {
            int sw = Math.Max(1, Screen.width), sh = Math.Max(1, Screen.height);
            var cam = Camera.main;
            Color32 c = cam != null ? cam.backgroundColor : Color.black;
            c.a = 255;
            var px = new Color32[sw * sh];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            // The file is written at once, inside this call; Unity takes the shot later in the
            // frame, after rendering.
            try { File.WriteAllBytes(filename, Png.Encode(px, sw, sh)); }
            catch (Exception e) { Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message); }
        }
    }
}
