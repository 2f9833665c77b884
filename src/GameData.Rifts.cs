/*
 * Registers data definitions into GameData's shared tables: an ancient three-floor dungeon with
 * its mobs and chests, a weakened debuff, rift mobs, rift maps and their Alchemy recipes, rift
 * zones and a scheduled rift hour. It also holds titan HP and rotation helpers, id lookups that
 * resolve aliases, the buff table and skill helpers. Build runs a fixed sequence of builders once,
 * guarded by the built flag, and finishes with GameExt.RunBuilds. Rebuild empties the main
 * registries and clears the flag so that Build runs again. BuildDowned and BuildRifts carry
 * GameBuild Order attributes and are not called from Build directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Tides
{
    public static partial class GameData
    {
        private static void BuildAncient()
        {
            // mt is used as the tier argument and as the loot id suffix, so mt = 4 yields
            // "essence_t4" and "dmap_t4" while the mob ids keep their t6 names.
            int mt = 4;
            // The two common mobs pass 0 as the last M argument and take chances from index 0 of
            // the Rules tables. The guardian passes 1 and uses index 1, and it gets a fixed 1f
            // essence entry with a 1 to 3 range.
            L(L(M("dg_anc_a_t6", "Sentinela de Pedra", "golem", mt, 0), $"essence_t{mt}", Rules.EssenceChance[0]), "gear", Rules.GearChance[0]);
            L(L(M("dg_anc_b_t6", "Espírito Ancestral", "spirit", mt, 0), $"essence_t{mt}", Rules.EssenceChance[0]), "gear", Rules.GearChance[0]);
            L(L(L(M("dg_anc_e_t6", "Guardião Ancestral", "fortgolem", mt, 1), $"essence_t{mt}", 1f, 1, 3), "gear", Rules.GearChance[1]), $"dmap_t{mt}", Rules.MapChance[1]);
            string[] bNames = { "Golem de Cristal", "Minotauro Ancestral", "Guardião da Floresta Antiga" };
            string[] bRaces = { "fortgolem", "troll", "evilgod" };
            for (int i = 0; i < 3; i++)
            {
                // ii indexes the parallel bNames and bRaces arrays, so the ids run from
                // dg_anc_boss1_t6 to dg_anc_boss3_t6. Bosses get essence at 1f with a 3 to 6
                // range, gear at 1f and a dmap at 0.3f.
                int ii = i;
                L(L(L(M($"dg_anc_boss{ii + 1}_t6", bNames[ii], bRaces[ii], mt, 2), $"essence_t{mt}", 1f, 3, 6), "gear", 1f), $"dmap_t{mt}", 0.3f);
            }
            var zA = Z(new ZoneDef { Id = AncientZone, Name = "Masmorra Ancestral T6", Kind = "dungeon", Tier = mt, Instance = "ancient",
                Biome = "dg_polygon", Tpl = "catacumbas", Pvp = true, Seed = 977, Size = 800f,
                Desc = "Salões Ancestrais (T6, 5 a 10 jogadores, grupo de ataque): 3 andares de 6 salas grandes, um chefe por andar. Com menos de 5 nos primeiros 10 min, só o 1º andar abre." });
            // AncSpawn fixes the zone and the trailing 99999f Camp argument, so each spawn below
            // varies only in mob, position, radius and count.
            void AncSpawn(string mob, float x, float zz, float r, int n) => Camp(zA, mob, x, zz, r, n, 99999f);
            var floorsA = new List<FloorDef>();
            // The three floors sit side by side along x. Each FloorDef claims cx ± 60, so floor 1
            // spans -260 to -140 and floor 3 spans 140 to 260.
            float[] cxA = { -200f, 0f, 200f };
            for (int f = 0; f < 3; f++)
            {
                float cx = cxA[f];
                // FloorRooms is asked for six rooms; only the last floor passes "boss", and the
                // others pass "room". Rooms 0 to 4 receive camps, and rs[5] holds the floor boss,
                // the stair and the boss coordinates.
                var rs = FloorRooms(zA, cx, 6, 12f, 36f, false, f == 2 ? "boss" : "room");
                for (int r = 0; r < 5; r++)
                {
                    float rx = rs[r][0], rz = rs[r][1];
                    AncSpawn("dg_anc_a_t6", rx - 4f, rz - 2f, 9f, 6);
                    AncSpawn("dg_anc_b_t6", rx + 5f, rz + 5f, 6f, 2);
                    // Across rooms 0 to 4 this places 30 sentinels and 10 spirits per floor.
                    // Guardians go in rooms 1, 2 and 4 and chests in rooms 0, 2 and 4, so rooms 2
                    // and 4 get both.
                    if (r == 1 || r == 2 || r == 4) AncSpawn("dg_anc_e_t6", rx, rz + 6f, 3f, 1);
                    if (r is 0 or 2 or 4) Chest(zA, rx + 9f, rz - 9f, mt);
                }
                AncSpawn($"dg_anc_boss{f + 1}_t6", rs[5][0], rs[5][1] + 4f, 4f, 1);
                // N is 1-based, and Stair is true only on floors 1 and 2. The stair sits 8 units
                // south of the boss-room point, and every floor's entry is at z = -120.
                floorsA.Add(new FloorDef { N = f + 1, X0 = cx - 60f, X1 = cx + 60f, EntryX = cx, EntryZ = -120f, StairX = rs[5][0], StairZ = rs[5][1] - 8f, Stair = f < 2, BossX = rs[5][0], BossZ = rs[5][1] });
            }
            // Players start at floor 1's entry (x = -200, z = -120), and the exit portal is 6
            // units further south.
            zA.SpawnX = cxA[0]; zA.SpawnZ = -120f;
            Portal(zA, "p_exit", "@back", "Sair da masmorra", cxA[0], -126f);
            // ScaleRooms runs only after all camps, chests and floors are registered, and it
            // receives the complete floor list.
            ScaleRooms(zA, floorsA);
        }

        [GameBuild(Order = 26)]
        private static void BuildDowned()
        {
            // The percentage in the name comes from WeakenedMul: for 0.7, (1 - 0.7) × 100 rounds
            // to 30 and gives "-30%". The same multiplier is applied to both damage and healing
            // received.
            Buff(WeakenedBuff, $"Enfraquecido (-{(int)Math.Round((1f - Rules.WeakenedMul) * 100f)}% de dano e de cura recebida)", 120f, b => { b.DmgMul = Rules.WeakenedMul; b.HealMul = Rules.WeakenedMul; });
        }

        // ids gerados: hg_<papel>_t<N>, hgmap<N>_t<M>.
        public static string RiftMob(string role, int tier) => "hg_" + role + "_t" + tier;
        /// <summary>
        /// For example, RiftMapId(5, 6) gives "hgmap5_t6", the form matched by the Alchemy recipes
        /// below.
        /// </summary>
        public static string RiftMapId(int size, int tier) => "hgmap" + size + "_t" + tier;
        /// <summary>
        /// The tier is read from the zone id starting at its sixth character. Null zones, ids that
        /// RiftProto rejects and unparsable text all return 0.
        /// </summary>
        public static int RiftTierOf(ZoneDef z) => z != null && RiftProto.IsZone(z.Id) && int.TryParse(z.Id.Substring(5), out var t) ? t : 0;
        /// <summary>
        /// The size is the single digit at index 2 of the zone id, converted by subtracting '0'. It
        /// returns 0 for null or non-rift zones.
        /// </summary>
        public static int RiftSizeOf(ZoneDef z) => z != null && RiftProto.IsZone(z.Id) ? z.Id[2] - '0' : 0;

        [GameBuild(Order = 80)]
        private static void BuildRifts()
        {
            // Every tier from 4 to 6 builds its mobs at base tier pre = 4 and then multiplies HP
            // and damage by k. T4 keeps k = 1, and T6 gets 1 + 2 × RiftTierBoost, which is 1.5 for
            // a boost of 0.25.
            for (int T = 4; T <= 6; T++)
            {
                int pre = Math.Min(T, 4);
                float k = 1f + Rules.RiftTierBoost * (T - pre);
                M(RiftMob("a", T), "Demônio da Fenda", "demon", pre, 0, m =>
                {
                    m.Role = "rift";
                    m.Speed = 4.8f;
                    m.Fallback = "dg_demon";
                    m.Hp = (int)(m.Hp * k); m.Dmg = (int)(m.Dmg * k);
                });
                M(RiftMob("b", T), "Espírito Infernal", "spirit", pre, 0, m =>
                {
                    m.Role = "rift";
                    m.Ranged = true; m.Range = 16f; m.RecoilCd = 6f;
                    m.Fallback = "dg_demon";
                    // The ranged spirit has less HP: with a base of 1000 and k = 1.5, the cast
                    // truncates 1000 × 0.85 × 1.5 to 1275.
                    m.Hp = (int)(m.Hp * 0.85f * k); m.Dmg = (int)(m.Dmg * k);
                });
                // The elite uses race "dg_demon" with 1 as the last M argument. The outer L calls
                // pass essence_t4 at 0.5 with a 1 to 2 range and ember at 0.25 with a range of
                // exactly 1.
                L(L(M(RiftMob("e", T), "Senhor da Fenda", "dg_demon", pre, 1, m =>
                {
                    m.Role = "rift";
                    m.Scale = 1.35f;
                    m.LeapCd = 9f; m.BarrageCd = 10f; m.PullCd = 12f; m.ShoutCd = 16f;
                    m.Hp = (int)(m.Hp * k); m.Dmg = (int)(m.Dmg * k);
                }), $"essence_t{pre}", 0.5f, 1, 2), "ember", 0.25f, 1, 1);
            }

            // Ember's value is pinned at twice the tier-4 essence value.
            Add(new ItemDef { Id = "ember", Name = "Brasa Infernal", Kind = "mat", Tier = 4, Value = 2 * Rules.EssenceValue[4], Weight = 0.1f,
                Desc = "Brasa que não apaga, tirada das Fendas Infernais (baú pequeno de cada salão, elites da fenda) e, raramente, dos demônios do Ermo. A Alquimia usa no Mapa da Fenda." });

            // — Mapas (Kind "hgmap") + receita na Alquimia
            foreach (int[] kind in RiftKinds)
            {
                // Each RiftKinds entry is a pair of {size, tier}.
                int size = kind[0], T = kind[1];
                string id = RiftMapId(size, T);
                // The map's value adds up the recipe inputs on the next lines: essence count ×
                // tier-4 essence value, bar count × the refined value at index T (clamped to the
                // last index), and 1500·T or 500·T. For size 2 at T4 that is 4·E + 6·R[4] + 2000;
                // ember is not counted.
                Add(new ItemDef { Id = id, Name = $"Mapa da Fenda {size}v{size} T{T}", Kind = "hgmap", Family = $"hgmap{size}", Tier = T, Weight = 0.1f,
                    Value = ((size == 5 ? PassChest : 4) * Rules.EssenceValue[4]) + ((size == 5 ? HonorPerKill : 6) * Rules.RefinedValue[Math.Min(T, Rules.RefinedValue.Length - 1)]) + ((size == 5 ? 1500 : 500) * T),
                    Desc = $"Use num mapa aberto T{Rules.RiftMinZoneTier}+ para abrir, ao seu lado, uma Fenda Infernal {size} contra {size} T{T} só para o seu grupo ({(size == 5 ? "4 ou 5" : "exatamente 2")} jogadores). Letal nos mapas vermelhos e pretos.{(size == 5 ? " Não abre em mapa azul." : "")}" });
                // Size 5 maps use PassChest essence, HonorPerKill bars and 8 ember. Every other
                // size uses 4, 6 and 3, matching the Value formula above.
                if (size == 5) R("alquimia", id, 1, 1500 * T, "essence_t4", PassChest, $"bar_t{T}", HonorPerKill, "ember", 8);
                else R("alquimia", id, 1, 500 * T, "essence_t4", 4, $"bar_t{T}", 6, "ember", 3);
            }

            // Demônios comuns ganham ember, sem sobrescrever loot existente.
            foreach (string rid in new[] { "demon", "demon_thrower" })
                if (Mobs.TryGetValue(rid, out MobDef rm) && !rm.Loot.Exists(e => e.Id == "ember"))
                    L(rm, "ember", Rules.RiftEmberDemon);

            // Zones are built after the rift mobs so that the camp ids from RiftMob match the
            // definitions registered above.
            foreach (int[] kind in RiftKinds)
                BuildRiftZone(kind[0], kind[1]);

            // — Agenda: Hora da Fenda.
            Agenda.RemoveAll(a => a.Id == "rift_hour");
            // At is in minutes after midnight, so 22 × 60 = 1320 means 22:00. The event lasts 60
            // minutes with a 10-minute warning. Removing rift_hour first keeps a single entry,
            // since Rebuild does not clear Agenda.
            Agenda.Add(new AgendaDef { Id = "rift_hour", Name = "Hora da Fenda", Icon = "ic_agenda_rift_hour", At = new[] { 22 * 60 }, Days = 48, DurMin = 60, WarnMin = 10, Needs = "fendas", Announce = true,
                Text = "Fendas Infernais naturais em todo mapa T4+, fila das fendas aberta e +50% de Infâmia." });
            // The indexer assignment overwrites any earlier title under this key instead of
            // throwing.
            Titles["board_fenda"] = "Infame da Temporada";
            Systems.Add("fendas");
        }

        private static void BuildRiftZone(int size, int t)
        {
            // All coordinates below come from the layout for this size: south and north ends,
            // three halls and the arena.
            var layout = RiftLayout.Of(size);
            // The zone tier is capped at 4, while the mob ids and the display name keep the real
            // tier t.
            int cap = Math.Min(t, 4);
            string cA = RiftMob("a", t), cB = RiftMob("b", t), cE = RiftMob("e", t);

            // The seed mixes size and tier, e.g. 701 + 5·11 + 6·3 = 774 for 5v5 T6, so each
            // size/tier pair gets its own value.
            var z = Z(new ZoneDef { Id = RiftProto.Zone(size, t), Name = $"Fenda Infernal {size}v{size} T{t}", Kind = "dungeon", Tier = cap,
                Instance = "rift", Biome = "dg_realms", Tpl = "bastiao", Pvp = true, Color = 4, Seed = 701 + (size * 11) + (t * 3), Size = layout.ZoneSize,
                SpawnX = 0f, SpawnZ = layout.SouthZ,
                Desc = $"Fenda Infernal {size} contra {size} T{t}: 3 salões de demônios e a arena final. Outro time pode invadir pelo norte." });

            // C fixes the zone and the 99999f final Camp argument, like AncSpawn above.
            void C(string mob, float x, float zz, float r, int p) => Camp(z, mob, x, zz, r, p, 99999f);

            // Caminho: antecâmara sul → salão 1 → salão 2 → salão 3 → arena → antecâmara norte.
            Rm(z, -10f, layout.SouthZ - 10f, 10f, layout.SouthZ + 10f, "entry");
            // A corridor 10 units wide (x from -5 to 5) links the top of the south antechamber to
            // the first hall's Z0.
            Rm(z, -5f, layout.SouthZ + 10f, 5f, layout.Halls[0].Z0, "hall");
            for (int i = 0; i < 3; i++)
            {
                var h = layout.Halls[i];
                Rm(z, h.X0, h.Z0, h.X1, h.Z1, "room");
                // Each hall's corridor runs to the next hall's Z0, and after the third hall it
                // runs to the arena's Z0.
                float next = i < 2 ? layout.Halls[i + 1].Z0 : layout.Arena.Z0;
                Rm(z, -5f, h.Z1, 5f, next, "hall");
            }
            Rm(z, layout.Arena.X0, layout.Arena.Z0, layout.Arena.X1, layout.Arena.Z1, "boss");
            // The north side mirrors the south: a corridor from the arena to an antechamber
            // spanning NorthZ ± 10.
            Rm(z, -5f, layout.Arena.Z1, 5f, layout.NorthZ - 10f, "hall");
            Rm(z, -10f, layout.NorthZ - 10f, 10f, layout.NorthZ + 10f, "entry");
            // Both exit portals sit 7 units from their antechamber's center, on the outer side, so
            // a team can leave from either end.
            Portal(z, "p_exit", "@back", "Sair da fenda", 0f, layout.SouthZ - 7f);
            Portal(z, "p_exit_n", "@back", "Sair da fenda", 0f, layout.NorthZ + 7f);

            // Salões: 2 alas + centro com elite no meio.
            for (int i = 0; i < 3; i++)
            {
                var h = layout.Halls[i];
                float hx = h.Cx, hz = h.Cz;
                // s is a quarter of the hall's width; for a hall 80 wide, s = 20, which puts the A
                // camps at (±20, ∓12) around the center.
                float s = (h.X1 - h.X0) / 4f;
                // Halls for size 5 and up hold 8 + 8 + 5 + 5 + 4 = 30 mobs. Smaller sizes hold 5 +
                // 5 + 3 + 3 + 2 = 18 at the same positions, with smaller A radii.
                if (size >= 5)
                {
                    C(cA, hx - s, hz - s * 0.6f, 6f, 8);
                    C(cA, hx + s, hz + s * 0.6f, 6f, 8);
                    C(cB, hx + s, hz - s, 4f, 5);
                    C(cB, hx - s, hz + s, 4f, 5);
                    C(cE, hx, hz, 3f, 4);
                }
                else
                {
                    C(cA, hx - s, hz - s * 0.6f, 5f, 5);
                    C(cA, hx + s, hz + s * 0.6f, 5f, 5);
                    C(cB, hx + s, hz - s, 4f, 3);
                    C(cB, hx - s, hz + s, 4f, 3);
                    C(cE, hx, hz, 3f, 2);
                }
            }
        }

        // ===== Hora do Titã =====
        public static float TitanHpPerPlayer => RefDps(4) * TitanDpsShare * TitanSec;
        /// <summary>
        /// The base titan HP is eight players' worth of TitanHpPerPlayer.
        /// </summary>
        public static float TitanBaseHp => TitanHpPerPlayer * 8;
        /// <summary>
        /// Counts whole days from a fixed reference date, ignoring the time of day, and wraps by
        /// Titans.Length. Adding Length before the second modulo keeps earlier dates valid: with
        /// three titans, a date one day before gives -1 % 3 = -1, then (-1 + 3) % 3 = 2.
        /// </summary>
        public static string TitanOfDay(DateTime d) => Titans[(((int)((d.Date - new DateTime(2026, 1, 1)).TotalDays) % Titans.Length) + Titans.Length) % Titans.Length];

        public static string Canon(string id) => id != null && Alias.TryGetValue(id, out var a) ? a : id; // id armazenado pode estar desatualizado; canon roda no acesso
        /// <summary>
        /// Returns null for a null or unknown id; aliases are resolved through Canon before the
        /// lookup.
        /// </summary>
        public static ItemDef Item(string id) => id != null && Items.TryGetValue(Canon(id), out var d) ? d : null;
        public static WeaponFamily WeaponOf(ItemDef d) => d != null && d.Kind == "weapon" ? Weapons[d.Family] : null;
        /// <summary>
        /// For example, "sword" gives "w_sword_t1".
        /// </summary>
        public static string StarterWeapon(string family) => "w_" + family + "_t1";
        public static string NodeItem(string res, int tier) => ForageItem.TryGetValue(res, out var fi) ? fi : res + "_t" + tier; // forage: recurso tier-less, um item só
        public static string GatherSkill(string res) => ForageItem.ContainsKey(res) ? "g_forage" : "g_" + res; // forage: uma profissão só

        private static FoodDef Fd(string id, string name, int faction, string main, string side, string fmt, float[] v, Action<BuffDef, float> set) =>
            new FoodDef { Id = id, Name = name, Faction = faction, Main = main, Side = side, Fmt = fmt, V = v, Set = set };

        /// <summary>
        /// The tables are emptied first, and built is reset afterward so that Build does not return
        /// early and refills them from scratch.
        /// </summary>
        public static void Rebuild()
        {
            Weapons.Clear();
            Items.Clear();
            Recipes.Clear();
            Mobs.Clear();
            Zones.Clear();
            Buffs.Clear();
            Crops.Clear();
            Quests.Clear();
            VendorPrices.Clear();
            Skills.Clear();
            FarmBuilds.Clear();
            Skins.Clear();
            SkinList.Clear();
            ArmorSkills.Clear();
            built = false;
            Build();
        }

        public static void Build()
        {
            // built is set before any builder runs, so a nested Build call during building returns
            // immediately. If a builder throws, built stays true until Rebuild.
            if (built) return;
            built = true;
            BuildBuffs();
            BuildWeapons();
            BuildArmorSkills();
            BuildItems();
            BuildRecipes();
            BuildMobs();
            BuildDungeonMobs();
            ApplyMobSkills();
            ApplyWeaponRoles();
            TagSkills();
            BuildZones();
            BuildDungeonZones();
            BuildFarm();
            BuildFarmBuilds();
            BuildVendor();
            BuildQuests();
            BuildSkins();
            GameExt.RunBuilds();
        }

        /// <summary>
        /// A new BuffDef starts with only its id, name and duration; set fills in the effects.
        /// Registering an existing id replaces it.
        /// </summary>
        private static void Buff(string id, string name, float dur, Action<BuffDef> set)
        {
            var b = new BuffDef { Id = id, Name = name, Dur = dur };
            set(b);
            Buffs[id] = b;
        }

        // ===== Buffs =====
        private static void BuildBuffs()
        {
            // Multipliers read as fractions of normal: SpeedMul 0.6 means -40% speed and TakenMul
            // 1.15 means +15% damage taken, which is what the display names state.
            Buff("eagle", "Olho de Águia (+25% de dano)", 6f, b => { b.DmgMul = 1.25f; });
            Buff("smoke", "Fumaça", 4f, b => { b.SpeedMul = 0.5f; });
            Buff("enrage", "Enfurecido", 8f, b => { });
            Buff("pulled", "Puxado", 0.5f, b => { b.SpeedMul = 0.05f; });
            Buff("net", "Preso na rede", 1.5f, b => { b.SpeedMul = 0.05f; });
            Buff("shout", "Grito de Guerra (-30% velocidade)", 3f, b => { b.SpeedMul = 0.7f; });
            Buff("silence", "Silenciado (sem habilidades)", 2f, b => { b.Silence = true; });
            Buff("mark", "Marcado (+15% de dano sofrido)", 5f, b => { b.TakenMul = 1.15f; });
            Buff("ar_purify", "Purificação (escudo de 15% da vida)", 3f, b => { b.Shield = 0.15f; });
            Buff("ar_frenzy", "Frenesi (+25% de velocidade de ataque)", 5f, b => { b.AtkMul = 1.25f; });
            Buff("ar_bulwark", "Muralha de Placas (-40% de dano sofrido)", 4f, b => { b.TakenMul = 0.6f; b.SpeedMul = 0.8f; });
            Buff("ar_sprint", "Disparada (+50% de velocidade)", 3f, b => { b.SpeedMul = 1.5f; });
            Buff("bulwark", "Muralha (-40% de dano sofrido)", 4f, b => { b.TakenMul = 0.6f; });
            // The stun variants differ only in duration (0.5, 1, 1.2 s); each sets Stun and zero
            // speed.
            Buff("stun", "Atordoado", 1.2f, b => { b.Stun = true; b.SpeedMul = 0f; });
            Buff("roll", "Esquiva", 0.6f, b => { b.TakenMul = 0.3f; });
            Buff("dodge", "Esquiva", 0.45f, b => { b.TakenMul = 0.15f; });
            Buff("rooted", "Enraizado", 2.5f, b => { b.SpeedMul = 0.25f; });
            Buff("stun05", "Atordoado", 0.5f, b => { b.Stun = true; b.SpeedMul = 0f; });
            Buff("stun1", "Atordoado", 1f, b => { b.Stun = true; b.SpeedMul = 0f; });
            Buff("hamstring", "Aleijado (-40% velocidade)", 3f, b => { b.SpeedMul = 0.6f; });
            Buff("volley", "Flechado (-40% velocidade)", 2f, b => { b.SpeedMul = 0.6f; });
            Buff("chill", "Gelado (-40% velocidade)", 3f, b => { b.SpeedMul = 0.6f; });
            Buff("chill_deep", "Enregelado (-50% velocidade)", 6f, b => { b.SpeedMul = 0.5f; });
            Buff("frozen", "Congelado (preso)", 2f, b => { b.SpeedMul = 0f; });
            Buff("frozen_deep", "Congelado (preso)", 3f, b => { b.SpeedMul = 0f; });
            Buff("entangle", "Preso em Raízes", 2f, b => { b.SpeedMul = 0f; });
            Buff("frostsurge", "Surto Congelado (-20% velocidade)", 4.2f, b => { b.SpeedMul = 0.8f; });
            Buff("frostbite", "Mordida do Gelo (acúmulo)", 3f, b => { b.SpeedMul = 0.9f; });
            Buff("frostbite_stun", "Congelado", 1.2f, b => { b.Stun = true; b.SpeedMul = 0f; });
            Buff("snowfreeze", "Congelado na Bola de Neve", 1.5f, b => { b.Stun = true; b.SpeedMul = 0f; });
            Buff("burn", "Queimadura", 4f, b => { b.Dot = 0.15f; });
            Buff("burn_deep", "Queimadura Profunda", 5f, b => { b.Dot = 0.25f; });
            Buff("bleed", "Sangramento", 4f, b => { b.Dot = 0.25f; });
            Buff("bleed_deep", "Hemorragia", 5f, b => { b.Dot = 0.4f; });
            Buff("decay", "Decomposição", 5f, b => { b.Dot = 0.22f; });
            Buff("curse", "Maldição (+15% de dano sofrido)", 6f, b => { b.TakenMul = 1.15f; });
            Buff("miasma", "Névoa Pútrida (-60% de cura, -35% velocidade)", 5f, b => { b.HealMul = 0.4f; b.SpeedMul = 0.65f; });
            Buff("ironhide", "Couraça de Ferro (-30% de dano sofrido)", 6f, b => { b.TakenMul = 0.7f; });
            Buff("icearmor", "Armadura de Gelo (-40% de dano sofrido)", 5f, b => { b.TakenMul = 0.6f; });
            Buff("frenzy", "Frenesi (ataques 20% mais rápidos, 10% de roubo de vida)", 8f, b => { b.CdMul = 0.8f; b.Leech = 0.1f; });
            Buff("haste", "Sais Revigorantes (+30% velocidade)", 5f, b => { b.SpeedMul = 1.3f; });
            Buff("elixir", "Elixir do Almirante (cura 6%/s, +20% dano)", 8f, b => { b.RegenPct = 6f; b.DmgMul = 1.2f; });
            Buff("sap", "Seiva Vital (cura 3%/s)", 6f, b => { b.RegenPct = 3f; });
            Buff("barkskin", "Casca Protetora (-35% de dano sofrido)", 6f, b => { b.TakenMul = 0.65f; });
            // This buff carries no effect fields; its duration comes from Rules.StunGuardSec.
            Buff("stun_guard", "Resistente a atordoamento", Rules.StunGuardSec, b => { });
            foreach (FoodDef fd in Foods)
            {
                // Each food produces four buffs, food_<id>_t1 to food_<id>_t4, each reading V[t -
                // 1]. V therefore needs at least four entries.
                for (int t = 1; t <= 4; t++)
                {
                    var fb = new BuffDef { Id = "food_" + fd.Id + "_t" + t, Name = fd.Name + " T" + t + " (" + fd.Text(t) + ")", Dur = 1800f };
                    fd.Set(fb, fd.V[t - 1]);
                    Buffs[fb.Id] = fb;
                }
            }
            Buff("war_victory", "Glória da Conquista (+10% de Fama, +10% prata)", 10800f, b => { b.XpMul = 1.1f; b.SilverMul = 1.1f; });
            Buff("mount_gallop", "Galope", 9999f, b => { b.SpeedMul = 1.15f; });
            Buff("mount_fed", "Montaria Alimentada (+10% velocidade montado)", 1200f, b => { });
        }

        /// <summary>
        /// S maps the short parameter names onto SkillDef fields: arc to Angle, pvCost to HpCost,
        /// drain to Leech, fieldDur to Dur, interval to Tick, fieldFrac to TickMult and debuff2 to
        /// TargetBuff2.
        /// </summary>
        private static SkillDef S(string name, string kind, float cd, float mult, float range, float radius, string fx, string desc, string tbuff = null, string buff = null, float arc = 0f, float width = 0f, float heal = 0f, float cast = 0f, string debuff2 = null, string ally = null, float pvCost = 0f, float drain = 0f, bool cleanse = false, float fieldDur = 0f, float interval = 0f, float fieldFrac = 0f, float speed = 0f, int stacks = 0, string stackBuff = null) =>
            new SkillDef { Name = name, Kind = kind, Cd = cd, Mult = mult, Range = range, Radius = radius, Fx = fx, Desc = desc, TargetBuff = tbuff, Buff = buff, Angle = arc, Width = width, Heal = heal, Cast = cast, TargetBuff2 = debuff2, AllyBuff = ally, HpCost = pvCost, Leech = drain, Cleanse = cleanse, Dur = fieldDur, Tick = interval, TickMult = fieldFrac, Speed = speed, Stacks = stacks, StackBuff = stackBuff };

        /// <summary>
        /// t01 is clamped to the range 0 to 1, which scales the radius from 40% to 100%. For
        /// example, Radius 10 at t01 = 0.5 gives 10 × 0.7 = 7.
        /// </summary>
        public static float RollRadius(SkillDef k, float t01) => k.Radius * (0.4f + 0.6f * Math.Clamp(t01, 0f, 1f));

        /// <summary>
        /// Formats with at most one decimal using the invariant culture, then swaps the point for a
        /// comma: 1.5 gives "1,5s" and 2 gives "2s".
        /// </summary>
        public static string CastText(float cast) => cast.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + "s";

        public static int SkillPulses(SkillDef k)
        {
            // A skill without both a positive Tick and a positive Dur has no pulses.
            if (k.Tick <= 0f || k.Dur <= 0f) return 0;
            // The 0.001 absorbs float error. Dur 3 over Tick 0.3f comes out as 9.9999996, which
            // would truncate to 9, but with 0.001 added it truncates to 10. Volleys get one extra
            // pulse, so Dur 3 with Tick 1 gives 4.
            return (int)(k.Dur / k.Tick + 0.001f) + (k.Kind == "volley" ? 1 : 0);
        }

        /// <summary>
        /// The total is the direct multiplier plus every pulse: Mult 1 and TickMult 0.2 over 4
        /// pulses give 1.8.
        /// </summary>
        public static float SkillTotalMult(SkillDef k) => k.Mult + k.TickMult * SkillPulses(k);
    }
}
