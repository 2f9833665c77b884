/*
 * Defines the game's static content: zones with their portals, mob camps, sites, resource nodes
 * and chests; farm crops and animals; welcome quests; vendor prices; territories with tiered tower
 * guards and season titles; the buildings and mount breeding on the personal island; and the
 * league heralds in the two capitals. Each Build method fills shared tables such as Zones, Mobs,
 * Items, FarmBuilds, Breeds, Crops, VendorPrices and Titles. Later builders read or rewrite what
 * earlier ones stored. BuildIlha renames quest and portal text from BuildQuests and BuildZones,
 * BuildGuildas derives tier 5-6 guards from the tier 4 ones it made first, and BuildLiga needs the
 * city NPC layout. The public lookups (SellPrice, Terr, Breed, FarmSize, FarmUpCost, FarmSpent,
 * IslandRecipe) read those tables at play time.
 */
using System.Collections.Generic;

namespace Tides
{
    public static partial class GameData
    {
        private static void BuildZones()
        {
            // ----------------------------------------------------------------
            // as CIDADES (layout compartilhado)
            // ----------------------------------------------------------------
            ZoneDef elarion = Z(new ZoneDef
            {
                Id = "elarion", Name = "Elarion, Cidade das Folhas", Kind = "city", Scene = "Elarion", Faction = 2, Safe = true, Biome = "elven",
                Desc = "Capital da Aliança de Sylvaris. Zona segura."
            });
            // The two capitals differ only in Faction (2 and 1), Scene and Biome, and both are
            // handed to CityLayout.Apply together, so they share one layout.
            ZoneDef porto = Z(new ZoneDef
            {
                Id = "porto", Name = "Porto Tormenta", Kind = "city", Scene = "PortoTormenta", Faction = 1, Safe = true, Biome = "pirate",
                Desc = "Capital da Irmandade da Maré Negra. Zona segura."
            });
            // Runs after both cities exist because it receives both ZoneDef objects at once.
            CityLayout.Apply(elarion, porto);

            // ----------------------------------------------------------------
            // mapas gerados: ZONAS ABERTAS
            // ----------------------------------------------------------------
            ZoneDef bosque = Z(new ZoneDef
            {
                Id = "bosque", Name = "Bosque de Sylva", Kind = "open", Tier = 1, Faction = 2, Safe = true, Biome = "forest", Seed = 11,
                SpawnX = 0f, SpawnZ = -250f,
                Desc = "Zona inicial élfica (T1-T2). Sem PvP."
            });
            // Costa mirrors Bosque in tier, spawn point and safety and differs in Faction and
            // Biome. The loop below gives both the same map with faction-specific swaps.
            ZoneDef costa = Z(new ZoneDef
            {
                Id = "costa", Name = "Costa dos Náufragos", Kind = "open", Tier = 1, Faction = 1, Safe = true, Biome = "beach", Seed = 23,
                SpawnX = 0f, SpawnZ = -250f,
                Desc = "Zona inicial pirata (T1-T2). Sem PvP."
            });
            // One body fills both starter zones, so a camp, node or chest added here appears in
            // both maps at the same coordinates unless it sits behind the elf flag.
            foreach (ZoneDef start in new ZoneDef[] { bosque, costa })
            {
                // Compares by reference, so the flag is true only for the exact bosque object
                // returned by Z, not for any zone that merely shares its Id.
                bool elf = ReferenceEquals(start, bosque);
                // The home portal leads back to the zone's own capital and passes 0 explicitly as
                // the last argument. The Charco portals to the starter zones pass 1 and 2,
                // matching the Faction of costa and bosque.
                Portal(start, "p_city", elf ? "elarion" : "porto", "Voltar para " + (elf ? "Elarion" : "Porto Tormenta"), 0f, -270f, 0);
                Portal(start, "p_charco", "charco", "Charco Disputado (T3 • PvP)", 0f, 270f);
                Portal(start, "p_cripta", "cripta", "Cripta Submersa (masmorra solo T2-T3)", 250f, 0f);
                // Camps take the mob Id, x, z, two further numbers, a count and a final value.
                // Open zones use 45f for that final value (LakeX appears once), while dungeon
                // camps use 9999f.
                Camp(start, "chicken_wild", -60f, -200f, 18f, 5, LakeX);
                Camp(start, elf ? "deer" : "crab", 70f, -190f, 22f, 6, 35f);
                Camp(start, "boar", -150f, -120f, LakeR, 6, 45f);
                Camp(start, "boar", 140f, -110f, LakeR, 6, 45f);
                Camp(start, "wolf", -90f, -20f, 22f, 6, 45f);
                Camp(start, "wolf", 110f, 10f, 22f, 6, 45f);
                Camp(start, "goblin", 0f, -80f, LakeR, 7, 45f);
                Camp(start, "goblin", -200f, 40f, LakeR, 6, 45f);
                Camp(start, "wolf", -120f, 60f, 14f, 5, 45f);
                // Sites take a kind, a tier, x, z and a final number. The tier 1 site sits in the
                // front half of the map and the tier 2 site near the back (z 220).
                Site(start, "goblin", 1, 190f, 110f, 200f);
                // fundo: ursos, monstro da facção e goblins
                Camp(start, "bear", -180f, 170f, 22f, 5, 45f);
                // Deeper camps swap by faction: the elven zone gets spider then skeleton, the
                // pirate zone skeleton then renegade.
                Camp(start, elf ? "spider" : "skeleton", 60f, 160f, 24f, 7, 45f);
                Camp(start, elf ? "skeleton" : "renegade", -40f, 220f, 22f, 6, 45f);
                Site(start, "goblin", 2, 110f, 220f, 160f);

                // Node batches take resource, tier, x, z, a spread value and a count. Tier 1
                // batches sit toward the spawn side (negative z) and tier 2 ones toward the far
                // side.
                Nodes(start, "wood", 1, -120f, -210f, 35f, 12);
                Nodes(start, "ore", 1, 160f, -200f, LakeX, 10);
                Nodes(start, "fiber", 1, LakeX, -140f, LakeX, 10);
                Nodes(start, "wood", 1, 210f, -30f, LakeX, 8);
                Nodes(start, "ore", 1, -230f, -60f, LakeX, 8);
                Nodes(start, "fiber", 1, -30f, 60f, 28f, 8);
                Nodes(start, "wood", 2, -230f, 150f, 32f, 10);
                Nodes(start, "ore", 2, 230f, 180f, LakeX, 10);
                Nodes(start, "fiber", 2, 0f, 130f, 28f, 10);
                // Chest tier follows the same split: the two tier 1 chests lie on the spawn side,
                // the tier 2 ones further in.
                Chest(start, -200f, -150f, 1);
                Chest(start, 220f, -80f, 1);
                Chest(start, -60f, 110f, 2);
                Chest(start, 240f, 240f, 2);
                // Only the gatherables differ by faction. The elven zone gets four batches
                // (berries and mushrooms) and the pirate zone three cane batches, so the pirate
                // zone has one batch fewer.
                if (elf)
                {
                    Nodes(start, "berry", 1, -40f, -170f, 26f, 8);
                    Nodes(start, "berry", 1, 150f, 60f, 24f, 6);
                    Nodes(start, "mushroom", 1, 90f, -150f, 24f, 8);
                    Nodes(start, "mushroom", 1, -160f, 110f, 24f, 6);
                }
                else
                {
                    Nodes(start, "cane", 1, -40f, -170f, 26f, 8);
                    Nodes(start, "cane", 1, 150f, 60f, 24f, 6);
                    Nodes(start, "cane", 1, -160f, 110f, 24f, 6);
                }
            }

            // Charco is the first PvP zone. It has two spawn points mirrored across the x axis
            // (-250 and 250), one near each faction's incoming portal.
            ZoneDef charco = Z(new ZoneDef
            {
                Id = "charco", Name = "Charco Disputado", Kind = "open", Tier = 3, Pvp = true, Biome = "swamp", Seed = 37,
                SpawnX = -250f, SpawnZ = 0f, SpawnX2 = 250f, SpawnZ2 = 0f,
                Desc = "Zona disputada T3: PvP entre facções, o inventário cai ao morrer."
            });
            // The portals back to the starter zones carry 1 and 2, matching the Faction of costa
            // and bosque. Each sits next to the spawn point on its side.
            Portal(charco, "p_costa", "costa", "Costa dos Náufragos", -275f, 0f, 1);
            Portal(charco, "p_bosque", "bosque", "Bosque de Sylva", 275f, 0f, 2);
            Portal(charco, "p_ermo", "ermo", "Ermo das Cinzas (T4 • PvP)", 0f, 270f);
            Portal(charco, "p_fort", "fortaleza", "Fortaleza Caída (masmorra em grupo T4)", 0f, -270f);
            // Charco camps come in mirrored pairs (x,z) and (-x,-z) or (x,-z), so neither spawn
            // side gets easier monsters.
            Camp(charco, "troll", -120f, -120f, 24f, 5, 45f);
            Camp(charco, "troll", 120f, 120f, 24f, 5, 45f);
            Camp(charco, "darkelf", 0f, -150f, 24f, 6, 45f);
            Camp(charco, "darkelf", 0f, 150f, 24f, 6, 45f);
            Camp(charco, "orc", -140f, 110f, 24f, 6, 45f);
            Camp(charco, "orc", 140f, -110f, 24f, 6, 45f);
            Camp(charco, "dire_bear", -30f, 40f, 22f, 4, 45f);
            Camp(charco, "dire_bear", 40f, -40f, 22f, 4, 45f);
            // fortins de orc (Tier 3) e o acampamento dos goblins
            Site(charco, "orc", 3, -200f, 200f, 135f);
            // The two orc forts are point-mirrored through the center, and their last values (135
            // and 315) differ by exactly 180.
            Site(charco, "orc", 3, 200f, -200f, 315f);
            Site(charco, "goblin", 3, 0f, 0f, 0f);
            // Most tier 3 batches are paired on opposite sides. The two tier 2 batches at the far
            // edges give lower-tier material inside the tier 3 zone.
            Nodes(charco, "wood", 3, -200f, -200f, 36f, 12);
            Nodes(charco, "ore", 3, 200f, 210f, 36f, 12);
            Nodes(charco, "fiber", 3, 60f, 60f, LakeX, 10);
            Nodes(charco, "wood", 3, 210f, -60f, LakeX, 8);
            Nodes(charco, "ore", 3, -220f, 40f, LakeX, 8);
            Nodes(charco, "fiber", 3, -60f, -70f, LakeX, 10);
            Nodes(charco, "ore", 2, -100f, 230f, 28f, 8);
            Nodes(charco, "wood", 2, 100f, -230f, 28f, 8);
            Chest(charco, -230f, 230f, 3);
            Chest(charco, 230f, -230f, 3);
            Chest(charco, 0f, 60f, 3);
            Chest(charco, 0f, -60f, 3);

            // Ermo has a single portal, so both spawns sit side by side near its southern edge
            // rather than on opposite sides as in Charco.
            ZoneDef ermo = Z(new ZoneDef
            {
                Id = "ermo", Name = "Ermo das Cinzas", Kind = "open", Tier = 4, Pvp = true, Biome = "ash", Seed = 53,
                SpawnX = -40f, SpawnZ = -255f, SpawnX2 = 40f, SpawnZ2 = -255f,
                Desc = "Zona disputada T4 com chefe mundial. PvP total."
            });
            Portal(ermo, "p_charco", "charco", "Charco Disputado", 0f, -280f);
            Camp(ermo, "golem", -150f, -120f, 24f, 5, 45f);
            Camp(ermo, "golem", 150f, -120f, 24f, 5, 45f);
            Camp(ermo, "demon", -120f, 40f, 24f, 6, 45f);
            Camp(ermo, "demon", 120f, 40f, 24f, 6, 45f);
            Camp(ermo, "spirit", 0f, -40f, 26f, 6, 45f);
            Camp(ermo, "drake_bear", -200f, 160f, 24f, 4, 45f);
            Camp(ermo, "drake_bear", 200f, 160f, 24f, 4, 45f);
            // fortins orcs de Tier 4
            Site(ermo, "orcfort", 4, -80f, 160f, 160f);
            // Both tier 4 sites use the "orcfort" kind, while Charco's forts use "orc" at tier 3.
            Site(ermo, "orcfort", 4, 100f, 215f, 200f);
            Nodes(ermo, "ore", 4, -220f, -200f, 36f, 12);
            Nodes(ermo, "wood", 4, 220f, -200f, 36f, 12);
            Nodes(ermo, "fiber", 4, 0f, 90f, LakeX, 10);
            Nodes(ermo, "ore", 4, 230f, 60f, LakeX, 8);
            Nodes(ermo, "wood", 4, -230f, 60f, LakeX, 8);
            Nodes(ermo, "fiber", 4, -90f, -180f, 28f, 8);
            Chest(ermo, -240f, 240f, 4);
            Chest(ermo, 240f, 240f, 4);
            Chest(ermo, 0f, 250f, 4);
            Chest(ermo, 0f, -120f, 4);

            // ----------------------------------------------------------------
            // mapas gerados: MASMORRAS
            // ----------------------------------------------------------------
            ZoneDef cripta = Z(new ZoneDef
            {
                Id = "cripta", Name = "Cripta Submersa", Kind = "dungeon", Tier = 2, Instance = "solo", Biome = "crypt", Seed = 71,
                Size = 240f, SpawnX = 0f, SpawnZ = -100f,
                Desc = "Masmorra solo (T2-T3): 4 salas e um chefe com baú."
            });
            // Dungeon exits point to "@home" instead of a fixed zone, and they sit just behind the
            // spawn point (z -112 against spawn z -100).
            Portal(cripta, "p_exit", "@home", "Sair da masmorra", 0f, -112f);
            // The integer spread 12 converts to float. The 9999f final value is used in both
            // dungeons and nowhere in the open zones.
            Camp(cripta, "skeleton", 0f, -60f, 12, 5, 9999f);
            Camp(cripta, "spider", -50f, -10f, 12, 5, 9999f);
            Camp(cripta, "skeleton", 50f, -10f, 12, 6, 9999f);
            // Single-mob camps with a small spread mark the bosses. The captain sits mid-dungeon
            // and the witch at the far end (z 95), after the rooms.
            Camp(cripta, "skeleton_captain", 0f, LakeX, 6f, 1, 9999f);
            Camp(cripta, "darkelf", 0f, 60f, 12, 4, 9999f);
            Camp(cripta, "forest_witch", 0f, 95f, 6f, 1, 9999f);
            Chest(cripta, -50f, -10f, 2);
            Chest(cripta, 50f, -10f, 2);

            // The group dungeon follows the cripta pattern with a larger Size (300 against 240)
            // and a spawn further back.
            ZoneDef fortaleza = Z(new ZoneDef
            {
                Id = "fortaleza", Name = "Fortaleza Caída", Kind = "dungeon", Tier = 4, Instance = "party", Biome = "fortress", Seed = 89,
                Size = 300f, SpawnX = 0f, SpawnZ = -130f,
                Desc = "Masmorra em grupo (até 4, T4): elites, 2 chefes e baús lendários."
            });
            // The exit is again placed 12 units behind the spawn point (-142 against -130).
            Portal(fortaleza, "p_exit", "@home", "Sair da masmorra", 0f, -142f);
            Camp(fortaleza, "orc", 0f, -85f, 14, 6, 9999f);
            Camp(fortaleza, "golem", -65f, -30f, 14, 4, 9999f);
            Camp(fortaleza, "demon", 65f, -30f, 14, 5, 9999f);
            Camp(fortaleza, "orc_warlord", 0f, -20f, 6f, 1, 9999f);
            Camp(fortaleza, "spirit", 0f, 35f, 14, 6, 9999f);
            Camp(fortaleza, "fort_golem", -65f, 60f, 6f, 1, 9999f);
            Camp(fortaleza, "fort_golem", 65f, 60f, 6f, 1, 9999f);
            Camp(fortaleza, "medusa", 0f, 75f, 8f, 1, 9999f);
            Camp(fortaleza, "evil_god", 0f, 120f, 8f, 1, 9999f);
            Chest(fortaleza, -65f, -30f, 4);
            Chest(fortaleza, 65f, -30f, 4);
            Chest(fortaleza, 0f, 35f, 4);

            // ----------------------------------------------------------------
            // mapa gerado: ILHA
            // ----------------------------------------------------------------
            ZoneDef ilha = Z(new ZoneDef
            {
                Id = "ilha", Name = "Fazenda Particular", Kind = "farm", Instance = "solo", Safe = true, Biome = "island", Seed = 97,
                Size = 180f, SpawnX = 0f, SpawnZ = -44f,
                Desc = "Ilha pessoal modular: fale com o Mestre de Obras, escolha a construção e o lugar dela vendo a ilha de cima."
            });
            // The island exit also uses "@home". BuildIlha later changes this zone's Name and
            // Desc.
            Portal(ilha, "p_exit", "@home", "Voltar para a capital", 0f, -56f);
            // um único Mestre de Obras: ele abre o menu de construção
            Npc(ilha, "ilha_obras", "Mestre de Obras", "obras", "skin_fk_blacksmith_male",
                9f, FarmBuilderZ, 240f);

            // ----------------------------------------------------------------
            // mapa gerado: CAMPO DE GUERRA
            // ----------------------------------------------------------------
            ZoneDef fronte = Z(new ZoneDef
            {
                Id = "fronte", Name = "Estreito da Discórdia", Kind = "war", Tier = 4, Pvp = true, Biome = "warfield", Seed = 113,
                Size = 360f, SpawnX = -150f, SpawnZ = 0f, SpawnX2 = 150f, SpawnZ2 = 0f,
                Desc = "Campo da Guerra da Conquista: no horário marcado nasce um titã na Ponte Central; vence a facção que der mais dano nele."
            });
            // The war zone has only retreat portals. Each carries the Faction number of the
            // capital it leads to (porto 1, elarion 2) and sits beside the matching spawn at x
            // -150 or 150.
            Portal(fronte, "p_exit_p", "porto", "Recuar para Porto Tormenta", -165f, 0f, 1);
            Portal(fronte, "p_exit_e", "elarion", "Recuar para Elarion", 165f, 0f, 2);
        }

