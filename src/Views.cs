using System;
using System.Collections.Generic;

namespace Tides
{
    // ====== Vistas que o servidor manda no tick (TickReply / AuthReply / SelfState) ======
    // JsonUtility: só campos públicos; listas começam vazias, textos "".

    // Um personagem da conta na tela de seleção.
    [Serializable] public class CharInfo { public string Name = "", Weapon = "", Zone = "", Appearance = ""; public int Faction, Power; public long Fame; }

    // ---- Mercado (livro de ordens por item) ----
    [Serializable] public class MkLevel { public int Price, Amount, Orders; }                 // um preço do livro
    [Serializable] public class MkDay { public int Ago, Avg, Min, Max, Vol; }                 // um dia do histórico
    [Serializable] public class MkItemRow { public string Id = ""; public int MinSell, MaxBuy, SellQty, Avg7, Vol24; }
    [Serializable] public class MkOrder { public int Id, Price, Amount, Hours; public bool Buy, Remote; public ItemStack Item = new ItemStack(); }
    [Serializable] public class MkHold { public string Item = ""; public int Silver, Hours; }  // prata retida de venda a caminho
    [Serializable]
    public class MarketView
    {
        public int Ver, TaxPermille, TaxDesk, TaxRemote, FeePermille, MaxOrders, Days, Page, Pages, Total;
        public bool AtDesk;
        public string Block = "", Item = "";                       // Item: o item aberto no livro
        public int Last, Avg7, Vol24;
        public List<MkItemRow> Items = new List<MkItemRow>();
        public List<MkLevel> Buys = new List<MkLevel>(), Sells = new List<MkLevel>();
        public List<MkDay> Hist = new List<MkDay>();
        public List<MkOrder> Mine = new List<MkOrder>();
        public List<MkHold> Holds = new List<MkHold>();
    }

    // ---- Correio ----
    /// <summary>Kind: sale, buy, order, hold, gold, box, player or a notice. Hours &lt; 0 never expires.</summary>
    [Serializable] public class MailRow { public int Id, Silver, AgeMin, Hours; public string Kind = "", From = "", Title = "", Text = ""; public bool Read; public List<ItemStack> Items = new List<ItemStack>(); }
    [Serializable] public class MailView { public int Ver, Max, SendCost; public bool AtDesk; public string Block = "", SendBlock = ""; public List<MailRow> Rows = new List<MailRow>(); }

    // ---- Mercado de ouro (ouro por prata entre jogadores) ----
    [Serializable] public class GoldOrder { public int Id, Price, Amount, Left; public bool Buy; public string Owner = ""; }
    [Serializable]
    public class GoldMarketView
    {
        public int Ver, Last, MaxOrders, Volume24;
        public string Block = "";
        public List<int> Chart = new List<int>();                  // últimos negócios, o mais novo no fim
        public List<MkDay> Days = new List<MkDay>();
        public List<MkLevel> Buys = new List<MkLevel>(), Sells = new List<MkLevel>();
        public List<GoldOrder> Mine = new List<GoldOrder>();
    }

    // ---- Loja de ouro (Pix) ----
    [Serializable] public class ShopPack { public string Id = "", Name = ""; public int Gold, Bonus, Cents; }
    /// <summary>Status: pendente, criando, cancelando, aprovado, recusado, cancelado, expirado, estornado, erro. Left in seconds.</summary>
    [Serializable] public class ShopOrder { public string Id = "", Pack = "", Status = "", Qr = "", QrPng = "", Note = ""; public int Gold, Cents, Left; public bool Test; }
    [Serializable] public class ShopView { public int Ver; public bool Test; public string Note = ""; public List<ShopPack> Packs = new List<ShopPack>(); public List<ShopOrder> Orders = new List<ShopOrder>(); }

    // ---- Guilda: cofre, oficiais, armazém ----
    /// <summary>Rank: 0 member, 1 officer, 2 leader. OffLeft &lt; 0 means no daily limit.</summary>
    [Serializable]
    public class GuildPlus
    {
        public int Ver, Rank, Silver, OffLeft;
        public List<string> Officers = new List<string>();
        public List<string> Log = new List<string>();
        public List<BankTab> Store = new List<BankTab>();
    }

    // ---- Territórios ----
    // A torre da zona atual: mesma forma do HUD do abismo, mais a janela e o imposto.
    /// <summary>State while Open: 4 captain alive, 1 capturing, 2 contested, 3 owner undoing.</summary>
    [Serializable] public class TerrHud : AbyssHud { public string Zone = ""; public int Tax, Tier; public bool Open, Respawn; public float Left; }
    [Serializable]
    public class TerrRow
    {
        public string Zone = "", Name = "", Owner = "", OwnerTag = "", Next = "";
        public int Tier, OwnerFac, Tax, TaxNext, Upkeep, Days, DeclareCost;
        public bool Mine, Open, Declared;
        public float NextAt, DeclareUntil;
        public List<string> Attackers = new List<string>();        // TAGs
    }
    [Serializable] public class TerrView { public int Ver, Mine, Max; public List<TerrRow> Rows = new List<TerrRow>(); }

