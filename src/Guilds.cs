using UnityEngine;

namespace Tides
{
    // Temporada de guildas: as faixas (Rules.SeasonBand) e os placares do ranking.
    public static class Guilds
    {
        /// <summary>Colour and icon per band, in the order of Rules.SeasonBandName (Ferro..Cristal).</summary>
        public static readonly string[] BandHex = { "a8aeb5", "cd8a4a", "d5dde6", "ffd060", "8fe3ff" };
        public static readonly string[] BandIcon = { "ic_band_iron", "ic_band_bronze", "ic_band_silver", "ic_band_gold", "ic_band_crystal" };
        public static string BandName(int band) => Rules.SeasonBandName[Mathf.Clamp(band, 0, Rules.SeasonBandName.Length - 1)];

        /// <summary>Board ids for rank_view (icon "ic_rank_" + id), with their tab names and texts.</summary>
        public static readonly string[] Boards = { "guild", "honor", "hunter", "gather", "fish", "craft", "dungeon", "fenda", "liga" };
        public static readonly string[] BoardName = { "Guildas", "Honra", "Caça", "Coleta", "Pesca", "Ofícios", "Masmorras", "Fendas", "Liga" };
        public static readonly string[] BoardText = {
            "Pontos de temporada das guildas.",
            "Honra ganha em combate contra a outra facção.",
            "Monstros e presas abatidos.",
            "Recursos coletados.",
            "Peixes pescados.",
            "Itens fabricados.",
            "Masmorras concluídas.",
            "Infâmia ganha nas Fendas Infernais.",
            "Pontos dos times na Liga de Cristal.",
        };

        /// <summary>Names of the season point sources ("terr|120"); an unknown source shows its id.</summary>
        public static string SourceName(string src)
        {
            switch (src)
            {
                case "terr": return "Territórios (por dia)";
                case "take": return "Torres tomadas";
                case "defend": return "Torres defendidas";
                case "chal": return "Desafios dos membros";
                case "war": return "Guerra de Facções";
                case "event": return "Eventos do mundo";
            }
            return src;
        }
    }
}
