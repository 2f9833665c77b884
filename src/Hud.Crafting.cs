/*
 * Draws several in-game panels with Unity's immediate-mode OnGUI: the weapon mastery tree, a
 * crafting station's recipes, the vendor's buy and sell screen, the bank vault, the farmer and the
 * party tab. Each Draw method reads the local player's state from Net.I.Self on every call and
 * lays out fixed rects inside the bounds it is given. Clicks become Net.I.Send messages and do not
 * change the player's state directly. Fields such as masterySel, recipeSel, scroll, selected,
 * bankTab, bankBuyAsk and UseFocus keep the player's choices from one frame to the next. Count,
 * BankCount and CraftHave add up item quantities from the backpack, the bank tabs and the island
 * storage for both the recipe list and the ingredient lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    /// <summary>Interface desenhada em OnGUI.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws the weapon tree for the player's faction, with a detail panel on the right for the
        /// selected family; a nonzero masteryTab hands the whole area to DrawMasteryTab instead.
        /// </summary>
        private void DrawMastery(Rect b)
        {
            SelfState s = Net.I.Self;
            LineStyles();
            MasteryHeader(b, s);
            // The header is drawn before this check, so it stays visible on the other mastery
            // tabs.
            if (masteryTab != 0) { DrawMasteryTab(b, s); return; }
            // treeFac caches the faction the tree was last built for, so TreeBuild runs only when
            // the faction changes, not on every frame.
            if (treeFac != s.Faction) TreeBuild(s.Faction);
            WeaponFamily sel;
            // The selection is repaired when masterySel is not a weapon family of the player's
            // faction. It falls back first to the family of the equipped weapon, if that family
            // belongs to this faction, then to the first root, and finally to null with masterySel
            // set to "".
            if (!GameData.Weapons.TryGetValue(masterySel, out sel) || sel.Faction != s.Faction)
            {
                ItemDef cur = GameData.Item(s.Weapon.Id);
                sel = cur != null && cur.Kind == "weapon" && GameData.Weapons.TryGetValue(cur.Family, out WeaponFamily f) && f.Faction == s.Faction
                    ? f : (treeRoots.Count > 0 ? treeRoots[0] : null);
                masterySel = sel != null ? sel.Id : "";
            }

            Ui.Label(new Rect(b.x, b.y, b.width, 44f),
                "Seu personagem não tem nível: cada arma, armadura e ofício evolui com o uso. " +
                "Tiers: <b>T2 = maestria 10</b>, <b>T3 = 25</b>, <b>T4 = 45</b>; cada nível de arma dá " +
                "+0,6% de dano. Cada arma-base abre <b>ramos</b>: ao chegar à maestria exigida nela, " +
                "a arma do ramo é liberada. Clique numa arma para ver as habilidades.", Ui.Small);

            float treeY = b.y + 50f;
            // The tree height leaves 50 px for the intro text above it and 26 + 8 px for the
            // footer line below it.
            float treeH = b.height - 50f - 26f - 8f;
            float leftW = 700f;
            Ui.Label(new Rect(b.x, treeY, leftW, 26f),
                "<b>Árvore de armas</b>  <size=15><color=#" + ColorUtility.ToHtmlStringRGB(Ui.FactionColor(s.Faction)) +
                ">" + Fac.Short(s.Faction) + "</color></size>", Ui.H2);
            // Árvore: uma linha por folha, uma coluna por profundidade.
            int leaves = 0, depth = 1;
            // Leaves and depth are summed over all roots. Depth starts at 1, so the column-width
            // division below never divides by zero.
            foreach (WeaponFamily r in treeRoots) { leaves += TreeLeaves(r, 0); depth = Mathf.Max(depth, TreeDepth(r, 0)); }
            if (leaves > 0)
            {
                // Rows share the tree height minus the 32 px title, clamped between TreeGap and
                // 84. For example, 600 px and 10 leaves give (600 - 32) / 10 = 56.8 px per row.
                float rowH = Mathf.Clamp((treeH - 32f) / leaves, TreeGap, 84f);
                // Columns split 700 px after removing one TreeGap between each pair of columns.
                // With depth 3 this is (700 - 2 * TreeGap) / 3.
                float colW = (leftW - (depth - 1) * TreeGap) / depth;
                float y = treeY + 32f;
                foreach (WeaponFamily r in treeRoots)
                {
                    TreeNode(r, 0, b.x, y, colW, rowH, s);
                    // Each root's subtree takes one row per leaf, so the next root starts directly
                    // below the last leaf of the previous one.
                    y += TreeLeaves(r, 0) * rowH;
                }
            }
            else Ui.Label(new Rect(b.x, treeY + 36f, leftW, 30f), "Nenhuma arma disponível para a sua facção.", Ui.Body);

            // The detail panel fills the width left of the 700 px tree plus a 26 px gap, at the
            // same height as the tree.
            if (sel != null) DrawWeaponDetail(new Rect(b.x + leftW + 26f, treeY, b.width - leftW - 26f, treeH),
                sel, s);

            Ui.Label(new Rect(b.x, b.yMax - 26f + 4f, b.width, 22f),
                "<size=14><color=#aab4c4>Armaduras, coleta e ofícios: abas <b>Armaduras</b> e <b>Ofícios</b> no alto.</color></size>", lineSmall);
        }

        /// <summary>
        /// Draws a station's recipe list on the left and the selected recipe's detail on the right.
        /// The detail has a fixed height budget, and optional notes and description lines are
        /// dropped when space runs out.
        /// </summary>
        private void DrawCraft(Rect b)
        {
            // Abas de Desmanche e de Saque desviam para as suas próprias telas.
            b = SalvageTabs(b);
            // The salvage tab and any non-empty saqueTab replace the whole screen, so nothing
            // below runs for them.
            if (salvageTab) { DrawSalvage(b); return; }
            if (saqueTab != "") { DrawSaqueTab(b); return; }
            SelfState s = Net.I.Self;
            // Only recipes of the current Station are listed, and only those whose output item the
            // player's faction can use.
            List<RecipeDef> rs = GameData.RecipesFor(Station)
                .Where(r => GameData.CanUse(GameData.Item(r.Out), s.Faction)).ToList();
            LineStyles();
            IlhaRecipes(rs);

            // Lista à esquerda, detalhe da receita à direita (leitura confortável).
            Rect list = new Rect(b.x, b.y, 520f, b.height);
            // Each row is EqCell tall, so the scroll content height is simply the recipe count
            // times EqCell.
            Rect content = new Rect(0, 0, list.width - 30f, rs.Count * EqCell);
            scroll = GUI.BeginScrollView(list, scroll, content);
            for (int i = 0; i < rs.Count; i++)
            {
                RecipeDef r = rs[i];
                ItemDef o = GameData.Item(r.Out);
                // The green or red square needs every ingredient covered by CraftHave and enough
                // silver for the recipe fee.
                bool ok = r.In.All(x => CraftHave(s, x.Id) >= x.N) && s.Silver >= r.Silver;
                float y = i * EqCell;
                Rect row = new Rect(0, y, content.width - 4f, EqCell - 4f);
                // Only food with a description gets a second line. Every other row gives the name
                // label the full 54 px height.
                bool hasDesc = o.Kind == "food" && !string.IsNullOrEmpty(o.Desc);
                // An empty-text button acts as the row background, and clicking it stores the
                // recipe id as the selection.
                if (Ui.Button(row, "", recipeSel == r.Id)) recipeSel = r.Id;
                Ui.ItemSlot(new Rect(5f, y + 3f, ChatRowH, ChatRowH), new ItemStack(r.Out, Mathf.Max(1, r.Count)));
                float rx = SmallSlot;
                // The tier is clamped to 0..6 before indexing TierColor, so an out-of-range tier
                // cannot read past the color table.
                Ui.Label(new Rect(rx, y + (hasDesc ? 3 : 2), 400f - rx, hasDesc ? 26f : 54f),
                    "<color=#" + ColorUtility.ToHtmlStringRGB(Ui.TierColor[Mathf.Clamp(o.Tier, 0, 6)]) + ">" + o.Name + "</color>"
                    + (r.Count > 1 ? " x" + r.Count : ""), lineBody);
                if (hasDesc) Ui.LabelEllipsis(new Rect(rx, y + 30f, 400f - rx, 22f),
                    "<size=12><color=#9fd8a8>", o.Desc, "</color></size>", lineSmall);
                Ui.Label(new Rect(400f, y + 2f, 76f, 54f), ok ? "<color=#70e080>■</color>" : "<color=#804040>■</color>", Ui.Right);
            }
            GUI.EndScrollView();

            // Painel de detalhe com altura definida (nada de "expandir infinito").
            Rect detail = new Rect(b.x + list.width + 30f, b.y, b.width - list.width - 30f, b.height);
            // The forge and the armory reserve 140 px at the bottom (dY) for the quick-enchant
            // panel drawn at the end, and show a repair button at the top right.
            bool barH = Station == "forja" || Station == "armaria";
            float dY = barH ? detail.yMax - 140f : detail.yMax;
            if (barH && Ui.Button(new Rect(detail.xMax - 240f, detail.y, 240f, 46f), "Reparar equipamento", false))
                Net.I.Send("repair");
            if (Station == "estabulo" && Ui.Button(new Rect(detail.xMax - 300f, detail.y, 300f, 46f),
                "Comprar Mula (" + GameData.VendorPrices["mount_mule"] + " prata)", false)) Net.I.Send("buy", "mount_mule", 1);
            if (Station == "estabulo") MountRepairButton(new Rect(detail.xMax - 300f, detail.y + 52f, 300f, 46f));
            // The description width is narrowed by 256 px at stations that draw buttons in the
            // top-right corner of the detail panel.
            float w = detail.width - (barH || Station == "estabulo" ? 256 : 0);
            // A stale recipeSel from another station fails the Station check and shows the prompt
            // instead.
            if (GameData.Recipes.TryGetValue(recipeSel, out RecipeDef rc) && rc.Station == Station)
            {
                rc = IlhaRecipe(rc);
                ItemDef o = GameData.Item(rc.Out);
                string descText = Ui.Describe(new ItemStack(rc.Out));
                if (o.Kind == "food" && o.Buff != null && GameData.Buffs.TryGetValue(o.Buff, out BuffDef fb))
                    descText += "\n\n<b><color=#70e080>Efeito ao comer</color></b>\n<size=17>" + FoodBuffText(fb) + "</size>";
                descText += BlackWantedText(rc.Out);
                // Resultado de equipamento: exige maestria do seu tier.
                string fam = o.Kind == "weapon" ? o.Family : o.Kind == "armor" ? "a_" + o.Family : null;
                // The output tier is allowed when either the mastery of the family or the crafting
                // specialization level of this recipe reaches it through Rules.MaxTierFor.
                bool tierOk = fam == null || Rules.MaxTierFor(s.MasteryOf(fam)) >= o.Tier
                    || Rules.MaxTierFor(CraftSpecLv(s, rc)) >= o.Tier; // ou pela especialização de fabricação
                // branchOk is true when the output weapon's family is still locked in the tree,
                // and it only adds the red branch line below.
                bool branchOk = o.Kind == "weapon" && GameData.Weapons.TryGetValue(o.Family, out WeaponFamily bf) && TreeLocked(s, bf);
                bool pm = s.PremiumLeft > 0f;
                // The fixed height the detail needs: 42 for the header, 35 per ingredient, 28 for
                // each optional line, 24 for quality, and 8 + 54 + 26 for the buttons and footer.
                // For example, three ingredients with a fee, stackable and all requirements met:
                // 42 + 105 + 28 + 8 + 54 + 26 = 263.
                float need = 42 + rc.In.Count * 35 + (rc.Silver > 0 ? 28 : 0)
                    + (!tierOk ? 28 : 0) + (branchOk ? 28 : 0) + (o.Stack ? 0 : 24) + 8 + 54 + 26;
                // Notas opcionais somem quando falta espaço para a descrição.
                bool bankNote = pm, canNote = !o.Stack;
                // space is what remains for the description. The quality note is dropped first,
                // then the bank note, whenever keeping it would leave less than 90 px.
                float space = dY - detail.y - need;
                if (canNote && space - 26f - (pm ? 24 : 0) < 90f) canNote = false;
                if (bankNote && space - (canNote ? 26 : 0) - ChatX < 90f) bankNote = false;
                space -= (canNote ? 26 : 0) + (bankNote ? 24 : 0);
                // Descrição: passa para a fonte pequena se não couber e corta em linha inteira.
                GUIStyle descStyle = Ui.Body;
                string descShown = L.T(descText);
                // The visible description height is at least 56 px and at most 170 (with the
                // enchant area) or 260. Within that range it uses the space left over.
                float maxVis = Mathf.Max(56f, Mathf.Min(space, barH ? 170 : 260));
                float descH = descStyle.CalcHeight(new GUIContent(descShown), w);
                // Text too tall for Body is measured again with the small style. If it is still
                // too tall, it is cut by the clip below.
                if (descH > maxVis)
                {
                    descStyle = new GUIStyle(Ui.Small) { wordWrap = true, richText = true };
                    descH = descStyle.CalcHeight(new GUIContent(descShown), w);
                }
                float lineH = Mathf.Max(12f, descStyle.lineHeight);
                // A clipped description is cut to whole lines. For example, maxVis 170 with lineH
                // 20 shows floor(8.5) = 8 lines, which is 160 px.
                float visH = descH <= maxVis ? descH : Mathf.Floor(maxVis / lineH) * lineH;
                // The label is drawn at its full height inside a clip of visH, so only whole lines
                // beyond the limit are hidden.
                GUI.BeginClip(new Rect(detail.x, detail.y, w, visH + 2f));
                GUI.Label(new Rect(0, 0, w, descH + 4f), descShown, descStyle);
                GUI.EndClip();
                // At the forge and the armory the ingredients start at least 56 px down, below the
                // 46 px repair button that shares the top edge.
                float afterDesc = detail.y + Mathf.Max(barH ? 56f : 0f, visH) + DragSlop;
                Ui.Label(new Rect(detail.x, afterDesc, detail.width, 28f), "<b>Ingredientes</b>", Ui.H2);
                float ry = afterDesc + 32f;
                foreach (Ingredient ing in rc.In)
                {
                    // The backpack plus island storage, plus the bank only with Premium, is the
                    // same total CraftHave gives the list marker.
                    int bag = Count(s, ing.Id) + IlhaHouseHave(s, ing.Id);
                    int vault = pm ? BankCount(s, ing.Id) : 0;
                    int tot = bag + vault;
                    Ui.ItemSlot(new Rect(detail.x, ry, 32, 32), new ItemStack(ing.Id));
                    Ui.Label(new Rect(detail.x + 42, ry + 1f, detail.width - 42, 30f),
                        "<color=#" + (tot >= ing.N ? "70e080" : "ff7060") + ">" + tot + " / " + ing.N + "</color>   " + GameData.Item(ing.Id).Name
                        + (vault > 0 ? "  <size=14><color=#9fc8ff>(" + vault + " no banco)</color></size>" : ""), lineBody);
                    ry += 35f;
                }
                if (bankNote) { Ui.Label(new Rect(detail.x, ry, detail.width, 22f), "<size=13><color=#9fc8ff>Premium: os materiais do banco também valem — não precisa tirar do banco para fabricar.</color></size>", lineSmall); ry += ChatX; }
                if (rc.Silver > 0)
                {
                    Ui.Label(new Rect(detail.x, ry, detail.width, 26f), "<color=#" + (s.Silver >= rc.Silver ? "70e080" : "ff7060") + ">" + rc.Silver
                        + "</color> de prata (taxa)", lineBody);
                    ry += 28f;
                }
                if (!tierOk) { Ui.Label(new Rect(detail.x, ry, detail.width, 26f), "<color=#ff7060>Exige maestria " + Rules.TierMastery[o.Tier] + " em " + MasteryName(fam) + " (você: " + s.MasteryOf(fam) + ")</color>", lineBody); ry += 28f; }
                if (branchOk && GameData.Weapons.TryGetValue(o.Family, out WeaponFamily bf2))
                {
                    Ui.Label(new Rect(detail.x, ry, detail.width, 26f), "<color=#ff8a78>Ramo bloqueado: requer " + MasteryName(bf2.Req) + " maestria " + bf2.ReqLv + " (você: " + s.MasteryOf(bf2.Req) + ")</color>", lineBody);
                    ry += 28f;
                }
                if (!o.Stack)
                {
                    // Chance de qualidade sobe com a especialização de fabricação da receita.
                    int eqSpec = Mathf.Max(1, CraftSpecLv(s, rc));
                    // Chances are formatted with a decimal comma. Below 1% two decimals are
                    // allowed, so 0.0025 shows as "0,25%", while 0.35 shows as "35%".
                    string Pct(int q) { float cp = Rules.CraftQualityChance(q, eqSpec) * 100f;
                        return cp.ToString(Rules.CraftQualityChance(q, eqSpec) < 0.01f ? "0.0#" : "0.#").Replace('.', ',') + "%"; }
                    Ui.Label(new Rect(detail.x, ry, detail.width, ChatX), "<size=15><b>Qualidade</b>  <color=#9aa6b5>(especialização " + CraftSpecLv(s, rc) + ")</color>:  <color=#" + ColorUtility.ToHtmlStringRGB(Ui.QualityColor[1]) + ">Bom " + Pct(1) + "</color>  •  <color=#" + ColorUtility.ToHtmlStringRGB(Ui.QualityColor[2]) + ">Excelente " + Pct(2) + "</color>  •  <color=#" + ColorUtility.ToHtmlStringRGB(Ui.QualityColor[3]) + ">Obra-prima " + Pct(3) + "</color></size>", lineBody);
                    ry += ChatX;
                    if (canNote) { Ui.Label(new Rect(detail.x, ry, detail.width, 22f), "<size=13><color=#9aa6b5>Poder +" + Rules.QualityPower[1] + " / +" + Rules.QualityPower[2] + " / +" + Rules.QualityPower[3] + " (a Obra-prima rende quase como um tier acima). Mais especialização de fabricação neste item = mais chance.</color></size>", lineSmall); ry += 26f; }
                }
                // ry is capped so the 50 px buttons and the footer always stay 86 px above dY,
                // even when the ingredient list is long.
                ry = Mathf.Min(ry + 8f, dY - 86f);
                int fcost = Rules.FocusCost(Rules.RecipeFocusBase(rc), s.MasteryOf("crafting"), CraftSpecLv(s, rc));
                bool hasFoc = s.Focus >= fcost;
                // UseFocus is switched off whenever the player lacks the Focus cost, so the toggle
                // cannot stay on while it is unaffordable.
                if (!hasFoc) UseFocus = false;
                if (Ui.Button(new Rect(detail.x, ry, 170, 50f), (UseFocus ? "☑" : "☐") + " Usar Foco", UseFocus, hasFoc)) UseFocus = !UseFocus;
                int[] cnts = { 1, 5, 25 };
                // The three craft buttons share the width left after the 170 px focus button and
                // the gaps, and each is capped at 170 px.
                float bw = Mathf.Min(170f, (detail.width - 180f - 20f) / 3f);
                for (int k = 0; k < 3; k++)
                    if (Ui.Button(new Rect(detail.x + 180 + k * (bw + DragSlop), ry, bw, 50f), "Fabricar x" + cnts[k], false, tierOk))
                        Net.I.Send("craft", rc.Id, cnts[k], UseFocus ? 1 : 0);
                ry += 54f;
                // The footer compares the material return rate with and without Focus at the
                // recipe's specialization level.
                Ui.Label(new Rect(detail.x, ry, detail.width, 30f), "<size=13>" + CraftSpecText(s, rc) + fcost + " de Foco por "
                    + (Rules.IsRefine(rc) ? "refino" : "fabricação") + " (você tem <color=#" + (hasFoc ? "7fc8ff" : "ff8070")
                    + ">" + s.Focus + "</color>). Retorno de materiais: <b>"
                    + (Rules.ReturnRate(UseFocus, CraftSpecLv(s, rc)) * 100f).ToString("0.#").Replace('.', ',')
                    + "%</b>" + (UseFocus ? "" : " (com Foco: " + (Rules.ReturnRate(true, CraftSpecLv(s, rc)) * 100f).ToString("0.#").Replace('.', ',') + "%)") + "</size>",
                    Ui.Small);
                IlhaCraftStrip(new Rect(detail.x, ry, detail.width, 30f), s, rc, fcost);
            }
            else Ui.Label(new Rect(detail.x, detail.y, w, 60f), "Escolha uma receita. Quadrado verde = você tem os materiais.", Ui.Body);
            // Forja e armaria: encantamento rápido de arma/armadura.
            if (barH) DrawEnchantQuick(new Rect(detail.x, detail.yMax - 132f, detail.width, 126f));
        }

        /// <summary>
        /// Adds up N over every backpack stack with a matching id, because one item can be split
        /// across several stacks. It returns 0 when none match.
        /// </summary>
        private static int Count(SelfState s, string id)
        {
            int c = 0;
            foreach (ItemStack st in s.Inv) if (st.Id == id) c += st.N;
            return c;
        }

        // Soma do item em todas as abas do banco.
        private static int BankCount(SelfState s, string id)
        {
            int c = 0;
            // A null tab list or a null item list counts as zero instead of being read.
            if (s.Tabs != null) foreach (BankTab t in s.Tabs) if (t.Items != null)
                foreach (ItemStack st in t.Items) if (st.Id == id) c += st.N;
            return c;
        }

        // Total disponível para fabricar: mochila + banco (só com Premium) + ilha.
        private static int CraftHave(SelfState s, string id)
        {
            // For example, 3 in the backpack, 5 in the bank and 2 on the island give 10 with
            // Premium and 5 without it.
            return Count(s, id) + (s.PremiumLeft > 0f ? BankCount(s, id) : 0) + IlhaHouseHave(s, id);
        }

        // Efeito real do consumível, legível. Durações ≥60s em minutos.
        private static string FoodBuffText(BuffDef b)
        {
            // Multipliers equal to 1 and a zero regen are left out. When nothing is left, the
            // buff's name is used instead. A duration of 1800 s shows "30 min", and 45.5 shows
            // "45,5 s".
            List<string> p = new List<string>();
            if (b.DmgMul != 1f) p.Add(PctText(b.DmgMul) + " de dano");
            if (b.MaxHpMul != 1f) p.Add(PctText(b.MaxHpMul) + " de vida máxima");
            if (b.CdMul != 1f) p.Add(PctText(b.CdMul) + " de tempo de recarga");
            if (b.SpeedMul != 1f) p.Add(PctText(b.SpeedMul) + " de velocidade");
            if (b.TakenMul != 1f) p.Add(PctText(b.TakenMul) + " de dano recebido");
            if (b.XpMul != 1f) p.Add(PctText(b.XpMul) + " de Fama");
            if (b.RegenPct > 0f) p.Add("regenera " + b.RegenPct.ToString("0.##") + "% da vida por segundo");
            string dur = b.Dur >= 60f ? Mathf.RoundToInt(b.Dur / 60f) + " min" : b.Dur.ToString("0.#").Replace('.', ',') + " s";
            return (p.Count > 0 ? string.Join(", ", p) : b.Name) + ".\nDuração: " + dur + ".";
        }

        private static string PctText(float mul)
        {
            // A multiplier of 1.15 gives "+15%" and 0.9 gives "-10%". Only multipliers other than
            // 1 reach this method from FoodBuffText.
            return (mul >= 1f ? "+" : "-") + Mathf.Abs((mul - 1f) * 100f).ToString("0.#").Replace('.', ',') + "%";
        }

        // Lista de compra: ícone + nome + preço, botões x1/x10.
        private void BuyList(Rect r, IEnumerable<string> ids)
        {
            // Each id takes one EqCell-tall row. VendorPrices is indexed directly, so every id
            // passed in must be a key there, as it is for both callers.
            float y = r.y;
            SelfState s = Net.I.Self;
            foreach (string id in ids)
            {
                ItemDef it = GameData.Item(id);
                int price = GameData.VendorPrices[id];
                Ui.ItemSlot(new Rect(r.x, y, 56, 56), new ItemStack(id));
                Ui.Label(new Rect(r.x + 68, y, 280f, 56f), it.Name + "\n<size=14><color=#bbbbbb>" + price + " prata</color></size>", Ui.Body);
                if (Ui.Button(new Rect(r.x + 350f, y + 6f, 70f, 44f), "x1", false, s.Silver >= price)) Net.I.Send("buy", id, 1);
                // The x10 button appears only for stackable items and needs silver for ten units.
                if (it.Stack && Ui.Button(new Rect(r.x + 426f, y + 6f, 70f, 44f), "x10", false, s.Silver >= price * 10)) Net.I.Send("buy", id, 10);
                y += EqCell;
            }
        }

        private void DrawVendor(Rect b)
        {
            Ui.Label(new Rect(b.x, b.y, 500, 30), "<b>Comprar</b>", Ui.H2);
            // The mule, seeds, chicks and calves are left out here; the farmer tab lists seeds,
            // chicks and calves, and the stable has its own mule button.
            BuyList(new Rect(b.x, b.y + TreeGap, 500, b.height - TreeGap), GameData.VendorPrices.Keys.Where(k => k != "mount_mule"
                && !k.StartsWith("seed") && k != "chick" && k != "calf"));

            Ui.Label(new Rect(b.x + 540, b.y, 730, 30), "<b>Vender</b> — selecione um item da mochila (50% do valor)", Ui.H2);
            SelfState s = Net.I.Self;
            Rect gridR = new Rect(b.x + 540, b.y + TreeGap, 738, 492);
            int clicked = Grid(gridR, s.Inv, 9, selected, 76f);
            if (clicked >= 0) selected = clicked;
            // The selection is cleared when the inventory has shrunk below the selected index.
            if (selected >= s.Inv.Count) selected = -1;
            if (selected >= 0)
            {
                ItemStack st = s.Inv[selected];
                ItemDef it = GameData.Item(st.Id);
                // The sell price is the item's SellPrice times the quality value, with quality
                // clamped to 0..3, and it is truncated to a whole number.
                int price = (int)(GameData.SellPrice(it) * Rules.QualityValue[Mathf.Clamp(st.Q, 0, 3)]);
                Ui.Label(new Rect(b.x + 540, b.yMax - 100f, 700, 30f), "<b>" + it.Name + "</b>  x" + st.N, Ui.H2);
                // Selling the last unit of a stack clears the selection, since that slot is about
                // to empty.
                if (Ui.Button(new Rect(b.x + 540, b.yMax - 58f, 220f, 50f), "Vender 1 (" + price + ")", false)) { Net.I.Send("sell", null, selected, 1); if (st.N <= 1) selected = -1; }
                if (st.N > 1 && Ui.Button(new Rect(b.x + 770, b.yMax - 58f, 280f, 50f), "Vender tudo (" + (price * st.N) + ")", false)) { Net.I.Send("sell", null, selected, st.N); selected = -1; }
            }
        }

        // Estilo das abas do banco: sem quebra nem corte; refeito quando o estilo base muda.
        private static GUIStyle BankTabStyle
        {
            get
            {
                // The style is cached and rebuilt only when Ui.Center is no longer the same object
                // it was copied from.
                if (bankTabStyle == null || bankTabBase != Ui.Center)
                {
                    bankTabBase = Ui.Center;
                    bankTabStyle = new GUIStyle(Ui.Center) { wordWrap = false, clipping = TextClipping.Clip };
                }
                return bankTabStyle;
            }
        }

        private void DrawBank(Rect b)
        {
            SelfState s2 = Net.I.Self;
            List<BankTab> abas = s2.Tabs;
            // Until any tab has arrived, only a loading line is drawn.
            if (abas == null || abas.Count == 0)
            {
                Ui.Label(new Rect(b.x, b.y, 600, 30), "Abrindo o cofre...", Ui.H2);
                return;
            }
            BankComercio(b);
            // BankComercio can switch Panel away from "bank", in which case nothing else is drawn
            // this frame.
            if (Panel != "bank") return;
            // bankTab is clamped every frame, so it stays valid after the tab list changes.
            bankTab = Mathf.Clamp(bankTab, 0, abas.Count - 1);
            BankTab aba = abas[bankTab];

            // Mochila à direita.
            float panelX = b.x + 650f;
            float gridY = b.y + 100f;
            float gridH = b.height - 100f - 58f;
            float gridW = 618f;

            // tot counts occupied slots (stacks), not item quantities, against 48 slots per tab
            // and at most 6 tabs.
            int tot = 0; foreach (BankTab t in abas) tot += t.Items.Count;
            Ui.Label(new Rect(b.x, b.y, 620f, 32f), "<b>Cofre</b>  <size=17>" + SlotCount(tot, abas.Count * 48) + " no total  •  "
                + abas.Count + "/" + 6 + " abas</size>", Ui.H2);
            // Abas: uma faixa sob o título.
            float tw = 100f;
            for (int ti = 0; ti < abas.Count; ti++)
            {
                Rect tr = new Rect(b.x + ti * (tw + 4f), b.y + 38f, tw, 56f);
                bool sel = ti == bankTab;
                int cnt = abas[ti].Items.Count;
                // Picking a tab also cancels a pending tab-purchase confirmation.
                if (Ui.Button(tr, "", sel)) { bankTab = ti; bankBuyAsk = -99f; }
                Ui.Label(new Rect(tr.x + 4f, tr.y + 4f, tr.width - 8f, ChatX), "<size=15><color=#" + (sel ? "2a1a08" : "ffffff") + "><b>" + Rules.BankTabName(abas[ti], ti) + "</b></color></size>", BankTabStyle);
                Ui.Label(new Rect(tr.x + 4f, tr.y + 28f, tr.width - 8f, 22f), "<size=14>"
                    + (sel && cnt < 48 ? "<color=#2a1a08><b>" + cnt + "/" + 48 + "</b></color>" : SlotCount(cnt, 48)) + "</size>", BankTabStyle);
                TabDropZone(tr, ti);
            }
            // Nova aba: o primeiro toque mostra o preço, o segundo (em até 4s) confirma a compra.
            if (abas.Count < 6)
            {
                int next = Rules.NextBankTabPrice(abas.Count);
                // The purchase needs two clicks. The first click stores the time, and a second
                // click within 4 s sends bank_buy. For example, a click at t = 10 keeps
                // "Confirmar?" shown until t = 14. -99 turns the confirmation off.
                bool ask = Time.unscaledTime - bankBuyAsk < 4f;
                bool can = s2.Silver >= next;
                Rect nb = new Rect(b.x + abas.Count * (tw + 4f), b.y + 38f, tw, 56f);
                string ask_ = ask ? "2a1a08" : can ? "ffd060" : "8a8f98";
                if (Ui.Button(nb, "", ask, can))
                {
                    if (ask) { Net.I.Send("bank_buy"); bankBuyAsk = -99f; Sfx.Play("chest", 0.6f); }
                    else bankBuyAsk = Time.unscaledTime;
                }
                Ui.Label(new Rect(nb.x + 4f, nb.y + 4f, nb.width - 8f, ChatX), "<size=15><color=#" + ask_ + "><b>"
                    + (ask ? "Confirmar?" : "+ Aba " + (abas.Count + 1)) + "</b></color></size>", BankTabStyle);
                Ui.Label(new Rect(nb.x + 4f, nb.y + 28f, nb.width - 8f, 22f), "<size=13><color=#" + ask_ + ">"
                    + SilverText(next) + " prata</color></size>", BankTabStyle);
            }

            // SlotGrid returns the index of a tapped slot, or a negative value when none was
            // tapped. A tap moves that bank stack to the backpack.
            int przBank = SlotGrid("bank" + bankTab, new Rect(b.x, gridY, gridW, gridH), aba.Items, 48, 8, -1, Hud.DragKind.Bank, bankTab, 72f);
            if (przBank >= 0) { Net.I.Send("bank_take", "", przBank, bankTab); Sfx.Play("pick", 0.6f); }
            // Renomear aba: o campo volta ao nome salvo ao trocar de aba.
            if (bankNameTab != bankTab) { bankNameTab = bankTab; bankNameEdit = aba.Name ?? ""; }
            float rnTy = b.yMax - 48f;
            Ui.Label(new Rect(b.x, rnTy + 8, SmallSlot, 30), "Nome", Ui.Body);
            bankNameEdit = GUI.TextField(new Rect(b.x + SmallSlot, rnTy, 300f, 44f), bankNameEdit ?? "", 16, Ui.Field);
            string clean = bankNameEdit.Trim();
            // Renaming is enabled only when the trimmed text differs from the saved name, which
            // itself counts as "" when null.
            if (Ui.Button(new Rect(b.x + 374f, rnTy, 170f, 44f), "Renomear", false, clean != (aba.Name ?? "")))
            {
                Net.I.Send("bank_name", null, 0, bankTab, clean); Sfx.Play("pick", 0.5f);
            }

            InvHeader(new Rect(panelX, b.y - 4f, b.xMax - panelX, 64f), s2, true, 0f);
            int przInv = SlotGrid("binv", new Rect(panelX, gridY, gridW, gridH), s2.Inv, InvMaxOf(s2), 8, -1, Hud.DragKind.Inv, 0, 72f);
            // A tapped backpack slot is sent to the currently open bank tab.
            if (przInv >= 0) { Net.I.Send("bank_put", "", przInv, bankTab); Sfx.Play("pick", 0.6f); }
            Ui.Label(new Rect(panelX, rnTy - 4f, b.xMax - panelX, 52f), "<size=14>Toque: mochila → aba aberta, cofre → mochila. "
                + "Arraste para escolher o espaço ou outra aba (solte no botão da aba). Segure para ver o item.</size>", Ui.Small);
        }

        // Fazendeiro: sementes e filhotes à venda e viagem para a fazenda particular.
        private void DrawFarmer(Rect b)
        {
            // Na ilha a aba tem conteúdo próprio.
            if (IlhaFarmer(b)) return;
            Ui.Label(new Rect(b.x, b.y, 500, 30), "<b>Sementes e filhotes</b>", Ui.H2);
            BuyList(new Rect(b.x, b.y + TreeGap, 500, b.height - TreeGap), GameData.VendorPrices.Keys
                .Where(k => k.StartsWith("seed") || k == "chick" || k == "calf"));
            Ui.Label(new Rect(b.x + 580, b.y, 660, 260), "<b>Sua fazenda</b>\n"
                + "Uma ilha só sua, que você monta aos poucos. Ela começa com uma horta; cada nível da ilha (até 6) comporta mais 2 construções. "
                + "Na ilha, fale com o Mestre de Obras, escolha o que construir (horta, herbário, cercado de animais, fogão ou bancada de alquimia) e "
                + "aponte o lugar vendo a ilha de cima.\n\n"
                + "Plante, espere crescer (o tempo corre mesmo desconectado) e colha. Regar com Foco garante sementes de volta. "
                + "Galinhas e vacas produzem ovos e leite quando alimentadas.\n\n"
                + "Com a colheita você cozinha comidas com buffs de 30 minutos e prepara poções.", Ui.Body);
            if (Ui.Button(new Rect(b.x + 580, b.y + 290, 360, 60f), "Viajar para a Fazenda Particular", false))
            {
                Net.I.Send("farm_go");
                // Clearing Panel closes the window after the travel request is sent.
                Panel = "";
            }
        }

        // Aba "Grupo": convite, membros e saída.
        private void DrawParty(Rect b)
        {
            SelfState s = Net.I.Self;
            Ui.Label(new Rect(b.x, b.y, 800, 60), "Grupo de até " + 5 + " jogadores da mesma facção. A Fama dos abates é compartilhada e a masmorra em grupo é a mesma para todos.", Ui.Small);
            float y = b.y + 70f;
            // The invite line and its Accept button appear only while the invite name is
            // non-empty.
            if (s.PartyInvite != "")
            {
                Ui.Label(new Rect(b.x, y, 500, 44f), "Convite de <b>" + s.PartyInvite + "</b>", Ui.Body);
                if (Ui.Button(new Rect(b.x + 520, y, 180, 44f), "Aceitar", false)) Net.I.Send("party_accept");
                y += 60f;
            }
            if (s.Party.Count == 0) Ui.Label(new Rect(b.x, y, 600, 30), "Você não está em um grupo.", Ui.Body);
            // The first name in the party list is labelled as the leader.
            foreach (string m in s.Party) { Ui.Label(new Rect(b.x, y, 600, 32), "• " + m + (m == s.Party[0] ? "  <color=#ffd060>(líder)</color>" : ""), Ui.Body); y += 34f; }
            y += 20f;
            Ui.Label(new Rect(b.x, y, 300, 30), "Convidar jogador pelo nome:", Ui.Body);
            inviteName = GUI.TextField(new Rect(b.x, y + 36f, 360, 44f), inviteName, 16, Ui.Field);
            // The button is always drawn, but the invite is sent only when the trimmed name is
            // non-empty.
            if (Ui.Button(new Rect(b.x + 372, y + 36f, 160, 44f), "Convidar", false) && inviteName.Trim() != "") Net.I.Send("party_invite", null, 0, 0, inviteName.Trim());
            if (s.Party.Count > 0 && Ui.Button(new Rect(b.x, y + 100, 220, 46f), "Sair do grupo", false)) Net.I.Send("party_leave");
        }
    }
}