        // ===================================================================
        //   FAZENDA PARTICULAR
        // ===================================================================
        private static void BuildFarm()
        {
            // Sementes de planta (o Fazendeiro vende)
            AddCrop("seed_carrot", "carrot", "Cenoura", 28800, 60, 120, 1);
            // Crop rows pass seed Id, output Id, display name, a duration, two numbers, and a
            // tier.
            AddCrop("seed_wheat", "wheat", "Trigo", 50400, 60, 120, 2);
            AddCrop("seed_pumpkin", "pumpkin", "Abóbora", 72000, 60, 120, 3);
            AddCrop("seed_herb", "herb", "Erva-Lunar", 57600, 60, 120, 2);
            // Animais: Galinhas e Vacas
            AddCrop("chick", "egg", "Galinha", 72000, 40, 80, 1, true, "carrot", 10);
            AddCrop("calf", "milk", "Vaca", 79200, 40, 80, 2, true, "wheat", 10);
            AddCrop("seed_saffron", "saffron", "Açafrão-Dourado", 79200, 60, 120, 4);
        }

        // ===================================================================
        //   MISSÕES DE BOAS-VINDAS
        // ===================================================================
        private static void BuildQuests()
        {
            // Quests are registered in the order they are meant to be followed. Each row gives
            // title, text, objective type, a filter, target count, a reward number and optionally
            // a reward item and its count.
            AddQuest("Além dos portões", "Atravesse o portal da capital para a zona inicial (o primeiro do círculo de portais).", "zone", "open", 1, 30, "potion_t1", 3);
            AddQuest("Primeiro sangue", "Derrote 3 criaturas. Mouse 1 ataca, teclas 1 a 4 usam as habilidades (mire antes) e C esquiva.", "kill", "", 3, 40, "", 1);
            AddQuest("Espólios", "Passe por cima do saco de loot de uma criatura para pegá-lo.", "loot", "", 1, 30, "", 1);
            AddQuest("Mãos à obra", "Colete 6 recursos: chegue perto de uma árvore, rocha ou planta e segure F.", "gather", "", 6, 40, "wood_t1", 4);
            // The boots rewarded here are the armor the next quest asks to equip, and that quest's
            // food reward feeds the "food" quest after it.
            AddQuest("Do bruto ao refinado", "Volte à capital e refine 2 materiais na Serraria, Fundição, Tear ou Curtume.", "refine", "", 2, 50, "a_leather_boots_t1");
            AddQuest("Vestido para a guerra", "Abra o inventário (Tab) e equipe as botas que você ganhou.", "equip", "armor", 1, 40, "food_pie_t1");
            AddQuest("Barriga cheia", "Coma uma comida (tecla E) para ganhar um buff de 30 minutos.", "food", "", 1, 40, "bag_t1");
            AddQuest("Mais espaço", "Equipe a mochila no inventário para carregar mais peso.", "equip", "bag", 1, 50);
            AddQuest("Caça ao tesouro", "Derrote um elite ou chefe (procure pelo mapa: eles mudam de lugar) e abra o baú que ele deixa, ou ache um baú perdido.", "chest", "", 1, 150, "essence_t1", 2);
            // This description names "Fazenda Particular", which BuildIlha later rewrites to "Ilha
            // Pessoal".
            AddQuest("Mãos na terra", "Compre sementes com o Fazendeiro, vá à Fazenda Particular e plante num canteiro.", "plant", "", 1, 80, "seed_wheat", 4);
            // The target count 10 matches the mastery level named in the text.
            AddQuest("Rumo ao Tier 2", "Chegue à maestria 10 com qualquer arma para desbloquear o Tier 2.", "mastery", "", 10, 300, "mount_mule");
        }

