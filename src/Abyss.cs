/*
 * Serializable shapes for abyss tower data. AbyssView holds a list of AbyssRow entries plus
 * view-wide flags. AbyssHud holds the state of a single site, and AbyssSiteDef describes one site.
 * Abyss holds the constants they share.
 */
namespace Tides
{
    [System.Serializable]
    public class AbyssRow
    {
        public string Id = "", Name = "", Zone = "", ZoneName = "", Owner = "", OwnerTag = "", Last = "", Next = "";
        public int Kind, OwnerFac, Need, Pts, Days, Waves, WaveSize;
        public float CaptureSec, BackSec, NextAt, X, Z;
        public bool Mine, Legend, Test, Chest;
    }

    [System.Serializable]
    public class AbyssView
    {
        public int Ver;
        public bool On, Test;
        public string Side = "";
        /// <summary>
        /// Rows starts as an empty list, so a new view has no sites rather than a null list.
        /// </summary>
        public System.Collections.Generic.List<AbyssRow> Rows = new System.Collections.Generic.List<AbyssRow>();
    }

    [System.Serializable]
    public class AbyssHud
    {
        public string Id = "", Name = "", Owner = "", OwnerTag = "", Last = "", Side = "", SideTag = "";
        public int Kind, OwnerFac, SideFac, State, Need, Inside, Wave, Waves, Alive, Total;
        public float X, Z, Prog, BackLeft, ChestLeft, NextChestAt, CaptureSec;
        public bool Mine, Chest, ChestMine, BossUp, Legend, Test;
    }

    //<summary>Posto Avançado e Castelo do Abismo: tipos, nomes, ícones e zonas das torres do abismo.</summary>
    public static class Abyss
    {
        /// <summary>
        /// Kind values index KindName, BossName and KindIcon: Outpost 0 maps to the first entry and
        /// Castle 1 to the second. A new kind needs an entry in all three arrays.
        /// </summary>
        public const int Outpost = 0, Castle = 1;
        public const string System = "abismo";
        public const string FlagPrefix = "abyss_";
        public const string Zone = "abismo";
        public const string TestZone = "ermo";    // zona comum onde a torre de teste do abismo nasce
        public static readonly string[] KindName = { "Posto Avançado", "Castelo" };
        public static readonly string[] BossName = { "Senhor do Posto", "Castelão de Morgath" };
        public static readonly string[] KindIcon = { "ic_outpost", "ic_castle" };
    }

    public sealed class AbyssSiteDef
    {
        public string Id = "";
        public string Name = "";
        public string Zone = "";
        public int Kind;
        public float X; public float Z;
        public bool Test;
    }
}
