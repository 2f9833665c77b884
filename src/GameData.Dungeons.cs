/*
 * Pure game rules and content tables with no engine dependency, spread over the partial GameData
 * class. The file checks where a farm building may be placed and where its plots sit, and
 * registers farm buildings and skins. It builds dungeon monsters and zones from templates, and
 * turns each zone's rooms into a cached set of 5 m cells for walk checks. It also looks up event
 * bosses, caravans, invasions and expeditions, and moves points along a polyline path.
 * BuildDungeonMobs and BuildDungeonZones derive mob ids with the same DungeonMob formula, so the
 * camps a zone spawns name the monsters registered for that template and tier.
 */
using System.Collections.Generic;
using System;
using System.Linq;
namespace Tides;
/// <summary>
/// Dados/conteúdo do jogo + regras puras (sem Unity). Como viver, missões, boss,
/// evento do lago, caravana e invasão ficam em tabelas de dados.
/// </summary>
public static partial class GameData
{
    // ================== FAZENDA / ILHAS (casa, horta, cercado, ...) ==================

    /// <summary>Posição (x,z) do terreno de um lote (tabelas LotX/LotZ).</summary>
    public static void FarmLotPos(int lot, out float x, out float z)
    {
        // Reads the LotX/LotZ tables directly with no range check, so a lot index outside them
        // throws from the indexer.
        x = LotX[lot]; z = LotZ[lot];
    }

    /// <summary>Validação de colocação (pura, testável). Erro ou null se PODE colocar aqui.
    /// Regras: (1) dentro da área plana da ilha (raio FarmBuildRadius − size/2 em torno do eixo)
    /// + KeepOut; (2) fora de cada construção ocupada, com folga.</summary>
    public static string FarmPlaceError(IList<string> lots, IList<float> lotX, IList<float> lotZ, int ignore, float x, float z, string kind = null)
    {
        // A null kind is passed straight to FarmSize, whose result sets the square footprint used
        // for every test below.
        float size = FarmSize(kind);
        // The flat area is a capsule: a segment on x = 0 from z = −10 to z = 14, widened by a
        // radius. Clamping z gives the nearest point on that segment. For example, (5, 20) clamps
        // to z = 14, ezz = 6 and squared distance 61, which is then compared with lim².
        float nz = System.Math.Clamp(z, -10f, 14f);                       // ponto mais próximo do eixo
        // The segment lies on x = 0, so the x distance to it is x itself.
        float nx = x, ezz = z - nz;
        float lim = FarmBuildRadius - size / 2f;
        // Squared distances are compared to avoid a square root; the building's half size is taken
        // off the radius so its whole footprint stays on flat ground.
        if (nx * nx + ezz * ezz > lim * lim) return "Fora da área plana da ilha.";
        // Keep-out points get a 3 m margin on top of the new building's half side.
        float halfNew = size / 2f + 3f;
        // FarmKeepOut is a flat x,z list; i + 1 < Length reads only whole pairs, so an odd
        // trailing value is ignored.
        for (int i = 0; i + 1 < FarmKeepOut.Length; i += 2)
            if (System.Math.Abs(x - FarmKeepOut[i]) < halfNew && System.Math.Abs(z - FarmKeepOut[i + 1]) < halfNew)
                return "Perto demais da chegada da ilha.";
        // Runs only up to the shortest of the three lists, so entries past a shorter list are not
        // tested.
        for (int i = 0; i < lots.Count && i < lotX.Count && i < lotZ.Count; i++)
        {
            // Skips the lot given by ignore, so a building being moved is not blocked by its own
            // slot; an empty or null lot entry counts as free.
            if (i == ignore || string.IsNullOrEmpty(lots[i])) continue;
            // Two axis-aligned squares overlap when both axis gaps are under the sum of their half
            // sides. Sizes 10 and 6 give half = 8: gaps of 7 in x and 9 in z do not overlap. The
            // test is strict, so squares that only touch are allowed.
            float half = (size + FarmSize(lots[i])) / 2f;                 // meio lado do retângulo de prédio
            if (System.Math.Abs(x - lotX[i]) < half && System.Math.Abs(z - lotZ[i]) < half)
                return "Em cima de outra construção.";
        }
        // null means the spot passed every check.
        return null;
    }

    /// <summary>Offsets (dx,dz) da plantação k (0..3), relativos ao centro da construção.
    /// Horta/herbário: 4 CANTEIROS (2×2, folga 3.2m do centro). Cercado: 2 VAGAS do gado
    /// (esquerda/direita, folga 3.2m de cada vaca pra não encavalar).</summary>
    public static void FarmPlotOffset(int k, string kind, out float dx, out float dz)
    {
        // A cercado has two slots on the x axis: k == 0 is left, and any other k is the right
        // slot.
        if (kind == "cercado") { dx = k == 0 ? -3.2f : 3.2f; dz = 0; return; }
        // The low bit of k picks the column and k / 2 picks the row: k = 0 → (−3.2, −3.2), 1 →
        // (3.2, −3.2), 2 → (−3.2, 3.2), 3 → (3.2, 3.2). Any k ≥ 4 reuses the +3.2 row.
        dx = k % 2 == 0 ? -3.2f : 3.2f; dz = (k / 2) == 0 ? -3.2f : 3.2f;
    }

