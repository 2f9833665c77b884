/*
 * Decides a zone's color and the rules that follow from it. ZoneColor.Of resolves the color from a
 * ZoneDef. DeathRule.Of turns a color into knock-down, revive, loot-loss and respawn settings
 * taken from Rules. Sides compares two players' teams, group, siege flag, factions and host flags
 * under that color to decide hostility or alliance.
 */
using System;

namespace Tides
{
    public static class ZoneColor
    {
        public const int Blue = 0, Yellow = 1, Red = 2, Black = 3, Rift = 4, War = 5, Arena = 6;

        /// <summary>Cor explícita da zona; sem cor: guerra, vermelha se PvP, senão azul.</summary>
        public static int Of(ZoneDef z)
        {
            if (z == null) return Blue;
            // A non-negative explicit color always wins. Only without one do the war kind and the
            // PvP flag count, so a non-PvP zone with no color is blue.
            if (z.Color >= 0) return z.Color;
            if (z.Kind == "war") return War;
            return z.Pvp ? Red : Blue;
        }

        public static string Name(int c)
        {
            switch (c)
            {
                case Arena: return "arena";
                case War: return "guerra";
                case Rift: return "fenda";
                case Black: return "preta";
                case Red: return "vermelha";
                case Yellow: return "amarela";
            }
            // Blue and any unknown value both read "azul".
            return "azul";
        }
    }

    // Regras de morte por cor de zona.
    public sealed class DeathRule
    {
        public int Color;
        public bool Knock;
        public float KnockSec, ReviveSec, ReviveHp;
        public bool Finish;
        public float FinishSec, RiseHp;
        public bool DropInv;
        public float GearLoss;
        public string Respawn = "home";
        public int Dur, DurRaised;
        public bool HonorOnKnock;

        public static DeathRule Of(ZoneDef z) { return Of(ZoneColor.Of(z)); }

        public static DeathRule Of(int color)
        {
            var r = new DeathRule { Color = color, Dur = Rules.DeathDur };
            // War and arena return early with no knock-down. War respawns at "base" with Dur from
            // Rules.DeathDur; arena keeps "home" with Dur set to 0.
            if (color == ZoneColor.War) { r.Respawn = "base"; return r; }
            if (color == ZoneColor.Arena) { r.Dur = 0; return r; }
            // The color indexes every Rules array below, clamped to the last index of KnockSec, so
            // the other arrays need at least as many entries.
            int i = Math.Clamp(color, 0, Rules.KnockSec.Length - 1);
            r.Knock = true;
            r.KnockSec = Rules.KnockSec[i];
            r.ReviveSec = Rules.ReviveSec[i];
            r.ReviveHp = Rules.ReviveHp[i];
            r.FinishSec = Rules.FinishSec[i];
            // Finishing is enabled only where the finish time is positive.
            r.Finish = r.FinishSec > 0f;
            r.RiseHp = Rules.RiseHp[i];
            r.DurRaised = Rules.RaisedDur;
            // Red, rift and black keep the "home" respawn and drop the inventory, with GearLoss
            // 0.3 for red and rift and 1 for black. Blue or any other color respawns in the zone.
            switch (color)
            {
                case ZoneColor.Yellow:
                    r.Respawn = "zone"; r.Dur = Rules.YellowDur; r.HonorOnKnock = true;
                    break;
                case ZoneColor.Red:
                case ZoneColor.Rift:
                    r.DropInv = true; r.GearLoss = 0.3f;
                    break;
                case ZoneColor.Black:
                    r.DropInv = true; r.GearLoss = 1f;
                    break;
                default:
                    r.Respawn = "zone";
                    break;
            }
            return r;
        }
    }

    // Hostilidade e aliança entre dois jogadores.
    public static class Sides
    {
        public static bool Hostile(int color, int zoneFaction, int facA, int facB, bool group, int teamA = 0, int teamB = 0, bool hostA = false, bool hostB = false, bool siege = false)
        {
            // Checks run in a fixed order. Two nonzero teams decide alone, then a shared group
            // clears hostility, then a siege forces it, and only after that does the color decide.
            if (teamA != 0 && teamB != 0) return teamA != teamB;
            if (group) return false;
            if (siege) return true;
            switch (color)
            {
                case ZoneColor.Yellow: return facA != facB || hostA || hostB;
                // In red, same-faction players turn hostile only when both carry the host flag,
                // while in yellow one flag is enough.
                case ZoneColor.Red: return facA != facB || (hostA && hostB);
                case ZoneColor.Black: return true;
                case ZoneColor.War:
                case ZoneColor.Rift:
                case ZoneColor.Arena:
                    return facA != facB;
                default: return false;
            }
        }

        public static bool Ally(int color, int zoneFaction, int facA, int facB, bool group, int teamA = 0, int teamB = 0, bool hostA = false, bool hostB = false, bool siege = false)
        {
            if (teamA != 0 && teamB != 0) return teamA == teamB;
            if (group) return true;
            if (siege || color == ZoneColor.Black) return false;
            // Otherwise an ally must share the faction and not be hostile. In yellow, two
            // same-faction players where one has the host flag are hostile and so are not allies.
            return facA == facB && !Hostile(color, zoneFaction, facA, facB, false, 0, 0, hostA, hostB, false);
        }
    }
}
