/*
 * Serializable reply for one tick. It bundles per-system views, such as abyss, territory, guild,
 * market, mail and season, with lists of entities, events and characters and a few scalar fields.
 */
namespace Tides
{
    [System.Serializable]
    public class TickReply
    {
        public AbyssHud AbyssHud;
        public AbyssView Abyss;
        public GuildPlus GuildX;
        public TerrHud TerrHud;
        public TerrView Terr;
        public SeasonView Season;
        public RankView Rank;
        public LeagueView League;
        public MailView Mail;
        public bool Ok;
        public int Seq, Stage, MyId, Online;
        public string Balance;
        public int BalanceVer;
        public float Time;
        public SelfState Self;
        public MarketView Market;
        public GuildView Guild;
        public GoldMarketView GoldMkt;
        public ShopView Shop;
        public AchView Ach;
        public AgendaView Agenda;
        public string Message = "", Zone = "";
        /// <summary>
        /// The three lists and War are created along with the object. The other view fields start
        /// as null until set, so readers have to check them.
        /// </summary>
        public System.Collections.Generic.List<Ent> Ents = new System.Collections.Generic.List<Ent>();
        public System.Collections.Generic.List<Ev> Evs = new System.Collections.Generic.List<Ev>();
        public System.Collections.Generic.List<CharInfo> Chars = new System.Collections.Generic.List<CharInfo>();
        public WarState War = new WarState();
    }
}
