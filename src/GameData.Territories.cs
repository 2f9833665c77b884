/*
 * Rebuilds the routine tables: daily and weekly challenges, multi-stage achievements, point
 * milestones with their titles, and a schedule of resets and timed events. It empties each of
 * those collections first and bumps RoutineVer. The other methods are lookups over shared static
 * tables: artifacts map to weapon, piece and spec ids, can put their own skill into one slot of a
 * skill loadout, and spec siblings are gathered by tree root. The treasure helpers pick zones by a
 * tier clamped to 2..4 and skip safe zones that belong to another faction. ArtSk turns an artifact
 * skill into the third skill of its base weapon family, deriving its id, slot, unlock, description
 * suffix and tags before storing it in Skills.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    public static partial class GameData
    {
        [GameBuild(Order = 60)]
        static void BuildRoutine()
        {
            // G returns its argument unchanged, so each G(new[] { ... }) below is just the literal
            // array of stage thresholds handed to AddAchievement.
            static int[] G(int[] g) => g;

            // The build starts from empty collections, so running it again replaces the routine
            // content instead of adding a second copy of every entry.
            Challenges.Clear();
            Achs.Clear();
            AchMarks.Clear();
            Agenda.Clear();
            Titles.Clear();
            // RoutineVer goes up by one on each rebuild, so its value changes whenever these
            // tables are rebuilt.
            RoutineVer++;

            // ===== desafios diários (15) =====
            AddDailyChallenge("d_kill", 0, "Caçada do dia", "Abata {n} monstro|Abata {n} monstros", "kill", 30, 1, 14, 1);
            // Texts hold a singular and a plural form split by '|', each with a {n} placeholder
            // for the target. Entries without a '|', such as d_honor, use one text for any count.
            // The counter key strings ("kill", "camp", "dungeon" and so on) reappear in the weekly
            // and achievement entries below. Only the arena, fish and track entries pass the extra
            // trailing string, which is equal to their own key.
            AddDailyChallenge("d_camp", 0, "Limpeza", "Limpe {n} acampamento|Limpe {n} acampamentos", "camp", 1, 0, 8, 1);
            AddDailyChallenge("d_dungeon", 0, "Nas profundezas", "Termine {n} masmorra|Termine {n} masmorras", "dungeon", 1, 0, 8, 2);
            AddDailyChallenge("d_elite", 0, "Presa grande", "Abata {n} elite ou chefe|Abata {n} elites ou chefes", "kill_strong", 2, 0, 6, 1);
            AddDailyChallenge("d_gather", 1, "Mãos à obra", "Colete {n} recurso|Colete {n} recursos", "gather", 40, 1, 14, 1);
            AddDailyChallenge("d_refine", 1, "Do bruto ao refinado", "Refine {n} material|Refine {n} materiais", "refine", 20, 1, 10, 1);
            AddDailyChallenge("d_craft", 1, "Dia de oficina", "Fabrique {n} item|Fabrique {n} itens", "craft", 3, 1, 10, 1);
            AddDailyChallenge("d_harvest", 1, "Dia de colheita", "Faça {n} colheita na fazenda|Faça {n} colheitas na fazenda", "harvest", 4, 0, 6, 1);
            AddDailyChallenge("d_chest", 2, "Caça ao tesouro", "Abra {n} baú|Abra {n} baús", "chest", 2, 0, 14, 1);
            AddDailyChallenge("d_market", 2, "Bom negócio", "Venda algo no Mercado para outro jogador|Faça {n} vendas no Mercado para outros jogadores", "market", 1, 0, 4, 1);
            AddDailyChallenge("d_event", 2, "Chamado às armas", "Participe da Guerra da Conquista ou de {n} evento de mundo|Participe de {n} Guerras ou eventos de mundo", "event", 1, 0, 8, 1);
            AddDailyChallenge("d_arena", 2, "Areia e glória", "Jogue {n} partida de arena|Jogue {n} partidas de arena", "arena", 1, 0, 10, 1, "arena");
            AddDailyChallenge("d_fish", 2, "Maré boa", "Pesque {n} peixe|Pesque {n} peixes", "fish", 8, 1, 10, 1, "fish");
            AddDailyChallenge("d_track", 2, "No rastro", "Siga {n} trilha de caça|Siga {n} trilhas de caça", "track", 1, 0, 8, 1, "track");
            AddDailyChallenge("d_honor", 3, "Honra do dia", "Ganhe {n} de Honra", "honor", 60, 0, 8, 1);

            // ===== desafios semanais (12) =====
            AddWeeklyChallenge("w_daily", 2, "Semana em dia", "Complete {n} desafios diários", "daily", 10, 30, 1);
            // Weekly texts carry only a plural form, because every weekly target shown here is
            // greater than one. w_daily uses the "daily" key, the same one as the "daily"
            // achievement that counts finished daily challenges.
            AddWeeklyChallenge("w_dungeon", 0, "Semana nas masmorras", "Termine {n} masmorras", "dungeon", 5, 10, 2);
            AddWeeklyChallenge("w_kill", 0, "Grande caçada", "Abata {n} monstros", "kill", 300, 10, 1);
            AddWeeklyChallenge("w_gather", 1, "Estoque cheio", "Colete {n} recursos", "gather", 400, 10, 1);
            AddWeeklyChallenge("w_camp", 0, "Terra arrasada", "Limpe {n} acampamentos", "camp", 5, 10, 1);
            AddWeeklyChallenge("w_craft", 1, "Encomenda grande", "Fabrique {n} itens", "craft", 15, 10, 1);
            AddWeeklyChallenge("w_refine", 1, "Fornalha acesa", "Refine {n} materiais", "refine", 120, 6, 1);
            AddWeeklyChallenge("w_chest", 2, "Semana de tesouros", "Abra {n} baús", "chest", 10, 6, 1);
            AddWeeklyChallenge("w_event", 2, "Sempre no front", "Participe de {n} Guerras ou eventos de mundo", "event", 3, 8, 1);
            AddWeeklyChallenge("w_arena", 2, "Semana na arena", "Jogue {n} partidas de arena", "arena", 6, 10, 1, "arena");
            AddWeeklyChallenge("w_fish", 2, "Rede cheia", "Pesque {n} peixes", "fish", 60, 10, 1, "fish");
            AddWeeklyChallenge("w_honor", 3, "Semana de honra", "Ganhe {n} de Honra", "honor", 500, 8, 1);

            // ===== conquistas multiestágio (58) =====
            // Categorias: combate, dungeon, coleta, artesanato, JxJ, exploração, social, economia.
            // -- combate --
            AddAchievement("kill", "combat", "Caçador de Monstros", "Abata {n} monstros", "kill", G(new[] { 100, 1000, 10000 }), "Matador de Feras", true);
            // The length of each threshold array sets how many stages an achievement has. Most
            // entries have three, and entries like dg_fortaleza or guild_lead pass { 1 } for a
            // single stage. Every key prefixed with '@' belongs to a text about reaching a level
            // or holding something, not about counting actions.
            AddAchievement("camp", "combat", "Limpa-Acampamentos", "Limpe {n} acampamentos", "camp", G(new[] { 5, 50, 300 }), "Flagelo dos Acampamentos");
            AddAchievement("kill_elite", "combat", "Caça-Elites", "Abata {n} elites", "kill_elite", G(new[] { 10, 100, 500 }), "Algoz de Elites");
            AddAchievement("kill_boss", "combat", "Mata-Chefes", "Abata {n} chefes", "kill_boss", G(new[] { 5, 50, 250 }), "Ruína dos Chefes");
            AddAchievement("kill_party", "combat", "Ombro a Ombro", "Abata {n} monstros em grupo", "kill_party", G(new[] { 50, 500, 5000 }), "Bom Companheiro");
            // The mastery thresholds 10, 45 and 100 match the armor, gathlv and craftlv stages.
            // The arsenal entry below counts weapons that reach 45, the middle of these stages.
            AddAchievement("mastery", "combat", "Mestre de Armas", "Chegue à maestria {n} com uma arma", "@mastery", G(new[] { 10, 45, 100 }), "Mestre de Armas", true);
            AddAchievement("armor", "combat", "Bem Protegido", "Chegue à maestria {n} com um tipo de armadura", "@armor", G(new[] { 10, 45, 100 }), "Baluarte");
            AddAchievement("arsenal", "combat", "Arsenal", "Tenha {n} arma com maestria 45|Tenha {n} armas com maestria 45", "@weapons45", G(new[] { 1, 3, 6 }), "Polivalente");
            AddAchievement("titan", "combat", "Caça-Titãs", "Esteja na queda de {n} titã da Guerra|Esteja na queda de {n} titãs da Guerra", "titan", G(new[] { 1, 5, 20 }), "Caça-Titãs");
            // -- dungeon --
            AddAchievement("dungeon", "dungeon", "Explorador de Masmorras", "Termine {n} masmorras", "dungeon", G(new[] { 5, 50, 300 }), "Desbravador", true);
            AddAchievement("dg_improved", "dungeon", "Cartógrafo", "Termine {n} masmorras abertas com Mapa de Masmorra", "dg_improved", G(new[] { 3, 25, 100 }), "Cartógrafo");
            AddAchievement("dg_cripta", "dungeon", "Segredos da Cripta", "Termine a Cripta Submersa {n} vez|Termine a Cripta Submersa {n} vezes", "dg_cripta", G(new[] { 1, 10, 50 }), "Guardião da Cripta");
            // One-stage dungeon entries use a target of 1, so their text has no {n} and no plural
            // form.
            AddAchievement("dg_fortaleza", "dungeon", "A Queda da Fortaleza", "Termine a Fortaleza Caída", "dg_fortaleza", G(new[] { 1 }), "Conquistador da Fortaleza", true);
            AddAchievement("dg_minas_t4", "dungeon", "Fundo das Minas", "Termine as Minas no T4", "dg_minas_t4", G(new[] { 1 }), "Senhor das Minas");
            AddAchievement("dg_catacumbas_t4", "dungeon", "Silêncio das Catacumbas", "Termine as Catacumbas no T4", "dg_catacumbas_t4", G(new[] { 1 }), "Vigia das Catacumbas");
            AddAchievement("dg_bastiao_t4", "dungeon", "Brasas Apagadas", "Termine o Bastião no T4", "dg_bastiao_t4", G(new[] { 1 }), "Apaga-Brasas");
            // -- coleta --
            AddAchievement("gather", "gather", "Coletor", "Colete {n} recursos", "gather", G(new[] { 500, 5000, 50000 }), "Mão Calejada", true);
            AddAchievement("gather_wood", "gather", "Machado Afiado", "Colete {n} de madeira", "gather_wood", G(new[] { 200, 2000, 20000 }), "Lenhador");
            AddAchievement("gather_ore", "gather", "Veio Rico", "Colete {n} de minério", "gather_ore", G(new[] { 200, 2000, 20000 }), "Minerador");
            AddAchievement("gather_fiber", "gather", "Colheita de Fibra", "Colete {n} de fibra", "gather_fiber", G(new[] { 200, 2000, 20000 }), "Ceifador");
            AddAchievement("gather_forage", "gather", "Cesto Cheio", "Colete {n} alimentos silvestres", "gather_forage", G(new[] { 100, 1000, 10000 }), "Forrageador");
            AddAchievement("gather_t4", "gather", "Recursos Raros", "Colete {n} recursos T4 ou acima", "gather_t4", G(new[] { 100, 1000, 10000 }), "Garimpeiro");
            AddAchievement("gathlv", "gather", "Ofício de Coletor", "Chegue à maestria {n} numa coleta", "@gathlv", G(new[] { 10, 45, 100 }), "Mestre Coletor");
            AddAchievement("harvest", "gather", "Fazendeiro", "Faça {n} colheitas na fazenda", "harvest", G(new[] { 50, 500, 5000 }), "Velho da Roça");
            AddAchievement("farm", "gather", "Senhor da Ilha", "Leve a sua ilha ao nível {n}", "@farm", G(new[] { 2, 4, 6 }), "Senhor da Ilha");
            AddAchievement("fish", "gather", "Pescador", "Pesque {n} peixes", "fish", G(new[] { 50, 500, 5000 }), "Pescador", false, "fish");
            // fish_species and track count distinct species or prey instead of repeated actions.
            // They still take the same trailing string as the fish and track challenges.
            AddAchievement("fish_species", "gather", "Diário de Pesca", "Pesque {n} espécies diferentes de peixe", "fish_species", G(new[] { 7, 14, 21 }), "Velho do Mar", false, "fish");
            AddAchievement("track", "gather", "Diário de Caça", "Siga a trilha de {n} presas diferentes", "track_species", G(new[] { 3, 6, 10 }), "Rastreador", false, "track");
            // -- artesanato --
            AddAchievement("craft", "craft", "Artesão", "Fabrique {n} itens", "craft", G(new[] { 10, 100, 1000 }), "Mestre Artesão");
            AddAchievement("refine", "craft", "Refinador", "Refine {n} materiais", "refine", G(new[] { 100, 1000, 10000 }), "Mestre Refinador");
            AddAchievement("craft_t4", "craft", "Forja Pesada", "Fabrique {n} equipamentos T4", "craft_t4", G(new[] { 5, 50, 250 }), "Armeiro");
            AddAchievement("craft_consum", "craft", "Caldeirão Cheio", "Prepare {n} poções ou comidas", "craft_consum", G(new[] { 20, 200, 2000 }), "Mestre-Cuca");
            AddAchievement("craft_master", "craft", "Obra-prima", "Fabrique {n} Obra-prima|Fabrique {n} Obras-primas", "craft_master", G(new[] { 1, 5, 25 }), "Mãos de Ouro", true);
            AddAchievement("craftlv", "craft", "Ofício Apurado", "Chegue à maestria {n} de Fabricação", "@craftlv", G(new[] { 10, 45, 100 }), "Grão-Mestre de Ofício");
            // -- JxJ --
            AddAchievement("pvp_kill", "pvp", "Duelista", "Abata {n} jogadores inimigos", "pvp_kill", G(new[] { 10, 100, 1000 }), "Terror das Terras Disputadas", true);
            AddAchievement("honor", "pvp", "Honra em Combate", "Ganhe {n} de Honra", "honor", G(new[] { 500, 5000, 50000 }), "Honrado em Batalha");
            AddAchievement("war", "pvp", "Soldado da Conquista", "Participe de {n} Guerras da Conquista", "war", G(new[] { 5, 25, 100 }), "Veterano da Conquista", true);
            AddAchievement("war_win", "pvp", "Vitória!", "Vença {n} Guerras da Conquista", "war_win", G(new[] { 3, 15, 60 }), "Campeão da Conquista");
            AddAchievement("war_mvp", "pvp", "Destaque da Guerra", "Seja MVP de {n} Guerra|Seja MVP de {n} Guerras", "war_mvp", G(new[] { 1, 5, 20 }), "Herói da Ponte");
            AddAchievement("arena", "pvp", "Arenista", "Jogue {n} partidas de arena", "arena", G(new[] { 10, 100, 500 }), "Arenista", false, "arena");
            AddAchievement("arena_win", "pvp", "Gladiador", "Vença {n} partidas de arena", "arena_win", G(new[] { 5, 50, 250 }), "Gladiador", false, "arena");
            // -- exploração --
            AddAchievement("zones", "explore", "Andarilho", "Visite {n} mapas", "zones", G(new[] { 3, 5, 0 }), "Andarilho", true);
            // The chest thresholds (10, 100, 1000) grow tenfold per stage. chest_rare and
            // chest_legend use smaller targets for rarer chests.
            AddAchievement("chest", "explore", "Caçador de Tesouros", "Abra {n} baús", "chest", G(new[] { 10, 100, 1000 }), "Caçador de Tesouros");
            AddAchievement("chest_rare", "explore", "Faro Fino", "Abra {n} baús raros ou lendários", "chest_rare", G(new[] { 3, 30, 150 }), "Olho de Dragão");
            AddAchievement("chest_legend", "explore", "Lendário!", "Abra {n} baú lendário|Abra {n} baús lendários", "chest_legend", G(new[] { 1, 10, 50 }), "Afortunado");
            AddAchievement("event", "explore", "Sempre Presente", "Participe de {n} Guerras ou eventos de mundo", "event", G(new[] { 10, 50, 200 }), "Arauto");
            // -- social e economia --
            AddAchievement("daily", "social", "Rotina", "Conclua {n} desafios diários", "daily", G(new[] { 10, 100, 500 }), "Incansável");
            AddAchievement("weekly", "social", "Semana Cheia", "Conclua {n} desafios semanais", "weekly", G(new[] { 5, 50, 200 }), "Persistente");
            AddAchievement("daily_set", "social", "Dia Completo", "Abra {n} Baú Diário|Abra {n} Baús Diários", "daily_set", G(new[] { 3, 30, 150 }), "Pontual");
            AddAchievement("weekly_set", "social", "Semana Completa", "Abra {n} Baú Semanal|Abra {n} Baús Semanais", "weekly_set", G(new[] { 1, 10, 40 }), "Dedicado");
            AddAchievement("guild_lead", "social", "Fundador", "Lidere uma guilda", "@guild", G(new[] { 1 }), "Fundador");
            AddAchievement("guild_member", "social", "Companheirismo", "Faça parte de uma guilda", "@guild_member", G(new[] { 1 }), "Leal");
            AddAchievement("pass", "social", "Passe em Dia", "Chegue ao nível {n} do Passe de Batalha", "@pass", G(new[] { 5, 10, 20 }), "Lenda do Passe");
            AddAchievement("skins", "social", "Elegância", "Tenha {n} roupa no Guarda-Roupa|Tenha {n} roupas no Guarda-Roupa", "@skins", G(new[] { 1, 5, 15 }), "Elegante");
            // The two silver-based entries share the thresholds 10000, 100000 and 1000000.
            // market_silver counts silver earned from sales, while "@silver" reads how much silver
            // is held.
            AddAchievement("market_silver", "economy", "Mercador", "Venda {n} de prata no Mercado", "market_silver", G(new[] { 10000, 100000, 1000000 }), "Mercador", true);
            AddAchievement("market", "economy", "Bom de Negócio", "Faça {n} vendas no Mercado para outros jogadores", "market", G(new[] { 5, 50, 500 }), "Negociante");
            AddAchievement("silver", "economy", "Pé-de-Meia", "Junte {n} de prata", "@silver", G(new[] { 10000, 100000, 1000000 }), "Magnata");
            AddAchievement("bank", "economy", "Cofre Cheio", "Tenha {n} abas no banco", "@bank", G(new[] { 3, 4, 6 }), "Banqueiro");

            // ===== marcos de total de pontos (4) =====
            AchMarks.Add(new AchMark { Points = 100, Silver = 1000, Title = "mark100", Name = "Aventureiro" });
            // The marks sit at 100, 300, 600 and 1000 total achievement points. Only the 100 and
            // 1000 marks set a Title id, and only the 100 mark sets Silver.
            AchMarks.Add(new AchMark { Points = 300, Name = "Capa das Conquistas", Note = "capa visual (em breve)" });
            AchMarks.Add(new AchMark { Points = 600, Name = "Aparência de montaria", Note = "aparência de montaria (em breve)" });
            AchMarks.Add(new AchMark { Points = 1000, Title = "mark1000", Name = "Lenda de Tidefall", Note = "brilho no nome", Glow = true });
            // Each mark that carries a Title is entered in Titles under that id, with the mark's
            // Name as the text. For example, "mark100" maps to "Aventureiro". Titles was cleared
            // at the start, so the entries are written fresh on every build.
            foreach (var m in AchMarks) if (m.Title != "") Titles[m.Title] = m.Name;

            // ===== agenda: reset de rotina + calendário de eventos =====
            string rh = Rules.RoutineResetHour.ToString("00") + ":00";
            // rh formats the reset hour as two digits plus ":00", so an hour of 6 becomes "06:00".
            // The day and week resets share this time string.
            AddAgenda("reset_day", "Virada do dia", "Desafios diários novos; o que não foi retirado vai para a caixa de prêmios.", rh, 0, 0, 0);
            AddAgenda("reset_week", "Virada da semana", "Desafios semanais novos.", rh, 1, 0, 0);
            // Times are given as comma-separated "HH:MM" lists. WarTimes is joined with ',' so the
            // war entry uses the same format as the literal lists below.
            AddAgenda("war", "Guerra da Conquista", "Estreito da Discórdia: a escaramuça abre 10 min antes do titã. Fale com o Mestre de Guerra.",
                string.Join(',', WarTimes), 0, 20, 0, "", false, 10);
            // One entry can list many daily times. Here the chest opens every two hours, from
            // 10:00 through 22:00.
            AddAgenda("abyss_chest", "Baú dos postos e do castelo", "Abismo: o baú abre para o lado que segura o círculo na hora.",
                "10:00,12:00,14:00,16:00,18:00,20:00,22:00", 0, 0, 60, "abismo", true);
            AddAgenda("abyss_legend", "Baú Lendário do Castelo", "Abismo: Castelo de Morgath.", "22:00", 96, 0, 60, "abismo", true);
            AddAgenda("caravan_p", "Caravana da Maré Negra", "Ermo das Cinzas.", "11:30", 0, 20, 10, "eventos", true);
            AddAgenda("world_boss", "Chefe de Mundo", "Rodízio de mapas.", "16:00,22:30", 0, 20, 10, "eventos", true);
            AddAgenda("caravan_e", "Caravana de Sylvaris", "Charco Disputado.", "17:00", 0, 20, 10, "eventos", true);
            AddAgenda("invasion", "Invasão de Morgath", "Defesa da capital.", "18:00", 0, 20, 10, "eventos", true);
            AddAgenda("treasure", "Tesouro Disputado", "Mapas vermelhos.", "11:00,15:00,17:00,19:00,23:00", 0, 0, 10, "tesouro", true);
            // The three territory windows share the 19:00 time and differ in their fifth argument
            // and their text. Each one covers a different tier of maps.
            AddAgenda("terr_t4", "Janela de território T4", "Ermo e Charco.", "19:00", 18, 25, 10, "territorio", true);
            AddAgenda("terr_t5", "Janela de território T5", "Ruínas e Carcomida.", "19:00", 36, 25, 10, "territorio", true);
            AddAgenda("terr_t6", "Janela de território T6", "Geleira, Ossos e Pútrido.", "19:00", 72, 25, 10, "territorio", true);
            AddAgenda("arena_rank", "Arena ranqueada aberta", "Fila da arena ranqueada.", "21:30", 0, 90, 0, "arena", true);
            // 21:45 na quarta-feira e 16:45 no fim de semana.
            AddAgenda("league_wed", "Liga de Cristal", "Inscrição abre 30 min antes.", "21:45", 4, 40, 30, "liga", true);
            // The league is split into two ids with the same name, so that each day set can carry
            // its own start time, as the comment above states.
            AddAgenda("league_weekend", "Liga de Cristal", "Inscrição abre 30 min antes.", "16:45", 96, 40, 30, "liga", true);
        }

        /// <summary>Artefato por nome, ou null.</summary>
        public static ArtDef Artifact(string id)
        {
            // The lookup is a linear scan that returns the first artifact whose Id equals the
            // argument. It returns null when no Id matches.
            foreach (var a in Artifacts) if (a.Id == id) return a;
            return null;
        }

        /// <summary>Arma do artefato numa faixa (w_{base}_{slug}_t{n}).</summary>
        public static string ArtWeaponId(ArtDef a, int tier) => "w_" + a.Base + "_" + a.Id + "_t" + tier;

        /// <summary>Pedaço do artefato numa faixa (art_{slug}_t{n}).</summary>
        public static string ArtPieceId(ArtDef a, int tier) => "art_" + a.Id + "_t" + tier;

        /// <summary>Habilidade que o artefato dá a uma arma nesse slot, ou null.</summary>
        public static SkillDef ArtSkillOf(string weaponId, int slot)
        {
            // A skill is returned only if all of these hold: the item exists, it is flagged as an
            // artifact (Artifact > 0), it has an ArtSkill, and that skill's Slot equals the
            // requested slot. ArtSk sets Slot to 2, so for skills registered through it, only slot
            // 2 matches.
            var it = Item(weaponId);
            return it != null && it.Artifact > 0 && it.ArtSkill != null && it.ArtSkill.Slot == slot ? it.ArtSkill : null;
        }

        /// <summary>Sobrescreve o slot do artefato na lista de habilidades.</summary>
        public static SkillDef[] ArtLoadout(SkillDef[] lo, string weaponId)
        {
            // The array is changed in place and the same reference is returned. A null array, a
            // non-artifact weapon or an out-of-range slot leaves it untouched. For example, with a
            // loadout of length 4 and an ArtSkill at Slot 2, only lo[2] is replaced.
            var it = Item(weaponId);
            if (lo != null && it != null && it.Artifact > 0 && it.ArtSkill != null && it.ArtSkill.Slot >= 0 && it.ArtSkill.Slot < lo.Length)
                lo[it.ArtSkill.Slot] = it.ArtSkill;
            return lo;
        }

        /// <summary>É habilidade de artefato (s_w_{familia}_{artefato})?</summary>
        public static bool IsArtSpec(string specId)
        {
            // A string without the "s_w_" prefix is rejected before the scan. The scan then
            // rebuilds "s_w_" + Base + "_" + Id for each artifact and needs an exact match. With
            // Base "b" and Id "a", only "s_w_b_a" counts.
            if (specId == null || !specId.StartsWith("s_w_", StringComparison.Ordinal)) return false;
            foreach (var a in Artifacts)
                if (specId == "s_w_" + a.Base + "_" + a.Id) return true;
            return false;
        }

        /// <summary>
        /// Especializações aparentadas: para um artefato, as das armas da mesma árvore;
        /// e as dos outros artefatos da mesma árvore.
        /// </summary>
        public static void SpecArtSiblings(string specId, List<string> list)
        {
            // New ids are appended to the caller's list and never removed. list.Contains keeps
            // each id from being added twice, including ids already in the list before the call.
            if (specId == null || !specId.StartsWith("s_w_", StringComparison.Ordinal)) return;
            // Substring(4) drops the four-character "s_w_" prefix. What remains is either a weapon
            // id or "base_artifactId".
            var fam = specId.Substring(4);
            ArtDef art = null;
            // Every artifact is checked and the loop does not break, so if several artifacts build
            // the same string, the last one wins.
            foreach (var a in Artifacts) if (fam == a.Base + "_" + a.Id) art = a;
            // For an artifact spec, the tree root comes from the artifact's base weapon. For any
            // other spec, the remainder itself is treated as a weapon id.
            var raiz = TreeRoot(art != null ? art.Base : fam);
            // Weapon specs of the tree are added only for an artifact spec. For a plain weapon
            // spec this step is skipped, and only artifact specs are added below.
            if (art != null)
                foreach (var w in Weapons.Values)
                    if (TreeRoot(w.Id) == raiz) { var s = "s_w_" + w.Id; if (!list.Contains(s)) list.Add(s); }
            // The spec's own artifact is excluded by reference. When art is null, every artifact
            // whose base is in the same tree is added.
            foreach (var a in Artifacts)
                if (a != art && TreeRoot(a.Base) == raiz) { var s = "s_w_" + a.Base + "_" + a.Id; if (!list.Contains(s)) list.Add(s); }
        }

        // ---------- Tesouro disputado ----------

        /// <summary>Tier do mapa para o tesouro, entre 2 e 4 (sem zona: 2).</summary>
        public static int TreasureTier(ZoneDef z) => Math.Clamp(z == null ? 2 : Math.Max(2, z.Tier), 2, 4);

        /// <summary>
        /// The map id is the zone id with "tmap_" in front. Any string is accepted, with no check
        /// that it names a treasure zone.
        /// </summary>
        public static string TreasureMapId(string zone) => "tmap_" + zone;

        /// <summary>
        /// Zona de tesouro do tier logo acima do da zona, sem cidades de outra facção.
        /// A própria zona se não houver.
        /// </summary>
        public static string TreasureUpZone(string zone, int faction)
        {
            // An unknown zone id is returned unchanged. bt starts at 99, above the highest
            // possible tier of 4, so the first eligible zone above zoneTier is always accepted.
            if (!Zones.TryGetValue(zone, out var z)) return zone;
            var best = zone;
            var bt = 99;
            var zoneTier = TreasureTier(z);
            foreach (var id in TreasureZones)
            {
                var c = Zones[id];
                var t = TreasureTier(c);
                // Only tiers strictly above the current zone are considered, and each accepted
                // tier must be lower than the best found so far. The result is the nearest higher
                // tier. Because "t >= bt" skips ties, the first zone of that tier in TreasureZones
                // is kept. For example, at tier 2 with candidates at tiers 4, 3 and 3, the first
                // tier-3 zone is returned. A tier-4 zone has no candidates and returns itself.
                if (t <= zoneTier || t >= bt) continue;
                // A zone is skipped only when it has a faction, that faction differs from the
                // caller's, and the zone is Safe. Unsafe zones of other factions remain eligible.
                if (c.Faction != 0 && c.Faction != faction && c.Safe) continue; // cidade de outra facção
                bt = t;
                best = id;
            }
            return best;
        }

        /// <summary>
        /// Zona de tesouro do maior tier até o pedido (2..4), sem cidades de outra facção.
        /// Null se não houver.
        /// </summary>
        public static string TreasureZoneFor(int tier, int faction)
        {
            string pick = null;
            var pickTier = -1;
            // The requested tier is clamped first, so 7 is treated as 4 and 0 as 2. pickTier
            // starts at -1, so any eligible zone at or below the tier can be the first pick.
            tier = Math.Clamp(tier, 2, 4);
            foreach (var id in TreasureZones)
            {
                var z = Zones[id];
                var t = TreasureTier(z);
                if (z.Safe && z.Faction != 0 && z.Faction != faction) continue; // zona de outra facção
                // Higher tiers win, while ties keep the zone seen first. For example, a request
                // for 3 over tiers 2, 4, 3 and 3 picks the 2, skips the 4, takes the first 3 and
                // skips the second 3. null comes back only when every zone is filtered out or
                // TreasureZones is empty.
                if (t > tier || t <= pickTier) continue;
                pickTier = t;
                pick = id;
            }
            return pick;
        }

        /// <summary>Registra a habilidade de artefato como 3ª habilidade da família base.</summary>
        static SkillDef ArtSk(string baseFam, SkillDef k)
        {
            // Ctl is true only when the buff id is non-null, exists in Buffs and is marked
            // IsControl. An unknown buff id counts as not control.
            bool Ctl(string id) => id != null && Buffs.TryGetValue(id, out var b) && b.IsControl;
            // The base family must be in Weapons and have at least three skills, because the third
            // one (index 2) supplies the unlock value.
            var fam = Weapons[baseFam];
            var third = fam.Skills[2];
            // The id depends only on the family, as baseFam + "_3x". A second artifact skill for
            // the same family therefore replaces the first one in Skills.
            k.Id = baseFam + "_3x";
            k.Slot = 2;
            k.Opt = 23;
            // Copying Unlock from the family's third skill makes the artifact skill become
            // available at the same point as the skill whose slot it takes.
            k.Unlock = third.Unlock;
            k.Ult = false;
            // A skill with a positive Cast gets " Conjuração: " and the CastText of that time
            // added to Desc. Any other skill gets " Instantânea.".
            k.Desc += k.Cast > 0f ? " Conjuração: " + CastText(k.Cast) + "." : " Instantânea.";
            // The first tag comes from the family, not the skill: "magia" for magic families and
            // "fisico" for all others.
            var tags = new List<string> { fam.Magic ? "magia" : "fisico" };
            if (Ctl(k.TargetBuff) || Ctl(k.TargetBuff2)) tags.Add("controle");
            if (k.Heal > 0f || k.AllyBuff != null) tags.Add("cura");
            // Each skill gets exactly one of "area" or "alvo-unico". A positive Radius or a Kind
            // of "cone" or "field" counts as area.
            tags.Add(k.Radius > 0f || k.Kind == "cone" || k.Kind == "field" ? "area" : "alvo-unico");
            // "defesa" needs an ally buff with a positive Shield and a skill with no damage
            // multiplier (Mult <= 0). A shielding skill that also deals damage does not get this
            // tag.
            if (k.AllyBuff != null && Buffs.TryGetValue(k.AllyBuff, out var ally) && ally.Shield > 0f && k.Mult <= 0f) tags.Add("defesa");
            // The tags are joined with '|' and wrapped in '|' on both ends, so every tag,
            // including the first and the last, sits between two separators. For example, a
            // physical family skill with radius and no heal gives "|fisico|area|".
            k.Tags = "|" + string.Join("|", tags) + "|";
            Skills[k.Id] = k;
            return k;
        }
    }
}
