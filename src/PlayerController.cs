/*
 * Runs a first-person player each frame. Update reads look and move input, or the scripted
 * BotMove; scales speed by server state, weapon stance and the mount; moves the
 * CharacterController; then writes position, view angles and an animation level to Net.I. A Leap
 * takes over movement and returns early, and a dash set by Dash or Charge replaces walking
 * velocity while dashLeft lasts. Mounting takes two steps: ToggleMount starts MountCast, Update
 * counts it up to MountUpSec and calls SetMounted(true), and the next Update calls BuildMount
 * because mountBuilt no longer matches the equipped mount id.
 */
using UnityEngine;

namespace Tides
{
    /// Primeira pessoa: olhar, movimento, esquiva, investida e montaria.
    public sealed class PlayerController : MonoBehaviour
    {
        public Camera Cam;
        public WeaponSystem Weapons;
        public CharacterController Cc;
        /// <summary>
        /// Angles are in degrees. Yaw turns the body and Pitch tilts only the camera. The input
        /// paths clamp Pitch to ±85, but LookAt sets it without a clamp.
        /// </summary>
        public float Yaw, Pitch;
        public bool Mounted;
        /// <summary>
        /// Horizontal speed intended this frame, set to 0 during a leap. It drives head bob, FOV,
        /// mount animation and Net.I.Anim.
        /// </summary>
        public float Speed;
        // Dublê: o movimento obedece ao BotMove.
        public bool BotControl;
        /// <summary>
        /// Treated as world-space (not rotated by Yaw) and always with sprint on. It is normalized
        /// only when longer than 1.
        /// </summary>
        public Vector3 BotMove;

        /// <summary>
        /// dash is a velocity in units per second, used while dashLeft is above zero; leapFrom and
        /// leapTo are the arc's endpoints.
        /// </summary>
        Vector3 velocity, dash, leapFrom, leapTo;
        float leapTime, leapHeight;
        System.Action leapDone;
        float dashLeft;
        float mountedTime, bob;
        float mountCd;
        GameObject mountGo;
        ActorAnim mountAnim;
        // Segundos do conjurar da montaria. -1 = nada em curso.
        public float MountCast = -1f;
        /// <summary>
        /// Normalized leap progress from 0 to 1; -1 means no leap. While a leap runs, Dodge is
        /// refused.
        /// </summary>
        float leapT = -1f;
        /// <summary>
        /// Compared with the equipped mount id each frame; clearing it on dismount makes the next
        /// mount rebuild its visual.
        /// </summary>
        string mountBuilt = "";          // animal da montaria construída
        public float BobPhase { get { return bob; } }
        /// <summary>Seconds until every skill slot is ready again (0 when all are).</summary>
        public float skT => Weapons ? Mathf.Max(0f, Mathf.Max(Weapons.ReadyAt) - Time.time) : 0f;
        // Altura dos olhos; ao montar acompanha o animal.
        float eye = 1.62f;

        /// <summary>
        /// Puts the player on layer 2 and its camera at eye height 1.62, matching the eye default.
        /// Weapons.Init runs before FirstPersonArms.Init, which receives that WeaponSystem.
        /// </summary>
        public static PlayerController Create()
        {
            GameObject go = new GameObject("Jogador");
            go.layer = 2;
            PlayerController p = go.AddComponent<PlayerController>();

            p.Cc = go.AddComponent<CharacterController>();
            p.Cc.height = 1.8f;
            p.Cc.radius = 0.35f;
            // A center at half the height puts the capsule's bottom at the transform origin.
            p.Cc.center = Vector3.up * 0.9f;
            p.Cc.stepOffset = 0.45f;
            p.Cc.slopeLimit = 50f;

            GameObject camGo = new GameObject("Câmera");
            camGo.transform.SetParent(go.transform, false);
            camGo.transform.localPosition = Vector3.up * 1.62f;
            p.Cam = camGo.AddComponent<Camera>();
            p.Cam.nearClipPlane = 0.05f;
            p.Cam.farClipPlane = 900f;
            p.Cam.fieldOfView = 75f;
            // Renders every layer except 29.
            p.Cam.cullingMask = ~(1 << 29);
            camGo.AddComponent<AudioListener>();
            camGo.tag = "MainCamera";

            p.Weapons = go.AddComponent<WeaponSystem>();
            p.Weapons.Init(p);
            go.AddComponent<FirstPersonArms>().Init(p, p.Weapons);
            return p;
        }

