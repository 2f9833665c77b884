/*
 * Draws the guild-season page, the rankings panel and the territory HUD, and keeps the Domain
 * Tower and its banners in the loaded zone matched to server state. The season and rankings panels
 * read cached SeasonData and RankData. The rankings panel asks the server again with "rank_view"
 * at most every 10 seconds, and ShowRankings or any tab or filter change resets the timer so the
 * next draw asks at once. Tax and territory events set the feed, toast and timed text that
 * DrawTerrHud shows from TerrNow each frame. StepGuildas runs on every update: it handles the T
 * respawn key, copies tower names from server entities, rebuilds the tower art through
 * StepTowerArt, and polls "terr_view" while the map is open. The farm-island helpers read lots,
 * levels and house stock from SelfState.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Tides
{
    /// <summary>HUD — guildas, rankings, HUD de território, avisos de imposto
    /// e a arte das torres de domínio e seus estandartes</summary>
    public sealed partial class Hud
    {
        private void DrawGuildSeason(Rect b)
        {
            // A Ver of zero means the season data has not arrived yet, so only a loading label is
            // drawn until it changes.
            var s = SeasonData;
            var now = Net.I.ServerNow;
            if (s.Ver == 0)
            {
                Ui.Label(new Rect(b.x, b.y, 600, 30), "Carregando a temporada...", Ui.Body);
                return;
            }

            // The title leaves 280 px on the right for the Rankings button. The remaining time is
            // EndAt minus the server clock, not the local clock.
            Ui.Label(new Rect(b.x, b.y, b.width - 280, 32),
                "<b>Temporada " + s.N + "</b>  <size=16>(" + s.Weeks + " semanas • termina em " + LeftText(s.EndAt - now) + ")</size>",
                Ui.H2);
            // Clicking switches to the rankings panel and returns at once, so no more of the
            // season page is drawn this frame.
            if (IconButton(new Rect(b.xMax - 260, b.y - 4, 260, 44), "ic_rank_guild", "Rankings", false, true, 16))
            {
                ShowRankings("guild");
                return;
            }

            // faixas da temporada
            var bands = new Rect(b.x, b.y + 46, b.width, 74);
            // The band strip is split into equal segments, one for each SeasonBand threshold.
            var segW = bands.width / Rules.SeasonBand.Length;
            for (var i = 0; i < Rules.SeasonBand.Length; i++)
            {
                var seg = new Rect(bands.x + i * segW + 2, bands.y + 26, segW - 4, 20);
                var lo = Rules.SeasonBand[i];
                // Each segment runs from its own threshold up to the next one. The last band has
                // no next threshold, so its upper bound is twice its own, for example lo 1000
                // gives hi 2000.
                var hi = i + 1 < Rules.SeasonBand.Length ? Rules.SeasonBand[i + 1] : lo * 2;
                // The fill is (Pts - lo) / (hi - lo), clamped to 0..1, and Max(1, …) avoids a zero
                // divisor when two thresholds are equal. Example: lo 200, hi 600 and Pts 300 give
                // 0.25; points below lo give an empty bar and points above hi give a full bar.
                var fill = Mathf.Clamp01((float)(s.Pts - lo) / Mathf.Max(1, hi - lo));
                ColorUtility.TryParseHtmlString("#" + Guilds.BandHex[i], out var col);
                Ui.Fill(seg, new Color(0, 0, 0, 0.5f));
                Ui.Fill(new Rect(seg.x, seg.y, seg.width * fill, seg.height), col);
                // DrawFit returns false when the band icon cannot be drawn; a small square in the
                // band colour stands in for it.
                if (!Art2D.DrawFit(new Rect(seg.x, bands.y - 2, 26, 26), Guilds.BandIcon[i]))
                    Ui.Fill(new Rect(seg.x + 6, bands.y + 6, 12, 12), col);
                Ui.Label(new Rect(seg.x + 30, bands.y - 2, segW - 34, 26),
                    "<size=15><color=#" + Guilds.BandHex[i] + ">" + Guilds.BandName(i) + "</color>"
                    + " <color=#9aa6b5>" + Prata(lo) + "</color></size>", bodyMid);
            }
            // An empty Guild string means the player is in no guild. Otherwise the line shows tag,
            // guild, points and band, and the rank position only when Pos is above zero.
            Ui.Label(new Rect(bands.x, bands.y + 50, bands.width, 26),
                s.Guild == ""
                    ? "<size=15>Você não está numa guilda: entre numa para pontuar na temporada.</size>"
                    : "<size=16>" + Tag(s.Tag, Net.I.Self.Faction) + " " + s.Guild + ": <b>" + Prata(s.Pts) + "</b> pontos — faixa "
                      + "<b><color=#" + Guilds.BandHex[Mathf.Clamp(s.Band, 0, 4)] + ">" + Guilds.BandName(s.Band) + "</color></b>"
                      + (s.Pos > 0 ? "   •   " + s.Pos + "º de " + s.Guilds + " guildas" : "") + "</size>", bodyMid);

            var contentTop = bands.yMax + 14;
            // esquerda: fontes da guilda + prêmio
            var left = Mathf.Min(560f, b.width * 0.40f);
            Ui.Label(new Rect(b.x, contentTop, left, 28), "<b>Pontos por fonte</b>", Ui.Body);
            // fy is the running y cursor of the left column; each source row moves it down 28 px.
            var fy = contentTop + 32;
            if (s.Sources.Count == 0)
            {
                Ui.Label(new Rect(b.x, fy, left, 26), "<size=15><color=#9aa6b5>Nenhum ponto ainda.</color></size>", bodyMid);
                fy += 28;
            }
            foreach (var row in s.Sources)
            {
                // Each source row has the form "key|value". The value is formatted with
                // Routine.Num when it parses as a long, shown as is when it does not, and left
                // blank when there is no '|'.
                var kv = row.Split('|');
                Ui.Label(new Rect(b.x, fy, left - 100, 26), "<size=15>" + Guilds.SourceName(kv[0]) + "</size>", bodyMid);
                Ui.Label(new Rect(b.x + left - 100, fy, 100, 26), "<size=15><b>" + (kv.Length > 1 ? long.TryParse(kv[1], out var v) ? Routine.Num(v) : kv[1] : "") + "</b></size>", Ui.Right);
                fy += 28;
            }
            fy += 10;
            Ui.Label(new Rect(b.x, fy, left, 28),
                "<b>Prêmio por membro</b> <size=14><color=#9aa6b5>(os " + Rules.SeasonPrizeTop + " que mais contribuíram, "
                + Rules.SeasonPrizeMinPts + "+ pontos e " + Rules.SeasonPrizeMinDays + "+ dias)</color></size>", Ui.Body);
            fy += 32;
            // The loop starts at band 1, so band 0 gets no prize line. The premium seal is added
            // from SeasonPremiumBand upward and the season cape from band 3 upward.
            for (var i = 1; i < Rules.SeasonBand.Length; i++)
            {
                var line = "<size=14><color=#" + Guilds.BandHex[i] + ">" + Guilds.BandName(i) + "</color>: "
                    + Prata(Rules.SeasonBandSilver[i]) + " de prata, " + Rules.SeasonBandStones[i] + " Pedras de Sangue"
                    + (i >= Rules.SeasonPremiumBand ? ", Selo Premium 3 dias" : "")
                    + (i >= 3 ? ", capa da temporada" : "") + "</size>";
                // The row height is measured from L.T(line) in the 14-size paragraph style at the
                // column width, plus 6 px, so wrapped prize lines push the next line down instead
                // of overlapping it.
                var h = Para(14).CalcHeight(new GUIContent(L.T(line)), left) + 6;
                Ui.Label(new Rect(b.x, fy, left, h), line, Para(14));
                fy += h;
            }

            // direita: membros da guilda
            var mem = new Rect(b.x + left + 30, contentTop, b.width - left - 30, b.yMax - contentTop);
            Ui.Label(new Rect(mem.x, mem.y, mem.width, 28),
                "<b>Contribuição</b>  <size=14><color=#9aa6b5>★ = hoje estaria entre os premiados</color></size>", Ui.Body);
            // The hall of fame gets 120 px at the bottom only when it has entries, and the scroll
            // list shrinks by that amount.
            var hall = s.Hall.Count > 0 ? 120f : 0;
            var listRect = new Rect(mem.x, mem.y + 34, mem.width, mem.height - 34 - hall);
            Tint(listRect, new Color(0.02f, 0.035f, 0.06f, 0.55f));
            // Rows are 36 px apart, and the content height is at least the view height, so the
            // scroll range matches the member count.
            gxMemberScroll = GUI.BeginScrollView(listRect, gxMemberScroll,
                new Rect(0, 0, listRect.width - 24f, Mathf.Max(listRect.height, s.Members.Count * 36f)));
            for (var i = 0; i < s.Members.Count; i++)
            {
                var mb = s.Members[i];
                var row = new Rect(6, i * 36f, listRect.width - 36f, 34);
                // Rows wholly above or below the visible scroll window are skipped, so only
                // on-screen rows are drawn.
                if (row.yMax < gxMemberScroll.y || row.y > gxMemberScroll.y + listRect.height)
                    continue;
                if (i % 2 == 0)
                    Ui.Fill(row, new Color(1f, 1f, 1f, 0.04f));
                // The row is split into columns of 55%, 22% and 23% for name, points and days. The
                // player's own row is found by name equality and marked "(você)".
                Ui.Label(new Rect(row.x + 8, row.y, row.width * 0.55f, row.height),
                    "<size=15>" + (mb.Prize ? "<color=#ffd060>★</color> " : "   ")
                    + "<b>" + mb.Name + "</b>" + (mb.Name == Net.I.Self.Name ? " <color=#8a93a0>(você)</color>" : "") + "</size>", bodyMid);
                Ui.Label(new Rect(row.x + row.width * 0.55f, row.y, row.width * 0.22f, row.height),
                    "<size=15><b>" + Routine.Num(mb.Pts) + "</b> pts</size>", bodyMid);
                Ui.Label(new Rect(row.x + row.width * 0.77f, row.y, row.width * 0.23f, row.height),
                    "<size=14><color=#9aa6b5>" + mb.Days + (mb.Days == 1 ? " dia" : " dias") + "</color></size>", bodyMid);
            }
            GUI.EndScrollView();

            // salão da fama (últimas temporadas encerradas)
            if (hall > 0f)
            {
                var fame = new Rect(mem.x, mem.yMax - hall + 8, mem.width, hall - 8);
                Ui.Label(new Rect(fame.x, fame.y, fame.width, 26), "<b>Salão da Fama</b>", Ui.Body);
                var hy = fame.y + 28;
                // At most three entries are shown. Each has the form
                // "season|name|tag|band|points", and rows with fewer than five fields are skipped.
                // A band that fails to parse becomes 0.
                foreach (var row in s.Hall.Take(3))
                {
                    var kv = row.Split('|');
                    if (kv.Length < 5)
                        continue;
                    int.TryParse(kv[3], out var band);
                    Ui.Label(new Rect(fame.x, hy, fame.width, 26), "<size=14>Temporada " + kv[0] + ": <b>[" + kv[2] + "] " + kv[1] + "</b>"
                        + " — <color=#" + Guilds.BandHex[Mathf.Clamp(band, 0, 4)] + ">" + Guilds.BandName(band) + "</color>"
                        + " (" + (long.TryParse(kv[4], out var p) ? Routine.Num(p) : kv[4]) + " pts)</size>", bodyMid);
                    hy += 26;
                }
            }
        }
        // ======================================================= ranking

        /// <summary>abre o painel de rankings num placar, geral ou da
        /// própria facção</summary>
        public void ShowRankings(string board = "guild", int fac = 0)
        {
            // Setting rankAsk to -99 makes the 10-second check in DrawRankings pass on the next
            // draw, so the board is requested immediately. npc is cleared along with the panel
            // switch.
            Panel = "rankings";
            npc = null;
            rankBoard = board;
            rankFac = fac;
            rankAsk = -99;
            rankScroll = Vector2.zero;
        }

        /// <summary>
        /// Registers this method as the drawer for the "rankings" panel under the given title.
        /// </summary>
        [HudPanel("rankings", "Rankings da temporada")]
        private void DrawRankings(Rect b)
        {
            // Unscaled time keeps the polling going even when the game's time scale is changed.
            var now = Time.unscaledTime;
            // While the panel is open, the current board and faction filter are re-requested every
            // 10 seconds.
            if (now - rankAsk > 10f)
            {
                rankAsk = now;
                Net.I.Send("rank_view", rankBoard, rankFac);
            }
            MakeChatStyles();
            var view = RankData;
            const float rh = 40f;

            // abas (com ícone)
            var nTabs = Guilds.Boards.Length;
            // Tab width is an equal share of the width minus 20 px, less a 6 px gap, capped at 220
            // px.
            var tw = Mathf.Min(220, (b.width - 20) / nTabs - 6);
            for (var i = 0; i < nTabs; i++)
            {
                var bd = Guilds.Boards[i];
                // The "fenda" tab falls back to the rift icon when its own rank texture is not
                // available.
                var icn = bd == "fenda" && !Art2D.Tex("ic_rank_fenda") ? "ic_rift2" : "ic_rank_" + bd;
                if (IconButton(new Rect(b.x + i * (tw + 6), b.y, tw, 46), icn,
                    Guilds.BoardName[i], rankBoard == bd, true, 15))
                {
                    // Switching tabs resets the scroll and forces a new request on the next frame.
                    rankBoard = bd;
                    rankAsk = -99;
                    rankScroll = Vector2.zero;
                }
            }
            // An unknown board gives index -1, which leaves the description text blank.
            var boardIdx = System.Array.IndexOf(Guilds.Boards, rankBoard);
            Ui.Label(new Rect(b.x, b.y + 56, b.width - 420, 30),
                "<size=16>" + (boardIdx >= 0 ? Guilds.BoardText[boardIdx] : "") + "  <color=#9aa6b5>Temporada " + Mathf.Max(1, view.N)
                + " • os " + Rules.RankTop + " primeiros</color></size>", bodyMid);
            // rankFac 0 is the general board and 1 is the player's own faction. Either choice
            // forces a new request.
            if (Ui.Button(new Rect(b.xMax - 420 + 10, b.y + 54, 200, 40), "<size=15>Geral</size>", rankFac == 0))
            {
                rankFac = 0;
                rankAsk = -99;
            }
            if (Ui.Button(new Rect(b.xMax - 204, b.y + 54, 200, 40), "<size=15>Minha facção</size>", rankFac == 1))
            {
                rankFac = 1;
                rankAsk = -99;
            }

            var listRect = new Rect(b.x, b.y + 104, b.width, b.height - 104 - 50);
            Tint(listRect, new Color(0.02f, 0.035f, 0.06f, 0.55f));
            // RankData can still hold a different board or filter from an earlier request. Its
            // rows are used only when both match the current selection; otherwise an empty list
            // and a loading label are shown.
            var fresh = view.Board == rankBoard && view.Fac == rankFac;
            var list = fresh ? view.Rows : new List<RankRow>();
            rankScroll = GUI.BeginScrollView(listRect, rankScroll, new Rect(0, 0, listRect.width - 24f, Mathf.Max(listRect.height, list.Count * rh)));
            if (!fresh)
                Ui.Label(new Rect(12, 10, 500, 30), "Carregando o placar...", Ui.Body);
            else if (list.Count == 0)
                Ui.Label(new Rect(12, 10, listRect.width - 40, 30), "<size=16>Ninguém pontuou ainda nesta temporada.</size>", Ui.Small);
            // The name that highlights "you" depends on the board: the guild name, the league
            // team, or the player's own name.
            var myName = rankBoard == "guild" ? Net.I.Self.Guild : rankBoard == "liga" ? LeagueData.MyTeam : Net.I.Self.Name;
            for (var i = 0; i < list.Count; i++)
            {
                var row = list[i];
                var r = new Rect(6, i * rh, listRect.width - 36f, 38);
                if (r.yMax < rankScroll.y || r.y > rankScroll.y + listRect.height)
                    continue;
                var isMe = row.Name == myName;
                Ui.Fill(r, isMe ? new Color(0.95f, 0.78f, 0.36f, 0.20f) : new Color(1, 1, 1, i % 2 == 0 ? 0.04f : 0));
                // Positions 1 to 3 get a medal icon. Any other position, or a medal that fails to
                // draw, shows the number as text instead.
                var medal = row.Pos == 1 ? "ic_medal_gold" : row.Pos == 2 ? "ic_medal_silver" : row.Pos == 3 ? "ic_medal_bronze" : null;
                if (medal == null || !Art2D.DrawFit(new Rect(r.x + 8, r.y + 4, 30, 30), medal))
                    Ui.Label(new Rect(r.x, r.y, 46, r.height), "<size=16><b>" + row.Pos + "º</b></size>", Ui.Center);
                Ui.Label(new Rect(r.x + 56, r.y, r.width * 0.60f, r.height),
                    "<size=16>" + Tag(row.Tag, row.Faction) + " <b><color=#" + Hex(Ui.FactionColor(row.Faction)) + ">"
                    + row.Name + "</color></b>" + (isMe ? "  <color=#8a93a0>(você)</color>" : "") + "</size>", bodyMid);
                Ui.Label(new Rect(r.xMax - 220, r.y, 210, r.height),
                    "<size=16><b>" + Prata(row.Pts) + "</b></size>", Ui.Right);
            }
            GUI.EndScrollView();
            // Opening the league returns at once, so the footer is not drawn over the new panel.
            if (IconButton(new Rect(b.xMax - 300, b.yMax - 46, 300, 44), "ic_league", "Liga de Cristal", false, true, 15))
            {
                ShowLeague();
                return;
            }
            // The footer is blank while the board is loading. A MePos above zero means the player
            // or guild appears on the board.
            Ui.Label(new Rect(b.x, b.yMax - 42, b.width - 320, 40), !fresh ? "" : view.MePos > 0
                ? "<size=16>" + (rankBoard == "guild" ? "Sua guilda" : "Você") + ": <b>" + view.MePos + "º</b> com " + Prata(view.MePts) + " pontos</size>"
                : "<size=16><color=#9aa6b5>" + (rankBoard == "guild" ? "Sua guilda ainda não pontuou nesta temporada." : "Você ainda não pontuou neste placar.") + "</color></size>", bodyMid);
        }

        [HudEv("tax")]
        private void OnTaxEv(Ev e)
        {
            // e.A is the amount, e.S the item id (shown as the item name when GameData knows it,
            // otherwise as the raw id) and e.B the tax percent. taxT0 starts the 2.5-second notice
            // drawn in DrawTerrHud.
            taxText = "−" + e.A + " " + (GameData.Item(e.S)?.Name ?? e.S) + " (imposto " + e.B + "%)";
            taxT0 = Time.time;
            Feed(taxText, new Color(1f, 0.62f, 0.45f));
            // The floating number appears 2.2 units ahead of the player and 1.6 up, and only when
            // a player object exists.
            if (Game.I.Player)
                FloatNumber(Game.I.Player.transform.position + Game.I.Player.transform.forward * 2.2f + Vector3.up * 1.6f,
                    "−" + e.A + " (imposto)", new Color(1f, 0.62f, 0.45f), 0.9f);
        }

        // ===================================================== território (HUD)

        [HudEv("terr")]
        private void OnTerrEv(Ev e)
        {
            // S is expected to be "tag|guild|zone". Null is treated as an empty string, and fewer
            // than three fields means no toast.
            var kv = (e.S ?? "").Split('|');
            if (kv.Length < 3)
                return;
            Toast("Torre de Domínio tomada!", "[" + kv[0] + "] " + kv[1] + " agora domina " + kv[2] + ".");
            Sfx.Play("level", 0.9f);
        }

        [HudDraw(Order = 45)]
        private void DrawTerrHud()
        {
            // TerrNow describes one zone's territory. The HUD is drawn only when that zone is the
            // loaded one and a player exists.
            var h = TerrNow;
            var player = Game.I.Player;
            if (h.Zone == "" || Game.I.LoadedZone != h.Zone || !player)
            {
                // terrSeen is cleared only after the loaded zone changes, so the arrival banner
                // replays on the next visit. It does not replay when the player object is merely
                // missing for a moment.
                if (Game.I.LoadedZone != terrSeen)
                    terrSeen = "";
                return;
            }
            MakeChatStyles();
            // The first frame in a new territory zone starts the 6-second banner timer.
            if (terrSeen != h.Zone)
            {
                terrSeen = h.Zone;
                terrBannerT0 = Time.time;
            }
            // o toast da torre disputada não compete com a faixa do território
            if (Time.time - toastT0 < 4.5f && Time.time - terrBannerT0 < 0.1f)
                terrBannerT0 = Time.time;
            // sinceArr is the time since the banner timer started. The contested-tower toast check
            // above can push that start forward while the toast is on screen.
            var sinceArr = Time.time - terrBannerT0;
            var cx = Ui.W * 0.5f;
            var zoneD = Flat(player.transform.position, h.X, h.Z);
            // The player counts as inside within the HUD radius, or within the larger siege radius
            // while the capture window is open.
            var dentro = zoneD <= Rules.TerrHudR || (h.Open && zoneD <= Rules.TerrSiegeR);
            // banner "Território de X" nos 6s após chegar à zona (mais abaixo
            // quando dentro do perímetro, sob o rótulo da torre)
            if (sinceArr < 6f && Panel == "")
            {
                var bk = GUI.color;
                // The banner fades in over the first third of a second (×3) and fades out over the
                // last two thirds (×1.5). Example: at 5.5 s the alpha is min(16.5, 0.75) = 0.75.
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(Mathf.Min(sinceArr * 3f, (6f - sinceArr) * 1.5f)));
                // Inside the perimeter the banner sits at y 226 instead of 196, below the tower
                // pill that ends at y 190.
                var strip = new Rect(cx - 380, dentro ? 226 : 196, 760, 64);
                if (!Art2D.Draw(strip, "banner_zone"))
                    Ui.Fill(strip, new Color(0.02f, 0.03f, 0.05f, 0.72f));
                // TopUsed is raised past the banner so other top-of-screen HUD elements stack
                // below it.
                TopUsed = Mathf.Max(TopUsed, strip.yMax + 6);
                // With no owner, the line names the tower as unowned. Mine adds the gather bonus
                // as a percent, for example a bonus of 0.1 shows +10%.
                var line = h.Owner != ""
                    ? "Território de " + Tag(h.OwnerTag, h.OwnerFac) + " " + h.Owner + " — imposto de coleta " + h.Tax + "%"
                      + (h.Mine ? " (sua guilda: +" + Mathf.RoundToInt(Rules.TerrGatherBonus * 100) + "% de coleta)" : "")
                    : "Torre de Domínio de " + h.Name + " — sem dono";
                Ui.Shadow(strip, "<size=21><b>" + line + "</b></size>", Ui.Center);
                GUI.color = bk;
            }
            // rótulo persistente dentro do perímetro (e próximo à torre)
            if (dentro && Panel == "")
            {
                var pill = new Rect(cx - 300, 112, 600, 78);
                Ui.Fill(pill, new Color(0.02f, 0.03f, 0.05f, 0.74f));
                Ui.Frame(pill, h.Open ? new Color(1f, 0.45f, 0.35f, 0.8f) : Ui.Line);
                // The extra 36 px covers the 26 px siege warning and its 4 px gap, drawn only
                // inside the siege radius during an open window.
                TopUsed = Mathf.Max(TopUsed, pill.yMax + (h.Open && zoneD <= Rules.TerrSiegeR ? 36 : 8));
                Art2D.DrawFit(new Rect(pill.x + 10, pill.y + 10, 30, 30), h.Open ? "ic_terr_war" : "ic_terr");
                var who = "Torre de Domínio" + (h.OwnerTag != "" ? " " + Tag(h.OwnerTag, h.OwnerFac) : " <color=#9aa6b5>(sem dono)</color>");
                // State codes matter only while the window is open: 4 captain alive, 1 capturing,
                // 2 contested, 3 owner undoing, anything else a free circle. The countdown comes
                // from h.Left.
                var state = !h.Open ? "<color=#9aa6b5>fora da janela</color>"
                    : h.State == 4 ? "<color=#ffb080>Capitão vivo</color>"
                    : h.State == 1 ? "<color=#ffd060>capturando</color>"
                    : h.State == 2 ? "<color=#ff8a7a>DISPUTADO</color>"
                    : h.State == 3 ? "<color=#8fd0ff>o dono está desfazendo</color>" : "círculo livre";
                Ui.Label(new Rect(pill.x + 48, pill.y + 6, pill.width - 60, 30),
                    "<size=17><b>" + who + "</b>   " + state + (h.Open ? "   <color=#ff8a7a>" + Ui.Mmss(h.Left) + "</color>" : "") + "</size>",
                    bodyMid);
                // The bar takes the colour of the faction making progress, or gold when SideFac is
                // 0. Its label is empty at zero progress.
                var barC = h.SideFac != 0 ? Ui.FactionColor(h.SideFac) : Ui.Gold;
                Ui.Bar(new Rect(pill.x + 12, pill.y + 44, pill.width - 24, 24), h.Prog, barC,
                    h.Prog > 0 ? (h.SideTag != "" ? "[" + h.SideTag + "] " : "") + Mathf.RoundToInt(h.Prog * 100) + "%" : "");
                if (h.Open && zoneD <= Rules.TerrSiegeR)
                {
                    // aviso de zona de cerco logo abaixo do pill
                    if (siegeStyle == null || siegeBase != Ui.Center)
                    {
                        siegeBase = Ui.Center;
                        siegeStyle = new GUIStyle(Ui.Center) { wordWrap = false, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
                    }
                    var warn = new Rect(cx - 420, pill.yMax + 4, 840, 26);
                    Ui.Fill(warn, new Color(0.1f, 0.02f, 0.02f, 0.55f));
                    Ui.Shadow(warn, "<size=15><b>ZONA DE CERCO</b> — quem não é da sua guilda nem do seu grupo é inimigo</size>",
                        siegeStyle, new Color(1f, 0.6f, 0.5f));
                }
            }
            // The tax notice from OnTaxEv shows for 2.5 seconds at 62% of screen height, and only
            // when no panel is open.
            if (Time.time - taxT0 < 2.5f && Panel == "")
                Ui.Shadow(new Rect(cx - 300, Ui.H * 0.62f, 600, 28), "<size=17>" + taxText + "</size>", Ui.Center, new Color(1f, 0.62f, 0.45f));
            // renascimento na Torre de Domínio (nas torres disputadas)
            var s = Net.I.Self;
            // The button is shown only when the player is dead but not downed and the territory
            // allows a respawn. It sends the same message as the T key in StepGuildas.
            if (s.Dead && !s.Down && h.Respawn && Ui.Button(new Rect(cx - 170, Ui.H * 0.70f, 340, 56), "Renascer na torre (T)", true, true))
                Net.I.Send("terr_respawn");
        }

        [HudUpdate]
        private void StepGuildas()
        {
            // a torre disputada te faz renascer no círculo dela (T)
            var self = Net.I.Self;
            // The Chatting check keeps a T typed into chat from triggering a respawn.
            if (self.Dead && !self.Down && TerrNow.Respawn && !Chatting && Input.GetKeyDown(KeyCode.T))
                Net.I.Send("terr_respawn");
            // nomes da torre: a guilda e o progresso do cerco vêm do servidor
            if (Game.I.Entities)
                foreach (var en in Net.I.Ents)
                {
                    // Only NPC-node entities whose kind starts with "terr_" are synced. The view's
                    // name is set from the server name whenever they differ, with null becoming
                    // "".
                    if (en.T != EntKind.NpcNode || en.K == null || !en.K.StartsWith("terr_"))
                        continue;
                    var v = Game.I.Entities.Get(en.Id);
                    if (v && v.Name != en.N)
                        v.Name = en.N ?? "";
                }
            StepTowerArt();
            // o mapa mostra os donos das torres (a cada 30s, só com o mapa aberto)
            if (Panel == "map" && Time.unscaledTime - gxAsk > 30f)
            {
                gxAsk = Time.unscaledTime;
                Net.I.Send("terr_view");
            }
        }
        // rótulo da bandeira: nas zonas de território, a Torre de Domínio com a guilda dona
        private static string FlagLabel(ZoneDef z, FlagDef f)
        {
            // Zones without a territory definition keep the plain flag label. For the current zone
            // the owner tag comes from TerrNow, otherwise from the TerrData rows, and it is ""
            // when neither has one.
            if (GameData.Terr(z.Id) == null)
                return "Bandeira " + f.Name;
            var owner = TerrNow.Zone == z.Id
                ? TerrNow.OwnerTag
                : TerrData.Rows.FirstOrDefault(r => r.Zone == z.Id)?.OwnerTag ?? "";
            return "Torre de Domínio" + (owner != "" ? " [" + owner + "]" : " (sem dono)");
        }

        // ----------------------------------- torres de domínio e estandartes

        private void StepTowerArt()
        {
            var z = Game.I.Zone;
            if (!z || z.Def == null)
                return;
            // Only zones whose Tpl is empty and which have a territory definition get a tower.
            var def = z.Def.Tpl == "" ? GameData.Terr(z.Def.Id) : null;
            if (def == null)
                return;
            // The tower is rebuilt when it is missing or the zone object has changed. Setting
            // towerFac to -1 forces the banners below to be rebuilt in the same call.
            if (!towerRoot || towerZone != z)
            {
                if (towerRoot)
                    Destroy(towerRoot);
                towerRoot = BuildTower(z, def);
                towerZone = z;
                towerFac = -1;
            }
            // The faction is 0 unless TerrNow describes this zone. Banners are destroyed and
            // rebuilt only when the owning faction changes.
            var fac = TerrNow.Zone == def.Zone ? TerrNow.OwnerFac : 0;
            if (fac != towerFac)
            {
                towerFac = fac;
                if (towerBanners)
                    Destroy(towerBanners);
                towerBanners = BuildBanners(towerRoot.transform, def, fac);
            }
        }

        /// <summary>
        /// Places a point at the terrain height that ZoneRuntime.GroundY returns for that x and z.
        /// </summary>
        private static Vector3 OnGround(float x, float z) =>
            new Vector3(x, ZoneRuntime.GroundY(x, z, 600f), z);

        /// <summary>
        /// Destroys every Collider in the object's hierarchy, inactive children included, so the
        /// spawned art adds no collision.
        /// </summary>
        private static void NoColliders(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                Destroy(c);
        }

        /// <summary>
        /// The root sits at the tower coordinates. The model is placed 20 units further along Z on
        /// the ground and turned 180°, and a primitive tower is built when the art fails to spawn.
        /// </summary>
        private static GameObject BuildTower(ZoneRuntime z, TerrDef def)
        {
            var root = new GameObject("Torre de Domínio " + def.Zone);
            root.transform.SetParent(z.transform, false);
            root.transform.position = OnGround(def.X, def.Z);
            var at = OnGround(def.X, def.Z + 20f);
            var model = Art.Spawn("terr_tower", at, Quaternion.Euler(0, 180, 0), root.transform);
            if (model)
                NoColliders(model);
            else
            {
                // plano B: torre de pedra escura com ameias
                var mat = Mats.Lit(new Color(0.42f, 0.40f, 0.38f));
                var t = new GameObject("Torre (plano B)").transform;
                t.SetParent(root.transform, false);
                t.position = at;
                Mats.Prim(PrimitiveType.Cylinder, t, Vector3.up * 6, new Vector3(7, 6, 7), mat, false);
                Mats.Prim(PrimitiveType.Cylinder, t, Vector3.up * 12.4f, new Vector3(8.4f, 0.4f, 8.4f), mat, false);
                // Eight merlons sit at 45° (π/4) steps on a 3.8-unit radius at height 13.2.
                for (var i = 0; i < 8; i++)
                {
                    var a = i * Mathf.PI * 0.25f;
                    Mats.Prim(PrimitiveType.Cube, t, new Vector3(Mathf.Sin(a) * 3.8f, 13.2f, Mathf.Cos(a) * 3.8f), new Vector3(1.2f, 1.2f, 1.2f), mat, false);
                }
            }
            return root;
        }

        /// <summary>os dois estandartes (um de cada lado da porta), na cor
        /// da facção dona da torre</summary>
        private static GameObject BuildBanners(Transform root, TerrDef def, int fac)
        {
            var go = new GameObject("Estandartes");
            go.transform.SetParent(root, false);
            // side takes the values -1 and +1, giving one banner 10 units to each side in X, 13
            // units along Z. The prefab suffix clamps the faction to 0..2.
            for (var side = -1; side <= 1; side += 2)
            {
                var bannerAt = OnGround(def.X + side * 10f, def.Z + 13f);
                var b = Art.Spawn("terr_banner_" + Mathf.Clamp(fac, 0, 2),
                    bannerAt, Quaternion.Euler(0, 180, 0), go.transform);
                if (b)
                    NoColliders(b);
                else
                {
                    // plano B: mastro e pano na cor da facção (e da torre)
                    var t = new GameObject("Estandarte (plano B)").transform;
                    t.SetParent(go.transform, false);
                    t.position = bannerAt;
                    Mats.Prim(PrimitiveType.Cylinder, t, Vector3.up * 3f, new Vector3(0.22f, 3f, 0.22f),
                        Mats.Lit(new Color(0.30f, 0.24f, 0.18f)), false);
                    // The fallback cloth is gray for an unowned tower (faction 0) and the faction
                    // colour otherwise.
                    Mats.Prim(PrimitiveType.Cube, t, new Vector3(0.9f, 4.8f, 0), new Vector3(1.6f, 2.2f, 0.06f),
                        Mats.Glow(fac == 0 ? Color.gray : Ui.FactionColor(fac), 1.2f), false);
                }
            }
            return go;
        }

        // ------------------------------------ ilha: lotes da fazenda

        /// <summary>o bioma da fazenda (os lotes são deles)</summary>
        private static bool IlhaOn => Game.I && Game.I.Zone && Game.I.Zone.Def != null && Game.I.Zone.Def.Kind == "farm";

        /// <summary>
        /// Counts the owned lots whose build id is found in FarmBuilds with the given category; ids
        /// not in FarmBuilds are ignored.
        /// </summary>
        private static int IlhaCount(SelfState s, string cat)
        {
            var n = 0;
            foreach (var id in s.FarmLots)
                if (GameData.FarmBuilds.TryGetValue(id, out var f) && f.Cat == cat)
                    n++;
            return n;
        }

        /// <summary>
        /// Returns level 0 for a null level list or a lot index outside it.
        /// </summary>
        private static int IlhaLv(SelfState s, int lot) =>
            s.FarmLv == null || lot < 0 || lot >= s.FarmLv.Count ? 0 : s.FarmLv[lot];

        /// <summary>itens guardados na casa (o depósito da ilha)</summary>
        private static int IlhaHouseHave(SelfState s, string id)
        {
            // Returns 0 outside a farm zone or with no house. Otherwise it sums every stack that
            // has the id.
            if (!IlhaOn || s.House == null)
                return 0;
            var n = 0;
            foreach (var st in s.House)
                if (st.Id == id)
                    n += st.N;
            return n;
        }

        /// <summary>a receita na versão da ilha quando se está na fazenda</summary>
        private static RecipeDef IlhaRecipe(RecipeDef r) => IlhaOn ? GameData.IslandRecipe(r) : r;
        /// <summary>
        /// Replaces each recipe in the list in place, and only while on the farm.
        /// </summary>
        private static void IlhaRecipes(System.Collections.Generic.List<RecipeDef> l)
        {
            if (IlhaOn)
                for (var i = 0; i < l.Count; i++)
                    l[i] = GameData.IslandRecipe(l[i]);
        }

        /// <summary>o lote da estação da fazenda aberta (-1 em outros NPCs)</summary>
        private int IlhaShopLot()
        {
            // Parses the lot number after the prefix, for example "farm_station_3" gives 3. A
            // non-numeric suffix, another NPC or a non-farm zone gives -1.
            const string P = "farm_station_";
            return IlhaOn && npc != null && npc.Id != null && npc.Id.StartsWith(P) && int.TryParse(npc.Id.Substring(P.Length), out var l) ? l : -1;
        }

        /// <summary>percentual com uma casa decimal e vírgula</summary>
        private static string Pct1(float v) => (v * 100).ToString("0.#").Replace('.', ',') + "%";
    }
}
