/*
 * Fills the static event tables of GameData. BuildWorldEvents empties the boss, caravan, invasion
 * and expedition lists and edits existing agenda entries when AgendaOf finds them. It then defines
 * four boss families and, for tiers 1 to 4, passes the boss, caravan and raid ids to M. Caravans,
 * invasion spots and the victory blessing buff follow, and BuildExpeditions runs last.
 * BuildExpeditions fills Expeditions first, then handles the themed mobs, and only then walks that
 * list to set up each boss and call BuildExpZone. BuildExpZone lays out a fixed linear dungeon and
 * multiplies every coordinate by 1.25 at the end.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    public static partial class GameData
    {
        //─────── Eventos mundiais (rodízio simples) ───────
        [GameBuild(Order = 70)]
        static void BuildWorldEvents()
        {
            // Clearing first keeps a repeated build from appending duplicates to these four lists.
            // The Buffs entry further down is assigned by key, so it is replaced rather than
            // doubled.
            EvBosses.Clear(); Caravans.Clear(); Invasions.Clear(); Expeditions.Clear();
            Systems.Add("eventos");
            // Um chefão na vez: Sul às ter/qui/sáb, Norte às qua/sex/dom.
            var boss = AgendaOf("world_boss");
            // AgendaOf can return null, and then this block is skipped. The int cast truncates
            // DurMin, so a life of 90 seconds would give 1 minute.
            if (boss != null) { boss.At = new[] {1350}; boss.DurMin = (int)(Rules.EvBossLife / 60f); boss.Announce = false;
                boss.Text = "Rodízio: segunda nas zonas iniciais, terça, quinta e sábado no Ermo; quarta, sexta e domingo no Charco."; }
            // Invasão costeira aberta (até concluir ou o relógio virar).
            var inv = AgendaOf("invasion");
            // Same truncation as the boss duration: seconds are divided by 60 and the fraction is
            // dropped.
            if (inv != null) { inv.DurMin = (int)(Rules.EvInvSec / 60f); inv.Announce = false;
                inv.Text = "Costa dos Náufragos e Bosque de Sylva: defenda o Estandarte da sua facção."; }
            // Caravanas: agenda sem anúncio.
            foreach (var cid in new[] { "caravan_p", "caravan_e" })
            { var c = AgendaOf(cid); if (c != null) { c.Days = 96; c.DurMin = 10; c.Announce = false; } }

            // ══════ CONTEÚDO GENÉRICO ══════
            // Chefões de família por bioma: Pedra, Treant (floresta), Serpente (pântano), Mamute (estepe).
            EvBosses.Add(new EvBossDef { Family = "stone",   Name = "Colosso de Pedra", Model = "wboss_stone",   Fallback = "fortgolem", Element = "stone", Scale = 2.2f, Biomes = new[] { "ash", "alpine", "glacier", "plateau", "mountain" } });
            // The families differ only in data. Biomes lists the biome names each family is tied
            // to, and Fallback names another model id.
            EvBosses.Add(new EvBossDef { Family = "treant",  Name = "Treant Colossal",  Model = "wboss_treant",  Fallback = "troll",     Element = "poison", Scale = 2.4f, Biomes = new[] { "forest", "beach" } });
            EvBosses.Add(new EvBossDef { Family = "serpent", Name = "Serpente Colossal",Model = "wboss_serpent",Fallback = "medusa",    Element = "poison", Scale = 2.6f, Biomes = new[] { "swamp" } });
            EvBosses.Add(new EvBossDef { Family = "mammoth", Name = "Mamute Ancião",    Model = "wboss_mammoth", Fallback = "prey_rhino",Element = "frost",  Scale = 2.2f, Biomes = new[] { "steppe", "prairie" } });
            // For each tier from 1 to 4 the loop covers every boss family (16 ids from EvBossMob).
            // Per side it adds a cart, a guard and a banner, and it also adds the three raid mobs.
            for (var t = 1; t <= 4; t++)
            {
                foreach (var bd in EvBosses)
                    M(EvBossMob(bd, t), bd.Name, bd.Model, t, 2, x => {
                        x.Role = "event"; x.Fallback = bd.Fallback; x.Scale = bd.Scale; x.Element = bd.Element; x.ChestTier = 0;
                        x.SilverMin = x.SilverMax = 0; x.Aggro = 30f; x.Range = 4.5f; x.Speed = 3.6f; x.AtkInterval = 2f;
                        // Hit points are the product of RefDps for the tier and three rule
                        // factors, truncated by the cast. Silver and chest tier are zeroed on the
                        // lines just above.
                        x.Hp = (int)(RefDps(t) * Rules.EvBossDpsShare * Rules.EvBossSec * Rules.EvBossFloor);
                        x.SlamCd = 9f; x.LeapCd = 9f; x.BarrageCd = 7f; x.PullCd = 14f; x.ShoutCd = 18f;
                    });
                // Caravana por lado: carroça imóvel, guardas e estandarte.
                foreach (var k in new[] { "p", "e" })
                {
                    // tt is declared inside the loop body, so each pass gives the cart and banner
                    // lambdas their own copy of the tier.
                    var pir = k == "p"; var tt = t;
                    // k "p" picks the Maré Negra names and models, and the other value picks the
                    // Sylvaris ones. Ids end in _t plus the tier, for example ev_cart_p_t3.
                    M($"ev_cart_{k}_t{t}", pir ? "Carroça da Maré Negra" : "Carroça de Sylvaris", pir ? "cart_trader" : "cart_2", t, 0,
                        x => { x.Role = "prop"; x.Passive = true; x.Speed = 0f; x.Aggro = 0f; x.Hp = (int)(Rules.EvCartHp * Rules.TierMult[tt]);
                               // Cart hit points scale by TierMult[tt]. Banner hit points below
                               // scale linearly with the tier instead, so tier 3 gets EvBannerHp
                               // times 3.
                               x.Xp = Rules.MobXp(tt, 1); x.SilverMin = x.SilverMax = 0; x.Scale = 1f; });
                    // The guard multiplies by 1.5 the Hp that x already holds when the lambda
                    // runs. The archer below does the same with 0.85, so both depend on the value
                    // set before the callback.
                    M($"ev_guard_{k}_t{t}", pir ? "Guarda da Maré Negra" : "Guarda de Sylvaris", pir ? "guard_pirate" : "guard_elf", t, 0,
                        x => { x.Role = "event"; x.Fallback = pir ? "renegade" : "darkelf"; x.Aggro = 0f; x.Hp = (int)(x.Hp * 1.5f); x.Speed = 4.4f; x.LeapCd = 13f; });
                    M($"ev_banner_{k}_t{t}", pir ? "Estandarte da Maré Negra" : "Estandarte de Sylvaris", pir ? "terr_banner_0" : "terr_banner_2", t, 0,
                        x => { x.Role = "prop"; x.Passive = true; x.Speed = 0f; x.Aggro = 0f; x.Hp = (int)(Rules.EvBannerHp * tt); x.Xp = 0; x.SilverMin = x.SilverMax = 0; });
                }
                // Ataque a caravana: bandidos (corpo-a-corpo e arco) e o arauto do vilão.
                M($"ev_bandit_t{t}", "Bandido da Estrada", "bandit", t, 0, x => { x.Role = "event"; x.Fallback = "dg_nomad"; x.Aggro = 18f; x.Speed = 4.6f; x.LeapCd = 13f; x.SprintCd = 7f; });
                M($"ev_bandit_archer_t{t}", "Besteiro da Estrada", "bandit_archer", t, 0,
                    x => { x.Role = "event"; x.Fallback = "dg_nomad"; x.Ranged = true; x.Range = 16f; x.Aggro = 20f; x.Hp = (int)(x.Hp * 0.85f); x.RecoilCd = 6f; });
                // The herald's fallback switches at tier 3: tiers 1 and 2 use goblin_chief, tiers
                // 3 and 4 use orc_hero. Its Hp and Xp are four times the incoming values, and Dmg
                // is 1.4 times, truncated.
                M($"ev_herald_t{t}", "Arauto de Morgath", "herald_morgath", t, 0,
                    x => { x.Role = "event"; x.Fallback = t >= 3 ? "orc_hero" : "goblin_chief"; x.Hp *= 4; x.Dmg = (int)(x.Dmg * 1.4f);
                           x.Scale = 1.45f; x.Xp *= 4; x.LeapCd = 10f; x.BarrageCd = 12f; x.Aggro = 16f; });
            }
            // Cart and Guard carry the id prefix without the _t suffix used when those ids were
            // built above. Owner is 1 here and 2 for the Sylvaris caravan. Path is a flat float
            // array with 14 values here and 12 in the other caravan.
            Caravans.Add(new CaravanDef { Id = "caravan_p", Name = "Caravana da Maré Negra",
                Zone = "ermo", Owner = 1, Cart = "ev_cart_p", Guard = "ev_guard_p", CartName = "Carroça da Maré Negra",
                Path = new[] { -40f,-235f, -60f,-170f, -55f,-80f, -40f,10f, 10f,100f, 20f,180f, 0f,250f } });
            Caravans.Add(new CaravanDef { Id = "caravan_e", Name = "Caravana de Sylvaris",
                Zone = "charco", Owner = 2, Cart = "ev_cart_e", Guard = "ev_guard_e", CartName = "Carroça de Sylvaris",
                Path = new[] { 255f,0f, 200f,-60f, 60f,-95f, -60f,-85f, -200f,-30f, -255f,0f } });
            // Both spots use the same X, Z and portal coordinates and differ only by zone id.
            Invasions.Add(new InvasionSpot { Zone = "costa",  X = 60f, Z = -110f, PortalX = 90f,  PortalZ = -50f });
            Invasions.Add(new InvasionSpot { Zone = "bosque", X = 60f, Z = -110f, PortalX = 90f, PortalZ = -50f });
            // Bênção: buff de coleta ao vencer na zona.
            Buffs["ev_blessing"] = new BuffDef { Id = "ev_blessing", Name = "Bênção da Vitória (+" + Math.Round(Rules.EvBlessGather * 100) + "% de coleta neste mapa)",
                Dur = Rules.EvBlessSec, GatherMul = 1f + Rules.EvBlessGather };
            // Expeditions was cleared at the start, so BuildExpeditions begins with an empty list.
            BuildExpeditions();
        }

        // ── Expedições: dungeons para grupos com chefe no fim.
        static void BuildExpeditions()
        {
            // Local helper that only appends an ExpDef. Bosses and zones are built later from
            // these entries, so the order of these calls sets the order they are handled.
            void E(string id, string name, string theme, string tpl, int tier, string boss, string bossModel, string bossFallback, string desc)
            {
                Expeditions.Add(new ExpDef { Id = id, Name = name, Theme = theme, Tpl = tpl, Tier = tier,
                    BossName = boss, BossModel = bossModel, BossFallback = bossFallback, Desc = desc });
            }
            // Tier runs from 2 to 5 across the six entries, and only vigilia is above 4.
            E("motim",    "O Motim do Maré-Alta", "pirate", "minas",       2, "Capitão Vane, o Amotinado", "exp_vane",    "butcher",
              "Os amotinados tomaram o porão do Maré-Alta. Retome o navio e derrube o capitão.");
            E("farol",    "Contrabando no Farol", "pirate", "minas",       4, "Rainha Corsária Morwen",    "exp_morwen",  "renegade",
              "Contrabandistas escondem armas nas grutas sob o farol. Feche a rota deles.");
            E("raizes",   "Raízes Doentes",       "elf",    "bastiao",     2, "Druida da Podridão",        "exp_druid",   "witch",
              "Elfos Sombrios envenenam as raízes do bosque. Ache a fonte da doença.");
            E("menir",    "O Menir Silenciado",   "elf",    "bastiao",     4, "Sentinela do Menir",        "exp_sentinel","fortgolem",
              "O menir antigo parou de cantar. Algo o guarda por dentro.");
            E("afogados", "Cripta dos Afogados",  "undead", "catacumbas",  3, "Senhor dos Afogados",       "exp_drowned", "dg_tormented",
              "Os mortos do naufrágio levantaram na cripta da costa.");
            E("vigilia",  "A Última Vigília",     "undead", "catacumbas",  5, "O Último Vigia",            "exp_watcher", "dg_undead_knight",
              "A guarda morta-viva ainda vigia a fortaleza. Ponha fim à vigília.");

            // ── Monstros por tema: modelos e nomes.
            var theme = new Dictionary<string, (string A, string B, string E4, string A5, string B5, string E5)>
            {
                // A, B and E4 are passed to M in the model position and A5, B5 and E5 in the name
                // position, matching the order used for bd.Name and bd.Model earlier.
                ["pirate"] = ("renegade",  "renegade", "skeleton2", "Amotinado",        "Arcabuzeiro Amotinado",  "Contramestre Amotinado"),
                ["elf"]    = ("darkelf",   "darkelf",  "spirit",    "Elfo Sombrio Corrompido", "Arqueiro Sombrio","Guardião Corrompido"),
                ["undead"] = ("dg_skel_soldier","dg_ghost","dg_skel_knight","Afogado Errante","Espectro do Naufrágio","Cavaleiro Afogado"),
            };
            // For tiers 1 to 4, each of the three themes gets a melee a, a ranged b and an elite
            // e, which makes 36 ids from ExpMob.
            for (var t = 1; t <= 4; t++)
            {
                foreach (var th  in theme)
                {
                    var v = th.Value;
                    M(ExpMob(th.Key,"a",t), v.A5, v.A, t, 0, x => { x.Role="exp"; x.Speed=4.6f; });
                    // The ranged mob scales the Hp already on x by 0.85, as the bandit archer
                    // does.
                    M(ExpMob(th.Key,"b",t), v.B5, v.B, t, 0, x => { x.Role="exp"; x.Ranged=true; x.Range=16f; x.Hp=(int)(x.Hp*0.85f); x.RecoilCd=6f; });
                    // Elite dá essência e pode puxar.
                    L(M(ExpMob(th.Key,"e",t), v.E5, v.E4, t, 1, x => { x.Role="exp"; x.Scale=1.35f; x.LeapCd=9f;
                        // The elite's M result goes through L with "essence_t" plus the tier,
                        // 0.5f, 1 and 2.
                        x.BarrageCd=10f; x.PullCd=12f; x.ShoutCd=16f; }), "essence_t"+t, 0.5f, 1, 2);
                }
            }
            foreach (var ex in Expeditions)
            {
                // The boss tier comes from MobTier, not from Tier, and the same value builds the
                // essence_t and dmap_t ids.
                var t = ex.MobTier;
                // Only vigilia (Tier 5) gets the 1.3 factor; the other five keep 1.
                var hp = ex.Tier > 4 ? 1.3f : 1f; // Acima do T4 o chefe fica mais forte.
                // L is applied twice: the inner call gets the essence_t id, 1f, 2 and 4, and the
                // outer call gets the dmap_t id, 0.15f, 1 and 1.
                L(L(M("exp_"+ex.Id+"_boss", ex.BossName, ex.BossModel, t, 2, x => {
                    x.Role = "exp"; x.Fallback = ex.BossFallback; x.Scale = ex.BossScale;
                    x.Aggro = 26f; x.Range = 3.8f; x.Hp = (int)(x.Hp * hp); x.Dmg = (int)(x.Dmg * hp);
                    x.LeapCd = 9f; x.BarrageCd = 8f; x.SlamCd = 12f; x.PullCd = 14f; x.ShoutCd = 18f;
                    // This override runs last, so for mob tiers 1 and 2 it replaces the Hp and Dmg
                    // set above, including the 1.3 factor, with the MobHp and MobDmg values.
                    if (t <= 2) { x.Hp = (int)Rules.MobHp(t, 2, true); x.Dmg = (int)Rules.MobDmg(t, 2, true); }
                }), "essence_t"+t, 1f, 2, 4), "dmap_t"+t, 0.15f, 1, 1);
                // The zone is built right after its boss id is set up, and the zone places that id
                // by name.
                BuildExpZone(ex);
            }
        }

        static void BuildExpZone(ExpDef ex)
        {   // Layout da dungeon do grupo.
            var t = ex.MobTier;
            // FindIndex returns -1 when no template's Id equals ex.Tpl, and indexing with -1
            // then throws. Every expedition's Tpl needs a matching entry in DungeonTpls.
            var tplIdx = Array.FindIndex(DungeonTpls, dt => dt.Id == ex.Tpl); // Tema de dungeon do mapa.
            // Seed comes from id length and tier: motim gives 401 + 5*17 + 2 = 488. The zone Id is
            // ex.Zone, not ex.Id.
            var z = Z(new ZoneDef { Id = ex.Zone, Name = ex.Name, Kind = "dungeon", Tier = t, Instance = "party",
                Biome = DungeonTpls[tplIdx].Biome, Tpl = ex.Tpl, Pvp = false, Seed = 401 + ex.Id.Length*17 + ex.Tier, Size = 300f });
            // The description shows ex.Tier, not the mob tier held in t.
            z.Desc = $"Expedição T{ex.Tier} (1 a "+Rules.ExpMax+" jogadores, sem perda de itens). " + ex.Desc;
            // A, B and E rebuild the same ids created in BuildExpeditions, through ExpMob with the
            // theme and the mob tier.
            var A = ExpMob(ex.Theme,"a",t); var B = ExpMob(ex.Theme,"b",t); var E = ExpMob(ex.Theme,"e",t);
            var boss = "exp_" + ex.Id + "_boss";
            void PlaceCamp(string mob, float cx, float cz, float r, int n) => Camp(z, mob, cx, cz, r, n);
            var cell = 8f; // Profundidade em células de 8m; no fim tudo é ampliado em 25%.
            // Rooms and halls alternate along Z from -14 to 13 cells with no gaps. Halls are 8
            // units wide, most rooms 32, the central room 40 and the boss room 48, all centred on
            // X = 0.
            Rm(z,   -8f,-14f*cell,   8f, -12f*cell, "entry");
            Rm(z,  -4f,-12f*cell,  4f, -11f*cell,"hall");
            Rm(z, -16f,-11f*cell, 16f,  -8f*cell,"room");
            Rm(z,  -4f, -8f*cell,  4f,  -7f*cell,"hall");
            Rm(z, -16f, -7f*cell, 16f,  -4f*cell,"room");
            Rm(z,  -4f, -4f*cell,  4f,  -3f*cell,"hall");
            Rm(z, -20f, -3f*cell, 20f,  0f,"room");
            Rm(z,  -4f,  0f,  4f,   1f*cell,"hall");
            Rm(z, -16f,  1f*cell, 16f,   4f*cell,"room");
            Rm(z,  -4f,  4f*cell,  4f,   5f*cell,"hall");
            Rm(z, -16f,  5f*cell, 16f,   8f*cell,"room");
            Rm(z,  -4f,  8f*cell,  4f,   9f*cell,"hall");
            Rm(z, -24f,  9f*cell, 24f,  13f*cell,"boss"); // Sala maior: chefe da expedição.
            // Spawn sits at Z = -104 before scaling, inside the entry room (-112 to -96). After
            // scaling it becomes -130.
            z.SpawnX = 0; z.SpawnZ = -13f*cell;
            // The exit portal sits at Z = -110, also in the entry room, and at -137.5 after
            // scaling.
            Portal(z,"p_exit","@home","Sair da expedição",0,-13.75f*cell,0);
            PlaceCamp(A, 0, -9.5f*cell,8f,5);
            PlaceCamp(A, 0, -5.75f*cell,8f,4); PlaceCamp(B,0,-4.75f*cell,6f,2);
            PlaceCamp(A, 0, -1.75f*cell,10f,5);
            // The elite at Z = -8 lies in the central room (-24 to 0). Camp radii use the same
            // units as the rooms.
            PlaceCamp(E, 0, -1.0f*cell,4f,1);
            PlaceCamp(A, 0,  2.25f*cell,8f,4); PlaceCamp(B,6, 3.25f*cell,6f,2);
            PlaceCamp(A, 0,  6.25f*cell,8f,4); PlaceCamp(B,-6, 7.0f*cell,6f,2);
            PlaceCamp(E, 0, 7.0f*cell,4f,1); // Guarda de elite anterior ao chefe.
            // The boss camp at Z = 92 is inside the boss room (72 to 104), and at 115 after
            // scaling. Across all calls, the last PlaceCamp argument sums to 25 for A, 6 for B, 2
            // for E and 1 for the boss.
            PlaceCamp(boss, 0, 11.5f*cell, 5f, 1); // Um chefe único na sala final.
            PlaceCamp(A, 0, 10.25f*cell,8f,3);
            // Scaling must run after every room, camp and portal is added, or anything added later
            // would stay on the unscaled 8 m grid. For example, the boss room's far edge moves
            // from 104 to 130.
            foreach (var r in z.Rooms) { r.X0 *= 1.25f; r.Z0 *= 1.25f; r.X1 *= 1.25f; r.Z1 *= 1.25f; }
            foreach (var c in z.Camps) { c.X *= 1.25f; c.Z *= 1.25f; c.R *= 1.25f; }
            foreach (var p in z.Portals) { p.X *= 1.25f; p.Z *= 1.25f; }
            // Spawn is scaled separately because it is a plain field on z, not in any of the three
            // lists.
            z.SpawnX *= 1.25f; z.SpawnZ *= 1.25f;
        }
    }
}
