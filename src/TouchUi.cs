// Controles de TOQUE (Android/iOS).
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Turns touches into emulated key and mouse input, plus a floating walk stick and
    /// drag-to-look, and draws those controls with IMGUI. The negative execution order runs Update
    /// ahead of default-order scripts, so the static key sets, Move and Look are already filled for
    /// the frame when Held, Down and Up are read. Each Update converts touches (or the left mouse
    /// button on desktop when there are no touches) into points on a 1080-tall virtual screen. It
    /// gives each new finger to a button, the stick or look through the owner map, and End undoes
    /// that ownership when the finger lifts. Arrange lays out the buttons from the equipped weapon
    /// and is called by both Update and OnGUI, so hit testing and drawing share positions; OnGUI
    /// shows either the controls or the menu panel.
    /// </summary>
    [DefaultExecutionOrder(-500)] // antes do Game
    public sealed class TouchUi : MonoBehaviour
    {
        /// <summary>
        /// A key being pressed this frame also counts as held, because the pressed set is checked
        /// as well.
        /// </summary>
        public static bool Held(KeyCode k) => held.Contains(k) || pressed.Contains(k);
        /// <summary>
        /// True only for the frame a button was touched, since Update clears the set first; the
        /// attack button is the exception, because Update re-adds Mouse0 on every frame it is held.
        /// </summary>
        public static bool Down(KeyCode k) => pressed.Contains(k);
        /// <summary>
        /// True only on the frame the key was released, either by End, by ReleaseAll or by a button
        /// being hidden under the finger.
        /// </summary>
        public static bool Up(KeyCode k) => released.Contains(k);
        public static bool On
        {
            get
            {
                // Decided once on first read and cached in the static on field; later changes to
                // the platform or arguments are not seen.
                if (on < 0)
                {
                    // The -touchui command-line argument forces the controls on for a desktop
                    // build.
                    bool force = Application.isMobilePlatform
                                 || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-touchui") >= 0;
                    on = force ? 1 : 0;
                }
                return on == 1;
            }
        }

        /// <summary>Sensibilidade do olhar (mirar arrastando a tela): multiplicador.</summary>
        public static float Sens
        {
            // Defaults to 1 when nothing is stored; the setter clamps to 0.2..3 before saving.
            get => PlayerPrefs.GetFloat("tides.touchsens", 1f);
            set => PlayerPrefs.SetFloat("tides.touchsens", Mathf.Clamp(value, 0.2f, 3f));
        }

        /// <summary>
        /// Up is positive y because Update flips the screen-down axis.
        /// </summary>
        public static Vector2 Move;         // WASD: x,y em -1..1
        /// <summary>
        /// Reset to zero at the start of every Update, then summed from the drags of every look or
        /// attack finger.
        /// </summary>
        public static Vector2 Look;         // delta do olhar, jeito do mouse DELTA
        /// <summary>
        /// Set true only when the menu button is released in End; Esc, leaving the world state, or
        /// a panel button clears it.
        /// </summary>
        public static bool MenuOpen;        // o botão MENU abre/fecha o painel
        /// <summary>
        /// A touch that begins inside this rectangle, in points, never starts the stick or look.
        /// </summary>
        public static Rect ChatArea;        // não engolir toque da área do chat

        /// <summary>
        /// List order is hit-test priority: the first shown button that a touch reaches wins.
        /// </summary>
        readonly List<Btn> btns = new List<Btn>();
        /// <summary>
        /// The same Btn objects as btns, looked up by id for layout, drawing and End.
        /// </summary>
        readonly Dictionary<string, Btn> byId = new Dictionary<string, Btn>();

        sealed class Btn
        {
            public string Id;            // "attack", "s3"...
            public KeyCode Key;          // tecla que o botão emula (None = ação direta)
            public Vector2 C;            // centro em pontos
            public float R;              // raio
            public bool Show;
            /// <summary>
            /// int.MinValue means no finger; it cannot collide with the mouse's tap id of -1.
            /// </summary>
            public int Finger = int.MinValue;   // toque que segura o botão
        }
        struct Tap { public int Id; public Vector2 Pos; public TouchPhase Phase; }
        /// <summary>
        /// Only fingers present here receive Moved and Ended handling in Update.
        /// </summary>
        readonly Dictionary<int, string> owner = new Dictionary<int, string>(); // finger -> id do botão|"stick"|"look"
        /// <summary>
        /// Last position per finger, used to turn successive events into drag deltas.
        /// </summary>
        readonly Dictionary<int, Vector2> lastPos = new Dictionary<int, Vector2>();
        /// <summary>
        /// Only one finger can drive the stick at a time.
        /// </summary>
        int stickFinger = int.MinValue;
        Vector2 stickOrigin, stickNow;
        readonly List<Tap> taps = new List<Tap>();

        /// <summary>
        /// Tri-state: -1 not yet decided, 0 off, 1 on.
        /// </summary>
        static int on = -1;
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();

        /// <summary>
        /// Screen width in points, keeping height fixed at H; a 2532x1170 screen gives 2532 /
        /// (1170/1080) ≈ 2337 points.
        /// </summary>
        float W => Screen.width / (Screen.height / H);

        /// <summary>
        /// Reusing an id would add a second list entry while byId points only at the newer one.
        /// </summary>
        void AddButton(string id, KeyCode k) { var b = new Btn { Id = id, Key = k }; btns.Add(b); byId[id] = b; }

        /// <summary>
        /// Multitouch is needed so the stick, look and buttons can be used at once.
        /// </summary>
        void Awake()
        {
            Input.multiTouchEnabled = true;
            AddButton("attack", KeyCode.Mouse0);
            AddButton("s1", KeyCode.Alpha1); AddButton("s2", KeyCode.Alpha2); AddButton("s3", KeyCode.Alpha3); AddButton("s4", KeyCode.Alpha4);
            AddButton("jump", KeyCode.Space);
            AddButton("dodge", KeyCode.C);
            AddButton("aim", KeyCode.Mouse1);
            AddButton("interact", KeyCode.F);
            AddButton("reload", KeyCode.R);
            AddButton("potion", KeyCode.Q);          // Frasco
            AddButton("food", KeyCode.E);            // Comida
            AddButton("mount", KeyCode.Z);           // Montaria
            AddButton("recall", KeyCode.B);          // Retorno ao castelo
            // KeyCode.None marks a direct action: it changes no key state and acts only through
            // End.
            AddButton("menu", KeyCode.None);
        }

        /// <summary>Posiciona o cluster direito; os botões da arma só aparecem com uma arma equipada.</summary>
        void Arrange(WeaponSystem w)
        {
            // Sets position, radius and visibility for one button in points measured from the
            // top-left.
            void P(string id, float x, float y, float r, bool show)
            {
                var b = byId[id];
                b.C = new Vector2(x, y);
                b.R = r;
                b.Show = show;
            }
            // X positions are offsets from the right edge, so the cluster stays right-anchored on
            // any aspect ratio.
            float rw = W;
            // Without a weapon family, attack, aim and reload are hidden, and so are the skill
            // buttons since nSk is then 0.
            bool fam = w && w.Fam != null;
            P("attack", rw - 210, 845, 100, fam);
            // Skill buttons appear only up to the number of skills the family has, e.g. two skills
            // show s1 and s2.
            int nSk = fam && w.Fam.Skills != null ? w.Fam.Skills.Length : 0;
            P("s1", rw - 430, 930, 62, nSk > 0);                        // skills em arco
            P("s2", rw - 445, 755, 62, nSk > 1);
            P("s3", rw - 345, 610, 62, nSk > 2);
            P("s4", rw - 185, 575, 66, nSk > 3);
            P("jump", rw -  70, 735, 52, true);
            P("dodge", rw -  70, 970, 52, true);
            P("aim", rw - 600, 845, 60, fam);
            P("interact", rw - 610, 660, 60, true);
            // Reload only exists for weapons with a magazine.
            P("reload", rw - 560, 992, 46, fam && w.Fam.Mag > 0);
            P("potion", rw - 80, 505, 48, true);
            P("menu", rw - 345, 80, 44, true);
            P("food", rw - 345, 182, 44, true);
            P("mount", rw - 447, 80, 44, true);
            P("recall", rw - 447, 182, 44, true);
        }

        /// <summary>
        /// Controls respond only in the world state with player and HUD present, input not locked,
        /// menu closed and HUD shown.
        /// </summary>
        bool Active()
        {
            var g = Game.I;
            if (!g || g.State != Game.St.World || !g.Player || !g.Hud) return false;
            return !g.Player.InputLocked && !MenuOpen && !Hud.Hide;
        }

        /// <summary>
        /// Every held key moves to released so Up fires once, and all finger ownership and stick
        /// state are dropped.
        /// </summary>
        void ReleaseAll()
        {
            foreach (var k in held) released.Add(k);
            held.Clear();
            foreach (var b in btns) b.Finger = int.MinValue;
            owner.Clear(); lastPos.Clear();
            stickFinger = int.MinValue;
            Move = Vector2.zero;
        }

        void Update()
        {
            // Clearing here is what makes Down and Up last exactly one frame.
            pressed.Clear();
            released.Clear();
            Look = Vector2.zero;
            if (!On) return;

            // Pixels per point, e.g. a 1440-pixel-high screen gives s = 1.333.
            float s = Screen.height / H;            // ponto = s pixels
            taps.Clear();
            for (int i = 0; i < Input.touchCount; i++)
            {
                var t = Input.GetTouch(i);
                // Y is flipped because touch positions start at the bottom while GUI rectangles
                // start at the top.
                taps.Add(new Tap
                {
                    Id = t.fingerId,
                    Pos = new Vector2(t.position.x / s, (Screen.height - t.position.y) / s),
                    Phase = t.phase,
                });
            }
            // mouse como toque, pra testar no editor
            if (Input.touchCount == 0 && !Application.isMobilePlatform)
            {
                var mp = new Vector2(Input.mousePosition.x / s, (Screen.height - Input.mousePosition.y) / s);
                // The mouse uses tap id -1 so it goes through the same ownership path as a finger.
                if (Input.GetMouseButtonDown(0)) taps.Add(new Tap { Id = -1, Pos = mp, Phase = TouchPhase.Began });
                else if (Input.GetMouseButtonUp(0)) taps.Add(new Tap { Id = -1, Pos = mp, Phase = TouchPhase.Ended });
                else if (Input.GetMouseButton(0)) taps.Add(new Tap { Id = -1, Pos = mp, Phase = TouchPhase.Moved });
            }

            // MENU aberto: ESC ou sair do mundo fecha
            if (MenuOpen)
            {
                if (Game.I == null || Game.I.State != Game.St.World || Input.GetKeyDown(KeyCode.Escape))
                    MenuOpen = false;
            }

            // Covers the open menu too: releasing everything stops keys from staying held behind
            // the panel.
            if (!Active())
            {
                // When there are no owners and no held keys, this is skipped, so Up is not fired
                // again every frame.
                if (owner.Count > 0 || held.Count > 0) ReleaseAll();
                return;
            }

            var pc = Game.I.Player;
            // Layout is refreshed before hit testing so it matches the current weapon and screen
            // width.
            Arrange(pc.Weapons);
            // At Sens 1 a 90-point drag adds 10 to Look.
            float sens = (1f / 9f) * Sens;

            // ---- eventos de toque deste frame
            foreach (var t in taps)
            {
                if (t.Phase == TouchPhase.Began)
                {
                    // este dedo já era dono de algo: solta o dono anterior
                    if (owner.ContainsKey(t.Id)) End(t.Id);
                    // botões primeiro (o primeiro que acerta, com folga)
                    string hit = null;
                    // Hidden buttons cannot be hit.
                    foreach (var b in btns)
                    {
                        if (!b.Show) continue;
                        var d = t.Pos - b.C;
                        // Squared distances avoid a square root; the 1.15 factor widens the
                        // target, so attack with R 100 accepts touches up to 115 points away.
                        if (d.sqrMagnitude <= b.R * b.R * 1.15f * 1.15f) { hit = b.Id; break; }
                    }
                    if (hit != null)
                    {
                        var b = byId[hit];
                        b.Finger = t.Id;
                        // botão direto (Menu): não mexe no estado das teclas
                        if (b.Key != KeyCode.None) { held.Add(b.Key); pressed.Add(b.Key); }
                    }
                    else if (stickFinger == int.MinValue && t.Pos.x < W * 0.42f && t.Pos.y > 300 && !ChatArea.Contains(t.Pos))
                    {
                        // área de caminhar: lado esquerdo, abaixo do topo
                        hit = "stick"; stickFinger = t.Id; stickOrigin = stickNow = t.Pos;
                    }
                    else
                    {
                        // Chat touches get no owner, so their Moved and Ended events are skipped
                        // at the owner check below.
                        if (ChatArea.Contains(t.Pos)) continue;     // chat: rolagem e link, nada de olhar
                        hit = "look";
                    }
                    owner[t.Id] = hit;
                    lastPos[t.Id] = t.Pos;
                    continue;
                }
                // Fingers without an owner, such as chat touches or fingers dropped by ReleaseAll,
                // are ignored.
                if (!owner.TryGetValue(t.Id, out var own)) continue;
                if (t.Phase == TouchPhase.Ended || t.Phase == TouchPhase.Canceled) { End(t.Id); continue; }

                // Delta since this finger's previous event, in points.
                Vector2 delta = t.Pos - lastPos[t.Id];
                lastPos[t.Id] = t.Pos;
                if (own == "stick")
                {
                    stickNow = t.Pos;
                    var off = stickNow - stickOrigin;
                    // The origin follows the thumb past the rim: origin (100,500) with the thumb
                    // at (400,500) gives offset 300, so the origin moves to (280,500).
                    if (off.magnitude > StickR) { stickOrigin = stickNow - off.normalized * StickR; off = stickNow - stickOrigin; }
                }
                else if (own == "look" || own == "attack")    // attack: SEGURA o dedo e olha + ataca sem parar
                    Look += new Vector2(delta.x, -delta.y) * sens;
            }

            // ---- estado estável, todo frame
            if (stickFinger != int.MinValue)
            {
                // The offset becomes a -1..1 range over the stick radius, with y flipped so up is
                // positive.
                var o = (stickNow - stickOrigin) / StickR;
                o.y = -o.y;
                float m = o.magnitude;
                // The dead zone is remapped to start at zero: a magnitude of 0.56 gives
                // (0.56-0.12)/0.88 = 0.5, and anything below 0.12 gives no movement.
                Move = m < DeadZone ? Vector2.zero : o.normalized * Mathf.Clamp01((m - DeadZone) / (1 - DeadZone));
                // Pushing nearly fully up holds LeftShift for running; no pressed or released
                // event is raised for it.
                if (Move.magnitude > 0.92f && Move.y > 0.75f) held.Add(KeyCode.LeftShift);  // pra cima = corre
                else held.Remove(KeyCode.LeftShift);
            }
            else { Move = Vector2.zero; held.Remove(KeyCode.LeftShift); }

            var attack = byId["attack"];
            // Holding attack re-adds Mouse0 to pressed every frame, so Down reports it
            // continuously.
            if (attack.Finger != int.MinValue && attack.Show) pressed.Add(KeyCode.Mouse0);
            // A button hidden while touched, such as weapon buttons after unequipping, releases
            // its key and drops the finger, so that finger's later events are ignored.
            foreach (var b in btns)   // sumiu o botão: o dedo que estava nele não tem mais alvo
                if (!b.Show && b.Finger != int.MinValue)
                {
                    if (b.Key != KeyCode.None && held.Remove(b.Key)) released.Add(b.Key);
                    owner.Remove(b.Finger);
                    b.Finger = int.MinValue;
                }
        }

        /// <summary>
        /// Ends a finger's ownership; unknown ids do nothing, so calling it twice is harmless.
        /// </summary>
        void End(int id)
        {
            if (!owner.TryGetValue(id, out var who)) return;
            owner.Remove(id);
            lastPos.Remove(id);
            // Lifting the stick finger stops movement immediately.
            if (who == "stick") { stickFinger = int.MinValue; Move = Vector2.zero; return; }
            if (who == "look") return;
            // The button is released only if this finger still holds it.
            if (!byId.TryGetValue(who, out var b) || b.Finger != id) return; // outro dedo pegou o botão
            b.Finger = int.MinValue;
            if (b.Key != KeyCode.None) { held.Remove(b.Key); released.Add(b.Key); }
            // The menu opens on release, not on touch.
            if (b.Id == "menu") MenuOpen = true;
        }

        // ========================= o que aparece na TELA ==========================
        const float StickR = 120;   // raio do aro onde o polegar anda, em pontos
        /// <summary>
        /// Virtual screen height in points; every layout value in this class uses this scale.
        /// </summary>
        const float H = 1080;
        /// <summary>
        /// Fraction of the stick radius that produces no movement.
        /// </summary>
        const float DeadZone = 0.12f;

        /// <summary>
        /// Built lazily in OnGUI and shared by every instance; they are recreated if destroyed.
        /// </summary>
        static Texture2D disc, ring;
        static readonly Color Gold = new Color(0.95f, 0.78f, 0.36f), Ink = new Color(0.04f, 0.06f, 0.10f);

        /// <summary>
        /// Builds a white 128x128 circle mask whose alpha fades over about one pixel at the edge;
        /// the ring version also fades out inside radius edge-5, leaving a band about five pixels
        /// wide.
        /// </summary>
        static Texture2D Circle(bool filled)
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var p = new Color32[128 * 128];
            float ctr = 63.5f, edge = 62.5f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float d = Mathf.Sqrt((x - ctr) * (x - ctr) + (y - ctr) * (y - ctr));
                    // At the edge distance 62.5 the alpha is 0.5, reaching 1 a pixel inside and 0
                    // a pixel outside.
                    float a = Mathf.Clamp01(edge - d + .5f);
                    if (!filled) a *= Mathf.Clamp01(d - (edge - 5) + .5f);
                    // White pixels let GUI.color tint the texture to any color.
                    p[y * 128 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(p);
            t.Apply();
            return t;
        }

        void OnGUI()
        {
            // Nothing is drawn when the controls are off or the HUD is hidden.
            if (!On || Hud.Hide) return;
            var g = Game.I;
            if (!g || g.State != Game.St.World || !g.Player) return;
            // A lower depth draws this GUI above GUIs with a higher depth.
            GUI.depth = -5;
            Ui.Begin();
            if (!disc) disc = Circle(true);
            if (!ring) ring = Circle(false);
            // Styles are built on the first draw, inside OnGUI, and then reused.
            if (sLabel == null)
            {
                sLabel = new GUIStyle(Ui.Center) { fontSize = 16, wordWrap = false, clipping = TextClipping.Overflow };
                sBig = new GUIStyle(Ui.Center) { fontSize = 30, wordWrap = false };
                sBadge = new GUIStyle(Ui.Center) { fontSize = 14, alignment = TextAnchor.UpperRight, wordWrap = false };
            }
            // While the menu is open only the panel is drawn.
            if (MenuOpen) { DrawMenu(); return; }
            if (!Active()) return;

            var pc = g.Player;
            var wep = pc.Weapons;
            var net = Net.I.Self;
            float now = Time.time;
            var hud = g.Hud;

            // Layout is recomputed so drawing matches the weapon, even if it changed after Update.
            Arrange(wep);

            // joystick (aparece onde o polegar pousou) e pista quando ele espera ali
            if (stickFinger != int.MinValue)
            {
                // The base is drawn where the thumb first landed, or where it was dragged to.
                Circ(stickOrigin, StickR, new Color(Ink.r, Ink.g, Ink.b, .35f), new Color(Gold.r, Gold.g, Gold.b, .55f));
                var o = stickNow - stickOrigin;
                // The knob is clamped to the rim.
                if (o.magnitude > StickR) o = o.normalized * StickR;
                Circ(stickOrigin + o, 52, new Color(Gold.r, Gold.g, Gold.b, .55f), new Color(1, 1, 1, 0.8f));
            }
            else
            {
                // With no stick active, a faint hint is drawn at 19% of the width and mid-height.
                var ghost = new Vector2(W * .19f, 540);
                Circ(ghost, StickR, new Color(Ink.r, Ink.g, Ink.b, .18f), new Color(1, 1, 1, .22f));
                Ui.Shadow(new Rect(ghost.x - 150, ghost.y - 14, 300, 28), "<size=15>arraste para andar</size>", sLabel, new Color(1, 1, 1, .45f));
            }

            // ---- botões da arma ----
            if (wep.Fam != null)
            {
                // Mastery level decides which skills are unlocked.
                int mastered = net.MasteryOf(wep.Fam.Id);
                Button("attack", Art2D.ItemIcon(wep.Item), "Atacar", true, 0, 0,
                       wep.Fam.Mag > 0 ? (wep.Ammo + "/" + wep.Fam.Mag) : null, wep.Charging);
                for (int i = 0; wep.Fam.Skills != null && i < 4 && i < wep.Fam.Skills.Length; i++)
                {
                    // A skill from Sk(i) takes precedence; the family's default skill is used when
                    // it returns null.
                    var sk = wep.Sk(i) ?? wep.Fam.Skills[i];
                    bool unlocked = mastered >= sk.Unlock;
                    // A skill that costs HP is greyed out when current HP does not exceed its
                    // cost.
                    bool needHp = sk.HpCost > 0 && net.Hp <= WeaponSystem.HpCostOf(sk, net);
                    bool lit = (wep.Casting && wep.CastSkill == sk) || (wep.Channeling && wep.ChannelSkill == sk);
                    // Unlocked skills show their slot number as the badge; locked ones show M
                    // followed by the required mastery.
                    Button("s" + (i + 1), WeaponSystem.SkillIconOf(sk), sk.Name, unlocked && !needHp,
                           wep.ReadyAt[i] - now, wep.CdTotal[i], unlocked ? (i + 1).ToString() : "M" + sk.Unlock, lit);
                }
                Button("aim", null, wep.Fam.Block ? "Defender" : "Mirar", true, 0, 0, null, wep.Blocking || wep.Aiming);
                if (wep.Fam.Mag > 0)
                    Button("reload", null, "Recarregar", !wep.Reloading, 0, 0, null, wep.Reloading);
            }
            // Dodge always shows its cooldown against a fixed total of 5 seconds.
            Button("dodge", "sk_general_1", "Esquiva", true, wep.DodgeReadyAt - now, 5, null, false);
            Button("jump", null, "Pular", !pc.Mounted, 0, 0, null, false);

            // ---- INTERAGIR: o rótulo segue o que está ao alcance
            string il = "Interagir";
            bool iready = hud.CurrentEnt || hud.Current != null;
            // The label follows the first available target in order: entity, current interactable,
            // downed player, fishing prompt.
            if (hud.CurrentEnt)
                il = hud.CurrentEnt.Type == 3 ? "Abrir"
                   : hud.CurrentEnt.Type == 6 ? "Entrar" : "Coletar";
            else if (hud.Current != null)
                il = hud.Current.Kind == "portal" ? "Viajar" : hud.Current.Kind == "npc" ? "Falar" : "Usar";
            else if (hud.DownTarget)
            {
                il = hud.DownTargetAlly ? "Reviver" : "Finalizar";
                iready = true;
            }
            else if (hud.FishTouch != null)
            {
                il = hud.FishTouch;
                iready = true;
            }
            Button("interact", null, il, iready, 0, 0, null, iready);

            // ---- prateleira: poção, comida, montaria, retorno e menu; sem estoque fica apagado ----
            int iPot = 0, iFood = 0;
            ItemDef potDef = null, foodDef = null;
            // A negative index means no usable potion; otherwise every stack with the same id as
            // the selected one is summed.
            int potSel = WeaponSystem.PotionIndex(net);
            if (potSel >= 0)
            {
                potDef = GameData.Item(net.Inv[potSel].Id);
                foreach (var st in net.Inv) if (st.Id == net.Inv[potSel].Id) iPot += st.N;
            }
            // Counts all food stacks except items with the mount_fed buff; the first one found
            // supplies the icon.
            foreach (var st in net.Inv)
            {
                var d = GameData.Item(st.Id);
                if (d == null || d.Kind == "potion" || d.Kind != "food"
                    || d.Buff == "mount_fed") continue;
                iFood += st.N;
                if (foodDef == null) foodDef = d;
            }
            // Potion cooldown is shown against a fixed 20 seconds.
            Button("potion", potDef != null ? Art2D.ItemIcon(potDef) : "potion_1", "Poção", iPot > 0,
                   wep.PotionReadyAt - now, 20, iPot > 0 ? "x" + iPot : null, false);
            Button("food", foodDef != null ? Art2D.ItemIcon(foodDef) : "food_common_1", "Comida", iFood > 0, 0, 0,
                   iFood > 0 ? "x" + iFood : null, false);
            var mountDef = GameData.Item(net.Mount.Id);
            // Mount is enabled only when the mount id resolves to an item definition.
            Button("mount", mountDef != null ? Art2D.ItemIcon(mountDef) : "sk_general_2",
                   pc.Mounted ? "Desmontar" : "Montaria", mountDef != null, 0, 0, null, pc.Mounted || pc.MountCast >= 0);
            // Retorno ao castelo: mesma prateleira
            Button("recall", "sk_general_recall", "Retorno", true, 0, 0, null, RecallFx.Active);
            Button("menu", null, "Menu", true, 0, 0, null, false);
        }

        GUIStyle sLabel, sBig, sBadge;

        /// <summary>
        /// Draws a tinted disc with a tinted ring on top, then restores GUI.color for the caller.
        /// </summary>
        void Circ(Vector2 c, float r, Color fill, Color edge)
        {
            var rc = new Rect(c.x - r, c.y - r, r * 2, r * 2);
            var old = GUI.color;
            GUI.color = fill;
            GUI.DrawTexture(rc, disc);
            GUI.color = edge;
            GUI.DrawTexture(rc, ring);
            GUI.color = old;
        }

        /// <summary>
        /// Draws one button if it is shown; it looks pressed whenever a finger owns it.
        /// </summary>
        void Button(string id, string icon, string label, bool enabled, float cdLeft, float cdTotal, string badge, bool lit, bool small = false)
        {
            var b = byId[id];
            if (!b.Show) return;
            bool pressed = b.Finger != int.MinValue;
            var rc = new Rect(b.C.x - b.R, b.C.y - b.R, b.R * 2, b.R * 2);
            var old = GUI.color;

            // fundo; o ícone enche quase todo o botão
            GUI.color = new Color(Ink.r, Ink.g, Ink.b, pressed ? 0.75f : 0.5f);
            GUI.DrawTexture(rc, disc);
            // The icon is 1.25 times the radius wide, or 0.95 for small buttons, centered on the
            // button.
            float w = b.R * (small ? .95f : 1.25f), h = w;
            var ic = new Rect(b.C.x - w / 2, b.C.y - h / 2, w, h);
            var tint = enabled ? new Color(1, 1, 1, 0.92f) : new Color(.5f, .52f, .56f, .6f);
            GUI.color = old;
            bool icon_drawn = icon != null && Art2D.DrawFit(ic, icon, tint);
            // Without an icon, the label is drawn as text sized by radius: R above 70 gives 24,
            // above 50 gives 18, otherwise 16, so jump (R 52) gets 18.
            if (!icon_drawn) Ui.Shadow(new Rect(rc.x - 20, rc.y, rc.width + 40, rc.height), "<size=" + (b.R > 70 ? 24 : b.R > 50 ? 18 : 16) + "><b>" + label + "</b></size>", sBig, enabled ? Color.white : new Color(1, 1, 1, .45f));

            // cooldown: véu que desce de cima pra baixo
            if (cdLeft > 0 && cdTotal > 0)
            {
                // The group clips a dark disc to the lower k of the button, so the veil's top edge
                // moves down as time runs out; 2 of 5 seconds left covers the lower 40%.
                float k = Mathf.Clamp01(cdLeft / cdTotal);
                float off = rc.height * (1 - k);
                GUI.BeginGroup(new Rect(rc.x, rc.y + off, rc.width, rc.height * k));
                GUI.color = new Color(0, 0, 0, .62f);
                // Drawing at -off inside the group keeps the disc aligned with the full button.
                GUI.DrawTexture(new Rect(0, -off, rc.width, rc.height), disc);
                GUI.color = old;
                GUI.EndGroup();
                // Seconds are rounded up, so 1.2 seconds shows as 2s.
                Ui.Shadow(rc, Mathf.CeilToInt(cdLeft) + "s", sBig);
            }

            // The rim is fully opaque while pressed or lit, and dimmer otherwise.
            GUI.color = (pressed || lit) ? new Color(Gold.r, Gold.g, Gold.b, 1) : new Color(Gold.r, Gold.g, Gold.b, .6f);
            GUI.DrawTexture(rc, ring);
            if (pressed) { GUI.color = new Color(1, 1, 1, .18f); GUI.DrawTexture(rc, disc); }
            GUI.color = old;

            // The badge sits at the top-right inside the button.
            if (badge != null)
                Ui.Shadow(new Rect(rc.x, rc.y + 4, rc.width - 6, 18), badge, sBadge);
            // legenda embaixo do ícone
            if (icon_drawn)
                Ui.Shadow(new Rect(b.C.x - 90, rc.yMax - 4, 180, 22), label, sLabel,
                          enabled ? new Color(1f, 0.95f, 0.85f) : new Color(1, 1, 1, .5f));
        }

        /// <summary>
        /// Dims the whole screen and draws a 960x640 panel centered horizontally.
        /// </summary>
        void DrawMenu()
        {
            var hud = Game.I.Hud;
            float W2 = 960, H2 = 640, x = W / 2 - W2 / 2, y = 150f;
            var rc = new Rect(x, y, W2, H2);
            Ui.Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, .5f));
            Ui.Panel(rc, "Menu");
            if (Ui.Button(new Rect(rc.xMax - 60, rc.y + 6, 48, 40), "✕")) { MenuOpen = false; return; }

            // Parallel to names: the same index pairs a button caption with the tab handed to the
            // HUD.
            string[] targetTab = { "inv", "map", "mastery", "party", "guild", "chat", "skins", "pass", "premium" };
            string[] names = { "Inventário", "Mapa e controles", "Maestria", "Grupo", "Guilda", "Chat", "Guarda-Roupa", "Passe de Batalha", "Premium e Foco" };
            float bw = 284, bh = 78, cx = x + 32, cy = y + 76;
            for (int i = 0; i < targetTab.Length; i++)
            {
                // Three columns: i % 3 picks the column and i / 3 the row, so the nine entries
                // fill three rows.
                var bc = new Rect(cx + (i % 3) * (bw + 12), cy + (i / 3) * (bh + 12), bw, bh);
                if (Ui.Button(bc, "<size=22>" + names[i] + "</size>"))
                {
                    MenuOpen = false;
                    hud.TouchOpen(targetTab[i]);
                    return;
                }
            }
            float sy = cy + 3 * (bh + 12) + 10;
            float sens = Sens;
            Ui.Label(new Rect(cx, sy, 600, 30), "Sensibilidade do toque para olhar: " + sens.ToString("0.0#"), Ui.Body);
            float nv = Ui.Slider(new Rect(cx, sy + 34, W2 - 64, 40), sens, .2f, 3f);
            // The setting is saved only when the slider moves more than 0.005, so an untouched
            // slider does not write PlayerPrefs on each GUI event.
            if (Mathf.Abs(nv - sens) > .005f) Sens = nv;
            sy += 92;
            float cw3 = 284;
            if (Ui.Button(new Rect(cx, sy, cw3, 64), "<size=21>Atividades</size>")) { MenuOpen = false; hud.TouchOpen("activities"); return; }
            if (Ui.Button(new Rect(cx + cw3 + 12, sy, cw3, 64), "<size=21>Opções e sair</size>")) { MenuOpen = false; hud.TouchOpen("menu"); return; }
            // Closes the menu without opening a tab, returning to the controls.
            if (Ui.Button(new Rect(cx + 2 * (cw3 + 12), sy, cw3, 64), "<size=21>Voltar ao jogo</size>", true)) MenuOpen = false;
        }
    }
}