        /// <summary>
        /// Relies on Game.I and Net.I existing. Input is locked while the HUD blocks, the player is
        /// dead, or the game is outside the World state.
        /// </summary>
        public bool InputLocked { get { return Game.I.Hud.Blocking || Net.I.Self.Dead || Game.I.State != Game.St.World; } }

        public void Teleport(Vector3 pos)
        {
            // An enabled CharacterController can overwrite a direct position write, so it is
            // switched off around the move. Teleporting also dismounts and publishes the new
            // position at once.
            Cc.enabled = false;
            transform.position = pos;
            Cc.enabled = true;
            velocity = Vector3.zero;
            SetMounted(false);
            Net.I.Pos = pos;
        }
        public void Dash(Vector3 dir, float dist)
        {
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            // Covers the distance in a fixed 0.22 s, for example 6 / 0.22 ≈ 27.3 units per second
            // for a dodge. Movement is horizontal only, a near-zero direction falls back to
            // facing, and a negative distance counts as positive.
            dash = dir.normalized * (Mathf.Abs(dist) / 0.22f);
            dashLeft = 0.22f;
        }
        public void Leap(Vector3 target, float time, float height, System.Action onLand = null)
        {
            SetMounted(false);
            leapFrom = transform.position;
            leapTo = target;
            leapT = 0f;
            // The 0.05 s floor keeps Update's per-frame step Time.deltaTime / leapTime bounded.
            leapTime = Mathf.Max(0.05f, time);
            leapHeight = height;
            leapDone = onLand;
            velocity = Vector3.zero;
        }

        public void Dodge(Vector3 worldDir)
        {
            SelfState s = Net.I.Self;
            // Refused on cooldown, when dead, when SpeedMul is about 0, or mid-leap. A dodge
            // dismounts through ForceDismount, so the mount knock cooldown starts too, and a 5 s
            // dodge cooldown is set.
            if (Time.time < Weapons.DodgeReadyAt || s.Dead || s.SpeedMul <= 0.01f || leapT >= 0f) return;
            if (Mounted) ForceDismount();
            Weapons.CancelCast();
            Weapons.DodgeReadyAt = Time.time + 5f;
            Dash(worldDir, 6f);
            Net.I.Send("dodge");
            EntFx.DodgeDust(this);
            Sfx.Play("swing", 0.8f);
        }

