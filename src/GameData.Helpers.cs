/*
 * Provides GameData's definition helpers. Small record classes cover honor offers, food, capes and
 * offhands. Add methods fill a definition and store it in GameData's shared tables, such as Crops,
 * Quests, Terrs, Challenges, Achs, Agenda and Skins. Maker classes hold a batch's tier,
 * multiplier, zone or template in fields, and their methods take a MobDef and change it in place.
 * Where ApplyCorr or ApplyAncient is called, it runs after the fixed stats and extra callbacks, so
 * its multiplier also scales what came before.
 */
namespace Tides
{
    public static partial class GameData
    {
        public sealed class HonorOffer
        {
            public string Id;
            public int Honor;
            public int Tokens;
            public int Faction;
            public int Blood;
        }

        public sealed class FoodDef
        {
            public string Id, Name, Main, Side, Fmt; public int Faction;
            public float[] V; // %
            public System.Action<BuffDef, float> Set;
            /// <summary>
            /// tier is 1-based and must lie between 1 and V.Length. The value is formatted with at
            /// most one decimal in invariant culture, its dot becomes a comma, and the result
            /// replaces {0}. For example, V[1] = 2.5 with tier 2 gives "2,5", and a value of 3
            /// gives "3".
            /// </summary>
            public string Text(int tier) { return Fmt.Replace("{0}", V[tier - 1].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')); }
        }

        public sealed class CapeType
        {
            public string Id, Name, Role, Second; public int Faction;
            public float[] Speed, Carry, Taken, Dmg, Leech, Ooc, Heal; // % por tier
            public System.Func<int, string> Text;
        }

        public sealed class OffhandType
        {
            public string Id, Name, Role, In1, In2, Armor; public int Faction;
            public float HpBase, Block, Threat;
            public float[] Atk, Cd, Magic, Cast, Dmg, Leech, Heal, Ooc; // por tier
        }

        /// <summary>
        /// Materials always get Tier 1 and weight .1, and Kind defaults to "mat". Value is taken as
        /// given.
        /// </summary>
        internal static void AddMaterial(string id, string name, int value, string desc, string kind = "mat")
        { Add(new ItemDef { Id = id, Name = name, Kind = kind, Tier = 1, Value = value, Weight = .1f, Desc = desc }); }

        //<summary>Ajusta uma arma existente: hp é multiplicador do PV, threat do ódio e taunt o cadeado de provocação.</summary>
        internal static void TuneWeapon(string id, float hp, float threat, int taunt = -1)
        {
            // An unknown id is ignored without error. The three values replace what the weapon had
            // rather than multiply it. The default taunt of -1 matches WeaponFamily's own default.
            WeaponFamily w; if (!Weapons.TryGetValue(id, out w)) return;
            w.HpMul = hp; w.ThreatMul = threat; w.TauntSkill = taunt;
        }

        internal static void AddArmorSkill(string id, string type, string slot, string name, string kind, float cd, string desc, System.Action<SkillDef> set = null)
        {
            // Fx is set to "" before set runs, so set can still give it a value. Storing by id
            // replaces any earlier skill with the same id.
            var s = new SkillDef { Id = id, Name = name, Kind = kind, Cd = cd, Desc = desc, ArmorType = type, ArmorSlot = slot, Fx = "" };
            set?.Invoke(s);
            ArmorSkills[id] = s;
        }

        internal static void AddCrop(string seed, string outId, string name, int sec, int min, int max, int tier,
            bool animal = false, string feed = null, int feedN = 1)
        {
            // Crops are keyed by seed, so a repeated seed replaces the earlier crop. Herb is true
            // only for seed_herb. Animals get SeedBack 0, while plants read Rules.SeedBack[tier],
            // so tier must be a valid index there.
            Crops[seed] = new CropDef
            {
                Seed = seed, Out = outId, Name = name, GrowSec = sec, Min = min, Max = max, Tier = tier,
                Animal = animal, Feed = feed, FeedN = feedN, Herb = seed == "seed_herb",
                SeedBack = animal ? 0 : Rules.SeedBack[tier]
            };
        }

        sealed class CampMobMaker
        {
            public string prefix; public int tier; public bool goblin; public string mat;

            /// <summary>
            /// The id is prefix_role_tTier, e.g. prefix "camp", role "leader", tier 3 gives
            /// "camp_leader_t3". Silver is scaled by 1.25 and truncated (10 gives 12). Goblins drop
            /// cloth one tier lower, but never below t1. Orcs drop ore of the same tier.
            /// </summary>
            public MobDef MakeMob(string role, string name, string model, System.Action<MobDef> set)
            {
                // set runs last inside the lambda, so it can override the Role, Fallback and Aggro
                // given here.
                var d = M(prefix + "_" + role + "_t" + tier, name, model, tier, 0, x => { x.Role = role; x.Fallback = goblin ? "goblin" : "orc"; x.Aggro = 16f; set?.Invoke(x); });
                d.SilverMin = (int)(d.SilverMin * 1.25f); d.SilverMax = (int)(d.SilverMax * 1.25f);
                if (role == "beast") Beast(d); else L(L(d, mat + tier, .5f, 1, 2), goblin ? "cloth_t" + System.Math.Max(1, tier - 1) : "ore_t" + tier, .25f, 1, 1);
                // Leaders take the essence_t and dmap_t branch. Beasts get no essence call at all,
                // and every other role gets the single .08 essence call.
                if (role == "leader") L(L(d, "essence_t" + tier, 1f, 1, 2), "dmap_t" + tier, .25f, 1, 1);
                else if (role != "beast") L(d, "essence_t" + tier, .08f, 1, 1);
                return d;
            }

            /// <summary>
            /// Scales the MobDef as it stands. On a mob made by MakeMob, silver therefore ends up
            /// at 1.25 times and then 4 times. Dmg is truncated after the 1.5 factor, so 15 gives
            /// 22. The cooldowns switch at tier 4.
            /// </summary>
            public void BoostLeader(MobDef x) { x.Leader = true; x.Hp *= 3; x.Dmg = (int)(x.Dmg * 1.5f); x.Scale = 1.3f; x.ShoutCd = tier >= 4 ? 12 : 14; x.ChargeCd = tier >= 4 ? PassChest : 12; if (tier >= 4) x.PullCd = 14f; x.Xp *= 3; x.SilverMin *= 4; x.SilverMax *= 4; }
        }

        internal static void AddQuest(string title, string desc, string kind, string arg, int count, int silver, string reward = "", int n = 1)
        { Quests.Add(new QuestDef { Title = title, Desc = desc, Kind = kind, Arg = arg, Count = count, Silver = silver, Reward = reward, RewardN = n }); }

        internal static void AddTerritory(string zone, string window, int tier, float x, float z, string plan = "")
        {
            // The plan entry is added even when the zone is unknown, and it then keeps the plan
            // name. Only a known zone writes its own name over it and adds a Terrs entry and a
            // tower flag.
            TerrPlan.Add(new TerrDef { Zone = zone, Name = plan, Window = window, Tier = tier, X = x, Z = z });
            ZoneDef zz;
            if (!Zones.TryGetValue(zone, out zz)) return;
            TerrPlan[TerrPlan.Count - 1].Name = zz.Name;
            Terrs.Add(new TerrDef { Zone = zone, Name = zz.Name, Window = window, Tier = tier, X = x, Z = z });
            // Removing any flag with the same id first keeps a single tower flag per zone, even if
            // the zone is added twice.
            zz.Flags.RemoveAll(f => f.Id == TowerFlagPrefix + zone);
            zz.Flags.Add(new FlagDef { Id = TowerFlagPrefix + zone, Name = "Torre de Domínio", X = x, Z = z });
        }

        internal static void AddDailyChallenge(string id, int group, string title, string text, string ev, int count,
            float scale, int weight = 10, int minTier = 1, string needs = "", string icon = "")
        {
            Challenges.Add(new ChallengeDef { Id = id, Group = group, Title = title, Text = text, Event = ev,
                Count = count, Scale = scale, Weight = weight, MinTier = minTier, Needs = needs, Icon = icon });
        }

        // Semanal.
        internal static void AddWeeklyChallenge(string id, int group, string title, string text, string ev, int count,
            int weight = 10, int minTier = 1, string needs = "")
        {
            // Weekly challenges always get Scale 0 and no icon, and are marked with Weekly.
            Challenges.Add(new ChallengeDef { Id = id, Group = group, Title = title, Text = text, Event = ev,
                Count = count, Scale = 0f, Weight = weight, MinTier = minTier, Needs = needs, Weekly = true });
        }

        internal static void AddAchievement(string id, string cat, string name, string text, string counter,
            int[] goals, string title, bool first = false, string needs = "")
        {
            Achs.Add(new AchDef { Id = id, Cat = cat, Name = name, Text = text, Counter = counter,
                Goals = goals, Title = title, First = first, Needs = needs });
            // Titles is keyed by achievement id. An achievement with a null or empty title adds
            // nothing there.
            if (!string.IsNullOrEmpty(title)) Titles[id] = title;
        }

        internal static AgendaDef AddAgenda(string id, string name, string text, string times, int days = 0,
            int dur = 0, int warn = 0, string needs = "", bool announce = false, int lead = 0)
        {
            var hs = new System.Collections.Generic.List<int>();
            // times is split on commas as is. Any part for which Routine.ParseTime returns a
            // negative value is dropped without error, so At can end up shorter or even empty.
            // times must not be null.
            foreach (var p in times.Split(',')) { var h = Routine.ParseTime(p); if (h >= 0) hs.Add(h); }
            var a = new AgendaDef { Id = id, Name = name, Text = text, At = hs.ToArray(), Days = days,
                DurMin = dur, WarnMin = warn, Needs = needs, Announce = announce, LeadMin = lead, Icon = "ic_agenda_" + id };
            Agenda.Add(a);
            // The definition is returned so the caller can adjust it after it has been listed.
            return a;
        }

        internal static void AddListedSkin(string id, string name, string pack, int faction, bool female, bool hat = false, int price = 0)
        {
            // The skin goes into Skins, where a repeated id replaces the old entry, and also onto
            // SkinList, which keeps every call.
            var s = new SkinDef { Id = id, Name = name, Pack = pack, Faction = faction, Female = female, CoversHead = hat, Price = price, Listed = true };
            Skins[id] = s;
            SkinList.Add(s);
        }

        sealed class CorrMobMaker { public float mul; public int mobTier;

            public void ApplyCorr(MobDef x)
            {
                // Scales by mul with truncation, e.g. mul 1.5 turns Hp 1000 into 1500. Role is always
                // forced to "corr".
                x.Hp = (int)(x.Hp * mul); x.Dmg = (int)(x.Dmg * mul); x.SilverMin = (int)(x.SilverMin * mul); x.SilverMax = (int)(x.SilverMax * mul); x.Role = "corr";
            }

            /// <summary>
            /// Speed and leap cooldown are set before ApplyCorr, which leaves both untouched.
            /// </summary>
            public void SetupMelee(MobDef x) { x.Speed = 4.6f; x.LeapCd = 13f; ApplyCorr(x); }

            /// <summary>
            /// The 0.85 cut comes before ApplyCorr, so mul applies on top: Hp 1000, mul 2 gives 850, then
            /// 1700.
            /// </summary>
            public void SetupRanged(MobDef x) { x.Ranged = true; x.Range = 16f; x.Hp = (int)(x.Hp * 0.85f); x.RecoilCd = 6f; ApplyCorr(x); }

            public void AddBoss(string id, string name, string model, string fallback, float scale, System.Action<MobDef> more)
            {
                // Hp starts at 60% and Dmg at 90% of the Rules values for mobTier. If Rules.MobHp
                // gave 10000 and mul is 1.5, Hp goes to 6000 and then 9000, unless more changes it
                // in between. The two outer L calls pass essence_t plus mobTier, and gear with
                // Rules.GearChance[2].
                L(L(M(id, name, model, mobTier, 2, x =>
                {
                    // Base stats come from Rules, then more, then ApplyCorr, so mul is applied last and
                    // also scales anything more sets.
                    x.Hp = (int)(Rules.MobHp(mobTier, 2, true) * 0.6f); x.Dmg = (int)(Rules.MobDmg(mobTier, 2, true) * 0.9f);
                    x.Scale = scale; x.Fallback = fallback; x.ChestTier = 0;
                    x.Aggro = 22f; x.Range = 3.6f; x.LeapCd = 10f; x.SlamCd = 12f; x.BarrageCd = 11f; x.PullCd = 14f;
                    more?.Invoke(x); ApplyCorr(x);
                }), "essence_t" + mobTier, 1f, 1, 3), "gear", Rules.GearChance[2], 1, 1);
            }

            /// <summary>
            /// This does not call ApplyCorr. Only Hp uses mul, and the shard gives no Xp or silver.
            /// </summary>
            public void SetupShard(MobDef x)
            { x.Role = "prop"; x.Passive = true; x.Speed = 0f; x.Aggro = 0f; x.Hp = (int)(Rules.CorrShardHp * mul); x.Xp = 0; x.SilverMin = x.SilverMax = 0; x.Scale = 1.2f; }
        }

        sealed class GroupZoneMaker { public DungeonTpl tpl; public int tier; public float mul; public ZoneDef zone;

            /// <summary>
            /// Role codes: 0 a, 1 b, 2 e, 3 boss, anything else m. E.g. tpl.Id "crypt", role 3, tier 2
            /// gives "dg_grp_crypt_boss_t2".
            /// </summary>
            public string MobId(int role) { return "dg_grp_" + tpl.Id + "_" + (role == 0 ? "a" : role == 1 ? "b" : role == 2 ? "e" : role == 3 ? "boss" : "m") + "_t" + tier; }

            /// <summary>
            /// All three PlaceCamp methods in this file pass Camp the maker's zone and the same
            /// final argument.
            /// </summary>
            public void PlaceCamp(string mob, float x, float zz, float r, int n) { Camp(zone, mob, x, zz, r, n, 99999f); }
        }

        sealed class GroupMobScaler { public int role; public GroupZoneMaker group;

            public void ScaleMob(MobDef x)
            {
                // role 3 is the boss, role 4 the veteran at 2.2x group Hp, and the rest use
                // GroupHpMul. Xp follows the Hp multiplier without mul, capped at 2.5x.
                float h = role == 3 ? Rules.GroupBossHp : role == 4 ? Rules.GroupHpMul * 2.2f : Rules.GroupHpMul;
                // h and group.mul multiply Hp together. With GroupHpMul 2 and mul 1.5, Hp 1000
                // becomes 3000 and Xp doubles. For role 4, h is 4.4, so Xp is held at 2.5x.
                x.Hp = (int)(x.Hp * h * group.mul); x.Dmg = (int)(x.Dmg * Rules.GroupDmgMul * group.mul);
                x.SilverMin = (int)(x.SilverMin * group.mul); x.SilverMax = (int)(x.SilverMax * group.mul);
                x.Xp = (int)(x.Xp * System.Math.Min(h, 2.5f));
                // The veteran takes its name from MobNames[2], so MobNames needs at least three
                // entries when role 4 is used.
                if (role == 4) { x.Name = group.tpl.MobNames[2] + " Veterano"; x.Scale *= 1.2f; x.ShoutCd = 15; x.PullCd = 13f; }
            }
        }

        sealed class AncientMobMaker { public float mul; public string[] bossFallbacks; public int mobTier; public ZoneDef zone;

            public void ApplyAncient(MobDef x, bool boss)
            {
                // mul multiplies both Hp and damage. Silver gets mul times 2. Role is forced to
                // "ancient" last.
                float a = (boss ? Rules.AncientBossHp : Rules.AncientHpMul) * mul;
                // For example, AncientHpMul 2 and mul 1.5 turn Hp 1000 into 3000, and silver 10
                // becomes 30. Xp triples whatever mul is.
                x.Hp = (int)(x.Hp * a); x.Dmg = (int)(x.Dmg * Rules.AncientDmgMul * mul);
                x.SilverMin = (int)(x.SilverMin * mul * 2); x.SilverMax = (int)(x.SilverMax * mul * 2);
                x.Xp *= 3; x.Role = "ancient";
            }

            public void SetupMelee(MobDef x) { x.Speed = 4.2f; x.LeapCd = 12f; ApplyAncient(x, false); }

            /// <summary>
            /// As in CorrMobMaker.SetupRanged, the 0.85 Hp cut comes before ApplyAncient, so the
            /// multiplier lands on the reduced value.
            /// </summary>
            public void SetupRanged(MobDef x) { x.Ranged = true; x.Range = 17f; x.Hp = (int)(x.Hp * 0.85f); x.RecoilCd = 6f; ApplyAncient(x, false); }

            /// <summary>
            /// Elites get the non-boss multiplier. What sets them apart is the scale and the
            /// cooldowns set here.
            /// </summary>
            public void SetupElite(MobDef x) { x.Scale = 1.4f; x.LeapCd = 9f; x.BarrageCd = 10f; x.PullCd = 12f; x.ShoutCd = 15f; ApplyAncient(x, false); }

            public void PlaceCamp(string mob, float x, float zz, float r, int n) { Camp(zone, mob, x, zz, r, n, 99999f); }
        }

        sealed class AncientBossMaker { public int bossIndex; public AncientMobMaker ancient;

            public void SetupBoss(MobDef x)
            {
                // bossIndex must be a valid index into bossFallbacks. The boss scaling in ApplyAncient runs after these
                // settings.
                x.Fallback = ancient.bossFallbacks[bossIndex]; x.Scale = 2.2f; x.Aggro = 26f; x.Range = 4f;
                x.ChestTier = ancient.mobTier; x.LeapCd = 9f; x.BarrageCd = 7f; x.SlamCd = 10f; x.PullCd = 14f; x.ShoutCd = 18f;
                ancient.ApplyAncient(x, true);
            }
        }

        sealed class ExpZoneMaker { public ExpDef exp; public ZoneDef zone;

            /// <summary>
            /// Matches a template by comparing its Id with exp.Tpl, so it can serve as a lookup
            /// predicate.
            /// </summary>
            public bool IsTemplate(DungeonTpl x) { return x.Id == exp.Tpl; }
            public void PlaceCamp(string mob, float x, float zz, float r, int n) { Camp(zone, mob, x, zz, r, n, 99999f); }
        }
    }
}