    /// <summary>
    /// Registers five farm buildings by id. Writing FarmBuilds[id] means a repeated id replaces the
    /// earlier definition.
    /// </summary>
    static void BuildFarmBuilds()
    {
        // ins is a flat list of alternating item id (string) and count (int). A wrong type fails
        // the casts, and an odd length makes ins[k + 1] run past the end.
        void F(string id, string name, string desc, int plots, int silver, bool animal, bool herb, string station, object[] ins)
        {
            var d = new FarmBuildDef { Id = id, Name = name, Desc = desc, Plots = plots, Silver = silver, Animal = animal, Herb = herb, Station = station };
            for (int k = 0; k < ins.Length; k += 2) d.In.Add(new Ingredient((string)ins[k], (int)ins[k + 1]));
            FarmBuilds[id] = d;
        }
        F("horta", "Horta", "4 canteiros para cenoura, trigo, abóbora e açafrão.", 4, 150, false, false, "", new object[] { "plank_t1", 12, "fiber_t1", 8 });
        F("herbario", "Herbário", "4 canteiros só para ervas de alquimia (Erva-Lunar).", 4, 250, false, true, "", new object[] { "plank_t1", 10, "cloth_t1", 6 });
        F("cercado", "Cercado", "2 vagas para animais de criação (galinha, vaca).", 2, 400, true, false, "", new object[] { "plank_t1", 20, "bar_t1", 6 });
        // Buildings with a station have zero plots, while the plot-bearing ones leave Station
        // empty.
        F("cozinha", "Fogão da Fazenda", "Cozinha na própria ilha.", 0, 600, false, false, "cozinha", new object[] { "plank_t1", 10, "bar_t1", 12 });
        F("alquimia", "Bancada de Alquimia", "Alquimia na própria ilha.", 0, 600, false, false, "alquimia", new object[] { "plank_t1", 10, "cloth_t1", 12 });
    }

    /// <summary>
    /// rank 0, 1 and 2 map to steps 1, 5 and 25, and any other rank falls back to 1. Tier 3 at rank
    /// 2 gives 4 × 3 × 25 = 300.
    /// </summary>
    public static int PassKill(int tier, int rank) { int step = rank == 2 ? 25 : rank == 1 ? 5 : 1; return 4 * tier * step; }

    /// <summary>
    /// Returns null for a null, empty or unregistered id instead of throwing.
    /// </summary>
    public static SkinDef Skin(string id) => !string.IsNullOrEmpty(id) && Skins.TryGetValue(id, out var s) ? s : null;

    /// <summary>Registra uma skin sem duplicar.</summary>
    public static void AddSkin(SkinDef s) { if (s != null && !string.IsNullOrEmpty(s.Id) && !Skins.ContainsKey(s.Id)) Skins[s.Id] = s; }