        public void LookAt(Vector3 point)
        {
            Vector3 d = point - Cam.transform.position;
            // Atan2(x, z) puts +z at 0° and +x at 90°. Pitch is negated because a positive Euler x
            // tilts the view down; the clamp keeps Asin in its domain.
            Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            Pitch = -Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        void SetMounted(bool on)
        {
            // Always cancels any mount cast and resets the gallop timer. Mounting builds nothing
            // here; Update builds the visual afterwards.
            Mounted = on;
            MountCast = -1f;
            mountedTime = 0f;
            if (!on && mountGo)
            {
                Destroy(mountGo);
                mountGo = null;
                mountBuilt = "";
            }
        }

        void Update()
        {
            SelfState s = Net.I.Self;
            bool locked = InputLocked;
            if (!BotControl)
            {
                // Scripted (bot) control leaves the cursor alone; otherwise the cursor is freed
                // whenever input is locked or touch UI is on.
                bool free = locked || TouchUi.On;
                Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
                Cursor.visible = free;
            }

            // Olhar (diminui sob mira).
            if (!locked && !BotControl)
            {
                // Look turns 55% as fast while aiming. The mouse sensitivity comes from
                // PlayerPrefs, with 2.2 as the default.
                float look = Weapons.Aiming ? 0.55f : 1f;
                if (TouchUi.On)
                {
                    Yaw += TouchUi.Look.x * look;
                    Pitch = Mathf.Clamp(Pitch - TouchUi.Look.y * look, -85f, 85f);
                }
                else
                {
                    float sens = PlayerPrefs.GetFloat("tides.sens", 2.2f) * look;
                    Yaw += Input.GetAxis("Mouse X") * sens;
                    Pitch = Mathf.Clamp(Pitch - Input.GetAxis("Mouse Y") * sens, -85f, 85f);
                }
            }
            transform.rotation = Quaternion.Euler(0f, Yaw, 0f);

            // Null when no mount is equipped or the id is unknown.
            ItemDef mount = GameData.Item(s.Mount.Id);
            // Montar começa conjurando a montaria; ela surge ao fim do conjurar.
            if (!locked && Keys.Act("mount")) ToggleMount();
            // Retorno (recall).
            RecallFx.Update(this, !locked && !BotControl && Keys.Act("recall"));
            if (MountCast >= 0f)
            {
                MountCast += Time.deltaTime;
                // With the 1.5 s default, about 1.5 s of standing still mounts; SetMounted(true)
                // also resets MountCast to -1.
                if (MountCast >= MountUpSec) SetMounted(true);
            }
            if (Mounted && (mount == null || s.Dead))
                SetMounted(false);
            // Covers both the first mount and a change of equipped mount while riding.
            if (Mounted && mount != null && (mountBuilt != mount.Id)) BuildMount(mount);

            // Movimento.
            Vector3 input = Vector3.zero;
            bool sprint = false;
            if (BotControl) { input = BotMove; sprint = true; }
            else if (!locked)
            {
                // Each axis is -1, 0 or 1. A touch stick that is deflected replaces keyboard input
                // entirely.
                float x = (Keys.ActHeld("right") || Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Keys.ActHeld("left") || Input.GetKey(KeyCode.LeftArrow) ? 1 : 0);
                float y = (Keys.ActHeld("up") || Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Keys.ActHeld("down") || Input.GetKey(KeyCode.DownArrow) ? 1 : 0);
                input = new Vector3(x, 0, y);
                sprint = Keys.ActHeld("sprint");
                if (TouchUi.Move.sqrMagnitude > 0.0001f) input = new Vector3(TouchUi.Move.x, 0, TouchUi.Move.y);
            }
            // Diagonals (length √2) are cut to 1, while partial touch input below 1 keeps partial
            // speed.
            if (input.sqrMagnitude > 1f) input.Normalize();
            // Mover-se interrompe o conjurar da montaria.
            if (MountCast >= 0f && input.sqrMagnitude > 0.01f) MountCast = -1f;

            // Factors multiply. Overweight halves speed. Riding multiplies by MountSpeed, by the
            // gallop factor after 3 s of forward input, by 1.1 when fed, and by MountMul if it is
            // above 0.01. Sprint applies only when not riding.
            float speed = Rules.BaseSpeed * Mathf.Max(0f, s.SpeedMul);
            if (s.Weight > s.MaxWeight && s.MaxWeight > 0) speed *= 0.5f;
            if (Mounted && mount != null)
            {
                // Galopa só depois de 3s indo pra frente.
                mountedTime = input.z > 0.5f ? mountedTime + Time.deltaTime : 0f;
                speed *= mount.MountSpeed
                       * (mountedTime > 3f ? Rules.MountGallop(mount) : 1f)
                       * (HasBuff("mount_fed") ? 1.1f : 1f)
                       * (Net.I.Self.MountMul > 0.01f ? Net.I.Self.MountMul : 1f);
            }
            else if (sprint && input.z > 0.1f && !Weapons.Aiming && !Weapons.Blocking && !Weapons.Casting)
                speed *= Rules.SprintMul;
            // Blocking and charging do not stack with each other, but casting stacks on top:
            // blocking while casting gives 0.6 × 0.5 = 0.3.
            if (Weapons.Blocking) speed *= 0.6f;
            else if (Weapons.Charging) speed *= 0.6f;
            if (Weapons.Casting) speed *= 0.5f;     // canalizar prende os pés

            Vector3 world = BotControl ? (input * speed) : (transform.TransformDirection(input) * speed);
            if (!locked && !BotControl && Keys.Act("dash"))
            {
                Weapons.CancelCast();
                // With no move input, the dodge goes backward.
                Dodge(input.sqrMagnitude > 0.01f ? transform.TransformDirection(input) : -transform.forward);
            }
            // A dash replaces all walking velocity and its multipliers; vertical velocity is still
            // added in the Cc.Move call further down.
            if (dashLeft > 0f) { dashLeft -= Time.deltaTime; world = dash; }

            // Investida: pula até o alvo em arco, no tempo pedido.
            if (leapT >= 0f)
            {
                // The sine arc peaks at the midpoint. For example, time 0.5 and height 2 put the
                // player 2 above the straight line at 0.25 s. Moving by a delta lets collisions
                // stop the arc.
                leapT += Time.deltaTime / leapTime;
                float t = Mathf.Clamp01(leapT);
                Vector3 pp = Vector3.Lerp(leapFrom, leapTo, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * leapHeight);
                if (Cc.enabled) Cc.Move(pp - transform.position);
                if (t >= 1f)
                {
                    // Leap state is cleared before the callback runs, so onLand can safely start
                    // another leap.
                    leapT = -1f;
                    velocity = Vector3.zero;
                    System.Action d = leapDone;
                    leapDone = null;
                    if (d != null) d();
                }
                // Mid-leap the player reports as unmounted, with no head bob and no weapon kick.
                // The early return skips gravity and unstick checks.
                Speed = 0f;
                Net.I.Pos = transform.position;
                Net.I.Yaw = Yaw;
                Net.I.Pitch = Pitch;
                Net.I.Mounted = false;
                Cam.transform.localPosition = new Vector3(0, eye, 0);
                Cam.transform.localRotation = Quaternion.Euler(Pitch, 0, 0);
                return;
            }
            if (Cc.isGrounded)
            {
                // The small downward push keeps isGrounded true on slopes. A jump of 6.2 against
                // gravity 18 peaks near 6.2² / 36 ≈ 1.07 up.
                velocity.y = -2f;
                if (!locked && !BotControl && Keys.Act("jump") && !Mounted) velocity.y = 6.2f;
            }
            else velocity.y -= 18f * Time.deltaTime;
            // Preso abaixo do terreno: é tirado pra cima.
            if (Time.frameCount % 20 == 0 && Game.I.Zone && Game.I.Zone.Terrain)
            {
                // Checked every 20th frame. Being more than 1.5 below the ground lifts the player
                // to 0.3 above it, and the teleport also dismounts.
                float gy0 = Tides.ZoneRuntime.GroundY(
                    transform.position.x, transform.position.z, 600f);
                if (transform.position.y < gy0 - 1.5f)
                    Teleport(new UnityEngine.Vector3(
                        transform.position.x, gy0 + 0.3f, transform.position.z));
            }
            // Fallback for falling out of the world; it runs even without a zone or terrain.
            if (transform.position.y < -200f)
                Teleport(new Vector3(transform.position.x,
                    Tides.ZoneRuntime.GroundY(transform.position.x, transform.position.z, 600f) + 1f,
                    transform.position.z));

            if (Cc.enabled)
                Cc.Move((world + Vector3.up * velocity.y) * Time.deltaTime);

            // Computed from the intended velocity, not from the distance the controller actually
            // moved.
            Speed = new Vector3(world.x, 0, world.z).magnitude;

            // Olhos acompanham a altura da montaria.
            float wantEye = Mounted ? MountLook.Eye(mount) : 1.62f;
            // Eases toward the mount's eye height at a rate of 6 per second instead of snapping.
            eye = Mathf.Lerp(eye, wantEye, Time.deltaTime * 6f);
            bob += Speed * Time.deltaTime * 1.6f;
            // The bob phase advances with distance travelled; the amplitude doubles when mounted.
            float headBob = (Speed > 0.5f && Cc.isGrounded) ? Mathf.Sin(bob * 2f) * (Mounted ? 0.07f : 0.035f) : 0f;
            Cam.transform.localPosition = new Vector3(0, eye + headBob, 0);
            // Weapon kick pitches the view upward by three times its value.
            Cam.transform.localRotation = Quaternion.Euler(Pitch - Weapons.Kick * 3f, 0, 0);

            // Widens to 80 when faster than 1.2 × BaseSpeed; aiming uses the weapon's own FOV.
            float fovWant = Weapons.Aiming ? Weapons.AimFov : (Speed > Rules.BaseSpeed * 1.2f ? 80f : 75f);
            Cam.fieldOfView = Mathf.Lerp(Cam.fieldOfView, fovWant, Time.deltaTime * 10f);

            // Animação da montaria acompanha a velocidade.
            if (mountGo && mountAnim) mountAnim.SetSpeed(Speed, 6f);

            // Telemetria pro servidor.
            Net.I.Pos = transform.position;
            Net.I.Yaw = Yaw;
            Net.I.Pitch = Pitch;
            Net.I.Mounted = Mounted;
            Net.I.Blocking = Weapons.Blocking;
            // Animation level: 2 above 1.15 × BaseSpeed, 1 above 0.4, otherwise 0.
            Net.I.Anim = Speed > Rules.BaseSpeed * 1.15f ? 2 : (Speed > 0.4f ? 1 : 0);

            EntFx.PlayerTick(this);
        }

        bool HasBuff(string id)
        {
            // Linear scan, called each frame while mounted.
            foreach (BuffState b in Net.I.Self.Buffs) if (b.Id == id) return true;
            return false;
        }

        /// Segundos do conjurar da montaria.
        public float MountUpSec
        {
            get
            {
                ItemDef i = GameData.Item(Net.I.Self.Mount.Id);
                // Uses the item's MountUp when positive, else 1.5 s.
                return i != null && i.MountUp > 0f ? i.MountUp : 1.5f;
            }
        }

        public void ToggleMount()
        {
            SelfState s = Net.I.Self;
            // A voluntary dismount sets no cooldown, unlike ForceDismount. The checks below only
            // start the cast, and each refusal except MayStart shows a HUD message.
            if (Mounted) { SetMounted(false); return; }
            if (s.Mount.Empty) { Game.I.Hud.Message("Equipe uma montaria no inventário."); return; }
            if (Game.I.Zone && Game.I.Zone.Def.Kind == "dungeon") { Game.I.Hud.Message("Não é possível montar em masmorras."); return; }
            if (Time.time < mountCd) { Game.I.Hud.Message("Sua montaria ainda está assustada."); return; }
            if (!MountLook.MayStart(s)) return;      // já conjurando
            MountCast = 0f;                          // começa a subir
        }

        /// Carga: investe na direção dada, percorrendo a distância no tempo pedido.
        public void Charge(UnityEngine.Vector3 dir, float dist, float time)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f || time <= 0f || dist <= 0f) return;
            // Unlike Dash, speed is dist / time with no fixed duration, so 10 over 0.5 s gives 20
            // per second. It shares the dash state, so it replaces any dash still running.
            dash = dir.normalized * (dist / time);
            dashLeft = time;
        }

