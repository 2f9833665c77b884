/*
 * Holds plain game-balance numbers and formulas with no scene access. Constants and lookup tables
 * are grouped by feature, and static functions turn tiers, qualities, mastery levels, ratings and
 * random rolls into damage multipliers, fees, XP costs, mob stats, drop outcomes and prices. Every
 * roll function takes its random value r01 from the caller (expected in [0,1)), so a given input
 * always gives the same result. Several functions read GameData for recipes, item definitions,
 * reference DPS/EHP and refine stations. Many fields are static but neither const nor readonly, so
 * they can be reassigned at runtime and every later call sees the new value; readonly arrays still
 * have writable elements.
 */
using System;
using System.Collections.Generic;

namespace Tides
{
    /// <summary>
    /// Fórmulas e constantes compartilhadas, separadas do MonoBehaviour.
    /// Não toca na cena — só números puros.
    /// </summary>
    public static class Rules
    {
        public const float MapScale = 1.2f;    // mapa um pouco mais vasto
        /// <summary>
        /// MaxTier matches the 1..4 clamp used by QualityMul, PowerMul, EnchantMatId and BlackBase.
        /// MaxResTier matches the 1..6 clamp used by MaxGatherTier, GatherSecOf, FishReelSecOf,
        /// NodeTierOf and RecipeFocusBase.
        /// </summary>
        public const int MaxTier = 4;          // equipamento comum: T4
        public const int MaxResTier = 6;        // material cru: T6
        /// <summary>
        /// The enchant tables (EnchantSilver, EnchantChance, EnchantPerMat, EnchantMat,
        /// EnchantMatRunes) have four entries, so levels 1..3 index them directly and 0 means no
        /// enchant. EnchantCost returns 0 for any level outside 1..3.
        /// </summary>
        public const int MaxEnchant = 3;        // encantamentos (runa→alma→relíquia)

        /// <summary>
        /// EnchantText multiplies this by the level, so a level 3 weapon shows +15% de dano.
        /// </summary>
        public const float EnchantWeaponDmg = 0.05f;   // +5% dano por nível de arma
        /// <summary>
        /// At level 2 the cape text reads +40% no bônus da capa.
        /// </summary>
        public const float EnchantCapeBonus = 0.20f;   // +20% do bônus da capa por nível

        /// <summary>
        /// XpToNext treats level 100 as the end and returns int.MaxValue there. CraftQualityChance
        /// clamps mastery to 1..100.
        /// </summary>
        public const int MasteryCap = 100;

        // Carga do arco: mult = ChargeMin + (1−ChargeMin)×carga
        public const float ChargeFull = 0.9f;       // carga "cheia" (UI)
        public const float ChargeRecover = 0.35f;
        /// <summary>
        /// Through ChargeMult this gives 0.2 at zero charge, 0.6 at half charge and 0.92 at
        /// ChargeFull.
        /// </summary>
        public const float ChargeMin = 0.2f;        // dano mínimo sem carga

        public const float RateTolerance = 0.92f;
        public const float RateSlack = 0.3f;
        public const float BlockTaken = 0.5f;
        public const float BlockSpeedMul = 0.6f;
        public const float BlockAfterAttack = 0.25f;

        public const int PartyMax = 5;              // grupo: 5
        /// <summary>
        /// MarketFee and MarketTax apply these same two rates as integer per mille (25 and 80) and
        /// round up.
        /// </summary>
        public const float MarketSetupFee = 0.025f; // 2,5% ao anunciar
        public const float MarketSalesTax = 0.08f;  // 8% na venda

        /// <summary>
        /// FarmSlotCat maps slots below 12 to prod, the ten slots 12..21 to oficina and
        /// FarmHouseSlot (22) onward to casa. FarmLots at the top level also yields 12.
        /// </summary>
        public const int FarmProdLots = 12;   // terrenos de produção (slots 0..11)
        public const int FarmShopSlots = 10;  // terrenos de atividade
        public const int FarmHouseSlot = 22;  // o lote da casa
        public const int HouseTab = 100;      // o baú da casa
        public const int BabyHonor = 1200;
        // Foco: capacidade 30k; +10k/dia.
        public const int FocusMax = 30000;
        /// <summary>
        /// At this rate an empty pool reaches FocusMax in three days.
        /// </summary>
        public const int FocusPerDay = 10000;
        /// <summary>
        /// ReturnRate starts from ReturnBase without focus or ReturnFocus with it, then adds
        /// SpecReturn per specialization point.
        /// </summary>
        public const float ReturnBase = 0.153f;
        public const float ReturnFocus = 0.435f;
        /// <summary>
        /// From level 45 on, XpToNext multiplies its curve by 1 + 0.1 × (level − 44). Level 45
        /// costs 1.1× and level 50 costs 1.6×.
        /// </summary>
        public const int MasteryLateFrom = 45;      // a partir daqui sobe o XP/nível
        public const float MasteryLateSlope = 0.1f;
        /// <summary>
        /// GroupXpShare builds a group total of 1 + 0.2 for each extra member, counting up to
        /// GroupXpMax members, and splits it evenly. Groups of four and five both reach a total of
        /// 1.6.
        /// </summary>
        public const float GroupXpBonus = 0.2f;     // +20% por colega
        public const int GroupXpMax = 4;
        public const float PvpGearLoss = 0.30f;
        public const float PremiumXp = 1.5f;        // +50% XP de maestria
        public const float PremiumGather = 1.5f;    // +50% coleta
        public const float PremiumSilver = 1.5f;    // +50% prata
        public const float PremiumCrop = 2.0f;
        public const float PremiumAnimalSpeed = 2.0f;
        /// <summary>
        /// MarketTax(total, premium) uses 40 per mille for premium in place of the plain overload's
        /// 80. MarketTaxOf reads its own desk and remote rates instead.
        /// </summary>
        public const int PremiumTaxPermille = 40;   // 4% de taxa no mercado
        /// <summary>
        /// FarmLots clamps the level to 0..FarmMaxLevel and multiplies by FarmLotsPerLevel, so
        /// level 6 gives 12 production lots.
        /// </summary>
        public const int FarmMaxLevel = 6;
        public const int FarmLotsPerLevel = 2;
        public const int FarmMaxLots = 23;
        public const int FarmPlotsPerLot = 4;
        public const int FarmXpPerTier = 100;
        public const int SkinPrice = 5000;
        public const int PassLevels = 20;
        public const int PassLevelXp = 1000;
        public const int PassSeason = 1;

        public const int InvSlots = 48;            // bolsos base
        public const int BankTabSlots = 48;        // cada aba do cofre
        /// <summary>
        /// NextBankTabPrice prices the third tab and later ones from BankTabPrice, and returns 0
        /// once BankTabsMax tabs are owned.
        /// </summary>
        public const int BankTabsStart = 2;        // abas de cara
        public const int BankTabsMax = 6;
        public const int BankTabNameMax = 16;      // nome curto da aba no cofre

        public const float RecallSec = 8f;
        public const float RecallMove = 0.3f;
        public const float ChestOpenSec = 2f;

        public const int WarPointsPerStone = 60;
        public const int WarMinPoints = 60;

        public const float DungeonCell = 5f;        // célula do labirinto de corredores

        public const int RefineRawMul = 3;
        public const int DropTodasFaccoesTier = 4;

        /// <summary>
        /// Counts how many ArenaLeagueMin thresholds the rating reaches, giving 0..4 as an index
        /// into ArenaLeagueName. The loop never breaks, so it relies on the thresholds being
        /// ascending. Example: 1250 passes 900 and 1100 only, so league 2 (Prata); anything below
        /// 900 is 0 (Ferro).
        /// </summary>
        public static int ArenaLeague(int rating)
        {
            int league = 0;
            for (int i = 0; i < ArenaLeagueMin.Length; i++)
            {
                if (rating >= ArenaLeagueMin[i]) league = i + 1;
            }
            return league;
        }

        /// <summary>
        /// Elo change. The expected score comes from the rating gap over 400, and the result is k ×
        /// (actual − expected), rounded. win is the actual score: 1 for a win, 0 for a loss.
        /// Example 1000 vs 1200 with k 32: expected ≈ 0.240, so a win gives +24 and a loss −8.
        /// Math.Round here rounds .5 to even.
        /// </summary>
        public static int ArenaElo(int mine, int foes, float win, int k)
        {
            double expected = 1d / (1d + Math.Pow(10d, (foes - mine) / 400d));
            return (int)Math.Round(k * (win - expected));
        }

        /// <summary>
        /// Returns the highest band whose InfamyBands threshold v reaches. Starting at i = 1 skips
        /// the 0 floor, so any v below 500, negatives included, is band 0. Example: 1200 → band 2.
        /// </summary>
        public static int InfamyBand(int v)
        {
            int band = 0;
            for (int i = 1; i < InfamyBands.Length; i++)
            {
                if (v >= InfamyBands[i]) band = i;
            }
            return band;
        }

        /// <summary>
        /// Example: 1200 infamy → band 2 → InfamyMul[2] = 1.3.
        /// </summary>
        public static float InfamyMulOf(int v)
        {
            return InfamyMul[InfamyBand(v)];
        }

        /// <summary>
        /// Extra multiplier for tiers above the T4 gear cap: T5 gets 1.3, T6 and anything higher
        /// 1.6, every other tier 1.
        /// </summary>
        public static float HighTierMul(int tier)
        {
            if (tier >= 6) return HighTierT6;
            if (tier == 5) return HighTierT5;
            return 1f;
        }

        /// <summary>
        /// Expresses quality as a fraction of one tier step. The step is the ratio of the next
        /// TierMult to this one; T4 uses T4/T3 because tier is clamped to 1..4. The step is raised
        /// to QualityPower/100, so a masterpiece (100) equals one full step. Example: tier 2,
        /// quality 3 gives 1.9/1.4 ≈ 1.357; quality 1 gives 1.357^0.2 ≈ 1.063. Quality 0 returns 1
        /// at once.
        /// </summary>
        public static float QualityMul(int tier, int quality)
        {
            // Because of this clamp, tiers 5 and 6 are scaled with the T4 step.
            int t = Math.Clamp(tier, 1, 4);
            int q = Math.Clamp(quality, 0, 3);
            if (q == 0) return 1f;
            double step = t < 4 ? TierMult[t + 1] / TierMult[t] : TierMult[t] / TierMult[t - 1];
            return (float)Math.Pow(step, QualityPower[q] / 100d);
        }

        /// <summary>
        /// Silver grows with the square of the tier: level 2 at tier 3 costs 400 × 9 = 3600. level
        /// must be 0..3 to index EnchantSilver.
        /// </summary>
        public static int EnchantSilverCost(int tier, int level)
        {
            return EnchantSilver[level] * tier * tier;
        }

        /// <summary>
        /// Uses the same five kinds as Salvageable; a null definition is never enchantable.
        /// </summary>
        public static bool Enchantable(ItemDef d)
        {
            return d != null && (d.Kind == "weapon" || d.Kind == "cape" || d.Kind == "armor" || d.Kind == "bag" || d.Kind == "offhand");
        }

