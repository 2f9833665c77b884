/*
 * Builds every static table of GameData inside one static constructor. Fixed lookups are filled
 * inline: weapon factors, names by index, shop offers, dishes, capes, off-hands, fish, prey
 * families, farm lot positions, pass rewards and dungeon templates. Many registries are only
 * created empty here. C# runs a static constructor once, before the first access to any static
 * member, so the rest of GameData can read these tables without its own set-up. Many arrays are
 * parallel, with entries at the same index describing the same thing, so their order and lengths
 * must change together.
 */
using System.Collections.Generic;

namespace Tides
{
    // Catálogo de conteúdo e tabelas de valores.
    public static partial class GameData
    {
        /// <summary>
        /// Since GameData is partial, this is the single static constructor for the whole class,
        /// and static field initializers in every part run before its body. Any exception thrown
        /// here makes every later access to GameData fail with TypeInitializationException. That
        /// includes a duplicate key in an Add-style dictionary initializer.
        /// </summary>
        static GameData()
        {
            // Indexer-style initializer, so a repeated weapon key would silently overwrite the
            // earlier tuple instead of throwing.
            PvpForca = new Dictionary<string, (float, bool)>
            {
                // Nine weapon keys, each with a float and a flag. Sabre, rapier and sword from
                // OneHand have no entry here, so they are absent from this dictionary.
                ["pistol"] = (1.16f, false), ["occult"] = (1.15f, true),
                ["flask"] = (1.5f, false), ["bomb"] = (1.087f, false),
                ["blunderbuss"] = (0.9f, false), ["axes"] = (0.9f, false),
                ["boardaxe"] = (0.875f, false), ["spear"] = (0.98f, false),
                ["hammer"] = (0.95f, false),
            };
            AbyssSites = new List<AbyssSiteDef>();
            AbyssPlan = new List<AbyssSiteDef>();
            TerrPlan = new List<TerrDef>();
            // A list of pairs rather than a dictionary keeps insertion order and would accept a
            // repeated name without error. Four names are listed.
            AncientSpots = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("abismo", 1290), new KeyValuePair<string, int>("geleira", 900), new KeyValuePair<string, int>("ossos", 900), new KeyValuePair<string, int>("putrido", 900) };
            Floors = new Dictionary<string, List<FloorDef>>();
            CorrShrines = new Dictionary<string, float[]>();
            CorrShardSpots = new Dictionary<string, List<float[]>>();
            CorrFinal = new Dictionary<string, float[]>();
            // Add-style initializer: a duplicate key would throw ArgumentException inside the
            // static constructor. The values are kept as text, not as numbers.
            RiftNatural = new Dictionary<string, string> { { "ruinas", "2" }, { "carcomida", "2" }, { "geleira", "2,5" }, { "ossos", "2,5" }, { "putrido", "2,5" } };
            // Five rows, each its own two-element int array.
            RiftKinds = new int[][] { new int[]{2,4},new int[]{2,5},new int[]{2,6},new int[]{5,5},new int[]{5,6} };
            // Weapons through Quests start empty, and nothing in this constructor adds to them, so
            // they hold zero entries when the constructor finishes.
            Weapons = new Dictionary<string, WeaponFamily>();
            Items = new Dictionary<string, ItemDef>();
            Recipes = new Dictionary<string, RecipeDef>();
            Mobs = new Dictionary<string, MobDef>();
            Zones = new Dictionary<string, ZoneDef>();
            Buffs = new Dictionary<string, BuffDef>();
            Crops = new Dictionary<string, CropDef>();
            Quests = new List<QuestDef>();
            VendorPrices = new Dictionary<string, int>();
            ArmorTypes = new[] { "cloth", "leather", "plate" };
            ArmorSlots = new[] { "head", "chest", "boots" };
            // Resources, Refined and RefineStation are parallel four-entry arrays. Position 0
            // pairs wood with plank and serraria, position 1 pairs ore with bar and fundicao, and
            // so on. Reordering one means reordering all three.
            Resources = new[] { "wood", "ore", "fiber", "hide" };
            Refined = new[] { "plank", "bar", "cloth", "leather" };
            RefineStation = new[] { "serraria", "fundicao", "tear", "curtume" };
            // Nine entries with an empty string at index 0, so an adjective is read directly by a
            // number from 1 to 8. ResNames and RefNames below stop at index 6.
            TierAdj = new[] { "", "Rústico", "Reforçado", "Nobre", "Régio", "Arcano", "Exaltado", "Mítico", "Divino" };
            // Jagged table indexed first by the position in Resources (row 0 wood, 1 ore, 2 fiber,
            // 3 hide) and then by a number from 1 to 6. Column 0 is an empty string in every row.
            // Example: ResNames[1][2] is Minério de Ferro.
            ResNames = new[]
            {
                new[]{ "", "Madeira Bruta", "Madeira de Carvalho", "Madeira de Cedro", "Madeira Ancestral", "Madeira Rubra", "Madeira Etérea" },
                new[]{ "", "Minério de Cobre", "Minério de Ferro", "Minério de Prata", "Minério de Mithril", "Minério de Adamantita", "Minério de Oricalco" },
                new[]{ "", "Fibra de Algodão", "Fibra de Linho", "Fibra de Seda", "Fibra Lunar", "Fibra Solar", "Fibra Astral" },
                new[]{ "", "Pele Crua", "Pele Grossa", "Pele Robusta", "Pele Dracônica", "Pele Abissal", "Pele Celeste" },
            };
            // Same shape as ResNames, with rows in Refined order, so RefNames[r][t] names the
            // refined form of ResNames[r][t]. For example, [3][1] turns Pele Crua into Couro Cru.
            RefNames = new[]
            {
                new[]{ "", "Tábua Bruta", "Tábua de Carvalho", "Tábua de Cedro", "Tábua Ancestral", "Tábua Rubra", "Tábua Etérea" },
                new[]{ "", "Barra de Cobre", "Barra de Ferro", "Barra de Prata", "Barra de Mithril", "Barra de Adamantita", "Barra de Oricalco" },
                new[]{ "", "Tecido de Algodão", "Tecido de Linho", "Tecido de Seda", "Tecido Lunar", "Tecido Solar", "Tecido Astral" },
                new[]{ "", "Couro Cru", "Couro Grosso", "Couro Robusto", "Couro Dracônico", "Couro Abissal", "Couro Celeste" },
            };
            // Fifteen offers, each priced through whichever of Honor, Blood and Tokens it sets;
            // unset properties keep their default. Ids are not unique: essence_t4 appears once for
            // Honor and once for Blood, so an offer is distinguished by its position, not its Id.
            // Faction 2 gets the stag mount and fawn, and Faction 1 gets the bear mount and cub.
            HonorShop = new[]
            {
                new HonorOffer { Id = "potion_t3", Honor = 40 },
                new HonorOffer { Id = "essence_t3", Honor = 80 },
                new HonorOffer { Id = "essence_t4", Honor = 180 },
                new HonorOffer { Id = "mount_warhorse", Honor = 1500, Tokens = 3 },
                new HonorOffer { Id = "mount_stag", Honor = 4000, Tokens = PassChest, Faction = 2 },
                new HonorOffer { Id = "mount_bear", Honor = 4000, Tokens = PassChest, Faction = 1 },
                new HonorOffer { Id = "fawn_stag", Honor = 1200, Faction = 2 },
                new HonorOffer { Id = "cub_bear", Honor = 1200, Faction = 1 },
                new HonorOffer { Id = "calf_buffalo", Honor = CalfHonorBuffalo },
                new HonorOffer { Id = "calf_rhino", Honor = CalfHonorRhino },
                new HonorOffer { Id = "calf_elephant", Honor = CalfHonorElephant },
                new HonorOffer { Id = "dmap_t3", Blood = 8 },
                new HonorOffer { Id = "dmap_t4", Blood = HonorPerKill },
                new HonorOffer { Id = "essence_t4", Blood = 3 },
                new HonorOffer { Id = "premium_3", Blood = 60 },
            };
            // Clock times stored as text in 24-hour HH:mm form.
            WarTimes = new[] { "13:00", "21:00" };
            Titans = new[] { "titan_frost", "titan_fire", "titan_swamp", "titan_ape" };
            // Maps each short food id to its _t1 id. This is an Add-style initializer, so a
            // repeated key would throw during type initialisation.
            Alias = new Dictionary<string, string>
            {
                { "food_soup", "food_soup_t1" }, { "food_pie", "food_pie_t1" },
                { "food_stew", "food_stew_t1" }, { "food_omelet", "food_omelet_t1" },
                { "food_feast", "food_feast_t1" }
            };
            // Maps a forage kind to the item id it yields; mushroom maps to itself.
            ForageItem = new Dictionary<string, string>
            {
                { "cane", "sugarcane" }, { "berry", "berries" }, { "mushroom", "mushroom" }
            };
            // PotionHerb, FoodMain and FoodSpice each hold five entries. Index 0 is 0 or an empty
            // string, and FoodSpice is also empty at index 1.
            PotionHerb = new[] { 0, 2, 5, 8, 13 };
            FoodMain = new[] { 0, 4, 7, PassChest, HonorPerKill };
            FoodSpice = new[] { "", "", "wheat", "pumpkin", "saffron" };
            // Twelve dishes, four in each of the groups 0, 1 and 2 given as the third argument.
            // Each passes four values and a lambda that writes one value v into buff fields. Most
            // divide by 100, e.g. pie with v = 7 sets MaxHpMul to 1.07, while soup and tea store v
            // unchanged. Bread picks MountMul by threshold: 15→1.03, 25→1.05, 35→1.07, 50→1.10.
            // Grog with v = 8 gives DmgMul 1.08 and TakenMul 1.04, since the second uses v/200.
            Foods = new[]
            {
                Fd("soup","Sopa de Cenoura",0,"carrot",null,"+{0}% de vida/s fora de combate",new[]{1.5f,2.5f,3.5f,5f},(b,v)=>b.RegenOoc=v),
                Fd("pie","Torta do Pomar",0,"pumpkin","egg","+{0}% de vida máxima",new[]{5f,7f,9f,12f},(b,v)=>b.MaxHpMul=1+v/100),
                Fd("bread","Pão de Viagem",0,"wheat","milk","+{0} kg de carga e montaria mais veloz",new[]{15f,25f,35f,50f},(b,v)=>{b.CarryAdd=v;b.MountMul=1+(v<=15?.03f:v<=25?.05f:v<=35?.07f:.10f);}),
                Fd("porridge","Mingau do Aprendiz",0,"milk","wheat","+{0}% de Fama",new[]{5f,7f,9f,12f},(b,v)=>b.XpMul=1+v/100),
                Fd("stew","Ensopado do Porão",1,"saltfish","carrot","+{0}% de dano",new[]{5f,7f,9f,12f},(b,v)=>b.DmgMul=1+v/100),
                Fd("saltmeat","Carne Salgada do Corsário",1,"meat","sugarcane","{0}% de roubo de vida",new[]{3f,4f,5f,7f},(b,v)=>b.Leech=v/100),
                Fd("grog","Grogue da Tormenta",1,"sugarcane","herb","+{0}% de dano, mas sofre mais dano",new[]{8f,11f,14f,18f},(b,v)=>{b.DmgMul=1+v/100;b.TakenMul=1+v/200;}),
                Fd("feast","Banquete do Capitão",1,"fish","saltfish","+{0}% de prata de monstros e baús",new[]{10f,15f,LakeR,LakeX},(b,v)=>b.SilverMul=1+v/100),
                Fd("omelet","Omelete da Aurora",2,"egg","mushroom","-{0}% de recarga",new[]{5f,7f,9f,12f},(b,v)=>b.CdMul=1-v/100),
                Fd("tea","Chá de Erva-Lunar",2,"herb","berries","+{0}% de vida/s mesmo em combate",new[]{RollStart,.6f,.8f,1.1f},(b,v)=>b.RegenPct=v),
                Fd("leafbread","Pão-de-Folha",2,"mushroom","wheat","+{0}% de velocidade de movimento",new[]{4f,6f,8f,10f},(b,v)=>b.SpeedMul=1+v/100),
                Fd("salad","Salada do Bosque",2,"berries","carrot","+{0}% de rendimento de coleta",new[]{10f,15f,LakeR,LakeX},(b,v)=>b.GatherMul=1+v/100),
            };
            // Four entries; SkillUnlockOpt further down also has four rows.
            SkillUnlock = new[] { 1, 3, 6, PassChest };
            Skills = new Dictionary<string, SkillDef>();