        /// Derrubado da montaria: espera a recarga antes de montar de novo.
        public void ForceDismount()
        {
            // The knock cooldown starts only if the player was actually riding; a pending cast is
            // cancelled either way.
            if (Mounted) { SetMounted(false); mountCd = Time.time + Rules.MountKnockCd; }
            MountCast = -1f;
        }

        // Montaria visual: o modelo do animal, ou um prim provisório se faltar.
        void BuildMount(ItemDef def)
        {
            // Called from Update whenever the equipped mount differs from mountBuilt. It looks for
            // art named "mount_" plus the model, and falls back to a brown capsule when none
            // spawns.
            if (mountGo) Destroy(mountGo);
            mountBuilt = def.Id;
            string art = "mount_" + def.Model;
            mountGo = Art.Spawn(art, transform.position, transform.rotation, transform, true);
            if (!mountGo)
            {
                mountGo = new GameObject("Montaria");
                mountGo.transform.SetParent(transform, false);
                Mats.Prim(PrimitiveType.Capsule, mountGo.transform, new Vector3(0, 0.9f, 0.2f), new Vector3(0.8f, 0.9f, 1.6f), Mats.Lit(new Color(0.4f, 0.3f, 0.2f)), false);
            }
            // Per-model base scale, for example stag 1.6, ox 1.25, others 1, which MountLook.Scale
            // then adjusts. It multiplies the spawned localScale rather than replacing it.
            float s = def.Model == "stag" ? 1.6f : def.Model == "bear" ? 1.35f : def.Model == "warhorse" ? 1.15f : def.Model == "mule" ? 0.95f : 1f;
            if (def.Model == "ox") s = 1.25f;
            s = MountLook.Scale(def, s);
            mountGo.transform.localScale *= s;
            mountGo.transform.localPosition = new Vector3(0f, 0f, 0.35f);
            mountGo.transform.localRotation = Quaternion.identity;
            // Toda a montaria na camada do jogador.
            foreach (Transform tr in mountGo.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = 2;
            // Anima a montaria com os próprios clipes.
            Animator mountAnimator = mountGo.GetComponentInChildren<Animator>();
            if (mountAnimator)
            {
                mountAnim = mountGo.AddComponent<ActorAnim>();
                // Animator-driven mounts get an ActorAnim that uses the art's own clips, or an
                // empty set if there are none.
                mountAnim.Init(mountAnimator, Clips.FromOwn(Art.Clips(art) ?? new AnimationClip[0]));
            }
            EntFx.MountCalled(transform.position, true);
        }
    }
}
