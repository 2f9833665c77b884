/*
 * Draws the gold exchange quick trade and the guild window's vault, storage and territory tabs,
 * and merges guild data from server tick replies into static caches. GuildReply stores each guild,
 * territory, season, rank and league block and the live siege state that the draw methods and
 * SiegeWith then read. The draw methods send requests through Net.I.Send and set gxAsk to -99, so
 * GuildTabs asks for fresh guild data on the next frame; otherwise it asks again every 4 seconds.
 * GoldNowButton fills an order against the visible book and only sends it on a second, confirming
 * click.
 */
using System;
using System.Linq;
using SidekickCharacters;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tides
{
    public sealed partial class Hud
    {
        /// <summary>
        /// Walks the opposite side of the book (sell levels when buying, buy levels when selling)
        /// and fills up to qty until a level's price passes limit. For example, buying 10 with
        /// limit 50 against levels (40×6, 45×10) and 1000 silver takes 6 for 240, then 4 for 180:
        /// got 10, paid 420, atPx 45. atPx ends as the price of the last level filled, and that
        /// price goes into the order.
        /// </summary>
        private void GoldNowButton(Rect r, GoldMarketView gm, SelfState self, int qty, int limit, bool free)
        {
            float now = Time.unscaledTime;
            var levels = gxBuy ? gm.Sells : gm.Buys;
            int got = 0, atPx = 0; long paid = 0;
            // A sale can never offer more gold than the player holds.
            if (!gxBuy) qty = Mathf.Min(qty, self.Gold);
            foreach (var lv in levels)
            {
                // A limit of zero or less means no usable price was entered, so nothing fills.
                if (got >= qty || limit <= 0) break;
                // Stops at the first level past the limit instead of skipping it; levels beyond it
                // are not examined.
                if (gxBuy ? lv.Price > limit : lv.Price < limit) break;
                int take = Mathf.Min(qty - got, lv.Amount);
                // When buying, the fill is also capped by how much of this level the silver left
                // after earlier levels can pay for, so the total never exceeds self.Silver.
                if (gxBuy) take = (int)Mathf.Min(take, (self.Silver - paid) / lv.Price);
                if (take <= 0) break;
                got += take;
                paid += (long)lv.Price * take;
                atPx = lv.Price;
            }
            // Only sales pay a fee, worked out from the gross silver received and subtracted in
            // the displayed total.
            int fee = gxBuy ? 0 : GoldRules.Fee(paid);
            // Empty when no quantity or price is set. With no fill, it explains why: an empty
            // book, a best level already outside the limit, or not enough silver or gold.
            // Otherwise it shows the fill, with a note when it is less than qty.
            string line =
                qty <= 0 || limit <= 0 ? ""
                : got <= 0
                ? "<color=#bbbbbb>Agora: " +
                  (levels.Count == 0 ? (gxBuy ? "ninguém vendendo." : "ninguém comprando.")
                  : gxBuy ? (levels[0].Price > limit ? "ninguém vende até " + Num(limit) + "." : "prata insuficiente.")
                  : (levels[0].Price < limit ? "ninguém compra por " + Num(limit) + " ou mais." : "ouro insuficiente.")) + "</color>"
                : gxBuy
                ? "Agora: <b>" + Num(got) + "</b> ouro por <b><color=#ffd27a>" + Num((int)Mathf.Min(paid, int.MaxValue)) + "</color></b> de prata" + (got < qty ? " <color=#bbbbbb>(é o que há até esse preço)</color>" : "")
                : "Agora: <b>" + Num(got) + "</b> ouro rendem <b><color=#ffd27a>" + Num((int)Mathf.Min(paid - fee, int.MaxValue)) + "</color></b> de prata (taxa " + Num(fee) + ")" + (got < qty ? " <color=#bbbbbb>(é o que há)</color>" : "");
            Ui.Label(new Rect(r.x, r.y, r.width, 44), "<size=15>" + line + "</size>", Ui.Body);
            // Two-step button: the first click arms it (gxArmed = 2), and the next click while
            // armed sends the order. It is only enabled when free is set and something would fill.
            if (Ui.Button(new Rect(r.x, r.y + 48, r.width, 52), (gxArmed == 2 ? "<size=18>Confirmar?</size>" : "<size=18>" + (gxBuy ? "Comprar agora" : "Vender agora") + (got > 0 ? " (" + Num(got) + " ouro)" : "") + "</size>"), gxArmed == 2, free && got > 0))
            {
                // The order carries the filled amount and the last level price reached. It then
                // disarms and stamps gxAsked with the send time.
                if (gxArmed == 2) { Net.I.Send("gx_order", null, got, atPx, gxBuy ? "buy" : "sell", null, new Vector3(1f, 0f, 0f)); gxArmed = 0; gxAsked = now; Sfx.Play("trade", 0.6f); }
                else { gxArmed = 2; gxArmedAt = now; Sfx.Play("pick", 0.5f); }
            }
        }
        /// <summary>
        /// Loads the exchange form directly. A price of zero or less leaves the price field blank,
        /// and the form always starts disarmed.
        /// </summary>
        public void GoldFormForTest(bool buy, int qty, int price, int span = 7)
        { gxBuy = buy; gxQty = qty.ToString(); gxPrice = price > 0 ? price.ToString() : ""; gxSpan = span; gxArmed = 0; }
        /// <summary>
        /// Each cached block is replaced only when the reply carries it with Ver above zero, so
        /// replies without it keep the last data. TerrNow is different: it is rewritten on every
        /// reply and falls back to NoTerr unless Stage is 1 and the HUD block names a zone.
        /// </summary>
        public static void GuildReply(TickReply r)
        {
            if (r == null) return;
            if (r.GuildX != null && r.GuildX.Ver > 0) GuildXData = r.GuildX;
            TerrNow = r.Stage == 1 && r.TerrHud != null && !string.IsNullOrEmpty(r.TerrHud.Zone) ? r.TerrHud : NoTerr;
            if (r.Terr != null && r.Terr.Ver > 0) TerrData = r.Terr;
            if (r.Season != null && r.Season.Ver > 0) SeasonData = r.Season;
            if (r.Rank != null && r.Rank.Ver > 0) RankData = r.Rank;
            if (r.League != null && r.League.Ver > 0) LeagueData = r.League;
            AbyssReply(r);
        }
        /// <summary>
        /// True only while the current territory window is open, the player is in that territory's
        /// loaded zone, and both the player and the entity are within TerrSiegeR of the tower on
        /// the ground plane.
        /// </summary>
        public static bool SiegeWith(EntityView v)
        {
            var t = TerrNow;
            if (!t.Open || v == null || Game.I == null || Game.I.Player == null || Game.I.LoadedZone != t.Zone) return false;
            var me = Game.I.Player.transform.position;
            var sp = v.transform.position;
            return Flat(me, t.X, t.Z) <= Rules.TerrSiegeR && Flat(sp, t.X, t.Z) <= Rules.TerrSiegeR;
        }
        /// <summary>
        /// Horizontal distance that ignores height: for a point 3 along x and 4 along z from the
        /// tower, it gives 5.
        /// </summary>
        private static float Flat(Vector3 p, float x, float z)
        {
            float dx = p.x - x, dz = p.z - z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// An empty tag gives an empty string, so unowned rows show no bracket.
        /// </summary>
        private static string Tag(string tag, int fac)
        { return tag == "" ? "" : "<color=#" + Hex(Ui.FactionColor(fac)) + ">[" + tag + "]</color>"; }
        private static string Prata(int v) { return v.ToString("N0", Br); }
        /// <summary>
        /// The index is clamped to the known tabs before the request, so an out-of-range tab shows
        /// the last one.
        /// </summary>
        public void ShowGuildTab(int tab)
        {
            OpenGuild(true);
            guildTab = Mathf.Clamp(tab, 0, GuildTabNames.Length - 1);
            AskGuildTab();
        }
        /// <summary>
        /// Guild data is always requested; territory and season data are only requested for their
        /// own tabs. gxAsk records the request time for GuildTabs' 4-second refresh.
        /// </summary>
        private void AskGuildTab()
        {
            gxAsk = Time.unscaledTime;
            Net.I.Send("guild_view", null);
            if (guildTab == 3) Net.I.Send("terr_view", null);
            if (guildTab == 4) Net.I.Send("season_view", null);
        }
        /// <summary>
        /// Rank 1 is officer and 2 is leader, so this holds for both.
        /// </summary>
        private bool GuildOfficer { get { return GuildXData.Rank >= 1; } }
        private bool IsOfficerName(string name)
        { return GuildXData.Officers != null && GuildXData.Officers.Contains(name); }
        private string GuildRankTag(string name)
        { return IsOfficerName(name) ? "  <color=#8fd0ff>(oficial)</color>" : ""; }
        /// <summary>
        /// Tab width is the smaller of 210 and an equal share minus the 8-pixel gap. The ref rect
        /// is moved 58 pixels down past the tab row before returning. It returns false on tab 0
        /// without drawing anything and true after drawing any other tab.
        /// </summary>
        private bool GuildTabs(ref Rect b)
        {
            float w = Mathf.Min(210f, b.width / GuildTabNames.Length - 8);
            for (int i = 0; i < GuildTabNames.Length; i++)
            {
                var r = new Rect(b.x + i * (w + 8), b.y, w, 46);
                bool pick = GuildTabIcons[i] != "" ? IconButton(r, GuildTabIcons[i], GuildTabNames[i], guildTab == i, true, 16) : Ui.Button(r, GuildTabNames[i], guildTab == i);
                if (pick) { guildTab = i; AskGuildTab(); }
            }
            b = new Rect(b.x, b.y + 58, b.width, b.height - 58);
            if (guildTab == 0) return false;
            // Asks again when more than 4 seconds have passed since the last request; setting
            // gxAsk to -99 makes this fire on the next frame.
            if (Time.unscaledTime - gxAsk > 4f) AskGuildTab();
            MakeChatStyles();
            switch (guildTab)
            {
                case 1: DrawGuildVault(b); break;
                case 2: DrawGuildStore(b); break;
                case 3: DrawGuildTerr(b); break;
                // Tab 4 and any higher index draw the season view.
                default: DrawGuildSeason(b); break;
            }
            return true;
        }
        /// <summary>
        /// Removing an officer is always allowed. Promoting is allowed while the officer list is
        /// missing or below GuildOfficersMax. The request sends rank 0 or 1.
        /// </summary>
        private void GuildOfficerButton(Rect r, string name)
        {
            bool off = IsOfficerName(name);
            if (Ui.Button(r, "<size=16>" + (off ? "Tirar oficial" : "Fazer oficial") + "</size>", off, off || GuildXData.Officers == null || GuildXData.Officers.Count < Rules.GuildOfficersMax))
            { Net.I.Send("guild_rank", null, off ? 0 : 1, 0, name); Sfx.Play("pick", 0.5f); }
        }
        private void DrawGuildVault(Rect b)
        {
            var g = GuildXData; var self = Net.I.Self;
            float cardW = Mathf.Min(ChatW, b.width * 0.45f);
            var side = new Rect(b.x, b.y, cardW, 190);
            Art2D.Panel(side, "hud_panel_soft");
            if (!Art2D.DrawFit(new Rect(side.x + 18, side.y + 22, SmallSlot, SmallSlot), "ic_guild_vault"))
                Ui.Label(new Rect(side.x + 14, side.y + 30, 76, 50), "<size=14><b><color=#ffd060>COFRE</color></b></size>", Ui.Center);
            Ui.Label(new Rect(side.x + 100, side.y + 14, cardW - 120, 30), "<b>Cofre da guilda</b>", Ui.H2);
            Ui.Label(new Rect(side.x + 100, side.y + 46, cardW - 120, 48), "<size=34><b><color=#ffd060>" + Prata(g.Silver) + "</color></b></size>  <size=18>prata</size>", Ui.Body);
            // Text follows rank: the leader has no cap, an officer sees the amount left today,
            // never shown below zero, and members only see who may withdraw.
            string who = g.Rank == 2 ? "Você é o líder: saca sem limite."
                : g.Rank == 1 ? "Você é oficial: ainda pode sacar <b>" + Prata(Mathf.Max(0, g.OffLeft)) + "</b> hoje (" + Mathf.RoundToInt(Rules.GuildOfficerDayPct * 100).ToString() + "% do cofre por dia)."
                : "Qualquer membro deposita. Só o líder e os oficiais sacam.";
            Ui.Label(new Rect(side.x + 18, side.y + 100, cardW - 36, 80), "<size=16>" + who + "\nO cofre paga a declaração de ataque e a manutenção dos territórios.</size>", Ui.Small);
            float y = side.yMax + 18;
            Ui.Label(new Rect(b.x, y, 300, 28), "Quantia", Ui.Body);
            y += 30;
            // The amount field accepts at most 9 characters; the preset buttons below overwrite
            // it.
            gxAmount = GUI.TextField(new Rect(b.x, y, 260, 54), gxAmount ?? "", 9, Ui.Field);
            int i = 0;
            foreach (int q in new[] { 1000, 10000, 100000 })
            {
                if (Ui.Button(new Rect(b.x + 272 + i * 122, y + 4, 114, 46), "<size=15>" + Prata(q) + "</size>")) gxAmount = q.ToString();
                i++;
            }
            y += 68;
            // Dots are stripped before parsing, so "10.000" reads as 10000. Text that still fails
            // to parse counts as 0, which disables both buttons.
            int asked = int.TryParse((gxAmount ?? "").Replace(".", "").Trim(), out int n) ? n : 0;
            bool canDep = asked > 0 && self.Silver >= asked;
            // A negative OffLeft means no daily cap. Otherwise an officer with OffLeft 5000 cannot
            // withdraw 6000, even if the vault holds it.
            bool canWd = g.Rank >= 1 && asked > 0 && asked <= g.Silver && (g.OffLeft < 0 || asked <= g.OffLeft);
            if (Ui.Button(new Rect(b.x, y, 250, 60), "Depositar", true, canDep)) { Net.I.Send("guild_deposit", null, asked); Sfx.Play("chest", 0.6f); gxAsk = -99f; }
            if (Ui.Button(new Rect(b.x + 262, y, 250, 60), "Sacar", false, canWd)) { Net.I.Send("guild_withdraw", null, asked); Sfx.Play("pick", 0.6f); gxAsk = -99f; }
            Ui.Label(new Rect(b.x, y + 70, cardW, 30), "<size=15><color=#9aa6b5>Sua prata: " + Prata(self.Silver) + "</color></size>", Ui.Small);
            float lx = b.x + cardW + 30, lw = b.width - cardW - 30;
            Ui.Label(new Rect(lx, b.y, lw, 30), "<b>Registro</b>  <size=14><color=#9aa6b5>(últimas " + Rules.GuildLogMax + " linhas)</color></size>", Ui.H2);
            var scroll = new Rect(lx, b.y + 40, lw, b.height - 40);
            Tint(scroll, new Color(0.02f, 0.035f, 0.06f, 0.55f));
            // Each log line is 30 pixels high. The content is at least as tall as the view, so a
            // short log does not scroll.
            gxLogScroll = GUI.BeginScrollView(scroll, gxLogScroll, new Rect(0, 0, scroll.width - 24, Mathf.Max(scroll.height, g.Log.Count * 30)));
            if (g.Log.Count == 0) Ui.Label(new Rect(10, 8, scroll.width - 40, 30), "<size=15>Nada registrado ainda.</size>", Ui.Small);
            for (int k = 0; k < g.Log.Count; k++)
            {
                var row = new Rect(8, k * 30, scroll.width - 40, 30);
                // Rows outside the visible scroll range are skipped; the even-row stripe and label
                // only draw for rows on screen.
                if (row.yMax < gxLogScroll.y || row.y > gxLogScroll.y + scroll.height) continue;
                if (k % 2 == 0) Ui.Fill(row, new Color(1, 1, 1, 0.04f));
                Ui.Label(new Rect(row.x + 6, row.y, row.width - 6, row.height), "<size=14>" + g.Log[k] + "</size>", bodyMid);
            }
            GUI.EndScrollView();
        }
        private void DrawGuildStore(Rect b)
        {
            var g = GuildXData; var self = Net.I.Self;
            // An empty store list is treated as still loading.
            if (g.Store.Count == 0) { Ui.Label(new Rect(b.x, b.y, 600, 30), "Abrindo o armazém...", Ui.Body); return; }
            // Re-clamped every frame so a selected tab stays valid if the store comes back with
            // fewer tabs.
            gxStoreTab = Mathf.Clamp(gxStoreTab, 0, g.Store.Count - 1);
            var tab = g.Store[gxStoreTab];
            for (int i = 0; i < g.Store.Count; i++)
                if (Ui.Button(new Rect(b.x + i * 200, b.y, 190, 44), "<size=16>Aba " + (i + 1) + " (" + g.Store[i].Items.Count + "/" + 48 + ")</size>", gxStoreTab == i)) gxStoreTab = i;
            Ui.Label(new Rect(b.x + g.Store.Count * 200 + 12, b.y, b.width - g.Store.Count * 200 - 12, 46), "<size=15>Clique num item da mochila para guardar; " + (GuildOfficer ? "clique no armazém para tirar." : "só o líder e os oficiais tiram.") + " <color=#ffd27a>Só perto do banqueiro.</color> O imposto dos territórios cai aqui.</size>", bodyMid);
            float y = b.y + 58, h = b.height - 58;
            float half = (b.width - 60) / 2f;
            // Slots fit 8 columns into half the width minus 42, capped at 70 and floored. With a
            // width of 1000, half is 470 and the slot is floor(428/8) = 53.
            float guildSlot = Mathf.Min(70f, Mathf.Floor((half - 42f) / 8));
            Ui.Label(new Rect(b.x, y, half, 26), "<b>Armazém da guilda</b>", Ui.Body);
            Ui.Label(new Rect(b.x + half + 40, y, half, 26), "<b>Sua mochila</b>", Ui.Body);
            int at = SlotGrid("gstore" + gxStoreTab, new Rect(b.x, y + 32, half, h - 32), tab.Items, 48, 8, -1, DragKind.None, 0, guildSlot);
            // A click on a storage slot only sends a take request for officers or the leader; for
            // others it does nothing.
            if (at >= 0 && GuildOfficer) { Net.I.Send("guild_take", null, gxStoreTab, at); Sfx.Play("pick", 0.6f); gxAsk = -99f; }
            // A clicked backpack slot is sent for storage into the selected tab.
            int from = SlotGrid("gsinv", new Rect(b.x + half + 40, y + 32, half, h - 32), self.Inv, InvMaxOf(self), 8, -1, DragKind.None, 0, guildSlot);
            if (from >= 0) { Net.I.Send("guild_store", null, from, gxStoreTab); Sfx.Play("pick", 0.6f); gxAsk = -99f; }
        }
        private void DrawGuildTerr(Rect b)
        {
            var tv = TerrData; var g = GuildXData;
            // Countdowns use the server clock, so the window timers match the server's times.
            float now = Net.I.ServerNow;
            // A Max of zero or less falls back to Rules.TerrPerGuild; the same fallback is used in
            // the declare checks.
            Ui.Label(new Rect(b.x, b.y, b.width, 30), "Territórios da guilda: <b>" + tv.Mine + "</b> de " + (tv.Max > 0 ? tv.Max : Rules.TerrPerGuild)
                + "   <size=15><color=#9aa6b5>Torre de Domínio nos mapas vermelhos • janela T4: terça e sexta 19:00–19:25 • a declaração fecha " + Rules.TerrDeclareLeadMin + " min antes</color></size>", Ui.Body);
            // The abyss button takes over the tab: when it returns true, nothing else is drawn
            // this frame.
            if (AbyssButton(new Rect(b.xMax - 330, b.y - 8, 330, 42))) return;
            // Ver 0 means no territory data has arrived yet.
            if (tv.Ver == 0) { Ui.Label(new Rect(b.x, b.y + 40, 600, 30), "Carregando os territórios...", Ui.Body); return; }
            float viewTop = b.y + 42;
            var scroll = new Rect(b.x, viewTop, b.width, b.height - 42);
            // Each card is 176 high plus a 10-pixel gap, which is the 186 step used for both
            // placement and content height.
            gxTerrScroll = GUI.BeginScrollView(scroll, gxTerrScroll, new Rect(0, 0, scroll.width - 24, Mathf.Max(scroll.height, tv.Rows.Count * 186)));
            for (int i = 0; i < tv.Rows.Count; i++)
            {
                var row = tv.Rows[i];
                var card = new Rect(0, i * 186, scroll.width - 24, 176);
                Art2D.Panel(card, "hud_panel_soft");
                if (row.Mine) Ui.Frame(card, Ui.Gold, 2);
                if (!Art2D.DrawFit(new Rect(card.x + 16, card.y + 18, 56, 56), row.Open ? "ic_terr_war" : "ic_terr"))
                    Ui.Label(new Rect(card.x + 10, card.y + 26, 70, 40), "<size=13><b>TORRE</b></size>", Ui.Center);
                Ui.Label(new Rect(card.x + SlotSize, card.y + 12, 560, 32), "<b>" + row.Name + "</b>  <size=15>T" + row.Tier + "</size>"
                    + (row.Open ? "  <color=#ff8a7a><b>JANELA ABERTA</b></color>" : ""), Ui.H2);
                string who = row.Owner != "" ? Tag(row.OwnerTag, row.OwnerFac) + " " + row.Owner + "  <size=14><color=#9aa6b5>(" + (row.Days == 1 ? "1 dia" : row.Days + " dias") + ")</color></size>"
                    : "<color=#9aa6b5>sem dono — guardas neutros</color>";
                Ui.Label(new Rect(card.x + SlotSize, card.y + 46, 560, 28), "<size=16>Dono: " + who + "</size>", bodyMid);
                if (!Art2D.DrawFit(new Rect(card.x + SlotSize, card.y + 80, 24, 24), "ic_tax"))
                    Ui.Label(new Rect(card.x + SlotSize, card.y + 80, 26, 24), "<size=13><b>%</b></size>", Ui.Center);
                Ui.Label(new Rect(card.x + 118, card.y + 78, 540, 28), "<size=16>Imposto de coleta <b>" + row.Tax + "%</b>"
                    + (row.TaxNext != row.Tax ? " → " + row.TaxNext + "% amanhã às " + Rules.RoutineResetHour.ToString("00") + ":00" : "")
                    + "   •   Manutenção " + Prata(row.Upkeep) + " por semana</size>", bodyMid);
                float wait = row.NextAt - now;
                float left = row.DeclareUntil - now;
                Ui.Label(new Rect(card.x + SlotSize, card.y + 108, 620, 28), "<size=16>Próxima janela: " + (row.Next != "" ? "<b>" + row.Next + "</b> (em " + LeftText(wait) + ")" : "nenhuma marcada")
                    + (row.Attackers.Count > 0 ? "   •   Atacantes: " + string.Join(" ", row.Attackers.Select(a => "[" + a + "]").ToArray()) : "") + "</size>", bodyMid);
                // The tier is clamped into TerrDayPts, so an out-of-range tier shows the first or
                // last entry.
                Ui.Label(new Rect(card.x + SlotSize, card.y + 134f, Mathf.Max(620f, card.width - 430f), 38), "<size=14><color=#9aa6b5>Dono: imposto de quem coleta (vai para o armazém), +" + Mathf.RoundToInt(Rules.TerrGatherBonus * 100f) + "% de coleta, renascer na torre e " + Rules.TerrDayPts[Mathf.Clamp(row.Tier, 0, Rules.TerrDayPts.Length - 1)] + " pontos de temporada por dia.</color></size>", Para(14));
                float right = card.xMax - 320;
                if (row.Mine)
                {
                    // Only the leader can change the tax. Each click sends the next day's value
                    // one step lower or higher, and the buttons disable at 0 and TerrTaxMax.
                    if (g.Rank == 2)
                    {
                        Ui.Label(new Rect(right, card.y + 20, 300, 26), "<size=15>Imposto (vale amanhã):</size>", bodyMid);
                        if (Ui.Button(new Rect(right, card.y + 50, 70, 50), "−", false, row.TaxNext > 0)) Net.I.Send("terr_tax", row.Zone, row.TaxNext - 1, 0, null);
                        Ui.Label(new Rect(right + 76, card.y + 50, 90, 50), "<size=24><b>" + row.TaxNext + "%</b></size>", Ui.Center);
                        if (Ui.Button(new Rect(right + 172, card.y + 50, 70, 50), "+", false, row.TaxNext < Rules.TerrTaxMax)) Net.I.Send("terr_tax", row.Zone, row.TaxNext + 1, 0, null);
                    }
                    else Ui.Label(new Rect(right, card.y + 30, 300, 60), "<size=15><color=#9be29b>Território da sua guilda.</color>\nO líder escolhe o imposto (0 a " + Rules.TerrTaxMax + "%).</size>", Ui.Small);
                }
                else
                {
                    // Reasons are checked in order and the first one that applies is shown. An
                    // empty string means every check passed, and only then is the declare button
                    // enabled.
                    string why = !GuildOfficer ? "Só o líder e os oficiais declaram."
                        : row.Declared ? "Sua guilda já declarou para essa janela."
                        : tv.Mine >= (tv.Max > 0 ? tv.Max : Rules.TerrPerGuild) ? "Sua guilda já tem " + (tv.Max > 0 ? tv.Max : Rules.TerrPerGuild) + " territórios."
                        : row.Next == "" ? "Sem janela marcada."
                        : left <= 0 ? "A declaração para essa janela fechou."
                        : row.Attackers.Count >= Rules.TerrAttackersMax ? "Essa janela já tem " + Rules.TerrAttackersMax + " atacantes."
                        : g.Silver < row.DeclareCost ? "O cofre não tem " + Prata(row.DeclareCost) + " de prata." : "";
                    if (Ui.Button(new Rect(right, card.y + 24, 300, 58), "Declarar ataque (" + Prata(row.DeclareCost) + ")", true, why == ""))
                    { Net.I.Send("terr_declare", row.Zone); Sfx.Play("chest", 0.7f); gxAsk = -99f; }
                    // With no blocking reason, the label shows how long until declaration closes,
                    // using the same left value that the checks above compare with zero.
                    Ui.Label(new Rect(right, card.y + 88, 300, 70), "<size=14>" + (why != "" ? "<color=#ffb080>" + why + "</color>" : "Custo do cofre (some). Fecha em " + LeftText(left) + ".") + "</size>", Ui.Small);
                }
            }
            GUI.EndScrollView();
        }
    }
}