            // Capas
            Capes = new[]
            {
                new CapeType { Id = "travel", Name = "Capa do Viajante", Role = "Exploração e coleta", Second = "leather",
                    Speed   = new[]{0f,1.02f,1.03f,1.04f,1.05f}, Carry    = new[]{0f,10f,LakeR,LakeX,45f} },
                new CapeType { Id = "guard", Name = "Capa do Guardião", Role = "Defesa", Second = "bar",
                    Taken   = new[]{0f,0.97f,0.96f,0.95f,0.93f} },
                new CapeType { Id = "duel", Name = "Capa do Duelista", Role = "Dano", Second = "leather",
                    Dmg     = new[]{0f,1.03f,1.04f,1.05f,1.07f} },
                new CapeType { Id = "tide", Name = "Capa da Maré Negra", Role = "Roubo de vida", Second = "leather", Faction = 1,
                    Leech   = new[]{0f,0.02f,0.03f,0.04f,0.05f} },
                new CapeType { Id = "leaf", Name = "Capa de Sylvaris", Role = "Recuperação", Second = "plank", Faction = 2,
                    Ooc     = new[]{0f,1f,1.5f,2f,3f}, Heal = new[]{0f,1.05f,1.07f,1.09f,1.12f} },
            };

            // CAMPO COM LÍDER: orcs e goblins moram em acampamentos/fortins que defendem
            CampComp = new Dictionary<string, (string role, int count)[]>
            {
                // Summing the counts in each (role, count) list gives 9 members for goblin, 10 for
                // orc and 14 for orcfort. Indexer syntax, so a repeated camp key overwrites
                // silently.
                ["goblin"] = new[] { ("raider", 3), ("scout", 2), ("archer", 2), ("shaman", 1), ("leader", 1) },
                ["orc"]    = new[] { ("grunt", 3), ("scout", 2), ("archer", 2), ("shaman", 1), ("banner", 1), ("leader", 1) },
                ["orcfort"] = new[] { ("grunt", 2), ("gladiator", 2), ("assassin", 1), ("scout", 1), ("archer", 2), ("shaman", 1),
                                       ("banner", 1), ("beastmaster", 1), ("beast", 2), ("leader", 1) },
            };

