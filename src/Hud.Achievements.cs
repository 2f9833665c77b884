/*
 * Draws three screens of the HUD: achievements, the salvage grid that turns marked gear into
 * silver, and the smith tabs (enchant, convert, meld artifact). Each draw method reads shared
 * state (the station, the player's SelfState, the tab flags and the selection fields) and is
 * redrawn every GUI pass. User actions go out only as Net.I.Send requests, with a sound.
 * SalvageTabs decides which mode is active and hands back the leftover area. DrawSaqueTab routes
 * to the smith tab that is open, and both the salvage button and the convert/meld arm use a
 * four-second two-tap confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    // ============================== HUD / TELAS ==============================
    public sealed partial class Hud : MonoBehaviour
    {
        // Conquistas / Pontos de Conquista / Títulos
        void DrawAchTab(Rect c, SelfState self)
        {
            // AchData.Ver stays 0 until the achievement data has arrived, so the tab shows only a
            // loading line until then.
            var a = AchData;
            if (a.Ver == 0)
            {
                Ui.Label(new Rect(c.x, c.y, 600, 30), "Carregando as conquistas...", Ui.Body);
                return;
            }
            float side = 270f;
            // Builds one clickable row per category in Routine.CatId order, spaced 58 px apart,
            // with a done/max count. Clicking a row selects that category and resets its scroll to
            // the top.
            for (int i = 0; i < Routine.CatId.Length; i++)
            {
                string cat = Routine.CatId[i];
                int done = 0, maxD = 0;
                // Counts goal tiers rather than whole achievements. An entry with 3 goals and Tier
                // 5 adds min(5, 3) = 3 to done and 3 to maxD, so overshooting tiers never push
                // done past maxD. Ids with no definition are skipped.
                foreach (var it in a.Items)
                {
                    var d = GameData.Ach(it.Id);
                    if (d == null || d.Cat != cat) continue;
                    maxD += d.Goals.Length;
                    done += Mathf.Min(it.Tier, d.Goals.Length);
                }
                var row = new Rect(c.x, c.y + i * 58, side, ChatRowH);
                if (Ui.Button(row, "", achCat == cat, true))
                {
                    achCat = cat;
                    achScroll = 0;
                }
                // DrawFit reports whether the icon was drawn. Without an icon the label starts at
                // 16 px instead of 50 and gains the freed width.
                bool hasIc = Art2D.DrawFit(new Rect(row.x + 8, row.y + 8, 36, 36), "ic_ach_" + cat);
                // The dark text tint is used only when this row is selected and the gold button
                // art resolves. Otherwise the text stays white.
                var tint = (achCat == cat && Art2D.Tex("btn_gold_normal")) ? new Color(0.16f, 0.10f, 0.03f) : Color.white;
                Ui.Shadow(new Rect(row.x + (hasIc ? 50 : 16), row.y, side - (hasIc ? 118 : 84), row.height),
                    "<size=17><b>" + Routine.CatName[i] + "</b></size>", ClipLine(false), tint);
                Ui.Shadow(new Rect(row.xMax - 72, row.y, EqCell, row.height),
                    "<size=14>" + done + " / " + maxD + "</size>", Ui.Right, tint);
            }
            float x = c.x + side + 16f, w = 620f;
            var lst = new Rect(x, c.y, w, c.height);
            // Collects the items of the selected category in their original order. This list sets
            // both the scroll height (86 px per row) and the rows that get drawn.
            var inCat = new List<AchItem>();
            foreach (var it in a.Items)
            {
                var d = GameData.Ach(it.Id);
                if (d != null && d.Cat == achCat) inCat.Add(it);
            }
            Tint(lst, new Color(0.02f, 0.035f, 0.06f, 0.55f));
            TintFrame(lst, new Color(0.95f, 0.78f, 0.36f, 0.30f));
            achScroll = DragScroll("ach", lst, lst.height - 8, achScroll, inCat.Count * 86);
            GUI.BeginGroup(new Rect(lst.x + 4, lst.y + 4, lst.width - 8, lst.height - 8));
            // ay starts at minus the scroll offset. Rows entirely above 0 or below the list height
            // are skipped by the check below, but ay still advances for them.
            float ay = -achScroll;
            for (int k = 0; k < inCat.Count; k++)
            {
                if (ay + 86 >= 0 && ay <= lst.height)
                {
                    var it = inCat[k];
                    var d = GameData.Ach(it.Id);
                    int top = d.Goals.Length;
                    // The tier is clamped to 0..goal count. An achievement is done once the
                    // clamped tier reaches the last goal.
                    int tier = Mathf.Clamp(it.Tier, 0, top);
                    bool done = tier >= top;
                    var r = new Rect(0, ay, w - 8, 82);
                    if (k % 2 == 0) Tint(r, new Color(1f, 1f, 1f, 0.04f));
                    for (int g = 0; g < top; g++)
                        Medal(new Rect(10 + g * 34 + (top == 1 ? 34 : 0), r.y + 6, 32, 32), d.Grade(g), g < tier);
                    // The target is the next goal, or the last goal once done. With 3 goals and
                    // tier 3, min(3, 2) = 2 picks the last one.
                    int target = d.GoalFor(Mathf.Min(tier, top - 1), self.Faction);
                    Ui.Label(new Rect(124, r.y + 2, w - 8 - 136, 28),
                        "<b>" + d.Name + "</b>" + (done ? "  <color=#9be29b>✔</color>" : top > 1 ? "  <size=14><color=#" + Routine.GradeHex[d.Grade(tier)] + ">" + Routine.GradeName[d.Grade(tier)] + "</color></size>" : ""),
                        bodyMidRt);
                    Ui.Label(new Rect(124, r.y + 28, w - 8 - 136, 22),
                        "<size=15><color=#c9d1dc>" + d.TextFor(target) + "</color></size>", bodyMidRt);
                    var pr = new Rect(124, r.y + 54, 210, 22);
                    // Progress is Val/target clamped to 0..1, and 0 when the target is 0. The text
                    // caps Val at the target, so 150 of 100 shows 100 / 100.
                    BarOutlined(pr, target > 0 ? Mathf.Clamp01((float)it.Val / target) : 0,
                        "charge_fill", "<size=13>" + Routine.Num(Mathf.Min(it.Val, target)) + " / " + Routine.Num(target) + "</size>",
                        done ? new Color(0.6f, 0.95f, 0.6f, 0.9f) : new Color(1f, 0.85f, 0.55f, 0.9f));
                    // Only achievements with a non-empty Title get the title line. It reads as
                    // earned when the id is in a.Titles.
                    if (d.Title != "")
                    {
                        bool earned = a.Titles.Contains(d.Id);
                        float max = w - 8 - 352;
                        // preferência ao título completo; só encolhe a letra se não couber
                        string tTxt = earned
                            ? "<color=#f2c75c>" + L.T("Título:") + " <i>" + d.Title + "</i></color>"
                            : "<color=#8a93a0>" + L.T("Título do ouro:") + " <i>" + d.Title + "</i></color>";
                        // Tries sizes 14, 13 and 12 until the text fits the width. If an unearned
                        // title is still too wide at 12, the shorter wording is used, and ClipLine
                        // gets whether the final text fits on one line.
                        int tSz = 14;
                        while (tSz > 12 && ClipLine(true).CalcSize(new GUIContent("<size=" + tSz + ">" + tTxt + "</size>")).x > max) tSz--;
                        if (!earned && ClipLine(true).CalcSize(new GUIContent("<size=" + tSz + ">" + tTxt + "</size>")).x > max)
                            tTxt = "<color=#8a93a0>" + L.T("Título:") + " <i>" + d.Title + "</i></color>"; // omitindo o "do ouro"
                        bool onSingle = ClipLine(true).CalcSize(new GUIContent("<size=" + tSz + ">" + tTxt + "</size>")).x <= max;
                        Ui.Label(new Rect(342, r.y + 53, max, 24), "<size=" + tSz + ">" + tTxt + "</size>", ClipLine(onSingle));
                    }
                    // quem chegou primeiro no mundo: mostra o nome gravado
                    string first = FirstOf(d.Id);
                    var fr = new Rect(8, r.y + 44, 112, 32);
                    if (first != null)
                    {
                        // Only the second '|'-separated field is shown, after chat cleaning, and
                        // only when there are at least three fields.
                        var pp = first.Split('|');
                        if (pp.Length >= 3)
                        {
                            Ui.Label(new Rect(fr.x, fr.y, fr.width, 16), "<size=12><color=#f2c75c>1º do servidor</color></size>", ClipLine(false));
                            GUI.Label(new Rect(fr.x, fr.y + 15, fr.width, 16), "<size=12><color=#f2c75c>" + Social.CleanChat(pp[1]) + "</color></size>", ClipLine(false));
                        }
                    }
                    else if (d.First)
                    {
                        Ui.Label(new Rect(fr.x, fr.y, fr.width, 16), "<size=12><color=#8a93a0>1º do servidor:</color></size>", ClipLine(false));
                        Ui.Label(new Rect(fr.x, fr.y + 15, fr.width, 16), "<size=12><color=#8a93a0>em aberto</color></size>", ClipLine(false));
                    }
                    // The tooltip only appears over the first-finisher box, and only when that box
                    // has content.
                    if (fr.Contains(Ui.Mouse) && (first != null || d.First)) Ui.Tooltip = "<b>1º do servidor</b>\nO primeiro jogador do servidor a fechar esta conquista fica com o nome gravado aqui, e todos são avisados.";
                }
                ay += 86;
            }
            // Drawn inside the group, so an empty category shows this line in place of rows.
            if (inCat.Count == 0) Ui.Label(new Rect(12, DragSlop, w - 8 - ChatX, 30), "Nenhuma conquista nesta categoria por enquanto.", Ui.Small);
            GUI.EndGroup();

            // Pontos de conquista + marcos + título
            x = lst.xMax + 16f;
            w = c.xMax - x;
            float y = c.y;
            // Picks the first milestone in AchMarks list order that still needs more points. With
            // marks 100, 250, 500 and 180 points, next is 250.
            AchMark next = null;
            foreach (var m in GameData.AchMarks)
                if (next == null && a.Pts < m.Points) next = m;
            Ui.Label(new Rect(x, y, w, 32), "Pontos de conquista: <color=#f2c75c><b>" + Routine.Num(a.Pts) + "</b></color>", Ui.H2);
            y += 38;
            // The bar fills by points over the next milestone, e.g. 180/250 = 0.72. It is full
            // once no milestone is left.
            BarOutlined(new Rect(x, y, w, ChatX), next != null ? (float)a.Pts / next.Points : 1f,
                "charge_fill", "<size=14>" + (next != null ? "próximo marco: " + Routine.Num(next.Points) : "todos os marcos alcançados") + "</size>",
                new Color(1f, 0.85f, 0.55f, 0.9f));
            y += 34;
            foreach (var m in GameData.AchMarks)
            {
                // got comes from the server's claimed marks list. can only checks the point total,
                // so an unclaimed reached mark shows an active Retirar button.
                bool got = a.Marks.Contains(m.Points);
                bool can = a.Pts >= m.Points;
                var r = new Rect(x, y, w, ChatRowH);
                Art2D.Panel(r, "hud_panel_soft", 12, got ? (Color?)new Color(1, 1, 1, 0.45f) : null);
                // Joins the reward parts. Silver 500 with a title and no note reads "Num(500) de
                // prata e título". A note is appended after "; " only when something comes before
                // it.
                string reward = (m.Silver > 0 ? Routine.Num(m.Silver) + " de prata" : "")
                    + (m.Silver > 0 && m.Title != "" ? " e " : "")
                    + (m.Title != "" ? "título" : "")
                    + (m.Note != "" ? (m.Silver > 0 || m.Title != "" ? "; " : "") + m.Note : "");
                Ui.Label(new Rect(r.x + 10, r.y, w - 122, r.height), "<size=15><b>" + Routine.Num(m.Points) + "</b> — " + m.Name + "\n<size=12><color=#9aa6b5>" + reward + "</color></size></size>", bodyMidRt);
                var br = new Rect(r.xMax - 108, r.y + 7, 100, 38);
                if (got) Ui.Label(br, "<color=#9be29b>✔</color>", Ui.Center);
                else if (Ui.Button(br, "<size=15>Retirar</size>", can, can))
                {
                    // The claim request carries only the milestone's point value as its number.
                    // The ✔ appears only after the server adds that value to a.Marks.
                    Net.I.Send("ach_claim", null, m.Points);
                    Sfx.Play("chest", 0.7f);
                }
                y += 56;
            }
            // Títulos
            y += 6;
            bool hasT = Art2D.DrawFit(new Rect(x, y + 2, 28, 28), "ic_title");
            // An empty TitleName result is taken as no active title.
            string cur = GameData.TitleName(a.Title);
            Ui.Label(new Rect(x + (hasT ? 34 : 0), y, w - (hasT ? 34 : 0), 32), "<b>Título</b>  <size=15>" + (cur != "" ? "<color=#f2c75c><i>" + cur + "</i></color>" : "<color=#8a93a0>nenhum ativo</color>") + "</size>", bodyMidRt);
            y += 36;
            Ui.Label(new Rect(x, y, w, 34), "<color=#9aa6b5>Aparece sob o seu nome para todos. O ouro de cada conquista libera um.</color>", Para(13));
            y += 38;
            var tl = new Rect(x, y, w, c.yMax - y);
            // One extra row comes first: index 0 is "Sem título" with id "", which clears the
            // title. Rows 1..n map to a.Titles[k - 1].
            int n = a.Titles.Count + 1;
            Tint(tl, new Color(0.02f, 0.035f, 0.06f, 0.55f));
            TintFrame(tl, new Color(0.95f, 0.78f, 0.36f, 0.30f));
            titleScroll = DragScroll("titles", tl, tl.height - 8, titleScroll, n * 42);
            GUI.BeginGroup(new Rect(tl.x + 4, tl.y + 4, tl.width - 8, tl.height - 8));
            float ty = -titleScroll;
            for (int k = 0; k < n; k++)
            {
                if (ty + 42 >= 0 && ty <= tl.height)
                {
                    string id = k == 0 ? "" : a.Titles[k - 1];
                    string lab = k == 0 ? "Sem título" : GameData.TitleName(id);
                    // Falls back to the raw id when the title has no display name.
                    if (lab == "") lab = id;
                    // The row whose id equals the active title is shown as selected. Clicking
                    // sends title_set with the id as its string argument and stores the request
                    // time in achAsk.
                    if (Ui.Button(new Rect(2, ty + 2, tl.width - 12, 38), "<size=16>" + lab + "</size>", a.Title == id, true))
                    {
                        Net.I.Send("title_set", null, 0, 0, id);
                        achAsk = Time.unscaledTime;
                        Sfx.Play("pick", 1f);
                    }
                }
                ty += 42;
            }
            GUI.EndGroup();
        }
        /// <summary>
        /// Comma-joined Id:Q:E of the salvageable items at the moment the marks were made.
        /// DrawSalvage compares it each frame to drop stale marks.
        /// </summary>
        string salvageSig = ""; // ids das peças na grade quando as marcas foram feitas

        /// <summary>
        /// Membership test against Rules.SalvageStations.
        /// </summary>
        static bool IsSalvageStation(string st)
        {
            return Array.IndexOf(Rules.SalvageStations, st) >= 0;
        }

        /// <summary>
        /// Draws the Fabricar/Desmanchar/smith tab bar and returns the area below it, 60 px
        /// shorter. Off a salvage station it clears both tab flags and returns the area unchanged.
        /// </summary>
        Rect SalvageTabs(Rect b)
        {
            if (!IsSalvageStation(Station))
            {
                salvageTab = false;
                saqueTab = "";
                return b;
            }
            // Fabricar shows as active only when neither salvage mode nor a smith tab is open.
            bool fab = !salvageTab && saqueTab == "", des = salvageTab;
            if (Ui.Button(new Rect(b.x, b.y, 220, 48), "Fabricar", fab, true)) { salvageTab = false; saqueTab = ""; salvageSel.Clear(); }
            if (Ui.Button(new Rect(b.x + 230, b.y, 220, 48), "Desmanchar", des, true)) { salvageTab = true; saqueTab = ""; salvageSel.Clear(); }
            SaqueTabButtons(new Rect(b.x + 460, b.y, b.width - 460, 48));
            return new Rect(b.x, b.y + 60, b.width, b.height - 60);
        }

        /// <summary>
        /// Shows only salvageable inventory items in a grid. Marks are grid positions, and reals
        /// maps each position back to its real inventory index for the request.
        /// </summary>
        void DrawSalvage(Rect b)
        {
            var self = Net.I.Self;
            // os índices reais do inventário (equipamentos que se desmancham), na ordem da grade
            var reals = new List<int>();
            var items = new List<ItemStack>();
            for (int i = 0; i < self.Inv.Count; i++)
            {
                if (!Rules.Salvageable(GameData.Item(self.Inv[i].Id))) continue;
                reals.Add(i);
                items.Add(self.Inv[i]);
            }
            // Drops marks past the end of the grid when the salvageable list shrinks, so items[k]
            // below cannot go out of range.
            // se a grade mudou (peça removida ou reordenada), as marcas deixam de valer
            string sig = string.Join(",", items.Select(s => s.Id + ":" + s.Q + ":" + s.E));
            // Any change to the list (an item removed, reordered, or with different quality or
            // enchant) clears all marks and disarms the confirmation. This way marks never point
            // at a different item.
            if (sig != salvageSig) { salvageSig = sig; salvageSel.Clear(); salvageConfirmUntil = 0; }
            salvageSel.RemoveWhere(k => k < 0 || k >= items.Count);
            var grid = new Rect(b.x, b.y + TreeGap, 650, b.height - 140);
            Ui.Label(new Rect(b.x, b.y, b.width, 34), "<b>Desmanchar equipamento</b>  <size=15>— toque nas peças para marcar; vira prata (o mesmo que o Mercado paga). Materiais se vendem no Mercado.</size>", Ui.Body);
            if (items.Count == 0)
            {
                Ui.Label(new Rect(b.x, b.y + 60, b.width, 60), "Nenhuma arma, armadura, capa ou mochila no inventário.", Ui.Body);
                return;
            }
            // The grid has 8 columns of 76 px cells. Only a tap index inside the item list counts.
            int tap = SlotGrid("salvage", grid, items, 0, 8, -1, DragKind.None, 0, 76f);
            if (tap >= 0 && tap < items.Count)
            {
                // On the set, Add returns false for a position that is already marked, so a second
                // tap unmarks it.
                if (!salvageSel.Add(tap)) salvageSel.Remove(tap);
                salvageConfirmUntil = 0; // mudar a seleção cancela a confirmação pendente
            }
            // marcadores de seleção sobrepostos
            float s0 = gridScroll.TryGetValue("salvage", out var sc) ? sc : 0;
            float cell = 82f; // 76 px + 6 px de espaço entre slots (SlotGrid)
            // ao rolar, os marcadores não devem vazar por cima da área acima do grid
            GUI.BeginClip(grid);
            foreach (int k in salvageSel)
            {
                // Position 11 lands in column 3, row 1, at x = 246 and y = 82 minus the scroll.
                // Cells fully outside the clip are skipped.
                var cr = new Rect(k % 8 * cell, k / 8 * cell - s0, 76, 76);
                if (cr.yMax < 0 || cr.y > grid.height) continue;
                Ui.Frame(cr, new Color(1f, 0.78f, 0.3f), 3);
                Ui.Fill(new Rect(cr.x, cr.y, cr.width, cr.height), new Color(1f, 0.7f, 0.2f, 0.18f));
                Ui.Label(new Rect(cr.x + 4, cr.y + 2, 30, 26), "<b>✓</b>", Ui.Body);
            }
            GUI.EndClip();
            int total = 0;
            foreach (int k in salvageSel)
            {
                var st = items[k];
                // Each marked stack is worth sell price × max(1, N) × the quality factor for Q
                // clamped to 0..3, truncated to int per stack before summing.
                total += (int)(GameData.SellPrice(GameData.Item(st.Id)) * Mathf.Max(1, st.N) * Rules.QualityValue[Mathf.Clamp(st.Q, 0, 3)]);
            }
            // The action buttons sit on one row at the bottom of the area.
            float by = b.yMax - SlotSize;
            if (Ui.Button(new Rect(b.x, by, 200, 56), "Marcar tudo", false, true))
            {
                salvageSel.Clear();
                for (int i = 0; i < items.Count; i++) salvageSel.Add(i);
                salvageConfirmUntil = 0;
            }
            if (Ui.Button(new Rect(b.x + 210, by, 200, 56), "Limpar", false, salvageSel.Count > 0))
            {
                salvageSel.Clear();
                salvageConfirmUntil = 0;
            }
            // The confirmation is armed while the current time is before salvageConfirmUntil. Once
            // it expires the button falls back to its first-tap label.
            bool confirm = Time.unscaledTime < salvageConfirmUntil;
            string lbl = salvageSel.Count == 0 ? "Desmanchar"
                : confirm ? "Confirmar: desmanchar " + salvageSel.Count + " por " + total + " prata"
                : "Desmanchar " + salvageSel.Count + " (" + total + " prata)";
            if (Ui.Button(new Rect(b.x + 420, by, Mathf.Min(520f, b.width - 420), 56), lbl, confirm, salvageSel.Count > 0))
            {
                // The first tap only arms a four-second window and returns. A second tap inside it
                // sends the request. Changing marks, Marcar tudo or Limpar reset the window to 0.
                if (!confirm)
                {
                    salvageConfirmUntil = Time.unscaledTime + 4f; // segundo toque confirma; expira sozinho
                    return;
                }
                var idx = new List<string>();
                // Grid positions are turned into real inventory indices before sending, because
                // the grid hides non-salvageable items.
                foreach (int k in salvageSel) idx.Add(reals[k].ToString()); // índice real do inventário
                Net.I.Send("salvage", null, 0, 0, string.Join(",", idx));
                salvageSel.Clear();
                salvageConfirmUntil = 0;
                Sfx.Play("clash", 0.7f);
            }
        }

        // ============================== ABAS ENCANTAR / CONVERTER / FUNDIR ARTEFATO ==============================
        static bool SmithStation(string st) { return st == "forja" || st == "armaria"; }

        // Testes: muda de aba pelo código, como se tivessem apertado o botão.
        public void SaqueTabForTest(string tab, string sel = null)
        {
            // A null tab becomes "". Salvage mode is turned off so the smith tab is the one drawn.
            saqueTab = tab ?? "";
            salvageTab = false;
            if (sel != null) enchSel = sel;
        }
        /// <summary>
        /// Read-only view of the current smith tab id.
        /// </summary>
        public string SaqueTab => saqueTab;

        /// <summary>
        /// Outside forja/armaria this clears the smith tab and draws nothing.
        /// </summary>
        void SaqueTabButtons(Rect r)
        {
            if (!SmithStation(Station)) { saqueTab = ""; return; }
            // na Armaria as receitas de Converter/Fundir não estão aqui
            if (Station != "forja" && saqueTab != "enchant") saqueTab = saqueTab == "" ? "" : "enchant";
            float x = r.x;
            // The local Tab draws one button at the running x and moves x by its width plus 10 px.
            // Choosing a tab leaves salvage mode, clears the salvage marks and disarms saqueArmed.
            void Tab(string id, string label, float w)
            {
                var rr = new Rect(x, r.y, w, 48);
                if (Ui.Button(rr, label, saqueTab == id, true)) { saqueTab = id; salvageTab = false; salvageSel.Clear(); saqueArmed = ""; }
                x += w + 10;
            }
            Tab("enchant", "Encantar", 200);
            if (Station == "forja")
            {
                Tab("conv", "Converter", 200);
                Tab("meld", "Fundir artefato", 240);
            }
        }

        void DrawSaqueTab(Rect b)
        {
            // expira a arma de Converter/Fundir (confirmação em dois toques, como o Desmanchar)
            if (Time.unscaledTime - saqueArmedAt > 4f) saqueArmed = "";
            switch (saqueTab)
            {
                case "enchant": DrawEnchantTab(b); break;
                case "conv": DrawConvTab(b); break;
                case "meld": DrawMeldTab(b); break;
                // An unknown tab id is reset to "", so nothing is drawn this pass.
                default: saqueTab = ""; break;
            }
        }

        // Itens que a estação atual encanta: equipados no corpo (Forja: a arma; Armaria: capa/
        // armadura/mochila) + tudo na mochila cuja estação de encantamento seja esta.
        List<EnchItem> EnchItems(SelfState self)
        {
            // Equipped entries come first, keyed "eq:<slot>", then inventory entries keyed
            // "inv:<index>". enchSel holds one of these keys.
            var list = new List<EnchItem>();
            var slots = Station == "forja" ? SmithSlotsForja : SmithSlotsArmaria;
            foreach (var slot in slots)
            {
                var st = self.Equipped(slot);
                var d = st != null && !st.Empty ? GameData.Item(st.Id) : null;
                // Only items whose enchant station is the current station are listed, whether
                // equipped or in the bag.
                if (d != null && Rules.Enchantable(d) && Rules.EnchantStation(d) == Station)
                    list.Add(new EnchItem { Key = "eq:" + slot, Slot = slot, St = st, D = d });
            }
            for (int i = 0; i < self.Inv.Count; i++)
            {
                var st = self.Inv[i];
                var d = GameData.Item(st.Id);
                if (d != null && Rules.Enchantable(d) && Rules.EnchantStation(d) == Station)
                    list.Add(new EnchItem { Key = "inv:" + i, Ix = i, St = st, D = d });
            }
            return list;
        }

        // custo + material em cor (igual aos botões Converter/Fundir): verde só com material e prata
        static string EnchantCostText(SelfState self, ItemDef d, int lv, out bool can)
        {
            // Material count and silver both depend on the item and target level. can is true only
            // when both are covered, and each part is green or red on its own.
            int cost = Rules.EnchantCost(d, lv);
            int silver = Rules.EnchantSilverCost(d.Tier, lv);
            string mat = Rules.EnchantMatId(d, lv);
            int have = Count(self, mat);
            can = have >= cost && self.Silver >= silver;
            return "<color=#" + (have >= cost ? "9be29b" : "ff8070") + ">" + cost + "× " + (GameData.Item(mat)?.Name ?? mat) + " (você tem " + have + ")</color>   •   <color=#" + (self.Silver >= silver ? "9be29b" : "ff8070") + ">" + Num(silver) + " prata</color>";
        }

        static void SendEnchant(EnchItem it)
        {
            // Equipped items are named by slot. Bag items send their index plus the item id, per
            // the existing comment.
            if (it.Slot != null) Net.I.Send("enchant", it.Slot);
            else Net.I.Send("enchant", "inv", it.Ix, 0, it.St.Id); // índice da mochila + id (defesa contra troca no meio)
            Sfx.Play("pick", 0.6f);
        }

        // Encantamento rápido do item equipado (Forja: a arma; senão: a capa). Sem chance de falha.
        void DrawEnchantQuick(Rect er)
        {
            // Always looks at one slot: the weapon at the forja and the cape elsewhere. It stops
            // early when that slot is empty or not enchantable.
            var self = Net.I.Self;
            string slot = Station == "forja" ? "weapon" : "cape";
            var st = self.Equipped(slot);
            var d = st != null && !st.Empty ? GameData.Item(st.Id) : null;
            Art2D.Panel(er, "hud_panel_soft", 16);
            Ui.Label(new Rect(er.x + 16, er.y + 8, er.width - 290, 26), "<b>Encantamento</b>  <size=14>(" + (slot == "weapon" ? "arma equipada" : "capa equipada") + " — outros itens na aba Encantar)</size>", Ui.Body);
            if (d == null || !Rules.Enchantable(d))
            {
                Ui.Label(new Rect(er.x + 16, er.y + 40, er.width - 32, 60), slot == "weapon" ? "Equipe uma arma para encantá-la aqui." : "Equipe uma capa para encantá-la aqui.", Ui.Small);
                return;
            }
            // Level 3 is the cap, so nothing is offered beyond .3.
            if (st.E >= 3)
            {
                Ui.Label(new Rect(er.x + 16, er.y + 40, er.width - 32, 60), d.Name + " ." + st.E + " — encantamento máximo.", Ui.Body);
                return;
            }
            int next = st.E + 1;
            bool can;
            string costText = EnchantCostText(self, d, next, out can);
            Ui.Label(new Rect(er.x + 16, er.y + 34, er.width - 290, 90), "<size=15>" + d.Name + "  ." + st.E + "  →  <color=#" + Hex(ItemAura.QualityColor(next)) + "><b>." + next + "</b></color>   <color=#cfd3da>(" + Rules.EnchantText(d, next) + ")</color>\n" + costText + "\nSem chance de falha.</size>", Ui.Body);
            // The button stays disabled until EnchantCostText reports enough material and silver.
            if (Ui.Button(new Rect(er.xMax - 256, er.y + 40, 240, 52), "Encantar", true, can)) SendEnchant(new EnchItem { Slot = slot, St = st, D = d });
        }

        /// <summary>
        /// A selectable list on the left and the details and cost of the selected entry on the
        /// right.
        /// </summary>
        void DrawEnchantTab(Rect b)
        {
            var self = Net.I.Self;
            var items = EnchItems(self);
            var sub = Station == "forja" ? "Na Forja se encantam as armas." : "Na Armaria se encantam capas, armaduras e mochilas.";
            Ui.Label(new Rect(b.x, b.y, b.width, 30), "<b>Encantar</b>  <size=15><color=#bbbbbb>" + sub + " .1 pede Runas, .2 Almas e .3 Relíquias do tier do item — sem chance de falha.</color></size>", Ui.Body);
            var list = new Rect(b.x, b.y + TreeGap, 520, b.height - TreeGap);
            if (items.Count == 0)
            {
                Ui.Label(new Rect(b.x, b.y + 60, 520, 90), Station == "forja" ? "Nenhuma arma equipada nem na mochila." : "Nenhuma capa, armadura ou mochila equipada nem na mochila.", Ui.Body);
                return;
            }
            // If the stored key no longer exists, for example after a bag change, the first item
            // is selected.
            if (!items.Any(x => x.Key == enchSel)) enchSel = items[0].Key;
            // The content height is at least the viewport, with 66 px per row.
            enchScroll = GUI.BeginScrollView(list, enchScroll, new Rect(0, 0, 496, Mathf.Max(list.height, items.Count * 66)));
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var r = new Rect(0, i * 66, 496, EqCell);
                bool sel = it.Key == enchSel;
                Ui.Fill(r, sel ? new Color(0.95f, 0.78f, 0.36f, 0.22f) : new Color(1f, 1f, 1f, r.Contains(Ui.Mouse) ? 0.10f : (i % 2 == 0 ? 0.04f : 0f)));
                Ui.ItemSlot(new Rect(r.x + 4, r.y + 3, 56, 56), it.St);
                string where = it.Slot != null ? "<color=#9fc8ff>equipado</color>" : "<color=#9aa6b5>mochila</color>";
                string lvTxt = it.St.E >= 3 ? "<color=#ffd666>máximo</color>" : ("." + it.St.E + " → <color=#" + Hex(ItemAura.QualityColor(it.St.E + 1)) + ">." + (it.St.E + 1) + "</color>");
                Ui.Label(new Rect(r.x + 66 + 4, r.y + 4, r.width - 66 - 8, 30), "<size=16><color=#" + Hex(Ui.TierColor[Mathf.Clamp(it.D.Tier, 0, 6)]) + ">" + it.D.Name + "</color></size>", MkMid);
                Ui.Label(new Rect(r.x + 66 + 4, r.y + 32, r.width - 66 - 8, 26), "<size=14>" + where + "   " + lvTxt + "</size>", MkMid);
                // An invisible full-row button selects the entry and disarms any pending
                // convert/meld tap.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { enchSel = it.Key; saqueArmed = ""; Sfx.Play("pick", 0.4f); }
            }
            GUI.EndScrollView();

            // First always finds a match here, because enchSel was reset to an existing key above.
            var sel2 = items.First(x => x.Key == enchSel);
            var pr = new Rect(b.x + 520 + ChatX, b.y + TreeGap, b.width - 520 - ChatX, b.height - TreeGap);
            Ui.Fill(new Rect(pr.x - 12, pr.y, 1, pr.height), new Color(1f, 1f, 1f, 0.10f));
            Ui.ItemSlot(new Rect(pr.x, pr.y, 96, 96), sel2.St);
            Ui.Label(new Rect(pr.x + 110, pr.y, pr.width - 110, 34), "<b>" + sel2.D.Name + "</b>" + (sel2.St.E > 0 ? "  <color=#" + Hex(ItemAura.QualityColor(sel2.St.E)) + "><b>." + sel2.St.E + "</b></color>" : ""), Ui.H2);
            Ui.Label(new Rect(pr.x + 110, pr.y + 36, pr.width - 110, 60), "<size=15>" + (sel2.St.E > 0 ? "Agora: " + Rules.EnchantText(sel2.D, sel2.St.E) : "Sem encantamento.") + "</size>", Ui.Body);
            float yy = pr.y + 110;
            // Items already at .3 show only the max notice and no cost or button.
            if (sel2.St.E >= 3) { Ui.Label(new Rect(pr.x, yy, pr.width, 40), "Encantamento máximo (." + 3 + ").", Ui.Body); return; }
            int lv = sel2.St.E + 1;
            string matId = Rules.EnchantMatId(sel2.D, lv);
            Ui.Label(new Rect(pr.x, yy, pr.width, 30), "<b>Próximo nível: <color=#" + Hex(ItemAura.QualityColor(lv)) + ">." + lv + "</color></b>  <size=15>— " + Rules.EnchantText(sel2.D, lv) + "</size>", Ui.Body);
            yy += 38;
            Ui.ItemSlot(new Rect(pr.x, yy, 56, 56), new ItemStack(matId, Rules.EnchantCost(sel2.D, lv)));
            bool can;
            Ui.Label(new Rect(pr.x + 68, yy, pr.width - 68, 56), "<size=15>" + EnchantCostText(self, sel2.D, lv, out can) + "</size>", Ui.Body);
            yy += 66;
            // Shows how the cost is built: the recipe's material count times the per-level factor
            // from Rules.EnchantPerMat.
            Ui.Label(new Rect(pr.x, yy, pr.width, 48), "<size=14><color=#9aa6b5>A quantidade segue o tamanho da receita do item (" + Rules.EnchantMats(sel2.D) + " materiais × " + Rules.EnchantPerMat[lv].ToString("0.##") + "). Sem chance de falha: o custo é sempre esse.</color></size>", Ui.Small);
            yy += 56;
            if (Ui.Button(new Rect(pr.x, yy, 280, 56), "Encantar para ." + lv, true, can)) SendEnchant(sel2);
            // The tooltip explains the disabled button only while the pointer is over it.
            if (!can && new Rect(pr.x, yy, 280, 56).Contains(Ui.Mouse))
                Ui.Tooltip = "Falta material ou prata. Runas, Almas e Relíquias caem de elites, chefes, masmorras e baús; também se convertem na Forja (aba Converter).";
        }
    }
}