    /// <summary>
    /// Fills the skin list through AddListedSkin, grouped by display category. The fourth argument
    /// is 0 in every group except Piratas (1) and Élficas (2). Some display names repeat across
    /// entries, but every id is distinct.
    /// </summary>
    static void BuildSkins()
    {
        // "Reino" (fk_*)
        AddListedSkin("fk_bartender", "Taberneiro", "Reino", 0, false);
        AddListedSkin("fk_blacksmith_female", "Ferreira", "Reino", 0, true);
        AddListedSkin("fk_blacksmith_male", "Ferreiro", "Reino", 0, false);
        AddListedSkin("fk_fortuneteller", "Cartomante", "Reino", 0, true);
        AddListedSkin("fk_headsman", "Carrasco", "Reino", 0, false);
        AddListedSkin("fk_hermit", "Eremita", "Reino", 0, false);
        AddListedSkin("fk_jester", "Bobo da Corte", "Reino", 0, false);
        AddListedSkin("fk_king", "Rei", "Reino", 0, false);
        AddListedSkin("fk_mage", "Mago", "Reino", 0, false);
        AddListedSkin("fk_merchant", "Mercador", "Reino", 0, false);
        AddListedSkin("fk_monk", "Monge", "Reino", 0, false);
        AddListedSkin("fk_nun", "Freira", "Reino", 0, true);
        AddListedSkin("fk_priest", "Sacerdote", "Reino", 0, false, hat: true);
        AddListedSkin("fk_prince", "Príncipe", "Reino", 0, false);
        AddListedSkin("fk_princess", "Princesa", "Reino", 0, true);
        AddListedSkin("fk_queen", "Rainha", "Reino", 0, true);
        AddListedSkin("fk_rider", "Mensageiro a Cavalo", "Reino", 0, false);
        AddListedSkin("fk_soldier_female", "Soldado do Reino", "Reino", 0, true, hat: true);
        // Same display name as the line above; only the id tells the two apart.
        AddListedSkin("fk_soldier_male", "Soldado do Reino", "Reino", 0, false, hat: true);

        // Élficas
        AddListedSkin("elf_commoner_female", "Plebeia Élfica", "Élficas", 2, true);
        AddListedSkin("elf_commoner_male", "Plebeu Élfico", "Élficas", 2, false);
        AddListedSkin("elf_king_male", "Rei Élfico", "Élficas", 2, false);
        AddListedSkin("elf_knight_male", "Cavaleiro Élfico", "Élficas", 2, false, hat: true);
        AddListedSkin("elf_priestess_female", "Sacerdotisa Élfica", "Élficas", 2, true);
        AddListedSkin("elf_queen_female", "Rainha Élfica", "Élficas", 2, true);
        AddListedSkin("elf_rogue_female", "Ladina Élfica", "Élficas", 2, true);
        AddListedSkin("elf_scholar_male", "Erudito Élfico", "Élficas", 2, false);
        AddListedSkin("elf_soldier_female", "Soldada Élfica", "Élficas", 2, true);
        AddListedSkin("elf_soldier_male", "Soldado Élfico", "Élficas", 2, false, hat: true);

        // Piratas
        AddListedSkin("pir_english_captain", "Capitão da Marinha", "Piratas", 1, false);
        AddListedSkin("pir_english_govenor", "Governador", "Piratas", 1, false);
        AddListedSkin("pir_english_soldier", "Soldado da Marinha", "Piratas", 1, false);
        AddListedSkin("pir_female_pirate", "Pirata", "Piratas", 1, true);
        AddListedSkin("pir_female_wench", "Taberneira do Porto", "Piratas", 1, true);
        AddListedSkin("pir_gentleman", "Cavalheiro", "Piratas", 1, false);
        AddListedSkin("pir_governors_daughter", "Filha do Governador", "Piratas", 1, true);
        AddListedSkin("pir_pirate_blackbeard", "Barba Negra", "Piratas", 1, false);
        AddListedSkin("pir_pirate_captain", "Capitão Pirata", "Piratas", 1, false);
        AddListedSkin("pir_pirate_deckhand", "Marujo de Convés", "Piratas", 1, false);
        AddListedSkin("pir_pirate_first_mate", "Imediato", "Piratas", 1, false);
        AddListedSkin("pir_pirate_seaman", "Marinheiro", "Piratas", 1, false);
        AddListedSkin("pir_english_govenor_02", "Governador de Gala", "Piratas", 1, false);
        AddListedSkin("pir_gentleman_1", "Cavalheiro de Viagem", "Piratas", 1, false);

        // Rivais
        AddListedSkin("riv_ancientqueen", "Rainha Ancestral", "Rivais", 0, true);
        AddListedSkin("riv_ancientwarrior", "Guerreiro Ancestral", "Rivais", 0, false);
        AddListedSkin("riv_darkelf", "Elfo Sombrio", "Rivais", 0, false);
        AddListedSkin("riv_forestwitch", "Bruxa da Floresta", "Rivais", 0, true);

        // Masmorras/Essentials (dun_/dr_)
        AddListedSkin("dun_hero_knight_female", "Cavaleira Heroica", "Masmorras", 0, true);
        AddListedSkin("dun_hero_knight_male", "Cavaleiro Heroico", "Masmorras", 0, false);
        AddListedSkin("dr_hero_female", "Aventureira", "Masmorras", 0, true);
        AddListedSkin("dr_hero_male", "Aventureiro", "Masmorras", 0, false);
        AddListedSkin("dr_nomad_female", "Nômade do Deserto", "Masmorras", 0, true, hat: true);
        AddListedSkin("dr_nomad_female_02", "Nômade Encapuzada", "Masmorras", 0, true, hat: true);
        AddListedSkin("dr_nomad_male", "Nômade Mascarado", "Masmorras", 0, false);
        AddListedSkin("dr_nomad_male_02", "Nômade Encapuzado", "Masmorras", 0, false, hat: true);
        AddListedSkin("dr_nomad_male_03", "Nômade de Chapéu", "Masmorras", 0, false, hat: true);

        // Fortaleza Sombria (dfo_)
        AddListedSkin("dfo_apothecary", "Boticário", "Fortaleza Sombria", 0, false);
        AddListedSkin("dfo_barbarian", "Bárbaro", "Fortaleza Sombria", 0, false);
        AddListedSkin("dfo_inquisitor", "Inquisidor", "Fortaleza Sombria", 0, false);
        AddListedSkin("dfo_knight", "Cavaleiro", "Fortaleza Sombria", 0, false, hat: true);
        AddListedSkin("dfo_necromancer", "Necromante", "Fortaleza Sombria", 0, false);
        AddListedSkin("dfo_wraith", "Espectro", "Fortaleza Sombria", 0, false);

        // Fantasia Sombria (dfa_)
        AddListedSkin("dfa_darklord_male", "Lorde Sombrio", "Fantasia Sombria", 0, false);
        AddListedSkin("dfa_gravedigger_male", "Coveiro", "Fantasia Sombria", 0, false, hat: true);
        AddListedSkin("dfa_hunter_female", "Caçadora", "Fantasia Sombria", 0, true, hat: true);
        AddListedSkin("dfa_hunter_male", "Caçador", "Fantasia Sombria", 0, false, hat: true);
        AddListedSkin("dfa_plaguedoctor", "Médico da Peste", "Fantasia Sombria", 0, false);
        AddListedSkin("dfa_priest_female", "Sacerdotisa", "Fantasia Sombria", 0, true, hat: true);
        AddListedSkin("dfa_witch_female", "Bruxa", "Fantasia Sombria", 0, true);

        // Fazenda
        AddListedSkin("farm_farmboy", "Garoto da Fazenda", "Fazenda", 0, false);
        AddListedSkin("farm_farmer_female", "Fazendeira", "Fazenda", 0, true);
        AddListedSkin("farm_farmer_male", "Fazendeiro", "Fazenda", 0, false);
        AddListedSkin("farm_farmer_male_old", "Fazendeiro Velho", "Fazenda", 0, false);
        AddListedSkin("farm_farmgirl", "Garota da Fazenda", "Fazenda", 0, true);
        AddListedSkin("farm_scarecrow", "Espantalho", "Fazenda", 0, false);

        // Circo (car_)
        AddListedSkin("car_animatronic", "Animatrônico", "Circo", 0, false);
        AddListedSkin("car_carny", "Feirante", "Circo", 0, false, hat: true);
        AddListedSkin("car_clown_female", "Palhaça", "Circo", 0, true);
        AddListedSkin("car_clown_male", "Palhaço", "Circo", 0, false, hat: true);
        // Shares the name Cartomante with fk_fortuneteller in the Reino group; the ids differ.
        AddListedSkin("car_fortuneteller", "Cartomante", "Circo", 0, true);
        AddListedSkin("car_ringleader", "Mestre de Picadeiro", "Circo", 0, false, hat: true);
        AddListedSkin("car_visitor_female", "Visitante", "Circo", 0, true);
        AddListedSkin("car_visitor_male", "Visitante", "Circo", 0, false, hat: true);

        // Apocalipse (apo_)
        AddListedSkin("apo_cultist_male", "Cultista", "Apocalipse", 0, false, hat: true);
        AddListedSkin("apo_leader_female", "Líder", "Apocalipse", 0, true);
        AddListedSkin("apo_punk_female", "Punk", "Apocalipse", 0, true, hat: true);
        AddListedSkin("apo_punk_male", "Punk", "Apocalipse", 0, false);
        AddListedSkin("apo_punk_male_02", "Punk 2", "Apocalipse", 0, false);
        AddListedSkin("apo_scout_female", "Batedora", "Apocalipse", 0, true, hat: true);
        AddListedSkin("apo_tech_female", "Técnica", "Apocalipse", 0, true);
        AddListedSkin("apo_tech_male", "Técnico", "Apocalipse", 0, false);
        AddListedSkin("apo_villager_male", "Aldeão", "Apocalipse", 0, false);

        // Espaço (sci_)
        AddListedSkin("sci_crew_female", "Tripulante", "Espaço", 0, true, hat: true);
        AddListedSkin("sci_crew_male", "Tripulante", "Espaço", 0, false, hat: true);
        AddListedSkin("sci_crewcaptain_female", "Capitã da Tripulação", "Espaço", 0, true, hat: true);
        AddListedSkin("sci_crewcaptain_male", "Capitão da Tripulação", "Espaço", 0, false, hat: true);
        AddListedSkin("sci_hunter_female", "Caçadora", "Espaço", 0, true);
        AddListedSkin("sci_junker_female", "Sucateira", "Espaço", 0, true);
        AddListedSkin("sci_junker_male", "Sucateiro", "Espaço", 0, false, hat: true);
        AddListedSkin("sci_medic_male", "Médico", "Espaço", 0, false);
        AddListedSkin("sci_psionic", "Psiônico", "Espaço", 0, false);
        AddListedSkin("sci_robotfemale", "Robô", "Espaço", 0, true);
        AddListedSkin("sci_spacesoldier_female", "Soldada Espacial", "Espaço", 0, true);
        AddListedSkin("sci_spacesoldier_helmet_female", "Soldada Espacial de Elmo", "Espaço", 0, true);
        AddListedSkin("sci_spacesoldier_helmet_male", "Soldado Espacial de Elmo", "Espaço", 0, false);
        AddListedSkin("sci_spacesoldier_helmetarmor_female", "Soldada Espacial de Elmo e Armadura", "Espaço", 0, true);
        AddListedSkin("sci_spacesoldier_helmetarmor_male", "Soldado Espacial de Elmo e Armadura", "Espaço", 0, false);
        AddListedSkin("sci_spacesoldier_male", "Soldado Espacial", "Espaço", 0, false);

        // Genéricas gen_*
        AddListedSkin("gen_business_female", "Executiva", "Comuns", 0, true);
        AddListedSkin("gen_business_male", "Executivo", "Comuns", 0, false);
        AddListedSkin("gen_jumpsuit_female", "Macacão", "Comuns", 0, true);
        AddListedSkin("gen_jumpsuit_male", "Macacão", "Comuns", 0, false);
        AddListedSkin("gen_prisoner_female", "Prisioneira", "Comuns", 0, true);
        AddListedSkin("gen_prisoner_male", "Prisioneiro", "Comuns", 0, false);
        AddListedSkin("gen_robot", "Robô", "Comuns", 0, false);
        AddListedSkin("gen_space_male", "Astronauta", "Comuns", 0, false);
        AddListedSkin("gen_street_female", "Roupa de Rua", "Comuns", 0, true);
        AddListedSkin("gen_street_female_02", "Roupa de Rua 2", "Comuns", 0, true);
        AddListedSkin("gen_street_female_03", "Roupa de Rua 3", "Comuns", 0, true);
        AddListedSkin("gen_street_female_04", "Roupa de Rua 4", "Comuns", 0, true);
        AddListedSkin("gen_street_male", "Roupa de Rua", "Comuns", 0, false);
        AddListedSkin("gen_street_male_02", "Roupa de Rua 2", "Comuns", 0, false, hat: true);
        AddListedSkin("gen_street_male_03", "Roupa de Rua 3", "Comuns", 0, false);
        AddListedSkin("gen_street_male_04", "Roupa de Rua 4", "Comuns", 0, false);
    }

