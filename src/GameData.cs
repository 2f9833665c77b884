/*
 * Builds one slice of the shared static game tables: the arena zone and its city NPCs, per-weapon
 * PvP strength factors, the Morgath castle sites and guard mobs, and the corrupted solo and group
 * dungeons for tiers 4 to 6. Each Build method carries a GameBuild Order value and reads or writes
 * the shared collections Zones, Mobs, Items, Systems and Agenda. The dungeon path runs through
 * BuildCorrompidas, which registers each tier's mobs before its map, lays out the group towers
 * with FloorRooms and ScaleRooms, and then caps the damage of every dungeon mob it recognises.
 * Floors, CorrShrines, CorrShardSpots and CorrFinal hold positions already multiplied by 1.25, and
 * the lookup helpers FloorAt and FloorOf read them at run time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

///Dados do jogo: arena, força de PvP das armas, Castelo de Morgath no Abismo e
///masmorras corrompidas (solo) e de grupo (3 andares) por tier.
namespace Tides
{
    public static partial class GameData
    {
        /// <summary>
        /// Maps a weapon family id to a factor and a flag. When the flag is true, BuildPvpForca
        /// applies the factor to damage; when it is false, it applies it to HP.
        /// </summary>
        public static readonly Dictionary<string, (float, bool)> PvpForca;
        /// <summary>
        /// Sites that can really be used this build: the Abyss ones when the "abismo" zone exists,
        /// or test copies in "ermo".
        /// </summary>
        public static readonly List<AbyssSiteDef> AbyssSites;
        /// <summary>
        /// Always the three Abyss site definitions with their Abyss coordinates, filled whether or
        /// not either zone exists.
        /// </summary>
        public static readonly List<AbyssSiteDef> AbyssPlan;
        public static readonly List<TerrDef> TerrPlan;
        public static readonly List<KeyValuePair<string, int>> AncientSpots;
        /// <summary>
        /// Zone id to floor bands, registered by ScaleRooms in scaled coordinates and read by
        /// FloorAt and FloorOf.
        /// </summary>
        public static readonly Dictionary<string, List<FloorDef>> Floors;
        /// <summary>
        /// Corrupted zone id to a single scaled {x, z} shrine position.
        /// </summary>
        public static readonly Dictionary<string, float[]> CorrShrines;
        /// <summary>
        /// Corrupted zone id to six scaled {x, z} positions, one per non-entry room.
        /// </summary>
        public static readonly Dictionary<string, List<float[]>> CorrShardSpots;
        /// <summary>
        /// Corrupted zone id to the scaled {x, z} point near the boss room.
        /// </summary>
        public static readonly Dictionary<string, float[]> CorrFinal;
        public const string AncientZone = "dga_t6";
        public const string WeakenedBuff = "weakened";
        public static readonly Dictionary<string, string> RiftNatural;
        public static readonly int[][] RiftKinds;
        public static readonly Dictionary<string, WeaponFamily> Weapons;
        /// <summary>
        /// Resolved on every access; the dictionary indexer throws if no "sword" family is
        /// registered.
        /// </summary>
        public static WeaponFamily Claymore => Weapons["sword"];     // a espada do Guardião (ClassId.Warrior)
        public static readonly Dictionary<string, ItemDef> Items;
        public static readonly Dictionary<string, RecipeDef> Recipes;
        public static readonly Dictionary<string, MobDef> Mobs;
        public static readonly Dictionary<string, ZoneDef> Zones;
        public static readonly Dictionary<string, BuffDef> Buffs;
        public static readonly Dictionary<string, CropDef> Crops;
        public static readonly List<QuestDef> Quests;
        public static readonly Dictionary<string, int> VendorPrices;
        public static readonly string[] ArmorTypes;
        public static readonly string[] ArmorSlots;
        public static readonly string[] Resources;
        public static readonly string[] Refined;
        public static readonly string[] RefineStation;
        public static readonly string[] TierAdj;
        private static readonly string[][] ResNames;
        private static readonly string[][] RefNames;
        public static readonly HonorOffer[] HonorShop;
        public const int HonorPerKill = 15;
        public const int WarWinHonor = 150;
        public const int WarLoseHonor = 50;
        public const int WarSkirmishSec = 600;
        public const int WarTitanSec = 600;
        public const float TitanX = 0f;
        public const float TitanZ = 0f;
        public const float TitanDpsShare = 0.7f;
        public const float TitanSec = 450f;
        public const float TitanHitPct = 0.13f;
        public const int TitanMinPlayers = 8;
        public static readonly string[] WarTimes;
        public static readonly string[] Titans;
        public static readonly Dictionary<string, string> Alias;
        public static readonly Dictionary<string, string> ForageItem;
        public static readonly int[] PotionHerb;
        public static readonly int[] FoodMain;
        public static readonly string[] FoodSpice;
        public static readonly FoodDef[] Foods;
        private static bool built;
        public static readonly int[] SkillUnlock;
        public const float DodgeCd = 5f;
        public const float DodgeDist = 6f;
        public static readonly Dictionary<string, SkillDef> Skills;
        public const float RollStart = 0.4f;
        public static readonly CapeType[] Capes;
        private static readonly Dictionary<string, (string role, int count)[]> CampComp;
        public static readonly Dictionary<string, SkillDef> ArmorSkills;
        public static readonly string[] ArmorSkillSlots;
        public static readonly List<TerrDef> Terrs;
        public const string TowerFlagPrefix = "terr_";
        public static readonly string[] IslandProd;
        public static readonly string[] IslandShops;
        public const string HouseId = "casa";
        public static readonly Dictionary<string, BreedDef> Breeds;
        private static readonly Dictionary<RecipeDef, RecipeDef> islandRecipes;
        public static readonly string[] MarketCats;
        public static readonly string[] MarketCatNames;
        public static readonly Dictionary<string, MountSkillDef> MountSkillDefs;
        public const int CalfHonorBuffalo = 1600;
        public const int CalfHonorRhino = 2400;
        public const int CalfHonorElephant = 3200;
        public static readonly string[] OneHand;
        public static readonly OffhandType[] Offhands;
        public static readonly FishDef[] Fish;
        public static readonly (string, string, string, string, Action<BuffDef>)[] FishDishes;
        public static readonly PreyFamily[] PreyFamilies;
        public const int TrackKitMin = 2;
        public const int TrackKitMax = 4;
        public const int HuntKitMin = 4;
        public const int HuntKitMax = 4;
        public const float LakeX = 30f;
        public const float LakeZ = -10f;
        public const float LakeR = 20f;
        public const float LakeShore = 4f;
        public static readonly string[] OtherMasteryIds;
        public static readonly List<string> SpecCombatIds;
        public static readonly List<string> SpecCraftIds;
        public static readonly List<string> SpecRefineIds;
        private static readonly HashSet<string> specIds;
        private static readonly Dictionary<string, string[]> specSiblings;
        private static readonly string[] noIds;
        public static readonly List<FortDef> Forts;
        public const string HonoredTitle = "rep_honored";
        public static readonly List<ChallengeDef> Challenges;
        public static readonly List<AchDef> Achs;
        public static readonly List<AchMark> AchMarks;
        public static readonly List<AgendaDef> Agenda;
        public static readonly Dictionary<string, string> Titles;
        public static readonly HashSet<string> Systems;
        public static int RoutineVer;
        public static readonly List<ArtDef> Artifacts;
        public static readonly string[] RuneKinds;
        private static readonly string[][] RuneNames;
        public const string BlackRole = "mercado_negro";
        public static readonly List<string> TreasureZones;
        public const string DefaultPick = "aaaa-";
        public static readonly int[][] SkillUnlockOpt;
        public static readonly int[] PassiveUnlock;
        public static readonly string[] TagIds;
        public static readonly string[] TagNames;
        public static readonly string[] PassiveModelIds;
        public static readonly Dictionary<string, PassiveDef> Passives;
        public static readonly List<SkinDef> SkinList;
        public static readonly Dictionary<string, FarmBuildDef> FarmBuilds;
        public static readonly string[] FarmBuildOrder;
        private static readonly float[] LotX;
        private static readonly float[] LotZ;
        public const float FarmLotSize = 14f;
        public const float FarmBuildRadius = 48f;
        public const float FarmAxisZ0 = -10f;
        public const float FarmAxisZ1 = 14f;
        public const float FarmBuilderX = 9f;
        public const float FarmBuilderZ = -39f;
        public static readonly float[] FarmKeepOut;
        public static readonly PassReward[] PassRewards;
        public const int PassGather = 2;
        public const int PassCraft = 5;
        public const int PassHarvest = 4;
        public const int PassChest = 10;
        public const int PassWar = 150;
        public static readonly Dictionary<string, SkinDef> Skins;
        public static readonly DungeonTpl[] DungeonTpls;
        private static readonly string[] DgRole;
        private static readonly Dictionary<string, HashSet<int>> cellCache;
        public static readonly List<EvBossDef> EvBosses;
        public static readonly List<CaravanDef> Caravans;
        public static readonly List<InvasionSpot> Invasions;
        public static readonly List<ExpDef> Expeditions;
        public static readonly string[][] EvBossRota;
        public static readonly Dictionary<string, float[]> EvBossSpots;
        public const string ExpBoardSpot = "mural";
        public const string ExpBoardRole = "expedicoes";
        public const string ExpBoardModel = "quest_board";

        #region Arena

        ///Coliseu 5v5 (ou 3v3) com três pedras rúnicas + Mestre da Arena no porto e no Elarion.
        [GameBuild(Order = 60)]
        static void BuildArena()
        {
            // The two team spawns mirror each other at x = -34 and x = 34 on the z = 0 axis.
            var a = new ZoneDef
            {
                Id = "arena_coliseu", Name = "Coliseu das Marés", Kind = "arena", Instance = "match", Biome = "arena",
                Tier = Rules.ArenaTier, Pvp = true, Color = 6, Seed = 211, Size = 80f,
                SpawnX = -34f, SpawnZ = 0f, SpawnX2 = 34f, SpawnZ2 = 0f,
                Desc = "Arena 5v5 (ou 3v3): três pedras rúnicas, 150 pontos por time, equipamento nivelado e nada se perde.",
            };
            // Stones stand in a line along x = 0. For i = 0, 1 and 2, z = (1 - i) * 22 gives 22, 0
            // and -22. ArenaMap.StoneIds and StoneNames must each hold at least three entries.
            for (int i = 0; i < 3; i++)
                a.Flags.Add(new FlagDef { Id = ArenaMap.StoneIds[i], Name = ArenaMap.StoneNames[i], X = 0f, Z = (1 - i) * 22f });
            // Replaces any earlier arena zone with the same id.
            Zones[a.Id] = a;
            foreach (string city in new[] { "porto", "elarion" })
            {
                // A city that is not registered is skipped, so the arena master appears only in
                // cities that exist.
                if (!Zones.TryGetValue(city, out var zone)) continue;
                var spot = CityPlan.Free(city, "arena");
                // When CityPlan has no free "arena" spot, the city gets no arena NPC instead of
                // one placed at a default point.
                if (spot == null) continue;
                // Earlier arena NPCs are removed first, so running this again leaves one master
                // per city rather than duplicates.
                zone.ExtraNpcs.RemoveAll(n => n.Role == "arena");
                // The war NPC's model is reused so both look alike; without a war NPC, a fixed
                // blacksmith skin is used.
                var war = zone.Npcs.Find(n => n.Role == "guerra");
                zone.ExtraNpcs.Add(new NpcDef
                {
                    Id = city + "_arena", Name = (city == "porto" ? "Capitã Vesna" : "Mestre Aelar") + " — Mestre da Arena",
                    Role = "arena", Model = war != null ? war.Model : "skin_fk_blacksmith_male",
                    X = spot.X, Y = spot.Y, Z = spot.Z, Yaw = spot.Yaw,
                });
            }
            Systems.Add("arena");
        }
        #endregion

        #region Força de PvP das armas

        /// <summary>
        /// Returns the HP factor only for HP-type entries. For example, (1.2, false) returns 1.2,
        /// while (1.2, true), an unknown id or a null weapon all return 1.
        /// </summary>
        public static float HpForca(WeaponFamily w)
        {
            if (w == null || !PvpForca.TryGetValue(w.Id, out var f) || f.Item2) return 1f;
            return f.Item1;
        }

        ///Aplica o fator de cada arma (dano ou vida) e atualiza a descrição dos itens.
        [GameBuild(Order = 5)]
        static void BuildPvpForca()
        {
            foreach (var kv in PvpForca)
            {
                if (!Weapons.TryGetValue(kv.Key, out var w)) continue;
                float f = kv.Value.Item1;
                // The description is taken before the stats change. Only items whose text still
                // equals this old generated text are rewritten, so a custom description is kept.
                string oldDesc = w.Role + PveText(w);
                if (kv.Value.Item2)
                {
                    // Damage-type factor: Dmg is multiplied and PveDmg divided, so their product
                    // stays the same. With f = 1.25, Dmg 40 becomes 50 and PveDmg 1.0 becomes 0.8.
                    w.Dmg *= f;
                    w.PveDmg /= f;
                    w.DmgForca = f;
                }
                else
                {
                    // HP-type factor: HpMul and PveTaken both grow by the same f. Every call
                    // applies the factor again on top of the current values.
                    w.HpMul *= f;
                    w.PveTaken *= f;
                }
                // Scans every item for each weapon family in the table, so the cost grows with
                // weapons times items.
                foreach (ItemDef it in Items.Values)
                    if (it.Kind == "weapon" && it.Family == w.Id && it.Desc == oldDesc)
                        it.Desc = w.Role + PveText(w);
            }
        }
        #endregion

        #region Castelo de Morgath

        /// <summary>
        /// Linear search over AbyssSites. A null or unknown id returns null, and so does any id
        /// when neither zone existed at build time.
        /// </summary>
        public static AbyssSiteDef AbyssSite(string id)
        {
            if (id == null) return null;
            foreach (var s in AbyssSites)
                if (s.Id == id) return s;
            return null;
        }

        [GameBuild(Order = 75)]
        static void BuildCastelo()
        {
            // Both lists are emptied first, so a rebuild does not append a second copy of each
            // site.
            AbyssSites.Clear();
            AbyssPlan.Clear();
            // "real" wins. Test sites in "ermo" are made only when "abismo" is absent, and with
            // neither zone only AbyssPlan is filled.
            bool real = Zones.ContainsKey("abismo");
            bool test = !real && Zones.ContainsKey("ermo");
            // Adds each site to the plan with its Abyss coordinates. It also adds the site to
            // AbyssSites, either at the same point or, in test mode, at (tx, tz) in "ermo" with
            // Test set.
            void S(string id, int kind, string name, float x, float z, float tx, float tz)
            {
                AbyssPlan.Add(new AbyssSiteDef { Id = id, Kind = kind, Name = name, Zone = "abismo", X = x, Z = z }); //plano sempre no abismo
                if (real) AbyssSites.Add(new AbyssSiteDef { Id = id, Kind = kind, Name = name, Zone = "abismo",
                    X = x, Z = z });
                else if (test) AbyssSites.Add(new AbyssSiteDef { Id = id, Kind = kind, Name = name, Zone = "ermo",
                    X = tx, Z = tz, Test = true });
            }
            S("castelo", 1, "Castelo de Morgath", -50f, 50f, -215f, -40f);
            S("posto_oeste", 0, "Posto Avançado Oeste", -250f, 150f, 150f, -40f);
            S("posto_leste", 0, "Posto Avançado Leste", 150f, 250f, 60f, -190f);
            // Guards and bosses are created only when both T4 orc templates exist; otherwise the
            // sites have no Morgath mobs from here.
            if (Mobs.TryGetValue("orc_grunt_t4", out var g) && Mobs.TryGetValue("orc_archer_t4", out var a))
            {
                // Rescales the T4 templates to the guard tier by the ratio of tier multipliers.
                // The index is clamped to the last entry, and when AbyssGuardTier is 4 the ratio
                // is exactly 1.
                float k = Rules.TierMult[Math.Min(Rules.TierMult.Length - 1, Rules.AbyssGuardTier)] /
                    Rules.TierMult[4];
                // Copies the template under a new id and keeps the template's model as Fallback.
                // It truncates HP and damage after multiplying by k and the per-mob factor, sets
                // aggro to 18 and overwrites any mob with that id.
                MobDef G(MobDef from, string id, string name, string model, float hp, float dmg, float scale)
                {
                    var m = from.CopyAs(id, name); m.Fallback = from.Model; m.Model = model;
                    m.Hp = (int)(from.Hp * k * hp); m.Dmg = (int)(from.Dmg * k * dmg); m.Scale = scale;
                    m.Aggro = 18f; Mobs[id] = m; return m;
                }
                G(g, "abyss_guard", "Guarda de Morgath", "morgath_knight", 1f, 1f, 1.1f);
                G(a, "abyss_archer", "Besteiro de Morgath", "morgath_crossbow", 1f, 1f, 1.05f);
                // The boss HP and damage factors come from Rules at index 0, and its fallback
                // model is then replaced by "orc_hero".
                var l = G(g, "abyss_lord", Abyss.BossName[0],
                    "morgath_lord", Rules.AbyssBossHp[0], Rules.AbyssBossDmg[0], 1.35f);
                l.Fallback = "orc_hero"; l.ChargeCd = 12f; //investida do mini-boss
                // The first boss gives three times the grunt's XP and silver range; the castellan
                // below gives five times.
                l.Xp *= 3; l.SilverMin *= 3; l.SilverMax *= 3;
                var c = G(g, "abyss_castellan", Abyss.BossName[1],
                    "morgath_castellan", Rules.AbyssBossHp[1], Rules.AbyssBossDmg[1], 1.5f);
                // Besides a charge cooldown, the castellan alone gets a pull cooldown, and its
                // fallback is replaced by "orc_king".
                c.Fallback = "orc_king"; c.ChargeCd = 10f; c.PullCd = 14f; //o Lorde PUXA como o Rei Orc
                c.Xp *= 5; c.SilverMin *= 5; c.SilverMax *= 5;
            }
        }

        [GameBuild(Order = 5)]
        static void BuildCityPlan() => CityPlan.Apply();
        #endregion

        #region Corrompidas: consultas

        /// <summary>
        /// Clamps the tier to 4 through 6: tier 2 gives "corr_t4", tier 5 gives "corr_t5" and tier
        /// 9 gives "corr_t6".
        /// </summary>
        public static string CorrZone(int tier) => "corr_t" + Math.Max(4, Math.Min(6, tier));

        /// <summary>
        /// Same clamp with the template id inside, for example ("crypt", 5) gives "dgg_crypt_t5".
        /// </summary>
        public static string GroupZone(string tpl, int tier) => "dgg_" + tpl + "_t" + Math.Max(4, Math.Min(6, tier));

        /// <summary>
        /// These three checks go only by the Instance string set when the zone was built; a null
        /// zone gives false.
        /// </summary>
        public static bool IsCorr(ZoneDef z) => z != null && z.Instance == "corr";

        public static bool IsGroupDg(ZoneDef z) => z != null && z.Instance == "group";

        public static bool IsAncient(ZoneDef z) => z != null && z.Instance == "ancient";

        ///Tier pelo sufixo "_tN" do id; sem sufixo, o tier da zona.
        public static int ZoneTierOf(ZoneDef z)
        {
            // A null zone counts as tier 1.
            if (z == null) return 1;
            // The text after the last "_t" must parse as a whole number. "corr_t5" gives 5 and
            // "dgg_crypt_t6" gives 6, while "porto" or an id ending in "_t" with nothing after it
            // falls back to z.Tier.
            int i = z.Id.LastIndexOf("_t", StringComparison.Ordinal);
            if (i < 0 || !int.TryParse(z.Id.Substring(i + 2), out int t)) return z.Tier;
            return t;
        }

        ///Andar pela posição x (0 = zona sem andares).
        public static int FloorAt(ZoneDef z, float x)
        {
            // Zones without registered floors report floor 0.
            if (z == null || !Floors.TryGetValue(z.Id, out var fl)) return 0;
            // Bands are inclusive at both ends. In a group tower, x = -200 falls in floor 1
            // (-275..-125). An x between bands, such as -100, matches none and falls back to floor
            // 1.
            foreach (var f in fl)
                if (x >= f.X0 && x <= f.X1) return f.N;
            return 1;
        }

        public static FloorDef FloorOf(ZoneDef z, int n)
        {
            // Null when the zone has no floors or no floor has number n.
            if (z == null || !Floors.TryGetValue(z.Id, out var fl)) return null;
            foreach (var f in fl)
                if (f.N == n) return f;
            return null;
        }

        public static bool AncientAvailable()
        {
            // True as soon as any zone listed in AncientSpots is registered.
            foreach (var kv in AncientSpots)
                if (Zones.ContainsKey(kv.Key)) return true;
            return false;
        }

        /// <summary>
        /// Prefix test for the mobs made for the solo, group and ancestral dungeons; these are the
        /// mobs whose damage BuildCorrompidas caps.
        /// </summary>
        public static bool IsOnda2Mob(string id) =>
            id != null && (id.StartsWith("dg_corr_", StringComparison.Ordinal)
                || id.StartsWith("dg_grp_", StringComparison.Ordinal)
                || id.StartsWith("dg_anc_", StringComparison.Ordinal));

        ///Cópia rasa de todos os campos públicos, com lista de loot própria.
        static MobDef CloneMob(MobDef src, string id, Action<MobDef> set)
        {
            // Reflection copies only public instance fields, so properties are not carried over.
            var m = new MobDef();
            // Reference-type fields still point at the source's objects after this loop.
            foreach (FieldInfo f in typeof(MobDef).GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(m, f.GetValue(src));
            m.Id = id;
            // Loot is the one list given its own copy, so adding or removing entries on the clone
            // leaves the template's drops alone.
            m.Loot = new List<LootEntry>(src.Loot);
            // The callback runs before registration, so Mobs never holds the clone before its
            // changes are applied.
            set?.Invoke(m);
            // Overwrites any mob already under this id.
            Mobs[id] = m;
            return m;
        }
        #endregion

        [GameBuild(Order = 75)]
        static void BuildCorrompidas()
        {
            // All four position tables are cleared before being rebuilt.
            Floors.Clear();
            CorrShrines.Clear();
            CorrShardSpots.Clear();
            CorrFinal.Clear();
            // The ember item is added only when absent, so an earlier definition is kept.
            if (!Items.ContainsKey("ember"))
                Items["ember"] = new ItemDef
                {
                    Id = "ember", Name = "Brasa Infernal", Kind = "mat", Tier = 4, Value = 120, Weight = .1f,
                    Desc = "Brasa tirada dos demônios das masmorras corrompidas e das fendas. Ingrediente do Mapa da Fenda.",
                };
            Systems.Add("corrompidas");
            Systems.Add("grupo");
            //Ancestral só entra se algum mapa com entrada existir
            if (AncientAvailable()) Systems.Add("ancestral");
            else Systems.Remove("ancestral");
            // Each tier's mobs are registered before its map, whose camps name those mob ids.
            for (int t = 4; t <= 6; t++) { BuildCorrMobs(t); BuildCorrZone(t); }
            // Every dungeon template gets a group tower at tiers 4, 5 and 6.
            foreach (var tp in DungeonTpls)
                for (int t = 4; t <= 6; t++)
                    BuildGroupZone(tp, t);
            BuildAncient();
            //Onda 2: dano limitado ao maior dano dos mobs comuns do mesmo rank
            var dmgCap = new int[3];
            foreach (MobDef m in Mobs.Values)
                if (!IsOnda2Mob(m.Id) && !m.Titan && m.Rank >= 0 && m.Rank <= 2)
                    dmgCap[m.Rank] = Math.Max(dmgCap[m.Rank], m.Dmg);
            // A dungeon mob above its rank's cap is lowered to it. For example, if the strongest
            // ordinary rank 1 mob deals 80, a rank 1 group mob with 120 drops to 80. A cap of 0,
            // meaning no ordinary mob of that rank, leaves the mob unchanged.
            foreach (MobDef m in Mobs.Values)
                if (IsOnda2Mob(m.Id) && m.Rank >= 0 && m.Rank <= 2 && dmgCap[m.Rank] > 0 && m.Dmg > dmgCap[m.Rank])
                    m.Dmg = dmgCap[m.Rank];
            //Agenda da Ancestral: horários distintos das entradas, em ordem
            var anc = new List<int>();
            // Entry times shared by several spots are kept once, and Sort puts them in ascending
            // order.
            foreach (var kv in AncientSpots) if (!anc.Contains(kv.Value)) anc.Add(kv.Value);
            anc.Sort();
            // The duration is the gate time in whole minutes, truncated. For example, 1800 seconds
            // gives 30. The entry appears only while the "ancestral" system is on.
            Agenda.Add(new AgendaDef { Id = "ancient", Name = "Masmorra Ancestral", Text =
              "Entrada dourada: 15:00 num mapa T6 vermelho, 21:30 no Abismo. Grupo de 5 a 10 (grupo de ataque).",
              At = anc.ToArray(), DurMin = (int)(Rules.AncientGateSec / 60f), WarnMin = 30, Needs = "ancestral",
              Announce = false, Icon = "ic_agenda_ancient" });
        }

        #region Corrompidas: mobs escalados por tier

        ///Mobs da masmorra solo do tier T (atributos base do T4 multiplicados pelo tier).
        static void BuildCorrMobs(int t)
        {
            // Item tiers stop at 4, so T5 and T6 mobs drop T4 essence, while k = HighTierMul(t)
            // still raises their stats.
            int mt = Math.Min(t, 4);
            float k = Rules.HighTierMul(t);
            // Multiplies and truncates HP, damage, XP and both silver bounds of a mob that has
            // already been created.
            void Md(MobDef m)
            {
                m.Tier = mt;
                m.Hp = (int)(m.Hp * k);
                m.Dmg = (int)(m.Dmg * k);
                m.Xp = (int)(m.Xp * k);
                m.SilverMin = (int)(m.SilverMin * k);
                m.SilverMax = (int)(m.SilverMax * k);
            }
            // Both common mobs are scaled by Md inside their callbacks, then given aggro and
            // ability cooldowns. Their drop chances use index 0 of the Rules essence and gear
            // arrays.
            L(L(M("dg_corr_a_t" + t, "Demônio Corrompido", "demon", mt, 0, m =>
            {
                Md(m);
                m.Aggro = 14f;
                m.LeapCd = 9f;
                m.BarrageCd = 11f;
            }), "essence_t" + mt, Rules.EssenceChance[0], 1, 1), "gear", Rules.GearChance[0], 1, 1);
            L(L(M("dg_corr_b_t" + t, "Conjurador Corrompido", "dg_nomad", mt, 0, m =>
            {
                Md(m);
                m.Aggro = 13f;
                m.LeapCd = 10f;
                m.VolleyCd = 7f;
                m.NetCd = 12f;
            }), "essence_t" + mt, Rules.EssenceChance[0], 1, 1), "gear", Rules.GearChance[0], 1, 1);
            M("dg_corr_m1_t" + t, "Carrasco das Brasas", "dg_demon", "demon", 1.4f, null);
            M("dg_corr_m2_t" + t, "Golem Corrompido", "fortgolem", "golem", 1.3f,
                x => { x.LeapCd = 13f; x.PullCd = 12f; x.Speed = 3.4f; });
            M("dg_corr_m3_t" + t, "Arauto do Abismo", "demon", "dg_demon", 1.8f,
                x => { x.BarrageCd = 7f; x.ShoutCd = 16f; x.PullCd = 0f; x.NetCd = 13f; });
            // The shard is a still target: 60 HP, no damage, speed, aggro or XP, and an empty loot
            // list, so it drops nothing.
            M("dg_corr_shard_t" + t, "Fragmento Demoníaco", "arena_crystal_0", mt, 0,
                m => { m.Hp = 60; m.Xp = 0; m.Dmg = 0; m.Speed = 0f; m.Aggro = 0f;
                    m.Loot = new List<LootEntry>(); });
        }
        #endregion

        #region Corrompidas: o mapa da T N

        ///7 salas 24x24 nos nós (entrada, 5 comuns, chefe) ligadas por corredores; tudo
        ///escalado por 1.25 no fim. Registra santuário, spots dos fragmentos e o final.
        static void BuildCorrZone(int t)
        {
            // Seed 611 + t * 13 below gives 663, 676 and 689 for tiers 4 to 6.
            int mt = Math.Min(t, 4);
            var z = Z(new ZoneDef
            {
                Id = CorrZone(t), Name = "Masmorra Corrompida T" + t, Kind = "dungeon", Tier = mt, Instance = "corr",
                Biome = "dg_corrupt", Tpl = "bastiao", Pvp = true, Seed = 611 + t * 13, Size = 300f,
                Desc = "Masmorra solo (T" + t + "): outro jogador pode invadir pelo santuário para um duelo. "
                     + "Caçador nos mapas azuis e amarelos (sem perda), Perseguidor nos vermelhos e no preto "
                     + "(saque total para o vencedor).",
            });
            // Wraps Camp for this zone with a fixed last argument, so each placement below passes
            // only the mob, position and two numbers.
            void C(string mob, float o, float zz, float ag, int an) => Camp(z, mob, o, zz, ag, an, 99999f);
            string a1 = "dg_corr_a_t" + t, b1 = "dg_corr_b_t" + t;
            //nós: entrada, 5 salas comuns, chefe
            var rm = new[] {
                new[] {-56f, -56f}, new[] {-56f, 0f}, new[] {-56f, 56f},
                new[] {0f, 56f}, new[] {56f, 56f}, new[] {56f, 0f}, new[] {56f, -56f},
            };
            // Each node becomes a 24 x 24 room (center ± 12). Node 0 is the entry, node 6 is the
            // boss room and the rest are ordinary rooms.
            for (int i = 0; i < 7; i++)
                Rm(z, rm[i][0] - 12f, rm[i][1] - 12f, rm[i][0] + 12f, rm[i][1] + 12f,
                    i == 0 ? "entry" : (i == 6 ? "boss" : "room"));
            //corredores entre os nós
            Rm(z, -60f, -44f, -52f, -12f, "hall");
            Rm(z, -60f, 12f, -52f, 44f, "hall");
            Rm(z, -44f, 52f, -12f, 60f, "hall");
            Rm(z, 12f, 52f, 44f, 60f, "hall");
            Rm(z, 52f, 12f, 60f, 44f, "hall");
            Rm(z, 52f, -44f, 60f, -12f, "hall");
            // The last hall runs along the south side straight from the entry to the boss room, so
            // the layout is a loop rather than a dead-end chain.
            Rm(z, -44f, -60f, 44f, -52f, "hall");
            // The spawn is 6 south of the entry center, (-56, -62), which becomes (-70, -77.5)
            // after scaling.
            z.SpawnX = rm[0][0]; z.SpawnZ = rm[0][1] - 6f;
            Portal(z, "p_exit", "@back", "Sair da masmorra", rm[0][0] - 8f, rm[0][1] - 8f, 0);
            //acampamentos normais nos nós 1..6
            for (int i = 1; i < rm.Length; i++)
            {
                float o = rm[i][0], zz = rm[i][1];
                C( a1, o - 3f, zz - 2f, 7f, 3);
                C( b1, o + 4f, zz + 4f, 5f, 2);
            }
            //mini-chefes nos nós 2 e 4, chefe no nó 6
            C("dg_corr_m1_t" + t, rm[2][0], rm[2][1] + 4f, 3f, 1);
            C("dg_corr_m2_t" + t, rm[4][0], rm[4][1] + 4f, 3f, 1);
            C("dg_corr_m3_t" + t, rm[6][0], rm[6][1] + 4f, 3f, 1);
            //+25% em todo o mapa
            foreach (var R in z.Rooms)
            {
                R.X0 *= 1.25f; R.Z0 *= 1.25f; R.X1 *= 1.25f; R.Z1 *= 1.25f;
            }
            foreach (var cp in z.Camps)
            {
                cp.X *= 1.25f; cp.Z *= 1.25f; cp.R *= 1.25f;
            }
            foreach (var pd in z.Portals)
            {
                pd.X *= 1.25f; pd.Z *= 1.25f;
            }
            z.SpawnX *= 1.25f; z.SpawnZ *= 1.25f;
            // Already in scaled units: (-70, -62.5) is (-56, -50) * 1.25, which is 6 north of the
            // entry room center.
            CorrShrines[z.Id] = new[] { -70f, -62.5f };
            var ss = new List<float[]>();
            // One shard spot per node 1 to 6, offset (-6, -6) and scaled by hand because rm keeps
            // the unscaled values. Node 1 (-56, 0) gives (-77.5, -7.5).
            for (int i = 1; i < rm.Length; i++)
                ss.Add(new[] { (rm[i][0] - 6f) * 1.25f, (rm[i][1] - 6f) * 1.25f });
            CorrShardSpots[z.Id] = ss;
            // The boss node (56, -56) offset by -6 gives (50, -62), which scales to (62.5, -77.5).
            CorrFinal[z.Id] = new[] { (rm[6][0] - 6f) * 1.25f, (rm[6][1] - 6f) * 1.25f };
        }
        #endregion

        #region Corrompidas: mapas de grupo (torre de 3 andares)

        ///Um andar numa fileira x fixa: entrada, corredor e n salas em linha ao longo de z;
        ///com chefe, uma sala de chefe no fim. Devolve o centro de cada sala.
        static List<float[]> FloorRooms(ZoneDef z, float fx, int n, float half, float step, bool boss, string lastKind)
        {
            // Holds one center per room in laying order, plus a final boss-room center when boss
            // is true, so its length is n + 1 in that case.
            var cs = new List<float[]>();
            // The 16 x 16 entry spans z -128..-112, and a hall 8 wide leads from it up to z =
            // -100, where the first room starts.
            Rm(z, fx - 8f, -128f, fx + 8f, -112f, "entry");
            Rm(z, fx - 4f, -112f, fx + 4f, -100f, "hall");
            // With half 12 and step 40, rooms are centered at z -88, -48, -8 and 32, with 16-unit
            // halls between their edges.
            float cz = -100f + half;
            for (int i = 0; i < n; i++)
            {
                // Without a boss, the last room takes lastKind.
                Rm(z, fx - half, cz - half, fx + half, cz + half, (i == n - 1 && !boss) ? lastKind : "room");
                cs.Add(new[] { fx, cz });
                // A hall follows every room except the last one on a floor without a boss.
                if (i < n - 1 || boss) Rm(z, fx - 4f, cz + half, fx + 4f, cz + step - half, "hall");
                cz += step;
            }
            if (boss)
            {
                // After four rooms cz is 72. The boss room spans z 60..96 and is 2 * LakeR (40)
                // wide, so it is wider than the 24-unit rooms, and its recorded center is at z 78.
                Rm(z, fx - LakeR, cz - half, fx + LakeR, cz - half + 36f, "boss");
                cs.Add(new[] { fx, cz - half + 18f });
            }
            return cs;
        }

        ///Masmorra de grupo T N: de 2 a 5 jogadores, 3 andares, mini-chefe no 2º e chefe no 3º.
        static void BuildGroupZone(DungeonTpl tp, int t)
        {
            // Templates are looked up at item tier mt, which stops at 4, and k scales them up to
            // tier t.
            int mt = Math.Min(t, 4);
            float k = Rules.HighTierMul(t);
            // Papel: 0 a, 1 b, 2 e(lite), 3 chefe, 4 m(ini-chefe); ex.: "dg_grp_crypt_boss_t5".
            string GroupMob(string tpl, int role) => "dg_grp_" + tpl + "_" + (role == 0 ? "a" : role == 1 ? "b" : role == 2 ? "e" : role == 3 ? "boss" : "m") + "_t" + t;
            // Roles 0 to 3 copy the template of the same rank; role 4 reuses rank 2.
            for (int r = 0; r < 5; r++)
            { int r0 = r;
                // Role 4 is built from the rank 2 template and made tougher on top of k: 1.6× HP,
                // 1.2× damage, and double XP and silver. The Mobs indexer throws if the template
                // id is missing. Names come from the template; role 4 is its "Veterano".
                CloneMob(Mobs[DungeonMob(tp.Id, r == 4 ? 2 : r, mt)],
                    GroupMob(tp.Id, r), m =>
                {
                    if (r0 == 4) m.Name = tp.MobNames[2] + " Veterano";
                    // For example, with k = 1.5 and a template of 1000 HP, roles 0 to 3 get 1500
                    // HP and the Veterano gets 2400.
                    m.Hp = (int)(m.Hp * k * (r0 < 4 ? 1f : 1.6f));
                    m.Dmg = (int)(m.Dmg * k * (r0 < 4 ? 1f : 1.2f));
                    m.Xp = (int)(m.Xp * k * (r0 < 4 ? 1f : 2f));
                    m.SilverMin = (int)(m.SilverMin * k * (r0 < 4 ? 1f : 2f));
                    m.SilverMax = (int)(m.SilverMax * k * (r0 < 4 ? 1f : 2f));
                    // The boss role 3 also gets the common aggro and leap values here; only role 4
                    // gets pull and a fixed speed.
                    if (r0 < 4) { m.Aggro = 14f; m.LeapCd = 9f; }
                    else { m.LeapCd = 12f; m.PullCd = 12f; m.Speed = 3.4f; }
                });
            }
            // The seed combines tier and template id length. For "crypt" at T5 it is 733 + 55 + 35
            // = 823.
            var z = Z(new ZoneDef
            {
                Id = GroupZone(tp.Id, t), Name = tp.Name + " (grupo) T" + t, Kind = "dungeon", Tier = mt,
                Instance = "group", Biome = tp.Biome, Tpl = tp.Id, Pvp = true, Seed = 733 + t * 11 + tp.Id.Length * 7,
                Size = 600f, Desc = tp.Desc + " Masmorra de grupo (2 a 5, feita para 3): 3 andares ligados por "
                    + "escadas, mini-chefe no 2º e o chefe no 3º. PvP e perda pela cor do mapa da entrada.",
            });
            var fl = new List<FloorDef>();
            // The three floors are separate strips 160 apart along x, joined only through the
            // floor data, not by rooms.
            var fx = new[] { -160f, 0f, 160f };
            // Counts rooms across all three floors. Rooms 0, 3, 6 and 9 get stock 6 and the rest
            // 5; the first camp receives stock minus 2, so 4 or 3.
            int place = 0;
            for (int n = 0; n < 3; n++)
            {
                bool last = n == 2;
                var cs = FloorRooms(z, fx[n], 4, 12f, 40f, last, "room");
                for (int i = 0; i < 4; i++)
                {
                    float cx = cs[i][0], cz = cs[i][1];
                    int stock = (place++ % 3 == 0) ? 6 : 5;
                    Camp(z, GroupMob(tp.Id, 0), cx - 3f, cz - 2f, 8f, stock - 2);
                    Camp(z, GroupMob(tp.Id, 1), cx + 4f, cz + 4f, 5f, 2);
                    // Elite camps go in rooms 1 and 3 of floor 1, room 1 of floor 2 and rooms 0
                    // and 2 of floor 3, five per tower.
                    if ((n == 0 && (i == 1 || i == 3)) || (n == 1 && i == 1) || (n == 2 && (i == 0 || i == 2)))
                        Camp(z, GroupMob(tp.Id, 2), cx, cz + 5f, 3f, 1);
                    // The mini-boss sits in the last room of floor 2, the same room that holds
                    // that floor's stairs.
                    if (n == 1 && i == 3) Camp(z, GroupMob(tp.Id, 4), cx, cz + 6f, 3f, 1); //mini-boss
                    // Floors 1 and 2 put chests in rooms 0 and 2, and floor 3 in rooms 1 and 3.
                    if ((n < 2 && (i == 0 || i == 2)) || (n == 2 && (i == 1 || i == 3)))
                        Chest(z, cx + 8f, cz - 8f, mt); //2 baús por andar
                }
                // Only floor 3 has a fifth center, the boss room, which cs[4] reads.
                if (last) Camp(z, GroupMob(tp.Id, 3), cs[4][0], cs[4][1] + 6f, 5f, 1); //chefe
                // Each band is fx ± 60 wide, so the three bands do not touch. The stairs are 7
                // north of the fourth room, and floor 3 has no stairs. BossX and BossZ point at
                // the boss room on floor 3 and at the last room elsewhere.
                fl.Add(new FloorDef { N = n + 1, X0 = fx[n] - 60f, X1 = fx[n] + 60f,
                    EntryX = fx[n], EntryZ = -120f, StairX = cs[3][0], StairZ = cs[3][1] + 7f,
                    Stair = !last, BossX = last ? cs[4][0] : cs[3][0], BossZ = last ? cs[4][1] : cs[3][1] });
            }
            // Players start at floor 1's entry; the exit portal is 6 further south.
            z.SpawnX = fx[0]; z.SpawnZ = -120f;
            Portal(z, "p_exit", "@back", "Sair da masmorra", fx[0], -126f, 0);
            // Must run last: it scales everything placed so far and only then registers the
            // floors.
            ScaleRooms(z, fl);
        }

        ///Escala o mapa inteiro por 1.25 (salas, acampamentos, baús, portais, spawn e
        ///andares) e registra `Floors[z.Id]` por último.
        static void ScaleRooms(ZoneDef z, List<FloorDef> fl)
        {
            // Unlike the solo map, chests are scaled here too, because group towers place them.
            foreach (var R in z.Rooms)
            { R.X0 *= 1.25f; R.Z0 *= 1.25f; R.X1 *= 1.25f; R.Z1 *= 1.25f; }
            foreach (var cp in z.Camps) { cp.X *= 1.25f; cp.Z *= 1.25f; cp.R *= 1.25f; }
            foreach (var b in z.Chests) { b.X *= 1.25f; b.Z *= 1.25f; }
            foreach (var pd in z.Portals)
            { pd.X *= 1.25f; pd.Z *= 1.25f; }
            z.SpawnX *= 1.25f; z.SpawnZ *= 1.25f;
            // The floor bands and points are scaled with the map, so FloorAt compares scaled
            // player x with scaled bands. For example, floor 1's -220..-100 becomes -275..-125.
            foreach (var f in fl)
            {
                f.X0 *= 1.25f; f.X1 *= 1.25f;
                f.EntryX *= 1.25f; f.EntryZ *= 1.25f;
                f.StairX *= 1.25f; f.StairZ *= 1.25f; f.BossX *= 1.25f; f.BossZ *= 1.25f;
            }
            // Replaces any floors registered earlier for this zone id.
            Floors[z.Id] = fl;
        }
        #endregion
    }
}
