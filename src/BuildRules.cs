/*
 * Definitions for farm buildings, pass rewards and skins. They hold only data fields and defaults,
 * with no logic of their own.
 */
using System.Collections.Generic;

namespace Tides
{
    public sealed class FarmBuildDef
    {
        public string Id, Name, Desc, Station = "", Cat = "prod";
        public float Size = 14f;
        public int MaxLv = 1;
        public int Plots, Silver;
        public bool Animal, Herb;
        public List<Ingredient> In = new List<Ingredient>();
    }

    /// <summary>
    /// N starts at 1, so a reward that gives no count hands out a single unit.
    /// </summary>
    public sealed class PassReward { public string Id; public int Q, N = 1; }

    public sealed class SkinDef
    {
        public string Id, Name, Art;
        public int Faction, Price;
        public bool Female, CoversHead, Listed;
        public string Pack = "";
    }
}
