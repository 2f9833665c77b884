/*
 * Translates weapon family names and skill identifiers into other identifiers through two fixed
 * lookup tables, returning any input that has no entry unchanged. Fam reads only Family and Sk
 * reads only Skill, each with a single lookup, so the two can be called in any order and share no
 * state beyond the static tables.
 */
using System.Collections.Generic;

namespace Tides
{
    public static class WeaponAlias
    {
        /// <summary>
        /// Keys are family names and values are the family each one is treated as. The readonly
        /// modifier only fixes the reference, so any caller can still add or change entries, and
        /// every later lookup sees that change.
        /// </summary>
        public static readonly Dictionary<string, string> Family = new Dictionary<string, string>
        {
            ["dualpistol"] = "pistol",
            ["rapier"]     = "sabre",
            ["blunderbuss"] = "rifle",
            ["spear"] = "boardaxe",
            ["coral"] = "frost",
        };

        /// <summary>
        /// Keys are a name and number, sometimes with a letter suffix such as b, c, d or x. Many
        /// keys share one value, for example spear_1, spear_3, spear_1b and spear_2c all give
        /// boardaxe_1. The default comparer is case-sensitive, so "Coral_2" finds no entry.
        /// </summary>
        public static readonly Dictionary<string, string> Skill = new Dictionary<string, string>
        {
            ["dualpistol_1"] = "rifle_1",
            ["dualpistol_2"] = "pistol_2",
            ["dualpistol_3"] = "sabre_3",
            ["dualpistol_4"] = "pistol_1",
            ["rapier_1"] = "sabre_1",
            ["rapier_2"] = "sabre_2",
            ["rapier_3"] = "rifle_3",
            ["rapier_4"] = "sabre_4",
            ["blunderbuss_1"] = "pistol_1",
            ["blunderbuss_2"] = "bomb_3",
            ["blunderbuss_3"] = "boardaxe_3",
            ["blunderbuss_4"] = "rifle_4",
            ["spear_1"] = "boardaxe_1",
            ["spear_2"] = "boardaxe_2",
            ["spear_3"] = "boardaxe_1",
            ["spear_4"] = "bomb_4",
            ["coral_1"] = "frost_1",
            ["coral_2"] = "flask_1",
            ["coral_3"] = "life_2",
            ["coral_4"] = "rifle_4",
            
            ["bow_1b"] = "bow_2",
            ["bow_2b"] = "bow_3",
            ["bow_4b"] = "bow_1",

            ["axes_1c"] = "axes_4",
            ["axes_2b"] = "sword_3",
            ["axes_2c"] = "sword_2",
            ["axes_3b"] = "axes_3",

            ["boardaxe_1b"] = "boardaxe_1",
            ["boardaxe_1c"] = "boardaxe_1",
            ["boardaxe_2b"] = "boardaxe_2",
            ["boardaxe_2c"] = "boardaxe_4",
            ["boardaxe_2d"] = "boardaxe_2",

            ["flask_1b"] = "bomb_2",
            ["flask_1c"] = "flask_1",
            ["flask_2b"] = "bomb_2",
            ["flask_2c"] = "flask_2",
            ["flask_3b"] = "boardaxe_3",

            ["sword_1b"] = "sword_1",
            ["sword_1c"] = "sword_1",
            ["sword_2b"] = "sword_1",
            ["sword_2c"] = "sword_1",
            ["sword_3b"] = "sword_4",

            ["hammer_1b"] = "hammer_2",
            ["hammer_1c"] = "hammer_2",
            ["hammer_2c"] = "hammer_1",

            ["frost_3b"] = "boardaxe_3",

            ["pistol_3b"] = "sabre_3",

            ["rifle_3b"] = "bow_3",
            ["bomb_2b"] = "bomb_2",
            ["sabre_1c"] = "sabre_1",
            ["sabre_2b"] = "sabre_1",
            ["sabre_4b"] = "sword_3",

            ["dualpistol_2b"] = "sabre_2",
            ["dualpistol_2c"] = "pistol_3", 
            ["rapier_1c"] = "sabre_1",
            ["rapier_2c"] = "sabre_1",
            ["blunderbuss_2b"] = "bomb_2",
            ["blunderbuss_2c"] = "pistol_1",
            ["blunderbuss_3b"] = "sabre_3",
            ["spear_1b"] = "boardaxe_1",
            ["spear_2b"] = "bomb_4",
            ["spear_2c"] = "boardaxe_1",
            ["spear_4b"] = "sword_3",
            ["blunderbuss_1b"] = "pistol_1",
            ["coral_3b"] = "boardaxe_3",
            ["frost_2b"] = "sword_4",

            ["occult_1b"] = "frost_1",
            ["occult_3b"] = "boardaxe_3",
            
            ["life_1b"] = "life_1",
            ["life_2b"] = "flask_2",

            ["pistol_3x"] = "pistol_3",
            ["rifle_3x"] = "rifle_1",
            ["sword_3x"] = "sword_4",
            ["staff_3x"] = "sword_4",
        };

        /// <summary>
        /// The null check is needed because TryGetValue throws on a null key, so null comes back as
        /// null. For example "rapier" gives "sabre", while "sabre" has no entry and is returned as
        /// is.
        /// </summary>
        public static string Fam(string fam)
        {
            return fam != null && Family.TryGetValue(fam, out var family) ? family : fam;
        }

        /// <summary>
        /// Works like Fam but against Skill, so "coral_2" gives "flask_1" and an unknown id such as
        /// "bow_3" passes through unchanged.
        /// </summary>
        public static string Sk(string skillId)
        {
            return skillId != null && Skill.TryGetValue(skillId, out var alias) ? alias : skillId;
        }
    }
}
