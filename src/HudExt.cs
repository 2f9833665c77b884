/*
 * Turns attributes on Hud's own instance methods into lookup tables the first time any public
 * HudExt method runs, then calls those methods by reflection. Panels are found by id and drawn
 * into a Rect, event handlers are grouped by event key, and update and draw methods run from fixed
 * lists. Every entry point calls Scan first, so no setup order is required, and the tables do not
 * change after that first scan. Draw and Ev pass their argument through one shared one-element
 * array that is refilled on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Tides
{
    // Extensões do HUD por atributo: métodos de instância de Hud marcados com estes
    // atributos viram painéis, respostas a eventos, passos de Update e desenho por cima.

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HudPanelAttribute : Attribute
    {
        public string Id, Title;
        public HudPanelAttribute(string id, string title) { Id = id; Title = title; }
    }
    /// Responde a um evento do jogo: `[HudEv("wallet")] void X(Tides.Ev e)`, chamado no Hud.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class HudEvAttribute : Attribute { public string K; public HudEvAttribute(string k) { K = k; } }
    /// Todo frame, por fora da janela (popup inerte, tooltip): `void X()`.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HudUpdateAttribute : Attribute { }
    /// No fim do OnGUI, por cima de tudo: `void X()`.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HudDrawAttribute : Attribute { public int Order = 100; }

    public static class HudExt
    {
        static Dictionary<string, (string title, MethodInfo m)> panels;
        static Dictionary<string, List<MethodInfo>> evs;
        /// <summary>
        /// Refilled just before each Invoke in Draw and Ev, so it only ever holds the latest
        /// argument.
        /// </summary>
        static readonly object[] one = new object[1];
        static List<MethodInfo> updates, draws;

        static void Scan()
        {
            // panels doubles as the scanned flag, so the reflection pass runs once per process.
            if (panels != null) return;
            panels = new Dictionary<string, (string, MethodInfo)>();
            evs = new Dictionary<string, List<MethodInfo>>();
            updates = new List<MethodInfo>();
            var paint = new List<(int, MethodInfo)>();
            // DeclaredOnly limits the scan to methods written on Hud itself, public or private;
            // inherited methods are not seen.
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Instance;
            // Sorting by ordinal name fixes the order of handlers for one event key, and when two
            // methods share a panel id the one whose name sorts later overwrites the earlier.
            foreach (var m in typeof(Hud).GetMethods(F).OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                var pa = (HudPanelAttribute)Attribute.GetCustomAttribute(m, typeof(HudPanelAttribute));
                if (pa != null) panels[pa.Id] = (pa.Title, m);
                foreach (HudEvAttribute ea in Attribute.GetCustomAttributes(m, typeof(HudEvAttribute)))
                {
                    if (!evs.TryGetValue(ea.K, out var ls)) evs[ea.K] = ls = new List<MethodInfo>();
                    ls.Add(m);
                }
                if (Attribute.GetCustomAttribute(m, typeof(HudUpdateAttribute)) != null) updates.Add(m);
                var dr = (HudDrawAttribute)Attribute.GetCustomAttribute(m, typeof(HudDrawAttribute));
                if (dr != null) paint.Add((dr.Order, m));
            }
            // Lower Order draws first and equal orders fall back to name: a method with Order 50
            // runs before two default-100 methods, which then run alphabetically.
            draws = paint.OrderBy(x => x.Item1).ThenBy(x => x.Item2.Name, StringComparer.Ordinal).Select(x => x.Item2).ToList();
        }

        public static string Title(string panel)
        {
            Scan();
            return panel != null && panels.TryGetValue(panel, out var p) ? p.title : null;
        }
        public static bool IsPanel(string panel) { Scan(); return panel != null && panels.ContainsKey(panel); }
        public static bool Draw(Hud hud, string panel, Rect body)
        {
            Scan();
            if (panel == null || !panels.TryGetValue(panel, out var p)) return false;
            one[0] = body;
            p.Item2.Invoke(hud, one);
            return true;
        }
        /// <summary>
        /// Returns false when the event or its key is null or no method listens; otherwise every
        /// listener for the key runs in name order and true is returned.
        /// </summary>
        public static bool Ev(Hud hud, Ev e)
        {
            Scan();
            if (e == null || e.K == null || !evs.TryGetValue(e.K, out var ls)) return false;
            one[0] = e;
            foreach (var m in ls) m.Invoke(hud, one);
            return true;
        }
        public static void Update(Hud hud) { Scan(); foreach (var m in updates) m.Invoke(hud, null); }
        public static void DrawAll(Hud hud) { Scan(); foreach (var m in draws) m.Invoke(hud, null); }
    }
}