    // ================== DUNGEONS (mapa geral — Diablo/WoW) ==================

    public static string DungeonZone(string tpl, int tier, bool improved) => "dg_" + tpl + (improved ? "_m" : "_t") + tier;
    /// <summary>
    /// Mob ids are the template, the DgRole name for the role, and the tier, so role must index
    /// DgRole. Zone ids differ only by _t for common and _m for improved; for example, dg_minas_m3
    /// is improved tier 3.
    /// </summary>
    public static string DungeonMob(string tpl, int role, int tier) => "dg_" + tpl + "_" + DgRole[role] + "_t" + tier;

    /// <summary>
    /// Returns null for a null zone or one with no template; otherwise it returns the first
    /// template with that Id, or null when none matches.
    /// </summary>
    public static DungeonTpl DungeonTplOf(ZoneDef z) => z == null || string.IsNullOrEmpty(z.Tpl) ? null : DungeonTpls.FirstOrDefault(t => t.Id == z.Tpl);

    /// <summary>4 mobs por template (novato, espreitador, veterano, chefe) por tier.</summary>
    static void BuildDungeonMobs()
    {
        // Each template yields 16 monsters, four roles for each of tiers 1–4. MobNames, MobModels
        // and MobScale are indexed by role, so each needs at least four entries.
        foreach (var tp in DungeonTpls)
            for (int t = 1; t <= 4; t++)
                for (int role = 0; role < 4; role++)
                {
                    // Roles 0 and 1 get 0, role 2 gets 1, and role 3 gets 2 as the value passed to
                    // M.
                    int sh = role == 3 ? 2 : role == 2 ? 1 : 0;
                    Monster(M(DungeonMob(tp.Id, role, t), tp.MobNames[role], tp.MobModels[role], t, sh, x =>
                    {
                        x.Scale = tp.MobScale[role];
                        // Role 1 fights at range 16 and loses 15% of its hit points, truncated:
                        // 200 becomes 170.
                        if (role == 1) { x.Ranged = true; x.Range = 16; x.Hp = (int)(x.Hp * 0.85f); }
                        // Role 0 gets a fixed speed of 4.6.
                        if (role == 0) x.Speed = 4.6f;
                        // On tiers 3–4, hit points rise by 25% with truncation, so 400 becomes
                        // 500. Tiers 1–2 go through SoloBoss instead.
                        if (role == 3) { x.Aggro = 26; x.Range = 3.8f; if (t <= 2) SoloBoss(x); else x.Hp = (int)(x.Hp * 1.25f); } // chefe solo-viável na base, pro no M3/M4
                        // Cooldowns for the role-3 mob: leap is 7 in catacumbas and 9 elsewhere.
                        // Barrage is 6 in bastiao and 8 elsewhere, plus 2 on tiers 1–2, so bastiao
                        // t1 gives 8 and minas t1 gives 10. Slam is always 12.
                        if (role == 3) { x.LeapCd = tp.Id == "catacumbas" ? 7 : 9; x.BarrageCd = (tp.Id == "bastiao" ? 6 : 8) + (t <= 2 ? 2 : 0); x.SlamCd = 12; }
                    }));
                }
    }

