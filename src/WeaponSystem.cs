/*
 * Runs the local player's first-person weapon. Each frame Update reads input and the one-shot
 * FireRequest, rebuilds the held model when the equipped weapon key or the Grip tuning changes,
 * and sends presses to basic attacks (gun raycasts, charged bow shots, staff orbs, bomb throws,
 * melee swings), timed skill casts and armor abilities. Every attack is reported with Net.I.Send
 * as an action tag, a target id and an aim point, while its effects play locally. Skill cooldowns
 * sit in ReadyAt/CdTotal by loadout slot and are stashed by skill id when the loadout changes.
 * Init must run before the first Update because it creates the camera-child holders that every
 * later step moves.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public sealed class WeaponSystem : MonoBehaviour
    {
        /// <summary>
        /// Fam and Item are set only by Rebuild from the equipped weapon. A null Fam means the
        /// weapon has no family, and Update then handles only potions and food.
        /// </summary>
        public WeaponFamily Fam;
        public ItemDef Item;
        /// <summary>
        /// Rounds left in the magazine. Only basic gun shots (slot "b") decrement it. It is
        /// refilled to Fam.Mag when a reload finishes, and by PassiveReload, by skills flagged
        /// Reload, and by Rebuild.
        /// </summary>
        public int Ammo;
        /// <summary>
        /// Blocking and Aiming are recomputed from input every Update. Reloading and Charging
        /// persist across frames until their timers or release conditions clear them.
        /// </summary>
        public bool Reloading, Aiming, Blocking, Charging;
        /// <summary>
        /// Kick is a recoil impulse that Animate decays toward zero. Charge01 is the bow draw
        /// fraction, which reaches 1 after 0.9 s of holding. BlockK eases toward 1 while blocking
        /// at 7 units per second and drives the non-sword block pose.
        /// </summary>
        public float Kick, Charge01, BlockK;
        /// <summary>
        /// PotionReadyAt is an absolute Time.time; UsePotion refuses until it passes and then sets
        /// it 20 s ahead.
        /// </summary>
        public float PotionReadyAt, DodgeReadyAt;
        /// <summary>
        /// The SelfState object whose ArmorCd values were last merged into ArmorReadyAt. A new
        /// state instance from the network triggers exactly one merge in Update.
        /// </summary>
        private SelfState armorSynced;
        /// <summary>
        /// The model's local long axis as found by Fx.Axes in Rebuild, snapped to straight up when
        /// it is mostly vertical.
        /// </summary>
        public Vector3 AxisL = Vector3.forward;
        public float AimFov = 55f;
        /// <summary>
        /// One-shot command consumed and cleared at the start of each Update with a family: "b" is
        /// a basic attack, "1" to "4" are skill slots and "a1" to "a3" are armor slots.
        /// </summary>
        public string FireRequest;
        public bool DebugBlock;
        private GameObject ohGo;
        /// <summary>
        /// Key of the offhand state last built by OffhandTick. The initial "~" never equals a real
        /// key, so the first tick always builds.
        /// </summary>
        private string ohBuilt = "~";
        /// <summary>
        /// Weapon key for which a missing shield already forced one rebuild, so a shield that fails
        /// to spawn does not trigger a rebuild every frame.
        /// </summary>
        private string ohShieldFix = "";
        /// <summary>
        /// Ground and around-the-caster preview objects for the skill being cast; created by
        /// PrepBegin and destroyed by PrepEnd.
        /// </summary>
        private GameObject castZone, castAround;
        /// <summary>
        /// loFam, loPick, loLv and loWid are the cache key of the current loadout. loLv starts at
        /// -1 so the first SyncLoadout never matches.
        /// </summary>
        private WeaponFamily loFam;
        private SkillDef[] loadout = new SkillDef[0];
        private string loPick = "";
        private int loLv = -1;
        private string loWid = "";
        /// <summary>
        /// Cooldown end times and full durations keyed by skill id. A skill that leaves the loadout
        /// keeps its cooldown here and gets it back when it returns.
        /// </summary>
        private readonly Dictionary<string, float> readyById = new Dictionary<string, float>();
        private readonly Dictionary<string, float> totalById = new Dictionary<string, float>();
        /// <summary>
        /// ReadyAt of a multi-charge skill captured by ChargeOpen before FireSkill overwrites it.
        /// -1 means there is nothing to restore.
        /// </summary>
        private float chargeBefore = -1f;
        /// <summary>
        /// Four skill slots. ReadyAt holds the absolute Time.time when a slot is usable; CdTotal
        /// holds the full cooldown used for progress display and charge spacing.
        /// </summary>
        public readonly float[] ReadyAt = new float[4];
        public readonly float[] CdTotal = new float[4];
        /// <summary>
        /// Three armor slots indexed as in ArmorSkillAt: 0 chest, 1 head, 2 boots.
        /// </summary>
        public readonly float[] ArmorReadyAt = new float[3];
        public readonly float[] ArmorCdTotal = new float[3];
        /// <summary>My bombs still in flight, by throw number, until they land. Caster 0 = me.</summary>
        public readonly Dictionary<int, BombMark> Bombs = new Dictionary<int, BombMark>();
        /// <summary>
        /// Pos falls back to the origin once the thrown body has been destroyed. Caster is never
        /// set here, so own bombs keep 0.
        /// </summary>
        public sealed class BombMark { public int Caster; public Transform Body; public Vector3 Pos => Body ? Body.position : Vector3.zero; }
        /// <summary>
        /// Incremented once per throw to give each entry in Bombs a unique key.
        /// </summary>
        private int bombSeq;
        /// <summary>
        /// "weaponId|E" key of the built model. Update rebuilds whenever the equipped key differs,
        /// and writing "~" forces a rebuild on the next frame.
        /// </summary>
        private string builtFor = "~";
        private PlayerController pc;
        private bool pendingAura;
        /// <summary>
        /// nextFire is the earliest time for the next basic attack; reloadUntil ends a reload;
        /// chargeStart marks when the bow draw began; swing runs from 1 down to 0 as the attack
        /// animation plays.
        /// </summary>
        private float nextFire, reloadUntil, chargeStart, swing;
        /// <summary>
        /// Last Grip.Version seen. A change clears builtFor so tuned offsets apply immediately.
        /// </summary>
        private int gripVer;
        /// <summary>
        /// Extra seconds waited after a cast's duration before the skill fires; also added to the
        /// lifetime of the cast's preview visuals.
        /// </summary>
        private const float CastSlack = 0.05f;

        private static readonly Color ArClothBlue = new Color(0.55f, 0.75f, 1f);
        private static readonly Color ArLeatherGreen = new Color(0.55f, 1f, 0.45f);
        private static readonly Color ArPlateGold = new Color(1f, 0.78f, 0.3f);
        public static readonly Color HealColor = new Color(0.62f, 1f, 0.45f);
        private static readonly Color FlaskColor = new Color(0.5f, 0.9f, 0.4f);
        /// <summary>
        /// Static cache from EntityView instance id to its head transform, shared by every
        /// WeaponSystem. Entries whose transform was destroyed are looked up again.
        /// </summary>
        private static readonly Dictionary<int, Transform> headBones = new Dictionary<int, Transform>();

        /// <summary>
        /// True when an offhand mirror model exists, or when a sword is held and its shield model
        /// was built.
        /// </summary>
        public bool OffhandShown => ohGo || (Fam != null && Fam.Arch == "sword" && shield);
        /// <summary>
        /// Keeps the offhand in step with the equipped offhand item. A shield with a sword uses the
        /// shield Rebuild spawns. Any other offhand item is drawn as a separate small model on
        /// offHolder. The build is keyed on weapon key plus item id and E so it happens only on
        /// change.
        /// </summary>
        private void OffhandTick(SelfState self)
        {
            ItemStack st = self.Offhand;
            // Only one-handed families show an offhand item, and only items whose Kind is
            // "offhand" count.
            ItemDef it = st != null && !st.Empty && Fam != null && Fam.Hands == 1
                ? GameData.Item(st.Id) : null;
            if (it != null && it.Kind != "offhand") it = null;
            // A shield item counts as a shield here only while a sword is held; with other
            // families it falls through to the mirror path.
            bool sh = it != null && Fam.Arch == "sword" && GameData.IsShield(it);
            // A sword whose shield was built but whose offhand is no longer a shield loses the
            // shield model at once.
            if (Fam != null && Fam.Arch == "sword" && shield && !sh)
            { Destroy(shield); shield = null; }
            // With a shield equipped but no shield model built, builtFor is cleared so the next
            // Update runs Rebuild and spawns it. ohShieldFix records the weapon key so this
            // happens once per key even if the spawn keeps failing.
            if (!sh) ohShieldFix = "";
            else if (!shield && ohShieldFix != builtFor)
            { ohShieldFix = builtFor; builtFor = "~"; return; }
            // A mirror model is needed for any offhand item that is not being shown as the sword's
            // shield.
            bool mirror = it != null && !sh;
            // Example: weapon key "w|0" with offhand item "o" at E 2 gives "w|0|o|2"; with no item
            // it is "w|0|".
            string key = builtFor + "|" + (it != null ? it.Id + "|" + st.E : "");
            // Nothing to do when the key is unchanged and, if a mirror is wanted, it still exists;
            // a destroyed mirror causes a respawn.
            if (key == ohBuilt && (!mirror || ohGo)) return;
            ohBuilt = key;
            if (ohGo) Object.Destroy(ohGo);
            ohGo = null;
            if (!mirror) return;
            // The spawned mirror is scaled to 55% of its family's usual size.
            ohGo = OffhandLook.Spawn(it, offHolder, OffhandLook.SizeOf(it.Family) * 0.55f, 2);
            if (!ohGo) return;
            foreach (var r in ohGo.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // offModel is what Update checks to decide whether offHolder is active.
            offModel = ohGo;
            // Positive E values add an aura to the mirror, as with the main weapon.
            if (st.E > 0) ItemAura.Apply(ohGo, st.E, Color.white, true);
        }
        private GameObject shield, offModel;
        private SkillDef chanSk;
        private float chanStart, chanUntil;
        private AimShape chanShape;
        public bool Channeling => chanSk != null;
        public SkillDef ChannelSkill => chanSk;
        /// <summary>
        /// Falls from 1 to 0 across the channel; 0 when not channeling or when the channel has no
        /// length.
        /// </summary>
        public float Channel01 => chanSk != null && chanUntil > chanStart
            ? Mathf.Clamp01((chanUntil - Time.time) / (chanUntil - chanStart)) : 0f;
        public float ChannelLeft => chanSk != null ? Mathf.Max(0f, chanUntil - Time.time) : 0f;
        private float swingDir = 1f;
        private float pendingMeleeAt = -1f;
        public float DebugCharge = -1f;
        private int castSlot = -1;
        private SkillDef castSk;
        private float castStart, castDur, castFxNext;
        private GameObject castGlow, castPrep;
        private bool castGlowLib;
        private Light castLight;
        private Telegraph castRing;
        private AimShape castShape;
        public bool Casting => castSlot >= 0;
        public SkillDef CastSkill => castSk;
        /// <summary>
        /// Rises from 0 to 1 over castDur. Firing waits a further CastSlack after it reaches 1.
        /// </summary>
        public float Cast01 => castSlot >= 0 && castDur > 0f
            ? Mathf.Clamp01((Time.time - castStart) / castDur) : 0f;
        public float CastLeft => castSlot >= 0 ? Mathf.Max(0f, castStart + castDur - Time.time) : 0f;
        /// <summary>
        /// Skill slots that FireRequest asks for while a cast or channel runs, capped at 4. Update
        /// drains one per frame once free, and cancels or a lost ability to act clear it.
        /// </summary>
        private readonly Queue<int> botQueue = new Queue<int>();
        /// <summary>
        /// One bow sub-mesh made deformable: Root holds its rest vertices in bow-root space and Out
        /// is the scratch array, in the part's own space, that BendBow writes back.
        /// </summary>
        private sealed class BowPart
        {
            public Mesh Mesh;
            public Transform Tf;
            public Vector3[] Root, Out;
        }

        private readonly List<BowPart> bowParts = new List<BowPart>();
        /// <summary>
        /// Draw amount last applied by BendBow. -1 forces the first bend.
        /// </summary>
        private float bowBent = -1f;

        private Transform holder, shieldHolder, offHolder;
        /// <summary>
        /// hasString is true only when SetupBow found both string end vertices. bowAxis is the
        /// vertex component along the bow's length, and bowMid and bowHalf are the centre and
        /// half-length on that axis.
        /// </summary>
        private bool hasString;
        private int bowAxis;
        private float bowMid, bowHalf;
        /// <summary>
        /// Direction, in bow-root space, in which bending pulls the limbs; computed from grip to
        /// string midpoint in SetupBow.
        /// </summary>
        private Vector3 bowPullDir;
        private Vector3 stringTopNow, stringBottomNow;
        /// <summary>
        /// World position of the nock, published for other code. BowNockOn is true only while the
        /// bow is being drawn.
        /// </summary>
        public static Vector3 BowNock;
        public static bool BowNockOn;
        private GameObject model;
        private LineRenderer bowString;
        private Transform nockedArrow;
        private Vector3 stringTop, stringBottom, bowFront;

        /// <summary>
        /// offBase, basePos and baseRot are the rest poses in camera space that Animate adds motion
        /// to.
        /// </summary>
        private Vector3 offBase;
        private Quaternion baseRot;
        private Vector3 basePos;
        /// <summary>
        /// Holder-space points: muzzleLocal is where shots leave, and castLocal is where cast glows
        /// and blade trails sit.
        /// </summary>
        private Vector3 muzzleLocal, castLocal;

        /// <summary>
        /// moveK is the smoothed walk intensity, runCarry the 0..1 blend into the running carry
        /// pose, landK the landing dip, and airVy the most negative vertical speed seen while
        /// airborne.
        /// </summary>
        private float moveK, runCarry, landK, airVy;
        private float lastYaw, lastPitch;
        private bool lookInit;
        private Vector2 lookLag;
        /// <summary>
        /// Last time an action pose was active. The starting value of -9 lets the run carry pose
        /// begin without waiting.
        /// </summary>
        private float actT = -9f;
        private bool wasGround = true;

        public Transform Holder => holder;
        public Transform ShieldHolder => shieldHolder;
        public GameObject Model => model;
        public Transform OffHandModel => offModel ? offModel.transform : null;
        public Transform OffHandHolder => offHolder;
        public Vector3 MuzzlePoint => Muzzle;
        public float MoveK => moveK;
        public float RunCarry01 => runCarry;
        /// <summary>
        /// Point where skill effects start. It is the real muzzle when not reloading and within 22
        /// degrees of the camera's forward; otherwise it is a fixed spot 0.85 ahead of the camera,
        /// slightly below and to the right.
        /// </summary>
        private Vector3 FxMuzzle
        {
            get
            {
                Transform cam = pc.Cam.transform;
                Vector3 m = Muzzle;
                if (!Reloading && Vector3.Angle(m - cam.position, cam.forward) <= 22f)
                    return m;
                return cam.position + cam.forward * 0.85f - cam.up * 0.12f + cam.right * 0.1f;
            }
        }
        /// <summary>
        /// Ground layers plus bit 2048 (layer 11), the same bit used alone below to find entity
        /// colliders.
        /// </summary>
        private int Mask => Game.GroundMask | 2048;
        /// <summary>
        /// Without a model, the muzzle is 0.6 units in front of the camera.
        /// </summary>
        private Vector3 Muzzle => model
            ? holder.TransformPoint(muzzleLocal)
            : pc.Cam.transform.position + pc.Cam.transform.forward * 0.6f;

        /// <summary>
        /// Creates the main, shield and offhand holders as camera children. Must be called before
        /// Update, which uses pc and all three holders.
        /// </summary>
        public void Init(PlayerController p)
        {
            pc = p;
            holder = new GameObject("Arma").transform;
            holder.SetParent(pc.Cam.transform, false);
            shieldHolder = new GameObject("Escudo").transform;
            shieldHolder.SetParent(pc.Cam.transform, false);
            offHolder = new GameObject("Arma secundária").transform;
            offHolder.SetParent(pc.Cam.transform, false);
        }

        /// <summary>
        /// Maps index 0, 1 and 2 to the chest, head and boots stacks and returns that piece's armor
        /// skill. It returns null for an empty slot or a non-armor item, while st is still set.
        /// </summary>
        public static SkillDef ArmorSkillAt(SelfState self, int i, out ItemStack st)
        {
            st = i == 0 ? self.Chest : i == 1 ? self.Head : self.Boots;
            ItemDef it = st != null && !st.Empty ? GameData.Item(st.Id) : null;
            return it != null && it.Kind == "armor" ? GameData.ArmorSkill(it.Family, it.Slot) : null;
        }

        /// <summary>
        /// Checks run in order: missing piece (message), broken piece with D at or below 0
        /// (message), cooldown (silent), silence (message). The cooldown is then set locally before
        /// the "armor" message is sent, and blink and dash also move the player here.
        /// </summary>
        public void TryArmor(int i)
        {
            SelfState self = Net.I.Self;
            float now = Time.time;
            // A null self, or an index outside 0 to 2, is ignored.
            if (self == null || i < 0 || i > 2) return;
            SkillDef sk = ArmorSkillAt(self, i, out ItemStack st);
            if (sk == null)
            {
                Game.I.Hud.Message("Sem peça de armadura " + (i == 0 ? "no peito" : i == 1 ? "na cabeça" : "nos pés") + ".");
                return;
            }
            if (st.D <= 0)
            {
                Game.I.Hud.Message("Peça quebrada: repare na Forja para usar " + sk.Name + ".");
                return;
            }
            if (now < ArmorReadyAt[i]) return;
            if (self.Silenced)
            {
                Game.I.Hud.Message("Silenciado: sem habilidades por um instante.");
                return;
            }
            Ray ray = AimRay();
            Vector3 feet = pc.transform.position;
            Vector3 flat = pc.Cam.transform.forward;
            flat.y = 0f;
            // Looking straight up or down leaves almost no horizontal forward, so the body's
            // forward is used instead.
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : pc.transform.forward;
            bool moves = sk.Kind == "blink" || sk.Kind == "dash";
            // Ground skills aim at the crosshair point clamped to range; moving skills aim a full
            // range ahead; all others aim one unit ahead.
            Vector3 target = sk.Kind == "ground" ? AimPoint(ray, feet, sk.Range)
                : moves ? feet + flat * sk.Range : feet + flat;
            // Example: Cd 10, CdMul 0.9 and a mobility-tagged skill with MobCdMul 0.8 give 10 ×
            // 0.9 × 0.8 = 7.2 s.
            float cd = sk.Cd * self.CdMul * (sk.Tag("mobilidade") ? self.MobCdMul : 1f);
            ArmorReadyAt[i] = now + cd;
            ArmorCdTotal[i] = cd;
            Net.I.Send("armor", null, i, 0, null, null, target);
            // Only blink and dash move the player locally; other armor skills are handled entirely
            // by the server and ArmorFx.
            if (!moves) return;
            float dist = sk.Range;
            if (sk.Kind == "dash")
            {
                // A dash stops 1.2 units short of any non-passive attackable entity in its path.
                // Because dist shrinks as matches are found, later entities must be closer to
                // shorten it again. Example: range 8 with a target 5 ahead gives a dash of 3.8.
                foreach (EntityView ev in Game.I.Entities.Views.Values)
                {
                    if (!ev || !ev.Attackable || (ev.Mob != null && ev.Mob.Passive)) continue;
                    Vector3 to = ev.transform.position - feet;
                    to.y = 0f;
                    float ahead = Vector3.Dot(to, flat);
                    // With flat a unit vector, the 2D cross product is the sideways distance from
                    // the dash line, which must be within sk.Width.
                    if (ahead > 0f && ahead < dist + 1f && Mathf.Abs(to.x * flat.z - to.z * flat.x) <= sk.Width)
                        dist = Mathf.Max(0f, ahead - 1.2f);
                }
            }
            Vector3 dest = feet + flat * dist;
            // A 0.35-radius sphere at chest height stops the move 0.5 units before any
            // ground-layer obstacle.
            if (Physics.SphereCast(feet + Vector3.up * 0.9f, 0.35f, flat, out RaycastHit hit, dist, Game.GroundMask, QueryTriggerInteraction.Ignore))
                dest = feet + flat * Mathf.Max(0f, hit.distance - 0.5f);
            // The destination height is sampled from 3 units above the starting feet, so steps up
            // are found.
            dest.y = ZoneRuntime.GroundY(dest.x, dest.z, feet.y + 3f);
            bool blink = sk.Kind == "blink";
            // Blink uses a shorter travel time and arc than dash.
            pc.Leap(dest, blink ? 0.12f : 0.3f, blink ? 0.2f : 0.35f, null);
        }

        /// <summary>
        /// Plays the effects of a remote or local armor-skill event. It returns false for any event
        /// whose S lacks the "ar_" prefix so the caller can handle it elsewhere, and returns true
        /// otherwise, including for unknown "ar_" names.
        /// </summary>
        public static bool ArmorFx(Ev e)
        {
            if (e.S == null || !e.S.StartsWith("ar_")) return false;
            EntityView ev = Game.I.Entities.Get(e.A);
            bool mine = e.A == Net.I.MyId;
            // The local player's own transform is used for its events; others use their entity
            // view, or the event coordinates when the view is missing.
            Vector3 at = mine && Game.I.Player ? Game.I.Player.transform.position
                : ev ? ev.transform.position : new Vector3(e.X, e.Y, e.Z);
            // The event's x/z placed on the ground, sampled from 3 units above the caster.
            Vector3 ground = new Vector3(e.X, ZoneRuntime.GroundY(e.X, e.Z, at.y + 3f), e.Z);
            switch (e.S)
            {
                case "ar_purify":
                    SpawnFx("HolyNova", at, 0.6f, 2f, "fx_magic_hit");
                    Fx.Ring(at, ArClothBlue, 2.5f, 0.5f);
                    Sfx.PlayAt("magic", at, 0.7f, null);
                    break;
                case "ar_frenzy":
                    SpawnFx("FX_Wind_Soft_01", at, 0.7f, 1.5f, "fx_dust");
                    Fx.Flash(at + Vector3.up, new Color(1f, 0.3f, 0.2f), 6f, 0.25f);
                    Sfx.PlayAt("swing", at, 0.8f, null);
                    break;
                case "ar_bulwark":
                    SpawnFx("GroundSlamYellow", at, 0.7f, 2f, "fx_dust");
                    Fx.Ring(at, ArPlateGold, 8f, 0.6f);
                    Sfx.PlayAt("boom", at, 0.7f, null);
                    break;
                case "ar_silence":
                    SpawnFx("GroundSlamBlue", ground, 0.6f, 2f, "fx_magic_hit");
                    Fx.Ring(ground, new Color(0.7f, 0.35f, 1f), 4f, 0.6f);
                    Sfx.PlayAt("magic", ground, 0.8f, null);
                    break;
                case "ar_mark":
                    SpawnFx("ChainTargetCircle", ground + Vector3.up * 0.05f, 0.9f, 2f, "fx_magic_hit");
                    Fx.Ring(ground, new Color(1f, 0.25f, 0.2f), 5f, 0.6f);
                    Sfx.PlayAt("bow", ground, 0.6f, null);
                    break;
                case "ar_warcry":
                    SpawnFx("FX_Wind_01", at, 0.9f, 2f, "fx_dust");
                    Fx.Ring(at, new Color(1f, 0.5f, 0.1f), 7f, 0.6f);
                    Sfx.PlayAt("boom", at, 0.8f, null);
                    if (ev) Game.I.Hud.FloatNumber(ev.Top, "Grito de Guerra", new Color(1f, 0.5f, 0.1f), 1f);
                    break;
                case "ar_blink":
                    SpawnFx("FX_Smoke_Black_Small_01", at, 0.5f, 1.5f, "fx_dust");
                    SpawnFx("MiniExploHoly", ground, 0.5f, 1.5f, "fx_magic_hit");
                    Fx.Flash(ground + Vector3.up, ArClothBlue, 6f, 0.2f);
                    Sfx.PlayAt("magic", ground, 0.6f, null);
                    break;
                case "ar_sprint":
                    SpawnFx("FX_Dust_Small_01", at, 0.9f, 1.5f, "fx_dust");
                    Fx.Ring(at, ArLeatherGreen, 1.5f, 0.4f);
                    break;
                case "ar_charge":
                    SpawnFx("FX_Dust_Small_01", at, 1f, 1.5f, "fx_dust");
                    SpawnFx("GroundSlamRed", ground, 0.5f, 2f, "fx_dust");
                    Sfx.PlayAt("hit", ground, 1f, null);
                    break;
            }
            // Remote casters play their attack animation; the local player's view is skipped.
            if (ev && !mine) ev.Anim?.Play("attack", 1.1f);
            return true;
        }

        /// <summary>
        /// Tries the named library effect first and falls back to a stock Fx effect raised 0.5
        /// units. The fallback swaps scale and life into Fx.Play's argument order.
        /// </summary>
        internal static void SpawnFx(string name, Vector3 p, float scale, float life, string fallback = "fx_magic_hit")
        {
            if (!SkillFields.Spawn(name, p, Quaternion.identity, scale, life, true, null))
                Fx.Play(fallback, p + Vector3.up * 0.5f, Quaternion.identity, life, scale, null);
        }

        /// <summary>
        /// Replaces any previous preview, with a lifetime that covers the unscaled cast plus slack.
        /// </summary>
        private void PrepBegin(SkillDef sk, Vector3 at)
        {
            PrepEnd();
            float life = sk.Cast + CastSlack;
            castZone = WeaponFx.PrepareZone(sk, at, life, true);
            castAround = WeaponFx.PrepareAround(sk, pc.transform, life);
        }

        /// <summary>
        /// Only the ground zone follows the aim point, re-snapped to ground each frame; the
        /// around-caster preview stays on the player.
        /// </summary>
        private void PrepMove(Vector3 at)
        {
            if (castZone) castZone.transform.position = SkillFields.Ground(at, 1.5f) + Vector3.up * 0.05f;
        }

        private void PrepEnd()
        {
            if (castZone) Destroy(castZone);
            if (castAround) Destroy(castAround);
            castZone = castAround = null;
        }

        /// <summary>
        /// WeaponFx supplies family-specific skill effects. The generic SkillFx runs only when it
        /// returns false.
        /// </summary>
        private void CastFx(SkillDef sk, Vector3 feet, Vector3 flat, Vector3 point, Vector3 aim)
        {
            Vector3 m = FxMuzzle;
            if (!WeaponFx.Skill(sk, pc.transform, true, feet, flat, point, m, aim))
                SkillFx(sk, feet, flat, point, m, aim);
        }

        /// <summary>
        /// Same fallback pattern for skill impacts: WeaponFx first, then SkillImpact.
        /// </summary>
        private void ImpactFx(SkillDef sk, Vector3 from, Vector3 point)
        {
            if (!WeaponFx.Impact(sk, pc.transform, true, from, point))
                SkillImpact(sk, point);
        }

        /// <summary>
        /// Adds a trail to the blade for the given seconds. The host is parented to the holder so
        /// the trail follows the swing, and it is destroyed when the trail effect fails to spawn.
        /// Example: a castLocal length of 0.3 gives scale 0.6, clamped to the 0.5 to 1.2 range.
        /// </summary>
        private void BladeTrail(float seconds)
        {
            string trail = Fam != null ? WeaponFx.BladeTrailOf(Fam.Id) : null;
            if (trail == null || !holder || castLocal.sqrMagnitude < 0.0001f) return;
            Vector3 at = holder.TransformPoint(castLocal * 0.6f);
            Vector3 dir = holder.TransformDirection(castLocal.normalized);
            GameObject host = SkillFields.Holder("Rastro da lâmina", at, seconds, 0.5f, out SkillFxTimer _);
            host.transform.SetParent(holder, true);
            GameObject fx = SkillFields.Spawn(trail, at, Quaternion.LookRotation(dir),
                Mathf.Clamp(castLocal.magnitude / 0.5f, 0.5f, 1.2f), 0f, true, host.transform);
            if (fx) WeaponFx.TrailStyle(fx, WeaponFx.BladeTintOf(Fam.Id));
            else Destroy(host);
        }

        /// <summary>
        /// Mastery pick for a family, or "" when there is no state, no mastery list, no entry or a
        /// null pick.
        /// </summary>
        public static string PickOf(SelfState self, string famId)
        {
            if (self != null && self.Mastery != null)
                foreach (MasteryEntry m in self.Mastery)
                    if (m.Id == famId) return m.Pick ?? "";
            return "";
        }

        /// <summary>
        /// Every read resyncs, so callers always see the loadout for the current family, pick,
        /// mastery level and weapon.
        /// </summary>
        public SkillDef[] Loadout
        {
            get
            {
                SyncLoadout();
                return loadout;
            }
        }

        /// <summary>
        /// Out-of-range slots give null instead of throwing.
        /// </summary>
        public SkillDef Sk(int i)
        {
            SkillDef[] lo = Loadout;
            return i < 0 || i >= lo.Length ? null : lo[i];
        }

        /// <summary>
        /// Rebuilds the loadout only when family, pick, mastery level, weapon id or skill count
        /// changes. Cooldowns are saved by skill id before the swap and restored into the new
        /// slots, so a skill keeps its timer when it moves between slots.
        /// </summary>
        private void SyncLoadout()
        {
            SelfState self = Net.I ? Net.I.Self : null;
            if (Fam == null || Fam.Skills == null || self == null)
            {
                // With no usable family, cooldowns of the old loadout are saved before it is
                // cleared.
                if (loFam != null) StashCooldowns();
                loadout = new SkillDef[0];
                loFam = null;
                return;
            }
            string pick = PickOf(self, Fam.Id);
            int lv = self.MasteryOf(Fam.Id);
            string wid = self.Weapon != null ? self.Weapon.Id ?? "" : "";
            // loFam is compared by reference, so a reloaded family definition also forces a
            // rebuild.
            if (ReferenceEquals(loFam, Fam) && loPick == pick && loLv == lv && loWid == wid && loadout.Length == Fam.Skills.Length)
                return;
            SkillDef[] next = GameData.ArtLoadout(GameData.Loadout(Fam, pick, lv), wid);
            loWid = wid;
            // A repick means the same family instance with a different mastery pick.
            bool repicked = ReferenceEquals(loFam, Fam) && loPick != pick;
            // Zones for which PickFree holds allow repicking without the cooldown penalty below.
            bool free = GameData.PickFree(Game.I && Game.I.Zone ? Game.I.Zone.Def : null);
            float now = Time.time;
            // Saved before ReadyAt is overwritten so skills leaving the loadout keep their timers.
            if (loFam != null) StashCooldowns();
            for (int i = 0; i < next.Length && i < ReadyAt.Length; i++)
            {
                SkillDef sk = next[i];
                float ready = readyById.TryGetValue(sk.Id, out float r) ? r : 0f;
                float total = totalById.TryGetValue(sk.Id, out float t) ? t : 0f;
                // After a paid repick, any slot whose skill changed starts its full cooldown
                // unless a longer one is already stored. Example: cd 12 at time 100 with a stored
                // ready time of 105 gives ReadyAt 112 and CdTotal 12.
                if (repicked && !free && i < loadout.Length && !ReferenceEquals(loadout[i], sk))
                {
                    float cd = sk.Cd * self.CdMul * (sk.Ult ? 1f : self.SkillCdMul) * (sk.Tag("mobilidade") ? self.MobCdMul : 1f);
                    if (now + cd > ready)
                    {
                        ready = now + cd;
                        total = cd;
                    }
                }
                ReadyAt[i] = ready;
                CdTotal[i] = total;
            }
            loadout = next;
            loFam = Fam;
            loPick = pick;
            loLv = lv;
        }

        /// <summary>
        /// Copies slot cooldowns into the by-id dictionaries. It reads the current loadout, so it
        /// must run before loadout is replaced.
        /// </summary>
        private void StashCooldowns()
        {
            for (int i = 0; i < loadout.Length && i < ReadyAt.Length; i++)
            {
                if (loadout[i] == null) continue;
                readyById[loadout[i].Id] = ReadyAt[i];
                totalById[loadout[i].Id] = CdTotal[i];
            }
        }

        /// <summary>
        /// Runs after FireSkill sets the cooldown: first the passive multiplier, then the charge
        /// correction.
        /// </summary>
        private void PassiveCd(int i)
        {
            PassiveCdMul(i);
            ChargeClose(i);
        }

        /// <summary>
        /// Rescales a just-started non-ultimate cooldown by SkillCdMul, moving the end time by the
        /// difference. Example: CdTotal 10 with multiplier 0.8 gives a total of 8 and ReadyAt 2 s
        /// earlier. A multiplier of 1 or below 0 does nothing.
        /// </summary>
        private void PassiveCdMul(int i)
        {
            SelfState self = Net.I ? Net.I.Self : null;
            SkillDef sk = Sk(i);
            if (self == null || sk == null || sk.Ult || self.SkillCdMul == 1f || self.SkillCdMul <= 0f || i >= ReadyAt.Length)
                return;
            float total = CdTotal[i] * self.SkillCdMul;
            ReadyAt[i] += total - CdTotal[i];
            CdTotal[i] = total;
        }

        /// <summary>
        /// Records the slot's ReadyAt before firing, but only for skills with more than one charge.
        /// </summary>
        private void ChargeOpen(SkillDef sk)
        {
            chargeSk = sk.Charges > 1 ? sk : null;
            int idx = chargeSk != null ? System.Array.IndexOf(loadout, sk) : -1;
            chargeBefore = idx >= 0 && idx < ReadyAt.Length ? ReadyAt[idx] : -1f;
        }

        /// <summary>
        /// Turns the fresh single cooldown into charge accounting, where ReadyAt is when the first
        /// charge is back and each CdTotal after that adds one. Example: 3 charges, c = 6, now 100,
        /// chargeBefore 90 gives max(88, 90) + 6 = 96, so one charge remains.
        /// </summary>
        private void ChargeClose(int i)
        {
            SkillDef sk = Sk(i);
            if (sk == null || !ReferenceEquals(sk, chargeSk) || chargeBefore < 0f || i >= ReadyAt.Length)
            {
                chargeSk = null;
                return;
            }
            float c = CdTotal[i];
            ReadyAt[i] = Mathf.Max(Time.time - (sk.Charges - 1) * c, chargeBefore) + c;
            chargeSk = null;
        }

        /// <summary>
        /// True when any active buff has a definition flagged Stun; unknown buff ids are ignored.
        /// </summary>
        private static bool Stunned(SelfState self)
        {
            foreach (var b in self.Buffs)
                if (b != null && b.Id != null && GameData.Buffs.TryGetValue(b.Id, out var bd) && bd.Stun)
                    return true;
            return false;
        }
        /// <summary>
        /// Charges usable now: 0 before ReadyAt, then one more for each CdTotal elapsed, capped at
        /// Charges. Example: ReadyAt 96, c = 6, now 103 gives 1 + 1 = 2. Single-charge skills
        /// always report 0.
        /// </summary>
        public int ChargesReady(int i)
        {
            var sk = Sk(i);
            if (sk == null || sk.Charges <= 1 || i < 0 || i >= ReadyAt.Length) return 0;
            float now = Time.time, c = CdTotal[i];
            if (now < ReadyAt[i]) return 0;
            return c <= 0f ? sk.Charges : Mathf.Min(sk.Charges, 1 + (int)((now - ReadyAt[i]) / c));
        }
        /// <summary>
        /// Progress toward the next charge. Before ReadyAt it counts down to the first charge;
        /// after it, it is the fraction of the current CdTotal period. It is 0 when full.
        /// </summary>
        public float ChargeNext01(int i)
        {
            var sk = Sk(i);
            if (sk == null || sk.Charges <= 1 || i < 0 || i >= ReadyAt.Length || CdTotal[i] <= 0f) return 0f;
            float now = Time.time, c = CdTotal[i];
            if (ChargesReady(i) >= sk.Charges) return 0f;
            return Mathf.Clamp01(now < ReadyAt[i] ? 1f - (ReadyAt[i] - now) / c : (now - ReadyAt[i]) % c / c);
        }
        private SkillDef chargeSk;
        /// <summary>
        /// Refills a magazine family, ends any reload, and lets the next basic attack happen at
        /// once.
        /// </summary>
        public void PassiveReload()
        {
            if (Fam == null) return;
            if (Fam.Mag > 0) { Ammo = Fam.Mag; Reloading = false; }
            nextFire = Mathf.Min(nextFire, Time.time);
        }

        /// <summary>
        /// Family id is the skill id before its last underscore, e.g. "a_b_2" gives "a_b". It is ""
        /// when there is no underscore or it is the first character.
        /// </summary>
        public static string FamIdOf(SkillDef sk)
        {
            int cut = sk != null && sk.Id != null ? sk.Id.LastIndexOf('_') : -1;
            return cut <= 0 ? "" : sk.Id.Substring(0, cut);
        }

        /// <summary>
        /// True for an optional skill that has no dedicated "sk_" texture.
        /// </summary>
        public static bool IconReserve(SkillDef sk) =>
            sk != null && sk.Opt > 0 && !Art2D.Tex("sk_" + sk.Id);

        /// <summary>
        /// Optional skills with their own texture use it; all others use the family slot icon.
        /// </summary>
        public static string SkillIconOf(SkillDef sk)
        {
            if (sk == null) return null;
            if (sk.Opt <= 0 || !Art2D.Tex("sk_" + sk.Id)) return Art2D.SkillIcon(FamIdOf(sk), sk.Slot);
            return "sk_" + sk.Id;
        }

        /// <summary>
        /// Sends the attack toward full range first, then moves locally. The stopping rule matches
        /// TryArmor's dash, and landed records whether the stop was caused by an enemy, which plays
        /// the impact on arrival.
        /// </summary>
        private void FireDash(SkillDef sk, string slot, Vector3 feet, Vector3 flat)
        {
            Net.I.Send("atk", slot, 0, 0, null, null, feet + flat * sk.Range);
            float dist = sk.Range;
            bool landed = false;
            foreach (EntityView ev in Game.I.Entities.Views.Values)
            {
                if (!ev || !ev.Attackable || (ev.Mob != null && ev.Mob.Passive)) continue;
                Vector3 to = ev.transform.position - feet;
                to.y = 0f;
                float ahead = Vector3.Dot(to, flat);
                if (ahead > 0f && ahead < dist + 1f && Mathf.Abs(to.x * flat.z - to.z * flat.x) <= sk.Width)
                {
                    dist = Mathf.Max(0f, ahead - 1.2f);
                    landed = true;
                }
            }
            Vector3 dest = feet + flat * dist;
            if (Physics.SphereCast(feet + Vector3.up * 0.9f, 0.35f, flat, out RaycastHit hit, dist, Game.GroundMask, QueryTriggerInteraction.Ignore))
            {
                dest = feet + flat * Mathf.Max(0f, hit.distance - 0.5f);
                // Stopping at a wall cancels the landing impact, even if an enemy had shortened
                // the dash.
                landed = false;
            }
            dest.y = ZoneRuntime.GroundY(dest.x, dest.z, feet.y + 3f);
            if (!SkillFields.Spawn("FX_Dust_Small_01", feet, Quaternion.identity, 1f, 1.5f, true, null))
                Fx.Play(string.IsNullOrEmpty(sk.Fx) ? "fx_dust" : sk.Fx, feet, Quaternion.identity, 1.5f, 1f, null);
            Sfx.Play("swing", 1f, null);
            // The callback runs when the leap ends, so impact effects, kick and swing happen on
            // arrival.
            pc.Leap(dest, 0.3f, 0.35f, () =>
            {
                if (!landed) return;
                if (!SkillFields.Spawn("GroundSlamRed", pc.transform.position, Quaternion.identity, 0.5f, 2f, true, null))
                    Fx.Play("fx_dust", pc.transform.position, Quaternion.identity, 1.5f, 1f, null);
                Sfx.Play("hit", 1f, null);
                Kick = 1.6f;
                swing = 1f;
            });
        }

        /// <summary>
        /// Shared follow-up to every skill. It opens charge tracking, draws a tracer for damaging
        /// backsteps, and refills the magazine for skills flagged Reload.
        /// </summary>
        private void AfterFire(SkillDef sk, Vector3 feet, Vector3 flat)
        {
            ChargeOpen(sk);
            if (sk.Kind == "backstep" && sk.Mult > 0f)
            {
                Vector3 from = Muzzle;
                Vector3 to = feet + flat * sk.Range + Vector3.up * 1.2f;
                Fx.Tracer(from, to, Fam.Arch == "bow" ? new Color(0.7f, 0.95f, 1f) : new Color(1f, 0.8f, 0.45f), 0.06f, 0.25f);
                if (!string.IsNullOrEmpty(sk.Fx)) Fx.Play(sk.Fx, to, Quaternion.identity, 1.2f, 0.7f, null);
                Kick = 1.6f;
                swing = 1f;
            }
            if (sk.Reload && Fam.Mag > 0)
            {
                Ammo = Fam.Mag;
                Reloading = false;
            }
        }

        /// <summary>
        /// Support means it heals, or it deals neither direct nor tick damage.
        /// </summary>
        public static bool IsSupport(SkillDef sk) =>
            sk != null && (sk.Heal > 0f || (sk.Mult <= 0f && sk.TickMult <= 0f));

        /// <summary>
        /// Bolt and volley preview width, defaulting to 1.6 when the skill gives none.
        /// </summary>
        private static float BoltWidth(SkillDef sk) => sk.Width > 0f ? sk.Width : 1.6f;

        /// <summary>
        /// Camera ray, optionally rotated by independent random angles within ±spreadDeg about the
        /// camera's up and right axes.
        /// </summary>
        private Ray AimRay(float spreadDeg = 0f)
        {
            Transform cam = pc.Cam.transform;
            Vector3 dir = cam.forward;
            if (spreadDeg > 0f)
                dir = Quaternion.AngleAxis(Random.Range(-spreadDeg, spreadDeg), cam.up)
                    * Quaternion.AngleAxis(Random.Range(-spreadDeg, spreadDeg), cam.right) * dir;
            return new Ray(cam.position, dir);
        }

        /// <summary>
        /// Unknown family ids use the default orange, as does "".
        /// </summary>
        public static Color ElementColor(string famId)
        {
            switch (famId)
            {
                case "coral": return new Color(0.25f, 0.85f, 0.8f);
                case "frost": return new Color(0.55f, 0.85f, 1f);
                case "occult": return new Color(0.55f, 0.2f, 0.85f);
                case "life": return new Color(0.55f, 1f, 0.45f);
                default: return new Color(1f, 0.55f, 0.15f);
            }
        }

        public static Color ElementAccent(string famId)
        {
            switch (famId)
            {
                case "coral": return new Color(0.75f, 1f, 0.95f);
                case "frost": return new Color(0.82f, 0.95f, 1f);
                case "occult": return new Color(0.62f, 0.25f, 0.9f);
                case "life": return new Color(1f, 0.85f, 0.35f);
                default: return new Color(1f, 0.82f, 0.35f);
            }
        }

        /// <summary>
        /// Looks up the family named by the skill id's prefix; null when the id has no prefix or no
        /// family matches.
        /// </summary>
        private static WeaponFamily FamilyOf(SkillDef sk)
        {
            if (sk == null || sk.Id == null) return null;
            int cut = sk.Id.LastIndexOf('_');
            return cut > 0 && GameData.Weapons.TryGetValue(sk.Id.Substring(0, cut), out WeaponFamily fam) ? fam : null;
        }

        /// <summary>
        /// Applies the tint only when asked, returning the object either way.
        /// </summary>
        private static GameObject Tinted(GameObject go, bool on, Color c) => on ? Fx.Tint(go, c) : go;

        /// <summary>
        /// Drops a point onto the ground within 8.6 units below it; returns it unchanged when
        /// nothing is hit.
        /// </summary>
        private static Vector3 Ground(Vector3 p) =>
            Physics.Raycast(p + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 8f, Game.GroundMask, QueryTriggerInteraction.Ignore)
                ? hit.point : p;

        /// <summary>
        /// Replaces the held model for the equipped weapon. It cancels any cast or channel,
        /// destroys old models, spawns and poses the new model per archetype, applies Grip
        /// overrides, works out the muzzle and cast points, then builds the shield, the dual
        /// offhand copy and the bow string. builtFor is written first so Update stops calling it
        /// even when no family resolves.
        /// </summary>
        private void Rebuild()
        {
            CancelCast();
            EndChannel();
            ItemStack w = Net.I.Self.Weapon;
            builtFor = w.Id + "|" + w.E;
            Item = GameData.Item(w.Id);
            Fam = GameData.WeaponOf(Item);
            if (model) Destroy(model);
            if (shield) Destroy(shield);
            if (offModel) Destroy(offModel);
            model = shield = offModel = null;
            Reloading = false;
            Charging = false;
            pendingMeleeAt = -1f;
            swing = 0f;
            // With no family, models stay destroyed and Update takes its no-weapon path.
            if (Fam == null) return;
            string arch = Fam.Arch;
            Ammo = Fam.Mag;
            // A family without art gets a thin gray cube so the rest of the pose code still has a
            // model.
            model = Art.Spawn("w_" + Fam.Id + "_" + Item.Tier, Vector3.zero, Quaternion.identity, holder, false);
            if (!model)
                model = Mats.Prim(PrimitiveType.Cube, holder, Vector3.zero, new Vector3(0.06f, 0.06f, 0.6f), Mats.Lit(Color.gray), false);
            else
            {
                WeaponLook.FitLength(model, Fam.Id, Item.Tier);
                WeaponLook.Apply(model, Fam.Id, Item.Tier);
            }
            // The aura is applied on the next Update, once the new model is in place.
            pendingAura = true;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // Colliders are removed so the held model cannot intercept the player's own aim
            // raycasts.
            foreach (var col in model.GetComponentsInChildren<Collider>(true)) Destroy(col);
            Fx.Axes(model, out Vector3 along, out Vector3 side, out Bounds bounds);
            if (Mathf.Abs(along.y) > 0.5f) along = Vector3.up;
            AxisL = along;
            Vector3 up = Vector3.up, fwd = Vector3.forward;
            Quaternion offRot = Quaternion.identity;
            Transform mt = model.transform;
            // Each archetype has a base offset and scale, and an alignment mapping the model's
            // long axis or side axis onto the camera's forward and up.
            switch (arch)
            {
                case "pistol":
                    basePos = new Vector3(0.17f, -0.17f, 0.5f);
                    mt.localRotation = Fx.Align(along, Mathf.Abs(along.y) > 0.5f ? Vector3.forward : Vector3.up, fwd, up);
                    break;
                case "rifle":
                    basePos = new Vector3(0.17f, -0.17f, 0.32f);
                    mt.localRotation = Quaternion.Euler(0f, -5f, 0f) * Fx.Align(along, Mathf.Abs(along.y) > 0.5f ? Vector3.forward : Vector3.up, fwd, up);
                    break;
                case "bomb":
                    basePos = new Vector3(0.22f, -0.27f, 0.46f);
                    mt.localScale *= 1.15f;
                    break;
                case "bow":
                    basePos = new Vector3(0.03f, -0.21f, 0.5f);
                    mt.localScale *= 0.62f;
                    mt.localRotation = Fx.Align(Fx.BowFront(model, along, side, bounds), along, fwd, Quaternion.Euler(0f, 0f, -32f) * up);
                    break;
                case "sword":
                    basePos = new Vector3(0.3f, -0.27f, 0.5f);
                    mt.localScale *= 0.52f;
                    mt.localRotation = Fx.Align(side, along, fwd, Quaternion.Euler(32f, 0f, -10f) * up);
                    break;
                case "melee1h":
                    basePos = new Vector3(0.27f, -0.27f, 0.5f);
                    mt.localScale *= 0.52f;
                    mt.localRotation = Quaternion.Euler(16f, 0f, 0f) * Fx.Align(side, along, fwd, Quaternion.Euler(0f, 0f, -12f) * up);
                    break;
                case "melee2h":
                    basePos = new Vector3(0.19f, -0.38f, 0.5f);
                    mt.localScale *= 0.6f;
                    mt.localRotation = Quaternion.Euler(20f, 0f, 0f) * Fx.Align(side, along, fwd, Quaternion.Euler(0f, 0f, 14f) * up);
                    break;
                case "dual":
                    basePos = new Vector3(0.26f, -0.28f, 0.5f);
                    mt.localScale *= 0.5f;
                    mt.localRotation = Quaternion.Euler(16f, 0f, 0f) * Fx.Align(side, along, fwd, Quaternion.Euler(0f, 0f, -10f) * up);
                    offRot = Quaternion.Euler(16f, 0f, 0f) * Fx.Align(side, along, fwd, Quaternion.Euler(0f, 0f, 10f) * up);
                    break;
                default:
                    basePos = new Vector3(0.15f, -0.3f, 0.5f);
                    mt.localScale *= 0.55f;
                    mt.localRotation = Fx.Align(side, along, fwd, Quaternion.Euler(14f, 0f, -8f) * up);
                    break;
            }
            // Grip overrides layer as family key over archetype key over the hard-coded value.
            basePos = Grip.V(Fam.Id + ".base", Grip.V(arch + ".base", basePos));
            mt.localScale *= Grip.F(Fam.Id + ".scale", Grip.F(arch + ".scale", 1f));
            mt.localRotation = Quaternion.Euler(Grip.V(Fam.Id + ".rot", Grip.V(arch + ".rot", 0f, 0f, 0f))) * mt.localRotation;
            Vector3 grip = arch == "bow" ? Fx.BowGrip(model, along, bounds) : Vector3.zero;
            // Offsets the model so its grip point (the bow's handle, or the origin otherwise) sits
            // at the holder origin.
            mt.localPosition = -(mt.localRotation * Vector3.Scale(grip, mt.localScale));
            // Reach is how far the model extends along its long axis, picking the bounds corner on
            // the positive side when the axis components sum positive, scaled by the x scale.
            float reach = Mathf.Abs(Vector3.Dot(along.x + along.y + along.z > 0f ? bounds.max : bounds.min, along)) * mt.localScale.x;
            bool blade = arch == "staff" || arch == "sword" || arch == "melee1h" || arch == "melee2h" || arch == "dual";
            // Guns fire from the barrel tip slightly raised, staffs from the rotated tip, and
            // everything else from 0.3 ahead of the grip.
            muzzleLocal = arch == "pistol" || arch == "rifle" ? Vector3.forward * reach + Vector3.up * 0.04f
                : arch == "staff" ? mt.localRotation * (along * reach)
                : Vector3.forward * 0.3f;
            // Blades place cast glows and trails along the blade, no farther than 0.55 out.
            castLocal = blade ? mt.localRotation * (along * Mathf.Min(reach, 0.55f)) : muzzleLocal;
            holder.localPosition = basePos;
            holder.localRotation = baseRot = Quaternion.identity;
            // By default the offhand mirrors the main hand's x offset.
            offBase = Grip.V(Fam.Id + ".off", Grip.V(arch + ".off", new Vector3(-basePos.x, basePos.y, basePos.z)));
            offHolder.localPosition = offBase;
            offHolder.localRotation = Quaternion.identity;
            SetupBow(along, bounds);
            if (arch == "sword")
            {
                // Swords always get a shield model matching the item tier, whether or not a shield
                // is equipped; OffhandTick removes it when there is none.
                shield = Art.Spawn("w_shield_" + Item.Tier, Vector3.zero, Quaternion.identity, shieldHolder, false);
                if (shield)
                {
                    foreach (var col in shield.GetComponentsInChildren<Collider>(true)) Destroy(col);
                    Fx.Axes(shield, out _, out _, out Bounds sb);
                    Vector3 size = sb.size;
                    // The thinnest bounds axis is taken as the shield's face normal and turned
                    // toward the camera.
                    Vector3 face = size.x <= size.y && size.x <= size.z ? Vector3.right
                        : size.y <= size.z ? Vector3.up : Vector3.forward;
                    shield.transform.localScale *= 0.36f;
                    shield.transform.localRotation = Fx.Align(face, Mathf.Abs(face.y) > 0.5f ? Vector3.forward : Vector3.up, fwd, up);
                    // Recentres the shield on shieldHolder using the 0.36 scale just applied.
                    shield.transform.localPosition = -(shield.transform.localRotation * sb.center) * 0.36f;
                }
            }
            if (arch == "dual")
            {
                // Dual wield spawns a second copy of the same weapon on the offhand holder.
                offModel = Art.Spawn("w_" + Fam.Id + "_" + Item.Tier, Vector3.zero, Quaternion.identity, offHolder, false);
                if (!offModel)
                    offModel = Mats.Prim(PrimitiveType.Cube, offHolder, Vector3.zero, new Vector3(0.06f, 0.06f, 0.6f), Mats.Lit(Color.gray), false);
                foreach (var col in offModel.GetComponentsInChildren<Collider>(true)) Destroy(col);
                offModel.name = "Arma secundária";
                offModel.transform.localPosition = Vector3.zero;
                offModel.transform.localScale = mt.localScale;
                offModel.transform.localRotation = Quaternion.Euler(Grip.V(Fam.Id + ".offrot", Grip.V(arch + ".offrot", 0f, 0f, 0f))) * offRot;
            }
            // Layer 2 is Unity's built-in Ignore Raycast layer, so held models never block aim
            // rays.
            foreach (var t in holder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
            foreach (var t in shieldHolder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
            foreach (var t in offHolder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
            foreach (var r in holder.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (var r in offHolder.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Per-frame driver. It handles rebuilds, holder visibility, consumables, block and aim
        /// state, reloads, basic attacks, delayed melee hits, skill and armor input, the cast or
        /// channel update and the bot queue, then animates.
        /// </summary>
        private void Update()
        {
            Grip.Poll();
            // Grip tuning reloads force a rebuild so new offsets take effect.
            if (Grip.Version != gripVer)
            {
                gripVer = Grip.Version;
                builtFor = "~";
            }
            Sfx.Family = Fam != null ? Fam.Id : "";
            SelfState self = Net.I.Self;
            if (self.Weapon.Id + "|" + self.Weapon.E != builtFor) Rebuild();
            OffhandTick(self);
            if (pendingAura && model && Fam != null)
            {
                pendingAura = false;
                ItemAura.Apply(model, self.Weapon.E, Color.white, true);
            }
            bool locked = pc.InputLocked;
            float now = Time.time;
            bool fishing = FishRodView.Active;
            // The weapon is hidden while mounted, during mount casting, when dead, or while
            // fishing.
            holder.gameObject.SetActive(Fam != null && !pc.Mounted && pc.MountCast < 0f && !self.Dead && !fishing);
            shieldHolder.gameObject.SetActive(holder.gameObject.activeSelf && shield);
            offHolder.gameObject.SetActive(holder.gameObject.activeSelf && offModel);
            // Without a family, blocking and aiming are cleared and casts and channels end; only
            // potions and food remain usable.
            if (Fam == null)
            {
                Aiming = Blocking = false;
                CancelCast();
                EndChannel();
                if (!locked && !pc.BotControl && !self.Dead)
                {
                    QuickPotion();
                    if (Keys.Act("food") && !Hud.ChestFocus) UseFood();
                }
                else qDownAt = 0f;
                return;
            }
            string arch = Fam.Arch;
            bool bot = pc.BotControl;
            // Consumed here so each request acts on one frame only.
            string req = FireRequest;
            FireRequest = null;
            bool city = Game.I.Zone && Game.I.Zone.Def.Kind == "city";
            bool press = !locked && !bot && Keys.Act("attack");
            bool held = !locked && !bot && Keys.ActHeld("attack");
            // Release ignores the input lock, so letting go during a lock still fires a drawn bow.
            bool released = !bot && Keys.ActUp("attack");
            bool alt = !locked && !bot && Keys.ActHeld("alt");
            // A bot basic request counts as press and hold together.
            if (req == "b") press = held = true;
            if (!locked && !bot)
            {
                QuickPotion();
                if (Keys.Act("food") && !Hud.ChestFocus) UseFood();
            }
            else if (!Keys.ActHeld("potion")) qDownAt = 0f;
            // Attacks need the player out of the city, unmounted, alive, not stunned and not
            // fishing.
            bool canAct = !city && !pc.Mounted && !self.Dead && !Stunned(self) && !fishing;
            if (Casting && (!canAct || pc.MountCast >= 0f || Game.I.State != Game.St.World)) CancelCast();
            if (Channeling && (now >= chanUntil || !canAct || pc.MountCast >= 0f || Game.I.State != Game.St.World)) EndChannel();
            // Blocking needs a family that blocks, the alt key or the debug flag, and no cast in
            // progress; the other families use alt to aim.
            Blocking = Fam.Block && (alt || DebugBlock) && canAct && !Casting;
            Aiming = !Fam.Block && !Fam.Melee && alt && !Reloading && !pc.Mounted && !fishing;
            AimFov = arch == "rifle" ? 28f : arch == "pistol" ? 52f : 58f;
            if (Reloading && now >= reloadUntil)
            {
                Reloading = false;
                Ammo = Fam.Mag;
            }
            // Reload starts automatically at zero ammo, or on the reload key when not full. Its
            // length scales with CdMul.
            if (Fam.Mag > 0 && !Reloading && !fishing
                && (Ammo <= 0 || (!locked && !bot && Keys.Act("reload") && Ammo < Fam.Mag)))
            {
                Reloading = true;
                reloadUntil = now + Fam.Reload * self.CdMul;
                Sfx.Play("pick", 0.5f, null);
            }
            // Attacking while mounted outside the city forces a dismount.
            if ((press || held) && pc.Mounted && !city) pc.ForceDismount();
            if (city && press && !locked) Game.I.Hud.Message("Armas ficam embainhadas dentro da cidade.");
            if (canAct && !Blocking && !Casting && !Channeling)
            {
                // Example: Interval 0.5, CdMul 1, AtkMul 2 gives 0.25 s between attacks; AtkMul is
                // floored at 0.3.
                float interval = Fam.Interval * self.CdMul / Mathf.Max(0.3f, self.AtkMul);
                if (Fam.Charge)
                {
                    // Charge families start drawing on a fresh press once nextFire has passed.
                    if (press && now >= nextFire && !Charging)
                    {
                        Charging = true;
                        chargeStart = now;
                    }
                    if (Charging && DebugCharge < 0f)
                    {
                        Charge01 = Mathf.Clamp01((now - chargeStart) / 0.9f);
                        // Fires when the button is released, on a bot request, or when input stops
                        // reporting press or hold, such as under an input lock.
                        if (released || req == "b" || (!held && !press))
                        {
                            // Even a tap fires at 5% charge; bot requests fire at full charge.
                            ReleaseBow(Mathf.Max(Charge01, req == "b" ? 1f : 0.05f));
                            Charging = false;
                            Charge01 = 0f;
                            nextFire = now + 0.35f * self.CdMul / Mathf.Max(0.3f, self.AtkMul);
                        }
                    }
                }
                else if ((Fam.Melee || arch == "pistol" ? press : held) && now >= nextFire && !Reloading)
                {
                    // Melee and pistols fire once per press; other families fire repeatedly while
                    // held, spaced by interval.
                    nextFire = now + interval;
                    if (arch == "pistol" || arch == "rifle") FireGun(1f, "b");
                    else if (arch == "bomb") ThrowBomb("b", null, alt ? 0.55f : 1f, 1.2f);
                    else if (arch == "staff") CastOrb();
                    else Swing();
                }
            }
            else Charging = false;
            // The debug value pins the draw for inspection and keeps chargeStart consistent with
            // it.
            if (DebugCharge >= 0f && Fam.Charge)
            {
                Charging = true;
                Charge01 = DebugCharge;
                chargeStart = now - DebugCharge * 0.9f;
            }
            // Melee damage resolves after the wind-up delay Swing set, not on the click itself.
            if (pendingMeleeAt > 0f && now >= pendingMeleeAt)
            {
                pendingMeleeAt = -1f;
                ResolveMelee();
            }
            for (int s = 0; s < 4; s++)
            {
                bool key = !locked && !bot && Keys.Act("skill" + (s + 1));
                bool asked = req == (s + 1).ToString();
                // For slots 0 to 2, MountLook.Key(s) takes the press first.
                if ((key || asked) && s < 3 && MountLook.Key(s)) continue;
                if (!canAct || Blocking || !(key || asked)) continue;
                // Requests during a cast or channel are queued only when they come from
                // FireRequest; key presses are dropped.
                if (Casting || Channeling)
                {
                    if (asked && botQueue.Count < 4) botQueue.Enqueue(s);
                }
                else TrySkill(s);
            }
            // Server cooldowns only extend local ones, ignoring those of 0.05 s or less, and merge
            // once per new SelfState.
            if (!ReferenceEquals(armorSynced, self))
            {
                armorSynced = self;
                if (self.ArmorCd != null)
                    for (int t = 0; t < 3 && t < self.ArmorCd.Length; t++)
                        if (self.ArmorCd[t] > 0.05f)
                            ArmorReadyAt[t] = Mathf.Max(ArmorReadyAt[t], now + self.ArmorCd[t]);
            }
            for (int s = 0; s < 3; s++)
            {
                bool key = !locked && !bot && Keys.Act("armor" + (s + 1));
                bool asked = req == "a" + (s + 1);
                if (canAct && !Blocking && !Casting && !Channeling && (key || asked)) TryArmor(s);
            }
            // The queue is cleared whenever acting becomes impossible.
            if (!canAct) botQueue.Clear();
            // Only one of these runs each frame, so queued skills wait until both cast and channel
            // are over.
            if (Casting) UpdateCast(now);
            else if (Channeling)
            {
                if (chanShape) chanShape.Set(pc.transform.position, pc.Cam.transform.forward);
            }
            else if (botQueue.Count > 0) TrySkill(botQueue.Dequeue());
            Animate();
        }

        /// <summary>
        /// Bends one rest point. t is its position along the bow from -1 to 1, and the displacement
        /// grows with t². Example: at a tip (t = 1) with amount 0.1, the point moves 0.1 along the
        /// pull direction and 0.045 back toward the middle.
        /// </summary>
        private Vector3 BendPoint(Vector3 p, float amount)
        {
            float t = Mathf.Clamp((p[bowAxis] - bowMid) / bowHalf, -1f, 1f);
            float t2 = t * t;
            p += bowPullDir * (t2 * amount);
            p[bowAxis] -= Mathf.Sign(t) * t2 * amount * 0.45f;
            return p;
        }

        /// <summary>
        /// Deforms every bow part to the given draw and moves the string ends with them. Changes
        /// under 0.004 are skipped, so a still bow does no mesh work.
        /// </summary>
        private void BendBow(float draw)
        {
            if (Mathf.Abs(draw - bowBent) < 0.004f) return;
            bowBent = draw;
            Transform root = model.transform;
            // The bend scales with the bow's half-length, the tunable "bow.bend" factor and the
            // draw.
            float amount = Grip.F("bow.bend", 0.3f) * bowHalf * draw;
            foreach (BowPart part in bowParts)
            {
                if (!part.Mesh || !part.Tf) continue;
                for (int v = 0; v < part.Root.Length; v++)
                    part.Out[v] = part.Tf.InverseTransformPoint(root.TransformPoint(BendPoint(part.Root[v], amount)));
                part.Mesh.vertices = part.Out;
                part.Mesh.RecalculateBounds();
            }
            stringTopNow = BendPoint(stringTop, amount);
            stringBottomNow = BendPoint(stringBottom, amount);
        }

        /// <summary>
        /// Prepares the bow for drawing. Triangles spanning more than 40% of the bow's length along
        /// its axis are treated as the string: they are cut from the mesh copies, and their extreme
        /// vertices become the string ends. A LineRenderer string and a hidden nocked arrow are
        /// then built.
        /// </summary>
        private void SetupBow(Vector3 L, Bounds b)
        {
            if (bowString) Destroy(bowString.gameObject);
            if (nockedArrow) Destroy(nockedArrow.gameObject);
            bowString = null;
            nockedArrow = null;
            hasString = false;
            BowNockOn = false;
            bowParts.Clear();
            bowBent = -1f;
            if (Fam.Arch != "bow" || !model) return;
            int axis = Mathf.Abs(L.x) > 0.5f ? 0 : Mathf.Abs(L.y) > 0.5f ? 1 : 2;
            Transform root = model.transform;
            Fx.Axes(model, out _, out Vector3 side, out _);
            bowFront = Fx.BowFront(model, L, side, b);
            Vector3 top = Vector3.zero, bottom = Vector3.zero;
            int topHits = 0, bottomHits = 0;
            float topV = float.NegativeInfinity, bottomV = float.PositiveInfinity;
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>())
            {
                Mesh src = mf.sharedMesh;
                // Meshes whose vertices the CPU cannot read are left undeformed.
                if (!src || !src.isReadable) continue;
                // A copy is edited so the shared asset is not altered.
                Mesh mesh = Instantiate(src);
                Vector3[] verts = mesh.vertices;
                var local = new Vector3[verts.Length];
                for (int v = 0; v < verts.Length; v++)
                    local[v] = root.InverseTransformPoint(mf.transform.TransformPoint(verts[v]));
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] tris = mesh.GetTriangles(sub);
                    var keep = new List<int>(tris.Length);
                    bool cut = false;
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        float a0 = local[tris[t]][axis], a1 = local[tris[t + 1]][axis], a2 = local[tris[t + 2]][axis];
                        float span = Mathf.Max(a0, Mathf.Max(a1, a2)) - Mathf.Min(a0, Mathf.Min(a1, a2));
                        if (span > b.size[axis] * 0.4f)
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                Vector3 p = local[tris[t + k]];
                                if (p[axis] > topV) { topV = p[axis]; top = p; topHits = 1; }
                                if (p[axis] < bottomV) { bottomV = p[axis]; bottom = p; bottomHits = 1; }
                            }
                            cut = true;
                        }
                        else
                        {
                            keep.Add(tris[t]);
                            keep.Add(tris[t + 1]);
                            keep.Add(tris[t + 2]);
                        }
                    }
                    if (cut) mesh.SetTriangles(keep, sub);
                }
                mesh.MarkDynamic();
                mf.sharedMesh = mesh;
                bowParts.Add(new BowPart { Mesh = mesh, Tf = mf.transform, Root = local, Out = new Vector3[local.Length] });
            }
            // Without both string ends the bow stays static: hasString remains false and UpdateBow
            // does nothing.
            if (topHits == 0 || bottomHits == 0) return;
            stringTop = top;
            stringBottom = bottom;
            hasString = true;
            stringTopNow = top;
            stringBottomNow = bottom;
            bowAxis = axis;
            bowMid = b.center[axis];
            bowHalf = Mathf.Max(0.0001f, b.extents[axis]);
            // The limbs bend away from the grip toward the string. When string and grip line up,
            // it falls back to the opposite of the bow's front.
            Vector3 pull = (top + bottom) * 0.5f - Fx.BowGrip(model, L, b);
            pull[axis] = 0f;
            bowPullDir = pull.sqrMagnitude > 1e-08f ? pull.normalized : -bowFront.normalized;
            float gap = Vector3.Distance(Fx.BowGrip(model, L, b), (stringTop + stringBottom) * 0.5f) * model.transform.localScale.x;
            Debug.Log("[Arco] corda: " + topHits + "/" + bottomHits + " vértices, distância do cabo à corda=" + gap.ToString("0.000"));
            var cord = new GameObject("Corda") { layer = 2 };
            cord.transform.SetParent(holder, false);
            bowString = cord.AddComponent<LineRenderer>();
            bowString.useWorldSpace = true;
            bowString.positionCount = 3;
            bowString.startWidth = bowString.endWidth = 0.005f;
            bowString.sharedMaterial = Mats.Lit(new Color(0.62f, 0.58f, 0.5f));
            bowString.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            bowString.numCapVertices = 2;
            GameObject arrow = Art.Spawn("arrow", Vector3.zero, Quaternion.identity, null, false);
            if (!arrow) return;
            nockedArrow = new GameObject("Flecha encaixada").transform;
            nockedArrow.SetParent(holder, false);
            Fx.Axes(arrow, out Vector3 arrowAlong, out _, out Bounds ab);
            arrow.transform.SetParent(nockedArrow, false);
            arrow.transform.localScale *= 0.62f;
            arrow.transform.localRotation = Fx.Align(arrowAlong, Mathf.Abs(arrowAlong.y) > 0.5f ? Vector3.forward : Vector3.up, Vector3.forward, Vector3.up);
            int ax = Mathf.Abs(arrowAlong.x) > 0.5f ? 0 : Mathf.Abs(arrowAlong.y) > 0.5f ? 1 : 2;
            Vector3 tail = ab.center;
            // Shifts to the arrow's tail along its long axis so the nockedArrow origin sits at the
            // tail, where the string holds it.
            tail[ax] -= Mathf.Sign(arrowAlong[ax]) * ab.extents[ax];
            arrow.transform.localPosition = -(arrow.transform.localRotation * tail) * 0.62f;
            foreach (var col in arrow.GetComponentsInChildren<Collider>(true)) Destroy(col);
            foreach (var t in nockedArrow.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
        }

        /// <summary>
        /// Bends the bow to the smoothed draw, positions the string's middle point at the nock
        /// while drawing or at its rest midpoint otherwise, shows the nocked arrow only while
        /// drawing, and publishes BowNock.
        /// </summary>
        private void UpdateBow()
        {
            if (!hasString || !model || Fam == null || Fam.Arch != "bow")
            {
                BowNockOn = false;
                return;
            }
            float draw = Charging ? Mathf.SmoothStep(0f, 1f, Charge01) : 0f;
            bool drawn = Charging;
            BendBow(draw);
            Transform cam = pc.Cam.transform;
            Vector3 top = model.transform.TransformPoint(stringTopNow);
            Vector3 bottom = model.transform.TransformPoint(stringBottomNow);
            Vector3 mid = (top + bottom) * 0.5f;
            Vector3 grip = holder.position;
            Vector3 front = (model.transform.rotation * bowFront).normalized;
            // Rest distance from string midpoint to grip along the bow's front, at least 0.05; the
            // draw adds up to "bow.pull" behind it.
            float rest = Mathf.Max(0.05f, Vector3.Dot(grip - mid, front));
            Vector3 nock = grip + cam.up * 0.03f - cam.right * 0.012f - front * (rest + Grip.F("bow.pull", 0.24f) * draw);
            bowString.SetPosition(0, top);
            bowString.SetPosition(1, drawn ? nock : mid);
            bowString.SetPosition(2, bottom);
            if (nockedArrow)
            {
                nockedArrow.gameObject.SetActive(drawn);
                nockedArrow.SetPositionAndRotation(nock, Quaternion.LookRotation(front, cam.up));
            }
            BowNock = nock;
            BowNockOn = drawn;
        }

        /// <summary>
        /// Builds the target pose for this frame from walk bob, run carry, recoil, aim, reload, bow
        /// draw, attack swing, block and cast or channel, then eases the holders toward it. It runs
        /// only with a family, so Fam is not null here.
        /// </summary>
        private void Animate()
        {
            string arch = Fam.Arch;
            float dt = Time.deltaTime;
            // Kick falls off exponentially at about 9 per second.
            Kick = Mathf.Lerp(Kick, 0f, dt * 9f);
            // Swing speed per archetype; two-handed swings last about 1/2.2 ≈ 0.45 s.
            swing = Mathf.MoveTowards(swing, 0f, dt * (arch == "melee2h" ? 2.2f : arch == "melee1h" ? 5.2f : arch == "dual" ? 4.8f : 4.2f));
            BodyMotion(arch, dt, out Vector3 bob, out Quaternion bobRot, out Vector3 carryPos, out Vector3 carryRot);
            Quaternion kickRot = Quaternion.Euler(-Kick * 12f, 0f, 0f);
            Vector3 pos = basePos + bob + carryPos + new Vector3(0f, 0f, -Kick * 0.09f);
            Quaternion rot = bobRot * Quaternion.Euler(carryRot) * kickRot;
            // The offhand pose mirrors the main hand's sideways motion.
            Vector3 offPos = offBase + new Vector3(-bob.x - carryPos.x, bob.y + carryPos.y, carryPos.z - Kick * 0.09f);
            Quaternion offRot = MirrorX(bobRot) * Quaternion.Euler(carryRot.x, -carryRot.y, -carryRot.z) * kickRot;
            // Aiming a gun pulls it 92% of the way to the centre of the view, slightly raised and
            // pulled back.
            if (Aiming && (arch == "pistol" || arch == "rifle"))
                pos = Vector3.Lerp(pos, new Vector3(0f, basePos.y + 0.045f, basePos.z - 0.06f), 0.92f);
            if (Reloading)
            {
                pos += new Vector3(0f, -0.12f, 0f);
                rot *= Quaternion.Euler(28f, 0f, 20f);
            }
            if (arch == "bow")
            {
                float draw = Charging ? Mathf.SmoothStep(0f, 1f, Charge01) : 0f;
                pos += new Vector3(0.02f, 0.06f, -0.03f) * draw;
                rot *= Quaternion.Euler(0f, 0f, 16f * draw);
            }
            // s peaks at 1 halfway through the swing and is 0 at both ends.
            float s = Mathf.Sin(swing * Mathf.PI);
            switch (arch)
            {
                case "sword":
                    rot *= Quaternion.Euler(70f * s, -55f * s * swingDir, 30f * s * swingDir);
                    pos += new Vector3(-0.22f * s * swingDir, 0.05f * s, 0.16f * s);
                    break;
                case "bomb":
                    rot *= Quaternion.Euler(-60f * s, 0f, 0f);
                    pos += new Vector3(0f, 0.18f * s, 0.12f * s);
                    break;
                case "staff":
                    rot *= Quaternion.Euler(22f * s, 0f, 0f);
                    pos += new Vector3(0f, 0f, 0.1f * s);
                    break;
                case "melee1h":
                {
                    // back completes a full sine cycle over the swing, adding a wind-back and
                    // follow-through on top of s.
                    float back = Mathf.Sin((1f - swing) * 2f * Mathf.PI);
                    rot *= Quaternion.Euler(62f * s, -32f * s * swingDir, -48f * back * swingDir);
                    pos += new Vector3((0.13f * back - 0.12f * s) * swingDir, 0.1f * back + 0.03f * s, 0.17f * s);
                    break;
                }
                case "melee2h":
                {
                    // p is swing progress from 0 to 1: lift for the first 0.35, strike over 0.35
                    // to 0.55, recovery after that. Example: at p 0.45, lift and hit are both 0.5.
                    float p = 1f - swing;
                    float lift = p < 0.35f ? Mathf.SmoothStep(0f, 1f, p / 0.35f)
                        : 1f - Mathf.SmoothStep(0f, 1f, (p - 0.35f) / 0.2f);
                    float hit = p < 0.35f ? 0f
                        : p < 0.55f ? Mathf.SmoothStep(0f, 1f, (p - 0.35f) / 0.2f)
                        : 1f - Mathf.SmoothStep(0f, 1f, (p - 0.55f) / 0.45f);
                    // swingDir flips on each swing, alternating two different two-handed strikes.
                    if (swingDir > 0f)
                    {
                        rot *= Quaternion.Euler(-34f * lift + 82f * hit, 0f, -8f * hit);
                        pos += new Vector3(-0.07f * hit, 0.15f * lift - 0.09f * hit, -0.06f * lift + 0.2f * hit);
                    }
                    else
                    {
                        rot *= Quaternion.Euler(34f * hit, 46f * lift - 72f * hit, -18f * lift + 50f * hit);
                        pos += new Vector3(0.09f * lift - 0.3f * hit, 0.03f * lift, -0.03f * lift + 0.15f * hit);
                    }
                    break;
                }
                case "dual":
                    // Dual wield alternates hands: positive swings move the main hand, negative
                    // swings the offhand.
                    if (swingDir > 0f)
                    {
                        rot *= Quaternion.Euler(72f * s, -30f * s, 22f * s);
                        pos += new Vector3(-0.13f * s, 0.07f * s, 0.19f * s);
                    }
                    else
                    {
                        offRot *= Quaternion.Euler(72f * s, 30f * s, -22f * s);
                        offPos += new Vector3(0.13f * s, 0.07f * s, 0.19f * s);
                    }
                    break;
            }
            BlockK = Mathf.MoveTowards(BlockK, Blocking ? 1f : 0f, dt * 7f);
            // Swords skip this pose because their block raises the shield below.
            if (BlockK > 0.001f && arch != "sword")
            {
                float k = Mathf.SmoothStep(0f, 1f, BlockK);
                switch (arch)
                {
                    case "staff":
                        rot *= Quaternion.Euler(-8f * k, 0f, 78f * k);
                        pos += new Vector3(-0.24f, 0.13f, 0.02f) * k;
                        break;
                    case "bomb":
                        rot *= Quaternion.Euler(-30f * k, 0f, 20f * k);
                        pos += new Vector3(-0.14f, 0.08f, -0.05f) * k;
                        break;
                    case "dual":
                        rot *= Quaternion.Euler(-12f * k, 0f, 52f * k);
                        pos += new Vector3(-0.15f, 0.13f, 0.03f) * k;
                        offRot *= Quaternion.Euler(-12f * k, 0f, -52f * k);
                        offPos += new Vector3(0.15f, 0.13f, 0.03f) * k;
                        break;
                    default:
                        rot *= Quaternion.Euler(-10f * k, 0f, 72f * k);
                        pos += new Vector3(-0.21f, 0.14f, 0.02f) * k;
                        break;
                }
            }
            // Casting raises the weapon and adds a small tremor that grows with cast progress;
            // channeling holds the full pose.
            if (Casting)
            {
                float t = Cast01;
                Vector3 raise = new Vector3(0f, 0.05f, -0.03f) * t;
                Vector3 shake = new Vector3(Mathf.Sin(Time.time * 47f), Mathf.Sin(Time.time * 61f), 0f) * (0.0025f * t);
                pos += raise + shake;
                rot *= Quaternion.Euler(-9f * t, 0f, 0f);
                offPos += raise - shake;
                offRot *= Quaternion.Euler(-9f * t, 0f, 0f);
            }
            else if (Channeling)
            {
                Vector3 raise = new Vector3(0f, 0.05f, -0.03f);
                Vector3 shake = new Vector3(Mathf.Sin(Time.time * 47f), Mathf.Sin(Time.time * 61f), 0f) * 0.002f;
                pos += raise + shake;
                rot *= Quaternion.Euler(-9f, 0f, 0f);
                offPos += raise - shake;
                offRot *= Quaternion.Euler(-9f, 0f, 0f);
            }
            // Holders chase the target pose at a rate of 18 per second, smoothing any sudden pose
            // changes.
            holder.localPosition = Vector3.Lerp(holder.localPosition, pos, dt * 18f);
            holder.localRotation = Quaternion.Slerp(holder.localRotation, rot, dt * 18f);
            offHolder.localPosition = Vector3.Lerp(offHolder.localPosition, offPos, dt * 18f);
            offHolder.localRotation = Quaternion.Slerp(offHolder.localRotation, offRot, dt * 18f);
            UpdateBow();
            // The shield moves toward the centre when blocking and otherwise rests at the lower
            // left, following the mirrored bob and carry.
            Vector3 shieldPos = (Blocking ? new Vector3(-0.06f, -0.16f, 0.46f) : new Vector3(-0.3f, -0.3f, 0.5f))
                + new Vector3(-bob.x, bob.y, 0f) + new Vector3(-carryPos.x, carryPos.y, carryPos.z) * 0.6f;
            shieldHolder.localPosition = Vector3.Lerp(shieldHolder.localPosition, shieldPos, dt * 14f);
            shieldHolder.localRotation = Quaternion.Slerp(shieldHolder.localRotation,
                MirrorX(bobRot) * Quaternion.Euler(Blocking ? 0f : 8f, Blocking ? 0f : 24f, 0f), dt * 14f);
        }

        /// <summary>
        /// Mirrors a rotation left to right, reflecting it across the local YZ plane by negating
        /// the y and z components.
        /// </summary>
        private static Quaternion MirrorX(Quaternion q) => new Quaternion(q.x, -q.y, -q.z, q.w);

        /// <summary>
        /// Computes camera-space motion from walking, running, turning and landing. It also updates
        /// the smoothed state kept between frames (moveK, runCarry, look lag, landK).
        /// </summary>
        private void BodyMotion(string arch, float dt, out Vector3 bob, out Quaternion bobRot, out Vector3 carryPos, out Vector3 carryRot)
        {
            float speed = pc.Speed;
            bool grounded = pc.Cc && pc.Cc.isGrounded;
            // Example: speed at 1.5 × BaseSpeed gives target 1.5; any speed under 0.4, airborne or
            // mounted gives 0.
            float target = grounded && !pc.Mounted && speed > 0.4f ? Mathf.Clamp(speed / Rules.BaseSpeed, 0.5f, 1.5f) : 0f;
            moveK = Mathf.MoveTowards(moveK, target, dt * 4f);
            // Aiming cuts bob to a quarter and blocking to 60%.
            float k = moveK * (Aiming ? 0.25f : Blocking ? 0.6f : 1f);
            float phase = pc.BobPhase - Mathf.PI * 0.25f - 0.3f;
            float cos = Mathf.Cos(phase);
            float absSin = Mathf.Abs(Mathf.Sin(phase));
            float bx = Grip.F("run.bob.x", 0.026f) * k;
            float by = Grip.F("run.bob.y", 0.02f) * k;
            // The side sway follows cos of the phase; the absolute sine dips twice per cycle, once
            // per step.
            bob = new Vector3(cos * bx, (0.5f - absSin) * by + Mathf.Sin(Time.time * 1.6f) * 0.004f, 0f);
            bobRot = Quaternion.Euler(Mathf.Sin(2f * phase) * 1.2f * k, -cos * 1.6f * k, cos * Grip.F("run.bob.roll", 3.2f) * k);
            if (Aiming || Blocking || Casting || Channeling || Charging || Reloading || swing > 0.02f || Kick > 0.08f)
                actT = Time.time;
            // Running needs grounded, unmounted speed above 1.15 × BaseSpeed and 0.35 s since the
            // last action pose.
            bool running = grounded && !pc.Mounted && speed > Rules.BaseSpeed * 1.15f && Time.time - actT > 0.35f;
            // The run pose blends in at 3 per second and out at 8 per second.
            runCarry = Mathf.MoveTowards(runCarry, running ? 1f : 0f, dt * (running ? 3f : 8f));
            FpCarry(arch, out carryPos, out carryRot);
            float carry = Mathf.SmoothStep(0f, 1f, runCarry);
            carryPos = Grip.V(arch + ".run.pos", carryPos) * carry;
            carryRot = Grip.V(arch + ".run.rot", carryRot) * carry;
            // The first frame only records the look angles so no lag appears from a zero start.
            if (!lookInit)
            {
                lookInit = true;
                lastYaw = pc.Yaw;
                lastPitch = pc.Pitch;
            }
            float dYaw = Mathf.DeltaAngle(lastYaw, pc.Yaw);
            float dPitch = Mathf.DeltaAngle(lastPitch, pc.Pitch);
            lastYaw = pc.Yaw;
            lastPitch = pc.Pitch;
            // Turn rate in degrees per second, with dt floored at 0.004 so tiny frames cannot blow
            // it up.
            float perSec = 1f / Mathf.Max(dt, 0.004f);
            float look = Grip.F("run.look", 0.012f);
            // Example: turning 2 degrees in a 0.016 s frame gives -2 × 62.5 × 0.012 = -1.5, within
            // the ±4 clamp.
            Vector2 lag = new Vector2(Mathf.Clamp(-dYaw * perSec * look, -4f, 4f), Mathf.Clamp(-dPitch * perSec * look, -3f, 3f));
            lookLag = Vector2.Lerp(lookLag, lag, Mathf.Clamp01(dt * 9f));
            bob += new Vector3(lookLag.x * 0.004f, -lookLag.y * 0.003f, 0f);
            bobRot *= Quaternion.Euler(lookLag.y, lookLag.x, -lookLag.x * 0.6f);
            // Airborne, it keeps the fastest downward speed seen so far in the fall.
            if (!grounded) airVy = Mathf.Min(airVy, pc.Cc ? pc.Cc.velocity.y : 0f);
            else if (!wasGround)
            {
                // Landing strength: falling at 6 units per second gives (6 - 2) / 8 = 0.5; falls
                // at 2 or slower add nothing.
                landK = Mathf.Max(landK, Mathf.Clamp01((-airVy - 2f) / 8f));
                airVy = 0f;
            }
            wasGround = grounded;
            landK = Mathf.MoveTowards(landK, 0f, dt * 3.5f);
            bob += new Vector3(0f, -0.05f * landK, 0f);
            bobRot *= Quaternion.Euler(7f * landK, 0f, 0f);
        }

        /// <summary>
        /// Run carry pose per archetype, before Grip overrides and blending.
        /// </summary>
        private static void FpCarry(string arch, out Vector3 pos, out Vector3 rot)
        {
            switch (arch)
            {
                case "pistol":
                    pos = new Vector3(-0.02f, -0.025f, -0.04f);
                    rot = new Vector3(10f, -16f, 14f);
                    return;
                case "rifle":
                    pos = new Vector3(-0.03f, -0.02f, -0.03f);
                    rot = new Vector3(6f, -16f, 14f);
                    return;
                case "bomb":
                    pos = new Vector3(0f, -0.035f, -0.04f);
                    rot = new Vector3(8f, -8f, 6f);
                    return;
                case "bow":
                    pos = new Vector3(-0.02f, -0.04f, -0.03f);
                    rot = new Vector3(8f, 0f, -12f);
                    return;
                case "melee2h":
                    pos = new Vector3(0.03f, -0.04f, -0.04f);
                    rot = new Vector3(6f, 0f, -14f);
                    return;
                case "sword":
                case "melee1h":
                case "dual":
                    pos = new Vector3(0.05f, -0.035f, -0.05f);
                    rot = new Vector3(6f, -4f, -22f);
                    return;
                default:
                    pos = new Vector3(0.03f, -0.04f, -0.04f);
                    rot = new Vector3(8f, -4f, -14f);
                    return;
            }
        }

        /// <summary>
        /// Finds an entity's head: the humanoid Head bone, else the first transform named with
        /// "head" that is not headwear, a headdress or a hat. Found heads are cached by instance
        /// id.
        /// </summary>
        private static Transform HeadOf(EntityView ev)
        {
            int id = ev.GetInstanceID();
            if (headBones.TryGetValue(id, out Transform head) && head) return head;
            head = null;
            Animator anim = ev.GetComponentInChildren<Animator>();
            if (anim && anim.isHuman) head = anim.GetBoneTransform(HumanBodyBones.Head);
            if (!head)
            {
                foreach (Transform t in ev.GetComponentsInChildren<Transform>())
                {
                    string n = t.name.ToLowerInvariant();
                    if (n.Contains("head") && !n.Contains("headwear") && !n.Contains("headdress") && !n.Contains("hat"))
                    {
                        head = t;
                        break;
                    }
                }
            }
            if (head) headBones[id] = head;
            return head;
        }

        /// <summary>
        /// Headshot test. The head sphere has radius max(0.16, 0.12 × height), centred slightly
        /// above the head bone. A ray passes if it comes within r ahead of its origin; otherwise
        /// the impact point must lie within 1.3 r. With no head found, hits on the top 20% of the
        /// height count.
        /// </summary>
        private static bool HeadHit(EntityView ev, Ray? ray, Vector3 point)
        {
            if (!ev) return false;
            float r = Mathf.Max(0.16f, ev.Height * 0.12f);
            Transform head = HeadOf(ev);
            if (!head) return point.y >= ev.transform.position.y + ev.Height * 0.8f;
            Vector3 c = head.position + Vector3.up * r * 0.35f;
            if (ray.HasValue)
            {
                Ray rr = ray.Value;
                float along = Vector3.Dot(c - rr.origin, rr.direction);
                if (along > 0f && Vector3.Distance(rr.origin + rr.direction * along, c) <= r) return true;
            }
            return Vector3.Distance(point, c) <= r * 1.3f;
        }

        /// <summary>
        /// Hitscan shot. It spends ammo on basic shots, spreads the ray, and looks first for a
        /// direct hit, then for a near miss on an entity. It sends the attack with an optional
        /// headshot flag and plays the tracer and impact.
        /// </summary>
        private void FireGun(float mult, string slot)
        {
            bool rifle = Fam.Arch == "rifle";
            if (Fam.Mag > 0 && slot == "b") Ammo--;
            // Aiming tightens spread: rifle 2.2 to 0.05 degrees, pistol 1.1 to 0.3.
            float spread = Aiming ? (rifle ? 0.05f : 0.3f) : (rifle ? 2.2f : 1.1f);
            Ray ray = AimRay(spread);
            Vector3 end = ray.origin + ray.direction * Fam.Range;
            int target = 0;
            bool struck = false;
            EntityView victim = null;
            // Slots other than "b" reach 12 units farther.
            if (Physics.Raycast(ray, out RaycastHit hit, slot == "b" ? Fam.Range : Fam.Range + 12f, Mask, QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
                struck = true;
                EntityView ev = hit.collider.GetComponentInParent<EntityView>();
                if (ev && ev.Attackable)
                {
                    target = ev.Id;
                    victim = ev;
                }
            }
            // No entity hit directly: a 0.45-radius sphere cast on the entity bit, out to just
            // past the first wall hit, forgives near misses.
            if (target == 0)
            {
                float reach = struck ? Vector3.Distance(ray.origin, end) + 0.6f : Fam.Range;
                if (Physics.SphereCast(ray.origin, 0.45f, ray.direction, out RaycastHit near, reach, 2048, QueryTriggerInteraction.Ignore))
                {
                    EntityView ev = near.collider.GetComponentInParent<EntityView>();
                    if (ev && ev.Attackable)
                    {
                        target = ev.Id;
                        end = near.point;
                        struck = true;
                        victim = ev;
                    }
                }
            }
            // Only basic shots can headshot; "h" is sent as the flag.
            bool head = slot == "b" && victim && HeadHit(victim, ray, end);
            Net.I.Send("atk", slot, target, 0, null, head ? "h" : null, end);
            if (target != 0) Game.I.Hud.HitMarker();
            // The surface collider and normal go to the impact effect only when no entity was hit.
            WeaponFx.Gun(Fam.Id, Muzzle, end, struck, target != 0, target == 0 ? hit.collider : null,
                target == 0 ? hit.normal : Vector3.zero, true);
            Kick = rifle ? 1.6f : 0.8f;
        }

        /// <summary>
        /// Tracer for shots seen from others, picked by whether the shot is heavy.
        /// </summary>
        public static void GunFx(Vector3 from, Vector3 to, bool impact, bool heavy)
        {
            WeaponFx.Gun(heavy ? "rifle" : "pistol", from, to, impact, false, null, Vector3.zero, false);
        }

        /// <summary>
        /// Fires an arrow whose speed and reported charge percent scale with the draw. Damage is
        /// reported from the projectile's hit callback, not at release.
        /// </summary>
        private void ReleaseBow(float charge)
        {
            Ray ray = AimRay();
            string fid = Fam.Id;
            int pct = Mathf.RoundToInt(charge * 100f);
            // Example: 5% charge flies at 0.45 + 0.55 × 0.05 ≈ 0.48 of ProjSpeed; full charge at
            // ProjSpeed.
            float speed = Fam.ProjSpeed * (0.45f + 0.55f * charge);
            Vector3 start = ray.origin + ray.direction * 0.6f + pc.Cam.transform.right * 0.12f;
            // The arrow starts beside the camera but is aimed at the crosshair's hit point, so it
            // converges on what the crosshair covers.
            Vector3 dir = AimDir(ray, start, Fam.Range);
            GameObject arrow = WeaponFx.Missile(null, fid, start, dir);
            // fresh means WeaponFx supplied a pooled missile, which must be handed back with
            // Release on impact.
            bool fresh = arrow;
            if (!fresh)
            {
                GameObject mesh = Art.Spawn("arrow", Vector3.zero, Quaternion.identity, null, false)
                    ?? Mats.Prim(PrimitiveType.Cube, null, Vector3.zero, new Vector3(0.03f, 0.03f, 0.8f), Mats.Lit(Color.white), false);
                Fx.Axes(mesh, out Vector3 along, out _, out _);
                arrow = new GameObject("Flecha");
                mesh.transform.SetParent(arrow.transform, false);
                mesh.transform.localRotation = Fx.Align(along, Mathf.Abs(along.y) > 0.5f ? Vector3.forward : Vector3.up, Vector3.forward, Vector3.up);
            }
            // Gravity 6, with a lifetime just long enough to cover Fam.Range plus 0.4 s.
            Projectile.Launch(arrow, start, dir * speed, 6f, Fam.Range / speed + 0.4f, (point, ev) =>
            {
                bool target = ev && ev.Attackable;
                bool head = target && HeadHit(ev, null, point);
                Net.I.Send("atk", "b", target ? ev.Id : 0, pct, null, head ? "h" : null, point);
                if (fresh) WeaponFx.Release(arrow);
                if (target) Game.I.Hud.HitMarker();
                if (!WeaponFx.BasicHit(fid, point))
                {
                    Fx.Play("fx_arrow_hit", point, Quaternion.identity, 1.2f, 0.5f, null);
                    Sfx.PlayAt("hit", point, 0.6f, null);
                }
            });
            if (!fresh || !SkillFields.HasSound(arrow)) Sfx.Play("bow", 1f, null);
            Kick = 0.5f;
        }

        /// <summary>
        /// Direction from start to the crosshair's hit point, or to the far end of the ray within
        /// range.
        /// </summary>
        private Vector3 AimDir(Ray ray, Vector3 start, float range)
        {
            Vector3 end = ray.origin + ray.direction * range;
            if (Physics.Raycast(ray, out RaycastHit hit, range, Mask, QueryTriggerInteraction.Ignore)) end = hit.point;
            return (end - start).normalized;
        }

        /// <summary>
        /// Crosshair target for ground skills. Its horizontal distance from the feet is clamped to
        /// range, then it is snapped to ground when a surface lies within 4 units; with no surface
        /// below it uses the zone height.
        /// </summary>
        private Vector3 AimPoint(Ray ray, Vector3 feet, float range)
        {
            Vector3 at = Physics.Raycast(ray, out RaycastHit hit, range, Mask, QueryTriggerInteraction.Ignore)
                ? hit.point : ray.origin + ray.direction * range;
            Vector3 flat = at - feet;
            flat.y = 0f;
            if (flat.magnitude > range)
            {
                flat = flat.normalized * range;
                at = feet + flat;
            }
            if (!Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit down, 40f, Game.GroundMask, QueryTriggerInteraction.Ignore))
                at.y = ZoneRuntime.GroundY(at.x, at.z, at.y + 30f);
            else if (Mathf.Abs(down.point.y - at.y) < 4f)
                at.y = down.point.y;
            return at;
        }

        /// <summary>
        /// Basic staff attack. It launches a gravity-free orb from the muzzle toward the crosshair
        /// and reports the hit with the entity id or 0. The fallback visuals are tinted with the
        /// family element colour.
        /// </summary>
        private void CastOrb()
        {
            Ray ray = AimRay();
            Vector3 from = Muzzle;
            swing = 1f;
            string fid = Fam.Id;
            Color ec = ElementColor(fid);
            Color ea = ElementAccent(fid);
            float speed = Fam.ProjSpeed > 0f ? Fam.ProjSpeed : 45f;
            float range = Fam.Range;
            Vector3 dir = AimDir(ray, from, range);
            GameObject orb = WeaponFx.Missile(null, fid, from, dir);
            bool fresh = orb;
            if (fresh) WeaponFx.Muzzle(fid, from, dir, true);
            else
            {
                orb = Art.Spawn("fx_magic_missile", from, Quaternion.identity, null, true);
                if (!orb)
                {
                    orb = Mats.Prim(PrimitiveType.Sphere, null, from, Vector3.one * 0.3f, Mats.Glow(ec, 3f), false);
                    Light light = orb.AddComponent<Light>();
                    light.color = ec;
                    light.range = 6f;
                    light.intensity = 2f;
                }
                Fx.Tint(orb, ec);
                Fx.Tint(Fx.Play("fx_magic_muzzle", from, pc.Cam.transform.rotation, 1f, 0.5f, null), ec);
            }
            // No gravity; the lifetime equals the time to cover Fam.Range.
            Projectile.Launch(orb, from, dir * speed, 0f, range / speed, (point, ev) =>
            {
                Net.I.Send("atk", "b", ev && ev.Attackable ? ev.Id : 0, 0, null, null, point);
                if (fresh) WeaponFx.Release(orb);
                if (ev && ev.Attackable) Game.I.Hud.HitMarker();
                if (!WeaponFx.BasicHit(fid, point))
                {
                    Fx.Tint(Fx.Play("fx_magic_hit", point, Quaternion.identity, 2f, 0.7f, null), ec);
                    Fx.Flash(point, ea, 5f, 0.15f);
                    Sfx.PlayAt("magic", point, 0.7f, null);
                }
            });
            if (!fresh || !SkillFields.HasSound(orb)) Sfx.Play("magic", 0.7f, null);
            Kick = 0.3f;
        }

        /// <summary>
        /// Throws an arcing bomb or flask, tracked in Bombs until it lands. It reports only the
        /// landing point (target 0), and the skill's own impact effect replaces the basic explosion
        /// when sk is given.
        /// </summary>
        private void ThrowBomb(string slot, SkillDef sk, float power, float size)
        {
            Ray ray = AimRay();
            swing = 1f;
            Vector3 start = ray.origin + ray.direction * 0.7f + Vector3.down * 0.15f;
            // Any bomb family other than "bomb" throws a flask that splashes instead of exploding.
            bool flask = Fam.Id != "bomb";
            float radius = sk != null ? sk.Radius : Fam.Radius;
            // Fallback chain: the flask's own model, then the basic bomb, then a black sphere.
            GameObject bomb = (flask ? Art.Spawn("w_" + Fam.Id + "_" + Item.Tier, start, Quaternion.identity, null, false) : null)
                ?? Art.Spawn("w_bomb_1", start, Quaternion.identity, null, false)
                ?? Mats.Prim(PrimitiveType.Sphere, null, start, Vector3.one * 0.3f, Mats.Lit(Color.black), false);
            bomb.transform.localScale *= size;
            if (!flask) Art.Spawn("fx_fuse", start, Quaternion.identity, bomb.transform, false);
            int bid = ++bombSeq;
            Bombs[bid] = new BombMark { Body = bomb.transform };
            // Lofts the throw by adding 0.28 up to the aim direction; ArcPoint uses the same loft,
            // gravity and step so previews match.
            Vector3 dir = (ray.direction + Vector3.up * 0.28f).normalized;
            float speed = (Fam.ProjSpeed > 0f ? Fam.ProjSpeed : 20f) * power;
            string fid = Fam.Id;
            Vector3 from = pc.transform.position;
            // Gravity 17 and a 4 s lifetime. AlignToVelocity is turned off so the bomb keeps its
            // spawn orientation.
            Projectile.Launch(bomb, start, dir * speed, 17f, 4f, (point, ev) =>
            {
                Bombs.Remove(bid);
                Net.I.Send("atk", slot, 0, 0, null, null, point);
                if (sk != null)
                {
                    ImpactFx(sk, from, point);
                    return;
                }
                if (WeaponFx.BasicHit(fid, point)) return;
                if (flask) Splash(point, radius, FlaskColor);
                else Explosion(point, radius, "fx_explosion");
            }).AlignToVelocity = false;
            Sfx.Play("swing", 1f, null);
            Kick = 0.4f;
        }

        /// <summary>
        /// Effect scale is radius / 4.5, so a 4.5-unit radius plays at scale 1.
        /// </summary>
        public static void Explosion(Vector3 point, float radius, string fx)
        {
            Fx.Play(fx, point + Vector3.up * 0.2f, Quaternion.identity, 3f, radius / 4.5f, null);
            Fx.Flash(point + Vector3.up, new Color(1f, 0.6f, 0.3f), radius * 3f, 0.2f);
            Sfx.PlayAt("boom", point, 1f, null);
        }

        /// <summary>
        /// Tinted explosion with a ground ring matching the radius.
        /// </summary>
        private static void TintedBurst(Vector3 point, float radius, string fx, Color main, Color accent, string sound)
        {
            Fx.Tint(Fx.Play(fx, point + Vector3.up * 0.2f, Quaternion.identity, 3f, radius / 4.5f, null), main);
            Fx.Flash(point + Vector3.up, accent, radius * 3f, 0.25f);
            Fx.Ring(Ground(point), accent, radius, 0.4f);
            Sfx.PlayAt(sound, point, 1f, null);
        }

        /// <summary>
        /// Frost and coral share one explosion sound, and life uses the heal sound.
        /// </summary>
        public static void ElementExplosion(Vector3 point, float radius, string fx, string famId)
        {
            string sound = famId == "frost" || famId == "coral" ? "boom_frost"
                : famId == "occult" ? "boom_occult"
                : famId == "life" ? "heal" : "boom_fire";
            TintedBurst(point, radius, fx, ElementColor(famId), ElementAccent(famId), sound);
        }

        /// <summary>
        /// Radii below 1 are raised to 1 so small splashes stay visible.
        /// </summary>
        public static void Splash(Vector3 point, float radius, Color c)
        {
            TintedBurst(point, Mathf.Max(1f, radius), "fx_magic_hit", c, c, "hit");
        }

        /// <summary>
        /// Generic impact used when WeaponFx has none. Heal and non-damaging skills get support
        /// effects, radius 0 gives a small hit, and arrow rain, staff, flask and plain explosions
        /// follow in that order.
        /// </summary>
        public static void SkillImpact(SkillDef sk, Vector3 point)
        {
            if (WeaponFx.Impact(sk, null, false, point, point)) return;
            WeaponFamily fam = FamilyOf(sk);
            if (sk.Heal > 0f || sk.Mult <= 0f)
            {
                SupportFx(sk, point, fam);
                return;
            }
            if (sk.Radius <= 0f)
            {
                Fx.Play(sk.Fx, point + Vector3.up * 1.1f, Quaternion.identity, 1.5f, 1.2f, null);
                Sfx.PlayAt("swing", point, 1f, null);
                return;
            }
            if (sk.Fx == "fx_arrow_rain")
            {
                ArrowRain(point, sk.Radius);
                return;
            }
            if (fam != null && fam.Arch == "staff")
            {
                ElementExplosion(point, sk.Radius, sk.Fx, fam.Id);
                return;
            }
            if (fam != null && fam.Arch == "bomb" && fam.Id != "bomb")
            {
                TintedBurst(point, sk.Radius, sk.Fx, FlaskColor, FlaskColor, "boom_flask");
                return;
            }
            Explosion(point, sk.Radius, sk.Fx);
        }

        /// <summary>
        /// Heal or buff burst at ground level. The stock heal effect plays for heals or when the
        /// skill has no effect of its own; its own effect is tinted only for staff families.
        /// </summary>
        public static void SupportFx(SkillDef sk, Vector3 point, WeaponFamily fam = null)
        {
            Vector3 at = Ground(point);
            float ring = Mathf.Max(1.5f, sk.Radius);
            float scale = Mathf.Max(1f, sk.Radius / 4.5f);
            bool own = !string.IsNullOrEmpty(sk.Fx) && sk.Fx != "fx_heal";
            if (sk.Heal > 0f || !own) Fx.Play("fx_heal", at + Vector3.up * 0.1f, Quaternion.identity, 3f, scale, null);
            if (own)
                Tinted(Fx.Play(sk.Fx, at + Vector3.up * 0.2f, Quaternion.identity, 3f, scale, null),
                    fam != null && fam.Arch == "staff", ElementColor(fam != null ? fam.Id : ""));
            Fx.Ring(at, HealColor, ring, 0.6f);
            Fx.Flash(at + Vector3.up, ElementAccent("life"), Mathf.Max(6f, ring * 3f), 0.3f);
            Sfx.PlayAt(sk.Heal > 0f ? "heal" : "buff", point, 0.6f, null);
        }

        /// <summary>
        /// Starts a melee swing. The hit resolves later in ResolveMelee after a wind-up: 0.24 s for
        /// two-handed, 0.1 s for one-handed and dual, 0.14 s otherwise. Two-handed slash effects
        /// wait for that moment too.
        /// </summary>
        private void Swing()
        {
            string arch = Fam.Arch;
            bool heavy = arch == "melee2h";
            swing = 1f;
            swingDir = -swingDir;
            Sfx.Play("swing", 1f, null);
            pendingMeleeAt = Time.time + (heavy ? 0.24f : arch == "melee1h" || arch == "dual" ? 0.1f : 0.14f);
            if (!heavy) SlashFx(0.8f);
        }

        /// <summary>
        /// Family slash effect with a blade trail when available, otherwise a stock slash in front
        /// of the camera tilted by swing direction.
        /// </summary>
        private void SlashFx(float scale)
        {
            if (WeaponFx.Slash(Fam.Id, pc.transform, true, swingDir > 0f ? 28f : -28f))
            {
                BladeTrail(0.3f);
                return;
            }
            Transform cam = pc.Cam.transform;
            Fx.Play("fx_slash", cam.position + cam.forward * 1.3f + Vector3.down * 0.25f,
                cam.rotation * Quaternion.Euler(0f, 0f, swingDir > 0f ? 30f : -30f), 0.8f, scale, null);
        }

        /// <summary>
        /// Applies a pending melee hit. It sends the attack toward the target id or 0, always
        /// reporting a point Fam.Range ahead, and plays hit effects only when something was struck.
        /// </summary>
        private void ResolveMelee()
        {
            bool heavy = Fam.Arch == "melee2h";
            if (heavy)
            {
                SlashFx(1.15f);
                Kick = 0.7f;
            }
            EntityView target = MeleeTarget(Fam.Range + 0.6f);
            Vector3 flat = pc.Cam.transform.forward;
            flat.y = 0f;
            flat.Normalize();
            Net.I.Send("atk", "b", target ? target.Id : 0, 0, null, null, pc.transform.position + flat * Fam.Range);
            if (!target) return;
            Game.I.Hud.HitMarker();
            GameObject fx = WeaponFx.MeleeHit(Fam.Id, target, pc.transform.position);
            if (!fx) Fx.Play("fx_sword_hit", target.Center, Quaternion.identity, 1f, heavy ? 0.9f : 0.6f, null);
            if (!SkillFields.HasSound(fx)) Sfx.Play("hit", 1f, null);
        }

        /// <summary>
        /// Uses a 0.7-radius sphere along the crosshair, started 0.3 behind the camera, then the
        /// nearest attackable entity in front within range.
        /// </summary>
        private EntityView MeleeTarget(float range)
        {
            Ray ray = AimRay();
            if (Physics.SphereCast(ray.origin - ray.direction * 0.3f, 0.7f, ray.direction, out RaycastHit hit, range, 2048, QueryTriggerInteraction.Ignore))
            {
                EntityView ev = hit.collider.GetComponentInParent<EntityView>();
                if (ev && ev.Attackable) return ev;
            }
            return Game.I.Entities.NearestAttackable(pc.transform.position, range, pc.Cam.transform.forward, 0.3f);
        }

        /// <summary>
        /// Example: HpCost 0.1 with MaxHp 250 costs 25, rounded up; 0 when there is no cost.
        /// </summary>
        public static int HpCostOf(SkillDef sk, SelfState self) =>
            sk == null || !(sk.HpCost > 0f) ? 0 : Mathf.CeilToInt(sk.HpCost * self.MaxHp);

        /// <summary>
        /// Health must stay above the cost, so a skill cannot drop the player to zero.
        /// </summary>
        private bool LacksHp(SkillDef sk)
        {
            SelfState self = Net.I.Self;
            return sk.HpCost > 0f && !(self.Hp > HpCostOf(sk, self));
        }

        /// <summary>
        /// Checks unlock, silence, shield need, cooldown or busy, then health cost, each failing
        /// with a message except the cooldown. Skills with a cast time start casting; others fire
        /// at once.
        /// </summary>
        public void TrySkill(int i)
        {
            SelfState self = Net.I.Self;
            float now = Time.time;
            if (Fam == null || Fam.Skills == null || i < 0 || i >= Fam.Skills.Length || i >= ReadyAt.Length) return;
            // Falls back to the family's base skill when the loadout lacks the slot.
            SkillDef sk = Sk(i) ?? Fam.Skills[i];
            if (self.MasteryOf(Fam.Id) < sk.Unlock)
            {
                Game.I.Hud.Message(sk.Name + " libera na maestria " + sk.Unlock + ".");
                return;
            }
            if (self.Silenced)
            {
                Game.I.Hud.Message("Silenciado: sem habilidades por um instante.");
                return;
            }
            if (sk.NeedShield && !Hud.HasShield(self))
            {
                Game.I.Hud.Message(sk.Name + " exige um Escudo na mão secundária.");
                return;
            }
            if (now < ReadyAt[i] || Casting || Channeling) return;
            if (LacksHp(sk))
            {
                Game.I.Hud.Message("Vida insuficiente para usar " + sk.Name + ".");
                return;
            }
            if (sk.Cast > 0f)
            {
                BeginCast(i, sk);
                return;
            }
            FireSkill(i);
        }

        /// <summary>
        /// Ground-marker radius for the cast preview; 0 means no ring.
        /// </summary>
        private float RingRadius(SkillDef sk)
        {
            if (sk.Kind == "ground" || sk.Kind == "leap" || sk.Kind == "field")
                return sk.Radius > 0f ? sk.Radius : Mathf.Max(1f, sk.Width * 0.5f);
            if (sk.Kind == "proj") return Mathf.Max(1f, sk.Radius);
            if (sk.Kind == "self" && sk.Radius > 0f) return sk.Radius;
            if (sk.Kind == "cone" && sk.Angle >= 359f) return sk.Range;
            return 0f;
        }

        /// <summary>
        /// Where the preview ring sits: the aim point, the bomb arc's landing for arc projectiles,
        /// or the feet.
        /// </summary>
        private Vector3 RingPoint(SkillDef sk, Ray ray, Vector3 feet)
        {
            if (sk.Kind == "ground" || sk.Kind == "leap" || sk.Kind == "field") return AimPoint(ray, feet, sk.Range);
            if (sk.Kind == "proj") return Fam.Arc ? ArcPoint(ray, 1f) : AimPoint(ray, feet, sk.Range);
            return feet;
        }

        /// <summary>
        /// Steps the bomb flight in 0.04 s steps for up to 4 s, stopping at the first ground-layer
        /// hit or where it drops below the zone ground height.
        /// </summary>
        private Vector3 ArcPoint(Ray ray, float power)
        {
            Vector3 pos = ray.origin + ray.direction * 0.7f + Vector3.down * 0.15f;
            Vector3 vel = (ray.direction + Vector3.up * 0.28f).normalized * ((Fam.ProjSpeed > 0f ? Fam.ProjSpeed : 20f) * power);
            for (float t = 0f; t < 4f; t += 0.04f)
            {
                Vector3 next = pos + vel * 0.04f;
                vel += Vector3.down * 17f * 0.04f;
                if (Physics.Linecast(pos, next, out RaycastHit hit, Game.GroundMask, QueryTriggerInteraction.Ignore))
                    return hit.point;
                float ground = ZoneRuntime.GroundY(next.x, next.z, next.y + 3f);
                if (next.y <= ground)
                {
                    next.y = ZoneRuntime.GroundY(next.x, next.z, next.y + 3f);
                    return next;
                }
                pos = next;
            }
            return pos;
        }

        /// <summary>
        /// Cast glow colour: heals are green, then staff element, flask, gun or bomb, bow, and a
        /// warm default.
        /// </summary>
        private Color CastColor(SkillDef sk)
        {
            if (sk.Heal > 0f) return HealColor;
            string arch = Fam.Arch;
            if (arch == "staff") return ElementColor(Fam.Id);
            if (arch == "bomb" && Fam.Id != "bomb") return FlaskColor;
            if (arch == "pistol" || arch == "rifle" || arch == "bomb") return new Color(1f, 0.7f, 0.3f);
            if (arch == "bow") return new Color(0.7f, 1f, 0.6f);
            return new Color(1f, 0.92f, 0.65f);
        }

        /// <summary>
        /// Starts a timed cast. It tells the server with "cast", then builds the glow and light,
        /// the ground ring and the aim shape, and plays a start sound. castDur scales with CastMul
        /// floored at 0.3, but the visuals last sk.Cast plus slack.
        /// </summary>
        private void BeginCast(int i, SkillDef sk)
        {
            castSlot = i;
            castSk = sk;
            castStart = Time.time;
            castDur = sk.Cast * Mathf.Max(0.3f, Net.I.Self.CastMul);
            castFxNext = 0f;
            Ray ray = AimRay();
            Vector3 feet = pc.transform.position;
            Vector3 flat = pc.Cam.transform.forward;
            flat.y = 0f;
            flat.Normalize();
            bool aimed = sk.Kind == "ground" || sk.Kind == "leap" || sk.Kind == "field";
            Vector3 at = RingPoint(sk, ray, feet);
            Net.I.Send("cast", (i + 1).ToString(), 0, 0, null, null, aimed ? at : feet + flat);
            Color col = CastColor(sk);
            // Prep effect chain: SkillFields, then WeaponFx, then a charge glow, then a plain
            // glowing sphere; the light attaches to whichever exists.
            castPrep = SkillFields.Prepare(sk, holder, sk.Cast + CastSlack, true, castLocal)
                ?? WeaponFx.Prepare(sk, holder, sk.Cast + CastSlack, true, castLocal);
            PrepBegin(sk, at);
            if (castPrep) castLight = castPrep.AddComponent<Light>();
            else if ((castGlow = SkillFields.Spawn(CastGlow.ChargeName(col), holder.position, Quaternion.identity, 0.1f, sk.Cast + CastSlack + 1f, true, holder)) != null)
            {
                castGlowLib = true;
                castGlow.transform.localPosition = castLocal;
                foreach (var t in castGlow.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
                castLight = castGlow.AddComponent<Light>();
            }
            else
            {
                castGlowLib = false;
                castGlow = Mats.Prim(PrimitiveType.Sphere, holder, castLocal, Vector3.one * 0.02f, Mats.Glow(col, 3f), false);
                castGlow.name = "Conjuração";
                castGlow.layer = 2;
                Renderer r = castGlow.GetComponent<Renderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                Collider c = castGlow.GetComponent<Collider>();
                if (c) c.enabled = false;
                castLight = castGlow.AddComponent<Light>();
            }
            castLight.color = col;
            castLight.range = 1.2f;
            castLight.intensity = 0.6f;
            float ring = RingRadius(sk);
            Color tele = IsSupport(sk) ? new Color(0.4f, 1f, 0.5f) : new Color(0.45f, 0.85f, 1f);
            if (ring > 0f) castRing = Telegraph.Create(at, ring, sk.Cast + CastSlack, tele);
            // Directional skills get a cone or line preview that follows the camera while casting.
            if (sk.Kind == "cone" && sk.Angle < 359f) castShape = AimShape.Cone(sk.Range, sk.Angle, tele);
            else if (sk.Kind == "line") castShape = AimShape.Line(sk.Range, Mathf.Max(1.2f, sk.Width), tele);
            else if (sk.Kind == "bolt" || sk.Kind == "volley") castShape = AimShape.Line(sk.Range, BoltWidth(sk), tele);
            else if (sk.Kind == "roll") castShape = AimShape.Line(sk.Range, Mathf.Max(1.2f, sk.Radius * 2f), tele);
            if (castShape) castShape.Set(feet, flat);
            Sfx.Play(sk.Ult ? "charge" : Fam.Arch == "staff" ? "magic" : "pick", sk.Ult ? 0.6f : 0.35f, null);
        }

        /// <summary>
        /// Each frame it moves the preview to the current aim, grows the glow and light with
        /// progress, and pulses staff or heal sparks every 0.28 s. After castDur plus CastSlack it
        /// ends the cast and fires the slot, checking the health cost again first.
        /// </summary>
        private void UpdateCast(float now)
        {
            SkillDef sk = castSk;
            float k = Cast01;
            if (castRing || castZone)
            {
                Vector3 at = RingPoint(sk, AimRay(), pc.transform.position);
                if (castRing) castRing.MoveTo(at);
                PrepMove(at);
            }
            if (castShape) castShape.Set(pc.transform.position, pc.Cam.transform.forward);
            float pulse = 1f + Mathf.Sin(now * 22f) * 0.12f;
            if (castGlow)
            {
                castGlow.transform.localPosition = castLocal;
                castGlow.transform.localScale = Vector3.one * (castGlowLib
                    ? Mathf.Lerp(0.08f, 0.22f, k)
                    : Mathf.Lerp(0.02f, 0.075f, k) * pulse);
            }
            if (castLight)
            {
                castLight.intensity = Mathf.Lerp(0.6f, 3.2f, k) * pulse;
                castLight.range = Mathf.Lerp(1.2f, 3.5f, k);
            }
            if (now >= castFxNext)
            {
                castFxNext = now + 0.28f;
                if (Fam.Arch == "staff" || sk.Heal > 0f)
                {
                    if (!castPrep)
                        Fx.Tint(Fx.Play("fx_magic_muzzle", holder.TransformPoint(castLocal), pc.Cam.transform.rotation, 0.6f, 0.2f + 0.3f * k, holder), CastColor(sk));
                    Sfx.Play("magic", 0.08f + 0.14f * k, null);
                }
            }
            if (now < castStart + castDur + CastSlack) return;
            // The slot is read before EndCast resets castSlot to -1.
            int slot = castSlot;
            EndCast();
            if (LacksHp(sk))
            {
                Game.I.Hud.Message("Vida insuficiente para usar " + sk.Name + ".");
                return;
            }
            FireSkill(slot);
        }

        private void EndCast()
        {
            castSlot = -1;
            castSk = null;
            if (castGlow) Destroy(castGlow);
            castGlow = null;
            if (castPrep) Destroy(castPrep);
            castPrep = null;
            castLight = null;
            PrepEnd();
            if (castRing) castRing.Cancel();
            castRing = null;
            if (castShape) castShape.Cancel();
            castShape = null;
        }

        /// <summary>
        /// Aborts a running cast, clears queued bot skills and, if alive, tells the player. With no
        /// cast running it does nothing.
        /// </summary>
        public void CancelCast()
        {
            if (castSlot < 0) return;
            EndCast();
            botQueue.Clear();
            Sfx.Play("pick", 0.3f, null);
            if (!Net.I.Self.Dead && Game.I.Hud) Game.I.Hud.Message("Conjuração interrompida.");
        }

        /// <summary>
        /// Sends the skill's attack and plays its effects by Kind, then starts the cooldown and
        /// applies the passive and charge adjustments. Unknown kinds send nothing but still start
        /// the cooldown.
        /// </summary>
        private void FireSkill(int i)
        {
            SelfState self = Net.I.Self;
            float now = Time.time;
            if (Fam == null || Fam.Skills == null || i < 0 || i >= Fam.Skills.Length || i >= ReadyAt.Length) return;
            SkillDef sk = Sk(i) ?? Fam.Skills[i];
            string slot = (i + 1).ToString();
            string arch = Fam.Arch;
            Transform cam = pc.Cam.transform;
            Ray ray = AimRay();
            Vector3 flat = cam.forward;
            flat.y = 0f;
            flat.Normalize();
            Vector3 feet = pc.transform.position;
            switch (sk.Kind)
            {
                case "cone":
                case "line":
                {
                    Vector3 end = feet + flat * sk.Range;
                    Net.I.Send("atk", slot, 0, 0, null, null, end);
                    CastFx(sk, feet, flat, end, ray.direction);
                    Kick = 1.6f;
                    swing = 1f;
                    if (Fam.Melee) swingDir = -swingDir;
                    break;
                }
                case "ground":
                {
                    Vector3 at = AimPoint(ray, feet, sk.Range);
                    Net.I.Send("atk", slot, 0, 0, null, null, at);
                    CastFx(sk, feet, flat, at, ray.direction);
                    swing = 1f;
                    Kick = 0.8f;
                    break;
                }
                case "bolt":
                case "roll":
                    Net.I.Send("atk", slot, 0, 0, null, null, feet + flat * sk.Range);
                    Sfx.Play(arch == "staff" ? "magic" : "swing", 1f, null);
                    Kick = 1.6f;
                    swing = 1f;
                    break;
                case "field":
                    Net.I.Send("atk", slot, 0, 0, null, null, AimPoint(ray, feet, sk.Range));
                    Sfx.Play(arch == "staff" ? "magic" : "swing", 1f, null);
                    swing = 1f;
                    Kick = 0.8f;
                    break;
                case "volley":
                    Net.I.Send("atk", slot, 0, 0, null, null, feet + flat * sk.Range);
                    Sfx.Play(arch == "staff" ? "magic" : "swing", 1f, null);
                    // Volley keeps a channel open for sk.Dur, during which VolleyShot adds recoil
                    // per shot.
                    BeginChannel(sk);
                    swing = 1f;
                    Kick = 0.8f;
                    break;
                case "proj":
                {
                    // Arc families throw a larger bomb for projectile skills.
                    if (Fam.Arc)
                    {
                        ThrowBomb(slot, sk, 1f, 2f);
                        break;
                    }
                    if (arch == "staff")
                    {
                        Color col = sk.Heal > 0f || sk.Mult <= 0f ? HealColor : ElementColor(Fam.Id);
                        float speed = Fam.ProjSpeed > 0f ? Fam.ProjSpeed : 45f;
                        Vector3 from = Muzzle;
                        Vector3 dir = AimDir(ray, from, sk.Range);
                        swing = 1f;
                        GameObject orb = WeaponFx.Missile(sk, Fam.Id, from, dir);
                        bool fresh = orb;
                        if (fresh) WeaponFx.Launch(sk, pc.transform, true, feet, feet + flat * sk.Range, from);
                        else
                        {
                            orb = Art.Spawn("fx_magic_missile", from, Quaternion.identity, null, true)
                                ?? Mats.Prim(PrimitiveType.Sphere, null, from, Vector3.one * 0.4f, Mats.Glow(col, 3f), false);
                            orb.transform.localScale *= 1.8f;
                            Fx.Tint(orb, col);
                            Fx.Tint(Fx.Play("fx_magic_muzzle", from, cam.rotation, 1f, 0.7f, null), col);
                        }
                        if (!fresh || !SkillFields.HasSound(orb)) Sfx.Play("magic", 1f, null);
                        Projectile.Launch(orb, from, dir * speed, 0f, sk.Range / speed, (point, ev) =>
                        {
                            Net.I.Send("atk", slot, 0, 0, null, null, point);
                            if (fresh) WeaponFx.Release(orb);
                            ImpactFx(sk, feet, point);
                        });
                        break;
                    }
                    // Non-staff projectiles are hitscan to the aim point.
                    Vector3 target = AimPoint(ray, feet, sk.Range);
                    Net.I.Send("atk", slot, 0, 0, null, null, target);
                    Vector3 fxFrom = FxMuzzle;
                    if (!WeaponFx.Shoot(sk, pc.transform, true, feet, fxFrom, target, false))
                    {
                        GunFx(fxFrom, target, true, true);
                        SkillImpact(sk, target);
                    }
                    Kick = 2f;
                    break;
                }
                case "self":
                    Net.I.Send("atk", slot, 0, 0, null, null, feet + flat);
                    CastFx(sk, feet, flat, feet, ray.direction);
                    swing = 1f;
                    break;
                case "backstep":
                    Net.I.Send("atk", slot, 0, 0, null, null, feet + flat);
                    pc.Dash(-flat, sk.StepDist);
                    if (!WeaponFx.Skill(sk, pc.transform, true, feet, flat, feet, Muzzle, ray.direction))
                        Fx.Play(sk.Fx, feet, Quaternion.identity, 1.5f, 1f, null);
                    Sfx.Play("swing", 1f, null);
                    break;
                case "leap":
                {
                    Vector3 land = AimPoint(ray, feet, sk.Range);
                    bool dash = sk.Radius <= 0f;
                    Sfx.Play("swing", 1f, null);
                    WeaponFx.Launch(sk, pc.transform, true, feet, land, Muzzle);
                    // A leap with no radius is a quick dash; with a radius it is a high arc, and
                    // damage is sent on landing.
                    pc.Leap(land, dash ? 0.32f : 0.5f, dash ? 0.5f : 2.6f, () =>
                    {
                        Net.I.Send("atk", slot, 0, 0, null, null, pc.transform.position);
                        ImpactFx(sk, feet, pc.transform.position);
                        Kick = dash ? 1f : 2f;
                        if (dash) swing = 1f;
                    });
                    break;
                }
                case "hook":
                    StartCoroutine(HookRoutine(sk, slot, ray, flat));
                    break;
                case "dash":
                    FireDash(sk, slot, feet, flat);
                    break;
            }
            AfterFire(sk, feet, flat);
            float cd = sk.Cd * self.CdMul * (sk.Tag("mobilidade") ? self.MobCdMul : 1f);
            ReadyAt[i] = now + cd;
            CdTotal[i] = cd;
            // Runs after the cooldown is set, because both adjustments rewrite that fresh value.
            PassiveCd(i);
        }

        /// <summary>
        /// Channels only when the skill has a duration; the line preview follows the camera each
        /// Update.
        /// </summary>
        private void BeginChannel(SkillDef sk)
        {
            EndChannel();
            if (sk.Dur <= 0f) return;
            chanSk = sk;
            chanStart = Time.time;
            chanUntil = chanStart + sk.Dur;
            chanShape = AimShape.Line(sk.Range, BoltWidth(sk), new Color(0.45f, 0.85f, 1f));
            chanShape.Set(pc.transform.position, pc.Cam.transform.forward);
        }

        private void EndChannel()
        {
            chanSk = null;
            if (chanShape) chanShape.Cancel();
            chanShape = null;
        }

        /// <summary>
        /// Recoil from each volley shot; Kick is only raised, never lowered.
        /// </summary>
        public void VolleyShot()
        {
            Kick = Mathf.Max(Kick, 0.9f);
            swing = 1f;
        }

        /// <summary>
        /// Generic skill visuals, static so events from any caster can use them. WeaponFx gets the
        /// first chance except for hooks; the fallback is chosen by Kind and the family's
        /// archetype.
        /// </summary>
        public static void SkillFx(SkillDef sk, Vector3 feet, Vector3 flat, Vector3 point, Vector3 muzzle, Vector3 aimDir)
        {
            if (sk != null && sk.Kind != "hook" && WeaponFx.Skill(sk, null, false, feet, flat, point, muzzle, aimDir)) return;
            WeaponFamily fam = FamilyOf(sk);
            string arch = fam != null ? fam.Arch : "";
            string famId = fam != null ? fam.Id : "";
            bool staff = arch == "staff";
            bool melee = fam != null && fam.Melee;
            bool gun = arch == "pistol" || arch == "rifle" || (arch == "bomb" && famId == "bomb");
            Color main = ElementColor(famId);
            Color accent = ElementAccent(famId);
            Color warm = new Color(1f, 0.8f, 0.5f);
            switch (sk.Kind)
            {
                case "cone":
                {
                    if (sk.Angle >= 359f)
                    {
                        Tinted(Fx.Play(sk.Fx, feet + Vector3.up * 0.6f, Quaternion.identity, 3f, Mathf.Max(1f, sk.Range / 4.5f), null), staff, main);
                        Fx.Flash(feet + Vector3.up, staff ? accent : warm, sk.Range * 2.5f, 0.2f);
                        if (gun)
                        {
                            // A full-circle gun burst fires 16 tracers 22.5 degrees apart.
                            for (int k = 0; k < 16; k++)
                            {
                                Vector3 dir = Quaternion.Euler(0f, k * 22.5f, 0f) * Vector3.forward;
                                Fx.Tracer(feet + Vector3.up * 1.3f, feet + Vector3.up * 1.2f + dir * sk.Range, new Color(1f, 0.85f, 0.45f), 0.06f, 0.18f);
                            }
                        }
                        Sfx.PlayAt(gun ? "boom" : staff ? "magic" : "swing", feet, 1f, null);
                        return;
                    }
                    bool bow = arch == "bow";
                    int rays = gun || bow ? 9 : 0;
                    for (int k = 0; k < rays; k++)
                    {
                        // Spreads tracers evenly across the cone. Example: 9 rays over 60 degrees
                        // are 7.5 degrees apart.
                        Vector3 dir = Quaternion.Euler(0f, Mathf.Lerp(-sk.Angle / 2f, sk.Angle / 2f, (float)k / (rays - 1)), 0f) * flat;
                        Fx.Tracer(muzzle, muzzle + dir * sk.Range,
                            bow ? new Color(0.75f, 1f, 0.65f) : new Color(1f, 0.85f, 0.45f),
                            bow ? 0.035f : 0.05f, bow ? 0.22f : 0.14f);
                    }
                    if (staff)
                    {
                        for (int r = 1; r <= 3; r++)
                        {
                            float s = r / 3f;
                            float dist = sk.Range * (0.18f + 0.72f * s);
                            float spread = sk.Angle * 0.5f * 0.6f * s;
                            // The staff cone grows in three rings: one effect at the near ring,
                            // three fanned effects on each farther ring.
                            foreach (float yaw in r == 1 ? new float[1] : new[] { -spread, 0f, spread })
                            {
                                Vector3 at = feet + Quaternion.Euler(0f, yaw, 0f) * flat * dist;
                                at.y = ZoneRuntime.GroundY(at.x, at.z, feet.y + 3f) + 0.9f;
                                Tinted(Fx.Play(sk.Fx, at, Quaternion.LookRotation(flat), 2f, Mathf.Max(0.5f, sk.Range / 14f) * (0.6f + 0.4f * s), null), true, main);
                            }
                        }
                    }
                    else
                    {
                        Tinted(Fx.Play(sk.Fx, feet + flat * Mathf.Min(sk.Range * 0.45f, 4f) + Vector3.up * 1.1f,
                            Quaternion.LookRotation(flat), 2f, Mathf.Max(0.8f, sk.Range / 9f), null), staff, main);
                    }
                    Fx.Flash(muzzle, staff ? accent : warm, 10f, 0.15f);
                    Sfx.PlayAt(gun ? "rifle" : staff ? "magic" : bow ? "bow" : "swing", feet, 1f, null);
                    return;
                }
                case "line":
                {
                    // Surge skills play an ice muzzle burst and a surge along the ground instead
                    // of a beam.
                    if (SkillFields.HasSurge(sk))
                    {
                        GameObject prefab = FxLib.Prefab("IceMuzzle");
                        if (prefab)
                            Destroy(Instantiate(prefab, muzzle, Quaternion.LookRotation(flat.sqrMagnitude > 0.0001f ? flat : aimDir)), 2f);
                        SkillFields.Surge(sk, feet, flat);
                        Sfx.PlayAt("magic", feet, 1f, null);
                        return;
                    }
                    Vector3 end = muzzle + aimDir * sk.Range;
                    Color beam = gun ? new Color(1f, 0.5f, 0.2f) : staff ? main : melee ? new Color(0.9f, 0.95f, 1f) : new Color(0.7f, 1f, 0.6f);
                    Fx.Tracer(muzzle, end, beam, 0.18f, 0.35f);
                    Fx.Flash(muzzle, staff ? accent : warm, 9f, 0.15f);
                    Tinted(Fx.Play(sk.Fx, muzzle + aimDir * Mathf.Min(sk.Range, 12f), Quaternion.identity, 1.5f, 0.8f, null), staff, main);
                    Sfx.PlayAt(gun ? "rifle" : staff ? "magic" : melee ? "swing" : "bow", feet, 1f, null);
                    return;
                }
                case "ground":
                case "proj":
                case "leap":
                    SkillImpact(sk, point);
                    if (sk.Ult)
                    {
                        Tinted(Fx.Play("fx_pillar", point, Quaternion.identity, 3f, sk.Radius / 4f, null), staff, main);
                        Fx.Flash(point + Vector3.up * 2f, staff ? accent : Color.white, sk.Radius * 5f, 0.3f);
                    }
                    return;
                case "self":
                    if (sk.Heal > 0f)
                    {
                        SupportFx(sk, feet, fam);
                        return;
                    }
                    Tinted(Fx.Play(sk.Fx, feet + Vector3.up * 0.1f, Quaternion.identity, 3f, sk.Radius > 0f ? Mathf.Max(1f, sk.Radius / 4.5f) : 1f, null), staff, main);
                    if (sk.Mult > 0f)
                    {
                        Tinted(Fx.Play("fx_nova", feet + Vector3.up * 0.3f, Quaternion.identity, 3f, sk.Radius / 4f, null), staff, main);
                        Fx.Flash(feet + Vector3.up, staff ? accent : Color.white, sk.Radius * 4f, 0.25f);
                        if (staff) Fx.Ring(feet, accent, sk.Radius, 0.4f);
                        Sfx.PlayAt("boom", feet, 1f, null);
                        return;
                    }
                    Sfx.PlayAt("level", feet, 0.6f, null);
                    return;
                case "hook":
                    Fx.Tracer(muzzle, point, new Color(0.75f, 0.75f, 0.8f), 0.09f, 0.35f);
                    Sfx.PlayAt("swing", feet, 1f, null);
                    return;
                case "bolt":
                    SkillFields.Bolt(sk, muzzle, point, false);
                    return;
                case "field":
                    SkillFields.Field(sk, point);
                    return;
                case "volley":
                    SkillFields.Volley(sk, muzzle, point);
                    return;
                case "roll":
                    SkillFields.Roll(sk, feet + flat * 1.5f, point);
                    return;
                default:
                    Fx.Play(sk.Fx, feet, Quaternion.identity, 1.5f, 1f, null);
                    return;
            }
        }

        /// <summary>
        /// Coroutine for the hook. The head travels 60 units per second along the aim ray until it
        /// hits an attackable entity, hits a wall or reaches range. On a hit it reports the entity
        /// and holds on it for 0.35 s; otherwise it retracts over 0.18 s. The chain is then
        /// destroyed.
        /// </summary>
        private IEnumerator HookRoutine(SkillDef sk, string slot, Ray ray, Vector3 flat)
        {
            swing = 1f;
            Sfx.Play("swing", 1f, null);
            var go = new GameObject("Corrente") { layer = 12 };
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = 0.1f;
            lr.sharedMaterial = WeaponFx.ChainMaterial(Fam.Id == "sword");
            lr.textureMode = LineTextureMode.Tile;
            GameObject head = Mats.Prim(PrimitiveType.Cube, go.transform, Vector3.zero, new Vector3(0.22f, 0.22f, 0.4f), Mats.Lit(new Color(0.4f, 0.4f, 0.45f)), false);
            head.layer = 12;
            Vector3 pos = ray.origin + ray.direction * 0.8f;
            float travelled = 0f;
            EntityView hit = null;
            while (travelled < sk.Range && !hit)
            {
                float step = 60f * Time.deltaTime;
                if (Physics.SphereCast(pos, 0.55f, ray.direction, out RaycastHit rh, step + 0.1f, Mask, QueryTriggerInteraction.Ignore))
                {
                    EntityView ev = rh.collider.GetComponentInParent<EntityView>();
                    if (ev && ev.Attackable) hit = ev;
                    pos = rh.point;
                    // A non-entity surface stops the hook at the contact point.
                    if (!hit) break;
                }
                else pos += ray.direction * step;
                travelled += step;
                head.transform.position = pos;
                head.transform.rotation = Quaternion.LookRotation(ray.direction);
                lr.SetPosition(0, Muzzle);
                lr.SetPosition(1, pos);
                yield return null;
            }
            float t = 0f;
            if (hit)
            {
                Net.I.Send("atk", slot, hit.Id, 0, null, null, pc.transform.position + flat * sk.Range);
                if (!WeaponFx.HookHit(sk, pc.transform, true, hit.Id))
                    Fx.Play(sk.Fx, hit.Center, Quaternion.identity, 1f, 0.8f, null);
                Sfx.Play("hit", 1f, null);
                while (t < 0.35f)
                {
                    t += Time.deltaTime;
                    Vector3 at = hit ? hit.Center : pos;
                    head.transform.position = at;
                    lr.SetPosition(0, Muzzle);
                    lr.SetPosition(1, at);
                    yield return null;
                }
            }
            else
            {
                Vector3 from = pos;
                while (t < 0.18f)
                {
                    t += Time.deltaTime;
                    Vector3 at = Vector3.Lerp(from, Muzzle, t / 0.18f);
                    head.transform.position = at;
                    lr.SetPosition(0, Muzzle);
                    lr.SetPosition(1, at);
                    yield return null;
                }
            }
            Destroy(go);
        }

        public static void ArrowRain(Vector3 point, float radius)
        {
            Fx.Play("fx_arrow_rain", point + Vector3.up * 0.2f, Quaternion.identity, 2.5f, radius / 4f, null);
            for (int k = 0; k < 14; k++)
            {
                Vector2 off = Random.insideUnitCircle * radius;
                Vector3 at = point + new Vector3(off.x, 0f, off.y);
                Fx.Tracer(at + Vector3.up * 16f + new Vector3(2f, 0f, 2f), at, new Color(0.7f, 1f, 0.6f), 0.05f, 0.3f);
            }
            Sfx.PlayAt("hit", point, 1f, null);
        }

        /// <summary>
        /// PlayerPrefs key holding the potion id chosen in the picker.
        /// </summary>
        private const string PotionPref = "tides.potion";
        private const float PotionHold = 0.45f;
        private float qDownAt;
        private bool qOpened;

        /// <summary>
        /// An unset preference reads as "", which means no pick.
        /// </summary>
        public static string PotionPick
        {
            get => PlayerPrefs.GetString(PotionPref, "");
            set => PlayerPrefs.SetString(PotionPref, value ?? "");
        }

        /// <summary>
        /// Index of the picked potion when held, otherwise the strongest-healing potion, or -1 when
        /// there are none.
        /// </summary>
        public static int PotionIndex(SelfState self)
        {
            string pick = PotionPick;
            int best = -1, picked = -1;
            float bestHeal = -1f;
            for (int i = 0; i < self.Inv.Count; i++)
            {
                ItemDef it = GameData.Item(self.Inv[i].Id);
                if (it == null || it.Kind != "potion") continue;
                if (picked < 0 && pick != "" && self.Inv[i].Id == pick) picked = i;
                if (it.Heal > bestHeal)
                {
                    bestHeal = it.Heal;
                    best = i;
                }
            }
            return picked < 0 ? best : picked;
        }

        /// <summary>
        /// Tapping the potion key drinks on release; holding it for 0.45 s opens the picker instead
        /// and skips the drink.
        /// </summary>
        private void QuickPotion()
        {
            bool held = Keys.ActHeld("potion");
            if (Keys.Act("potion"))
            {
                qDownAt = Time.time;
                qOpened = false;
            }
            if (qDownAt > 0f && held && !qOpened && Time.time - qDownAt >= PotionHold)
            {
                qOpened = true;
                Game.I.Hud.OpenPotionPicker();
            }
            if (qDownAt > 0f && !held)
            {
                if (!qOpened) UsePotion();
                qDownAt = 0f;
            }
        }

        /// <summary>
        /// In the arena the server handles potions with no local cooldown or inventory check.
        /// Elsewhere the cooldown and stock are checked, the chosen index is sent, and the 20 s
        /// cooldown starts.
        /// </summary>
        public void UsePotion()
        {
            if (Net.I.Self.Arena.In)
            {
                Net.I.Send("arena_potion", null, 0, 0, null, null, default(Vector3));
                Sfx.Play("potion", 1f, null);
                return;
            }
            SelfState self = Net.I.Self;
            if (Time.time < PotionReadyAt)
            {
                Game.I.Hud.Message("Poção em recarga.");
                return;
            }
            int idx = PotionIndex(self);
            if (idx < 0)
            {
                Game.I.Hud.Message("Você não tem poções.");
                return;
            }
            Net.I.Send("use", null, idx, 0, null, null, default(Vector3));
            PotionReadyAt = Time.time + 20f;
            Sfx.Play("potion", 1f, null);
        }

        /// <summary>
        /// Eats the first food in the inventory, skipping items whose buff is "mount_fed".
        /// </summary>
        public void UseFood()
        {
            SelfState self = Net.I.Self;
            for (int i = 0; i < self.Inv.Count; i++)
            {
                ItemDef it = GameData.Item(self.Inv[i].Id);
                if (it != null && it.Kind == "food" && it.Buff != "mount_fed")
                {
                    Net.I.Send("use", null, i, 0, null, null, default(Vector3));
                    Sfx.Play("pick", 1f, null);
                    return;
                }
            }
            Game.I.Hud.Message("Você não tem comida.");
        }
    }
}