        // ===================================================================
        //   CUSTOS DE COMPRA DO FAZENDEIRO (sementes/animais)
        // ===================================================================
        private static void BuildVendor()
        {
            // Every Id here is read through Items[iid], so all of them must already exist in
            // Items; a missing one makes the indexer throw and stops the loop.
            foreach (string iid in new string[] { "seed_carrot", "seed_wheat", "seed_pumpkin", "seed_herb", "seed_saffron", "chick", "calf", "fish", "potion_t1", "mount_mule" })
            {
                // The base buy price is twice the item's Value. For example, an item of Value 15
                // costs 30.
                VendorPrices[iid] = Items[iid].Value * 2;
            }
            // Must stay after the loop, which has already set the mule to twice its Value; this
            // line replaces that with a fixed 600.
            VendorPrices["mount_mule"] = 600;
        }

        // preço de venda ao vendedor NPC: metade do valor base (empilháveis) ou um quarto
        public static int SellPrice(ItemDef d)
        {
            // Items with zero or negative Value cannot be sold for anything.
            if (d.Value <= 0) return 0;
            // Integer division truncates, so the floor of 1 matters for cheap items. A stackable
            // of Value 7 sells for 3, an unstackable of Value 3 gives 0 and is raised to 1.
            return System.Math.Max(1, d.Stack ? d.Value / 2 : d.Value / 4);
        }

