/*
 * Draws the player-to-player market page for the single item held in mkItem, reading the book,
 * history and the player's own orders from a MarketView and the player's silver from a SelfState.
 * Quality and enchantment filters, the back button and the history span ask the server for new
 * data, while typed quantity and price are previewed locally against the sell levels through
 * BookWalk. Buying and creating a buy order each take two clicks: the first arms mkArmed (1 or 2)
 * and the second, within four seconds, sends "mk_buy" or "mk_order". Any edit to quantity, price
 * or filters disarms the pending confirmation so a stale preview is never sent. DayChart and
 * HoursText are helpers drawn inside the right column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    // ---------------------------------------------------------- mercado
    // Compra e venda entre jogadores: a página de um item mostra quem vende e
    // quem compra, a compra imediata, a ordem de compra, o histórico de preços
    // e as ordens do próprio jogador. O que se compra chega pelo Correio.
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>A página de UM item: ofertas à esquerda, compra e ordem de
        /// compra no meio, histórico e minhas ordens à direita. Digitar a
        /// quantidade e o preço avisa na hora o que sai e quanto sobra.</summary>
        private void MarketItemPage(Rect c, MarketView mv, SelfState self)
        {
            // An unknown item id clears the selection and the page closes on this frame.
            ItemDef d = GameData.Item(mkItem);
            float now = Time.unscaledTime;
            if (d == null) { mkItem = ""; return; }
            // Going back clears the item request with -1 filters and reloads the list view.
            if (IconButton(new Rect(c.x, c.y, 130f, 46f), "", "◀ Voltar", false, true, 17))
            { mkItem = ""; MkAskItem("", -1, -1); MkAskList(); return; }

            // The view may still hold the previous item until the server answers, so everything
            // below the header needs this match.
            bool haveItem = mv.Item == mkItem;
            Ui.ItemSlot(new Rect(c.x + 144f, c.y - 4f, 56f, 56f), new ItemStack(mkItem, 1, Mathf.Max(0, mkItemQ)) { E = Mathf.Max(0, mkItemE) }, false);
            Ui.Label(new Rect(c.x + 212f, c.y - 4f, 520f, 30f), "<b>" + d.Name + "</b>" + FactionSeal(d), Ui.H2);
            int cat = Array.IndexOf(GameData.MarketCats, GameData.MarketCategory(d));
            Ui.Label(new Rect(c.x + 212f, c.y + 26f, 520f, 24f),
                "<size=14><color=#9aa>" + (cat >= 0 ? GameData.MarketCatNames[cat] : "") + " • T" + d.Tier + " • valor de referência " + Num(d.Value) + "</color></size>", Ui.Small);
            Ui.Label(new Rect(c.x + 740f, c.y - 2f, c.width - 740f, 52f),
                haveItem ? "<size=17>Último preço <b><color=#ffd27a>" + Price(mv.Last) + "</color></b>   •   Média de 7 dias <b>" + Price(mv.Avg7) + "</b>\nNegociado em 24 h: <b>" + Num(mv.Vol24) + "</b></size>" : "<size=16>Carregando...</size>", Ui.Right);

            float tb = c.y + 62f;
            // Only non-stackable items have quality and enchantment; stackable items skip this row
            // and the columns start 48 px higher.
            if (!d.Stack)
            {
                Ui.Label(new Rect(c.x, tb + 6f, 170f, 30f), "<size=16>Qualidade mínima</size>", Ui.Body);
                for (int q = -1; q < 4; q++)
                {
                    // Index -1 is the "all" choice, placed first; 0 to 3 map straight into
                    // Rules.QualityName. Re-clicking the active filter sends nothing.
                    if (LineButton(new Rect(c.x + 172f + (q + 1) * 114, tb, 110f, 38f), q < 0 ? "Todas" : Rules.QualityName[q], 14, mkItemQ == q, true) && mkItemQ != q)
                        { mkItemQ = q; mkArmed = 0; MkAskItem(mkItem, mkItemQ, mkItemE); }
                }

                if (Rules.Enchantable(d))
                {
                    Ui.Label(new Rect(c.x + 760f, tb + 6f, 130f, 30f), "<size=16>Encantamento</size>", Ui.Body);
                    // Same layout as the quality row, with -1 meaning any enchantment and 0 to 3
                    // shown as ".0" to ".3".
                    for (int e = -1; e <= 3; e++)
                    {
                        if (LineButton(new Rect(c.x + 892f + (e + 1) * 74, tb, 70f, 38f), e < 0 ? "Todos" : "." + e, 14, mkItemE == e, true) && mkItemE != e)
                            { mkItemE = e; mkArmed = 0; MkAskItem(mkItem, mkItemQ, mkItemE); }
                    }
                }
                tb += 48f;
            }

            // Without matching data only the header and filters are drawn.
            if (!haveItem) return;

            // A coluna das ofertas: vendedores em cima e compradores embaixo.
            bool can = string.IsNullOrEmpty(mv.Block);
            float half = 330f, by = tb;
            Ui.Label(new Rect(c.x, by, half, 26f), "<b>Vendendo</b> <size=14><color=#bbbbbb>(compre destes)</color></size>", Ui.Body);
            by += 28f;

            // A melhor venda (a mais barata) fica embaixo e vai ficando mais
            // cara conforme sobe: a lista é mostrada do mais caro (no topo)
            // para a melhor venda (logo acima do separador).
            var sells = mv.Sells.Take(6).Reverse().ToList();
            // The sell list is taken from the first six levels, which assumes mv.Sells[0] is the
            // cheapest, as bestSell below does too.
            if (sells.Count == 0)
            {
                Ui.Label(new Rect(c.x, by, half, 26f), "<size=15><color=#888>ninguém vendendo</color></size>", Ui.Body);
                by += 30f;
            }
            foreach (MkLevel lv in sells)
            {
                // Clicking a level copies its price into the price field; setting mkPriceFor keeps
                // the next seeding step from overwriting it.
                if (Ui.Button(new Rect(c.x, by, half, 38f), "<size=16><color=#ff9a88>" + Num(lv.Price) + "</color>  •  " + Num(lv.Amount) + " un." + (lv.Orders > 1 ? " (" + lv.Orders + ")" : "") + "</size>", false, true))
                    { mkPrice = lv.Price.ToString(); mkPriceFor = mkItem; mkArmed = 0; }
                by += 42f;
            }
            // Separador entre vendendo e comprando.
            Ui.Fill(new Rect(c.x, by + 2f, half, 2f), Ui.Line);
            by += 10f;
            Ui.Label(new Rect(c.x, by, half, 26f), "<b>Comprando</b> <size=14><color=#bbbbbb>(ordens de compra)</color></size>", Ui.Body);
            by += 28f;
            if (mv.Buys.Count == 0)
            {
                Ui.Label(new Rect(c.x, by, half, 26f), "<size=15><color=#888>ninguém comprando</color></size>", Ui.Body);
                by += 30f;
            }
            foreach (MkLevel lv in mv.Buys.Take(6))
            {
                // Buy levels stop when the next button would leave the content rect; sell levels
                // above have no such check.
                if (by + 38f > c.yMax) break;
                if (Ui.Button(new Rect(c.x, by, half, 38f), "<size=16><color=#9be29b>" + Num(lv.Price) + "</color>  •  " + Num(lv.Amount) + " un." + (lv.Orders > 1 ? " (" + lv.Orders + ")" : "") + "</size>", false, true))
                    { mkPrice = lv.Price.ToString(); mkPriceFor = mkItem; mkArmed = 0; }
                by += 42f;
            }

            // Coluna do meio: o preço é digitado; o que dá para comprar com
            // ele sai das ordens de venda mais baratas.
            float rx = c.x + half + 24f, rw = 430f, ry = tb;
            // Stackable and unique items have separate quantity caps.
            int maxQty = d.Stack ? Rules.MarketMaxQty : Rules.MarketMaxQtyUnique;
            int bestSell = mv.Sells.Count > 0 ? mv.Sells[0].Price : 0;
            // The price is seeded once per item: cheapest sell, else last trade, else 7-day
            // average, else the item value raised to at least 1. With no sellers, Last 0 and Avg7
            // 120, the field starts at "120".
            if (mkPriceFor != mkItem) { mkPriceFor = mkItem; mkPrice = (bestSell > 0 ? bestSell : mv.Last > 0 ? mv.Last : mv.Avg7 > 0 ? mv.Avg7 : Mathf.Max(1, d.Value)).ToString(); }
            int q2 = Num(mkQty, 0, maxQty), p2 = Num(mkPrice, 0, Rules.MarketMaxPrice);
            // Quantidade e preço por unidade digitados: o que entraria na hora.
            Ui.Label(new Rect(rx, ry, rw, 26f), "<size=16>Quantidade</size>", Ui.Body); ry += 28f;
            // The step buttons keep the quantity between 1 and maxQty, even though a typed value
            // may still read as 0.
            if (Ui.Button(new Rect(rx, ry, 64f, 46f), "−10", false, true)) { q2 = Mathf.Max(1, q2 - 10); mkQty = q2.ToString(); mkArmed = 0; }
            if (Ui.Button(new Rect(rx + 70f, ry, 54f, 46f), "−1", false, true)) { q2 = Mathf.Max(1, q2 - 1); mkQty = q2.ToString(); mkArmed = 0; }
            // The field holds at most 5 characters; typing anything disarms a pending
            // confirmation.
            string tq = GUI.TextField(new Rect(rx + 130f, ry, rw - 260f, 46f), mkQty, 5, Ui.Field);
            if (tq != mkQty) { mkQty = tq; mkArmed = 0; }
            if (Ui.Button(new Rect(rx + rw - 124f, ry, 54f, 46f), "+1", false, true)) { q2 = Mathf.Min(maxQty, q2 + 1); mkQty = q2.ToString(); mkArmed = 0; }
            if (Ui.Button(new Rect(rx + rw - 64f, ry, 64f, 46f), "+10", false, true)) { q2 = Mathf.Min(maxQty, q2 + 10); mkQty = q2.ToString(); mkArmed = 0; }
            ry += 54f;
            Ui.Label(new Rect(rx, ry, rw, 26f), "<size=16>Preço por unidade (o máximo que você paga)</size>", Ui.Body); ry += 28f;
            // At most 8 characters are accepted for the price.
            string tp = GUI.TextField(new Rect(rx, ry, rw - 170f, 46f), mkPrice, 8, Ui.Field);
            if (tp != mkPrice) { mkPrice = tp; mkArmed = 0; }
            // Enabled only when a sell level exists, since bestSell is 0 otherwise.
            if (Ui.Button(new Rect(rx + rw - 164f, ry, 164f, 46f), "<size=15>Menor venda</size>", false, bestSell > 0))
                { mkPrice = bestSell.ToString(); mkArmed = 0; }
            ry += 54f;
            // Quantity and price are read again so the preview and the buttons use this frame's
            // clicks and typing, not the values read before the controls.
            q2 = Num(mkQty, 0, maxQty);
            p2 = Num(mkPrice, 0, Rules.MarketMaxPrice);
            // got is shown and sent as the quantity bought now, cost is shown as its total, and
            // worst, when positive, is sent as the price limit.
            BookWalk(mv.Sells, q2, p2, true, out int got, out long cost, out int worst);
            // A first click left unconfirmed for more than four seconds of unscaled time falls
            // back to unarmed.
            if (now - mkArmedAt > 4f) mkArmed = 0;
            // Unique items send "quality,enchantment" with the "all" value -1 raised to 0;
            // stackable items send an empty string.
            string vo = d.Stack ? "" : Mathf.Max(0, mkItemQ) + "," + Mathf.Max(0, mkItemE);
            // Buying now needs no market block, something to take, and at least enough silver for
            // one unit at the cheapest level; with no sellers the int.MaxValue bound can never be
            // met.
            bool can1 = can && got > 0 && self.Silver >= (mv.Sells.Count > 0 ? mv.Sells[0].Price : int.MaxValue);

            // Aviso do que entraria agora pelo preço digitado (calculado já).
            Ui.Label(new Rect(rx, ry, rw, 46f),
                q2 <= 0 || p2 <= 0 ? "<size=16>Digite a quantidade e o preço.</size>"
                : got > 0 ? "<size=16>Agora: <b>" + Num(got) + "</b> un. por <b><color=#ffd27a>" + Num((int)Mathf.Min(cost, 2147483647L)) + "</color></b> de prata"
                    + (got < q2 ? " <color=#bbbbbb>(só há " + Num(got) + " até esse preço)</color>" : "")
                    + (self.Silver < cost ? "\n<color=#ff8a78>Sua prata não paga tudo: compra o que der.</color>" : "") + "</size>"
                : "<size=16><color=#bbbbbb>Ninguém vende até " + Num(p2) + ". Crie uma ordem de compra e espere um vendedor.</color></size>", Ui.Body);
            ry += 50f;
            if (IconButton(new Rect(rx, ry, rw, 52f), "ic_mk_buy", mkArmed == 1 ? "Confirmar a compra?" : "Comprar agora" + (got > 0 ? " (" + Num(got) + " un.)" : ""), mkArmed == 1, can1, 19))
            {
                // Second click: sends the purchase, disarms and stamps mkAsked with the send time.
                if (mkArmed == 1) { Net.I.Send("mk_buy", mkItem, got, worst > 0 ? worst : p2, vo); mkArmed = 0; mkAsked = now; Sfx.Play("trade", 0.6f); }
                else { mkArmed = 1; mkArmedAt = now; Sfx.Play("pick", 0.5f); }
            }

            ry += 62f;

            // Criar a ordem de compra com o preço digitado: o que já venderia
            // na hora sai direto; o resto vira ordem e o item aparece no Correio
            // conforme alguém vender no preço pedido.
            long reserve = (long)q2 * p2;
            // The part that cannot be filled at the typed price stays open as an order. With q2
            // 10, p2 50 and got 4, leftover is 6, reserve is 500 and the fee is charged on 300.
            int leftover = q2 - got;
            // O que sobra como ordem aberta cobra taxa de anúncio na hora.
            int listFee = leftover > 0 && p2 > 0 ? Rules.MarketFee((long)leftover * p2) : 0;
            // The reserve uses the full quantity, multiplied in long so large quantity times price
            // cannot overflow; a free order slot is only needed when something would remain open.
            bool can2 = can && q2 > 0 && p2 > 0 && reserve <= Rules.MarketMaxTotal && self.Silver >= reserve + listFee && (leftover <= 0 || mv.Mine.Count < mv.MaxOrders);
            Ui.Label(new Rect(rx, ry, rw, 46f),
                q2 > 0 && p2 > 0 ? "<size=15>Ordem de compra: retém <b>" + Num((int)Mathf.Min(reserve, 2147483647L)) + "</b>" + (listFee > 0 ? " + taxa de anúncio <b>" + Num(listFee) + "</b>" : "") + (self.Silver < reserve + listFee ? "  <color=#ff8a78>(prata insuficiente)</color>" : "") + "\n<color=#bbbbbb>Se alguém vende mais barato, você paga menos e a diferença volta.</color></size>" : "", Ui.Body);
            ry += 50f;
            if (IconButton(new Rect(rx, ry, rw, 48f), "ic_mk_order", mkArmed == 2 ? "Confirmar a ordem?" : "Criar ordem de compra", mkArmed == 2, can2, 17))
            {
                // Second click sends the order with the typed quantity and price, not the BookWalk
                // results.
                if (mkArmed == 2) { Net.I.Send("mk_order", mkItem, q2, p2, vo); mkArmed = 0; mkAsked = now; Sfx.Play("pick", 1f); }
                else { mkArmed = 2; mkArmedAt = now; Sfx.Play("pick", 0.5f); }
            }
            ry += 56f;
            // The faction note appears only when GameData.CanUse rejects the item for the player's
            // faction.
            Ui.Label(new Rect(rx, ry, rw, 60f), "<size=14><color=#9aa>O que você compra chega pelo Correio (tecla " + Binds.ShortOf("mail") + "): retire no Mercado, no Banco ou em casa." + (!GameData.CanUse(d, self.Faction) ? "\n<color=#ffb080>Item da outra facção: dá para comprar e revender, não para usar.</color>" : "") + "</color></size>", Ui.Small);

            // Coluna da direita: o histórico de preços e, abaixo, as minhas ordens.
            float ox = rx + rw + 24f, ow = c.xMax - ox;
            float grafY = tb;
            // The title shifts right by 32 px only when the icon was actually drawn.
            bool grafHap = Art2D.DrawFit(new Rect(ox, grafY, 26f, 26f), "ic_mk_history");
            Ui.Label(new Rect(ox + (grafHap ? 32 : 0), grafY, ow - 230f, 26f), "<size=16><b>Histórico de preços</b></size>", Ui.Body);
            // The span buttons request history only on a change of span; the chart filters
            // whatever mv.Hist holds by mkHist.
            if (LineButton(new Rect(ox + ow - 190f, grafY - 4f, 88f, 34f), "7 dias", 14, mkHist == 7, true) && mkHist != 7)
            { mkHist = 7; Net.I.Send("mk_hist", mkItem, 7); }
            if (LineButton(new Rect(ox + ow - 96f, grafY - 4f, 96f, 34f), "30 dias", 14, mkHist == 30, true) && mkHist != 30)
            { mkHist = 30; Net.I.Send("mk_hist", mkItem, 30); }
            grafY += 34f;
            DayChart(new Rect(ox, grafY, ow, 190f), mv.Hist, mkHist, "prata por unidade");
            // Minhas ordens deste item: rolagem abaixo do gráfico.
            float my = grafY + 202f;
            // mv.Mine holds the player's orders for all items; only those for the open item are
            // listed.
            var mine = mv.Mine.Where(o => o.Item.Id == mkItem).ToList();

            Ui.Label(new Rect(ox, my, ow, 26f), "<size=16><b>Minhas ordens deste item</b> (" + mine.Count + ")</size>", Ui.Body); my += 30f;
            Rect view = new Rect(ox, my, ow, c.yMax - my);
            // Content height is at least the view height, 56 px per row, so a short list does not
            // scroll.
            mkScroll2 = GUI.BeginScrollView(view, mkScroll2, new Rect(0, 0, ow - 24f, Mathf.Max(view.height, mine.Count * 56f)));
            if (mine.Count == 0) Ui.Label(new Rect(4f, 6f, ow - 30f, 50f), "<size=15><color=#888>Nenhuma ordem sua para este item.</color></size>", Ui.Body);
            for (int i = 0; i < mine.Count; i++)
            {
                MkOrder o = mine[i];
                Rect row = new Rect(0f, i * 56f, ow - 24f, 52f);
                if (i % 2 == 0) Ui.Fill(row, new Color(1f, 1f, 1f, 0.035f));
                // When the filled count N differs from Amount the row shows "N/Amount"; for unique
                // items the quality index is clamped to 0–3, and buy orders read "or better".
                Ui.Label(new Rect(row.x + 6f, row.y + 2f, row.width - 140f, 50f), "<size=15>" + (o.Buy ? "<color=#8fd0ff>COMPRA</color>" : "<color=#ffd27a>VENDA</color>") + " " + Num(o.Item.N) + (o.Item.N != o.Amount ? "/" + Num(o.Amount) : "") + " un. a " + Num(o.Price) + "\n<color=#bbbbbb>" + (d.Stack ? "" : Rules.QualityName[Mathf.Clamp(o.Item.Q, 0, 3)] + (o.Buy ? " ou melhor • " : " • ")) + HoursText(o.Hours) + "</color></size>", Ui.Body);
                // Cancelling is disabled while the market is blocked and sends only the order id.
                if (Ui.Button(new Rect(row.xMax - 128f, row.y + 4f, 124f, 44f), "Cancelar", false, can))
                    { Net.I.Send("mk_cancel", null, o.Id); mkAsked = now; Sfx.Play("pick", 1f); }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Counts down time left: 48 h or more shows whole days rounded down (71 h reads "2 dias"),
        /// 24 to 47 h shows one day, anything less shows hours.
        /// </summary>
        private static string HoursText(int hours)
        {
            // Contagem REGRESSIVA até expirar.
            if (hours >= 48) return (hours / 24) + " dias restantes";
            if (hours >= 24) return "1 dia restante";
            return hours + " h restantes";
        }

        /// <summary>Barras diárias do PREÇO MÉDIO, com a faixa mín–máx de cada
        /// dia, do mais velho à esquerda até hoje; o dia sob o mouse mostra
        /// média, mínimo, máximo e volume.</summary>
        private void DayChart(Rect r, List<MkDay> days, int span, string unit)
        {
            // Days with Ago at or beyond the span are dropped; a null list is treated as empty.
            Ui.Fill(r, new Color(0f, 0f, 0f, 0.35f));
            Ui.Frame(r, new Color(1f, 1f, 1f, 0.12f), 1f);
            List<MkDay> shown = days == null ? new List<MkDay>() : days.Where(dd => dd.Ago < span).ToList();
            if (shown.Count == 0)
            {
                Ui.Label(r, "<size=15><color=#888>sem negócios nos últimos " + span + " dias</color></size>", Ui.Center);
                return;
            }
            // The vertical scale runs from the lowest daily minimum to the highest daily maximum
            // across shown days.
            int hi = shown.Max(dd => dd.Max);
            int lo = shown.Min(dd => dd.Min);
            int vol = shown.Sum(dd => dd.Vol);
            // At least 1, so days that all traded at one price do not divide by zero.
            int rng = Mathf.Max(1, hi - lo);
            // One column per day of the span, whether or not that day has trades, inside an 8 px
            // margin on each side.
            float colW = (r.width - 16f) / span;
            float usable = r.height - 62f;
            float baseY = r.yMax - 22f;

            // Maps a price to a bar height with a 6 px floor: with lo 100, hi 200 and usable 128,
            // an average of 150 gives 6 + 0.5 × 122 = 67 px.
            float BarH(int v) => 6f + (v - lo) / (float)rng * (usable - 6f);

            foreach (MkDay day in shown)
            {
                // Ago span−1 lands in the leftmost column and Ago 0 in the rightmost.
                float x = r.x + 8f + (span - 1 - day.Ago) * colW;
                float h = BarH(day.Avg);
                // Today's bar is solid gold; older days use a translucent gold.
                Ui.Fill(new Rect(x + 1f, baseY - h, Mathf.Max(3f, colW - 2f), h), day.Ago == 0 ? Ui.Gold : new Color(0.95f, 0.78f, 0.36f, 0.55f));
                // A thin white line spans the day's min to max, drawn only when they differ.
                if (day.Max > day.Min)
                    Ui.Fill(new Rect(x + colW / 2f - 1f, baseY - BarH(day.Max), 2f, Mathf.Max(2f, BarH(day.Max) - BarH(day.Min))), new Color(1f, 1f, 1f, 0.75f));
                // Hovering anywhere in the day's full-height column shows its tooltip.
                if (new Rect(x, r.y, colW, r.height).Contains(Ui.Mouse))
                    Ui.Tooltip = (day.Ago == 0 ? "Hoje" : day.Ago == 1 ? "Ontem" : "Há " + day.Ago + " dias") + "\nMédia <b>" + Num(day.Avg) + "</b>   mín " + Num(day.Min) + "   máx " + Num(day.Max) + "\nVolume " + Num(day.Vol);
            }
            // Baseline under the bars, 22 px above the bottom where the date labels sit.
            Ui.Fill(new Rect(r.x + 6f, baseY, r.width - 12f, 1f), new Color(1f, 1f, 1f, 0.25f));
            Ui.Label(new Rect(r.x + 8f, r.y + 1f, r.width - 130f, 26f), "<size=13>máx " + Num(hi) + "   mín " + Num(lo) + "   <color=#9aa>" + unit + "</color></size>", MkMid);
            Ui.Label(new Rect(r.xMax - 168f, r.y + 1f, 160f, 26f), "<size=13>volume " + Num(vol) + "</size>", MkRight);
            Ui.Label(new Rect(r.x + 8f, r.yMax - 24f, 160f, 26f), "<size=12><color=#9aa>há " + (span - 1) + " dias</color></size>", MkMid);
            Ui.Label(new Rect(r.xMax - 168f, r.yMax - 24f, 160f, 26f), "<size=12><color=#9aa>hoje</color></size>", MkRight);
        }
    }
}
