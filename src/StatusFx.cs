/*
 * Shows particle effects on entities for their status ids. A static table maps each look key to a
 * prefab, an anchor and tuning values, and a second table maps comma-separated state ids to lists
 * of those keys. Apply, ApplySelf and Debuff add a StatusFx to an entity (Bound) or to the local
 * player (BoundSelf) only when needed, then call Set or Freeze. Set turns the ids into wanted
 * looks and calls Sync, which spawns missing effects, fades unwanted ones and enables the
 * component only while something is wanted or live. Update culls by distance and re-measures the
 * body, and LateUpdate moves the head anchor after animation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
// Estados de combate sobre a entidade: efeitos que seguem o corpo e estados leves
// que flutuam acima da cabeca.
public sealed class StatusFx : MonoBehaviour
{
    /// <summary>
    /// Hysteresis pair: a hidden entity shows effects once it is within Range of the player, and a
    /// shown one hides only beyond RangeOff, so 40 to 44 m keeps the current state.
    /// </summary>
    public const float Range = 40f, RangeOff = 44f;

    /// <summary>
    /// One effect recipe. Size scales the spawn, Thick, Rate, Life and Drift multiply particle
    /// modules in Tune, and a value of 1 leaves that module untouched.
    /// </summary>
    private sealed class Look
    {
        /// <summary>
        /// Elf replaces Prefab in Make when faction equals 2.
        /// </summary>
        public string Key, Prefab, Elf;
        public string Slot;                 // ofsets do halo, iguais para os que partilham
        public At Anchor;
        public bool Own, TintAll;
        public float Size = 1f, Thick = 1f, Rate = 1f, Life = 1f, Drift = 1f;
        public float Up = 0.5f, Radius;     // corpo: 0..1 da altura | chao: m a forcar
        public float Warm;                  // s para simular antes de mostrar: loops enchem o efeito
        public string[] Mute;               // emissores que o prefab deita para o mundo e nao pertencem aqui
        public Color Tint;
    }

    /// <summary>
    /// Feet sits at the target with a small clearance, Body at Up times the measured top, Head on
    /// the shared head anchor, and Front sits ahead of the chest, rotated with the target.
    /// </summary>
    private enum At { Feet, Body, Head, Front }

    /// <summary>
    /// Roots is null when any active system loops; otherwise it holds the root systems that Update
    /// replays once they all finish.
    /// </summary>
    private sealed class Live
    {
        public Look Look;
        public GameObject Go;
        /// <summary>
        /// Only the root systems are kept, because IsRoot excludes nested systems that Play(true)
        /// already restarts through their parent.
        /// </summary>
        public ParticleSystem[] Roots;
    }

    /// <summary>
    /// These statics are shared by every instance. A prefab in missing is never spawned again; for
    /// the block look, OldBlock is used instead.
    /// </summary>
    private static readonly Dictionary<string, Look> looks = new Dictionary<string, Look>();
    private static readonly Dictionary<string, string[]> byState = new Dictionary<string, string[]>();
    private static readonly HashSet<string> missing = new HashSet<string>();
    /// <summary>
    /// A scratch list reused by Layout on each call, so it holds no state between calls.
    /// </summary>
    private static readonly List<string> slots = new List<string>();
    private const float CheckEvery = 0.4f;
    private const float HeadGap = 0.15f;    // espaco entre o topo da cabeca e o halo
    private const float HeadStep = 0.6f;    // de estado para estado, na cabeça de quem mede 1.8 m
    private const float OwnScale = 0.7f;    // o proprio efeito, compacto sobre o player
    private const float MountLift = 0.95f;
    private const float HumanRadius = 0.4f, HumanHeight = 1.8f;
    private const float HeadFollow = 12f;
    /// <summary>
    /// Ice is a key in byState with no Look. Set, ApplySelf and Debuff treat it as a freeze
    /// trigger, and every ice id lists it first.
    /// </summary>
    private const string Ice = "ice";
    private const string Block = "block";
    private static StatusFx mine;
    /// <summary>
    /// ApplySelf compares these by reference and reruns only when Net.I.Self or the player object
    /// is a different instance.
    /// </summary>
    private static SelfState lastSelf;
    private static PlayerController lastPlayer;

    private EntityView view;
    private Transform target;
    private Transform head;
    private Transform bone;
    private Transform[] joints;
    private GameObject measured;
    private bool own;
    private bool block;
    private bool headWide;
    private bool humanBone;
    private int faction;
    private int headCount;
    private int retries;
    private float nextCheck;

    /// <summary>
    /// Registers every look before mapping ids. Each key named in an S call must exist in looks or
    /// be Ice, since Set indexes looks[key] directly.
    /// </summary>
    static StatusFx()
    {
        L("blood", "BloodDebuff", At.Head);
        // Drip shares the "blood" slot, so Layout puts it at the same horizontal spot as blood
        // instead of giving it a column of its own.
        L("drip", "BloodDrip", At.Head, slot: "blood").Life = 0.7f;
        var stun = L("stun", "Stun2", At.Head);
        stun.Size = 2f;
        stun.Thick = 2.5f;
        L("curse", "CurseDebuff", At.Head).Drift = 0.3f;
        L("decay", "ZombifyDebuff", At.Head);
        L("miasma", "PoisonDebuff", At.Head);
        var fireTint = new Color(1f, 0.42f, 0.1f, 1f);
        var fire = L("fire", "ElementalAuraFire", At.Feet, true);
        fire.Size = 1.1f;
        fire.Thick = 1.5f;
        fire.Tint = fireTint;
        var fireMid = L("fireMid", "ElementalAuraFire", At.Body);
        fireMid.Size = 0.9f;
        fireMid.Thick = 1.4f;
        fireMid.Tint = fireTint;
        fireMid.Up = 0.45f;
        var fireTop = L("fireTop", "ElementalAuraFire", At.Body);
        fireTop.Size = 0.8f;
        fireTop.Thick = 1.4f;
        fireTop.Tint = fireTint;
        fireTop.Up = 0.8f;
        // A nonzero radius makes Make pass the prefab and radius times the scale factor to
        // SkillFields.Fit, instead of using the factor alone.
        var blaze = L("blaze", "DamageAuraFire", At.Feet, true, null, 0.95f);
        blaze.Thick = 1.5f;
        blaze.Tint = fireTint;
        var frost = L("frost", "ElementalAuraFrost", At.Feet, true);
        frost.Size = 1.1f;
        frost.Thick = 1.6f;
        frost.Rate = 1.2f;
        frost.Warm = 1.6f;
        L("vine", "EntangleVineSimple", At.Feet, true).Mute = new[] { "Smoke", "EndDebris" };
        var smoke = L("smoke", "FX_Smoke_White_Small_01", At.Feet);
        smoke.Size = 0.35f;
        smoke.Life = 0.5f;
        L("shieldY", "ShieldAuraYellow", At.Body, true).Tint = new Color(0.6f, 0.33f, 0f, 0.6f);
        L("shieldB", "ShieldAuraBlue", At.Body, true).Tint = new Color(0.03f, 0.2f, 0.7f, 0.6f);
        L("shieldG", "ShieldAuraGreen", At.Body, true).Tint = new Color(0.05f, 0.5f, 0.08f, 0.6f);
        L("regen", "RegenerateGreen", At.Body, true);
        L("holy", "DamageAuraHoly", At.Feet, true);
        L("rage", "DamageAuraFire", At.Feet, true);
        L("haste", "SparkleAuraYellow", At.Feet, true);
        L("glory", "SparkleAuraRed", At.Feet, false, "SparkleAuraGreen");
        L(Block, "ShieldDefenseRed", At.Front, false, "ShieldDefenseGreen");

        S("burn", "fire", "fireMid");
        S("burn_deep", "fire", "fireMid", "fireTop", "blaze");
        S("bleed", "blood");
        S("bleed_deep", "blood", "drip");
        // Each comma-separated id is registered separately, and all of them point to the same key
        // array.
        S("chill,chill_deep,frostsurge", "frost");
        S("frozen,frozen_deep,snowfreeze,frostbite_stun", Ice);
        S("rooted,entangle", "vine");
        S("stun,stun05,stun1", "stun");
        S("curse", "curse");
        S("decay", "decay");
        S("miasma", "miasma");
        S("smoke", "smoke");
        S("ironhide,bulwark", "shieldY");
        S("icearmor", "shieldB");
        S("barkskin", "shieldG");
        S("eagle", "holy");
        S("frenzy", "rage");
        S("haste", "haste");
        S("elixir,sap", "regen");
        S("war_victory", "glory");

        L("enrageFeet", "SwirlAuraRed", At.Feet, true).Size = 0.9f;
        var enrageBody = L("enrageBody", "DamageAuraFire", At.Body);
        enrageBody.Size = 0.7f;
        enrageBody.Tint = new Color(0.9f, 0.08f, 0.04f, 1f);
        S("enrage", "enrageFeet", "enrageBody");
        S("net", "vine");
        S("silence", "curse");
        S("mark", "decay");
        S("ar_bulwark", "shieldY");
        S("ar_purify", "shieldB");
        S("ar_frenzy", "rage");
        S("unstoppable", "enrageFeet");
        S("ironwill,fortress", "shieldY", "enrageFeet");
        S("guardian", "shieldG", "enrageFeet");
        S("deflect", "shieldB");
        S("parry", "holy");
        S("flameshield", "shieldY", "blaze");
        S("whirl", "haste");
        S("camo,smokeveil", "smoke");
        S("sticky", "fireTop");
        S("combust", "fire", "fireTop");
        S("duelmark", "decay");
        S("deathcurse", "curse", "decay");
        S("rend", "blood", "drip");
        S("stonegrip", "vine");
    }

    /// <summary>
    /// Slot falls back to the key. Registering a key again replaces the earlier Look, and the Look
    /// is returned so callers can tune fields after the call.
    /// </summary>
    private static Look L(string key, string prefab, At at, bool own = false, string elf = null,
        float radius = 0, string slot = null)
    {
        var k = new Look { Key = key, Prefab = prefab, Elf = elf, Anchor = at, Own = own,
            Radius = radius, Slot = slot ?? key };
        looks[key] = k;
        return k;
    }

    private static void S(string ids, params string[] keys)
    {
        foreach (var id in ids.Split(','))
        {
            byState[id] = keys;
        }
    }

    /// <summary>
    /// Both sides are wrapped in commas so that ids match whole. For "stun05,burn", the text
    /// ",stun05,burn," does not contain ",stun,". A null view or an empty list gives false.
    /// </summary>
    public static bool Has(EntityView v, string id)
    {
        return v && !string.IsNullOrEmpty(v.StatesB) &&
               ("," + v.StatesB + ",").Contains("," + id + ",");
    }

    /// <summary>
    /// No component is created when there is nothing to show. Passing an iceLeft of 0 makes Set
    /// take the freeze time from the buff table or the 1.5 s default.
    /// </summary>
    public static void Apply(EntityView v, string states, bool blocking)
    {
        if (!v)
        {
            return;
        }
        var fx = v.Status;
        if (!fx)
        {
            if (string.IsNullOrEmpty(states) && !blocking)
            {
                return;
            }
            fx = Bound(v);
        }
        fx.Set(states ?? "", blocking, 0);
    }

    /// <summary>
    /// Collects, in buff order, the ids of the local player's buffs that byState knows. The ice
    /// time is the largest Left among ice buffs. A dead player yields an empty list, which clears
    /// everything, and blocking is always false here.
    /// </summary>
    public static void ApplySelf()
    {
        var net = Net.I;
        var p = Game.I != null ? Game.I.Player : null;
        if (net == null || p == null)
        {
            return;
        }
        var s = net.Self;
        if (s == lastSelf && lastPlayer == p)
        {
            return;
        }
        lastSelf = s;
        lastPlayer = p;
        string want = "";
        float ice = 0;
        if (s != null && !s.Dead && s.Buffs != null)
        {
            foreach (var b in s.Buffs)
            {
                string[] keys;
                if (b == null || b.Id == null || !byState.TryGetValue(b.Id, out keys))
                {
                    continue;
                }
                want = want.Length == 0 ? b.Id : want + "," + b.Id;
                if (keys[0] == Ice)
                {
                    ice = Mathf.Max(ice, b.Left);
                }
            }
        }
        // The self component is created only once there is something to show; after that, an empty
        // list still goes through Set so the effects get removed.
        if (!mine)
        {
            if (want.Length == 0)
            {
                return;
            }
            mine = BoundSelf(p);
        }
        mine.Set(want, false, ice);
    }

    /// <summary>
    /// Reacts only to events whose S maps to the ice key. The time in e.B is divided by 1000 with a
    /// floor of 0.1, so 2500 becomes 2.5 s.
    /// </summary>
    public static void Debuff(Ev e)
    {
        string[] keys;
        if (e == null || e.S == null || !byState.TryGetValue(e.S, out keys) || keys[0] != Ice ||
            Net.I == null || Game.I == null)
        {
            return;
        }
        float seconds = Mathf.Max(0.1f, e.B / 1000f);
        if (e.A == Net.I.MyId)
        {
            var me = Game.I.Player;
            if (!me)
            {
                return;
            }
            if (!mine)
            {
                mine = BoundSelf(me);
            }
            // With fromEvent true, Freeze restarts the timer even while an earlier freeze is still
            // running.
            mine.Freeze(seconds, true);
            return;
        }
        var v = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
        // Views whose State is 4 are skipped, matching the check in Freeze.
        if (!v || v.State == 4)
        {
            return;
        }
        var fx = v.Status;
        if (!fx)
        {
            fx = Bound(v);
        }
        fx.Freeze(seconds, true);
    }

    /// <summary>
    /// The distance flag is set before the first Set, so an entity out of range gets no effects.
    /// The component starts disabled until Sync finds work.
    /// </summary>
    private static StatusFx Bound(EntityView v)
    {
        var fx = v.gameObject.AddComponent<StatusFx>();
        v.Status = fx;
        fx.view = v;
        fx.target = v.transform;
        fx.faction = v.Faction;
        fx.Measure();
        fx.near = !SkillFields.FarFromPlayer(fx.target.position, Range);
        fx.enabled = false;
        return fx;
    }

    /// <summary>
    /// Without a view, Measure returns at once, so the own component keeps the default 1.8 m height
    /// and 0.4 m radius. Update never culls it, so near stays true.
    /// </summary>
    private static StatusFx BoundSelf(PlayerController pl)
    {
        var fx = pl.gameObject.AddComponent<StatusFx>();
        fx.own = true;
        fx.target = pl.transform;
        fx.faction = Net.I != null && Net.I.Self != null ? Net.I.Self.Faction : 0;
        fx.enabled = false;
        return fx;
    }

    private bool near = true;
    private bool headSnap = true;
    private float height = 1.8f, radius = 0.4f;
    private float top = 1.8f, skull = 0.2f;
    private string list = "";
    private readonly List<Look> wanted = new List<Look>();
    private readonly List<Live> live = new List<Live>();

    private void Measure()
    {
        if (!view)
        {
            return;
        }
        // Height is refreshed on every call, but the rest is skipped while the same visual is
        // still in place.
        height = view.Height > 0.1f ? view.Height : HumanHeight;
        var vis = view.Visual;
        if (measured && vis == measured)
        {
            return;
        }
        measured = vis;
        bone = null;
        joints = null;
        humanBone = false;
        top = height;
        skull = Mathf.Clamp(height * 0.1f, 0.1f, 0.5f);
        headSnap = true;
        var capsule = view.GetComponent<CapsuleCollider>();
        // The capsule radius has a floor of 0.2 m, and falls back to the human 0.4 m when there is
        // no capsule.
        radius = capsule ? Mathf.Max(0.2f, capsule.radius) : HumanRadius;
        if (!vis || !target)
        {
            return;
        }
        float baseY = target.position.y;
        var anim = vis.GetComponentInChildren<Animator>();
        if (anim && anim.avatar && anim.avatar.isValid && anim.isHuman)
        {
            bone = anim.GetBoneTransform(HumanBodyBones.Head);
            humanBone = bone != null;
            // Osso ainda indisponivel: mede de novo nas proximas verificacoes, ate 5 vezes.
            if (!bone && retries++ < 5)
            {
                measured = null;
            }
        }
        if (!bone)
        {
            int longest = 0;
            // Maior hierarquia de ossos, por comprimento da lista.
            var skins = vis.GetComponentsInChildren<SkinnedMeshRenderer>();
            for (int i = 0; i < skins.Length; i++)
            {
                var sk = skins[i];
                // Layer 12 is the layer the head anchor gets in Head, and it is skipped here as in
                // the renderer scan below.
                if (sk.gameObject.layer == 12) continue;
                var bs = sk.bones;
                if (bs != null && bs.Length > longest)
                {
                    longest = bs.Length;
                    joints = bs;
                }
            }
            PickJoint();
        }
        // With a bone at 1.6 m on a 1.8 m body, skull = 0.208 and top = 1.808. Top is clamped to
        // between half and three times the height.
        if (bone)
        {
            float y = bone.position.y - baseY;
            skull = Mathf.Clamp(y * 0.13f, 0.12f, 0.6f);
            top = Mathf.Clamp(y + skull, height * 0.5f, height * 3f);
            return;
        }
        // The first skinned renderer discards any maximum taken from plain meshes, and later plain
        // meshes are ignored. Skinned bounds therefore win whenever they exist. A result outside
        // 0.5 to 3 heights leaves top at the height.
        bool have = false;
        float best = float.NegativeInfinity;
        var rs = vis.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < rs.Length; i++)
        {
            var r = rs[i];
            if (!r.enabled || r.gameObject.layer == 12 ||
                r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
            {
                continue;
            }
            bool sk = r is SkinnedMeshRenderer;
            if (have && !sk)
            {
                continue;
            }
            if (sk && !have)
            {
                have = true;
                best = float.NegativeInfinity;
            }
            best = Mathf.Max(best, r.bounds.max.y);
        }
        float bounds = best - baseY;
        if (bounds > height * 0.5f && bounds < height * 3f)
        {
            top = bounds;
        }
    }

    // O osso mais alto abaixo de tres alturas, acima do osso atual (ou de 30% da altura).
    private void PickJoint()
    {
        if (joints == null || !target)
        {
            return;
        }
        float baseY = target.position.y;
        float cap = height * 3f;
        // The bar starts 5% of height above the current bone, so repeated calls only ever move to
        // a joint that is clearly higher. With no bone on a 2 m body, the bar is 0.6 m.
        float lead = bone ? bone.position.y - baseY + height * 0.05f : height * 0.3f;
        Transform pick = null;
        for (int i = 0; i < joints.Length; i++)
        {
            var b = joints[i];
            if (!b)
            {
                continue;
            }
            float y = b.position.y - baseY;
            if (y > lead && y < cap)
            {
                lead = y;
                pick = b;
            }
        }
        if (pick)
        {
            bone = pick;
        }
    }

    private void Set(string states, bool blocking, float iceLeft)
    {
        // Identical input returns early, even when iceLeft differs, so a new ice time alone never
        // reaches Freeze.
        if (blocking == block && states == list)
        {
            return;
        }
        list = states;
        block = blocking;
        if (view)
        {
            faction = view.Faction;
        }
        wanted.Clear();
        bool ice = false;
        float icedur = 0;
        if (list.Length > 0)
        {
            foreach (var id in list.Split(','))
            {
                string[] keys;
                if (!byState.TryGetValue(id, out keys))
                {
                    continue;
                }
                foreach (string key in keys)
                {
                    if (key == Ice)
                    {
                        ice = true;
                        BuffDef bd;
                        if (GameData.Buffs.TryGetValue(id, out bd))
                        {
                            icedur = Mathf.Max(icedur, bd.Dur);
                        }
                        continue;
                    }
                    Look lk = looks[key];
                    // The player's own component shows only looks flagged Own.
                    if (own && !lk.Own)
                    {
                        continue;
                    }
                    if (!wanted.Contains(lk))
                    {
                        wanted.Add(lk);
                    }
                }
            }
        }
        // The block look is added for other entities only, and never for the local player.
        if (blocking && !own)
        {
            wanted.Add(looks[Block]);
        }
        // Freeze fires only on the change into an ice state, and only while near. The time comes
        // from iceLeft, then the longest BuffDef.Dur, then 1.5 s.
        if (ice && !iceWanted && near)
        {
            Freeze(iceLeft > 0f ? iceLeft : icedur > 0f ? icedur : 1.5f, false);
        }
        iceWanted = ice;
        Sync();
    }

    private bool iceWanted;
    private float iceUntil;
    private Vector3 headAt;

    private void Freeze(float seconds, bool fromEvent)
    {
        if (!target || (view && view.State == 4))
        {
            return;
        }
        // Calls not coming from an event are ignored while more than 0.1 s of the current freeze
        // remains.
        if (!fromEvent && Time.time < iceUntil - 0.1f)
        {
            return;
        }
        iceUntil = Time.time + seconds;
        SkillFields.Frozen(target, seconds, view ? view.Height : 1.9f);
    }

    private void Sync()
    {
        // Runs backwards so RemoveAt keeps earlier indices valid. Destroyed, unwanted or
        // out-of-range entries are faded before they are dropped.
        for (int i = live.Count - 1; i >= 0; i--)
        {
            if (!near || !live[i].Go || !wanted.Contains(live[i].Look))
            {
                Fade(live[i]);
                live.RemoveAt(i);
            }
        }
        if (near)
        {
            foreach (var lk in wanted)
            {
                bool have = false;
                foreach (var l in live)
                {
                    if (l.Look == lk)
                    {
                        have = true;
                        break;
                    }
                }
                if (have)
                {
                    continue;
                }
                var made = Make(lk);
                if (made != null)
                {
                    live.Add(made);
                }
            }
        }
        Layout();
        // While disabled, Update and LateUpdate do not run, so an entity with no effects costs
        // nothing per frame.
        enabled = wanted.Count > 0 || live.Count > 0;
    }

    private Live Make(Look lk)
    {
        if (!target)
        {
            return null;
        }
        string pick = faction == 2 && lk.Elf != null ? lk.Elf : lk.Prefab;
        if (missing.Contains(pick))
        {
            return lk.Key == Block ? OldBlock(lk) : null;
        }
        // Base scale is 0.7 for the player, HeadK for the head, 1.3 for the front, and otherwise
        // radius / 0.4 clamped to 0.85 to 3.5. A 0.6 m radius gives 1.5, and the result is then
        // multiplied by Size.
        float atTop = own ? OwnScale
            : lk.Anchor == At.Head ? HeadK
            : lk.Anchor == At.Front ? 1.3f
            : Mathf.Clamp(radius / HumanRadius, 0.85f, 3.5f);
        float size = (lk.Radius > 0
            ? SkillFields.Fit(pick, lk.Radius * atTop, 0.05f, 4f)
            : atTop) * lk.Size;
        var meshParent = target;
        Vector3 offset;
        var rot = Quaternion.identity;
        float clear = 0.05f;
        var fxDef = FxLib.Entry(pick);
        // A prefab whose Low lies between -0.6 and 0 is lifted just clear of the ground. With Low
        // -0.2 and size 1.1, clear is 0.25 m.
        if (fxDef != null && fxDef.Low < 0f && fxDef.Low > -0.6f)
        {
            clear = -fxDef.Low * size + 0.03f;
        }
        // The player's body looks are moved to the feet.
        var at = own && lk.Anchor == At.Body ? At.Feet : lk.Anchor;
        switch (at)
        {
            case At.Head:
                meshParent = Head();
                offset = Vector3.zero;
                break;
            case At.Body:
                offset = Vector3.up * (top * lk.Up);
                break;
            case At.Front:
                offset = new Vector3(0f, Mathf.Min(1.15f, height * 0.64f), 0.55f);
                rot = target.rotation;
                break;
            default:
                offset = Vector3.up * clear;
                break;
        }
        var go = SkillFields.Spawn(pick, meshParent.TransformPoint(offset), rot, size, 0f, true, meshParent);
        if (!go)
        {
            // A failed spawn marks the prefab as missing for every later instance.
            missing.Add(pick);
            return lk.Key == Block ? OldBlock(lk) : null;
        }
        var roots = new List<ParticleSystem>();
        bool loops = false, prewarm = false;
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var m = ps.main;
            // Setting stopAction to None stops the stop action from firing when Fade or the engine
            // stops the system.
            m.stopAction = ParticleSystemStopAction.None;
            bool root = IsRoot(ps.transform, go.transform);
            if (m.prewarm)
            {
                prewarm = true;
            }
            if (Muted(lk, ps.gameObject.name))
            {
                var em = ps.emission;
                em.enabled = false;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r)
                {
                    r.enabled = false;
                }
            }
            else
            {
                if (lk.Anchor == At.Head)
                {
                    // Head effects simulate in local space so their particles travel with the
                    // anchor as it follows the bone.
                    m.simulationSpace = ParticleSystemSimulationSpace.Local;
                    var trl = ps.trails;
                    if (trl.enabled)
                    {
                        trl.worldSpace = false;
                    }
                }
                Tune(ps, m, lk, root);
                if (m.loop && ps.gameObject.activeInHierarchy)
                {
                    loops = true;
                }
                if (root)
                {
                    roots.Add(ps);
                }
            }
        }
        // Warm fast-forwards the roots so a loop shows up already full. A prewarmed prefab is
        // cleared and replayed so it prewarms at its new spot.
        if (lk.Warm > 0)
        {
            foreach (var rt in roots)
            {
                rt.Simulate(lk.Warm, true, true);
                rt.Play(true);
            }
        }
        else if (prewarm)
        {
            foreach (var rt in roots)
            {
                rt.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                rt.Play(true);
            }
        }
        return new Live { Look = lk, Go = go, Roots = loops ? null : roots.ToArray() };
    }

    private static bool Muted(Look lk, string child)
    {
        if (lk.Mute == null)
        {
            return false;
        }
        foreach (var m in lk.Mute)
        {
            if (m == child)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Thick widens trails when the renderer draws trails, and otherwise scales the start size per
    /// axis or uniformly. The tint applies only to root systems unless TintAll is set.
    /// </summary>
    private static void Tune(ParticleSystem ps, ParticleSystem.MainModule m, Look lk, bool root)
    {
        if (!Mathf.Approximately(lk.Thick, 1f))
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            var trl = ps.trails;
            if (trl.enabled && r && r.renderMode == ParticleSystemRenderMode.Trail)
            {
                trl.widthOverTrailMultiplier *= lk.Thick;
            }
            else if (m.startSize3D)
            {
                m.startSizeXMultiplier *= lk.Thick;
                m.startSizeYMultiplier *= lk.Thick;
                m.startSizeZMultiplier *= lk.Thick;
            }
            else
            {
                m.startSizeMultiplier *= lk.Thick;
            }
        }
        if (!Mathf.Approximately(lk.Rate, 1f))
        {
            var em = ps.emission;
            em.rateOverTimeMultiplier *= lk.Rate;
        }
        if (!Mathf.Approximately(lk.Life, 1f))
        {
            m.startLifetimeMultiplier *= lk.Life;
        }
        if (!Mathf.Approximately(lk.Drift, 1f))
        {
            var vol = ps.velocityOverLifetime;
            if (vol.enabled)
            {
                vol.xMultiplier *= lk.Drift;
                vol.yMultiplier *= lk.Drift;
                vol.zMultiplier *= lk.Drift;
            }
        }
        if (lk.Tint.a > 0 && (lk.TintAll || root))
        {
            m.startColor = lk.Tint;
        }
    }

    /// <summary>
    /// A fallback shield: a translucent sphere squashed into a thin plate in front of the target,
    /// with no Roots, so Update never replays it.
    /// </summary>
    private Live OldBlock(Look lk)
    {
        var g = Mats.Prim(PrimitiveType.Sphere, target,
            new Vector3(0, 1.15f, 0.55f), new Vector3(1f, 1.3f, 0.12f),
            Mats.Transparent(new Color(0.55f, 0.82f, 1f, 0.32f)), false);
        g.name = "Bloqueio";
        SkillFields.Bare(g);
        return new Live { Look = lk, Go = g };
    }

    /// <summary>
    /// A system counts as a root when no ancestor up to and including top has a ParticleSystem,
    /// since Play(true) on that ancestor already covers it.
    /// </summary>
    private static bool IsRoot(Transform t, Transform top)
    {
        if (t == top)
        {
            return true;
        }
        for (var p = t.parent; p; p = p == top ? null : p.parent)
        {
            if (p.GetComponent<ParticleSystem>())
            {
                return false;
            }
        }
        return true;
    }

    private static void Fade(Live l)
    {
        if (!l.Go)
        {
            return;
        }
        SkillFields.StopEmitting(l.Go, false);
        // Esconde o que nao e particula; as particulas e os trails se esgotam sozinhos.
        foreach (var r in l.Go.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
            {
                continue;
            }
            r.enabled = false;
        }
        // The destroy delay gives fading particles time to die out: 0.25 s for the front, 0.7 s
        // for the head and 1.2 s for the rest.
        Destroy(l.Go, l.Look.Anchor == At.Front ? 0.25f : l.Look.Anchor == At.Head ? 0.7f : 1.2f);
    }

    private float HeadK
    {
        // A top of 3.6 m gives 2, and the value is clamped to 0.7 to 2.2. It scales head effects,
        // the gap above the head and the sideways spacing.
        get { return Mathf.Clamp(top / HumanHeight, 0.7f, 2.2f); }
    }

    /// <summary>
    /// The anchor is created once and reused by every head effect of this entity. Snapping makes
    /// the first LateUpdate jump straight to the bone.
    /// </summary>
    private Transform Head()
    {
        if (head)
        {
            return head;
        }
        var anchor = new GameObject("Estados (cabeça)");
        anchor.layer = 12;
        head = anchor.transform;
        head.SetParent(target, false);
        headSnap = true;
        PlaceHead();
        return head;
    }

    private void PlaceHead()
    {
        // Used only without a bone, when the anchor sits at a fixed height; with a bone,
        // LateUpdate places it. A mount adds 0.95 m.
        if (head && !bone)
        {
            head.localPosition = Vector3.up * (top + HeadGap * HeadK +
                ((view && view.MountGo) ? MountLift : 0f));
        }
    }

    /// <summary>
    /// Head effects sharing a slot stand together, and distinct slots are centred around x = 0.
    /// With 3 slots and a gap g, they sit at -g, 0 and +g.
    /// </summary>
    private void Layout()
    {
        if (!head)
        {
            headCount = 0;
            return;
        }
        int n = 0;
        slots.Clear();
        foreach (var l in live)
        {
            if (l.Look.Anchor == At.Head && l.Go)
            {
                n++;
                if (!slots.Contains(l.Look.Slot))
                {
                    slots.Add(l.Look.Slot);
                }
            }
        }
        if (n > 0 && headCount == 0)
        {
            headSnap = true;        // o primeiro estado não cruza a distância até a cabeça
        }
        headCount = n;
        float gap = HeadStep * HeadK;
        headWide = slots.Count > 1;
        foreach (var l in live)
        {
            if (l.Look.Anchor == At.Head && l.Go)
            {
                int at = slots.IndexOf(l.Look.Slot);
                l.Go.transform.localPosition = new Vector3((at - (slots.Count - 1) * 0.5f) * gap, 0, 0);
            }
        }
        if (!headWide)
        {
            head.localRotation = Quaternion.identity;
        }
    }

    private void Update()
    {
        if (Time.time < nextCheck)
        {
            return;
        }
        // The random 0 to 0.1 s added to each wait spreads the checks of many entities across
        // frames.
        nextCheck = Time.time + CheckEvery + UnityEngine.Random.value * 0.1f;
        if (!target)
        {
            return;
        }
        if (!own)
        {
            // RangeOff e a folga que impede o corte de piscar em quem anda na borda.
            bool near = !SkillFields.FarFromPlayer(target.position, this.near ? RangeOff : Range);
            if (near != this.near)
            {
                this.near = near;
                Sync();
                return;
            }
            if (!this.near)
            {
                return;
            }
            Measure();      // a criatura pode ter trocado de visual
            // Only non-human rigs are re-picked each check; a humanoid head bone stays fixed.
            if (headCount > 0 && !humanBone)
            {
                PickJoint();
            }
            PlaceHead();
        }
        // Effects that do not loop are replayed once all their roots finish. An effect destroyed
        // elsewhere makes Sync spawn it again.
        bool spent = false;
        foreach (var l in live)
        {
            if (!l.Go)
            {
                spent = true;
            }
            else if (l.Roots != null)
            {
                bool alive = false;
                foreach (var p in l.Roots)
                {
                    if (p && p.IsAlive(true))
                    {
                        alive = true;
                        break;
                    }
                }
                if (!alive)
                {
                    foreach (var p in l.Roots)
                    {
                        if (p)
                        {
                            p.Play(true);
                        }
                    }
                }
            }
        }
        if (spent)
        {
            Sync();
        }
    }

    // Depois do Animator: a cabeca segue o osso ja animado neste frame.
    private void LateUpdate()
    {
        // The anchor is only moved while it holds head effects.
        if (headCount == 0 || !head)
        {
            return;
        }
        if (bone && target)
        {
            var want = target.InverseTransformPoint(bone.position) +
                Vector3.up * (skull + HeadGap * HeadK);
            // Smooths toward the bone with the factor 1 - exp(-12 dt), which is about 0.18 per
            // frame at 60 fps, so the result does not depend on the frame rate.
            headAt = headSnap ? want : Vector3.Lerp(headAt, want, 1f - Mathf.Exp(-12f * Time.deltaTime));
            headSnap = false;
            head.localPosition = headAt;
        }
        if (!headWide)
        {
            return;
        }
        var p = Game.I ? Game.I.Player : null;
        var cam = p ? p.Cam : null;
        // Varios estados lado a lado ficam de frente para a camara.
        if (cam)
        {
            // Only the camera's yaw is copied, so the row of effects stays upright while it faces
            // the viewer.
            head.rotation = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
        }
    }
}
}
