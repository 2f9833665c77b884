/*
 * Draws the HUD's activities panel with Unity's immediate-mode GUI, redrawing everything on each
 * GUI event. A tab strip switches between the agenda, the daily and weekly challenges, and a third
 * tab drawn by DrawAchTab. It also shows a rankings shortcut and the server clock. The agenda tab
 * lists today's events from AgendaData in a drag-scrolled, clipped list, then upcoming days, reset
 * countdowns and a prize box. Challenge claims, rerolls and chest openings only send messages
 * through Net.I.Send, and what is drawn follows the SelfState the server returns. State that must
 * survive between frames lives in fields such as actTab, agendaAuto, agendaScroll and ChalHud.
 */
using System;
using UnityEngine;

namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Tabs are 206 wide on a 216 stride, so the rankings button lands in the slot right after
        /// the last tab.
        /// </summary>
        [HudPanel("activities", "Atividades")]
        void DrawActivities(Rect b)
        {
            // The player's state is read once and handed to whichever sub-tab draws.
            SelfState s = Net.I.Self;
            for (int i = 0; i < ActTabs.Length; i++)
            {
                if (Ui.Button(new Rect(b.x + i * 216f, b.y, 206f, 46f), ActTabs[i], actTab == i))
                {
                    actTab = i;
                    // Choosing tab 2 records the request time in achAsk and sends "ach_view". This
                    // runs on every click, even when that tab is already active.
                    if (i == 2) { achAsk = Time.unscaledTime; Net.I.Send("ach_view"); }
                }
            }
            // atalho para os rankings
            if (IconButton(new Rect(b.x + ActTabs.Length * 216f, b.y, 206f, 46f), "ic_rank_guild", "Rankings"))
            { ShowRankings("guild"); return; }
            // The clock stays blank until an agenda version has arrived (Ver > 0).
            string stamp = AgendaData.Ver > 0 ? $"Hora do servidor  <b>{AgendaData.Clock}</b>   •   {AgendaData.Date}" : "";
            Ui.Label(new Rect(b.xMax - 560f, b.y + 8f, 560f, 30f), stamp, Ui.Right);
            Ui.Fill(new Rect(b.x, b.y + 54f, b.width, 1f), Ui.Line);
            // The content area starts 66 below the top, under the 46-tall tabs and the divider at
            // 54.
            var c = new Rect(b.x, b.y + 66f, b.width, b.height - 66f);
            // Any actTab other than 0 or 1 falls through to the third tab.
            if (actTab == 0) DrawAgendaTab(c, s);
            else if (actTab == 1) DrawChalTab(c, s);
            else DrawAchTab(c, s);
        }

        /// <summary>
        /// The left column is 800 wide and holds today's list above the next-days block. The right
        /// column starts 32 past it and holds reset countdowns and the prize box.
        /// </summary>
        void DrawAgendaTab(Rect c, SelfState self)
        {
            AgendaView a = AgendaData;
            const float w = 800f;
            float now = Net.I.ServerNow;
            // Ver 0 means no agenda has been received yet.
            if (a.Ver == 0)
            {
                Ui.Label(new Rect(c.x, c.y, 600f, 30f), "Carregando a agenda...", Ui.Body);
                return;
            }
            Ui.Label(new Rect(c.x, c.y, w, 32f), "O que acontece hoje", Ui.H2);
            // Reserves room under the list for the next-days block: 44 for divider and header plus
            // 28 per entry. For example, 3 entries take 128, and the list shrinks by that much.
            float nextH = a.Next.Count > 0 ? 44f + a.Next.Count * 28f : 0f;
            var list = new Rect(c.x, c.y + 40f, w, c.height - 40f - nextH);
            // Each row takes 80: a 74-tall panel plus a 6 gap.
            float content = a.Today.Count * 80f;
            // One-shot auto-scroll: on the first draw that has items, scroll so the first item not
            // in state 2 sits at the top. The value is clamped to the maximum offset. For example,
            // index 5 with content 800 and list height 400 gives 400, which is also the cap. An
            // index of 0, or -1 when all items are past, leaves the scroll unchanged. The flag is
            // cleared first, so this runs only once.
            if (agendaAuto && a.Today.Count > 0)
            {
                agendaAuto = false;
                int first = a.Today.FindIndex(it => it.State != 2);
                if (first > 0) agendaScroll = Mathf.Clamp(first * 80f, 0f, Mathf.Max(0f, content - list.height));
            }
            // DragScroll returns the updated offset, which is stored back so it persists across
            // frames.
            agendaScroll = DragScroll("agenda", list, list.height, agendaScroll, content, 1f);
            if (content > list.height + 1f)
            {
                var track = new Rect(list.xMax + 8f, list.y, 6f, list.height);
                Ui.Fill(track, new Color(1f, 1f, 1f, 0.08f));
                // Thumb size is the visible fraction of the track, at least 30. A list of 400 over
                // content of 800 gives 200. The Max(1) below avoids dividing by zero when the
                // content barely overflows.
                float thumb = Mathf.Max(30f, list.height * list.height / content);
                float ty = list.y + (list.height - thumb) * (agendaScroll / Mathf.Max(1f, content - list.height));
                Ui.Fill(new Rect(track.x, ty, track.width, thumb), new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.7f));
            }
            // The group clips to the list and makes coordinates relative, which is why rows start
            // at x 0 and y begins at minus the scroll offset.
            GUI.BeginGroup(list);
            float y = -agendaScroll;
            for (int i = 0; i < a.Today.Count; i++, y += 80f)
            {
                // Rows lying wholly above or below the visible area are skipped.
                if (y + 80f < 0f || y > list.height) continue;
                AgendaItem it = a.Today[i];
                float left = it.At - now;
                // An item still in state 0 whose start time has passed is shown as state 1 ("now")
                // without waiting for the server to change it. State 2 is drawn dimmed as already
                // passed.
                int state = it.State == 0 && left <= 0f ? 1 : it.State;
                var row = new Rect(0f, y, w, 74f);
                Art2D.Panel(row, "hud_panel_soft", 16, state == 2 ? new Color(1f, 1f, 1f, 0.45f) : default(Color?));
                if (state == 1) Ui.Frame(row, Ui.Green, 2f);
                // The fallback glyph is the first two characters of Time plus "h", or a bullet
                // when Time is shorter. The "war" item passes the player's faction emblem.
                IconOr(new Rect(row.x + 12f, row.y + 13f, 48f, 48f), it.Icon, it.Time.Length >= 2 ? it.Time.Substring(0, 2) + "h" : "•",
                    state == 2 ? Dim : Ivory, it.Id == "war" ? Art2D.Emblem(self.Faction) : null);
                Ui.Label(new Rect(row.x + 72f, row.y + 4f, 160f, row.height - 8f), "<size=22><b>" + it.Time + "</b></size>", ClipLine(false));
                float tx = row.x + 236f, tw = row.xMax - 178f - tx;
                // Without a description, the name label gets the full row height instead of the
                // top 26.
                bool hasText = it.Text != "";
                Ui.Label(new Rect(tx, row.y + (hasText ? 5f : 4f), tw, hasText ? 26f : row.height - 8f), "<b>" + it.Name + "</b>", ClipLine(false));
                if (hasText) Ui.Label(new Rect(tx, row.y + 30f, tw, 46f), "<color=#9aa6b5>" + it.Text + "</color>", Para(13));
                string when = state == 2 ? "<color=#8a93a0>já passou</color>"
                    : state == 1 ? "<color=#7fdc8a><b>AGORA</b></color>"
                    : "em <b>" + LeftText(left) + "</b>";
                Ui.Label(new Rect(row.xMax - 176f, row.y + 4f, 160f, row.height - 8f), when, Ui.Right);
            }
            // This is drawn inside the group, so its coordinates are relative to the list.
            if (a.Today.Count == 0) Ui.Label(new Rect(8f, 8f, w - 16f, 30f), "Nada marcado para hoje.", Ui.Small);
            GUI.EndGroup();
            if (a.Next.Count > 0)
            {
                // Positions here mirror the space reserved in nextH: an 8 gap, the divider, 6, a
                // 32 header, then 28 per entry.
                float ny = list.yMax + 8f;
                Ui.Fill(new Rect(c.x, ny, w, 1f), Ui.Line);
                ny += 6f;
                Ui.Label(new Rect(c.x, ny, w, 28f), "<b>Próximos dias</b>", Ui.Body);
                ny += 32f;
                foreach (AgendaItem it in a.Next)
                {
                    Ui.Label(new Rect(c.x + 8f, ny, w - 16f, 28f), "<size=17><color=#f2c75c>" + it.Day + "</color>  <b>" + it.Time + "</b>   " + it.Name
                        + (it.Text != "" ? "  <size=14><color=#9aa6b5>" + it.Text + "</color></size>" : "") + "</size>", ClipLine(false));
                    ny += 28f;
                }
            }
            // The right column takes whatever width remains after 800 plus a 32 gap.
            float rx = c.x + w + 32f, rw = c.xMax - rx;
            Ui.Label(new Rect(rx, c.y, rw, 32f), "Viradas", Ui.H2);
            // Both countdowns are measured against server time. The reset hour is printed with two
            // digits, e.g. 5 becomes "05:00".
            Ui.Label(new Rect(rx, c.y + 40f, rw, 80f),
                "Desafios diários: em <b>" + LeftText(a.DayResetAt - now) + "</b>\nDesafios semanais: em <b>" + LeftText(a.WeekResetAt - now)
                + "</b>\n<size=14><color=#9aa6b5>Todo dia às " + Rules.RoutineResetHour.ToString("00") + ":00; a semana vira na segunda.</color></size>", Ui.Body);
            DrawPrizeBox(new Rect(rx, c.y + 136f, rw, c.height - 136f), self, a);
        }

        /// <summary>
        /// Shows a count of stacks waiting for pickup, then as many recent prize lines as fit in
        /// the panel.
        /// </summary>
        void DrawPrizeBox(Rect r, SelfState self, AgendaView ag)
        {
            Art2D.Panel(r, "hud_panel_soft", 16, null);
            Ui.Label(new Rect(r.x + 16f, r.y + 8f, r.width - 32f, 30f), "<b>Caixa de prêmios</b>", Ui.H2);
            // Uses the singular wording when exactly one stack is waiting.
            Ui.Label(new Rect(r.x + 16f, r.y + 42f, r.width - 32f, 62f), self.BoxItems > 0
                ? "<color=#f2c75c><b>" + self.BoxItems + (self.BoxItems == 1 ? " pilha esperando" : " pilhas esperando") + "</b></color> na caixa de retirada do Mercado: retire com o Mercador da capital."
                : "<color=#9aa6b5>Nada esperando. Prêmio que você não retira a tempo (ou que não cabe no inventário) fica na caixa de retirada do Mercado.</color>", Ui.Small);
            float y = r.y + 108f;
            if (ag.Prizes.Count == 0)
            {
                Ui.Label(new Rect(r.x + 16f, y, r.width - 32f, 26f), "<size=14><color=#8a93a0>Nenhuma entrega registrada.</color></size>", Ui.Body);
                return;
            }
            Ui.Label(new Rect(r.x + 16f, y, r.width - 32f, 22f), "<size=14><color=#9aa6b5>ÚLTIMAS ENTREGAS</color></size>", Ui.Body);
            y += 26f;
            foreach (string line in ag.Prizes)
            {
                // Each line's height is measured on its translated text at the label width, so
                // wrapped lines get room. The first line that would overflow the panel ends the
                // list and drops the rest.
                float h = Ui.Small.CalcHeight(new GUIContent(L.T(line)), r.width - 32f);
                if (y + h > r.yMax - 8f) return;
                Ui.Label(new Rect(r.x + 16f, y, r.width - 32f, h), line, Ui.Small);
                y += h + 6f;
            }
        }

        /// <summary>
        /// Caches a copy of Ui.Body with MiddleLeft alignment. It is rebuilt whenever the Ui.Body
        /// reference changes, so a style swap carries through.
        /// </summary>
        GUIStyle bodyMidRt
        {
            get
            {
                if (bodyMidRtStyle == null || bodyMidRtBase != Ui.Body)
                {
                    bodyMidRtBase = Ui.Body;
                    bodyMidRtStyle = new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleLeft };
                }
                return bodyMidRtStyle;
            }
        }

        void DrawChalTab(Rect c, SelfState self)
        {
            // Missing challenge states become empty ones, so an absent daily set shows the loading
            // text instead of failing.
            ChalState day = self.Daily ?? new ChalState();
            ChalState week = self.Weekly ?? new ChalState();
            float now = Net.I.ServerNow;
            if (day.Items.Count == 0)
            {
                Ui.Label(new Rect(c.x, c.y, 600f, 30f), "Carregando os desafios...", Ui.Body);
                return;
            }
            // The tier is clamped to 1–4 and scales the daily silver reward and the chest potion
            // tier.
            int tier = Mathf.Clamp(day.Tier, 1, 4);
            Ui.Label(new Rect(c.x, c.y, 700f, 32f), "Desafios de hoje  <size=15><color=#9aa6b5>— novos em " + LeftText(day.ResetAt - now) + "  •  faixa T" + tier + "</color></size>", Ui.H2);
            Ui.Label(new Rect(c.xMax - 520f, c.y + 2f, 520f, 28f), day.Rerolls > 0
                ? "<size=15>Troca grátis de hoje: <color=#7fdc8a><b>disponível</b></color></size>"
                : "<size=15><color=#8a93a0>Troca de hoje já usada</color></size>", Ui.Right);
            // Four equal columns separated by three 14 gaps, hence the 42 subtracted.
            float cw = (c.width - 42f) / 4f, ch = 232f, top = c.y + 40f;
            var fill = new Color(1f, 0.85f, 0.55f, 0.9f);
            int done = 0;
            // Only the first three daily items get cards, because the fourth column holds the
            // daily chest.
            for (int n = 0; n < day.Items.Count && n < 3; n++)
            {
                ChalItem it = day.Items[n];
                ChallengeDef def = GameData.Challenge(it.Id);
                // An item counts as done before the definition check, so an item without a
                // definition still counts toward the chest.
                if (it.Done) done++;
                var card = new Rect(c.x + n * (cw + 14f), top, cw, ch);
                Art2D.Panel(card, "hud_panel_soft", 16, it.Claimed ? new Color(1f, 1f, 1f, 0.45f) : default(Color?));
                if (it.Done && !it.Claimed) Ui.Frame(card, Ui.Gold, 2f);
                if (def == null)
                {
                    Ui.Label(new Rect(card.x + 14f, card.y + 14f, cw - 28f, 30f), it.Id, Ui.Small);
                    continue;
                }
                int g = Mathf.Clamp(def.Group, 0, 3);
                IconOr(new Rect(card.x + 14f, card.y + 12f, 52f, 52f), def.Icon != "" ? def.Icon : "ic_chal_daily", GroupGlyph[g], GroupColor[g], null);
                Ui.Shadow(new Rect(card.x + 78f, card.y + 10f, cw - 90f, 20f), Routine.GroupName[g].ToUpperInvariant(), sCaps, GroupColor[g]);
                Ui.Label(new Rect(card.x + 78f, card.y + 30f, cw - 90f, 34f), "<size=20><b>" + def.Title + "</b></size>", bodyMidRt);
                Ui.Label(new Rect(card.x + 14f, card.y + 70f, cw - 28f, 63f), def.TextFor(it.Goal) + ".", Para(17));
                // The progress fraction is Prog/Goal, and a zero goal shows an empty bar.
                BarOutlined(new Rect(card.x + 14f, card.y + 136f, cw - 28f, 24f), it.Goal > 0 ? (float)it.Prog / it.Goal : 0f, "charge_fill",
                    "<size=14>" + Routine.Num(it.Prog) + " / " + Routine.Num(it.Goal) + "</size>", fill);
                Ui.Label(new Rect(card.x + 14f, card.y + 162f, cw - 28f, 20f),
                    "<color=#9aa6b5>Prêmio: " + Routine.Num(Rules.ChalDailySilver * tier) + " de prata  •  " + Rules.ChalDailyPass + " de Passe</color>", Para(14));
                var btn = new Rect(card.x + 14f, card.yMax - 46f, cw - 28f, 38f);
                if (it.Claimed) Ui.Label(btn, "<color=#9be29b>✔ Retirado</color>", Ui.Center);
                else if (it.Done)
                {
                    // Messages carry the set (0 daily, 1 weekly) and the item index. The index -1
                    // is used for the set's chest.
                    if (Ui.Button(btn, "Retirar", true, true)) { Net.I.Send("chal_claim", null, 0, n); Sfx.Play("chest", 0.6f); }
                }
                else if (Ui.Button(btn, "<size=16>Trocar desafio</size>", false, day.Rerolls > 0))
                { Net.I.Send("chal_reroll", null, 0, n); Sfx.Play("pick", 1f); }
            }

            var chest = new Rect(c.x + 3f * (cw + 14f), top, cw, ch);
            // The chest opens once the done count reaches the number of daily items.
            bool ready = done >= day.Items.Count;
            Art2D.Panel(chest, "hud_panel", 20, day.Chest ? new Color(1f, 1f, 1f, 0.45f) : new Color(1f, 0.93f, 0.72f));
            IconOr(new Rect(chest.x + 14f, chest.y + 12f, 60f, 60f), "map_icons_b_4", "B", Ui.Gold, "ic_chal_daily");
            Ui.Label(new Rect(chest.x + 84f, chest.y + 12f, cw - 96f, 60f),
                "<size=22><b>Baú Diário</b></size>\n<size=14><color=#9aa6b5>conclua os " + day.Items.Count + " desafios do dia</color></size>", bodyMidRt);
            Ui.Label(new Rect(chest.x + 14f, chest.y + 80f, cw - 28f, 60f),
                Rules.ChalChestEssence + " essências e " + Rules.ChalChestPotion + " poções T" + tier + "; "
                + Mathf.RoundToInt(Rules.ChalChestMap * 100f) + "% de chance de Mapa de Masmorra.", Para(16));
            BarOutlined(new Rect(chest.x + 14f, chest.y + 148f, cw - 28f, 24f), day.Items.Count > 0 ? (float)done / day.Items.Count : 0f, "charge_fill",
                "<size=14>" + done + " / " + day.Items.Count + "</size>", fill);
            var open = new Rect(chest.x + 14f, chest.yMax - 46f, cw - 28f, 38f);
            if (day.Chest) Ui.Label(open, "<color=#9be29b>✔ Aberto</color>", Ui.Center);
            else if (Ui.Button(open, "Abrir o Baú Diário", ready, ready))
            { Net.I.Send("chal_claim", null, 0, -1); Sfx.Play("chest", 0.8f); }

            float y = top + ch + 14f;
            int wTier = Mathf.Clamp(week.Tier, 1, 4);
            int wDone = 0;
            // The number needed is capped at the number of weekly items, so a short list can still
            // be completed.
            int need = Mathf.Min(Rules.ChalWeeklyNeed, week.Items.Count);
            foreach (ChalItem it in week.Items)
                if (it.Done) wDone++;
            Ui.Label(new Rect(c.x, y, 800f, 32f), "Desafios da semana  <size=15><color=#9aa6b5>— novos em " + LeftText(week.ResetAt - now) + "  •  semanal não troca</color></size>", Ui.H2);
            y += 38f;
            for (int n = 0; n < week.Items.Count; n++, y += 42f)
            {
                ChalItem it = week.Items[n];
                ChallengeDef def = GameData.Challenge(it.Id);
                var row = new Rect(c.x, y, c.width, 38f);
                // Even rows are tinted before the definition check, so the striping stays regular
                // when a definition is missing.
                if (n % 2 == 0) Tint(row, new Color(1f, 1f, 1f, 0.04f));
                if (def == null) continue;
                int g = Mathf.Clamp(def.Group, 0, 3);
                IconOr(new Rect(row.x + 6f, row.y + 3f, 32f, 32f), def.Icon != "" ? def.Icon : "ic_chal_weekly", GroupGlyph[g], GroupColor[g], null);
                Ui.Label(new Rect(row.x + 50f, row.y, 470f, row.height), "<b>" + def.Title + "</b>  <size=15><color=#c9d1dc>" + def.TextFor(it.Goal) + "</color></size>", bodyMidRt);
                BarOutlined(new Rect(row.x + 530f, row.y + 7f, 290f, 24f), it.Goal > 0 ? (float)it.Prog / it.Goal : 0f, "charge_fill",
                    "<size=14>" + Routine.Num(it.Prog) + " / " + Routine.Num(it.Goal) + "</size>", fill);
                Ui.Label(new Rect(row.x + 834f, row.y, 270f, row.height),
                    "<size=14><color=#9aa6b5>" + Routine.Num(Rules.ChalWeeklySilver * wTier) + " de prata  •  " + Rules.ChalWeeklyPass + " de Passe</color></size>", bodyMidRt);
                var btn = new Rect(row.xMax - 150f, row.y + 1f, 144f, 36f);
                if (it.Claimed) Ui.Label(btn, "<color=#9be29b>✔ Retirado</color>", Ui.Center);
                else if (Ui.Button(btn, "<size=16>Retirar</size>", it.Done, it.Done))
                { Net.I.Send("chal_claim", null, 1, n); Sfx.Play("chest", 0.6f); }
            }

            var box = new Rect(c.x, y + 2f, c.width, 50f);
            // The weekly chest also requires at least one weekly item, so an empty set with need 0
            // never counts as ready.
            bool wReady = week.Items.Count > 0 && wDone >= need;
            Art2D.Panel(box, "hud_panel_soft", 14, week.Chest ? new Color(1f, 1f, 1f, 0.45f) : new Color(1f, 0.93f, 0.72f));
            IconOr(new Rect(box.x + 8f, box.y + 5f, 40f, 40f), "map_icons_b_4", "B", Ui.Gold, "ic_chal_weekly");
            Ui.Label(new Rect(box.x + 58f, box.y, 760f, box.height),
                "<b>Baú Semanal</b>  <size=15><color=#c9d1dc>" + need + " dos " + week.Items.Count + " concluídos: baú "
                + Rules.ChestName[Mathf.Clamp(Rules.ChalWeekRarity, 1, 4)] + " T" + wTier + ", 1 Mapa de Masmorra e "
                + Rules.ChalWeekStones + " Pedras de Sangue</color></size>", bodyMidRt);
            // The label is capped at need, so extra completions still read e.g. "3 / 3".
            BarOutlined(new Rect(box.x + 834f, box.y + 13f, 180f, 24f), need > 0 ? (float)wDone / need : 0f, "charge_fill",
                "<size=14>" + Mathf.Min(wDone, need) + " / " + need + "</size>", fill);
            var wOpen = new Rect(box.xMax - 236f, box.y + 6f, 228f, 38f);
            if (week.Chest) Ui.Label(wOpen, "<color=#9be29b>✔ Aberto</color>", Ui.Center);
            else if (Ui.Button(wOpen, "<size=16>Abrir o Baú Semanal</size>", wReady, wReady))
            { Net.I.Send("chal_claim", null, 1, -1); Sfx.Play("chest", 0.8f); }

            y = box.yMax + 12f;
            // Sends the opposite of the current flag. The button only changes once the server's
            // state reflects it.
            if (Ui.Button(new Rect(c.x, y, 330f, 44f), "<size=16>" + (self.PvpChal ? "✓ " : "") + "Aceito desafios de PvP</size>", self.PvpChal, true))
                Net.I.Send("chal_pvp", null, self.PvpChal ? 0 : 1, 0);
            // The HUD toggle is local and sends nothing.
            if (Ui.Button(new Rect(c.x + 342f, y, 330f, 44f), "<size=16>" + (ChalHud ? "✓ " : "") + "Mostrar os do dia no HUD</size>", ChalHud, true))
                ChalHud = !ChalHud;
            Ui.Label(new Rect(c.x + 690f, y, c.width - 690f, 44f), self.BoxItems > 0
                ? "<size=15><color=#f2c75c>Caixa de prêmios: " + self.BoxItems + (self.BoxItems == 1 ? " pilha esperando" : " pilhas esperando") + " no Mercado da capital.</color></size>"
                : "<size=15><color=#9aa6b5>O que você não retirar até a virada vai para a caixa de prêmios (Mercado da capital).</color></size>", bodyMidRt);
        }

        /// <summary>
        /// Linear search by id that returns null when no item matches.
        /// </summary>
        AchItem AchOf(string id)
        {
            foreach (AchItem it in AchData.Items)
                if (it.Id == id) return it;
            return null;
        }

        string FirstOf(string id)
        {
            // Lines are keyed by the "id|" prefix. The separator keeps id "ab" from matching a
            // line for "abc", and ordinal comparison avoids culture rules.
            foreach (string line in AchData.Firsts)
                if (line.StartsWith(id + "|", StringComparison.Ordinal)) return line;
            return null;
        }
    }
}