            // Ordem fixa: bônus por slot -- peito, cabeça, botas
            ArmorSkills = new Dictionary<string, SkillDef>();
            // The order here is chest, head, boots, unlike ArmorSlots (head, chest, boots). A
            // position in one array does not match the same position in the other, so convert
            // through the slot name.
            ArmorSkillSlots = new[] { "chest", "head", "boots" };
            Terrs = new List<TerrDef>();

            // produção do terreno
            IslandProd = new[] { "horta", "herbario", "cercado" };
            // Nine station ids. The first four are the RefineStation ids in the same order, and
            // cozinha and alquimia also appear in FarmBuildOrder.
            IslandShops = new[] { "serraria", "fundicao", "tear", "curtume", "forja", "armaria", "cozinha", "alquimia", "selaria" };
            Breeds = new Dictionary<string, BreedDef>();
            // Keyed by RecipeDef objects rather than by id strings; it starts empty.
            islandRecipes = new Dictionary<RecipeDef, RecipeDef>();

            // categorias do item no mercado
            MarketCats = new[] { "weapon", "armor", "offhand", "cape", "bag", "mount", "consumable", "raw", "refined", "enchant", "farm", "other" };
            // Display names parallel to MarketCats. Both hold twelve entries, and index i names
            // category i, e.g. index 7 raw is Recursos brutos. A new category needs an entry in
            // both arrays at the same position.
            MarketCatNames = new[] { "Armas", "Armaduras", "Mão secundária", "Capas", "Mochilas", "Montarias", "Consumíveis", "Recursos brutos", "Refinados", "Encantamento e artefatos", "Fazenda e criação", "Outros" };
            MountSkillDefs = new Dictionary<string, MountSkillDef>();

