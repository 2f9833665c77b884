/*
 * Defines the mob roster, camp warriors, armour skills and skill tags, and places camps,
 * resources, portals and NPCs in zones. BuildMobs fills the mob table through nested helper calls
 * and ends by calling BuildCampMobs, whose ids follow the "{prefix}_{role}_t{tier}" pattern that
 * Site rebuilds when it lays out a camp. ApplyMobSkills then walks every registered mob and fills
 * in cooldowns still at zero or below, chosen by rank, so values set here survive.
 * ApplyWeaponRoles sets the Magic flags that TagSkills reads, so tagging has to run after it for
 * magic weapons to get "magia". The zone helpers only append definitions to lists on a ZoneDef; Z
 * stores the zone in Zones by Id.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    public static partial class GameData
    {
        /// <summary>
        /// Each line nests calls so the outer call receives the inner one's result, with the
        /// innermost call being M and its lambda setting fields on the mob. Order matters only
        /// where later lines refer back to ids registered here, as the Thrower lines do.
        /// </summary>
        static void BuildMobs()
        {
            // fauna: passiva, não ataca
            L(L(M("chicken_wild", "Galinha Selvagem", "chicken", 1, 0, m => { m.Passive = true; m.Hp = 30; m.Xp = 4; m.Speed = 3f; }), "meat", 1f, 1, 1), "egg", RollStart, 1, 1);
            // Unlike the chicken's fixed 30, the deer's lambda scales whatever Hp the mob already
            // holds, so it depends on Hp having a value before the edit runs.
            Beast(M("deer", "Cervo", "deer", 1, 0, m => { m.Passive = true; m.Hp = (int)(m.Hp * 0.75f); m.Speed = 6.5f; }));
            Beast(M("boar", "Javali", "boar", 1, 0, m => { m.Speed = 4.6f; }));
            // Three nested L calls each add one item id with its own chance and count range.
            L(L(L(M("crab", "Crocodilo do Mangue", "crab", 1, 0, m => { m.Speed = 3.4f; m.Hp = (int)(m.Hp * 1.15f); m.Scale = .5f; }), "meat", .8f, 1, 2), "ore_t1", .3f, 1, 1), "saltfish", .75f, 1, 3);
            Beast(M("wolf", "Lobo", "wolf", 1, 0, m => { m.Speed = 4.9f; m.Aggro = 15f; }));
            L(Monster(M("goblin", "Anão Saqueador", "goblin", 1, 0)), "fiber_t1", RollStart, 1, 2);
            // chefões de borda
            Monster(Beast(M("alpha_wolf", "Lobo Alfa", "wolf", 1, 1, m => { m.Speed = 5.1f; })));
            Monster(M("goblin_chief", "Grak, o Açougueiro", "butcher", 1, 2, x => { x.BarrageCd = 9f; }));
            Beast(M("bear", "Urso Pardo", "bear", 2, 0, m => { m.Speed = 5f; }));
            Monster(L(M("spider", "Aranha da Mata", "spider", 2, 0, m => { m.Speed = 5.2f; }), "fiber_t2", .8f, 1, 3));
            L(Monster(M("skeleton", "Esqueleto Náufrago", "skeleton", 2, 0)), "ore_t2", .3f, 1, 2);
            // os poucos cabeças-ocas renegados, bandidos pelo mar sem mestre
            L(L(Monster(M("renegade", "Renegado", "renegade", 2, 0, m => { m.Ranged = true; m.Range = 16f; })), "cloth_t1", .3f, 1, 1), "saltfish", .5f, 1, 2);
            Monster(M("skeleton_captain", "Capitão Esquecido", "skeleton2", 2, 1));
            Monster(SoloBoss(M("forest_witch", "Bruxa do Bosque", "witch", 2, 2, m => { m.Ranged = true; m.Range = 18f; })));
            L(Monster(M("troll", "Troll do Charco", "troll", 3, 0, m => { m.Speed = 3.8f; m.Scale = 1.3f; })), "hide_t3", .6f, 1, 2);
            L(Monster(M("darkelf", "Elfo Sombrio", "darkelf", 3, 0, m => { m.Speed = 5; })), "cloth_t2", .3f, 1, 1);
            L(Monster(M("orc", "Orc Saqueador", "orc", 3, 0)), "bar_t2", .3f, 1, 1);
            Beast(M("dire_bear", "Urso Atroz", "bear", 3, 0, m => { m.Speed = 5.2f; m.Scale = 1.3f; }));
            Monster(M("orc_warlord", "Senhor da Guerra Orc", "orc", 3, 1));
            Monster(M("medusa", "Medusa, a Petrificante", "medusa", 3, 2, m => { m.Ranged = true; m.Range = 16f; }));
            L(Monster(M("golem", "Golem Elemental", "golem", 4, 0, m => { m.Speed = 3.4f; m.Scale = 1.3f; })), "ore_t4", .6f, 1, 3);
            Monster(M("demon", "Demônio Rubro", "demon", 4, 0, m => { m.Speed = 5.4f; }));
            L(Monster(M("spirit", "Espírito Atormentado", "spirit", 4, 0, m => { m.Ranged = true; m.Range = 18f; })), "fiber_t4", .5f, 1, 2);
            Beast(M("drake_bear", "Fera Dracônica", "bear", 4, 0, m => { m.Scale = 1.6f; m.Speed = 5.4f; }));
            Monster(M("fort_golem", "Golem da Fortaleza", "fortgolem", 4, 1));
            L(Monster(M("evil_god", "Avatar do Deus Caído", "evilgod", 4, 2, m => { m.Ranged = true; m.Range = 20f; m.Scale = 2f; })), "war_token", 1f, 2, 4);
            // monstros que arremessam
            Thrower("goblin", "Anão Arremessador", "axe", 13f);
            Thrower("skeleton", "Esqueleto Arpoador", "spear", 15f);
            Thrower("troll", "Troll Arremessador", "rock|log", 16f);
            Thrower("darkelf", "Elfo Sombrio Lanceiro", "spear", 16f);
            Thrower("orc", "Orc Lanceiro", "spear", 15f);
            Thrower("golem", "Golem Lançador", "rock", 16f);
            Thrower("demon", "Demônio Incendiário", "fire", 16f);
            // os quatro titãs que viviam espalhados pelo mapa, um por arquipélago
            Titan("titan_frost", "Leviatã Glacial", "kaiju_01", "frost", m => { m.SlamCd = 9f; m.BarrageCd = 7f; }); // rei dos gelos
            Titan("titan_fire", "Colosso Rubro", "kaiju_02", "fire", m => { m.SlamCd = 9f; m.BarrageCd = 6f; }); // vulcão
            Titan("titan_swamp", "Rei do Pântano", "kaiju_03", "poison", m => { m.SlamCd = 8f; m.BarrageCd = 7f; }); // pântano
            Titan("titan_ape", "Gorila Ancestral", "kaiju_04", "stone", m => { m.SlamCd = 10f; m.LeapCd = 8f; m.Throw = "rock"; m.Range = 14f; }); // ilha ao sul
            // guerreiros dos acampamentos, por tema e tier — o líder e os arqueiros têm modelos próprios
            for (int g = 1; g <= 3; g++) BuildCampMobs("goblin", g);
            for (int g = 3; g <= 4; g++) BuildCampMobs("orc", g);
        }

        // O prefixo dos ids (goblin/orc) é o mesmo do tema, como os de sempre
        public static string CampPrefix(string theme) => theme == "goblin" ? "goblin" : "orc";

        // Nome na placa do centro, conforme o tema
        public static string CampName(string theme) =>
            theme == "goblin" ? "Acampamento Goblin" :
            theme == "orc" ? "Acampamento de Guerra Orc" : "Fortim de Guerra Orc";

        // Um acampamento: o líder no centro e os outros num anel.
        static void Site(ZoneDef z, string theme, int tier, float x, float zz, float yaw)
        {
            // The id uses the zone's site count before this site is added, so the first camp in
            // zone "z" gets "z_camp0", the next "z_camp1". Only "orcfort" gets the wider 20 m
            // ring.
            var site = new CampSite { Id = z.Id + "_camp" + z.Sites.Count, Theme = theme, Tier = tier, X = x, Z = zz, Yaw = yaw,
                R = theme == "orcfort" ? 20f : 16f, Name = CampName(theme) };
            z.Sites.Add(site);
            var comp = CampComp[theme];
            // The total of all counts splits the circle into equal slots. If the composition is
            // empty, neither loop runs and nothing is divided.
            int total = 0; foreach (var c in comp) total += c.count;
            int idm = 0;
            foreach (var c in comp)
            for (int k = 0; k < c.count; k++)
            {
                // The slot angle is offset by yaw, converted from degrees to radians. The leader
                // also takes a slot, but its radius of 0 keeps it at the centre.
                double ang = (idm++) * Math.PI * 2 / total + yaw * Math.PI / 180.0;
                // With R = 16, archers stand at 12.8 m, shamans, banners and beastmasters at 4.8
                // m, and every other role at 8.8 m.
                float rr = c.role == "leader" ? 0f : c.role == "archer" ? site.R * 0.8f : c.role == "shaman" || c.role == "banner" || c.role == "beastmaster" ? site.R * 0.3f : site.R * 0.55f;
                // The mob id is composed exactly as BuildCampMobs names it, so every role in the
                // composition needs a matching MakeMob for that prefix and tier. A respawn of
                // 99999 keeps the leader down far longer than the others' 90.
                z.Camps.Add(new CampDef { Mob = CampPrefix(theme) + "_" + c.role + "_t" + tier, X = x + (float)Math.Sin(ang) * rr, Z = zz + (float)Math.Cos(ang) * rr,
                    R = 1.5f, Count = 1, Respawn = c.role == "leader" ? 99999 : 90, Site = site.Id, Leader = c.role == "leader" });
            }
        }
        // T1-3 são goblins; T3-4 são orcs. Orc mantém os reforços de domador e estandarte, e ganha o Herói/Rei no comando.
        static void BuildCampMobs(string pre, int tier)
        {
            // Goblin camp mobs go through Beast and orc ones through Monster. The same flag picks
            // the extra item: "fiber_t" plus tier for goblins and "hide_t" plus tier for orcs, for
            // example "hide_t4".
            bool gob = pre == "goblin";
            string mat = gob ? "fiber_t" : "hide_t";
            // Every camp mob gets one extra L call with RollStart and a 1 to 2 range, and "
            // T{tier}" is appended to its display name.
            void MakeMob(string role, string nm, string model, Action<MobDef> edit) => L(gob ? Beast(M($"{pre}_{role}_t{tier}", $"{nm} T{tier}", model, tier, 0, edit)) : Monster(M($"{pre}_{role}_t{tier}", $"{nm} T{tier}", model, tier, 0, edit)), mat + tier, RollStart, 1, 2);
            if (gob)
            {
                MakeMob("raider", "Goblin Saqueador", "goblin_raider", null);
                MakeMob("scout", "Goblin Batedor", "goblin_scout", x => { x.Speed = 5.4f; x.Hp = (int)(x.Hp * .8f); x.SprintCd = 6f; });
                MakeMob("archer", "Goblin Arqueiro", "goblin_archer", x => { x.Ranged = true; x.Range = 18f; x.Hp = (int)(x.Hp * .8f); x.AtkInterval = 2.2f; });
                MakeMob("shaman", "Goblin Xamã", "goblin_shaman", x => { x.Ranged = true; x.Range = 14f; x.Hp = (int)(x.Hp * .85f); x.HealCd = 8f; x.NetCd = 11f; });
                // Multipliers act on the Hp, Dmg, Xp and silver values already present, so a 100
                // Hp, 10 Dmg base becomes 300 Hp and 15 Dmg. Integer casts truncate: 11 Dmg
                // becomes 16, not 16.5.
                MakeMob("leader", "Chefe Goblin", "goblin_chief", x => { x.Leader = true; x.Hp *= 3; x.Dmg = (int)(x.Dmg * 1.5f); x.Scale = 1.3f; x.SootCd = 10f; x.SlamCd = 12f; x.Xp *= 3; x.SilverMin *= 4; x.SilverMax *= 4; });
                // The early return keeps goblins from getting any of the orc roles below, so
                // goblin camps have no banner, beastmaster or beast mobs.
                return;
            }
            MakeMob("grunt", "Orc Guerreiro", "orc_grunt", x => x.Hp = (int)(x.Hp * 1.25f));
            MakeMob("gladiator", "Orc Gladiador", "orc_gladiator", x => { x.Hp = (int)(x.Hp * 1.3f); x.Dmg = (int)(x.Dmg * 1.15f); });
            MakeMob("assassin", "Orc Assassino", "orc_assassin", x => { x.Speed = 5.6f; x.BlinkCd = 12f; x.Hp = (int)(x.Hp * .9f); });
            MakeMob("scout", "Orc Batedor", "orc_scout", x => { x.Speed = 5.4f; x.Hp = (int)(x.Hp * .8f); x.SprintCd = 6f; });
            MakeMob("archer", "Orc Arqueiro", "orc_archer", x => { x.Ranged = true; x.Range = 18f; x.Hp = (int)(x.Hp * .8f); x.AtkInterval = 2.2f; });
            // The same "shaman" role id is kept at every tier. Only the model changes at tier 4,
            // so camp compositions need no change.
            MakeMob("shaman", "Orc Xamã", tier >= 4 ? "orc_mystic" : "orc_shaman", x => { x.Ranged = true; x.Range = 14f; x.Hp = (int)(x.Hp * .85f); x.HealCd = 8f; x.NetCd = 11f; }); // T4 usa o modelo do orc mystic
            MakeMob("banner", "Orc Porta-Estandarte", "orc_banner", x => { x.Hp = (int)(x.Hp * 1.2f); x.Dmg = (int)(x.Dmg * .6f); x.RecoilCd = 4f; });
            MakeMob("beastmaster", "Orc Domador", "orc_beastmaster", x => { x.Hp = (int)(x.Hp * 1.3f); });
            // o reforço invocado: um lobo de guerra rápido e frágil
            MakeMob("beast", "Lobo de Guerra", "wolf", x => { x.Speed = 6f; x.Hp = (int)(x.Hp * .6f); x.AggroFar = true; x.SprintCd = 6f; x.Fallback = "wolf"; });
            // The leader's edit is the same as the goblin chief's. Only the name and model change
            // at tier 4.
            MakeMob("leader", tier >= 4 ? "Rei Orc" : "Herói Orc", tier >= 4 ? "orc_king" : "orc_hero", x => { x.Leader = true; x.Hp *= 3; x.Dmg = (int)(x.Dmg * 1.5f); x.Scale = 1.3f; x.SootCd = 10f; x.SlamCd = 12f; x.Xp *= 3; x.SilverMin *= 4; x.SilverMax *= 4; });
        }

        static void ApplyWeaponRoles()
        {
            TuneWeapon("sword", 1.1f, 3, 0); // tanque
            TuneWeapon("hammer", 1.1f, 3, 1); // tanque
            TuneWeapon("boardaxe", 1.1f, 3, 0); // tanque pesado
            foreach (var k in new[] { "axes", "sabre", "rapier", "spear" }) TuneWeapon(k, 1f, 1.2f, -1);
            foreach (var k in new[] { "pistol", "rifle", "bow", "bomb", "blunderbuss", "dualpistol" }) TuneWeapon(k, .85f, 1f, -1);
            foreach (var k in new[] { "staff", "frost", "occult", "coral" }) TuneWeapon(k, .8f, 1f, -1);
            foreach (var k in new[] { "flask", "life" }) TuneWeapon(k, .9f, 1f, -1); // alquimia e vida
            // TryGetValue skips absent keys without error. TagSkills reads this flag to choose
            // "magia" or "fisico", so this must run before it.
            foreach (var k in new[] { "staff", "frost", "occult", "coral", "life", "flask" }) if (Weapons.TryGetValue(k, out var w)) w.Magic = true;
        }

        // Habilidade base do item de armadura.
        public static SkillDef ArmorSkill(string type, string slot)
        {
            // Returns the first match in the collection's order, or null. The nine armour skills
            // below each have a distinct type and slot pair, so order does not decide among them.
            foreach (var s in ArmorSkills.Values) if (s.ArmorType == type && s.ArmorSlot == slot) return s;
            return null;
        }

        static void BuildArmorSkills()
        {
            AddArmorSkill("ar_purify", "cloth", "chest", "Purificação", "self", 30, "remove os efeitos negativos e cria um escudo de 15% da vida por 3 s.", s => { s.Cleanse = true; s.Buff = "ar_purify"; });
            AddArmorSkill("ar_frenzy", "leather", "chest", "Frenesi", "self", 30, "+25% de velocidade de ataque por 5 s.", s => { s.Buff = "ar_frenzy"; });
            AddArmorSkill("ar_bulwark", "plate", "chest", "Muralha de Placas", "self", 35, "-40% de dano sofrido por 4 s, provoca os monstros a até 8 m e empurra os inimigos colados.", s => { s.Buff = "ar_bulwark"; s.Radius = 8f; });
            AddArmorSkill("ar_silence", "cloth", "head", "Silêncio", "ground", 25, "área de 4 m (até 15 m): os inimigos ficam 2 s sem usar habilidades; monstros perdem o preparo.", s => { s.Range = 15f; s.Radius = 4f; s.TargetBuff = "silence"; });
            AddArmorSkill("ar_mark", "leather", "head", "Olho do Caçador", "ground", 25, "marca os inimigos numa área de 5 m (até 25 m): +15% de dano sofrido por 5 s.", s => { s.Range = 25f; s.Radius = 5f; s.TargetBuff = "mark"; });
            AddArmorSkill("ar_warcry", "plate", "head", "Grito de Guerra", "self", 25, "provoca os monstros a até 7 m e deixa os inimigos lentos (-30%) por 3 s.", s => { s.Radius = 7f; s.TargetBuff = "shout"; });
            AddArmorSkill("ar_blink", "cloth", "boots", "Passo Arcano", "blink", 20, "teleporte de até 8 m na direção da mira.", s => { s.Range = 8f; });
            AddArmorSkill("ar_sprint", "leather", "boots", "Disparada", "self", 20, "+50% de velocidade de movimento por 3 s.", s => { s.Buff = "ar_sprint"; });
            AddArmorSkill("ar_charge", "plate", "boots", "Investida", "dash", 22, "avança até 10 m; o primeiro inimigo do caminho fica atordoado 0,5 s.", s => { s.Range = 10f; s.Width = 1.6f; s.TargetBuff = "stun05"; });
        }

        // Passiva total da peça na configuração.
        public static string ArmorPassive(string type, int pts)
        {
            // Scales a per-point fraction by pts and by 100, rounds to one decimal (Math.Round
            // defaults to round-half-to-even), and swaps the invariant dot for a comma. For
            // example, 0.015 with 3 points gives 4.5 and shows as "4,5%".
            string P(float v) => Math.Round(v * pts * 100f, 1).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "%";
            if (type == "cloth") return "Tecido: +" + P(Rules.ClothMagic) + " de dano de magia e cura, -" + P(Rules.ClothCd) + " de recarga, -" + P(Rules.ClothCast) + " de tempo de conjuração.";
            if (type == "leather") return "Couro: +" + P(Rules.LeatherAtk) + " de velocidade de ataque, +" + P(Rules.LeatherMove) + " de velocidade, -" + P(Rules.LeatherMobCd) + " de recarga de mobilidade, +" + P(Rules.LeatherLeech) + " de roubo de vida.";
            // Any type other than cloth or leather falls through to the plate text. The damage
            // penalty is shown at half the Rules value.
            return "Placas: +" + P(Rules.PlateThreat) + " de ameaça, +" + P(Rules.PlateCcOut) + " na duração do controle aplicado, -" + P(Rules.PlateCcIn) + " no controle sofrido, -" + P(Rules.PlateBlock) + " de dano bloqueando; -" + P(Rules.PlateDmgPenalty / 2f) + " de dano e +" + P(Rules.PlateCast) + " de conjuração.";
        }

        /// <summary>
        /// A key counts as control only if it is non-null, present in Buffs and flagged IsControl.
        /// Unknown keys count as false rather than throwing.
        /// </summary>
        static bool Ctl(string k) => k != null && Buffs.TryGetValue(k, out var b) && b.IsControl;

        /// <summary>
        /// Tags are rebuilt from scratch, so a skill reached more than once ends with the tags of
        /// its last pass.
        /// </summary>
        static void TagSkills()
        {
            void Tag(SkillDef sk, bool magic)
            {
                var t = new List<string> { magic ? "magia" : "fisico" };
                // A hook counts as control even without a control buff.
                if (Ctl(sk.TargetBuff) || Ctl(sk.TargetBuff2) || sk.Kind == "hook") t.Add("controle");
                if (sk.Heal > 0f || sk.AllyBuff != null || sk.Cleanse) t.Add("cura");
                if (sk.Kind == "leap" || sk.Kind == "backstep" || sk.Kind == "blink" || sk.Kind == "dash" || (sk.Buff != null && Buffs.TryGetValue(sk.Buff, out var bb) && bb.SpeedMul > 1.05f)) t.Add("mobilidade");
                if (sk.PullSelf && !t.Contains("mobilidade")) t.Add("mobilidade"); // puxar-se é mobilidade mesmo sem ser buff de velocidade
                // Insert at index 1 keeps "controle" directly after the damage type, where the
                // earlier Add would have put it.
                if (sk.Push != 0f && !t.Contains("controle")) t.Insert(1, "controle"); // empurrão e expulsão afastam: controle de espaço
                // A non-magic dash with a control target buff, no push and no radius ends as
                // "|fisico|controle|mobilidade|alvo-unico|", plus "defesa" if DefenseSkill accepts
                // it.
                t.Add(sk.Radius > 0f || sk.Kind == "cone" || sk.Kind == "field" || sk.Kind == "volley" || sk.Kind == "roll" ? "area" : "alvo-unico");
                if (DefenseSkill(sk)) t.Add("defesa");
                // The leading and trailing bars let a search for "|area|" match whole tags only.
                sk.Tags = "|" + string.Join("|", t) + "|";
            }
            foreach (var w in Weapons.Values) if (w.Skills != null) foreach (var sk in w.Skills) if (sk != null) Tag(sk, w.Magic);
            foreach (var w in Weapons.Values) foreach (var sk in ExtraOptions(w)) Tag(sk, w.Magic);
            // Armour skills have no weapon, so only cloth ones are tagged as magic.
            foreach (var sk in ArmorSkills.Values) Tag(sk, sk.ArmorType == "cloth"); // o tipo manda na escala de dano
        }

        // As skills que o gerador ainda não emite.
        static void ApplyMobSkills()
        {
            foreach (var m in Mobs.Values)
            {
                // Passive mobs get no combat cooldowns. Every other fill below only replaces
                // values still at zero or below, so numbers set in BuildMobs or Titan win.
                if (m.Passive) continue;
                if (m.Rank == 1)
                {
                    if (m.LeapCd <= 0f) m.LeapCd = m.Ranged ? 11 : 9f;
                    if (m.BarrageCd <= 0f) m.BarrageCd = m.Ranged ? 8 : 10;
                }
                else if (m.Rank == 2)
                {
                    if (m.SlamCd <= 0f) m.SlamCd = 11f;
                    if (m.LeapCd <= 0f) m.LeapCd = m.Titan ? 10f : (m.Ranged ? 9f : 7f);
                    if (m.BarrageCd <= 0f) m.BarrageCd = m.Titan ? 8 : (m.Ranged ? 6f : 9f);
                }
                else if (!m.Ranged && m.Throw == null && Array.IndexOf(new[] { "wolf", "bear", "spider", "orc", "dire_bear", "demon", "drake_bear" }, m.Id) >= 0)
                    m.LeapCd = 13f; // agressivo de bote
                // The ordinal "dg_" prefix plus "_a_t" check covers a family of ids by pattern
                // instead of listing them.
                if ((Array.IndexOf(new[] { "wolf", "alpha_wolf", "spider", "demon", "goblin" }, m.Id) >= 0 || (m.Id.StartsWith("dg_", StringComparison.Ordinal) && m.Id.Contains("_a_t"))) && m.SprintCd <= 0f)
                    m.SprintCd = 7f; // ganha o sprint na reta
                // Only rank-0 ranged mobs or throwers get the default RecoilCd of 6.
                if (m.Ranged || m.Throw != null) { if (m.Rank==0 && m.RecoilCd <= 0f) m.RecoilCd = 6f; } // dispara e se afasta
                // A ranged non-titan mob of Rank 2 with no preset cooldowns ends with Slam 11,
                // Leap 9, Barrage 6, Net 12 and Shout 18. The brace opened here also encloses the
                // shout and blink rules, so titans and rank-0 mobs never get them.
                if (m.Rank >= 1 && !m.Titan) { if (m.Ranged) { if (m.NetCd <= 0f) m.NetCd = m.Rank == 2 ? 12f : 10f; } else if (m.PullCd <= 0f) m.PullCd = m.Rank == 2 ? 14f : 12f; // élite à distância lança a rede; corpo a corpo puxa
                    var lead = m.Id == "orc_warlord" || m.Id == "fort_golem" || m.Id.Contains("bastiao_e_");
                    var act = m.Id == "alpha_wolf" || m.Id.Contains("catacumbas_e_");
                    if (lead || m.Rank == 2) { if (m.ShoutCd <= 0f) m.ShoutCd = m.Rank == 2 ? 18f : 16f; }
                    if (act && m.BlinkCd <= 0f) m.BlinkCd = 15f;
                }
            }
        }

        // Os titãs gigantes antigos caçam como todo o resto.
        static void Titan(string id, string name, string model, string element, Action<MobDef> set) =>
            M(id, name, model, 4, 2, m =>
            {
                // Titans carry no silver and no chest tier. Hp comes from TitanBaseHp, and Dmg is
                // that fraction of RefEhp(4), rounded.
                m.Titan = true; m.Element = element; m.Scale = 1.0f; m.ChestTier = 0;
                m.Aggro = 45f; m.Range = 4.5f; m.Speed = 3.6f; m.AtkInterval = 2.0f;
                m.Hp = (int)GameData.TitanBaseHp; m.Dmg = (int)Math.Round(RefEhp(4) * GameData.TitanHitPct); m.SilverMin = 0; m.SilverMax = 0;
                set(m);
            });
        /// <summary>
        /// Registering an Id that already exists replaces the earlier zone. The zone is returned so
        /// calls can chain.
        /// </summary>
        static ZoneDef Z(ZoneDef z) { Zones[z.Id] = z; return z; }
        /// <summary>
        /// Plain camps default to a 45 s respawn and belong to no site, unlike those added by Site.
        /// </summary>
        static void Camp(ZoneDef z, string mob, float x, float zz, float r, int count, float respawn = 45f) =>
            z.Camps.Add(new CampDef { Mob = mob, X = x, Z = zz, R = r, Count = count, Respawn = respawn });
        static void Nodes(ZoneDef z, string res, int tier, float x, float zz, float r, int count) =>
            z.Nodes.Add(new NodeCluster { Res = res, Tier = tier, X = x, Z = zz, R = r, Count = count });
        static void Portal(ZoneDef z, string id, string to, string label, float x, float zz, int faction = 0) =>
            z.Portals.Add(new PortalDef { Id = id, To = to, Label = label, X = x, Z = zz, Faction = faction });
        static void Npc(ZoneDef z, string id, string name, string role, string model, float x, float zz, float yaw = 0f) =>
            z.Npcs.Add(new NpcDef { Id = id, Name = name, Role = role, Model = model, X = x, Z = zz, Yaw = yaw });
        static void Chest(ZoneDef z, float x, float zz, int tier) => z.Chests.Add(new ChestSpot { X = x, Z = zz, Tier = tier });

        // Cidade maior: todos os serviços numa volta da praça, com os nomes dos NPCs representando os ofícios
        public static void CityServices(ZoneDef z, float cx, float cz, float ring, string[] models, string[] names)
        {
            // Roles and facs are index-paired, so both arrays must stay the same length and order.
            var roles = new[] { "serraria", "fundicao", "tear", "curtume", "forja", "armaria", "cozinha", "alquimia", "estabulo", "banco", "mercado", "fazendeiro", "guerra" };
            var facs = new[] { "Serraria", "Fundição", "Tear", "Curtume", "Forja de Armas", "Armaria", "Cozinha", "Alquimista", "Estábulo", "Banco", "Mercado", "Fazendeiro", "Mestre de Guerra" };
            for (int i = 0; i < roles.Length; i++)
            {
                // With 13 services, i = 3 sits at about 83°, and its yaw of about 263° turns it
                // half a turn from its outward angle, back toward the square's centre.
                double a = Math.PI * 2 * i / roles.Length;
                // Names and models wrap by modulo, so shorter arrays repeat. An empty array makes
                // the modulo throw DivideByZeroException. Ids are the zone id plus the role, so
                // calling this twice on one zone repeats them.
                Npc(z, $"{z.Id}_{roles[i]}", names[i % names.Length] + " — " + facs[i], roles[i], models[i % models.Length],
                    cx + (float)Math.Sin(a) * ring, cz + (float)Math.Cos(a) * ring, (float)(a * 180 / Math.PI) + 180f);
            }
        }
    }
}