        /// <summary>
        /// Scans all recipes on each call and returns a lazy sequence, so recipes added later, such
        /// as the Stable ones from BuildIlha, appear when it is enumerated.
        /// </summary>
        public static IEnumerable<RecipeDef> RecipesFor(string station)
        {
            return System.Linq.Enumerable.Where(Recipes.Values, delegate(RecipeDef r) { return r.Station == station; });
        }

        public static bool CanUse(ItemDef d, int faction)
        {
            // Faction 0 marks items usable by everyone. Otherwise the item's faction must equal
            // the player's.
            return d.Faction == 0 || d.Faction == faction;
        }

        public static TerrDef Terr(string zone)
        {
            // Returns null for a null zone and for a zone without a territory. Callers must handle
            // both.
            if (zone == null) return null;
            // Linear scan that returns the first match, so if two territories share a zone only
            // the earlier one is found.
            foreach (TerrDef t in Terrs) { if (t.Zone == zone) return t; }
            return null;
        }

        // guardas escalonados por TIER (de 3 a 6)
        public static string TerrGuardId(string role, int tier)
        {
            // Clamps the tier into 3..6 before building the Id, so tier 1 or 2 yields the "_t3"
            // guard and tier 8 the "_t6" one.
            return TowerFlagPrefix + role + "_t" + System.Math.Max(3, System.Math.Min(6, tier)).ToString();
        }

