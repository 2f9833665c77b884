using System;
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Team-coloured bases, rings, lights and banners for the three arena stones.
    /// </summary>
    public sealed class ArenaStones : MonoBehaviour
    {
        /// <summary>
        /// Neutral grey, faction colours for a spectator, otherwise blue for my team and red for the other.
        /// </summary>
        public static Color TeamColor(int team)
        {
            // With no session, the local player counts as team 0, a spectator.
            int my = Net.I != null && Net.I.Self != null ? Net.I.Self.Arena.Team : 0;
            if (team == 0) return new Color(0.85f, 0.85f, 0.85f); // neutral
            if (my == 0) return Ui.FactionColor(team);            // spectator
            return team == my ? Ui.Blue : Ui.Red;
        }

        public readonly Renderer[] Bases = new Renderer[2];
        public readonly Renderer[] Rings = new Renderer[3];
        public readonly Light[] Lights = new Light[3];
        float next;

        void Update()
        {
            if (Time.time < next || !Game.I || !Game.I.Entities) return;
            next = Time.time + 0.2f; // five times a second

            // Base k belongs to team k + 1.
            for (int k = 0; k < 2; k++)
                if (Bases[k]) { var c = TeamColor(k + 1); Bases[k].sharedMaterial = Mats.Transparent(new Color(c.r, c.g, c.b, 0.22f)); }

            foreach (EntityView v in Game.I.Entities.Views.Values)
                if (v && v.Type == EntityType.Stone)
                {
                    // The ring and light slots follow the order of ArenaMap.StoneIds. Stones not
                    // in that list are skipped.
                    int i = Array.IndexOf(ArenaMap.StoneIds, v.Key);
                    if (i < 0) continue;
                    Color c = TeamColor(v.State);

                    // Pulsing ring alpha, quantised to steps of 0.05 so few materials get cached.
                    float amp = v.Hp == 0 ? 0.28f : Mathf.Round((0.25f + 0.15f * Mathf.Sin(Time.time * 6f)) * 20f) / 20f;
                    if (Rings[i]) Rings[i].sharedMaterial = Mats.Transparent(new Color(c.r, c.g, c.b, amp));
                    if (Lights[i]) Lights[i].color = c;

                    if (v.Banner) v.Banner.sharedMaterial = Mats.Glow(c, 1.4f);

                    // keep the capture disc in step with the radius the server actually uses
                    foreach (Transform t in v.transform)
                        if (t.localScale.x > 20f)
                            t.localScale = new Vector3(Rules.ArenaCaptureRange * 2f, t.localScale.y, Rules.ArenaCaptureRange * 2f);
                }
        }
    }
}
