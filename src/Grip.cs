/*
 * Keeps a table of named vectors parsed from a text file in StreamingAssets. Poll checks the file
 * at most every half second of unscaled time and reparses it in full when its write time changes.
 * Each reload raises Version, and V and F read entries with caller-supplied defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Vetores e limiares lidos de um arquivo em StreamingAssets e recarregados
    /// quando ele muda — permite tunar em execução.
    /// </summary>
    /// <remarks>
    /// Formato do arquivo: uma linha `chave=x,y,z`, comentário com `#`.
    /// </remarks>
    public static class Grip
    {
        static readonly Dictionary<string, Vector3> values = new Dictionary<string, Vector3>();
        static DateTime stamp;
        static float nextCheck;
        /// <summary>
        /// Raised on every reparse or clear, so callers can compare it to a saved copy and re-read
        /// their values only after a change.
        /// </summary>
        public static int Version;

        static string FilePath => Path.Combine(Application.streamingAssetsPath, "grips.txt");

        public static void Poll()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;
            try
            {
                // A deleted file drops all values, but Version only moves if there was something
                // to drop.
                if (!File.Exists(FilePath)) { if (values.Count > 0) { values.Clear(); Version++; } return; }
                var w = File.GetLastWriteTimeUtc(FilePath);
                if (w == stamp) return; // nada mudou
                stamp = w;
                values.Clear();
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var t = line.Trim(); if (t.Length == 0 || t[0] == '#') continue;
                    int eq = t.IndexOf('=');
                    if (eq < 0) continue;
                    var parts = t.Substring(eq + 1).Split(',');
                    var v = Vector3.zero;
                    // Unparsed or missing parts stay zero, and parts after the third are ignored;
                    // for example, "a=1,x" yields (1,0,0).
                    for (int i = 0; i < parts.Length && i < 3; i++) if (float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)) v[i] = f;
                    // The key is the trimmed text before the first '=', so a repeated key keeps
                    // its last line.
                    values[t.Substring(0, eq).Trim()] = v;
                }
                Version++;
            }
            catch { /* permissão/leitura: segue com o que tinha */ }
        }

        public static Vector3 V(string key, Vector3 def)
            => values.TryGetValue(key, out var v) ? v : def;
        public static Vector3 V(string key, float x = 0f, float y = 0f, float z = 0f)
            => V(key, new Vector3(x, y, z));
        /// <summary>
        /// Only the x part is read, so "k=2.5" serves as a scalar.
        /// </summary>
        public static float F(string key, float def)
            => values.TryGetValue(key, out var v) ? v.x : def;
    }
}