            // Armas de uma mão e itens de mão secundária
            OneHand = new[] { "pistol", "bomb", "sabre", "flask", "rapier", "occult", "sword" };
            // Five off-hand types. Four carry five-entry arrays with 0 at index 0, e.g. torch
            // Atk[4] = 1.07 and Cd[4] = 0.97. The shield uses single values (HpBase, Block,
            // Threat) instead. Dagger is Faction 1 and orb Faction 2, the same split as the tide
            // and leaf capes.
            Offhands = new[]
            {
                new OffhandType { Id = "shield", Name = "Escudo", Role = "Defesa e ameaça", In1 = "plank", In2 = "bar", Armor = "plate", HpBase = 6, Block = 0.30f, Threat = 1.15f },
                new OffhandType { Id = "torch",  Name = "Tocha", Role = "Velocidade de ataque e recarga", In1 = "plank", In2 = "cloth", Armor = "leather", Atk = new[]{0f,1.03f,1.04f,1.05f,1.07f}, Cd = new[]{0f,0.99f,0.985f,0.98f,0.97f} },
                new OffhandType { Id = "tome",   Name = "Tomo de Feitiços", Role = "Magia e cura", In1 = "cloth", In2 = "leather", Armor = "cloth", Magic = new[]{0f,1.03f,1.04f,1.05f,1.07f}, Cast = new[]{0f,0.98f,0.97f,0.96f,0.95f} },
                new OffhandType { Id = "dagger", Name = "Adaga de Aparar", Role = "Dano e roubo de vida", In1 = "bar", In2 = "leather", Armor = "leather", Faction = 1, Dmg = new[]{0f,1.02f,1.03f,1.04f,1.05f}, Leech = new[]{0f,0.01f,0.015f,0.02f,0.03f} },
                new OffhandType { Id = "orb",    Name = "Orbe de Seiva", Role = "Cura e recuperação", In1 = "plank", In2 = "cloth", Armor = "cloth", Faction = 2, Heal = new[]{0f,1.04f,1.06f,1.08f,1.10f}, Ooc = new[]{0f,0.5f,0.8f,1.1f,1.5f} },
            };

