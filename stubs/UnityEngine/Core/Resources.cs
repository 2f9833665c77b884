// Stand-in for the Unity engine (UnityEngine): Resources (text assets from the Resources folder beside the game's assembly; art isn't there, so other types load as null or a blank placeholder, Resources.Placeholders.cs), TextAsset and ScriptableObject; only the members the client calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public partial class ScriptableObject : Object { }

    public partial class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public byte[] bytes => (byte[])data.Clone();
    }

    public static partial class Resources
    {
        static readonly string[] textExtensions = { ".txt", ".tsv", ".json", ".csv", ".bytes", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly Dictionary<string, TextAsset> cache = new Dictionary<string, TextAsset>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) return Placeholder(path, systemTypeInstance);
            if (cache.TryGetValue(path, out var t) && t) return t;
            foreach (var ext in textExtensions)
            {
                var file = Path.Combine(Root, path + ext);
                if (!File.Exists(file)) continue;
                t = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
                cache[path] = t;
                return t;
            }
            return null;
        }
        /// <summary>
        /// Always returns an empty array in this stub, unlike Unity, which returns every asset of
        /// type T in the folder or file at path under Resources.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
    }
}
