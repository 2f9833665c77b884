/*
 * Handles the Crystal League page. ShowLeague opens the panel and requests the state right away.
 * StepLiga runs on each HUD update and sends "league_view" again every 4 s of unscaled time while
 * the panel stays open. DrawLeague draws everything from LeagueData: the header, the own-team or
 * sign-up block, the result log and the season table. After a button sends a league action it sets
 * lgAsk to -99, so the next StepLiga refreshes at once.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Tides {
  // Página da Liga de Cristal: placar da temporada, inscrição do grupo, regras e os últimos
  // resultados. Enquanto aberta, o painel pede o estado ao servidor a cada 4 s.
  public sealed partial class Hud {

    /// <summary>
    /// The request time is stamped together with the immediate "league_view", so the first periodic
    /// refresh comes 4 s later. Opening also clears the NPC and the selection.
    /// </summary>
    public void ShowLeague() {
      Panel = "liga"; npc = null; selected = -1; lgAsk = Time.unscaledTime;
      Net.I.Send("league_view");
    }

    [HudUpdate]
    void StepLiga() {
      // A crafting station named "liga" is sent to this panel instead. Station is cleared first,
      // so the redirect happens only once.
      if (Panel == "craft" && Station == "liga") { Station = ""; ShowLeague(); }
      if (Panel != "liga") return;
      // Unscaled time keeps the polling going whatever the time scale is. Example: lgAsk 10 and
      // now 14.5 gives 4.5 > 4, so it sends and stores 14.5. With lgAsk at -99 it sends on the
      // very next frame.
      if (Time.unscaledTime - lgAsk > 4) { lgAsk = Time.unscaledTime; Net.I.Send("league_view"); }
    }

    [HudPanel("liga", "Liga de Cristal")]
    void DrawLeague(Rect b) {
      LeagueView lg = LeagueData;
      SelfState s = Net.I.Self;
      float now = Net.I.ServerNow;
      MakeChatStyles();
      // Ver 0 means no league state has arrived yet. The method returns before any layout is done.
      if (lg.Ver == 0) { Ui.Label(new Rect(b.x, b.y, 600, 30), "Carregando a Liga...", Ui.Body); return; }

      // Cabeçalho: temporada, estado da noite e as regras.
      float lw = Mathf.Min(620, b.width * 0.42f);
      // The left column is min(620, 42% of the width) wide. For a width of 1200 that is 504.
      Rect head = new Rect(b.x, b.y, lw, 174);
      Art2D.Panel(head, "hud_panel_soft", 16);
      if (!Art2D.DrawFit(new Rect(head.x + 16, head.y + 18, 64, 64), "ic_league"))
        Ui.Label(new Rect(head.x + 10, head.y + 30, 76, 40), "<size=13><b><color=#7fe6ff>LIGA</color></b></size>", Ui.Center);
      Ui.Label(new Rect(head.x + 96, head.y + 12, lw - 110, 30), "<b>Liga de Cristal</b>  <size=15>Temporada " + lg.Season + "</size>", Ui.H2);
      // The state is picked in this order: night running, then check-in open, then a scheduled
      // night, then nothing. During check-in only the last space-separated token of Next is shown.
      // The countdown uses NextAt minus server time.
      string state = lg.Night ? "<color=#ff8a7a><b>NOITE EM ANDAMENTO</b></color> — rodada " + lg.Round + " de " + lg.Rounds
        : lg.Checkin ? "<color=#7fdc8a><b>Confirmação aberta</b></color> — a noite começa às " + (lg.Next != "" ? lg.Next.Split(' ').Last() : "")
        : lg.Next != "" ? "Próxima noite: <b>" + lg.Next + "</b> (em " + LeftText(lg.NextAt - now) + "); confirmação 30 min antes"
        : "Nenhuma noite marcada";
      Ui.Label(new Rect(head.x + 96, head.y + 46, lw - 110, 50), "<size=16>" + state + "</size>", Ui.Small);
      Ui.Label(new Rect(head.x + 16, head.y + 100, lw - 32, 70), "<size=14><color=#c9d1dc>Quarta 21:45, sábado e domingo 16:45. Times de uma guilda ou de um grupo; " + Rules.LeagueRounds + " rodadas por noite, pareadas pela tabela. Vitória " + Rules.LeagueWinPts + " pontos, " + Rules.LeagueWinSeason + " de temporada para a guilda e " + Prata(Rules.LeagueWinSilver) + " de prata por jogador; derrota " + Rules.LeagueLossPts + " ponto. Equipamento nivelado da arena.</color></size>", Para(14));
      float y = head.yMax + 16;

      // A non-empty MyTeam means the player already belongs to a registered team.
      if (lg.MyTeam != "") {
        // Já inscrito: o time, a presença da noite e sair/desfazer.
        LeagueRow mine = lg.Rows.FirstOrDefault(r => r.Mine);
        // mine can be null if no row has Mine set. In that case only the team name is shown, and
        // the tag in brackets appears only when it is not empty.
        Ui.Label(new Rect(b.x, y, lw, 30), "<b>Seu time: " + lg.MyTeam + "</b>" + (mine != null && mine.Tag != "" ? "  [" + mine.Tag + "]" : ""), Ui.H2);
        y += 36;
        if (mine != null) {
          Ui.Label(new Rect(b.x, y, lw, 54), "<size=15>Capitão " + mine.Captain + "  •  " + string.Join(", ", mine.Members) + "</size>", Ui.Small);
          y += 58;
        }
        Ui.Label(new Rect(b.x, y, lw, 28), "<size=16>" + (lg.MyPresent ? "<color=#7fdc8a>Presença confirmada para esta noite.</color>" : lg.Checkin ? "<color=#ffd27a>Presença ainda não confirmada.</color>" : "A presença se confirma nos 30 min antes da noite.") + "</size>", bodyMid);
        y += 36;
        float bw = (lw - 12) / 2;
        // Because of &&, the button is drawn only for the captain. It is enabled only while
        // check-in is open and presence is not yet confirmed.
        if (lg.Captain && Ui.Button(new Rect(b.x, y, bw, 56), "Confirmar presença", true, lg.Checkin && !lg.MyPresent)) {
          Net.I.Send("league_join"); Sfx.Play("chest", 0.6f); lgAsk = -99;
        }
        // Captains and members send the same "league_leave". Only the label is different.
        if (Ui.Button(new Rect(b.x + bw + 12, y, bw, 56), lg.Captain ? "Desfazer o time" : "Sair do time", false, true)) {
          Net.I.Send("league_leave"); lgAsk = -99;
        }
        y += 70;
      } else {
        // Sem time: o líder do grupo inscreve com um nome.
        Ui.Label(new Rect(b.x, y, lw, 30), "<b>Inscrever o seu grupo</b>", Ui.H2);
        y += 36;
        Ui.Label(new Rect(b.x, y, lw, 46), "<size=15>O líder do grupo (" + Rules.LeagueMinMembers + " a " + Rules.LeagueMaxMembers + " jogadores) inscreve, perto do Mestre da Arena. Todos da mesma guilda = os pontos vão para ela.</size>", Ui.Small);
        y += 50;
        // A null name becomes "". The field takes at most 20 characters.
        lgName = GUI.TextField(new Rect(b.x, y, 360, 54), lgName ?? "", 20, Ui.Field);
        string name = Social.CleanGuildName(lgName);
        // The party count is raised to at least 1, so a solo player counts as 1. With a minimum of
        // 3 and an empty party, 1 < 3, so the button stays disabled.
        bool fewMembers = Mathf.Max(1, s.Party.Count) < Rules.LeagueMinMembers;
        bool ok = Social.ValidGuildName(name) && !fewMembers;
        if (Ui.Button(new Rect(b.x + 372, y, 220, 54), "Inscrever", true, ok)) {
          // The cleaned name is sent, not the raw text from the field.
          Net.I.Send("league_join", null, 0, 0, name); Sfx.Play("chest", 0.6f); lgAsk = -99;
        }
        y += 64;
        Ui.Label(new Rect(b.x, y, lw, 26), "<size=14><color=#9aa6b5>" + (fewMembers ? "Forme um grupo de " + Rules.LeagueMinMembers + " ou mais (P) para inscrever." : "Nome do time: 3 a 20 letras.") + "</color></size>", bodyMid);
        y += 34;
      }

      // Últimos resultados, embaixo à esquerda.
      Ui.Label(new Rect(b.x, y, lw, 28), "<b>Últimos resultados</b>", Ui.Body);
      y += 30;
      Rect log = new Rect(b.x, y, lw, b.yMax - y);
      Tint(log, new Color(0.02f, 0.035f, 0.06f, 0.55f));
      // The content is at least as tall as the view and grows by 42 px per entry, so scrolling
      // appears only on overflow. The width is reduced by 24 px for the scrollbar.
      lgLogScroll = GUI.BeginScrollView(log, lgLogScroll, new Rect(0, 0, log.width - 24, Mathf.Max(log.height, lg.Log.Count * 42f)));
      if (lg.Log.Count == 0) Ui.Label(new Rect(8, 6, log.width - 40, 26), "<size=14><color=#9aa6b5>Nenhuma partida nesta temporada.</color></size>", bodyMid);
      for (int i = 0; i < lg.Log.Count; i++)
        Ui.Label(new Rect(8, i * 42 + 3, log.width - 40, 38), "<size=14>" + lg.Log[i] + "</size>", Para(14));
      GUI.EndScrollView();

      // Tabela da temporada, à direita.
      Rect table = new Rect(b.x + lw + 30, b.y, b.width - lw - 30, b.height);
      Ui.Label(new Rect(table.x, table.y, table.width, 30), "<b>Tabela</b>", Ui.H2);
      Ui.Label(new Rect(table.x, table.y + 32, table.width, 36), "<size=14><color=#9aa6b5>1º, 2º e 3º no fim da temporada: título e " + Prata(Rules.LeagueTopSilver[0]) + " / " + Prata(Rules.LeagueTopSilver[1]) + " / " + Prata(Rules.LeagueTopSilver[2]) + " de prata por time</color></size>", Para(14));
      Rect list = new Rect(table.x, table.y + 72, table.width, table.height - 72);
      Tint(list, new Color(0.02f, 0.035f, 0.06f, 0.55f));
      // The table uses the same rule with 44 px rows.
      lgScroll = GUI.BeginScrollView(list, lgScroll, new Rect(0, 0, list.width - 24, Mathf.Max(list.height, lg.Rows.Count * 44f)));
      if (lg.Rows.Count == 0) Ui.Label(new Rect(10, 8, list.width - 40, 30), "<size=16>Nenhum time inscrito ainda.</size>", Ui.Small);
      for (int i = 0; i < lg.Rows.Count; i++) {
        LeagueRow t = lg.Rows[i];
        Rect line = new Rect(6, i * 44, list.width - 36, 42);
        // Rows outside the scrolled window are skipped. At scroll 300 with a height of 400, only
        // rows 6 to 15 pass this test.
        if (line.yMax < lgScroll.y || line.y > lgScroll.y + list.height) continue;                          // fora da vista
        Ui.Fill(line, t.Mine ? new Color(0.95f, 0.78f, 0.36f, 0.2f) : new Color(1, 1, 1, i % 2 == 0 ? 0.04f : 0));
        // A medal is shown only for a team that has played games and is in positions 1 to 3. If
        // the art is missing, the position is drawn as text instead.
        string medal = t.Games > 0 && t.Pos <= 3 ? (t.Pos == 1 ? "ic_medal_gold" : t.Pos == 2 ? "ic_medal_silver" : "ic_medal_bronze") : null;
        if (medal == null || !Art2D.DrawFit(new Rect(line.x + 8, line.y + 6, 30, 30), medal))
          Ui.Label(new Rect(line.x, line.y, 46, line.height), "<size=16><b>" + t.Pos + "º</b></size>", Ui.Center);
        // The name color is the faction color moved 35% toward white.
        Ui.Label(new Rect(line.x + 54, line.y, line.width * 0.5f, line.height), "<size=16>" + Tag(t.Tag, t.Faction) + " <b><color=#" + Hex(Color.Lerp(Ui.FactionColor(t.Faction), Color.white, 0.35f)) + ">" + t.Name + "</color></b>" + (t.Present ? "  <color=#7fdc8a>✓ presente</color>" : "") + "</size>", bodyMid);
        Ui.Label(new Rect(line.x + line.width * 0.55f, line.y, line.width * 0.25f, line.height), "<size=15>" + t.Wins + "V " + t.Losses + "D  <color=#9aa6b5>(" + t.Games + ")</color></size>", bodyMid);
        Ui.Label(new Rect(line.xMax - 140, line.y, 130, line.height), "<size=17><b>" + t.Pts + "</b> pts</size>", Ui.Right);
      }
      GUI.EndScrollView();
    }
  }
}