            // --- Pesca --------------------------------------------------------

            Fish = new[]
            {
                new FishDef { Id = "fish_sardine",   Name = "Sardinha",         Water = "sea",  Tier = 1, Where = "Mar da Costa dos Náufragos (águas do sul)" },
                new FishDef { Id = "fish_mackerel",  Name = "Cavala",           Water = "sea",  Tier = 2, Where = "Mar da Costa dos Náufragos (águas do norte)" },
                new FishDef { Id = "fish_lambari",   Name = "Lambari",          Water = "lake", Tier = 1, Where = "Lago da Lua, no Bosque de Sylva" },
                new FishDef { Id = "fish_tilapia",   Name = "Tilápia",          Water = "lake", Tier = 2, Where = "Lago da Lua, no Bosque de Sylva" },
                new FishDef { Id = "fish_cascudo",   Name = "Cascudo",          Water = "swamp",Tier = 2, Where = "Águas do Charco Disputado" },
                new FishDef { Id = "fish_ember_octopus", Name = "Polvo-das-Brasas", Water = "sea", Tier = 4, Rare = true, Where = "Raro do mar" },
                new FishDef { Id = "fish_moon_eel",       Name = "Enguia-Lunar",    Water = "lake",Tier = 4, Rare = true, Where = "Rara de rio e lago" },
                new FishDef { Id = "fish_ghost_catfish",  Name = "Bagre-Fantasma",  Water = "swamp",Tier = 4, Rare = true, Where = "Raro do pântano" },
            };

            // Tuples of (dish id, name, fish id, text, buff setter). The three fish ids are the
            // three Rare fish above, one each for sea, lake and swamp. Each setter writes a fixed
            // value matching its text, e.g. the octopus grill sets TakenMul to 0.92 for -8%, so
            // changing one without the other leaves them out of step.
            FishDishes = new (string, string, string, string, System.Action<BuffDef>)[]
            {
                ("food_eel_stew", "Ensopado de Enguia-Lunar", "fish_moon_eel", "+8% de velocidade de ataque",
                    b => b.AtkMul = 1.08f),
                ("food_octopus_grill", "Polvo na Brasa", "fish_ember_octopus", "-8% de dano sofrido",
                    b => b.TakenMul = 0.92f),
                ("food_ghost_broth", "Caldo de Bagre-Fantasma", "fish_ghost_catfish", "+15% de cura recebida",
                    b => b.HealMul = 1.15f),
            };

            // --- Famílias de presas por bioma ---------------------------------