        // ------------------------------------------------------------------
        //  TORRES: territórios por zona, guardas por tier e títulos da temporada
        // ------------------------------------------------------------------
        [GameBuild(Order = 70)]
        private static void BuildGuildas()
        {
            // territórios de Tier 4 nas zonas PvP
            Terrs.Clear();
            // Both tables are cleared first, so running this builder again rebuilds the
            // territories instead of adding duplicates.
            TerrPlan.Clear();
            // The tier 4 territories use the same flag and pass 0 plus a last value. The tier 5-6
            // calls below pass two coordinates and a display name for zones not declared in
            // BuildZones.
            AddTerritory("ermo", TowerFlagPrefix + "t4", 4, 0, 25);
            AddTerritory("charco", TowerFlagPrefix + "t4", 4, 0, 95);

            // Torres de Tiers 5-6
            AddTerritory("ruinas", TowerFlagPrefix + "t5", 5, -120, -50, "Terras Altas das Ruínas");
            AddTerritory("carcomida", TowerFlagPrefix + "t5", 5, -120, -50, "Floresta Carcomida");
            AddTerritory("geleira", TowerFlagPrefix + "t6", 6, 80, -150, "Geleira Partida");
            AddTerritory("ossos", TowerFlagPrefix + "t6", 6, -20, -50, "Estepe dos Ossos");
            AddTerritory("putrido", TowerFlagPrefix + "t6", 6, -20, -50, "Pântano Pútrido");
            // Tier 3 and 4 guards are cloned from the orc grunt and archer of the same tier. If
            // either source mob is missing, that tier is skipped without error.
            for (int tier = 3; tier <= 4; tier++)
            {
                MobDef gr, ar;
                // Both lookups must succeed before gr and ar are used, because the short-circuit
                // leaves ar unassigned when the grunt is missing.
                if (!(Mobs.TryGetValue("orc_grunt_t" + tier.ToString(), out gr)
                    && Mobs.TryGetValue("orc_archer_t" + tier.ToString(), out ar)))
                { continue; }
                // Guards and captains are both cloned from the grunt, and the archer from the
                // archer. Each clone is stored under its tiered Id from TerrGuardId.
                MobDef tg = gr.CopyAs(TerrGuardId("guard", tier), "Guarda da Torre");
                Mobs[tg.Id] = tg;
                MobDef ta = ar.CopyAs(TerrGuardId("archer", tier), "Arqueiro da Torre");
                Mobs[ta.Id] = ta;
                MobDef tc = gr.CopyAs(TerrGuardId("captain", tier), "Capitão da Torre");
                // The captain scales HP and damage by rules multipliers and truncates to int. For
                // example, with a multiplier of 2.5 a 400 HP grunt gives a 1000 HP captain.
                tc.Hp = (int)(tc.Hp * Rules.TerrCaptainHp);
                tc.Dmg = (int)(tc.Dmg * Rules.TerrCaptainDmg);
                tc.Scale = 1.3f;
                tc.ChargeCd = 12f;
                tc.Xp *= 3;
                tc.SilverMin *= 3;
                tc.SilverMax *= 3;
                tc.Model = tier >= 4 ? "orc_king" : "orc_hero";
                Mobs[tc.Id] = tc;
            }
            // Tiers 5-6: copiam os guardas do Tier 4, com HP e dano escalados
            // pelo multiplicador do tier e modelos próprios
            for (int tier = 5; tier <= 6; tier++)
            {
                // Derived from the tier 4 guards made in the loop above. That loop must run first,
                // or every lookup here fails and no tier 5-6 guard is made.
                foreach (string rv in new string[] { "guard", "archer", "captain" })
                {
                    MobDef prev;
                    // If a role is missing at tier 4, only that role is skipped at tiers 5 and 6.
                    if (!Mobs.TryGetValue(TerrGuardId(rv, 4), out prev)) { continue; }
                    // The scale is the ratio of tier multipliers, so stats grow relative to tier
                    // 4. With multipliers 2 for tier 4 and 3 for tier 5, k is 1.5 and 1000 HP
                    // becomes 1500.
                    float k = Rules.TierMult[tier] / Rules.TierMult[4];
                    MobDef mg = prev.CopyAs(TerrGuardId(rv, tier), prev.Name);
                    // Only HP and damage are rescaled here, and the int cast truncates any
                    // fraction.
                    mg.Hp = (int)(prev.Hp * k);
                    mg.Dmg = (int)(prev.Dmg * k);
                    // Keeps the tier 4 model as Fallback because the new Model below is set to a
                    // different name.
                    mg.Fallback = prev.Model;   // modelo do Tier 4 como reserva
                    // Tier 5 models use the "sepulchral_" prefix and tier 6 "morgath_". Archer
                    // maps to crossbow, captain to lord and guard to knight, for example
                    // "morgath_lord".
                    mg.Model = (tier == 5 ? "sepulchral_" : "morgath_")
                        + (rv == "archer" ? "crossbow" : (rv == "captain" ? "lord" : "knight"));
                    Mobs[mg.Id] = mg;
                }
            }
            // títulos da temporada
            Titles["season_champ"] = "Campeão da Temporada";
            // Titles are keyed by Id, so reassigning an existing key replaces its text rather than
            // adding a second entry.
            Titles["board_honor"] = "Honrado da Temporada";
            Titles["board_hunter"] = "Caçador da Temporada";
            Titles["board_gather"] = "Coletor da Temporada";
            Titles["board_fish"] = "Pescador da Temporada";
            Titles["board_craft"] = "Artesão da Temporada";
            Titles["board_dungeon"] = "Desbravador da Temporada";
            // Marks the territory system as enabled once territories, guards and titles are in
            // place.
            Systems.Add("territorio");

            // as torres de Tier 5-6 dependem do sistema correspondente
            foreach (KeyValuePair<string, string> need in new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>(TowerFlagPrefix + "t5", "territorio_t5"),
                new KeyValuePair<string, string>(TowerFlagPrefix + "t6", "territorio_t6")
            })
            {
                // AgendaOf may return null when no agenda exists for the flag; then the
                // requirement is not set.
                AgendaDef w = AgendaOf(need.Key);
                // Makes the tier 5 and 6 tower agendas require the matching territory system.
                if (w != null) { w.Needs = need.Value; }
            }
        }

