/*
 * Serializable records for the player's created avatar and its visible appearance. The appearance
 * Key folds the avatar fields, the equipment ids, the customization key and the preview outfit
 * into one colon-separated string.
 */
using System;
using UnityEngine;

namespace Tides
{
    // Gênero do avatar: 0 feminino, qualquer outro masculino (campo 5 do CSV da aparência).
    public enum AvatarGender { Female = 0, Male = 1, fem = Female, masc = Male }

    // Dados do avatar criado pelo jogador.
    [Serializable]
    public sealed class AvatarData
    {
        public bool Confirmed;
        public int Version = 1;
        public string DisplayName = "Lyra";
        public int SkinTone = 1;
        public int HairColor;
        public int HairStyle;
        public int FaceStyle;
        public AvatarGender Gender;
        /// <summary>
        /// Null by default, in which case AvatarCustomization.From derives sliders from Gender and
        /// HairStyle.
        /// </summary>
        public AvatarCustomization Customization;
    }

    // Aparência visível: avatar + equipamento + visuais.
    [Serializable]
    public sealed class AvatarAppearance
    {
        public AvatarData Avatar;
        public int PreviewOutfit;
        public string MainHandId, OffHandId, HeadId, ChestId, GlovesId, BootsId, CapeId, ColorId, CashSkinId;

        public string Key
        {
            get
            {
                // A missing avatar falls back to the same defaults AvatarData starts with ("Lyra",
                // skin 1, zeros). Null ids or a null customization become empty segments, and
                // equal fields always give equal keys.
                return (Avatar?.DisplayName ?? "Lyra") + ":" + (Avatar?.SkinTone ?? 1) + ":" +
                    (Avatar?.HairColor ?? 0) + ":" + (Avatar?.HairStyle ?? 0) + ":" + (Avatar?.FaceStyle ?? 0) +
                    ":" + (Avatar?.Gender ?? 0) + ":" + MainHandId + ":" + OffHandId + ":" + HeadId + ":" +
                    ChestId + ":" + GlovesId + ":" + BootsId + ":" + CapeId + ":" + ColorId + ":" + CashSkinId +
                    ":" + (Avatar?.Customization?.Key) + ":" + PreviewOutfit;
            }
        }
    }
}
