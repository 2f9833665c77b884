/*
 * Draws the HUD's timed top and centre notices (zone banner, admin announcement, arena-exit note,
 * message line, mastery notice) and the whole arena interface: queue chip, ready-check popup, live
 * scoreboard, arena death screen and the Arena tab. StepArena runs on update: it routes the arena
 * key, polls the server with "queue_view" every 3 s while the tab is open, prunes stale
 * ready-check feed lines and opens the result panel once per result seq. The "queue" and "match"
 * event handlers write arBig, arBigCol and arBigT0, which DrawArenaHud draws and BigCenter and
 * CenterBusy read. DrawBanners reads TopUsed to place its banners and then resets it to zero,
 * while DrawArenaScore raises it again, so stacking depends on what was drawn since the last
 * reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // In-game HUD: banners, death screen and the arena interface.
    public sealed partial class Hud : MonoBehaviour
    {
        // ---------------------------------------------------------- Banners.
        void DrawBanners(float now)
        {
            // zo pushes the zone banner below any top HUD that reaches past y 150; with the arena
            // scoreboard TopUsed is 236, so zo is 86 and the banner starts at y 236.
            float zo = Mathf.Max(0f, TopUsed - 150f);
            // The zone banner is at full alpha for the first 3.5 s, then fades out over the last
            // second; at 4.0 s the alpha is 0.5.
            if (now - toastT0 < 4.5f)
            {
                // GUI.color is saved so the fade alpha does not leak into later drawing, and it is
                // restored after the subtitle.
                Color bcol = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(4.5f - (now - toastT0)));
                Art2D.DrawFit(new Rect(Ui.W / 2f - 430f, 150f + zo, 860f, 96f), "banner_zone");
                Ui.Shadow(new Rect(0, 163f + zo, Ui.W, 70f), "<size=46>" + toastTitle + "</size>", Ui.Title);
                BannerSub(zo);
                GUI.color = bcol;
            }
            // zone change resets the announcement banners
            if (annZone != Net.I.Zone) { announceT0 = exitNoteT0 = -99f; annZone = Net.I.Zone; }
            // While the zone banner shows, the announcement timers are held.
            bool zoneBusy = now - toastT0 < 4.5f;
            // While the banner is up, any announcement or exit note still inside its 7 s window
            // gets its start moved to now, so its full 7 s begins only after the banner ends;
            // notes already past 7 s are left to expire.
            if (zoneBusy)
            {
                if (now - announceT0 < 7f) announceT0 = now;
                if (now - exitNoteT0 < 7f) exitNoteT0 = now;
            }
            // Admin announcement and arena-exit notice stay stacked under the banner or HUD.
            float yAnn = Mathf.Max(176f, TopUsed);
            bool hasAnn = !zoneBusy && now - announceT0 < 7f;
            // The height follows the wrapped text at 740 px width plus 22 px padding, never less
            // than 44; it is 0 when nothing shows, so the exit note below then moves up.
            float annH = hasAnn ? Mathf.Max(44f, AnnStyle.CalcHeight(new GUIContent(L.T(announce)), 740f) + 22f) : 0f;
            if (hasAnn)
            {
                Rect abg = new Rect(Ui.W / 2f - 400f, yAnn, 800f, annH);
                Art2D.Panel(abg, "hud_panel", 20, new Color(1f, 0.82f, 0.8f));
                Ui.Label(new Rect(abg.x + 30f, abg.y, abg.width - 60f, abg.height), announce, AnnStyle);
            }
            if (!zoneBusy && now - exitNoteT0 < 7f)
            {
                // The exit note stacks 6 px under the announcement when both show, otherwise it
                // takes the announcement's place.
                Rect xr = new Rect(Ui.W / 2f - 400f, yAnn + (hasAnn ? annH + 6f : 0f), 800f, 44f);
                Art2D.Panel(xr, "hud_panel", 20, new Color(1f, 0.92f, 0.6f));
                Ui.Shadow(xr, "<b>" + exitNote + "</b>", Ui.Center, AmbientFx.PortalColor());
            }
            // TopUsed is reset only after zo and yAnn have read it; draws made later (such as
            // DrawArenaScore) raise it again for the next read.
            TopUsed = 0;
            if (now - messageT0 < 3.5f)
            {
                // The message's bottom edge stays at Ui.H - 223 and it grows upward with its
                // wrapped height, at least 56 px.
                float mh = Mathf.Max(56f, MsgLow.CalcHeight(new GUIContent(L.T(message)), 1000f) + 4f);
                Ui.Shadow(new Rect(Ui.W / 2f - 500f, Ui.H - 223f - mh, 1000f, mh), message, MsgLow, new Color(1f, 0.9f, 0.6f));
            }
            // While the player is dead, downed or a big centre notice shows, a mastery notice
            // still inside its 4 s is restarted every frame, so it waits and then gets its full 4
            // s; the return ends the method there.
            bool bigActive = Net.I.Self.Dead || Net.I.Self.Down || BigCenter;
            if (bigActive && now - levelT0 < 4f) { levelT0 = now; return; }
            if (now - levelT0 < 4f)
            {
                // The mastery notice goes just below the shown WEV result, otherwise at y 300.
                float y = WevResultShown ? WevResultBottom + DragSlop : 300f;
                Ui.Shadow(new Rect(0, y, Ui.W, 50f), "MAESTRIA AUMENTOU", Ui.Big, Ui.Gold);
                Ui.Shadow(new Rect(0, y + 48f, Ui.W, 36f), levelText, Ui.Center);
            }
        }

        // A big centred notice is still on screen.
        bool BigCenter => (Time.time - rfBigT0 < 2.6f && rfBig != "")
                       || (Time.time - arBigT0 < 2.2f && arBig != "");
        /// <summary>
        /// Like BigCenter, but it also counts the 4 s mastery notice and 5 s after questT0.
        /// </summary>
        bool CenterHold => BigCenter || (Time.time - levelT0 < 4f) || (Time.time - questT0 < 5f);
        /// <summary>
        /// True while anything occupies the screen centre: the zone banner only counts when pushed
        /// below 150 by TopUsed, and a pending ready-check counts while not yet in the match.
        /// </summary>
        public bool CenterBusy => BigCenter || (Time.time - levelT0 < 4f)
                                  || (Time.time - toastT0 < 4.5f && TopUsed > 150f)
                                  || (Time.time - questT0 < 5f) || cascadeNow != null || WevResultShown
                                  || (Net.I.Self.Arena != null && !Net.I.Self.Arena.In
                                      && Net.I.Self.Arena.AcceptUntil > 0f);

        /// <summary>
        /// The cached style is rebuilt whenever Ui.Center is a different object from the one it was
        /// copied from, so it follows changes to the base style.
        /// </summary>
        static GUIStyle AnnStyle
        {
            get
            {
                if (annStyle == null || annBase != Ui.Center)
                {
                    annBase = Ui.Center;
                    annStyle = new GUIStyle(Ui.Center) { wordWrap = true, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
                }
                return annStyle;
            }
        }

        // Zone banner subtitle, wrapped under the title.
        void BannerSub(float zo)
        {
            // Same caching rule as AnnStyle: rebuilt when Ui.Center is a different object.
            if (subStyle == null || subBase != Ui.Center)
            {
                subBase = Ui.Center;
                subStyle = new GUIStyle(Ui.Center) { fontSize = 17, alignment = TextAnchor.UpperCenter, wordWrap = true, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
            }
            string sub = L.T(toastSub);
            float sh = subStyle.CalcHeight(new GUIContent(sub), 1000f);
            // A subtitle taller than 30 px starts at 252 instead of 256, so wrapped text sits 4 px
            // higher; zo shifts it with the banner.
            Ui.ShadowRaw(new Rect(Ui.W / 2f - 500f, (sh > 30f ? 252 : 256) + zo, 1000f, sh + 4f), sub, subStyle);
        }

        // Death screen; downed and arena deaths have their own.
        void DrawDeath()
        {
            // Downed is checked first, then a live arena match; only otherwise is the normal death
            // screen drawn.
            if (Net.I.Self.Down) { DrawDowned(); return; }
            if (Net.I.Self.Arena != null && Net.I.Self.Arena.In) { DrawArenaDeath(); return; }
            Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0.1f, 0f, 0f, 0.62f));
            Art2D.Draw(new Rect(0, 0, Ui.W, Ui.H), "vignette_damage", new Color(1, 1, 1, 0.8f));
            Art2D.DrawFit(new Rect(Ui.W / 2f - 60f, 240f, 120f, 120f), "feed_skull");
            Ui.Label(new Rect(0, 360f, Ui.W, 90f), "VOCÊ MORREU", Ui.Title);
            ZoneDef zone = Game.I.Zone ? Game.I.Zone.Def : null;
            // A PvP zone whose Kind is not "war" gets the text about the inventory left on the
            // ground; every other zone gets the durability-only text.
            Ui.Label(new Rect(0, 450f, Ui.W, 40f), zone != null && zone.Pvp && zone.Kind != "war"
                ? "Zona disputada: seu inventário ficou no chão. O equipamento perdeu durabilidade."
                : "Seu equipamento perdeu durabilidade.", Ui.Center);
            if (Ui.Button(new Rect(Ui.W / 2f - 170f, 520f, 340f, 64f), "<size=24>Renascer  [R]</size>", false, true))
                Net.I.Send("respawn");
        }

        // Arena: queue, ready-check, live score, respawn.
        static Color ArTeamCol(int team) { return ArenaStones.TeamColor(team); }
        static string ArHex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }
        /// <summary>
        /// The league index from the rating picks both the colour from ArLeagueCol and the name
        /// from Rules.ArenaLeagueName, so both must have an entry for each index; the result is a
        /// rich-text colour tag in hex RGB.
        /// </summary>
        static string ArLeague(int rating)
        {
            int l = Rules.ArenaLeague(rating);
            return "<color=#" + ArHex(ArLeagueCol[l]) + ">" + Rules.ArenaLeagueName[l] + "</color>";
        }
        // Opens the Arena tab and asks the server for the queue state.
        public void ShowArena()
        {
            // Opening the tab clears the NPC and selection, and stamps arAsk so the 3 s poll in
            // StepArena counts from this request.
            Panel = "arena"; npc = null; selected = -1;
            arAsk = Time.unscaledTime;
            Net.I.Send("queue_view");
        }
        // Queue refreshes while the tab is open, harmless no-op when it is not.
        [HudUpdate] void StepArena()
        {
            // Without arena state nothing here runs, including the key handling.
            SelfState sSt = Net.I.Self; ArenaState a = sSt.Arena; if (a == null) return;
            // The arena station opens the Arena tab instead of a craft panel.
            if (Panel == "craft" && Station == "arena") { Station = ""; ShowArena(); }
            // The key is the answer while a ready-check is asking; otherwise it closes or opens the Arena tab.
            if (!Chatting && !Placing && GUIUtility.keyboardControl == 0 && Keys.Act("arena"))
            {
                // Key priority: accept a pending, unaccepted ready-check while alive (1 means
                // accept, 0 decline); else close an open Arena or result panel; else open the tab
                // only while alive and from the listed panels.
                if (a.AcceptUntil > 0f && !a.Accepted && !sSt.Dead) { Net.I.Send("queue_accept", null, 1); Sfx.Play("pick"); }
                else if (Panel == "arena" || Panel == "arenafim") Panel = "";
                else if (!sSt.Dead && (Panel == "" || Panel == "activities" || Panel == "inv" || Panel == "map" || Panel == "party")) ShowArena();
            }
            // The poll uses unscaled time, so it keeps its 3 s period regardless of
            // Time.timeScale.
            if (Panel == "arena" && Time.unscaledTime - arAsk > 3f)
            {
                arAsk = Time.unscaledTime; Net.I.Send("queue_view");
            }
            // Once the ready-check is over, its stale "ready" feed lines go.
            if (a.In || a.AcceptUntil <= 0f)
                feed.RemoveAll(l => Time.time - l.T0 > 1.5f && (l.Text.StartsWith("Partida de arena pronta") || l.Text.StartsWith("Grupo da Expedição pronto")));
            // Match result opens on its own, once per seq.
            if (a.In && a.Over && a.Result != null && a.Result.Seq != 0 && a.Result.Seq != arResultSeen
                && !sSt.Dead)
            {
                // arResultSeen is set before switching panel, so a given Seq opens the panel once;
                // Seq 0 is ignored, and a dead player gets it on a later frame once alive if the
                // match is still over.
                arResultSeen = a.Result.Seq; Panel = "arenafim"; npc = null;
            }
        }
        // Queue handshake lifecycle.
        [HudEv("queue")] void OnArenaQueueEv(Ev e)
        {
            // The "ready" feed text begins with the prefix StepArena matches to prune it, so
            // rewording it stops that cleanup.
            switch (e.S)
            {
                case "ready":
                    Sfx.Play("level", 0.9f);
                    Feed("Partida de arena pronta: aperte " + Binds.ShortOf("arena") + " para aceitar", Ui.Gold);
                    break;
                case "back": Feed("Alguém não confirmou: você voltou para a fila", Ui.Gold); break;
                case "in": Sfx.Play("pick", 0.6f); break;
            }
        }
        // Match lifecycle: big centre notices, feed lines and sounds.
        [HudEv("match")] void OnArenaMatchEv(Ev e)
        {
            // Timestamps use Time.time to match the BigCenter and DrawArenaHud checks.
            ArenaState a = Net.I.Self.Arena; float now = Time.time;
            switch (e.S)
            {
                case "start": arBig = "PREPARE-SE"; arBigCol = Ui.Gold; arBigT0 = now; break;
                case "go": arBig = "VALENDO!"; arBigCol = Ui.Gold; arBigT0 = now; Sfx.Play("arena_horn", 0.8f); break;
                case "over": arBig = "PRORROGAÇÃO"; arBigCol = new Color(1f, 0.6f, 0.3f); arBigT0 = now; Sfx.Play("level", 0.6f); break;
                case "cap":
                {
                    // Only stone indices 0 to 2 get a name from ArenaMap.StoneNames; anything else
                    // gets the generic word.
                    string sn = e.A >= 0 && e.A < 3 ? ArenaMap.StoneNames[e.A] : "pedra";
                    // e.B is the capturing team: the wording depends on whether it is the player's
                    // team, and the line takes that team's colour.
                    Feed((e.B == a.Team ? "Seu time capturou a " : "O time inimigo capturou a ") + sn, ArTeamCol(e.B));
                    Sfx.Play("magic", 0.7f);
                    break;
                }
                case "low": Feed((e.A == a.Team ? "Seu time está com 30 pontos ou menos!" : "O time inimigo está com 30 pontos ou menos!"), ArTeamCol(e.A)); Sfx.Play("hit", 0.8f); break;
                case "end":
                    // e.A 0 is a draw; otherwise it is a win when e.A equals e.B, e.g. A 2 and B 2
                    // give the win stinger, "VITÓRIA" and blue, while A 1 and B 2 give a loss in
                    // red.
                    Music.Stinger(e.A == 0 ? "level" : (e.A == e.B ? "arena_win" : "arena_lose"));
                    arBig = e.A == 0 ? "EMPATE" : (e.A == e.B ? "VITÓRIA" : "DERROTA");
                    arBigCol = e.A == 0 ? Ui.Gold : (e.A == e.B ? Ui.Blue : Ui.Red);
                    arBigT0 = now;
                    break;
            }
        }
        // --------------------------------------------------- Arena game UI.
        [HudDraw(Order = 45)] void DrawArenaHud()
        {
            SelfState s = Net.I.Self; ArenaState a = s.Arena;
            if (a == null) return;
            // Server time is used here because AcceptUntil, QueueAt, FightAt, EndAt and PotionAt
            // are compared against it, while the big notice below uses Time.time.
            float now = Net.I.ServerNow;
            if (Panel == "craft" && Station == "arena") { Station = ""; ShowArena(); }
            // Only one widget draws: the scoreboard in a match, else the ready-check while
            // AcceptUntil is set, else the chip while a queue name is set.
            if (a.In) DrawArenaScore(s, a, now);
            else if (a.AcceptUntil > 0f) DrawArenaReady(a, now);
            else if (a.Queue != "") DrawArenaQueueChip(a, now);
            float bt = Time.time - arBigT0;
            if (bt < 2.2f && arBig != "")
            {
                // Alpha is 2.2 s minus elapsed, clamped: full for the first 1.2 s, then 0.5 at 1.7
                // s.
                Color oc = GUI.color; GUI.color = new Color(1, 1, 1, Mathf.Clamp01(2.2f - bt));
                Ui.Shadow(new Rect(0, Ui.H * 0.3f, Ui.W, 80f), "<size=64><b>" + arBig + "</b></size>", Ui.Center, arBigCol);
                GUI.color = oc;
            }
        }
        // Small persistent marker while queued: timer, mode, size.
        void DrawArenaQueueChip(ArenaState a, float now)
        {
            // The chip is anchored to the right edge below the map, scaled by UiPrefs.Map; at 1 it
            // starts at y 452.
            Rect r = new Rect(Ui.W - 412f, 444f * UiPrefs.Map + 8f, 392f, 66f);
            Art2D.Panel(r, "hud_panel_soft", 14);
            // The timer counts up from QueueAt and is right-aligned in the first row.
            Ui.Label(new Rect(r.x + 14f, r.y + 6f, r.width - 14f - 14f, 26f), "<color=#f2c75c>" + Ui.Mmss(now - a.QueueAt) + "</color>", ClipLine(right: true));
            string line = L.T("Na fila:") + " " + L.T(ArenaProto.ModeName(a.Queue));
            // The mode line leaves 70 px on the right for the timer.
            float inner = r.width - 14f - 14f - 70f;
            // The font steps down from 19 until the bold line fits; at 14 it stops and FitStat
            // cuts the text to 93% of the width.
            int fs = 19;
            while (fs > 14 && sStat.CalcSize(new GUIContent("<size=" + fs + "><b>" + line + "</b></size>")).x > inner) fs--;
            Ui.Label(new Rect(r.x + 14f, r.y + 6f, inner, 26f), "<size=" + fs + "><b>" + FitStat(line, fs, inner * 0.93f) + "</b></size>", ClipLine(right: false));
            // The ranked queue shows its own waiting count.
            int qn = a.Queue == "arena_rank" ? a.QueueRankN : a.QueueN;
            Ui.Label(new Rect(r.x + 14f, r.y + 34f, r.width - 28f, 24f), "<size=15><color=#c3ccd8>" + qn + (qn == 1 ? " jogador esperando" : " jogadores esperando") + "  •  " + Binds.ShortOf("arena") + " abre a janela</color></size>", Ui.Body);
        }
        // Ready-check popup: accept or decline.
        void DrawArenaReady(ArenaState a, float now)
        {
            // Seconds left are clamped at 0 so the bar and text never go negative.
            float left = Mathf.Max(0f, a.AcceptUntil - now);
            Rect r = new Rect(Ui.W / 2f - 330f, 250f, 660f, 178f);
            Art2D.Panel(r, "hud_panel", 20);
            Ui.Frame(r, Ui.Gold, 2f);
            Ui.Shadow(new Rect(r.x, r.y + 10f, r.width, 40f), "<size=30><b>PARTIDA PRONTA</b></size>", Ui.Center, Ui.Gold);
            Ui.Label(new Rect(r.x, r.y + 50f, r.width, 28f), ArenaProto.ModeName(a.Queue) + "  •  " + ArenaProto.SizeText(a.Queue, a.Size), Ui.Center);
            // The bar shows the share of the full accept window left; Max(1, ...) keeps the
            // divisor at 1 or more.
            Art2D.Bar(new Rect(r.x + 40f, r.y + 84f, r.width - 80f, 22f), left / Mathf.Max(1f, Rules.ArenaAcceptSec),
                      "cast_fill", "<size=14>" + Mathf.CeilToInt(left) + " s  •  " + a.AcceptN + " de " + a.AcceptMax + " confirmaram</size>");
            // After accepting, the buttons are replaced by the waiting text.
            if (a.Accepted)
            {
                Ui.Label(new Rect(r.x, r.y + 116f, r.width, 50f), "<color=#7fdc8a><b>Você confirmou.</b></color> Esperando os outros...", Ui.Center);
                return;
            }
            // The two buttons span 300 + 16 + 184 = 500 px, so bx is centre minus 250.
            float bx = r.x + r.width / 2f - 250f;
            if (Ui.Button(new Rect(bx, r.y + 116f, 300f, 48f), "<size=20>Aceitar  [" + Binds.ShortOf("arena") + "]</size>", true))
            { Net.I.Send("queue_accept", null, 1); Sfx.Play("pick"); }
            if (Ui.Button(new Rect(bx + 316f, r.y + 116f, 184f, 48f), "Recusar"))
                Net.I.Send("queue_accept", null, 0);
        }
        // Score bar, stone slots (painted, not labels), timer, personal line.
        void DrawArenaScore(SelfState self, ArenaState a, float now)
        {
            float cx = Ui.W / 2f;
            float y0 = 100f;
            // Team 2 is team 2 and any other value is treated as team 1; ScoreA belongs to team 1
            // and ScoreB to team 2.
            int mine = a.Team == 2 ? 2 : 1;
            int theirs = mine == 1 ? 2 : 1;
            int myPts = mine == 1 ? a.ScoreA : a.ScoreB, foePts = mine == 1 ? a.ScoreB : a.ScoreA;
            // At least 1, so the bar fractions never divide by zero.
            float max = Mathf.Max(1, Rules.ArenaPoints);

            Rect sb = new Rect(cx - 360f, y0, 720f, 104f);
            Art2D.Panel(sb, "hud_panel", 20);
            // TopUsed is raised to 32 px below the scoreboard (204 + 32 = 236), so DrawBanners
            // stacks its banners under it.
            TopUsed = Mathf.Max(TopUsed, sb.yMax + 32f);
            Ui.Shadow(new Rect(sb.x, sb.y - 22f, sb.width, 20f),
                      "<size=13><b>" + (a.Mode == "arena_rank" ? "ARENA RANQUEADA" : "ARENA") + "  •  " + a.Size + " CONTRA " + a.Size + "</b></size>", Ui.Center, new Color(1,1,1,0.8f));
            // Two bars growing apart from the centre, colour per team.
            Color tc = ArTeamCol(mine), tf = ArTeamCol(theirs);
            Rect barA = new Rect(sb.x + 16f, sb.y + 14f, 250f, 30f), barB = new Rect(sb.xMax - 266f, sb.y + 14f, 250f, 30f);
            Ui.Fill(barA, new Color(0, 0, 0, 0.55f)); Ui.Fill(barB, new Color(0, 0, 0, 0.55f));
            float fa = Mathf.Clamp01(myPts / max), fb = Mathf.Clamp01(foePts / max);
            // The own bar fills leftward from its right edge and the foe bar rightward from its
            // left edge, so both grow outward from the centre; 60 of 100 points fill 150 px.
            Ui.Fill(new Rect(barA.xMax - barA.width * fa, barA.y, barA.width * fa, barA.height), tc);
            Ui.Fill(new Rect(barB.x, barB.y, barB.width * fb, barB.height), tf);
            Ui.Frame(barA, new Color(1, 1, 1, 0.25f), 1f); Ui.Frame(barB, new Color(1, 1, 1, 0.25f), 1f);
            Outline(new Rect(barA.x + 8f, barA.y, barA.width - 16f, barA.height), "<size=22><b>" + myPts + "</b></size>  <size=13>SEU TIME</size>", ClipLine(right: false), Color.white);
            Outline(new Rect(barB.x + 8f, barB.y, barB.width - 16f, barB.height), "<size=13>INIMIGOS</size>  <size=22><b>" + foePts + "</b></size>", ClipLine(right: true), Color.white);
            // Countdown before the fight, match clock, or "FIM" when over.
            string tm = now < a.FightAt
                      ? "<size=15>começa em</size> " + Mathf.CeilToInt(a.FightAt - now)
                      : (a.Over ? "FIM" : Ui.Mmss(a.EndAt - now));
            // The clock turns orange during overtime, and the overtime hint shows only until the
            // match is over.
            Ui.Shadow(new Rect(cx - 90f, sb.y + 8f, 180f, 40f), "<size=28><b>" + tm + "</b></size>", Ui.Center,
                      a.Overtime ? new Color(1f, 0.6f, 0.3f) : Color.white);
            if (a.Overtime && !a.Over)
                Ui.Shadow(new Rect(cx - 140f, sb.y + 44f, 280f, 18f), "<size=13>PRORROGAÇÃO: o próximo abate decide</size>", Ui.Center, new Color(1f, 0.6f, 0.3f));

            // Stones: slot tinted by owner, capture progress under each.
            for (int i = 0; i < 3; i++)
            {
                EntityView sv = ArStoneView(i);
                // Owner comes from the view's State, 0 meaning unowned; a missing view reads as
                // unowned with no progress.
                int owner = sv ? sv.State : 0;
                float hp = sv ? sv.Hp / 100f : 0f;
                // The sign of Hp tells who is capturing: negative is team 1, positive team 2, zero
                // nobody; the size divided by 100 is the progress.
                int cont = hp < 0f ? 1 : (hp > 0f ? 2 : 0);
                // Three 70 px cells, 82 px apart, starting 117 px left of centre.
                Rect cell = new Rect(cx - 117f + i * 82f, sb.y + 58f, 70f, 38f);
                Art2D.Panel(cell, "hud_slot", 8, owner != 0 ? (Color?)ArTeamCol(owner) : null);
                // Glyph: rune sheet icon (letters remain the fallback on a missing image).
                Rect gl = new Rect(cell.x + 4f, cell.y + 3f, 32f, 32f);
                Color gc = owner == 0 ? new Color(0.8f, 0.8f, 0.8f) : ArTeamCol(owner);
                // When the icon for the lowercased glyph cannot be drawn, the letter is drawn
                // instead.
                if (!Art2D.DrawFit(gl, "ic_arena_stone_" + ArStoneGlyph[i].ToLowerInvariant(), gc))
                    Ui.Shadow(new Rect(cell.x, cell.y, 40f, cell.height), "<size=22><b>" + ArStoneGlyph[i] + "</b></size>", Ui.Center, owner == 0 ? Color.white : ArTeamCol(owner));
                Ui.Shadow(new Rect(cell.x + 30f, cell.y, 42f, cell.height), "<size=11>" + (owner == 0 ? "livre" : (owner == mine ? "nossa" : "deles")) + "</size>", Ui.Center, Color.white);
                // The progress strip shows only when a team is capturing a stone it does not
                // already own.
                if (cont != 0 && cont != owner)
                    Ui.Fill(new Rect(cell.x + 3f, cell.yMax - 6f, (cell.width - 6f) * Mathf.Clamp01(Mathf.Abs(hp)), 4f), ArTeamCol(cont));
            }
            // A cooldown in seconds is appended while PotionAt is still in the future.
            Ui.Shadow(new Rect(sb.x, sb.yMax + 4f, sb.width, 22f),
                      "<size=15>Abates <b>" + a.Kills + "</b>   •   Mortes <b>" + a.Deaths + "</b>   •   Capturas <b>" + a.Caps + "</b>   •   Poções de Arena <b>" + a.Potions + "/" + Rules.ArenaPotions + "</b> [" + Binds.ShortOf("potion") + "]" + (a.PotionAt > now ? " <color=#9aa6b5>(" + Mathf.CeilToInt(a.PotionAt - now) + " s)</color>" : "") + "</size>", Ui.Center, Color.white);
            // Countdown pulse before GO.
            if (now < a.FightAt && !self.Dead)
            {
                // The big countdown number and the rules hint are hidden while the player is dead.
                int n = Mathf.CeilToInt(a.FightAt - now);
                Ui.Shadow(new Rect(0, Ui.H * 0.36f, Ui.W, 120f), "<size=96><b>" + n + "</b></size>", Ui.Center, Ui.Gold);
                Ui.Shadow(new Rect(0, Ui.H * 0.36f + 112f, Ui.W, 30f), "Pegue as pedras rúnicas (A, B e C) para tirar pontos do inimigo. Base do inimigo queima quem entra.", Ui.Center, Color.white);
            }
        }
        // Stone entity by order, null on the frame it is not streamed.
        static EntityView ArStoneView(int i)
        {
            // Unity's null checks also catch destroyed objects here.
            if (!Game.I || !Game.I.Entities) return null;
            // Every view is scanned on each call, and the scoreboard calls this for all three
            // stones every frame.
            foreach (EntityView v in Game.I.Entities.Views.Values)
                if (v && v.Type == 5 && v.Key == ArenaMap.StoneIds[i]) return v;
            return null;
        }
        // Death panel replacement inside the arena: short respawn, nothing is lost.
        void DrawArenaDeath()
        {
            ArenaState a = Net.I.Self.Arena;
            // left goes negative once RespawnAt passes, which switches the text to
            // "Renascendo...".
            float left = a.RespawnAt - Net.I.ServerNow;
            Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0.02f, 0.04f, 0.10f, 0.45f));
            Art2D.Draw(new Rect(0, 0, Ui.W, Ui.H), "vignette_damage", new Color(1, 1, 1, 0.5f));
            Art2D.DrawFit(new Rect(Ui.W / 2f - 50f, 300f, 100f, 100f), "feed_skull");
            Ui.Label(new Rect(0, 400f, Ui.W, 80f), "VOCÊ CAIU", Ui.Title);
            Ui.Label(new Rect(0, 480f, Ui.W, 40f), a.Over ? "Fim da partida."
                : (left > 0f ? "Você renasce na base do seu time em <b>" + Mathf.CeilToInt(left) + " s</b>."
                             : "Renascendo..."), Ui.Center);
            // The lost-points figure comes from Rules.ArenaKillPoints, so the text follows that
            // rule.
            Ui.Label(new Rect(0, 520f, Ui.W, 30f), "<size=16><color=#9aa6b5>Na arena nada se perde: sem saco no chão, sem durabilidade. Seu time perdeu " + Rules.ArenaKillPoints + " pontos.</color></size>", Ui.Center);
        }
        // The Arena tab: queue (left), live match when in one (top), record (right).
        [HudPanel("arena", "Arena")] void DrawArenaPanel(Rect b)
        {
            SelfState self = Net.I.Self; ArenaState a = self.Arena; float now = Net.I.ServerNow;
            // L is the 820 px width of the left column; y advances as each strip and card is laid
            // out.
            float L = 820f, x = b.x, y = b.y;
            // Live match strip up top.
            if (a.In)
            {
                Rect st = new Rect(x, y, L, 120f);
                Art2D.Panel(st, "hud_panel_soft", 16);
                Ui.Label(new Rect(st.x + 20f, st.y + 12f, st.width - 40f, 30f), "<b>Você está numa partida de " + ArenaProto.ModeName(a.Mode).ToLowerInvariant() + ".</b>", Ui.Body);
                if (a.Over)
                {
                    if (Ui.Button(new Rect(st.x + 20f, st.y + 56f, 300f, 48f), "Voltar agora"))
                    { Net.I.Send("match_leave"); Panel = ""; }
                }
                else
                {
                    Ui.Label(new Rect(st.x + 340f, st.y + 54f, st.width - 360f, 56f), "<size=15><color=#ffb080>Sair agora conta como abandono: sem prêmio e " + Rules.ArenaLeaveMin + " min sem fila" + (a.Mode == "arena_rank" ? " (e a pontuação cai como derrota)" : "") + ".</color></size>", Ui.Small);
                    if (Ui.Button(new Rect(st.x + 20f, st.y + 56f, 300f, 48f), "Abandonar a partida"))
                    { Net.I.Send("match_leave"); Panel = ""; }
                }
                // The match strip is 120 px tall plus a 16 px gap.
                y += 136f;
            }
            else if (a.AcceptUntil > 0f)
            {
                Rect st = new Rect(x, y, L, 84f);
                Art2D.Panel(st, "hud_panel_soft", 16);
                Ui.Frame(st, Ui.Gold, 2f);
                Ui.Label(new Rect(st.x + 20f, st.y + 10f, 440f, 64f),
                         "<b>Partida pronta</b>  (" + a.Size + " contra " + a.Size + ")\n<size=15>" + Mathf.CeilToInt(Mathf.Max(0f, a.AcceptUntil - now)) + " s  •  " + a.AcceptN + " de " + a.AcceptMax + " confirmaram</size>", Ui.Body);
                if (!a.Accepted && Ui.Button(new Rect(st.xMax - 380f, st.y + 18f, 200f, 48f), "Aceitar", true))
                    Net.I.Send("queue_accept", null, 1);
                if (!a.Accepted && Ui.Button(new Rect(st.xMax - 168f, st.y + 18f, 150f, 48f), "Recusar"))
                    Net.I.Send("queue_accept", null, 0);
                if (a.Accepted) Ui.Label(new Rect(st.xMax - 380f, st.y + 18f, 360f, 48f), "<color=#7fdc8a>Você confirmou.</color>", Ui.Right);
                y += 100f;
            }
            // With a strip shown, the space left is split evenly between the two queue cards; e.g.
            // b from 100 to 900 with y moved to 236 gives (900 - 236 - 12) / 2 = 326 each;
            // otherwise each card is 330.
            float sectionH = (a.In || a.AcceptUntil > 0f) ? (b.yMax - y - 12f) / 2f : 330f;
            ArenaCard(new Rect(x, y, L, sectionH), a, now, "arena");
            y += sectionH + 12f;
            // The ranked card is clipped to whatever height remains.
            ArenaCard(new Rect(x, y, L, Mathf.Min(sectionH, b.yMax - y)), a, now, "arena_rank");
            // Record column.
            ArenaRecord(new Rect(b.x + L + 24f, b.y, b.width - L - 24f, b.height), self, a, now);
            // The league button shows only when not in a match, at the panel's bottom-right.
            if (!a.In && IconButton(new Rect(b.xMax - 300f, b.yMax - 56f, 300f, 52f),
                "ic_league", "Liga de Cristal", false, true, 16)) ShowLeague();
        }
    }
}
