/*
 * Draws the downed screen and runs an immediate-mode press, drag, drop and scroll system for item
 * grids, equipment cells and bank tab labels; it also builds backpack header text and tooltip text
 * for offhands and loadouts. DragFrame clears the zone list. SlotGrid, EquipCell and TabDropZone
 * then register DropZones and start presses through PressStart. DragTick advances the shared press
 * state (press, pKey, pKind, pMoved, pLong, dragging, pScroll, pBar) on drag, release and repaint.
 * On release while dragging, Drop hit-tests the zones registered since the last DragFrame through
 * ZoneAt and sends the matching network command.
 */
namespace Tides
{
    using System.Globalization;
    using UnityEngine;

    public sealed partial class Hud
    {
        // Tela de derrubado: texto, botões e um anel com o tempo que resta até o socorro.
        private void DrawDowned()
        {
            var self = Net.I.Self;
            // left is clamped to zero so the countdown and ring never go negative.
            float now = Time.time, left = Mathf.Max(0, downEndAt - now), cx = Ui.W / 2;
            // pulse swings between 0 and 1 about 0.83 times a second, so the vignette alpha runs
            // 0.55 to 0.85 and the fallback frame alpha 0.35 to 0.60.
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * 5.2f);
            Ui.Fill(new Rect(0, 0, Ui.W, Ui.H), new Color(0.10f, 0, 0, 0.30f));
            // When Art2D.Draw returns false, a red frame 26 thick is drawn instead, with the same
            // pulsing alpha.
            if (!Art2D.Draw(new Rect(0, 0, Ui.W, Ui.H), "vignette_damage", new Color(1, 1, 1, 0.55f + 0.30f * pulse)))
                Ui.Frame(new Rect(0, 0, Ui.W, Ui.H), new Color(0.8f, 0.05f, 0.05f, 0.35f + 0.25f * pulse), 26);
            // anel de socorro: vermelho vazando pra preto conforme o tempo esgota
            var ring = new Vector2(cx, 250);
            // Fraction of the downed time still left, e.g. 12 s left of DownMax 30 gives 0.4; a
            // DownMax of zero or less gives 0 instead of dividing by zero.
            float frac = self.DownMax > 0 ? left / self.DownMax : 0f;
            DownRing(ring, 74, frac, DownRed, new Color(0, 0, 0, 0.55f), 60, 5, 14);
            DownIcon(new Rect(cx - 26, ring.y - 44, 52, 52), "ic_down", "!", DownRed);
            // Seconds are rounded up, so 0.2 s left still shows 1 and 0 appears only when left is
            // exactly zero.
            Ui.Shadow(new Rect(cx - 100, ring.y + 8, 200, TreeGap), "<size=30><b>" + Mathf.CeilToInt(left) + "</b></size>", Ui.Center, Color.white);
            Ui.Label(new Rect(0, 345, Ui.W, 80), "DERRUBADO", Ui.Title);
            Ui.Shadow(new Rect(0, 425, Ui.W, 30), "aguardando socorro", Ui.Center, Ivory);
            // DownFinish selects the text: with it, enemies can finish and the player gets up
            // alone; without it, the player returns to the safe point with durability loss.
            Ui.Label(new Rect(cx - 520, 462, 1040, 60), self.DownFinish
                ? "Um aliado pode levantar você. Um inimigo pode finalizar. Se ninguém vier, você se levanta sozinho com pouca vida."
                : "Um aliado pode levantar você. Se ninguém vier, você volta ao ponto seguro e o equipamento perde durabilidade.", Ui.Center);
            // Looks for a channel whose target is this player; a "finish" channel replaces any
            // channel already picked, otherwise the first one met in enumeration order is kept.
            DownChan chan = null; int chanId = 0;
            foreach (var kv in downChans)
                if (kv.Value.Target == Net.I.MyId) if (chan == null || kv.Value.Kind == "finish") { chan = kv.Value; chanId = kv.Key; }
            if (chan != null)
            {
                bool revive = chan.Kind == "revive";
                // The channel's dictionary key is used as the channeler's entity id; a missing
                // entity registry or entity falls back to the name "Alguém".
                EntityView der = Game.I.Entities ? Game.I.Entities.Get(chanId) : null;
                string nm = der ? der.Name : "Alguém", act = revive ? " está levantando você" : " está finalizando você!";
                // Progress of the channel from its start time, e.g. T0 10, Dur 4 and now 11 give
                // 0.25; the clamp holds the bar at full once the duration has passed.
                float f = Mathf.Clamp01((now - chan.T0) / chan.Dur);
                BarOutlined(new Rect(cx - 260, 530, 520, 30), f, revive ? "cast_fill_heal" : "cast_fill", "<size=17><b>" + nm + act + "</b></size>", revive ? DownGreen : DownRed);
            }
            // The confirmation state lasts only while finishing is enabled and now is at most 4 s
            // after downGiveAskT.
            bool confirm = self.DownFinish && now - downGiveAskT <= 4f;			// segunda apertada dentro de 4s confirma
            if (confirm)
                Ui.Shadow(new Rect(cx - 520, 572, 1040, 28), "Desistir aqui é morrer: o inventário fica no chão. Aperte R de novo para confirmar.", Ui.Center, new Color(1, 0.85f, 0.4f));
            // AskGiveUp is called on each click in both states; the label and the last button
            // argument are the only things that change with confirm.
            if (Ui.Button(new Rect(cx - 170, 606, 340, 60), "<size=22>" + (confirm ? "Confirmar desistência  [R]" : "Desistir  [R]") + "</size>", confirm)) AskGiveUp();
            Ui.Shadow(new Rect(cx - 520, 674, 1040, 24), "<size=15>Enter: chat  •  segure o botão direito do mouse para olhar em volta</size>", Ui.Center, new Color(1, 1, 1, 0.75f));
        }

