/*
 * Holds eleven integer sliders for the modular avatar and flattens them into a fixed-order array
 * and a comma-joined key. Parse rebuilds them from such an array and range-checks them. From falls
 * back to sliders derived from the simple avatar when none are set. Payload appends the key to the
 * simple five-field appearance string.
 */
using System;
using UnityEngine;

namespace Tides
{
    // Customização granular do avatar: índices estáveis, serializados como array.
    [Serializable]
    public sealed class AvatarCustomization
    {
        public int BodyType;
        public int BodySize = 100;
        public int Muscles;
        public int Head;
        public int Hair = 1;
        public int Brows;
        public int Ears;
        public int Nose;
        public int Beard;
        public int Teeth;
        public int Eyes;

        // faixas válidas: (bodyType 0..100, bodySize 0..200, muscles 0..100,
        // head 0..1, hair 0..11, brows 0..9, ears 0..9, nose 0..10, beard 0..10, teeth 0..9, eyes 0..5)
        public int[] Values
        {
            get
            {
                // This order is the wire order, because Parse reads the same positions back, so
                // both must change together.
                return new[] { BodyType, BodySize, Muscles, Head, Hair, Brows, Ears, Nose, Beard, Teeth, Eyes };
            }
        }

        // chave canônica estável
        public string Key
        {
            get
            {
                return string.Join(",", Values);
            }
        }

        public bool Valid
        {
            get
            {
                // Some bounds are exclusive, so Eyes 6 fails while Beard 10 passes.
                return BodyType >= 0 && BodyType <= 100 && BodySize >= 0 && BodySize <= 200 &&
                       Muscles >= 0 && Muscles <= 100 && Head >= 0 && Head < 2 && Hair >= 0 && Hair <= 11 &&
                       Brows >= 0 && Brows < 10 && Ears >= 0 && Ears < 10 && Nose >= 0 && Nose < 11 &&
                       Beard >= 0 && Beard <= 10 && Teeth >= 0 && Teeth < 10 && Eyes >= 0 && Eyes < 6;
            }
        }

        public AvatarCustomization Copy()
        {
            // A memberwise clone is enough because every field is an int, so the copy shares
            // nothing with the source.
            return (AvatarCustomization)MemberwiseClone();
        }

        // customização do avatar; sem custom, deriva do gênero e do penteado
        public static AvatarCustomization From(AvatarData avatar)
        {
            var c = avatar.Customization?.Copy();
            if (c == null)
            {
                c = new AvatarCustomization { BodyType = avatar.Gender == AvatarGender.Male ? 100 : 0 };
                // HairStyle is clamped to 0–2 before indexing, so HairStyle 1 gives Hair 7 and any
                // value above 2 gives Hair 2; avatar itself must not be null.
                c.Hair = new[] { 1, 7, 2 }[Math.Max(0, Math.Min(2, avatar.HairStyle))];
            }
            return c;
        }

        // valida o array vindo de rede/save: tamanho + faixas
        public static AvatarCustomization Parse(int[] values)
        {
            // values must not be null; any other length is rejected before any element is read.
            if (values.Length != 11)
            {
                return null;
            }
            var c = new AvatarCustomization
            {
                BodyType = values[0],
                BodySize = values[1],
                Muscles = values[2],
                Head = values[3],
                Hair = values[4],
                Brows = values[5],
                Ears = values[6],
                Nose = values[7],
                Beard = values[8],
                Teeth = values[9],
                Eyes = values[10]
            };
            // A field out of range yields null, not a clamped object.
            return c.Valid ? c : null;
        }

        // payload: o avatar simples (skin,hairColor,hairStyle,face,gender) + bloco versionado
        // do avatar modular
        public static string Payload(int skin, int hairColor, int hairStyle, int face, AvatarGender gender,
            AvatarCustomization custom)
        {
            var s = string.Join(",", skin, hairColor, hairStyle, face, (int)gender);
            // With skin 1, the other four fields 0 (gender Female) and a default customization,
            // this gives "1,0,0,0,0,2,0,100,0,0,1,0,0,0,0,0,0"; with no customization only the
            // first five fields appear.
            return custom == null ? s : s + ",2," + custom.Key;
        }
    }
}