        public static BreedDef Breed(string seed)
        {
            BreedDef br;
            // A null seed is rejected before the dictionary lookup, which would otherwise throw on
            // a null key.
            if (seed == null || !Breeds.TryGetValue(seed, out br)) return null;
            return br;
        }

        public static float FarmSize(string kind)
        {
            FarmBuildDef fb;
            // Unknown kinds, and a null kind, get 14, the same size BuildIlha gives production
            // buildings.
            if (kind == null || !FarmBuilds.TryGetValue(kind, out fb)) return 14f;
            return fb.Size;
        }

        // troca o sufixo "_tN" do material pelo tier pedido
        private static string MatAtTier(string id, int tier)
        {
            // Ordinal search for the last "_t", so only the final tier suffix is replaced:
            // "plank_t1" at tier 3 becomes "plank_t3".
            int cut = id.LastIndexOf("_t", System.StringComparison.Ordinal);
            // Ids without "_t" are returned unchanged at any tier.
            if (cut < 0) return id;
            // Everything after the cut is dropped, so a two-digit suffix such as "_t10" is
            // replaced whole.
            return id.Substring(0, cut) + "_t" + tier.ToString();
        }

        // custo para subir um prédio da ilha ao nível toLv
        public static List<Ingredient> FarmUpCost(FarmBuildDef b, int toLv, out int silver)
        {
            // Returns the material list and reports the silver through the out parameter, which is
            // always assigned, even on early return.
            List<Ingredient> cost = new List<Ingredient>();
            silver = 0;
            // Level 1 has no upgrade cost, and levels above MaxLv are refused, so these cases
            // return an empty list with 0 silver.
            if (b == null || toLv < 2 || toLv > b.MaxLv) return cost;
            // The house uses its own per-level tables and always asks for planks and bars of the
            // target level, for example plank_t3 and bar_t3 for level 3.
            if (b.Cat == HouseId)
            {
                silver = Rules.HouseUpSilver[toLv];
                cost.Add(new Ingredient("plank_t" + toLv.ToString(), Rules.HouseUpPlank[toLv]));
                cost.Add(new Ingredient("bar_t" + toLv.ToString(), Rules.HouseUpBar[toLv]));
                return cost;
            }
            // The level is capped at the table's last index, so levels beyond the table reuse the
            // last price instead of reading out of range.
            silver = Rules.ShopUpSilver[System.Math.Min(toLv, Rules.ShopUpSilver.Length - 1)];
            // Workshops pay with their build materials re-tiered to the target level. A Sawmill
            // (plank_t1, bar_t1) going to level 4 costs plank_t4 and bar_t4.
            if (b.In.Count > 0) { cost.Add(new Ingredient(MatAtTier(b.In[0].Id, toLv), Rules.ShopUpMat1)); }
            if (b.In.Count > 1) { cost.Add(new Ingredient(MatAtTier(b.In[1].Id, toLv), Rules.ShopUpMat2)); }
            return cost;
        }

        // materiais gastos no prédio até o nível lv (construção + melhorias)
        public static List<Ingredient> FarmSpent(FarmBuildDef b, int lv)
        {
            // Totals the materials from the build cost plus every upgrade up to lv. Silver is left
            // out, since the upgrade silver is read and discarded.
            List<Ingredient> spent = new List<Ingredient>();
            // Adds to an existing entry with the same Id, so materials shared by build and
            // upgrades appear once. Each entry is a fresh Ingredient, so the building's own In
            // list is never changed.
            void Sum(string id, int n)
            {
                Ingredient have = spent.Find(delegate (Ingredient x) { return x.Id == id; });
                if (have != null) { have.N += n; return; }
                spent.Add(new Ingredient(id, n));
            }
            if (b == null) return spent;
            // Counts the build cost first. It is included even for lv 0 or 1.
            foreach (Ingredient ing in b.In) { Sum(ing.Id, ing.N); }
            // Upgrades run from level 2 to the smaller of lv and MaxLv. A Sawmill at level 3 adds
            // plank and bar at tiers 2 and 3 to its tier 1 build cost.
            for (int up = 2; up <= System.Math.Min(lv, b.MaxLv); up++)
            {
                int upSilver;
                foreach (Ingredient ing in FarmUpCost(b, up, out upSilver)) { Sum(ing.Id, ing.N); }
            }
            return spent;
        }

        public static int ShopMaxTier(int lv)
        {
            // A workshop's level is the highest tier it can process. Negative levels give 0.
            return System.Math.Max(0, lv);
        }

        // receita da ilha: igual à original, mas sem custo em prata
        public static RecipeDef IslandRecipe(RecipeDef r)
        {
            // Recipes without silver cost, and null, are returned as they are, with no copy.
            if (r == null || r.Silver <= 0) return r;
            // The cache is shared and may be filled from several callers at once, so lookup and
            // insert happen under the lock. BuildIlha clears it under the same lock.
            lock (islandRecipes)
            {
                RecipeDef copy;
                // Keyed by the recipe object, so each original gets one silver-free copy, reused
                // on later calls.
                if (islandRecipes.TryGetValue(r, out copy)) return copy;
                // Copies the fields shown with Silver forced to 0. The copy gets its own In list,
                // filled with the original's entries.
                copy = new RecipeDef { Id = r.Id, Station = r.Station, Out = r.Out, Count = r.Count, Silver = 0, Faction = r.Faction };
                copy.In.AddRange(r.In);
                islandRecipes[r] = copy;
                return copy;
            }
        }

