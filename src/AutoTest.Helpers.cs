/*
 * Test-side helpers: checks on net and game state, a distance formatter, and an overlay that draws
 * colored text labels at world positions.
 */
using System.Collections.Generic;
using System.Linq;
using Shared;
using UnityEngine;

namespace Tides {
public sealed partial class AutoTest : MonoBehaviour {
    bool HasChars() { return net.Chars.Count > 0; }
    bool InWorld() { return game.State == Game.St.World; }

    /// <summary>
    /// Uma distância pra leitura humana: metros com uma casa, e "morto" quando o valor é negativo.
    /// </summary>
    internal static string FmtDist(float d) {
        // Negative means dead; zero still formats, e.g. 3.14 gives "3.1 m" and 0 gives "0.0 m".
        return d < 0f ? "morto" : d.ToString("0.0") + " m";
    }

    sealed class CidLabels : MonoBehaviour {
        public Camera Cam;
        void OnGUI() {
            // Draws only on Repaint so labels are drawn once per frame, and stops while Cam is
            // unset or destroyed.
            if (!Cam || Event.current == null || Event.current.type != EventType.Repaint) return;
            var st = new GUIStyle(GUI.skin.label) {
                fontSize = Mathf.Max(11, Screen.height / 64), fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            foreach (var it in Items) {
                var p = Cam.WorldToScreenPoint(it.wo);
                // Screen y grows upward but GUI y grows downward, so y is flipped; the 220-wide
                // box is centered on the point and raised 30 pixels.
                var r = new Rect(p.x - 110, Screen.height - p.y - 30, 220, 20);
                st.normal.textColor = Color.black;
                // A black copy one pixel down and right acts as a shadow under the colored label.
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), it.text, st);
                st.normal.textColor = it.col;
                GUI.Label(r, it.text, st);
            }
        }
        public readonly List<(Vector3 wo, string text, Color col)> Items = new();
    }

    sealed class SkEv { public string K, S; public int A, B, C; public float T; public Vector3 P; }
}
}