    /// <summary>Cômodos retangulares (x0,z0)-(x1,z1) dentro da zona da masmorra.</summary>
    static RoomDef Rm(ZoneDef z, float x0, float z0, float x1, float z1, string kind = "room")
    {
        // Appends the room to the zone and returns it; the return value is unused below. Cells
        // walks from X0 up to X1 and from Z0 up to Z1, so corners must be given low then high, or
        // the room gets no cells.
        var r = new RoomDef { X0 = x0, Z0 = z0, X1 = x1, Z1 = z1, Kind = kind };
        z.Rooms.Add(r); return r;
    }

    /// <summary>
    /// Each template makes eight zones: tiers 1–4, each in a common and an improved version. The
    /// layout is chosen by template id: minas, catacumbas, and a third layout for any other id.
    /// </summary>
    static void BuildDungeonZones()
    {
        foreach (var tp in DungeonTpls)
            for (int tier = 1; tier <= 4; tier++)
                foreach (bool improved in new[] { false, true })
                {
                    // Z registers the zone, which is then filled in place. The seed mixes tier,
                    // variant and id length: minas tier 2 improved gives 131 + 14 + 3 + 5 × 13 =
                    // 213. PvP is on only for common zones of tier 3 and 4.
                    var z = Z(new ZoneDef
                    {
                        Id = DungeonZone(tp.Id, tier, improved),
                        Name = tp.Name + (improved ? " (melhorada)" : "") + " T" + tier,
                        Kind = "dungeon", Tier = tier, Instance = "gate", Biome = tp.Biome,
                        Tpl = tp.Id, Improved = improved,
                        Pvp = !improved && tier >= 3,      // PvP : comuns de M3/M4 em diante (tensão + orgulho de derrotar a entrada) — melhorada segue PvE pra grupo raide
                        Seed = 131 + tier * 7 + (improved ? 3 : 0) + tp.Id.Length * 13, Size = 400f,
                        Desc = tp.Desc + (improved ? " Versão melhorada, aberta com um Mapa de Masmorra: mais elites e baú final melhor." : " Entrada que aparece ao acaso no mapa.") + " Elites, chefe final e baú de raridade aleatória.",
                    });
                    // Shorthand for Camp, with the same last argument for every camp in the
                    // dungeon; r is scaled later as the camp's R.
                    void C(string mob, float x, float zz, float r, int q) => Camp(z, mob, x, zz, r, q, 9999f);
                    // Ids for roles 0–3 of this template and tier, built with the same formula
                    // BuildDungeonMobs uses to register those monsters.
                    string nv = DungeonMob(tp.Id, 0, tier), ve = DungeonMob(tp.Id, 1, tier), el = DungeonMob(tp.Id, 2, tier), cf = DungeonMob(tp.Id, 3, tier);

                    // Rooms and halls alternate, and each hall shares an edge with its neighbours
                    // so their cells join. For example, the first hall runs from z = −104, the
                    // entry's top, to z = −88, the next room's bottom.
                    if (tp.Id == "minas")
                    {   // ESTREITA — corredores + sala do chefe
                        Rm(z, -8, -120, 8, -104, "entry");     // ENTRADA baixa: saída fica no canto (imersiva, sem HUD)
                        Rm(z, -4, -104, 4, -88, "hall"); Rm(z, -16, -88, 16, -56, "room");     // subida ESTREITA (±4)
                        Rm(z, 16, -76, 40, -68, "hall"); Rm(z, 40, -88, 72, -56, "room");
                        Rm(z, 52, -56, 60, -32, "hall"); Rm(z, 40, -32, 72, 0, "room");
                        Rm(z, 16, -20, 40, -12, "hall"); Rm(z, -16, -32, 16, 0, "room");
                        Rm(z, -40, -20, -16, -12, "hall"); Rm(z, -72, -32, -40, 0, "room");
                        Rm(z, -60, 0, -52, 24, "hall"); Rm(z, -72, 24, -40, 56, "room");
                        Rm(z, -40, 36, -16, 44, "hall"); Rm(z, -16, 20, 24, 68, "boss");
                        // The spawn point and the exit portal at (0, −118) both lie inside the
                        // entry rectangle from −8 to 8 and −120 to −104.
                        z.SpawnX = 0; z.SpawnZ = -112;
                        Portal(z, "p_exit", "@back", "Sair da masmorra", 0, -118);
                        // All coordinates here are in layout units and are multiplied by 1.25 at
                        // the end of the loop.
                        C(nv, 0, -72, 9, 5); C(nv, 52, -72, 9, 4); C(ve, 62, -66, 6, 2); C(el, 56, -16, 5, 1); C(nv, 56, -10, 8, 3);
                        C(nv, 0, -16, 9, 4); C(ve, -6, -8, 6, 2); C(el, -56, -16, 5, 1); C(ve, -56, -8, 7, 3);
                        C(nv, -56, 40, 9, 5); C(cf, 4, 50, 5, 1); C(nv, 4, 34, 8, 3);
                        // The improved version adds two single-elite camps and one camp of two
                        // veterans to the common set.
                        if (improved) { C(el, 0, -76, 4, 1); C(el, -56, 44, 4, 1); C(ve, 10, 56, 5, 2); }
                        // Chests take the zone tier: two in minas, three in catacumbas, and two in
                        // the third layout.
                        Chest(z, 66, -84, tier); Chest(z, -66, 50, tier);
                    }
                    else if (tp.Id == "catacumbas")
                    {   // TENSA — só laterais + 2 cruzamentos robustos + chefe.
                        Rm(z, -8, -128, 8, -112, "entry");     // ENTRADA baixa (saída no canto)
                        Rm(z, -4, -112, 4, -104, "hall"); Rm(z, -20, -104, 20, -72, "room");      // subida ESTREITA (±4)
                        Rm(z, -28, -92, -20, -84, "hall"); Rm(z, -48, -100, -28, -76, "room");
                        Rm(z, -4, -72, 4, -56, "hall"); Rm(z, -20, -56, 20, -24, "room");          // cruzamento 1 — arena do prestígio
                        Rm(z, 20, -44, 28, -36, "hall"); Rm(z, 28, -52, 48, -28, "room");          // lateral direita
                        Rm(z, -4, -24, 4, -8, "hall"); Rm(z, -20, -8, 20, 24, "room");             // cruzamento 2 — trio de campo
                        Rm(z, -28, 4, -20, 12, "hall"); Rm(z, -48, -4, -28, 20, "room");            // lateral esquerda
                        Rm(z, -4, 24, 4, 40, "hall"); Rm(z, -24, 40, 24, 88, "boss");               // chefe
                        // The spawn point (0, −120) lies in the entry room from −128 to −112, with
                        // the exit at −126 just below it.
                        z.SpawnX = 0; z.SpawnZ = -120;
                        Portal(z, "p_exit", "@back", "Sair da masmorra", 0, -126);
                        C(nv, 0, -88, 10, 6);                       // boss do caminho: 4 + 2 comuns (6)
                        C(ve, -38, -88, 6, 3);
                        C(nv, 0, -40, 10, 4); C(el, 0, -34, 4, 1); C(ve, 38, -40, 6, 3);   // arena do prestígio
                        C(nv, 0, 8, 10, 6); C(el, -38, 8, 4, 1); C(ve, -38, 14, 5, 2);
                        C(cf, 0, 70, 5, 1); C(nv, 0, 52, 9, 4);     // trio perto do chefe
                        // Same improved pattern as minas: two extra elites and one pair of
                        // veterans, including one near the boss room.
                        if (improved) { C(el, 38, -44, 4, 1); C(el, 0, 14, 4, 1); C(ve, 0, 80, 6, 2); }
                        Chest(z, -44, -96, tier); Chest(z, 44, -48, tier); Chest(z, -44, 16, tier);
                    }
                    else
                    {   // BASTIÃO OSCURO — trio de epicentros (esq/centro/dir) ligados em triângulo
                        Rm(z, -56, -104, -40, -88, "entry");   // ENTRADA baixa no canto (saída fica ali)
                        Rm(z, -52, -88, -44, -72, "hall"); Rm(z, -68, -72, -28, -32, "room");  // esq
                        Rm(z, -52, -32, -44, -12, "hall"); Rm(z, -68, -12, -28, 28, "room");
                        Rm(z, -28, 4, -4, 12, "hall"); Rm(z, -4, -12, 36, 28, "room");        // centro
                        Rm(z, 12, -32, 20, -12, "hall"); Rm(z, -4, -72, 36, -32, "room");   // dir-sul
                        Rm(z, 36, -56, 56, -48, "hall"); Rm(z, 56, -80, 104, -24, "boss");
                        // The spawn point (−48, −96) sits inside the corner entry room from −56 to
                        // −40 and −104 to −88, next to the exit portal.
                        z.SpawnX = -48; z.SpawnZ = -96;
                        Portal(z, "p_exit", "@back", "Sair da masmorra", -48, -102);
                        C(nv, -48, -52, 11, 6);                 // epicentro esq
                        C(nv, -48, 8, 11, 4); C(el, -48, 16, 4, 1); C(ve, -56, 0, 6, 2);
                        C(nv, 16, 8, 11, 4); C(ve, 16, 16, 8, 3);
                        C(el, 16, -52, 4, 1); C(nv, 16, -58, 10, 4);
                        // The role-3 camp and its escort sit inside the boss room, which spans 56
                        // to 104 in x and −80 to −24 in z.
                        C(cf, 82, -52, 6, 1); C(nv, 70, -52, 8, 4);
                        if (improved) { C(el, -48, -44, 4, 1); C(el, 16, 0, 4, 1); C(ve, 92, -40, 6, 2); }
                        Chest(z, -64, 24, tier); Chest(z, 32, -68, tier);
                    }

                    // pista grande: escala x1.25 (templates montados compacto)
                    foreach (var r in z.Rooms) { r.X0 *= 1.25f; r.Z0 *= 1.25f; r.X1 *= 1.25f; r.Z1 *= 1.25f; }
                    // With the room loop above, every coordinate and camp radius is scaled by the
                    // same 1.25, so the layout keeps its shape. The minas boss room (−16, 20)–(24,
                    // 68) becomes (−20, 25)–(30, 85), and the third layout's far edge moves from
                    // 104 to 130.
                    foreach (var c in z.Camps) { c.X *= 1.25f; c.Z *= 1.25f; c.R *= 1.25f; }
                    foreach (var k in z.Chests) { k.X *= 1.25f; k.Z *= 1.25f; }
                    foreach (var p in z.Portals) { p.X *= 1.25f; p.Z *= 1.25f; }
                    // Spawn is scaled too, so it stays inside the scaled entry room.
                    z.SpawnX *= 1.25f; z.SpawnZ *= 1.25f;
                }
    }

