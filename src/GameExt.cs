using System;
using System.Linq;
using System.Reflection;

namespace Tides
{
    // Extensões do GameData por atributo: métodos estáticos de GameData marcados com
    // [GameBuild(Order = N)] rodam no fim do Build, do menor Order para o maior.

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GameBuildAttribute : Attribute { public int Order = 100; }

    public static class GameExt
    {
        /// <summary>
        /// Runs every [GameBuild] method of GameData once per call. Equal orders run in ordinal
        /// name order, so the sequence is the same on every run.
        /// </summary>
        public static void RunBuilds()
        {
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Static;
            var builds = typeof(GameData).GetMethods(F)
                .Select(m => (m, a: (GameBuildAttribute)Attribute.GetCustomAttribute(m, typeof(GameBuildAttribute))))
                .Where(x => x.a != null)
                .OrderBy(x => x.a.Order).ThenBy(x => x.m.Name, StringComparer.Ordinal);
            foreach (var (m, _) in builds) m.Invoke(null, null);
        }
    }
}
