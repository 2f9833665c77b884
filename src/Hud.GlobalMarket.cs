/*
 * The partial Hud class draws the market screens: a shortcut row above the vendor, and the tabbed
 * global market panel with its item catalogue. Requests go to the server through Net.I.Send and
 * results are read back from Net.I.Market on later frames, so each draw renders the latest
 * MarketView and only queues new requests when something changes. The mk-prefixed fields keep the
 * tab, filters, page, scroll and chosen item between frames. Ellip fits text to a pixel width
 * behind a bounded cache, and BookWalk totals a fill across order book levels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// Everything on screen. The UI is built from code — no prefabs to keep in sync.
    public sealed partial class Hud : MonoBehaviour
    {
        /// Truncate a line to its pixel width using this GUI skin's own metrics.
        /// Memoized: per-row per-frame substring/CalcSize passes are an allocation storm.
        private static string Ellip(string text, int size, bool bold, float width)
        {
            // Measures the text inside the same size and optional bold tags the label will draw,
            // so the measured width matches the drawn one.
            float W(string s) { return MkMid.CalcSize(new GUIContent("<size=" + size + ">" + (bold ? "<b>" + s + "</b>" : s) + "</size>")).x; }
            if (text == null) text = "";
            // Width is truncated to whole pixels, so 120.2 and 120.9 share one entry; size 17,
            // bold, width 120.7 and "Sword" give "17b120|Sword".
            string key = size.ToString() + (bold ? "b" : "n") + ((int)width) + "|" + text;
            string hit;
            if (mkEllip.TryGetValue(key, out hit)) return hit;
            // The whole cache is dropped once it passes 300 entries, which bounds memory without
            // tracking which entries are in use.
            if (mkEllip.Count > 300) mkEllip.Clear();
            string s2 = text;
            if (W(s2) > width)
            {
                // Starts one character short and shortens one character at a time until prefix
                // plus ellipsis fits; it stops at 3 characters, so the result may still be wider
                // than width.
                int lo = s2.Length - 1;
                while (lo > 3 && W(s2.Substring(0, lo).TrimEnd() + "…") > width) lo--;
                // TrimEnd keeps a trailing space from sitting before the ellipsis.
                s2 = s2.Substring(0, lo).TrimEnd() + "…";
            }
            mkEllip[key] = s2;
            return s2;
        }

        // ---------------------------------------------------------------- market UI

        /// The market window: shortcuts to the global market, the mail and the gold exchange, above the vendor.
        private void DrawMarket(Rect b)
        {
            // Each shortcut returns right after opening its view, so nothing else is drawn this
            // frame.
            SelfState self = Net.I.Self;

            // Opens tab 0 (buy); the gold button opens tab 4, matching the mkTab indices used by
            // DrawGlobalMarket.
            if (IconButton(new Rect(b.x, b.y, 456, 48), "ic_mk_buy", "Mercado Global (balcão: imposto menor)")) { OpenMarket(0); return; }
            if (IconButton(new Rect(b.x + 464, b.y, 220, 48), self.MailUnread > 0 ? "ic_mail_closed" : "ic_mail_open",
                    "Correio" + (self.MailUnread > 0 ? " (" + self.MailUnread + ")" : ""))) { OpenMail(); return; }
            if (IconButton(new Rect(b.x + 692, b.y, 220, 48), "", "Câmbio de Ouro")) { OpenMarket(4); return; }
            Ui.Label(new Rect(b.xMax - 300, b.y + 6, 300, 34), "<size=20><b>" + Num(self.Silver) + "</b> de prata</size>", Ui.Right);
            DrawVendor(new Rect(b.x, b.y + 62, b.width, b.height - 62));
        }

        /// <summary>
        /// Remembering the sent search lets MarketList's typing delay tell whether newer text is
        /// still pending, and stamping mkAsked delays the 5-second refresh.
        /// </summary>
        private void MkAskList()
        {
            mkSearchSent = mkSearch;
            mkAsked = Time.unscaledTime;
            // Options travel as one comma string: sort, page, then optional flags, e.g.
            // "price,2,offer,usable".
            Net.I.Send("mk_list", mkCat, mkTier, mkMinQ, mkSearch.Trim(),
                       mkSort + "," + mkPage + (mkOffer ? ",offer" : "") + (mkUsable ? ",usable" : ""));
        }

        private void MkAskItem(string id, int q, int e)
        {
            mkAsked = Time.unscaledTime;
            Net.I.Send("mk_item", id, q, e);
            // Price history is asked for only when an id is chosen.
            if (id != "") Net.I.Send("mk_hist", id, mkHist);
        }
        /// The global market, now a proper panel in the one-window style: its own
        /// action row at the top, the tables below, facts at the top right.
        [HudPanel("market", "Mercado Global")]
        private void DrawGlobalMarket(Rect b)
        {
            Net net = Net.I;
            SelfState self = net.Self;
            MarketView mv = net.Market;

            float now = Time.unscaledTime;
            // A gap of more than 3 frames since the last draw means the panel was away and is now
            // shown again; the list and open item are then refetched. For example, last drawn at
            // frame 100 and now at 105 counts as a visit.
            bool visit = Time.frameCount - mkFrame > 3; mkFrame = Time.frameCount;
            if (visit) { MkAskList(); if (mkTab == 0 && mkItem != "") MkAskItem(mkItem, mkItemQ, mkItemE); mkSelId = ""; }
            else if (now - mkAsked > 5f) { mkAsked = now; net.Send("mk_view"); }

            // The tab arrays are parallel and their order is the mkTab number used by OpenMarket
            // and the switch below.
            string[] tabs = { "Comprar", "Vender", "Minhas ordens", "Correio", "Ouro" };
            string[] tabIcons = { "ic_mk_buy", "ic_mk_sell", "ic_mk_order", self.MailUnread > 0 ? "ic_mail_closed" : "ic_mail_open", "" };
            float[] tabW = { 156, 146, 236, 190, 112 };
            float xx = b.x;
            for (int i = 0; i < tabs.Length; i++)
            {
                string label = tabs[i] + (i == 2 && mv.Mine.Count > 0 ? " (" + mv.Mine.Count + ")" : i == 3 && self.MailUnread > 0 ? " (" + self.MailUnread + ")" : "");
                Rect tr = new Rect(xx, b.y, tabW[i], 46); xx += tabW[i] + 6;
                if (IconButton(tr, tabIcons[i], label, mkTab == i, true))
                {
                    // Switching tabs clears scrolls, selections and mkArmed so no selection
                    // carries over to the new tab.
                    mkTab = i; mkScroll = mkScroll2 = Vector2.zero; selected = -1; mkSel = -1; mkSelId = ""; mkArmed = 0;
                    GUIUtility.keyboardControl = 0; // a focused brief would draw over pages it no longer summarises
                    // Only the buy tab refetches at once.
                    if (i == 0) { MkAskList(); if (mkItem != "") MkAskItem(mkItem, mkItemQ, mkItemE); }
                }
            }
            Ui.Label(new Rect(b.xMax - 380, b.y, 380, 26), "<size=19><b>" + Num(self.Silver) + "</b> de prata</size>", Ui.Right);
            // Ver 0 means no market data has arrived yet, so the tax line stays empty.
            Ui.Label(new Rect(b.xMax - 380, b.y + 24, 380, 22),
                mv.Ver == 0 ? "" : mv.AtDesk ? "<size=14><color=#9be29b>No balcão • imposto de venda " + Pct(mv.TaxPermille) + "</color></size>"
                                             : "<size=14><color=#ffd27a>À distância • imposto de venda " + Pct(mv.TaxPermille) + "</color></size>", Ui.Right);

            Rect body = new Rect(b.x, b.y + 58, b.width, b.height - 58);
            // Mail and gold are drawn before the block and loading checks, so they work without
            // market data.
            if (mkTab == 3) { DrawMailBody(body); return; }
            if (mkTab == 4) { DrawGoldExchange(body); return; }
            if (!string.IsNullOrEmpty(mv.Block))
            {
                // The banner takes 28 pixels and the body loses 34, leaving a 6-pixel gap above
                // it.
                Rect bl = new Rect(body.x, body.yMax - 28, body.width, 28);
                Ui.Fill(bl, new Color(0.45f, 0.1f, 0.06f, 0.85f));
                Ui.Label(bl, "<size=15><b>Só consulta agora</b> — " + mv.Block + "</size>", Ui.Center);
                body.height -= 34;
            }
            if (mv.Ver == 0) { Ui.Label(new Rect(body.x, body.y + 10, 600, 30), "Carregando o mercado...", Ui.Body); return; }
            // Tab 0 shows the catalogue or an item page depending on mkItem; tab 2 and any other
            // index fall to MarketMine.
            switch (mkTab) { case 0: if (mkItem == "") MarketList(body, mv, self); else MarketItemPage(body, mv, self); break; case 1: MarketSell(body, mv, self); break; default: MarketMine(body, mv, self); break; }
        }

        /// The catalogue: categories down the left, search and filters on top, one row per item, pager below.
        private void MarketList(Rect b, MarketView mv, SelfState self)
        {
            float now = Time.unscaledTime;
            // Gathers every filter change made this frame so a single mk_list request goes out at
            // the end.
            bool ask = false;

            // Index -1 is the "Todas" entry with an empty category, placed at the top because rows
            // sit at (c+1)*42.
            for (int c = -1; c < GameData.MarketCats.Length; c++)
            {
                string cat = c < 0 ? "" : GameData.MarketCats[c];
                string name = c < 0 ? "Todas" : GameData.MarketCatNames[c];
                Rect cr = new Rect(b.x, b.y + (c + 1) * 42, 208, 38);
                // Acts only when a different category is picked; names over 18 characters use a
                // smaller font.
                if (Ui.Button(cr, "<size=" + (name.Length > 18 ? 13 : 15) + ">" + name + "</size>", mkCat == cat, true) && mkCat != cat)
                { mkCat = cat; mkPage = 0; ask = true; }
            }

            float x = b.x + 224, w = b.xMax - x;
            Ui.Label(new Rect(x, b.y + 8, 70, 30), "Buscar", Ui.Body);
            string typed = GUI.TextField(new Rect(x + 72, b.y, 270, 42), mkSearch, 24, Ui.Field);
            if (typed != mkSearch) { mkSearch = typed; mkTypedAt = now; }
            // The search is sent on Filtrar, or once typed text differs from what was sent and 0.6
            // seconds have passed since the last keystroke.
            if (IconButton(new Rect(x + 348, b.y, 124, 42), "ic_mk_filter", "Filtrar") || mkSearch != mkSearchSent && now - mkTypedAt > 0.6f)
            { mkPage = 0; ask = true; }

            Ui.Label(new Rect(x + 488, b.y + 8, 50, 30), "Tier", Ui.Body);
            for (int t = 0; t <= 6; t++)
            {
                Rect r = t == 0 ? new Rect(x + 536, b.y, 84, 42) : new Rect(x + 624 + (t - 1) * 58, b.y, 54, 42);
                if (LineButton(r, t == 0 ? "Todos" : "T" + t, t == 0 ? 15 : 19, mkTier == t, true) && mkTier != t)
                { mkTier = t; mkPage = 0; ask = true; }
            }

            float y = b.y + 50;
            string[] sorts = { "name", "price", "vol" };
            string[] sortNames = { "Nome", "Menor preço", "Volume 24 h" };
            Ui.Label(new Rect(x, y + 6, 80, 30), "Ordenar", Ui.Body);
            for (int s = 0; s < 3; s++)
            {
                if (LineButton(new Rect(x + 84 + s * 126, y, 122, 38), sortNames[s], 15, mkSort == sorts[s], true) && mkSort != sorts[s])
                { mkSort = sorts[s]; mkPage = 0; ask = true; }
            }
            if (LineButton(new Rect(x + 470, y, 164, 38), (mkOffer ? "✔ " : "") + "Só com oferta", 15, mkOffer, true))
            { mkOffer = !mkOffer; mkPage = 0; ask = true; }
            if (LineButton(new Rect(x + 640, y, 206, 38), (mkUsable ? "✔ " : "") + "Só o que posso usar", 15, mkUsable, true))
            { mkUsable = !mkUsable; mkPage = 0; ask = true; }
            // Quality cycles 0, 1, 2, 3 and back to 0; only 1 to 3 index Rules.QualityName.
            if (LineButton(new Rect(x + 852, y, w - 852, 38), mkMinQ == 0 ? "Qualquer qualidade" : Rules.QualityName[mkMinQ] + " ou melhor", 14, mkMinQ > 0, true))
            { mkMinQ = (mkMinQ + 1) % 4; mkPage = 0; ask = true; }

            y = b.y + 96;
            Ui.Fill(new Rect(x, y, w, 26), new Color(1f, 1f, 1f, 0.06f));
            // Column offsets from x, parallel to heads.
            float[] cols = { 62, 470, 600, 730, 840, 940 };
            string[] heads = { "Item", "Menor venda", "Maior compra", "À venda", "Volume 24 h", "Média 7 d" };
            for (int h = 0; h < heads.Length; h++)
                Ui.Label(new Rect(x + cols[h], y + 2, 200, 24), "<size=14><b>" + heads[h] + "</b></size>", Ui.Small);

            Rect view = new Rect(x, y + 28, w, b.yMax - (y + 28) - 52);
            List<MkItemRow> items = mv.Items;
            // Rows are 54 pixels apart and the content is at least as tall as the view.
            mkScroll = GUI.BeginScrollView(view, mkScroll, new Rect(0, 0, w - 24, Mathf.Max(view.height, items.Count * 54)));
            if (items.Count == 0)
                Ui.Label(new Rect(8, 12, w - 40, 60), "Nenhum item com esses filtros." + (mkOffer ? " Desmarque \"Só com oferta\" para ver o catálogo inteiro e criar uma ordem de compra." : ""), Ui.Body);
            for (int i = 0; i < items.Count; i++)
            {
                MkItemRow row = items[i];
                ItemDef def = GameData.Item(row.Id);
                // Rows with unknown items are skipped but keep their slot, leaving a blank gap.
                if (def == null) continue;
                Rect rr = new Rect(0, i * 54, w - 24, 52);
                // Off-screen rows are culled: with scroll.y 540 and view height 300, row 9 (486 to
                // 538) is skipped and row 10 (540) is drawn.
                if (rr.yMax < mkScroll.y || rr.y > mkScroll.y + view.height) continue;
                bool hover = rr.Contains(Ui.Mouse);
                Ui.Fill(rr, new Color(1f, 1f, 1f, hover ? 0.1f : i % 2 == 0 ? 0.035f : 0f));
                // Any tooltip the slot sets survives only for the hovered row.
                string tip = Ui.Tooltip;
                Ui.ItemSlot(new Rect(rr.x + 4, rr.y + 2, 48, 48), new ItemStack(row.Id, 1, 0), false);
                if (!hover) Ui.Tooltip = tip;
                Ui.Label(new Rect(rr.x + cols[0], rr.y, cols[1] - cols[0] - 6, 52),
                    "<size=17><color=#" + ColorUtility.ToHtmlStringRGB(Ui.TierColor[Mathf.Clamp(def.Tier, 0, 6)]) + ">" + def.Name + "</color></size>" + FactionSeal(def), MkMid);
                Ui.Label(new Rect(rr.x + cols[1], rr.y, 120, 52),
                    "<size=18><b>" + (row.MinSell > 0 ? "<color=#ffd27a>" + Num(row.MinSell) + "</color>" : "<color=#777777>—</color>") + "</b></size>", MkMid);
                Ui.Label(new Rect(rr.x + cols[2], rr.y, 120, 52),
                    "<size=17>" + (row.MaxBuy > 0 ? "<color=#8fd0ff>" + Num(row.MaxBuy) + "</color>" : "<color=#777777>—</color>") + "</size>", MkMid);
                Ui.Label(new Rect(rr.x + cols[3], rr.y, 100, 52),
                    "<size=16>" + (row.SellQty > 0 ? Num(row.SellQty) : "<color=#777777>0</color>") + "</size>", MkMid);
                Ui.Label(new Rect(rr.x + cols[4], rr.y, 100, 52),
                    "<size=16>" + (row.Vol24 > 0 ? Num(row.Vol24) : "<color=#777777>0</color>") + "</size>", MkMid);
                Ui.Label(new Rect(rr.x + cols[5], rr.y, 90, 52), "<size=16><color=#bbbbbb>" + Price(row.Avg7) + "</color></size>", MkMid);
                // An invisible button over the whole row opens the item page with a fresh trade
                // form and an immediate item request.
                if (GUI.Button(rr, GUIContent.none, GUIStyle.none))
                {
                    mkItem = row.Id; mkItemQ = mkItemE = -1;
                    mkPrice = ""; mkPriceFor = ""; mkQty = "1"; mkArmed = 0; mkScroll2 = Vector2.zero;
                    MkAskItem(mkItem, -1, -1);
                    Sfx.Play("pick", 0.5f, null);
                }
            }
            GUI.EndScrollView();

            float py = b.yMax - 46;
            // The pager steps from mv.Page, the page the server actually returned, and disables at
            // either end.
            if (Ui.Button(new Rect(x, py, 60, 42), "◀", false, mv.Page > 0)) { mkPage = mv.Page - 1; ask = true; mkScroll = Vector2.zero; }
            Ui.Label(new Rect(x + 66, py, 330, 42),
                "<size=16>Página " + (mv.Page + 1) + " de " + Mathf.Max(1, mv.Pages) + "  •  " + mv.Total + " itens</size>", Ui.Center);
            if (Ui.Button(new Rect(x + 402, py, 60, 42), "▶", false, mv.Page < mv.Pages - 1)) { mkPage = mv.Page + 1; ask = true; mkScroll = Vector2.zero; }
            Ui.Label(new Rect(x + 480, py + 2, w - 480, 42),
                "<size=14><color=#9aa>Toque num item para ver o livro de ofertas, o histórico de preços e comprar. A compra chega pelo Correio.</color></size>", Ui.Small);

            if (ask) MkAskList();
        }

        /// Walk the book's levels in order until the quantity is met or the limit price is crossed.
        private static void BookWalk(List<MkLevel> levels, int qty, int limit, bool buying, out int got, out long cost, out int worst)
        {
            got = 0; cost = 0; worst = 0;
            foreach (MkLevel lv in levels)
            {
                if (got >= qty) break;
                if (limit > 0 && (buying ? lv.Price > limit : lv.Price < limit)) break;
                int take = Mathf.Min(qty - got, lv.Amount);
                // Buying 7 against levels (10×5, 12×3, 15×4) with limit 12 takes 5 at 10 then 2 at
                // 12: got 7, cost 74, worst 12; cost is long so large totals do not overflow.
                got += take; cost += (long)lv.Price * take; worst = lv.Price;
            }
        }
    }
}
