/*
 * Spawns and times the visual and sound effects of skills. Each skill id selects a Look, a set of
 * prefab names, and ids without an entry fall back to a fire or ice default. Spawn instantiates
 * FxLib prefabs and strips their physics. When a prefab is missing, the code falls back to the
 * older Fx calls or to primitive shapes. The public entry points build self-destroying holder
 * objects with a SkillFxTimer and schedule later steps through SkillBoltFx and SkillSurgeFx
 * callbacks. The static state is shared: a prison per target, a list of live snowball marks that
 * Frozen checks through BallHit, and one cached snow mesh.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Tides{
public static class SkillFields {
    /// <summary>
    /// Prefab names per effect role; a null name makes Spawn return null so the caller's fallback
    /// runs. Floors is the number of floor columns, Fill the fraction of the radius the floor
    /// covers, Warm the seconds of pre-simulation, MissileScale a multiplier on the missile.
    /// </summary>
    sealed class Look { public string Muzzle, Missile, Impact, Zone, Floor, End, End2, Trail; public int Floors = 1; public float Fill = 1f, Warm = 0.8f, MissileScale = 1f; }
    internal static readonly Color SnowColor = new Color(0.92f,0.96f,1f);
    static readonly Color fireMain = new Color(1f,0.55f,0.15f), fireAccent = new Color(1f,0.82f,0.35f);
    static readonly Color iceMain = new Color(0.55f,0.85f,1f), iceAccent = new Color(0.82f,0.95f,1f);
    /// <summary>
    /// Some of these constants are also reused as plain numbers elsewhere; for example PrepTipOther
    /// is a flash duration and a minimum life, and SurgeTime is a height offset in Field.
    /// </summary>
    const float BoltSpeed = 55f, BoltMaxTime = 0.6f, MaxBurst = 4f, MaxHigh = 16f, PrisonHeight = 1.96f, BallSlack = 3f;
    const int VolleyShards = 5; const float VolleySpeed = 30f, VolleyMaxTime = 0.38f, SurgeStep = 2.8f, SurgeTime = 0.4f;
    const float PrepTipOwn = 0.14f, PrepBodyOwn = 0.18f, PrepTipOther = 0.2f, PrepTail = 0.25f;
    // Visual de cada skill por id; quem não está aqui cai no fogo ou no gelo padrão.
    static readonly Dictionary<string, Look> looks = new Dictionary<string, Look> {
        ["staff_1"] = new Look { Muzzle = "FireballMuzzleRed", Missile = "FireballRed", Impact = "FireballExplosionRed" },
        ["staff_2"] = new Look { Impact = "MiniExploFire", Zone = "GlowZoneRed", Floor = "FireSmallRed", Floors = 5, Fill = 0.3f, Warm = 0.8f },
        ["staff_3"] = new Look { Muzzle = "FireballMuzzleRed", Missile = "MoltenMissile", MissileScale = 1.5f, Impact = "VolcanicExplosion" },
        ["staff_4"] = new Look { Impact = "MiniExploFire", Zone = "GlowZoneRed", Floor = "FireTornado", Fill = 1f, Warm = 1.2f },
        ["frost_1"] = new Look { Muzzle = "IceMuzzle", Impact = "IceExplosion", Floor = "SpikeWaveIce", Trail = "IceFloorTrail" },
        ["frost_2"] = new Look { Impact = "MiniExploFrost", Zone = "GlowZoneBlue", Floor = "FloorTrapIce", Fill = 0.8f, Warm = 0.3f, End = "IceBigExplosion", End2 = "FrostNova" },
        ["frost_3"] = new Look { Muzzle = "IceMuzzle", Missile = "IceMissileBig", MissileScale = 1.7f, Impact = "IceExplosion", End2 = "FrostNova" },
        ["frost_4"] = new Look { Impact = "IceExplosion", Trail = "SnowGroundGusts", End = "IceBigExplosion" },
        ["bomb_3x"] = new Look { Impact = "MiniExploFire", Zone = "GlowZoneRed", Floor = "FireSmallRed", Floors = 5, Fill = 0.3f, Warm = 0.8f },
        ["bow_3x"] = new Look { Missile = "ArrowMissileYellow", MissileScale = 1.6f, Impact = "SharpExplosionYellow" },
    };
    /// <summary>
    /// Fire default used for any id missing from looks that does not start with "frost"; it has no
    /// Floor, so Field spawns no columns for it.
    /// </summary>
    static readonly Look fireLook = new Look { Muzzle = "FireballMuzzleRed", Missile = "FireballRed", Impact = "FireballExplosionRed", Zone = "GlowZoneRed" };
    static readonly Look iceLook = new Look { Muzzle = "IceMuzzle", Missile = "IceMissile", Impact = "IceExplosion", Zone = "GlowZoneBlue", End = "IceBigExplosion", Trail = "SnowGroundGusts" };
    /// <summary>
    /// Charge effect per skill id; Prepare returns null for any id not listed here.
    /// </summary>
    static readonly Dictionary<string, string> prepares = new Dictionary<string, string> {
        ["staff_1"] = "ChargeSphereRed", ["staff_2"] = "ChargeSphereRed", ["staff_3"] = "ChargeSphereRed", ["staff_4"] = "ChannelRed",
        ["frost_1"] = "ChargeSphereBlue", ["frost_2"] = "ChargeSphereBlue", ["frost_3"] = "ChannelBlue", ["frost_4"] = "ChannelBlue",
    };
    /// <summary>
    /// Keyed by the target's instance id, so a target holds at most one live prison.
    /// </summary>
    static readonly Dictionary<int, GameObject> prisons = new Dictionary<int, GameObject>();
    // Pedaços de corpo que vêm em alguns prefabs e não pertencem à magia.
    static readonly string[] gibs = { "Guts", "GibBones", "GibSkull", "GibRibCage" };

    /// <summary>
    /// Ordinal prefix check; a null id counts as fire.
    /// </summary>
    static bool IsIce(SkillDef sk) { return sk.Id != null && sk.Id.StartsWith("frost", System.StringComparison.Ordinal); }
    /// <summary>
    /// A listed id wins, otherwise the default by element: "frost_9" gets iceLook, "bomb_3x" uses
    /// its own entry even though it is fire.
    /// </summary>
    static Look LookOf(SkillDef sk) { Look l; return sk.Id != null && looks.TryGetValue(sk.Id, out l) ? l : (IsIce(sk) ? iceLook : fireLook); }
    static Color Main(bool icy) { return icy ? iceMain : fireMain; }
    static Color Accent(bool icy) { return icy ? iceAccent : fireAccent; }
    /// <summary>
    /// Fallback effect key for the older Fx system when the skill has no Fx of its own.
    /// </summary>
    static string OldKey(SkillDef sk) { return string.IsNullOrEmpty(sk.Fx) ? "fx_magic_hit" : sk.Fx; }

    /// <summary>
    /// Kind "line" is not handled here; it goes through HasSurge and Surge.
    /// </summary>
    public static bool Handles(SkillDef sk) { return sk != null && (sk.Kind == "bolt" || sk.Kind == "field" || sk.Kind == "volley" || sk.Kind == "roll"); }

    public static void Bolt(SkillDef sk, Vector3 from, Vector3 to, bool hit) {
        if (sk == null) return;
        // Chest lifts a point lying near the ground to body height, so a bolt aimed at a target's
        // feet flies at its torso.
        Vector3 end = Chest(to);
        RaycastHit wall;
        // On a miss, the end point is cut short where the line first meets the ground mask, so the
        // bolt bursts on the wall.
        if (!hit && Physics.Linecast(from, end, out wall, Game.GroundMask, QueryTriggerInteraction.Ignore)) end = wall.point;
        // Only a hit carries the skill radius; a miss passes 0, which gives Impact's small burst.
        Shot(sk, LookOf(sk), from, end, hit, hit ? Mathf.Max(0f, sk.Radius) : 0f);
    }

    // Magia em leque: cinco projéteis abrem a partir da mão, chegam quase juntos e o do meio explode no centro.
    public static void Volley(SkillDef sk, Vector3 from, Vector3 to) {
        if (sk == null) return;
        Look lk = LookOf(sk);
        bool icy = IsIce(sk);
        Color main = Main(icy), accent = Accent(icy);
        // Never below 1, so the spread and the ring stay visible for skills with no radius.
        float radius = Mathf.Max(1f, sk.Radius);

        Vector3 ground = Ground(to);
        // The aim point is 0.9 above the ground under the target.
        Vector3 center = ground + Vector3.up * 0.9f;
        Vector3 shot = center - from;
        float dist = shot.magnitude;
        // A near-zero shot vector falls back to forward, so LookRotation never gets a zero vector.
        Vector3 dirv = dist > 0.05f ? shot / dist : Vector3.forward;
        Quaternion look = Quaternion.LookRotation(dirv);
        Vector3 flat = new Vector3(dirv.x, 0f, dirv.z);
        flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
        // Cross(up, flat) is the horizontal axis perpendicular to the shot, used to fan shards
        // sideways.
        Vector3 side = Vector3.Cross(Vector3.up, flat);

        // The muzzle prefab is spawned when present; otherwise the old tinted muzzle effect plays.
        if (!Spawn(lk.Muzzle, from, look, 1.2f, 2f, false)) Fx.Tint(Fx.Play("fx_magic_muzzle", from, look, 1f, BoltMaxTime), main);
        Fx.Flash(from, accent, 5f, 0.1f);
        Fx.Ring(ground, accent, radius, 0.5f);

        // For example, 15 m gives 0.5 s, clamped to 0.38; 2 m gives 0.067, raised to 0.1.
        float travel = Mathf.Clamp(dist / VolleySpeed, 0.1f, VolleyMaxTime);
        for (int i = 0; i < VolleyShards; i++) {
            // t runs from -1 to 1 across the shards: with 5 shards, i=0 gives -1, i=2 gives 0 and
            // i=4 gives 1.
            float t = (i - (VolleyShards - 1) * 0.5f) / Mathf.Max(1f, (VolleyShards - 1) * 0.5f);
            // Each shard turns by a fixed angle step, which scatters the landing points around the
            // center.
            float spreadAngle = i * 2.399963f;
            float offset = i == VolleyShards / 2 ? 0f : radius * (0.35f + 0.11f * i);
            // Muzzles fan up to 0.3 sideways, and the middle ones rise by up to PrepTipOwn.
            Vector3 muzzleAt = from + side * (t * 0.3f) + Vector3.up * (PrepTipOwn * (1f - Mathf.Abs(t)));
            Vector3 cloudAt = center + (Mathf.Cos(spreadAngle) * side + Mathf.Sin(spreadAngle) * flat) * Mathf.Min(offset, radius * 0.85f);
            cloudAt.y = ground.y + 0.35f;
            Vector3 shotDir = cloudAt - muzzleAt;
            // When the shard would have no direction, it uses the main shot direction.
            GameObject shard = Spawn(lk.Missile, muzzleAt, Quaternion.LookRotation(shotDir.sqrMagnitude > 0.0001f ? shotDir : dirv), lk.MissileScale, 0f, false);
            if (!shard) shard = Orb(muzzleAt, main, 0.3f * lk.MissileScale);
            // Side shards arrive later by a factor of 1+0.06(i+1), e.g. i=4 takes 1.3× travel; the
            // lead shard uses travel unchanged, so it lands first.
            float lag = 0.06f * (i + 1);
            bool lead = i == VolleyShards / 2;
            SkillBoltFx.Launch(shard, muzzleAt, cloudAt, travel * (lead ? 1f : 1f + lag), delegate(Vector3 p) {
                if (lead) {
                    // The lead's burst happens at the center, not where it landed, and it is sized
                    // to 75% of the radius.
                    Burst(sk, lk.Impact, center, Fit(lk.Impact, radius * 0.75f, 1f, MaxBurst), radius / 4.5f, 0.8f);
                    if (lk.End2 != null) Spawn(lk.End2, ground + Vector3.up * 0.05f, Quaternion.identity, Fit(lk.End2, radius, 0.5f, MaxBurst), 3f);
                    Fx.Flash(center, accent, Mathf.Max(6f, radius * 3f), PrepTipOther);
                } else Spawn(lk.Impact, p, Quaternion.identity, 0.7f, 3f);
            });
        }
    }

    // Um jato que abre caminho: os blocos crescem do mago para frente, o último para no destino.
    public static bool HasSurge(SkillDef sk) {
        Look lk;
        // True only for kind "line" with an explicit looks entry that has a Floor; the defaults
        // are not consulted.
        return sk != null && sk.Kind == "line" && sk.Id != null && looks.TryGetValue(sk.Id, out lk) && lk.Floor != null;
    }

    public static void Surge(SkillDef sk, Vector3 from, Vector3 dir) {
        if (sk == null) return;
        Look lk = LookOf(sk);
        bool icy = IsIce(sk);
        Color main = Main(icy), accent = Accent(icy);
        dir.y = 0f;
        // The direction is flattened to the ground plane; a vertical or zero input becomes
        // forward.
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        Quaternion yaw = Quaternion.LookRotation(dir);
        Vector3 right = Vector3.Cross(Vector3.up, dir);
        // For example, range 10 and width 3 keep both values; range 1 becomes 2.
        float reach = Mathf.Max(2f, sk.Range), width = Mathf.Max(1.2f, sk.Width);
        Vector3 feet = Ground(from);

        SkillSurgeFx cast;
        SkillFxTimer life;
        // The holder outlives the scheduled steps by 1.3 s plus a 1.2 s tail.
        GameObject root = Holder("Surto " + sk.Id, feet, SurgeTime + 1.3f, 1.2f, out life);
        cast = root.AddComponent<SkillSurgeFx>();
        Sound(icy ? "boom_frost" : "boom_fire", feet + dir * 2f, 0.7f);
        Fx.Flash(feet + Vector3.up, accent, 7f, 0.15f);

        Material iceMat = Mats.Transparent(new Color(main.r, main.g, main.b, 0.3f));
        // For example, reach 10 gives slabs = ceil(3.33) = 4, so tile = 2.5, and bases = max(2,
        // ceil(8.8/2.8)) = 4.
        int slabs = Mathf.CeilToInt(reach / 3f), bases = Mathf.Max(2, Mathf.CeilToInt((reach - 1.2f) / SurgeStep));
        float tile = reach / slabs;
        float fit = lk.Floor != null ? Fit(lk.Floor, width * 0.62f, SurgeTime, 3f) : 1f;
        for (int k = 0; k < bases; k++) {
            // The closure gets its own copy of the index; the for-loop variable k is one shared
            // variable, so every delegate would otherwise see its final value.
            int i = k;
            // Bases are evenly spaced between 1.2 m and reach at cell midpoints: reach 10, k=0
            // gives 1.2+8.8·0.125 = 2.3.
            float along = 1.2f + (reach - 1.2f) * (k + 0.5f) / bases;
            // Bases alternate left and right by 16% of the width.
            float side = (k % 2 == 0 ? -1f : 1f) * width * 0.16f;
            // Scheduled at SurgeTime·k/bases, so the bases appear outward from the caster within
            // SurgeTime.
            cast.At(SurgeTime * k / bases, delegate {
                Vector3 spot = Ground(feet + dir * along + right * side + Vector3.up * 0.5f);
                if (!Spawn(lk.Floor, spot, yaw, fit, 0f, true, root.transform)) Fx.Tint(Fx.Play(OldKey(sk), spot, Quaternion.identity, 1.5f, BoltMaxTime), main);
                // Only every third base plays a sound.
                if (i % 3 == 0) Sound(icy ? "boom_frost" : "boom_fire", spot, 0.35f);
            });
        }
        for (int i = 0; i < slabs; i++) {
            float along = tile * (i + 0.5f);
            // Each slab's time is proportional to its distance, so slabs appear in step with the
            // trail, which covers reach in SurgeTime.
            cast.At(SurgeTime * along / reach, delegate {
                Vector3 spot = Ground(feet + dir * along + Vector3.up * 0.5f);
                // The slab is always the FloorTrapIce prefab, whatever the look, and is sized to
                // half of max(width, tile).
                GameObject slab = Spawn("FloorTrapIce", spot + Vector3.up * 0.03f, yaw, Fit("FloorTrapIce", Mathf.Max(width, tile) * 0.5f, 0.2f, MaxBurst), SurgeTime + 1.3f, true, root.transform);
                if (slab) {
                    if (!icy) Fx.Tint(slab, main);     // no fogo o gelo do chão ganha a cor da chama
                    return;
                }
                // With no slab prefab, a thin cube stands in; its length is 1.02·tile so
                // neighbouring blocks overlap slightly.
                GameObject block = Mats.Prim(PrimitiveType.Cube, root.transform, Vector3.zero, new Vector3(width, 0.04f, tile * 1.02f), iceMat, false);
                block.name = "Gelo"; Bare(block); block.transform.position = spot + Vector3.up * 0.05f; block.transform.rotation = yaw;
            });
        }

        GameObject bolt = Spawn(lk.Trail, feet + Vector3.up * 0.1f, yaw, Fit(lk.Trail, width * 0.5f, 0.5f, 3f), 0f);
        // The trail runs from 0.8 m ahead of the feet to the ground at full reach in SurgeTime.
        if (bolt) SkillBoltFx.Launch(bolt, feet + dir * 0.8f + Vector3.up * 0.1f, Ground(feet + dir * reach + Vector3.up * 0.5f) + Vector3.up * 0.1f, SurgeTime);
    }

    // Armadilha e torreta não usam este caminho: saem sem nada.
    public static void Field(SkillDef sk, Vector3 center) {
        // Trap and turret skills return before the null check; the sk != null guards keep these
        // lines from throwing.
        if (sk != null && sk.Trap) return;
        if (sk != null && sk.Turret) return;
        if (sk == null) return;
        Look lk = LookOf(sk);
        bool icy = IsIce(sk);
        Color main = Main(icy), accent = Accent(icy);
        float radius = Mathf.Max(0.5f, sk.Radius);
        // For example, Dur 0 still gives 0.2 s of life.
        float life = Mathf.Max(PrepTipOther, sk.Dur);
        Vector3 feet = Ground(center);

        // Área de uma batida só: sem entrada gradual, com explosão no fim.
        bool blast = sk.Tick > 0f && Mathf.Abs(sk.Dur - sk.Tick) < 0.01f;
        GameObject root = Holder("Área " + sk.Id, feet, life, blast ? 0.1f : 1.2f, out SkillFxTimer timer);
        // For example, life 4 gives 0.3 and life 1 gives 0.15.
        timer.Lead = blast ? 0f : Mathf.Min(0.3f, life * 0.15f);

        // Burst runs only when Mult > 0. steel is true when it ran but its prefab was missing, so
        // the old effect has already played.
        bool steel = sk.Mult > 0f && !Burst(sk, lk.Impact, feet + Vector3.up * 0.3f, Fit(lk.Impact, radius * 0.45f, 1f, 3f), radius / 4.5f, 0.8f);
        Fx.Flash(feet + Vector3.up, accent, Mathf.Max(6f, radius * 2.5f), PrepTipOther);
        Fx.Ring(feet, accent, radius, 0.45f);
        GameObject zone = Spawn(lk.Zone, feet + Vector3.up * 0.05f, Quaternion.identity, Fit(lk.Zone, radius, 0.3f, 10f), 0f, true, root.transform);
        // The zone starts pre-simulated for 1 s and is stored as the timer's Cut object.
        if (zone) { Warm(zone, 1f); timer.Cut = zone; }
        // The telegraph marks the area when there is no zone prefab, and always for a blast.
        if (!zone || blast) Telegraph.Spawn(feet, radius, life, main);

        float fit = Fit(lk.Floor, radius * lk.Fill, 0.3f, 8f);
        FxLibrary.Entry asset = FxLib.Entry(lk.Floor);
        // For example, asset height 4 and fit 6 would reach 24 > 16, so fit becomes 4.
        if (asset != null && asset.High * fit > MaxHigh) fit = MaxHigh / asset.High;     // alto demais não cresce além do teto
        int columns = Mathf.Max(1, lk.Floors);
        float spin = Random.value * 360f;
        bool seeded = false;
        // Column 0 sits at the center; with more columns, the rest are spread evenly on a ring
        // starting at a random angle, e.g. 5 columns put 1–4 near spin+0°, 90°, 180° and 270°,
        // each jittered ±18°, at 50–62% of the radius.
        for (int i = 0; i < columns; i++) {
            Vector3 spot = feet;
            Quaternion turn = Quaternion.identity;
            if (columns > 1) {
                turn = Quaternion.Euler(0f, Random.value * 360f, 0f);
                if (i > 0) {
                    float angle = (spin + (i - 1) * 360f / (columns - 1) + Random.Range(-18f, 18f)) * Mathf.Deg2Rad,
                        reach = radius * Random.Range(0.5f, 0.62f);
                    // The ground probe starts 3 above the ring point, so raised floor within the
                    // area is found.
                    spot = Ground(feet + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach), 3f);
                }
            }
            GameObject column = Spawn(lk.Floor, spot + Vector3.up * 0.05f, turn, fit, 0f, true, root.transform);
            // Each column is pre-simulated for the look's Warm seconds; seeded records that at
            // least one spawned.
            if (column) { Warm(column, lk.Warm); seeded = true; }
        }
        // Sem coluna e sem explosão de asset, cai no efeito antigo.
        if (!seeded && !steel) Fx.Tint(Fx.Play(OldKey(sk), feet + Vector3.up * PrepTipOther, Quaternion.identity, Mathf.Min(3f, life + 1f), radius / 4.5f), main);
        // Only blasts get an end explosion, at the position the timer passes in; the burst is
        // raised by SurgeTime.
        if (blast) timer.OnEnd = p => {
            Burst(sk, lk.End, p + Vector3.up * SurgeTime, Fit(lk.End, radius, 1f, MaxBurst), radius / 4.5f, 1f);
            Spawn(lk.End2, p + Vector3.up * 0.1f, Quaternion.identity, Fit(lk.End2, radius, 0.5f, 8f), 4f);
            Fx.Flash(p + Vector3.up, accent, radius * 3f, PrepTail);
            Fx.Ring(p, accent, radius, 0.5f);
        };
    }

    // Uma bola de neve rola do mago até o destino e estoura no fim.
    public sealed class BallMark { public Vector3 Pos; public float Radius, Until; public SkillDef Skill; }
    /// <summary>
    /// Shared by Roll, which adds marks, and BallHit, which reads and prunes them.
    /// </summary>
    static readonly List<BallMark> balls = new List<BallMark>();

    public static void Roll(SkillDef sk, Vector3 from, Vector3 to) {
        if (sk == null) return;
        Look lk = LookOf(sk);
        bool icy = IsIce(sk);
        Color accent = Accent(icy);
        float radius = sk.Radius > 0f ? sk.Radius : 1.5f;
        Vector3 v = to - from; v.y = 0f;
        float dist = v.magnitude;
        Vector3 dir = dist > 0.01f ? v / dist : Vector3.forward;
        // For example, Range 12 and Speed 10 give 1.2 s; without a range, the flat distance is
        // used, and the result is clamped to 0.15–8 s.
        float travel = Mathf.Clamp((sk.Range > 0f ? sk.Range : dist) / (sk.Speed > 0f ? sk.Speed : 10f), 0.15f, 8f);

        // Casca da bola: malha de facetas triangulares, centro em 0. O pivô da bola gira no lugar dela.
        GameObject holder = new GameObject("Bola de Neve") { layer = 12 };
        holder.transform.position = from;
        // Backstop destruction 5 s after the roll should end.
        Object.Destroy(holder, travel + 5f);
        GameObject ball = new GameObject("Malha") { layer = 12 };
        ball.transform.SetParent(holder.transform, false);
        ball.transform.localRotation = Random.rotation;            // cada bola nasce de um lado diferente
        ball.AddComponent<MeshFilter>().sharedMesh = SnowMesh();
        ball.AddComponent<MeshRenderer>().sharedMaterial = Mats.Lit(SnowColor);

        // The trail starts radius·BoltMaxTime behind the ball (0.9 for radius 1.5) and rides with
        // the holder.
        GameObject shine = Spawn(lk.Trail, from - dir * (radius * BoltMaxTime) + Vector3.up * 0.1f, Quaternion.identity, Fit(lk.Trail, radius * 0.8f, 1f, 4f), 0f, true, holder.transform);

        // Expired marks are pruned before the new one is added, so the list does not grow across
        // casts.
        for (int i = balls.Count - 1; i >= 0; i--) if (balls[i].Until < Time.time) balls.RemoveAt(i);
        BallMark mark = new BallMark { Pos = from, Radius = radius, Until = float.MaxValue, Skill = sk };
        balls.Add(mark);

        // SkillSnowBall receives the spin target, whether a trail exists, and the mark; the
        // delegate runs at the end point c.
        holder.AddComponent<SkillSnowBall>().Init(ball.transform, (bool)shine, from, to, radius, travel, mark, delegate(Vector3 c) {
            Burst(sk, lk.End, c, Fit(lk.End, radius * 1.2f, 1f, MaxBurst), radius / 3f, 1f);
            Fx.Flash(c, accent, radius * 4f, PrepTail);
            Fx.Ring(Ground(c), accent, radius * 1.3f, 0.5f);
        });
    }

    // Fio entre a mão e a conjuração: o mago precisa saber que está canalizando.
    public static void Channel(SkillDef sk, Transform caster) {
        if (sk == null || !caster) return;
        bool icy = IsIce(sk);
        Color main = Main(icy);
        string key = icy ? "ChannelBlue" : "ChannelRed";
        float life = sk.Dur > 0f ? sk.Dur : 1f;
        FxLibrary.Entry asset = FxLib.Entry(key);
        // The height depends on the asset's Low: above -0.25 puts the effect 0.05 over the feet,
        // otherwise 1.1 up.
        Vector3 mouth = Vector3.up * (asset != null && asset.Low > -0.25f ? 0.05f : 1.1f);
        GameObject holder = Holder("Canalização " + sk.Id, caster.position + mouth, life, 0.8f, out SkillFxTimer timer);
        // The holder follows the caster at the same offset for its whole life.
        timer.Follow = caster; timer.Following = true; timer.Offset = mouth;
        // A spawned prefab is enough; only the fallback path adds the old effect and a light.
        if (Spawn(key, holder.transform.position, Quaternion.identity, 1f, 0f, true, holder.transform)) return;
        Fx.Tint(Fx.Play(OldKey(sk), holder.transform.position, Quaternion.identity, Mathf.Min(life, 2.5f), BoltMaxTime, holder.transform), main);
        Light flash = holder.AddComponent<Light>();
        flash.color = main; flash.range = 5f; flash.intensity = 2f;
    }

    // Prisão de gelo em cima de quem foi pego: acompanha o alvo pelo tempo pedido. Uma por alvo; a anterior some.
    public static void Frozen(Transform target, float seconds, float height) {
        if (!target) return;
        seconds = Mathf.Max(PrepTipOther, seconds);
        // A height of 0.1 or less means none was given, so a standing body of 1.8 is assumed.
        if (height <= 0.1f) height = 1.8f;
        // Runs first, so a snowball passing near the target bursts on it as it freezes.
        BallHit(target, height);
        int key = target.GetInstanceID();
        // The previous prison for this target is removed, so one never stacks on another.
        if (prisons.TryGetValue(key, out GameObject last) && last) Object.Destroy(last);
        // Clearing only forgets entries; each holder still destroys itself through Holder.
        if (prisons.Count > 48) prisons.Clear();
        GameObject holder = Holder("Congelado", target.position, seconds, PrepTail, out SkillFxTimer timer);
        timer.Follow = target; timer.Following = true;
        prisons[key] = holder;
        FxLibrary.Entry prF = FxLib.Entry("IcePrison");
        // For example, height 1.8 with no usable prefab height gives 1.944/1.96 ≈ 0.99, clamped to
        // 0.4–4.
        float scale = Mathf.Clamp(height * 1.08f / (prF != null && prF.High > 0.5f ? prF.High : PrisonHeight), 0.4f, 4f);
        GameObject prison = Spawn("IcePrison", target.position, Quaternion.identity, scale, 0f, true, holder.transform);
        if (prison) {
            // O gelo acompanha o tempo inteiro: a animação é acelerada ou freada para caber na duração.
            ParticleSystem grown = prison.GetComponent<ParticleSystem>();
            // Length of one pass of the root particle system: maximum start lifetime plus maximum
            // start delay.
            float shown = grown ? grown.main.startLifetime.constantMax + grown.main.startDelay.constantMax : 0f;
            if (shown > 0.3f) {
                // For example, shown 2 and 4 s gives 0.5 (slower); shown 2 and 1 s gives 2
                // (faster).
                float play = Mathf.Clamp(shown / seconds, 0.5f, 3f);
                foreach (ParticleSystem ps in prison.GetComponentsInChildren<ParticleSystem>(true)) { var m = ps.main; m.simulationSpeed *= play; }
            }
            return;
        }
        // A cube fallback is centered at half height so it encloses the target from the feet up.
        GameObject cage = Mats.Prim(PrimitiveType.Cube, holder.transform, Vector3.up * (height * 0.5f), new Vector3(height * 0.55f, height * 1.05f, height * 0.55f), Mats.Transparent(new Color(0.6f, 0.88f, 1f, 0.4f)), false);
        cage.name = "Gelo"; cage.transform.localRotation = Quaternion.Euler(0f, 45f, 0f); Bare(cage);                            // sem prefab: uma caixa de gelo no lugar
    }

    // Efeito de preparo na mão ou no corpo de quem conjura, enquanto a magia carrega.
    public static GameObject Prepare(SkillDef sk, Transform anchor, float seconds, bool firstPerson = false, Vector3 tip = default(Vector3)) {
        string key;
        // Null when any input is missing or the id has no charge effect.
        if (sk == null || sk.Id == null || !anchor || !prepares.TryGetValue(sk.Id, out key)) return null;
        bool channel = key.StartsWith("Channel", System.StringComparison.Ordinal);
        // A missing channel prefab falls back to the charge sphere of the same element, handled as
        // a hand effect.
        if (channel && !FxLib.Prefab(key)) { key = IsIce(sk) ? "ChargeSphereBlue" : "ChargeSphereRed"; channel = false; }
        if (!FxLib.Prefab(key)) return null;
        seconds = Mathf.Max(0.15f, seconds);
        // A channel is drawn on the body in third person; in first person it goes at the
        // body-sized point near the camera.
        bool onBody = channel && !firstPerson;
        bool ownBody = channel && firstPerson;
        FxLibrary.Entry entry = FxLib.Entry(key);
        float size = entry != null && entry.Radius > 0.05f ? entry.Radius : (channel ? 1.1f : 0.4f);
        // Scales the asset to a target size: for example, PrepTipOther 0.2 over a default size of
        // 0.4 gives 0.5; the body effect stays at 1.
        float scale = onBody ? 1f : Mathf.Clamp((ownBody ? PrepBodyOwn : firstPerson ? PrepTipOwn : PrepTipOther) / size, 0.05f, 1f);
        Vector3 offset = onBody ? Vector3.up * (entry != null && entry.Low > -0.25f ? 0.05f : 1.1f) : tip;
        GameObject holder = Holder("Preparo " + sk.Id, anchor.TransformPoint(offset), seconds, PrepTail, out SkillFxTimer timer);
        // Parented with its world position kept, so it moves with the hand or body.
        holder.transform.SetParent(anchor, true);
        // This earlier destroy at seconds+PrepTail comes before Holder's life+tail+2 backstop.
        Object.Destroy(holder, seconds + PrepTail);
        GameObject charge = Spawn(key, holder.transform.position, Quaternion.identity, scale, 0f, true, holder.transform);
        // The empty holder is removed when the prefab fails to spawn.
        if (!charge) { Object.Destroy(holder); return null; }
        ParticleSystem root = charge.GetComponent<ParticleSystem>();
        // Only a non-looping root with a real duration is retimed: duration 1.5 and 1 s give speed
        // 1.5, clamped to 0.6–2.5.
        bool timed = root && !root.main.loop && root.main.duration > 0.1f;
        float speed = timed ? Mathf.Clamp(root.main.duration / seconds, 0.6f, 2.5f) : 1f;
        if (timed || ownBody) {
            foreach (ParticleSystem ps in charge.GetComponentsInChildren<ParticleSystem>(true)) {
                var m = ps.main;
                if (timed) m.simulationSpeed *= speed;
                // Local space keeps the particles attached to the first-person anchor while it
                // moves.
                if (ownBody) m.simulationSpace = ParticleSystemSimulationSpace.Local;
            }
        }
        // The holder is returned so the caller can end the charge early.
        return holder;
    }

    // ------------------------- projétil simples -------------------------

    static void Shot(SkillDef sk, Look lk, Vector3 from, Vector3 end, bool hit, float radius) {
        Vector3 v = end - from; float dist = v.magnitude;
        Vector3 dir = dist > 0.05f ? v / dist : Vector3.forward;
        bool icy = IsIce(sk);
        Color main = Main(icy);
        Quaternion look = Quaternion.LookRotation(dir);

        if (!Spawn(lk.Muzzle, from, look, 1f, 2f, false)) Fx.Tint(Fx.Play("fx_magic_muzzle", from, look, 1f, BoltMaxTime), main);
        GameObject orb = Spawn(lk.Missile, from, look, lk.MissileScale, 0f, false);
        if (!orb) orb = Orb(from, main, 0.32f * lk.MissileScale);

        Fx.Flash(from, Accent(icy), 5f, 0.1f);
        // For example, 22 m takes 0.4 s; 50 m would take 0.91 s, capped at 0.6.
        SkillBoltFx.Launch(orb, from, end, Mathf.Clamp(dist / BoltSpeed, 0.03f, BoltMaxTime), p => Impact(sk, lk, p, hit, radius));
    }

    static void Impact(SkillDef sk, Look lk, Vector3 p, bool hit, float radius) {
        // A miss gives a small, quiet burst at scale 0.5 and returns early.
        if (!hit) { Burst(sk, lk.Impact, p, 0.5f, 0.35f, 0.3f); return; }
        Color accent = Accent(IsIce(sk));
        // With a radius, the burst is sized to cover it; without one, it uses scale 1 and 0.7 for
        // the old effect.
        Burst(sk, lk.Impact, p, radius > 0f ? Fit(lk.Impact, radius, 1f, MaxBurst) : 1f, radius > 0f ? radius / 4.5f : 0.7f, radius > 0f ? 1f : BoltMaxTime);
        Fx.Flash(p, accent, Mathf.Max(6f, radius * 3f), PrepTipOther);
        if (radius > 0f) Fx.Ring(Ground(p), accent, radius, 0.45f);
    }

    // Explosão do skill. Com nome, é o asset da FxLibrary; sem ele, a chama velha.
    // Devolve nulo quando o prefab do nome não existe, para o chamador escolher o substituto.
    internal static GameObject Burst(SkillDef sk, string name, Vector3 pos, float scale, float oldScale, float volume) {
        bool icy = IsIce(sk);
        // Spawned without rotation and destroyed after 4 s.
        GameObject blast = Spawn(name, pos, Quaternion.identity, scale, 4f);
        // When the prefab is missing, the old effect plays tinted by element, and null is returned
        // to the caller.
        if (!blast) Fx.Tint(Fx.Play(OldKey(sk), pos, Quaternion.identity, 3f, oldScale), Main(icy));
        // The generic boom plays only if the spawned prefab carries no sound of its own; a null
        // blast has none, so the old effect always gets the boom.
        if (volume > 0f && !HasSound(blast)) Sound(icy ? "boom_frost" : "boom_fire", pos, volume);
        return blast;
    }

    // Asset que já traz som nos filhos não repete o som da casa.
    internal static bool HasSound(GameObject go) {
        if (!go) return false;
        // Only FxSound components with prefabSound set count.
        foreach (FxSound loud in go.GetComponentsInChildren<FxSound>(true)) if (loud.prefabSound) return true;
        return false;
    }

    // Bolinha brilhante de projétil, sem ir ao loader. Atravessa tudo.
    internal static GameObject Orb(Vector3 pos, Color c, float size) {
        // A sphere with no parent; Bare disables its collider so it passes through everything.
        GameObject orb = Mats.Prim(PrimitiveType.Sphere, null, pos, Vector3.one * size, Mats.Glow(c, 3f), false);
        orb.name = "Projétil"; Bare(orb);
        Light lit = orb.AddComponent<Light>();
        lit.color = c; lit.range = 6f; lit.intensity = 2f;
        return orb;
    }

    // Bola de neve passou perto do alvo: estoura em cima dele. Alcance = raio da bola + folga do corpo.
    static void BallHit(Transform target, float height) {
        // Walks backward so expired marks can be removed during the loop.
        for (int i = balls.Count - 1; i >= 0; i--) {
            BallMark b = balls[i];
            if (b.Until < Time.time) { balls.RemoveAt(i); continue; }
            Vector3 d = target.position - b.Pos; d.y = 0f;
            float reach = b.Radius + BallSlack;
            // Distance is measured on the ground plane only: radius 1.5 reaches 4.5 m.
            if (d.sqrMagnitude > reach * reach) continue;
            Burst(b.Skill, LookOf(b.Skill).Impact, target.position + Vector3.up * (height * 0.5f), 1f, 0.7f, BoltMaxTime);
            // The first mark in range triggers one burst at the target's mid-height, then the
            // search stops.
            return;
        }
    }

    // Bola de neve facetada: icosaedro subdividido, cada vértice levemente amassado.
    static Mesh snowMesh;

    static Mesh SnowMesh() {
        // Built once and shared by every ball.
        if (snowMesh) return snowMesh;
        float p = (1f + Mathf.Sqrt(5f)) * 0.5f;
        // The twelve points (0, ±1, ±p) in cyclic order, with p = (1+√5)/2, are the corners of an
        // icosahedron; they are normalized to the unit sphere.
        Vector3[] c = {
            new Vector3(-1, p, 0), new Vector3(1, p, 0), new Vector3(-1, -p, 0), new Vector3(1, -p, 0),
            new Vector3(0, -1, p), new Vector3(0, 1, p), new Vector3(0, -1, -p), new Vector3(0, 1, -p),
            new Vector3(p, 0, -1), new Vector3(p, 0, 1), new Vector3(-p, 0, -1), new Vector3(-p, 0, 1)
        };
        for (int i = 0; i < c.Length; i++) c[i] = c[i].normalized;
        // 1.1 times one edge, so only neighbouring corners count as connected.
        float edge = (c[0] - c[1]).magnitude * 1.1f;
        List<Vector3> verts = new List<Vector3>(240), norms = new List<Vector3>(240);
        // Only triples whose three sides are all edges pass, giving the 20 faces. Each is split
        // into 4, for 80 facets, which matches the 240 vertices reserved.
        for (int i = 0; i < 12; i++) for (int j = i + 1; j < 12; j++) for (int k = j + 1; k < 12; k++) {
            if ((c[i] - c[j]).magnitude > edge || (c[j] - c[k]).magnitude > edge || (c[i] - c[k]).magnitude > edge) continue;
            Vector3 a = c[i], b = c[j], d = c[k];
            // Edge midpoints are pushed back onto the unit sphere, so the subdivision stays round.
            Vector3 ab = (a + b).normalized, bd = (b + d).normalized, da = (d + a).normalized;
            Facet(verts, norms, a, ab, da); Facet(verts, norms, b, bd, ab);
            Facet(verts, norms, d, da, bd); Facet(verts, norms, ab, bd, da);
        }
        // Every vertex has its own index, so facets do not share normals and render flat-shaded.
        int[] tris = new int[verts.Count];
        for (int i = 0; i < tris.Length; i++) tris[i] = i;
        snowMesh = new Mesh { name = "Bola de neve" };
        snowMesh.SetVertices(verts); snowMesh.SetNormals(norms); snowMesh.SetTriangles(tris, 0);
        snowMesh.RecalculateBounds();
        return snowMesh;
    }

    static void Facet(List<Vector3> verts, List<Vector3> norms, Vector3 a, Vector3 b, Vector3 c) {
        // Lump depends only on position, so a corner shared by several facets moves the same way
        // and the shell has no gaps.
        a *= Lump(a); b *= Lump(b); c *= Lump(c);
        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
        // If the normal points inward (negative dot with the sum of the corners), the winding and
        // normal are flipped so the facet faces out.
        if (Vector3.Dot(n, a + b + c) < 0f) { Vector3 t = b; b = c; c = t; n = -n; }
        verts.Add(a); verts.Add(b); verts.Add(c); norms.Add(n); norms.Add(n); norms.Add(n);
    }

    static float Lump(Vector3 p) {                              // amassado pseudoaleatório de até 6% por vértice
        float h = Mathf.Sin(p.x * 12.9898f + p.y * 78.233f + p.z * 37.719f) * 43758.547f;
        // The fractional part lies in [0, 1), so the factor falls between 0.94 and 1.
        return 1f - (h - Mathf.Floor(h)) * 0.06f;
    }

    // Pedaços de corpo que alguns prefabs trazem ficam desligados: não pertencem à magia.
    internal static void NoGibs(GameObject go) {
        if (!go) return;
        // Exact name match on any descendant, including inactive ones; matches are deactivated,
        // not destroyed.
        foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
            if (System.Array.IndexOf(gibs, tr.name) >= 0) tr.gameObject.SetActive(false);
    }

    // Verdadeiro quando o jogador está mais longe que o alcance; sem jogador, falso.
    public static bool FarFromPlayer(Vector3 p, float range) { PlayerController w = Game.I ? Game.I.Player : null; return w && (w.transform.position - p).sqrMagnitude > range * range; }

    /// <summary>
    /// Spawn turns prefab lights off beyond this distance, and FxTrack toggles them around it.
    /// </summary>
    public const float LightRange = 28f;    // além disso a luz embutida do prefab nasce desligada
    public const float CullRange = 75f;

    // track: efeito de vida longa, a luz embutida segue a distância do jogador (FxTrack).
    // flyHeadless: solto do jogador (clima), a luz não depende da distância dele.
    internal static GameObject Spawn(string name, Vector3 pos, Quaternion rot, float scale, float life = 0f, bool prefabRot = true, Transform parent = null, bool track = false, bool flyHeadless = false) {
        // Null when the prefab is missing; every caller relies on this to pick its fallback.
        GameObject prefab = FxLib.Prefab(name);
        if (!prefab) return null;
        // With prefabRot, the requested rotation is composed with the prefab's own authored
        // rotation.
        GameObject go = Object.Instantiate(prefab, pos, prefabRot ? rot * prefab.transform.rotation : rot);
        go.name = name;
        NoGibs(go);
        // A scale of exactly 1 skips all the rescaling work below.
        bool shrunk = !Mathf.Approximately(scale, 1f);
        if (shrunk) go.transform.localScale *= scale;
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12;
        // Colliders are disabled right away and then destroyed, and rigidbodies are frozen, so
        // effects never push or block anything.
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) { c.enabled = false; Object.Destroy(c); }
        foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) { rb.isKinematic = true; rb.detectCollisions = false; }
        foreach (AudioSource au in go.GetComponentsInChildren<AudioSource>(true)) au.spatialBlend = 1f;   // som em 3D, some com a distância
        if (shrunk) {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
                // Hierarchy mode lets the transform scale reach the particles.
                var m = ps.main; m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                m.gravityModifierMultiplier *= scale;           // a partícula menor cai na mesma proporção
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.range *= scale;
            foreach (TrailRenderer tr in go.GetComponentsInChildren<TrailRenderer>(true)) tr.widthMultiplier *= scale;
            foreach (LineRenderer lr in go.GetComponentsInChildren<LineRenderer>(true)) lr.widthMultiplier *= scale;
        }
        // Luz embutida do asset longe do jogador não vale o custo.
        if (!flyHeadless && FarFromPlayer(pos, LightRange)) foreach (Light lit in go.GetComponentsInChildren<Light>(true)) lit.enabled = false;
        if (track && !flyHeadless) go.AddComponent<FxTrack>();
        // Parented after setup, with world position, rotation and scale kept.
        if (parent) go.transform.SetParent(parent, true);
        // A life of 0 leaves destruction to the parent or the caller.
        if (life > 0f) Object.Destroy(go, life);
        return go;
    }

    // Escala que faz o asset cobrir o raio pedido, dentro dos limites.
    internal static float Fit(string name, float radius, float min, float max) {
        FxLibrary.Entry entry = FxLib.Entry(name);
        // For example, asset radius 2 and requested radius 5 give 2.5 before the clamp; with no
        // entry, the factor is 1, so a min above 1 still raises it.
        return Mathf.Clamp(entry != null && entry.Radius > 0.05f ? radius / entry.Radius : 1f, min, max);
    }

    // Começa o efeito já cheio, como se tivesse corrido o tempo todo: a cauda fica plantada, não rebrota da base.
    internal static void Warm(GameObject go, float seconds) {
        if (seconds <= 0f) return;
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
            // Inactive systems, such as gibs turned off by NoGibs, are skipped.
            if (!ps.gameObject.activeInHierarchy) continue;
            // Each system is simulated on its own (withChildren false), restarted and advanced by
            // the given seconds, then played from that state.
            ps.Simulate(seconds, false, true);
            ps.Play(false);
        }
    }

    // Cala os geradores sem cortar o que já subiu: o fogo para de nascer e termina de queimar. As luzes se apagam.
    internal static void StopEmitting(GameObject go, bool clearLocal) {
        if (!go) return;
        // With clearLocal, particles in local space vanish at once while world-space ones finish
        // their life; without it, all finish.
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            ps.Stop(false, clearLocal && ps.main.simulationSpace != ParticleSystemSimulationSpace.World
                ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
        foreach (Light lit in go.GetComponentsInChildren<Light>(true)) lit.enabled = false;
    }

    // Raiz que segura o efeito e some sozinha depois da vida e da cauda.
    internal static GameObject Holder(string name, Vector3 pos, float life, float tail, out SkillFxTimer timer) {
        GameObject root = new GameObject(name) { layer = 12 };
        root.transform.position = pos;
        timer = root.AddComponent<SkillFxTimer>();
        timer.Life = life; timer.Tail = tail;
        // The extra 2 s is a backstop after life and tail.
        Object.Destroy(root, life + tail + 2f);
        return root;
    }

    // Sem colisão e sem sombra: o objeto fica só para ser visto.
    internal static void Bare(GameObject go) {
        go.layer = 12;
        Collider col = go.GetComponent<Collider>();
        if (col) col.enabled = false;
        Renderer ren = go.GetComponent<Renderer>();
        // Shadows are turned off both ways as well.
        if (ren) { ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ren.receiveShadows = false; }
    }

    internal static void Sound(string key, Vector3 pos, float volume) {
        // Plays nothing unless both the sound and game singletons exist.
        if (Sfx.I && Game.I) Sfx.PlayAt(key, pos, volume);
    }

    internal static Vector3 Ground(Vector3 p, float above = 1.5f) {
        // The ray starts above the point and reaches 6.5 below it; with no ground, the point is
        // returned unchanged.
        if (Physics.Raycast(p + Vector3.up * above, Vector3.down, out RaycastHit hit, above + 6.5f, Game.GroundMask, QueryTriggerInteraction.Ignore)) return hit.point;
        return p;
    }

    internal static Vector3 Chest(Vector3 p) {
        // The ray reaches 4 m below p; only a point less than 0.6 above ground (or under it) is
        // lifted to 1.1 above the ground, so a point 2 m up stays as it is.
        if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, Game.GroundMask, QueryTriggerInteraction.Ignore) && p.y - hit.point.y < 0.6f) p.y = hit.point.y + 1.1f;
        return p;
    }
}

// Liga a luz embutida de um efeito de vida longa só com o jogador perto (SkillFields.LightRange).
sealed class FxTrack : MonoBehaviour {
    /// <summary>
    /// Time of the next check; lights are re-evaluated every 0.5 s, not every frame.
    /// </summary>
    float next;
    void Update() {
        if (Time.time < next) return;
        next = Time.time + 0.5f;
        bool near = !SkillFields.FarFromPlayer(transform.position, SkillFields.LightRange);
        foreach (Light lit in GetComponentsInChildren<Light>(true)) lit.enabled = near;
    }
}
}   // namespace Tides
