/*
 * Draws the world-event part of the HUD and the central panel window. The top banner shows the
 * live event's kind, name, timer, bars and goal line. Alongside it sit an edge-of-screen direction
 * marker, a map dot and a timed result banner. DrawWorldEvent reads WevLive/WevNow each GUI pass
 * and feeds Bar2 and the cached WevLineStyle styles. StepMundo runs per update: in city zones it
 * places an expedition board with its interact, and it swaps placeholder prop bodies for art
 * models. The board and every other panel are drawn through DrawPanel, which scales the window and
 * dispatches on Panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ---- HUD do evento mundial ----
        [HudDraw(Order = 40)]
        void DrawWorldEvent()
        {
            MakeStyles();
            // The result banner is drawn before the WevLive check, so it can still show after the
            // event itself has ended.
            if (WevResultShown) DrawWevResult(WevResult);
            if (!WevLive) return;
            var v = WevNow;
            // The banner sits lower (132 instead of 28) while a war is active, and the title line
            // goes 24 px above the panel.
            float cx = Ui.W / 2f, top = Net.I.War.Active ? 132 : 28;
            // Expeditions get no world-space marker; every other kind gets the off-screen arrow.
            if (v.Kind != "exp") DrawWevMarker(v);
            // título + cronômetro: só o título recebe o escurecimento (o horário compete com a barra)
            Ui.Shadow(new Rect(cx - 250, top - 24, 500, 22), "◇  " + WevTitle(v.Kind) + "  ◇", sCapsC, Amber);
            var r = new Rect(cx - 400, top, 800, 92);
            // TopUsed only grows. With top 28 the panel ends at 120, so TopUsed becomes at least
            // 128.
            Art2D.Panel(r, "hud_panel", 20); TopUsed = Mathf.Max(TopUsed, r.yMax + 8);
            var slot = new Rect(r.x + 12, r.y + 14, SmallSlot, SmallSlot);
            // When the icon art cannot be drawn, an empty slot with a glyph chosen by event kind
            // stands in.
            if (!Art2D.DrawFit(slot, WevIcon(v)))
            { Art2D.Panel(slot, "hud_slot", 8); Ui.Shadow(slot, "<b>" + (v.Kind == "boss" ? "☠" : v.Kind == "caravan" ? "⛟" : v.Kind == "invasion" ? "⚑" : "⚔") + "</b>", Ui.Center, Amber); }
            // Text starts past the icon slot, and w leaves 104 px of the 800 px panel, so w is
            // 696.
            float x = r.x + SlotSize, w = r.width - 104;
            // título à esquerda, cronômetro à direita — a barra de vida fica só com o número (igual ao boss)
            Ui.Shadow(new Rect(x, r.y + 4, w - 120, 26), v.Name.ToUpperInvariant(), new GUIStyle(sCaps) { fontSize = 18 }, new Color(1, .62f, .45f));
            // The timer owns the rightmost 120 px of the text area, the same width the name line
            // gives up on its right.
            Ui.Shadow(new Rect(x + w - 120, r.y + 2, 120, 30), Ui.Mmss(v.Left), new GUIStyle(sScore) { fontSize = 24, alignment = TextAnchor.MiddleRight }, Ivory);
            var barR = new Rect(x, r.y + 33, w, 19);
            if (v.Kind == "exp")
            {
                // maestria de expedição: os monstros do bando drenados, não a vida do chefe
                Bar2(barR, v.Prog, new Color(.35f, .7f, .95f), "monstros: " + Routine.Num(v.Max - v.Hp) + " / " + Routine.Num(v.Max));
                // ex walks right across the second row: first the label, then one cell further for
                // the fall dots.
                float ex = x;
                Ui.Shadow(new Rect(ex, r.y + 56, 70, 24), "Quedas", sTiny, Dim);
                ex += EqCell;
                // At least one dot is drawn even when FallsMax is 0. With Falls 2 and FallsMax 3,
                // dots 0 and 1 are solid and dot 2 is faded, each 26 px apart.
                for (int i = 0; i < Mathf.Max(1, v.FallsMax); i++)
                {
                    var dot = new Rect(ex + i * 26, r.y + 58, 20, 20);
                    bool filled = i < v.Falls;
                    if (!Art2D.DrawFit(dot, "ic_ev_fall", filled ? Color.white : new Color(1, 1, 1, .25f)))
                        Ui.Fill(dot, filled ? new Color(.85f, .2f, .15f) : new Color(1, 1, 1, .15f));
                }
                // The status text starts 88 px after the dots' start; it does not move with the
                // dot count.
                Ui.Shadow(new Rect(ex + 88, r.y + 56, w - 170, 24), v.Text, sTiny, Ivory);
                // Expeditions stop here, because the points/goal line below does not apply to
                // them.
                return;
            }
            // Shared "Hp / Max" label reused by all the remaining kinds.
            string bar = Routine.Num(v.Hp) + " / " + Routine.Num(v.Max);
            if (v.Kind == "boss")
            {
                // A Max of 0 gives an empty bar instead of a division by zero.
                Bar2(barR, v.Max > 0 ? (float)v.Hp / v.Max : 0, new Color(.82f, .18f, .12f), bar);
            }
            else if (v.Kind == "caravan")
            {
                // faixa do progresso até o depósito + barra de vida/dano da carroça
                Bar2(new Rect(barR.x, barR.y - 3, barR.width, 6), v.Prog, new Color(.9f, .75f, .35f), null);
                // A 10 px ivory tick marks the caravan's position on the route. With Prog 0.5 and
                // a 696 px bar it is centred 348 px in, at 343 to 353.
                Ui.Fill(new Rect(barR.x + barR.width * Mathf.Clamp01(v.Prog) - 5, barR.y - 5, 10, 10), Ivory);
                // The wagon's health bar is pushed 5 px down and made 17 px tall so it clears the
                // thin progress strip above it.
                Bar2(new Rect(barR.x, barR.y + 5, barR.width, 17), v.Max > 0 ? (float)v.Hp / v.Max : 0, new Color(.55f, .4f, .22f), "carroça " + bar);
            }
            else
            {
                // Any kind other than boss or caravan is drawn as a banner bar tinted with the
                // player's own faction colour.
                Bar2(barR, v.Max > 0 ? (float)v.Hp / v.Max : 0,
                    Ui.FactionColor(Net.I.Self.Faction), "Estandarte " + bar);
            }
            // Caravan wording depends on Side: side 1 counts seconds spent near the wagon, any
            // other side counts damage dealt. Invasion shows the wave, Prog truncated as the
            // invader count, and the player's points.
            string goal = v.Kind == "caravan" ? (v.Side == 1 ? "Escolta: " + v.Pts + " / " + v.Need + " s perto da carroça" : "Assalto: " + Routine.Num(v.Pts) + " de dano na carroça")
                : v.Kind == "invasion" ? "Onda " + v.Wave + " de " + v.Waves + "  •  " + (int)v.Prog + " invasores" + "  •  " + "seus pontos: " + v.Pts + " / " + v.Need
                : "Seus pontos: " + v.Pts + " / " + v.Need;
            // A caravan also counts as done when Side is 2, whatever the points. For other kinds
            // done means Pts has reached Need, which turns the goal text green.
            bool done = v.Kind == "caravan" ? (v.Pts >= v.Need || v.Side == 2) : v.Pts >= v.Need;
            // "Seus pontos" + ponteiro da última ação na mesma faixa, em tamanhos distintos:
            // tudo junto em tinyRight e centralizado o ponteiro sumia entre as bordas (e o "pts" do texto)
            var goalStyle = WevLineStyle(15, false);
            // The goal text takes its measured width plus 18 px, capped at 62% of w. With w 696
            // the cap is about 431 px.
            var goalText = L.T(goal); float goalW = Mathf.Min(w * .62f, goalStyle.CalcSize(new GUIContent(goalText)).x + 18);
            Ui.ShadowRaw(new Rect(x, r.y + 58, goalW, 24), goalText, goalStyle,
                done ? new Color(.6f, .95f, .55f) : Ivory);
            var line = L.T(v.Text ?? "");
            // Whatever the goal text leaves is the space for the right-aligned hint.
            float lineW = w - goalW;
            var hintStyle = WevLineStyle(13, true);
            // The hint font steps down from 13 to 11 while the text is still too wide, and stops
            // at 11 at most. Each size comes from the style cache, so the loop builds no new
            // styles once warm.
            for (int sz = 13; sz >= 11 && hintStyle.CalcSize(new GUIContent(line)).x > lineW; sz--)
                hintStyle = WevLineStyle(sz, true);
            // rótulo de ação longo que mesmo no 11 não cabe na faixa quebra
            // em duas linhas no lado direito, como a descrição do banner de vitória
            if (hintStyle.CalcSize(new GUIContent(line)).x > lineW)
            {
                // Still too wide at size 11: a wrapping style in a 34 px box starting 6 px higher
                // fits two lines in the same strip.
                hintStyle = WevLineStyle(11, true, wrap: true);
                Ui.ShadowRaw(new Rect(x + goalW, r.y + 52, lineW, 34), line, hintStyle,
                    new Color(Ivory.r, Ivory.g, Ivory.b, .75f));
            }
            else
                Ui.ShadowRaw(new Rect(x + goalW, r.y + 58, lineW, 24), line, hintStyle,
                    new Color(Ivory.r, Ivory.g, Ivory.b, .75f)); // sombra sólida num rótulo, como o Status
        }

        // texto da linha de baixo do banner de Eventos: tamanhos mistos e cor saem do cache,
        // que é refeito quando o estilo base muda
        GUIStyle WevLineStyle(int size, bool right, bool wrap = false)
        {
            // The whole cache is thrown away when sTiny is replaced by another object, so cached
            // styles never keep an old base.
            if (!ReferenceEquals(wevLineBase, sTiny)) { wevLineBase = sTiny; wevLine.Clear(); }
            // The two flags fill the two low bits, so every size/flag combination gets its own
            // key. Size 13 right-aligned is 53, size 11 right with wrap is 47, and size 15 left is
            // 60.
            int key = size * 4 + (right ? 1 : 0) + (wrap ? 2 : 0);
            // A style is built only on a miss. Right-aligned entries derive from sTinyR and the
            // rest from sTiny, and all of them clip.
            if (!wevLine.TryGetValue(key, out var s))
                wevLine[key] = s = new GUIStyle(right ? sTinyR : sTiny)
                { fontSize = size, wordWrap = wrap, clipping = TextClipping.Clip,
                  alignment = right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft };
            return s;
        }

        /// <summary>
        /// Draws a dark backdrop, then the fill with pct clamped to 0..1 so values outside that
        /// range never overdraw, then a faint frame and an optional centred label.
        /// </summary>
        static void Bar2(Rect r, float pct, Color c, string text)
        {
            Ui.Fill(r, new Color(0, 0, 0, .6f));
            Ui.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(pct), r.height), c);
            Ui.Frame(r, new Color(1, 1, 1, .25f));
            // fonte 14 na faixa estreita (17 px), sem recorte nem padding
            if (barText == null || !ReferenceEquals(barTextBase, Ui.Center))
            {
                // The static label style is rebuilt on first use and again whenever the centred
                // base style it was copied from is swapped.
                barTextBase = Ui.Center;
                barText = new GUIStyle(Ui.Center) { fontSize = 14, wordWrap = false, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
            }
            // A null or empty label draws bars with no text, like the caravan's progress strip.
            if (!string.IsNullOrEmpty(text)) Outline(r, text, barText);
        }

        // seta da direção do evento, na borda da tela, quando ele está fora de vista
        void DrawWevMarker(WorldEvView v)
        {
            var pl = Game.I.Player;
            // No marker while there is no live player object.
            if (!pl) return;
            // altura do GROUND MESH (GroundY), não do terreno cru: em zona com caminho o topo aponta o relevo liso
            var pw = new Vector3(v.X, ZoneRuntime.GroundY(v.X, v.Z, 600) + 6, v.Z);
            float dist = Vector3.Distance(pl.transform.position, pw);
            // estando perto não há seta
            if (dist < 25f || !Screen2(pw, out var sp, out _) || UnderTopRightHud(sp)) return;
            var mr = new Rect(sp.x - 12, sp.y - 12, 24, 24);
            if (!Art2D.DrawFit(mr, WevIcon(v)))
                Ui.Shadow(mr, "<b>◆</b>", Ui.Center, Amber);
            // The distance label is the name plus whole metres, truncated; 37.9 m shows as "37 m".
            Ui.Shadow(new Rect(sp.x - 150, sp.y + 12, 300, 20), v.Name + "  " + (int)dist + " m", sTinyC, Amber);
        }

        // marcador no mapa de área e no radar (progresso/objetivo dos eventos com dados sincados)
        void WevMapDot(Rect area, Vector2 center, float span)
        {
            // Expeditions have no map dot, which matches the missing world marker.
            if (!WevLive || WevNow.Kind == "exp") return;
            var v = WevNow;
            MapDot(area, new Vector2(v.X, v.Z), center, span, Amber, 22, v.Name + " — " + Ui.Mmss(v.Left));
            // World offsets from the map centre scale by span to the area size. With span 100 and
            // width 200, an event 25 units east lands 50 px right of centre.
            float mx = area.center.x + (v.X - center.x) / span * area.width;
            // World Z is subtracted because GUI y grows downward, so north ends up at the top of
            // the map.
            float my = area.center.y - (v.Z - center.y) / span * area.height;
            Art2D.DrawFit(new Rect(mx - 16, my - 16, 32, 32), WevIcon(v));
        }

        // grupo completo da Expedição: aviso + som, não aceita sozinho (vai junto com os outros)
        [HudEv("queue")]
        void OnExpQueueEv(Ev e)
        {
            // Only the "ready_exp" queue event reacts; every other payload is ignored here.
            if (e.S == "ready_exp") { Sfx.Play("level", .9f); Feed("Grupo da Expedição pronto: aperte " + Binds.ShortOf("arena") + " para aceitar", Ui.Gold); }
        }

        void DrawWevResult(WorldEvView v)
        {
            float age = Time.time - wevResultAt;
            // Alpha fades in over 0.3 s and out over the last 0.8 s of a 12 s window. Age 0.15
            // gives 0.5, age 11.6 gives 0.5, and past 12 s it clamps to 0.
            float a = Mathf.Clamp01(Mathf.Min(age / .3f, (12f - age) / .8f));
            // GUI.color is restored at the end, so the fade does not leak into later HUD drawing.
            var oldC = GUI.color; GUI.color = new Color(1, 1, 1, a);
            // os dois banners do topo empilham
            float topY = 176f;
            // Each top banner shown in the last 7 seconds pushes this one 50 px down, so they
            // stack instead of overlapping.
            if (Time.time - announceT0 < 7f) topY += 50f;
            if (Time.time - exitNoteT0 < 7f) topY += 50f;
            // With nothing stacked the y is max(210, 0) = 210. With one recent banner it is 226 +
            // 40 = 266, and with both it is 276 + 40 = 316.
            var r = new Rect(Ui.W / 2f - 380, Mathf.Max(210f, topY > 176f ? topY + 40 : 0), 760, 132);
            Art2D.Panel(r, "hud_panel", 20);
            // The banner's bottom edge is published each frame it is drawn.
            WevResultBottom = r.yMax;
            // Phase 1 is drawn as a victory; any other phase is drawn as the end/defeat banner.
            bool win = v.Phase == 1;
            // The banner art hangs 34 px above the panel; without it, a text headline goes inside
            // the panel instead.
            if (!Art2D.DrawFit(new Rect(r.center.x - 170, r.y - 34, 340, SmallSlot), win ? "banner_victory" : "banner_defeat"))
                Ui.Shadow(new Rect(r.x, r.y + 6, r.width, 34), win ? "VITÓRIA" : "FIM", new GUIStyle(sCapsC) { fontSize = 26 },
                    win ? Ui.Gold : new Color(1f, .45f, .4f));
            Ui.Shadow(new Rect(r.x, r.y + 38, r.width, 24), WevTitle(v.Kind) + " — " + v.Name, sCapsC, Amber);
            Ui.Label(new Rect(r.x + 24, r.y + SmallSlot, r.width - 48, SmallSlot), v.Text,
                new GUIStyle(Ui.Body) { alignment = TextAnchor.UpperCenter, wordWrap = true, fontSize = 15 });
            GUI.color = oldC;
        }

        // ---- Hora do Mundo: Ciclo (anel 3D orbitando o Sol — CycleAmbient), Eventos e Quadros de Expedição ----

        [HudUpdate]
        void StepMundo()
        {
            var zone = Game.I.Zone;
            // Runs once per zone change, and only after the zone has some interacts.
            if (zone && zone != boardZone && zone.Interacts.Count > 0)
            {
                // boardZone is recorded before the city check, so zones without a board are not
                // checked again every frame.
                boardZone = zone;
                // Only city zones look up a board spot; others get null and add nothing.
                var spot = zone.Def.Kind == "city" ? GameData.ExpBoard(zone.Def.Id) : null;
                if (spot != null)
                {
                    boardNpc = new NpcDef { Id = zone.Def.Id + "_expedicoes", Name = "Mural — Quadro de Expedições", Role = "expedicoes", Model = "quest_board",
                        X = spot.X, Y = spot.Y, Z = spot.Z, Yaw = spot.Yaw };
                    // The board stands on the sampled ground at its X/Z, with the spot's Y plus 3
                    // passed to the sampler.
                    var bp = new Vector3(spot.X, ZoneRuntime.GroundY(spot.X, spot.Z, spot.Y + 3f), spot.Z);
                    var board = Art.Spawn("quest_board", bp, Quaternion.Euler(0, spot.Yaw, 0), zone.transform, true);
                    // If the quest_board art cannot be spawned, a board is built from lit cube
                    // primitives under the zone so the interact still has something visible.
                    if (!board)
                    {
                        board = new GameObject("Quadro de Expedições"); board.transform.SetParent(zone.transform, false);
                        board.transform.position = bp; board.transform.rotation = Quaternion.Euler(0, spot.Yaw, 0);
                        var wood = Mats.Lit(new Color(.45f, .3f, .18f));
                        Mats.Prim(PrimitiveType.Cube, board.transform, new Vector3(-.8f, 1, 0), new Vector3(.12f, 2, .12f), wood);
                        Mats.Prim(PrimitiveType.Cube, board.transform, new Vector3(.8f, 1, 0), new Vector3(.12f, 2, .12f), wood);
                        Mats.Prim(PrimitiveType.Cube, board.transform, new Vector3(0, 1.5f, 0), new Vector3(1.8f, 1.1f, .08f), Mats.Lit(new Color(.62f, .48f, .3f)));
                        Mats.Prim(PrimitiveType.Cube, board.transform, new Vector3(-.35f, 1.55f, -.05f), new Vector3(.5f, .6f, .02f), Mats.Lit(new Color(.92f, .88f, .76f)));
                        Mats.Prim(PrimitiveType.Cube, board.transform, new Vector3(.35f, 1.45f, -.05f), new Vector3(.45f, .5f, .02f), Mats.Lit(new Color(.9f, .85f, .7f)));
                    }
                    // The interact uses the same boardNpc id and sits 2.1 up from the board's base
                    // with a 4.2 radius. Because it is added only on a zone change, the board
                    // registers once per visit.
                    zone.Interacts.Add(new Interact { Kind = "npc", Id = boardNpc.Id, Label = "Quadro de Expedições", Sub = "Mural",
                        Pos = bp + Vector3.up * 2.1f, Radius = 4.2f, Npc = boardNpc });
                }
            }
            // Opening the crafting panel at the expeditions station is turned into the expedition
            // board, starting from the top of the list.
            if (Panel == "craft" && Station == "expedicoes") { Panel = "exp"; expScroll = Vector2.zero; }
            // props do mundo: troca o corpo provisório pelo modelo de arte assim que ele existir
            if (Time.time >= propScanAt && Game.I.Entities)
            {
                // Prop scanning is throttled to twice a second.
                propScanAt = Time.time + .5f;
                foreach (var ent in Game.I.Entities.Views.Values)
                {
                    // Only type-1 entities with a prop role whose visual is still named "Corpo"
                    // qualify. Renaming a failed one below keeps it from being retried on every
                    // scan.
                    if (!ent || ent.Type != 1 || ent.Mob == null || ent.Mob.Role != "prop" || !ent.Visual || ent.Visual.name != "Corpo") continue;
                    var model = Art.Spawn(ent.Mob.Model, ent.transform.position, ent.transform.rotation, ent.transform, true);
                    if (!model) ent.Visual.name = "Corpo (sem " + ent.Mob.Model + ")";
                    else
                    {
                        // The placeholder is destroyed before the model is zeroed under the entity
                        // and becomes its Visual.
                        Destroy(ent.Visual);
                        model.transform.localPosition = Vector3.zero;
                        model.transform.localRotation = Quaternion.identity;
                        // Every transform in the model, inactive ones included, is moved to layer
                        // 11.
                        foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 11;
                        ent.Visual = model;
                        // Mob ids starting with "ev_banner" get 3.2 height; other props get 2.2.
                        ent.Height = ent.Mob.Id.StartsWith("ev_banner") ? 3.2f : 2.2f;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the board as if its NPC was used, resetting the list scroll.
        /// </summary>
        public void ShowExpBoard() { npc = boardNpc; Panel = "exp"; expScroll = Vector2.zero; }
        [HudPanel("exp", "Quadro de Expedições")]
        void DrawExpBoard(Rect b)
        {
            var self = Net.I.Self;
            // The role index picks from the three-entry icon, colour and "DTS" tables below, so it
            // has to be 0, 1 or 2.
            int role = WorldEv.RoleOf(GameData.WeaponOf(GameData.Item(self.Weapon.Id)));
            // With no party the player counts as a group of one.
            int size = Mathf.Max(1, self.Party.Count);
            var icons = new[] { Art2D.IcRoleDps, Art2D.IcRoleTank, Art2D.IcRoleHeal };
            var colors = new[] { new Color(1, .55f, .4f), new Color(.5f, .7f, 1), new Color(.55f, .95f, .55f) };
            var hero = new Rect(b.x, b.y, b.width, 74); Art2D.Panel(hero, Art2D.HudPanelSoft, 16);
            var ic = new Rect(hero.x + 14, hero.y + 12, 50, 50);
            // Fallback is a slot with the role's letter from "DTS" in the role colour.
            if (!Art2D.DrawFit(ic, icons[role]))
            { Art2D.Panel(ic, Art2D.HudSlot, 8); Ui.Shadow(ic, "<b>" + "DTS"[role] + "</b>", Ui.Center, colors[role]); }
            Ui.Label(new Rect(hero.x + 76, hero.y + 8, 560, 60),
                L.T("Seu papel: ") + "<b><color=#" + ColorUtility.ToHtmlStringRGB(colors[role]) + ">" + WorldEv.RoleName[role] +
                    "</color></b>" + L.T(" (pela arma; ela fica travada lá dentro)") +
                    "\n<size=14>" + L.T("Grupo: ") + size + L.T(" de ") + Rules.ExpMax + (size > Rules.ExpMax ? L.T(" — <color=#ff8070>grande demais</color>") : "") +
                    L.T("  •  só o líder abre; quem estiver perto entra junto") + "</size>", Ui.Body);
            // The right column switches between the daily-bonus notice and a grey note once
            // today's first run is done.
            Ui.Label(new Rect(hero.xMax - 460, hero.y + 8, 446, 60),
                (self.ExpDone ? "<color=#bbbbbb>" + L.T("A primeira do dia já foi.") + "</color>" : "<color=#f2c75c><b>" + L.T("A primeira do dia vale em dobro!") + "</b></color>") +
                    "\n<size=14>" + L.T("Sem perda de itens (só durabilidade). ") + Rules.ExpFalls + L.T(" quedas do grupo ou ") + (int)(Rules.ExpSec / 60) + L.T(" min = derrota.") + "</size>",
                new GUIStyle(Ui.Body) { alignment = TextAnchor.UpperRight });

            var view = new Rect(b.x, b.y + 84, b.width, b.height - 84);
            const float rowH = 96f;
            // Content height is one 96 px row plus an 8 px gap per expedition; 5 expeditions give
            // 520 px.
            float contH = GameData.Expeditions.Count * (rowH + 8);
            // The content is 20 px narrower than the view, which leaves room for the vertical
            // scrollbar; rows are a further 4 px narrower.
            expScroll = GUI.BeginScrollView(view, expScroll, new Rect(0, 0, view.width - 20, contH));
            float y = 0;
            foreach (var ex in GameData.Expeditions)
            {
                var row = new Rect(0, y, view.width - 24, rowH); Art2D.Panel(row, Art2D.HudPanelSoft, 16);
                var exic = new Rect(row.x + 12, row.y + 14, 68, 68);
                string thm = ex.Theme;
                // Missing theme art falls back to a glyph and colour. Pirate and elf themes have
                // their own; any other theme gets the third option.
                if (!Art2D.DrawFit(exic, "ic_exp_" + thm))
                { Art2D.Panel(exic, Art2D.HudSlot, 8); Ui.Shadow(exic, "<b>" + (thm == "pirate" ? "☠" : thm == "elf" ? "❦" : "✝") + "</b>", Ui.Center,
                    thm == "pirate" ? Ui.FactionColor(Fac.Pirates) : thm == "elf" ? Ui.FactionColor(Fac.Elves) : new Color(.75f, .8f, .95f)); }
                Ui.Label(new Rect(row.x + 94, row.y + 8, row.width - 360, 30),
                    "<b>" + ex.Name + "</b>  <size=15><color=#f2c75c>T" + ex.Tier + "</color>  •  1 a " + Rules.ExpMax + L.T(" jogadores") + "  •  " +
                        (thm == "pirate" ? L.T("piratas") : thm == "elf" ? L.T("elfos") : L.T("mortos-vivos")) + "</size>", Ui.Body);
                Ui.Label(new Rect(row.x + 94, row.y + 38, row.width - 360, 54),
                    "<size=14>" + ex.Desc + L.T("\nChefe: ") + ex.BossName +
                        L.T("  •  prêmio: baú Incomum T") + ex.MobTier + " (" + L.T("Raro ") + (int)(Rules.ExpRare * 100) + L.T("%), ") +
                        Routine.Num(Rules.ExpSilver * ex.Tier) + L.T(" prata, ") + Rules.ExpPass + L.T(" de Passe") + "</size>", new GUIStyle(Ui.Body) { wordWrap = true });
                // Starting or queueing needs a group no larger than the maximum, with the player
                // either not in a party or listed first in it.
                bool soloOk = size <= Rules.ExpMax && (self.Party.Count == 0 || self.Party[0] == self.Name);
                // A non-empty queue name on the arena state means the player is already queued
                // somewhere.
                bool inQueue = self.Arena != null && self.Arena.Queue != "";
                // Queue names for expeditions are the prefix plus the expedition id, so onThis is
                // true only on the row being waited for.
                string key = ArenaProto.ExpPrefix + ex.Id;
                bool onThis = inQueue && self.Arena.Queue == key;
                // Start sends exp_start for this expedition, closes the panel and plays a sound;
                // it is disabled while any queue is active.
                if (Ui.Button(new Rect(row.xMax - 240, row.y + 8, 220, 40), "<size=18>" + L.T("Entrar agora") + "</size>", false, soloOk && !inQueue))
                { Net.I.Send("exp_start", ex.Id); Panel = ""; Sfx.Play("magic", .7f); }
                // Only the queued row shows "leave queue". Join is also disabled once the group is
                // full, because a full group can only start directly.
                if (onThis)
                { if (Ui.Button(new Rect(row.xMax - 240, row.y + 52, 220, 36), "<size=16>" + L.T("Sair da fila") + "</size>", false, true))
                      Net.I.Send("queue_leave"); }
                else if (Ui.Button(new Rect(row.xMax - 240, row.y + 52, 220, 36), "<size=16>" + L.T("Entrar na fila") + "</size>", false, soloOk && size < Rules.ExpMax && !inQueue))
                { Net.I.Send("queue_join", key); Sfx.Play("pick", .6f); }
                // Row and mouse are both in scroll-content coordinates here, so hover matches the
                // visible row even after scrolling.
                if (row.Contains(Event.current.mousePosition)) Ui.Tooltip =
                    L.T("<b>Fila</b>: junta você (ou o seu grupo) com outros da sua facção até ") + Rules.ExpMax + L.T(", tentando 1 tanque, 1 suporte e 1 de dano. Depois de ") +
                    (int)Rules.ExpQueueWait + L.T(" s sai com quem tiver. Confirme a partida pronta com ") + Binds.ShortOf("arena") + ".";
                // Advances by the same row-plus-gap step used for contH.
                y += rowH + 8f;
            }
            // Closes the scroll view opened above.
            GUI.EndScrollView();
        }

        // janela central dos painéis: escurece o fundo e encolhe quando a tela é menor que 1320x800
        void DrawPanel()
        {
            Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0, 0, 0, .45f));
            // Scale shrinks the 1320x800 window to fit with a 24 px margin. At 1280x720,
            // (720-24)/800 = 0.87 wins over 1256/1320 = 0.95.
            float scale = Mathf.Min(1f, (Ui.H - 24) / 800f, (Ui.W - 24) / 1320f);
            // When scaled, the rect is centred and ScaleAround shrinks it about its centre. At
            // full size it sits at most 110 px from the top; a 1080 px tall screen gives min(110,
            // 180) = 110.
            var r = new Rect(Ui.W / 2f - 660, scale < 1f ? (Ui.H - 800) / 2f : Mathf.Min(110f, (Ui.H - 800) / 2f + 40), 1320, 800);
            // The matrix is restored in finally, so an exception inside a panel cannot leave the
            // rest of the GUI scaled.
            var oldM = ScaleAround(scale, r.center);
            try { DrawPanelBody(r); }
            finally { GUI.matrix = oldM; }
        }

        void DrawPanelBody(Rect r)
        {
            // Built-in panel titles; anything unlisted reads "Menu" unless the extension lookup
            // below supplies one.
            string title = Panel == "inv" ? "Inventário" : Panel == "mastery" ? "Maestria" : Panel == "craft" ? (npc != null ? npc.Name : "Fabricação")
                : Panel == "vendor" ? "Mercado" : Panel == "bank" ? "Banco" : Panel == "farmer" ? "Fazendeiro" : Panel == "war" ? "Mestre de Guerra"
                : Panel == "party" ? "Grupo" : Panel == "map" ? "Mundo e controles" : Panel == "plot" ? "Fazenda" : Panel == "lot" ? "Fazenda — construção"
                : Panel == "pass" ? "Passe de Batalha" : Panel == "premium" ? "Premium e Foco" : Panel == "skins" ? "Guarda-Roupa" : Panel == "build" ? "Mestre de Obras"
                : Panel == "guild" ? GuildTitle() : Panel == "gold" ? "Ouro — Loja e Câmbio" : Panel == "ui" ? "Interface" : Panel == "controls" ? "Controles"
                : Panel == "loot" ? "Saque" : "Menu";
            // An extension title, when non-null, overrides the built-in one.
            title = HudExt.Title(Panel) ?? title;
            Ui.Panel(r, title);
            // The close button clears Panel and returns at once, so no panel body is drawn on that
            // frame.
            if (Ui.Button(new Rect(r.xMax - 60, r.y + 6, 48, 40), "✕", false, true)) { Panel = ""; return; }
            var body = new Rect(r.x + 24, r.y + 70, r.width - 48, r.height - 94);
            // DragFrame runs before the panel contents and DragTick after them and the equip
            // overlay.
            DragFrame();
            switch (Panel)
            {
                case "inv": DrawInventory(body, "inv"); break;
                case "mastery": DrawMastery(body); break;
                case "craft": DrawCraft(body); break;
                case "vendor": DrawMarket(body); break;
                case "bank": DrawBank(body); break;
                case "farmer": DrawFarmer(body); break;
                case "war": DrawWar(body); break;
                case "party": DrawParty(body); break;
                case "map": DrawMap(body); break;
                case "plot": DrawPlot(body); break;
                case "lot": DrawLot(body); break;
                case "pass": DrawPass(body); break;
                case "premium": DrawPremium(body); break;
                case "skins": DrawSkins(body); break;
                case "build": DrawBuild(body); break;
                case "guild": DrawGuild(body); break;
                case "gold": DrawGold(body); break;
                case "ui": DrawUiPrefs(body); break;
                case "controls": DrawControls(body); break;
                case "loot": DrawLoot(body); break;
                // Unknown panel names go to the extension drawer first; if it declines, the main
                // menu is drawn.
                default: if (!HudExt.Draw(this, Panel, body)) DrawMenu(body); break;
            }
            // The equip overlay is drawn over every panel body, after the switch.
            DrawEquipOverlay(body);
            DragTick();
        }

        /// <summary>
        /// The grid's id comes from its truncated top-left corner; a rect at (24.6, 70) becomes
        /// "g24,70".
        /// </summary>
        int Grid(Rect r, List<ItemStack> items, int cols, int sel, float size = 76f)
            => SlotGrid("g" + (int)r.x + "," + (int)r.y, r, items, 0, cols, sel, DragKind.None, 0, size);
    }
}
