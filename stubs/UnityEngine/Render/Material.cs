// Stand-in for the Unity engine (UnityEngine): Shader, Material and MaterialPropertyBlock as plain holders of the values set; only the members the client calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        // Properties the shaders the client asks for by name declare, so HasProperty answers as Unity would.
        static readonly Dictionary<string, string[]> known = new()
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_Metallic", "_MetallicGlossMap",
                "_SpecColor", "_SpecGlossMap", "_BumpMap", "_BumpScale", "_OcclusionMap", "_OcclusionStrength", "_EmissionColor", "_EmissionMap",
                "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_ReceiveShadows", "_QueueOffset",
                "_WorkflowMode", "_MainTex", "_Color", "_GlossMapScale", "_SpecularHighlights", "_EnvironmentReflections" },
        };
        /// <summary>
        /// Shaders are cached by name and expose the property list of the one URP shader known
        /// here, which materials use to answer HasProperty and pick defaults. Materials keep the
        /// values set on them in dictionaries and copy all of them when built from another
        /// material.
        /// </summary>
        static readonly Dictionary<string, Shader> found = new();

        internal Shader(string name) { this.name = name; }

        internal string[] Properties => known.TryGetValue(name ?? "", out var p) ? p : System.Array.Empty<string>();

        /// <summary>Never null: art shaders are not rendered here, so any name gives a shader object of that name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader(name);
            return s;
        }

        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
    }

    public partial class Material : Object
    {
        internal readonly Dictionary<string, float> floats = new();
        internal readonly Dictionary<string, Color> colors = new();
        internal readonly Dictionary<string, Texture> textures = new();
        internal readonly Dictionary<string, Vector4> texST = new();
        internal readonly HashSet<string> keywords = new();
        internal readonly Dictionary<string, string> tags = new();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue; enableInstancing = source.enableInstancing;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in source.texST) texST[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        /// <summary>-1 (the default) reads back as the shader's queue, Geometry (2000).</summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }

        bool Known(string n) => shader != null && System.Array.IndexOf(shader.Properties, n) >= 0;

        /// <summary>
        /// Unity asks only the shader, but here a name also counts once any float, colour or
        /// texture has been set under it, even when the shader does not declare it.
        /// </summary>
        public bool HasProperty(string n) => n != null && (floats.ContainsKey(n) || colors.ContainsKey(n) || textures.ContainsKey(n) || Known(n));

        // URP shaders mark _BaseColor/_BaseMap as the main colour and texture; others use _Color/_MainTex.
        string MainColor => colors.ContainsKey("_BaseColor") || Known("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTex => textures.ContainsKey("_BaseMap") || Known("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }

        public Vector2 mainTextureScale
        {
            get { var st = ST(MainTex); return new Vector2(st.x, st.y); }
            set { var st = ST(MainTex); texST[MainTex] = new Vector4(value.x, value.y, st.z, st.w); }
        }

        public Vector2 mainTextureOffset
        {
            get { var st = ST(MainTex); return new Vector2(st.z, st.w); }
            set { var st = ST(MainTex); texST[MainTex] = new Vector4(st.x, st.y, value.x, value.y); }
        }

        Vector4 ST(string n) => texST.TryGetValue(n, out var v) ? v : new Vector4(1, 1, 0, 0);

        public void SetFloat(string n, float v) => floats[n] = v;
        public float GetFloat(string n) => floats.TryGetValue(n, out var v) ? v : DefaultFloat(n);
        public void SetInt(string n, int v) => floats[n] = v;

        static float DefaultFloat(string n) => n switch { "_Smoothness" => 0.5f, "_Cutoff" => 0.5f, "_BumpScale" => 1f, "_OcclusionStrength" => 1f, "_DstBlend" => 0f, "_SrcBlend" => 1f, "_ZWrite" => 1f, "_Cull" => 2f, _ => 0f };

        public void SetColor(string n, Color c) => colors[n] = c;
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : (Known(n) && (n == "_BaseColor" || n == "_Color") ? Color.white : new Color(0, 0, 0, 0));

        public void SetTexture(string n, Texture t) => textures[n] = t;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;

        public string[] GetTexturePropertyNames()
        {
            var list = new List<string>(textures.Keys);
            if (shader != null)
                foreach (var p in shader.Properties)
                    if ((p.EndsWith("Map") || p.EndsWith("Tex")) && !list.Contains(p)) list.Add(p);
            return list.ToArray();
        }

        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);

        public void SetOverrideTag(string tag, string value) => tags[tag] = value;

        /// <summary>Nothing is drawn; the pass is always there.</summary>
        public bool SetPass(int pass) => true;
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new();

        public void SetColor(string n, Color c) => colors[n] = c;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            if (other != null) foreach (var kv in other.colors) colors[kv.Key] = kv.Value;
        }
    }
}