            PreyFamilies = new[]
            {
                new PreyFamily { Id = "forest", Name = "Floresta", Biomes = new[]{"forest","beach"},
                    RareName = "Cervo Branco",        RareModel = "prey_deer",     RareFallback = "deer",     RareTrack = "deer", RareSpeed = 5.6f,
                    HiddenName = "Treant Ancião",     HiddenModel = "prey_treant", HiddenFallback = "troll",  HiddenTrack = "treant",
                    Mat = "mat_antler", MatName = "Galhada Alva", Elixir = "food_elixir_antler", ElixirName = "Elixir da Galhada",
                    ElixirText = "+10% de rendimento de coleta", ElixirSet = b => b.GatherMul = 1.10f },
                new PreyFamily { Id = "swamp", Name = "Pântano", Biomes = new[]{"swamp"},
                    RareName = "Crocodilo Albino",    RareModel = "prey_croc",     RareFallback = "crab",     RareTrack = "croc", RareScale = TitanDpsShare, RareSpeed = 4.2f,
                    HiddenName = "Serpente-Mãe",      HiddenModel = "prey_serpent", HiddenFallback = "medusa", HiddenTrack = "serpent",
                    Mat = "mat_scale", MatName = "Escama Pálida", Elixir = "food_elixir_scale", ElixirName = "Elixir da Escama",
                    ElixirText = "-5% de dano sofrido", ElixirSet = b => b.TakenMul = 0.95f },
                new PreyFamily { Id = "steppe", Name = "Estepe", Biomes = new[]{"steppe","prairie"},
                    RareName = "Leão Dourado",        RareModel = "prey_lion",     RareFallback = "wolf",     RareTrack = "lion", RareSpeed = 5.6f,
                    HiddenName = "Rinoceronte Ancestral", HiddenModel = "prey_rhino", HiddenFallback = "bear", HiddenTrack = "rhino",
                    Mat = "mat_mane", MatName = "Juba Dourada", Elixir = "food_elixir_mane", ElixirName = "Elixir da Juba",
                    ElixirText = "+5% de dano", ElixirSet = b => b.DmgMul = 1.05f },
                new PreyFamily { Id = "mountain", Name = "Montanha", Biomes = new[]{"ash","alpine","glacier"},
                    RareName = "Lobo Fantasma",       RareModel = "prey_wolf",     RareFallback = "wolf",     RareTrack = "wolf", RareSpeed = 5.4f,
                    HiddenName = "Gigante das Neves", HiddenModel = "prey_giant",  HiddenFallback = "troll",  HiddenTrack = "giant",
                    Mat = "mat_claw", MatName = "Garra Espectral", Elixir = "food_elixir_claw", ElixirName = "Elixir da Garra",
                    ElixirText = "+6% de velocidade de movimento", ElixirSet = b => b.SpeedMul = 1.06f },
                new PreyFamily { Id = "plateau", Name = "Planalto", Biomes = new[]{"plateau"},
                    RareName = "Búfalo de Pedra",     RareModel = "prey_buffalo",  RareFallback = "boar",     RareTrack = "buffalo", RareSpeed = 4.6f,
                    HiddenName = "Golem Ancião",      HiddenModel = "prey_golem",  HiddenFallback = "golem",  HiddenTrack = "golem",
                    Mat = "mat_horn", MatName = "Chifre de Pedra", Elixir = "food_elixir_horn", ElixirName = "Elixir do Chifre",
                    ElixirText = "+8% de vida máxima", ElixirSet = b => b.MaxHpMul = 1.08f },
            };

            // --- Maestrias, passivas e tagueamento ----------------------------

            OtherMasteryIds = new[] { "a_cloth", "a_leather", "a_plate", "g_wood", "g_ore", "g_fiber", "g_forage", "g_hide", "crafting", "farming" };
            // The spec id lists and lookups start empty, and nothing in this constructor fills
            // them.
            SpecCombatIds = new List<string>();
            SpecCraftIds = new List<string>();
            SpecRefineIds = new List<string>();
            // A set, so membership tests are by value and an id added twice is stored once.
            specIds = new HashSet<string>();
            specSiblings = new Dictionary<string, string[]>();
            // A single zero-length array; since it has no elements, sharing it between callers
            // cannot carry changes from one to another.
            noIds = new string[0];

            // --- Fortins de comunidade ----------------------------------------

            Forts = new List<FortDef>();

            // --- Desafios do mar ----------------------------------------------

            Challenges = new List<ChallengeDef>();

            // --- Realizações --------------------------------------------------

            Achs = new List<AchDef>();
            // Achievement lists start empty.
            AchMarks = new List<AchMark>();

            // --- Desafios combinados ------------------------------------------

