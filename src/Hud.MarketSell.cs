/*
 * Draws the market's sell tab and "my orders" tab inside the immediate-mode HUD, and turns combat
 * mechanic events (traps, stacks, parries and reflects, bursts) into world effects and messages.
 * The sell tab keeps its state across frames in shared fields: mkSrc picks the bag or a bank tab,
 * mkSel and mkSelId pick the item, mkPrice and mkQty hold the typed text, and mkArmed with
 * mkArmedAt drive a two-press confirm before Net.I.Send. Trap markers live in trapMarks: PlaceTrap
 * adds them, OnTrapEv removes the nearest match when a trap fires, and StepMecanicas expires them
 * and updates their visibility every frame through ShowTrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Tides
{
    /// <summary>
    /// The in-world HUD, drawn with immediate-mode GUI.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        // ---------------------------------------------------------------- market: sell tab

        void MarketSell(Rect c, MarketView mv, SelfState self)
        {
            float now = Time.unscaledTime;
            var tabs = self.Tabs ?? new List<BankTab>();
            // Any non-empty Block message disables both the listing button and the instant-sale
            // button.
            bool open = string.IsNullOrEmpty(mv.Block);
            // mkSrc of -1 means the bag. Switching source clears the selection, so a slot index
            // from one list is never reused in another.
            if (IconButton(new Rect(c.x, c.y, 150f, 42f), "", "Mochila", mkSrc < 0, true, 16) && mkSrc >= 0) { mkSrc = -1; mkSel = -1; mkSelId = ""; }
            // At most six bank tabs get buttons, labelled B1 to B6 and placed 58 px apart.
            for (int t = 0; t < tabs.Count && t < 6; t++)
                if (Ui.Button(new Rect(c.x + 156f + t * 58, c.y, 54f, 42f), "<size=14>B" + (t + 1) + "</size>", mkSrc == t, true) && mkSrc != t) { mkSrc = t; mkSel = -1; mkSelId = ""; }
            // If the tab list shrank since the last frame, a stale index falls back to the bag
            // before tabs[mkSrc] is read.
            if (mkSrc >= tabs.Count) mkSrc = -1;
            var items = mkSrc < 0 ? self.Inv : tabs[mkSrc].Items;
            bool fromBag = mkSrc < 0;
            // Bank items sell from anywhere, but bag items only sell while standing at a desk.
            bool canSell = !fromBag || mv.AtDesk;
            Ui.Label(new Rect(c.x, c.y + 46f, 486f, 46f), fromBag
                ? (mv.AtDesk
                    ? "<size=14><color=#9be29b>Mochila: você está num balcão, pode vender daqui.</color></size>"
                    : "<size=14><color=#ffb080>Mochila: só vende num balcão (Mercado, Banco ou a sua casa). De longe, venda o que está no Banco (B1, B2...).</color></size>")
                : "<size=14><color=#bbbbbb>Banco — " + Rules.BankTabName(tabs[mkSrc], mkSrc) + ": vende de qualquer lugar" + (mv.AtDesk ? "." : " (à distância o imposto é " + Pct(mv.TaxRemote) + ").") + "</color></size>", Ui.Small);
            int pick = Grid(new Rect(c.x, c.y + 96f, 486f, c.height - 100f), items, 6, mkSel, 76f);
            if (pick >= 0) { mkSel = pick; mkSelId = ""; mkArmed = 0; }
            // Keeps items[mkSel] in range if the list got shorter, for example after a sale
            // removed the stack.
            if (mkSel >= items.Count) mkSel = -1;
            // The detail panel starts right of the 486 px grid plus a gap and fills the rest of
            // the content rect.
            float x = c.x + 492f + 30f, w = c.xMax - x;
            if (mkSel < 0)
            {
                Ui.Label(new Rect(x, c.y + 8f, w, 200f), "<b>Como vender</b>\n<size=16>1. Escolha a origem: a Mochila (só num balcão) ou uma aba do Banco (B1, B2...: de qualquer lugar).\n2. Toque no item.\n3. Anuncie pelo seu preço — se já houver ordem de compra pagando isso, vende na hora — ou use \"Vender agora\".\n\nTaxa de anúncio " + Pct(mv.FeePermille) + " só sobre o que ficar no livro (não volta). Imposto de venda: " + Pct(mv.TaxDesk) + " no balcão, " + Pct(mv.TaxRemote) + " à distância. Os anúncios valem " + mv.Days + " dias.</size>", Ui.Body);
                return;
            }
            var st = items[mkSel];
            var def = GameData.Item(st.Id);
            if (def == null) return;
            if (mkSelId != st.Id)
            {
                mkSelId = st.Id;
                if (mkPriceFor != "*") { mkPrice = ""; mkQty = st.N.ToString(); }
                mkPriceFor = "";
                // Quality is only sent for non-stackable items, and enchant only for non-stackable
                // enchantable ones. Otherwise -1 is sent.
                MkAskItem(st.Id, def.Stack ? -1 : st.Q, def.Stack || !Rules.Enchantable(def) ? -1 : st.E);
            }
            bool loaded = mv.Item == st.Id;
            // Only non-stackable items carry durability; anything below 100 is blocked from
            // listing.
            bool worn = !def.Stack && st.D < 100;
            Ui.ItemSlot(new Rect(x, c.y, 70f, 70f), st, false);
            Ui.Label(new Rect(x + 84f, c.y + 2f, w - 84f, 30f), "<b>" + ItemTitle(st) + "</b>" + FactionSeal(def), Ui.H2);
            Ui.Label(new Rect(x + 84f, c.y + 36f, w - 84f, 40f), "<size=15>" + (fromBag ? "Na mochila: " : "No Banco: ") + st.N
                + (loaded
                    ? "   •   último preço <b>" + Price(mv.Last) + "</b>   •   média de 7 dias <b>" + Price(mv.Avg7) + "</b>\nMenor venda agora <b>" + Price(mv.Sells.Count > 0 ? mv.Sells[0].Price : 0) + "</b>   •   maior ordem de compra <b>" + Price(mv.Buys.Count > 0 ? mv.Buys[0].Price : 0) + "</b>"
                    : "   •   carregando preços...") + "</size>", Ui.Small);
            float y = c.y + 92f;
            if (worn)
            {
                Ui.Label(new Rect(x, y, w, 60f), "<color=#ff8a78><b>Conserte antes de vender.</b></color>\n<size=15>Equipamento gasto (" + st.D + "% de durabilidade) não entra no Mercado: quem compra não escolhe o vendedor, então todo item à venda é inteiro.</size>", Ui.Body);
                return;
            }
            if (!canSell)
            {
                Ui.Label(new Rect(x, y, w, 60f), "<color=#ffb080><b>Fora do balcão a mochila não vende.</b></color>\n<size=15>Vá ao Mercado, ao Banco ou à sua casa — ou guarde o item no Banco e venda de qualquer lugar.</size>", Ui.Body);
                return;
            }
            // Prefills the price once per item. Setting mkPriceFor to the id stops this from
            // running again if the player empties the field. The guess tries last price, then the
            // 7-day average, then the lowest ask, then the reference value, which is at least 1.
            // For example, Last 0 and Avg7 120 give 120.
            if (loaded && mkPrice == "" && mkPriceFor != st.Id)
            {
                mkPriceFor = st.Id;
                int guess = mv.Last > 0 ? mv.Last : mv.Avg7 > 0 ? mv.Avg7 : mv.Sells.Count > 0 ? mv.Sells[0].Price : Mathf.Max(1, Rules.MarketRefValue(def, st.Q, st.E));
                mkPrice = guess.ToString();
            }
            Ui.Label(new Rect(x, y, w, 28f), "<b>Anunciar</b>", Ui.H2);
            y += 36f;
            Ui.Label(new Rect(x, y + 8f, 150f, 30f), "Preço unitário", Ui.Body);
            // The text is limited to 8 characters. Any edit disarms a pending confirmation, so a
            // changed price must be confirmed again.
            var np = GUI.TextField(new Rect(x + 156f, y, 170f, 44f), mkPrice, 8, Ui.Field);
            if (np != mkPrice) { mkPrice = np; mkArmed = 0; }
            Ui.Label(new Rect(x + 346f, y + 8f, 110f, 30f), "Quantidade", Ui.Body);
            if (def.Stack)
            {
                var nq = GUI.TextField(new Rect(x + 460f, y, 120f, 44f), mkQty, 4, Ui.Field);
                if (nq != mkQty) { mkQty = nq; mkArmed = 0; }
                // "Tudo" fills the smaller of the stack size and Rules.MarketMaxQty.
                if (Ui.Button(new Rect(x + 588f, y, 90f, 44f), "<size=15>Tudo</size>", false, true)) { mkQty = Mathf.Min(st.N, Rules.MarketMaxQty).ToString(); mkArmed = 0; }
            }
            else { mkQty = "1"; Ui.Label(new Rect(x + 460f, y + 8f, 110f, 30f), "1", Ui.Body); }
            int price = Num(mkPrice, 0, Rules.MarketMaxPrice);
            int qty = Num(mkQty, 1, Mathf.Min(st.N, Rules.MarketMaxQty));
            // The product is taken as long so that price times quantity cannot overflow int before
            // the MarketMaxTotal check.
            long total = (long)price * qty;
            y += 54f;
            bool premium = self.PremiumLeft > 0f;
            // Tax values are per thousand (see the /1000 below). The desk rate applies only while
            // standing at a desk.
            int tax = mv.AtDesk ? mv.TaxDesk : mv.TaxRemote;
            if (price > 0)
            {
                int fee = Rules.MarketFee(total);
                // Per-thousand tax, rounded up, with a minimum of 1. Example: total 1510 at 30
                // gives (45300 + 999) / 1000 = 46.
                int cut = (int)Math.Max(1L, (total * tax + 999L) / 1000L);
                // Displayed sums are clamped to int.MaxValue because Num is given ints here.
                Ui.Label(new Rect(x, y, w, 76f), "<size=16>Total anunciado <b>" + Num((int)Mathf.Min(total, int.MaxValue)) + "</b>  •  taxa de anúncio <b>" + Num(fee) + "</b> <color=#bbbbbb>(só sobre o que ficar no livro)</color>\nVendendo tudo: imposto de " + Pct(tax) + " = " + Num(cut) + "  •  você recebe <b><color=#ffd27a>" + Num((int)Mathf.Min(total - cut, int.MaxValue)) + "</color></b>\n"
                    + (mv.AtDesk ? "<color=#9be29b>Anúncio feito no balcão.</color>" : "<color=#ffd27a>Anúncio feito à distância: no balcão o imposto seria " + Pct(mv.TaxDesk) + ".</color>")
                    + (premium ? " <color=#f2c75c>Premium: imposto pela metade.</color>" : "") + "</size>", Ui.Body);
            }
            else Ui.Label(new Rect(x, y, w, 30f), "<size=16>Digite o preço por unidade.</size>", Ui.Body);
            y += 84f;
            // An armed button falls back to its normal label 4 s after it was armed.
            if (now - mkArmedAt > 4f) mkArmed = 0;
            // Source slot sent with the order: "inv:<slot>" for the bag, or "bank:<tab>:<slot>".
            string from = fromBag ? "inv:" + mkSel : "bank:" + mkSrc + ":" + mkSel;
            // Listing needs an unblocked market, a positive price and a total within
            // Rules.MarketMaxTotal.
            bool canList = open && price > 0 && total <= Rules.MarketMaxTotal;
            // The first press arms (3 for listing, 4 for instant sale) and relabels the button. A
            // second press within 4 s sends. Both share mkArmed, so arming one disarms the other.
            if (IconButton(new Rect(x, y, 330f, 52f), "ic_mk_sell", mkArmed == 3 ? "Confirmar o anúncio?" : "Anunciar no mercado", mkArmed == 3, canList, 18))
            {
                if (mkArmed == 3)
                {
                    Net.I.Send("mk_sell", st.Id, qty, price, from, null, Vector3.zero);
                    // Clears the selection so the next frame shows the help text instead of a form
                    // for a stack that may now be gone.
                    mkSel = -1; mkSelId = ""; mkArmed = 0; mkAsked = now;
                    Sfx.Play("pick", 1f);
                }
                else { mkArmed = 3; mkArmedAt = now; Sfx.Play("pick", 0.5f); }
            }
            // At the order cap, the label warns that only sales matching on the spot go through.
            if (mv.Mine.Count >= mv.MaxOrders)
                Ui.Label(new Rect(x + 344f, y + 6f, w - 344f, 44f), "<size=14><color=#ffb080>Você já tem " + mv.Mine.Count + " de " + mv.MaxOrders + " ordens: só vende o que casar na hora.</color></size>", Ui.Small);
            y += 72f;
            Ui.Label(new Rect(x, y, w, 28f), "<b>Vender agora</b> <size=15><color=#bbbbbb>para as ordens de compra</color></size>", Ui.H2);
            y += 36f;
            if (!loaded) { Ui.Label(new Rect(x, y, w, 30f), "<size=16>Carregando...</size>", Ui.Body); return; }
            // BookWalk runs over the buy orders for qty units. fill, gross and floor are shown as
            // units taken, silver total and the lowest unit price reached, with Buys[0] as the
            // highest.
            BookWalk(mv.Buys, qty, 0, false, out int fill, out long gross, out int floor);
            if (fill <= 0) { Ui.Label(new Rect(x, y, w, 30f), "<size=16><color=#bbbbbb>Nenhuma ordem de compra para este item agora.</color></size>", Ui.Body); return; }
            int cutNow = (int)Math.Max(1L, (gross * tax + 999L) / 1000L);
            Ui.Label(new Rect(x, y, w, 52f), "<size=16>As melhores ordens levam <b>" + Num(fill) + "</b> un. por <b>" + Num((int)Mathf.Min(gross, int.MaxValue)) + "</b> (de " + Num(mv.Buys[0].Price) + " a " + Num(floor) + " cada)\nImposto " + Num(cutNow) + "  •  você recebe <b><color=#ffd27a>" + Num((int)Mathf.Min(gross - cutNow, int.MaxValue)) + "</color></b> de prata, na hora</size>", Ui.Body);
            y += 58f;
            if (IconButton(new Rect(x, y, 330f, 52f), "ic_mk_collect", mkArmed == 4 ? "Confirmar a venda?" : "Vender " + Num(fill) + " agora", mkArmed == 4, open, 18))
            {
                if (mkArmed == 4)
                {
                    // Sends the matched amount with floor as the unit price. It returns right away
                    // because the selection was just cleared.
                    Net.I.Send("mk_sell", st.Id, fill, floor, from, null, new Vector3(1f, 0f, 0f));
                    mkSel = -1; mkSelId = ""; mkArmed = 0; mkAsked = now;
                    Sfx.Play("trade", 0.6f);
                    return;
                }
                mkArmed = 4; mkArmedAt = now; Sfx.Play("pick", 0.5f);
            }
        }

        // ---------------------------------------------------------------- market: my orders

        void MarketMine(Rect c, MarketView mv, SelfState self)
        {
            var mine = mv.Mine;
            float w = 800f;
            bool open = string.IsNullOrEmpty(mv.Block);
            // When the view reports no cap, Rules.MarketMaxOrders is shown instead.
            Ui.Label(new Rect(c.x, c.y, w, 30f), "<b>Minhas ordens</b> (" + mine.Count + " de " + (mv.MaxOrders > 0 ? mv.MaxOrders : Rules.MarketMaxOrders) + ")", Ui.H2);
            var view = new Rect(c.x, c.y + 40f, w, c.height - 40f);
            // Content height is 64 px per row but at least the viewport height, so scrolling only
            // appears when rows overflow.
            mkScroll = GUI.BeginScrollView(view, mkScroll, new Rect(0f, 0f, w - 24f, Mathf.Max(view.height, mine.Count * 64)));
            if (mine.Count == 0)
                Ui.Label(new Rect(8f, 12f, w - 30f, 60f), "Você não tem ordens ativas.\n<size=15><color=#bbbbbb>Anuncie na aba Vender ou crie uma ordem de compra na página de um item.</color></size>", Ui.Body);
            for (int j = 0; j < mine.Count; j++)
            {
                var o = mine[j];
                var r = new Rect(0f, j * 64, w - 24f, 60f);
                // Even rows get a faint shading to separate the 64 px rows.
                if (j % 2 == 0) Ui.Fill(r, new Color(1f, 1f, 1f, 0.035f));
                Ui.ItemSlot(new Rect(r.x + 4f, r.y + 3f, 54f, 54f), o.Item, true);
                // Non-stackable buy orders get an "ou melhor" note.
                Ui.Label(new Rect(r.x + 70f, r.y + 4f, 540f, 28f), "<size=16>" + (o.Buy ? "<color=#8fd0ff>COMPRA</color> " : "<color=#ffd27a>VENDA</color> ") + ItemTitle(o.Item) + (o.Buy && !GameData.Item(o.Item.Id).Stack ? " <size=13>ou melhor</size>" : "") + "</size>", Ui.Body);
                // "de <Amount>" appears only when the remaining count differs from Amount. Desk or
                // remote is shown for sell orders only.
                Ui.Label(new Rect(r.x + 70f, r.y + 30f, 540f, 24f), "<size=14>" + (o.Buy ? "faltam " : "restam ") + Num(o.Item.N) + (o.Amount != o.Item.N ? " de " + Num(o.Amount) : "") + " • " + Num(o.Price) + " cada • " + HoursText(o.Hours)
                    + (!o.Buy ? (o.Remote ? " • <color=#ffd27a>à distância</color>" : " • <color=#9be29b>balcão</color>") : "") + "</size>", Ui.Small);
                if (Ui.Button(new Rect(r.xMax - 150f, r.y + 8f, 142f, 44f), "Cancelar", false, open))
                {
                    // The order id travels in the integer slot of the message.
                    Net.I.Send("mk_cancel", null, o.Id, 0, null, null, Vector3.zero);
                    mkAsked = Time.unscaledTime;
                    Sfx.Play("pick", 1f);
                }
            }
            GUI.EndScrollView();
            float x = c.x + w + 30f, cw = c.xMax - x, y = c.y;
            Ui.Label(new Rect(x, y, cw, 30f), "<b>Prata retida</b>", Ui.H2);
            y += 34f;
            if (mv.Holds.Count == 0)
            {
                Ui.Label(new Rect(x, y, cw, 44f), "<size=14><color=#bbbbbb>Nenhuma. Uma venda muito acima do preço normal fica com a prata retida por 24 h para conferência.</color></size>", Ui.Small);
                y += 50f;
            }
            // At most five held payouts are listed.
            foreach (var h in mv.Holds.Take(5))
            {
                // If the item id is unknown to GameData, the raw id is shown.
                Ui.Label(new Rect(x, y, cw, 44f), "<size=15><color=#ffb080><b>" + Num(h.Silver) + "</b> de prata</color> • " + (GameData.Item(h.Item)?.Name ?? h.Item) + "\n<color=#bbbbbb>entra sozinha em até " + h.Hours + " h</color></size>", Ui.Body);
                y += 50f;
            }
            y += 8f;
            Ui.Fill(new Rect(x, y, cw, 1f), Ui.Line);
            y += 10f;
            Ui.Label(new Rect(x, y, cw, 300f), "<b>Como funciona</b>\n<size=15>• Um mercado só para o servidor inteiro, as duas facções.\n• Cancelar ou vencer: o item volta pelo Correio; a prata de ordem de compra volta direto. A taxa de anúncio não volta.\n• A prata das vendas cai direto no personagem, mesmo desconectado, e o Correio avisa.\n• Taxa de anúncio " + Pct(mv.FeePermille) + ". Imposto de venda " + Pct(mv.TaxDesk) + " no balcão e " + Pct(mv.TaxRemote) + " à distância" + (self.PremiumLeft > 0f ? " (com o seu Premium)" : " (metade com Premium)") + ".\n• Ordens valem " + mv.Days + " dias.</size>", Ui.Body);
        }

        /// <summary>
        /// True only for a known buff with Burst above zero. A null id gives false.
        /// </summary>
        static bool IsBurst(string id) => id != null && GameData.Buffs.TryGetValue(id, out var b) && b.Burst > 0;

        /// <summary>
        /// Your own position uses the full offset. Other entities cap it at their Height + 0.35. An
        /// unknown id returns Vector3.zero, which callers treat as "not found".
        /// </summary>
        Vector3 MechPos(int id, float up)
        {
            if (id == Net.I.MyId && Game.I.Player) return Game.I.Player.transform.position + Vector3.up * up;
            var v = Game.I.Entities ? Game.I.Entities.Get(id) : null;
            return v ? v.transform.position + Vector3.up * Mathf.Min(up, v.Height + 0.35f) : Vector3.zero;
        }

        /// <summary>
        /// Returns null when neither the local player nor a matching entity exists.
        /// </summary>
        Transform MechCaster(int id)
        {
            if (id == Net.I.MyId) return Game.I.Player ? Game.I.Player.transform : null;
            var v = Game.I.Entities ? Game.I.Entities.Get(id) : null;
            return v ? v.transform : null;
        }

        // ---------------------------------------------------------------- mechanic feedback (combat events)

        [HudEv("fx")] void OnMechFx(Ev e)
        {
            // Events naming an unknown skill are ignored.
            if (e.S == null || !GameData.Skills.TryGetValue(e.S, out var def)) return;
            // Follow skills get a channel effect on the caster's transform, but only when someone
            // other than you cast them.
            if (def.Follow && e.A != Net.I.MyId) { var src = MechCaster(e.A); if (src) SkillFields.Channel(def, src); }
            if (def.Trap) PlaceTrap(e.A, def, new Vector3(e.X, e.Y, e.Z));
        }

        /// <summary>Draws an armed trap: a looping circle effect (or a telegraph ring as fallback) and a tinted disc on the ground.</summary>
        void PlaceTrap(int owner, SkillDef sk, Vector3 at)
        {
            for (int i = trapMarks.Count - 1; i >= 0; i--)   // arming again replaces yours: drop the old one first
                if (trapMarks[i].Owner == owner && trapMarks[i].SkId == sk.Id) { DropTrap(trapMarks[i]); trapMarks.RemoveAt(i); }
            // v stays null for your own traps, so they are never marked Enemy and ShowTrap always
            // shows them.
            var v = owner == Net.I.MyId ? null : Game.I.Entities ? Game.I.Entities.Get(owner) : null;
            // Ground height is sampled from 3 units above the event point so the marker sits on
            // the surface below it.
            float ground = ZoneRuntime.GroundY(at.x, at.z, at.y + 3f);
            var pos = new Vector3(at.x, ground, at.z);
            // Radius and duration are both floored at 1, so a zero in the skill data still gives a
            // visible, short-lived mark.
            float rd = Mathf.Max(1f, sk.Radius);
            var t = new TrapMark { Owner = owner, SkId = sk.Id, Pos = pos, Until = Time.time + Mathf.Max(1f, sk.Dur), Enemy = v && HostileTo(v) };
            bool mine = owner == Net.I.MyId;
            var tc = t.Enemy ? new Color(1f, 0.35f, 0.2f) : new Color(1f, 0.85f, 0.35f);
            // The circle effect is scaled by radius / 2.5. When it can't be spawned, the telegraph
            // ring below is used instead.
            t.Fx = SkillFields.Spawn("ChainTargetCircle", pos + Vector3.up * 0.05f, Quaternion.identity, rd / 2.5f);
            if (t.Fx)
            {
                // Particles are forced to loop with no stop action, so the effect lasts until
                // DropTrap destroys it.
                foreach (var ps in t.Fx.GetComponentsInChildren<ParticleSystem>(true)) { var mm = ps.main; mm.loop = true; mm.stopAction = ParticleSystemStopAction.None; }
            }
            else
            {
                t.Ring = Telegraph.Create(pos, rd, Mathf.Max(1f, sk.Dur), tc);
            }
            // a disc marks the armed trap on the ground
            t.Disc = Mats.Prim(PrimitiveType.Cylinder, null, pos + Vector3.up * 0.04f, new Vector3(rd * 2, 0.01f, rd * 2),
                Mats.Transparent(new Color(tc.r, tc.g, tc.b, 0.22f)));
            // The disc is put on layer 12, and its shadows are turned off so it reads as a flat
            // ground marker.
            t.Disc.name = "Marca de armadilha"; t.Disc.layer = 12;
            var dr = t.Disc.GetComponent<Renderer>(); dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; dr.receiveShadows = false;
            Fx.Play("fx_dust", pos, Quaternion.identity, 1.2f, 0.6f);
            // only the owner hears the trap being set
            if (mine) Sfx.Play("pick", 0.5f);
            trapMarks.Add(t);
            // Applied at once so an enemy trap out of range never shows for a frame.
            ShowTrap(t);
        }

        /// <summary>
        /// Each part is checked on its own, since a mark normally has either Fx or Ring but not
        /// both.
        /// </summary>
        static void DropTrap(TrapMark t)
        {
            if (t.Fx) Destroy(t.Fx);
            if (t.Disc) Destroy(t.Disc);
            if (t.Ring) t.Ring.Cancel();
        }

        /// <summary>An opponent's trap only shows once you are close to it; friendly traps always show.</summary>
        void ShowTrap(TrapMark t)
        {
            var me = Game.I.Player;
            // An enemy trap is visible within 8 units of the player; squared lengths avoid a
            // square root.
            bool seen = !t.Enemy || (me && (me.transform.position - t.Pos).sqrMagnitude <= 8f * 8f);
            // SetActive is only called when the state actually changes.
            if (t.Fx && t.Fx.activeSelf != seen) t.Fx.SetActive(seen);
            if (t.Ring && t.Ring.gameObject.activeSelf != seen) t.Ring.gameObject.SetActive(seen);
            if (t.Disc && t.Disc.activeSelf != seen) t.Disc.SetActive(seen);
        }

        [HudEv("trap")] void OnTrapEv(Ev e)
        {
            var p = new Vector3(e.X, e.Y, e.Z); p.y = ZoneRuntime.GroundY(p.x, p.z, e.Y + 3f);
            // Starting best at 9 means only a mark of the same owner and skill within 3 units can
            // match; the nearest one wins.
            TrapMark t = null; float best = 9f;
            foreach (var m in trapMarks) { if (m.Owner != e.A || m.SkId != e.S) continue; float d = (m.Pos - p).sqrMagnitude; if (d < best) { best = d; t = m; } }
            if (t != null) { DropTrap(t); trapMarks.Remove(t); }
            // A null skill id is swapped for "" because Dictionary lookups throw on a null key. An
            // unknown skill then uses a 2.5 radius.
            GameData.Skills.TryGetValue(e.S ?? "", out var def);
            float rad = def != null ? Mathf.Max(1f, def.Radius) : 2.5f;
            bool bomb = def != null && WeaponSystem.FamIdOf(def) == "bomb";
            Fx.Play(bomb ? "fx_explosion" : "fx_dust", p + Vector3.up * 0.2f, Quaternion.identity, 1.5f, rad / 3f);
            Fx.Ring(p, bomb ? new Color(1f, 0.55f, 0.2f) : new Color(0.6f, 1f, 0.5f), rad, 0.5f);
            Sfx.PlayAt(bomb ? "boom" : "hit", p, 0.9f);
            // The label is gold for your own trap and red for anyone else's.
            FloatNumber(p + Vector3.up * 1.6f, "Armadilha!", e.A == Net.I.MyId ? Ui.Gold : Ui.Red, 1f);
        }

        [HudEv("stack")] void OnStackEv(Ev e)
        {
            var p = MechPos(e.A, 2.3f);
            // Skips events whose entity can't be found or whose threshold C is not positive.
            if (p == Vector3.zero || e.C <= 0) return;
            // B is the current count and C the threshold. B=3, C=5 shows "3/5"; B=5 shows "5/5!"
            // larger and orange, with a sound.
            bool burst = e.B >= e.C;
            FloatNumber(p, burst ? $"{e.C}/{e.C}!" : $"{e.B}/{e.C}", burst ? new Color(1f, 0.6f, 0.2f) : new Color(1f, 0.9f, 0.55f), burst ? 1.2f : 0.85f);
            if (burst) Sfx.Play("hit", 0.6f);
        }

        [HudEv("react")] void OnReactEv(Ev e)
        {
            var p = MechPos(e.A, 2.1f);
            if (p == Vector3.zero) return;
            if (e.A == Net.I.MyId && Game.I.Player && Game.I.Player.Cam)
            {   // your own parry/reflect: the symbol at the point you face, not on your face
                // 3 units ahead of the camera and 0.35 up, so the symbol stays in view.
                var t = Game.I.Player.Cam.transform; p = t.position + t.forward * 3f + t.up * 0.35f;
            }
            if (e.S == "parry")
            {
                FloatNumber(p, "Aparado!", new Color(0.65f, 0.9f, 1f), 1.2f);
                Fx.Flash(p, new Color(0.7f, 0.9f, 1f), 5f, 0.15f);
                Sfx.Play("hit", 0.8f);
                if (e.A == Net.I.MyId) Message("Você aparou o golpe!");
                else if (e.B == Net.I.MyId) Message("Seu golpe foi aparado!");
            }
            else if (e.S == "reflect")
            {
                FloatNumber(p, "Refletido", new Color(1f, 0.8f, 0.4f), 0.9f);
                if (e.B == Net.I.MyId) Fx.Flash(p, new Color(1f, 0.8f, 0.4f), 3f, 0.1f);
            }
            else if (e.B == Net.I.MyId && GameData.Buffs.TryGetValue(e.S ?? "", out var bd))
                Message($"Você bateu em quem estava com {bd.Name}.");
        }

        [HudEv("burst")] void OnBurstEv(Ev e)
        {
            var p = new Vector3(e.X, e.Y, e.Z);
            float rad = e.B / 10f; // the server sends the detonation radius in tenths
            // Zero radius means a single-target burst, shown as a big hit. Example: B=45 gives
            // radius 4.5 and an explosion scale of max(0.6, 1.5) = 1.5.
            if (rad > 0)
            {
                Fx.Play("fx_explosion", p + Vector3.up * 0.4f, Quaternion.identity, 1.5f, Mathf.Max(0.6f, rad / 3f));
                Fx.Ring(new Vector3(p.x, ZoneRuntime.GroundY(p.x, p.z, p.y + 3f), p.z), new Color(1f, 0.55f, 0.2f), rad, 0.5f);
                Sfx.PlayAt("boom", p, 0.9f);
            }
            else { Fx.Play("fx_hit_big", p + Vector3.up * 1.2f, Quaternion.identity, 1.2f); Sfx.PlayAt("hit", p, 0.9f); }
            Fx.Flash(p + Vector3.up, rad > 0 ? new Color(1f, 0.5f, 0.2f) : new Color(0.75f, 0.35f, 1f), Mathf.Max(5f, rad * 3f), 0.2f);
            // Removes the entry keyed "<entity>|<buff>" for this burst from burstSeen.
            burstSeen.Remove(e.A + "|" + e.S);
            if (e.A == Net.I.MyId) Message(GameData.Buffs.TryGetValue(e.S ?? "", out var b) ? $"{b.Name} explodiu em você!" : "Explodiu em você!");
        }

        [HudUpdate] void StepMecanicas()
        {
            float t = Time.time;
            // Iterates backwards so RemoveAt does not skip entries. Until uses Time.time, the same
            // clock PlaceTrap used to set it.
            for (int i = trapMarks.Count - 1; i >= 0; i--)
            {
                var tr = trapMarks[i];
                if (t > tr.Until) { DropTrap(tr); trapMarks.RemoveAt(i); }
                else ShowTrap(tr);
            }
            var self = Net.I ? Net.I.Self : null;
            // The warning repeats at most every 5 s, and only for the first burst buff with more
            // than 0.3 s left.
            if (self?.Buffs != null && t - mechSelfWarnT > 5f)
                foreach (var b in self.Buffs)
                    if (IsBurst(b.Id) && b.Left > 0.3f)
                    {
                        mechSelfWarnT = t;
                        // The time is written with a decimal comma, so 2.5 shows as "2,5".
                        Message($"{GameData.Buffs[b.Id].Name} em você: explode em {b.Left.ToString("0.0").Replace('.', ',')} s (purificar tira).");
                        Sfx.Play("charge", 0.4f);
                        break;
                    }
        }
    }
}