        // ---------------- drag & drop ----------------
        // No celular o mouse-hover nunca avisa nada, então o texto da dica precisa ficar
        // por segundos depois do dedo sair. No PC a dica segue o botão.
        private static bool Touchy { get { return Application.isMobilePlatform || Input.touchCount > 0; } }

        /// <summary>
        /// Must run at the start of each GUI pass: clearing zones means ZoneAt sees only zones
        /// registered in this pass. Switching panels mid-press ends the press without leaving a
        /// tip, and any mouse down hides a tip still lingering.
        /// </summary>
        private void DragFrame()
        {
            zones.Clear();
            if (press && pPanel != Panel) PressEnd(false);                              // mudou de painel
            if (Event.current.type == EventType.MouseDown) tipUntil = 0f;               // clicar apaga a dica que ficou
        }

        /// <summary>
        /// Snapshots everything about a new press. pT0 uses unscaled time so the long-press and
        /// swipe timers keep running when time scale changes. pFrame feeds the released-elsewhere
        /// check in DragTick. pScroll0 keeps the grid scroll at press time so touch scrolling can
        /// be computed from the total finger offset.
        /// </summary>
        private void PressStart(string key, DragKind kind, int tab, int index, string slot, ItemStack item, Vector2 m, DropZone z, bool bar)
        {
            press = true;
            pKey = key; pKind = kind; pTab = tab; pIndex = index; pSlot = slot; pItem = item; pStart = m;
            pZone = z; pBar = bar; pT0 = Time.unscaledTime; pFrame = Time.frameCount;
            pScroll0 = z != null ? z.Scroll : 0f; pTouch = Touchy; pPanel = Panel;
            // All gesture flags start cleared, and tipUntil is zeroed so a sticky tip from an
            // earlier press disappears.
            pMoved = pLong = pScroll = dragging = false;
            tipUntil = 0f;
        }

        private void PressEnd(bool keepTip = true)
        {
            // Only a long, unmoved press on an item leaves its description showing for TipStick
            // seconds after release; DragFrame passes keepTip false so panel changes leave nothing
            // behind.
            if (keepTip && press && pLong && !pMoved && pItem != null)               // segurar no celular mostra a descrição
            {
                tipText = Ui.Describe(pItem);
                tipUntil = Time.unscaledTime + TipStick;
            }
            // Clears the flags and references; pKind, pTab and pIndex keep their old values, but
            // press is false afterwards.
            press = pMoved = pLong = pScroll = pBar = dragging = false; pItem = null; pZone = null; pKey = null; pSlot = null;
        }

        /// <summary>
        /// Maps a screen point to a cell index in the scrolled virtual grid. Columns are clamped to
        /// the last one, so the gap right of the grid counts as the last column. Example: View at
        /// (100,200), Step 82, Cols 5, Scroll 41, m (270,250) gives lx 170, column 2; ly 91, row 1;
        /// index 7. The result can exceed Total-1, so callers bound it.
        /// </summary>
        private static int CellAt(DropZone z, Vector2 m)                            // célula da grade virtual no cursor
        {
            if (z == null || !z.View.Contains(m)) return -1;
            float lx = m.x - z.View.x, ly = m.y - z.View.y + z.Scroll;
            int col = Mathf.Clamp((int)(lx / z.Step), 0, z.Cols - 1);
            return Mathf.Max(0, (int)(ly / z.Step)) * z.Cols + col;
        }