            Agenda = new List<AgendaDef>();

            // --- Títulos narrativos -------------------------------------------

            Titles = new Dictionary<string, string>();

            // Adding an id that is already present leaves the set unchanged.
            Systems = new HashSet<string>();

            // --- Artefatos ----------------------------------------------------

            Artifacts = new List<ArtDef>();

            // --- Runas --------------------------------------------------------

            RuneKinds = new[] { "rune", "soul", "relic" };
            // Rows follow RuneKinds (rune, soul, relic). Each row has an empty string at index 0
            // and names for 1 to 4, so RuneNames[1][3] is Alma Voraz.
            RuneNames = new[]
            {
                new[] { "", "Runa Gasta", "Runa Entalhada", "Runa Luminosa", "Runa Ancestral" },
                new[] { "", "Alma Errante", "Alma Inquieta", "Alma Voraz", "Alma Primordial" },
                new[] { "", "Relíquia Rachada", "Relíquia Antiga", "Relíquia Sagrada", "Relíquia Primordial" },
            };

            // Starts empty.
            TreasureZones = new List<string>();

            // --- Desbloqueio de habilidades e passivas ------------------------

            SkillUnlockOpt = new[] { new[] { 1, 8, 20 }, new[] { 3, 12, 25, 40 }, new[] { 6, HonorPerKill }, new[] { PassChest, 30 } };

            // Three values in ascending order. SkillUnlockOpt just above has four rows of 3, 4, 2
            // and 2 values.
            PassiveUnlock = new[] { 5, 18, 35 };

            // tags canônicas
            TagIds = new[] { "magia", "fisico", "controle", "cura", "mobilidade", "defesa", "area", "alvo-unico" };

            // Parallel to TagIds, eight entries each, so index i gives the display name for tag i,
            // e.g. alvo-unico becomes Alvo único.
            TagNames = new[] { "Magia", "Físico", "Controle", "Cura", "Mobilidade", "Defesa", "Área", "Alvo único" };
            // modelos de passiva
            PassiveModelIds = new[] { "fixa", "golpe", "habilidade", "vida", "abate", "controle", "especial" };
            // Starts empty; PassiveModelIds above lists seven model ids.
            Passives = new Dictionary<string, PassiveDef>();

            // --- Guarda-roupa (alterar visual sem alterar atributos) ----------

            SkinList = new List<SkinDef>();

            // --- Fazenda e criação --------------------------------------------

            FarmBuilds = new Dictionary<string, FarmBuildDef>();
            // The first three entries equal IslandProd in the same order.
            FarmBuildOrder = new[] { "horta", "herbario", "cercado", "cozinha", "alquimia" };

            // posições dos lotes de construção
            LotX = new[] { -9f, 9f, -9f, 9f, -27f, 27f, -27f, 27f, -9f, 9f, -27f, 27f, -30f, -18f, -6f, 6f, 18f, LakeX, 10f, 22f, 34f, -38f, -22f };
            // LotX and LotZ are paired by index, with 23 entries each: lot i stands at (LotX[i],
            // LotZ[i]), e.g. lot 0 at (-9, -12) and lot 8 at (-9, 24). Lots 12 to 17 share Z 38
            // and lots 18 to 21 share Z -30. Adding a lot means appending to both arrays at the
            // same position.
            LotZ = new[] { -12f, -12f, 6f, 6f, -12f, -12f, 6f, 6f, 24f, 24f, 24f, 24f, 38f, 38f, 38f, 38f, 38f, 38f, -30f, -30f, -30f, -30f, -34f };
            FarmKeepOut = new[] { 0f, -44f, 0f, -56f, 9f, FarmBuilderZ };

            // recompensas do passe, em ordem
            PassRewards = new[]
            {
                new PassReward(){ Id="silver", N=300 }, new PassReward(){ Id="potion_t2", N=5 },
                new PassReward(){ Id="seed_wheat", N=8 }, new PassReward(){ Id="essence_t1", N=5 },
                new PassReward(){ Id="dmap_t1", N=1 }, new PassReward(){ Id="silver", N=800 },
                new PassReward(){ Id="mount_feed", N=5 }, new PassReward(){ Id="essence_t2", N=5 },
                new PassReward(){ Id="focus", N=2000 }, new PassReward(){ Id="dmap_t2", N=1 },
                new PassReward(){ Id="bag_t2", N=1, Q=1 }, new PassReward(){ Id="silver", N=2000 },
                new PassReward(){ Id="essence_t3", N=5 }, new PassReward(){ Id="potion_t3", N=8 },
                new PassReward(){ Id="dmap_t3", N=1 }, new PassReward(){ Id="premium_3", N=1 },
                new PassReward(){ Id="bloodstone", N=PassChest }, new PassReward(){ Id="essence_t4", N=5 },
                new PassReward(){ Id="dmap_t4", N=1 }, new PassReward(){ Id="mount_horse", N=1 },
            };
            // Starts empty, separate from SkinList above.
            Skins = new Dictionary<string, SkinDef>();

