/*
 * Holds the fixed appearance options for the simple avatar: two lists of named colors built from
 * 0–255 components, two arrays of style names, and one check that four chosen indices all fall
 * inside them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // Cor do avatar: RGB normalizado 0–1.
    public sealed class AvatarTone
    {
        public string Name;
        public float R, G, B;

        public AvatarTone(string name, int red, int green, int blue)
        {
            Name = name;
            // Each channel is divided by 255f, so 242 becomes about 0.949 and 255 becomes exactly
            // 1.0; values outside 0–255 are not clamped.
            R = red / 255f;
            G = green / 255f;
            B = blue / 255f;
        }
    }

    public static class AvatarCatalog
    {
        public static readonly List<AvatarTone> SkinTones = new List<AvatarTone>
        {
            new AvatarTone("Porcelana", 242, 210, 182),
            new AvatarTone("Pêssego", 217, 173, 148),
            new AvatarTone("Dourada", 185, 120, 80),
            new AvatarTone("Castanha", 126, 75, 52),
            new AvatarTone("Ébano", 76, 47, 39),
            new AvatarTone("Oliva", 163, 140, 101)
        };

        public static readonly List<AvatarTone> HairColors = new List<AvatarTone>
        {
            new AvatarTone("Prateado", 223, 221, 215),
            new AvatarTone("Castanho", 88, 59, 46),
            new AvatarTone("Preto", 38, 42, 54),
            new AvatarTone("Ruivo", 178, 87, 53),
            new AvatarTone("Louro", 201, 151, 69),
            new AvatarTone("Violeta", 107, 80, 124)
        };

        public static readonly string[] HairStyles = { "Clássico", "Trança longa", "Curto lateral" };
        public static readonly string[] FaceStyles = { "Suave", "Marcante", "Sardas" };

        public static bool ValidOptions(int skin, int hair, int style, int face)
        {
            // Indices are list positions, so with six tones, six hair colors and three entries per
            // array the accepted ranges are 0–5, 0–5, 0–2 and 0–2; reordering entries changes what
            // stored indices mean.
            return skin >= 0 && skin < SkinTones.Count && hair >= 0 && hair < HairColors.Count &&
                   style >= 0 && style < HairStyles.Length && face >= 0 && face < FaceStyles.Length;
        }
    }
}
