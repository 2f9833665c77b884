/*
 * Draws the island panels of the HUD in immediate-mode GUI, reading Net.I.Self on every call: the
 * build panel (House, production and workshop tabs, plus a right column with island status and
 * installed buildings), the House level steps, a per-lot level panel, the House chest, the
 * workshop strip in crafting and the breeding-pen plot. Buttons never change local state directly;
 * they send a command string, often with a lot index, through Net.I.Send, play a sound, and
 * sometimes switch Panel or start placement. Lot 22 is treated as the House lot in every method
 * that reads it. IlhaCanUp feeds every Melhorar button, so the status text and the enabled flag
 * come from one check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>HUD: painéis da ilha (construções, Casa, oficina e cercado).</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>Ícone de uma construção da ilha: desenho 2D ou, sem arte, a inicial sobre a cor da categoria.</summary>
        private static void IlhaIcon(Rect r, FarmBuildDef d)
        {
            // If Art2D.DrawFit reports that it drew art under "isl_" plus the id, the fallback
            // tile is skipped.
            if (Art2D.DrawFit(r, "isl_" + d.Id)) return;
            // Fallback colour by category: "casa" is warm brown, "oficina" is blue, and any other
            // category is green.
            Color bc = d.Cat == "casa" ? new Color(0.78f, 0.55f, 0.3f)
                : d.Cat == "oficina" ? new Color(0.42f, 0.5f, 0.66f) : new Color(0.36f, 0.62f, 0.36f);
            // The fill is the category colour scaled to 45%, so the full-strength frame stands
            // out; for "casa", (0.78, 0.55, 0.3) becomes about (0.35, 0.25, 0.14).
            Ui.Fill(r, new Color(bc.r * 0.45f, bc.g * 0.45f, bc.b * 0.45f, 0.95f));
            Ui.Frame(r, bc, 2f);
            // The font size is half the rect height, so an 84 px icon gets size 42; Substring(0,
            // 1) needs a non-empty name.
            Ui.Label(r, "<size=" + (int)(r.height * 0.5f) + "><b>" + d.Name.Substring(0, 1) + "</b></size>",
                Ui.Center);
        }

        /// <summary>Sufixo de nível na linha do que está instalado.</summary>
        private static string IlhaLvText(FarmBuildDef d, int lv)
        {
            // Single-level buildings get no suffix; the shown level is at least 1, so lv 0 with
            // MaxLv 3 reads "nível 1/3".
            return d.MaxLv <= 1 ? "" : "  <size=14><color=#f2c75c>nível "
                + Mathf.Max(1, lv) + "/" + d.MaxLv + "</color></size>";
        }

        /// <summary>
        /// Left side is an 800 px column with tabs and cards; the right column starts 30 px after
        /// it and runs to b.xMax.
        /// </summary>
        private void DrawBuildIlha(Rect b)
        {
            SelfState self = Net.I.Self;
            // Index 22 is read below, so at least 23 lots must be known before anything is drawn.
            if (self.FarmLots.Count < 23) { Ui.Label(b, "Carregando...", Ui.Body); return; }
            // Runs before any label below that uses lineBody or lineSmall.
            LineStyles();
            // Counts come from the lots; caps depend on the island level, so expanding the island
            // raises them.
            int prod = IlhaCount(self, "prod"), prodMax = Rules.FarmCatLimit("prod", self.FarmLevel);
            int shop = IlhaCount(self, "oficina"), shopMax = Rules.FarmCatLimit("oficina", self.FarmLevel);
            // Lote 22 = casa.
            int houseLot = 22;
            // The House counts as built only when lot 22 holds exactly "casa".
            bool hasHouse = self.FarmLots[houseLot] == "casa";
            // Three tabs share 800 px with two 8 px gaps: (800 - 16) / 3 ≈ 261.3 px each.
            float tw = (800f - 16f) / 3f;
            // The House tab shows "level/3" only when a house exists.
            string[] lab = { "Casa" + (hasHouse ? "  " + IlhaLv(self, houseLot) + "/3" : ""),
                "Produção  " + prod + "/" + prodMax, "Oficinas  " + shop + "/" + shopMax };
            for (int i = 0; i < 3; i++)
            {
                // The button is highlighted when ilhaTab equals its index; clicking switches the
                // tab for the next frame.
                if (Ui.Button(new Rect(b.x + i * (tw + 8f), b.y, tw, 46f),
                    "<size=18>" + lab[i] + "</size>", ilhaTab == i))
                { ilhaTab = i; Sfx.Play("pick", 0.4f); }
            }
            // Cards start 58 px below the top: 46 px of tabs plus a 12 px gap.
            float cardY = b.y + 58f;
            if (ilhaTab == 0)
            {
                // A Casa tem passos fixos (1, 2, 3); o botão Melhorar vale para a casa que está instalada.
                DrawBuildHouse(new Rect(b.x, cardY, 800f, b.yMax - cardY), self, hasHouse);
            }
            else
            {
                // Tab 1 lists production buildings, tab 2 workshops.
                string[] list = ilhaTab == 1 ? GameData.IslandProd : GameData.IslandShops;
                // At or above the cap, every "Escolher lugar" button in the list is disabled.
                bool full = ilhaTab == 1 ? prod >= prodMax : shop >= shopMax;
                // Oficinas: a altura da linha se ajusta para todas caberem na tela.
                float rowH = ilhaTab == 1 ? 104f
                    : Mathf.Floor((b.yMax - cardY - 30f) / list.Length) - 4f;
                // Example for workshop rows: with 600 px below the tabs and 8 workshops,
                // Floor((600 - 30) / 8) - 4 = 71 - 4 = 67 px per row, and the 30 px keep room for
                // the "full" notice.
                foreach (string id in list)
                {
                    // Unknown ids are skipped before cardY advances, so they leave no gap.
                    if (!GameData.FarmBuilds.TryGetValue(id, out FarmBuildDef d)) continue;
                    Rect r = new Rect(b.x, cardY, 800f, rowH);
                    Art2D.Panel(r, "hud_panel_soft", 16);
                    // The icon is at most 56 px and at least 14 px shorter than the row; a 60 px
                    // row gets 46 px.
                    float ico = Mathf.Min(56f, rowH - 14f);
                    IlhaIcon(new Rect(r.x + 10f, r.y + (rowH - ico) / 2f, ico, ico), d);
                    float tx = r.x + ico + 22f;
                    // Counts every lot that already holds this building id.
                    int bought = self.FarmLots.Count(l => l == id);
                    Ui.Label(new Rect(tx, r.y + 4f, 420f, 26f), "<b>" + d.Name + "</b>"
                        + (d.MaxLv > 1 ? "  <size=13><color=#f2c75c>até o nível " + d.MaxLv + "</color></size>" : "")
                        + (bought > 0 ? "  <size=13><color=#bbbbbb>você tem " + bought + "</color></size>" : ""),
                        lineBody);
                    // Rows of 80 px or less move the text up (36→27, 64→45); text stops 580 px
                    // into the card, leaving room for the button.
                    Ui.Label(new Rect(tx, r.y + (rowH > 80f ? 36 : 27), 580f - (tx - r.x), 20f),
                        "<size=13><color=#cccccc>" + d.Desc + "</color></size>", lineSmall);
                    Ui.Label(new Rect(tx, r.y + (rowH > 80f ? 64 : 45), 580f - (tx - r.x), 22f),
                        "<size=14>" + CostText(self, d.In, d.Silver) + "</size>", lineBody);
                    // Disabled when the category is full or the materials and silver cannot be
                    // paid.
                    bool disable = full || !CanPay(self, d.In, d.Silver);
                    if (Ui.Button(new Rect(r.xMax - 186, r.y + (rowH - 44f) / 2f, 174, 44f),
                        "Escolher lugar", false, !disable))
                    {
                        // Returning right after placement starts skips the rest of the panel for
                        // this frame, including the right column.
                        StartPlacing(id);
                        Sfx.Play("pick");
                        return;
                    }
                    // Each card takes its height plus a 4 px gap.
                    cardY += rowH + 4f;
                }
                // Expansion is suggested only below level 6, which is also the cap in the status
                // column.
                if (full)
                    Ui.Label(new Rect(b.x, b.yMax - 28f, 800f, 26f), "<color=#ff9080>" + (ilhaTab == 1
                        ? "Os lotes de produção estão cheios (" + prod + " de " + prodMax + "). "
                        : "A ilha não comporta mais oficinas (" + shop + " de " + shopMax + "). ")
                        + (self.FarmLevel < 6 ? "Amplie a ilha." : "Ela já está no nível máximo.")
                        + "</color>", Ui.Body);
            }
            // Coluna da direita: status da ilha e lista de construções.
            float rx = b.x + 800f + 30f, rw = b.xMax - rx;
            // Level 6 is the fixed maximum, matching the check that hides the expansion button.
            Ui.Label(new Rect(rx, b.y, rw, 34f), "<b>Sua ilha</b> — nível "
                + self.FarmLevel + " de " + 6, Ui.H2);
            Ui.Label(new Rect(rx, b.y + 36f, rw, 26f),
                "<size=16>Produção <b>" + prod + "</b>/" + prodMax + "   •   Oficinas <b>" + shop + "</b>/"
                + shopMax + "   •   Casa " + (hasHouse ? "nível " + IlhaLv(self, houseLot) : "<color=#ff9080>não construída</color>") + "</size>",
                Ui.Body);
            // Quanto falta para o próximo nível, e o bloqueio real se faltar algo.
            if (self.FarmLevel < 6)
            {
                // nv indexes the per-level silver and mastery tables; the level < 6 guard keeps nv
                // at most 6.
                int nv = self.FarmLevel + 1;
                // cost is the silver needed for island level nv, needM the farming mastery.
                int cost = Rules.FarmLevelSilver[nv], needM = Rules.FarmLevelMastery[nv];
                int haveM = self.MasteryOf("farming");
                // Both silver and farming mastery must be met; each requirement is coloured green
                // or red on its own.
                bool affordUp = self.Silver >= cost && haveM >= needM;
                Ui.Label(new Rect(rx, b.y + 66f, rw - 180f, 58f),
                    "<size=14>Nível " + nv + ": " + Rules.FarmCatLimit("prod", nv) + " de produção e "
                    + Rules.FarmCatLimit("oficina", nv) + " oficinas\n"
                    + "<color=#" + (self.Silver >= cost ? "9be29b" : "ff8070") + ">" + Num(cost) + " prata</color>"
                    + "  •  <color=#" + (haveM >= needM ? "9be29b" : "ff8070") + ">Agricultura "
                    + needM + " (você: " + haveM + ")</color></size>", Ui.Body);
                // Only sends "farm_up"; the enabled flag repeats the affordability check.
                if (Ui.Button(new Rect(b.xMax - 170, b.y + 70, 170, 46), "Ampliar a ilha", true, affordUp))
                { Net.I.Send("farm_up"); Sfx.Play("level", 0.6f); }
            }
            else Ui.Label(new Rect(rx, b.y + 70, rw, 40f), "<color=#f2c75c>Ilha no nível máximo.</color>", Ui.Body);
            Ui.Label(new Rect(rx, b.y + 130, rw, 30f), "<b>Suas construções</b>", Ui.H2);
            // Abaixo, lista das construções já instaladas na ilha.
            var lotList = new List<int>();
            // Collects lots whose content is a known building id; empty or unknown entries are
            // left out.
            for (int i = 0; i < self.FarmLots.Count; i++)
                if (GameData.FarmBuilds.ContainsKey(self.FarmLots[i])) lotList.Add(i);
            // The House lot sorts with key -1, so it comes first while the others keep index
            // order: lots 3, 22, 7 become 22, 3, 7.
            lotList = lotList.OrderBy(i => i == houseLot ? -1 : i).ToList();
            // Lista rolável: várias construções cabem sem cortar a coluna.
            Rect boxR = new Rect(rx, b.y + 164, rw, b.yMax - (b.y + 164) - 44);
            // Content height is one EqCell per building, so the view scrolls once they exceed
            // boxR.
            Rect contR = new Rect(0, 0, rw - 20f, lotList.Count * EqCell);
            // ilhaScroll keeps the scroll position across frames; ShowBuildTab resets it.
            ilhaScroll = GUI.BeginScrollView(boxR, ilhaScroll, contR);
            for (int j = 0; j < lotList.Count; j++)
            {
                int i = lotList[j];
                FarmBuildDef d = GameData.FarmBuilds[self.FarmLots[i]];
                int lv = IlhaLv(self, i);
                float ry = j * EqCell;
                // Demolition is blocked while LotBusy reports the lot busy, or for the House while
                // its chest holds anything; moving is not blocked.
                bool busy = LotBusy(self, i) || (d.Cat == "casa" && self.House.Count > 0);
                Ui.Fill(new Rect(0, ry + EqCell - 3f, contR.width, 1f), new Color(1f, 1f, 1f, 0.1f));
                Ui.Label(new Rect(0f, ry + 2, 190, 28), "<size=16><b>" + d.Name + "</b></size>" + IlhaLvText(d, lv),
                    lineBody);
                // The three buttons are right-aligned: 78 + 4 + 96 + 4 + 86 = 268 px.
                float bx = contR.width - 268f;
                // Mover is always enabled; the scroll view is closed before the early return so
                // GUI begin and end calls stay paired.
                if (Ui.Button(new Rect(bx, ry + 2, 78, 30), "<size=14>Mover</size>", false, true))
                {
                    // Mover: escolhe um novo lote para a construção.
                    GUI.EndScrollView(); StartPlacing(d.Id, i); Sfx.Play("pick"); return;
                }
                // Outputs the next-level status text shown under the row, besides the enabled
                // flag.
                bool can = IlhaCanUp(self, i, d, out string st);
                // "farm_upb" carries the lot index; the same command serves every upgrade button
                // in this panel.
                if (Ui.Button(new Rect(bx + 82, ry + 2, 96, 30), "<size=14>Melhorar</size>", false, can))
                { Net.I.Send("farm_upb", null, i, 0); Sfx.Play("level", 0.5f); }
                // Demolition sends "farm_raze" for the lot, with no sound.
                if (Ui.Button(new Rect(bx + 182, ry + 2, 86, 30), "<size=14>Demolir</size>",
                    false, !busy))
                    Net.I.Send("farm_raze", null, i, 0);
                Ui.Label(new Rect(0f, ry + 33f, contR.width, 22f), "<size=12>" + st + "</size>", lineSmall);
            }
            // Closes the view opened above on the normal path.
            GUI.EndScrollView();
            // The footer sits in the TreeGap strip that the scroll box leaves free at the bottom.
            Ui.Label(new Rect(rx, b.yMax - TreeGap, rw, TreeGap),
                "<size=12><color=#aaaaaa>Mover é de graça e leva junto o que está plantado. Demolir devolve metade dos materiais de todos os níveis (antes, colha tudo;"
                + " a Casa, só com o baú vazio).</color></size>", Ui.Body);
        }

        /// <summary>Melhoria de um lote instalado: sempre o próximo nível. Texto e bloqueio.</summary>
        private static bool IlhaCanUp(SelfState self, int lot, FarmBuildDef d, out string text)
        {
            // The target is always the next level, with 0 treated as 1; lv 2 gives to = 3.
            int to = Mathf.Max(1, IlhaLv(self, lot)) + 1;
            // Single-level buildings are checked first, so they never reach the cost lookup.
            if (d.MaxLv <= 1) { text = "<color=#888888>sem níveis</color>"; return false; }
            // With lv 3 and MaxLv 3, to = 4 exceeds the max and the button stays off.
            if (to > d.MaxLv) { text = "<color=#f2c75c>nível máximo</color>"; return false; }
            // Materials and silver needed to reach level `to`.
            var ins = GameData.FarmUpCost(d, to, out int silver);
            // The text is built before the House gate so the cost is shown even when the island
            // blocks it.
            text = "Nível " + to + ": " + CostText(self, ins, silver);
            // A casa também depende do nível da ilha.
            if (d.Cat == "casa" && self.FarmLevel < Rules.HouseIslandLv[to])
            {
                // HouseIslandLv is indexed by the target House level; a short island level blocks
                // the upgrade even when affordable.
                text += "  •  <color=#ff8070>ilha nível " + Rules.HouseIslandLv[to] + "</color>";
                return false;
            }
            // Otherwise the upgrade is allowed exactly when the materials and silver can be paid.
            return CanPay(self, ins, silver);
        }

        /// <summary>Aba Casa na Construção: lugar, níveis e custo de cada melhoria.</summary>
        private void DrawBuildHouse(Rect r, SelfState self, bool hasHouse)
        {
            // Indexes "casa" directly, so the House definition must exist.
            FarmBuildDef d = GameData.FarmBuilds["casa"];
            int cmLot = 22;
            // lv can be 0 without a house; the done and current flags below also require hasHouse.
            int lv = IlhaLv(self, cmLot);
            Rect top = new Rect(r.x, r.y, r.width, 150f);
            Art2D.Panel(top, "hud_panel_soft", 16);
            IlhaIcon(new Rect(top.x + 14f, top.y + 14f, 84f, 84f), d);
            Ui.Label(new Rect(top.x + 114f, top.y + 10f, 560f, 32f), "<b>Casa</b>"
                + (hasHouse ? IlhaLvText(d, lv) : "  <size=14><color=#9be29b>de graça</color></size>"), Ui.H2);
            Ui.Label(new Rect(top.x + 114f, top.y + 46f, r.width - 320f, 96f),
                "<size=15><color=#cccccc>Baú próprio (separado do Banco), retirada do Correio e balcão do Mercado Global:"
                + " em casa você vende direto da mochila com o imposto do balcão. Os materiais do baú valem para fabricar"
                + " em qualquer oficina da ilha.</color></size>", Ui.Body);
            // Without a house the button places a new one; with one it moves the House from lot
            // 22.
            if (!hasHouse)
            {
                if (Ui.Button(new Rect(top.xMax - 190, top.y + 50, 176, 50f), "Escolher lugar", false, true))
                { StartPlacing("casa"); Sfx.Play("pick"); return; }
            }
            else if (Ui.Button(new Rect(top.xMax - 190, top.y + 50, 176, 50f), "Mudar de lugar", false, true))
            { StartPlacing("casa", cmLot); Sfx.Play("pick"); return; }
            // Level sections start 12 px below the 150 px header.
            float y = top.yMax + 12f;
            // One 92 px section per level, stepped by 100 px.
            for (int nv = 1; nv <= d.MaxLv; nv++)
            {
                Rect sec = new Rect(r.x, y, r.width, 92f);
                // With lv 2: levels 1 and 2 are done, 2 is marked current, and only level 3 gets a
                // Melhorar button.
                bool current = hasHouse && lv == nv;
                bool done = hasHouse && lv >= nv;
                // Levels not yet reached are drawn with a 60% alpha tint.
                Art2D.Panel(sec, "hud_panel_soft", 16, done ? (Color?)null : new Color(1, 1, 1, 0.6f));
                if (current) Ui.Frame(sec, Ui.Gold, 2f);
                // Cost of reaching level nv; level 1 is shown as free instead.
                var ins = GameData.FarmUpCost(d, nv, out int silver);
                Ui.Label(new Rect(sec.x + 16f, sec.y + 8f, 500, 28), "<b>Nível " + nv + "</b>  <size=15>— baú de "
                    + Rules.HouseSlots[nv] + " espaços</size>" + (current ? "  <size=13><color=#f2c75c>atual</color></size>" : ""), Ui.Body);
                // The island requirement is shown for every paid level, red when unmet.
                Ui.Label(new Rect(sec.x + 16f, sec.y + 40f, sec.width - 230f, 46f), "<size=14>"
                    + (nv == 1 ? "<color=#9be29b>De graça para todos.</color>"
                       : CostText(self, ins, silver) + (self.FarmLevel < Rules.HouseIslandLv[nv]
                       ? "  •  <color=#ff8070>exige a ilha no nível " + Rules.HouseIslandLv[nv] + "</color>"
                       : "  •  <color=#9be29b>ilha nível " + Rules.HouseIslandLv[nv] + "</color>")) + "</size>", Ui.Body);
                // Levels beyond the next one show nothing on the right.
                if (done) Ui.Label(new Rect(sec.xMax - 190, sec.y + 28, 176, 36f), "<color=#9be29b>✔ Pronto</color>", Ui.Center);
                else if (hasHouse && nv == lv + 1)
                {
                    // IlhaCanUp targets lv + 1, which equals nv here, so the button and the
                    // section show the same cost.
                    if (Ui.Button(new Rect(sec.xMax - 190, sec.y + 22, 176, 48f), "Melhorar", true,
                        IlhaCanUp(self, cmLot, d, out string st)))
                    { Net.I.Send("farm_upb", null, cmLot, 0); Sfx.Play("level", 0.6f); }
                }
                // Next section position.
                y += 100f;
            }
            Ui.Label(new Rect(r.x, y + 4f, r.width, 60f), "<size=14><color=#aaaaaa>A Casa só pode ser demolida com o baú vazio;"
                + " demolir devolve metade dos materiais das melhorias, e o nível 1 volta de graça.</color></size>", Ui.Body);
        }

        /// <summary>Painel de nível de um lote instalado: o que o nível dá e a melhoria.</summary>
        private void DrawLotIlha(Rect b, int i, FarmBuildDef d)
        {
            // Draws only for buildings with levels, 350 px below the top of the lot panel.
            SelfState self = Net.I.Self;
            // A reported level of 0 is shown as 1.
            int lv = Mathf.Max(1, IlhaLv(self, i));
            float cy = b.y + 350f;
            // Single-level buildings return before anything is drawn.
            if (d.MaxLv <= 1) return;
            Rect r = new Rect(b.x, cy, 780f, 150f);
            Art2D.Panel(r, "hud_panel_soft", 16);
            IlhaIcon(new Rect(r.x + 14f, r.y + 14f, SmallSlot, SmallSlot), d);
            // The House shows chest slots for its level, clamped to 1..3; other buildings show the
            // highest tier they make at this level.
            string accrue = d.Cat == "casa" ? "baú de " + Rules.HouseSlots[Mathf.Clamp(lv, 1, 3)] + " espaços"
                : "faz até o <b>T" + GameData.ShopMaxTier(lv) + "</b>";
            Ui.Label(new Rect(r.x + 92f, r.y + 10f, 660f, 30f), "<b>Nível " + lv + " de " + d.MaxLv + "</b>"
                + "  <size=15>— " + accrue + "</size>", Ui.H2);
            // The status text shows the next cost, "nível máximo" or the island block.
            bool can = IlhaCanUp(self, i, d, out string st);
            Ui.Label(new Rect(r.x + 92f, r.y + 46f, 660f, 50f), "<size=15>" + st + "</size>", Ui.Body);
            // No button at max level; otherwise it follows IlhaCanUp.
            if (lv < d.MaxLv && Ui.Button(new Rect(r.x + 92f, r.y + 96, 240f, 44f), "Melhorar", true, can))
            {
                Net.I.Send("farm_upb", null, i, 0);
                Sfx.Play("level", 0.6f);
            }
            // The workshop note shows the island return rates without and with Foco.
            if (d.Cat == "oficina")
                Ui.Label(new Rect(r.x + 350f, r.y + 96, 420f, 46f), "<size=13><color=#bbbbbb>Na sua oficina: sem taxa de prata; retorno de materiais "
                    + Pct1(Rules.ReturnIsland) + " (" + Pct1(Rules.ReturnIslandFocus) + " com Foco).</color></size>", Ui.Body);
        }

        // ---------------- Casa (painel próprio)


        [HudDraw(Order = 1)]
        private void IlhaHouseSwitch() { if (Panel == "craft" && Station == "casa") Panel = "house"; }

        /// <summary>
        /// Together with the draw hook above, redirects the craft panel opened at the "casa"
        /// station to the House panel in both the update and draw passes.
        /// </summary>
        [HudUpdate]
        private void IlhaHouseStep() { if (Panel == "craft" && Station == "casa") Panel = "house"; }

        /// <summary>
        /// Also clears the selection to -1.
        /// </summary>
        public void OpenHouse() { Panel = "house"; selected = -1; }

        /// <summary>
        /// Opens the build panel on a given tab.
        /// </summary>
        public void ShowBuildTab(int tab)
        {
            // Out-of-range tabs clamp: 5 becomes 2, -1 becomes 0.
            ilhaTab = Mathf.Clamp(tab, 0, 2);
            // The installed list starts at the top, and the open NPC is cleared.
            ilhaScroll = Vector2.zero;
            Panel = "build";
            npc = null;
        }

        /// <summary>
        /// House chest panel: chest grid on the left, backpack grid on the right.
        /// </summary>
        [HudPanel("house", "Casa")]
        private void DrawHouse(Rect b)
        {
            SelfState self = Net.I.Self;
            int cmLot = 22;
            // Level shown is at least 1.
            int lv = Mathf.Max(1, IlhaLv(self, cmLot));
            int cap = self.HouseMax;
            // No house is assumed when capacity is 0 or less, or when the chest list is null.
            if (cap <= 0 || self.House == null)
            {
                Ui.Label(new Rect(b.x, b.y, 900, 60f),
                    "Você ainda não tem a Casa. Fale com o Mestre de Obras: o nível 1 é de graça.", Ui.Body);
                return;
            }
            // Draws the shared section first; if it switches Panel during this call, the rest is
            // skipped.
            BankComercio(b);
            if (Panel != "house") return; // retirada do correio/banco usa este painel
            // Esquerda: o baú da casa; direita: a mochila.
            float rx = b.x + 650f, ry = b.y + 100f;
            // Grid height leaves 100 px on top for headers and 58 px at the bottom for the hint.
            float ih = b.height - 100 - 58f;
            float iw = 618f;
            Ui.Label(new Rect(b.x, b.y, 620f, 32f), "<b>Baú da casa</b>  <size=17>" + SlotCount(self.House.Count, cap)
                + " espaços  •  Casa nível " + lv + "</size>", Ui.H2);
            bool can = IlhaCanUp(self, cmLot, GameData.FarmBuilds["casa"], out string st);
            // At level 3 a max-level note replaces the upgrade text.
            Ui.Label(new Rect(b.x, b.y + 38f, 470f, 56f), "<size=14>"
                + (lv >= 3 ? "<color=#f2c75c>Casa no nível máximo.</color>" : st)
                + "\n<color=#aaaaaa>Na ilha, os materiais do baú valem para fabricar em qualquer oficina.</color></size>", Ui.Body);
            // Level 3 is treated as the House's top level here.
            if (lv < 3 && Ui.Button(new Rect(b.x + 620 - 140, b.y + 42, 140, 44f), "Melhorar", false, can))
            { Net.I.Send("farm_upb", null, cmLot, 0); Sfx.Play("level", 0.6f); }
            // A non-negative return is taken as the tapped chest slot and sent as "bank_take" for
            // that index.
            int bankTake = SlotGrid("bank100", new Rect(b.x, ry, iw, ih), self.House, cap, 8, -1, DragKind.Bank, 100);
            if (bankTake >= 0) { Net.I.Send("bank_take", "", bankTake, 100); Sfx.Play("pick", 0.6f); }
            InvHeader(new Rect(rx, b.y - 4f, b.xMax - rx, SmallSlot), self, twoLines: true);
            // The backpack grid works the other way: a tapped slot is sent as "bank_put".
            int put = SlotGrid("binv", new Rect(rx, ry, iw, ih), self.Inv, InvMaxOf(self), 8, -1, DragKind.Inv, 0);
            if (put >= 0) { Net.I.Send("bank_put", "", put, 100); Sfx.Play("pick", 0.6f); }
            // The usage hint covers the bottom 50 px that the grids leave free.
            Ui.Label(new Rect(b.x, b.yMax - 50, b.width, 48f),
                "<size=14>Toque: mochila → baú, baú → mochila. Arraste para escolher o espaço. Segure para ver o item."
                + " O baú é separado do Banco e só abre aqui, na sua casa.</size>", Ui.Small);
        }


        /// <summary>Faixa "Na sua oficina" da aba Fabricar: só Foco, até o tier da ilha.</summary>
        private void IlhaCraftStrip(Rect r, SelfState self, RecipeDef rec, int fcost)
        {
            // Draws nothing without a workshop lot, a recipe or a known building on that lot, or
            // when the lot index is outside the list.
            int lot = IlhaShopLot();
            if (lot < 0 || rec == null || lot >= self.FarmLots.Count
                || !GameData.FarmBuilds.TryGetValue(self.FarmLots[lot], out FarmBuildDef ld)) return;
            int lv = Mathf.Max(1, IlhaLv(self, lot));
            // The level caps the output tier the workshop can make.
            int tier = GameData.ShopMaxTier(lv);
            // A missing item or a tier below 1 counts as tier 1.
            int outTier = Mathf.Max(1, GameData.Item(rec.Out)?.Tier ?? 1);
            int spec = CraftSpecLv(self, rec);
            // A tier 4 output in a shop limited to T3 gives ok = false and the red notice.
            bool ok = outTier <= tier;
            // Fill and frame are drawn only on Repaint; the label is drawn on every event.
            if (Event.current.type == EventType.Repaint)
            {
                Ui.Fill(r, new Color(0.09f, 0.11f, 0.15f, 1f));
                Ui.Frame(r, ok ? new Color(0.45f, 0.75f, 0.5f, 0.9f) : new Color(1f, 0.45f, 0.4f, 0.9f), 1f);
            }
            // The return shown follows the current Foco choice; without Foco it also shows the
            // Foco rate.
            string txt = "<b>Na sua oficina</b> (nível " + lv + "): sem taxa · retorno <b>"
                + Pct1(Rules.IslandReturn(UseFocus, spec)) + "</b>"
                + (UseFocus ? "" : " (" + Pct1(Rules.IslandReturn(true, spec)) + " com Foco)") + " · "
                + (ok ? "até T" + tier : "<color=#ff8070>só até T" + tier + ": melhore a oficina</color>")
                + " · Foco " + fcost + " (você tem <color=#" + (self.Focus >= fcost ? "7fc8ff" : "ff8070") + ">" + self.Focus + "</color>)";
            // Falls back to Ui.Small when lineSmall is null.
            Ui.Label(new Rect(r.x + 8, r.y + 5, r.width - 16, r.height - 6), "<size=13>" + txt + "</size>", lineSmall ?? Ui.Small);
        }

        /// <summary>
        /// Returns false without drawing when the seed has no breed or no crop entry.
        /// </summary>
        private bool DrawPlotBreed(Rect b, int i, PlotState p)
        {
            BreedDef bd = GameData.Breed(p.Seed);
            CropDef sc;
            if (bd == null || !GameData.Crops.TryGetValue(p.Seed, out sc)) return false;
            SelfState self = Net.I.Self;
            ItemDef adult = GameData.Item(bd.Adult), feed = GameData.Item(sc.Feed);
            bool premium = self.PremiumLeft > 0f;
            // Premium halves the growth time: 3600 s becomes 1800 s.
            float gs = sc.GrowSec / (premium ? 2f : 1f);
            // Ready counts as full; otherwise progress is 1 - left / time, with time at least 1 to
            // avoid dividing by zero. With 1800 s and 450 s left, 0.75.
            float frac = p.Ready ? 1f : Mathf.Clamp01(1f - p.Left / Mathf.Max(1f, gs));
            int have = Count(self, sc.Feed);
            // Foco cost comes from the crop tier clamped to 1..6, adjusted by farming mastery.
            int focusNeed = Rules.FocusCost(Rules.FocusFarm[Mathf.Clamp(sc.Tier, 1, 6)],
                self.MasteryOf("farming"));
            // The slot shows the adult once ready, otherwise the seed.
            Ui.ItemSlot(new Rect(b.x, b.y + 52f, 72f, 72f), new ItemStack(p.Ready ? bd.Adult : p.Seed, 1, 0));
            Ui.Label(new Rect(b.x + 86, b.y + 50, 800f, 34f), "<b>"
                + (p.Ready ? adult.Name : GameData.Item(p.Seed).Name) + "</b>", Ui.H2);
            Ui.Bar(new Rect(b.x + 86, b.y + 90, 560f, 28f), frac,
                p.Ready ? new Color(0.35f, 0.8f, 0.4f) : new Color(0.85f, 0.65f, 0.25f),
                p.Ready ? "Adulto — pronto para recolher" : "Crescendo — faltam " + FarmLeft(p.Left));
            Ui.Label(new Rect(b.x, b.y + 136f, 1000f, 56f), "<size=15><color=#cccccc>"
                + (premium ? "Premium: cresce em metade do tempo. " : "")
                + "O tempo corre mesmo com você fora do jogo. Ao recolher, o animal sai"
                + " do cercado e vira <b>" + adult.Name + "</b>: leve à Selaria da ilha ou ao"
                + " Estábulo da capital para fazer a montaria.</color></size>", Ui.Body);
            // Focus care switches to the higher offspring chance.
            float chance = p.Watered ? bd.BabyFocus : bd.Baby;
            Ui.ItemSlot(new Rect(b.x + 280f, b.y + 206f, 52f, 52f), new ItemStack(sc.Feed, sc.FeedN, 0));
            // A chance above 1 means one guaranteed baby; 1.3 shows "130%" and "30%" for a second
            // one.
            Ui.Label(new Rect(b.x + 342f, b.y + 204f, 660f, 56f), "<size=15>Come <color=#"
                + (have >= sc.FeedN ? "9be29b" : "ff8070") + ">" + sc.FeedN + " " + feed.Name + "</color> ao recolher"
                + " (você tem " + have + ").\nChance de cria: <b>" + Mathf.RoundToInt(chance * 100f) + "%</b>"
                + (chance > 1f ? " (uma garantida e " + Mathf.RoundToInt((chance - 1f) * 100f) + "% de vir a segunda)" : "")
                + "</size>", Ui.Body);
            // Needs a ready animal and enough feed; sends "harvest" and closes the panel.
            if (Ui.Button(new Rect(b.x, b.y + 206f, 260f, 56f), "Recolher", true,
                p.Ready && have >= sc.FeedN))
                { Net.I.Send("harvest", null, i, 0); Panel = ""; Sfx.Play("chest", 0.6f); }
            // Once cared for, only a confirmation with both chances is shown, with no button.
            if (p.Watered)
                Ui.Label(new Rect(b.x, b.y + 286f, 1000f, 30f), "<color=#7fc8ff>✔ Bem cuidado com Foco:"
                    + " chance de cria de " + Mathf.RoundToInt(bd.BabyFocus * 100f) + "%"
                    + " (sem cuidar: " + Mathf.RoundToInt(bd.Baby * 100f) + "%).</color>", Ui.Body);
            else
            {
                Ui.Label(new Rect(b.x + 280f, b.y + 282f, 720f, 60f), "<size=15>Cuidar com Foco sobe a"
                    + " chance de cria de " + Mathf.RoundToInt(bd.Baby * 100f) + "% para "
                    + Mathf.RoundToInt(bd.BabyFocus * 100f) + "%.\nCusta <color=#"
                    + (self.Focus >= focusNeed ? "7fc8ff" : "ff8070") + ">" + focusNeed + " de Foco</color> (você tem "
                    + Num(self.Focus) + ").</size>", Ui.Body);
                // Enabled only when current Foco covers the cost.
                if (Ui.Button(new Rect(b.x, b.y + 282, 260f, 52f), "Cuidar com Foco", false,
                    self.Focus >= focusNeed))
                { Net.I.Send("water", null, i, 0); Sfx.Play("pick"); }
            }
            // true tells the caller this plot was drawn as a breeding pen.
            return true;
        }
    }
}
