/*
 * Draws three arena screens with immediate-mode GUI calls: a card for each arena mode, the
 * player's arena record, and the end-of-match scoreboard. Each screen reads the ArenaState or
 * ArenaResult snapshot held under Net.I.Self and sends plain command strings through Net.I.Send.
 * The rest of the file covers shared HUD work: building the cached GUIStyles, placing the bottom
 * bar and status panel, a GUI matrix rotation helper, the status panel itself, and skill slot and
 * tag drawing. Layout calls MakeStyles first, so any code that reads the s* style fields depends
 * on Layout or MakeStyles having run. DrawStatus also reads statusTop, which Layout sets. The
 * record panel opens the scoreboard by setting Panel to "arenafim", the id DrawArenaEnd is
 * registered under.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>Cartão de um modo da arena: mecânica, prêmios e fila.</summary>
        private void ArenaCard(Rect r, ArenaState a, float now, string mode)
        {
            // Only the exact string "arena_rank" counts as ranked. Every other mode string is
            // drawn with the casual arena's icon, text and rewards.
            bool rank = mode == "arena_rank";
            // a.Queue holds the mode the player is queued for. The gold frame and the leave button
            // appear only on the card whose mode matches it.
            bool mine = a.Queue == mode;
            Art2D.Panel(r, "hud_panel_soft", 16);
            if (mine) Ui.Frame(r, Ui.Gold, 2f);

            IconOr(new Rect(r.x + 16f, r.y + 16f, 72f, 72f), rank ? "ic_arena_rank" : "ic_arena", rank ? "R" : "A", Ui.Gold, rank ? "ic_agenda_arena_rank" : null);
            Ui.Label(new Rect(r.x + 104f, r.y + 12f, r.width - 330f, 32f), "<size=24><b>" + ArenaProto.ModeName(mode) + "</b></size>", ClipLine());
            // The casual card always says it is open all day. Only the ranked card depends on the
            // server-sent RankOpen flag.
            string when = rank ? (a.RankOpen ? "<color=#7fdc8a><b>ABERTA AGORA</b></color>" : "<color=#ff9a7a>fechada agora</color>") : "<color=#7fdc8a>aberta o dia todo</color>";
            // The queue count shown is QueueRankN for the ranked card and QueueN for any other
            // mode.
            Ui.Label(new Rect(r.x + 104f, r.y + 46f, r.width - 330f, 26f), "<size=15>" + when + "   •   " + (rank ? a.QueueRankN : a.QueueN) + " na fila agora</size>", ClipLine());

            // The rule text is built from Rules values, so it follows them when they change.
            // Durations are seconds divided by 60 and rounded with Mathf.RoundToInt, which rounds
            // halves to even: a wait of 150 s shows "2 min". A rank multiplier of 1.25 shows
            // "+25%".
            string mech = rank
                ? "• Sozinho ou em dupla, das 21:30 às 23:00 (hora do servidor). Nunca com Mercenários.\n• Pontuação por formato (3 contra 3 e 5 contra 5): começa em " + Routine.Num(Rules.ArenaRating0) + "; sobe ao vencer e cai ao perder (vale mais contra quem tem mais).\n• As mesmas regras e o mesmo prêmio da Arena, + " + Mathf.RoundToInt((Rules.ArenaRankMul - 1f) * 100f) + "%."
                : "• 5 contra 5 (3 contra 3 se faltar gente); sozinho ou em grupo de até 5. Os times misturam as duas facções.\n• " + Rules.ArenaPoints + " pontos por time e 3 pedras rúnicas: cada pedra sua tira pontos do inimigo; cada abate tira " + Rules.ArenaKillPoints + ". " + Mathf.RoundToInt(Rules.ArenaMatchSec / 60f) + " min.\n• Equipamento nivelado (T" + Rules.ArenaTier + ", maestria " + Rules.ArenaMastery + "): nada se perde. Depois de " + Mathf.RoundToInt(Rules.ArenaWaitBots / 60f) + " min de fila, Mercenários completam os times (prêmio pela metade).";
            Ui.Label(new Rect(r.x + 104f, r.y + PassiveRowH, r.width - 124f, 108f), "<color=#c9d1dc>" + mech + "</color>", Para(14));

            // mul scales every listed win and loss reward for ranked. The first-win honor bonus on
            // the last line is shown unscaled in both modes.
            float mul = rank ? Rules.ArenaRankMul : 1f;
            // Each reward is multiplied before rounding. For example, 30 honor at 1.25 gives 37.5,
            // which rounds to 38.
            string rew =
                "<b>Vitória</b> " + Mathf.RoundToInt(Rules.ArenaWinHonor * mul) + " Honra, " + Mathf.RoundToInt(Rules.ArenaWinSilver * mul) + " prata, " + Mathf.RoundToInt(Rules.ArenaWinPass * mul) + " de Passe   •   <b>Derrota</b> " + Mathf.RoundToInt(Rules.ArenaLoseHonor * mul) + " Honra, " + Mathf.RoundToInt(Rules.ArenaLoseSilver * mul) + " prata\n<color=#f2c75c>Primeira vitória do dia: +" + Rules.ArenaFirstWinHonor + " Honra e o Baú da Arena (pelo Correio)</color>";
            Ui.Label(new Rect(r.x + 104f, r.y + 190f, r.width - 124f, 44f), "<size=15>" + rew + "</size>", Para(15));

            // The action button is anchored to the card's bottom-right corner. Its reason or timer
            // label is placed to its left and right-aligned against it.
            Rect actionRect = new Rect(r.xMax - 216f, r.yMax - SmallSlot, 200f, 50f);
            if (mine)
            {
                if (Ui.Button(actionRect, "Sair da fila", false)) Net.I.Send("queue_leave");
                // Elapsed queue time is now minus a.QueueAt, so both must come from the same
                // clock.
                Ui.Label(new Rect(actionRect.x - 220f, actionRect.y, 210f, actionRect.height), "<size=15>na fila há <b>" + Ui.Mmss(now - a.QueueAt) + "</b></size>", Ui.Right);
            }
            else
            {
                // The first matching condition wins, in this order: in a match, queued elsewhere,
                // leave penalty not yet expired, ranked closed. An empty string means the player
                // may join. A player who is both in a match and penalized sees only "você está
                // numa partida".
                string why = a.In ? "você está numa partida" : a.Queue != "" ? "já está na outra fila" : a.PenaltyUntil > now ? "sem fila por abandono" : rank && !a.RankOpen ? "abre às 21:30" : "";
                bool canJoin = why == "";
                // canJoin is passed as the button's enabled flag, so the button is drawn in every
                // case but clicks only count when there is no reason to block.
                if (Ui.Button(actionRect, "Entrar na fila", true, canJoin)) Net.I.Send("queue_join", mode);
                if (why != "") Ui.Label(new Rect(actionRect.x - 300f, actionRect.y, 290f, actionRect.height), "<size=15><color=#9aa6b5>" + why + "</color></size>", Ui.Right);
            }
        }

        /// <summary>Arena ranqueada: pontuação por formato, escala e honra da arena hoje.</summary>
        private void ArenaRecord(Rect r, SelfState self, ArenaState a, float now)
        {
            Art2D.Panel(r, "hud_panel_soft", 16);
            float pad = 18f;
            float x = r.x + pad, w = r.width - pad * 2f;
            float y = r.y + 12f;
            Ui.Label(new Rect(x, y, w, 30f), "Seu histórico", Ui.H2);
            y += TreeGap;
            // The win rate is guarded for zero games. For example, 7 wins of 12 gives 58.33, which
            // rounds to 58%, and the percentage is hidden entirely while Games is 0.
            int pct = a.Games > 0 ? Mathf.RoundToInt(a.Wins * 100f / a.Games) : 0;
            Ui.Label(new Rect(x, y, w, 28f), "Partidas <b>" + a.Games + "</b>   •   Vitórias <b>" + a.Wins + "</b>" + (a.Games > 0 ? " (" + pct + "%)" : ""), Ui.Body);
            y += TreeGap;
            Ui.Label(new Rect(x, y, w, ChatX), "<size=14><color=#9aa6b5>ARENA RANQUEADA</color></size>", Ui.Body);
            y += 26f;
            // Two fixed passes: pass 0 shows the 3v3 rating and pass 1 shows the 5v5 rating.
            for (int fi = 0; fi < 2; fi++)
            {
                int rating = fi == 0 ? a.Rating3 : a.Rating5;
                // The league index from Rules.ArenaLeague indexes ArenaLeagueName and ArLeagueCol
                // and forms the icon name suffix. The league name's first letter is the icon
                // fallback.
                int li = Rules.ArenaLeague(rating);
                IconOr(new Rect(x, y, 44f, 44f), "ic_arena_league_" + li, Rules.ArenaLeagueName[li].Substring(0, 1), ArLeagueCol[li]);
                Ui.Label(new Rect(x + 56f, y, w - 56f, 44f), (fi == 0 ? "3 contra 3" : "5 contra 5") + ":  <b>" + Routine.Num(rating) + "</b>  " + ArLeague(rating), ClipLine());
                y += 50f;
            }
            // The league thresholds in this line are literal text, not read from Rules, so they
            // must be edited by hand if the league bounds change.
            Ui.Label(new Rect(x, y, w, 44f), "<size=15>Melhor pontuação: <b>" + Routine.Num(a.Best) + "</b>  •  faixas: Ferro, Bronze (900), Prata (1.100), Ouro (1.300), Cristal (1.500)</size>", Para(15));
            y += ChatRowH;
            Ui.Fill(new Rect(x, y, w, 1f), Ui.Line);
            y += 12f;
            Ui.Label(new Rect(x, y, w, 26f), "Honra da arena hoje", Ui.Body);
            y += 30f;
            // The daily honor bar falls back to an empty fill when HonorMax is 0, which avoids a
            // division by zero.
            BarOutlined(new Rect(x, y, w, 26f), a.HonorMax > 0 ? (float)a.HonorDay / a.HonorMax : 0f, "charge_fill",
                "<size=14>" + a.HonorDay + " / " + a.HonorMax + "</size>", new Color(1f, 0.85f, 0.55f, 0.9f));
            y += 38f;
            Ui.Label(new Rect(x, y, w, 48f), a.FirstWin
                ? "<color=#f2c75c>Primeira vitória do dia disponível:</color> +" + Rules.ArenaFirstWinHonor + " Honra e o Baú da Arena."
                : "<color=#9aa6b5>Primeira vitória do dia já recebida.</color>", Para(16));
            y += 56f;
            // The penalty notice appears only while PenaltyUntil is still ahead of now. It pushes
            // later rows down by ChatRowH.
            if (a.PenaltyUntil > now)
            {
                Ui.Label(new Rect(x, y, w, 48f), "<color=#ff9a7a>Você abandonou uma partida: fila liberada em " + Ui.Mmss(a.PenaltyUntil - now) + ".</color>", Para(16));
                y += ChatRowH;
            }

            ArenaResult res = a.Result;
            // A Seq of 0 is treated as "no match result yet", the same test DrawArenaEnd uses
            // before drawing anything.
            if (res != null && res.Seq != 0)
            {
                Ui.Fill(new Rect(x, y, w, 1f), Ui.Line);
                y += 12f;
                // A team value of 2 reads ScoreB as the player's score. Any other value reads
                // ScoreA.
                int mineScore = res.Team == 2 ? res.ScoreB : res.ScoreA, theirScore = res.Team == 2 ? res.ScoreA : res.ScoreB;
                // A Winner of 0 is a draw. Otherwise Winner is compared directly with res.Team.
                string verdict = res.Winner == 0 ? "<color=#f2c75c>Empate</color>"
                    : res.Winner == res.Team ? "<color=#7fb6ff>Vitória</color>" : "<color=#ff7a6a>Derrota</color>";
                Ui.Label(new Rect(x, y, w, 28f), "Última partida: <b>" + verdict + "</b>  " + mineScore + " × " + theirScore, Ui.Body);
                y += 36f;
                // The bounds test runs first, so the button is not even drawn when it would spill
                // past the panel's bottom edge.
                if (y + 48f < r.yMax && Ui.Button(new Rect(x, y, Mathf.Min(w, 320f), 46f), "Ver o placar", false))
                {
                    // "arenafim" is the id DrawArenaEnd is registered under, so this switches the
                    // open panel to the scoreboard. Clearing npc drops any open NPC context.
                    Panel = "arenafim";
                    npc = null;
                }
            }
        }

        [HudPanel("arenafim", "Fim da partida")]
        private void DrawArenaEnd(Rect b)
        {
            SelfState me = Net.I.Self;
            ArenaResult r = me.Arena.Result;
            // Without a result, only a one-line notice is drawn and nothing else in the panel
            // runs.
            if (r == null || r.Seq == 0) { Ui.Label(new Rect(b.x, b.y, 600f, 30f), "Nenhuma partida ainda.", Ui.Body); return; }
            // The team is normalized to 1 or 2: any value other than 2 is treated as team 1 for
            // scores, colors and row ordering.
            int mine = r.Team == 2 ? 2 : 1;
            bool win = r.Winner == mine;

            // Veredicto.
            string head = r.Winner == 0 ? "EMPATE" : (win ? "VITÓRIA" : "DERROTA");
            Color headCol = r.Winner == 0 ? Ui.Gold : (win ? Ui.Blue : Ui.Red);
            Ui.Shadow(new Rect(b.x, b.y, b.width, 60f), "<size=52><b>" + head + "</b></size>", Ui.Center, headCol);
            // The player's score is colored blue and the enemy's red through ArTeamColAbs. The
            // colors follow the player's side, not team A or B.
            int sMine = mine == 1 ? r.ScoreA : r.ScoreB, sTheir = mine == 1 ? r.ScoreB : r.ScoreA;
            Ui.Shadow(new Rect(b.x, b.y + 60f, b.width, 40f),
                "<size=17>" + ArenaProto.ModeName(r.Mode) + "  •  " + r.Size + " contra " + r.Size + "</size>"
                + "     <size=30><b><color=#" + ArHex(ArTeamColAbs(true)) + ">" + sMine + "</color>  ×  <color=#" + ArHex(ArTeamColAbs(false)) + ">" + sTheir + "</color></b></size>", Ui.Center, Color.white);

            // In ranked results, a non-negative RatingDelta gets an explicit "+" and a negative
            // one keeps its own minus sign. So 0 shows "+0" and -12 shows "-12".
            string prize = "+" + r.Honor + " Honra   •   +" + r.Silver + " prata   •   +" + r.Pass + " de Passe"
                + (r.Chest ? "   •   <color=#f2c75c>Baú da Arena no Correio</color>" : "")
                + (r.Mode == "arena_rank" ? "   •   pontuação " + (r.RatingDelta >= 0 ? "+" : "") + r.RatingDelta + " (agora " + Routine.Num(r.Rating) + ", " + ArLeague(r.Rating) + ")" : "");
            Ui.Label(new Rect(b.x, b.y + 104f, b.width, 30f), prize, Ui.Center);
            // Notas: primeira vitória, metade do prêmio e teto diário.
            string extra = (r.First ? "Primeira vitória do dia: +" + Rules.ArenaFirstWinHonor + " Honra.  " : "")
                + (r.Half ? "Metade do prêmio: o time inimigo tinha Mercenários.  " : "")
                + (r.Capped ? "Teto diário de Honra da arena alcançado." : "");
            // The notes line is drawn only if at least one of First, Half or Capped is set.
            if (extra != "") Ui.Label(new Rect(b.x, b.y + 134f, b.width, 26f), "<size=15><color=#9aa6b5>" + extra + "</color></size>", Ui.Center);

            float x = b.x + TreeGap;
            float tw = b.width - 80f;
            float ty = b.y + 172f;
            // The column fractions add up to 1.00, so the six columns span the full table width
            // tw. Widening one column needs another to shrink.
            float[] cols = new float[] { 0.40f, 0.11f, 0.11f, 0.13f, 0.12f, 0.13f };
            string[] head2 = { "Jogador", "Abates", "Mortes", "Dano", "Cura", "Capturas" };
            float cx = x;
            for (int i = 0; i < head2.Length; i++)
            {
                // The first column is left-aligned, indented 10 px and clipped. The numeric
                // columns are centered.
                Ui.Label(new Rect(cx + (i == 0 ? 10 : 0), ty, tw * cols[i] - 10f, 26f), "<size=14><color=#9aa6b5>" + head2[i].ToUpperInvariant() + "</color></size>", i == 0 ? ClipLine() : Ui.Center);
                cx += tw * cols[i];
            }
            ty += 30f;
            // Rows are ordered with the player's team first, then by kills descending, then by
            // captures descending. OrderBy is stable, so ties keep the server's order.
            List<ArenaRow> rows = r.Rows.OrderBy(row => row.Team == mine ? 0 : 1).ThenByDescending(row => row.Kills).ThenByDescending(row => row.Caps).ToList();
            // Row height is capped at 40 px and shrinks to fit the space left above a 70 px bottom
            // margin. For example, 300 px for 10 rows gives 30 px. Mathf.Max(1, …) avoids dividing
            // by zero when there are no rows.
            float rowH = Mathf.Min(40f, (b.yMax - ty - 70f) / Mathf.Max(1, rows.Count));
            int lastTeam = -1;
            foreach (ArenaRow row in rows)
            {
                // A 6 px gap separates the two teams. lastTeam starts at -1 so no gap is added
                // before the first row.
                if (row.Team != lastTeam && lastTeam != -1) ty += 6f;
                lastTeam = row.Team;
                Rect rrow = new Rect(x, ty, tw, rowH - 4f);
                Color tc = row.Team == mine ? ArTeamColAbs(true) : ArTeamColAbs(false);
                // The row background is the team color scaled to 25% brightness, with a solid 4 px
                // stripe of the full color on its left edge.
                Ui.Fill(rrow, new Color(tc.r * 0.25f, tc.g * 0.25f, tc.b * 0.25f, 0.55f));
                Ui.Fill(new Rect(rrow.x, rrow.y, 4f, rrow.height), tc);
                // The player's own row is found by matching names, so any row sharing the player's
                // name would also get the gold frame.
                if (row.Name == me.Name) Ui.Frame(rrow, Ui.Gold, 2f);
                string nm = row.Name + (row.Bot ? "  <size=13><color=#9aa6b5>(Mercenário)</color></size>" : "") + (row.Left ? "  <size=13><color=#ff9a7a>(abandonou)</color></size>" : "");
                string[] vals = { nm, row.Kills.ToString(), row.Deaths.ToString(), Routine.Num(row.Dmg), Routine.Num(row.Heal), row.Caps.ToString() };
                cx = x;
                for (int i = 0; i < vals.Length; i++)
                {
                    Ui.Label(new Rect(cx + (i == 0 ? 14 : 0), rrow.y, tw * cols[i] - 14f, rrow.height), vals[i], i == 0 ? ClipLine() : Ui.Center);
                    cx += tw * cols[i];
                }
                ty += rowH;
            }

            // While the player is still inside a finished match, the button sends "match_leave"
            // and closes the panel. In any other case it opens the arena window instead.
            if (me.Arena.In && me.Arena.Over)
            {
                Ui.Label(new Rect(b.x, b.yMax - ChatRowH, b.width - 300f, 48f), "<size=15><color=#9aa6b5>Todos voltam para onde estavam em alguns segundos, com o equipamento de verdade.</color></size>", Ui.Center);
                if (Ui.Button(new Rect(b.xMax - 280f, b.yMax - 54f, 260f, 50f), "Voltar agora", false))
                {
                    Net.I.Send("match_leave");
                    Panel = "";
                }
            }
            else if (Ui.Button(new Rect(b.xMax - 280f, b.yMax - 54f, 260f, 50f), "Janela da arena", false)) ShowArena();
        }

        /// <summary>
        /// Maps "mine" to blue and the opponent to red, whatever the absolute team number is.
        /// </summary>
        private static Color ArTeamColAbs(bool mine) => mine ? Ui.Blue : Ui.Red;

        // ------------------------------------------------------------------ estilos

        private void MakeStyles()
        {
            // The early return needs both the flag and a non-null sName. If the styles were lost
            // while the flag stayed set, they are rebuilt.
            if (stylesMade && sName != null) return;
            stylesMade = true;
            sName = MakeLabel(27, FontStyle.Normal, TextAnchor.MiddleLeft, Ivory, true, false);
            sTitle = MakeLabel(29, FontStyle.Normal, TextAnchor.MiddleLeft, Ivory, true, false);
            sZone = MakeLabel(28, FontStyle.Normal, TextAnchor.MiddleCenter, Ivory, true, false);
            sWeapon = MakeLabel(25, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white, true, false);
            sCaps = MakeLabel(15, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white, false, false);
            sCapsC = MakeLabel(15, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white, false, false);
            sStat = MakeLabel(18, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white, false, false);
            sNum = MakeLabel(20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white, false, false);
            sKey = MakeLabel(15, FontStyle.Bold, TextAnchor.MiddleCenter, Ivory, false, false);
            sTiny = MakeLabel(13, FontStyle.Normal, TextAnchor.MiddleLeft, Dim, false, false);
            sTinyC = MakeLabel(14, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white, false, false);
            sTinyR = MakeLabel(13, FontStyle.Bold, TextAnchor.UpperRight, Color.white, false, false);
            sDesc = MakeLabel(17, FontStyle.Normal, TextAnchor.UpperLeft, Ivory, false, true);
            // sDesc is the only style here with word wrap on, and it also clips overflow instead
            // of drawing past its rect.
            sDesc.clipping = TextClipping.Clip;
            sScore = MakeLabel(36, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white, true, false);
            sBig = MakeLabel(26, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white, false, false);
        }

        private void Layout()
        {
            MakeStyles();
            // belt is the bar width used when checking whether the bar still fits left of the chat
            // area.
            float belt = 886f;
            barX = Ui.W / 2f + EqStep - 448f;
            barY = Ui.H - 152f;
            statusUp = false;
            // The bar is first pushed right to a 500 px minimum. If it would then run into the
            // chat area (Ui.W - ChatX), it is centered instead and the status panel is raised. For
            // example, at a width of 1280 with a chat area of over 394 px, the bar is centered at
            // x 197.
            if (barX < 500f)                       // margem mínima também à esquerda, sem soluço entre tamanhos
            {
                barX = 500f;
                if (barX + belt > Ui.W - ChatX) { barX = (Ui.W - belt) / 2f; statusUp = true; }
            }
            // statusTop sits 202 px above the screen bottom, moving a further 168 px up when the
            // bar is centered.
            statusTop = Ui.H - 202f - (statusUp ? 168 : 0);
        }

        // ------------------------------------------------------------------ utilidades

        private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Rotates GUI drawing about pivot on top of the current matrix (translate to pivot,
        /// rotate, translate back). It returns the previous matrix so the caller can restore it
        /// after drawing.
        /// </summary>
        private static Matrix4x4 Rotate(float degrees, Vector2 pivot)
        {
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved
                * Matrix4x4.Translate(new Vector3(pivot.x, pivot.y, 0f))
                * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, degrees))
                * Matrix4x4.Translate(new Vector3(-pivot.x, -pivot.y, 0f));
            return saved;
        }

        // ------------------------------------------------------------------ painel de status — canto (32,32)

        private void DrawStatus(SelfState self, PlayerController pc)
        {
            // y comes from statusTop, so Layout must have run this frame or the panel uses a stale
            // or zero position.
            float x = 32f, y = statusTop;
            Art2D.Panel(new Rect(x, y, 450f, 170f), "hud_panel", 20);
            Art2D.DrawFit(new Rect(x + 12f, y + 8f, 60f, 60f), Art2D.Emblem(self.Faction));
            Ui.Shadow(new Rect(x + 84f, y + 10f, 230f, 38f), self.Name, sName);
            // The measured name width is capped at 220 px so the separator and faction tag stay
            // next to the name's 230 px box.
            float nameW = Mathf.Min(220f, sName.CalcSize(new GUIContent(self.Name)).x);
            Ui.Fill(new Rect(x + 84f + nameW + 14f, y + 20f, 1f, 20f), new Color(1f, 1f, 1f, 0.25f));
            Ui.Shadow(new Rect(x + 84f + nameW + 28f, y + 12f, 200f, 36f), Fac.Short(self.Faction).ToUpperInvariant(), sCaps, Ui.FactionColor(self.Faction));

            // HP counts as low below 30% of maximum, which switches the bar's fill sprite.
            bool low = self.Hp < self.MaxHp * 0.3f;
            // The fill fraction is guarded when MaxHp is 0.
            Art2D.Bar(new Rect(x + PassiveRowH, y + 54f, 352f, 32f), self.MaxHp > 0 ? (float)self.Hp / self.MaxHp : 0f, low ? "hp_fill_low" : "hp_fill", self.Hp + " / " + self.MaxHp, null, sNum);

            // Barra de carga: mesma paleta da mochila (preenche até a borda, cor sóbria; vermelha com sobrecarga).
            bool over = self.Weight > self.MaxWeight;
            Art2D.Bar(new Rect(x + PassiveRowH, y + 91f, 352f, 14f), self.MaxWeight > 0f ? self.Weight / self.MaxWeight : 0f,
                      "", null, over ? new Color(0.9f, 0.32f, 0.28f) : new Color(0.58f, 0.63f, 0.7f));

            // Estilo da grade de informações: bloco de caixinhas nas cores do jogo com ícones e valores sem textos longos.
            float gx = x + 16f, gy = y + 120f;
            // A local helper that draws one icon chip plus value chip at gx, gy. It advances the
            // captured gx by valueW + 22, so each call lands right after the previous one. For
            // example, a 102 px value moves the next chip 124 px right.
            void info(string icon, string value, float valueW, string tip, Color? valueColor, Color? tipColor)
            {
                Rect r = new Rect(gx, gy, 44f, 30f);
                Art2D.Panel(r, "stat_chip", 10, new Color(1f, 1f, 1f, 0.92f));
                Art2D.DrawFit(new Rect(gx + 4f, gy + 1f, 36f, 28f), icon);
                float vx = gx + 48f;
                Rect val = new Rect(vx, gy, valueW, 30f);
                Art2D.Panel(val, "value_chip", 10, new Color(1f, 1f, 1f, 0.98f));
                // A new GUIStyle copy is built per chip so recoloring the value does not change
                // the shared sBig style.
                GUIStyle numStyle = new GUIStyle(sBig) { normal = { textColor = valueColor ?? new Color(0.96f, 0.97f, 0.98f, 1f) } };
                Ui.Shadow(new Rect(vx + 8f, gy + 4f, valueW - 16f, 22f), value, numStyle);
                if (r.Contains(Ui.Mouse) || val.Contains(Ui.Mouse)) Ui.Tooltip = tip;
                gx += 66f + (valueW - 44f);
            }
            info("currency_icons_1", self.Silver.ToString("N0", Br), 102f, "Prata", null, null);
            info("currency_icons_1", self.Gold.ToString("N0", Br), 86f, "Ouro da conta (L: Premium, Loja e Câmbio)", new Color(1f, 0.84f, 0.4f), new Color(1f, 0.8f, 0.3f));
            // The armor tooltip shows (1 - Mitigation) as a truncated percentage. For example, a
            // mitigation of 0.75 reads "reduz 25%".
            info("fx_pos_a_2", self.Armor.ToString(), EqCell, "Armadura: reduz " + (int)((1f - Rules.Mitigation(self.Armor)) * 100f) + "% do dano", null, null);
            info("currency_icons_3", self.Weight.ToString("0") + " / " + self.MaxWeight.ToString("0"), 112f, over ? "SOBRECARGA: você se move mais devagar" : "Carga (kg)", over ? new Color(1f, 0.45f, 0.4f) : (Color?)null, null);
            info("currency_icons_2", self.Honor.ToString("N0", Br), 66f, "Honra", null, null);
            if (over) Ui.Shadow(new Rect(x, y + 150f, 450f, 18f), "SOBRECARGA", sCapsC, new Color(1f, 0.45f, 0.4f));

            float bx = x + 4f;
            foreach (BuffState b in self.Buffs)
            {
                // Buffs whose id has no entry in GameData.Buffs are skipped and take no slot in
                // the row.
                if (!GameData.Buffs.TryGetValue(b.Id, out BuffDef bd)) continue;
                Rect r = new Rect(bx, buffY, 44f, 44f);
                if (!Art2D.Draw(r, Art2D.BuffIcon(b.Id, bd)))
                {
                    // Without an icon, a buff is tinted red when it slows or stuns and green
                    // otherwise.
                    bool debuff = bd.SpeedMul < 1f || bd.Stun;
                    Ui.Fill(r, debuff ? new Color(0.5f, 0.1f, 0.1f, 0.9f) : new Color(0.1f, 0.35f, 0.2f, 0.9f));
                }
                // Time left above 60 s shows truncated minutes, so 150 s reads "2m". Otherwise it
                // shows truncated seconds, so exactly 60 s reads "60s".
                Ui.Shadow(new Rect(r.x - 6f, r.yMax - 16f, r.width + 8f, 16f), b.Left > 60f ? ((int)(b.Left / 60f)) + "m" : ((int)b.Left) + "s", sTinyR);
                if (r.Contains(Ui.Mouse)) Ui.Tooltip = bd.Name;
                bx += 50f;
            }
        }

        // ------------------------------------------------------------------ barra de habilidades — linha única, centro-baixo

        private void SkillSlot(Rect r, string icon, string fallback, string key, bool enabled, float cdLeft, float cdTotal, bool ult = false, bool ready = false, bool casting = false, float cast01 = 0f, string badge = null, string lockText = null)
        {
            // The ready frame's alpha pulses between 0.5 and 1.0 following Time.time.
            if (ready) Art2D.Draw(new Rect(r.x - 9, r.y - 9, r.width + 18, r.height + 18), "skill_frame_ready", new Color(1f, 1f, 1f, 0.75f + 0.25f * Mathf.Sin(Time.time * 2.2f)));
            if (casting) Art2D.Draw(new Rect(r.x - 9, r.y - 9, r.width + 18, r.height + 18), "skill_frame_casting");

            Art2D.Panel(r, "hud_slot", 10, ult ? new Color(1f, 0.92f, 0.75f) : (Color?)null);
            Rect iconRect = new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f);
            // Art2D.Draw returns false when the icon cannot be drawn, and the fallback text is
            // shown in its place.
            if (!Art2D.Draw(iconRect, icon, enabled ? Color.white : new Color(0.45f, 0.48f, 0.52f, 0.75f)))
            {
                Ui.Label(iconRect, "<size=13>" + fallback + "</size>", new GUIStyle(Ui.Center) { normal = { textColor = enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f) } });
            }

            // Cooldown: vai baixando do topo; o número diz o restante.
            if (cdLeft > 0f && cdTotal > 0f)
            {
                // f is the remaining share of the cooldown, and the dark overlay covers the bottom
                // f of the icon, so its top edge drops as the cooldown runs down. For example, 3 s
                // left of 12 s covers the bottom quarter. CeilToInt shows 0.2 s as "1s".
                float f = Mathf.Clamp01(cdLeft / cdTotal);
                Ui.Fill(new Rect(iconRect.x, iconRect.y + iconRect.height * (1f - f), iconRect.width, iconRect.height * f), new Color(0.02f, 0.03f, 0.05f, 0.74f));
                Ui.Shadow(iconRect, Mathf.CeilToInt(cdLeft) + "s", sBig);
            }

            // The lock overlay is drawn after the cooldown overlay, so a locked slot covers any
            // cooldown shading.
            if (lockText != null)
            {
                Ui.Fill(iconRect, new Color(0.02f, 0.03f, 0.05f, 0.6f));
                Art2D.DrawFit(new Rect(iconRect.center.x - 20f, iconRect.y + 8f, 40f, 40f), "slot_locked");
                Ui.Shadow(new Rect(iconRect.x, iconRect.yMax - 30f, iconRect.width, 20f), lockText, sCapsC, Dim);
            }

            // Conjuração: barra de progresso.
            if (casting)
            {
                Ui.Fill(new Rect(iconRect.x, iconRect.yMax - 4f, iconRect.width * cast01, 4f), new Color(0.42f, 0.7f, 1f));
            }

            if (badge != null)
            {
                Ui.Shadow(new Rect(iconRect.x, iconRect.y + 1f, iconRect.width - 3f, 16f), badge, sTinyR);
            }

            // Tecla.
            Rect kr = new Rect(r.center.x - Mathf.Max(22, key.Length * 7 + 12), r.yMax - 13f, Mathf.Max(44, key.Length * 14 + 24), 25f);
            Art2D.Panel(kr, "hud_key", 7);
            Ui.Label(kr, key, sKey);
        }

        private void SkillTag(Rect at, bool alignRight, string text, Color color)
        {
            // The tag is sized to its text measured with skTagL plus 10 px of padding.
            float w = skTagL.CalcSize(new GUIContent(text)).x + 10f;
            // A right-aligned tag ends at at.x and grows leftward. Otherwise it starts at at.x and
            // grows rightward.
            float x = alignRight ? at.x - w : at.x;  // canto dentro do ícone
            Rect r = new Rect(x, at.y, w, at.height);
            Ui.Fill(r, new Color(0.02f, 0.03f, 0.05f, 0.78f));
            Ui.Shadow(r, text, skTagL, color);
        }
    }
}
