/*
 * Holds, for each frame texture, the transparent inner window where a bar or map shows through,
 * stored as fractions from 0 to 1 of the sheet's width and height. MinMaxRect takes the corner
 * coordinates, so each entry reads as left, top, right, bottom.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// Transparent-window rects as fractions of each measured sheet.
    public static class UiArtData
    {
        /// <summary>
        /// Multiply by the drawn size for pixels: hp_frame drawn 256 wide opens from x 35 to about
        /// 249.
        /// </summary>
        public static readonly Dictionary<string, Rect> Hole = new Dictionary<string, Rect>
        {
            ["boss_hp_frame"]   = UnityEngine.Rect.MinMaxRect(0.0838f, 0.63f, 0.9162f, 0.805f),
            ["cast_frame"]      = UnityEngine.Rect.MinMaxRect(0.0734f, 0.2698f, 0.9266f, 0.7302f),
            ["charge_frame"]    = UnityEngine.Rect.MinMaxRect(0.0078f, 0.1765f, 0.9922f, 0.8235f),
            ["elite_hp_frame"]  = UnityEngine.Rect.MinMaxRect(0.1289f, 0.3099f, 0.8711f, 0.6901f),
            ["enemy_hp_frame"]  = UnityEngine.Rect.MinMaxRect(0.0104f, 0.1739f, 0.9896f, 0.8261f),
            ["hp_frame"]        = UnityEngine.Rect.MinMaxRect(0.1367f, 0.3158f, 0.974f, 0.6842f),
            ["minimap_frame"]   = UnityEngine.Rect.MinMaxRect(0.0879f, 0.1152f, 0.9102f, 0.8867f),
            ["party_frame"]     = UnityEngine.Rect.MinMaxRect(0.0762f, 0.1045f, 0.2773f, 0.8955f),
            ["skill_frame"]     = UnityEngine.Rect.MinMaxRect(0.0625f, 0.0667f, 0.9414f, 0.9333f),
            ["weight_frame"]    = UnityEngine.Rect.MinMaxRect(0.0404f, 0.0f, 0.9753f, 0.3171f),
            ["xp_frame"]        = UnityEngine.Rect.MinMaxRect(0.0039f, 0.1304f, 0.9961f, 0.8696f),
        };
    }
}
