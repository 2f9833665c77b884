/*
 * Keeps HUD scale and toggle preferences in PlayerPrefs under one key prefix. They are loaded
 * lazily into static fields on first read and written through on every set. Float setters clamp
 * before saving, so stored values stay in range. The minimap zoom is kept as an index read
 * straight from PlayerPrefs, and Reset deletes every key and reloads the defaults.
 */
using UnityEngine;

namespace Tides
{
    // Preferências de HUD: ajustes da interface por dispositivo.
    //
    // General é legado. Em desktop (sem toque) a escala geral e a do chat
    // começam em 0,85; no toque, em 1.
    public static class UiPrefs
    {
        const string P = "tides.ui.";
        static bool loaded; static float general, left, bar, map, chat, chatAlpha; static bool quest, compass;

        static bool Pc => !TouchUi.On;
        /// <summary>
        /// Runs once; the desktop-or-touch choice for the general and chat defaults is made here,
        /// at first load or after Reset.
        /// </summary>
        static void Load()
        {
            if (loaded) return;
            loaded = true;
            general = PlayerPrefs.GetFloat(P + "general", Pc ? 0.85f : 1f);
            left = PlayerPrefs.GetFloat(P + "left", 1f);
            bar = PlayerPrefs.GetFloat(P + "bar", 1f);
            map = PlayerPrefs.GetFloat(P + "map", 1f);
            chat = PlayerPrefs.GetFloat(P + "chat", Pc ? 0.85f : 1f);
            chatAlpha = PlayerPrefs.GetFloat(P + "chatalpha", 0.5f);
            quest = PlayerPrefs.GetInt(P + "quest", 1) == 1;
            compass = PlayerPrefs.GetInt(P + "compass", 1) == 1;
        }
        /// <summary>
        /// Updates the cached field and the stored value together, and returns the already clamped
        /// value passed in.
        /// </summary>
        static float Set(string k, float v, ref float field) { field = v; PlayerPrefs.SetFloat(P + k, v); return v; }
        public const float Min = 0.5f, Max = 1.5f;
        /// <summary>
        /// Uses a narrower 0.6 to 1.3 clamp than the other scales.
        /// </summary>
        public static float General { get { Load(); return general; } set { Set("general", Mathf.Clamp(value, 0.6f, 1.3f), ref general); } } // legado
        public static float Left { get { Load(); return left; } set { Set("left", Mathf.Clamp(value, Min, Max), ref left); } }
        public static float Bar { get { Load(); return bar; } set { Set("bar", Mathf.Clamp(value, Min, Max), ref bar); } }
        public static float Map { get { Load(); return map; } set { Set("map", Mathf.Clamp(value, Min, Max), ref map); } }
        public static float Chat { get { Load(); return chat; } set { Set("chat", Mathf.Clamp(value, Min, Max), ref chat); } }
        public static float ChatAlpha { get { Load(); return chatAlpha; } set { Set("chatalpha", Mathf.Clamp(value, 0f, 1f), ref chatAlpha); } }
        public static bool Quest { get { Load(); return quest; } set { Load(); quest = value; PlayerPrefs.SetInt(P + "quest", value ? 1 : 0); } }
        public static bool Compass { get { Load(); return compass; } set { Load(); compass = value; PlayerPrefs.SetInt(P + "compass", value ? 1 : 0); } }

        // Zoom do minimapa: sete alcances; o padrão é o quarto (150).
        public static readonly float[] MiniSpans = { 60f, 90f, 120f, 150f, 200f, 260f, 340f };
        /// <summary>
        /// Clamping on read maps a stored index outside 0..6 to the nearest end, so any stored
        /// value still gives a valid span.
        /// </summary>
        static int miniIdx() => Mathf.Clamp(PlayerPrefs.GetInt(P + "minizoom", 3), 0, MiniSpans.Length - 1);
        public static float MiniSpan => MiniSpans[miniIdx()];
        /// <summary>
        /// Steps the index by dir and clamps it; from the default 3, +1 gives 200, and repeated +1
        /// stops at 340.
        /// </summary>
        public static void MiniZoom(int dir) { PlayerPrefs.SetInt(P + "minizoom", Mathf.Clamp(PlayerPrefs.GetInt(P + "minizoom", 3) + dir, 0, MiniSpans.Length - 1)); }

        public static void Reset()
        {
            foreach (var k in new[] { "general", "left", "bar", "map", "chat", "chatalpha", "quest", "compass", "minizoom" })
                PlayerPrefs.DeleteKey(P + k);
            // Clearing the flag lets Load refill the fields from the now-missing keys, which
            // yields the defaults.
            loaded = false;
            Load();
        }
    }
}
