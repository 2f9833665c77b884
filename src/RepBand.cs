/*
 * Maps a reputation score to one of six bands, from Honored down to Wanted, using thresholds from
 * Rules. It gives each band a display name and a text describing its effect.
 */
using System;

namespace Tides
{
    // Faixa de reputação: quantos pontos = qual faixa
    public static class RepBand
    {
        public const int Honored = 0, Respected = 1, Neutral = 2, Suspect = 3, Criminal = 4, Wanted = 5;

        public static readonly string[] Names = { "Honrado", "Respeitado", "Neutro", "Suspeito", "Criminoso", "Procurado" };

        public static int Of(int rep)
        {
            // The two upper thresholds are inclusive (>=) and the lower ones are strict (>). A
            // score that passes no test falls to Wanted.
            return rep >= Rules.RepHonored ? Honored
                : rep >= Rules.RepRespected ? Respected
                : rep > Rules.RepSuspect ? Neutral
                : rep > Rules.RepCriminal ? Suspect
                : rep > Rules.RepWanted ? Criminal : Wanted;
        }

        /// <summary>
        /// Out-of-range bands are clamped, so -1 shows "Honrado" and 9 shows "Procurado".
        /// </summary>
        public static string Name(int band) { return Names[Math.Max(0, Math.Min(Names.Length - 1, band))]; }

        // Sem a proteção da zona amarela (derrubado por jogador, inventário solto)
        public static bool Outlaw(int rep) { return Of(rep) >= Criminal; }

        public static string Effect(int band)
        {
            switch (band)
            {
                case Honored:
                    // The percentage comes from the Rules multiplier; a value of 0.9 would print
                    // 10%.
                    return "Título \"Honrado\" e reparo " + ((int)Math.Round((1f - Rules.RepRepairHonored) * 100f)) + "% mais barato.";
                case Suspect:
                    return "Aviso na tela e nome laranja nas zonas amarelas.";
                case Criminal:
                    return "Guardas dos fortins atacam; sem a proteção da zona amarela (derrubado por jogador, o inventário cai); reparo "
                        + ((int)Math.Round((Rules.RepRepairCriminal - 1f) * 100f)) + "% mais caro.";
                case Wanted:
                    return "Tudo da faixa Criminoso e a sua posição aparece no mapa de todos nas zonas amarelas.";
                // Respected and Neutral have no case of their own, so they land here.
                default:
                    return "Sem efeito.";
            }
        }
    }
}
