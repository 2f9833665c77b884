/*
 * Runs the per-frame logic of the in-game HUD and reacts to server events. Start subscribes
 * OnEvent, which turns each event kind into feed lines, floating numbers, sounds, waypoints or
 * panel changes, and passes unknown kinds to HudExt.Ev. Update first checks the game state and the
 * player's condition (down, dead, placing). It then handles panel hotkeys, picks this frame's
 * interaction target, drives held and automatic gathering and the chest hold, raycasts for the
 * focus target, and advances the loot cascade. Panel ("" meaning none), npc, autoGather and
 * gatherNext are shared between these steps. FindInteraction must run before Interact and the
 * held-gather check, which read its results.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        // HUD / UI. Imediato (IMGUI) — sem prefab e gráficos de UI.

        public const float GatherReach = 4.6f;
        public static bool Hide;                // modo foto: esconde toda a interface (F4)
        public static bool ChestFocus;
        int chestHoldId, chestSentId;
        float chestHoldT0;

        /// <summary>
        /// NameStyle caches a copy of Ui.Center with wrapping off and overflow clipping. It
        /// rebuilds the copy whenever Ui.Center refers to a different style object than the one it
        /// was copied from.
        /// </summary>
        static GUIStyle nameStyle, nameBase;
        static GUIStyle NameStyle {
            get { if (nameStyle == null || nameBase != Ui.Center) { nameBase = Ui.Center; nameStyle = new GUIStyle(Ui.Center) { wordWrap = false, clipping = TextClipping.Overflow }; } return nameStyle; }
        }

        public bool Chatting;

        /// <summary>
        /// True while any panel is open, chat is active, placement mode is on or the potion picker
        /// is shown.
        /// </summary>
        public bool Blocking => Panel != "" || Chatting || Placing || PotionPicking;

        public Interact Current;          // nó de ferramenta (próximo)
        public EntityView CurrentEnt;     // espécime vivo (min/madeira/carcaça…)
        public EntityView Focus;          // alvo sob a mira (jogador/monstro) → miniatura

        /// <summary>
        /// The cascade item currently being revealed, or null when none is showing. cascadeT0
        /// records when its display began.
        /// </summary>
        ItemStack cascadeNow;
        float cascadeT0;
        /// <summary>
        /// Earliest time the next gather request may be sent. Gather sets it to the node's gather
        /// time, and "invfull" pushes it forward to pause gathering.
        /// </summary>
        float gatherNext;
        public int PlotIndex;
        NpcDef npc;
        GUIStyle skTagL, skTagR;
        /// <summary>
        /// Entity id of the node being re-gathered automatically; 0 means none.
        /// </summary>
        int autoGather;

        void Start()
        {
            // From here on every network event reaches the HUD through OnEvent.
            Net.I.OnEvent += OnEvent;
        }

        public void Toast(string title, string sub)
        {
            toastTitle = title; toastSub = sub; toastT0 = Time.time;
        }

        public void Message(string text)
        {
            message = text; messageT0 = Time.time;
        }

        public void Hurt(int amount)
        {
            hurtT0 = Time.time;
        }

        public void HitMarker()
        {
            hitT0 = Time.time;
        }

        public void Blocked()
        {
            blockedT0 = Time.time;
        }

        /// <summary>
        /// Time of the most recent Blocked call.
        /// </summary>
        public float BlockedAt => blockedT0;

        public void FloatNumber(Vector3 pos, string text, Color col, float scale = 1f)
        {
            // At most 60 floating numbers are kept; new ones beyond that are dropped, not swapped
            // for older ones.
            if (floats.Count >= 60) return;
            // Jitters the start point within 0.25 units so numbers from repeated hits don't stack
            // exactly.
            floats.Add(new Float { Pos = pos + Random.insideUnitSphere * 0.25f, Text = text, Col = col, T0 = Time.time, Scale = scale });
        }

        void Feed(string text, Color col)
        {
            feed.Add(new Line { Text = text, Col = col, T0 = Time.time });
            // The kill/loot feed keeps only the newest 9 lines, removing the oldest from the
            // front.
            if (feed.Count > 9) feed.RemoveAt(0);
        }

        public static string MasteryName(string id)
        {
            // Weapon names are checked first, so an id present in GameData.Weapons takes its name
            // from there. Unknown ids come back unchanged.
            if (GameData.Weapons.TryGetValue(id, out var fw)) return fw.Name;
            if (id == "g_fish") return "Pesca";
            if (id == "g_track") return "Rastreio";
            return id switch
            {
                "a_cloth" => "Armadura de Tecido",
                "a_leather" => "Armadura de Couro",
                "a_plate" => "Armadura de Placas",
                "g_wood" => "Lenhador",
                "g_ore" => "Minerador",
                "g_fiber" => "Colheita de Fibra",
                "g_forage" => "Coleta de Alimentos",
                "g_hide" => "Esfolador",
                "crafting" => "Fabricação",
                "farming" => "Fazenda",
                _ => id,
            };
        }

        void OnEvent(Ev e)
        {
            // The meaning of e.A, e.B, e.C, e.S, e.X and e.Z depends on the event kind in e.K.
            switch (e.K)
            {
                case "msg": Message(e.S); ChatSys(e.S, false); break;
                case "recall": RecallFx.OnEvent(e); break;
                case "announce":
                    // With A == 1 the text becomes the exit note with a magic sound; otherwise it
                    // is a normal announcement. Both remember the current zone and echo the text
                    // to chat as a system line.
                    if (e.A == 1) { exitNote = e.S; exitNoteT0 = Time.time; annZone = Net.I.Zone; Sfx.Play("magic", 0.9f); ChatSys(e.S, true); }
                    else { announce = e.S; announceT0 = Time.time; annZone = Net.I.Zone; ChatSys(e.S, true); }
                    break;
                case "kill": Feed(e.S, Ui.Red); break;
                case "crit":
                    // The victim is looked up by id in e.A. If it isn't found, no number is shown
                    // but the hit sound still plays.
                    var victim = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
                    if (victim) FloatNumber(victim.Top + Vector3.up * 0.35f, "CRÍTICO!", new Color(1f, 0.82f, 0.2f), 1.25f);
                    Sfx.Play("hit", 1f);
                    break;
                case "chat": OnChat(e); break;
                case "masterpiece": OnMasterpiece(e); break;
                case "loot":
                    if (e.S == "silver")
                    {
                        Feed("+" + Routine.Num(e.A) + " Prata", new Color(0.85f, 0.9f, 1f));
                        Sfx.Play("coins", 0.6f);
                        if (Game.I.Entities) Game.I.Entities.SilverPickedFx();   // prata sobe ao pegar
                    }
                    else
                    {
                        var def = GameData.Item(e.S);
                        if (def != null)
                        {
                            // Stackable items are coloured by tier (clamped 0..6). Other items
                            // show the quality name and colour from e.B clamped 0..3, so e.B = 7
                            // uses index 3.
                            Feed("+" + e.A + " " + def.Name + (def.Stack ? "" : " (" + Rules.QualityName[Mathf.Clamp(e.B, 0, 3)] + ")"),
                                def.Stack ? Ui.TierColor[Mathf.Clamp(def.Tier, 0, 6)] : Ui.QualityColor[Mathf.Clamp(e.B, 0, 3)]);
                            // With C == 1 the item waits in the cascade and its sound plays when
                            // Update reveals it; otherwise the sound plays at once.
                            if (e.C == 1) cascade.Enqueue(new ItemStack(e.S, e.A, e.B));   // sem som: toca na exibição
                            else Sfx.Play(LootKey(e.S, e.B), 0.5f);
                        }
                    }

                    break;
                case "loot_open": OpenLoot(e.A); break;
                case "xp": xpId = e.S; xpT0 = Time.time; EntFx.XpGain(); break;  // maestria
                case "lvl":
                {
                    // For example "g_wood" at 10 gives "Lenhador — Maestria 10".
                    levelText = MasteryName(e.S) + " — Maestria " + e.A;   // nome legível de "g_wood","g_fish"…
                    levelT0 = Time.time; Sfx.Play("level", 1f);
                    EntFx.LevelUp();
                    // Cruzou para uma tier nova de arma? Avisa.
                    int newTier = Rules.MaxTierFor(e.A);
                    // The unlock line appears only for weapon masteries, only when the new level
                    // equals exactly the threshold of the tier it maps to, and only above tier 1.
                    if (GameData.Weapons.ContainsKey(e.S) && e.A == Rules.TierMastery[newTier] && newTier > 1)
                        Feed("Tier " + newTier + " desbloqueado para " + MasteryName(e.S) + "!", Ui.Gold);
                    break;
                }
                case "crafted": Sfx.Play("craft", 0.5f); EntFx.Crafted(npc, UseFocus); break;
                // Both held gathering and auto-gather wait on gatherNext, so they pause for
                // TipStick seconds.
                case "invfull": gatherNext = Time.time + TipStick; break;          // mochila cheia: pausa a coleta
                case "pass": Feed("Passe de Batalha: nível " + e.A + " (J para retirar)", Ui.Gold); Sfx.Play("level", 0.7f); break;
                case "farm": Sfx.Play(e.S == "raze" ? "hit" : e.S == "move" ? "pick" : "chest", 0.6f); break;
                case "gate":   // baú de masmorra pessoal aberto: liga o destino como lembrete
                    Sfx.Play("magic", 0.8f);
                    // Takes the waypoint from X/Z and opens the map only when a destination name
                    // came with the event.
                    if (!string.IsNullOrEmpty(e.S)) { SetWaypoint(new Vector2(e.X, e.Z), "Masmorra: " + e.S); Panel = "map"; }
                    break;
                case "skin":   // chegou no Guarda-Roupa (compra de loja, troca para outro personagem…)
                    Feed("Roupa nova no Guarda-Roupa: " + SkinName(e.S), Ui.Gold);
                    Sfx.Play("chest", 0.7f);
                    EntFx.SkinBought(stage ? stage.transform : null);
                    break;
                case "enchant":   // resultado de um encantamento
                    // Head, chest and boots always count as war gear; the weapon counts only while
                    // the war panel is open.
                    bool onWar = e.S == "head" || e.S == "chest" || e.S == "boots" || (e.S == "weapon" && Panel == "war");
                    Sfx.Play(e.A == 1 ? "level" : "hit", 0.8f);
                    EntFx.Enchant(e, npc, onWar);
                    break;
                case "quest": questText = e.S + (e.A > 0 ? "   +" + e.A + " prata" : ""); questT0 = Time.time; Sfx.Play("quest", 0.7f); break;
                default:
                    HudExt.Ev(this, e);
                    break;
            }
        }

        // ------------------------------------------------------------------ update

        void Update()
        {
            // Outside the world state or without a player, it closes panels, chat and placement
            // every frame.
            if (Game.I.State != Game.St.World || !Game.I.Player) { Panel = ""; Chatting = false; CancelPlacing(); return; }
            PlayerController pc = Game.I.Player;
            SelfState me = Net.I.Self;
            // Loot, bind capture and HudExt keep running before the down/dead checks, so they
            // continue while the player is incapacitated.
            StepLoot();
            StepBindCapture();
            HudExt.Update(this);

            // While down, panels stay closed but there is no respawn key.
            if (me.Down) { Panel = ""; CancelPlacing(); return; }   // os outros podem reviver
            if (me.Dead)         // morto: R → respawn; sem menus
            {
                Panel = "";
                CancelPlacing();
                // While dead, R sends the respawn request; hotkeys, interaction and targeting are
                // skipped.
                if (Keys.Down(KeyCode.R)) Net.I.Send("respawn");
                return;
            }

            // Placement mode takes the whole frame; interaction, focus and the loot cascade do not
            // advance.
            if (Placing) { PlacingUpdate(); return; }   // modo construção: segura no restante

            if (!Chatting)
            {
                // Escape is ignored during a key capture and for one further frame after it ends.
                // It closes the potion picker first; otherwise it closes an open panel or opens
                // the menu.
                if (Input.GetKeyDown(KeyCode.Escape) && !Binds.Capturing && Time.frameCount > Binds.CaptureEndFrame + 1)
                {
                    // não fecha na tecla que encerrou a captura de atalho
                    if (PotionPicking) PotionPicking = false;   // seletor de poção: Esc fecha
                    else Panel = Panel != "" ? "" : "menu";
                }
                // Atalhos de painel só valem sem painel aberto ou com um destes painéis de
                // alternância, e nunca numa caixa de texto (lá as teclas escrevem); o Tab não
                // conta durante a captura de atalho.
                if ((Panel == "" || Panel == "inv" || Panel == "mastery" || Panel == "party" || Panel == "map" || Panel == "pass" || Panel == "premium" || Panel == "skins" || Panel == "guild") && GUIUtility.keyboardControl == 0)
                {
                    if (Keys.Act("skins")) { Toggle("skins"); wardSel = null; }   // guarda-roupa
                    // Opens the guild when it isn't the current panel, otherwise asks to close it.
                    if (Keys.Act("guild")) { OpenGuild(Panel != "guild"); }      // guilda
                    if (Keys.Act("pass")) Toggle("pass");               // passe de batalha
                    if (Keys.Act("premium")) Toggle("premium");         // loja de benefícios
                    // Tab always toggles the inventory, in addition to whatever key is bound to
                    // "inv".
                    if ((Input.GetKeyDown(KeyCode.Tab) && !Binds.Capturing) || Keys.Act("inv")) Toggle("inv");
                    if (Keys.Act("mastery")) Toggle("mastery");
                    if (Keys.Act("party")) Toggle("party");
                    if (Keys.Act("map")) Toggle("map");
                }
                if (Panel == "")
                {
                    // The plus keys zoom the minimap in (-1) and minus zooms it out (+1), only
                    // with no panel open.
                    if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Plus)) UiPrefs.MiniZoom(-1);
                    if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) UiPrefs.MiniZoom(1);
                }
            }

            // Must run before Interact and the held-gather check below, which read Current and
            // CurrentEnt.
            FindInteraction(pc);
            if (Panel == "" && !Chatting)
            {
                // interagir: toque = ação na mira; segurar repete a coleta no nó
                if (Keys.Act("interact")) Interact();
                // Holding repeats gathering on a node (type 2) each time gatherNext passes, and
                // marks it for auto-gather.
                if (Keys.ActHeld("interact") && CurrentEnt && CurrentEnt.Type == 2 && Time.time >= gatherNext)
                {          // segura p/ repetir
                    autoGather = CurrentEnt.Id;
                    Gather(CurrentEnt);
                }
                // With a panel open or chat active the hold is reported as released, so a chest
                // hold cannot carry on behind a menu.
                StepChestHold(Keys.ActHeld("chest") || Keys.ActHeld("interact"));   // baú (E): toque=abrir · segura=saquear tudo
            }
            else StepChestHold(false);
            // Runs even with a panel open; StepAutoGather itself only pauses while chatting.
            StepAutoGather(pc);   // recoleta o nó até esgotar
            // Closes an NPC panel once the player is more than 13 units away horizontally (y is
            // matched to the player). The inventory and the menu stay open.
            if (npc != null && Panel != "" && Panel != "inv" && Panel != "menu" &&
                Vector3.Distance(pc.transform.position, new Vector3(npc.X, pc.transform.position.y, npc.Z)) > 13f)
            {
                Panel = ""; npc = null;
            }

            // alvo sob a mira: outro jogador ou um monstro → miniatura no canto
            Focus = null;
            // The ground is part of the mask, so terrain in front of a player or monster blocks
            // the focus. Only hits of type 0 or 1 become Focus.
            int mask = Game.GroundMask | (1 << 11);
            if (Physics.Raycast(pc.Cam.transform.position, pc.Cam.transform.forward, out RaycastHit hit, 90f, mask, QueryTriggerInteraction.Ignore))
            {
                var targetView = hit.collider.GetComponentInParent<EntityView>();
                if (targetView && (targetView.Type == 0 || targetView.Type == 1)) Focus = targetView;
            }

            // cascata de loot: revela um item por vez, com um pique a cada
            if (cascadeNow == null && cascade.Count > 0 && !CenterHold)
            {
                cascadeNow = cascade.Dequeue(); cascadeT0 = Time.time;
                Sfx.Play(LootKey(cascadeNow.Id, cascadeNow.Q), 1f);
            }
            // Each item shows for 0.85 s, or 0.45 s when more than 3 are still queued, so long
            // queues drain faster.
            if (cascadeNow != null && Time.time - cascadeT0 > (cascade.Count > 3 ? 0.45f : 0.85f)) cascadeNow = null;
        }

        void Toggle(string p)
        {
            // Pressing the key of the open panel closes it. Any switch resets the list selection.
            Panel = Panel == p ? "" : p;
            selected = -1;
        }

        /// <summary>
        /// Picks the single best target by score = distance × (2 − facing), where facing is the dot
        /// product with the camera direction. For example, 2 units straight ahead (facing 1) scores
        /// 2, and 1.5 units off to the side (facing 0) scores 3, so the first wins. Only one of
        /// Current and CurrentEnt ends up set.
        /// </summary>
        void FindInteraction(PlayerController pc)
        {
            Current = null;
            CurrentEnt = null;
            float best = 999f;
            Vector3 eye = pc.transform.position + Vector3.up;
            Vector3 look = pc.Cam.transform.forward;
            if (Game.I.Zone)
            {
                foreach (Interact it in Game.I.Zone.Interacts)
                {
                    float dist = Vector3.Distance(eye, it.Pos);
                    if (dist > it.Radius) continue;
                    float ang = Vector3.Dot((it.Pos - eye).normalized, look);
                    // Beyond 2.2 units a zone interact must be roughly in front (dot ≥ 0.25);
                    // closer ones count in any direction.
                    if (dist > 2.2f && ang < 0.25f) continue;
                    float score = dist * (2f - ang);
                    if (score < best) { best = score; Current = it; }
                }
            }
            // entidades (nós, baús, portões, saque) disputam pelo mesmo critério
            foreach (EntityView v in Game.I.Entities.Views.Values)
            {
                // Accepts nodes (2), chests (3), gates (6), and loot (4) only when it is pickable
                // and has a loot window.
                if (!v || (v.Type != 2 && v.Type != 3 && v.Type != 6 && !(v.Type == 4 && v.Pickable && v.LootWindow))) continue;
                if (v.Type == 2 && v.State == 1) continue;   // nó já consumido: não caça nem mostra prompt
                if (v.Type == 3 && v.Opened) continue;       // baú já aberto: sem prompt de abrir
                Vector3 p = v.transform.position + Vector3.up;
                float dist = Vector3.Distance(eye, p);
                // Gates can be reached from 6.5 units, everything else from GatherReach.
                if (dist > (v.Type == 6 ? 6.5f : GatherReach)) continue;
                float ang = Vector3.Dot((p - eye).normalized, look);
                if (dist > 2.4f && ang < 0.2f) continue;
                float score = dist * (2f - ang);
                // An entity that scores better replaces any zone interact chosen above.
                if (score < best) { best = score; CurrentEnt = v; Current = null; }
            }
        }

        // E = a ação principal: abre/usa na mira (ou o que estiver mais perto).
        public void Interact()
        {
            if (CurrentEnt)
            {
                // Gates are used directly by sending their id.
                if (CurrentEnt.Type == 6) { Net.I.Send("gate", null, CurrentEnt.Id); Sfx.Play("magic", 0.6f); return; }
                if (CurrentEnt.Type != 3)      // baú: tratado ao segurar (StepChestHold)
                {
                    // Loot sends the open request and also opens the window locally.
                    if (CurrentEnt.Type == 4) { Net.I.Send("loot_open", null, CurrentEnt.Id); OpenLoot(CurrentEnt.Id); }
                    else if (autoGather != CurrentEnt.Id || Time.time >= gatherNext) { autoGather = CurrentEnt.Id; Gather(CurrentEnt); }
                }
                return;
            }
            if (Current == null) return;
            if (Current.Kind == "portal") { Net.I.Send("portal", Current.Id); Sfx.Play("magic", 0.6f); return; }
            // Plot and lot panels clear npc, so the distance check in Update does not close them.
            if (Current.Kind == "plot") { PlotIndex = Current.Index; Panel = "plot"; npc = null; return; }
            if (Current.Kind == "lot") { LotIndex = Current.Index; Panel = "lot"; npc = null; return; }   // lote compartilhado
            OpenNpc(Current.Npc);
        }

        public void OpenNpc(Tides.NpcDef n)
        {
            npc = n; selected = -1; recipeSel = "";
            scroll = Vector2.zero;     // Bancada nova: cada painel começa do topo; scroll do antigo vazaria
            // painel por papel do NPC; os demais papéis são estações de fabricação
            switch (n.Role)
            {
                // The black market also clears Station; any role not listed opens the craft panel
                // with the role as the station.
                case "mercado_negro": Panel = "negro"; Station = ""; return;
                case "obras": Panel = "build"; return;
                case "banco": Panel = "bank"; return;
                case "mercado": Panel = "vendor"; return;
                case "fazendeiro": Panel = "farmer"; return;
                case "guerra": Panel = "war"; return;
                default: Panel = "craft"; Station = n.Role; return;
            }
        }

        // mapa: em zona PvP, jogadores de outra facção não aparecem
        public static bool HiddenOnMap(EntityView v)
        {
            // Only players (type 0) are hidden, and only in PvP zones when their faction differs
            // from the local player's.
            return v.Type == 0 && Game.I.Zone && Game.I.Zone.Def.Pvp && v.Faction != Net.I.Self.Faction;
        }

        void StepAutoGather(PlayerController pc)
        {
            if (autoGather == 0) return;
            EntityView v = Game.I.Entities.Get(autoGather);
            // Auto-gather stops when the node is gone, is not a node, is consumed, has no hp left,
            // the player is dead, or the player is more than 5 units from the node's position.
            if (!v || v.Type != 2 || v.State == 1 || v.Hp <= 0 || Net.I.Self.Dead || Vector3.Distance(pc.transform.position, v.transform.position) > 5f) { autoGather = 0; return; }
            if (Time.time >= gatherNext && !Chatting) Gather(v);
        }

        EntityView GatherNode()
        {
            // Prefers the node being auto-gathered and falls back to the aimed node.
            if (autoGather != 0)
            {
                EntityView v = Game.I.Entities.Get(autoGather);
                if (v && v.Type == 2) return v;
            }
            return CurrentEnt && CurrentEnt.Type == 2 ? CurrentEnt : null;
        }

        void Gather(EntityView v)
        {
            // Adds a 0.05 s margin to the gather time of the node's tier before the next request
            // is allowed.
            gatherNext = Time.time + Tides.Rules.GatherSecOf(Tides.Rules.NodeTierOf(v.Key)) + 0.05f;
            Net.I.Send("gather", null, v.Id);
            Sfx.Play("hit", 0.7f);
            EntFx.GatherHit(v);
        }

        // Projeta um ponto do mundo pra GUI; devolve se está na frente da câmera
        bool Screen2(Vector3 world, out Vector2 gui, out float depth)
        {
            Vector3 sp = Game.I.Player.Cam.WorldToScreenPoint(world);
            depth = sp.z;
            // Divides by Ui.Scale and flips y, because GUI coordinates start at the top-left while
            // screen coordinates start at the bottom-left.
            gui = new Vector2(sp.x / Ui.Scale, (Screen.height - sp.y) / Ui.Scale);
            // Counts as visible when in front of the camera (depth > 0.2) and within 100 px of the
            // screen horizontally; the vertical position is not checked.
            return sp.z > 0.2f && sp.x > -100 && sp.x < Screen.width + 100;
        }
    }
}