        /// <summary>
        /// charge01 outside 0..1 is clamped, so extra charge never goes past full damage.
        /// </summary>
        public static float ChargeMult(float charge01)
        {
            return ChargeMin + (1f - ChargeMin) * Math.Clamp(charge01, 0f, 1f);
        }

        /// <summary>
        /// A 2.5% fee rounded up in integer math: adding 999 before dividing by 1000 turns any
        /// remainder into one more unit. 1000 → 25, 10 → 1, and even a total of 0 is raised to the
        /// minimum of 1.
        /// </summary>
        public static int MarketFee(long total)
        {
            return (int)Math.Max(1L, (total * 25L + 999L) / 1000L);
        }

        /// <summary>
        /// An 8% tax with the same rounding up: 1234 → (98 720 + 999) / 1000 = 99. Unlike
        /// MarketTaxOf, a zero total still costs 1.
        /// </summary>
        public static int MarketTax(long total)
        {
            return (int)Math.Max(1L, (total * 80L + 999L) / 1000L);
        }

        /// <summary>
        /// XP needed to go from level to level + 1: 40 × level^1.5, times the late multiplier from
        /// MasteryLateFrom onward. Level 1 → 40, level 10 → 1265, level 45 → 13 282. Level 100 and
        /// above return int.MaxValue, which LearnOk and LearnCost check for; level 0 gives 0.
        /// </summary>
        public static int XpToNext(int level)
        {
            if (level >= 100) return int.MaxValue;
            float late = level >= MasteryLateFrom ? 1f + MasteryLateSlope * (level - MasteryLateFrom + 1) : 1f;
            return (int)Math.Round(40d * Math.Pow(level, 1.5) * late);
        }

        /// <summary>
        /// Adds 0.6% per level up to level 45 (TierMastery[4]) and 0.3% per level after that. On
        /// top of this it adds a 3% jump at each tier unlock level: 10, 25 and 45. Level 1 → 1,
        /// level 10 → 1.084, level 45 → 1.354, level 100 → 1.519.
        /// </summary>
        public static float MasteryDamage(int level)
        {
            float mul = 1f + 0.006f * (Math.Min(level, TierMastery[4]) - 1) + 0.003f * Math.Max(0, level - TierMastery[4]);
            for (int t = 2; t <= 4; t++)
            {
                if (level >= TierMastery[t]) mul += 0.03f;
            }
            return mul;
        }

        /// <summary>
        /// Highest gear tier whose TierMastery requirement is met, from 1 to 4. Mastery 30 → 3;
        /// mastery below 10 still allows T1.
        /// </summary>
        public static int MaxTierFor(int mastery)
        {
            int tier = 1;
            for (int t = 2; t <= 4; t++)
            {
                if (mastery >= TierMastery[t]) tier = t;
            }
            return tier;
        }

        /// <summary>
        /// Same scan over GatherMastery, for tiers up to 6: mastery 60 → 5, mastery 75 → 6.
        /// </summary>
        public static int MaxGatherTier(int mastery)
        {
            int tier = 1;
            for (int t = 2; t <= 6; t++)
            {
                if (mastery >= GatherMastery[t]) tier = t;
            }
            return tier;
        }

        /// <summary>
        /// Multiplies the family's base damage by TierMult at the raw tier (0..6 are valid; tier 0
        /// gives 0), then by the quality, mastery and two-hand factors. Example: tier 4, normal
        /// quality, mastery 45, two-handed → Dmg × 2.5 × 1 × 1.354 × 1.07 ≈ Dmg × 3.62. w is
        /// dereferenced directly, so it must not be null.
        /// </summary>
        public static float WeaponDamage(WeaponFamily w, int tier, int quality, int mastery)
        {
            return w.Dmg * TierMult[tier] * QualityMul(tier, quality) * MasteryDamage(mastery) * TwoHandMul(w, tier);
        }

        /// <summary>
        /// Fraction of damage that gets through: 100 armor halves it (0.5) and 300 armor leaves
        /// 0.25. There is no floor or cap here.
        /// </summary>
        public static float Mitigation(int armor)
        {
            return 100f / (100f + armor);
        }

        /// <summary>
        /// 100 per tier, plus QualityPower, plus 2 per mastery level. Example: tier 4, quality 2,
        /// mastery 45 → 400 + 60 + 90 = 550.
        /// </summary>
        public static int ItemPower(int tier, int quality, int mastery)
        {
            return 100 * tier + QualityPower[Math.Clamp(quality, 0, 3)] + mastery * 2;
        }

        /// <summary>
        /// Rank 0 picks the common time and rank 1 the elite time; any other rank counts as a boss.
        /// A solo boss uses TtkBossSolo; a group boss uses 140 s above T1 and 36 s at T1 or below.
        /// </summary>
        public static float MobTtk(int tier, int rank, bool solo = false)
        {
            if (rank == 1) return TtkElite;
            if (rank == 0) return TtkCommon;
            if (solo) return TtkBossSolo;
            return tier > 1 ? TtkBossGroup : TtkBossT1;
        }

        /// <summary>
        /// Uses the same rank and solo choice as MobTtk to pick the share of reference EHP one hit
        /// removes.
        /// </summary>
        public static float MobHitPct(int tier, int rank, bool solo = false)
        {
            if (rank == 1) return HitElite;
            if (rank == 0) return HitCommon;
            if (solo) return HitBossSolo;
            return tier > 1 ? HitBossGroup : HitBossT1;
        }

        /// <summary>
        /// HP is the tier's reference DPS times the chosen time to kill, rounded to the nearest 10.
        /// Example: a reference DPS of 40 on a common mob gives 40 × 7.5 = 300.
        /// </summary>
        public static float MobHp(int tier, int rank, bool solo = false)
        {
            return (float)Math.Round(GameData.RefDps(tier) * MobTtk(tier, rank, solo) / 10d) * 10f;
        }

        /// <summary>
        /// One hit as a share of the tier's reference EHP, rounded and never below 1. Example:
        /// reference EHP 2000 on a common mob gives 2000 × 0.025 = 50.
        /// </summary>
        public static float MobDmg(int tier, int rank, bool solo = false)
        {
            return Math.Max(1f, (float)Math.Round((double)(GameData.RefEhp(tier) * MobHitPct(tier, rank, solo))));
        }

        /// <summary>
        /// Base XP for tiers 1..4, times 20 for bosses and 4 for elites. Example: a tier 3 elite
        /// gives 121 × 4 = 484. tier must be 0..4 to index the local table.
        /// </summary>
        public static int MobXp(int tier, int rank)
        {
            int[] baseXp = { 0, 38, 74, 121, 201 };
            return baseXp[tier] * (rank == 2 ? 20 : rank == 1 ? 4 : 1);
        }

        /// <summary>
        /// Works like InfamyBand but starts the loop at 0. Since RiftBand[0] is 0, negative infamy
        /// still lands in band 0. Example: 1500 → band 2.
        /// </summary>
        public static int RiftBandOf(int infamy)
        {
            int band = 0;
            for (int i = 0; i < RiftBand.Length; i++)
            {
                if (infamy >= RiftBand[i]) band = i;
            }
            return band;
        }

        /// <summary>
        /// The clamp keeps the band index within RiftBandMul's length.
        /// </summary>
        public static float RiftBandMulOf(int infamy)
        {
            return RiftBandMul[Math.Clamp(RiftBandOf(infamy), 0, RiftBandMul.Length - 1)];
        }

        /// <summary>
        /// Without focus it returns ReturnIsland. With focus it replaces the ReturnFocus base with
        /// ReturnIslandFocus but keeps the specialization bonus from ReturnRate. Example: spec 100
        /// → 0.371 + 0.05 = 0.421.
        /// </summary>
        public static float IslandReturn(bool focus, int spec)
        {
            if (!focus) return ReturnIsland;
            return ReturnIslandFocus + (ReturnRate(true, spec) - ReturnFocus);
        }

        /// <summary>
        /// Negative slot numbers also count as prod.
        /// </summary>
        public static string FarmSlotCat(int slot)
        {
            if (slot < FarmProdLots) return "prod";
            if (slot < FarmHouseSlot) return "oficina";
            return "casa";
        }

        /// <summary>
        /// The level is clamped to 0..6 so it always indexes FarmShops. The house limit is always
        /// 1, and any category other than casa or oficina gets the production lot count. Example:
        /// level 3 allows 4 workshops and 6 production lots.
        /// </summary>
        public static int FarmCatLimit(string cat, int level)
        {
            level = Math.Clamp(level, 0, 6);
            if (cat == "casa") return 1;
            if (cat == "oficina") return FarmShops[level];
            return FarmLots(level);
        }

        /// <summary>
        /// True for ids that start with grown_; a null id gives false.
        /// </summary>
        public static bool NoReturn(string id)
        {
            return id != null && id.StartsWith("grown_");
        }

        /// <summary>
        /// A zero or negative total costs nothing. Otherwise the tax is total × rate per mille,
        /// rounded up, and at least 1. Example: a remote sale without premium (120) of 5000 costs
        /// 600; at the desk with premium (40) the same sale costs 200.
        /// </summary>
        public static int MarketTaxOf(long total, bool premium, bool remote)
        {
            if (total <= 0L) return 0;
            int permille = MarketTaxPermilleOf(premium, remote);
            return (int)Math.Max(1L, (total * permille + 999L) / 1000L);
        }

        /// <summary>
        /// Remote is checked before premium: remote uses 120 or 60 per mille, the desk 80 or 40.
        /// </summary>
        public static int MarketTaxPermilleOf(bool premium, bool remote)
        {
            if (remote) return premium ? MarketTaxRemotePremium : MarketTaxRemote;
            return premium ? MarketTaxDeskPremium : MarketTaxDesk;
        }

        public static int MarketOrdersMax(bool premium)
        {
            return premium ? MarketMaxOrdersPremium : MarketMaxOrders;
        }

        /// <summary>
        /// Stackable items keep their base value. Unique items scale by (1 + QualityPower/100) × (1
        /// + 0.5 per enchant level). Example: value 1000, quality 2, enchant 1 → 1000 × 1.6 × 1.5 =
        /// 2400. A definition with no positive value gives 0; any other result is at least 1.
        /// </summary>
        public static int MarketRefValue(ItemDef d, int q, int e)
        {
            if (d == null) return 0;
            float mul = d.Stack ? 1f : (1f + QualityPower[Math.Max(0, Math.Min(3, q))] / 100f) * (1f + 0.5f * Math.Max(0, e));
            if (d.Value <= 0) return 0;
            return Math.Max(1, (int)Math.Round((double)(d.Value * mul)));
        }

        public static bool BattleColor(int color)
        {
            return color == 2 || color == 3;
        }

        public static bool IsBattleMount(ItemDef d)
        {
            return d != null && d.MountKind == "battle";
        }

