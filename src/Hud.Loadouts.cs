/*
 * Runs the inventory's loadout strip, loadout menu, shortage-purchase dialog and off-hand enchant
 * card, plus the client side of Infernal Rifts. A click in DrawEquipExtras either sends "lo_equip"
 * or sets loMenu, and on the next draw DrawEquipOverlay shows that slot's menu. Otherwise it shows
 * the shortage dialog that OnLoadoutEv fills from the server's wear result, and whose Comprar
 * button goes through BuyMissing into a market search. These methods share loMenu, loName,
 * loArmedAt and loMissing. On the rift side, StepRifts handles the toggle key, refreshes the menu
 * and opens the result panel once per round. It also maintains the gate bars and champion auras,
 * while OnRiftEv sets the banner that DrawRiftHud fades out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Evu = UnityEngine.Event;
using Evt = UnityEngine.EventType;

namespace Tides
{
    /// <summary>Interface 2D sobre o 3D, em painéis "de ouro e pergaminho": HUD, inventário,
    /// loja, portas, fichas.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws a red X over the cell one EqStep below b's top when the worn weapon is two-handed.
        /// In inventory view it then draws the row of loadout slots and handles clicks on them.
        /// </summary>
        private void DrawEquipExtras(Rect b, SelfState self, bool inv)
        {
            // w is null when there is no weapon definition, and then no X is drawn.
            var w = GameData.WeaponOf(GameData.Item(self.Weapon.Id));
            if (w != null && w.Hands == 2)
            {
                var xr = new Rect(b.x, b.y + EqStep, EqCell, EqCell);
                Ui.Fill(xr, new Color(0f, 0f, 0f, 0.55f));
                Ui.Shadow(xr, "<size=34><b>X</b></size>", Ui.Center, new Color(1f, 0.42f, 0.36f, 0.9f));
                if (xr.Contains(Ui.Mouse))
                {
                    Ui.Tooltip = "<b>Arma de duas mãos</b>\n" + w.Name
                        + " ocupa as duas mãos. A mão secundária (escudo, tocha, tomo...) só entra com arma de uma mão.";
                }
            }
            // Outside the inventory view, only the X is drawn.
            if (!inv) return;

            var ev = Evu.current;
            int n = Rules.LoadoutPremium;
            const float ls = 34f, step = 38f;
            // Right-aligns the row so the last slot always ends at b.x + 1184 (370 + 820 − 6),
            // whatever n is. With n = 5: x0 = b.x + 1184 − 190 + 4 = b.x + 998, and slot 4 spans
            // b.x + 1150 to b.x + 1184.
            float x0 = b.x + 370f + 820f - 6f - n * step + (step - ls), y0 = b.y;
            Ui.Label(new Rect(x0 - 96f, y0 + 6f, 92f, 24f), "<size=14>Conjuntos</size>", Ui.Small);
            for (int i = 0; i < n; i++)
            {
                var r = new Rect(x0 + i * step, y0, ls, ls);
                // A null Loadouts list, or one shorter than n, leaves the extra slots as empty.
                var lo = self.Loadouts != null && i < self.Loadouts.Count ? self.Loadouts[i] : null;
                bool full = lo != null && !lo.Empty;
                // Locking depends only on the index, so a locked slot can still hold a saved
                // loadout and draw its icon dimmed.
                bool locked = i >= self.LoadoutMax;
                bool worn = full && LoadoutWorn(self, lo);
                bool h = r.Contains(Ui.Mouse);
                // When the slot art cannot be drawn, a flat dark fill and a thin frame stand in
                // for it.
                if (!Art2D.Draw(r, "slot_empty", new Color(1f, 1f, 1f, locked ? 0.35f : 0.9f)))
                {
                    Ui.Fill(r, new Color(0.07f, 0.09f, 0.13f, 0.95f));
                    Ui.Frame(r, new Color(1f, 1f, 1f, 0.14f), 1f);
                }
                // A full slot is pictured by the icon of its "weapon" entry.
                var item = full ? GameData.Item(lo.IdOf("weapon")) : null;
                var icon = item != null ? Art2D.ItemIcon(item) : null;
                // A full slot whose weapon has no icon, or whose icon fails to draw, gets a plain
                // blue-grey square so it still reads as occupied.
                if (full && (icon == null || !Art2D.Draw(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), icon,
                    new Color(1f, 1f, 1f, locked ? 0.4f : 1f))))
                    Ui.Fill(new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f),
                        new Color(0.35f, 0.42f, 0.55f, locked ? 0.4f : 0.9f));
                var num = "<b>" + (i + 1) + "</b>";
                var sz = LoNumStyle.CalcSize(new GUIContent(num));
                Ui.Shadow(new Rect(r.x + 3f, r.y + 1f, sz.x + 2f, sz.y), num, LoNumStyle,
                    full ? Color.white : new Color(1f, 1f, 1f, 0.55f));
                if (locked) Ui.Shadow(r, "<size=13>P</size>", Ui.Center, new Color(1f, 0.82f, 0.38f, 0.9f));
                // Only one frame is drawn, by priority: gold if worn, white if its menu is open,
                // faint white on hover.
                if (worn) Ui.Frame(r, Ui.Gold, 2f);                  // The equipped outfit
                else if (loMenu == i) Ui.Frame(r, Color.white, 2f);  // The one in the menu
                else if (h) Ui.Frame(r, new Color(1f, 1f, 1f, 0.5f), 1f);
                if (h)
                {
                    // Three tooltips: a full slot uses LoadoutTip; a locked empty slot explains
                    // the Premium range LoadoutFree + 1 to LoadoutPremium; an empty unlocked slot
                    // explains what saving stores.
                    Ui.Tooltip = full ? LoadoutTip(lo, i, locked)
                        : locked ? "<b>Conjunto " + (i + 1) + "</b>\nOs conjuntos "
                            + (Rules.LoadoutFree + 1) + " a " + Rules.LoadoutPremium
                            + " precisam de Premium ativo."
                        : "<b>Conjunto " + (i + 1) + " (vazio)</b>\nClique para salvar o que você está vestindo "
                            + "agora: equipamento, mão secundária e a escolha de habilidades da arma.";
                }
                // The press flag blocks this handling. ev.Use() below stops other controls from
                // also taking this mouse-down.
                if (ev.type == Evt.MouseDown && h && !press)
                {
                    // Only a left click on a full, unlocked slot wears it. Right clicks, and any
                    // click on an empty or locked slot, toggle that slot's menu instead.
                    if (ev.button == 0 && full && !locked)       // Left click on a full slot: wear it
                    {
                        Net.I.Send("lo_equip", null, i);
                        Sfx.Play("pick");
                        loMenu = -1;
                    }
                    else
                    {
                        // Clicking the slot whose menu is already open closes it. Otherwise the
                        // name field is seeded with the loadout's name, the delete button is
                        // disarmed, and keyboard focus is cleared so the text field starts
                        // unfocused.
                        loMenu = loMenu == i ? -1 : i;
                        loName = full ? lo.Name : "";
                        loArmedAt = -99f;
                        GUIUtility.keyboardControl = 0;
                    }
                    ev.Use();
                }
            }
        }
        /// <summary>
        /// Draws the loadout menu for loMenu or, when no menu is open, the shortage dialog. The
        /// menu wins, and its panel is 214 tall instead of 190.
        /// </summary>
        private void DrawEquipOverlay(Rect body)
        {
            // Leaving the inventory closes any open menu, so it never reappears unexpectedly on
            // return.
            if (Panel != "inv") { loMenu = -1; return; }
            var self = Net.I.Self;
            var op = new Rect(body.x, body.y + 520f + 4f, 344f, loMenu >= 0 ? 214f : 190f);
            if (loMenu >= 0)
            {
                int i = loMenu;
                var lo = self.Loadouts != null && i < self.Loadouts.Count ? self.Loadouts[i] : null;
                bool full = lo != null && !lo.Empty;
                bool locked = i >= self.LoadoutMax;
                Art2D.Panel(op, "hud_panel_soft", 16);
                Ui.Fill(new Rect(op.x + 6f, op.y + 6f, op.width - 12f, op.height - 12f), new Color(0.05f, 0.07f, 0.1f, 0.92f));
                Ui.Label(new Rect(op.x + 14f, op.y + 8f, op.width - 60f, 26f),
                    "<b>Conjunto " + (i + 1) + "</b>" + (full ? "" : "  <size=14>(vazio)</size>"), Ui.Body);
                if (Ui.Button(new Rect(op.xMax - 46f, op.y + 8f, 36f, 30f), "<size=15>X</size>"))
                    loMenu = -1;
                // A locked slot's menu shows only the Premium explanation, with no name field or
                // buttons.
                if (locked)
                {
                    Ui.Label(new Rect(op.x + 14f, op.y + 44f, op.width - 28f, 120f),
                        "<size=15>Sem Premium são " + Rules.LoadoutFree + " conjuntos; com Premium, " + Rules.LoadoutPremium
                        + ". O que você salvou aqui continua guardado.</size>", Ui.Small);
                    return;
                }
                Ui.Label(new Rect(op.x + 14f, op.y + 46f, 60f, 26f), "<size=15>Nome</size>", Ui.Small);
                // The name is capped at Rules.LoadoutNameMax characters, and a null loName is
                // shown as empty.
                loName = GUI.TextField(new Rect(op.x + 70f, op.y + TreeGap, op.width - 84f, TreeGap), loName ?? "", Rules.LoadoutNameMax, Ui.Field);
                // w3 takes the width left after the margins, gaps and the other two buttons: 344 −
                // 28 − 12 − 124 − 92 = 88.
                float w1 = 124f, w2 = 92f, w3 = op.width - 28f - 12f - w1 - w2;
                float yb = op.y + SlotSize;
                // Save sends mode 0 with the trimmed name. Overwriting a full slot sends "*" as
                // the extras argument; a new save sends the current potions and food from
                // LoadoutAutoExtras.
                if (Ui.Button(new Rect(op.x + 14f, yb, w1, 42f), "<size=13>" + (full ? "Salvar por cima" : "Salvar") + "</size>", true))
                {
                    Net.I.Send("lo_save", null, i, 0, loName.Trim(),
                        full ? "*" : LoadoutAutoExtras(self));
                    Sfx.Play("pick");
                    loMenu = -1;
                    GUIUtility.keyboardControl = 0;
                }
                // Rename is enabled only for a full slot whose trimmed name is non-empty and
                // differs from the stored name. It sends mode 1 with no extras.
                if (Ui.Button(new Rect(op.x + 14f + w1 + 6f, yb, w2, 42f), "<size=13>Renomear</size>", false,
                    full && loName.Trim() != "" && loName.Trim() != lo.Name))
                {
                    Net.I.Send("lo_save", null, i, 1, loName.Trim());
                    Sfx.Play("pick", 0.5f);
                    loMenu = -1;
                    GUIUtility.keyboardControl = 0;
                }
                // Two-step delete: the first click arms the button for 4 unscaled seconds, and a
                // second click inside that window sends "lo_del". The value −99 keeps it disarmed,
                // since now − (−99) is at least 99.
                bool armed = Time.unscaledTime - loArmedAt < 4f;
                if (Ui.Button(new Rect(op.x + 14f + w1 + w2 + 12f, yb, w3, 42f), "<size=13>" + (armed ? "Confirmar" : "Apagar") + "</size>", armed, full))
                {
                    if (armed) { Net.I.Send("lo_del", null, i); loMenu = -1; loArmedAt = -99f; }
                    else loArmedAt = Time.unscaledTime;
                }
                Ui.Label(new Rect(op.x + 14f, yb + 48f, op.width - 28f, 70f),
                    "<size=13>Salvar guarda o que você veste agora, a escolha de habilidades da arma e as poções "
                    + "e comidas da mochila.</size>", Ui.Small);
                return;
            }

            // Shortage dialog: what the loadout needed and nobody carried
            if (loMissing.Count == 0) return;
            // The shortage dialog lists what the last wear could not find.
            Art2D.Panel(op, "hud_panel_soft", 16);
            Ui.Fill(new Rect(op.x + 6f, op.y + 6f, op.width - 12f, op.height - 12f), new Color(0.05f, 0.07f, 0.1f, 0.92f));
            Ui.Label(new Rect(op.x + 14f, op.y + 8f, op.width - 60f, 26f), "<b>Faltou no conjunto</b>", Ui.Body);
            if (Ui.Button(new Rect(op.xMax - 46f, op.y + 8f, 36f, 30f), "<size=15>X</size>"))
            {
                loMissing.Clear();
                return;
            }
            float y = op.y + 42f;
            // At most four rows are shown. An id with no definition still uses up one of the four
            // but draws nothing and does not move y.
            for (int k = 0; k < loMissing.Count && k < 4; k++)
            {
                var d = GameData.Item(loMissing[k]);
                if (d == null) continue;
                Ui.ItemSlot(new Rect(op.x + 14f, y, 32f, 32f), new ItemStack(d.Id, 1, 0));
                Ui.Label(new Rect(op.x + 52f, y + 4f, op.width - 170f, 28f), "<size=14>" + d.Name + "</size>", Ui.Small);
                // Buying opens a market search, so the rest of the dialog is skipped this frame.
                if (Ui.Button(new Rect(op.xMax - 114f, y, 100f, 32f), "<size=14>Comprar</size>"))
                {
                    BuyMissing(k);
                    return;
                }
                y += 36f;
            }
            // Reports how many entries did not fit in the four rows.
            if (loMissing.Count > 4)
                Ui.Label(new Rect(op.x + 14f, y, op.width - 28f, 22f), "<size=13>e mais " + (loMissing.Count - 4) + "...</size>", Ui.Small);
        }
        /// <summary>
        /// Opens a market search for missing entry k, quietly ignoring an index out of range or an
        /// id with no definition.
        /// </summary>
        private void BuyMissing(int k)
        {
            if (k < 0 || k >= loMissing.Count) return;
            var d = GameData.Item(loMissing[k]);
            if (d == null) return;
            // Search by the name without the tier suffix
            var tier = " " + GameData.TierAdj[Mathf.Clamp(d.Tier, 0, GameData.TierAdj.Length - 1)];
            string name = d.Name.EndsWith(tier) ? d.Name.Substring(0, d.Name.Length - tier.Length) : d.Name;
            // The search text is cut to 24 characters.
            if (name.Length > 24) name = name.Substring(0, 24);
            // Only these kinds search with the item's tier; all other kinds pass 0 for the tier.
            bool upper = d.Kind == "weapon" || d.Kind == "armor" || d.Kind == "offhand" || d.Kind == "cape"
                || d.Kind == "bag" || d.Kind == "potion";
            MarketSearch(name, "", upper ? d.Tier : 0, false);
        }
        /// <summary>What "Salvar" stores for the loadout's extra items: the potions and food the
        /// player is carrying right now, counted over the whole bag, up to Rules.LoadoutExtraMax
        /// kinds in the order they are found.</summary>
        private static string LoadoutAutoExtras(SelfState self)
        {
            // n sums counts per id, while order keeps first-seen order, because dictionary order
            // is not relied on.
            var n = new Dictionary<string, int>(); var order = new List<string>();
            // Example: stacks potion A ×3, food B ×2, potion A ×4 give "A:7,B:2". An empty bag
            // gives "".
            foreach (var st in self.Inv)
            {
                var d = GameData.Item(st.Id);
                // Non-stackable items, and any kind other than potion or food, are left out.
                if (d == null || !d.Stack || (d.Kind != "potion" && d.Kind != "food")) continue;
                if (!n.ContainsKey(d.Id)) { n[d.Id] = 0; order.Add(d.Id); }
                n[d.Id] += st.N;
            }
            var list = new List<string>();
            foreach (var id in order)
            {
                // Kinds past Rules.LoadoutExtraMax are dropped in bag order, and each count is
                // capped at 999.
                if (list.Count >= Rules.LoadoutExtraMax) break;
                list.Add(id + ":" + Mathf.Min(n[id], 999));
            }
            return string.Join(",", list.ToArray());
        }
        /// <summary>Enchanting card for the off-hand, under the equipment columns: the item
        /// itself, the next level, the chance, the essence bill and a button.</summary>
        private void OffhandEnchantRow(SelfState self, Rect r)
        {
            // Draws nothing when there is no off-hand, it has no definition, or
            // Rules.OffhandEnchantable rejects it.
            var oh = self.Offhand;
            var d = oh != null && !oh.Empty ? GameData.Item(oh.Id) : null;
            if (d == null || !Rules.OffhandEnchantable(d)) return;
            Art2D.Panel(r, "hud_panel_soft", 12);
            Ui.ItemSlot(new Rect(r.x + 10f, r.y + 7f, 44f, 44f), oh);
            // Level 3 is treated as the top: the card shows the maximum and no button.
            if (oh.E >= 3)
            {
                Ui.Label(new Rect(r.x + EqCell, r.y + 14f, r.width - 80f, 30f),
                    "<size=15>" + d.Name + " ." + oh.E + " — encantamento máximo.</size>", Ui.Body);
                return;
            }
            // step is the next level and indexes both EnchantEssence and EnchantChance. At E = 1,
            // step 2 is costed with EnchantEssence[2] and EnchantSilverCost(tier, 2).
            int step = oh.E + 1, cost = Rules.EnchantEssence[step], price = Rules.EnchantSilverCost(d.Tier, step);
            // Only essence of the off-hand's own tier counts toward the cost.
            int have = Count(self, "essence_t" + d.Tier);
            // The button needs both enough essence and enough silver. Each amount is shown green
            // or red on its own.
            bool ok = have >= cost && self.Silver >= price;
            Ui.Label(new Rect(r.x + EqCell, r.y + 5f, r.width - 300f, 50f),
                "<size=14><b>Mão secundária</b>  ." + oh.E + " → <color=#" + ColorUtility.ToHtmlStringRGB(ItemAura.QualityColor(step))
                + "><b>." + step + "</b></color>   " + Mathf.RoundToInt(Rules.EnchantChance[step] * 100f) + "% de chance\n"
                + "<color=#" + (have >= cost ? "9be29b" : "ff8070") + ">" + cost + "× " + GameData.Item("essence_t" + d.Tier).Name + " (" + have + ")</color>"
                + "  •  <color=#" + (self.Silver >= price ? "9be29b" : "ff8070") + ">" + price + " prata</color></size>", Ui.Body);
            if (Ui.Button(new Rect(r.xMax - 226f, r.y + 8f, 214f, 42f), "<size=15>Encantar mão secundária</size>", false, ok))
                Net.I.Send("enchant", "offhand", 0, 0);
        }
        /// <summary>1-5 wear a loadout. Ignored while chatting or typing.</summary>
        [HudUpdate]
        private void StepLoadouts()
        {
            // Does nothing while chat is open or any text field holds focus, so typing digits
            // never wears a loadout.
            if (Chatting || GUIUtility.keyboardControl != 0) return;
            // Keys loadout1 to loadout5 map to slots 0 to 4. There is no lock or empty check on
            // the client here, and several keys in one frame each send a request.
            for (int i = 1; i <= 5; i++)
            {
                if (!Keys.Act("loadout" + i)) continue;
                Net.I.Send("lo_equip", null, i - 1);
                Sfx.Play("pick", 0.6f);
            }
        }
        /// <summary>Wear results: shortages WITH the missing list open the buy dialog.</summary>
        [HudEv("loadout")]
        private void OnLoadoutEv(Ev e)
        {
            // Every wear result clears the previous shortage list, so a successful wear also
            // closes the dialog. Only ids with a definition are kept.
            loMissing.Clear(); loMissT = Time.unscaledTime;
            if (e.B > 0 && !string.IsNullOrEmpty(e.S))
                foreach (var id in e.S.Split(','))
                    if (GameData.Item(id) != null) loMissing.Add(id);
        }
        /// <summary>See tests: open the loadout menu of a slot.</summary>
        public void LoadoutMenuForTest(int i)
        {
            // Mirrors the click path of opening a menu, but leaves loArmedAt untouched.
            loMenu = i; var self = Net.I.Self;
            loName = i >= 0 && self.Loadouts != null && i < self.Loadouts.Count ? self.Loadouts[i].Name : "";
        }
        /// <summary>See tests.</summary>
        public int LoadoutMissingForTest { get { return loMissing.Count; } }
        /// <summary>See tests: start the purchase of one missing item, as the dialog button does.</summary>
        public void BuyMissingForTest(int k) { BuyMissing(k); }

        // Infernal Rifts on the client: the menu, the round's banners, the cage bars at the gates
        // and the champions' fire aura.
        private static bool RfIn { get { return Net.I.Self.Rift != null && Net.I.Self.Rift.In; } }

        /// <summary>Opens the rift panel and asks the server for a fresh view.</summary>
        public void ShowRifts()
        {
            // Clearing npc and selected detaches any shop or NPC view. Stamping rfViewAsk makes
            // StepRifts' 3-second refresh count from this request.
            Panel = "fendas";
            npc = null; selected = -1;
            rfViewAsk = Time.unscaledTime;
            Net.I.Send("rift_view");
        }

        /// <summary>
        /// Per-frame rift upkeep. It does nothing until the player has rift state.
        /// </summary>
        [HudUpdate]
        private void StepRifts()
        {
            var self = Net.I.Self; var rf = self.Rift;
            if (rf == null) return;
            // The key closes either rift panel. It opens the menu only while alive and only from
            // no panel or the inventory, map, party or activities panels.
            if (!Chatting && !Placing && GUIUtility.keyboardControl == 0 && Keys.Act("fendas"))
            {
                if (Panel == "fendas" || Panel == "fendafim") Panel = "";
                else if (!self.Dead && (Panel == "" || Panel == "inv" || Panel == "map" || Panel == "party" || Panel == "activities")) ShowRifts();
            }
            // Keep the rift menu fresh while it is open
            if (Panel == "fendas" && Time.unscaledTime - rfViewAsk > 3f)
            {
                rfViewAsk = Time.unscaledTime;
                Net.I.Send("rift_view");
            }
            // Opens the result panel once per result Seq, ignoring Seq 0. Because rfResultSeen is
            // set only here, a result reached while dead opens after respawn if the round is still
            // over.
            if (rf.In && rf.Over && rf.Result != null && rf.Result.Seq != 0 && rf.Result.Seq != rfResultSeen && !self.Dead)
            {
                rfResultSeen = rf.Result.Seq;
                Panel = "fendafim"; npc = null;
            }
            StepRiftBars(rf);
            // Aura checks use scaled game time, every 0.5 s.
            if (Time.time >= rfAuraAt)
            {
                rfAuraAt = Time.time + 0.5f;
                RiftChampAura();
            }
        }

        /// <summary>The dividing bars: each stands while its gate is locked and goes once it
        /// opens. Rebuilt per zone instance (a new round is a new zone).</summary>
        private void StepRiftBars(RiftState rf)
        {
            // A new zone instance starts a fresh bar dictionary. Entries from the old zone are
            // forgotten without being destroyed here.
            var zone = Game.I ? Game.I.Zone : null;
            if (zone != rfBarsZone) { rfBars.Clear(); rfBarsZone = zone; }
            // Outside a rift zone, or when not in a rift, every bar is destroyed.
            if (!zone || !RiftProto.IsZone(zone.Def.Id) || !rf.In)
            {
                foreach (var b in rfBars.Values) if (b) Destroy(b);
                rfBars.Clear();
                return;
            }
            var lay = RiftLayout.Of(rf.Size);
            // Four gates, 0 to 3. Unity's null test on bar also treats a destroyed object as
            // missing, so it is rebuilt while its gate stays locked.
            for (int g = 0; g < 4; g++)
            {
                bool wanted = !rf.GateOpen(g);
                rfBars.TryGetValue(g, out var bar);
                if (wanted && !bar) rfBars[g] = BuildRiftBars(zone, lay.GateZ[g]);
                else if (!wanted && bar)
                {
                    Fx.Play("fx_chest_appear", bar.transform.position, Quaternion.identity, 2f, 2f);
                    Destroy(bar);
                    rfBars.Remove(g);
                }
            }
        }

        /// <summary>Eleven iron bars with three crossbars, a glowing line on the floor, a
        /// translucent red wall, a collider and a red light, across the gate at gz.</summary>
        private static GameObject BuildRiftBars(ZoneRuntime z, float gz)
        {
            // Parenting with worldPositionStays false and then setting position puts the root at
            // world (0, BaseY, gz).
            var root = new GameObject("Grade da fenda").transform;
            root.SetParent(z.transform, false);
            root.position = new Vector3(0f, z.BaseY, gz);
            float w = 10f;
            var iron = Mats.Lit(new Color(0.16f, 0.13f, 0.12f));
            // 11 cylinders spaced (10 − 0.5)/10 = 0.95 apart, from x = −4.75 to 4.75. A cylinder
            // is 2 units tall, so scale 3 centred at y 3 spans 0 to 6.
            for (int i = 0; i <= 10; i++)
                Mats.Prim(PrimitiveType.Cylinder, root, new Vector3(-w / 2f + 0.25f + i * (w - 0.5f) / 10f, 3f, 0f),
                    new Vector3(0.18f, 3f, 0.18f), iron, false);
            foreach (var bh in new[] { 0.6f, 3.2f, 5.8f })
                Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, bh, 0f), new Vector3(w, 0.22f, 0.26f), iron, false);
            Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 0.08f, 0f), new Vector3(w, 0.1f, 0.6f),
                Mats.Glow(RfRed, 2.4f), false);
            Mats.Prim(PrimitiveType.Cube, root, new Vector3(0f, 3f, 0f), new Vector3(w, 6f, 0.05f),
                Mats.Transparent(new Color(1f, 0.25f, 0.12f, 0.18f)), false).layer = 12;
            // The collider is wider and taller than the bars (11 × 8, from y 0 to 8) and 0.8 deep.
            var col = root.gameObject.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 4f, 0f);
            col.size = new Vector3(w + 1f, 8f, 0.8f);
            var l = new GameObject("Luz").AddComponent<Light>();
            l.transform.SetParent(root, false);
            l.transform.localPosition = new Vector3(0f, 2.5f, 0f);
            l.color = RfRed; l.range = 9f; l.intensity = 1.6f;
            return root.gameObject;
        }

        /// <summary>The champions' infernal fire: a warm light above them and the shared fire
        /// aura around their feet. Checked every so often inside a rift, so champions that show
        /// up later get it too.</summary>
        private void RiftChampAura()
        {
            // Runs only inside a rift with a live game and entity list.
            if (!RfIn || !Game.I || !Game.I.Entities) return;
            foreach (var v in Game.I.Entities.Views.Values)
            {
                // Champions are recognised by name prefix. An existing "AuraInfernal" child marks
                // a view as done, so the repeated checks never stack auras.
                if (!v || v.Type != E.Mob || v.Name == null || !v.Name.StartsWith("Campeão Infernal") ||
                    v.transform.Find("AuraInfernal")) continue;
                var h = new GameObject("AuraInfernal");
                h.transform.SetParent(v.transform, false);
                h.transform.localPosition = new Vector3(0f, 1.4f, 0f);
                var l = h.AddComponent<Light>();
                l.color = RfRed; l.range = 5f; l.intensity = 2.6f;
                // The fire is spawned at the mob's world position and then reparented keeping its
                // world pose, so it follows the mob.
                var smoke = SkillFields.Spawn("FireAura", v.transform.position, Quaternion.identity, 1f, 0f, true);
                if (smoke) smoke.transform.SetParent(h.transform, true);
            }
        }

        /// <summary>Server events: the entry prompt, openings, gates, chests, invasions,
        /// champions and the end of the round.</summary>
        [HudEv("rift")]
        private void OnRiftEv(Ev e)
        {
            // Banner times use scaled Time.time, which matches DrawRiftHud's fade.
            float now = Time.time;
            switch (e.S)
            {
                case "ask":
                    // Stores the rift id and lethality for DrawRiftAsk. The unscaled stamp starts
                    // its 20-second window.
                    rfAskId = e.A; rfAskLethal = e.B; rfAskT = Time.unscaledTime;
                    Sfx.Play("magic", 0.6f);
                    break;
                case "opened":
                    Sfx.Play("rift_open", 0.9f);
                    Feed("Fenda Infernal " + e.B + "v" + e.B + " aberta à sua frente", RfRed);
                    break;
                case "natural":
                    Sfx.Play("rift_open", 0.7f);
                    Feed("Uma Fenda Infernal " + e.A + "v" + e.A + " se abriu neste mapa (M)", RfRed);
                    break;
                case "gate":                                       // A: which gate it was
                    Sfx.Play("chest", 0.8f);
                    // Gates 0 to 2 name hall A + 1, with article "o " for A below 2 and "a "
                    // otherwise. Gate 3 or higher is the north door.
                    Feed(e.A < 3 ? "O portão para " + (e.A < 2 ? "o " : "a ") + RiftProto.HallName[e.A + 1] + " se abriu" : "A porta norte se abriu", Ui.Gold);
                    break;
                case "chest":                                      // A: which room
                    Sfx.Play("chest");
                    // A is clamped to 0–3 before indexing HallName.
                    Feed("Baú pequeno: " + RiftProto.HallName[Mathf.Clamp(e.A, 0, 3)] + " limpo", Ui.Gold);
                    break;
                case "invade":                                     // A = 2: your side invaded
                    rfBig = e.A == 2 ? "VOCÊ INVADIU A FENDA" : "INVASORES NA FENDA!";
                    rfBigCol = RfRed; rfBigT0 = now;
                    Music.Stinger(e.A == 2 ? "level" : "alarm", 1f, "level");
                    Sfx.Play("hit", 0.9f);
                    break;
                case "champ":
                    rfBig = "CAMPEÕES INFERNAIS";
                    rfBigCol = RfRed; rfBigT0 = now;
                    Sfx.Play("level", 0.9f);
                    break;
                case "end":                                        // A: 0 closed, otherwise the winner; B: your side
                    // A = 0 means the rift closed; A equal to B means the player's side won; any
                    // other winner is a defeat.
                    rfBig = e.A == 0 ? "A FENDA FECHOU" : e.A == e.B ? "VITÓRIA" : "DERROTA";
                    rfBigCol = e.A == 0 ? Ui.Gold : e.A == e.B ? Ui.Blue : Ui.Red;
                    rfBigT0 = now;
                    Sfx.Play("level");
                    break;
            }
        }

        /// <summary>The rift queue is ready: tell the player which key accepts it.</summary>
        [HudEv("queue")]
        private void OnRiftQueueEv(Ev e)
        {
            // Only the rift queue's ready event is handled here.
            if (e.S != "ready_rift") return;
            Sfx.Play("level", 0.9f);
            Feed("Fenda Infernal pronta: aperte " + Binds.ShortOf("arena") + " para aceitar", RfRed);
        }

        /// <summary>
        /// Draws the in-rift bar, the entry prompt and the big banner.
        /// </summary>
        [HudDraw(Order = 46)]
        private void DrawRiftHud()
        {
            var self = Net.I.Self; var rf = self.Rift;
            if (rf == null) return;
            float now = Net.I.ServerNow;
            if (rf.In) DrawRiftBar(self, rf, now);
            // The prompt lasts 20 unscaled seconds from its event. After that rfAskId is reset so
            // it does not return.
            if (rfAskId != 0 && Time.unscaledTime - rfAskT < 20f) DrawRiftAsk();
            else rfAskId = 0;
            float bn = Time.time - rfBigT0;
            // The banner's alpha is clamp01(2.6 − bn): full until 1.6 s, then fading linearly, for
            // example 0.5 at 2.1 s, and gone at 2.6 s. GUI.color is restored afterwards.
            if (bn < 2.6f && rfBig != "")
            {
                var col = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(2.6f - bn));
                Ui.Shadow(new Rect(0f, Ui.H * 0.28f, Ui.W, 80f), "<size=60><b>" + rfBig + "</b></size>", Ui.Center, rfBigCol);
                GUI.color = col;
            }
        }

        private void DrawRiftAsk()
        {
            var b = new Rect(Ui.W / 2f - 360f, Ui.H / 2f - 120f, 720f, 220f);
            Art2D.Panel(b, "hud_panel", 20);
            Ui.Frame(b, RfRed, 2f);
            Ui.Shadow(new Rect(b.x, b.y + 12f, b.width, 40f), "<size=28><b>FENDA LETAL</b></size>", Ui.Center, RfRed);
            // Lethality 2 shows the full-loss text; any other value shows the partial-drop text.
            string txt = rfAskLethal == 2
                ? "Morrer aqui larga TUDO: o inventário e todo o equipamento."
                : "Morrer aqui larga o inventário, e cada peça vestida tem chance de cair junto.";
            Ui.Label(new Rect(b.x + 30f, b.y + 56f, b.width - 60f, 80f),
                "<size=17>" + txt + " Quem for eliminado deixa o saque no chão para o outro time.\nEntrar mesmo assim?</size>", Para(17));
            if (Ui.Button(new Rect(b.x + b.width / 2f - 250f, b.y + 152f, 300f, 50f), "<size=19>Entrar na fenda</size>", true))
            {
                // Sends the stored rift id and clears it, which closes the prompt on the next
                // draw.
                Net.I.Send("rift_enter", null, rfAskId);
                rfAskId = 0;
                Sfx.Play("magic", 0.8f);
            }
            if (Ui.Button(new Rect(b.x + b.width / 2f + 66f, b.y + 152f, 184f, 50f), "Cancelar"))
                rfAskId = 0;
        }

        private static string RfMateDot(RiftMate m)
        {
            // St 0 is a green dot, 1 an orange triangle, and any other value a grey cross.
            return m.St == 0 ? "<color=#7fdc8a>●</color>" : m.St == 1 ? "<color=#ffb347>▼</color>" : "<color=#8a8f98>✕</color>";
        }

        private static string RfMates(List<RiftMate> l)
        {
            // A null or empty list shows a dash. Names lose the "Campeão Infernal " prefix and are
            // separated by three spaces.
            return l == null || l.Count == 0 ? "—"
                : string.Join("   ", l.Select(m => RfMateDot(m) + " " + m.Name.Replace("Campeão Infernal ", "")).ToArray());
        }
    }
}