        // ------------------------------------------------------------------
        //  ILHA PERSONALIZÁVEL: oficinas, Casa, cercados e criação de montarias
        // ------------------------------------------------------------------
        [GameBuild(Order = 70)]
        private static void BuildIlha()
        {
            // Creates a workshop only if its Id is new, with the given silver and two materials.
            // An existing building keeps its stored Silver and In but has every other field below
            // overwritten.
            void Shop(string id, string name, string desc, string station, int maxLv, int silver, string m1, int n1, string m2, int n2)
            {
                FarmBuildDef b;
                if (!FarmBuilds.TryGetValue(id, out b))
                {
                    b = new FarmBuildDef { Id = id, Silver = silver };
                    b.In.Add(new Ingredient(m1, n1));
                    b.In.Add(new Ingredient(m2, n2));
                    FarmBuilds[id] = b;
                }
                // These fields are reapplied on every call, replacing the "prod" defaults set just
                // before.
                b.Name = name;
                b.Desc = desc;
                b.Station = station;
                b.Cat = "oficina";
                b.Size = 10f;
                b.MaxLv = maxLv;
                // Plots set to 0 stops workshops from offering planting beds.
                b.Plots = 0;       // oficinas não plantam
            }
            // filhote (semente do cercado) → adulto → montaria
            void B(string seed, string seedName, string adult, string adultName, string cropName, int tier, int hours, string feed, int feedN,
                float baby, float babyFocus, int value, int adultValue, int faction, string art, string grown, string from, string[] drops)
            {
                // Builds a breeding chain: a seed item placed in a pen, an adult animal item, a
                // crop that turns one into the other, and a BreedDef linking art and mount.
                ItemDef feedItem;
                // Falls back to the raw Id in the description when the feed item is not
                // registered.
                string feedName = Items.TryGetValue(feed, out feedItem) ? feedItem.Name : feed;
                Add(new ItemDef
                {
                    Id = seed, Name = seedName, Kind = "seed", Tier = tier, Faction = faction, Value = value, Weight = 2f,
                    Desc = "Coloque num Cercado da ilha. Cresce em " + hours.ToString() + " h (metade com Premium); ao recolher come "
                        + feedN.ToString() + " " + feedName + " e vira " + adultName
                        + ", que a Selaria ou o Estábulo transformam em montaria. " + from
                });
                Add(new ItemDef
                {
                    Id = adult, Name = adultName, Kind = "mat", Tier = tier, Faction = faction, Stack = false, Value = adultValue, Weight = 20f,
                    Desc = "Animal criado na ilha. Leve à Selaria da ilha ou ao Estábulo da capital para virar montaria."
                });
                // Hours become seconds: 12 h gives 43200 and 66 h gives 237600. Min and Max of 1
                // yield exactly one adult, and SeedBack 0 returns no seed.
                Crops[seed] = new CropDef
                {
                    Seed = seed, Out = adult, Name = cropName, GrowSec = hours * 3600, Min = 1, Max = 1, Tier = tier,
                    Animal = true, Feed = feed, FeedN = feedN, SeedBack = 0f
                };
                // Only seeds registered here appear in Breeds, so Breed returns null for plain
                // crops and farm animals.
                Breeds[seed] = new BreedDef
                {
                    Seed = seed, Adult = adult, Art = art, Grown = grown, Baby = baby, BabyFocus = babyFocus,
                    Faction = faction, DropMobs = drops
                };
            }
            // Clears the silver-free recipe cache so copies from before the rebuild are not
            // reused.
            lock (islandRecipes)
            {
                islandRecipes.Clear();
            }
            // Cleared before the B calls below re-create every breed, so a rerun does not keep
            // stale entries.
            Breeds.Clear();
            // Resets every existing building to a one-level production building of size 14.
            // Workshops, the house and the pen then override this below.
            new List<FarmBuildDef>(FarmBuilds.Values).ForEach(delegate (FarmBuildDef x) { x.Cat = "prod"; x.Size = 14f; x.MaxLv = 1; });

            // as 4 oficinas de refino
            foreach (System.ValueTuple<string, string, string> sh in new System.ValueTuple<string, string, string>[]
            {
                new System.ValueTuple<string, string, string>("serraria", "Serraria", "tábuas"),
                new System.ValueTuple<string, string, string>("fundicao", "Fundição", "barras"),
                new System.ValueTuple<string, string, string>("tear", "Tear", "tecidos"),
                new System.ValueTuple<string, string, string>("curtume", "Curtume", "couros")
            })
            {
                // The four refining workshops share cost and a max level of 6, and each uses its
                // own Id as its station.
                Shop(sh.Item1, sh.Item2, "Refina " + sh.Item3 + " na ilha. O nível da oficina é o tier máximo do refino.",
                    sh.Item1, 6, 400, "plank_t1", 20, "bar_t1", 10);
            }
            // forja, armaria, cozinha, alquimia e selaria
            Shop("forja", "Forja", "Fabrica, encanta e desmancha armas na ilha. O nível é o tier máximo do item.", "forja", 4, 600, "bar_t1", 20, "plank_t1", 10);
            Shop("armaria", "Armaria", "Fabrica armaduras, capas e mochilas na ilha. O nível é o tier máximo do item.", "armaria", 4, 600, "bar_t1", 20, "plank_t1", 10);
            Shop("cozinha", "Fogão", "Cozinha na própria ilha. O nível é o tier máximo do prato.", "cozinha", 4, 600, "plank_t1", 10, "bar_t1", 12);
            Shop("alquimia", "Bancada de Alquimia", "Alquimia na própria ilha. O nível é o tier máximo da poção.", "alquimia", 4, 600, "plank_t1", 10, "cloth_t1", 12);
            // Uses station "estabulo", so the Saddlery serves the Stable recipes added at the end
            // of this method.
            Shop("selaria", "Selaria", "Transforma o animal adulto do cercado em montaria (as receitas do Estábulo). O nível é o tier máximo da montaria.", "estabulo", 4, 600, "leather_t1", 20, "plank_t1", 10);
            // a Casa: de graça no nível 1, vai até o nível 3
            FarmBuilds[HouseId] = new FarmBuildDef
            {
                Id = HouseId, Name = "Casa", Cat = HouseId,
                Desc = "Baú da casa, Correio e balcão do Mercado Global. De graça no nível 1; os níveis 2 e 3 aumentam o baú.",
                Size = 16f, MaxLv = 3
            };
            // o cercado
            FarmBuildDef fence;
            // The pen is only described if it already exists; it is never created here.
            if (FarmBuilds.TryGetValue("cercado", out fence))
            {
                fence.Desc = "2 vagas para animais: galinha, vaca e filhotes de montaria (burrico, potro...).";
            }
            ZoneDef farm;
            // Renames the island zone if present. Its Id stays "ilha", so portals and lookups
            // still work.
            if (Zones.TryGetValue("ilha", out farm))
            {
                farm.Name = "Ilha Pessoal";
                farm.Desc = "Sua ilha: casa, oficinas, hortas e cercados. Construa com o Mestre de Obras.";
            }

            // textos antigos da fazenda passam a falar da Ilha Pessoal
            foreach (QuestDef qu in Quests)
            {
                // Rewrites the old farm name in any quest text, including the planting quest.
                if (qu.Desc != null) { qu.Desc = qu.Desc.Replace("Fazenda Particular", "Ilha Pessoal"); }
            }
            foreach (ZoneDef zz in Zones.Values)
            {
                foreach (PortalDef po in zz.Portals)
                {
                    // Matches portals by destination Id, so every portal into the island gets the
                    // new label.
                    if (po.To == "ilha") { po.Label = "Ilha Pessoal"; }
                }
            }

            // montarias criadas na ilha: filhote no cercado → adulto → montaria
            B("foal_mule", "Burrico", "grown_mule", "Burro Adulto", "Burro", 1, 12, "carrot", 20,
                0.6f, 1.4f, 75, 300, 0, "baby_mule", "mount_mule",
                "Vendido pelo Fazendeiro; também nasce como cria.", new string[0]);
            // The foal seed Value (250) is half its vendor price (500) set below.
            B("foal_horse", "Potro", "grown_horse", "Cavalo Adulto", "Cavalo", 2, 22, "wheat", 30,
                0.6f, 1.4f, 250, 900, 0, "baby_horse", "mount_horse",
                "Vendido pelo Fazendeiro; também nasce como cria.", new string[0]);
            // filhotes raros: caem dos animais listados
            B("fawn_stag", "Filhote de Cervo Ancestral", "grown_stag", "Cervo Adulto", "Cervo Ancestral", 4, 66, "pumpkin", 40, 0.73f, 1.26f, 2000, 6000, 2, "baby_stag", "mount_stag",
                "Raro: cai dos Cervos, vem do Mestre de Guerra ou nasce como cria. Só Sylvaris.", new string[] { "deer" });
            // Rare cubs are faction-locked (2 for the stag, 1 for the bear) and list the mobs they
            // drop from. The mule and horse pass an empty drop list.
            B("cub_bear", "Filhote de Urso", "grown_bear", "Urso Adulto", "Urso", 4, 66, "meat", 40, 0.73f, 1.26f, 2000, 6000, 1, "baby_bear", "mount_bear",
                "Raro: cai dos Ursos, vem do Mestre de Guerra ou nasce como cria. Só a Maré Negra.", new string[] { "bear", "dire_bear" });

            // Set here rather than in BuildVendor, because these seed items only exist after the B
            // calls above.
            VendorPrices["foal_mule"] = 150;
            VendorPrices["foal_horse"] = 500;
            // receitas do Estábulo: o adulto vira montaria
            R("estabulo", "mount_mule", 1, 250,
                new object[] { "grown_mule", 1, "hide_t1", 10, "plank_t1", 6 });
            // Ingredient arrays alternate Id and count. The warhorse reuses the adult horse, so
            // one grown horse can become either mount.
            R("estabulo", "mount_horse", 1, 900,
                new object[] { "grown_horse", 1, "leather_t2", 12, "cloth_t2", 6 });
            R("estabulo", "mount_warhorse", 1, 3000,
                new object[] { "grown_horse", 1, "leather_t3", 16, "bar_t3", 14, "essence_t3", 3 });
            R("estabulo", "mount_stag", 1, 4000,
                new object[] { "grown_stag", 1, "leather_t4", 20, "cloth_t4", 16, "essence_t4", 6 });
            R("estabulo", "mount_bear", 1, 4000,
                new object[] { "grown_bear", 1, "leather_t4", 20, "bar_t4", 16, "essence_t4", 6 });
        }