        /// <summary>
        /// Only two-handed families get 1 + TwoHandDmg[tier]. Tiers above 4 reuse the T4 bonus
        /// (7%), and tier 0 adds nothing.
        /// </summary>
        public static float TwoHandMul(WeaponFamily w, int tier)
        {
            if (w == null || w.Hands != 2) return 1f;
            return 1f + TwoHandDmg[Math.Clamp(tier, 0, TwoHandDmg.Length - 1)];
        }

        public static bool OffhandEnchantable(ItemDef d)
        {
            return d != null && d.Kind == "offhand";
        }

        public static int LoadoutMax(bool premium)
        {
            return premium ? LoadoutPremium : LoadoutFree;
        }

        /// <summary>
        /// Tiers 5 and up get the shorter 0.9 s hook window.
        /// </summary>
        public static float FishHookWindowOf(int tier)
        {
            return tier < 5 ? FishHookWindow : FishHookWindowHigh;
        }

        /// <summary>
        /// Tier is clamped to 1..6: T3 reels for 4.6 s.
        /// </summary>
        public static float FishReelSecOf(int tier)
        {
            return FishReelSec[Math.Clamp(tier, 1, 6)];
        }

        /// <summary>
        /// Maps cast distance linearly from FishMinDist..FishMaxDist onto FishCastMin..FishCastMax,
        /// clamped at both ends. The Max(0.1) guard keeps the span from being zero. Example: 11
        /// units → t 0.5 → 1.0 s; anything under 4 units → 0.5 s.
        /// </summary>
        public static float FishCastSec(float dist)
        {
            float t = Math.Clamp((dist - FishMinDist) / Math.Max(0.1f, FishMaxDist - FishMinDist), 0f, 1f);
            return FishCastMin + (FishCastMax - FishCastMin) * t;
        }

        /// <summary>
        /// One tier above the gathering tier, capped at 6: mastery 30 → gather T4 → track T5.
        /// </summary>
        public static int TrackMaxTier(int mastery)
        {
            return Math.Min(6, MaxGatherTier(mastery) + 1);
        }

        /// <summary>
        /// The inverse of TrackMaxTier: a kit of tier T needs the mastery that unlocks gather tier
        /// T − 1, with the index clamped to 1..6. Kit 5 → GatherMastery[4] = 30; kits 1 and 2 both
        /// need 1.
        /// </summary>
        public static int TrackMastery(int kitTier)
        {
            return GatherMastery[Math.Clamp(kitTier - 1, 1, 6)];
        }

        /// <summary>
        /// A double modulo brings any angle into [0, 360), negatives included. The angle is then
        /// shifted by half a sector (22.5) and divided into 45-degree sectors running clockwise
        /// from north; the final % 8 folds 337.5..360 back to norte. Examples: −30 → 330 → sector
        /// 7, noroeste; 90 → sector 2, leste.
        /// </summary>
        public static string Compass8(float deg)
        {
            string[] names = { "norte", "nordeste", "leste", "sudeste", "sul", "sudoeste", "oeste", "noroeste" };
            int idx = (int)Math.Floor((double)(((deg % 360f + 360f) % 360f + 22.5f) / 45f)) % 8;
            return names[idx];
        }

        /// <summary>
        /// Cargo and battle mounts get no gallop bonus. Any other mount, and also no mount (null),
        /// gets GallopMul.
        /// </summary>
        public static float MountGallop(ItemDef mount)
        {
            if (mount != null && (mount.MountKind == "cargo" || mount.MountKind == "battle")) return 1f;
            return GallopMul;
        }

        /// <summary>
        /// Turns a power value into a damage factor on the same scale as QualityMul: 100 power is
        /// one tier step at this tier (clamped to 1..4). Example: tier 1, power 30 → 1.4^0.3 ≈
        /// 1.106. Negative power gives a factor below 1.
        /// </summary>
        public static float PowerMul(int tier, float power)
        {
            if (power == 0f) return 1f;
            int t = Math.Clamp(tier, 1, 4);
            double step = t < 4 ? TierMult[t + 1] / TierMult[t] : TierMult[t] / TierMult[t - 1];
            return (float)Math.Pow(step, power / 100d);
        }

        /// <summary>
        /// Base weapon damage times the specialization power factor from PowerMul.
        /// </summary>
        public static float WeaponDamage(WeaponFamily w, int tier, int quality, int mastery, float specPower)
        {
            return WeaponDamage(w, tier, quality, mastery) * PowerMul(tier, specPower);
        }

        /// <summary>
        /// Adds the specialization power as item power points, rounded half to even (2.5 → 2).
        /// </summary>
        public static int ItemPower(int tier, int quality, int mastery, float specPower)
        {
            return ItemPower(tier, quality, mastery) + (int)Math.Round((double)specPower);
        }

        /// <summary>
        /// Every 33 mastery levels and every SpecFocusHalf spec points halve the cost; the halvings
        /// add up in the exponent. Example: mastery 34 with spec 50 gives 1 + 1 = 2 halvings, so
        /// 400 → 100. Mastery 100 with spec 100 gives 3 + 2 = 5, so 400/32 = 12.5 → 12 by
        /// half-to-even rounding. The result is never below 1.
        /// </summary>
        public static int FocusCost(int baseCost, int mastery, int spec)
        {
            double halvings = (Math.Max(1, mastery) - 1) / 33d + (double)Math.Clamp(spec, 0, SpecCap) / (double)Math.Max(1f, SpecFocusHalf);
            return Math.Max(1, (int)Math.Round(baseCost * Math.Pow(0.5, halvings)));
        }

        /// <summary>
        /// Spec is clamped to 0..SpecCap. Example: focus with spec 100 → 0.435 + 0.05 = 0.485.
        /// </summary>
        public static float ReturnRate(bool focus, int spec)
        {
            return (focus ? ReturnFocus : ReturnBase) + SpecReturn * Math.Clamp(spec, 0, SpecCap);
        }

        /// <summary>
        /// True when level is in [1, cap) and xp reaches LearnMinPct of XpToNext(level); the ±0.001
        /// terms loosen the float comparison. Example: level 10 needs 1265, so 253 XP qualifies.
        /// Levels of 100 or more fail on the int.MaxValue check.
        /// </summary>
        public static bool LearnOk(int level, int xp, int cap)
        {
            if (level < 1 || level >= cap) return false;
            int need = XpToNext(level);
            return need > 0 && need != int.MaxValue && xp + 0.001 >= (double)need * (double)LearnMinPct - 0.001;
        }

        /// <summary>
        /// Points needed to cover the rest of the level: missing XP divided by LearnXpPerPoint,
        /// rounded up. Example: level 10 with 253 XP has 1012 missing → (1012 + 399) / 400 = 3
        /// points. int.MaxValue is returned unchanged for capped levels, and xp at or beyond the
        /// need costs 0.
        /// </summary>
        public static int LearnCost(int level, int xp)
        {
            int need = XpToNext(level);
            if (need == int.MaxValue) return int.MaxValue;
            int missing = Math.Max(0, need - xp);
            int perPoint = Math.Max(1, LearnXpPerPoint);
            return (missing + perPoint - 1) / perPoint;
        }

        /// <summary>
        /// Total XP earned so far: the full cost of each finished level 1..level − 1 (stopping
        /// before 100), plus the current xp, with negative xp taken as 0. Example: level 3 with 10
        /// XP → 40 + 113 + 10 = 163. The sum is kept in a long.
        /// </summary>
        public static long FameOfMastery(int level, int xp)
        {
            long fame = Math.Max(0, xp);
            for (int l = 1; l < level && l < 100; l++)
            {
                fame += XpToNext(l);
            }
            return fame;
        }

        public static int LearnPerDay(bool premium)
        {
            return premium ? LearnPerDayPremium : LearnPerDayFree;
        }

        /// <summary>
        /// Band 0 from RepBand.Of gets the honored discount (0.9). Bands below 4 other than 0 pay
        /// the normal price, and band 4 or higher pays 1.25.
        /// </summary>
        public static float RepRepairMul(int rep)
        {
            int band = RepBand.Of(rep);
            if (band == 0) return RepRepairHonored;
            if (band < 4) return 1f;
            return RepRepairCriminal;
        }

        /// <summary>
        /// RepMob for the rank (clamped to 0..2) times the tier (at least 1). Example: a tier 3
        /// boss → 50 × 3 = 150.
        /// </summary>
        public static int RepForMob(int tier, int rank)
        {
            return RepMob[Math.Max(0, Math.Min(RepMob.Length - 1, rank))] * Math.Max(1, tier);
        }

        /// <summary>
        /// Keeps reputation within RepMin..RepMax, that is −10 000..10 000.
        /// </summary>
        public static int ClampRep(int rep)
        {
            return Math.Max(RepMin, Math.Min(RepMax, rep));
        }

        /// <summary>
        /// Material count that enchant costs scale from: the recipe's ingredient counts, leaving
        /// out ids that start with essence_ or art_. If there is no recipe or nothing is counted,
        /// it falls back to 24 for weapons, 16 for bags or chest pieces and 8 for anything else.
        /// </summary>
        public static int EnchantMats(ItemDef d)
        {
            if (d == null) return 0;
            RecipeDef recipe;
            if (GameData.Recipes.TryGetValue(d.Id, out recipe))
            {
                int mats = 0;
                foreach (Ingredient ing in recipe.In)
                {
                    if (!ing.Id.StartsWith("essence_", StringComparison.Ordinal) && !ing.Id.StartsWith("art_", StringComparison.Ordinal))
                        mats += ing.N;
                }
                if (mats > 0) return mats;
            }
            if (d.Kind == "weapon") return 24;
            if (d.Kind == "bag" || d.Slot == "chest") return 16;
            return 8;
        }

