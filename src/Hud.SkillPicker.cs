/*
 * Draws the weapon skill picker and a few related HUD screens: per-slot option rows in the mastery
 * panel, a right-click fan of options above the action bar, the potion chooser for Q, and the fame
 * and learning header with its two-step learn button. Each draw reads SelfState, GameData and the
 * player's WeaponSystem, and sends choices through SendPick or Net.I.Send. SkillSlotPick sets the
 * shared fields fanSlot, fanAnchor and fanFrame on a right click, and DrawPickFan reads and clears
 * them on later draws. Learn buttons share learnArm and learnArmT0, so at most one of them is
 * armed at a time.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Tides
{
    public sealed partial class Hud
    {
        /// <summary>
        /// Text styles shared by every Hud instance; pickWrap and pickBlock are built on the first
        /// DrawPickEditor call that reaches them and are reused after that.
        /// </summary>
        static GUIStyle lineBody, lineSmall;
        /// <summary>
        /// pickBlock copies pickWrap's wrapping and clipping but anchors text to the lower left, so
        /// the stats block sits against the bottom of its rectangle.
        /// </summary>
        static GUIStyle pickWrap, pickBlock;

        /// <summary>
        /// Lays out one row per skill slot of family w inside a, then an optional passive row and a
        /// footer with the default button and a hint. Returns false without drawing when the family
        /// has no skills, and true otherwise. When locked, a click on an option shows a message
        /// instead of sending the pick. me.Lv is compared with each option's Unlock.
        /// </summary>
        bool DrawPickEditor(Rect a, WeaponFamily w, SelfState self, MasteryEntry me, bool locked)
        {
            if (w.Skills == null || w.Skills.Length == 0)
            {
                return false;
            }

            if (pickWrap == null)
            {
                pickWrap = new GUIStyle(Ui.Small) { wordWrap = true, clipping = TextClipping.Clip };
            }

            // eq holds the skill resolved for each slot from the stored pick and the mastery
            // level; it is indexed by slot below, so it needs at least slotsCount entries.
            var pick = WeaponSystem.PickOf(self, w.Id);
            var eq = GameData.Loadout(w, pick, me.Lv);
            var slotsCount = w.Skills.Length;
            // tallest is the largest option count of any slot, and at least 1; the description
            // column starts after that many boxes, so the text lines up across rows.
            var tallest = 1;
            for (var s = 0; s < slotsCount; s++)
            {
                tallest = Mathf.Max(tallest, GameData.OptionsOf(w, s).Count);
            }

            var hasPassives = w.Passives != null && w.Passives.Length > 0;
            var passH = hasPassives ? PassiveRowH : 0f;
            // Rows share the height left after the 46-pixel footer and the passive row, capped at
            // 112. Example: height 600, no passives, four slots gives (600 - 46) / 4 = 138.5,
            // which is capped to 112. The box size is the row height minus 32, clamped between 34
            // and SmallSlot.
            var rowH = Mathf.Min(112f, (a.height - 46f - passH) / slotsCount);
            var cell = Mathf.Clamp(rowH - 32f, 34f, SmallSlot);
            var y = a.y;

            var item = GameData.Item(self.Weapon.Id);
            // holding is true only when the equipped weapon item belongs to this family; it is
            // used only for the out-of-town note in the hint.
            var holding = item != null && item.Kind == "weapon" && item.Family == w.Id;
            // For 0.7 s after pickFlashT on the family in pickFlashFam, the equipped non-default
            // option glows.
            var flashing = pickFlashFam == w.Id && Time.time - pickFlashT < 0.7f;

            for (var slot = 0; slot < slotsCount; slot++)
            {
                var row = new Rect(a.x, y, a.width, rowH - 4f);
                var have = eq[slot];
                var options = GameData.OptionsOf(w, slot);
                SkillDef hover = null;

                Ui.Fill(row, Ui.Panel2);
                // The fourth slot (index 3) gets a gold frame, and the other slots a faint white
                // one.
                Ui.Frame(row, slot == 3 ? new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.6f) : new Color(1, 1, 1, 0.12f), 1f);
                Ui.Label(new Rect(row.x + 8, row.y + 2, 36, 22), "<color=#ffd060><b>[" + (slot + 1) + "]</b></color>", lineBody);

                // Choices on the left, in a fixed column, then the selected move's full description. Putting the text at
                // a fixed x keeps the panel reading like a table as you hover between skills.
                var ox = row.x + DragSlop;
                // Boxes start 24 px below the row top, under the key label, and are centered in
                // the remaining height.
                var oy = row.y + 24f + Mathf.Max(0f, (row.height - 30f - cell) / 2f);
                for (var i = 0; i < options.Count; i++)
                {
                    var sk = options[i];
                    var r = new Rect(ox + i * (cell + 8f), oy, cell, cell);
                    // has only changes how PickBox draws the box.
                    var has = me.Lv >= sk.Unlock;
                    PickBox(r, sk, sk == have, has, flashing && sk == have && sk.Opt > 0);
                    // Hovering replaces the tooltip and makes the detail column describe this
                    // option instead of the equipped one.
                    if (r.Contains(Ui.Mouse))
                    {
                        hover = sk;
                        Ui.Tooltip = PickTip(sk, have, me.Lv, options.Count);
                    }
                    // An invisible button covers each box; clicking the option that is already
                    // equipped does nothing.
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none) && sk != have)
                    {
                        if (locked)
                        {
                            Message("Libere " + w.Name + " na árvore de armas antes de escolher habilidades.");
                        }
                        else
                        {
                            SendPick(w, slot, sk);
                        }
                    }
                }

                // The detail column shows the hovered option, or the equipped one when nothing is
                // hovered.
                var detail = hover ?? have;
                // The text column x depends on tallest rather than on this row's own option count,
                // so it is the same in every row.
                var tx = ox + tallest * (cell + 8f) + DragSlop;
                var tw = row.xMax - tx - 8f;
                var hasLv = me.Lv >= detail.Unlock;
                // The title holds the name, an ULT tag, the option letter only for a non-equipped
                // option, and the unlock level in green when reached and red otherwise.
                Ui.Label(new Rect(tx, row.y + 2, tw, 22),
                    "<b>" + detail.Name + "</b>" + (detail.Ult ? "  <size=12><color=#ffd060>ULT</color></size>" : "") +
                    (detail != have ? "  <size=12><color=#aaaaaa>(" + detail.Letter + ")</color></size>" : "") +
                    "  <size=12><color=#" + (hasLv ? "70e080" : "ff8a78") + ">M" + detail.Unlock + "</color></size>", lineBody);
                // The description wraps to the space under the title and above the numbers line. If that rectangle is
                // shorter than the text, crop to it: GUI.Label does not clip by itself.
                if (pickBlock == null)
                {
                    pickBlock = new GUIStyle(pickWrap) { alignment = TextAnchor.LowerLeft };
                }

                // The active values only when the row has room; the tags go under them.
                var nums = row.height >= EqCell ? PickNumbers(detail) : "";
                var tags = PickTags(detail);
                // When the numbers are wider than the column, the double spaces around each bullet
                // separator collapse to single spaces to win back width.
                if (nums != "" && lineSmall.CalcSize(new GUIContent(L.T("<size=12>" + nums + "</size>"))).x > tw)
                {
                    nums = nums.Replace("  •  ", " • ");
                }
                var stats =
                    (nums != "" ? "<size=12><color=#aab4c4>" + nums + "</color></size>" + (tags != "" ? "\n" : "") : "") +
                    (tags != "" ? "<size=12><color=#9fc8ff>" + tags + "</color></size>" : "");
                // The stats block takes its measured height up to the space under the 26-pixel
                // title, and the description gets the rest minus a 2-pixel gap. Example: row
                // height 108 gives blockMax 82, so a 30-pixel stats block leaves wrapH 50.
                var blockMax = row.height - 26f;
                var blockH = Mathf.Min(blockMax, pickBlock.CalcHeight(new GUIContent(L.T(stats)), tw));
                var wrapH = blockMax - blockH - 2f;
                // The description is skipped entirely when less than 14 px remain.
                if (wrapH >= 14f)
                {
                    // The preferred size first; when the text cannot fit, the smaller size. Clip the column either way,
                    // so whatever does not fit is cut off.
                    var body = L.T(detail.Desc);
                    var txt = "<size=14>" + body + "</size>";
                    // The text is measured at size 14 and falls back to 12 when it is taller than
                    // the space.
                    if (pickWrap.CalcHeight(new GUIContent(txt), tw) > wrapH)
                    {
                        txt = "<size=12>" + body + "</size>";
                    }
                    // The label is 20 px taller than the clip rectangle and uses coordinates local
                    // to it, so the clip, not the label, decides where the text is cut.
                    GUI.BeginClip(new Rect(tx, row.y + 24f, tw, wrapH));
                    GUI.Label(new Rect(0, 0, tw, wrapH + 20f), txt, pickWrap);
                    GUI.EndClip();
                }
                if (stats != "")
                {
                    // Stats are anchored to the row bottom, 2 px up, whatever height the
                    // description used.
                    Ui.Label(new Rect(tx, row.yMax - 2f - blockH, tw, blockH), stats, pickBlock);
                }

                y += rowH;
            }

            if (hasPassives)
            {
                // The passive row receives the same text column x as the slot rows, so its text
                // lines up with theirs.
                DrawPassiveRow(new Rect(a.x, y, a.width, passH - 4), w, self, me, pick, locked,
                    a.x + DragSlop + tallest * (cell + 8f) + DragSlop);
            }

            // The default button is disabled when the normalized pick already equals the string
            // this button sends, or when the weapon is locked.
            var atDefault = GameData.NormPick(pick) == "aaaa-";
            var fy = a.yMax - 46f + 4f;
            // The width fits the translated label, clamped to 110..190.
            var defW = Mathf.Clamp(Ui.Btn.CalcSize(new GUIContent(L.T("Padrão"))).x + 4f, 110f, 190f);
            if (Ui.Button(new Rect(a.x, fy, defW, 34f), "Padrão", false, !atDefault && !locked))
            {
                // The default pick goes straight to the network rather than through SendPick;
                // pickWantFam and an empty pickWant record the request for this family.
                Net.I.Send("pick", w.Id, 0, 0, "aaaa-");
                pickWantFam = w.Id;
                pickWant = "";
                Sfx.Play("pick", 0.4f);
            }
            // Hint priority: the locked message, then the notice that there are only default
            // skills, then the usage text about free swaps after 8 s out of combat.
            var hint = locked
                ? "<color=#ff8a78>Arma ainda não liberada na árvore.</color>"
                : GameData.ExtraOptions(w).Count == 0
                    ? "Esta arma ainda só tem as habilidades padrão: as opções dela chegam nas próximas versões."
                    : "Clique numa opção para escolher. A troca é grátis, só <b>fora de combate</b> (8 s sem causar nem receber dano).";
            // The extra notes are added only when the weapon is unlocked and has options beyond
            // the defaults.
            if (!locked && GameData.ExtraOptions(w).Count > 0)
            {
                var cityZone = Game.I.Zone ? Game.I.Zone.Def : null;
                // Without a current zone, a null zone definition is passed to PickFree.
                if (holding && !GameData.PickFree(cityZone))
                {
                    hint += " <color=#ffd060>Fora da cidade: a habilidade nova entra em recarga.</color>";
                }
                // Warns when the family offers a taunting option but none of the equipped skills
                // taunts.
                var hasLifeline = false;
                foreach (var op in GameData.AllOptions(w)) { if (op.Taunt) { hasLifeline = true; } }
                var equippedLifeline = false;
                foreach (var e in eq) { if (e.Taunt) { equippedLifeline = true; } }
                if (hasLifeline && !equippedLifeline)
                {
                    hint += " <color=#ff8a78>Nenhuma habilidade escolhida provoca os monstros.</color>";
                }
            }
            Ui.Label(new Rect(a.x + defW + 12f, fy - 2f, a.width - defW - 12f, TreeGap), "<size=14>" + hint + "</size>", pickWrap);
            return true;
        }

        /// <summary>
        /// Draws a bar slot through SkillSlotMech, then adds a blue reserve marker, the fading pick
        /// flash and, on hover, extra tooltip lines. A right click on a slot with several options
        /// toggles the fan. It stops after the base slot when there is no player, no family or no
        /// skill.
        /// </summary>
        void SkillSlotPick(Rect r, SkillDef sk, int slot)
        {
            SkillSlotMech(r, sk, slot);
            var ws = Game.I.Player ? Game.I.Player.Weapons : null;
            if (ws == null || ws.Fam == null || sk == null)
            {
                return;
            }
            var count = GameData.OptionsOf(ws.Fam, slot).Count;
            if (WeaponSystem.IconReserve(sk))
            { // reserve tag
                Ui.Fill(new Rect(r.xMax - 19f, r.y + 7f, 12f, 12f), new Color(0f, 0f, 0f, 0.8f));
                Ui.Fill(new Rect(r.xMax - 17f, r.y + 9f, 8f, 8f), new Color(0.45f, 0.85f, 1f));
            }
            if (pickFlashFam == ws.Fam.Id && Time.time - pickFlashT < 0.7f && sk.Opt > 0)
            {
                // Alpha falls linearly from 0.5 at the flash to 0.25 after 0.35 s and to 0 at 0.7
                // s.
                Ui.Fill(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10),
                    new Color(1f, 0.95f, 0.7f, 0.5f * Mathf.Clamp01(1f - (Time.time - pickFlashT) / 0.7f)));
            }
            if (!r.Contains(Ui.Mouse))
            {
                return;
            }
            var tags = PickTags(sk);
            if (tags != "")
            {
                // Appends to whatever tooltip is already set instead of replacing it.
                Ui.Tooltip += "\n<size=14><color=#9fc8ff>" + tags + "</color></size>";
            }
            if (count > 1)
            {
                Ui.Tooltip += "\n<size=14><color=#ffd060>Opção " + sk.Letter + " de " + count + " — botão direito para trocar</color></size>";
            }
            var e = Event.current;
            if (count > 1 && e.type == EventType.MouseDown && e.button == 1) // right click
            {
                // A right click on the slot whose fan is open closes it, and a click on another
                // slot moves the fan there. fanFrame lets the fan ignore this same click as an
                // outside click, and e.Use consumes the event.
                fanSlot = fanSlot == slot ? -1 : slot;
                fanAnchor = r;
                fanFrame = Time.frameCount;
                e.Use();
            }
        }

        // Click one of the options to install it; the options are plain invisible buttons over the boxes.
        [HudDraw(Order = 60)]
        void DrawPickFan()
        {
            // The fan closes itself when the player has no weapon family or the slot has fewer
            // than two options, so a stale fanSlot never draws.
            if (fanSlot < 0)
            {
                return;
            }
            var player = Game.I.Player;
            var ws = player ? player.Weapons : null;
            if (ws == null || ws.Fam == null)
            {
                fanSlot = -1;
                return;
            }
            var self = Net.I.Self;
            var opts = GameData.OptionsOf(ws.Fam, fanSlot);
            var cur = ws.Sk(fanSlot);
            var lv = self.MasteryOf(ws.Fam.Id);
            if (opts.Count < 2)
            {
                fanSlot = -1;
                return;
            }
            // Whatever ScaleAround returns is written back to GUI.matrix in the finally block,
            // even if the inner draw throws.
            var bar = ScaleAround(UiPrefs.Bar, new Vector2(barX + 394f, Ui.H));
            try { DrawPickFanInner(ws, self, opts, cur, lv); }
            finally { GUI.matrix = bar; }
        }

        void DrawPickFanInner(WeaponSystem w, SelfState self, List<SkillDef> opts, SkillDef cur, int lv)
        {
            // Boxes are 72 wide with 10-pixel gaps and are centered on the anchor. Three options
            // give 3 * 72 + 2 * 10 = 236, so x is the center minus 118 and each box steps 82.
            var total = opts.Count * 72f + (opts.Count - 1) * 10f;
            var x = fanAnchor.center.x - total / 2f;
            // Boxes drop 6 px per step away from mid, which forms an arc: with three options, the
            // outer two sit 6 px below the middle one.
            var mid = (opts.Count - 1) / 2f;
            var title = "<size=13>Tecla " + (fanSlot + 1) + " — escolha a habilidade</size>";
            var titleW = sTinyC.CalcSize(new GUIContent(L.T(title))).x + 28f;
            // The panel is wide enough for either the boxes or the title and sits 72 + EqCell
            // above the anchor's top.
            var box = new Rect(Mathf.Min(x - 12f, fanAnchor.center.x - titleW / 2f), fanAnchor.y - 72f - EqCell,
                Mathf.Max(total + 24f, titleW), 120f);
            Art2D.Panel(box, "hud_panel", 20);
            Ui.Shadow(new Rect(box.x, box.y + 4f, box.width, 20f), title, sTinyC, Dim);

            var clicked = false;
            var e = Event.current;
            for (var i = 0; i < opts.Count; i++)
            {
                var sk = opts[i];
                var r = new Rect(x + i * 82f, box.y + 28f + Mathf.Abs(i - mid) * 6f, 72f, 72f);
                var has = lv >= sk.Unlock;
                PickBox(r, sk, sk == cur, has, false);
                if (r.Contains(Ui.Mouse))
                {
                    Ui.Tooltip = PickTip(sk, cur, lv, opts.Count);
                }
                // A click sends the pick only for a different option, but closes the fan either
                // way; break stops drawing the remaining boxes this pass.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    clicked = true;
                    if (sk != cur)
                    {
                        SendPick(w.Fam, fanSlot, sk);
                    }
                    fanSlot = -1;
                    break;
                }
            }
            // A click outside the fan and its key closes it, but not the click that opened it.
            if (!clicked && fanSlot >= 0 && e.type == EventType.MouseDown && Time.frameCount != fanFrame
                && !box.Contains(e.mousePosition) && !fanAnchor.Contains(e.mousePosition))
            {
                fanSlot = -1;
            }
        }

        /// <summary>
        /// Opens the fan as if the slot had been right-clicked, anchored at a 100-pixel pitch per
        /// slot from barX, the same pitch SkillSlotScreenForTest uses.
        /// </summary>
        public void DebugPickFan(int slot)
        {
            fanSlot = slot;
            fanFrame = Time.frameCount;
            fanAnchor = new Rect(barX + 100f * (slot + 1), barY, SlotSize, SlotSize);
        }

        Vector2 BarToScreen(Vector2 p)
        {
            // Applies the bar scale around the pivot at barX + 394 on the bottom edge Ui.H, the
            // same pivot DrawPickFan scales around, then Ui.Scale. With UiPrefs.Bar at 1, the
            // result is just p * Ui.Scale.
            var pivot = new Vector2(barX + 394f, Ui.H);
            return (pivot + (p - pivot) * UiPrefs.Bar) * Ui.Scale;
        }

        // Screen-space slot centers for tests. The HUD draws everything inside a scale matrix, so without this the tests fed
        // GUI coordinates to ClickAt, which reads Screen pixels. These undo the matrix exactly.
        public Vector2 SkillSlotScreenForTest(int n)
        {
            if (n < 0)
            {
                // Negative n maps to the three slots left of barX, 74 px apart: -1 gives x = barX
                // - 59, and -3 gives barX - 207.
                var show = 3 + n; // -1 attack, -2 cooldown, -3 potion
                return BarToScreen(new Vector2(barX - 17f - (3 - show) * 74f + 32f, barY + 44f));
            }
            // Slot centers sit on a 100-pixel pitch, offset 44 into each slot.
            return BarToScreen(new Vector2(barX + 100f * n + 44f, barY + 44f));
        }
        public Rect PanelScreenForTest()
        {
            // The 1320 by 800 panel shrinks to fit with a 24-pixel margin and never grows past 1.
            // When scaled, its top is centered; otherwise it is the smaller of 110 and the
            // centered top plus 40. The result is scaled around the panel center, then by
            // Ui.Scale.
            var scale = Mathf.Min(1f, (Ui.H - 24f) / 800f, (Ui.W - 24f) / 1320f);
            var panel = new Rect(Ui.W / 2f - 660f, scale < 1f ? (Ui.H - 800f) / 2f : Mathf.Min(110f, (Ui.H - 800f) / 2f + 40f), 1320f, 800f);
            var c = panel.center;
            return new Rect((c.x - 660 * scale) * Ui.Scale, (c.y - 400 * scale) * Ui.Scale, 1320f * scale * Ui.Scale, 800f * scale * Ui.Scale);
        }

        public Vector2 FanOptionScreenForTest(int i, int count)
        {
            // Repeats DrawPickFanInner's layout; adding 36 lands in the middle of a 72-pixel box.
            var total = count * 72f + (count - 1) * 10f;
            var x = fanAnchor.center.x - total / 2f;
            var mid = (count - 1) / 2f;
            var fy = fanAnchor.y - 72f - EqCell;
            return BarToScreen(new Vector2(x + i * 82f + 36f, fy + 28f + Mathf.Abs(i - mid) * 6f + 36f));
        }

        public void DebugMasterySelect(string famId)
        {
            masterySel = famId;
        }

        // Q opens a list of every potion you own, to choose which one it drinks.
        public void OpenPotionPicker()
        {
            // Only raises PotionPicking and plays a sound; the list is rebuilt from the inventory
            // on each DrawPotionPicker call.
            PotionPicking = true;
            Sfx.Play("pick", 0.5f);
        }

        /// <summary>
        /// Esc or Q on key down closes the chooser before anything is drawn.
        /// </summary>
        void DrawPotionPicker()
        {
            var self = Net.I.Self;
            var e = Event.current;
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Q))
            {
                PotionPicking = false;
                e.Use();
                return;
            }
            pickIds.Clear();
            var counts = new Dictionary<string, int>();
            foreach (var it in self.Inv)
            {
                var d = GameData.Item(it.Id);
                if (d == null || d.Kind != "potion")
                {
                    continue;
                }
                // Each potion id gets one row; later stacks only add to its count, so stacks of 3
                // and 2 show a single row x5.
                if (!counts.ContainsKey(it.Id)) { counts[it.Id] = 0; pickIds.Add(it.Id); }
                counts[it.Id] += it.N;
            }
            // Sorted by Heal, strongest first, so pickIds[0] supplies the icon of the automatic
            // row.
            pickIds.Sort((a, b) => GameData.Item(b).Heal.CompareTo(GameData.Item(a).Heal));
            var cur = WeaponSystem.PotionPick;
            // A remembered potion that is no longer owned shows the automatic row as selected;
            // only the local copy is cleared, not WeaponSystem.PotionPick.
            if (cur != "" && !counts.ContainsKey(cur))
            {
                cur = "";
            }
            // Height is a 64-pixel header, 68 px per row (the automatic row plus one per potion)
            // and a 30-pixel footer: two potions give 64 + 3 * 68 + 30 = 298. The panel sits 200
            // px above the bottom but never above y = 20.
            var h = 64f + (pickIds.Count + 1) * 68f + 30f;
            var r = new Rect(Ui.W / 2f - 220, Mathf.Max(20f, Ui.H - 200 - h), 440, h);
            Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0, 0, 0, 0.25f));
            Art2D.Panel(r, "hud_panel", 20);
            Ui.Shadow(new Rect(r.x + 24, r.y + 14, 392, 32), "<b>Qual poção o Q usa?</b>", Ui.H2, Ivory);

            var y = r.y + 58f;
            // Row draws one entry at the captured y and advances it by 68, so rows stack in call
            // order. It returns true only on a left mouse-down over the row in this event.
            bool Row(string id, string title, string sub, string icon)
            {
                var row = new Rect(r.x + 20, y, 400, EqCell);
                var sel = id == cur;
                var hov = row.Contains(Ui.Mouse);
                Ui.Fill(row, sel ? new Color(0.62f, 0.48f, 0.18f, 0.55f) : hov ? new Color(1, 1, 1, 0.08f) : new Color(0, 0, 0, 0.35f));
                if (sel)
                {
                    Ui.Frame(row, Ui.Gold, 2f);
                }
                if (icon != null)
                {
                    Art2D.DrawFit(new Rect(row.x + 8, row.y + 6, 50, 50), icon);
                }
                Ui.Shadow(new Rect(row.x + 70, row.y + 6, row.width - 80, 28), title, Ui.Body, Color.white);
                Ui.Shadow(new Rect(row.x + 70, row.y + 32, row.width - 80, 24), "<size=14>" + sub + "</size>", Ui.Body, Dim);
                y += 68f;
                return e.type == EventType.MouseDown && e.button == 0 && hov;
            }

            // The automatic choice is stored as an empty id.
            if (Row("", "Automática (a que mais cura)", "Usa sempre a poção mais forte que você tiver",
                pickIds.Count > 0 ? Art2D.ItemIcon(GameData.Item(pickIds[0])) : "potion_1"))
            {
                WeaponSystem.PotionPick = "";
                PotionPicking = false;
                Sfx.Play("pick", 1f);
                e.Use();
                return;
            }

            foreach (var id in pickIds)
            {
                var d = GameData.Item(id);
                if (Row(id, d.Name + "  <size=15><color=#ffd060>x" + counts[id] + "</color></size>", "Cura " + d.Heal + " de vida", Art2D.ItemIcon(d)))
                {
                    WeaponSystem.PotionPick = id;
                    PotionPicking = false;
                    Sfx.Play("pick", 1f);
                    e.Use();
                    return;
                }
            }
            if (pickIds.Count == 0)
            {
                Ui.Shadow(new Rect(r.x + 24, y, 392, 30), "Você não tem poções.", Ui.Body, Dim);
            }
            Ui.Shadow(new Rect(r.x, r.yMax - 32, 440, 24), "<size=13>Toque rápido no Q bebe a escolhida  •  Esc fecha</size>", Ui.Center, Dim);
            // Runs after the rows, which return early on their own clicks, so only a mouse-down
            // outside the panel closes it here.
            if (e.type == EventType.MouseDown && !r.Contains(Ui.Mouse))
            {
                PotionPicking = false;
                e.Use();
            }
        }

        static string NumL(long n)
        {
            // Groups thousands the pt-BR way: 1234567 becomes "1.234.567".
            return n.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));
        }

        /// <summary>
        /// At most one decimal, with a dot turned into a comma: 2.5 becomes "2,5" and 3 becomes
        /// "3".
        /// </summary>
        static string F1(float v) => v.ToString("0.#").Replace('.', ',');
        /// <summary>
        /// Values below 1 keep up to two decimals: 0.05 becomes "0,05", while 1.5 becomes "1,5".
        /// </summary>
        static string F2(float v) => v.ToString(v < 1f ? "0.0#" : "0.#").Replace('.', ',');

        static MasteryEntry SpecEntryOf(SelfState s, string id)
        {
            // A linear search; a missing id or a null Spec yields a new level-0 entry that is not
            // added to Spec.
            if (s.Spec != null)
            {
                foreach (var e in s.Spec)
                {
                    if (e.Id == id)
                    {
                        return e;
                    }
                }
            }
            return new MasteryEntry { Id = id, Lv = 0 };
        }

        static float SpecPct(MasteryEntry me)
        {
            // Full at the cap; otherwise Xp over the XP needed, such as 150 of 600 giving 0.25,
            // and 0 when the need is not positive.
            if (me.Lv >= Rules.SpecCap) { return 1f; }
            var need = Rules.XpToNext(me.Lv);
            return need > 0 ? (float)me.Xp / need : 0f;
        }

        static string SpecXp(MasteryEntry me)
        {
            // Shows "xp / need" below the cap, the not-yet-used text at level 0, and the max text
            // at the cap.
            return me.Lv < Rules.SpecCap
                ? (me.Lv > 0 ? me.Xp + " / " + Rules.XpToNext(me.Lv) : "ainda não usada")
                : "máx.";
        }

        /// <summary>
        /// Singular only for exactly 1, so 0 becomes "0 pontos".
        /// </summary>
        static string Pts(int n) => n + (n == 1 ? " ponto" : " pontos");

        // The craft badge for a recipe: which specialization it grows and the level in it. Empty for the unspecialized trades.
        static int CraftSpecLv(SelfState self, RecipeDef rec) => self.SpecOf(GameData.SpecCraftId(rec));

        static string CraftSpecText(SelfState self, RecipeDef rec)
        {
            var sp = GameData.SpecCraftId(rec);
            // Empty when the recipe has no specialization id; otherwise the level plus a bullet,
            // ready to prefix the rest of the line.
            return sp == null ? "" : "<color=#d9b3ff>Especialização " + self.SpecOf(sp) + "</color>  •  ";
        }

        /// <summary>
        /// Empty for zero or negative fame.
        /// </summary>
        public static string FameSuffix(long fame) => fame > 0L ? "  •  Fama " + NumL(fame) : "";

        // The Poder breakdown of an item: tier base (100 x tier), quality bonus, the mastery bonus and the specialization bonus.
        public static string PowerText(SelfState self, ItemDef d, int quality, int mastery)
        {
            // Quality is clamped to 0..3 before it indexes QualityName and QualityPower. The
            // displayed terms are 100 per tier and 2 per mastery level: tier 4, quality 0, mastery
            // 10 and sp 12.4 read "T4 400 + Maestria 20 + Especialização 12".
            var q = Mathf.Clamp(quality, 0, 3);
            var sp = GameData.SpecPower(self.Spec, d);
            var skill = self.SpecOf(GameData.SpecCombatId(d));
            var power = Rules.ItemPower(d.Tier, q, mastery, sp);
            var s = "\n<size=14><color=#aab4c0>Poder " + power + " = T" + d.Tier + " " + (100 * d.Tier)
                + (q > 0 ? " + " + Rules.QualityName[q] + " " + Rules.QualityPower[q] : "")
                + " + Maestria " + (mastery * 2) + " + Especialização " + Mathf.RoundToInt(sp) + "</color></size>";
            // The damage percent is PowerMul minus 1, times 100, so a multiplier of 1.06 shows
            // "+6%".
            s += "\n<size=14><color=#d9b3ff>Especialização " + skill + "</color>: +" + F1(sp) + " de Poder (dano +"
                + F1((Rules.PowerMul(d.Tier, sp) - 1f) * 100f) + "%)</size>";
            return s;
        }

        // The line under the description: the specialization bonus.
        public static string SpecText(SelfState self, ItemDef d)
        {
            // Empty for items without a combat specialization; otherwise it uses the same percent
            // formula, labelled as life and armor.
            var skill = GameData.SpecCombatId(d);
            if (skill == null)
            {
                return "";
            }
            var sp = GameData.SpecPower(self.Spec, d);
            return "\n<size=14><color=#d9b3ff>Especialização " + self.SpecOf(skill) + "</color>: +" + F1(sp) + " de Poder (vida e armadura +"
                + F1((Rules.PowerMul(d.Tier, sp) - 1f) * 100f) + "%)</size>";
        }
        public void SetMasteryTabForTest(int tab)
        {
            // Clamped to the three tabs, 0..2.
            masteryTab = Mathf.Clamp(tab, 0, 2);
        }

        public int MasteryTabForTest => masteryTab;
        public void ArmLearnForTest(string id, bool spec = false)
        {
            // Uses the same "s:" and "m:" key prefixes as LearnButton, so the test arms one
            // specific button.
            learnArm = (spec ? "s:" : "m:") + id;
            learnArmT0 = Time.unscaledTime; // the timer is real seconds, so a test arms it against unscaledTime
        }
        public void ResetLearnHintForTest()
        {
            learnHintSig = ""; learnHintNext = 0f; learnHintCheck = 0f;
        }

        // Fame and Learning sit on the tab strip, on whichever tab is open: a point is spent wherever the bar is.
        void MasteryHeader(Rect b, SelfState self)
        {
            // LineStyles runs first because lineBody is measured and drawn below.
            LineStyles();
            if (rightSmall == null)
            {
                rightSmall = new GUIStyle(Ui.Small) { alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Clip };
            }
            // The strip sits EqCell above b, outside the rectangle it was given.
            var y = b.y - EqCell;
            var tw = 38f;
            var w = 126f;
            var gap = 6f;
            var right = b.xMax - 50f;
            for (var i = 0; i < 3; i++)
            {
                // The three tabs are right-aligned, ending at b.xMax - 50: tab i starts at right -
                // (3 - i) * 126 - (2 - i) * 6, so tab 2 starts at right - 126. Switching tabs
                // disarms any learn button.
                if (Ui.Button(new Rect(right - (3 - i) * w - (2 - i) * gap, y, w, tw), "<size=16>" + MasteryTabs[i] + "</size>", masteryTab == i, true))
                {
                    masteryTab = i;
                    learnArm = "";
                }
            }

            // Fame and learning share the left of the strip: the numbers the LEARN buttons spend sit with the buttons.
            // Plain marks stand in when the icons are missing.
            var fameLeft = b.x + 176f;
            // The learning text stretches up to 12 px left of the tabs, but is never narrower than
            // 60.
            var buttonsLeft = right - 3 * w - 2 * gap - 12f;
            var fameIcon = new Rect(fameLeft, y + 6f, 26, 26);
            // When Art2D.Draw reports failure, a framed gold square takes the icon's place.
            if (!Art2D.Draw(fameIcon, "ic_fame"))
            {
                var fameDot = new Rect(fameIcon.x + 6, fameIcon.y + 6, 14, 14);
                Ui.Fill(fameDot, Ui.Gold);
                Ui.Frame(fameDot, new Color(0, 0, 0, 0.6f), 1f);
            }
            var fameText = "<size=16>Fama total <b><color=#ffd27a>" + NumL(self.Fame) + "</color></b></size>";
            // The fame label is capped at 270 px so the learning text can start right after it.
            var fameW = Mathf.Min(lineBody.CalcSize(new GUIContent(L.T(fameText))).x + 8f, 270f);
            Ui.Label(new Rect(fameLeft + 30f, y, fameW, tw), fameText, lineBody);
            if (new Rect(fameLeft, y, fameW + 30f, tw).Contains(Ui.Mouse))
            {
                Ui.Tooltip = "<b>Fama</b>\nTudo o que você faz rende Fama: abater monstros e inimigos, coletar, fabricar, refinar, colher, abrir baús e ler Tomos de Sabedoria. " +
                    "A Fama total é a soma de toda a fama que o personagem já ganhou.\n" +
                    "Marcos de Fama total dão Pontos de Aprendizado: " + FameMarksText(self) + ".";
            }

            var learnLeft = fameLeft + 30f + fameW + 16f;
            var learnIcon = new Rect(learnLeft, y + 6f, 26, 26);
            if (!Art2D.Draw(learnIcon, "ic_learn"))
            {
                var moon = new Rect(learnIcon.x + 6, learnIcon.y + 6, 14, 14);
                Ui.Fill(moon, new Color(0.5f, 0.78f, 1f));
                Ui.Frame(moon, new Color(0, 0, 0, 0.6f), 1f);
            }
            var learnText = "<size=16>Pontos de Aprendizado <b><color=#7fc8ff>" + NumL(self.Learn) + "</color></b> / " + NumL(self.LearnMax)
                + "  <color=#9aa6b5>(+" + self.LearnPerDay + " por dia)</color></size>";
            var learnArea = new Rect(learnLeft + 30f, y, Mathf.Max(60f, buttonsLeft - learnLeft - 30f), tw);
            Ui.Label(learnArea, learnText, lineBody);
            // The hover area includes the icon as well as the label.
            if (new Rect(learnLeft, y, learnArea.width + 30f, tw).Contains(Ui.Mouse))
            {
                Ui.Tooltip = "<b>Pontos de Aprendizado</b>\nQuando um nível de maestria ou de especialização já tem "
                    + Mathf.RoundToInt(Rules.LearnMinPct * 100f) + "% da fama, os pontos completam o resto na hora: 1 ponto a cada " + Rules.LearnXpPerPoint + " de fama que falta.\n" +
                    "Você ganha " + Rules.LearnPerDayPremium + " pontos por dia com Premium e " + Rules.LearnPerDayFree +
                    " sem, mesmo desconectado, até " + NumL(Rules.LearnMax) + ".";
            }
        }

        // Each fame mark with the points it gives, the reached marks in green.
        static string FameMarksText(SelfState self)
        {
            var s = "";
            // The loop stops at the shorter of the two arrays; marks the player has reached are
            // green.
            for (var i = 0; i < Rules.FameMarks.Length && i < Rules.FameMarkLearn.Length; i++)
            {
                s += (i > 0 ? ", " : "")
                    + (self.Fame >= Rules.FameMarks[i] ? "<color=#70e080>" : "<color=#d8dce4>")
                    + NumL(Rules.FameMarks[i]) + " → " + Rules.FameMarkLearn[i] + "</color>";
            }
            return s;
        }

        // Spend learning banked from fame to finish a level. Double tap is the confirm. The tooltip carries what the
        // points buy, and the button disables visibly with too few.
        void LearnButton(Rect r, string id, bool spec, MasteryEntry me, SelfState self, string what = null)
        {
            // Draws nothing when Rules.LearnOk refuses; mastery uses a cap of 100 and
            // specializations use Rules.SpecCap.
            if (!Rules.LearnOk(me.Lv, me.Xp, spec ? Rules.SpecCap : 100))
            {
                return;
            }
            var cost = Rules.LearnCost(me.Lv, me.Xp);
            var can = self.Learn >= cost;
            var key = (spec ? "s:" : "m:") + id;
            // The first click stores the key and the time; a second click within 4 real seconds
            // sends the request. Arming holds only while the points suffice, and unscaledTime
            // keeps the window unaffected by game time scaling.
            var armed = can && learnArm == key && Time.unscaledTime - learnArmT0 < 4f;
            var label = what != null ? "<size=13>" + (armed ? "Confirmar: " + Pts(cost) : "Aprender " + what + " (" + Pts(cost) + ")") + "</size>"
                : "<size=14>" + (armed ? "Confirmar (" + cost + ")" : "Aprender (" + cost + ")") + "</size>";
            if (Ui.Button(r, label, armed, can))
            {
                if (armed)
                {
                    // Sends 1 for a specialization and 0 for mastery; clearing learnArm means
                    // another click starts over at arming.
                    Net.I.Send("learn", id, spec ? 1 : 0);
                    learnArm = "";
                    Sfx.Play("pick", 1f);
                }
                else
                {
                    learnArm = key;
                    learnArmT0 = Time.unscaledTime;
                }
            }
            if (r.Contains(Ui.Mouse))
            {
                // The remaining fame is clamped at 0.
                Ui.Tooltip = "<b>Aprender</b>\nCompleta o nível " + me.Lv + " → " + (me.Lv + 1) + " com " + Pts(cost)
                    + " de Aprendizado (faltam " + Mathf.Max(0, Rules.XpToNext(me.Lv) - me.Xp) + " de fama)."
                    + (can ? "\nToque duas vezes para confirmar." : "\n<color=#ff8a78>Você tem " + self.Learn + ": faltam pontos.</color>");
            }
        }

    }
}