    // === Mapa da masmorra: rasterização de células + checagem ===
    public static int CellKey(float x, float z) => ((int)Math.Floor(x / 5f) + 2048) * 4096 + (int)Math.Floor(z / 5f) + 2048;

    /// <summary>
    /// CellKey floors x/5 and z/5, offsets each by 2048 and packs them in base 4096, so distinct
    /// keys hold for cell indexes −2048 to 2047. For example, (12.3, −7) gives cells 2 and −2, and
    /// the key is 2050 × 4096 + 2046 = 8398846.
    /// </summary>
    public static HashSet<int> Cells(ZoneDef z)
    {
        // The lock lets concurrent callers share one build. The set is cached by zone id on first
        // use, so rooms changed afterwards are not seen, and every caller gets the same set
        // instance.
        lock (cellCache)
        {
            if (cellCache.TryGetValue(z.Id, out var cached)) return cached;
            var cells = new HashSet<int>();
            const float cs = 5f;
            // Samples each room at cell centres from X0 + 2.5 in 5 m steps while below X1. A
            // scaled room from −10 to 10 samples −7.5, −2.5, 2.5 and 7.5, giving cells −2 to 1,
            // its exact span.
            foreach (var r in z.Rooms)
                for (float x = r.X0 + cs / 2; x < r.X1; x += cs)
                    for (float zz = r.Z0 + cs / 2; zz < r.Z1; zz += cs) cells.Add(CellKey(x, zz));
            cellCache[z.Id] = cells;
            return cells;
        }
    }