        /// <summary>
        /// Materials times EnchantPerMat for the level, rounding .5 away from zero, and at least 1.
        /// Example: a weapon with 24 materials costs 30 at level 1, 36 at level 2 and 66 at level
        /// 3; 10 materials at level 1 → 12.5 → 13. Levels outside 1..3 cost 0.
        /// </summary>
        public static int EnchantCost(ItemDef d, int level)
        {
            if (level < 1 || level > 3) return 0;
            return Math.Max(1, (int)Math.Round((double)(EnchantMats(d) * EnchantPerMat[level]), MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Builds the material id from EnchantMat and the item tier clamped to 1..4. Example: level
        /// 2 on a T6 item → soul_t4. d is dereferenced without a null check.
        /// </summary>
        public static string EnchantMatId(ItemDef d, int level)
        {
            return EnchantMat[Math.Clamp(level, 1, 3)] + "_t" + Math.Clamp(d.Tier, 1, 4).ToString();
        }

        /// <summary>
        /// Weapons are enchanted at forja; everything else, null included, at armaria.
        /// </summary>
        public static string EnchantStation(ItemDef d)
        {
            if (d != null && d.Kind == "weapon") return "forja";
            return "armaria";
        }

        /// <summary>
        /// Bonus per level times the level, as a whole percent. Example: armor at level 3 → 0.04 ×
        /// 3 × 100 = +12%. e is not capped here. A null definition, e ≤ 0 or any other kind gives
        /// an empty string.
        /// </summary>
        public static string EnchantText(ItemDef d, int e)
        {
            string Pct(float v)
            {
                return ((int)Math.Round((double)(v * e * 100f))).ToString();
            }
            if (d == null || e <= 0) return "";
            switch (d.Kind)
            {
                case "weapon": return "+" + Pct(EnchantWeaponDmg) + "% de dano";
                case "cape": return "+" + Pct(EnchantCapeBonus) + "% no bônus da capa";
                case "armor": return "+" + Pct(EnchantArmorHp) + "% da vida da peça";
                case "bag": return "+" + Pct(EnchantBagCarry) + "% de carga";
                case "offhand": return "+" + Pct(EnchantOffhandBonus) + "% no bônus da mão secundária";
                default: return "";
            }
        }

        /// <summary>
        /// 10 × tier²: tier 4 costs 160.
        /// </summary>
        public static int RuneConvFee(int tier)
        {
            return RuneConvSilver * tier * tier;
        }

        /// <summary>
        /// 200 × tier²: tier 3 costs 1800.
        /// </summary>
        public static int ArtMeldFee(int tier)
        {
            return ArtMeldSilver * tier * tier;
        }

        /// <summary>
        /// Grows linearly with heat and is clamped between BlackFactorMin and BlackFactorMax.
        /// Example: heat 10 → 0.9. Negative heat stays at 0.6.
        /// </summary>
        public static float BlackFactor(int heat)
        {
            return Math.Min(BlackFactorMax, Math.Max(BlackFactorMin, BlackFactorMin + BlackHeatStep * heat));
        }

        /// <summary>
        /// Base worth of an item. It starts from the item value and adds each essence_ ingredient
        /// of its recipe at that essence's value. For each enchant level up to 3, it then adds that
        /// level's materials, counted as runes through EnchantMatRunes and priced by EssenceValue
        /// at the tier clamped to 1..4. Example: a T4 weapon with no recipe at e 2 adds 30 × 96 × 1
        /// + 36 × 96 × 3 = 13 248.
        /// </summary>
        public static int BlackBase(ItemDef d, int e)
        {
            if (d == null) return 0;
            int value = d.Value;
            RecipeDef recipe;
            if (GameData.Recipes.TryGetValue(d.Id, out recipe))
            {
                foreach (Ingredient ing in recipe.In)
                {
                    if (ing.Id.StartsWith("essence_", StringComparison.Ordinal))
                    {
                        // An essence with no definition adds nothing.
                        ItemDef essence = GameData.Item(ing.Id);
                        if (essence != null) value += essence.Value * ing.N;
                    }
                }
            }
            int tier = Math.Clamp(d.Tier, 1, 4);
            for (int level = 1; level <= e && level <= 3; level++)
            {
                value += EnchantCost(d, level) * EssenceValue[tier] * EnchantMatRunes[level];
            }
            return value;
        }

        /// <summary>
        /// The base times QualityValue and the heat factor, at least 1. Example: base 10 000,
        /// quality 3, heat 0 → 10 000 × 1.18 × 0.6 = 7080.
        /// </summary>
        public static int BlackPrice(ItemDef d, int e, int quality, int heat)
        {
            if (d == null) return 0;
            return Math.Max(1, (int)Math.Round((double)(BlackBase(d, e) * QualityValue[Math.Clamp(quality, 0, 3)] * BlackFactor(heat))));
        }

        /// <summary>
        /// Walks TreasureOdds as running percentages and returns the matching 1-based index.
        /// Because the first entry is 0, r01 in [0,1) gives 2 below 55, 3 below 93 and 4 otherwise;
        /// r01 0.6 → 3. If nothing matches (r01 ≥ 1), it returns 2.
        /// </summary>
        public static int RollTreasure(double r01)
        {
            double acc = 0d;
            r01 *= 100d;
            for (int i = 0; i < 4; i++)
            {
                acc += TreasureOdds[i];
                if (r01 < acc) return i + 1;
            }
            return 2;
        }

        /// <summary>
        /// True when the recipe's station appears in GameData.RefineStation; a null recipe gives
        /// false.
        /// </summary>
        public static bool IsRefine(RecipeDef r)
        {
            return r != null && Array.IndexOf(GameData.RefineStation, r.Station) >= 0;
        }

        /// <summary>
        /// The tier comes from the output item (1 if it is unknown), clamped to 1..6. A refining
        /// recipe costs a flat FocusPerMat per craft. Any other recipe pays it for each ingredient
        /// unit whose id does not start with essence_. Example: a T4 craft with 16 such units → 16
        /// × 95 = 1520.
        /// </summary>
        public static int RecipeFocusBase(RecipeDef r)
        {
            if (r == null) return 0;
            int tier = Math.Clamp(GameData.Item(r.Out)?.Tier ?? 1, 1, 6);
            if (IsRefine(r)) return FocusPerMat[tier];
            int mats = 0;
            foreach (Ingredient ing in r.In)
            {
                if (!ing.Id.StartsWith("essence_")) mats += ing.N;
            }
            return mats * FocusPerMat[tier];
        }

        /// <summary>
        /// Mastery-only form of the halving curve: mastery 67 → 2 halvings, so 400 → 100; never
        /// below 1.
        /// </summary>
        public static int FocusCost(int baseCost, int mastery)
        {
            return Math.Max(1, (int)Math.Round(baseCost * Math.Pow(0.5, (Math.Max(1, mastery) - 1) / 33d)));
        }

        /// <summary>
        /// Linear from CraftQualityM1 at mastery 1 to CraftQualityM100 at mastery 100. Example:
        /// mastery 50 gives t = 49/99 ≈ 0.495, so the quality 1 chance is ≈ 0.2495.
        /// </summary>
        public static float CraftQualityChance(int quality, int mastery)
        {
            int q = Math.Clamp(quality, 1, 3);
            float t = (Math.Clamp(mastery, 1, 100) - 1) / 99f;
            return CraftQualityM1[q] + (CraftQualityM100[q] - CraftQualityM1[q]) * t;
        }

        /// <summary>
        /// Checks the best quality first and adds up the chances as it goes down. At mastery 100:
        /// r01 below 0.02 → 3, below 0.10 → 2, below 0.40 → 1, otherwise 0. Example: r01 0.05 → 2.
        /// </summary>
        public static int CraftQuality(int mastery, double r01)
        {
            double acc = 0d;
            for (int q = 3; q >= 1; q--)
            {
                acc += CraftQualityChance(q, mastery);
                if (r01 < acc) return q;
            }
            return 0;
        }

        /// <summary>
        /// Example: n = 3 → 1.4/3 ≈ 0.467 each; n = 5 → 1.6/5 = 0.32 each.
        /// </summary>
        public static float GroupXpShare(int n)
        {
            if (n <= 1) return 1f;
            return (1f + GroupXpBonus * (Math.Min(n, GroupXpMax) - 1)) / n;
        }

        /// <summary>
        /// Without premium it uses the 8% overload; with premium it uses PremiumTaxPermille with
        /// the same rounding up and minimum of 1.
        /// </summary>
        public static int MarketTax(long total, bool premium)
        {
            if (!premium) return MarketTax(total);
            return (int)Math.Max(1L, (total * PremiumTaxPermille + 999L) / 1000L);
        }

        public static int FarmLots(int level)
        {
            return Math.Clamp(level, 0, FarmMaxLevel) * FarmLotsPerLevel;
        }

        /// <summary>
        /// Price of the next tab, given how many are owned. The index max(have + 1, 3) means owning
        /// 2 (the starting count) costs BankTabPrice[3] = 5000 and owning 5 costs 100 000. Owning
        /// fewer than 2 also reads index 3. Returns 0 once BankTabsMax is reached.
        /// </summary>
        public static int NextBankTabPrice(int have)
        {
            if (have >= BankTabsMax) return 0;
            return BankTabPrice[Math.Max(have + 1, 3)];
        }

        /// <summary>
        /// Falls back to a 1-based label: i = 0 → Aba 1.
        /// </summary>
        public static string BankTabName(BankTab t, int i)
        {
            if (t != null && !string.IsNullOrEmpty(t.Name)) return t.Name;
            return "Aba " + (i + 1).ToString();
        }

        /// <summary>
        /// Non-positive n needs no slots. Unknown or non-stackable ids take one slot per item. A
        /// stackable id already in the list joins the existing stack and needs 0 slots whatever n
        /// is; otherwise it takes 1. A null list counts as empty.
        /// </summary>
        public static int SlotsNeeded(List<ItemStack> list, string id, int n)
        {
            if (n <= 0) return 0;
            ItemDef def = GameData.Item(id);
            if (def == null || !def.Stack) return n;
            if (list != null)
            {
                foreach (ItemStack s in list)
                {
                    if (s.Id == id) return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// Moves an item within the list and reports whether anything changed. A to index outside
        /// the list sends the item to the end: [A, B, C] with from 0 becomes [B, C, A]. Dropping
        /// onto the same stackable id merges the counts into the target; anything else swaps the
        /// two positions.
        /// </summary>
        public static bool Reorder(List<ItemStack> list, int from, int to)
        {
            if (list == null || from < 0 || from >= list.Count || to == from) return false;
            ItemStack moving = list[from];
            if (to < 0 || to >= list.Count)
            {
                // The item is already last, so there is nothing to move.
                if (from == list.Count - 1) return false;
                list.RemoveAt(from);
                list.Add(moving);
                return true;
            }
            ItemStack target = list[to];
            ItemDef def = GameData.Item(moving.Id);
            // The merged count goes into the target entry, then the source is removed, and later
            // items shift down by one.
            if (def != null && def.Stack && moving.Id == target.Id)
            {
                target.N += moving.N;
                list.RemoveAt(from);
                return true;
            }
            list[from] = target;
            list[to] = moving;
            return true;
        }

        /// <summary>
        /// Uses the same five kinds as Enchantable; null is never salvageable.
        /// </summary>
        public static bool Salvageable(ItemDef d)
        {
            return d != null && (d.Kind == "weapon" || d.Kind == "armor" || d.Kind == "cape" || d.Kind == "bag" || d.Kind == "offhand");
        }

        /// <summary>
        /// BloodQuality for the target quality (clamped to 1..3) times the tier. Example: quality 2
        /// at tier 4 → 15 × 4 = 60.
        /// </summary>
        public static int BloodCost(int tier, int toQuality)
        {
            return BloodQuality[Math.Clamp(toQuality, 1, 3)] * Math.Max(1, tier);
        }

        /// <summary>
        /// Silver multiplier by rank: 40 for bosses, 8 for elites, 1 for any other rank.
        /// </summary>
        public static int MobSilverMul(int rank)
        {
            if (rank == 2) return 40;
            if (rank == 1) return 8;
            return 1;
        }

        /// <summary>
        /// A fifth of the value, by integer division. Above tier 1 the fee is at least 1; at tier 1
        /// a value below 5 costs nothing (3 → 0).
        /// </summary>
        public static int CraftFee(int value, int tier)
        {
            if (tier > 1) return Math.Max(1, value / 5);
            return Math.Max(0, value / 5);
        }

        public static float GatherSecOf(int tier)
        {
            return GatherSec[Math.Clamp(tier, 1, 6)];
        }

        /// <summary>
        /// Reads the number after the last _t in a node key: ore_t5 → 5, and ore_t9 → 6 after
        /// clamping. A null key, a key without _t, or non-numeric text after it gives 1.
        /// </summary>
        public static int NodeTierOf(string key)
        {
            int at = key == null ? -1 : key.LastIndexOf("_t", StringComparison.Ordinal);
            int tier;
            if (at < 0 || !int.TryParse(key.Substring(at + 2), out tier)) return 1;
            return Math.Clamp(tier, 1, 6);
        }

        /// <summary>
        /// 0.1 plus 0.3% per mastery level, capped at 1. Example: mastery 100 → 0.4; the cap is
        /// only reached at mastery 300.
        /// </summary>
        public static double GatherBonus(int mastery)
        {
            return Math.Min(1d, 0.1 + 0.003 * mastery);
        }

        /// <summary>
        /// The row (clamped to 0..3) lists percent chances for quality 3, 2 and 1; the rest of the
        /// range is quality 0. Row 0: roll below 0.1 → 3, below 1.1 → 2, below 21.1 → 1. Example:
        /// r01 0.05 → roll 5 → quality 1.
        /// </summary>
        public static int DropQuality(int row, double r01)
        {
            float[] odds = DropQualityOdds[Math.Clamp(row, 0, DropQualityOdds.Length - 1)];
            double roll = r01 * 100d;
            if (roll < odds[0]) return 3;
            if (roll < odds[0] + odds[1]) return 2;
            if (roll < odds[0] + odds[1] + odds[2]) return 1;
            return 0;
        }

        /// <summary>
        /// Chance of dropping one or two tiers below the mob. Common mobs: 48% two down, 36% one
        /// down, 16% same tier. Elites: 20/45/35. Bosses never drop two down: 40% one down, 60%
        /// same. The result is at least tier 1. Example: a tier 4 common with r01 0.5 → 3.
        /// </summary>
        public static int DropTier(int tier, int rank, double r01)
        {
            double twoDown = rank == 2 ? 0d : rank == 1 ? 0.2 : 0.48;
            double oneDown = rank == 2 ? 0.4 : rank == 1 ? 0.65 : 0.84;
            return Math.Max(1, r01 < twoDown ? tier - 2 : r01 < oneDown ? tier - 1 : tier);
        }

        /// <summary>
        /// Running percent odds for rarities 1..4 from ChestOdds[row]. The row is not clamped, so
        /// it must be 0..4. Example: row 2 with r01 0.5 → 50 &lt; 69 → 2. Every row sums to 100, so
        /// the fallback 1 is reached only for r01 ≥ 1.
        /// </summary>
        public static int RollChest(int row, double r01)
        {
            int[] odds = ChestOdds[row];
            double acc = 0d;
            r01 *= 100d;
            for (int i = 0; i < 4; i++)
            {
                acc += odds[i];
                if (r01 < acc) return i + 1;
            }
            return 1;
        }

        // ===== Arena =====
        public static int ArenaPoints = 150;
        /// <summary>
        /// These arena values, like most fields below, are static but not const or readonly:
        /// reassigning one changes every later read.
        /// </summary>
        public static float ArenaCaptureSec = 6f;
        public static float ArenaCaptureRange = 5f;   // raio do terminal
        public static float ArenaStoneSec = 5f;
        public static float ArenaAllSec = 2.5f;
        public static int ArenaKillPoints = 5;
        public static float ArenaMatchSec = 720f;
        public static float ArenaOvertimeSec = 120f;
        public static float ArenaPrepSec = 8f;
        public static float ArenaEndSec = 12f;
        public static float ArenaRespawnSec = 8f;
        public static float ArenaRespawnAdd = 2f;     // +2s por morte na partida
        public static float ArenaRespawnMax = 20f;
        public static float ArenaSpawnProt = 4f;
        public static float ArenaBaseRange = 8f;
        public static float ArenaBaseBurn = 0.10f;
        public static int ArenaPotions = 3;
        public static float ArenaPotionCd = 20f;
        public static int ArenaTier = 4;              // tier fixo
        public static int ArenaMastery = 45;          // maestria fixa
        public static float ArenaAcceptSec = 20f;
        public static float ArenaWait3v3 = 90f;
        public static float ArenaWaitBots = 180f;
        public static float ArenaLeaveBotSec = 20f;
        public static int ArenaLeaveMin = 10;
        public static int ArenaLeaveMin2 = 30;
        public static float ArenaBotAim = 0.8f;
        public static float ArenaBotFight = 15f;
        public static float ArenaBotFlee = 0.25f;
        public static int ArenaWinHonor = 40;
        public static int ArenaWinSilver = 400;
        public static int ArenaWinPass = 150;
        public static int ArenaLoseHonor = 15;
        public static int ArenaLoseSilver = 150;
        public static int ArenaLosePass = 60;
        public static int ArenaFirstWinHonor = 100;
        public static int ArenaHonorDay = 600;
        public static float ArenaBotMul = 0.5f;
        public static float ArenaRankMul = 1.5f;
        public static int ArenaRating0 = 1000;
        public static int ArenaEloK = 32;
        public static int ArenaEloK0 = 48;
        public static int ArenaEloNew = 10;
        /// <summary>
        /// Must stay ascending, because ArenaLeague counts thresholds without breaking out of the
        /// loop. There are five league names for leagues 0..4, one more than there are thresholds.
        /// </summary>
        public static readonly int[] ArenaLeagueMin = { 900, 1100, 1300, 1500 }; // bronze..cristal
        public static readonly string[] ArenaLeagueName = { "Ferro", "Bronze", "Prata", "Ouro", "Cristal" };

        public static float SpecPvp = 0.25f;

        // ===== Arenas Abismais =====
        public static int[] AbyssNeed = { 2, 4 };
        public static float[] AbyssCaptureSec = { 60f, 120f };               // ponto 1 / 2
        public static float AbyssUndoMul = 2f;
        public static float AbyssCircleR = 12f;
        public static float[] AbyssHudR = { 30f, 40f };
        public static int[] AbyssWaves = { 2, 3 };
        public static int[] AbyssWaveSize = { 6, 8 };
        public static float AbyssWaveAt = 0.7f;
        public static int AbyssGuardTier = 6;
        public static float[] AbyssBossHp = { 3f, 5f };
        public static float[] AbyssBossDmg = { 1.5f, 1.8f };
        public static float[] AbyssBackSec = { 600f, 1800f };
        public static int[] AbyssChestRarity = { 3, 3 };
        public static float AbyssCastleLegendChance = 0.25f;
        public static float AbyssChestLifeSec = 900f;
        public static int AbyssChestTier = 6;
        public static int[] AbyssChestStones = { 2, 4 };
        public static int AbyssLegendStones = 10;
        public static int[] AbyssChestPts = { 10, 30 };
        public static int AbyssLegendPts = 100;
        public static float AbyssCastleHalf = 30f;                           // interior de 60×60
        public static float AbyssGateW = 8f;

        // ===== Corrompido =====
        public static int CorrMinTier = 4;
        public static int CorrGates = 1;
        public static float CorrGateGap = 120f;
        public static float CorrShrineSec = 45f;
        public static float CorrShrineRange = 7f;
        public static float CorrMinAgeSec = 60f;
        public static float CorrSec = 1200f;
        public static float CorrConfirmSec = 10f;
        public static float CorrShadeChance = 0.35f;
        public static float CorrShadeAim = 0.8f;
        public static int CorrShards = 5;
        public static int CorrShardsNeed = 3;
        public static float CorrShardHp = 900f;
        public static float CorrOutSec = 3f;
        public static float CorrLootSec = 120f;
        public static int CorrEmberMin = 1;
        public static int CorrEmberMax = 2;
        public static float CorrLegend = 0.10f;

        // ===== Infâmia =====
        public static int InfamyWin = 80;              // vitória
        public static int InfamyLose = 60;             // derrota
        public static int InfamyShade = 20;
        public static int InfamyClean = 10;
        public static int InfamySamePair = 3;
        public static float InfamyDecay = 0.05f;
        public static readonly int[] InfamyBands = { 0, 500, 1000, 2000 };   // verde/amarelo/laranja/vermelho
        /// <summary>
        /// One multiplier per band, the same length as InfamyBands, so InfamyMulOf always stays
        /// inside this array.
        /// </summary>
        public static readonly float[] InfamyMul = { 1.0f, 1.15f, 1.3f, 1.5f };
        public static float HighTierT5 = 1.30f;
        public static float HighTierT6 = 1.60f;

        // ===== Masmorras de grupo =====
        public static int GroupMin = 2;                // grupo 2–5
        public static int GroupMax = 5;
        public static int GroupGates = 1;
        public static int GroupMapMin = 3;
        public static float GroupEnterBlue = 60f;
        public static float GroupEnterRed = 90f;
        public static float GroupEmptySec = 300f;
        public static float GroupHpMul = 2.2f;
        public static float GroupDmgMul = 1.15f;
        public static float GroupBossHp = 2.6f;
        public static float GroupGateGap = 120f;

        // ===== Invasão de fortalezas =====
        public static int AncientMin = 5;              // grupo 5–10
        public static int AncientMax = 10;
        public static float AncientDecideSec = 600f;   // dono aceita/ignora em 10 min
        public static float AncientGateSec = 3600f;
        public static float AncientHpMul = 3f;
        public static float AncientBossHp = 5f;
        public static float AncientDmgMul = 1.25f;
        public static int RaidMax = 10;

        // Nível → multiplicador de dano.
        public static readonly float[] TierMult = { 0f, 1f, 1.4f, 1.9f, 2.5f, 3.2f, 4f };
        /// <summary>
        /// Indexed by gear tier. MaxTierFor and MasteryDamage read entries 2..4, and entry 4 (45)
        /// is also where MasteryDamage's per-level gain drops from 0.6% to 0.3%. Of the methods
        /// here, only WeaponDamage reads TierMult at tiers 5 and 6; QualityMul and PowerMul clamp
        /// to 4.
        /// </summary>
        public static readonly int[] TierMastery = { 0, 1, 10, 25, 45 };  // nível p/ usar T1..T4
        /// <summary>
        /// Requirements for gather tiers 1..6, read by MaxGatherTier and, one tier lower, by
        /// TrackMastery.
        /// </summary>
        public static readonly int[] GatherMastery = { 0, 1, 5, 15, 30, 50, 75 };
        public static readonly string[] QualityName = { "Normal", "Bom", "Excelente", "Obra-prima" };
        /// <summary>
        /// Used in three ways. It is added directly as item power, and divided by 100 it becomes
        /// the exponent of a tier step in QualityMul, so 100 means one full tier. MarketRefValue
        /// also reads it as a value bonus: quality 3 doubles a unique item's reference value.
        /// </summary>
        public static readonly int[] QualityPower = { 0, 20, 60, 100 };
        // Valor de venda por qualidade (+5%/+10%/+18%).
        public static readonly float[] QualityValue = { 1.0f, 1.05f, 1.10f, 1.18f };
        public static readonly int[] EnchantEssence = { 0, 25, 60, 150 };
        public static readonly int[] EnchantSilver = { 0, 150, 400, 1000 };
        public static readonly float[] EnchantChance = { 0f, 0.85f, 0.55f, 0.25f };

        // ===== Escala mob-herói =====
        public static int BaseHp = 300;
        public static float PvpMul = 0.5f;
        public static float KiteSec = 3f;
        public static float EnrageSec = 8f;
        public static float EnrageCd = 10f;
        public static float EnrageSpeed = 1.35f;
        public static float EnrageAtk = 0.8f;
        public static float MobSprintMul = 1.6f;
        public static float RecoilDist = 5f;
        public static float RecoilSpeed = 8.5f;
        public static float PveTankDmg = 1.35f;
        public static float PveTankTaken = 0.55f;
        public static float PveMeleeDmg = 1.1f;
        public static float PveMeleeTaken = 0.8f;
        public static readonly float[] GearHp = { 0f, 1.10f, 3.92f, 7.28f, 12.1f };
        public static readonly int[] ArmorHp = { 50, 54, 57 };
        public static readonly int[] ArmorDef = { 5, 13, 26 };
        public static float PlateDmgPenalty = 0.05f;
        public static float ClothMagic = 0.025f;
        public static float ClothCd = 0.025f;
        public static float ClothCast = 0.0375f;
        public static float LeatherAtk = 0.02f;
        public static float LeatherMove = 0.0125f;
        public static float LeatherMobCd = 0.05f;
        public static float LeatherLeech = 0.0075f;
        public static float PlateThreat = 0.075f;
        public static float PlateCcOut = 0.05f;
        public static float PlateCcIn = 0.05f;
        public static float PlateBlock = 0.025f;
        public static float PlateCast = 0.025f;
        public static readonly int[] PotionHeal = { 0, 60, 145, 215, 320 };
        public static float SelfHealMul = 0.3f;
        public static float HeadshotMul = 1.3f;
        public static float HeadMinY = 1.35f;
        public static float StunGuardSec = 4f;
        public static float BaseSpeed = 5.2f;
        public static float SprintMul = 1.45f;
        public static float BaseCarry = 60f;
        public static int MarketDays = 14;         // validade do anúncio
        public static int MarketMaxOrders = 30;    // anúncios por personagem

        public static readonly float[] MobSkillGain = { 0f, 1.28f, 1.69f, 1.69f, 1.69f };
        /// <summary>
        /// Seconds a reference DPS takes to kill each rank; MobHp multiplies these by
        /// GameData.RefDps.
        /// </summary>
        public static float TtkCommon = 7.5f;
        public static float TtkElite = 28f;
        public static float TtkBossT1 = 36f;
        public static float TtkBossGroup = 140f;
        public static float TtkBossSolo = 45f;
        /// <summary>
        /// Share of reference EHP one mob hit takes; MobDmg multiplies these by GameData.RefEhp.
        /// </summary>
        public static float HitCommon = 0.025f;
        public static float HitElite = 0.031f;
        public static float HitBossT1 = 0.037f;
        public static float HitBossGroup = 0.080f;
        public static float HitBossSolo = 0.032f;

        // ===== Nocaute, não morte imediata =====
        public static readonly float[] KnockSec = { 45f, 60f, 30f, 20f, 15f };
        public static readonly float[] ReviveSec = { 3f, 3f, 4f, 4f, 3f };
        public static readonly float[] ReviveHp = { 0.30f, 0.30f, 0.20f, 0.20f, 0.25f };
        public static readonly float[] FinishSec = { 0f, 0f, 2.5f, 2f, 2f };
        public static readonly float[] RiseHp = { 0f, 0f, 0.10f, 0.10f, 0.10f };
        public static float ReviveRange = 3f;      // reviver de perto; movimento cancela
        public static float ChanMove = 0.6f;
        public static float WeakenedSec = 45f;
        public static float WeakenedMul = 0.8f;
        public static float RaiseProtSec = 2f;     // depois de reviver, 2s sem cair de novo
        public static float ReknockSec = 60f;
        public static float ReviveExtraSec = 2f;
        public static float ReviveMaxSec = 9f;
        public static float FallsResetSec = 120f;
        public static int DeathDur = 12;
        public static int RaisedDur = 4;
        public static int YellowDur = 5;
        public static int DungeonRespawns = 3;
        public static float MountKnockCd = 20f;
        public static float MountRegenDelay = 10f;
        public static float MountRegenPct = 5f;
        // Rift de altar.
        public static float RiftSec = 1200f;
        public static float RiftInvadeSec = 90f;
        public static float RiftPairSec = 300f;
        public static float RiftHallPct = 0.6f;    // +60% HP e dano
        public static float RiftGather = 10f;      // +10% coleta no cerco
        public static float RiftCloseSec = 60f;
        public static int RiftQualityCap = 60;
        public static float RiftQualityOver = 0.5f;
        public static float RiftTierBoost = 0.3f;
        public static float RiftTierSilver = 0.25f;
        public static float RiftChampAim = 0.8f;
        public static float RiftChampAggro = 30f;
        public static int RiftChampMastery = 50;
        public static int RiftWinPlayers = 80;
        public static int RiftLosePlayers = 60;
        public static int RiftWinChamps = 15;
        public static float RiftHourMul = 1.5f;
        public static int RiftSamePairMax = 3;
        public static readonly int[] RiftBand = { 0, 500, 1000, 2000 };     // verde/amarelo/laranja/vermelho
        public static readonly float[] RiftBandMul = { 1.0f, 1.15f, 1.3f, 1.5f }; // espelha InfamyMul
        public static int RiftEmberMin = 1;           // loot da ruptura: brasa 1–2
        public static int RiftEmberMax = 2;
        public static float RiftEmberDemon = 0.02f;
        public static float RiftLegend = 0.1f;        // 10% lendário
        // Rift natural do mundo.
        public static int RiftMinZoneTier = 4;
        public static float RiftMapLife = 900f;       // 15 min
        public static float RiftNaturalLife = 1200f;
        public static float RiftNaturalGap = 240f;
        public static float RiftHourGap = 30f;
        public static int RiftMapBlood = 10;
        public static int RiftQueueTier2 = 4;
        public static int RiftQueueTier5 = 5;
        public static float RiftQueueBots = 120f;
        public static bool RiftQueueAlways = false;

        // ===== Guilda =====
        public static int GuildOfficersMax = 5;
        public static float GuildOfficerDayPct = 0.2f;  // diretor entrega até 20% do teto/dia
        public static int GuildStoreTabs = 2;
        public static int GuildLogMax = 100;            // histórico antigo cai fora
        // Guerra de guilda por território
        public static int TerrDeclarePerTier = 3000;
        public static int TerrDeclareLeadMin = 60;
        public static int TerrAttackersMax = 3;
        public static int TerrPerGuild = 2;
        public static int TerrUpkeepPerTier = 5000;     // ×tier/dia
        public static int TerrTaxDefault = 10;          // 10%
        public static int TerrTaxMax = 15;              // teto duro
        public static float TerrGatherBonus = 0.10f;
        public static float TerrCircleR = 12f;
        public static float TerrSiegeR = 60f;
        public static float TerrHudR = 30f;
        public static int TerrCaptureNeed = 3;
        public static float TerrCaptureSec = 180f;
        public static float TerrUndoMul = 2f;           // desfazer em dobro
        public static int TerrWindowMin = 25;
        public static int TerrGuardWave = 6;
        public static float TerrWave2At = 0.7f;         // 2ª onda aos 70%
        public static float TerrCaptainHp = 2.5f;
        public static float TerrCaptainDmg = 1.5f;
        public static float TerrGuardBackSec = 300f;
        public static float TerrGuardRespawnSec = 600f;
        public static int[] TerrDayPts = { 0, 20, 20, 20, 20, 35, 50 };
        public static int TerrTakePts = 50;
        public static int TerrDefendPts = 25;
        // Temporada 8 semanas
        public static int SeasonWeeks = 8;
        public static int SeasonFirstWeeks = 4;
        public static int[] SeasonBand = { 0, 300, 1000, 2500, 6000 }; // ferro..cristal
        /// <summary>
        /// SeasonBandName, SeasonBandSilver and SeasonBandStones each have five entries, one for
        /// each SeasonBand threshold.
        /// </summary>
        public static string[] SeasonBandName = { "Ferro", "Bronze", "Prata", "Ouro", "Cristal" };
        public static int[] SeasonBandSilver = { 0, 2000, 6000, 15000, 30000 };
        public static int[] SeasonBandStones = { 0, 5, 10, 20, 40 };
        public static int SeasonPremiumBand = 2;
        public static int SeasonPrizeTop = 20;
        public static int SeasonPrizeMinPts = 30;
        public static int SeasonPrizeMinDays = 14;
        public static int SeasonChalDaily = 1;
        public static int SeasonChalWeekly = 5;
        public static int SeasonChalCap = 30;
        public static int SeasonWarMember = 1;
        public static int SeasonWarCap = 10;
        public static int SeasonWarWin = 5;
        public static int SeasonEventCap = 5;
        public static int RankTop = 20;
        public static int RankTitleTop = 3;
        public static int RankHonorStones = 20;
        public static float RankRefreshSec = 60f;

        // ===== Fazenda comprável =====
        public static int[] FarmShops = { 0, 1, 2, 4, 6, 8, 10 };        // terrenos de atividade por nível r0..r6
        public static int[] HouseSlots = { 0, 24, 48, 72 };
        public static int[] HouseIslandLv = { 0, 1, 3, 5 };
        public static int[] ShopUpSilver = { 0, 0, 1200, 3500, 9000, 20000, 45000 };
        public static int ShopUpMat1 = 20;
        public static int ShopUpMat2 = 10;
        public static int[] HouseUpSilver = { 0, 0, 3000, 12000 };
        public static int[] HouseUpPlank = { 0, 0, 40, 60 };
        public static int[] HouseUpBar = { 0, 0, 20, 30 };
        public static float ReturnIsland = 0.0f;
        /// <summary>
        /// IslandReturn uses this instead of ReturnFocus and keeps the spec bonus on top.
        /// </summary>
        public static float ReturnIslandFocus = 0.371f;
        public static int IslandMigrateShopLv = 4;

        public static float HouseRange = 14f;

        public static float BabyDropChance = 0.005f;
        public static int MountFamePerTier = 300;
        public static int LeagueWinPts = 3;
        public static int LeagueLossPts = 1;
        public static int LeagueWinSeason = 20;
        public static int LeagueLossSeason = 5;
        public static int LeagueWinSilver = 3000;
        public static int LeagueLossSilver = 1000;
        public static int LeagueWinHonor = 100;
        public static int LeagueLossHonor = 0;
        public static float LeagueChampMul = 0.5f;
        public static float LeagueChampAim = 1f;
        public static int LeagueMinMembers = 3;                          // grupo de 3–8
        public static int LeagueMaxMembers = 8;
        public static int LeagueSize = 5;
        public static int LeagueSmall = 3;
        public static int LeagueSmallBelow = 4;
        public static int LeagueRounds = 2;
        public static int LeagueLastRoundMin = 30;
        public static float LeagueRoundGap = 30f;
        public static int[] LeagueTopSilver = { 50000, 25000, 10000 };
        public static int ArenaSamePairMax = 3;

        // ===== Mercado =====
        public static int MarketTaxDesk = 80;
        /// <summary>
        /// The four market tax rates are per mille and are chosen by MarketTaxPermilleOf: 40 here
        /// is 4%.
        /// </summary>
        public static int MarketTaxDeskPremium = 40;
        public static int MarketTaxRemote = 120;
        public static int MarketTaxRemotePremium = 60;
        /// <summary>
        /// MarketOrdersMax picks this with premium and MarketMaxOrders without.
        /// </summary>
        public static int MarketMaxOrdersPremium = 50;
        public static int MarketCombatSec = 10;
        public static int MarketMaxPrice = 10000000;
        public static int MarketMaxTotal = 1000000000;
        public static int MarketMaxQty = 9999;
        public static int MarketMaxQtyUnique = 20;
        public static int MarketWritesPerMin = 30;
        public static int MarketPageSize = 60;
        public static int MarketHistDays = 90;
        public static int MarketTradeRing = 20000;
        public static int MarketSuspectMul = 10;
        public static int MarketSuspectRef = 50;
        public static int MarketSuspectMin = 20000;
        public static int MarketSuspectTrades = 20;
        public static int MarketHoldSec = 86400;
        public static int MarketMigrateDays = 7;
        public static int MarketCensusAlertPct = 50;
        public static int MarketCensusAlertMin = 20;

        // ===== Cartas =====
        public static int MailMax = 100;
        public static int MailDays = 14;
        public static int MailSendCost = 50;
        public static int MailTextMax = 300;
        public static int MailSendCooldown = 10;       // entre envios da mesma conta

        // ===== Batalha de guilda =====
        public static int BattlePerGroup = 1;
        public static int BattleAllyNeed = 6;
        public static float BattleAllyRange = 40f;
        public static float BattleUpMove = 0.6f;
        public static float BattleUpTol = 0.9f;

        public static float MountRepairPct = 0.20f;
        public static int MountRefTier = 4;

        // ===== Montaria de batalha =====
        public static float MskChargeMult = 2f;
        public static float MskStompMult = 1.2f;
        public static float MskRamMult = 2.5f;
        public static float MskSweepMult = 1.5f;
        public static float MskRoarMult = 0.4f;
        public static float RamGuardMul = 4.0f;

        // ===== Armas de duas mãos, mão secundária e loadouts =====
        public static readonly float[] TwoHandDmg = { 0f, 0.03f, 0.04f, 0.05f, 0.07f };
        public static float OffhandFame = 0.25f;
        /// <summary>
        /// EnchantText shows level × 20% for off-hands.
        /// </summary>
        public static float EnchantOffhandBonus = 0.2f;
        public static float OffhandDropChance = 0.1f;
        /// <summary>
        /// LoadoutMax returns LoadoutPremium with premium and LoadoutFree without.
        /// </summary>
        public static int LoadoutFree = 3;
        public static int LoadoutPremium = 8;
        public static int LoadoutNameMax = 16;
        public static int LoadoutExtraMax = 6;
        public static float LoadoutCombatSec = 10f;
        public static readonly string[] LoadoutSlots = { "weapon", "offhand", "head", "chest", "boots", "cape", "bag", "mount" };

        // ===== Pesca =====
        public static float FishMinDist = 4f;
        /// <summary>
        /// FishCastSec interpolates across FishMinDist..FishMaxDist, a 14-unit span.
        /// </summary>
        public static float FishMaxDist = 18f;
        public static float FishMove = 1f;
        public static float FishCastMin = 0.5f;
        public static float FishCastMax = 1.5f;
        public static float FishWaitMin = 4f;
        public static float FishWaitMax = 12f;
        public static float FishSchoolWait = 0.5f;
        public static float FishHookWindow = 1.2f;
        public static float FishHookWindowHigh = 0.9f;
        public static float FishHookSlack = 0.4f;
        /// <summary>
        /// FishReelSecOf clamps the tier to 1..6, so entry 0 is never read there.
        /// </summary>
        public static readonly float[] FishReelSec = { 0f, 3f, 3.8f, 4.6f, 5.4f, 6.2f, 7f };
        public static float FishReelTol = 0.9f;
        public static float FishReelFail = 1.5f;
        public static float FishReelMax = 40f;
        public static readonly float[] RodWait = { 1f, 1f, 0.9f, 0.8f, 0.7f };
        public static readonly float[] RodRare = { 1f, 1f, 1f, 1f, 1.1f };
        public static int RodWear = 1;
        public static float BaitCommonWait = 0.7f;
        public static float BaitSpecialWait = 0.5f;
        public static float BaitSpecialRare = 1.25f;
        public static float FishRare = 0.01f;
        public static float FishSchoolRare = 2f;
        public static float FishRarePvp = 1.5f;
        public static float FishAlgae = 0.08f;
        public static float FishBottle = 0.01f;
        public static float FishBoot = 0.03f;
        public static int SchoolFish = 6;
        public static float SchoolRadius = 5f;
        public static readonly float[] SchoolRespawn = { 0f, 240f, 312f, 384f, 456f, 528f, 600f };
        public static int FishXp = 36;
        public static int FishPass = 4;
        public static readonly int[] FishFillets = { 0, 1, 2, 3, 5, 8, 12 };
        public static float FishTopShare = 0.7f;
        public static float WormHarvest = 0.15f;
        public static float WormForage = 0.1f;
        public static float WaterEdge = 28f;

        // ===== Rastro e caça =====
        public static int TrailSteps = 4;
        public static int HuntSteps = 6;
        public static float TrailLegMin = 60f;
        public static float TrailLegMax = 110f;
        public static float TrailSec = 600f;
        public static float HuntSec = 900f;
        public static float PreyWaitSec = 300f;
        public static float TrailSeeDist = 20f;
        public static float TrailLookDist = 4f;
        public static float TrailLookSec = 1.5f;
        public static float TrailHintSlack = 20f;
        public static float TrailFarDist = 80f;
        public static float PreyHp = 2.5f;
        public static float PreyDmg = 1.5f;
        public static float PreyFleeAt = 0.3f;
        public static float PreyFleeDist = 24f;
        public static int TrackXp = 300;
        public static int HuntXp = 1500;
        public static float TrackMatChance = 0.25f;
        public static float TrackMatPerLevel = 0.005f; // + 0,5% por nível
        public static float TrackMapChance = 0.05f;
        public static int HuntParty = 3;               // grupo por caçada
        public static int TrackKitUses = 3;

        public static float GallopMul = 1.15f;        // +15% na montaria

        // ===== Profundidade de mestria: Primária e Secundária =====
        public static int SpecCap = 100;
        public static float SpecPower = 0.3f;
        public static float SpecCross = 0.05f;
        /// <summary>
        /// FocusCost adds one halving for this many spec points. The Max(1) guard keeps the divisor
        /// at 1 or more.
        /// </summary>
        public static float SpecFocusHalf = 50f;

        /// <summary>
        /// Added per spec point in ReturnRate, so 100 points add 0.05.
        /// </summary>
        public static float SpecReturn = 0.0005f;

        // ===== Pontos de ensino =====
        public static int LearnPerDayPremium = 30;
        /// <summary>
        /// LearnPerDay returns the premium or the free value.
        /// </summary>
        public static int LearnPerDayFree = 10;
        public static int LearnMax = 900;
        /// <summary>
        /// LearnOk requires this share of XpToNext. LearnCost buys the rest at LearnXpPerPoint XP
        /// per point.
        /// </summary>
        public static float LearnMinPct = 0.2f;
        public static int LearnXpPerPoint = 400;
        public static int LearnGift = 100;
        public static readonly int[] FameMarks = { 10000, 50000, 200000, 1000000, 5000000 };
        public static readonly int[] FameMarkLearn = { 50, 100, 200, 300, 500 };

        public static readonly int[] TomeFame = { 0, 1000, 5000, 20000, 50000 };
        public static readonly float[] TomeChestChance = { 0, 0f, 0.02f, 0.08f, 0.25f };

        // ===== Fama de PvP =====
        public static float PvpFameMul = 4.0f;
        public static float PvpFameLockSec = 600f; // kill repetido na mesma vítima em 10 min não conta

        // ===== Reputação / crime =====
        public static int RepMin = -10000, RepMax = 10000;
        public static int RepHonored = 3000, RepRespected = 500, RepSuspect = -500, RepCriminal = -2000, RepWanted = -5000;
        public static int RepHit = 50;
        public static float RepHitSec = 300f;
        public static float CrimeSec = 600f;
        public static int RepDown = 300;
        public static int RepDownAgain = 600;
        public static float RepDownAgainSec = 1800f;
        public static readonly int[] RepMob = { 1, 10, 50 };    // comum/elite/boss
        public static int RepDayCap = 300;
        public static int RepDaily = 25;
        public static int RepBounty = 100;
        public static int BountyHonorMul = 2;
        public static float RepBountySec = 1800f;
        public static int RepBailSilver = 20;
        public static int RepBailDay = 1000;
        public static float RepRepairHonored = 0.9f;
        public static float RepRepairCriminal = 1.25f;
        public static float HostileOnSec = 10f;
        public static float HostileOffSec = 60f;
        public static int FortGuards = 4;
        public static float FortGuardDist = 7f;
        public static float FortGuardAggro = 24f;
        public static float FortGuardHp = 3f;
        public static float FortGuardRespawn = 120f;
        public static float FortJudgeRange = 14f;
        public static int RoutineResetHour = 5;    // hora do reset da rotina

        // ===== Rotina: desafios diários/semanais =====
        public static int ChalDaily = 3;
        public static int ChalWeekly = 5;
        public static int ChalWeeklyNeed = 4;
        public static int ChalRerolls = 1;
        public static int ChalDailyPass = 200;
        public static int ChalDailySilver = 150;
        public static int ChalWeeklyPass = 600;
        public static int ChalWeeklySilver = 800;
        public static readonly float[] ChalTierMul = { 0f, 1f, 1.5f, 2f, 3f };
        public static int ChalChestEssence = 2;
        public static int ChalChestPotion = 2;
        public static float ChalChestMap = 0.10f;          // 10% chance de mapa do tier
        public static int ChalWeekRarity = 3;
        public static int ChalWeekStones = 3;
        public static readonly int[] AchPoints = { 5, 10, 25 };
        public static float AchPvpRepeatSec = 600f;    // PvP repetida na mesma vítima em 10min não conta

        public static int PrizeLogMax = 12;

        // Encantamento por material.
        public static float[] EnchantPerMat = { 0f, 1.25f, 1.5f, 2.75f };
        /// <summary>
        /// EnchantMatId appends _t and a tier to these names. Entry 0 is never chosen there, since
        /// the level is clamped to 1..3. EnchantPerMat gives material multipliers for levels 1..3.
        /// </summary>
        public static readonly string[] EnchantMat = { "", "rune", "soul", "relic" };
        public static readonly int[] EnchantMatRunes = { 0, 1, 3, 9 }; // equivalência: runa 1 / alma 3 / relíquia 9
        public static float EnchantArmorHp = 0.04f;
        public static float EnchantBagCarry = 0.10f;

        // ===== Troca de essências =====
        public static int RuneConvKind = 5;
        public static int RuneConvTier = 4;
        public static int RuneConvSilver = 10;
        public static int EssenceSwapDays = 30;
        public static readonly int[] FragValue = { 0, 0, 60, 120, 240 };
        public static float[] EssenceChanceNew = { 0.04f, 0.6f, 1f };
        public static int[] EssenceMaxNew = { 1, 2, 3 };
        public static float[] RuneChance = { 0.08f, 1f, 1f };
        public static float[] SoulChance = { 0.025f, 0.35f, 1f };
        public static float[] RelicChance = { 0.008f, 0.12f, 0.35f };
        public static int[] RuneMin = { 1, 1, 2 }, RuneMax = { 1, 3, 5 }, SoulMax = { 1, 1, 2 };
        public static float FragEliteDungeon = 0.03f;
        public static float FragBossWorld = 0.25f, FragBossDungeon = 0.6f;
        /// <summary>
        /// Each Min array is no larger than its Max partner at every index.
        /// </summary>
        public static int[] ChestRuneMin = { 0, 0, 2, 4, 8 }, ChestRuneMax = { 0, 0, 4, 8, 16 };
        public static int[] ChestSoulMin = { 0, 0, 0, 1, 3 }, ChestSoulMax = { 0, 0, 1, 3, 6 };
        public static int[] ChestRelicMin = { 0, 0, 0, 0, 1 }, ChestRelicMax = { 0, 0, 0, 1, 3 };
        public static float[] ChestFragChance = { 0f, 0f, 0f, 0.15f, 0.6f };
        public static int WarRelics = 2, WarFrags = 1;
        public static int[] ArtifactPower = { 0, 10, 20, 30 };
        public static int ArtMeldFrags = 10;
        public static int ArtMeldPick = 16;
        public static int ArtMeldSilver = 200;
        public static float ArtifactCross = 0.5f;
        public static float BlackFallback = 1.0f;
        public static int BlackWantMax = 30, BlackStockMax = 20; // desejos do cliente / estoque do mercado negro
        public static int BlackHeatMax = 34;
        /// <summary>
        /// With these values BlackFactor rises 0.03 per heat point from 0.6 and stops at 1.6 from
        /// heat 34 onward, which equals BlackHeatMax.
        /// </summary>
        public static float BlackFactorMin = 0.6f, BlackHeatStep = 0.03f, BlackFactorMax = 1.6f;
        public static int BlackHeatRoll = 1;
        public static int BlackHeatSale = 2;
        public static int BlackHeatDay = 1;
        public static float BlackSilverPct = 0.3f;

        // ===== Tesouro =====
        public static float TreasureCommon = 0.0008f;
        public static float TreasureDungeon = 0.0015f;
        public static float TreasureElite = 0.02f;
        public static float TreasureBoss = 0.1f;
        public static float TreasureChestCamp = 0.03f;
        public static float TreasureChestWorld = 0.01f;
        public static float TreasureUp = 0.3f;
        /// <summary>
        /// Percent weights for outcomes 1..4 in RollTreasure. They sum to 100, and the leading 0
        /// means outcome 1 is never rolled.
        /// </summary>
        public static int[] TreasureOdds = { 0, 55, 38, 7 };
        public static float DigSec = 4f;
        public static float TreasureRadius = 30f;
        public static float TreasureMinDist = 120f;
        public static float TreasureNear = 30f;
        public static float TreasureDig = 6f;
        public static float TreasurePortal = 40f;
        public static float TreasureCamp = 25f;
        public static float TreasureOwnerSec = 120f;
        public static float TreasureChestSec = 600f;
        public static float TreasureSilverMul = 2f;
        public static float TreasureTome = 0.25f;
        public static float TreasureFrag = 0.10f;
        public static float TreasureFameMul = 10f;
        public static int[] TreasureCommons = { 0, 3, 3, 4, 4 };
        public static int[] TreasureElites = { 0, 0, 0, 1, 2 };
        public static float PushGuardSec = 3f;
        public static float SilenceGuardSec = 6f;
        public static float AmbushSec = 2.5f;
        public static float RangeBonusFrom = 20f, RangeBonusClose = 3f;
        public static float TakenFloor = 0.35f;
        public static float HealFloor = 0.3f;
        public static float SpeedCap = 1.8f;
        public static float PickCombatSec = 8f;
        public static float PassiveSwapSec = 10f;
        /// <summary>
        /// Indexed by output tier 1..6 in RecipeFocusBase; each tier is roughly 1.7 times the one
        /// before.
        /// </summary>
        public static readonly int[] FocusPerMat = { 0, 18, 31, 54, 95, 166, 291 };
        public static readonly int[] FocusFarm = { 0, 100, 150, 220, 300, 400, 520 };
        /// <summary>
        /// Chances for quality 1..3 at mastery 1; CraftQualityM100 holds the same at mastery 100.
        /// CraftQuality adds them up, so at mastery 100 the three cover 40% of rolls.
        /// </summary>
        public static readonly float[] CraftQualityM1 = { 0f, 0.20f, 0.030f, 0.003f };
        public static readonly float[] CraftQualityM100 = { 0f, 0.30f, 0.080f, 0.020f };
        public static readonly string[] PvpGearSlots = { "weapon", "head", "chest", "boots", "cape", "bag", "offhand" };

        public static readonly int[] FarmLevelSilver = { 0, 0, 600, 2000, 5000, 12000, 30000 };
        public static readonly int[] FarmLevelMastery = { 0, 1, 2, 5, 9, 14, 20 };
        /// <summary>
        /// NextBankTabPrice starts at index 3, so entries 0..2 are never read there.
        /// </summary>
        public static readonly int[] BankTabPrice = { 0, 0, 0, 5000, 15000, 40000, 100000 };
        public static readonly string[] SalvageStations = { "forja", "armaria", "tear", "curtume", "serraria", "fundicao" };
        public static readonly int[] BloodQuality = { 0, 6, 15, 40 };

        public static readonly int[] MobSilver = { 0, 4, 7, 11, 18 };

        public static readonly int[] RawValue = { 0, 2, 4, 8, 16, 32, 64 };

        public static readonly int[] RefinedValue = { 0, 4, 8, 16, 32, 64, 128 };

        /// <summary>
        /// Indexed by tier 1..4 in BlackBase; each tier doubles the value.
        /// </summary>
        public static readonly int[] EssenceValue = { 0, 12, 24, 48, 96 };
        public static readonly int[] RefineRaw = { 0, 3, 6, 6, 9, 12, 15 };
        /// <summary>
        /// GatherSecOf clamps the tier to 1..6, so entry 0 is not read there.
        /// </summary>
        public static readonly float[] GatherSec = { 1f, 1.2f, 1.8f, 2.8f, 4f, 4.6f, 5.2f };

        public static readonly float[] GearChance = { 0.015f, 0.15f, 0.50f };
        public static readonly float[] MapChance = { 0.0005f, 0.010f, 0.050f };
        public static readonly float[] EssenceChance = { 0.08f, 1f, 1f };
        /// <summary>
        /// Each row holds percent chances for quality 3, 2 and 1 in that order. DropQuality clamps
        /// the row index to 0..3, and whatever percent is left is quality 0; row 3 leaves 50%.
        /// </summary>
        public static readonly float[][] DropQualityOdds =
        {
            new[]{0.10f,1f,20f},new[]{0.30f,3f,25f},new[]{1f,5f,30f},new[]{3f,12f,35f},
        };
        public static readonly int[] ChestSilver = { 0, 5, 25, 75, 200 };

        public static readonly float[] SeedBack = { 0f, 0f, 0.333f, 0.6f, 0.733f, 0.8f, 0.867f };
        public static readonly float[] SeedWater = { 0f, 2f, 1.333f, 0.8f, 0.533f, 0.4f, 0.267f };

        /// <summary>
        /// Names for the rarities 1..4 that RollChest returns; entry 0 is blank.
        /// </summary>
        public static readonly string[] ChestName = { "", "comum", "incomum", "raro", "lendário" };

        /// <summary>
        /// Five rows of percent odds for rarities 1..4, each summing to 100. RollChest indexes the
        /// row without clamping.
        /// </summary>
        public static readonly int[][] ChestOdds =
        {
            new[]{59,30,10,1},new[]{70,24,5,1},new[]{0,69,30,1},new[]{50,36,12,2},new[]{0,50,42,8},
        };

        // ===== Evento de chefe =====
        public static float EvBossDpsShare = 0.7f, EvBossSec = 300f, EvBossLife = 900f, EvBossNear = 60f;
        public static int EvBossFloor = 4, EvBossMinPts = 40, EvBossRarity = 3, EvBossSilver = 300, EvBossPass = 200;
        public static float EvBossTopChance = 0.25f;
        public static float EvPtsDmg = 0.005f, EvPtsNear = 0.2f, EvNearM = 30f, EvPtsKill = 2f;

        // ===== Evento de comerciante =====
        public static float EvCartHp = 8000f, EvCartSpeed = 1.6f;

        public static int EvGuards = 6, EvAmbush = 5;
        public static float EvEscortNear = 25f, EvEscortFrac = 0.5f, EvLootFrac = 0.6f;
        public static int EvEscortMatMin = 20, EvEscortMatMax = 30;
        public static int EvEscortSilver = 800, EvEscortHonor = 30;
        public static int EvRaidHonor = 50;

        public static int EvWaves = 5, EvWaveBase = 6, EvWaveStep = 2;

        // ===== Evento de invasão =====
        public static int EvInvMin = 2, EvInvMax = 10, EvInvMinPts = 30;
        public static int EvInvSilver = 250, EvInvPass = 150;
        public static float EvInvSec = 600f, EvInvBase = 0.5f, EvInvPer = 0.25f;

        public static float EvBannerHp = 5000f, EvInvRare = 0.2f;

        public static float EvLoseMul = 0.5f, EvBannerDmgMul = 0.25f, EvCartDmgMul = 0.5f;
        public static float EvBlessGather = 0.10f, EvBlessSec = 7200f;
        public static int EvDailyBoss = 2, EvDailyCaravan = 2, EvDailyInvasion = 1;

        // ===== Expedição =====
        public static int ExpMax = 3, ExpFalls = 3, ExpSilver = 600, ExpPass = 300;
        public static int ExpFirstMul = 2;
        public static float ExpSec = 1800f, ExpRare = 0.15f;
        public static float ExpCloseSec = 90f, ExpBoardRange = 8f, ExpGather = 30f, ExpQueueWait = 60f;
    }
}
