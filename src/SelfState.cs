/*
 * Client-side copy of the player's own character sheet, filled from server data. It holds nested
 * states for arena and other activities, equipment slots, inventory, and per-stat multipliers.
 * Most members are plain fields. Id, Lvl and State are computed on each read from the network
 * singleton, the equipped weapon and the death and speed fields, and the lookup helpers answer
 * from lists already held.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // Seu character sheet, server-authoritative.
    [System.Serializable] public class SelfState
    {
        public CorrState Corr = new CorrState();
        public RaidState Raid = new RaidState();
        public RiftState Rift = new RiftState();
        public ArenaState Arena = new ArenaState();
        public int Hp, MaxHp, Silver, Honor, Armor, Faction;
        public string Name, Appearance;
        public List<int> FarmLv = new List<int>();
        public List<ItemStack> House = new List<ItemStack>();
        public string Home;
        /// <summary>
        /// One cooldown value per index, three in all; ArmorCd below has the same shape.
        /// </summary>
        public float[] MountCd = new float[3];
        public int Ver;
        public float Weight, MaxWeight;
        public float Leech, Shield;
        public bool Silenced, Dead;
        public int Quest, QuestProg, BoxItems = 0, Focus, FocusMax, InfamyC = 0;
        public float PremiumLeft;
        public int Gold, FarmLevel, PassXp = 0;
        public int WarPts;
        public bool Down, DownFinish;
        public float DownLeft, DownMax;
        public int MountHp, MountMax;
        public int GuildRank;
        public bool GuildLeader;
        public int HouseMax;
        public int MailUnread;                         // não lidas
        public int MailItems;
        public int Rep, RepDayGain;
        public int RepBailToday;
        public int RepBand = 2;
        public float MountUpLeft, MountUpMax;
        public int LoadoutMax, Learn, LearnMax, LearnPerDay;
        public long Fame;
        public bool Hostile;
        public float HostileIn;
        public int HostileTo;
        public float CrimeLeft;
        public int AchPts;
        public List<Loadout> Loadouts = new List<Loadout>();
        public List<string> FishLog = new List<string>();
        public List<string> PreyLog = new List<string>();
        public TrailView Trail = new TrailView();
        public List<MasteryEntry> Spec = new List<MasteryEntry>();
        public string PartyInvite = "";
        /// <summary>
        /// Multipliers start at 1, so a stat with no buff applied stays unchanged.
        /// </summary>
        public float SpeedMul = 1f, DmgMul = 1f, CdMul = 1f, MountMul = 1f, HealMul = 1f, AtkMul = 1f; // buffs
        public float CastMul = 1f, MobCdMul = 1f, MagicMul = 1f;
        public float[] ArmorCd = new float[3];
        // equipado por slot
        public ItemStack Weapon = new ItemStack(), Offhand = new ItemStack(), Head = new ItemStack(),
            Chest = new ItemStack(), Boots = new ItemStack(), Mount = new ItemStack(),
            Bag = new ItemStack(), Cape = new ItemStack();
        public List<ItemStack> Inv = new List<ItemStack>();
        public int InvMax = 48;
        public List<BankTab> Tabs = new List<BankTab>();
        public List<MasteryEntry> Mastery = new List<MasteryEntry>();
        public List<BuffState> Buffs = new List<BuffState>();
        public List<PlotState> Plots = new List<PlotState>();
        public List<string> Party = new List<string>();
        public List<string> FarmLots = new List<string>();
        public List<float> FarmX = new List<float>(), FarmZ = new List<float>();
        public List<int> PassClaimed = new List<int>();
        public string Skin = "";
        public List<string> Skins = new List<string>();
        public string Guild = "", GuildTag = "";
        public string GuildInvite = "", GuildInviteFrom = "";
        public LootView Loot = new LootView();
        public ChalState Daily = new ChalState(), Weekly = new ChalState();
        public BlackView Black = new BlackView();
        public TreasureState Treasure = new TreasureState();
        public float SkillCdMul = 1f;
        public string Title = "";
        public bool PvpChal;
        public long RuneSwapLeft;
        public bool ExpDone;

        /// <summary>
        /// Reads the Spec list through GameData.SpecLv, not the Mastery list used by MasteryOf.
        /// </summary>
        public int SpecOf(string id) { return GameData.SpecLv(Spec, id); }

        // Lidos de fora do contrato (não vêm no JSON): o id da minha entidade, o "nível" (tier
        // da arma vestida) e o estado de movimento ("Crippled" quando não pode andar).
        public int Id => Net.I != null ? Net.I.MyId : 0;
        /// <summary>
        /// Falls back to tier 1 when the weapon slot is null or GameData has no item for its id.
        /// </summary>
        public int Lvl => GameData.Item(Weapon?.Id)?.Tier ?? 1;
        /// <summary>
        /// Dead is checked first; with SpeedMul 0.005 and Dead false the result is Crippled, and at
        /// 1 it is empty.
        /// </summary>
        public string State => Dead ? "Dead" : SpeedMul <= 0.01f ? "Crippled" : "";

        /// <summary>
        /// Returns the first entry with a matching id; an id not in the list reads as level 1, not
        /// 0.
        /// </summary>
        public int MasteryOf(string id)
        {
            foreach (var m in Mastery)
                if (m.Id == id) return m.Lv;
            return 1;
        }

        /// <summary>
        /// Offhand and cape are replaced by empty stacks if null, so callers always get an object;
        /// the other slots return as stored. Any unmatched name, including mount, an unknown string
        /// or null, takes the default branch and returns Mount.
        /// </summary>
        public ItemStack Equipped(string slot)
        {
            switch (slot)
            {
                case "offhand": return Offhand ?? (Offhand = new ItemStack());
                case "weapon": return Weapon;
                case "head": return Head;
                case "chest": return Chest;
                case "boots": return Boots;
                case "bag": return Bag;
                case "cape": return Cape ?? (Cape = new ItemStack());
                default: return Mount;
            }
        }
    }
}