        // a Liga de Cristal: títulos e um arauto em cada capital
        [GameBuild(Order = 75)]
        private static void BuildLiga()
        {
            // League titles are added by key, so a rerun replaces their text.
            Titles["league_1"] = "Campeão de Cristal";
            Titles["league_2"] = "Vice de Cristal";
            Titles["league_3"] = "Bronze de Cristal";
            // Loops over both capitals by zone Id. A capital missing from Zones is skipped.
            foreach (string liga in new string[] { "porto", "elarion" })
            {
                ZoneDef cid;
                // Earlier heralds are removed first, so repeated runs keep exactly one herald per
                // city.
                if (!Zones.TryGetValue(liga, out cid)) { continue; }
                // recoloca o NPC da liga num lugar livre da cidade
                cid.ExtraNpcs.RemoveAll(delegate (NpcDef n) { return n.Role == "liga"; });
                // Asks the city plan for a free spot for the "liga" role. Without one the city
                // gets no herald.
                CityPlan.Spot p = CityPlan.Free(liga, "liga");
                if (p == null) { continue; }
                // The herald borrows the model of the city's "guerra" NPC, or a default skin if
                // that NPC is absent.
                NpcDef mod = cid.Npcs.Find(delegate (NpcDef n) { return n.Role == "guerra"; });
                // The Id is the city Id plus "_liga", so it is "porto_liga" or "elarion_liga".
                NpcDef nl = new NpcDef
                {
                    Id = liga + "_liga",
                    Name = "Arauto da Liga de Cristal",
                    Role = "liga",
                    Model = mod != null ? mod.Model : "skin_fk_blacksmith_male",
                    X = p.X,
                    Y = p.Y,
                    Z = p.Z,
                    Yaw = p.Yaw
                };
                // Added to ExtraNpcs rather than Npcs, the list cleared of "liga" entries above.
                cid.ExtraNpcs.Add(nl);
            }
            // Enabled even if no city received a herald.
            Systems.Add("liga");
        }

    }
}
