/*
 * Picks particle effect names for mobs, gathering, crafting and player events, then spawns them
 * through SkillFields at a scale fitted to a target radius. Effects near the local player are
 * shrunk or have oversized renderers switched off, so bursts do not fill the view. Each frame,
 * PlayerTick drives run dust and landing puffs. Every 0.25 s, Poll compares the local SelfState
 * with a stored snapshot to fire food, premium, pass-claim and respawn effects, and attaches dust
 * to nearby running entities. All state is static: a zone timestamp, throttle times, the snapshot
 * fields and a dictionary of per-entity dust.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public static class EntFx
    {
        internal const string MobSlash = "SlashSmallPurple", MobCleave = "CleaveShadow", MobHit = "SurfaceImpactGore", MobHitStone = "SurfaceImpactStone", LeapWarn = "GlowZoneRed", LeapLand = "GroundSlamRed", SlamHit = "ClubSlamPurple", SlamSpikes = "SpikeWaveDark";
        internal const string BarrageBone = "BarrageBone", BarrageIce = "BarrageIce", BarrageFire = "BarrageMolten";
        internal const string ThrowRock = "StoneMissile", ThrowRockHit = "StoneExplosion", ThrowSpear = "SpikeMissileRed", ThrowFire = "FireballRed", ThrowSpearHit = "SurfaceImpactDirt", ThrowFireHit = "FireballExplosionRed";
        internal const string DeathCommon = "DeathNormal", DeathUndead = "BloodBoneExplosionSimple", DeathDemon = "DeathFire", DeathIce = "DeathFrost";
        internal const string EliteDeath = "DeathEvil", EliteEssence = "LootEssencePurple", BossDeath = "DeathSuperEvil", BossBlast = "HeavyArtsyExplosion", BossDark = "FX_Explosion_Large_Dark_01", BossLowHp = "DamageAuraShadow";
        internal const string EliteMark = "SwirlAuraPurple", MobSpawn = "SpawnSimplePurple", Blocked = "SwordBlock";
        internal const string LevelBody = "FX_LevelUp_01", LevelBeam = "BeamupCylinderYellow", Xp = "FX_ExperienceGain_01";
        internal const string RespawnPirates = "SpawnNovaRed", RespawnElves = "SpawnNovaGreen", Heal = "HealOnce", FoodFx = "RegenerateGreen", MountCall = "SpawnSimpleYellow", RunDust = "BrightSmokeTrail", JumpLand = "FX_Cartoony_Jump_01";
        internal const string ChestCoins = "FX_Money_Coins_Burst_01", ChestFireworks = "FireworksRainbow";
        internal const string BagRay = "LootRaySimpleYellow", SilverPick = "CoinExplosionGold";
        /// <summary>
        /// The chest tables are parallel five-entry arrays indexed by chest tier 0 to 4. A null
        /// slot means that tier plays no such effect; for example, rings start at tier 3.
        /// </summary>
        internal static readonly string[] ChestRay = new string[] { null, "LootRaySimpleWhite", "LootRayGreen", "LootRayBlue", "LootRayYellow" };
        internal static readonly string[] ChestRing = new string[] { null, null, null, "LootRingBlue", "LootRingYellow" };
        internal static readonly string[] ChestOpen = new string[] { null, "TreasureGrabWhite", "TreasureGrabWhite", "TreasureGrabBlue", "TreasureGrabEpic" };
        internal const float RayScale = 2f, RayNear = 2.5f, BagRayWide = 4f, BagRayTall = 5f;
        /// <summary>
        /// Ray width and height per tier, in the same order as ChestRay; these are the factors that
        /// Stretch takes.
        /// </summary>
        internal static readonly float[] ChestRayWide = new float[] { 1f, 5f, 3.5f, 3.5f, 4f };
        internal static readonly float[] ChestRayTall = new float[] { 1f, 7f, 6f, 7.5f, 9f };
        internal static readonly Color[] ChestLight = new Color[] { Color.white, new Color(0.95f, 0.96f, 1f), new Color(0.45f, 0.95f, 0.5f), new Color(0.4f, 0.68f, 1f), new Color(1f, 0.8f, 0.30f) };
        internal static readonly Color EliteTint = new Color(0.42f, 0.2f, 0.7f), DustTint = new Color(0.8f, 0.72f, 0.6f), PirateRed = new Color(1f, 0.16f, 0.12f);
        internal static readonly Color LeapRing = new Color(1f, 0.3f, 0.15f), SlamRing = new Color(0.65f, 0.3f, 1f), ThrowRing = new Color(1f, 0.6f, 0.25f);
        /// <summary>
        /// GatherHit clamps the tier to 1..4 before reading this array, so the null slot 0 is never
        /// used there.
        /// </summary>
        private static readonly string[] OreHit = new string[] { null, "StoneCoalExplosion", "StoneSilverExplosion", "StoneGoldExplosion", "StoneRubyExplosion" };
        private const string WoodHit = "SurfaceExplosionWood", FiberHit = "SurfaceExplosionGrass", FoodHit = "SurfaceExplosionBush";
        internal const string NodeEmpty = "FX_Dust_Small_01";
        /// <summary>
        /// Reference radii that override SkillFields.Fit for these names. Fit divides the wanted
        /// radius by this value, so asking NodeEmpty for radius 4.5 gives scale 4.5 / 9 = 0.5
        /// before clamping.
        /// </summary>
        private static readonly Dictionary<string, float> realRadius = new Dictionary<string, float>() { [NodeEmpty] = 9f, [BossBlast] = 6f };
        private const string CraftSparks = "FX_Sparks_01", CraftFocus = "SparkleBlue";
        private const string EnchantFire = "FireEnchant", EnchantFrost = "FrostEnchant", EnchantShadow = "ShadowEnchant", EnchantLife = "LifeEnchant", EnchantFail = "MiniExploShadow", Refine = "SparkleRed";
        private const string PassClaimFx = "StarExplosionGold", Premium = "BuffYellow", SkinBuy = "FX_RainbowSparkle_01";
        /// <summary>
        /// Exact model matches, checked by KindOf before its substring rules.
        /// </summary>
        private static readonly Dictionary<string, EntFx.Kind> kindByModel = new Dictionary<string, EntFx.Kind>() { ["skeleton"] = EntFx.Kind.Undead, ["skeleton2"] = EntFx.Kind.Undead, ["dg_skel_soldier"] = EntFx.Kind.Undead, ["dg_skel_knight"] = EntFx.Kind.Undead, ["dg_skel_archer"] = EntFx.Kind.Undead, ["dg_undead_knight"] = EntFx.Kind.Undead, ["spirit"] = EntFx.Kind.Ice, ["dg_ghost"] = EntFx.Kind.Ice, ["dg_tormented"] = EntFx.Kind.Ice, ["demon"] = EntFx.Kind.Demon, ["dg_demon"] = EntFx.Kind.Demon, ["evilgod"] = EntFx.Kind.Demon };
        private static readonly HashSet<string> bladeModels = new HashSet<string> { "skeleton", "skeleton2", "renegade", "butcher", "goblin", "orc", "darkelf", "dg_skel_soldier", "dg_skel_knight", "dg_undead_knight", "dg_dwarf_soldier", "dg_dwarf_king", "dg_nomad" };
        /// <summary>
        /// Per-model barrage overrides, checked by BarrageOf before it falls back to the mob kind.
        /// </summary>
        private static readonly Dictionary<string, string> barrageByModel = new Dictionary<string, string>() { ["witch"] = BarrageBone, ["medusa"] = BarrageIce, ["evilgod"] = BarrageFire, ["kaiju_01"] = BarrageIce, ["kaiju_02"] = BarrageFire, ["kaiju_03"] = BarrageBone };
        private static readonly HashSet<string> stony = new HashSet<string> { "skeleton", "skeleton2", "dg_skel_soldier", "dg_skel_knight", "dg_skel_archer", "dg_undead_knight", "golem", "fortgolem" };
        internal const float BossLowAt = 0.3f;
        internal const float BodyRange = 40f, LootRange = 60f, BagRange = 50f, SelfTop = 1.1f, FreshTime = 3f, BarrageLift = 6f, BarrageLead = 1.05f;
        /// <summary>
        /// True only for a non-null def whose model is in bladeModels.
        /// </summary>
        internal static bool Cuts(MobDef d) { return d != null && d.Model != null && bladeModels.Contains(d.Model); }
        internal static bool Far(Vector3 p) { return SkillFields.FarFromPlayer(p, 75f); }
        internal static string TitanBurstOf(string element)
        {
            switch (element)
            {
                case "frost": return "FrostNova";
                case "fire": return "VolcanicExplosion";
                case "poison": return "AcidExplosion";
                case "stone": return ThrowRockHit;
                default: return null;
            }
        }
        /// <summary>
        /// Listed names scale linearly, e.g. BossBlast at radius 3 gives 3 / 6 = 0.5, clamped to
        /// min..max; other names defer to SkillFields.Fit.
        /// </summary>
        internal static float Fit(string name, float radius, float min, float max)
        {
            float r; if (name != null && realRadius.TryGetValue(name, out r)) return Mathf.Clamp(radius / r, min, max);
            return SkillFields.Fit(name, radius, min, max);
        }
        /// <summary>
        /// Rotation is yaw only, and the spawn scale comes from Fit, so callers pass a target
        /// radius rather than a scale.
        /// </summary>
        internal static GameObject Burst(string name, Vector3 pos, float radius, float min, float max, float life, float yaw = 0)
        {
            return SkillFields.Spawn(name, pos, Quaternion.Euler(0, yaw, 0), Fit(name, radius, min, max), life, true);
        }
        private enum Kind { Common, Undead, Demon, Ice }
        /// <summary>
        /// Order matters: the exact table wins, then "skel", "undead" or "zombie" outrank "demon",
        /// which outranks the ice words. A model containing both "skel" and "demon" is therefore
        /// Undead. A null def or empty model is Common.
        /// </summary>
        private static Kind KindOf(MobDef d)
        {
            string m = d != null ? d.Model : null;
            if (string.IsNullOrEmpty(m)) return Kind.Common;
            Kind k; if (kindByModel.TryGetValue(m, out k)) return k;
            if (m.Contains("skel") || m.Contains("undead") || m.Contains("zombie")) return Kind.Undead;
            if (m.Contains("demon")) return Kind.Demon;
            if (m.Contains("frost") || m.Contains("snow") || m.Contains("yeti")) return Kind.Ice;
            return Kind.Common;
        }
        /// <summary>
        /// Matches the exact stony set, or any model containing "skel" or "golem". A null or empty
        /// model is false.
        /// </summary>
        internal static bool Stony(MobDef d)
        {
            string m = d != null ? d.Model : null;
            return !string.IsNullOrEmpty(m) && (stony.Contains(m) || m.Contains("skel") || m.Contains("golem"));
        }
        internal static string DeathOf(MobDef d)
        {
            switch (KindOf(d)) { case Kind.Undead: return DeathUndead; case Kind.Demon: return DeathDemon; case Kind.Ice: return DeathIce; }
            return DeathCommon;
        }
        /// <summary>
        /// Undead and Common mobs without an override both fall through to the bone barrage.
        /// </summary>
        internal static string BarrageOf(MobDef d)
        {
            string b; if (d != null && d.Model != null && barrageByModel.TryGetValue(d.Model, out b)) return b;
            switch (KindOf(d)) { case Kind.Demon: return BarrageFire; case Kind.Ice: return BarrageIce; }
            return BarrageBone;
        }
        /// <summary>
        /// An unknown kind returns null; ThrowScale gives 1 for it, and ThrowHitOf also returns
        /// null.
        /// </summary>
        internal static string ThrowOf(string kind)
        {
            switch (kind) { case "rock": return ThrowRock; case "spear": return ThrowSpear; case "fire": return ThrowFire; }
            return null;
        }
        internal static float ThrowScale(string kind) { return kind == "spear" ? 1.6f : kind == "fire" ? 1.3f : 1f; }
        internal static string ThrowHitOf(string kind)
        {
            switch (kind) { case "rock": return ThrowRockHit; case "spear": return ThrowSpearHit; case "fire": return ThrowFireHit; }
            return null;
        }
        /// <summary>
        /// Null when Game.I is missing, and callers test it before use.
        /// </summary>
        private static PlayerController Me { get { return Game.I ? Game.I.Player : null; } }
        /// <summary>
        /// Horizontal distance from the local player to p, with height ignored. With no player it
        /// returns 999, which SafeBurst treats as far away and leaves the effect uncapped.
        /// </summary>
        internal static float CamDist(Vector3 p)
        {
            PlayerController c = Me; if (!c) return 999f;
            Vector3 d = c.transform.position - p; d.y = 0; return d.magnitude;
        }
        /// <summary>
        /// Estimates on-screen particle size: the curve multiplier for curve modes, otherwise the
        /// constant max, times the absolute lossy X scale. For mesh particles this is multiplied by
        /// the largest bounds axis of up to four meshes (meshBuf holds four). Example: start size
        /// 2, scale 0.5, mesh bounds 3 gives 3; with no meshes it stays 1.
        /// </summary>
        internal static float DrawnSize(ParticleSystem ps, ParticleSystemRenderer r)
        {
            ParticleSystem.MinMaxCurve c = ps.main.startSize;
            float s = (c.mode == ParticleSystemCurveMode.Curve || c.mode == ParticleSystemCurveMode.TwoCurves ? c.curveMultiplier : c.constantMax) * Mathf.Abs(ps.transform.lossyScale.x);
            if (r.renderMode != ParticleSystemRenderMode.Mesh) return s;
            Mesh[] ms = meshBuf; int n = r.GetMeshes(ms); float m = 0;
            for (int i = 0; i < n && i < ms.Length; i++) if (ms[i]) { Vector3 b = ms[i].bounds.size; m = Mathf.Max(m, Mathf.Max(b.x, Mathf.Max(b.y, b.z))); }
            return m <= 0 ? s : s * m;
        }
        /// <summary>
        /// Disables, rather than resizes, every enabled renderer drawn larger than maxSize,
        /// including those on inactive children.
        /// </summary>
        internal static void Tame(GameObject go, float maxSize)
        {
            if (!go) return;
            ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
            {
                ParticleSystemRenderer r = all[i].GetComponent<ParticleSystemRenderer>();
                if (r && r.enabled && DrawnSize(all[i], r) > maxSize) r.enabled = false;
            }
        }
        /// <summary>
        /// Only billboard (non-mesh) systems are resized. Their start size is multiplied by max /
        /// s, e.g. s = 2 and max = 0.5 gives k = 0.25. Per-axis sizes also get their Y and Z
        /// multipliers scaled so the shape is kept.
        /// </summary>
        internal static void CapBillboards(GameObject go, float max)
        {
            if (!go) return;
            ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
            {
                ParticleSystemRenderer r = all[i].GetComponent<ParticleSystemRenderer>();
                if (!r || r.renderMode == ParticleSystemRenderMode.Mesh) continue;
                float s = DrawnSize(all[i], r); if (s <= max) continue;
                ParticleSystem.MainModule m = all[i].main; float k = max / s;
                m.startSizeMultiplier *= k;
                if (m.startSize3D) { m.startSizeYMultiplier *= k; m.startSizeZMultiplier *= k; }
            }
        }
        /// <summary>
        /// Only per-axis systems whose Z size is at least twice X, i.e. ray-shaped ones, are
        /// touched. X and Y are scaled by wide and Z by tall.
        /// </summary>
        internal static void Stretch(GameObject go, float wide, float tall)
        {
            if (!go) return;
            ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
            {
                ParticleSystem.MainModule m = all[i].main; if (!m.startSize3D || m.startSizeZ.constantMax < m.startSizeX.constantMax * 2) continue;
                m.startSizeXMultiplier *= wide; m.startSizeYMultiplier *= wide; m.startSizeZMultiplier *= tall;
            }
        }
        internal static void KeepClear(GameObject go, Vector3 pos)
        {
            if (go) FxClear.Guard(go, pos, 0.5f);
        }
        /// <summary>
        /// Hides renderers whose shared material name starts with "PolyLitSurface" and leaves the
        /// rest of the effect playing.
        /// </summary>
        internal static void HidePuffs(GameObject go)
        {
            if (!go) return;
            ParticleSystemRenderer[] all = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Material m = all[i].sharedMaterial;
                if (m && m.name.StartsWith("PolyLitSurface", StringComparison.Ordinal)) all[i].enabled = false;
            }
        }
        /// <summary>
        /// Scale is never above 1. The gap is the player's horizontal distance minus the effect's
        /// reach, max(0.3, e.Radius) * scale, using the scale before any halving. Example: player 2
        /// away, radius 1, scale 1 gives gap 1, so renderers over 0.4 are hidden. At gap 0.5 the
        /// scale is cut to 0.5 and renderers over 0.25 are hidden.
        /// </summary>
        internal static GameObject SafeBurst(string name, Vector3 pos, float scale, float life, float yaw = 0)
        {
            FxLibrary.Entry e = FxLib.Entry(name); if (e == null) return null;
            scale = Mathf.Min(scale, 1f);
            float gap = CamDist(pos) - Mathf.Max(BossLowAt, e.Radius) * scale, cap = 0;
            if (gap < 1f) { scale = Mathf.Min(scale, 0.5f); cap = 0.25f; }
            else if (gap < 3f) cap = 0.4f;
            GameObject go = SkillFields.Spawn(name, pos, Quaternion.Euler(0, yaw, 0), scale, life, true);
            if (cap > 0) Tame(go, cap);
            return go;
        }
        /// <summary>
        /// The center scale is r * 0.55 / real, clamped to 0.4..1. A rim ring is added only when r
        /// is at least 1.5 times the center's reach. Example: real 1, r 4 gives center 1 and rim
        /// scale min(1.12, 0.65) = 0.65. It also gives round(6.4) = 6 rim bursts spaced 60 degrees
        /// apart, 3.28 from p, starting at a random angle and each snapped to ground.
        /// </summary>
        internal static GameObject AreaBurst(string name, Vector3 p, float r, float life, bool rim)
        {
            FxLibrary.Entry e = FxLib.Entry(name); if (e == null) return null;
            float real = Mathf.Max(BossLowAt, e.Radius), scale = Mathf.Clamp(r * 0.55f / real, 0.4f, 1f);
            GameObject go = SafeBurst(name, p, scale, life, UnityEngine.Random.value * 360f);
            if (!rim || r < real * scale * 1.5f) return go;
            float small = Mathf.Clamp(r * 0.28f / real, BossLowAt, 0.65f), start = UnityEngine.Random.value * 360f;
            int n = Mathf.Clamp(Mathf.RoundToInt(r * 1.6f), 5, 8);
            for (int i = 0; i < n; i++)
            {
                float a = (start + i * 360f / n) * Mathf.Deg2Rad;
                Vector3 at = SkillFields.Ground(p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (r * 0.82f) + Vector3.up * BossLowAt, 3f);
                SafeBurst(name, at + Vector3.up * 0.05f, small, life, UnityEngine.Random.value * 360f);
            }
            return go;
        }
        /// <summary>
        /// Returns null without a prefab. The effect is spawned with life 0 as a child of the
        /// holder from SkillFields.Holder, and callers receive that holder. With follow set, the
        /// timer keeps the offset from follow's position at spawn time.
        /// </summary>
        internal static GameObject Timed(string name, Vector3 pos, float scale, float seconds, float tail, Transform follow = null)
        {
            if (!FxLib.Prefab(name)) return null;
            SkillFxTimer timer;
            GameObject holder = SkillFields.Holder(name, pos, seconds, tail, out timer);
            SkillFields.Spawn(name, pos, Quaternion.identity, scale, 0, true, holder.transform);
            if (follow) { timer.Follow = follow; timer.Following = true; timer.Offset = pos - follow.position; }
            return holder;
        }
        /// <summary>
        /// A point dist ahead of the player, raised 0.4 and then snapped to ground by
        /// SkillFields.Ground with 1.5.
        /// </summary>
        internal static Vector3 Ahead(PlayerController pl, float dist)
        {
            return SkillFields.Ground(pl.transform.position + pl.transform.forward * dist + Vector3.up * 0.4f, 1.5f);
        }
        /// <summary>
        /// Fits an effect to the player's body so its height never exceeds SelfTop (1.1). Low is
        /// taken as 0 if below -3 and never above 0. Example: High 2, Low 0 and fitted scale 1
        /// gives tall 2, so scale becomes 0.55. The spawn height is raised by -low * scale so the
        /// bottom sits 0.05 above the feet, and the effect follows the player.
        /// </summary>
        private static GameObject SelfBody(string name, float radius, float seconds, float tail, float cap = 0)
        {
            PlayerController p = Me; FxLibrary.Entry e = FxLib.Entry(name);
            if (!p || e == null) return null;
            float scale = Fit(name, radius, 0.05f, 1.2f);
            float low = e.Low < -3f ? 0 : Mathf.Min(0, e.Low), tall = Mathf.Max(0.05f, e.High - low);
            if (tall * scale > SelfTop) scale = SelfTop / tall;
            GameObject go = Timed(name, p.transform.position + Vector3.up * (0.05f - low * scale), scale, seconds, tail, p.transform);
            if (cap > 0) CapBillboards(go, cap);
            Tame(go, SelfTop);
            return go;
        }
        /// <summary>
        /// Reused by DrawnSize, so at most four meshes per renderer are measured.
        /// </summary>
        private static readonly Mesh[] meshBuf = new Mesh[4];
        private static int zoneId; private static float zoneAt = -99f;
        private static float xpAt = -99f;
        private static RunDustFx ownDust;
        /// <summary>
        /// dustUntil extends run dust after a dodge, pollAt throttles Poll, and respawnAt is -1
        /// when no respawn effect is pending. foodLeft, premLeft and passN hold the previous poll's
        /// snapshot.
        /// </summary>
        private static float airTime, dustUntil, pollAt, respawnAt = -1f, foodLeft, premLeft;
        private static int passN;
        /// <summary>
        /// sampled is false until a snapshot exists; PlayerTick clears it outside the world so the
        /// next Poll only records values.
        /// </summary>
        private static bool wasDead, sampled;
        private static string sampleName = "", foodId = "";
        /// <summary>
        /// runners maps entity Id to its dust. gone is scratch space so dead entries can be removed
        /// after enumeration ends.
        /// </summary>
        private static readonly Dictionary<int, RunDustFx> runners = new Dictionary<int, RunDustFx>();
        private static readonly List<int> gone = new List<int>();
        /// <summary>
        /// Zone changes are noticed only when this is called, which PlayerTick does each frame. It
        /// is true for FreshTime (3 s) after the Zone instance changes, and a missing zone (id 0)
        /// also counts as a change.
        /// </summary>
        internal static bool FreshZone()
        {
            ZoneRuntime z = Game.I ? Game.I.Zone : null;
            int id = z ? z.GetInstanceID() : 0;
            if (id != zoneId) { zoneId = id; zoneAt = Time.time; }
            return Time.time - zoneAt < FreshTime;
        }
        /// <summary>
        /// At most one XP effect per 2 seconds.
        /// </summary>
        internal static void XpGain()
        {
            if (Time.time - xpAt < 2f) return;
            xpAt = Time.time; SelfBody(Xp, 0.45f, 1f, 1f, BossLowAt);
        }
        /// <summary>
        /// Plays a body effect and a beam 3 ahead that follows the player. The old "fx_levelup"
        /// plays only when neither spawned.
        /// </summary>
        internal static void LevelUp()
        {
            PlayerController p = Me;
            if (!p) return;
            GameObject body = SelfBody(LevelBody, 0.9f, 4f, 3f, 0.5f);
            GameObject beam = Timed(LevelBeam, Ahead(p, 3f) + Vector3.up * 0.05f, Fit(LevelBeam, 0.4f, 0.5f, 1f), 1.6f, RayNear, p.transform);
            CapBillboards(beam, 0.8f);
            if (!body && !beam) Fx.Play("fx_levelup", p.transform.position, Quaternion.identity, 3f, 1.2f);
        }
        internal static void Potion() { Tame(SelfBody(Heal, 0.22f, 1f, 1.2f, 0), 0.5f); }
        private static void Food() { SelfBody(FoodFx, 0.5f, RayNear, 1.2f, 0); }
        private static void PremiumOn() { SelfBody(Premium, 0.8f, 2.4f, 0.6f, 0); }
        private static void PassClaim()
        {
            PlayerController p = Me; if (!p) return;
            Burst(PassClaimFx, Ahead(p, 2.2f) + Vector3.up * 0.6f, 0.6f, BossLowAt, 1.2f, 6.5f);
        }
        /// <summary>
        /// wasDead is set even with no player, so Poll still schedules the respawn effect later.
        /// </summary>
        internal static void SelfDied()
        {
            wasDead = true;
            PlayerController p = Me; if (!p) return;
            Burst(DeathCommon, p.transform.position + Vector3.up * 0.05f, 0.9f, BossLowAt, 1f, 7f);
        }
        /// <summary>
        /// Faction 2 gets the green nova. Every other faction gets the red nova tinted PirateRed.
        /// The own player's burst uses a smaller target radius, 0.6 against 0.75.
        /// </summary>
        internal static void Respawned(Vector3 feet, int faction, bool own)
        {
            if (Far(feet)) return;
            bool gold = faction == 2;
            GameObject go = Burst(gold ? RespawnElves : RespawnPirates, SkillFields.Ground(feet + Vector3.up * BossLowAt, 1.5f) + Vector3.up * 0.05f, own ? 0.6f : 0.75f, 0.6f, 1.5f, 3f);
            if (!gold) Fx.Tint(go, PirateRed);
        }
        /// <summary>
        /// The dust fallback plays only for the own player and only when the mount burst failed to
        /// spawn.
        /// </summary>
        internal static void MountCalled(Vector3 feet, bool own)
        {
            if (Far(feet)) return;
            if (!Burst(MountCall, SkillFields.Ground(feet + Vector3.up * BossLowAt, 1.5f) + Vector3.up * 0.05f, 0.9f, 0.8f, RayNear, RayNear) && own)
                Fx.Play("fx_dust", feet, Quaternion.identity, 2f, 1f);
        }
        internal static void Crafted(NpcDef npc, bool focus)
        {
            PlayerController p = Me; if (!p) return;
            Vector3 spot = WorkSpot(p, npc, 0.9f);
            Timed(CraftSparks, spot, Fit(CraftSparks, 0.6f, 0.1f, 1f), 0.8f, 1.2f);
            if (focus) Timed(CraftFocus, spot + Vector3.up * 0.25f, Fit(CraftFocus, 0.5f, 0.4f, 1.2f), 1f, 1.5f);
        }
        /// <summary>
        /// A refine plays only sparkles. Otherwise e.A == 1 is success, and any other value plays
        /// the fail burst. A successful enchant falls back to the "fx_buff" effect if its burst
        /// cannot spawn.
        /// </summary>
        internal static void Enchant(Ev e, NpcDef npc, bool refine)
        {
            PlayerController p = Me; if (!p) return;
            Vector3 spot = WorkSpot(p, npc, 0.9f);
            if (refine) { Timed(Refine, spot, Fit(Refine, 0.5f, 0.4f, 1.2f), 1.2f, 1.5f); return; }
            if (e.A != 1) { Burst(EnchantFail, spot, 0.6f, BossLowAt, 1f, 5.5f); return; }
            if (!Burst(EnchantOf(e.S), spot, 0.5f, 0.4f, 1f, 6f)) Fx.Play("fx_buff", p.transform.position, Quaternion.identity, RayNear, 1f);
        }
        /// <summary>
        /// When the NPC is within 15 units on the ground plane (225 squared, compared at the
        /// player's height), the spot lies 35% of the way from the NPC toward the player. Otherwise
        /// it lies 2 ahead of the player.
        /// </summary>
        private static Vector3 WorkSpot(PlayerController pl, NpcDef npc, float height)
        {
            Vector3 f = pl.transform.position;
            if (npc != null) { Vector3 w = new Vector3(npc.X, f.y, npc.Z); if ((w - f).sqrMagnitude < 225) return SkillFields.Ground(Vector3.Lerp(w, f, 0.35f) + Vector3.up * 0.4f, 1.5f) + Vector3.up * height; }
            return Ahead(pl, 2f) + Vector3.up * height;
        }
        /// <summary>
        /// Only the "weapon" slot reads the equipped weapon's family; any other slot leaves f
        /// empty. Listed families map directly. Otherwise the weapon family's faction is used when
        /// non-zero, else the player's, and faction 2 gives Life while all others give Fire.
        /// </summary>
        private static string EnchantOf(string slot)
        {
            SelfState s = Net.I.Self;
            ItemDef eq = slot == "weapon" && s.Weapon != null ? GameData.Item(s.Weapon.Id) : null;
            string f = eq != null && eq.Family != null ? eq.Family : "";
            switch (f)
            {
                case "staff": return EnchantFire;
                case "frost": case "coral": return EnchantFrost;
                case "occult": return EnchantShadow;
                case "life": return EnchantLife;
            }
            return (f != "" && GameData.Weapons.TryGetValue(f, out WeaponFamily wf) && wf.Faction != 0 ? wf.Faction : s.Faction) == 2 ? EnchantLife : EnchantFire;
        }
        /// <summary>
        /// Without a stage the effect plays on the player. With one it is parented 1 above the
        /// stage and every child, active or not, is moved to layer 29.
        /// </summary>
        internal static void SkinBought(Transform stage)
        {
            if (!stage) { SelfBody(SkinBuy, 0.7f, 2f, 2f, 0); return; }
            GameObject go = SkillFields.Spawn(SkinBuy, stage.position + Vector3.up * 1f, Quaternion.identity, Fit(SkinBuy, 0.9f, 0.05f, 1f), 5f, true, stage);
            if (go)
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 29;
        }
        /// <summary>
        /// An empty key is treated as "wood_t1", and ore tiers are clamped to 1..4. The burst is
        /// pulled toward the player, 0.45 for wood and 0.6 otherwise, unless the player stands
        /// within 0.1. Target radius is 0.65 for ore, 1.5 for wood and 1.25 otherwise, and a failed
        /// spawn falls back to plain dust.
        /// </summary>
        internal static void GatherHit(EntityView v)
        {
            if (!v) return;
            string look = NodeLook.Parse(string.IsNullOrEmpty(v.Key) ? "wood_t1" : v.Key, out int tier), hit = look == "ore" ? OreHit[Mathf.Clamp(tier, 1, 4)] : look == "wood" ? WoodHit : look == "fiber" ? FiberHit : FoodHit;
            Vector3 at = v.transform.position; Vector3 back = Vector3.zero;
            PlayerController p = Me; if (p) { back = p.transform.position - at; back.y = 0; back = back.sqrMagnitude > 0.01f ? back.normalized * (look == "wood" ? 0.45f : 0.6f) : Vector3.zero; }
            GameObject fx = Burst(hit, at + back + Vector3.up * (look == "wood" ? 1.1f : 0.8f), look == "ore" ? 0.65f : look == "wood" ? 1.5f : 1.25f, 0.4f, 1.15f, 5f);
            if (fx) HidePuffs(fx); else Fx.Play("fx_dust", at + Vector3.up * 0.8f, Quaternion.identity, 1.2f, 0.6f);
        }
        /// <summary>
        /// With the run-dust prefab present, a dodge only keeps PlayerTick's run dust on for 0.3 s
        /// more. Without it, a one-shot dust effect plays.
        /// </summary>
        internal static void DodgeDust(PlayerController pc)
        {
            if (FxLib.Prefab(EntFx.RunDust)) { dustUntil = Time.time + BossLowAt; return; }
            Fx.Play("fx_dust", pc.transform.position, Quaternion.identity, 1.5f, 1f);
        }
        /// <summary>
        /// Run dust shows while alive and grounded when speed is over 1.15 times base or a dodge
        /// window is open. The dust component is attached once, sized 0.9 mounted or 0.6 on foot,
        /// and then toggled. A landing puff needs more than 0.3 s in the air and is skipped in the
        /// first 3 s of a zone.
        /// </summary>
        internal static void PlayerTick(PlayerController pc)
        {
            if (!pc || !Game.I || !Net.I || Game.I.State != Game.St.World) { sampled = false; return; }
            bool fresh = FreshZone();
            SelfState s = Net.I.Self;
            bool grounded = pc.Cc && pc.Cc.isGrounded, alive = !s.Dead;
            bool run = alive && grounded && (pc.Speed > Rules.BaseSpeed * 1.15f || Time.time < dustUntil);
            if (run && !ownDust) ownDust = RunDustFx.Attach(pc.transform, pc.Mounted ? 0.9f : 0.6f, new Vector3(0, 0.08f, -0.35f));
            if (ownDust) ownDust.Set(run);
            if (!grounded) { airTime += Time.deltaTime; }
            else
            {
                if (airTime > BossLowAt && alive && !fresh) Burst(JumpLand, pc.transform.position + Vector3.up * 0.05f, 0.7f, 0.5f, 1.2f, 2f);
                airTime = 0;
            }
            if (Time.time < pollAt) return;
            pollAt = Time.time + 0.25f;
            Poll(pc, s);
        }
        /// <summary>
        /// Effects fire only when the player name matches the last snapshot, so a character switch
        /// just re-records values. The snapshot is then always refreshed.
        /// </summary>
        private static void Poll(PlayerController pc, SelfState self)
        {
            // While dead, any pending respawn is cancelled. On the first poll alive after death,
            // the respawn effect is scheduled 0.7 s later.
            if (self.Dead) { wasDead = true; respawnAt = -1; }
            else if (wasDead) { wasDead = false; respawnAt = Time.time + 0.7f; }
            if (respawnAt > 0 && Time.time >= respawnAt) { respawnAt = -1; Respawned(pc.transform.position, self.Faction, true); }
            string food = ""; float foodLeftNow = 0;
            if (self.Buffs != null)
                foreach (BuffState b in self.Buffs)
                    if (b != null && b.Id != null && b.Id.StartsWith("food_", StringComparison.Ordinal)) { food = b.Id; foodLeftNow = b.Left; break; }
            int claims = self.PassClaimed != null ? self.PassClaimed.Count : 0;
            string nm = self.Name ?? "";
            if (sampled && sampleName == nm)
            {
                // Fires for a different food buff, or when the same one's remaining time grew by
                // over 5 s, e.g. from 10 to 40 after eating again.
                if (food != "" && (food != foodId || foodLeftNow > foodLeft + 5)) Food();
                // Premium and pass effects fire only when time grew by over 600 or the claimed
                // count rose.
                if (self.PremiumLeft > premLeft + 600) PremiumOn();
                if (claims > passN) PassClaim();
            }
            sampled = true; sampleName = nm; foodId = food; foodLeft = foodLeftNow; premLeft = self.PremiumLeft; passN = claims;
            Entities ents = Game.I.Entities;
            if (!ents) return;
            Vector3 here = pc.transform.position;
            foreach (EntityView v in ents.Views.Values)
            {
                if (!v || v.Type != 0) continue;
                // Other entities of type 0 run while in state 2 within 40 units (1600 squared).
                // Dust is attached on first need and turned off, not removed, when they stop.
                bool run = v.State == 2 && (v.transform.position - here).sqrMagnitude < 1600;
                RunDustFx rd; runners.TryGetValue(v.Id, out rd);
                if (run && !rd) { rd = RunDustFx.Attach(v.transform, v.MountGo ? 1f : 0.7f, new Vector3(0, 0.08f, -0.3f)); if (rd) runners[v.Id] = rd; }
                if (rd) rd.Set(run);
            }
            // Entries whose dust component has been destroyed are dropped. Entities that left the
            // view keep their entry until that happens.
            if (runners.Count == 0) return;
            gone.Clear();
            foreach (KeyValuePair<int, RunDustFx> kv in runners) if (!kv.Value) gone.Add(kv.Key);
            foreach (int id in gone) runners.Remove(id);
        }
    }
}
