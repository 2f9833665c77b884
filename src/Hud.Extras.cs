using UnityEngine;

namespace Tides
{
    /// <summary>Gate colours for the corrupted-weapon chain: 5 is orange, 6 royal blue, 7 gold, plus a
    /// shade violet.</summary>
    public static class CorrLook
    {
        public static readonly Color Orange = new Color(1f, 0.50f, 0.14f);
        public static readonly Color GroupBlue = new Color(0.36f, 0.62f, 1f);
        public static readonly Color AncientGold = new Color(1f, 0.82f, 0.30f);
        public static readonly Color Shade = new Color(0.62f, 0.32f, 0.95f);

        /// <summary>The accent for a chain-weapon skill's gate; anything outside the chain keeps the
        /// caller's default.</summary>
        public static Color GateColor(int s, Color def)
        {
            // Only 5, 6 and 7 map to a colour. Shade is never returned here, and any other value,
            // including 0 or a negative, gets def.
            switch (s)
            {
                case 5: return Orange;
                case 6: return GroupBlue;
                case 7: return AncientGold;
                default: return def;
            }
        }
    }
}
