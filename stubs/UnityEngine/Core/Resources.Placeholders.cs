// Stand-in for the Unity engine (UnityEngine): blank placeholders that Resources.Load gives for the art the Sidekick character path loads (its meshes and materials), since its callers need an object; assets, kept out of the scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<string, Object> placeholders = new Dictionary<string, Object>();

        // Meshes/...: the Sidekick base model (empty) and its parts (one skinned renderer with an empty mesh);
        // Materials/M_BaseMaterial and Mats/Lit: plain URP Lit materials. Any other art loads as null.
        static Object Placeholder(string path, Type type)
        {
            if (placeholders.TryGetValue(path + "|" + type.Name, out var o) && o) return o;
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (type == typeof(GameObject) && path.StartsWith("Meshes/", StringComparison.Ordinal))
            {
                var g = new GameObject(name);
                if (name != "SK_BaseModel") g.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = name };
                StandIn.World.Forget(g);
                o = g;
            }
            else if (type == typeof(Material) && (path == "Materials/M_BaseMaterial" || path == "Mats/Lit"))
                o = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            else return null;
            placeholders[path + "|" + type.Name] = o;
            return o;
        }
    }
}

namespace UnityEngine.StandIn
{
    internal static partial class World
    {
        // A loaded asset isn't part of any scene: a scene load leaves it and no scene query finds it.
        public static void Forget(GameObject g) => objects.Remove(g);
    }
}