    /// <summary>Walkable real: os 4 cantos do corpo num cômodo/corredor (sem .Rooms = cidade, livre).</summary>
    public static bool Walkable(ZoneDef z, float x, float zz, float pad = 0.7f)
    {
        // A zone with no rooms, such as a city, has no walk limits.
        if (z.Rooms.Count == 0) return true;
        var c = Cells(z);
        // All four corners of a square of half side pad around the point must fall in room cells,
        // so a body that half leaves a hall is rejected.
        return c.Contains(CellKey(x - pad, zz - pad)) && c.Contains(CellKey(x + pad, zz - pad))
            && c.Contains(CellKey(x - pad, zz + pad)) && c.Contains(CellKey(x + pad, zz + pad));
    }

    // =================== EVENTOS DO MUNDO: BOSS DE BIOMA ===================
    public static EvBossDef EvBossFor(ZoneDef z)
    {
        // Returns the first boss whose Biomes lists the zone's biome, in list order. A null zone
        // or unmatched biome falls back to the first boss, and an empty list returns null.
        foreach (var b in EvBosses) if (z != null && Array.IndexOf(b.Biomes, z.Biome) >= 0) return b;
        return EvBosses.Count > 0 ? EvBosses[0] : null;   // sem bioma: agarra o primeiro
    }
    /// <summary>
    /// Tier is clamped to 1–4, so 0 gives _t1 and 7 gives _t4.
    /// </summary>
    public static string EvBossMob(EvBossDef b, int tier) => "wb_" + b.Family + "_t" + Math.Max(1, Math.Min(4, tier));

