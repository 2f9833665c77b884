/*
 * Draws part of the HUD with Unity's immediate-mode GUI: an octagonal minimap centered on the
 * player, a compass strip that follows camera yaw, the current quest panel and the quest-complete
 * banner. It also runs the farm-island build flow and handles Abyss events. For building,
 * StartPlacing creates a FarmPlacer, PlacingUpdate watches for Escape, and DrawPlacing labels the
 * island and turns mouse clicks into ConfirmPlacing or CancelPlacing. ConfirmPlacing sends
 * farm_build or farm_move through Net.I. The placer field and placeT0 are shared across these
 * methods. AbyssReply stores tick-reply data in static fields that AbyssButton reads.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>HUD flutuante sobre a cena 3D: minimapa, bússola, missão atual, colocação de construções
    /// na ilha e avisos do Abismo.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        // === Minimapa ==================================================================================
        private void DrawMiniMap(PlayerController pc)
        {
            // A missing or destroyed zone skips the whole minimap, since every marker below is
            // positioned relative to zone data.
            ZoneRuntime zr = Game.I.Zone;
            if (!zr) return;
            ZoneDef zd = zr.Def;
            // Span is how many world meters the map shows across its width; it only changes
            // through UiPrefs.MiniZoom.
            float span = UiPrefs.MiniSpan;                            // largura total em metros (janela ajustável)

            const float s = 250f;
            // The map is a 250 px square at the top-right corner with a 32 px margin, in Ui's
            // scaled GUI coordinates.
            Rect r = new Rect(Ui.W - s - 32f, 32f, s, s);
            Vector2 me = new(pc.transform.position.x, pc.transform.position.z);


            // === Zoom ajustável (+ / −; teclado também)
            const float za = 40f;
            // The zoom-in button sits directly above the zoom-out button, both 6 px to the left of
            // the map and aligned to its bottom edge.
            Rect zi = new(r.x - za - 6f, r.yMax - za * 2f - 12f, za, za), zo = new(r.x - za - 6f, r.yMax - za - 6f, za, za);
            // The button style is cached and rebuilt only when Ui.Btn is a different style object,
            // so a new GUIStyle is not allocated every frame.
            if (zoomBtn == null || zoomBase != Ui.Btn)
            {
                zoomBase = Ui.Btn;
                zoomBtn = new GUIStyle(Ui.Btn) { padding = new RectOffset(0, 0, 0, 2), fontSize = 26, alignment = TextAnchor.MiddleCenter };
            }
            // MiniSpans is read as ordered from narrowest to widest. Each button is disabled once
            // span reaches that end of the list, so zooming stops at the first or last entry.
            bool canIn = span > UiPrefs.MiniSpans[0], canOut = span < UiPrefs.MiniSpans[^1];
            // The caller's GUI.enabled is saved and restored afterwards, so an already disabled
            // HUD stays disabled and the per-button state does not leak into later controls.
            bool on = GUI.enabled;
            GUI.enabled = on && canIn;
            if (GUI.Button(zi, "+", zoomBtn)) UiPrefs.MiniZoom(-1);
            GUI.enabled = on && canOut;
            if (GUI.Button(zo, "−", zoomBtn)) UiPrefs.MiniZoom(1);
            GUI.enabled = on;
            if (zi.Contains(Ui.Mouse)) Ui.Tooltip = "Aproximar o minimapa (tecla +)";
            else if (zo.Contains(Ui.Mouse)) Ui.Tooltip = "Afastar o minimapa (tecla −; " + (int)span + " m na largura)";
            // Reading the span again lets a zoom click take effect on this same frame instead of
            // the next one.
            span = UiPrefs.MiniSpan;                                   // lido de novo, após o clique
            Art2D.Draw(r, "hud_octagon_fill", new Color(0.04f, 0.075f, 0.075f, 0.86f));
            MapCapture.DrawOctagon(r, me, span, 0.96f);

            // Moldura da zona (não aparece em cidades)
            if (zd.Kind != "city")
            {
                // The zone border is a dotted square centered on the world origin, with 21 dots
                // per edge. For Size 200, half is 100 and the dots fall every 10 m from −100 to
                // +100.
                float half = zd.Size / 2f;
                Color line = new Color(1, 1, 1, 0.25f);
                for (int i = -10; i <= 10; i++)
                {
                    float t = i / 10f * half;
                    MiniDot(r, new Vector2(t, half), me, span, line, 3, true);
                    MiniDot(r, new Vector2(t, -half), me, span, line, 3, true);
                    MiniDot(r, new Vector2(half, t), me, span, line, 3, true);
                    MiniDot(r, new Vector2(-half, t), me, span, line, 3, true);
                }
            }

            // Portais
            foreach (Interact it in zr.Interacts)
            {
                // Portals get a 20 px icon; NPCs are small gold dots.
                if (it.Kind == "portal") MiniDot(r, new Vector2(it.Pos.x, it.Pos.z), me, span, new Color(0.45f, 0.85f, 1f), 20, false, "map_icons_c_1");
                else if (it.Kind == "npc") MiniDot(r, new Vector2(it.Pos.x, it.Pos.z), me, span, Ui.Gold, 6, true);
            }

            // Acampamentos
            foreach (CampSite cs in zd.Sites)
                MiniDot(r, new Vector2(cs.X, cs.Z), me, span, cs.Theme == "goblin" ? new Color(0.55f, 0.85f, 0.3f) : new Color(1f, 0.45f, 0.2f), 22, false, "map_icons_b_2");

            // Entidades
            foreach (EntityView v in Game.I.Entities.Views.Values)
            {
                // Views destroyed on the Unity side can still sit in the dictionary, so they are
                // skipped.
                if (!v) continue;
                Vector2 ep = new(v.transform.position.x, v.transform.position.z);

                switch (v.Type)
                {
                    case Tavern.TPlayer:
                        if (HiddenOnMap(v)) continue;
                        MiniDot(r, ep, me, span, Ui.FactionColor(v.Faction), 9, false);
                        break;

                    case Tavern.TMob:
                        if (v.State == Mobs.Dead) continue;
                        MobDef md = v.Mob;
                        // Rank is 0 when there is no MobDef, 1 for any leader whatever its Rank,
                        // and otherwise the definition's Rank.
                        int rank = md != null ? md.Leader ? 1 : md.Rank : 0;
                        // Rank 2 is drawn red and rank 1 purple, each at 20 px with an icon.
                        // Passive unranked mobs are grey-green and the rest are reddish 6 px dots.
                        MiniDot(r, ep, me, span, rank == 2 ? new Color(1f, 0.25f, 0.15f) : rank == 1 ? Ui.Purple : md != null && md.Passive ? new Color(0.7f, 0.8f, 0.7f) : new Color(0.95f, 0.45f, 0.35f),
                            rank > 0 ? 20 : 6, rank == 0, rank == 2 ? "map_icons_b_3" : rank == 1 ? "map_icons_b_2" : null);
                        break;

                    case Tavern.TResource:
                        // Only resources in state 0 are shown. The color is chosen by key prefix:
                        // wood green, ore grey, anything else yellow.
                        if (v.State != 0) continue;
                        MiniDot(r, ep, me, span, v.Key.StartsWith("wood") ? new Color(0.35f, 0.7f, 0.3f) : v.Key.StartsWith("ore") ? new Color(0.72f, 0.72f, 0.82f) : new Color(0.9f, 0.85f, 0.4f), 5, true);
                        break;

                    case Tavern.TChest:
                        if (v.Opened) continue;
                        MiniDot(r, ep, me, span, Ui.Gold, 20, false, "map_icons_b_4");
                        break;

                    case Tavern.TDrop:
                        MiniDot(r, ep, me, span, new Color(1f, 0.9f, 0.5f), 5, true);
                        break;

                    case Tavern.TBoss:
                        // A boss in state 0 is white; any other state is used as a faction number
                        // to pick its color.
                        MiniDot(r, ep, me, span, v.State == 0 ? Color.white : Ui.FactionColor(v.State), 12, false);
                        break;
                }
            }
            // The waypoint is updated before it is drawn, so the minimap marker reflects this
            // frame's state.
            WaypointTick(pc);
            WaypointOnMiniMap(r, me, span, pc);

            // === Indicador de rotação: seta do jogador girada conforme a câmera
            Texture2D arrow = Art2D.Tex("map_icons_a_1");
            if (arrow)
            {
                float deg = pc.Yaw;
                // Rotate returns the previous GUI.matrix, which is restored right after the arrow
                // so later GUI drawing is not rotated.
                Matrix4x4 keep = Rotate(deg, r.center);
                GUI.DrawTexture(new Rect(r.center.x - 12, r.center.y - 13, 24, 24), arrow);
                GUI.matrix = keep;
            }
            else MiniDot(r, me, me, span, Color.white, 9, false);

            // Moldura e a tecla N em cima
            Art2D.Draw(r, "hud_octagon_line");
            // The key badge straddles the map's top edge, 13 px above and 13 px below it.
            Rect keyBox = new Rect(r.center.x - 15, r.y - 13, 30, 26);
            Art2D.Panel(keyBox, "hud_key", 7);
            {
                Ui.Label(keyBox, "N", sKey);
            }
        }

        // === Missão concluída ==========================================================================

        private void DrawQuestBanner(float now)
        {
            // The banner lasts 5 seconds from questT0.
            if (now - questT0 >= 5f) return;
            // While a large center message, a level-up from the last 4 s, or a downed player is
            // showing, questT0 keeps being reset to now. This postpones the 5 s window instead of
            // using it up. For example, with a level-up at t=10 and a quest finished at t=11, the
            // banner shows from t=14 to t=19.
            if (BigCenter || now - levelT0 < 4f || Net.I.Self.Down) { questT0 = now; return; }   // banner não compete com level-up/mortes

            
            if (now - questT0 < 5f)
            {
                Ui.Shadow(new Rect(0, 400, Ui.W, 44), "MISSÃO CONCLUÍDA", Ui.Big, Ui.Green);
                Ui.Shadow(new Rect(0, 444, Ui.W, 32), questText, Ui.Center);
            }
        }

        // === Missão atual ==============================================================================

        private void DrawQuest(SelfState self, float now)
        {
            // A quest index past the end of the list means there is no current quest, so no panel
            // is drawn.
            if (!UiPrefs.Quest || self.Quest >= GameData.Quests.Count) return;

            QuestDef q = GameData.Quests[self.Quest];
            Rect r = new(24f, questY, 430f, 196f);
            Art2D.Panel(r, "hud_panel", 20);
            // The quest number is shown 1-based, for example "MISSÃO 3 / 12" for index 2.
            Ui.Shadow(new Rect(r.x + 30, r.y + 12, 300, 22), "<color=#" + Hex(Amber) + ">◆</color>   MISSÃO " + (self.Quest + 1) + " / " + GameData.Quests.Count, sCaps, Amber);
            Ui.Shadow(new Rect(r.x + 30, r.y + 38, r.width - 48, 36), q.Title, sTitle);
            Ui.Label(new Rect(r.x + 32, r.y + 80, r.width - 56, 72), q.Desc, sDesc);
            // The fill is progress divided by the target, for example 3 of 10 gives 0.3. A target
            // of 0 gives an empty bar instead of dividing by zero. The text caps the shown
            // progress at the target.
            Art2D.Bar(new Rect(r.x + 40, r.y + 160, r.width - 80, 20), q.Count > 0 ? (float)self.QuestProg / q.Count : 0,
                "charge_fill", "<size=14>" + Mathf.Min(self.QuestProg, q.Count) + " / " + q.Count + "</size>", new Color(1f, 0.85f, 0.55f, 0.9f));
        }

        // === Bússola: fita horizontal ao topo seguindo yaw da câmera ==========================================
        // 16 marcas de 22.5°, 3.4 px/°: cardeais grandes (N em âmbar), colaterais médios, subdivisões diminutas.
        private void DrawCompass(PlayerController pc)
        {
            if (!UiPrefs.Compass) return;
            // The compass is hidden while WevLive is set.
            if (WevLive) return;

            float cx = Ui.W / 2f;
            // When a war is active, the strip moves down to 122 px.
            float top = Net.I.War.Active ? 122 : 44;
            string[] names = { "N", "NE", "L", "SE", "S", "SO", "O", "NO" };
            Ui.Fill(new Rect(cx - 300f, top + 30f, 600f, 1f), new Color(Ivory.r, Ivory.g, Ivory.b, 0.38f));
            for (int i = 0; i < 16; i++)
            {
                // DeltaAngle gives the signed shortest difference in the range −180 to 180. At 3.4
                // px per degree, marks more than 286 px from center (about 84°) are dropped, which
                // keeps them inside the 600 px line.
                float delta = Mathf.DeltaAngle(pc.Yaw, i * 22.5f);
                if (Mathf.Abs(delta) * 3.4f > 286f) continue;
                float x = cx + delta * 3.4f;
                // Odd indices are the 11.25°-offset subdivisions and get only a small tick.
                if (i % 2 != 0)
                {
                    Ui.Fill(new Rect(x, top + 25f, 1f, 6f), new Color(Ivory.r, Ivory.g, Ivory.b, 0.45f));
                    continue;
                }
                int n = i / 2;
                // Even index i maps to names[i/2]. Cardinals (n even) use 17 pt and the diagonals
                // 14 pt; N alone is amber.
                Ui.Shadow(new Rect(x - 30f, top, 60f, 22f), names[n], new GUIStyle(sCapsC) { fontSize = n % 2 == 0 ? 17 : 14 }, n == 0 ? Amber : Ivory);
                if (n == 0)
                {
                    // N's marker is an 8 px square rotated 45° around the line point to form a
                    // diamond; the matrix is restored afterwards.
                    Matrix4x4 keep = Rotate(45f, new Vector2(x, top + 30f));
                    Ui.Fill(new Rect(x - 4f, top + 26f, 8f, 8f), Amber);
                    GUI.matrix = keep;
                }
                else Ui.Fill(new Rect(x - 1.5f, top + 28.5f, 4f, 4f), Ivory);
            }

            // Portais na fita
            if (Game.I.Zone)
            {
                foreach (Interact it in Game.I.Zone.Interacts)
                {
                    if (it.Kind != "portal") continue;
                    Vector3 to = it.Pos - pc.transform.position;
                    // Atan2(x, z) gives the portal's bearing in degrees from +Z toward +X, so it
                    // lines up with the marks where 0° is N. Portals may reach 292 px, slightly
                    // past the labels.
                    float delta = Mathf.DeltaAngle(pc.Yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
                    if (Mathf.Abs(delta) * 3.4f < 292f)
                        Art2D.Draw(new Rect(cx + delta * 3.4f - 8f, top + 34f, 16f, 16f), "map_icons_c_1");
                }
            }
            WaypointOnCompass(pc, cx, top, 300f, 3.4f);
        }

        // === Construções na ilha =======================================================================

        public FarmPlacer Placer => placer;

        /// <summary>
        /// Placing is true while a live placer exists; a destroyed placer counts as false through
        /// Unity's object truthiness.
        /// </summary>
        public bool Placing => placer;

        /// <summary>
        /// A lot counts as built when its entry is a non-empty string.
        /// </summary>
        private static int FarmBuilt(SelfState self) => self.FarmLots.Count(l => l != "");

        private static bool LotBusy(SelfState self, int lot)
        {
            // Each lot owns four plots at indices lot*4 to lot*4+3; lot 2, for example, owns plots
            // 8 to 11. Indices past the end of the plot list are ignored. A lot is busy when any
            // of its plots has a seed.
            for (int i = 0; i < 4; i++)
            {
                int p = lot * 4 + i;
                if (p < self.Plots.Count && self.Plots[p].Seed != "") return true;
            }
            return false;
        }

        public void StartPlacing(string kind, int moveLot = -1)
        {
            // Placement only starts in a farm zone and for a known build kind; a null kind is
            // looked up as "" and so rejected.
            if (!Game.I.Zone || Game.I.Zone.Def.Kind != "farm" || !GameData.FarmBuilds.ContainsKey(kind ?? "")) return;
            // Any placer already running is ended first, so at most one exists at a time.
            if (placer) placer.End();
            // The open panel and NPC dialog are closed so that placement has the screen to itself.
            Panel = "";
            npc = null;
            placer = FarmPlacer.Begin(kind, moveLot);
            // DrawPlacing reads this start time to ignore clicks for the first 0.25 s.
            placeT0 = Time.unscaledTime;
        }

        public void CancelPlacing()
        {
            if (placer) placer.End();
            placer = null;
        }

        public bool ConfirmPlacing()
        {
            if (!placer) return false;
            // An invalid spot plays a hit sound and keeps the placer open so the player can try
            // elsewhere.
            if (!placer.Valid)
            {
                Sfx.Play("hit", 0.4f);
                return false;
            }
            // A move sends the lot index; a new build sends the kind with lot −1. Both carry the
            // chosen world point.
            if (placer.MoveLot >= 0) Net.I.Send("farm_move", null, placer.MoveLot, 0, null, null, placer.Point);
            else Net.I.Send("farm_build", placer.Kind, -1, 0, null, null, placer.Point);
            placer.End();
            placer = null;
            return true;
        }

        private void DrawBuild(Rect b)
        {
            DrawBuildIlha(b);
        }

        private void DrawBuildAntigo(Rect b)
        {
            SelfState self = Net.I.Self;
            // Until the lot list has at least 23 entries, the screen only shows a loading label.
            if (self.FarmLots.Count < 23)
            {
                Ui.Label(b, "Carregando...", Ui.Body);
                return;
            }
            int cap = Rules.FarmLots(self.FarmLevel);
            int built = FarmBuilt(self);
            // Once built reaches the level's cap, every build button is disabled and the
            // full-island message below is shown.
            bool full = built >= cap;
            Ui.Label(new Rect(b.x, b.y, 780f, 40f), "O que você quer construir?", Ui.H1);
            Ui.Label(new Rect(b.x, b.y + 42f, 780f, 28f), "<size=16><color=#cccccc>Escolha a construção; em seguida a ilha aparece vista de cima para você apontar o lugar exato.</color></size>", Ui.Body);

            float y = b.y + 80f;
            foreach (string id in GameData.FarmBuildOrder)
            {
                FarmBuildDef def = GameData.FarmBuilds[id];
                Rect row = new Rect(b.x, y, 780f, 104f);
                Art2D.Panel(row, "hud_panel_soft", 16);
                int owned = self.FarmLots.Count(l => l == id);
                Ui.Label(new Rect(row.x + 16f, row.y + 8f, 560f, 30f), "<b>" + def.Name + "</b>" + (owned > 0 ? "  <size=14><color=#bbbbbb>você tem " + owned + "</color></size>" : ""), Ui.H2);
                Ui.Label(new Rect(row.x + 16f, row.y + 38f, 580f, 26f), "<size=15><color=#cccccc>" + def.Desc + "</color></size>", Ui.Body);
                Ui.Label(new Rect(row.x + 16f, row.y + 66f, 580f, 30f), "<size=15>" + CostText(self, def.In, def.Silver) + "</size>", Ui.Body);
                // The build button is enabled only when the island is not full and CanPay accepts
                // the materials and silver.
                if (Ui.Button(new Rect(row.xMax - 196f, row.y + 26f, 180f, 52f), "Escolher lugar", false, !full && CanPay(self, def.In, def.Silver)))
                {
                    StartPlacing(id, -1);
                    Sfx.Play("pick", 1f);
                    // Drawing stops after placement starts, because StartPlacing has cleared
                    // Panel.
                    return;
                }
                y += 110f;
            }
            if (full)
                Ui.Label(new Rect(b.x, y + 4f, 780f, 30f), "<color=#ff9080>A ilha está cheia (" + built + " de " + cap + "). " + (self.FarmLevel < 6 ? "Amplie a ilha para construir mais." : "Ela já está no nível máximo.") + "</color>", Ui.Body);

            float x = b.x + 820f;
            Ui.Label(new Rect(x, b.y, 440f, 34f), "<b>Sua ilha</b> — nível " + self.FarmLevel + " de 6", Ui.H2);
            Ui.Label(new Rect(x, b.y + 38f, 440f, 30f), "Construções: <b>" + built + "</b> de " + cap + "  <size=14><color=#bbbbbb>(+2 por nível)</color></size>", Ui.Body);
            if (self.FarmLevel < 6)
            {
                // The silver and mastery costs are looked up by the target level, so those Rules
                // arrays are indexed up to 6.
                int next = self.FarmLevel + 1;
                int silver = Rules.FarmLevelSilver[next];
                int need = Rules.FarmLevelMastery[next];
                int have = self.MasteryOf("farming");
                bool can = self.Silver >= silver && have >= need;
                Ui.Label(new Rect(x, b.y + 74f, 440f, 56f), "<size=15>Ampliar para o nível " + next + ":\n<color=#" + (self.Silver >= silver ? "9be29b" : "ff8070") + ">" + Num(silver) + " prata</color>  •  <color=#" + (have >= need ? "9be29b" : "ff8070") + ">Agricultura " + need + " (você: " + have + ")</color></size>", Ui.Body);
                if (Ui.Button(new Rect(x, b.y + 134f, 300f, 48f), "Ampliar a ilha", true, can))
                {
                    Net.I.Send("farm_up", null, 0, 0, null, null, default(Vector3));
                    Sfx.Play("level", 0.6f);
                }
            }
            else Ui.Label(new Rect(x, b.y + 74f, 440f, 40f), "<color=#f2c75c>Ilha no nível máximo.</color>", Ui.Body);

            Ui.Label(new Rect(x, b.y + 200f, 440f, 30f), "<b>Suas construções</b>", Ui.H2);
            float ly = b.y + 236f;
            int count = 0;
            // Rows are numbered among built lots only, while the lot index is still what is sent
            // to the server. Demolish is disabled while any plot of the lot is seeded, and the
            // list stops 60 px above the bottom of the area.
            for (int lot = 0; lot < self.FarmLots.Count; lot++)
            {
                if (!GameData.FarmBuilds.TryGetValue(self.FarmLots[lot], out FarmBuildDef def)) continue;
                count++;
                bool busy = LotBusy(self, lot);
                Ui.Label(new Rect(x, ly, 200f, 34f), "<size=16>" + count + ". " + def.Name + "</size>", Ui.Body);
                if (Ui.Button(new Rect(x + 206f, ly, 106f, 32f), "<size=15>Mover</size>", false, true))
                {
                    StartPlacing(def.Id, lot);
                    Sfx.Play("pick", 1f);
                    return;
                }
                if (Ui.Button(new Rect(x + 318f, ly, 122f, 32f), "<size=15>Demolir</size>", false, !busy))
                    Net.I.Send("farm_raze", null, lot, 0, null, null, default(Vector3));
                ly += 38f;
                if (ly > b.yMax - 60f) break;
            }
            Ui.Label(new Rect(x, b.yMax - 48f, 440f, 48f), "<size=13><color=#aaaaaa>Mover é de graça e leva junto o que está plantado. Demolir devolve metade dos materiais (antes, colha ou retire tudo).</color></size>", Ui.Body);
        }

        private void PlacingUpdate()
        {
            // A placer destroyed elsewhere still leaves a non-null reference here, so it is
            // cleared explicitly.
            if (!placer)
            {
                placer = null;
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CancelPlacing();
                Sfx.Play("pick", 0.4f);
            }
        }

        private void DrawPlacing()
        {
            SelfState self = Net.I.Self;
            Event ev = Event.current;
            if (!placer) return;
            GameData.FarmBuilds.TryGetValue(placer.Kind, out FarmBuildDef def);
            bool moving = placer.MoveLot >= 0;
            Camera cam = placer.Cam;

            // Tag projects a world point at the placer's height onto the screen and skips points
            // behind the camera (z ≤ 0). It flips y from Unity's bottom-left screen origin to
            // GUI's top-left origin and divides by Ui.Scale.
            void Tag(float wx, float wz, string text, Color col)
            {
                Vector3 sp = cam.WorldToScreenPoint(new Vector3(wx, placer.Point.y, wz));
                if (sp.z <= 0f) return;
                Ui.Shadow(new Rect(sp.x / Ui.Scale - 120f, (Screen.height - sp.y) / Ui.Scale - 12f, 240f, 24f), "<size=15>" + text + "</size>", Ui.Center, col);
            }

            if (cam)
            {
                // The loop is bounded by the shortest of the three parallel lists, so a partial
                // update cannot index past any of them.
                for (int i = 0; i < self.FarmLots.Count && i < self.FarmX.Count && i < self.FarmZ.Count; i++)
                {
                    if (!GameData.FarmBuilds.TryGetValue(self.FarmLots[i], out FarmBuildDef lotDef)) continue;
                    bool current = i == placer.MoveLot;
                    Tag(self.FarmX[i], self.FarmZ[i], lotDef.Name + (current ? " (mudando)" : ""), current ? Ui.Gold : Color.white);
                }
                Tag(0f, -44f, "Chegada", new Color(1f, 0.8f, 0.75f));
                Tag(0f, -57f, "Portal", new Color(0.7f, 0.9f, 1f));
                Tag(GameData.FarmBuilderX, GameData.FarmBuilderZ, "Mestre de Obras", new Color(1f, 0.8f, 0.75f));

                Vector3 at = cam.WorldToScreenPoint(placer.Point);
                float px = at.x / Ui.Scale;
                float py = (Screen.height - at.y) / Ui.Scale;
                // An orthographic camera shows 2 × orthographicSize meters across the screen
                // height, so pixels per meter are Screen.height / (2 × size). For FarmSize 8, size
                // 40 and a height of 1080, half is 4 × 13.5 = 54 px before dividing by Ui.Scale.
                // The hint is placed 6 px below the footprint.
                float half = GameData.FarmSize(placer.Kind) / 2f * (Screen.height / (2f * cam.orthographicSize)) / Ui.Scale;
                Ui.Shadow(new Rect(px - 260f, py + half + 6f, 520f, 26f),
                    placer.Valid ? "<b>Lugar livre</b> — clique para " + (moving ? "mudar para cá" : "construir aqui") : "<b>" + placer.Error + "</b>",
                    Ui.Center, placer.Valid ? new Color(0.6f, 1f, 0.65f) : new Color(1f, 0.55f, 0.5f));
            }

            Rect box = new Rect(24f, 150f, 400f, 470f);
            Art2D.Panel(box, "hud_panel", 20);
            string name = def != null ? def.Name : placer.Kind;
            Ui.Label(new Rect(box.x + 22f, box.y + 12f, box.width - 44f, 30f), "<size=15><color=#bbbbbb>" + (moving ? "MUDAR DE LUGAR" : "CONSTRUIR") + "</color></size>", Ui.Body);
            Ui.Label(new Rect(box.x + 22f, box.y + 40f, box.width - 44f, 40f), "<b>" + name + "</b>", Ui.H1);
            Ui.Label(new Rect(box.x + 22f, box.y + 88f, box.width - 44f, 84f),
                moving ? "<size=15><color=#9be29b>Mover não custa nada e leva junto o que está plantado.</color></size>"
                : def != null ? "<size=15>" + (def.In.Count == 0 && def.Silver == 0 ? "<color=#9be29b>De graça.</color>" : CostText(self, def.In, def.Silver).Replace("  •  ", "\n")) + "</size>"
                : "", Ui.Body);
            Ui.Fill(new Rect(box.x + 18f, box.y + 180f, box.width - 36f, 1f), new Color(1f, 1f, 1f, 0.14f));
            Ui.Label(new Rect(box.x + 22f, box.y + 190f, box.width - 44f, 190f), "<size=15><color=#9be29b>■</color> verde: pode   <color=#ff8070>■</color> vermelho: não pode\n<color=#7fb0ff>■</color> azul: já ocupado\n\n<b>Clique esquerdo</b>: confirmar\n<b>Botão direito / Esc</b>: cancelar\n<b>WASD</b>: mover a vista\n<b>Roda do mouse</b>: aproximar\nLinha branca: limite da área</size>", Ui.Body);
            if (Ui.Button(new Rect(box.x + 22f, box.yMax - 70f, box.width - 44f, 52f), "Cancelar", false, true))
            {
                CancelPlacing();
                return;
            }

            // Clicks inside the side panel, and any click within 0.25 s of starting, are ignored,
            // so the click that opened placement is not read as a confirmation. A right click
            // cancels and a left click tries to confirm. Both consume the event so other GUI code
            // does not react to it.
            if (ev.type == EventType.MouseDown && Time.unscaledTime - placeT0 > 0.25f && !box.Contains(ev.mousePosition))
            {
                if (ev.button == 1)
                {
                    CancelPlacing();
                    ev.Use();
                    return;
                }
                if (ev.button == 0)
                {
                    // The success sound plays only when the server message was actually sent.
                    if (ConfirmPlacing()) Sfx.Play("chest", 0.6f);
                    ev.Use();
                }
            }
        }

        // === Abismo ====================================================================================

        public static void AbyssReply(TickReply r)
        {
            // The Abyss HUD info is shown only at stage 1 when it has an id; otherwise it falls
            // back to NoAbyss.
            AbyssNow = r.Stage == 1 && r.AbyssHud != null && !string.IsNullOrEmpty(r.AbyssHud.Id) ? r.AbyssHud : NoAbyss;
            // AbyssData is replaced only by versioned data (Ver > 0), so replies without it keep
            // the last table.
            if (r.Abyss != null && r.Abyss.Ver > 0) AbyssData = r.Abyss;
        }

        private static string AbyssOwner(string name, string tag, int fac)
        {
            // An empty owner name means the place is held by no one.
            if (name == "") return "<color=#9aa6b5>guardas de Morgath (sem dono)</color>";
            if (tag != "") return Tag(tag, fac) + " " + name;
            return "<color=#" + Hex(Ui.FactionColor(fac)) + ">" + name + "</color>";
        }

        private static string AbyssTime(float sec)
        {
            // Times of an hour or more show hours and zero-padded minutes, for example 5400 s
            // gives "1 h 30 min". Shorter times use Ui.Mmss.
            if (sec >= 3600f)
                return Mathf.FloorToInt(sec / 3600f) + " h " + Mathf.FloorToInt(sec % 3600f / 60f).ToString("00") + " min";
            return Ui.Mmss(sec);
        }

        private bool AbyssButton(Rect r)
        {
            // The button is hidden while the Abyss is off or has no rows.
            if (!AbyssData.On || AbyssData.Rows.Count == 0) return false;
            if (!IconButton(r, "ic_castle", "Castelo e postos do Abismo", false, true, 15)) return false;
            ShowPanel("abismo", 0);
            abyssAsk = -99f;
            return true;
        }

        [HudEv("chest_soon")]
        private void OnChestSoonEv(Ev e)
        {
            // e.S names the chest, e.A holds the minutes left, and e.B == 1 selects the text for
            // the legendary castle chest.
            Toast(e.S + " em " + e.A + " min", e.B == 1 ? "Só a guilda que segurar o Castelo de Morgath na hora abre o Baú Lendário." : "Só o lado que segurar o posto ou o castelo na hora abre o baú.");
            Feed(e.S + " em " + e.A + " min", Ui.Gold);
            Sfx.Play("chest", 0.6f);
        }

        [HudEv("abyss")]
        private void OnAbyssEv(Ev e)
        {
            // e.S is read as "holder|place". Only events with A == 1 and at least two parts raise
            // the capture toast.
            string[] ab = (e.S ?? "").Split('|');
            if (e.A != 1 || ab.Length < 2) return;
            Toast(ab[1] + " tomado!", ab[0] + " agora segura o " + ab[1] + ".");
            Sfx.Play("level", 0.9f);
        }

    }
}
