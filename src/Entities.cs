/*
 * Mirrors the server's streamed entities as scene objects and turns server events into visible and
 * audible feedback. Each network tick runs Apply. Apply builds a view on first sight through
 * Create and a per-type builder, copies the snapshot fields onto it, reacts to state changes and
 * destroys views not refreshed for 0.6 seconds. Every frame, Update moves players and mobs toward
 * their snapshot targets, drives locomotion and mob leaps, bobs sealed chests and sends pickup
 * requests for nearby bags. OnEvent routes damage, deaths, casts, mob skills and chest openings to
 * effect helpers, most of which try a prefab effect first and fall back to plain Fx calls. The
 * Views map is shared by all of these, along with small per-entity throttle maps and the pickup
 * and chest-open timestamps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
/// <summary>Builds views for streamed entities and interpolates them from server snapshots.</summary>
public sealed class Entities : MonoBehaviour
{
    /// <summary>
    /// Keyed by server entity id. Apply and Clear add and remove entries, and the other members
    /// only read it. An entry can hold a destroyed view, so every loop here checks the view before
    /// using it.
    /// </summary>
    public readonly Dictionary<int, EntityView> Views = new Dictionary<int, EntityView>();
    /// <summary>
    /// Remembers which throw kind each mob id launched, so MobThrowLandFx can match the landing
    /// effect to what was thrown. MobThrowFx empties it once it holds more than 64 entries.
    /// </summary>
    readonly Dictionary<int, string> fxThrows = new Dictionary<int, string>();
    /// <summary>
    /// Time of the last heal burst per entity id. HealFx uses it to space bursts at least 0.6
    /// seconds apart and clears the whole map once it grows past 64 entries.
    /// </summary>
    readonly Dictionary<int, float> fxHeals = new Dictionary<int, float>();
    /// <summary>
    /// Indexed by chest rarity. The chest code here clamps rarity to 1..4 before indexing, so slot
    /// 0 is not reached from it.
    /// </summary>
    public static readonly Color[] RarityColor = { Color.white, new Color(0.55f, 0.92f, 0.55f), new Color(0.45f, 0.72f, 1f), new Color(0.78f, 0.45f, 1f), new Color(1f, 0.78f, 0.25f) };
    /// <summary>
    /// Display prefixes per chest rarity, indexed like RarityColor. BuildChest appends the capped
    /// tier, as in "T3".
    /// </summary>
    static readonly string[] RarityName = { "", "Baú comum", "Baú incomum", "Baú raro", "Baú lendário" };
    static readonly Color CcPurple = new Color(0.7f, 0.25f, 1f);
    static readonly Color ShoutOrange = new Color(1f, 0.5f, 0.1f);
    static readonly Color HealGreen = new Color(0.35f, 1f, 0.45f);
    /// <summary>
    /// Time of the last pickup request sent from Update. It limits requests to one per 0.35
    /// seconds, and SilverPickedFx only plays within one second of it.
    /// </summary>
    float lastPickup;
    /// <summary>
    /// Time of the last chest-open burst request. It starts at -99 so the first SilverPickedFx
    /// check is not suppressed, and SilverPickedFx skips its coins within 1.2 seconds of it.
    /// </summary>
    float fxChestAt = -99f;
    // Spawn puffs are capped per frame: a full snapshot must not spawn a burst for every mob at once.
    int fxBirthFrame;
    /// <summary>
    /// Count of spawn puffs already played during fxBirthFrame. MobLookFx resets it when the frame
    /// count changes.
    /// </summary>
    int fxBirths;

    // ---------- snapshot ----------

    void Start()
    {
        // Net.I must already exist when Start runs. Apply then runs once per received tick and
        // OnEvent once per server event.
        Net.I.OnTick += Apply;
        Net.I.OnEvent += OnEvent;
    }

    /// <summary>
    /// Destroys each view's object and empties the map. Entries whose object is already gone are
    /// simply dropped.
    /// </summary>
    public void Clear()
    {
        foreach (var v in Views.Values) if (v) Destroy(v.gameObject);
        Views.Clear();
    }

    /// <summary>
    /// Returns null for unknown ids. Callers test the result with Unity's implicit bool, which also
    /// treats destroyed views as missing.
    /// </summary>
    public EntityView Get(int id) => Views.TryGetValue(id, out var v) ? v : null;
    public IEnumerable<EntityView> All => Views.Values;

    /// <summary>
    /// Picks the attackable view closest on the horizontal plane within range and inside a cone
    /// around forward. The cone test compares the dot of two flat unit vectors with minDot, so 0.5
    /// admits targets up to 60 degrees off forward. bestDist starts at range and shrinks with each
    /// closer candidate, which leaves the nearest view. Returns null when none qualifies.
    /// </summary>
    public EntityView NearestAttackable(Vector3 from, float range, Vector3 forward, float minDot)
    {
        EntityView best = null;
        float bestDist = range;
        // Forward is flattened before normalizing, so a downward-tilted forward still gives a
        // horizontal cone. A forward pointing straight down normalizes to zero, and then, for a
        // positive minDot, only targets within 1.2 units pass.
        forward.y = 0f;
        forward.Normalize();
        foreach (var v in Views.Values)
        {
            if (!v || !v.Attackable) continue;
            var d = v.transform.position - from;
            float dist = new Vector2(d.x, d.z).magnitude;
            // Distance uses x and z only, so height differences do not count. An equal distance
            // still replaces the current pick, so ties go to the later view.
            if (dist > bestDist) continue;
            // y is zeroed only after dist is computed, so d.normalized is the flat direction used
            // by the cone test.
            d.y = 0f;
            if (dist > 1.2f && Vector3.Dot(d.normalized, forward) < minDot) continue; // very close targets count in any direction
            bestDist = dist;
            best = v;
        }
        return best;
    }

    /// <summary>
    /// Ignores ticks unless the game is in the world state with a zone loaded, because Create
    /// parents every view to the zone. Otherwise it walks the tick's entity list, creating,
    /// refreshing and reacting per type, applies status visuals, and then prunes views that have
    /// gone stale.
    /// </summary>
    void Apply()
    {
        if (Game.I.State != Game.St.World || !Game.I.Zone) return;
        // One timestamp for the whole tick. Every view seen here gets the same LastSeen, which the
        // pruning pass below compares against.
        float now = Time.time;

        foreach (var e in Net.I.Ents)
        {
            // A view is rebuilt when its entry is missing or its object was destroyed elsewhere.
            // The new view replaces the stale entry under the same id.
            if (!Views.TryGetValue(e.Id, out EntityView v) || !v) { v = Create(e); Views[e.Id] = v; }
            v.LastSeen = now;
            v.Hp = e.Hp; v.MaxHp = e.Mx; v.Faction = e.F; v.TargetYaw = e.Yaw;
            // A nonzero team id replaces the faction only for type 0. For example, a type 0 entity
            // with F 1 and Tm 3 ends up with Faction 3.
            if (e.T == 0 && e.Tm != 0) v.Faction = e.Tm; // players in a team wear the team's colours
            v.TargetPos = new Vector3(e.X, e.Y, e.Z);

            switch (e.T)
            {
                case 0: // player
                    UpdatePlayer(v, e); break;
                case 1: // mob
                    // Mob states are handled only on transitions. Create leaves State at -1, so a
                    // mob whose first snapshot already has S 4 calls Die with the second argument
                    // true. A mob leaving 4 is revived. Its collider is off exactly while S is 4.
                    if (v.State != e.S)
                    {
                        if (e.S == 4) MobCorpse.Die(v, v.State < 0); // never seen alive: settle instead of falling
                        else if (v.State == 4) MobCorpse.Revive(v);
                        var col = v.GetComponent<Collider>();
                        if (col) col.enabled = e.S != 4;
                    }
                    v.State = e.S;
                    break;
                case 2: // resource node
                    if (v.State != e.S)
                    {
                        // The felling puff needs a 0 to 1 transition. A node first seen with S 1
                        // moves from State -1, so it switches straight to the stump without the
                        // puff.
                        if (e.S == 1 && v.State == 0) NodeDepletedFx(v); // felled now, watch the puff
                        v.State = e.S;
                        // Visual and stump are exclusive. S 0 shows the full node with a live
                        // collider and S 1 shows the stump. Any other value hides both and
                        // disables the collider.
                        if (v.Visual) v.Visual.SetActive(e.S == 0);
                        if (v.Stump) v.Stump.SetActive(e.S == 1);
                        var col = v.GetComponent<Collider>();
                        if (col) col.enabled = e.S == 0;
                    }
                    break;
                case 3: // chest
                    // Example: S 13 marks the chest open and calls OpenChest with rarity 3 and no
                    // fanfare. A chest already open on arrival just swings its lid, with no sound
                    // or bursts. The Opened flag stops this from repeating on later ticks.
                    v.State = e.S;              // S < 10 sealed; S >= 10 open
                    if (e.S >= 10 && !v.Opened) OpenChest(v, e.S - 10, false);
                    break;
                case 4: // loot bag
                    // S 1 or higher makes the bag pickable by walking over it. S exactly 2 also
                    // flags it as a loot-window bag, which Update leaves out of auto pickup.
                    v.Pickable = e.S >= 1; v.LootWindow = e.S == 2;
                    break;
                case 5: // banner
                    if (v.State != e.S)
                    {
                        v.State = e.S;
                        // The banner is recoloured only when S changes: gray for 0, the faction
                        // colour otherwise. Arena flags have no banner renderer, so for them only
                        // State and Hp change.
                        if (v.Banner) v.Banner.sharedMaterial = Mats.Glow(e.S == 0 ? Color.gray : Ui.FactionColor(e.S), 1.4f);
                    }
                    v.Hp = e.Hp;
                    break;
            }

            // Status visuals apply to types 0 and 1 only. A null B string is stored as empty.
            if (e.T <= 1)
            {
                v.StatesB = e.B ?? "";
                StatusFx.Apply(v, e.B, e.T == 0 && e.S >= 10 && e.S != 14);
            }
        }
        // Called once per tick after every entity has been applied, not once per entity.
        StatusFx.ApplySelf();

        // Despawn entities the server stopped sending.
        var gone = new List<int>();
        // Ids are collected first because removing from a Dictionary while enumerating it throws.
        // A view not refreshed for more than 0.6 seconds, or already destroyed, is dropped. With
        // ticks every 0.1 seconds, that is six missed ticks.
        foreach (var kv in Views) if (!kv.Value || now - kv.Value.LastSeen > 0.6f) gone.Add(kv.Key);
        foreach (var id in gone)
        {
            if (Views[id]) Destroy(Views[id].gameObject);
            Views.Remove(id);
        }
    }

    /// <summary>
    /// Builds a bare view under the zone, places it and dispatches to the type's builder. Type 0
    /// gets no builder here; UpdatePlayer builds its model on the same tick. State starts at -1, so
    /// any nonnegative first state counts as a change in Apply.
    /// </summary>
    EntityView Create(Ent e)
    {
        // The object name carries the server id, for example "Ent 42".
        var go = new GameObject($"Ent {e.Id}");
        go.transform.SetParent(Game.I.Zone.transform, false);
        var v = go.AddComponent<EntityView>();
        v.Id = e.Id; v.Type = e.T; v.Key = e.K ?? ""; v.Name = e.N ?? ""; v.State = -1;

        // World entities sit on the terrain; players keep the height the server simulated on.
        float groundY = e.T == 0
            ? e.Y
            : ZoneRuntime.GroundY(e.X, e.Z, e.T == 4 && e.Y > -9000f ? e.Y + 3f : 600f);
        // Non-players replace the sent height with a ground height. Bags with a sent Y above -9000
        // pass that Y plus 3 to GroundY; other world types pass 600.
        go.transform.position = new Vector3(e.X, groundY, e.Z);
        go.transform.rotation = Quaternion.Euler(0, e.Yaw, 0);
        // GroundedY keeps this resolved height. Update re-grounds only mobs each frame, so chests,
        // nodes, bags, flags and gates stay where they are placed here.
        v.GroundedY = groundY;
        v.HasGround = true;

        switch (e.T)
        {
            case 1: BuildMob(v, e); break;
            case 2: BuildNode(v, e); break;
            case 3: BuildChest(v, e); break;
            case 4: BuildBag(v); break;
            case 5: BuildFlag(v, e); break;
            case 6: BuildGate(v, e); break;
        }
        return v;
    }

    // ---------- remote players ----------

    void UpdatePlayer(EntityView v, Ent e)
    {
        // Applies one tick's fields to a type 0 view. The model is rebuilt only when A, W or K
        // changes, because buildKey joins exactly those three strings.
        v.Name = e.N;
        v.Tag = e.G ?? "";
        string buildKey = $"{e.A}|{e.W}|{e.K}";
        // Tag is first set from G, then replaced by what Hud.SplitTitle returns for this id and
        // that tag.
        v.Tag = Hud.SplitTitle(v.Id, v.Tag);
        if (v.BuiltKey != buildKey)
        {
            v.BuiltKey = buildKey;
            if (v.Visual) Destroy(v.Visual);
            // A null K becomes "||", which splits into three empty fields. Every index above 2
            // then falls back through the Length checks. Index 1 picks the outfit.
            var kit = (e.K ?? "||").Split('|');
            // Layer 11 is used for the character model, held weapon, cape, off-hand and the root
            // object below, the same layer mobs use.
            v.Visual = CharacterBuilder.Build(CharacterBuilder.Parse(e.A), CharacterBuilder.OutfitFor(kit.Length > 1 ? kit[1] : ""), 11, false, false, e.F, kit.Length > 6 ? kit[6] : "");
            v.Visual.transform.SetParent(v.transform, false);
            var weap = GameData.Item(e.W);
            v.Anim = v.Visual.AddComponent<ActorAnim>();
            // The animation style follows the weapon's family, or "melee" when W names no known
            // item.
            v.Anim.Init(v.Visual.GetComponent<Animator>(), Clips.Humanoid(weap != null ? Clips.StyleFor(weap.Family) : "melee"));
            // Kit fields after the outfit: cape (3), weapon dye (4), cape dye (5), face (6), off-hand (7, 8).
            int dye = kit.Length > 4 && int.TryParse(kit[4], out int dyeIdx) ? dyeIdx : 0;
            // Dye fields that are missing or don't parse become 0.
            int capeDye = kit.Length > 5 && int.TryParse(kit[5], out int capeDyeIdx) ? capeDyeIdx : 0;
            // Only items of kind "weapon" get a held model, and their tier is clamped to 1..4: a
            // tier 6 item is passed as 4.
            if (weap != null && weap.Kind == "weapon")
            {
                var held = HeldWeapon.Attach(v.Visual, weap.Family, Mathf.Clamp(weap.Tier, 1, 4), 11);
                if (held && held.Model) ItemAura.Apply(held.Model.gameObject, dye, ItemAura.WeaponColor(weap.Family), false);
            }
            // Kit index 3 must name an item of kind "cape" for a cape to be attached and dyed with
            // the cape dye.
            var cape = GameData.Item(kit.Length > 3 ? kit[3] : "");
            if (cape != null && cape.Kind == "cape")
            {
                var capeWorn = Cape.Attach(v.Visual, cape, 11);
                if (capeWorn) ItemAura.Apply(capeWorn.gameObject, capeDye, Cape.TrimColor(cape.Family, cape.Tier), false);
            }
            OffhandHeld.Attach(v.Visual, kit.Length > 7 ? kit[7] : "", kit.Length > 8 ? kit[8] : "", weap, 11);
            // The capsule is reused across rebuilds and reset to height 1.8 and radius 0.4,
            // centred at 0.9, so it spans from the origin to 1.8.
            var cc = v.gameObject.GetComponent<CapsuleCollider>() ?? v.gameObject.AddComponent<CapsuleCollider>();
            cc.center = Vector3.up * 0.9f; cc.height = 1.8f; cc.radius = 0.4f;
            v.gameObject.layer = 11;
        }
        // S values of 10 and above have 10 subtracted: S 14 and S 4 both give state 4, which
        // counts as dead here.
        int state = e.S >= 10 ? e.S - 10 : e.S;
        bool dead = state == 4;
        // SetDead is called only when the dead flag changes. The model is tipped back 88 degrees
        // while dead and upright otherwise.
        if (dead != (v.State == 4)) v.Anim?.SetDead(dead, false);
        if (v.Visual) v.Visual.transform.localRotation = dead ? Quaternion.Euler(-88f, 0f, 0f) : Quaternion.identity;
        DownedBody.Apply(v, state);
        v.State = state;

        // Mount (built from the same model names as the local player's).
        string mountKey = e.M ?? "";
        // The mount object is renamed to its item key, so comparing its name with M shows whether
        // the mount changed since the last tick. An empty M equals "no mount" and changes nothing.
        if ((v.MountGo ? v.MountGo.name : "") != mountKey)
        {
            if (v.MountGo) Destroy(v.MountGo);
            v.MountGo = null;
            var mount = GameData.Item(mountKey);
            if (mount != null)
            {
                // Mount prefabs and their clips share the "mount_" plus model key. A missing clip
                // set becomes an empty array.
                v.MountGo = Art.Spawn("mount_" + mount.Model, v.transform.position, v.transform.rotation, v.transform, true);
                if (v.MountGo)
                {
                    v.MountGo.name = mountKey;
                    var ganim = v.MountGo.GetComponentInChildren<Animator>();
                    if (ganim) v.MountGo.AddComponent<ActorAnim>().Init(ganim, Clips.FromOwn(Art.Clips("mount_" + mount.Model) ?? new AnimationClip[0]));
                    MountCallFx(v);
                }
            }
            // A mounted rider's model is raised 0.95 units. MountLook.Seat receives null when M
            // names no known item.
            if (v.Visual) v.Visual.transform.localPosition = v.MountGo ? Vector3.up * 0.95f : Vector3.zero;
            MountLook.Seat(v, mount);
        }
    }

    /// <summary>Weapon anchored to the right hand bone, turned so its long axis runs the way the weapon is held,
    /// then nudged by the per-family grip offsets (`<family>.tp.rot` / `<family>.tp.pos`).</summary>
    public static void AttachWeapon(Transform root, string key, int layer)
    {
        // Tries the listed right-hand bone names. Without a matching bone or a spawned model,
        // nothing is attached. The weapon's colliders are removed and every child takes the given
        // layer.
        var hand = CharacterBuilder.FindBone(root, new[] { "R_Hand", "Hand_R", "hand_r", "RightHand" });
        if (!hand) return;
        var wep = Art.Spawn(key, hand.position, Quaternion.identity, hand);
        if (!wep) return;
        foreach (var c in wep.GetComponentsInChildren<Collider>(true)) Destroy(c);
        foreach (var t in wep.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

        // Fx.Axes supplies the model's long axis in local space. If that axis is mostly vertical,
        // up or down, it is set to exactly local up.
        Fx.Axes(wep, out Vector3 up, out _, out _);
        bool bow = key.Contains("bow"), staff = key.Contains("staff"), sword = key.Contains("sword");
        if (Mathf.Abs(up.y) > 0.5f) up = Vector3.up;

        // Orient the model's long axis: bows stand upright, staves point up-forward, swords run forward with an upward tilt.
        Vector3 want;
        if (bow) want = root.up;
        else if (staff) want = (root.up + root.forward * 0.25f).normalized;
        else if (sword) want = (root.forward + root.up * 0.6f).normalized;
        else want = root.forward;
        // FromToRotation gives the shortest turn from the model's current world long axis to want.
        // It is applied in world space on top of the existing rotation.
        wep.transform.rotation = Quaternion.FromToRotation(wep.transform.TransformDirection(up), want) * wep.transform.rotation;

        // Family-specific grip, rotated around the body's axes.
        string gfam = key.Split('_').Length > 1 ? key.Split('_')[1] : key;
        // gfam is the second underscore-separated token of the key, such as "sword" from
        // "w_sword_3", or the whole key when it has no underscore. Conjugating by root.rotation
        // applies the Euler offset about the body's axes rather than the world's.
        wep.transform.rotation = root.rotation * Quaternion.Euler(Grip.V(gfam + ".tp.rot", 0, 0, 0)) * Quaternion.Inverse(root.rotation) * wep.transform.rotation;
        // The position offset is also read in body space. TransformVector also applies the root's
        // scale.
        wep.transform.position += root.TransformVector(Grip.V(gfam + ".tp.pos", 0, 0, 0));

        // Undo the hand bone's scale so the weapon keeps its own size.
        var handScale = hand.lossyScale;
        // Example: a hand with lossy scale 0.01 gives the weapon local scale 100, which restores a
        // world size of 1.
        if (handScale.x > 0.001f) wep.transform.localScale = new Vector3(1f / handScale.x, 1f / handScale.y, 1f / handScale.z);

        // Swords bring their matching shield in the left hand.
        if (sword)
        {
            // The shield key is the sword key with "sword" replaced by "shield". The shield takes
            // the body's rotation rather than the sword's orientation, and gets the same collider,
            // layer and scale treatment.
            var leftHand = CharacterBuilder.FindBone(root, new[] { "L_Hand", "Hand_L", "hand_l", "LeftHand" });
            var shield = leftHand ? Art.Spawn(key.Replace("sword", "shield"), leftHand.position, root.rotation, leftHand) : null;
            if (shield)
            {
                foreach (var c in shield.GetComponentsInChildren<Collider>(true)) Destroy(c);
                foreach (var t in shield.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                var parent = leftHand.lossyScale;
                if (parent.x > 0.001f) shield.transform.localScale = new Vector3(1f / parent.x, 1f / parent.y, 1f / parent.z);
            }
        }
    }

    /// <summary>
    /// Builds a mob's model, animation, collider and glows from its definition. An unknown key
    /// falls back to the "boar" model and the name "Criatura". The model lookup tries the
    /// definition's model, then its Fallback, then a red capsule.
    /// </summary>
    void BuildMob(EntityView v, Ent e)
    {
        var def = GameData.Mobs.TryGetValue(e.K ?? "", out var m) ? m : null;
        v.Mob = def; v.Name = def?.Name ?? "Criatura"; v.Tier = def?.Tier ?? 1;
        string prefab = "mob_" + (def?.Model ?? "boar");
        var visual = Art.Spawn(prefab, v.transform.position, v.transform.rotation, v.transform, true);
        if (!visual && !string.IsNullOrEmpty(def?.Fallback)) { prefab = "mob_" + def.Fallback; visual = Art.Spawn(prefab, v.transform.position, v.transform.rotation, v.transform, true); }
        if (!visual)
        {
            visual = new GameObject("Corpo");
            visual.transform.SetParent(v.transform, false);
            Mats.Prim(PrimitiveType.Capsule, visual.transform, Vector3.up * 0.9f, new Vector3(0.9f, 0.9f, 0.9f), Mats.Lit(Ui.Red));
        }
        // The model is reset to the view's origin, then its scale is multiplied by the
        // definition's Scale on top of any prefab scale.
        visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale *= def?.Scale ?? 1f;
        foreach (var t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 11;
        v.Visual = visual;
        v.gameObject.layer = 11;

        // Animation.
        var ganim = visual.GetComponentInChildren<Animator>();
        if (ganim)
        {
            v.Anim = visual.AddComponent<ActorAnim>();
            // Humanoid rigs share the player clip sets; other rigs use the clips that come with their prefab.
            var own = Art.Clips(prefab);
            // Human records whether the rig is humanoid, which Update uses to pick the locomotion
            // tuning.
            v.Human = ganim.isHuman;
            if (ganim.isHuman)
            {
                // heavy selects the heavier clip set for ranked, leader, grunt and gladiator mobs
                // and a fixed list of large models. The staff set for ranged mobs without a Throw
                // value is checked before heavy.
                bool heavy = def != null && (def.Rank > 0 || def.Leader || def.Role == "grunt" || def.Role == "gladiator" || def.Model == "troll" || def.Model == "golem" || def.Model == "fortgolem" || def.Model == "butcher" || def.Model == "orc");
                var set = Clips.Humanoid(def != null && def.Ranged && def.Throw == null ? "staff" : heavy ? "heavy" : "melee");
                // Two throw clips are added to every humanoid set. mskill throw events play
                // "throw2" for logs and "throw" for everything else.
                set["throw"] = Clips.Load("Combat/1Hand_Up_Attack_A_1_InPlace"); set["throw2"] = Clips.Load("Combat/2Hand_Up_Attack_A_1_InPlace");
                v.Anim.Init(ganim, set);
            }
            else v.Anim.Init(ganim, Clips.FromOwn(own ?? new AnimationClip[0]));
        }
        // Bounds start from the first non-particle renderer's own bounds rather than the seeded
        // point, so the view's origin is enclosed only when a renderer covers it.
        var bounds = new Bounds(v.transform.position, Vector3.zero);
        bool has = false;
        foreach (var rend in visual.GetComponentsInChildren<Renderer>())
        {
            if (rend is ParticleSystemRenderer) continue; // particles are not body
            if (!has) { bounds = rend.bounds; has = true; } else bounds.Encapsulate(rend.bounds);
        }
        // Size the collider from the visual, within sane limits.
        float h = has ? Mathf.Clamp(bounds.size.y, 0.6f, 7f) : 1.8f;
        // Example: a model 2.5 tall and 1.5 wide gives h 2.5 and r 0.48. The default case below
        // clamps to 1.4..5.5 and 0.4..1.4, so both survive. The listed models instead get fixed
        // sizes times Scale.
        float r = has ? Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) * 0.32f, 0.35f, 2.2f) : 0.5f;
        // Per-model overrides.
        float sv = def?.Scale ?? 1f;
        switch (def?.Model ?? "")
        {
            // The chicken's sizes do not use Scale.
            case "chicken": h = 0.55f; r = 0.35f; break;
            case "deer": h = 1.5f * sv; r = 0.6f * sv; break;
            case "boar": h = 0.9f * sv; r = 0.55f * sv; break;
            case "crab": h = 1.1f * sv; r = 1.5f * sv; break;
            case "wolf": h = 0.95f * sv; r = 0.55f * sv; break;
            case "bear": h = 1.5f * sv; r = 0.9f * sv; break;
            case "spider": h = 0.8f * sv; r = 0.7f * sv; break;
            default: h = Mathf.Clamp(h, 1.4f, 5.5f); r = Mathf.Clamp(r, 0.4f, 1.4f); break;
        }

        v.Height = h;
        var col = v.gameObject.AddComponent<CapsuleCollider>();
        // The capsule height is kept at least its diameter, and centring at half that height puts
        // its base at the view's origin. A crab with Scale 1 gets h 1.1 and r 1.5, so height 3 and
        // centre 1.5.
        col.height = Mathf.Max(h, r * 2f);
        col.radius = r;
        col.center = Vector3.up * Mathf.Max(h, r * 2f) * 0.5f;

        // Elite glow.
        if (def != null && def.Rank > 0)
        {
            // Ranked mobs get a point light at 60% of their height: reddish for Rank 2, purple for
            // other positive ranks. Its range is 6 plus the height.
            var g = new GameObject("Aura");
            g.transform.SetParent(v.transform, false);
            g.transform.localPosition = Vector3.up * h * 0.6f;
            var light = g.AddComponent<Light>();
            light.color = def.Rank == 2 ? new Color(1f, 0.3f, 0.2f) : new Color(0.8f, 0.5f, 1f);
            light.range = 6f + h;
            light.intensity = 2f;
        }

        // MobLookFx runs after the collider exists, because FxBody sizes its effects from the
        // capsule radius.
        MobLookFx(v, e);
    }

    /// <summary>
    /// Body radius used to size effects: the capsule radius, or 0.5 when there is no view or no
    /// capsule.
    /// </summary>
    static float FxBody(EntityView v)
    {
        var cc = v ? v.GetComponent<CapsuleCollider>() : null;
        return cc ? cc.radius : 0.5f;
    }

    /// <summary>Spawn puff for a newly seen hostile mob (at most two per frame) and the elite/boss ground mark.</summary>
    void MobLookFx(EntityView v, Ent e)
    {
        // The counter resets on each new frame. Because of short-circuit evaluation, it only
        // advances once every other condition has passed: the first two eligible mobs in a frame
        // get a puff and later ones do not. Dead mobs (S 4), passive mobs, far mobs and any seen
        // while EntFx.FreshZone is true are skipped.
        var def = v.Mob;
        float body = FxBody(v);
        Vector3 feet = v.transform.position;
        if (Time.frameCount != fxBirthFrame) { fxBirthFrame = Time.frameCount; fxBirths = 0; }
        if (e.S != 4 && (def == null || !def.Passive) && !EntFx.FreshZone() && !EntFx.Far(feet) && fxBirths++ < 2)
            EntFx.Burst("SpawnSimplePurple", feet + Vector3.up * 0.05f, Mathf.Max(0.5f, body * 1.5f), 0.6f, 4f, 3f, 0f);

        // Rank 1 gets a purple swirl mark and higher ranks a shadow aura. Both are fitted to the
        // body radius.
        if (def == null || def.Rank <= 0) return;
        if (def.Rank == 1) FxNear.Attach(v, FxNear.Kind.EliteMark, "SwirlAuraPurple", Vector3.up * 0.05f, EntFx.Fit("SwirlAuraPurple", body * 1.15f, 0.7f, 1.5f), 40f);
        else FxNear.Attach(v, FxNear.Kind.BossLowHp, "DamageAuraShadow", Vector3.up * 0.05f, EntFx.Fit("DamageAuraShadow", body * 1.7f, 0.6f, 3f), 40f);
    }

    /// <summary>Rarity beam and ring on a sealed chest. Returns false when the effect assets are absent,
    /// so callers can keep a local fallback.</summary>
    bool ChestLookFx(EntityView v, int rarity, bool opened)
    {
        // Rarity is clamped to 1..4 before indexing the EntFx tables. An opened chest returns true
        // as soon as the ray prefab exists, so BuildChest skips its fallback glow and no beam is
        // attached.
        rarity = Mathf.Clamp(rarity, 1, 4);
        string ray = EntFx.ChestRay[rarity];
        if (!FxLib.Prefab(ray)) return false;
        if (opened) return true;
        var fx = FxNear.Attach(v, FxNear.Kind.Always, ray, Vector3.up * 0.3f, 2f, 60f);
        // The ray's width and height come from the per-rarity tables, halved. The ring is added
        // only when the rarity has one.
        if (fx) fx.Ray(EntFx.ChestRayWide[rarity] / 2f, EntFx.ChestRayTall[rarity] / 2f, 2.5f);
        string ring = EntFx.ChestRing[rarity];
        if (fx && ring != null) fx.With(ring, Vector3.up * 0.5f, EntFx.Fit(ring, 0.5f + 0.1f * rarity, 1f, 3.5f));
        // Legendary chests also announce themselves with fireworks.
        var at = v.transform.position;
        // Legendary fireworks are skipped for far chests and while EntFx.FreshZone is true.
        if (rarity >= 4 && !EntFx.FreshZone() && !EntFx.Far(at))
            EntFx.KeepClear(EntFx.Burst("FireworksRainbow", at + Vector3.up * 0.3f, 1.6f, 0.8f, 1.5f, 6f, 0f), at);
        return true;
    }

    /// <summary>
    /// Fades the sealed-chest effect over one second. Does nothing when the view or its FxNear is
    /// missing.
    /// </summary>
    void ChestLookOff(EntityView v)
    {
        var fx = v ? v.GetComponent<FxNear>() : null;
        if (fx) fx.Off(1f);
    }

    /// <summary>The pop when a chest opens. False = no asset, caller falls back to Fx.</summary>
    bool ChestOpenFx(EntityView v, int rarity)
    {
        // The timestamp is set before the distance check, so a far chest opening also blocks
        // SilverPickedFx for 1.2 seconds. A far chest returns true, which counts as handled and
        // skips the fallback.
        fxChestAt = Time.time;
        var at = v.transform.position;
        if (EntFx.Far(at)) return true;
        rarity = Mathf.Clamp(rarity, 1, 4);
        float close = EntFx.CamDist(at) < 2.5f ? 0.5f : 1f;
        // Example: a rarity 3 chest 2 units from the camera gets 0.8 times 0.5, a 0.4 size hint.
        // From 10 units it gets 0.8.
        float hint = (rarity >= 4 ? 1.1f : rarity == 3 ? 0.8f : 0.6f) * close;
        var ebx = EntFx.Burst(EntFx.ChestOpen[rarity], at + Vector3.up * 0.7f, hint, 0.3f, 1f, 3.5f, 0f);
        EntFx.KeepClear(ebx, at);
        return ebx != null;
    }

    /// <summary>
    /// Returns true for far positions, so the caller plays no fallback coins. Otherwise it returns
    /// true only when the coin burst spawned; the legendary fireworks do not affect the result.
    /// </summary>
    bool ChestCoinsFx(Vector3 pos, int rarity)
    {
        if (EntFx.Far(pos)) return true;
        float close = EntFx.CamDist(pos) < 2.5f ? 0.5f : 1f;
        // Coin size grows 0.08 per rarity: rarity 4 gives 0.87, halved within 2.5 units of the
        // camera.
        var coins = EntFx.Burst("FX_Money_Coins_Burst_01", pos + Vector3.up * 0.7f, (0.55f + 0.08f * rarity) * close, 0.2f, 1f, 4f, 0f);
        EntFx.KeepClear(coins, pos);
        if (rarity >= 4) EntFx.KeepClear(EntFx.Burst("FireworksRainbow", pos + Vector3.up * 0.3f, 1.6f * close, 0.5f, 1.5f, 6f, 0f), pos);
        return coins != null;
    }

    /// <summary>
    /// Attaches the yellow loot ray. False sends BuildBag to its fallback glow.
    /// </summary>
    bool BagLookFx(EntityView v)
    {
        var fx = FxNear.Attach(v, FxNear.Kind.Always, "LootRaySimpleYellow", Vector3.up * 0.2f, 2f, 50f);
        if (!fx) return false;
        fx.Ray(2f, 2.5f, 2.5f);
        return true;
    }

    /// <summary>Coin burst at the nearest loot bag right after the player picked silver up (not right after a chest opened).</summary>
    internal void SilverPickedFx()
    {
        // Plays only within one second of the last pickup request and not within 1.2 seconds of a
        // chest opening. It searches for bags within 5 units (25 squared) of the player and takes
        // the nearest. A bag within 2.5 units (6.25 squared) gets the smaller burst.
        PlayerController player = Game.I.Player;
        if (!player || Time.time - lastPickup > 1f || Time.time - fxChestAt < 1.2f) return;
        var me = player.transform.position;
        var at = Vector3.zero;
        float best = 25f;
        bool found = false;
        foreach (var v in Views.Values)
        {
            if (!v || v.Type != 4) continue;
            float d = (v.transform.position - me).sqrMagnitude;
            if (d < best) { best = d; at = v.transform.position; found = true; }
        }
        if (!found) return;
        bool close = best < 6.25f;
        var fx = EntFx.Burst("CoinExplosionGold", at + Vector3.up * 0.35f, close ? 0.4f : 0.8f, 0.3f, 1f, 6.5f, 0f);
        EntFx.HidePuffs(fx);
        EntFx.CapBillboards(fx, close ? 0.25f : 0.4f);
        EntFx.KeepClear(fx, at);
    }

    // Chest-opening feedback: lid tips open with an ease while the rarity burst pops, then coins.
    void OpenChest(EntityView v, int rarity, bool fanfare)
    {
        // Opened is set before the coroutine starts, so the snapshot path and the chest_open event
        // cannot both start an opening on the same view.
        if (v.Opened) return;
        v.Opened = true;
        rarity = Mathf.Clamp(rarity, 1, 4);
        StartCoroutine(OpenRoutine(v, rarity, fanfare));
    }

    System.Collections.IEnumerator OpenRoutine(EntityView v, int rarity, bool fanfare)
    {
        // The position and rarity colour are captured once and used for every effect in the
        // routine.
        var pos = v.transform.position;
        var col = RarityColor[rarity];
        bool burst = false;

        ChestLookOff(v); // the sealed glow winds down before the reward flash
        if (fanfare)
        {
            // With fanfare, the chest sound plays, plus a loot sound for rarity 3 and up when one
            // exists. The prefab burst is tried first, and the Fx chest effect plays only if it
            // reports failure.
            Sfx.PlayAt("chest_" + rarity, pos, 1.2f);
            if (rarity >= 3 && Sfx.Has("loot_" + rarity)) Sfx.PlayAt("loot_" + rarity, pos, 0.9f);
            burst = ChestOpenFx(v, rarity);
            if (!burst)
                Fx.Play(rarity >= 4 ? "fx_chest_legend" : rarity >= 2 ? "fx_chest_rare" : "fx_chest_common", pos + Vector3.up * 0.9f, Quaternion.identity, 4f, rarity >= 4 ? 1.4f : 1f);
        }

        const float dur = 0.7f;
        float t = 0f;
        // A chest without a lid part still runs the timing loop, so the beam and coins keep their
        // schedule.
        var start = v.Lid ? v.Lid.localRotation : Quaternion.identity;
        var startPos = v.Lid ? v.Lid.localPosition : Vector3.zero;
        // The hinge sits 0.48 units behind the lid's starting local position. Rotating the lid's
        // offset from that point by the same delta swings it about its back edge instead of its
        // own centre.
        var hinge = startPos + new Vector3(0f, 0f, -0.48f); // back edge as pivot
        GameObject beam = null;
        // Only the fallback path needs the light pillar.
        if (fanfare && !burst)
        {
            // The fallback pillar is a cylinder 12 units tall centred 6 units up, so it stands on
            // the chest. It goes on layer 12 and widens with rarity: 0.66 across at rarity 3.
            beam = Mats.Prim(PrimitiveType.Cylinder, v.transform, Vector3.up * 6f,
                new Vector3(0.3f + 0.12f * rarity, 6f, 0.3f + 0.12f * rarity), Mats.Additive(new Color(col.r, col.g, col.b, 0.35f)));
            beam.layer = 12;
        }
        // Runs for about 0.7 seconds: t grows by deltaTime over dur and is eased with SmoothStep,
        // so the lid reaches -105 degrees at t 1. The loop also stops when the view is destroyed,
        // and the routine then ends without coins.
        while (t < 1f && v)
        {
            t += Time.deltaTime / dur;
            float e = Mathf.SmoothStep(0f, 1f, t);
            if (v.Lid)
            {
                var delta = Quaternion.Euler(-105f * e, 0f, 0f);
                v.Lid.localRotation = start * delta;
                v.Lid.localPosition = hinge + delta * (startPos - hinge);
            }
            // The beam's width grows from 40% to full width along the same easing.
            if (beam) beam.transform.localScale = new Vector3((0.3f + 0.12f * rarity) * (0.4f + 0.6f * e), 6f, (0.3f + 0.12f * rarity) * (0.4f + 0.6f * e));
            yield return null;
        }
        if (!v) yield break;

        // Coins follow only with fanfare. The Fx fallback adds gems, stars, pillar and confetti by
        // rarity, plus a flash whose third argument grows by 6 per rarity.
        if (fanfare && !ChestCoinsFx(pos, rarity))
        {
            var upward = Quaternion.Euler(-90f, 0f, 0f);
            Fx.Play("fx_coins", pos + Vector3.up * 0.8f, upward, 4f, 1f);
            if (rarity >= 2) Fx.Play(rarity >= 4 ? "fx_stars" : "fx_gems_pink", pos + Vector3.up * 0.9f, upward, 4f, 1f);
            if (rarity >= 4)
            {
                Fx.Play("fx_gems", pos + Vector3.up * 0.9f, upward, 4f, 1.2f);
                Fx.Play("fx_pillar", pos, Quaternion.identity, 4f, 1.5f);
                Fx.Play("fx_confetti", pos + Vector3.up * 1.5f, Quaternion.identity, 4f, 1.2f);
            }
            Fx.Flash(pos + Vector3.up * 1.5f, col, 20 + rarity * 6, 0.5f);
        }

        // Retire the sealed-state glow once the reward flash has played.
        var glow = v.transform.Find("glow");
        // Removes the fallback child that BuildChest names "glow", if there is one.
        if (glow) Destroy(glow.gameObject);

        // The beam outlives the lid swing by 2.2 seconds. It is a child of the view, so it also
        // goes if the view is destroyed first.
        yield return new WaitForSeconds(2.2f);
        if (beam) Destroy(beam);
    }

    /// <summary>
    /// Telegraphs a named elite skill during its cast and returns true when it handled the name.
    /// False lets the mskill handler draw its generic circle. When the source mob is unknown, only
    /// the ground marks and sounds play. Line shapes are destroyed 0.1 seconds after the cast time.
    /// </summary>
    bool EliteSkillWarn(Ev e, Vector3 p, float cast, float r)
    {
        var src = Get(e.A);
        switch (e.S)
        {
            case "pull":
                if (src)
                {
                    var from = src.transform.position;
                    var dir = p - from;
                    dir.y = 0f;
                    var shape = AimShape.Line(Mathf.Max(2f, dir.magnitude), Mathf.Max(0.8f, r), CcPurple);
                    shape.Set(from, dir);
                    Destroy(shape.gameObject, cast + 0.1f);
                    src.Anim?.PlayOver("throw", cast * 1.2f);
                }
                Sfx.PlayAt("swing", p, 0.7f);
                return true;
            case "net":
                Telegraph.Spawn(p, r, cast, CcPurple);
                if (src) src.Anim?.PlayOver("throw", cast * 1.2f);
                Sfx.PlayAt("swing", p, 0.7f);
                return true;
            case "shout":
                Telegraph.Spawn(src ? src.transform.position : p, r, cast, ShoutOrange);
                if (src)
                {
                    src.Anim?.Play("attack", 0.8f);
                    Game.I.Hud.FloatNumber(src.Top, "Grito de Guerra", ShoutOrange, 1f);
                }
                Sfx.PlayAt("boom", p, 0.4f);
                return true;
            case "blink":
                Telegraph.Spawn(p, r, cast, new Color(0.25f, 0.25f, 0.3f));
                SkillFields.Spawn("FX_Smoke_Black_Small_01", p, Quaternion.identity, 0.5f, 2f, true);
                return true;
            case "mheal":
                Telegraph.Spawn(p, 1.2f, cast, HealGreen);
                if (src)
                {
                    src.Anim?.PlayOver("attack", cast * 1.1f);
                    CastGlow.Spawn(src.transform, new Vector3(0.12f, Mathf.Min(1.25f, src.Height * 0.7f), 0.45f), HealGreen, cast, true);
                    Game.I.Hud.FloatNumber(src.Top, "Curando…", HealGreen, 0.9f);
                }
                return true;
            case "soot":
                Telegraph.Spawn(p, r, cast, new Color(0.2f, 0.2f, 0.22f));
                if (src) src.Anim?.PlayOver("throw", cast * 1.2f);
                Sfx.PlayAt("swing", p, 0.7f);
                return true;
            case "charge":
                if (src)
                {
                    var from = src.transform.position;
                    var dir = p - from;
                    dir.y = 0f;
                    // The charge line is twice r wide, with a minimum of 1.
                    var shape = AimShape.Line(Mathf.Max(2f, dir.magnitude), Mathf.Max(1f, r * 2f), ShoutOrange);
                    shape.Set(from, dir);
                    Destroy(shape.gameObject, cast + 0.1f);
                    src.Anim?.Play("attack", 0.7f);
                    Game.I.Hud.FloatNumber(src.Top, "Investida!", ShoutOrange, 1f);
                }
                Sfx.PlayAt("swing", p, 0.9f);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Plays landing effects for the same elite skill names. "pull" returns true with nothing to
    /// show, which keeps the generic explosion from playing. Unknown names return false and fall
    /// through to MobLandFx.
    /// </summary>
    bool EliteSkillLand(Ev e, Vector3 p, float r)
    {
        switch (e.S)
        {
            case "net":
                SkillFields.Spawn("EntangleVineSimple", p, Quaternion.identity, Mathf.Max(0.6f, r / 2f), 2f, true);
                Sfx.PlayAt("hit", p, 0.8f);
                return true;
            case "shout":
                SkillFields.Spawn("FX_Wind_01", p, Quaternion.identity, Mathf.Max(0.5f, r / 6f), 2f, true);
                Fx.Ring(p, ShoutOrange, r, 0.5f);
                Sfx.PlayAt("boom", p, 0.7f);
                return true;
            case "blink":
                SkillFields.Spawn("FX_Smoke_Black_Small_01", p, Quaternion.identity, 0.6f, 2f, true);
                SkillFields.Spawn("BloodExplosion", p + Vector3.up, Quaternion.identity, 0.6f, 2f, true);
                Sfx.PlayAt("hit", p, 1f);
                return true;
            case "pull":
                return true;
            case "soot":
                // The smoke grenade prefab is tried first. The black smoke fallback is sized at
                // half of r.
                if (!SkillFields.Spawn("SmokeGrenadeExplosion", p, Quaternion.identity, Mathf.Max(0.6f, r / 3f), 3f, true))
                    SkillFields.Spawn("FX_Smoke_Black_Small_01", p, Quaternion.identity, r / 2f, 3f, true);
                Sfx.PlayAt("boom", p, 0.6f);
                return true;
            case "charge":
                var src = Get(e.A);
                if (src)
                {
                    // A charge reuses the leap fields as a flat 0.33 second dash. LeapHop 0 gives
                    // no arc in Update.
                    src.LeapFrom = src.transform.position;
                    src.LeapTo = p;
                    src.LeapT0 = Time.time;
                    src.LeapDur = 0.33f;
                    src.LeapHop = 0f;
                }
                SkillFields.Spawn("FX_Dust_Small_01", p, Quaternion.identity, 1f, 1.5f, true);
                if (!SkillFields.Spawn("GroundSlamRed", p, Quaternion.identity, 0.5f, 2f, true))
                    Fx.Play("fx_dust", p, Quaternion.identity, 2f, 1f);
                Sfx.PlayAt("hit", p, 1f);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Flies a weapon missile model from from to to and plays a holy burst where it lands, or a
    /// magic hit as the fallback. Flight time is distance over speed with a 0.05 floor: 22 units at
    /// speed 110 takes 0.2 seconds. False means no missile model, and the caller draws a tracer
    /// instead.
    /// </summary>
    static bool RemoteMissile(string fid, Vector3 from, Vector3 to, float speed)
    {
        var missile = WeaponFx.Missile(null, fid, from, to - from);
        if (!missile) return false;
        SkillBoltFx.Launch(missile, from, to, Mathf.Max(0.05f, Vector3.Distance(from, to) / speed), p =>
        {
            if (!SkillFields.Spawn("MiniExploHoly", p, Quaternion.identity, 0.6f, 2f, true))
                Fx.Play("fx_magic_hit", p, Quaternion.identity, 2f, 0.7f);
        });
        return true;
    }

    /// <summary>
    /// Builds a resource node from an authored prefab for its resource and tier. Without one, it
    /// uses a biome model or primitive scaled by tier and adds glowing tier markers. It then builds
    /// a hidden stump to show once the node is spent.
    /// </summary>
    void BuildNode(EntityView v, Ent e)
    {
        // A null key counts as "wood_t1". NodeLook.Parse returns the resource name and tier that
        // drive every choice below.
        string r = NodeLook.Parse(e.K ?? "wood_t1", out int tier);
        v.Tier = tier;
        // The name comes from the item with the node's key, else the item for that resource and
        // tier, else "Recurso".
        v.Name = (GameData.Item(e.K) ?? GameData.Item(GameData.NodeItem(r, tier)))?.Name ?? "Recurso";
        bool tree = r == "wood", ore = r == "ore";
        string biome = Game.I.Zone.Def.Biome;
        var vis = new GameObject("Visual");
        vis.transform.SetParent(v.transform, false);
        v.Visual = vis;
        // Yaw is derived from the id, so a node gets the same turn whenever it is built: id 10
        // gives 370 mod 360, which is 10 degrees.
        var rot = Quaternion.Euler(0f, e.Id * 37 % 360, 0f);

        // Authored node prefab first; otherwise a biome model grown with the tier, dressed with glowing tier markers.
        string fxKey = NodeLook.ArtKey(r, tier);
        var realTree = Art.Spawn(fxKey, v.transform.position, rot, vis.transform);
        bool authored = realTree;
        v.Height = tree ? 3.2f : 1.4f;
        if (!authored)
        {
            var options = Art.Group(tree ? (biome == "beach" ? "beach_tree" : biome == "swamp" ? "swamp_tree" : biome == "ash" ? "ash_tree" : "forest_tree")
                                        : ore ? "rock" : "fiber");
            // The biome model is also chosen from the id, as its absolute value modulo the group
            // size, so a node keeps its model across rebuilds.
            realTree = options.Count > 0 ? Art.Spawn(options[Mathf.Abs(e.Id) % options.Count], v.transform.position, rot, vis.transform) : null;
            var tc = Ui.TierColor[Mathf.Clamp(tier, 1, 6)];
            // Without any model, a tier-coloured cylinder or sphere is used. Models are scaled by
            // type: trees 0.9 plus 0.12 per tier, rocks 1.5 plus 0.25, fiber 1.3 plus 0.15. A tier
            // 3 tree is therefore 1.26.
            if (!realTree) Mats.Prim(tree ? PrimitiveType.Cylinder : PrimitiveType.Sphere, vis.transform, Vector3.up, new Vector3(1f, tree ? 2 : 1, 1f), Mats.Lit(tc), true);
            else realTree.transform.localScale *= tree ? 0.9f + tier * 0.12f : ore ? 1.5f + tier * 0.25f : 1.3f + tier * 0.15f;
            if (ore)
            {
                // tier-coloured crystals around the rock
                for (int i = 0; i < 4; i++)
                {
                    // Four crystals wind around the rock, rising 0.25 per step. Their angles are
                    // offset by the id and their size grows with tier.
                    float a = i * 1.7f + e.Id;
                    Mats.Prim(PrimitiveType.Cube, vis.transform, new Vector3(Mathf.Sin(a) * 0.7f, 0.5f + 0.25f * i, Mathf.Cos(a) * 0.7f), Vector3.one * (0.28f + 0.05f * tier), Mats.Glow(tc, 1.6f))
                        .transform.localRotation = Quaternion.Euler(35f, a * 60f, 20f);
                }
            }
            else if (tree)
            {
                // glowing tier ring around the trunk
                Mats.Prim(PrimitiveType.Cylinder, vis.transform, Vector3.up * 1.25f, new Vector3(0.75f + tier * 0.1f, 0.07f, 0.75f + tier * 0.1f), Mats.Glow(tc, 1.2f));
            }
            else
            {
                // a small glowing orb over the plant
                Mats.Prim(PrimitiveType.Sphere, vis.transform, Vector3.up * 1.2f, Vector3.one * 0.22f, Mats.Glow(tc, 2f));
            }
        }
        // What stays after the node is depleted.
        v.Stump = new GameObject("Toco");
        v.Stump.transform.SetParent(v.transform, false);
        // The spent prefab key is the node key plus "_spent". Without it, trees get a two-part
        // stump, ore rocks four grey stones and other nodes a mossy disc.
        var spent = Art.Spawn(fxKey + "_spent", v.transform.position, rot, v.Stump.transform);
        if (spent) Art.Strip(spent, true);
        else if (tree)
        {
            Mats.Prim(PrimitiveType.Cylinder, v.Stump.transform, Vector3.up * 0.22f, new Vector3(0.75f, 0.22f, 0.75f), Mats.Lit(new Color(0.36f, 0.25f, 0.15f)));
            Mats.Prim(PrimitiveType.Cylinder, v.Stump.transform, Vector3.up * 0.445f, new Vector3(0.66f, 0.01f, 0.66f), Mats.Lit(new Color(0.72f, 0.58f, 0.38f)));
        }
        else if (ore)
            for (int i = 0; i < 4; i++)
                Mats.Prim(PrimitiveType.Cube, v.Stump.transform, new Vector3(Mathf.Sin(i * 1.9f) * 0.5f, 0.12f, Mathf.Cos(i * 1.9f) * 0.5f), Vector3.one * (0.22f + 0.05f * i), Mats.Lit(new Color(0.35f, 0.35f, 0.38f)))
                    .transform.localRotation = Quaternion.Euler(20 * i, 50 * i, 10f);
        else // flora: a mossy disc
            Mats.Prim(PrimitiveType.Cylinder, v.Stump.transform, Vector3.up * 0.05f, new Vector3(0.5f, 0.05f, 0.5f), Mats.Lit(new Color(0.3f, 0.36f, 0.18f)));
        // The stump starts hidden, and Apply toggles it against the visual once the node's state
        // arrives.
        v.Stump.SetActive(false);

        // A default capsule is added only when no collider exists anywhere under the view.
        if (!v.GetComponentInChildren<Collider>())
        {
            var cc = v.gameObject.AddComponent<CapsuleCollider>();
            cc.center = Vector3.up * 1f; cc.height = 2.2f;
            cc.radius = tree ? 0.45f : 0.8f;
        }
        GatherGlow.Attach(v, tier);
    }

    void BuildChest(EntityView v, Ent e)
    {
        // Rarity is S modulo 10, clamped to 1..4, so S 13 and S 3 are both rarity 3. The name's
        // tier is capped at 4, while Tier keeps the full Hp value.
        int rarity = Mathf.Clamp(e.S % 10, 1, 4);
        v.Rarity = rarity; v.Tier = e.Hp;
        v.Name = $"{RarityName[rarity]} T{Mathf.Min(e.Hp, 4)}";
        // The chest prefab gets an id-based yaw. The simple fallback prefab and the brown cube do
        // not.
        GameObject rend = Art.Spawn("chest", v.transform.position, Quaternion.Euler(0f, e.Id * 53 % 360, 0f), v.transform)
            ?? Art.Spawn("chest_simple", v.transform.position, Quaternion.identity, v.transform);
        if (!rend)
            rend = Mats.Prim(PrimitiveType.Cube, v.transform, Vector3.up * 0.4f, new Vector3(1.2f, 0.8f, 0.8f), Mats.Lit(new Color(0.5f, 0.35f, 0.15f)), true);
        // Higher rarities get bigger chests, from 0.58 at rarity 1 to 0.9 at rarity 4.
        rend.transform.localScale *= rarity >= 4 ? 0.9f : rarity == 3 ? 0.8f : rarity == 2 ? 0.7f : 0.58f;
        v.Visual = rend;
        v.Height = rarity >= 3 ? 1.5f : 1.2f;
        // The first child whose lowercase name contains "lid" becomes the part OpenRoutine swings.
        foreach (Transform t in rend.GetComponentsInChildren<Transform>(true))
            if (t.name.ToLowerInvariant().Contains("lid")) { v.Lid = t; break; }
        if (!rend.GetComponentInChildren<Collider>())
        {
            var bc = v.gameObject.AddComponent<BoxCollider>();
            bc.center = Vector3.up * 0.4f; bc.size = new Vector3(1.2f, 0.8f, 0.7f);
        }
        // Every chest gets a light above it. Rarity 2, for example, gives range 9 and intensity
        // 2.6.
        var light = new GameObject("Brilho").AddComponent<Light>();
        light.transform.SetParent(v.transform, false);
        light.transform.localPosition = Vector3.up * 1.2f;
        light.color = EntFx.ChestLight[rarity];
        light.range = 5 + rarity * 2;
        light.intensity = 1.4f + rarity * 0.6f;
        // The fallback runs only when ChestLookFx reports missing assets and the rarity is 2 or
        // higher. Its glow is named "glow" so OpenRoutine can find and remove it.
        if (!ChestLookFx(v, rarity, e.S >= 10) && rarity >= 2) // fallback glow when the chest effect assets are absent
        {
            Fx.Play("fx_chest_appear", v.transform.position, Quaternion.identity, 3f, 1.2f);
            var glow = Art.Spawn("fx_loot_glow", v.transform.position + Vector3.up * 0.4f, Quaternion.identity, v.transform);
            if (glow)
            {
                glow.name = "glow";
                foreach (var t in glow.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12;
            }
        }
    }

    /// <summary>
    /// Bags get an id-based yaw, a 1.6 scale-up, no colliders on the model and a gold light. The
    /// loot ray is tried before the fallback glow.
    /// </summary>
    void BuildBag(EntityView v)
    {
        v.Name = "Loot";
        v.Height = 0.6f;
        GameObject bag = Art.Spawn("bag", v.transform.position, Quaternion.Euler(0f, v.Id * 71 % 360, 0f), v.transform)
            ?? Mats.Prim(PrimitiveType.Sphere, v.transform, Vector3.up * 0.25f, Vector3.one * 0.5f, Mats.Lit(new Color(0.6f, 0.45f, 0.25f)));
        bag.transform.localScale *= 1.6f;
        foreach (var c in bag.GetComponentsInChildren<Collider>()) Destroy(c);
        var gl = new GameObject("Luz do saco");
        gl.transform.SetParent(v.transform, false);
        gl.transform.localPosition = Vector3.up * 1.4f;
        var light = gl.AddComponent<Light>();
        light.color = Ui.Gold; light.range = 3.5f; light.intensity = 1.1f;
        if (BagLookFx(v)) return;
        var glow = Art.Spawn("fx_loot_glow", v.transform.position + Vector3.up * 0.3f, Quaternion.identity, v.transform, false);
        if (glow)
            foreach (var t in glow.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12;
    }

    void BuildFlag(EntityView v, Ent e)
    {
        // Arena flags skip the pole and banner, so v.Banner stays unset for them. Every flag gets
        // a flat translucent capture disc, scale 24, on layer 12.
        v.Name = e.N; v.Height = 9f;
        bool arena = Game.I.Zone && Game.I.Zone.Def != null && Game.I.Zone.Def.Kind == "arena";
        if (!arena)
        {
            Mats.Prim(PrimitiveType.Cylinder, v.transform, Vector3.up * 5f, new Vector3(0.3f, 5f, 0.3f), Mats.Lit(new Color(0.3f, 0.25f, 0.2f)), true);
            v.Banner = Mats.Prim(PrimitiveType.Cube, v.transform, new Vector3(1.6f, 8.4f, 0f),
                new Vector3(3f, 2f, 0.08f), Mats.Glow(Color.gray, 1.4f)).GetComponent<Renderer>();
        }
        // The capture area on the ground.
        Mats.Prim(PrimitiveType.Cylinder, v.transform, Vector3.up * 0.05f, new Vector3(24f, 0.03f, 24f),
            Mats.Transparent(new Color(1f, 1f, 1f, 0.12f))).layer = 12;
    }

    void BuildGate(EntityView v, Ent e)
    {
        // S 2 builds the dungeon exit and S 3 or 4 a rift gate. Any other value builds a dungeon
        // gate, gold for S 1 and purple otherwise, with CorrLook.GateColor deciding the final
        // colour.
        if (e.S == 2) { BuildDungeonExit(v, e); return; }
        if (e.S == 3 || e.S == 4) { BuildRiftGate(v, e); return; }
        bool gold = e.S == 1;
        v.Name = e.N ?? "Masmorra"; v.Height = 4.6f; v.State = e.S; v.Key = e.W ?? "";
        var col = gold ? Ui.Gold : Ui.Purple;
        var mat = Mats.Lit(new Color(0.22f, 0.21f, 0.26f));
        var anchor = v.transform;

        col = CorrLook.GateColor(e.S, col);

        // Two stone pillars, the lintel tying them overhead, a base slab and a glowing node on each pillar.
        Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(-1.7f, 2.1f, 0f), new Vector3(0.7f, 4.2f, 0.8f), mat, true);
        Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(1.7f, 2.1f, 0f), new Vector3(0.7f, 4.2f, 0.8f), mat, true);
        Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(0f, 4.45f, 0f), new Vector3(4.6f, 0.7f, 0.9f), mat);
        Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(0f, 0.12f, 0f), new Vector3(4.6f, 0.24f, 2.2f), mat);
        foreach (int side in new[] { -1, 1 })
            Mats.Prim(PrimitiveType.Sphere, anchor, new Vector3(side * 1.7f, 4.95f, 0f), Vector3.one * 0.55f, Mats.Glow(col, 2.2f));
        // A translucent panel between the pillars, replaced by the portal effect when it exists.
        var banner = Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(0f, 2.2f, 0f), new Vector3(2.7f, 3.9f, 0.06f), Mats.Transparent(new Color(col.r, col.g, col.b, 0.5f)));
        // When the portal prefab spawns, it is scaled up, the translucent panel is destroyed and
        // the portal's children move to layer 12.
        var gem = Art.Spawn(gold ? "fx_portal_gold" : "fx_portal_evil", anchor.position + Vector3.up * 2.2f, anchor.rotation, anchor);
        if (gem)
        {
            gem.transform.localScale = Vector3.one * 1.6f;
            Destroy(banner);
            foreach (var t in gem.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12;
        }
        var lampLight = new GameObject("Luz").AddComponent<Light>();
        lampLight.transform.SetParent(anchor, false);
        lampLight.transform.localPosition = new Vector3(0f, 2.4f, 1.2f);
        lampLight.color = col; lampLight.range = 12f; lampLight.intensity = 2.2f;

        Fx.Play("fx_chest_appear", anchor.position, Quaternion.identity, 3f, 1.6f);
    }

    /// <summary>The way out of a dungeon: two stone pillars, a lintel and the golden portal between them.</summary>
    void BuildDungeonExit(EntityView v, Ent e)
    {
        // An empty or null N gets the default name, and a null K becomes "@back" as the gate key.
        v.Name = string.IsNullOrEmpty(e.N) ? "Saída da masmorra" : e.N; v.Height = 4.4f; v.State = e.S; v.Key = e.K ?? "@back";
        // The portal colour comes from AmbientFx given null. The rest follows BuildGate at a
        // slightly smaller size.
        var gold = AmbientFx.PortalColor(null);
        var stone = Mats.Lit(new Color(0.28f, 0.27f, 0.32f));
        var anchor = v.transform;
        Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(-1.5f, 1.9f, 0f), new Vector3(0.5f, 3.8f, 0.6f), stone, true);
        Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(1.5f, 1.9f, 0f), new Vector3(0.5f, 3.8f, 0.6f), stone, true);
        Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(0f, 3.95f, 0f), new Vector3(3.9f, 0.5f, 0.7f), stone);
        var panel = Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(0f, 1.9f, 0f), new Vector3(2.5f, 3.6f, 0.06f), Mats.Transparent(new Color(gold.r, gold.g, gold.b, 0.45f)));
        var gem = Art.Spawn("fx_portal_gold", anchor.position + Vector3.up * 1.9f, anchor.rotation, anchor);
        if (gem)
        {
            gem.transform.localScale = Vector3.one * 1.5f;
            Destroy(panel);
            foreach (var t in gem.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12;
        }
        var lampLight = new GameObject("Luz").AddComponent<Light>();
        lampLight.transform.SetParent(anchor, false);
        lampLight.transform.localPosition = new Vector3(0f, 2f, 1f);
        lampLight.color = gold; lampLight.range = 8f; lampLight.intensity = 1.6f;
        Fx.Play("fx_chest_appear", anchor.position, Quaternion.identity, 3f, 1.6f);
    }

    // ---------- interpolation ----------

    void Update()
    {
        // Runs each frame in the world state. Players and mobs glide toward their snapshot
        // targets; a mob in a leap follows the leap curve instead. Nearby bags trigger pickups,
        // and sealed chests of rarity 2 or higher bob up to 0.06 units by the absolute sine of
        // twice the time.
        if (Game.I.State != Game.St.World) return;
        var player = Game.I.Player;
        float dt = Time.deltaTime;
        foreach (var v in Views.Values)
        {
            if (!v) continue;
            // A leap lasts LeapDur seconds from LeapT0 and overrides snapshot movement for mobs
            // while it runs.
            if (v.Type == 1 && Time.time < v.LeapT0 + v.LeapDur)
            {
                // Mob leap: a short crouch, then an arc to the landing point.
                float k = Mathf.Clamp01((Time.time - v.LeapT0) / v.LeapDur);
                // The first quarter is a crouch with no movement, and the rest maps u from 0 to 1.
                // Example: in a 1 second leap at k 0.625, u is 0.5 and the hop is the full
                // LeapHop, 3.2 for an mskill leap.
                float u = k < 0.25f ? 0f : (k - 0.25f) / 0.75f;
                float hop = k < 0.25f ? 0f : Mathf.Sin(u * Mathf.PI) * v.LeapHop;
                v.transform.position = Vector3.Lerp(v.LeapFrom, v.LeapTo, u) + Vector3.up * hop;
                var dir = v.LeapTo - v.LeapFrom;
                dir.y = 0f;
                // The mob turns to face along the leap only when it covers more than about 0.32
                // units horizontally.
                if (dir.sqrMagnitude > 0.1f) v.transform.rotation = Quaternion.LookRotation(dir);
            }
            else if (v.Type == 0 || v.Type == 1)
            {
                // Horizontal movement: a gap over 12 units snaps straight to the target. A smaller
                // gap closes at eight times its size per second, with a floor of 2 units per
                // second. A 1 unit gap at 60 frames per second moves about 0.13 units this frame.
                var pos = v.transform.position;
                var target = v.TargetPos;
                float gap = new Vector2(target.x - pos.x, target.z - pos.z).magnitude;
                var step = gap > 12f
                    ? new Vector3(target.x, pos.y, target.z)
                    : Vector3.MoveTowards(new Vector3(pos.x, 0f, pos.z), new Vector3(target.x, 0f, target.z), Mathf.Max(2f, gap * 8f) * dt);
                // Players ease toward the server's height. Mobs ease toward the ground under their
                // new spot, passing 3.5 above their current height to GroundY.
                float y = v.Type == 0
                    ? Mathf.Lerp(pos.y, target.y, dt * 10f)
                    : Mathf.Lerp(pos.y, ZoneRuntime.GroundY(step.x, step.z, pos.y + 3.5f), dt * 12f);
                v.transform.position = new Vector3(step.x, y, step.z);
                // Yaw eases toward TargetYaw at a rate of ten times dt.
                v.transform.rotation = Quaternion.Slerp(v.transform.rotation, Quaternion.Euler(0f, v.TargetYaw, 0f), dt * 10f);
                // MoveSpeed is a smoothed horizontal speed from this frame's step. dt is floored
                // at 0.001 so the division cannot be by zero.
                v.MoveSpeed = Mathf.Lerp(v.MoveSpeed, new Vector2(step.x - pos.x, step.z - pos.z).magnitude / Mathf.Max(dt, 0.001f), Mathf.Clamp01(dt * 7f));
                if (v.Anim && v.Type == 1)
                {
                    // The mob run threshold scales with the definition's Speed, or uses 3 without
                    // one. States 4 and 5 force speed 0.
                    float run = v.Mob != null ? v.Mob.Speed : 3f;
                    float speed = v.State == 5 || v.State == 4 ? 0f : v.MoveSpeed;
                    if (v.Human)
                    {
                        // Humanoid mobs scale walk and jog speeds by height over 1.8, clamped to
                        // 0.8..2.2. Height 2.7 gives size 1.5, walk 2.25, jog 6.3 and a run
                        // threshold of at least 3.825. LocoRate then matches playback to the
                        // actual speed within 0.6..1.5.
                        float size = Mathf.Clamp(v.Height / 1.8f, 0.8f, 2.2f);
                        float walk = 1.5f * size;
                        float jog = 4.2f * size;
                        v.Anim.SetSpeed(speed, Mathf.Max(run * 0.6f, walk * 1.7f));
                        v.Anim.LocoRate = Mathf.Clamp(speed / (v.Anim.Running ? jog : walk), 0.6f, 1.5f);
                    }
                    else v.Anim.SetSpeed(speed, run * 0.6f);
                }
                else if (v.Anim)
                {
                    // Non-mobs stand still at State 0. Otherwise they animate at no less than 5 in
                    // State 2 and no less than 1 in other states, with 3.4 as the run threshold.
                    float speed = v.State == 0 ? 0f : Mathf.Max(v.MoveSpeed, v.State == 2 ? 5f : 1f);
                    v.Anim.SetSpeed(speed, 3.4f);
                    v.Anim.LocoRate = Mathf.Clamp(speed / (v.Anim.Running ? 5.2f : 1.6f), 0.75f, 1.3f);
                }
            }
            else if (v.Type == 4 && v.Pickable && !v.LootWindow && player && Time.time - lastPickup > 0.35f
                     && Vector3.Distance(player.transform.position, v.transform.position) < 3.6f && !Net.I.Self.Dead)
            {
                // Walk over a bag to pick it up.
                lastPickup = Time.time;
                // lastPickup is shared by every bag, so at most one request goes out per 0.35
                // seconds. It goes only to a pickable, non-loot-window bag within 3.6 units, and
                // only while the local player is alive.
                Net.I.Send("pickup", null, v.Id, 0, null, null, default(Vector3));
            }
            else if (v.Type == 3 && !v.Opened && v.Visual)
                v.Visual.transform.localPosition = Vector3.up * (v.Rarity >= 2 ? Mathf.Abs(Mathf.Sin(Time.time * 2f)) * 0.06f : 0f);
        }
    }

    /// <summary>
    /// Returns a point at the given height on an entity: on the local player's transform for its
    /// own id, or on a view, capped at 70% of its Height. Vector3.zero marks an unknown id, and
    /// callers test for it.
    /// </summary>
    Vector3 EntPos(int id, float height = 1.3f)
    {
        if (id == Net.I.MyId && Game.I.Player) return Game.I.Player.transform.position + Vector3.up * height;
        var v = Get(id);
        if (!v) return Vector3.zero;
        return v.transform.position + Vector3.up * Mathf.Min(height, v.Height * 0.7f);
    }

    // ---------- server events ----------

    void OnEvent(Ev e)
    {
        // Outside the world state, only "msg" events get past this check.
        if (Game.I.State != Game.St.World && e.K != "msg") return;
        var hud = Game.I.Hud;
        var net = Net.I;
        switch (e.K)
        {
            case "dmg":
            {
                // Damage to the local player only updates the HUD and sound. Blocks and parries
                // show the block effect instead of the hurt feedback.
                bool blocked = e.S == "block";
                if (e.A == net.MyId)
                {
                    if (blocked) { hud.Blocked(); BlockFx.Self(); return; }
                    if (e.S == "parry") { BlockFx.Self(); return; }
                    hud.Hurt(e.B);
                    Sfx.Play("hurt", 1f);
                    return;
                }
                var v = Get(e.A);
                if (!v) return;
                // since is measured before LastHit is updated, so HitFx can skip its burst for a
                // hit arriving within 0.1 seconds of the previous one.
                float since = Time.time - v.LastHit;
                v.LastHit = Time.time;
                bool mine = e.C == net.MyId;
                // Numbers from the local player's hits are opaque and full size. Hits by others
                // show at 0.55 alpha and 0.7 size, and blocked hits are light blue.
                var col = blocked ? new Color(0.55f, 0.82f, 1f, mine ? 1f : 0.55f) : mine ? Color.white : new Color(1f, 1f, 1f, 0.55f);
                hud.FloatNumber(v.Center + Vector3.up * 0.5f, blocked ? e.B + " bloqueado" : e.B.ToString(), col, mine ? 1f : 0.7f);
                if (mine) hud.HitMarker();
                HitFx(v, blocked, since);
                return;
            }
            case "heal":
            {
                // Heal numbers float 1.8 units up, lower on short views. An unknown id returns
                // Vector3.zero, which skips the number, but HealFx still runs.
                var at = EntPos(e.A, 1.8f);
                if (at != Vector3.zero) hud.FloatNumber(at, "+" + e.B, Ui.Green, 1f);
                HealFx(e);
                return;
            }
            case "die":
            {
                var v = Get(e.A);
                if (v)
                {
                    // Mobs go through MobCorpse and lose their collider, while other types play
                    // the death animation. State is set to 4 directly, so a later snapshot with S
                    // 4 triggers no second transition.
                    if (v.Type == 1) MobCorpse.Die(v, false);
                    else v.Anim?.SetDead(true, false);
                    v.State = 4;
                    var col = v.GetComponent<Collider>();
                    if (col && v.Type == 1) col.enabled = false;
                    DeathFx(v);
                    return;
                }
                // When no view matches and the id is the local player's, the self-death effect
                // plays.
                if (e.A == net.MyId) EntFx.SelfDied();
                return;
            }
            case "matk":
            {
                var m = Get(e.A);
                if (!m) return;
                m.Anim?.Play("attack", 1.3f);
                // C 1 draws a magic tracer from the mob's centre to the target. It is skipped when
                // the target is unknown.
                if (e.C == 1) // ranged: a magic tracer to the target
                {
                    var to = EntPos(e.B, 1.3f);
                    if (to == Vector3.zero) return;
                    var from = m.Center + Vector3.up * 0.3f;
                    Fx.Tracer(from, to, new Color(0.9f, 0.4f, 1f), 0.12f, 0.2f);
                    Fx.Play("fx_magic_hit", to, Quaternion.identity, 1.5f, 0.4f);
                    Sfx.PlayAt("magic", from, 0.5f);
                    return;
                }
                MobAttackFx(m, e.B);
                return;
            }
            case "mbolt":
            {
                var m = Get(e.A);
                // MobBoltView.Spawn is called even when the mob is unknown, receiving a null view.
                if (m) m.Anim?.Play("attack", 1.3f);
                MobBoltView.Spawn(e, m);
                return;
            }
            case "mrage":
            {
                var m = Get(e.A);
                if (!m) return;
                Sfx.PlayAt("boom", m.Center, 0.5f);
                Fx.Flash(m.Center, new Color(1f, 0.15f, 0.05f), 8f, 0.3f);
                SkillFields.Spawn("FX_Wind_Soft_01", m.transform.position, Quaternion.identity, 0.6f, 1.5f, true);
                hud.FloatNumber(m.Top, "ENFURECIDO", Ui.Red, 1.1f);
                return;
            }
            case "taunt":
            {
                var m = Get(e.A);
                if (!m) return;
                // The circle shows on the taunting mob for everyone, but the "Provocado" text
                // appears only when B is the local player's id.
                SkillFields.Spawn("ChainTargetCircle", m.transform.position + Vector3.up * 0.05f, Quaternion.identity, 0.5f, 1.5f, true);
                if (e.B == net.MyId) hud.FloatNumber(m.Top, "Provocado", Ui.Gold, 0.9f);
                return;
            }
            case "msprint":
            case "mrecoil":
            {
                var m = Get(e.A);
                if (!m) return;
                SkillFields.Spawn("FX_Dust_Small_01", m.transform.position, Quaternion.identity, 0.8f, 1.5f, true);
                return;
            }
            case "mboltx":
                MobBoltView.Hit(e);
                return;
            case "horn":
            {
                var m = Get(e.A);
                if (!m) return;
                Sfx.PlayAt("boom", m.Center, 0.45f);
                Fx.Ring(m.transform.position, ShoutOrange, 6f, 0.6f);
                hud.FloatNumber(m.Top, "Corneta!", ShoutOrange, 1f);
                return;
            }
            case "mheal":
            {
                var target = Get(e.B);
                if (!target) return;
                // The heal nova is tried first, with the Fx magic hit as the fallback. The number
                // shows C.
                if (!SkillFields.Spawn("HealNova", target.transform.position, Quaternion.identity, 0.6f, 2f, true))
                    Fx.Play("fx_magic_hit", target.Center, Quaternion.identity, 2f, 0.6f);
                hud.FloatNumber(target.Top, "+" + e.C, Ui.Green, 1f);
                return;
            }
            case "interrupt":
            {
                var v = Get(e.A);
                if (!v) return;
                hud.FloatNumber(v.Top, "Interrompido!", Ui.Gold, 1.1f);
                Fx.Flash(v.Center, Color.white, 6f, 0.15f);
                return;
            }
            case "fx":
                RemoteFx(e);
                return;
            case "vol":
                VolleyFx(e);
                return;
            case "debuff":
                StatusFx.Debuff(e);
                return;
            case "cast":
            {
                if (e.A == net.MyId) return;
                var w = Get(e.A);
                if (!w || w.State == 4) return;
                // B is divided by 1000 for the cast duration, with a 0.15 second floor: 1200 gives
                // 1.2 seconds.
                float dur = Mathf.Max(0.15f, e.B / 1000f);
                var hand = new Vector3(0.12f, Mathf.Min(1.25f, w.Height * 0.7f), 0.45f);
                GameObject prep = null;
                // The prepared effect is tried from SkillFields first, then from WeaponFx aimed at
                // the sent point. A null or unknown skill id gets only the glow.
                if (e.S != null && GameData.Skills.TryGetValue(e.S, out var sk))
                    prep = SkillFields.Prepare(sk, w.transform, dur, false, hand) ?? WeaponFx.PrepareRemote(sk, w.transform, dur, hand, new Vector3(e.X, e.Y, e.Z));
                // CastGlow is told whether a prepared effect is missing and keeps a reference to
                // the prepared one through With.
                CastGlow.Spawn(w.transform, hand, CastColor(e.S), dur, !prep).With = prep;
                if (w.Type == 0 && w.Anim) w.Anim.PlayOver("attack", dur + 0.15f);
                return;
            }
            case "mskill":
            {
                // Cast time and radius arrive scaled: B 1500 becomes 1.5 seconds and C 35 a radius
                // of 3.5. The impact point is moved to the ground, passing 4 above the local
                // player's height, or 4 without a player, to GroundY.
                float cast = e.B / 1000f;
                float r = e.C / 10f;
                var p = new Vector3(e.X, 0f, e.Z);
                p.y = ZoneRuntime.GroundY(p.x, p.z, (Game.I.Player ? Game.I.Player.transform.position.y : 0f) + 4f);
                if (e.S == "throw")
                {
                    Telegraph.Spawn(p, r, cast, new Color(1f, 0.55f, 0.15f));
                    var th = Get(e.A);
                    if (!th) return;
                    string kind = MobThrow.Pick(th.Mob?.Throw);
                    th.Anim?.PlayOver(kind == "log" ? "throw2" : "throw", cast * 1.35f);
                    // When the missile carries its own sound, the swing sound is skipped.
                    if (MobThrowFx(th, kind, p, cast)) return;
                    Sfx.PlayAt("swing", th.transform.position, 0.8f);
                    return;
                }
                // Named elite skills draw their own warnings. Everything else gets a circle
                // telegraph, purple for barrage and red otherwise.
                if (EliteSkillWarn(e, p, cast, r)) return;
                Telegraph.Spawn(p, r, cast, e.S == "barrage" ? new Color(0.75f, 0.3f, 1f) : new Color(1f, 0.2f, 0.12f));
                var m = Get(e.A);
                if (m)
                {
                    m.Anim?.Play("attack", 0.9f);
                    // A leap sets the leap fields with the full cast time and a 3.2 hop, which
                    // Update turns into the arc.
                    if (e.S == "leap")
                    {
                        m.LeapFrom = m.transform.position;
                        m.LeapTo = p;
                        m.LeapT0 = Time.time;
                        m.LeapDur = cast;
                        m.LeapHop = 3.2f;
                    }
                }
                MobSkillFx(e.S, m, p, cast, r);
                Sfx.PlayAt("swing", p, 0.9f);
                return;
            }
            case "mland":
            {
                float r = e.B / 10f;
                var p = new Vector3(e.X, 0f, e.Z);
                p.y = ZoneRuntime.GroundY(p.x, p.z, (Game.I.Player ? Game.I.Player.transform.position.y : 0f) + 4f);
                if (e.S == "throw")
                {
                    // The recorded throw kind gets the first try. Without a matching landing
                    // prefab, fire throws add an explosion and a flash to the dust.
                    if (MobThrowLandFx(e.A, p, r)) return;
                    bool fire = Get(e.A)?.Mob?.Throw == "fire";
                    if (fire)
                    {
                        Fx.Play("fx_explosion", p + Vector3.up * 0.2f, Quaternion.identity, 2f, 0.5f);
                        Fx.Flash(p + Vector3.up, new Color(1f, 0.5f, 0.2f), r * 3f, 0.2f);
                    }
                    Fx.Play("fx_dust", p, Quaternion.identity, 2f, r / 2f);
                    Sfx.PlayAt(fire ? "boom" : "hit", p, 0.8f);
                    return;
                }
                // Elite landings are tried first, then the prefab landings. The generic
                // explosion's last argument is r over 4.5.
                if (EliteSkillLand(e, p, r) || MobLandFx(e.S, Get(e.A), p, r)) return;
                bool barrage = e.S == "barrage";
                Fx.Play(barrage ? "fx_magic_hit" : "fx_explosion", p + Vector3.up * 0.2f, Quaternion.identity, 2.5f, r / 4.5f);
                Fx.Play("fx_dust", p, Quaternion.identity, 2f, r / 2f);
                Fx.Flash(p + Vector3.up, barrage ? new Color(0.7f, 0.4f, 1f) : new Color(1f, 0.5f, 0.3f), r * 3f, 0.2f);
                Sfx.PlayAt("boom", p, 1f);
                return;
            }
            case "chest_open":
            {
                var chest = Get(e.A);
                if (chest) OpenChest(chest, e.B, true);
                return;
            }
            case "pull":
            {
                if (!Game.I.Player) return;
                var to = new Vector3(e.X, 0f, e.Z);
                // The landing point is set 0.1 above the ground, and the player leaps there over
                // 0.25 seconds. Push and pull differ only in the message.
                to.y = ZoneRuntime.GroundY(to.x, to.z, Game.I.Player.transform.position.y + 3f) + 0.1f;
                Game.I.Player.Leap(to, 0.25f, 0.6f, null);
                hud.Message(e.S == "push" ? "Você foi empurrado!" : "Você foi puxado!");
                Sfx.Play("hit", 1f);
                return;
            }
            case "dismount":
                if (Game.I.Player) Game.I.Player.ForceDismount();
                hud.Message("Você foi derrubado da montaria!");
                return;
        }
    }

    void RemoteFx(Ev e)
    {
        // Armor effects are handled first, then field-type skills, including the local player's
        // own. Only after that are the local player's other events dropped.
        if (WeaponSystem.ArmorFx(e)) return;
        if (e.S != null && GameData.Skills.TryGetValue(e.S, out var field) && SkillFields.Handles(field)) { FieldFx(e, field); return; }
        if (e.A == Net.I.MyId) return;
        var src = Get(e.A);
        if (!src) return;
        src.Anim?.Play("attack", 1.2f);
        if (src.Visual)
        {
            var held = src.Visual.GetComponent<HeldWeapon>();
            if (held) held.Kick();
        }
        var from = src.transform.position + Vector3.up * 1.4f + src.transform.forward * 0.5f;
        var to = new Vector3(e.X, e.Y, e.Z);
        // A dodge only kicks up dust at the caster's feet.
        if (e.S == "dodge")
        {
            Fx.Play("fx_dust", src.transform.position, Quaternion.identity, 1.5f, 1f);
            return;
        }
        if (e.S != null && GameData.Skills.TryGetValue(e.S, out var sk))
        {
            var flat = to - src.transform.position;
            flat.y = 0f;
            // flat falls back to the caster's forward when the target is nearly under it, and aim
            // falls back to flat the same way.
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : src.transform.forward;
            var aim = (to - from).sqrMagnitude > 0.01f ? (to - from).normalized : flat;
            if (!WeaponFx.Remote(sk, src, from, to, e.B)) WeaponSystem.SkillFx(sk, src.transform.position, flat, to, from, aim);
            return;
        }
        string id = e.S ?? "";
        // Basic attacks map the weapon id to its archetype, or use the id itself when no weapon
        // matches. The prefab path is tried before the archetype fallbacks, and archetypes not
        // listed get no effect.
        string arch = GameData.Weapons.TryGetValue(id, out var fam) ? fam.Arch : id;
        if (WeaponFx.RemoteBasic(id, src, from, to, e.B)) return;
        switch (arch)
        {
            case "pistol":
                WeaponSystem.GunFx(from, to, true, false);
                break;
            case "rifle":
                WeaponSystem.GunFx(from, to, true, true);
                break;
            case "bow":
                if (!RemoteMissile(id, from, to, 110f))
                {
                    Fx.Tracer(from, to, new Color(0.8f, 1f, 0.7f), 0.05f, 0.18f);
                    Fx.Play("fx_arrow_hit", to, Quaternion.identity, 1.2f, 0.5f);
                }
                Sfx.PlayAt("bow", from, 1f);
                break;
            case "staff":
                if (!RemoteMissile(id, from, to, 45f))
                {
                    Fx.Tracer(from, to, FamColor(id), 0.14f, 0.2f);
                    Fx.Play("fx_magic_hit", to, Quaternion.identity, 2f, 0.7f);
                }
                Sfx.PlayAt("magic", from, 1f);
                break;
            case "bomb":
                // The bomb radius comes from the weapon, or 4 when it is missing or not positive.
                // The "flask" id uses the magic hit instead of an explosion.
                WeaponSystem.Explosion(to, fam != null && fam.Radius > 0f ? fam.Radius : 4f, id == "flask" ? "fx_magic_hit" : "fx_explosion");
                break;
            case "sword":
            case "melee1h":
            case "melee2h":
            case "dual":
                // Two-handed melee gets a larger slash, 1.1 against 0.8.
                Fx.Play("fx_slash", from + src.transform.forward, src.transform.rotation, 0.8f, arch == "melee2h" ? 1.1f : 0.8f);
                Sfx.PlayAt("swing", from, 1f);
                break;
        }
    }

    /// <summary>
    /// Resolves a caster's transform: the local player's transform for its own id, with view left
    /// null, otherwise the view's transform.
    /// </summary>
    Transform CasterOf(int id, out EntityView view)
    {
        view = null;
        if (id == Net.I.MyId) return Game.I.Player ? Game.I.Player.transform : null;
        view = Get(id);
        return view ? view.transform : null;
    }

    /// <summary>
    /// Where a projectile starts: the local player's weapon muzzle when it has one. Otherwise it is
    /// 1.4 units up, capped at 78% of a view's height, and pushed 0.5 along flat. A view 1.2 tall
    /// starts at 0.936.
    /// </summary>
    Vector3 CastOrigin(int id, Transform caster, Vector3 flat)
    {
        if (id == Net.I.MyId)
        {
            var player = Game.I.Player;
            if (!player || !player.Weapons) return caster.position + Vector3.up * 1.4f;
            return player.Weapons.MuzzlePoint;
        }
        var v = Get(id);
        return caster.position + Vector3.up * (v ? Mathf.Min(1.4f, v.Height * 0.78f) : 1.4f) + flat * 0.5f;
    }

    /// <summary>
    /// Where a bolt hits: the local player's chest height when it is the target, otherwise a target
    /// view's centre height. With no target, the point is lifted 1.2 above the ground when the sent
    /// Y is 0 or within 0.6 of the ground, and lifted 1.2 when it sits within 0.3 of the caster's
    /// feet.
    /// </summary>
    Vector3 HitPoint(Ev e, int target, float feetY)
    {
        var p = new Vector3(e.X, e.Y, e.Z);
        if (target != 0 && target == Net.I.MyId && Game.I.Player)
        {
            p.y = Game.I.Player.transform.position.y + 1.2f;
            return p;
        }
        var v = target != 0 ? Get(target) : null;
        if (v)
        {
            p.y = v.Center.y;
            return p;
        }
        float ground = ZoneRuntime.GroundY(p.x, p.z, feetY + 4f);
        if (e.Y == 0f || p.y < ground + 0.6f) p.y = ground + 1.2f;
        else if (Mathf.Abs(p.y - feetY) < 0.3f) p.y += 1.2f;
        return p;
    }

    /// <summary>
    /// A sent Y of 0 looks up the ground height. Otherwise a 6 unit ray from 1.5 above the point
    /// snaps to ground colliders, and the sent Y stays when the ray misses.
    /// </summary>
    Vector3 GroundPoint(Ev e, Transform near)
    {
        var p = new Vector3(e.X, e.Y, e.Z);
        float refY = near ? near.position.y : Game.I.Player ? Game.I.Player.transform.position.y : 0f;
        if (e.Y == 0f) p.y = ZoneRuntime.GroundY(p.x, p.z, refY + 4f);
        else if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f, Game.GroundMask, QueryTriggerInteraction.Ignore))
            p.y = hit.point.y;
        return p;
    }

    /// <summary>
    /// Plays the attack animation and the held weapon's kick. Does nothing for a null view, which
    /// is what CasterOf returns for the local player.
    /// </summary>
    static void AttackPose(EntityView src)
    {
        if (!src) return;
        src.Anim?.Play("attack", 1.2f);
        if (src.Visual)
        {
            var held = src.Visual.GetComponent<HeldWeapon>();
            if (held) held.Kick();
        }
    }

    /// <summary>
    /// Field skills land at a ground point even when the caster is unknown. Bolts, volleys and
    /// rolls need a caster transform, and remote casters also play a magic sound.
    /// </summary>
    void FieldFx(Ev e, SkillDef sk)
    {
        bool self = e.A == Net.I.MyId;
        var caster = CasterOf(e.A, out var src);
        AttackPose(src);
        if (sk.Kind == "field")
        {
            SkillFields.Field(sk, GroundPoint(e, caster));
            if (src) Sfx.PlayAt("magic", src.transform.position, 0.7f);
            return;
        }
        if (!caster) return;
        var from = caster.position;
        var to = new Vector3(e.X, e.Y, e.Z);
        var flat = to - from;
        flat.y = 0f;
        flat = flat.sqrMagnitude > 0.01f ? flat.normalized : caster.forward;
        switch (sk.Kind)
        {
            case "bolt":
                var origin = CastOrigin(e.A, caster, flat);
                // A nonzero B is passed both as the target for HitPoint and as true to Bolt.
                SkillFields.Bolt(sk, origin, HitPoint(e, e.B, from.y), e.B != 0);
                if (!self) Sfx.PlayAt("magic", origin, 0.7f);
                break;
            case "volley":
                SkillFields.Channel(sk, caster);
                if (!self) Sfx.PlayAt("magic", from, 0.7f);
                break;
            case "roll":
                // A roll starts 1.5 plus the roll radius ahead of the caster and ends 1.5 past the
                // target, with both ends set on the ground.
                var start = from + flat * (1.5f + GameData.RollRadius(sk, 0f));
                to += flat * 1.5f;
                start.y = ZoneRuntime.GroundY(start.x, start.z, from.y + 3f);
                to.y = ZoneRuntime.GroundY(to.x, to.z, from.y + 3f);
                SkillFields.Roll(sk, start, to);
                if (!self) Sfx.PlayAt("magic", from, 0.7f);
                break;
        }
    }

    /// <summary>
    /// Fires a volley from the cast origin toward a ground point. The local player's own volley
    /// drives its weapon's VolleyShot and a quiet sound with no position; other casters get the
    /// attack pose.
    /// </summary>
    void VolleyFx(Ev e)
    {
        if (e.S == null || !GameData.Skills.TryGetValue(e.S, out var sk)) return;
        bool self = e.A == Net.I.MyId;
        var caster = CasterOf(e.A, out var src);
        if (!caster) return;
        var from = caster.position;
        var flat = new Vector3(e.X - from.x, 0f, e.Z - from.z);
        flat = flat.sqrMagnitude > 0.01f ? flat.normalized : caster.forward;
        var origin = CastOrigin(e.A, caster, flat);
        SkillFields.Volley(sk, origin, HitPoint(e, 0, from.y));
        if (self)
        {
            var weapons = Game.I.Player ? Game.I.Player.Weapons : null;
            if (weapons) weapons.VolleyShot();
            Sfx.Play("magic", 0.35f);
            return;
        }
        AttackPose(src);
        Sfx.PlayAt("magic", origin, 0.5f);
    }

    /// <summary>
    /// Tracer colour by family. Other names use the weapon table: mint for faction 2 weapons, warm
    /// orange otherwise, including null.
    /// </summary>
    static Color FamColor(string fam)
    {
        switch (fam)
        {
            case "staff": return new Color(1f, 0.55f, 0.15f);
            case "frost": return new Color(0.55f, 0.85f, 1f);
            case "coral": return new Color(0.25f, 0.85f, 0.8f);
            case "occult": return new Color(0.55f, 0.2f, 0.85f);
            case "life": return new Color(0.55f, 1f, 0.45f);
            case "flask": return new Color(0.5f, 0.9f, 0.4f);
        }
        if (fam == null || !GameData.Weapons.TryGetValue(fam, out var w) || w.Faction != 2) return new Color(1f, 0.8f, 0.45f);
        return new Color(0.75f, 1f, 0.8f);
    }

    /// <summary>
    /// Strips the last underscore suffix before the family lookup, so "frost_bolt" becomes "frost".
    /// An id with no underscore, or with one only at index 0, is used as it is.
    /// </summary>
    static Color CastColor(string skillId)
    {
        string fam = skillId ?? "";
        int cut = fam.LastIndexOf('_');
        if (cut > 0) fam = fam.Substring(0, cut);
        return FamColor(fam);
    }

    // ---------- rift gates ----------

    void BuildRiftGate(EntityView v, Ent e)
    {
        // S 4 builds the larger boss rift at scale 1.25. A positive Mx adds six embers 60 degrees
        // apart on a ring of radius 3.2 times scale.
        bool boss = e.S == 4;
        bool done = e.Mx > 0;
        v.Name = e.N ?? "Fenda Infernal"; v.Height = boss ? 7f : 6f; v.State = e.S; v.Key = e.W ?? "";
        var anchor = v.transform;
        var hell = new Color(1f, 0.28f, 0.16f);
        float scale = boss ? 1.25f : 1f;
        // The authored portal model is used when present, with its colliders removed. Otherwise
        // iron posts, a lintel, embers and the evil portal (or a translucent panel) are built.
        var torii = Art.Spawn("hell_portal", anchor.position, anchor.rotation, anchor);
        if (torii)
        {
            torii.transform.localScale *= scale;
            foreach (var c in torii.GetComponentsInChildren<Collider>()) Destroy(c);
        }
        else
        {
            var gate = Mats.Lit(new Color(0.16f, 0.1f, 0.09f)); // dark iron
            Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(-1.9f * scale, 2.4f * scale, 0f), new Vector3(0.8f, 4.8f * scale, 0.9f), gate, true);
            Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(1.9f * scale, 2.4f * scale, 0f), new Vector3(0.8f, 4.8f * scale, 0.9f), gate, true);
            Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(0f, 5f * scale, 0f), new Vector3(4.8f * scale, 0.8f, 1f), gate);
            foreach (int side in new[] { -1, 1 }) // embers at the posts' tops
                Mats.Prim(PrimitiveType.Sphere, anchor, new Vector3(side * 1.9f * scale, 5.5f * scale, 0f), Vector3.one * 0.6f, Mats.Glow(hell, 2.6f));
            var panel = Mats.Prim(PrimitiveType.Cube, anchor, new Vector3(0f, 2.4f * scale, 0f), new Vector3(3f * scale, 4.4f * scale, 0.06f), Mats.Transparent(new Color(hell.r, hell.g, hell.b, 0.55f)));
            var gem = Art.Spawn("fx_portal_evil", anchor.position + Vector3.up * 2.4f * scale, anchor.rotation, anchor);
            if (gem)
            {
                gem.transform.localScale = Vector3.one * 1.7f * scale;
                Destroy(panel);
                foreach (var t in gem.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 12;
            }
        }
        if (done) // a ring of embers around the gate
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f;
                Mats.Prim(PrimitiveType.Sphere, anchor, new Vector3(Mathf.Sin(a) * 3.2f * scale, 0.15f, Mathf.Cos(a) * 3.2f * scale), Vector3.one * 0.5f, Mats.Glow(hell, 3f));
            }
        var light = new GameObject("Luz").AddComponent<Light>();
        light.transform.SetParent(anchor, false);
        light.transform.localPosition = new Vector3(0f, 2.6f * scale, 1.2f);
        light.color = hell; light.range = 14f * scale; light.intensity = 2.6f;

        Fx.Play("fx_chest_appear", anchor.position, Quaternion.identity, 3f, 2f);
    }

    // ---------- effects ----------

    void NodeDepletedFx(EntityView v)
    {
        // Far nodes get no puff. The dust particles are made seven times larger and emit fourteen
        // times faster.
        var at = v.transform.position;
        if (EntFx.Far(at)) return;
        var dust = EntFx.Timed("FX_Dust_Small_01", at + Vector3.up * 0.4f, EntFx.Fit("FX_Dust_Small_01", 1.8f, 0.05f, 1f), 0.7f, 3f);
        if (!dust) return;
        foreach (var ps in dust.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startSizeMultiplier *= 7f;
            var emission = ps.emission;
            emission.rateOverTimeMultiplier *= 14f;
        }
    }

    void MountCallFx(EntityView v)
    {
        // No mount-call effect plays while EntFx.FreshZone is true.
        if (!EntFx.FreshZone()) EntFx.MountCalled(v.transform.position, false);
    }

    /// <summary>
    /// Bursts skip far views and hits within 0.1 seconds of the previous one. Blocked hits on
    /// players spark half a unit in front of them. Otherwise players and mobs get a stone or gore
    /// impact sized by height, clamped to 0.25..1.
    /// </summary>
    void HitFx(EntityView v, bool blocked, float since)
    {
        var at = v.Center;
        if (since < 0.1f || EntFx.Far(at)) return;
        if (v.Type == 0 & blocked)
        {
            var spark = at + v.transform.forward * 0.5f;
            if (!EntFx.Burst("SwordBlock", spark, 0.45f, 0.5f, 1.5f, 3.2f, 0f)) Fx.Play("fx_sword_hit", spark, Quaternion.identity, 1f, 0.4f);
            return;
        }
        if (v.Type != 0 && v.Type != 1) return;
        bool stony = v.Type == 1 && EntFx.Stony(v.Mob);
        var fx = EntFx.Burst(stony ? "SurfaceImpactStone" : "SurfaceImpactGore", at, Mathf.Clamp(v.Height * (stony ? 0.18f : 0.25f), 0.25f, 1f), 0.3f, 1f, 2.5f, 0f);
        if (stony && fx)
        {
            EntFx.HidePuffs(fx);
            // Stone impacts hide their puffs and cap the particle systems named "Stone" at three
            // particles.
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.name == "Stone")
                {
                    var main = ps.main;
                    main.maxParticles = 3;
                }
        }
        if (!fx && v.Type == 0) Fx.Play("fx_blood", at, Quaternion.identity, 1f, 0.4f);
    }

    void HealFx(Ev e)
    {
        // The local player's heal plays the potion effect only when C is 0.
        if (e.A == Net.I.MyId)
        {
            if (e.C == 0) EntFx.Potion();
            return;
        }
        var v = Get(e.A);
        if (!v) return;
        var feet = v.transform.position;
        if (EntFx.Far(feet)) return;
        // Heal bursts on the same entity are spaced at least 0.6 seconds apart. Within 4 units of
        // the camera they are toned down.
        if (fxHeals.TryGetValue(e.A, out float last) && Time.time - last < 0.6f) return;
        if (fxHeals.Count > 64) fxHeals.Clear();
        fxHeals[e.A] = Time.time;
        float size = EntFx.Fit("HealOnce", Mathf.Max(0.4f, FxBody(v) * 1.1f), 0.6f, 3f);
        var fx = EntFx.Timed("HealOnce", feet + Vector3.up * 0.05f, size, 1f, 1.2f, v.transform);
        if (!fx)
        {
            Fx.Play("fx_heal", feet, Quaternion.identity, 2f, 1f);
            return;
        }
        if (EntFx.CamDist(feet) < 4f) EntFx.Tame(fx, 0.6f);
    }

    void DeathFx(EntityView v)
    {
        var feet = v.transform.position;
        if (EntFx.Far(feet)) return;
        var at = feet + Vector3.up * 0.05f;
        GameObject fx;
        // Players get the normal death burst and a revive watcher. Mobs go by rank: 2 and up get
        // the boss sequence, 1 an evil burst with purple essence, and others the definition's
        // death effect. Mob sizes scale with height, clamped to 0.5..2.6.
        if (v.Type == 0)
        {
            fx = EntFx.Burst("DeathNormal", at, 0.9f, 0.3f, 1.5f, 7f, 0f);
            ReviveFx.Watch(v);
        }
        else
        {
            var def = v.Mob;
            int rank = def != null ? def.Rank : 0;
            float size = Mathf.Clamp(v.Height * 0.55f, 0.5f, 2.6f);
            if (rank >= 2)
            {
                fx = EntFx.Burst("DeathSuperEvil", at, size * 1.3f, 0.5f, 1.2f, 7f, 0f);
                StartCoroutine(BossDeathFx(feet, size));
            }
            else if (rank == 1)
            {
                fx = EntFx.Burst("DeathEvil", at, size * 1.15f, 0.4f, 2.5f, 7f, 0f);
                EntFx.Timed("LootEssencePurple", feet + Vector3.up * 0.2f, EntFx.Fit("LootEssencePurple", Mathf.Max(0.4f, size * 0.45f), 0.8f, 3f), 2.2f, 1.8f);
            }
            else fx = EntFx.Burst(EntFx.DeathOf(def), at, size, 0.3f, 2.5f, 7f, 0f);
        }
        // The plain Fx death effect plays only when the chosen burst did not spawn.
        if (fx)
        {
            EntFx.KeepClear(fx, feet);
            return;
        }
        Fx.Play("fx_death", v.Center, Quaternion.identity, 2.5f, 0.8f);
    }

    /// <summary>
    /// Two staged explosions follow the boss burst, at 0.25 and 0.55 seconds. The last one is
    /// capped by camera distance: size 2 seen from 3 units gives min(3.4, 1.5), which is 1.5.
    /// </summary>
    System.Collections.IEnumerator BossDeathFx(Vector3 feet, float r)
    {
        yield return new WaitForSeconds(0.25f);
        EntFx.KeepClear(EntFx.Timed("HeavyArtsyExplosion", feet + Vector3.up * (r * 0.6f), EntFx.Fit("HeavyArtsyExplosion", r * 1.6f, 0.2f, 1.2f), 1.2f, 3f), feet);
        yield return new WaitForSeconds(0.3f);
        EntFx.KeepClear(EntFx.Burst("FX_Explosion_Large_Dark_01", feet + Vector3.up * 0.1f, Mathf.Min(r * 1.7f, Mathf.Max(1f, EntFx.CamDist(feet) - 1.5f)), 0.1f, 1f, 12f, 0f), feet);
    }

    /// <summary>
    /// Only mobs that EntFx.Cuts accepts get a slash. Its direction points to the target, else
    /// along the mob's forward, else world forward. Ranked mobs use a wide cleave sized to their
    /// Range. When no spawned effect carries sound, the swing sound plays.
    /// </summary>
    void MobAttackFx(EntityView m, int targetId)
    {
        var at = m.transform.position;
        GameObject fx = null;
        if (!EntFx.Far(at) && EntFx.Cuts(m.Mob))
        {
            var target = EntPos(targetId, 0f);
            var dir = target != Vector3.zero ? target - at : m.transform.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = m.transform.forward;
                dir.y = 0f;
            }
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            float body = FxBody(m);
            float reach = m.Mob != null ? m.Mob.Range : 2.2f;
            var rot = Quaternion.LookRotation(dir);
            if (m.Mob != null && m.Mob.Rank > 0)
                fx = SkillFields.Spawn("CleaveShadow", at + dir * (body * 0.5f) + Vector3.up * 0.1f, rot, EntFx.Fit("CleaveShadow", Mathf.Max(1.5f, reach + body * 0.5f), 0.25f, 1.2f), 5.5f, true);
            else
                fx = SkillFields.Spawn("SlashSmallPurple", at + dir * (body + 0.35f) + Vector3.up * Mathf.Min(1.2f, m.Height * 0.6f), rot, EntFx.Fit("SlashSmallPurple", Mathf.Clamp(m.Height * 0.45f, 0.45f, 1.5f), 0.3f, 1.2f), 2f, true);
        }
        if (!SkillFields.HasSound(fx)) Sfx.PlayAt("swing", at, 0.5f);
    }

    void MobSkillFx(string kind, EntityView m, Vector3 p, float cast, float r)
    {
        if (EntFx.Far(p)) return;
        if (kind == "leap")
        {
            var holder = SkillFields.Holder("Aviso de salto", p, cast, 0.25f, out SkillFxTimer timer);
            // The leap warning glows under the landing point for the cast time. Its holder is
            // destroyed when the glow prefab fails.
            var zone = SkillFields.Spawn("GlowZoneRed", p + Vector3.up * 0.05f, Quaternion.identity, EntFx.Fit("GlowZoneRed", r, 0.3f, 10f), 0f, true, holder.transform);
            if (zone)
            {
                SkillFields.Warm(zone, 1f);
                timer.Cut = zone;
                return;
            }
            Destroy(holder);
            return;
        }
        if (kind == "barrage")
        {
            // Six bolts drop from 6 units up: one at the centre and five on a ring at 60% of r, 72
            // degrees apart from a random start. The first falls 1.05 seconds before the cast
            // ends, the rest 0.05 apart: with cast 1.5, the first at 0.45 and the last at 0.7.
            // Impacts within 2 units of the camera are skipped and those within 5 are toned down.
            string fx = EntFx.BarrageOf(m ? m.Mob : null);
            if (!FxLib.Prefab(fx)) return;
            const float drop = 6f;
            float delay = Mathf.Max(0f, cast - 1.05f);
            float spin = UnityEngine.Random.value * 360f;
            var root = SkillFields.Holder("Barragem", p, cast, 2.5f, out SkillFxTimer _);
            var surge = root.AddComponent<SkillSurgeFx>();
            for (int j = 0; j < 6; j++)
            {
                var at = p;
                if (j > 0)
                {
                    float a = (spin + j * 72f) * Mathf.Deg2Rad;
                    at = SkillFields.Ground(p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (r * 0.6f), 3f);
                }
                var top = at + Vector3.up * drop;
                float dist = EntFx.CamDist(at);
                if (dist < 2f) continue; // skip impacts right on the camera
                surge.At(delay + j * 0.05f, () =>
                {
                    var bolt = SkillFields.Spawn(fx, top, Quaternion.identity, 1f, 0f, true, root.transform);
                    if (dist < 5f) EntFx.Tame(bolt, 0.6f);
                });
            }
        }
    }

    /// <summary>
    /// Returns true when it handled the landing or the point is far. False means a needed prefab is
    /// missing, and OnEvent then plays the generic explosion. A barrage landing only checks that
    /// its bolt prefab exists.
    /// </summary>
    bool MobLandFx(string kind, EntityView m, Vector3 p, float r)
    {
        if (EntFx.Far(p)) return true;
        GameObject fx = null;
        if (kind == "barrage")
        {
            if (!FxLib.Prefab(EntFx.BarrageOf(m ? m.Mob : null))) return false;
        }
        else if (kind == "slam")
        {
            if (!FxLib.Prefab("ClubSlamPurple") && !FxLib.Prefab("SpikeWaveDark")) return false;
            // A slam needs at least one of its two prefabs. Both are spawned, and the club slam is
            // preferred for the sound check.
            fx = EntFx.AreaBurst("ClubSlamPurple", p + Vector3.up * 0.1f, r, 3.5f, false);
            var wave = EntFx.AreaBurst("SpikeWaveDark", p + Vector3.up * 0.05f, r, 5f, true);
            if (!fx) fx = wave;
            Fx.Ring(p, EntFx.SlamRing, r, 0.5f);
        }
        else
        {
            if (!FxLib.Prefab("GroundSlamRed")) return false;
            fx = EntFx.AreaBurst("GroundSlamRed", p + Vector3.up * 0.05f, r, 5.5f, true);
            Fx.Ring(p, EntFx.LeapRing, r, 0.5f);
        }
        // Titan mobs add an element burst when their element has one. It becomes fx only when
        // nothing else spawned.
        if (m && m.Mob != null && m.Mob.Titan)
        {
            string titan = EntFx.TitanBurstOf(m.Mob.Element);
            if (titan != null && FxLib.Prefab(titan))
            {
                var extra = EntFx.AreaBurst(titan, p + Vector3.up * 0.1f, r, 4f, false);
                if (!fx) fx = extra;
            }
        }
        if (!SkillFields.HasSound(fx)) Sfx.PlayAt("boom", p, 1f);
        return true;
    }

    bool MobThrowFx(EntityView th, string kind, Vector3 target, float cast)
    {
        // The kind is recorded before launching so the landing event can match it, and the map is
        // emptied past 64 entries. With no missile, MobThrow spawns its own object and false is
        // returned, so the caller plays the swing sound.
        if (fxThrows.Count > 64) fxThrows.Clear();
        fxThrows[th.Id] = kind;
        string fx = EntFx.ThrowOf(kind);
        // Far throwers get no missile and take the MobThrow.Spawn path, as a missing prefab does.
        var missile = fx != null && !EntFx.Far(th.transform.position) ? MobMissileFx.Launch(th, fx, EntFx.ThrowScale(kind), target, cast) : null;
        if (!missile)
        {
            MobThrow.Spawn(th, kind, target, cast);
            return false;
        }
        return SkillFields.HasSound(missile);
    }

    bool MobThrowLandFx(int mobId, Vector3 p, float r)
    {
        if (EntFx.Far(p)) return true;
        if (!fxThrows.TryGetValue(mobId, out string kind))
        {
            var m = Get(mobId);
            string own = m && m.Mob != null ? m.Mob.Throw : null;
            // Without a recorded kind, the mob's own Throw value is used, or "rock" when it is
            // empty or contains '|'. Spears use half the radius for the burst.
            kind = string.IsNullOrEmpty(own) || own.Contains("|") ? "rock" : own;
        }
        string hit = EntFx.ThrowHitOf(kind);
        if (hit == null) return false;
        if (!FxLib.Prefab(hit)) return false;
        var fx = EntFx.AreaBurst(hit, p + Vector3.up * 0.1f, kind == "spear" ? r * 0.5f : r, 5.5f, false);
        Fx.Ring(p, EntFx.ThrowRing, r, 0.45f);
        if (!SkillFields.HasSound(fx)) Sfx.PlayAt(kind == "fire" ? "boom" : "hit", p, 0.8f);
        return true;
    }
}
}