    // ---- Temporada, placares, liga ----
    [Serializable] public class SeasonMember { public string Name = ""; public long Pts; public int Days; public bool Prize; }
    /// <summary>Sources rows are "source|points", Hall rows "season|guild|tag|...".</summary>
    [Serializable]
    public class SeasonView
    {
        public int Ver, N, Weeks, Pts, Band, Pos, Guilds;
        public float EndAt;
        public string Guild = "", Tag = "";
        public List<SeasonMember> Members = new List<SeasonMember>();
        public List<string> Hall = new List<string>(), Sources = new List<string>();
    }
    [Serializable] public class RankRow { public int Pos, Faction, Pts; public string Name = "", Tag = ""; }
    [Serializable] public class RankView { public int Ver, Fac, N, MePos, MePts; public string Board = ""; public List<RankRow> Rows = new List<RankRow>(); }
    [Serializable]
    public class LeagueRow
    {
        public int Pos, Faction, Pts, Wins, Losses, Games;
        public string Name = "", Tag = "", Captain = "";
        public List<string> Members = new List<string>();
        public bool Present, Mine;
    }
    [Serializable]
    public class LeagueView
    {
        public int Ver, Season, Round, Rounds;
        public bool Night, Checkin, MyPresent, Captain;            // Captain: sou o capitão do meu time
        public string Next = "", MyTeam = "";
        public float NextAt;
        public List<string> Log = new List<string>();
        public List<LeagueRow> Rows = new List<LeagueRow>();
    }

    // ---- Fenda Infernal (SelfState.Rift) ----
    /// <summary>St: 0 standing, 1 downed, 2 out.</summary>
    [Serializable] public class RiftMate { public string Name = ""; public int St; }
    [Serializable]
    public class RiftResult
    {
        public int Seq, Winner, Team, Size, Tier, Foe, Delta, Items, Chest, ChestTier, Rarity;
        public bool Lethal, Hour, Capped;
        public long Infamy, Silver;
        public string Text = "";
    }
    /// <summary>
    /// Hall 0-2 is the hall being cleared (3 = final arena), so gate g of a hall is open once
    /// Hall passed it. Gate 3 is the north door: open at InvadeAt against another team, and at
    /// the end. Lethal: 0 safe, 1 lethal, 2 full loot. Foe: 0 none, 1 another team, 2 champions.
    /// </summary>
    [Serializable]
    public class RiftState
    {
        public bool In, Over, HourOpen, QueueOpen;
        public int Size, Tier, Lethal, Team, Hall, Foe, Infamy2, Infamy5;
        public List<int> Kills = new List<int>(), Need = new List<int>(), Total = new List<int>();
        public List<RiftMate> Mates = new List<RiftMate>(), Foes = new List<RiftMate>();
        public string Spots = "";                                  // "x|z|size|tier|lethal|natural;..."
        public float StartAt, EndAt, CloseAt, InvadeAt, HourAt;
        public RiftResult Result = new RiftResult();
        public bool GateOpen(int g) => g < 3 ? Hall > g : Over || (Foe == 1 && InvadeAt > 0f && Net.I != null && Net.I.ServerNow >= InvadeAt);
    }

    // ---- Conjuntos (SelfState.Loadouts) ----
    [Serializable] public class LoadoutSlot { public string Slot = "", Id = ""; public int Q; }
    [Serializable]
    public class Loadout
    {
        public string Name = "", Pick = "", PickFam = "";          // Pick: letras das habilidades da família PickFam
        public List<LoadoutSlot> Slots = new List<LoadoutSlot>();
        public List<ItemStack> Extra = new List<ItemStack>();      // poções e afins
        public bool Empty => Slots == null || Slots.Count == 0;
        public string IdOf(string slot) { if (Slots != null) foreach (var s in Slots) if (s.Slot == slot) return s.Id ?? ""; return ""; }
    }

    // ---- Trilha de caça (SelfState.Trail) ----
    /// <summary>Far: 1 near, 2 far. Dir in degrees; Left in seconds when it arrived.</summary>
    [Serializable]
    public class TrailView
    {
        public bool On, Hunt, PreyUp;
        public string Prey = "";
        public int Tier, Step, Steps, Far;
        public float Dir, Left, PreyX, PreyZ;
    }
}