    // === CARAVANA mercante + INVASÃO (mundo) ===
    public static CaravanDef CaravanOf(string id) { foreach (var c in Caravans) if (c.Id == id) return c; return null; }
    /// <summary>
    /// Like CaravanOf, this is a linear scan that returns the first match, or null when none
    /// matches.
    /// </summary>
    public static InvasionSpot InvasionOf(string zone) { foreach (var i in Invasions) if (i.Zone == zone) return i; return null; }

    /// <summary>Comprimento total da polilinha (m).</summary>
    public static float PathLen(float[] p) { float L = 0; for (int i = 2; i + 1 < p.Length; i += 2) { float dx = p[i] - p[i - 2], dz = p[i + 1] - p[i - 1]; L += (float)Math.Sqrt(dx * dx + dz * dz); } return L; }

    /// <summary>Posição/rotação ao longo do caminho a uma distância d (m) desde o início.</summary>
    public static void PathAt(float[] p, float d, out float x, out float z, out float yaw)
    {
        // p is a flat x,z list. With fewer than two points the loop never runs, so the result is
        // the first point with yaw 0.
        x = p[0]; z = p[1]; yaw = 0;
        for (int i = 2; i + 1 < p.Length; i += 2)
        {
            float dx = p[i] - p[i - 2], dz = p[i + 1] - p[i - 1], sl = (float)Math.Sqrt(dx * dx + dz * dz);
            // Atan2(dx, dz) measures yaw from +z toward +x, and 57.29578 converts radians to
            // degrees: a step of dx = 1, dz = 0 gives 90.
            yaw = (float)(Math.Atan2(dx, dz) * 57.29578);   // graus, virado pro próximo trecho
            // Stops in the segment that holds d, or in the last segment. f is clamped to 0–1, so a
            // d past the path's length parks at the last point, and a zero-length segment uses f =
            // 1. For example, with {0,0, 0,10, 10,10} and d = 15, d drops to 5 on the second
            // segment, giving (5, 10) at yaw 90.
            if (d <= sl || i + 2 >= p.Length) { float f = sl > 0 ? Math.Min(1, Math.Max(0, d / sl)) : 1; x = p[i - 2] + dx * f; z = p[i - 1] + dz * f; return; }
            d -= sl;
        }
    }

    // ================== EXPEDIÇÕES (taverna tocando o mundo) ==================

    /// <summary>Expedição por id OU zona.</summary>
    public static ExpDef ExpOf(string id)
    {
        // The argument is matched against both the Id and the Zone of each expedition; the first
        // hit in list order wins.
        foreach (var d in Expeditions) if (d.Id == id || d.Zone == id) return d;
        // No expedition has that id or zone.
        return null;
    }

    /// <summary>Id do mob de expedição por tema, papel e tier.</summary>
    public static string ExpMob(string theme, string role, int tier) => "exp_" + theme + "_" + role + "_t" + tier;
    /// <summary>NPC-publisher na capital (mural de expedições de lá).</summary>
    public static CityPlan.Spot ExpBoard(string city) => CityPlan.Find(city, ExpBoardSpot);
}
