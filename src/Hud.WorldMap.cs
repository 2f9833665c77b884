using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // UI imediata construída no código.
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Projects a world XZ point onto the map rectangle, with span world units filling the full
        /// width and height and the center point landing at the rectangle's center. The Y axis is
        /// flipped, so larger Z draws higher. For example, with an area 400 wide starting at x 0,
        /// center (0,0), span 200 and world.x 50, fx = 200 + 50/200*400 = 300. The dark outline is
        /// drawn only when square is false. Any label is centered in a 220-pixel strip just below
        /// the dot, in the dot's own color.
        /// </summary>
        private void MapDot(Rect area, Vector2 world, Vector2 center, float span, Color c, float size,
            string label = null, bool square = false)
        {
            float fx = area.center.x + (world.x - center.x) / span * area.width;
            float fy = area.center.y - (world.y - center.y) / span * area.height;
            // Points that fall outside the rectangle are dropped entirely, label included, so
            // markers beyond the map edge never spill onto neighboring UI.
            if (fx < area.x || fx > area.xMax || fy < area.y || fy > area.yMax) return;
            Ui.Fill(new Rect(fx - size / 2, fy - size / 2, size, size), c);
            if (!square) Ui.Frame(new Rect(fx - size / 2, fy - size / 2, size, size), new Color(0, 0, 0, 0.6f), 1f);
            if (label != null) Ui.Shadow(new Rect(fx - 110, fy + size / 2, 220, 18),
                "<size=12>" + label + "</size>", Ui.Center, c);
        }

        /// <summary>
        /// Draws the current zone's map. Later markers paint over earlier ones, so the order is:
        /// background, captured terrain, frame, resource nodes, sites, camps, chests, flags, titan,
        /// events, rifts, portals and NPCs, other players, and finally the local player with a
        /// heading trail. It returns without drawing anything when no zone is loaded.
        /// </summary>
        private void DrawZoneMap(Rect area)
        {
            var zr = Game.I.Zone;
            if (!zr) return;
            var zd = zr.Def;
            var pcAux = Game.I.Player;
            var self = Net.I.Self;
            // City maps show a fixed 72-unit window around the spawn point. Every other zone uses
            // its own Size as the span, centered on the world origin.
            bool city = zd.Kind == "city";
            float span = city ? 72f : zd.Size;
            var center = city ? new Vector2(zd.SpawnX, zd.SpawnZ) : Vector2.zero;
            Ui.Fill(area, new Color(0.06f, 0.09f, 0.08f, 0.95f));
            MapCapture.DrawSquare(area, center, span, 1f);
            Ui.Frame(area, Ui.Line, 1f);
            // Resource nodes use square markers with no outline. Wood and ore get their own colors
            // and names, and any other Res value falls into the third color and label.
            foreach (var nc in zd.Nodes) MapDot(area, new Vector2(nc.X, nc.Z), center, span,
                nc.Res == "wood" ? new Color(0.35f, 0.7f, 0.3f)
                    : nc.Res == "ore" ? new Color(0.7f, 0.7f, 0.8f) : new Color(0.9f, 0.85f, 0.4f), 12f,
                (nc.Res == "wood" ? "Madeira" : nc.Res == "ore" ? "Minério" : "Fibra") + " T" + nc.Tier,
                true);
            foreach (var s in zd.Sites)
                MapDot(area, new Vector2(s.X, s.Z), center, span,
                    s.Theme == "goblin" ? new Color(0.55f, 0.85f, 0.3f) : new Color(1f, 0.45f, 0.2f), 18f,
                    s.Name + " T" + s.Tier);
            foreach (var c in zd.Camps)
            {
                var mDef = GameData.Mobs[c.Mob];
                // Elite and boss camps (Rank above 0) are hidden in zones of kind "open". Camps
                // tied to a Site are skipped as well, so only camps not attached to a site get
                // their own dot.
                if (mDef.Rank > 0 && zd.Kind == "open") continue;
                if (c.Site != "") continue;
                // Ranked camps draw at 16 pixels and ordinary ones at 10. Color is checked in
                // order: rank 2, then rank 1, then passive mobs, then everything else.
                MapDot(area, new Vector2(c.X, c.Z), center, span,
                    mDef.Rank == 2 ? new Color(1f, 0.3f, 0.2f) : mDef.Rank == 1 ? Ui.Purple
                        : mDef.Passive ? new Color(0.8f, 0.9f, 0.8f) : new Color(0.95f, 0.6f, 0.4f),
                    mDef.Rank > 0 ? 16 : 10, (mDef.Rank == 2 ? "CHEFE " : mDef.Rank == 1 ? "ELITE " : "") + mDef.Name);
            }
            // Chests are marked in every zone kind except "open".
            if (zd.Kind != "open") foreach (var c in zd.Chests)
                MapDot(area, new Vector2(c.X, c.Z), center, span, Ui.Gold, 9f, "Baú T" + c.Tier);
            foreach (var f in zd.Flags)
                MapDot(area, new Vector2(f.X, f.Z), center, span, Color.white, 16f, FlagLabel(zd, f));
            // In war zones the titan marker is fixed at the world origin. The name comes from
            // Net.I.War?.Titan, so it is passed null when no war state exists.
            if (zd.Kind == "war") MapDot(area, Vector2.zero, center, span,
                new Color(1f, 0.3f, 0.2f), 20f, "TITÃ — " + TitanName(Net.I.War?.Titan));
            WevMapDot(area, center, span);
            RiftMapDot(area, center, span);
            foreach (var ip in zr.Interacts)
                if (ip.Kind == "portal") MapDot(area, new Vector2(ip.Pos.x, ip.Pos.z), center, span,
                    new Color(0.5f, 0.85f, 1f), 14f, ip.Label);
                else if (ip.Kind == "npc") MapDot(area, new Vector2(ip.Pos.x, ip.Pos.z), center, span,
                    Ui.Gold, 9f, ip.Label);
            // Only entity views whose Type is 0, that still exist as Unity objects, and that
            // HiddenOnMap does not exclude are drawn, colored by faction.
            foreach (var view in Game.I.Entities.Views.Values)
                if (view && view.Type == 0 && !HiddenOnMap(view))
                    MapDot(area, new Vector2(view.transform.position.x, view.transform.position.z),
                        center, span, Ui.FactionColor(view.Faction), 10f, view.Name);
            // The local player's dot is drawn after every other marker so it stays on top.
            if (pcAux)
            {
                Vector2 me = new Vector2(pcAux.transform.position.x, pcAux.transform.position.z);
                MapDot(area, me, center, span, Color.white, 14f, self.Name);
                // Heading from yaw in degrees, using sin for X and cos for Z. Yaw 0 points toward
                // +Z, which is up on the map and matches the "N ↑" label.
                Vector2 fwd = new Vector2(Mathf.Sin(pcAux.Yaw * Mathf.Deg2Rad), Mathf.Cos(pcAux.Yaw * Mathf.Deg2Rad));
                // Four small square ticks trail ahead of the player, spaced span*0.012 world units
                // apart. For a city span of 72 that is about 0.86 units per tick, so the trail
                // keeps the same on-screen length at any zoom.
                for (int i = 1; i <= 4; i++)
                    MapDot(area, me + fwd * span * 0.012f * i, center, span, Color.white, 5f, null, true);
            }
            Ui.Label(new Rect(area.x + 8, area.y + 4, 300, 20), "<size=13>N ↑   " + zd.Name + "</size>", Ui.Small);
            WaypointOnBigMap(area, center, span, pcAux);
        }

        /// <summary>
        /// Full map screen: a square zone map as tall as the panel on the left, and a text column
        /// to its right with controls, progression tips and a zone list.
        /// </summary>
        private void DrawMap(Rect b)
        {
            // Mapa maior e mais à esquerda.
            string K(string id) { return Binds.ShortOf(id); }
            DrawZoneMap(new Rect(b.x, b.y, b.height, b.height));
            // The text column starts 24 pixels to the right of the square map and takes the rest
            // of the panel width.
            float left = b.x + b.height + 24f, w = b.xMax - left;
            var self = Net.I.Self;
            Ui.Label(new Rect(left, b.y, w, 30), "<b>Controles</b>", Ui.H2);
            string controls =
                "<size=16>" +
                K("up") + K("left") + K("down") + K("right") + " mover • " +
                K("sprint") + " correr • " + K("jump") + " pular\n" +
                Binds.Name(Binds.Get("attack")) + " atacar • " + Binds.Name(Binds.Get("alt")) + " mirar / bloquear\n" +
                K("skill1") + ", " + K("skill2") + ", " + K("skill3") + " habilidades • " + K("skill4") + " ultimate • " + K("dash") + " esquiva • " +
                K("armor1") + ", " + K("armor2") + ", " + K("armor3") + " peças da armadura\n" +
                K("reload") + " recarregar • " + K("potion") + " poção • " + K("food") + " comida • " + K("mount") + " montaria • " + K("recall") + " Retorno à Cidade\n" +
                K("interact") + " interagir / coletar (um toque: coleta até acabar) • " + K("chest") + " abrir baú\n" +
                K("inv") + " inventário • " + K("mastery") + " maestria • " + K("party") + " grupo • " + K("map") + " mapa • + / − zoom do minimapa\n" +
                K("pass") + " Passe de Batalha • " + K("premium") + " Premium e Foco • " + K("skins") + " Guarda-Roupa\n" +
                "Enter chat (/l /p /gu /g /f) • " + K("guild") + " guilda • Esc menu (Controles: trocar atalhos)</size>";
            Ui.Label(new Rect(left, b.y + 36, w, 280), controls, Ui.Body);
            Ui.Label(new Rect(left, b.y + 230, w, 30), "<b>Como progredir</b>", Ui.H2);
            // Altura calculada pelo texto real.
            var progTxt = "<size=16>1. Portal da capital para a zona inicial.\n" +
                "2. Mate monstros: a arma equipada ganha maestria.\n" +
                "3. Colete madeira, minério, fibra e pele; refine nas estações.\n" +
                "4. Maestria 10 = T2, 25 = T3, 45 = T4.\n" +
                "5. Equipamento bom vem de fabricar e dos baús de masmorra.\n" +
                "6. Masmorras: entradas surgem ao acaso no mapa; monstros soltam Mapas de Masmorra.\n" +
                "7. Zonas T3/T4 são disputadas: PvP entre facções.</size>";
            // The height is measured on the L.T-translated text at the column width, so the zone
            // list below starts right after the wrapped progression lines whatever the language.
            float progH = Ui.Body.CalcHeight(new GUIContent(L.T(progTxt)), w);
            Ui.Label(new Rect(left, b.y + 264, w, progH), progTxt, Ui.Body);
            float zy = b.y + 264 + progH + 14;
            Ui.Label(new Rect(left, zy, w, 30), "<b>Zonas</b>  <size=14><color=#9aa6b5>masmorras: entrada no mapa ou Mapa de Masmorra</color></size>", Ui.H2);
            zy += 34;
            var zones = new List<string>();
            // Safe zones owned by another faction are left out, while faction 0 zones are listed
            // for everyone. Zones with a non-empty Tpl are also skipped. PvP zones are listed in
            // red, the rest in yellow, and dungeon templates are appended afterward in purple.
            foreach (var zd in GameData.Zones.Values)
                if (zd.Safe && zd.Faction != 0 && zd.Faction != self.Faction) continue;
                else if (zd.Tpl != "") continue;
                else zones.Add("<size=14><color=#" + (zd.Pvp ? "ff7060" : "ffd060") + ">" + zd.Name + "</color>" +
                    (zd.Tier > 0 ? "  T" + zd.Tier : "") + (zd.Pvp ? "  PvP" : "") + "</size>");
            foreach (var tpl in GameData.DungeonTpls)
                zones.Add("<size=14><color=#c08cff>" + tpl.Name + "</color>  masmorra T2–T4</size>");
            int lineH = 21;
            // perCol2 starts as the number of 21-pixel rows that fit below zy, at least 1. If the
            // list is longer, it switches to two columns and raises perCol2 so both columns
            // together hold every entry, even if that runs past the bottom edge. For example, 30
            // zones with 12 rows of room gives cols 2 and perCol2 15. There are never more than
            // two columns.
            int perCol2 = Mathf.Max(1, Mathf.FloorToInt((b.yMax - zy) / lineH));
            int cols = zones.Count > perCol2 ? 2 : 1;
            perCol2 = Mathf.Max(perCol2, Mathf.CeilToInt((float)zones.Count / cols));
            // zi / perCol2 selects the column and zi % perCol2 the row within it.
            for (int zi = 0; zi < zones.Count; zi++)
                Ui.Label(new Rect(left + (zi / perCol2) * (w / cols), zy + (zi % perCol2) * lineH,
                    w / cols - 8, 22), zones[zi], ClipLine());
        }

        /// <summary>
        /// Pause menu laid out in a 440-pixel column centered in the panel. A single y cursor moves
        /// down as each control is drawn.
        /// </summary>
        private void DrawMenu(Rect b)
        {
            float x = b.x + b.width / 2 - 220, y = b.y + 14;
            // Rótulo com porcentagem e controle deslizante de volume.
            float Vol(string label, float v)
            {
                Ui.Label(new Rect(x, y, 440, 26), label + ": " + Mathf.RoundToInt(v * 100) + "%", Ui.Body);
                float nv = Ui.Slider(new Rect(x, y + 27, 440, 30), v, 0f, 1f);
                y += 66;
                return nv;
            }
            // MenuComercio and MenuRotina may switch Panel. The rest of the menu is drawn only
            // while Panel is still "menu" or empty, otherwise it would render over the panel that
            // was just opened.
            MenuComercio(b);
            if (Panel != "menu" && Panel != "") return;
            MenuRotina(b);
            if (Panel != "menu" && Panel != "") return;
            if (Ui.Button(new Rect(x, y, 440, 60), "Continuar", false, true)) Panel = "";
            y += 70;
            // Buttons that open another panel return immediately, so nothing more is drawn on the
            // frame the panel changes.
            if (Ui.Button(new Rect(x, y, 215, 52), "Passe de Batalha (" + Binds.ShortOf("pass") + ")", false, true)) { Panel = "pass"; return; }
            if (Ui.Button(new Rect(x + 225, y, 215, 52), "Premium e Foco (" + Binds.ShortOf("premium") + ")", false, true)) { Panel = "premium"; return; }
            y += 60;
            if (Ui.Button(new Rect(x, y, 215, 52), "Guarda-Roupa (" + Binds.ShortOf("skins") + ")", false, true)) { Panel = "skins"; wardSel = null; return; }
            if (Ui.Button(new Rect(x + 225, y, 215, 52), "Guilda (" + Binds.ShortOf("guild") + ")", false, true)) { OpenGuild(true); return; }
            y += 66;
            // Mouse sensitivity is stored in PlayerPrefs (default 2.2, slider range 0.5 to 6). It
            // is written only when the slider moves by more than 0.01, so an untouched slider does
            // not rewrite the pref every frame. The value is shown with a comma as the decimal
            // separator.
            float sens = PlayerPrefs.GetFloat("tides.sens", 2.2f);
            Ui.Label(new Rect(x, y, 440, 28), "Sensibilidade do mouse: " + sens.ToString("0.0").Replace('.', ','), Ui.Body);
            float nsens = Ui.Slider(new Rect(x, y + 30, 440, 30), sens, 0.5f, 6f);
            if (Mathf.Abs(nsens - sens) > 0.01f) PlayerPrefs.SetFloat("tides.sens", nsens);
            y += 80;
            // Each volume is written back only when it changes by more than 0.004, which is under
            // half of one displayed percent step.
            float master = Sfx.Master, nmaster = Vol("Volume geral", master);
            if (Mathf.Abs(nmaster - master) > 0.004f) Sfx.Master = nmaster;
            float music = Sfx.MusicVolume, nmusic = Vol("Música", music);
            if (Mathf.Abs(nmusic - music) > 0.004f) Sfx.MusicVolume = nmusic;
            float fx = Sfx.EffectsVolume, nfx = Vol("Efeitos", fx);
            if (Mathf.Abs(nfx - fx) > 0.004f)
            {
                Sfx.EffectsVolume = nfx;
                // The sample plays only on the MouseUp event, not on every drag event.
                if (Event.current.type == EventType.MouseUp) Sfx.Play("hit", 0.6f); // Amostra ao soltar
            }
            y += 10;
            if (Ui.Button(new Rect(x, y, 143, 60), Screen.fullScreen ? "Modo janela" : "Tela cheia", false, true))
                Screen.fullScreen = !Screen.fullScreen;
            if (Ui.Button(new Rect(x + 148, y, 144, 60), "Interface", false, true)) { Panel = "ui"; return; }
            if (Ui.Button(new Rect(x + 297, y, 143, 60), "Controles", false, true)) { Panel = "controls"; return; }
            y += 80;
            if (Ui.Button(new Rect(x, y, 440, 60), "Trocar de personagem", false, true))
            {
                // Going back to character selection sends "lobby" to the server and closes the
                // menu.
                Net.I.Send("lobby", null, 0, 0, null);
                Panel = "";
            }
            y += 80;
            if (Ui.Button(new Rect(x, y, 440, 60), "Sair do jogo", false, true)) Application.Quit();
        }

        /// <summary>
        /// Tooltip for a passive. A locked passive shows the mastery level it needs, and the chosen
        /// one shows the hint for removing it. An unlocked passive that is not chosen gets no extra
        /// line.
        /// </summary>
        static string PassiveTip(PassiveDef p, int mastery, bool chosen)
        {
            return "<b>" + p.Name + "</b>  <size=13><color=#9fc8ff>PASSIVA " + p.Letter + "</color></size>\n" +
                p.Desc + "\n<size=14><color=#aab4c4>" + GameData.PassiveModelName(p) + "</color></size>" +
                (mastery < p.Unlock ? "\n<color=#ff9080>Libera na maestria " + p.Unlock + "</color>"
                    : chosen ? "\n<size=13><color=#aaaaaa>Em uso — clique para tirar</color></size>" : "");
        }

        /// <summary>
        /// Draws one passive slot. dim scales the tint of unlocked icons, and locked icons get a
        /// fixed grey tint. When Art2D.Draw returns false, the passive's letter is drawn on a plain
        /// plate instead. Locked slots add a dark overlay, a lock and "M" plus the unlock level. A
        /// chosen slot gets a 3-pixel gold border drawn just outside the slot.
        /// </summary>
        void PassiveBox(Rect q, PassiveDef p, bool chosen, bool unlocked, float dim = 1f)
        {
            Art2D.Panel(q, "hud_slot", 8, new Color(0.82f, 0.9f, 1f));
            var ic = new Rect(q.x + 4, q.y + 4, q.width - 8, q.height - 8);
            var tint = unlocked ? new Color(dim, dim, dim, 1) : new Color(0.45f, 0.48f, 0.52f, 0.8f);
            if (!Art2D.Draw(ic, p.Icon, tint))
            {
                // Sem a arte, uma placa sóbria com a letra da passiva.
                Ui.Fill(ic, new Color(0.1f, 0.14f, 0.2f, 0.9f));
                Ui.Label(ic, "<size=" + Mathf.RoundToInt(ic.height * 0.5f) + "><b><color=#" +
                    (unlocked ? "bfe0ff" : "7a8694") + ">" + p.Letter + "</color></b></size>", Ui.Center);
            }
            if (!unlocked)
            {
                Ui.Fill(ic, new Color(0.02f, 0.03f, 0.05f, 0.55f));
                LockIcon(new Rect(ic.center.x - 6, ic.y + 3, 12, 14), new Color(0.85f, 0.85f, 0.9f));
                Ui.Shadow(new Rect(ic.x, ic.yMax - 16, ic.width - 2, 16), "M" + p.Unlock,
                    Ui.Tiny, new Color(1f, 0.6f, 0.5f));
            }
            if (chosen) Ui.Frame(new Rect(q.x - 1, q.y - 1, q.width + 2, q.height + 2), Ui.Gold, 3f);
        }

        /// <summary>
        /// Passive picker row for one weapon family. It draws a clickable icon per passive, then
        /// details for the hovered passive, or the chosen one when nothing is hovered. locked
        /// blocks choosing passives for a weapon that is not yet unlocked.
        /// </summary>
        private void DrawPassiveRow(Rect rr, WeaponFamily w, SelfState self, MasteryEntry me, string pick,
            bool locked, float textX)
        {
            // The wrapping, clipping style is created on the first call and reused afterward.
            if (pickWrap == null) pickWrap = new GUIStyle(Ui.Small) { wordWrap = true, clipping = TextClipping.Clip };
            Ui.Fill(rr, Ui.Panel2);
            Ui.Frame(rr, new Color(0.62f, 0.78f, 1f, 0.35f), 1f);
            Ui.Label(new Rect(rr.x + 8, rr.y + 2, 120, 22), "<color=#9fc8ff><b>Passiva</b></color>", lineBody);
            var chosenP = GameData.PassiveOf(w, pick, me.Lv);
            PassiveDef hover = null;
            // Icon size is the row height minus 30, clamped to 36–48; a 70-pixel row gives 40. piy
            // centers the icons vertically in the space below the 24-pixel header.
            float sz = Mathf.Clamp(rr.height - 30, 36, 48), px = rr.x + 10;
            float piy = rr.y + 24 + Mathf.Max(0, (rr.height - 28 - sz) / 2);
            for (int i = 0; i < w.Passives.Length; i++)
            {
                // Null entries are skipped, but their slot position is still reserved, so the
                // remaining icons keep their places.
                var p = w.Passives[i]; if (p == null) continue;
                var q = new Rect(px + i * (sz + 8), piy, sz, sz);
                bool unl = me.Lv >= p.Unlock;
                PassiveBox(q, p, p == chosenP, unl);
                if (q.Contains(Ui.Mouse)) { hover = p; Ui.Tooltip = PassiveTip(p, me.Lv, p == chosenP); }
                if (GUI.Button(q, GUIContent.none, GUIStyle.none))
                {
                    // A click on a locked weapon or on a passive still below its mastery only
                    // shows a message. Clicking the chosen passive sends '-' to clear it, and
                    // clicking any other unlocked passive sends its first letter.
                    if (locked) Message("Libere " + w.Name + " na árvore de armas antes de escolher a passiva.");
                    else if (!unl) Message(p.Name + " libera na maestria " + p.Unlock + " de " + w.Name + ".");
                    else SendPassive(w, p == chosenP ? '-' : p.Letter[0]);
                }
            }
            var shown = hover ?? chosenP;
            // Description text starts at textX, or after room for three icon slots if that is
            // further right.
            float descX = Mathf.Max(textX, px + 3 * (sz + 8) + 10);
            float descW = rr.xMax - descX - 8;
            if (shown == null)
            {
                Ui.Label(new Rect(descX, rr.y + 8, descW, rr.height - 12),
                    "<size=14><color=#aab4c4>Nenhuma passiva escolhida. A primeira libera na maestria " +
                    GameData.PassiveUnlock[0] + " da arma; escolha 1 de 3.</color></size>", pickWrap);
                return;
            }
            bool unlocked = me.Lv >= shown.Unlock;
            Ui.Label(new Rect(descX, rr.y + 2, descW, 22),
                "<b>" + shown.Name + "</b>" + (shown != chosenP ? "  <size=12><color=#aaaaaa>(" + shown.Letter + ")</color></size>" : "") +
                "  <size=12><color=#" + (unlocked ? "70e080" : "ff8a78") + ">M" + shown.Unlock + "</color></size>", lineBody);
            // Altura do que sobra, com tamanho menor se a descrição não couber.
            float room = rr.height - 46;
            var dtxt = L.T(shown.Desc);
            var desc = "<size=14>" + dtxt + "</size>";
            // If the text at size 14 does not fit the remaining height, it is retried at size 12.
            // The label is drawn 20 pixels taller than the clip area, so any remaining overflow is
            // cut off at the clip edge.
            if (pickWrap.CalcHeight(new GUIContent(desc), descW) > room) desc = "<size=12>" + dtxt + "</size>";
            GUI.BeginClip(new Rect(descX, rr.y + 24, descW, room));
            GUI.Label(new Rect(0, 0, descW, room + 20), desc, pickWrap);
            GUI.EndClip();
            Ui.Label(new Rect(descX, rr.yMax - 20, descW, 18),
                "<size=13><color=#9fc8ff>" + GameData.PassiveModelName(shown) + "</color></size>", lineSmall);
        }

        /// <summary>
        /// Writes the letter at position 4 of the current pick string for this family and sends the
        /// result to the server. It also records the requested pick in pickWantFam and pickWant,
        /// storing an empty string when the result is "aaaa-".
        /// </summary>
        void SendPassive(WeaponFamily w, char letter)
        {
            var nxt = GameData.WithPick(WeaponSystem.PickOf(Net.I.Self, w.Id), 4, letter);
            Net.I.Send("pick", w.Id, 0, 0, nxt);
            pickWantFam = w.Id; pickWant = nxt == "aaaa-" ? "" : nxt;
            Sfx.Play("pick", 0.4f);
        }

        /// <summary>
        /// A passive proc: it starts the icon flash. A positive e.B is a cooldown in milliseconds
        /// that drives the cooldown overlay. e.C == 1 also triggers a passive reload on the local
        /// player's weapons.
        /// </summary>
        [HudEv("pas")]
        void OnPassiveEv(Ev e)
        {
            pasFlashT = Time.time;
            if (e.B > 0) { pasIcdTotal = e.B / 1000f; pasIcdUntil = Time.time + pasIcdTotal; }
            if (e.C == 1 && Game.I.Player) Game.I.Player.Weapons.PassiveReload();
        }

        /// <summary>
        /// Active passive icon just above the action bars, drawn at order 58. The icon is skipped
        /// for dead players and when there is no weapon family.
        /// </summary>
        [HudDraw(Order = 58)]
        void DrawPassiveIcon()
        {
            var pc = Game.I.Player;
            var weaponSys = pc ? pc.Weapons : null;
            var self = Net.I ? Net.I.Self : null;
            if (weaponSys == null || weaponSys.Fam == null || self == null || self.Dead) return;
            // ident is an empty string when no passive applies, so gaining or losing a passive
            // also counts as a change below.
            var ap = GameData.PassiveOf(weaponSys.Fam, WeaponSystem.PickOf(self, weaponSys.Fam.Id), self.MasteryOf(weaponSys.Fam.Id));
            var ident = ap != null ? ap.Id : "";
            // Troca fora de praça segura: o ícone fica apagado até a passiva nova valer.
            if (weaponSys.Fam.Id != pasSeenFam) { pasSeenFam = weaponSys.Fam.Id; pasSeenId = ident; pasHoldUntil = 0; pasIcdUntil = 0; }
            else if (ident != pasSeenId) { pasSeenId = ident; pasHoldUntil = ap == null || GameData.PickFree(Game.I.Zone ? Game.I.Zone.Def : null) ? 0 : Time.time + Rules.PassiveSwapSec; }
            if (ap == null) return;
            // The GUI matrix is scaled to follow the bar size setting, and the finally block
            // restores it even if drawing throws.
            var m = ScaleAround(UiPrefs.Bar, new Vector2(barX + 394f, Ui.H)); // Acompanha o tamanho das barras
            try
            {
            float s = 44f; var q = new Rect(barX + 2, barY - s - 8, s, s); // Colada nas barras
            bool holding = Time.time < pasHoldUntil;
            PassiveBox(q, ap, false, true, holding ? 0.45f : 1f);
            var ic = new Rect(q.x + 4, q.y + 4, q.width - 8, q.height - 8);
            if (Time.time < pasIcdUntil && pasIcdTotal > 0f)
            {
                // The dark cooldown overlay is anchored at the bottom and shrinks to nothing as
                // the cooldown ends. With a 10-second cooldown and 4 seconds left, k is 0.4 and
                // the lower 40% of the icon is covered.
                float k = Mathf.Clamp01((pasIcdUntil - Time.time) / pasIcdTotal); // Da área toda ao zero
                Ui.Fill(new Rect(ic.x, ic.yMax - ic.height * k, ic.width, ic.height * k), new Color(0.02f, 0.03f, 0.05f, 0.65f));
            }
            // The proc flash fades linearly to transparent over 0.6 seconds.
            if (Time.time - pasFlashT < 0.6f) Ui.Fill(ic, new Color(1f, 0.95f, 0.7f, 0.7f * Mathf.Clamp01(1f - (Time.time - pasFlashT) / 0.6f)));
            if (q.Contains(Ui.Mouse))
                Ui.Tooltip = "<b>" + ap.Name + "</b>  <size=13><color=#9fc8ff>PASSIVA</color></size>\n" + ap.Desc +
                    "\n<size=14><color=#aab4c4>" + GameData.PassiveModelName(ap) + "</color></size>" +
                    (holding ? "\n<color=#ffd060>Trocada fora da cidade: começa a valer em " + Mathf.CeilToInt(pasHoldUntil - Time.time) + " s</color>"
                        : Time.time < pasIcdUntil ? "\n<color=#ffd060>Pronta de novo em " + Mathf.CeilToInt(pasIcdUntil - Time.time) + " s</color>" : "");
            }
            finally { GUI.matrix = m; }
        }
        public float DebugPassiveFlash { get { return pasFlashT; } }

        // Pesca
        public int FishPhase { get { return fishPhase; } }
        /// <summary>
        /// The reel minigame is exposed only in phase 4. Within this file the fishing phases are 0
        /// (idle), 2 (line cast), 3 (bite) and 4 (reeling).
        /// </summary>
        public FishReel FishReelNow { get { return fishPhase == 4 ? reel : null; } }
        public bool FishAim { get { return aimOk; } }
        /// <summary>
        /// The last catch's id stays readable for 30 seconds after it was caught, and is empty
        /// otherwise.
        /// </summary>
        public string FishLast { get { return fishGot != null && Time.time - fishGotT0 < 30 ? fishGot.Id : ""; } }

        public bool TrackNear { get { return nearTrack; } }
        [HudEv("fish_cast")]
        void OnFishCast(Ev e)
		{
            var zr = Game.I.Zone; if (!zr) return;
            // The bobber height is the fishing water surface at the cast point when FishWater
            // finds one. Otherwise it is the zone's water height for the water at that point.
            float lf = zr.FishWater(e.X, e.Z, out _, out var waterY) ? waterY : zr.WaterY(GameData.WaterAt(zr.Def, e.X, e.Z));
            fishPhase = 2; fishPoint = new Vector3(e.X, lf, e.Z);
            // The server's flight time is in milliseconds, with a minimum of 0.2 seconds. The
            // first local nibble is scheduled 1 to 2.6 seconds after the line lands, and nibbleT0
            // is pushed into the past so no nibble is active yet.
            fishFlight = Mathf.Max(0.2f, e.B / 1000f); fishT0 = Time.time; fishSchool = e.C; fishZone = Game.I.LoadedZone ?? "";
            nextNibble = Time.time + fishFlight + Random.Range(1f, 2.6f); nibbleT0 = -9;
            // The rod cast animation restarts only if the previous one began more than 1.5 seconds
            // ago. It is backdated by 0.25 seconds.
            if (Time.time - rodCastT0 > 1.5f) rodCastT0 = Time.time - 0.25f; // O arremesso da vara
            Sfx.Play("fish_cast", 0.7f);
        }

        [HudEv("fish_bite")]
        void OnFishBite(Ev e)
        {
            // A bite is accepted only while the line is out (phase 2), so late or repeated bite
            // events are ignored. The bite window is at least 0.3 seconds.
            if (fishPhase != 2) return;
            fishPhase = 3; fishBiteT0 = Time.time; fishBiteWin = Mathf.Max(0.3f, e.B / 1000f);
            Sfx.Play("fish_bite", 0.9f); Fx.Ring(fishPoint, new Color(0.9f, 0.97f, 1f), 1.1f, 0.5f);
        }

        [HudEv("fish_reel")]
		void OnFishReel(Ev e)
		{
			// The required reel time is at least 0.5 seconds. Each reel gets a fresh random seed.
			fishPhase = 4; reelNeed = Mathf.Max(0.5f, e.B / 1000f);
			reel = new FishReel(e.A, reelNeed, Random.Range(1, int.MaxValue));
			reelHeld = false; Sfx.Play("fish_reel", 0.9f);
		}
		[HudEv("fish_got")]
		void OnFishGot(Ev e)
		{
			// A catch stores at least one fish, e.B == 1 marks it rare, and e.C is its tier. The
			// reset that follows uses lift, so the rod plays its lift animation instead of hiding.
			fishGot = new ItemStack(e.S, Mathf.Max(1, e.A), 0); fishGotRare = e.B == 1; fishGotTier = e.C;
			fishGotT0 = Time.time; Fx.Ring(fishPoint, fishGotRare ? Ui.Gold : new Color(0.9f, 0.97f, 1f), 1.4f, 0.6f);
			Sfx.Play(fishGotRare ? "level" : "chest", 0.8f); FishReset(true);
		}
		[HudEv("fish_end")]
        void OnFishEnd(Ev e)
        {
            // Only the listed failure outcomes play the hit sound. Any other end reason resets
            // silently.
            if (e.S == "broke" || e.S == "escaped" || e.S == "early") Sfx.Play("hit", 0.5f);
            FishReset();
        }
        private static int CountInv(SelfState s, string id)
        {
            // Adds up the counts of every inventory stack with this id, so split stacks are
            // counted together.
            int n = 0; foreach (var st in s.Inv) if (st.Id == id) n += st.N; return n;
        }

        // A isca usada conforme a preferência, se houver na bolsa; na automática, comum antes da especial.
        private static string BaitId(SelfState self)
        {
            // Pref 0 and any value other than 1–3 fall through to the automatic choice. Every
            // branch returns an empty id when the preferred bait is not in the bag.
            int pref = PlayerPrefs.GetInt(BaitPref, 0);
            bool common = CountInv(self, "bait_common") > 0, special = CountInv(self, "bait_special") > 0;
            switch (pref)
            {
                case 1: return ""; // Sem isca
                case 2: return common ? "bait_common" : "";
                case 3: return special ? "bait_special" : "";
                default: return common ? "bait_common" : special ? "bait_special" : ""; // Automática
            }
        }

        // Encerra a pesca e prepara nova tentativa.
        private void FishReset(bool lift = false)
        {
			// With lift, the rod stays visible and its lift animation restarts, unless one began
			// in the last 1.5 seconds. Otherwise the lift time is cleared and the rod view is
			// hidden.
			fishPhase = 0; fishSchool = 0; reel = null; reelHeld = false;
			if (lift) { if (Time.time - liftT0 > 1.5f) liftT0 = Time.time; }
			else { liftT0 = -99; FishRodView.Hide(); }
		}

        /// <summary>Eventos do rastro: avisos, sons e o ponto da presa.</summary>
        [HudEv("trail")]
        void OnTrailEv(Ev e)
        {
            var t = Net.I.Self.Trail;
            // The prey name falls back to a generic phrase when there is no active trail or the
            // prey id is not a known mob.
            string nome = GameData.Mobs.TryGetValue(t != null ? t.Prey ?? "" : "", out var m) ? m.Name : "a presa";
            switch (e.S)
            {
                case "start": Sfx.Play("magic", 0.7f); trailNote = "Rastro encontrado: examine a pegada"; trailNoteT0 = Time.time; break;
                case "step": Sfx.Play("pick", 0.9f); break;
                // When the prey appears, a waypoint is set at the event position so it shows on
                // the map.
                case "prey": Sfx.Play("level", 0.9f); trailNote = nome + " apareceu!"; trailNoteT0 = Time.time; SetWaypoint(new Vector2(e.X, e.Z), "Presa: " + nome); break;
                case "done": Sfx.Play("chest", 0.9f); trailNote = "Caçada concluída"; trailNoteT0 = Time.time; break;
                case "end": Sfx.Play("hit", 0.5f); break;
                default: break;
            }
        }
    }
}
