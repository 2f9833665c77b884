/*
 * Draws two panels of the HUD: a shop where gold packs are bought by Pix, and an exchange where
 * players trade gold for silver among themselves. Both run on every GUI frame, read snapshot
 * objects from Net.I (Shop and GoldMkt), and poll the server on timers with net.Send. Each keeps
 * its per-panel state in Hud fields that live across frames, such as request times, the cached QR
 * texture and its order id, and the exchange ticket's text. DrawGoldShop gets its QR art through
 * QrTexture, which decodes the gateway's PNG or, for test orders, builds one with FakeQr. Exchange
 * orders go out only after two clicks within four seconds.
 */
using System.Linq;
using SidekickCharacters;
using UnityEngine;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Turns a server status code into the text the player sees. Only the approved case adds
        /// the order's gold to the text, and any code not listed is shown raw.
        /// </summary>
        static string ShopStatus(ShopOrder o) => o.Status switch
        {
            "pendente" => "Aguardando pagamento...",
            "criando" => "Gerando o Pix...",
            "cancelando" => "Cancelando...",
            "aprovado" => "Pago! +" + Num(o.Gold) + " ouro",
            "recusado" => "Recusado",
            "cancelado" => "Cancelado",
            "expirado" => "Vencido",
            "estornado" => "Estornado",
            "erro" => "Erro",
            _ => o.Status
        };

        /// <summary>
        /// These three are the in-flight states: the order is still waiting for payment, being
        /// created or being cancelled. The panel polls faster while the current order is in one of
        /// them and uses the gold ink for it.
        /// </summary>
        static bool ShopOpen(ShopOrder o)
            => o.Status is "pendente" or "criando" or "cancelando";

        /// <summary>The Pix gold shop: gold packs on the left, the current order and the recent orders on the right.</summary>
        void DrawGoldShop(Rect c)
        {
            // `shop` is replaced as a whole object when a new snapshot arrives, so a reference
            // check is enough to detect an arrival.
            var net = Net.I;
            var shop = net.Shop;
            // Unscaled time keeps the polling, the countdown and the 600-second window running
            // even when game time is paused or slowed.
            var now = Time.unscaledTime;
            if (!ReferenceEquals(shop, seenShop)) { seenShop = shop; seenShopAt = now; }  // arrival restarts the clock
            // The newest order that still needs watching, else just what was newest in the snapshot.
            var cur = shop.Orders.FirstOrDefault(ShopOpen)
                      ?? (shop.Orders.Count > 0 && now - seenShopAt < 600f
                          ? shop.Orders[0] : null);   // info sticks for a while after a final state
            // The PNG is requested only for a real, pending order that has no QR text yet and no
            // texture built for its id. Once QrTexture has set qrFor to this order, the requests
            // stop asking for it.
            bool needsQr = cur != null && cur.Status == "pendente" && !cur.Test && qrFor != cur.Id
                           && string.IsNullOrEmpty(cur.QrPng);
            // Polls every 3 seconds while the shown order is in flight and every 8 seconds
            // otherwise. With a: 1 the request also asks for the QR image.
            if (now - shopAsked > (cur != null && ShopOpen(cur) ? 3f : 8f))
            {
                shopAsked = now;
                net.Send("shop_view", a: needsQr ? 1 : 0);
            }

            // A Ver of 0 means no shop snapshot has come in yet. The request above still goes out
            // on this frame, so the loading text clears once one arrives.
            if (shop.Ver == 0)
            {
                Ui.Label(new(c.x, c.y + 10f, 600f, 30f), "Carregando a loja...", Ui.Body);
                return;
            }

            float y = c.y;
            if (shop.Test)
            {   // can't be missed: real money is not being charged
                var bar = new Rect(c.x, y, c.width, 44f);
                Ui.Fill(bar, new(0.55f, 0.12f, 0.08f, 0.92f));
                Ui.Frame(bar, new Color(1f, 0.75f, 0.3f), 2f);
                // The note is stripped of the banner's own sentence, so that text is not shown
                // twice in the bar.
                Ui.Shadow(bar, "<size=19><b>MODO DE TESTE — nenhum valor é cobrado</b></size>"
                    + (string.IsNullOrEmpty(shop.Note) ? "" : "   <size=14>" + shop.Note.Replace(
                        "MODO DE TESTE — nenhum valor é cobrado. ", "") + "</size>"), Ui.Center);
                y += 54f;
            }
            const float left = 560f;
            Ui.Label(new(c.x, y, left, 30f), "<b>Pacotes de ouro</b> <size=14><color=#bbbbbb>pagamento por Pix</color></size>", Ui.H2);
            float py = y + 38f;
            // `busy` means an order is in flight. Combined with the last argument below, buy
            // buttons are turned off only while that order is still being created, not while it is
            // pending.
            bool busy = cur != null && ShopOpen(cur);
            foreach (var p in shop.Packs)
            {
                var row = new Rect(c.x, py, left, 84f);
                Art2D.Panel(row, "hud_panel_soft", 14);
                GoldChip(new(row.x + 14f, row.y + 8f, 260f, 36f), p.Gold, " <size=15>ouro</size>", 22);
                Ui.Label(new(row.x + 16f, row.y + 46f, 260f, 30f),
                    "<size=15>" + p.Name + (p.Bonus > 0 ? "  <color=#9be29b><b>+" + p.Bonus + "% bônus</b></color>" : "") + "</size>", Ui.Body);
                if (Ui.Button(new(row.xMax - 250f, row.y + 14f, 236f, 56f),
                        "<size=19>" + Reais(p.Cents) + "</size>\n<size=13>Gerar Pix</size>", false,
                        !busy || cur.Status != "criando"))
                {
                    net.Send("shop_buy", p.Id);
                    shopAsked = now;
                    // Clearing qrFor drops the old order's claim on the cached texture, so the
                    // next pending order gets its own QR built.
                    qrFor = "";
                    Sfx.Play("pick");
                }
                py += 92f;
            }
            Ui.Label(new(c.x, py, left, 60f),
                "<size=13><color=#9aa>O ouro é da CONTA (todos os seus personagens usam). Ele entra sozinho quando o banco confirma o Pix, mesmo se você sair do jogo.</color></size>",
                Ui.Small);

            // Right hand: the open order (QR + copy-paste) and the last few orders
            float rx = c.x + left + 30f;
            float rw = c.xMax - rx;
            if (cur == null)
            {
                Ui.Label(new(rx, y + TreeGap, rw, 120f),
                    "<size=18>Escolha um pacote para gerar o Pix.\n\n<color=#bbbbbb>O QR code aparece aqui. "
                    + "Pague pelo app do seu banco (ler o QR ou \"Pix copia e cola\") e o ouro entra em segundos.</color></size>", Ui.Body);
                return;
            }
            // The pack is looked up by id only to show its name. If it has left the catalogue, the
            // title falls back to "Pedido".
            var pack = shop.Packs.FirstOrDefault(p => p.Id == cur.Pack);
            Ui.Label(new(rx, y, rw, 30f), "<b>" + (pack != null ? pack.Name : "Pedido") + "</b> — " + Num(cur.Gold) + " ouro por <b>" + Reais(cur.Cents) + "</b>", Ui.H2);
            Ui.Label(new(rx, y + 30f, rw, 24f), "<size=13><color=#9aa>pedido " + cur.Id + "</color></size>", Ui.Small);

            float top = y + 60f;
            var qr = new Rect(rx, top, 330f, 330f);
            // The square shows one of three things: a paid card for approved orders, the QR while
            // pending or cancelling, or a status card for everything else. The "criando" status is
            // drawn in white and the rest of the final states in the bad ink.
            if (cur.Status == "aprovado")
            {
                Ui.Fill(qr, new Color(0.08f, 0.3f, 0.12f, 0.9f));
                Ui.Frame(qr, OkInk, 3f);
                Ui.Shadow(qr, "<size=34><b>Pago!</b></size>\n<size=26>+" + Num(cur.Gold) + " ouro</size>", Ui.Center, OkInk);
            }
            else if (cur.Status == "pendente" || cur.Status == "cancelando")
            {
                Ui.Fill(qr, Color.white);
                var tex = QrTexture(cur);
                // The texture is inset 10 px inside the white square, which gives it a margin.
                // Until the texture exists, a loading line is shown instead.
                if (tex) GUI.DrawTexture(new(qr.x + 10f, qr.y + 10f, qr.width - 20f, qr.height - 20f), tex, ScaleMode.ScaleToFit);
                else Ui.Label(qr, "<color=#333333>Carregando o QR...</color>", Ui.Center);
                if (cur.Test)
                {
                    var tag = new Rect(qr.center.x - 70f, qr.center.y - 20f, 140f, TreeGap);
                    Ui.Fill(tag, new Color(0.75f, 0.12f, 0.08f, 0.95f));
                    Ui.Label(tag, "<b>TESTE</b>", Ui.Center);
                }
            }
            else
            {
                Ui.Fill(qr, new Color(0.05f, 0.06f, 0.09f, 0.85f));
                Ui.Frame(qr, new Color(1f, 1f, 1f, 0.2f), 2f);
                Ui.Shadow(qr, "<size=26>" + ShopStatus(cur) + "</size>", Ui.Center,
                    cur.Status == "criando" ? Color.white : BadInk);
            }

            float x2 = qr.xMax + 20f;
            float w2 = c.xMax - x2;
            float y2 = qr.y;
            var mood = cur.Status == "aprovado" ? OkInk : ShopOpen(cur) ? GoldInk : BadInk;
            Ui.Shadow(new(x2, y2, w2, 60f), "<size=22><b>" + ShopStatus(cur) + "</b></size>",
                Ui.Body, mood);
            y2 += 60f;
            // The server's seconds-left value counts from the moment the snapshot arrived. For
            // example, Left 300 with 75 s since arrival gives 225, shown as "3:45". It never goes
            // below 0.
            int left_s = Mathf.Max(0, cur.Left - (int)(now - seenShopAt));
            if (ShopOpen(cur) && cur.Left > 0)
            {
                Ui.Label(new(x2, y2, w2, 28f), "<size=17>Vence em <b>" + (left_s / 60) + ":" + (left_s % 60).ToString("00") + "</b></size>", Ui.Body);
                y2 += 34f;
            }
            if (!string.IsNullOrEmpty(cur.Note))
            {
                Ui.Label(new(x2, y2, w2, 70f), "<size=14><color=#ffb0a0>" + cur.Note + "</color></size>", Ui.Small);
                y2 += 74f;
            }
            // The copy button works only for a pending order that has a copy-paste code. After a
            // click it reads "Copiado!" for TipStick seconds.
            bool copyable = cur.Status == "pendente" && !string.IsNullOrEmpty(cur.Qr);
            if (Ui.Button(new(x2, y2, w2, 64f),
                    now - copiedAt < TipStick ? "<size=20>Copiado!</size>" : "<size=20>Copiar código Pix</size>",
                    now - copiedAt < TipStick, copyable))
            {
                GUIUtility.systemCopyBuffer = cur.Qr;
                copiedAt = now;
                Sfx.Play("pick");
            }
            y2 += 72f;
            if (copyable)
            {
                Ui.Label(new(x2, y2, w2, 50f), "<size=13><color=#bbbbbb>No app do banco: Pix → \"Pix copia e cola\" → cole o código.</color></size>", Ui.Small);
                y2 += 52f;
            }
            // Cancel is offered while the order is pending or still being created. It is not
            // offered once it is already cancelling.
            if (cur.Status == "pendente" || cur.Status == "criando")
            {
                if (Ui.Button(new(x2, y2, Mathf.Min(w2, 220f), 52f), "Cancelar", false, true))
                {
                    net.Send("shop_cancel", cur.Id);
                    shopAsked = now;
                    Sfx.Play("pick");
                }
            }

            // Recent orders below the QR
            float ly = qr.yMax + 16f;
            Ui.Label(new(rx, ly, rw, 26f), "<size=16><b>Seus pedidos</b></size>", Ui.Body);
            ly += 28f;
            // At most four recent orders are listed. The list stops early if the next 24-px row
            // would pass the panel bottom.
            foreach (var o in shop.Orders.Take(4))
            {
                if (ly + 24f > c.yMax) break;
                Ui.Label(new(rx, ly, rw, 24f), "<size=14>" + o.Id + "  •  " + Num(o.Gold) + " ouro  •  " + Reais(o.Cents) + "  •  <color=#" + (o.Status == "aprovado" ? "9be29b" : ShopOpen(o) ? "ffd666" : "ff9a88") + ">" + ShopStatus(o) + "</color>" + (o.Test ? "  <color=#ff9a88>(teste)</color>" : "") + "</size>", Ui.Small);
                ly += 24f;
            }
        }

        /// <summary>The pane's QR as a texture: the gateway's PNG (base64 in the snapshot), or —
        /// in test mode — one drawn locally so the payment screen looks right before the real QR.</summary>
        Texture2D QrTexture(ShopOrder o)
        {
            // The cache is keyed by order id: the same order with a built texture is returned
            // without any work.
            if (qrFor == o.Id && qrTex) return qrTex;
            // While a real order has no PNG yet, nothing is rebuilt. The texture is returned only
            // if it already belongs to this order, otherwise null, and the caller shows the
            // loading text.
            if (!o.Test && string.IsNullOrEmpty(o.QrPng))   // still waiting for the art — ask again
                return qrFor == o.Id ? qrTex : null;        //   (shop_view upgrades while open)
            // The previous texture is destroyed before being replaced, because it was created with
            // HideAndDontSave and would otherwise stay in memory.
            if (qrTex) UnityEngine.Object.Destroy(qrTex);
            qrTex = null;
            qrFor = o.Id;
            if (o.Test)
            {
                qrTex = FakeQr(o.Id);
            }
            else
            {
                try
                {
                    // LoadImage resizes this 2×2 placeholder to the PNG's real size. If decoding
                    // fails, the placeholder is destroyed and qrTex stays null.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    if (t.LoadImage(System.Convert.FromBase64String(o.QrPng))) qrTex = t;
                    else UnityEngine.Object.Destroy(t);
                }
                catch (System.Exception e) { Debug.LogWarning("QR do Pix: " + e.Message); }
            }
            if (qrTex)
            {
                // Crisp when displayed near 1:1 (the small test grid); smooth when it's
                // carrying a downscale (the gateway's big QR).
                qrTex.filterMode = qrTex.width <= 330f * Ui.Scale * 1.5f ? FilterMode.Point : FilterMode.Bilinear;
                qrTex.wrapMode = TextureWrapMode.Clamp;
            }
            return qrTex;
        }

        /// <summary>A stand-in QR from the order id: three finder corners + noise seeded from the id's hash,
        /// 29 modules with a white quiet zone — scannable-looking, never scanned.</summary>
        static Texture2D FakeQr(string id)
        {
            // The grid has 29 modules with a 4-pixel white border on each side, so the texture is
            // P = 37 pixels square. The finder origins at 22 are 29 − 7, which places the third
            // corner flush with the far edge.
            const int M = 29, P = M + 8;
            // The finder corners and their separators are reserved before noising;
            // the timing cross is drawn separately.
            bool Finder(int x, int y, int fx, int fy)
            {
                // A finder is a 7×7 pattern made of an outer ring plus a solid 3×3 centre, at
                // offsets 2 to 4. The light ring between them stays white.
                int dx = x - fx, dy = y - fy;
                if (dx < 0 || dy < 0 || dx > 6 || dy > 6) return false;
                return dx == 0 || dy == 0 || dx == 6 || dy == 6 || (dx is >= 2 and <= 4 && dy is >= 2 and <= 4);
            }
            bool Reserved(int x, int y)     // matrix coords (y up)
            {
                // Each 8×8 corner block covers a 7×7 finder plus a one-module separator. These
                // blocks are never filled with noise.
                return (x < 8 && y < 8) || (x < 8 && y >= M - 8) || (x >= M - 8 && y < 8);  // corners + seps
            }
            var t = new Texture2D(P, P, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[P * P];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);   // quiet zone
            // The noise is seeded from the id's hash, so the same order draws the same pattern on
            // every rebuild within a run.
            var rng = new System.Random(id.GetHashCode());
            for (int y = 0; y < M; y++)
            {
                for (int x = 0; x < M; x++)
                {
                    bool dark;
                    if (Reserved(x, y))
                        dark = Finder(x, y, 0, 0) || Finder(x, y, 22, 0) || Finder(x, y, 0, 22);
                    else if (x == 6 || y == 6)
                        dark = (x + y) % 2 == 0;     // timing cross
                    else
                        dark = rng.NextDouble() < 0.5;
                    // The matrix row is flipped (M − 1 − y) and shifted by the 4-pixel border in
                    // both axes. Pixels stay white unless they are set dark here.
                    if (dark) px[(M - 1 - y + 4) * P + x + 4] = new Color32(20, 20, 24, 255);
                }
            }
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }

        void DrawGoldExchange(Rect c)
        {
            var net = Net.I;
            var m = net.GoldMkt;
            var me = net.Self;
            float now = Time.unscaledTime;
            // The order book is refreshed every 4 seconds while this panel is drawn. Sending an
            // order or a cancel resets the timer.
            if (now - gxAsked > 4f) { gxAsked = now; net.Send("gx_view"); }

            // Last-price line.
            int bestSell = m.Sells.Count > 0 ? m.Sells[0].Price : 0;
            int bestBuy = m.Buys.Count > 0 ? m.Buys[0].Price : 0;
            // The fallback price used to pre-fill the ticket, in order: the last trade, then the
            // best ask, then the best bid, then a fixed default.
            int suggest = m.Last > 0 ? m.Last : (bestSell > 0 ? bestSell : (bestBuy > 0 ? bestBuy : 2500));
            Ui.Label(new(c.x, c.y, c.width - 260f, 30f),
                $"<size=18>Último preço: <b><color=#ffd666>{(m.Last > 0 ? Num(m.Last) + " prata</color></b> por 1 ouro" : "—</color></b> (ninguém negociou ainda)")}"
                + $"   •   Negociado em 24 h: <b>{Num(m.Volume24)}</b> ouro</size>", Ui.Body);
            Ui.Label(new(c.x, c.y + 28f, c.width - 260f, 24f),
                $"<size=14><color=#bbbbbb>Jogadores trocam ouro por prata entre si. Taxa de {3f.ToString("0.#").Replace('.', ',')}% da prata, paga por quem vende o ouro. A ordem casa sozinha com o melhor preço do outro lado.</color></size>", Ui.Small);
            // Inside the vendor panel, this button swaps to the Pix shop and returns early, so
            // nothing else is drawn on that frame.
            if (Panel == "vendor" && Ui.Button(new(c.xMax - 250f, c.y, 250f, 48f), "Loja de Ouro (Pix)", false, true))
            {
                OpenGold(0);   // swap this panel for the Pix shop
                return;
            }

            // LEFT: the book — sell ladder above, buy ladder below.
            float bodyTop = c.y + EqCell;
            float bodyH = c.yMax - bodyTop;
            const float bookW = 390f;
            var book = new Rect(c.x, bodyTop, bookW, bodyH);
            Ui.Label(new(book.x, book.y, bookW, 28f), "<b>Vendendo ouro</b> <size=14><color=#bbbbbb>(compre destes)</color></size>", Ui.Body);
            float by = book.y + 30f;
            // Sells[0] is the best ask. After reversing, the cheapest of the five is drawn last,
            // right above the divider that separates asks from bids.
            var sells = m.Sells.Take(5).Reverse().ToList();   // cheapest last, so it sits AT the spread
            if (sells.Count == 0) { Ui.Label(new(book.x, by, bookW, 26f), "<size=15><color=#888>ninguém vendendo</color></size>", Ui.Body); by += 30f; }
            foreach (var lv in sells)
            {
                // Clicking a price level copies its price onto the ticket, switches the ticket to
                // the side that would trade with that level, and cancels any armed confirmation.
                if (Ui.Button(new(book.x, by, bookW, 44f), $"<size=16><color=#ff9a88>{Num(lv.Price)}</color>  •  {Num(lv.Amount)} ouro{(lv.Orders > 1 ? $" ({lv.Orders})" : "")}</size>"))
                { gxBuy = true; gxPrice = lv.Price.ToString(); gxArmed = 0; }
                by += 48f;
            }
            Ui.Fill(new(book.x, by + 2f, bookW, 2f), Ui.Line);
            by += 10f;
            Ui.Label(new(book.x, by, bookW, 28f), "<b>Comprando ouro</b> <size=14><color=#bbbbbb>(venda para estes)</color></size>", Ui.Body);
            by += 30f;
            if (m.Buys.Count == 0) { Ui.Label(new(book.x, by, bookW, 26f), "<size=15><color=#888>ninguém comprando</color></size>", Ui.Body); by += 30f; }
            foreach (var lv in m.Buys.Take(5))
            {
                // Bid rows stop when the next one would pass the book's bottom. Ask rows have no
                // such check.
                if (by + 44f > book.yMax) break;
                if (Ui.Button(new(book.x, by, bookW, 44f), $"<size=16><color=#9be29b>{Num(lv.Price)}</color>  •  {Num(lv.Amount)} ouro{(lv.Orders > 1 ? $" ({lv.Orders})" : "")}</size>"))
                { gxBuy = false; gxPrice = lv.Price.ToString(); gxArmed = 0; }
                by += 48f;
            }

            // MIDDLE: the order ticket, anchored at the page top.
            float tx = book.xMax + 24f;
            const float ticketW = 430f;
            float ty = bodyTop;
            if (Ui.Button(new(tx, ty, ticketW / 2f - 4f, 52f), "Comprar ouro", gxBuy, true)) { gxBuy = true; gxArmed = 0; }
            if (Ui.Button(new(tx + ticketW / 2f + 4f, ty, ticketW / 2f - 4f, 52f), "Vender ouro", !gxBuy, true)) { gxBuy = false; gxArmed = 0; }
            ty += 64f;
            // An empty price is pre-filled from the opposite side of the book: the best ask for a
            // buy, the best bid for a sell, otherwise the suggestion above.
            if (string.IsNullOrEmpty(gxPrice)) gxPrice = (gxBuy ? (bestSell > 0 ? bestSell : suggest) : (bestBuy > 0 ? bestBuy : suggest)).ToString();
            int qty = Num(gxQty, 0, 100_000), price = Num(gxPrice, 0, 1_000_000);
            Ui.Label(new(tx, ty, ticketW, 26f), "<size=16>Quantidade de ouro</size>", Ui.Body);
            ty += 28f;
            // The quantity buttons keep the value between 1 and 100,000 and write it back into the
            // text. Every change, typed or clicked, disarms the confirm step.
            if (Ui.Button(new(tx, ty, 64f, 48f), "−10", false, true)) { qty = Mathf.Max(1, qty - 10); gxQty = qty.ToString(); gxArmed = 0; }
            if (Ui.Button(new(tx + 70f, ty, 54f, 48f), "−1", false, true)) { qty = Mathf.Max(1, qty - 1); gxQty = qty.ToString(); gxArmed = 0; }
            string q2 = GUI.TextField(new(tx + 130f, ty, ticketW - 260f, 48f), gxQty, 6, Ui.Field);
            if (q2 != gxQty) { gxQty = q2; gxArmed = 0; }
            if (Ui.Button(new(tx + ticketW - 124f, ty, 54f, 48f), "+1", false, true)) { qty = Mathf.Min(100_000, qty + 1); gxQty = qty.ToString(); gxArmed = 0; }
            if (Ui.Button(new(tx + ticketW - 64f, ty, 64f, 48f), "+10", false, true)) { qty = Mathf.Min(100_000, qty + 10); gxQty = qty.ToString(); gxArmed = 0; }
            ty += 58f;
            Ui.Label(new(tx, ty, ticketW, 26f), "<size=16>Preço em prata por 1 ouro</size>", Ui.Body);
            ty += 28f;
            // The percent step is 1% of the price, rounded and at least 1. For example, 2,500
            // steps by 25, while 40 rounds to 0 and so steps by 1.
            int step = Mathf.Max(1, Mathf.RoundToInt(price * 0.01f));
            if (LineButton(new(tx, ty, 76f, 48f), "−1%", 18)) { price = Mathf.Max(1, price - step); gxPrice = price.ToString(); gxArmed = 0; }
            string s2 = GUI.TextField(new(tx + 82f, ty, ticketW - 82f - 212f, 48f), gxPrice, 7, Ui.Field);
            if (s2 != gxPrice) { gxPrice = s2; gxArmed = 0; }
            if (LineButton(new(tx + ticketW - 206f, ty, 76f, 48f), "+1%", 18)) { price = Mathf.Min(1_000_000, price + step); gxPrice = price.ToString(); gxArmed = 0; }
            if (Ui.Button(new(tx + ticketW - 124f, ty, 124f, 48f), "<size=15>Melhor\npreço</size>", false, true))
            {
                int best = gxBuy ? bestSell : bestBuy;
                gxPrice = (best > 0 ? best : suggest).ToString(); gxArmed = 0;
            }
            ty += 58f;
            // The values are parsed again so that button clicks from this same frame are already
            // reflected in the totals and the checks below.
            qty = Num(gxQty, 0, 100_000); price = Num(gxPrice, 0, 1_000_000);
            // The product is computed in long. At the limits, 100,000 × 1,000,000 would overflow
            // an int, and any order with a notional above one billion is refused by `valid`.
            long notional = (long)qty * price;
            int fee = GoldRules.Fee(notional);
            bool canAct = string.IsNullOrEmpty(m.Block);
            // Orders are allowed only when the market reports no block. A buy needs the whole
            // notional in silver, and a sell needs the gold quantity.
            bool valid = canAct && qty > 0 && price > 0 && notional <= 1_000_000_000L
                         && (gxBuy ? me.Silver >= notional : me.Gold >= qty);
            // The display values are clamped to int.MaxValue before formatting. The seller's line
            // shows the notional minus the fee that GoldRules.Fee computes.
            string plan = qty <= 0 || price <= 0 ? "Digite a quantidade e o preço." :
                gxBuy ? $"Prata retida: <b>{Num((int)Mathf.Min(notional, int.MaxValue))}</b>" + (me.Silver < notional ? "  <color=#ff8a78>(prata insuficiente)</color>" : "")
                       + "\n<size=14><color=#bbbbbb>Se alguém vende mais barato, você paga menos e a diferença volta.</color></size>"
                      : $"Você recebe até <b>{Num((int)Mathf.Min(notional - fee, int.MaxValue))}</b> de prata (taxa {Num(fee)})" + (me.Gold < qty ? "  <color=#ff8a78>(ouro insuficiente)</color>" : "")
                       + "\n<size=14><color=#bbbbbb>O ouro fica retido até a ordem casar ou você cancelar.</color></size>";
            Ui.Label(new(tx, ty, ticketW, 60f), "<size=17>" + plan + "</size>", Ui.Body);
            ty += 66f;
            // A confirmation left armed for more than 4 seconds lapses, so the next click arms it
            // again instead of sending.
            if (now - gxArmedAt > 4f) gxArmed = 0;
            if (Ui.Button(new(tx, ty, ticketW, 60f), gxArmed == 1 ? $"<size=20>Confirmar {(gxBuy ? "compra" : "venda")}?</size>" : $"<size=20>{(gxBuy ? "Comprar" : "Vender")} {Num(qty)} ouro</size>",
                    gxArmed == 1, valid))
            {
                // The first click arms the order, and a second click within 4 seconds sends
                // gx_order with the quantity, the price and the side, then forces a refresh on the
                // next poll.
                if (gxArmed == 1)
                { net.Send("gx_order", a: qty, b: price, s: gxBuy ? "buy" : "sell"); gxArmed = 0; gxAsked = now; Sfx.Play("trade", 0.6f); }
                else { gxArmed = 1; gxArmedAt = now; Sfx.Play("pick", 0.5f); }
            }
            GoldNowButton(new(tx, ty + 72f, ticketW, 108f), m, me, qty, price, canAct);
            if (!canAct)
            {
                // The blocked-market band spans only the book and ticket columns, at the bottom of
                // the panel, and shows the server's reason.
                var band = new Rect(c.x, c.yMax - 28f, book.width + 24f + ticketW, 28f);
                Ui.Fill(band, new(0.45f, 0.1f, 0.06f, 0.85f));
                Ui.Label(band, "<size=15><b>Só consulta agora</b> — " + m.Block + "</size>", Ui.Center);
            }

            // RIGHT: chart above, my orders below, anchored at the page top beside the ticket.
            float rx = tx + ticketW + 24f;
            float rw = c.xMax - rx;
            ty = bodyTop;
            Ui.Label(new(rx, ty, rw - 250f, 26f), "<size=16><b>" + (gxSpan == 0 ? "Últimos negócios" : "Preço por dia") + "</b></size>", Ui.Body);
            // Spans of 7 and 30 draw the daily chart. A span of 0 draws bars for the recent trades
            // in m.Chart instead.
            int[] spans = { 7, 30, 0 };
            string[] labels = { "7 dias", "30 dias", "Últimos" };
            for (int i = 0; i < 3; i++)
                if (Ui.Button(new(rx + rw - 246f + i * 83, ty - 4f, 80f, 32f), "<size=13>" + labels[i] + "</size>", gxSpan == spans[i], true)) gxSpan = spans[i];
            ty += 30f;
            const float chartH = 170f;          // fixed: a 30-day chart must not eat the orders list
            var chart = new Rect(rx, ty, rw, chartH);
            if (gxSpan > 0) DayChart(chart, m.Days, gxSpan, "prata por ouro");
            else { Ui.Fill(chart, new(0f, 0f, 0f, 0.35f)); Ui.Frame(chart, new(1f, 1f, 1f, 0.12f), 1f); }
            if (gxSpan <= 0) {
                if (m.Chart.Count == 0) Ui.Label(chart, "<size=15><color=#888>sem negócios ainda</color></size>", Ui.Center);
                else
                {
                    int lo = m.Chart.Min(), hi = m.Chart.Max();
                    float range = Mathf.Max(1, hi - lo);
                    // Bar width divides by at least 10, so a handful of trades does not turn into
                    // a few very wide bars.
                    float barW = (chart.width - 12f) / Mathf.Max(10, m.Chart.Count);
                    for (int i = 0; i < m.Chart.Count; i++)
                    {
                        // Bars are scaled between 12% and 100% of the usable height, and an
                        // all-equal series draws at 60%. For example, with lo 2,400 and hi 2,600,
                        // a price of 2,500 gives 0.12 + 0.88 × 0.5 = 0.56, or about 64 px of the
                        // 114 px available.
                        float frac = hi == lo ? 0.6f : (0.12f + 0.88f * (m.Chart[i] - lo) / range);
                        float hh = (chart.height - 56f) * frac;
                        // The newest trade, the last entry, is drawn in full gold, and the older
                        // ones in a translucent gold.
                        Ui.Fill(new(chart.x + 6f + i * barW, chart.yMax - 26f - hh, Mathf.Max(2f, barW - 2f), hh), i == m.Chart.Count - 1 ? Ui.Gold : new Color(0.95f, 0.78f, 0.36f, 0.55f));
                    }
                    Ui.Fill(new(chart.x + 6f, chart.yMax - 26f, chart.width - 12f, 1f), new(1f, 1f, 1f, 0.25f));   // baseline
                    Ui.Label(new(chart.x + 8f, chart.y + 1f, chart.width - 16f, 26f), $"<size=13>máx {Num(hi)}   mín {Num(lo)}   <color=#9aa>prata por ouro</color></size>", MkMid);
                    Ui.Label(new(chart.x + 8f, chart.yMax - 25f, 200f, 26f), "<size=12><color=#9aa>mais antigo</color></size>", MkMid);
                    Ui.Label(new(chart.xMax - 208f, chart.yMax - 25f, 200f, 26f), "<size=12><color=#9aa>mais recente</color></size>", MkRight);
                }
            }
            ty = chart.yMax + 12f;
            // The order cap falls back to 10 when the market does not report MaxOrders.
            Ui.Label(new(rx, ty, rw, 26f), "<size=16><b>Minhas ordens</b> (" + m.Mine.Count + " de " + (m.MaxOrders > 0 ? m.MaxOrders : 10) + ")</size>", Ui.Body);
            ty += 30f;
            var mine = new Rect(rx, ty, rw, c.yMax - ty);
            // The content height is the larger of the view and 56 px per order, so the scroll bar
            // appears only once the rows overflow.
            gxScroll = GUI.BeginScrollView(mine, gxScroll, new(0, 0, rw - 24f, Mathf.Max(mine.height, m.Mine.Count * 56f)));
            if (m.Mine.Count == 0) Ui.Label(new(4f, 6f, rw - 30f, 50f), "<size=15><color=#888>Nenhuma ordem aberta.</color></size>", Ui.Body);
            for (int i = 0; i < m.Mine.Count; i++)
            {
                var o = m.Mine[i];
                var row = new Rect(0, i * 56f, rw - 24f, 52f);
                if (i % 2 == 0) Ui.Fill(row, new(1f, 1f, 1f, 0.035f));
                // A partly filled order shows remaining over original amount, for example
                // "40/100". A fully open one shows just the amount.
                Ui.Label(new(row.x + 6f, row.y + 2f, row.width - 140f, 50f),
                    $"<size=15>{(o.Buy ? "<color=#8fd0ff>COMPRA</color>" : "<color=#ffd27a>VENDA</color>")} {Num(o.Left)}{(o.Left != o.Amount ? "/" + Num(o.Amount) : "")} ouro\n<color=#bbbbbb>a {Num(o.Price)} • {o.Owner}</color></size>", Ui.Body);
                // Cancel is disabled while the market is blocked. Otherwise it sends the order's
                // id and forces a refresh on the next poll.
                if (Ui.Button(new(row.xMax - 128f, row.y + 4f, 124f, 44f), "Cancelar", false, canAct))
                { net.Send("gx_cancel", a: o.Id); gxAsked = now; Sfx.Play("pick"); }
            }
            GUI.EndScrollView();
        }
    }
}
