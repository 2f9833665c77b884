/*
 * Draws three parts of the HUD: the backpack panel (equipment column, character stats, inventory
 * grid and a footer of actions for the chosen item), the red confirmation strip for destroying
 * items, and the mastery screen with one faction's weapon-family tree, the detail sheet of the
 * chosen family and a grid of the other masteries. Every item action goes to the server through
 * Net.I.Send with the inventory index, and the local selection is cleared instead of editing the
 * inventory here. State that lasts across frames lives in the shared fields selected,
 * trashIx/trashId/trashQty, masterySel and treeRoots/treeKids. TreeBuild must fill treeKids before
 * TreeNode and DrawWeaponDetail read it, and LineStyles must run before the line styles are used.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides;

public sealed partial class Hud : MonoBehaviour
{
    // ===================================================================== Mochila
    void DrawInventory(Rect b, string mode)
    {
        // edit is true only in mode "inv"; the vendor and bank modes reuse the same panel without
        // dragging, unequipping or trash.
        var s = Net.I.Self; float x = b.x, y = b.y; bool edit = mode == "inv";
        // equipamento + stats na coluna esquerda
        for (int i = 0; i < SlotNames.Length; i++)
        {
            // One row per entry of SlotNames, EqStep apart, with the slot's label and item name
            // drawn 82 px to the right of its cell.
            var cell = new Rect(x, y + i * EqStep, EqCell, EqCell);
            var st = s.Equipped(SlotNames[i]);
            Ui.Label(new Rect(x + 82, y + i * EqStep, 240, 26), SlotLabels[i], Ui.Small);
            // When the lookup gives null, the slot shows the grey "vazio" text instead of a name.
            var def = GameData.Item(st.Id);
            Ui.Label(new Rect(x + 82, y + i * EqStep + 20, 260, 44),
                def != null ? $"<size=16>{def.Name}</size>" : "<size=16><color=#777777>vazio</color></size>", Ui.Body);
            // EquipCell is drawn in every mode, but the trailing edit check means a click only
            // unequips in the backpack mode.
            if (EquipCell(cell, SlotNames[i], st, edit) && edit)
            { Net.I.Send("unequip", SlotNames[i]); Sfx.Play("pick"); }
        }
        DrawEquipExtras(b, s, edit);
        // stats do personagem
        Ui.Label(new Rect(x, y + 526, 340, 190),
            $"<size=16>Vida {s.Hp}/{s.MaxHp}\nArmadura {s.Armor} ({(int)((1 - Rules.Mitigation(s.Armor)) * 100)}% de redução)\n" +
            $"Dano ×{s.DmgMul.ToString("0.00").Replace('.', ',')}   Recarga ×{s.CdMul.ToString("0.00").Replace('.', ',')}\nVelocidade ×{s.SpeedMul.ToString("0.00").Replace('.', ',')}   Ataque ×{s.AtkMul.ToString("0.00").Replace('.', ',')}\n" +
            $"Magia e cura ×{s.MagicMul.ToString("0.00").Replace('.', ',')}   Conjuração ×{s.CastMul.ToString("0.00").Replace('.', ',')}\nCarga {s.Weight.ToString("0.0").Replace('.', ',')} / {s.MaxWeight:0} kg\n" +
            $"Prata {Routine.Num(s.Silver)}   <color=#ffd666>Ouro {Routine.Num(s.Gold)}</color>   Honra {Routine.Num(s.Honor)}</size>", Ui.Body);

        // mochila
        InvHeader(new Rect(x + 370, y, b.width - 370, 34), s, false, edit ? EqStripReserve + (b.width - 370 - 814) : 0f);
        // The grid sits to the right of the 370 px left column, starts TreeGap below the top and
        // stops 118 px above the bottom, which leaves room for the 110 px action footer.
        var grid = new Rect(x + 370, y + TreeGap, 814, b.yMax - 118 - (y + TreeGap));
        // SlotGrid gives the clicked index or a negative value; dragging is turned on only in edit
        // mode.
        int hit = SlotGrid("inv", grid, s.Inv, InvMaxOf(s), 10, selected, edit ? DragKind.Inv : DragKind.None, 0, 76);
        if (hit >= 0) selected = hit;
        // The inventory can shrink between frames, so a selection past its end is dropped.
        if (selected >= s.Inv.Count) selected = -1;
        // rodapé: ações do item escolhido e a lixeira
        var detail = new Rect(x + 370, b.yMax - 110, b.width - 370, 110);
        // The trash target sits in the footer's right 150 px, which is why the confirmation strip
        // below is 160 px narrower than the footer.
        var trash = new Rect(detail.xMax - 150, detail.y + 30, 140, 72);
        if (edit) TrashZone(trash);
        // A pending confirmation replaces the normal footer for as long as it is open.
        if (edit && trashIx >= 0)
        {
            // Both the index and the item id are checked, so if the stack at that index was moved
            // or used up, the confirmation is cancelled instead of pointing at a different item.
            if (trashIx >= s.Inv.Count || s.Inv[trashIx].Id != trashId) trashIx = -1;
            else { DrawTrashConfirm(new Rect(detail.x, detail.y, detail.width - 160, detail.height), s.Inv[trashIx]); return; }
        }
        if (selected >= 0)
        {
            // def is used without a null check here, unlike in the equipment rows.
            var st = s.Inv[selected]; var def = GameData.Item(st.Id);
            Ui.Label(new Rect(detail.x, detail.y, detail.width, 30), $"<b>{def.Name}</b>" + (st.N > 1 ? $"  x{st.N}" : ""), Ui.H2);
            float bx = detail.x;
            if (mode == "inv")
            {
                // Buttons are packed left to right: bx only moves 180 px past a button that was
                // actually drawn.
                if (def.Slot != "" && Ui.Button(new Rect(bx, detail.y + 44, 170, 48), "Equipar")) { Net.I.Send("equip", null, selected); selected = -1; Sfx.Play("pick"); }
                if (def.Slot != "") bx += 180;
                if (def.Kind == "potion" || def.Kind == "food")
                    if (Ui.Button(new Rect(bx, detail.y + 44, 170, 48), "Usar")) { Net.I.Send("use", null, selected); selected = -1; }
                if (def.Kind == "potion" || def.Kind == "food") bx += 180;
                if (def.Kind == "dmap")
                {
                    // The map can only be used while the current zone's definition has kind
                    // "open".
                    bool open = Game.I.Zone && Game.I.Zone.Def.Kind == "open";
                    if (Ui.Button(new Rect(bx, detail.y + 44, 200, 48), "Abrir mapa", false, open)) { Net.I.Send("use", null, selected); selected = -1; Sfx.Play("pick"); }
                    // The tooltip explains why the button does nothing outside an open zone.
                    if (!open && new Rect(bx, detail.y + 44, 200, 48).Contains(Ui.Mouse)) Ui.Tooltip = "O Mapa de Masmorra só abre numa zona aberta (fora da cidade e das masmorras).";
                    bx += 210;
                }
                // Each of these map helpers draws its button and returns the x where the next
                // button starts.
                if (def.Kind == "tmap") bx = TreasureMapButton(new Rect(bx, detail.y + 44, 200, 48), def);
                if (def.Kind == "hgmap") bx = RiftMapButton(new Rect(bx, detail.y + 44, 200, 48), def);
                // Opens the confirmation through AskTrash and ends this frame's drawing, so the
                // footer switches to the confirmation on the next frame.
                if (Ui.Button(new Rect(bx, detail.y + 44, 170, 48), "Lixeira")) { AskTrash(selected); selected = -1; return; }
            }
            else if (mode == "vendor")
            {
                // Unit price is the sell price times the quality multiplier, with quality clamped
                // to 0..3 to stay inside QualityValue; for example, a price of 40 and a multiplier
                // of 1.5 gives 60, and the cast truncates any fraction.
                int unit = (int)(GameData.SellPrice(def) * Rules.QualityValue[Mathf.Clamp(st.Q, 0, 3)]);
                // Selling one from a larger stack keeps the same index selected; selling the last
                // one clears it.
                if (Ui.Button(new Rect(bx, detail.y + 44, 220, 48), $"Vender 1 ({unit})")) { Net.I.Send("sell", null, selected, 1); if (st.N <= 1) selected = -1; }
                bx += 230;
                // Sell-all appears only for stacks of more than one, priced unit × N (e.g. 60 × 5
                // = 300).
                if (st.N > 1 && Ui.Button(new Rect(bx, detail.y + 44, 260, 48), $"Vender tudo ({unit * st.N})")) { Net.I.Send("sell", null, selected, st.N); selected = -1; return; }
            }
            else if (mode == "bank" && Ui.Button(new Rect(bx, detail.y + 44, 220, 48), "Depositar")) { Net.I.Send("bank_put", null, selected); selected = -1; return; }
        }
        else if (edit)
            Ui.Label(new Rect(detail.x, detail.y + 8, detail.width - 170, 90),
                "<size=15>Toque num item para ver as ações. Arraste para arrumar a mochila (solte em cima de outro item para trocar, numa pilha igual para juntar), até um espaço de equipamento para equipar ou até a Lixeira para destruir. Segure para ver os detalhes.</size>", Ui.Small);
    }

    // ===================================================================== Lixeira
    /// <summary>botão "Lixeira" da mochila — abre o aviso de confirmação no rodapé da janela.</summary>
    void AskTrash(int ix)
    {
        // Indexes outside the inventory are ignored.
        var s = Net.I.Self;
        if (ix < 0 || ix >= s.Inv.Count) return;
        // The item id is stored with the index so DrawInventory can tell whether the slot still
        // holds the same item; the amount starts at 1.
        trashIx = ix; trashId = s.Inv[ix].Id; trashQty = 1;
        Sfx.Play("pick", 0.5f);
    }

    /// <summary>A lixeira que aparece enquanto se arrasta um item: solta o item ali pra destruir.</summary>
    void TrashZone(Rect r)
    {
        // Registers the rectangle as a drop target with key "trash" every time it is drawn.
        zones.Add(new DropZone { Key = "trash", Kind = DragKind.Trash, View = r });
        // Highlighted only while an inventory item is being dragged over it.
        bool hot = dragging && pKind == DragKind.Inv && r.Contains(Ui.Mouse);
        Ui.Fill(r, hot ? new Color(0.45f, 0.08f, 0.06f, 0.95f) : new Color(0.10f, 0.05f, 0.05f, 0.85f));
        Ui.Frame(r, hot ? new Color(1f, 0.45f, 0.38f) : new Color(0.75f, 0.30f, 0.26f, 0.8f), hot ? 3 : 2);
        Ui.Shadow(new Rect(r.x, r.y + 6, r.width, 30), "<b>LIXEIRA</b>", Ui.Center, new Color(1, 0.62f, 0.55f));
        Ui.Shadow(new Rect(r.x, r.y + 36, r.width, 26), "<size=13>arraste aqui</size>", Ui.Center, new Color(0.85f, 0.75f, 0.72f));
    }

    void DrawTrashConfirm(Rect ar, ItemStack st)
    {
        // Falls back to the raw id when the item has no definition.
        var def = GameData.Item(st.Id); string name = def != null ? def.Name : st.Id;
        // a faixa da janela fica tinta de vermelho — quem clica nem lê precisa saber que o item some
        Ui.Fill(new Rect(ar.x - 6, ar.y - 4, ar.width + 6, ar.height + 2), new Color(0.12f, 0.03f, 0.03f, 0.92f));
        Ui.Label(new Rect(ar.x, ar.y, ar.width, 34), $"<color=#ff8a78><b>Destruir {name}{(st.N > 1 ? $" (você tem {st.N})" : "")}?</b></color>  <size=15>O item some de vez, não tem volta.</size>", Ui.H2);
        float yy = ar.y + 48, xx = ar.x;
        // A single item skips the amount picker: just Destruir or Cancelar.
        if (st.N <= 1)
        {
            // Sends both the id and the index with the amount, and closes the confirmation.
            if (Ui.Button(new Rect(xx, yy, 170, 48), "Destruir")) { Net.I.Send("trash", st.Id, trashIx, 1); trashIx = -1; Sfx.Play("pick"); }
            if (Ui.Button(new Rect(xx + 180, yy, 150, 48), "Cancelar")) trashIx = -1;
            return;
        }
        // Clamped again each frame because the stack may have shrunk since the amount was chosen.
        trashQty = Mathf.Clamp(trashQty, 1, st.N);
        // The step buttons never go below 1 or above the stack size; for example, 7 − 10 gives 1.
        if (Ui.Button(new Rect(xx, yy, 70, 42), "−10")) trashQty = Mathf.Max(1, trashQty - 10);
        xx += 74;
        if (Ui.Button(new Rect(xx, yy, 42, 42), "−")) trashQty = Mathf.Max(1, trashQty - 1);
        xx += 46;
        Ui.Fill(new Rect(xx, yy, 76, 42), new Color(0.02f, 0.03f, 0.05f, 0.95f));
        Ui.Frame(new Rect(xx, yy, 76, 42), new Color(1f, 0.55f, 0.45f, 0.7f), 1);
        Ui.Label(new Rect(xx, yy, 76, 42), $"<b>{trashQty}</b>", Ui.Center);
        xx += 80;
        if (Ui.Button(new Rect(xx, yy, 42, 42), "+")) trashQty = Mathf.Min(st.N, trashQty + 1);
        xx += 46;
        if (Ui.Button(new Rect(xx, yy, 70, 42), "+10")) trashQty = Mathf.Min(st.N, trashQty + 10);
        xx += 74;
        if (Ui.Button(new Rect(xx, yy, 80, 42), $"Tudo")) trashQty = st.N;
        // The gap after Tudo is SlotSize rather than a fixed number.
        xx += SlotSize;
        if (Ui.Button(new Rect(xx, yy - 2, 180, 46), $"Destruir {trashQty}")) { Net.I.Send("trash", st.Id, trashIx, trashQty); trashIx = -1; Sfx.Play("pick"); }
        xx += 188;
        if (Ui.Button(new Rect(xx, yy - 2, 120, 46), "Cancelar")) trashIx = -1;
        // The slider appears only for stacks above 2; its value is rounded and clamped to 1..N.
        if (st.N > 2) trashQty = Mathf.Clamp(Mathf.RoundToInt(Ui.Slider(new Rect(ar.x, yy + 44, 340, 20), trashQty, 1, st.N)), 1, st.N);
    }

    // ===================================================================== Maestrias e árvores de armas
    /// <summary>estilos com ciclo único — a árvore monta ~80 cartões por frame e cada GUIStyle novo
    /// por label vira lixo que o coletor de 12 ms não dá conta (picos de ~30–100 ms, HUD inteiro).</summary>
    static void LineStyles()
    {
        // Built once and then reused; Ui.Body, Ui.Small and Ui.H1 must already exist on the first
        // call.
        if (lineBody != null) return;
        lineBody = new GUIStyle(Ui.Body) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
        lineSmall = new GUIStyle(Ui.Small) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
        lineTitle = new GUIStyle(Ui.H1) { wordWrap = false, clipping = TextClipping.Clip };
        // Derived from lineBody, so it must be created after it.
        lineWrap = new GUIStyle(lineBody) { wordWrap = true, alignment = TextAnchor.UpperLeft };
    }

    static MasteryEntry MasteryEntryOf(SelfState s, string id)
    {
        // Linear search; a missing mastery yields a fresh level-1 entry that is not added to the
        // list.
        foreach (var m in s.Mastery) if (m.Id == id) return m;
        return new MasteryEntry { Id = id, Lv = 1 };
    }
    /// <summary>
    /// Level 100 counts as maxed and the bar is full; otherwise the bar shows Xp over the cost of
    /// the next level, e.g. 250 of 1000 gives 0.25.
    /// </summary>
    static float MasteryPct(MasteryEntry me) => me.Lv >= 100 ? 1f : (float)me.Xp / Rules.XpToNext(me.Lv);
    static string MasteryXp(MasteryEntry me) => me.Lv >= 100 ? "máx." : $"{me.Xp} / {Rules.XpToNext(me.Lv)}";
    /// <summary>
    /// A family is locked only when it names a prerequisite other than itself and the player's
    /// mastery of that prerequisite is below ReqLv.
    /// </summary>
    static bool TreeLocked(SelfState s, WeaponFamily w) => !string.IsNullOrEmpty(w.Req) && w.Req != w.Id && s.MasteryOf(w.Req) < w.ReqLv;

    // ---- árvore de uma facção: as famílias-base à esquerda e os ramos que cada uma libera à direita
    void TreeBuild(int faction)
    {
        // The tree is rebuilt from scratch for the given faction.
        treeFac = faction; treeRoots.Clear(); treeKids.Clear();
        foreach (var w in GameData.Weapons.Values)
        {
            if (w.Faction != faction) continue;
            // A family becomes a root when it has no prerequisite, names itself, names an unknown
            // family or names one from another faction; otherwise it is filed under its
            // prerequisite's children.
            if (string.IsNullOrEmpty(w.Req) || w.Req == w.Id || !GameData.Weapons.TryGetValue(w.Req, out var p) || p.Faction != faction)
                treeRoots.Add(w);
            else { if (!treeKids.TryGetValue(w.Req!, out var k)) treeKids[w.Req!] = k = new List<WeaponFamily>(); k.Add(w); }
        }
    }
    /// <summary>
    /// Counts the leaf rows a subtree needs, for vertical space; for example, a root with two
    /// children, one of which has three children, needs 1 + 3 = 4 rows. Below depth 3 each node
    /// counts as one row, which also caps the recursion.
    /// </summary>
    int TreeLeaves(WeaponFamily w, int depth) => depth > 3 || !treeKids.TryGetValue(w.Id, out var k) ? 1 : Mathf.Max(1, k.Sum(c => TreeLeaves(c, depth + 1)));
    /// <summary>
    /// Counts the columns a subtree spans, with the same depth cap as TreeLeaves.
    /// </summary>
    int TreeDepth(WeaponFamily w, int depth) => 1 + (depth <= 3 && treeKids.TryGetValue(w.Id, out var k) ? k.Max(c => TreeDepth(c, depth + 1)) : 0);
    float TreeNode(WeaponFamily w, int depth, float x0, float top, float nodeW, float unit, SelfState self)
    {
        // Columns are nodeW + TreeGap apart, one per depth level.
        float x = x0 + depth * (nodeW + TreeGap);
        // The card is centred in the vertical band that its leaves occupy.
        float cy = top + TreeLeaves(w, depth) * unit / 2f;
        if (depth <= 3 && treeKids.TryGetValue(w.Id, out var kids))
        {
            // Children are stacked from the top of the band; bx is the x of the vertical
            // connector, 20 px right of this card.
            float ky = top, bx = x + nodeW + 20, lo = cy, hi = cy;
            foreach (var k in kids)
            {
                // Each child lays itself out recursively and returns its centre y for the
                // connector.
                float cyK = TreeNode(k, depth + 1, x0, ky, nodeW, unit, self);
                ky += TreeLeaves(k, depth + 1) * unit;
                lo = Mathf.Min(lo, cyK); hi = Mathf.Max(hi, cyK);
                // The horizontal stub to a locked child is drawn dimmer.
                Ui.Fill(new Rect(bx, cyK - 1, 20, 2), TreeLocked(self, k) ? new Color(1, 1, 1, 0.22f) : Ui.Line);
            }
            Ui.Fill(new Rect(x + nodeW, cy - 1, 20, 2), Ui.Line);
            // The vertical bar spans from the highest to the lowest child centre, including this
            // card's own centre.
            Ui.Fill(new Rect(bx - 1, lo - 1, 2, hi - lo + 2), Ui.Line);
        }
        // The card leaves 4 px above and below within its row height.
        TreeCard(new Rect(x, cy - (unit - 8) / 2, nodeW, unit - 8), w, self);
        return cy;
    }

    /// <summary>cartão de uma família na árvore: clicar seleciona.</summary>
    void TreeCard(Rect r, WeaponFamily w, SelfState self)
    {
        bool sel = masterySel == w.Id, lock_ = TreeLocked(self, w);
        var me = MasteryEntryOf(self, w.Id);
        float lx = r.x + 10, inner = r.width - 20;
        Ui.Fill(r, sel ? new Color(0.30f, 0.24f, 0.10f, 0.95f) : Ui.Panel2);
        Ui.Frame(r, sel ? Ui.Gold : lock_ ? new Color(1, 1, 1, 0.12f) : new Color(1, 1, 1, 0.3f), sel ? 3 : 1);
        Ui.Label(new Rect(lx, r.y + 2, inner - (lock_ ? 24 : 0), 20), $"<size=17><b>{(lock_ ? $"<color=#9aa0aa>{w.ClassName}</color>" : w.ClassName)}</b></size>", lineBody);
        if (lock_) LockIcon(new Rect(r.xMax - 25, r.y + 5, 14, 16), new Color(0.95f, 0.5f, 0.42f));
        // Extra lines appear only on tall enough cards: the name from 58 px and the role or
        // requirement from 80 px.
        if (r.height >= 58) Ui.Label(new Rect(lx, r.y + 21, inner, 18), $"<size=13><color=#d8dce4>{w.Name}</color></size>", lineSmall);
        if (r.height >= 80) Ui.Label(new Rect(lx, r.y + 38, inner, 18), lock_
            ? $"<size=13><color=#ff8a78>Requer {MasteryName(w.Req)} maestria {w.ReqLv}</color></size>"
            : $"<size=13>{w.Role}</size>", lineSmall);
        Ui.Bar(new Rect(lx, r.yMax - 20, inner, 17), MasteryPct(me), lock_ ? new Color(0.45f, 0.45f, 0.5f) : Ui.Gold * 0.8f,
            $"<size=11>Maestria {me.Lv}  •  {MasteryXp(me)}</size>");
        if (lock_ && r.Contains(Ui.Mouse)) Ui.Tooltip = $"<b>{w.ClassName} — {w.Name}</b>\n<color=#ff8a78>Requer {MasteryName(w.Req)} maestria {w.ReqLv}</color> (você: {self.MasteryOf(w.Req)})";
        // An invisible button covers the whole card and makes it the selection.
        if (GUI.Button(r, GUIContent.none, GUIStyle.none)) masterySel = w.Id;
    }

    /// <summary>cadeado desenhado (corpo + aro) — os glifos 🔒/▾ não existem na fonte embutida da Unity.</summary>
    static void LockIcon(Rect r, Color c)
    {
        // The frame over the top 62% is the shackle and the fill over the bottom 55% is the body;
        // the two overlap slightly.
        Ui.Frame(new Rect(r.x + r.width * 0.2f, r.y, r.width * 0.6f, r.height * 0.62f), c, 2);
        Ui.Fill(new Rect(r.x, r.y + r.height * 0.45f, r.width, r.height * 0.55f), c);
    }

    /// <summary>números de um golpe (recarga, conjuração, custo em vida, lifesteal) pra ficha da arma.</summary>
    static string SkillStats(SkillDef sk)
    {
        // Cast time 0 reads as instant; decimals use a comma.
        string parts = $"Recarga {sk.Cd.ToString("0.#").Replace('.', ',')}s  •  " + (sk.Cast > 0f ? $"Conjuração {sk.Cast.ToString("0.0#").Replace('.', ',')}s" : "Instantânea");
        // HpCost and Leech are fractions shown as percentages, e.g. 0.05 is shown as 5%.
        if (sk.HpCost > 0f) parts += $"  •  Custo {(sk.HpCost * 100f).ToString("0.#").Replace('.', ',')}% da vida";
        if (sk.Leech > 0f) parts += $"  •  Roubo de vida {(sk.Leech * 100f).ToString("0.#").Replace('.', ',')}%";
        return parts;
    }

    /// <summary>ficha da arma escolhida na árvore de maestria — maestria da família, ramos que libera e os golpes.</summary>
    void DrawWeaponDetail(Rect r, WeaponFamily w, SelfState self)
    {
        var me = MasteryEntryOf(self, w.Id);
        bool lock_ = TreeLocked(self, w);
        float x = r.x + 16, wd = r.width - 32, yy = r.y + 6;
        Ui.Fill(r, new Color(0.08f, 0.10f, 0.15f, 0.9f));
        Ui.Frame(r, new Color(1, 1, 1, 0.12f), 1);
        Ui.Label(new Rect(x, yy, wd, 34), $"<size=26>{w.ClassName}</size>  <size=17><color=#cccccc>— {w.Name}</color></size>", lineTitle);
        yy += 36;
        string role = "<size=17>" + w.Role + "</size>";
        // The height is measured on the L.T text; anything that fits in 22 px keeps the
        // single-line style.
        float roleH = Mathf.Max(22, lineWrap.CalcHeight(new GUIContent(L.T(role)), wd));
        Ui.Label(new Rect(x, yy, wd, roleH), role, roleH > 22 ? lineWrap : lineBody); yy += roleH;
        Ui.Label(new Rect(x, yy, wd, 22), $"<size=15>Dano {w.Dmg.ToString("0.#").Replace('.', ',')} a cada {w.Interval.ToString("0.0#").Replace('.', ',')}s ({w.Dps:0} por segundo)  •  Alcance {w.Range:0}m" + (w.Mag > 0 ? $"  •  Pente {w.Mag}" : "") + "</size>", lineSmall); yy += 24;

        // The damage bonus is shown as a percentage over 1, e.g. 1.15 is shown as +15%.
        Ui.Bar(new Rect(x, yy, wd, 22), MasteryPct(me), Ui.Gold * 0.8f,
            $"<size=13>Maestria {me.Lv}  •  {MasteryXp(me)}  •  Tier máx. T{Rules.MaxTierFor(me.Lv)}  •  Dano +{((Rules.MasteryDamage(me.Lv) - 1f) * 100f).ToString("0.#").Replace('.', ',')}%</size>"); yy += 26;

        // WeaponSpecLines draws the spec rows and returns the y below them.
        yy = WeaponSpecLines(x, yy, wd, w, me, self);
        // ramos que esta arma libera ou o de onde ela vem
        if (lock_) { LockIcon(new Rect(x, yy + 2, 15, 17), new Color(0.95f, 0.5f, 0.42f)); Ui.Label(new Rect(x + 24, yy, wd - 24, 22), $"<size=16><color=#ff8a78>Requer <b>{MasteryName(w.Req)}</b> maestria {w.ReqLv}</color>  (você: {self.MasteryOf(w.Req)})</size>", lineBody); }
        else if (!string.IsNullOrEmpty(w.Req) && w.Req != w.Id) Ui.Label(new Rect(x, yy, wd, 22), $"<size=16><color=#70e080>Ramo de <b>{MasteryName(w.Req)}</b> — liberado</color></size>", lineBody);
        else
        {
            string branches = ""; int lvAt = -1; bool same = true;
            // Joins the children's names; lvAt keeps the first child's ReqLv, and any child with a
            // different level clears same, which drops the level from the text.
            if (treeKids.TryGetValue(w.Id, out var kids)) foreach (var k in kids) { branches += (branches == "" ? "" : ", ") + k.Name; if (lvAt < 0) lvAt = k.ReqLv; else if (lvAt != k.ReqLv) same = false; }
            string msg = "<size=15>" + (branches != "" ? "Arma-base  •  libera" + (same ? $" na maestria {lvAt}" : "") + $": <b>{branches}</b>" : "Arma-base") + "</size>";
            float mh = Mathf.Max(22, lineWrap.CalcHeight(new GUIContent(L.T(msg)), wd));
            Ui.Label(new Rect(x, yy, wd, mh), msg, mh > 22 ? lineWrap : lineBody);
            // Only the extra height beyond one line is added here, because the shared 22 px step
            // follows.
            yy += mh - 22;
        }
        yy += 22;
        Ui.Label(new Rect(x, yy, wd, 20), $"<size=14><b>Mouse2</b> {(string.IsNullOrEmpty(w.AltDesc) ? "—" : w.AltDesc)}   •   <b>C</b> esquiva</size>", lineSmall); yy += 24;

        // When DrawPickEditor reports that it drew something, the skill list is not shown.
        if (DrawPickEditor(new Rect(x, yy, wd, r.yMax - 4 - yy), w, self, me, lock_)) return;

        // skills (ULT em destaque, com a descrição e os números do golpe)
        var skills = w.Skills ?? System.Array.Empty<SkillDef>();
        if (skills.Length == 0) return;
        // The skill rows share the remaining height, each at most 98 px.
        float rowH = Mathf.Min(98f, (r.yMax - 4 - yy) / skills.Length);
        for (int si = 0; si < skills.Length; si++)
        {
            var sk = skills[si];
            var box = new Rect(x, yy, wd, rowH - 4);
            // The unlock level turns green once the family's mastery reaches it.
            bool got = me.Lv >= sk.Unlock;
            Ui.Fill(box, Ui.Panel2);
            Ui.Frame(box, sk.Ult ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.6f) : new Color(1, 1, 1, 0.12f), 1);
            Ui.Label(new Rect(box.x + 8, box.y + 2, wd - 160, 22), $"<color=#ffd060><b>[{si + 1}]</b></color>  <b>{sk.Name}</b>" + (sk.Ult ? "  <size=13><color=#ffd060>ULTIMATE</color></size>" : ""), lineBody);
            Ui.Label(new Rect(box.xMax - 150, box.y + 2, 142, 22), $"<size=14><color=#{(got ? "70e080" : "ff8a78")}>Maestria {sk.Unlock}</color></size>", Ui.Right);
            float descH = box.height - 44;
            string descRich = L.T(sk.Desc);
            string descMaybe = "<size=14>" + descRich + "</size>";
            // The description drops from size 14 to 12 when it would overflow its box, and the
            // clip below hides whatever still does not fit.
            if (Ui.Small.CalcHeight(new GUIContent(descMaybe), wd - 16) > descH) descMaybe = "<size=12>" + descRich + "</size>";
            GUI.BeginClip(new Rect(box.x + 8, box.y + 24, wd - 16, descH));
            GUI.Label(new Rect(0, 0, wd - 16, descH + 20), descMaybe, Ui.Small);
            GUI.EndClip();
            Ui.Label(new Rect(box.x + 8, box.yMax - 20, wd - 16, 18), $"<size=13><color=#aab4c4>{SkillStats(sk)}</color></size>", lineSmall);
            yy += rowH;
        }
    }

    /// <summary>o resto das maestrias (armadura, coleta, ofício) num grid compacto.</summary>
    void DrawOtherMasteries(Rect r, SelfState self)
    {
        Ui.Fill(new Rect(r.x, r.y, r.width, 2), new Color(1, 1, 1, 0.12f));
        Ui.Label(new Rect(r.x, r.y + 6, r.width, 26), "<b>Armaduras, coleta e ofícios</b>", Ui.H2);
        // Five columns per row, with rows 52 px apart.
        float cw = r.width / 5f, ch = r.y + 36;
        for (int i = 0; i < OtherMasteries.Length; i++)
        {
            string id = OtherMasteries[i];
            var me = MasteryEntryOf(self, id);
            float cx = r.x + (i % 5) * cw, cy = ch + (i / 5) * 52;
            // g_hide gets a fixed note, other g_ ids show their gathering tier, a_ ids show their
            // maximum tier, and the rest show nothing.
            string more = id == "g_hide" ? "Pele de feras" : id.StartsWith("g_") ? $"Coleta até T{Rules.MaxGatherTier(me.Lv)}" : id.StartsWith("a_") ? $"Tier máx. T{Rules.MaxTierFor(me.Lv)}" : "";
            Ui.Label(new Rect(cx, cy, cw - 112, 24), $"<size=15><b>{MasteryName(id)}</b></size>", lineBody);
            Ui.Label(new Rect(cx + cw - 116, cy, 100, 24), $"<size=12><color=#aab4c4>{more}</color></size>", Ui.Right);
            Ui.Bar(new Rect(cx, cy + 26, cw - 16, 16), MasteryPct(me), Ui.Blue * 0.8f, $"<size=11>Nível {me.Lv}  •  {MasteryXp(me)}</size>");
        }
    }
}