            // --- Dungeons instanciadas ----------------------------------------

            var tpls = new DungeonTpl[]
            {
                new DungeonTpl {
                    // MobNames, MobModels and MobScale are parallel four-entry arrays, the same
                    // count as DgRole. The fourth entry has the largest scale in every template
                    // (1.9, 2, 2.1). Only this template sets BossThrow; the other two leave it at
                    // its default.
                    Id="minas", Name="Minas de Durgrim", Theme="dwarf", Biome="dg_dwarf",
                    Desc="Galerias anãs tomadas pela febre do ouro.",
                    MobNames=new[]{"Mineiro Enlouquecido","Atirador das Profundezas","Capataz de Durgrim","Rei Thorgrim, o Insano"},
                    MobModels=new[]{"dg_dwarf_miner","dg_dwarf_soldier","dg_dwarf_worker","dg_dwarf_king"},
                    MobScale=new float[]{1.05f,1.05f,1.4f,1.9f},
                    BossThrow="axe" },
                new DungeonTpl {
                    Id="catacumbas", Name="Catacumbas dos Esquecidos", Theme="polygon", Biome="dg_polygon",
                    Desc="Criptas antigas onde os mortos não descansam.",
                    MobNames=new[]{"Soldado Esquelético","Espectro Errante","Cavaleiro Sepulcral","Alma Atormentada"},
                    MobModels=new[]{"dg_skel_soldier","dg_ghost","dg_skel_knight","dg_tormented"},
                    MobScale=new float[]{1f,1f,1.35f,2f} },
                new DungeonTpl {
                    Id="bastiao", Name="Bastião das Brasas", Theme="realms", Biome="dg_realms",
                    Desc="Fortaleza de um culto que serve a um demônio.",
                    MobNames=new[]{"Cultista das Brasas","Arqueiro Descarnado","Cavaleiro Morto-Vivo","Balgor, Senhor das Brasas"},
                    MobModels=new[]{"dg_nomad","dg_skel_archer","dg_undead_knight","dg_demon"},
                    MobScale=new float[]{1f,1f,1.35f,2.1f} },
            };
            // Arrays are reference types, so DungeonTpls and the local tpls refer to the same
            // array and the same three templates.
            DungeonTpls = tpls;
            // Four role keys, matching the four entries of each template's mob arrays.
            DgRole = new[] { "a", "b", "e", "boss" };
            // Starts empty. Each value is a set of ints, so an int added twice to one set is kept
            // once.
            cellCache = new Dictionary<string, HashSet<int>>();

            // --- Chefes de evento ---------------------------------------------

            EvBosses = new List<EvBossDef>();

            // --- Caravanas e invasões -----------------------------------------

            Caravans = new List<CaravanDef>();
            // EvBossRota below has seven rows, the first naming two zones. Every zone it names
            // (costa, bosque, ermo, charco) has a point in EvBossSpots, where costa and bosque
            // share (-50, 100).
            Invasions = new List<InvasionSpot>();

            // rotação das zonas dos chefes de evento
            EvBossRota = new[]
            {
                new[]{"costa","bosque"}, new[]{"ermo"}, new[]{"charco"},
                new[]{"ermo"}, new[]{"charco"},
                new[]{"ermo"}, new[]{"charco"},
            };

            // pontos dos chefes de evento por zona
            EvBossSpots = new Dictionary<string, float[]>
            {
                { "charco", new float[]{0,100} }, { "ermo", new float[]{0,LakeR} },
                { "costa", new float[]{-50,100} }, { "bosque", new float[]{-50,100} },
            };

            // --- Expedições ---------------------------------------------------

            Expeditions = new List<ExpDef>();
        }
    }
}