        private DropZone ZoneAt(Vector2 m)
        {
            // Searching from the end returns the topmost zone when views overlap.
            for (int i = zones.Count - 1; i >= 0; i--) if (zones[i].View.Contains(m)) return zones[i];          // quem foi desenhado por último é mais em cima
            return null;
        }

        private void BarScroll(Vector2 m)                                           // arrastar a barra = rolar
        {
            var z = pZone; if (z == null || z.Max <= 0) return;
            // Thumb height is proportional to the visible fraction with a 36 px minimum, the same
            // formula SlotGrid uses to draw it, so the thumb stays under the cursor.
            float th = Mathf.Max(36, z.View.height * z.View.height / z.Content);
            float track = z.View.height - th;
            // Centres the thumb on the cursor. Example: view height 300, content 900 gives th 100
            // and track 200; the mouse 150 px below the top gives (150-50)/200 = 0.5, times Max
            // 600 = scroll 300.
            gridScroll[z.Key] = track <= 0 ? 0 : Mathf.Clamp01((m.y - z.View.y - th / 2) / track) * z.Max;
        }

        // Grade rolável: desenha célula a célula. Devolve o índice em que o mouse APERTOU e SOLTOU sem
        // arrastar, ou -1.
        private int SlotGrid(string key, Rect view, System.Collections.Generic.List<ItemStack> items, int cap, int cols, int sel, DragKind kind, int tab = 0, float size = 76f)
        {
            // The grid hit-tests the current event itself and also registers a DropZone that
            // DragTick and Drop read later in the pass.
            var e = Event.current;
            items = items ?? NoItems;
            // Step is the cell size plus a 6 px gap.
            float step = size + 6;
            // total never falls below the item count, so items past the cap still get cells.
            int used = items.Count, total = Mathf.Max(cap, used);
            // With no cap the grid fills the view with whole rows, e.g. height 300 and step 82
            // give floor(306/82) = 3 rows of empty cells.
            if (cap <= 0) total = Mathf.Max(total, cols * Mathf.FloorToInt((view.height + 6) / step));             // sem teto: cabe pelo menos uma fileira
            int rows = Mathf.CeilToInt(total / (float)cols);
            // Content height drops the trailing gap; max is how far it can scroll, zero when it
            // fits.
            float content = rows * step - 6, max = Mathf.Max(0, content - view.height);
            // The stored scroll is clamped to the current max and written back, because the
            // content can shrink between frames.
            float sc; float scroll = gridScroll.TryGetValue(key, out sc) ? Mathf.Clamp(sc, 0, max) : 0;
            gridScroll[key] = scroll;
            var z = new DropZone { Key = key, Kind = kind, Tab = tab, View = view, Cols = cols, Step = step, Cell = size, Scroll = scroll, Max = max, Content = content, Count = used, Total = total };
            zones.Add(z);
            // The grab area for the scrollbar is 22 px wide, wider than the 8 px track drawn
            // below.
            var bar = new Rect(view.xMax + 2, view.y, 22, view.height);
            int soldOn = -1;															// índice em que o mouse APERTOU e SOLTOU sem arrastar

            // The wheel scrolls 20 px per delta unit over the view or the bar, and only when there
            // is something to scroll.
            if (e.type == EventType.ScrollWheel && max > 0 && (view.Contains(e.mousePosition) || bar.Contains(e.mousePosition)))
            { gridScroll[key] = Mathf.Clamp(scroll + e.delta.y * 20, 0, max); e.Use(); }
            else if (e.type == EventType.MouseDown && e.button == 0 && !press)
            {
                // A press on an empty cell starts with DragKind.None and index -1, so it can later
                // scroll the grid but never drag an item.
                if (view.Contains(e.mousePosition))
                {
                    int i = CellAt(z, e.mousePosition);
                    var st = i >= 0 && i < used ? items[i] : null;
                    PressStart(key, st != null ? kind : DragKind.None, tab, st != null ? i : -1, null, st, e.mousePosition, z, false);
                    e.Use();
                }
                else if (max > 0 && bar.Contains(e.mousePosition)) { PressStart(key, DragKind.None, tab, -1, null, null, e.mousePosition, z, true); BarScroll(e.mousePosition); e.Use(); }
            }
            else if (e.type == EventType.MouseUp && press && pKey == key && !dragging && !pScroll && !pBar)
            {
                // A tap counts only if it was short and unmoved and the index is still inside the
                // list, which may have shrunk since the press.
                if (!pLong && !pMoved && pIndex >= 0 && pIndex < used) soldOn = pIndex;
                PressEnd();
                e.Use();
            }

            bool over = view.Contains(Ui.Mouse);
            // The cells may set Ui.Tooltip while drawing; the previous value is kept so it can be
            // restored below.
            string prevTip = Ui.Tooltip;
            GUI.BeginClip(view);
            // lastRow is really an exclusive cell index. Example: scroll 100, step 82, height 300,
            // cols 5 give firstRow 1 and lastRow min(total, ceil(400/82)*5 = 25), so cells 5 to 24
            // are drawn.
            int firstRow = Mathf.Clamp((int)(scroll / step), 0, rows), lastRow = Mathf.Min(total, Mathf.CeilToInt((scroll + view.height) / step) * cols);
            for (int i = firstRow * cols; i < lastRow; i++)                           // só as visíveis, em coords locais (0,0)
            {
                // Positions are local to the clip, offset upward by the scroll.
                var r = new Rect((i % cols) * step, (i / cols) * step - scroll, size, size);
                var st = i < used ? items[i] : null;
                if (dragging && pKey == key && pIndex == i) st = null;                // o original some enquanto arrasta
                Ui.ItemSlot(r, st, false);
                // Items stored beyond a positive cap get a red frame.
                if (cap > 0 && i >= cap && i < used) Ui.Frame(r, Ui.Red, 2);         // excesso acima do teto: só alerta
                if (i == sel && st != null) Ui.Frame(r, Color.white, 3);
            }
            GUI.EndClip();
            if (!over || Touchy || press) Ui.Tooltip = prevTip;                       // fora da grade, no toque ou apertando: a dica das células não vale

            if (max > 0)
            {
                var track = new Rect(view.xMax + 6, view.y, 8, view.height);
                Ui.Fill(track, new Color(0, 0, 0, 0.45f));
                // Same thumb formula as BarScroll; its y follows scroll/max along the free track.
                float th = Mathf.Max(36, view.height * view.height / content);
                float ty = view.y + (view.height - th) * (scroll / max);
                // The thumb is solid gold only while this grid's press is a touch scroll or a bar
                // drag.
                bool drag = press && pKey == key && (pScroll || pBar);
                Ui.Fill(new Rect(track.x, ty, track.width, th), drag ? Ui.Gold : new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.55f));
            }
            return soldOn;
        }

        // Célula de equipamento: devolve true no clique sem arrastar; com drag, apertar pode puxar o item pra fora.
        private bool EquipCell(Rect cell, string slot, ItemStack st, bool drag)
        {
            var e = Event.current;
            // The "eq:" key keeps equipment presses apart from grid keys, since release handling
            // compares pKey.
            string key = "eq:" + slot;
            bool clicked = false;
            bool holds = st != null && !st.Empty;
            // The zone has no grid fields, so Drop never computes a cell for it and sends an empty
            // slot.
            zones.Add(new DropZone { Key = key, Kind = DragKind.Equip, Slot = slot, View = cell });
            // Presses start only when dragging is allowed; an empty cell gets DragKind.None so it
            // cannot be dragged.
            if (drag && e.type == EventType.MouseDown && e.button == 0 && !press && cell.Contains(e.mousePosition))
            { PressStart(key, holds ? DragKind.Equip : DragKind.None, 0, -1, slot, holds ? st : null, e.mousePosition, null, false); e.Use(); }
            else if (e.type == EventType.MouseUp && press && pKey == key && !dragging)
            { clicked = holds && !pLong && !pMoved; PressEnd(); e.Use(); }
            // While this cell's item is being dragged it is drawn empty, and the slot art shows
            // through.
            bool fly = dragging && pKey == key;
            string prevTip = Ui.Tooltip;
            Ui.ItemSlot(cell, fly ? null : st, false);
            if (Touchy || press) Ui.Tooltip = prevTip;
            // slot vazio (ou com o item voando) mostra o desenho do slot
            if (!holds || fly)
                Art2D.Draw(cell, Art2D.EquipSlot(slot), new Color(1, 1, 1, 0.9f));
            return clicked;
        }

        /// <summary>
        /// TabBtn makes Drop treat the label as a whole tab with no cell, and makes DrawDropHint
        /// frame the full label.
        /// </summary>
        private void TabDropZone(Rect r, int tab)                                  // rótulos das abas: soltar em cima manda pra aquela aba
        { zones.Add(new DropZone { Key = "tab" + tab, Kind = DragKind.Bank, Tab = tab, View = r, TabBtn = true }); }

        private void DragTick()
        {
            var e = Event.current;
            // Without a press, only the sticky tip is handled, written on repaint until tipUntil
            // passes.
            if (!press)                                                             // a dica aparece alguns segundos depois do dedo sair (o celular não tem hover)
            {
                if (e.type == EventType.Repaint && Time.unscaledTime < tipUntil) Ui.Tooltip = tipText;
                return;
            }
            switch (e.type)
            {
                case EventType.MouseDrag:
                    {
                        var drag = e.mousePosition - pStart;
                        // The move threshold is crossed at most once per press, so the
                        // drag-or-scroll decision is made a single time.
                        if (!pMoved && drag.magnitude > DragSlop)
                        {
                            pMoved = true;
                            // A touch moving mostly vertically within SwipeSec counts as a swipe,
                            // e.g. offset (10,40): 40 > 1.5 × 10, so it scrolls.
                            bool swipe = pTouch && Time.unscaledTime - pT0 < SwipeSec && Mathf.Abs(drag.y) > 1.5f * Mathf.Abs(drag.x);     // passar rápido na vertical rola, não puxa
                            if (!pBar)
                            {
                                // Presses on items that are not swipes become drags; otherwise a
                                // press inside a grid becomes a scroll; bar presses become
                                // neither.
                                if (pKind != DragKind.None && !swipe) { dragging = true; Sfx.Play("pick", 0.35f); }
                                else if (pZone != null) pScroll = true;             // aperto em cima do grid rola, não pega
                            }
                        }
                        // Touch scroll moves opposite the finger from the press-time scroll, e.g.
                        // pScroll0 200 and drag.y 50 give 150, clamped to 0..Max.
                        if (pScroll && pZone != null) gridScroll[pZone.Key] = Mathf.Clamp(pScroll0 - drag.y, 0, pZone.Max);
                        else if (pBar) BarScroll(e.mousePosition);
                        e.Use();
                        break;
                    }
                case EventType.MouseUp:
                    // Drop receives the topmost zone under the release point, possibly null.
                    if (dragging) Drop(ZoneAt(e.mousePosition), e.mousePosition);
                    PressEnd();
                    e.Use();
                    break;
                case EventType.Repaint:
                    // If the button is no longer held more than two frames after the press, the
                    // release was missed and the press ends without leaving a tip.
                    if (!Input.GetMouseButton(0) && Time.frameCount > pFrame + 2) { PressEnd(false); break; }   // soltou fora da janela/foco
                    // A press held 0.5 s on an item without moving becomes a long press, which
                    // shows the description while held and after release.
                    if (!pMoved && !pLong && pItem != null && Time.unscaledTime - pT0 >= 0.5f) pLong = true;
                    if (pLong && !pMoved && pItem != null) Ui.Tooltip = Ui.Describe(pItem);                   // segurar no celular também mostra a info
                    // The dragged item follows the cursor as an 84 px cell at 0.9 alpha, raised 56
                    // px on touch so the finger does not hide it; the tooltip is cleared
                    // meanwhile.
                    if (dragging && pItem != null) { var mm = e.mousePosition; DrawDropHint(mm); float cube = 84; var fly = new Rect(mm.x - cube / 2, mm.y - cube / 2 - (pTouch ? 56 : 0), cube, cube); var col = GUI.color; GUI.color = new Color(1, 1, 1, 0.9f); Ui.ItemSlot(fly, pItem, false); GUI.color = col; Ui.Tooltip = ""; }
                    break;
            }
        }

        private void DrawDropHint(Vector2 m)                                       // destaca onde o item arrastado vai cair
        {
            var z = ZoneAt(m);
            // No highlight is drawn for trash zones.
            if (z == null || z.Kind == DragKind.Trash) return;
            if (z.Kind == DragKind.Equip)
            {
                // Only backpack items get a frame on equipment cells: gold when the item's slot
                // matches the cell, red otherwise.
                if (pKind != DragKind.Inv) return;
                var d = GameData.Item(pItem.Id);
                Ui.Frame(z.View, d != null && d.Slot == z.Slot ? Ui.Gold : Ui.Red, 3);      // dourado: o lugar dele é esse
                return;
            }
            if (z.TabBtn)
            {
                // A tab label is framed unless the item is equipment or comes from that same bank
                // tab.
                if (pKind != DragKind.Equip && (pKind != DragKind.Bank || z.Tab != pTab)) Ui.Frame(z.View, Ui.Gold, 3);
                return;
            }
            // Equipment being dragged is highlighted only over backpack grids, matching the one
            // case Drop handles for it.
            if (pKind == DragKind.Equip && z.Kind != DragKind.Inv) return;		// o equipamento só conversa com a mochila
            // The cell is bounded by Total-1, so pointing below the last row still highlights the
            // last cell.
            int c = Mathf.Min(CellAt(z, m), z.Total - 1); if (c < 0) return;
            var cell = new Rect(z.View.x + (c % z.Cols) * z.Step, z.View.y + (c / z.Cols) * z.Step - z.Scroll, z.Cell, z.Cell);
            // The frame is cropped to the visible part of the cell; slivers under 6 px are
            // skipped.
            float top = Mathf.Max(cell.y, z.View.y), bot = Mathf.Min(cell.yMax, z.View.yMax);		// rolada: só a parte visível da célula
            if (bot - top < 6) return;
            Ui.Frame(new Rect(cell.x, top, cell.width, bot - top), Ui.Gold, 3);
        }

        private void Drop(DropZone z, Vector2 m)
        {
            var self = Net.I.Self;
            if (z == null || pItem == null) return;
            // Equipment cells, trash and tab labels have no target cell, so toCell is -1 for them.
            int toCell = (z.Kind == DragKind.Equip || z.Kind == DragKind.Trash || z.TabBtn) ? -1 : CellAt(z, m);
            string toSlot = toCell >= 0 ? toCell.ToString() : "";                                  // célula de destino; "" quando não há célula
            switch (pKind)
            {
                case DragKind.Inv:
                    if (z.Kind == DragKind.Inv)
                    {
                        // The local list is reordered first; the server message and sound are sent
                        // only when Rules.Reorder returns true.
                        if (toCell >= 0 && toCell != pIndex && Rules.Reorder(self.Inv, pIndex, toCell)) { Net.I.Send("inv_move", null, pIndex, toCell); Sfx.Play("pick", 0.5f); }
                    }
                    else if (z.Kind == DragKind.Equip)
                    {
                        var d = GameData.Item(pItem.Id);
                        if (d != null && d.Slot == z.Slot) { Net.I.Send("equip", null, pIndex, 0); Sfx.Play("pick", 1f); }
                        else { int i = System.Array.IndexOf(SlotNames, d != null ? d.Slot : ""); Message(i >= 0 ? "Esse item vai no espaço " + SlotLabels[i] + "." : "Esse item não se equipa."); }
                    }
                    else if (z.Kind == DragKind.Bank) { Net.I.Send("bank_put", toSlot, pIndex, z.Tab); Sfx.Play("pick", 0.6f); }
                    else if (z.Kind == DragKind.Trash) AskTrash(pIndex);
                    break;
                case DragKind.Bank:
                    // bank_take passes the source tab and the target backpack cell, or "" when no
                    // cell was hit.
                    if (z.Kind == DragKind.Inv) { Net.I.Send("bank_take", toSlot, pIndex, pTab); Sfx.Play("pick", 0.6f); }
                    else if (z.Kind == DragKind.Bank && z.Tab == pTab && !z.TabBtn)
                    {
                        // Tab 100 refers to the House list; other values index Tabs, and an
                        // out-of-range tab leaves nothing to reorder locally.
                        var list = pTab == 100 ? self.House : pTab < self.Tabs.Count ? self.Tabs[pTab].Items : null;
                        if (toCell >= 0 && toCell != pIndex && list != null && Rules.Reorder(list, pIndex, toCell)) { Net.I.Send("bank_move", pTab.ToString(), pIndex, pTab, toSlot); Sfx.Play("pick", 0.5f); }
                    }
                    else if (z.Kind == DragKind.Bank && z.Tab != pTab) { Net.I.Send("bank_move", z.Tab.ToString(), pIndex, pTab, z.TabBtn ? "" : toSlot); Sfx.Play("pick", 0.6f); }
                    break;
                case DragKind.Equip:
                    if (z.Kind == DragKind.Inv) { Net.I.Send("unequip", pSlot, 0, 0, toSlot); Sfx.Play("pick", 1f); }
                    break;
            }
            // Any drop on a zone clears the selection; a null zone returns earlier and keeps it.
            selected = -1;
        }

        private static string SlotCount(int used, int max)                                                // "48/48": cabeçalho da mochila
        {
            // Red when over capacity, orange when exactly full, white otherwise, e.g. 48/48 orange
            // and 50/48 red.
            string col = used > max ? "#ff6050" : used >= max ? "#ffb040" : "#ffffff";
            return "<color=" + col + "><b>" + used + "/" + max + "</b></color>";
        }

        private static int InvMaxOf(SelfState s) { return s.InvMax <= 0 ? 48 : s.InvMax; }							// sem valor do servidor: 48

        /// <summary>
        /// Formats with invariant grouping and swaps the comma for a dot, e.g. 1234567 becomes
        /// "1.234.567".
        /// </summary>
        private static string SilverText(int v) { return v.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', '.'); }							// separador de milhar pt-BR

        private void InvHeader(Rect r, SelfState self, bool twoLines = false, float reserve = 0)
        {
            int need = InvMaxOf(self), used = self.Inv.Count;
            // With a reserve and no forced second line, the header first tries one line that
            // leaves reserve pixels free on the right.
            if (reserve > 0 && !twoLines)															// padrão: UMA linha, deixando livre o espaço reservado
            {
                string dim1 = "<b>Mochila</b>  <size=18>" + SlotCount(used, need) + " espaços   •   Carga " + self.Weight.ToString("0.0").Replace('.', ',') + " / " + self.MaxWeight.ToString("0") + " kg</size>" + (used > need ? "  <size=15>acima do limite: libere espaço</size>" : self.MailItems > 0 ? "  <size=15>•  " + self.MailItems + " itens no Correio</size>" : "");
                // The width is measured on the localized text in the H2 style; if it does not fit
                // beside the reserve, a smaller two-line version in Body is drawn instead.
                if (Ui.H2.CalcSize(new GUIContent(L.T(dim1))).x > r.width - reserve)													// não cabe numa linha: vira duas, menores
                {
                    string small = "<size=17><b>Mochila</b>  " + SlotCount(used, need) + " espaços</size>\n<size=14>Carga " + self.Weight.ToString("0.0").Replace('.', ',') + " / " + self.MaxWeight.ToString("0") + " kg";
                    if (used > need) small += "  <color=#ff6050>acima do limite</color>";
                    else if (self.MailItems > 0) small += "  <color=#ffd060>•  " + self.MailItems + (self.MailItems == 1 ? " item" : " itens") + " no Correio</color>";
                    Ui.Label(new Rect(r.x, r.y - 4, r.width - reserve, r.height + 6), small + "</size>", Ui.Body);
                    return;
                }
            }
            // Used when no reserve is given, when two lines are requested, or when the one-line
            // version fits; twoLines only changes the separator and size between slots and weight.
            string head = "<b>Mochila</b>  <size=18>" + SlotCount(used, need) + " espaços" + (twoLines ? "</size>\n<size=16>" : "   •   ") + "Carga " + self.Weight.ToString("0.0").Replace('.', ',') + " / " + self.MaxWeight.ToString("0") + " kg</size>";
            if (used > need) head += "  <size=15><color=#ff6050>acima do limite: libere espaço</color></size>";
            else if (self.MailItems > 0) head += "  <size=15><color=#ffd060>•  " + self.MailItems + (self.MailItems == 1 ? " item" : " itens") + " no Correio</color></size>";
            Ui.Label(r, head, Ui.H2);
        }

        /// <summary>
        /// True only when the offhand is a shield with D above zero and the main weapon's family is
        /// unknown or one-handed.
        /// </summary>
        public static bool HasShield(SelfState self) { var o = self.Offhand; if (!GameData.IsShield(o != null && !o.Empty ? GameData.Item(o.Id) : null) || o.D <= 0) return false; var fam = GameData.WeaponOf(GameData.Item(self.Weapon.Id)); return fam == null || fam.Hands == 1; }
        public static string HandsTip(SelfState self, ItemDef d, ItemStack st)
        {
            // Weapons show only their hands text; an unknown family gives an empty tip.
            if (d.Kind == "weapon") { if (!GameData.Weapons.TryGetValue(d.Family, out var fam)) return ""; return "\n<color=#c8d0dc>" + GameData.HandsText(fam, d.Tier) + "</color>"; }
            // Items that are not offhands add nothing.
            if (GameData.OffhandOf(d) == null) return "";
            string t = "\nSlot: mão secundária" + (d.Faction != 0 ? "   Facção: " + Fac.Short(d.Faction) : "");
            if (d.OhHp > 0)
            {
                // Multiplier is quality × spec power × (1 + EnchantOffhandBonus × enchant), with
                // the enchant clamped to 0..3.
                float mul = Rules.QualityMul(d.Tier, st.Q) * Rules.PowerMul(d.Tier, GameData.SpecPower(self.Spec, d)) * (1 + Rules.EnchantOffhandBonus * Mathf.Clamp(st.E, 0, 3));
                t += "\nVida +" + (int)(d.OhHp * Rules.GearHp[d.Tier] * mul);
            }
            // Shows the tier's mastery requirement next to the player's own value in the same
            // attribute.
            string attr = GameData.OffhandMastery(d); t += "\nMaestria exigida: " + Rules.TierMastery[d.Tier] + " em " + GameData.MasteryName(attr) + " (você: " + self.MasteryOf(attr) + ")";
            var weap = GameData.WeaponOf(GameData.Item(self.Weapon.Id));
			// Warns when the equipped weapon is two-handed, the same case in which HasShield
			// returns false.
			if (weap != null && weap.Hands == 2) t += "\n<color=#ff8070>" + weap.Name + " ocupa as duas mãos: troque por uma arma de uma mão para usar.</color>";
			// The enchant line prints the bonus with a comma decimal, coloured by the item's
			// quality colour for that level.
			if (st.E > 0) t += "\n<color=#" + ColorUtility.ToHtmlStringRGB(ItemAura.QualityColor(st.E)) + ">Encantamento ." + st.E + ": bônus ×" + (1 + Rules.EnchantOffhandBonus * st.E).ToString("0.0").Replace('.', ',') + "</color>";
			else t += "\n<color=#8a93a0>Pode ser encantada na Armaria.</color>";
            return t;
        }

        // Conjunto completo já no corpo só pelo ID exato em cada slot e faixa de qualidade do loadout.
        private static bool LoadoutWorn(SelfState self, Loadout lo)
        {
            // A null or empty loadout never counts as worn.
            if (lo == null || lo.Empty) return false;
            foreach (var it in lo.Slots)
            {
                var es = self.Equipped(it.Slot);
                // Each slot must hold the exact item id at least at the saved quality; better
                // quality still matches.
                if (es == null || es.Empty || es.Id != it.Id || es.Q < it.Q) return false;
            }
            // A loadout with no offhand counts as worn only when the offhand is empty too.
            if (lo.IdOf("offhand") == "" && self.Offhand != null && !self.Offhand.Empty) return false;
            return true;
        }

        // Dica do botão de um conjunto: peças, extras, habilidades escolhidas e o que o clique faz.
        private static string LoadoutTip(Loadout lo, int i, bool locked)
        {
            // Unnamed loadouts are titled by their one-based position, e.g. index 0 gives
            // "Conjunto 1".
            string t = "<b>" + (string.IsNullOrEmpty(lo.Name) ? "Conjunto " + (i + 1) : lo.Name) + "</b>";
            foreach (var it in lo.Slots)
            {
                var d = GameData.Item(it.Id);
                // Quality is clamped to 0..3 before indexing QualityName; items missing from
                // GameData are skipped.
                if (d != null) t += "\n<size=15>" + d.Name + (it.Q > 0 ? " (" + Rules.QualityName[Mathf.Clamp(it.Q, 0, 3)] + " ou melhor)" : "") + "</size>";
            }
            if (lo.Extra != null)
                foreach (var ex in lo.Extra)
                {
                    var xd = GameData.Item(ex.Id);
                    if (xd != null) t += "\n<size=15>" + ex.N + "× " + xd.Name + "</size>";
                }
            WeaponFamily fam;
            // The skill pick is shown only when it is non-empty, differs from the literal excluded
            // here and its family exists.
            if (!string.IsNullOrEmpty(lo.Pick) && lo.Pick != "aaaa-" && GameData.Weapons.TryGetValue(lo.PickFam ?? "", out fam))
                t += "\n<size=15><color=#ffd060>Habilidades de " + fam.Name + ": " + lo.Pick + "</color></size>";
            // A shortcut is shown only for the first five loadouts, read from binds named loadout1
            // to loadout5.
            t += locked
                ? "\n<size=14><color=#ff8070>Travado: precisa de Premium ativo.</color></size>"
                : "\n<size=14><color=#aab4c0>Clique: vestir" + (i < 5 ? " (" + Binds.ShortOf("loadout" + (i + 1)) + ")" : "") + "  •  Botão direito: salvar, renomear, apagar</color></size>";
            return t;
        }

        /// <summary>
        /// The style is rebuilt whenever Ui.Tiny refers to a different instance, so a changed base
        /// style is picked up.
        /// </summary>
        private static GUIStyle LoNumStyle { get { if (loNum == null || loNumBase != Ui.Tiny) { loNumBase = Ui.Tiny; loNum = new GUIStyle(Ui.Tiny) { fontSize = 14, alignment = TextAnchor.UpperLeft, wordWrap = false, clipping = TextClipping.Overflow, padding = new RectOffset(), margin = new RectOffset() }; } return loNum; } }
        /// <summary>
        /// For example, LoadoutPremium 2 gives 96 + 76 + 8 = 180 px reserved.
        /// </summary>
        private static float EqStripReserve { get { return 96 + Rules.LoadoutPremium * 38 + 8; } }					// células + expansão premium + folga
    }
}
