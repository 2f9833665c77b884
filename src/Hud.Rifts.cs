/*
 * Draws the rift and gold/premium screens of the HUD straight from the networked player state in
 * Net.I.Self. Nothing is cached between draws except a few Hud fields: goldTab, premArmed,
 * premArmedAt, premSeal and the shopAsked/gxAsked stamps. DrawRiftBar is the top bar shown during
 * a rift. DrawRiftPanel stacks an optional in-rift box, two queue cards (RiftCard) and a side
 * column (RiftSide), and RiftSide can open DrawRiftEnd to show the last RiftResult. RiftMapDot and
 * RiftMapButton serve the map and the inventory, and OpenGold, DrawGold and DrawPremiumGold run
 * the gold screens. Player actions go to the server as string commands through Net.I.Send, and
 * layouts advance a running y cursor, so the order of draw calls sets the positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ===== HUD da Fenda Infernal =====
        void DrawRiftBar(SelfState self, RiftState rf, float now)
        {
            // The bar is 800 px wide, centred on the screen width, with its top at y 98. With Ui.W
            // = 1920 it spans x 560 to 1360.
            float cx = Ui.W / 2f;
            Rect r = new Rect(cx - 400f, 98f, 800f, 96f);
            Art2D.Panel(r, "hud_panel", 20);
            Ui.Frame(r, new Color(RfRed.r, RfRed.g, RfRed.b, 0.6f));
            // TopUsed is only ever raised here through Max, so an earlier larger value is kept.
            // With r.yMax = 194 it becomes at least 202.
            TopUsed = Mathf.Max(TopUsed, r.yMax + 8);
            // The title strip sits 22 px above the panel, so it is drawn outside the framed rect.
            Ui.Shadow(new Rect(r.x, r.y - 22, r.width, 20),
                $"<size=13><b>FENDA INFERNAL {rf.Size}V{rf.Size}  •  T{rf.Tier}  •  {RiftProto.LethalName(rf.Lethal).ToUpperInvariant()}</b></size>",
                Ui.Center, new Color(1f, .8f, .7f, .9f));

            Rect left = new Rect(r.x + 16, r.y + 12, 300, 26);
            // Hall values 0 to 2 are the three halls and index Kills, Need, Total and HallName.
            // Any value of 3 or more shows the final arena and never touches those arrays.
            if (rf.Hall < 3)
            {
                // Despite its name, need holds the kills so far. tot is clamped to at least 1 so
                // the fill never divides by zero. For example, 7 kills of 11 gives a fill of
                // 0.636, and a RiftHallPct of 0.6 prints as 60%.
                int need = rf.Kills[rf.Hall], tot = Mathf.Max(1, rf.Need[rf.Hall]);
                Art2D.Bar(new Rect(left.x, left.y + 28, left.width, 22), Mathf.Clamp01((float)need / tot),
                    "cast_fill",
                    $"<size=13>{need} / {tot} ({rf.Total[rf.Hall]} no salão)</size>", RfRed);
                Ui.Label(left, $"<b>{RiftProto.HallName[rf.Hall]}</b>  <size=14><color=#c9d1dc>limpe {Mathf.RoundToInt(Rules.RiftHallPct * 100)}% para abrir o portão</color></size>", ClipLine(false));
            }
            else
            {
                Ui.Label(left, "<b>Arena final</b>", ClipLine(false));
                // Foe codes: 2 is the Infernal Champions, 1 is another team and 0 is no one. Only
                // members with St == 0 are counted as standing.
                string extra = rf.Foe == 2 ? $"Campeões Infernais: {rf.Foes.Count(m => m.St == 0)} de pé"
                    : rf.Foe == 1 ? $"Outro time: {rf.Foes.Count(m => m.St == 0)} de pé" : "Ninguém invadiu";
                Ui.Label(new Rect(left.x, left.y + 28, left.width, 24), $"<size=15><color=#ffb080>{extra}</color></size>", ClipLine(false));
            }
            // After the rift ends, the timer counts whole seconds rounded up to CloseAt (4.2 left
            // shows 5) and then shows "FIM". Before that it shows mm:ss to EndAt and turns RfRed
            // once under 120 s remain.
            string tm = rf.Over ? (rf.CloseAt > now ? "fecha em " + Mathf.CeilToInt(rf.CloseAt - now) : "FIM") : Ui.Mmss(rf.EndAt - now);
            Ui.Shadow(new Rect(cx - 90, r.y + 10, 180, 40), $"<size=28><b>{tm}</b></size>", Ui.Center,
                rf.Over ? Ui.Gold : ((rf.EndAt - now) < 120 ? RfRed : Color.white));
            // At most one hint line is shown. With a rival team and gate 3 still closed, it counts
            // down to InvadeAt, clamped at 0. With no foe, gate 2 closed and the first RiftPairSec
            // seconds not yet over, it shows how long an invasion can still happen.
            if (rf.Foe == 1 && !rf.GateOpen(3) && !rf.Over)
                Ui.Shadow(new Rect(cx - 90, r.y + 54, 180, 20),
                    "<size=13>" + (rf.Team == 2 ? "sua porta abre em " : "porta norte abre em ") + Mathf.CeilToInt(Mathf.Max(0f, rf.InvadeAt - now)) + " s</size>",
                    Ui.Center, RfRed);
            else if (rf.Foe == 0 && !rf.Over && now - rf.StartAt < Rules.RiftPairSec && !rf.GateOpen(2))
                Ui.Shadow(new Rect(cx - 90, r.y + 54, 180, 20),
                    "<size=13>invasão possível: " + Ui.Mmss(Rules.RiftPairSec - (now - rf.StartAt)) + "</size>",
                    Ui.Center, RfDim);

            // The team column is anchored 300 px in from the bar's right edge, beside the centred
            // timer.
            Rect rt = new Rect(r.xMax - 300, r.y + 10, 284, 80);
            Ui.Label(new Rect(rt.x, rt.y, rt.width, 24),
                "<size=13><color=#9aa6b5>SEU TIME</color></size>  <size=15>" + RfMates(rf.Mates) + "</size>", ClipLine(true));
            Ui.Label(new Rect(rt.x, rt.y + 30, rt.width, 24),
                $"<size=13><color=#9aa6b5>{(rf.Foe == 2 ? "CAMPEÕES" : "INIMIGOS")}</color></size>"
                + $"  <size=15>{(rf.Foe == 0 ? "<color=#9aa6b5>—</color>" : RfMates(rf.Foes))}</size>", ClipLine(true));
            // The key hint uses the bind named "fendas", the same string as the panel key, and is
            // hidden once the rift is over.
            if (!rf.Over)
                Ui.Label(new Rect(rt.x, rt.y + 58, rt.width, 20),
                    "<size=12><color=#9aa6b5>" + Binds.ShortOf("fendas") + " abre a janela</color></size>", ClipLine(true));
        }

        // a Hora da Fenda pede alguém do War Office por perto
        static bool RfNearWarMaster()
        {
            // These checks use Unity's Object bool conversion, so a missing or destroyed Game,
            // Zone or Player returns false instead of throwing.
            if (!Game.I || !Game.I.Zone || !Game.I.Player) return false;
            // True when any interactable of kind "npc" whose Npc has Role "guerra" is under 14
            // world units from the player. RiftSide uses this to enable the map purchase.
            return Game.I.Zone.Interacts.Any(x => x.Kind == "npc" && x.Npc != null && x.Npc.Role == "guerra"
                                                  && Vector3.Distance(x.Pos, Game.I.Player.transform.position) < 14f);
        }
        static string RfBandText(int infamy)
        {
            // The band index from RiftBandOf is shown 1-based, and its multiplier uses two
            // decimals with a comma (1.25 becomes "1,25"). The next threshold, RiftBand[b + 1], is
            // appended only while b + 1 is inside the array, so the top band shows none.
            int b = Rules.RiftBandOf(infamy);
            return "faixa " + (b + 1) + " (baús ×" + Rules.RiftBandMul[b].ToString("0.00").Replace('.', ',') + ")"
                   + (b + 1 < Rules.RiftBand.Length ? " — próxima com " + Routine.Num(Rules.RiftBand[b + 1]) : "");
        }

        /// <summary>
        /// The panel key "fendas" is the same string DrawRiftBar passes to Binds.ShortOf for its
        /// key hint.
        /// </summary>
        [HudPanel("fendas", "Fendas Infernais")]
        void DrawRiftPanel(Rect b)
        {
            SelfState self = Net.I.Self;
            RiftState rf = self.Rift;
            ArenaState ar = self.Arena;
            // ServerNow is used because EndAt, QueueAt, HourAt and the other stamps compared below
            // are server times.
            float now = Net.I.ServerNow;
            float w = 820f, x = b.x, y = b.y;

            // Inside a rift, a 110 px status box is drawn first and pushes the cards down by 124
            // px, which is the box plus a 14 px gap.
            if (rf.In)
            {
                Rect cur = new Rect(x, y, w, 110);
                Art2D.Panel(cur, "hud_panel_soft", 16);
                Ui.Frame(cur, RfRed, 2f);
                Ui.Label(new Rect(cur.x + 20, cur.y + 12, cur.width - 40, 30),
                    $"<b>Você está numa Fenda Infernal {rf.Size}v{rf.Size} T{rf.Tier} ({RiftProto.LethalName(rf.Lethal)})." +
                    "</b>", Ui.Body);
                // Leaving sends rift_leave and clears Panel, which closes this panel in the same
                // tap.
                if (Ui.Button(new Rect(cur.x + 20, cur.y + 52, 300, 46), rf.Over ? "Sair agora" : "Sair da fenda"))
                { Net.I.Send("rift_leave"); Panel = ""; }
                Ui.Label(new Rect(cur.x + 340, cur.y + 50, cur.width - 360, 52),
                    "<size=15><color=#ffb080>" + (rf.Over ? "A fenda acabou: o portal de saída está no meio da arena."
                                                          : "Sair agora larga o time: se todos saírem ou caírem, o time está eliminado.") + "</color></size>", Para(15));
                y += 124;
            }

            // Each card is 236 px tall with a 12 px gap. The second card is cut to the height
            // left, b.yMax - y. With b.y = 0, b.yMax = 560 and the in-rift box shown, the second
            // card starts at 372 and gets only 188 px.
            float ch = 236f;
            RiftCard(new Rect(x, y, w, ch), self, rf, ar, now, "rift2", rf.Infamy2); y += ch + 12;
            RiftCard(new Rect(x, y, w, Mathf.Min(ch, b.yMax - y)), self, rf, ar, now, "rift5", rf.Infamy5);

            // The side column takes whatever width is left to the right of the 820 px cards after
            // a 24 px gap.
            RiftSide(new Rect(b.x + w + 24, b.y, b.width - w - 24, b.height), self, rf, now);
        }

        void RiftCard(Rect r, SelfState self, RiftState rf, ArenaState a, float now, string mode, int infamy)
        {
            // The rift queue shares the arena's Queue field, so amQueued is true only when that
            // field equals this card's mode string ("rift2" or "rift5").
            int size = RiftProto.QueueSize(mode);
            bool amQueued = a.Queue == mode;
            Art2D.Panel(r, "hud_panel_soft", 16);
            if (amQueued) Ui.Frame(r, RfRed, 2f);

            // The 5v5 card asks for ic_rift5 and passes ic_rift2 as a further art fallback. The
            // 2v2 card passes no fallback.
            IconOr(new Rect(r.x + 16, r.y + 16, 72, 72), size == 5 ? "ic_rift5" : "ic_rift2",
                $"{size}v{size}", RfRed, size == 5 ? "ic_rift2" : null);
            Ui.Label(new Rect(r.x + 104, r.y + 12, r.width - 340, 32),
                $"<size=24><b>Fenda {size} contra {size}</b></size>", ClipLine(false));
            Ui.Label(new Rect(r.x + 104, r.y + 46, r.width - 124, 26),
                $"<size=16>Infâmia <b><color=#ff9a7a>{Routine.Num(infamy)}</color></b>   •   {RfBandText(infamy)}</size>", ClipLine(false));
            // The rules text is fixed per size. Only the 2v2 gather distance (RiftGather,
            // truncated to int) comes from Rules.
            string rules = size == 5
                ? "• Grupo de 4 ou 5. T5–T6 (Mapa da Fenda 5v5, ou natural nos mapas T6). Não existe em mapa azul.\n"
                  + "• 3 salões de 30 demônios e a arena final; 60% de um salão abre o próximo portão e solta o baú pequeno."
                : "• Grupo de exatamente 2, a até " + (int)Rules.RiftGather + " m da entrada. T4–T6 (Mapa da Fenda em mapa T4+, ou natural nos mapas T5).\n"
                  + "• 3 salões de 18 demônios e a arena final; 60% de um salão abre o próximo portão e solta o baú pequeno.";
            // The duration is RiftSec converted to minutes and rounded. For example, 900 s gives
            // "15 min".
            rules += "\n• Outro time pode invadir pelo norte; sem ele, os Campeões Infernais guardam a arena. Letal só nos mapas vermelhos e pretos. "
                + Mathf.RoundToInt(Rules.RiftSec / 60f) + " min.";
            Ui.Label(new Rect(r.x + 104, r.y + 76, r.width - 124, 98), "<color=#c9d1dc>" + rules + "</color>", Para(14));
            Ui.Label(new Rect(r.x + 104, r.y + 174, r.width - 340, 50),
                $"<size=15><b>Vitória sobre jogadores</b> +{Rules.RiftWinPlayers}"
                + $" e baú final reforçado  •  <b>Derrota</b> −{Rules.RiftLosePlayers}\n<b>Campeões</b> +{Rules.RiftWinChamps}"
                + $" e baú final" + (rf.HourOpen ? "  •  <color=#f2c75c>Hora da Fenda: Infâmia ×" + Rules.RiftHourMul.ToString("0.0").Replace('.', ',') + "</color>" : "") + "</size>", Para(15));

            Rect act = new Rect(r.xMax - 216, r.yMax - 62, 200, 48);
            if (amQueued)
            {
                if (Ui.Button(act, "Sair da fila")) Net.I.Send("queue_leave");
                Ui.Label(new Rect(act.x - 220, act.y, 210, act.height), "<size=15>na fila há <b>" + Ui.Mmss(now - a.QueueAt) + "</b></size>", Ui.Right);
            }
            else
            {
                // The first reason that applies wins, in this order: in a rift, in a match, in
                // another queue, queue closed, wrong group size, not the leader. The leader is
                // taken to be Party[0]. For example, a party of 3 on the open 2v2 card shows
                // "grupo de 2".
                int np = self.Party.Count;
                bool grp = size == 5 ? (np >= 4 && np <= 5) : np == 2;
                string why = rf.In ? "você está numa fenda"
                    : a.In ? "você está numa partida"
                    : a.Queue != "" ? "já está noutra fila"
                    : !rf.QueueOpen ? "fila só na Hora da Fenda"
                    : !grp ? (size == 5 ? "grupo de 4 ou 5" : "grupo de 2")
                    : (np > 0 && self.Party[0] != self.Name ? "só o líder" : "");
                // The button is enabled only when why is empty. Its label always says non-lethal.
                if (Ui.Button(act, "Fila (não letal)", true, why == "")) Net.I.Send("queue_join", mode);
                if (why != "") Ui.Label(new Rect(act.x - 300, act.y, 290, act.height), $"<size=15><color=#9aa6b5>{why}</color></size>", Ui.Right);
            }
        }

        void RiftSide(Rect r, SelfState self, RiftState rf, float now)
        {
            // a coluna usa SEMPRE a altura inteira do painel
            Art2D.Panel(r, "hud_panel_soft", 16);
            // Each block below moves y by a fixed amount rather than by measured text height.
            float x = r.x + 18, w = r.width - 36;
            float y = r.y + 12;
            Ui.Label(new Rect(x, y, w, 30), "Hora da Fenda", Ui.H2);
            y += 38;
            // While the hour is open, HourAt is read as its end. The remaining time is appended
            // only while that end is still in the future.
            Ui.Label(new Rect(x, y, w, 70), rf.HourOpen
                ? "<color=#7fdc8a><b>NO AR AGORA</b></color>" + (rf.HourAt > now ? " — termina em " + Ui.Mmss(rf.HourAt - now) : "")
                  + "\n<size=15>Fendas naturais em todo mapa T4+, fila das fendas aberta e Infâmia ×1,5.</size>"
                : "<size=15>Sexta e sábado, 22:00–23:00 (hora do servidor): fendas naturais em todo mapa T4+, fila das fendas aberta e Infâmia ×1,5.</size>", Para(16));
            y += 78;
            Ui.Fill(new Rect(x, y, w, 1), Ui.Line);
            y += 12;
            Ui.Label(new Rect(x, y, w, 30), "Mapa da Fenda", Ui.H2);
            y += 36;
            Ui.Label(new Rect(x, y, w, 96), "<size=15>Alquimia. 2v2: 4 Essência Primordial + 6 barras do tier + 3 Brasas Infernais + 500 × tier de prata. 5v5: 10 + 15 + 8 + 1.500 × tier.\n"
                + "Brasa Infernal: baú pequeno de cada salão, elites da fenda e, raramente, demônios do Ermo.</size>", Para(15));
            y += 100;
            // Buying is enabled only near the war NPC found by RfNearWarMaster. Otherwise a hint
            // under the button says where to buy.
            bool wm = RfNearWarMaster();
            if (Ui.Button(new Rect(x, y, Mathf.Min(w, 360), 54), "<size=16>Comprar Mapa 2v2 T4</size>\n<size=13>"
                          + Rules.RiftMapBlood + " Pedras de Sangue</size>", false, wm))
                Net.I.Send("rift_buy");
            if (!wm) Ui.Label(new Rect(x, y + 56, w, 22), "<size=13><color=#9aa6b5>com o Mestre de Guerra da capital</color></size>", Ui.Body);
            y += 84;
            Ui.Fill(new Rect(x, y, w, 1), Ui.Line);
            y += 12;
            RiftResult res = rf.Result;
            // The last result is drawn only when one exists with a nonzero Seq and at least 80 px
            // of column remain. Its button also needs 48 px more.
            if (res != null && res.Seq != 0 && y + 80 < r.yMax)
            {
                // A Winner of 0 means no winner. A Winner equal to the player's own Team is a win,
                // and anything else is a loss.
                string win = res.Winner == 0 ? "<color=#f2c75c>Sem vencedor</color>" : res.Winner == res.Team ? "<color=#7fb6ff>Vitória</color>" : "<color=#ff7a6a>Derrota</color>";
                Ui.Label(new Rect(x, y, w, 28), $"Última fenda: <b>{win}</b>  {res.Size}v{res.Size} T{res.Tier}"
                                                + (res.Delta != 0 ? "  •  Infâmia " + (res.Delta > 0 ? "+" : "") + res.Delta : ""), ClipLine(false));
                y += 34;
                // Switches to the result panel and clears npc.
                if (y + 48 < r.yMax && Ui.Button(new Rect(x, y, Mathf.Min(w, 300), 46), "Ver o resultado"))
                { Panel = "fendafim"; npc = null; }
            }
        }

        [HudPanel("fendafim", "Fim da fenda")]
        void DrawRiftEnd(Rect b)
        {
            RiftState rf = Net.I.Self.Rift;
            RiftResult res = rf.Result;
            // A Seq of 0 is treated the same as a missing result, the same test RiftSide uses
            // before offering this panel.
            if (res == null || res.Seq == 0) { Ui.Label(b, "Nenhuma fenda ainda.", Ui.Body); return; }
            bool vit = res.Winner != 0 && res.Winner == res.Team;
            string head = res.Winner == 0 ? "A FENDA FECHOU" : vit ? "VITÓRIA" : "DERROTA";
            // Gold is used when there is no winner, blue for a win and red for a loss.
            var col = res.Winner == 0 ? Ui.Gold : (vit ? Ui.Blue : Ui.Red);
            Ui.Shadow(new Rect(b.x, b.y + 8, b.width, 56), $"<size=48><b>{head}</b></size>", Ui.Center, col);
            Ui.Shadow(new Rect(b.x, b.y + 66, b.width, 30),
                $"<size=18>Fenda Infernal {res.Size}v{res.Size} T{res.Tier}"
                + (res.Lethal ? " (letal)" : " (não letal)")
                + $"  •  {(res.Foe == 2 ? "contra os Campeões Infernais" : res.Foe == 1 ? "contra outro time" : "sem outro time")}</size>",
                Ui.Center, Color.white);
            Ui.Label(new Rect(b.x + 60, b.y + 104, b.width - 120, 30), $"<size=17><color=#c9d1dc>{res.Text}</color></size>", Ui.Center);

            Rect card = new Rect(b.center.x - 420, b.y + 150, 840, 230);
            Art2D.Panel(card, "hud_panel_soft", 16);
            // Chest code 4 is the reinforced final chest and 3 is the plain final chest. Any other
            // code shows the "no final chest" line.
            string chestName = res.Chest == 4 ? "Baú final reforçado" : res.Chest == 3 ? "Baú final" : "";
            if (chestName != "")
            {
                IconOr(new Rect(card.x + 24, card.y + 24, 96, 96), res.Chest == 4 ? "chest_4" : "chest_3", "BAÚ", Ui.Gold, "ic_agenda_abyss_chest");
                Ui.Label(new Rect(card.x + 140, card.y + 22, card.width - 160, 34),
                    $"<size=24><b>{chestName}</b></size>  <size=16>{Rules.ChestName[Mathf.Clamp(res.Rarity, 1, 4)]} T{res.ChestTier}</size>", ClipLine(false));
                Ui.Label(new Rect(card.x + 140, card.y + 62, card.width - 160, 60), $"<size=17>+{Routine.Num(res.Silver)} prata  •  "
                                                               + res.Items + (res.Items == 1 ? " item" : " itens")
                                                               + " na mochila (o que não coube foi para o Correio)</size>", Para(17));
            }
            else
            {
                Ui.Label(new Rect(card.x + 24, card.y + 30, card.width - 48, 60), "<size=18>Sem baú final desta vez.</size>", Ui.Body);
            }

            // A negative delta already carries its own minus sign, so only positive values get a
            // "+" prefix.
            string d = res.Delta > 0 ? "<color=#7fdc8a>+" + res.Delta + "</color>"
                       : res.Delta < 0 ? "<color=#ff7a6a>" + res.Delta + "</color>" : "sem mudança";
            Ui.Label(new Rect(card.x + 24, card.y + 140, card.width - 48, 34),
                $"<size=20>Infâmia {res.Size}v{res.Size}: {d}  →  <b>{Routine.Num(res.Infamy)}</b></size>"
                + (res.Hour ? "  <size=15><color=#f2c75c>(Hora da Fenda ×1,5)</color></size>" : ""), ClipLine(false));
            // When the same rival pair hits the daily limit, the message prints RiftSamePairMax +
            // 1 as an ordinal. A limit of 2 prints "3ª vez".
            if (res.Capped)
                Ui.Label(new Rect(card.x + 24, card.y + 178, card.width - 48, 40),
                    "<size=15><color=#9aa6b5>Mesma dupla adversária pela " + (Rules.RiftSamePairMax + 1)
                    + "ª vez hoje: a Infâmia não muda (o baú continua).</color></size>", Para(15));

            // The leave button appears only while the player is still inside the rift, and it
            // closes the panel after sending.
            if (rf.In && Ui.Button(new Rect(b.center.x - 150, card.yMax + 24, 300, 52), "<size=19>Sair da fenda</size>", true, true))
            { Net.I.Send("rift_leave"); Panel = ""; }
        }

        void RiftMapDot(Rect area, Vector2 center, float span)
        {
            // Spots holds entries separated by ';' with fields separated by '|': x, z, size, tier,
            // lethality and a natural flag. "120|-40|2|4|1|1" is a natural, lethal 2v2 T4 rift.
            string s = Net.I.Self.Rift?.Spots;
            if (string.IsNullOrEmpty(s)) return;
            string[] list = s.Split(';');
            for (int i = 0; i < list.Length; i++)
            {
                string[] p = list[i].Split('|');
                // Entries with fewer than 6 fields or an unparsable x or z are skipped. A bad
                // size, tier or lethality field is left at 0 by TryParse.
                if (p.Length < 6) continue;
                if (!float.TryParse(p[0], out float x) || !float.TryParse(p[1], out float z)) continue;
                int.TryParse(p[2], out int size);
                int.TryParse(p[3], out int tier); int.TryParse(p[4], out int leth);
                bool nat = p[5] == "1";
                MapDot(area, new Vector2(x, z), center, span, RfRed, 18,
                    (nat ? "Fenda natural " : "Fenda ") + size + "v" + size + " T" + tier + (leth > 0 ? " (letal)" : ""));
                // World x,z are mapped relative to center, divided by span and scaled to the area,
                // with y flipped so larger z is drawn higher. With a span of 200 and an area 400
                // wide, a spot 50 units east of center sits 100 px right of the area's centre.
                float px = area.center.x + (x - center.x) / span * area.width;
                float py = area.center.y - (z - center.y) / span * area.height;
                // The icon is drawn only when the projected point is strictly inside the area. The
                // dot itself is left to MapDot.
                if (px > area.x && px < area.xMax && py > area.y && py < area.yMax)
                {
                    Rect icR = new Rect(px - 16, py - 16, 32, 32);
                    string icK = size == 5 ? "ic_rift5" : "ic_rift2";
                    // When DrawFit reports false for the 5v5 art, a slightly smaller 2v2 icon is
                    // drawn in its place.
                    if (!Art2D.DrawFit(icR, icK)) Art2D.DrawFit(new Rect(px - 14, py - 14, 28, 28), "ic_rift2");
                }
            }
        }

        float RiftMapButton(Rect r, ItemDef d)
        {
            // The map opens only in a zone of kind "open" with tier at least RiftMinZoneTier. A
            // missing Zone makes ok false.
            ZoneDef zd = Game.I.Zone ? Game.I.Zone.Def : null;
            bool ok = zd != null && zd.Kind == "open" && zd.Tier >= Rules.RiftMinZoneTier;
            if (Ui.Button(r, "Abrir fenda", false, ok))
            { Net.I.Send("use", null, selected); selected = -1; Sfx.Play("magic"); }
            if (!ok && r.Contains(Ui.Mouse))
                Ui.Tooltip = "O Mapa da Fenda só abre num mapa aberto T" + Rules.RiftMinZoneTier + " ou maior (hoje, o Ermo das Cinzas).";
            // Returns the x where the caller can place its next button after a 10 px gap.
            return r.xMax + 10;
        }

        // ===== Ouro (Loja Pix / Câmbio) =====
        public void OpenGold(int tab)
        {
            // Resets the selection, npc and both ask stamps to -99, the same stamp reset DrawGold
            // does on a tab switch.
            Panel = "gold"; goldTab = tab; npc = null; selected = -1; shopAsked = gxAsked = -99f;
        }

        /// Emblema dourado: ícone do sprite carimbado ao lado do valor.
        void GoldChip(Rect r, int gold, string suffix = "", int size = 20)
        {
            // The 30 px coin icon is centred vertically: y + (height - 30) / 2.
            Art2D.DrawFit(new Rect(r.x, r.y + (r.height - 30) / 2f, 30, 30), "currency_icons_1", CoinTint);
            Ui.Shadow(new Rect(r.x + 36, r.y, r.width - 36, r.height),
                $"<size={size}><b>{Num(gold)}</b>{suffix}</size>", Ui.Body, GoldInk);
        }

        void DrawPremiumGold(Rect L)
        {
            SelfState self = Net.I.Self;
            // Premium counts as active whenever PremiumLeft is above zero.
            bool act = self.PremiumLeft > 0f;
            float now = Time.unscaledTime;

            Ui.Label(new Rect(L.x, L.y, 430, 40), (act
                ? "<color=#f2c75c><b>Premium ativo</b></color> — " + Dur(self.PremiumLeft)
                : "<b>Premium inativo</b>"), Ui.H1);
            // ouro em destaque no canto: é o número que o jogador mais consulta daqui
            GoldChip(new Rect(L.xMax - 220, L.y + 2, 220, 38), self.Gold, " <size=15>ouro</size>");

            float py = L.y + 50;
            Ui.Label(new Rect(L.x, py, L.width, 30), "<b>Comprar Premium com Ouro</b>", Ui.H2);
            py += 36;
            // An armed purchase expires after 4 s. Unscaled time keeps that window independent of
            // Time.timeScale.
            if (now - premArmedAt > 4f) premArmed = -1;
            // The tiles are sized for three columns, leaving two 12 px gaps.
            float pw = (L.width - 24) / 3f;
            for (int i = 0; i < GoldRules.PremiumDays.Length; i++)
            {
                int days = GoldRules.PremiumDays[i], g = GoldRules.PremiumGold[i];
                // cand both enables the tile and picks the price colour: yellow when affordable,
                // red when not.
                bool cand = self.Gold >= g, arm = premArmed == i;
                float disc = GoldRules.PremiumDiscount(days);
                Rect br = new Rect(L.x + i * (pw + 12), py, pw, 118);
                string face = arm
                    ? "<size=20>Confirmar?</size>\n<size=17>" + Num(g) + " ouro</size>\n<size=14>toque de novo</size>"
                    : "<size=24>" + days + " dias</size>\n<size=18><color=#" + (cand ? "ffd666" : "ff8a78") + ">" + Num(g) + " ouro</color></size>"
                      + "\n<size=14>" + Mathf.RoundToInt(g / (float)days) + " por dia"
                      + (disc > .01f ? " • −" + Mathf.RoundToInt(disc * 100) + "%" : "") + "</size>";
                if (Ui.Button(br, face, arm, cand))
                {
                    // Buying takes two taps. The first tap arms tile i and stamps the time. A
                    // second tap on that same armed tile sends gold_premium with the days and a
                    // seal flag of 1 or 0. Tapping another tile re-arms that tile instead.
                    if (arm) { Net.I.Send("gold_premium", null, days, premSeal ? 1 : 0); premArmed = -1; Sfx.Play("level", .6f); }
                    else { premArmed = i; premArmedAt = now; Sfx.Play("pick", .5f); }
                }
            }
            py += 126;
            // como os dias aplicam
            if (Ui.Button(new Rect(L.x, py, 200, 44), "<size=16>Ativar agora</size>", !premSeal)) { premSeal = false; premArmed = -1; }
            if (Ui.Button(new Rect(L.x + 208, py, 200, 44), "<size=16>Receber Selo</size>", premSeal)) { premSeal = true; premArmed = -1; }
            Ui.Label(new Rect(L.x + 420, py - 2, L.width - 420, 50), "<size=13><color=#bbbbbb>" + (premSeal
                ? "O Selo vai para a mochila: dá para vender no Mercado ou presentear."
                : "Ativa neste personagem. O ouro é da conta inteira.") + "</color></size>", Ui.Small);
            py += 52;

            // atalhos para a loja de ouro e o câmbio
            if (Ui.Button(new Rect(L.x, py, 320, 52), "Loja de Ouro (Pix)", false)) { OpenGold(0); return; }
            if (Ui.Button(new Rect(L.x + 332, py, L.width - 332, 52), "Câmbio: ouro ↔ prata", false)) { OpenGold(1); return; }
            py += 62;

            // o que entra com Premium
            string[] perks = { "+50% de Fama", "+50% de rendimento de coleta", "+50% de prata de monstros",
                               Num(10000) + " de Foco por dia",
                               "Imposto do Mercado 8% → 4%",
                               "Plantações rendem o dobro", "Animais crescem 2× mais rápido" };
            Ui.Label(new Rect(L.x, py, L.width, 28), "<b>Benefícios</b>", Ui.H2); py += 32;
            // Perks are laid out in two columns, with i % 2 as the column and i / 2 as the row.
            // The rows are then rounded up: 7 perks give 4 rows, or 104 + 8 px.
            for (int i = 0; i < perks.Length; i++)
                Ui.Label(new Rect(L.x + (i % 2) * (L.width / 2f), py + (i / 2) * 26, L.width / 2f, 26),
                         "<size=16><color=#" + (act ? "9be29b" : "aaaaaa") + ">" + (act ? "✔" : "•") + "</color> " + perks[i] + "</size>", Ui.Body);
            py += 26 * ((perks.Length + 1) / 2) + 8;

            // selos na mochila: dá para guardar e ativar depois, ou mandar no correio
            Ui.Label(new Rect(L.x, py, L.width, 28), "<b>Selos Premium na mochila</b>", Ui.H2);
            py += 34;
            bool any = false;
            // Stops listing once another 56 px row would cross L.yMax, so extra seals are not
            // shown.
            for (int i = 0; i < self.Inv.Count; i++)
            {
                if (py + 56 > L.yMax) break;
                ItemDef d = GameData.Item(self.Inv[i].Id);
                // Only items of kind "premium" are listed. For them, Heal is shown as the number
                // of premium days.
                if (d == null || d.Kind != "premium") continue;
                any = true;
                Ui.ItemSlot(new Rect(L.x, py, 52, 52), self.Inv[i]);
                Ui.Label(new Rect(L.x + 64, py + 2, 340, 52), "<size=16>" + d.Name + (self.Inv[i].N > 1 ? " ×" + self.Inv[i].N : "")
                                                              + "\n<color=#bbbbbb>+" + d.Heal + " dias de Premium</color></size>", Ui.Body);
                // Activating sends "use" with the inventory index i, not an item id.
                if (Ui.Button(new Rect(L.xMax - 170, py + 4, 170, 44), "Ativar"))
                { Net.I.Send("use", null, i); Sfx.Play("level", .6f); }
                py += 58;
            }
            // Shown only when no premium item was drawn, including when the list stopped early for
            // lack of space.
            if (!any) Ui.Label(new Rect(L.x, py, L.width, 56), "<size=15><color=#bbbbbb>Nenhum selo. Eles vêm do Passe de Batalha, do Mestre de Guerra, do Mercado e da compra com ouro (Receber Selo).</color></size>", Ui.Body);
        }

        void DrawGold(Rect b)
        {
            SelfState self = Net.I.Self;
            string[] tabs = { "Loja de Ouro (Pix)", "Câmbio: ouro ↔ prata" };
            // Switching tabs resets both ask stamps to -99.
            for (int i = 0; i < tabs.Length; i++)
                if (Ui.Button(new Rect(b.x + i * 318, b.y, 310, 48), tabs[i], goldTab == i))
                {
                    goldTab = i;
                    shopAsked = gxAsked = -99f;
                }
            // emblemas unificados: os dois saldos com o mesmo sprite dourado, agrupados à direita da aba
            GoldChip(new Rect(b.xMax - 420, b.y + 4, 200, 40), self.Gold, " <size=15>ouro</size>");
            // The silver line reuses the same sprite without CoinTint, so only the gold chip is
            // tinted.
            Art2D.DrawFit(new Rect(b.xMax - 210, b.y + 9, 30, 30), "currency_icons_1");
            Ui.Shadow(new Rect(b.xMax - 174, b.y + 4, 174, 40),
                $"<size=20><b>{Num(self.Silver)}</b> <size=15>prata</size></size>", Ui.Body);
            Rect body = new Rect(b.x, b.y + 62, b.width, b.height - 62);
            // Tab 0 draws the shop. Any other goldTab value falls through to the exchange.
            if (goldTab == 0) { DrawGoldShop(body); return; }
            DrawGoldExchange(body);
        }

        /// <summary>
        /// Splits the cents into whole reais and two-digit cents with a comma. For example, 1990
        /// gives "R$ 19,90" and 5 gives "R$ 0,05".
        /// </summary>
        static string Reais(int cents) => "R$ " + (cents / 100) + "," + (cents % 100).ToString("00");
    }
}
