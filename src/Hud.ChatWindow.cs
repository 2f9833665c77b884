/*
 * Draws the HUD chat, the masterpiece banner and the guild panel, and holds the drawing and
 * number-formatting helpers they use. DrawChat shows tabs, history and the input row, and hands
 * typed text to SubmitChat. SubmitChat parses channel shortcuts, applies the Global cooldown and
 * sends through Net.I.Send. OnMasterpiece fills mpQueue, and DrawMasterpiece shows its entries one
 * at a time. DrawGuild relies on Confirm for two-tap actions and on DragScroll for its list.
 * DragScroll keeps one drag state in dragId, dragY and dragMoved for every caller, and any
 * non-empty Panel hides the chat and also drives the open/close sounds in StepSonsPanel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace Tides
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ---- chat ----------------------------------------------------------------------
        void DrawChat(float now)
        {
            // As janelas abertas (K/I/Tab/M/O/J) ocultam o chat: ele só volta a aparecer ao fechar elas
            if (Panel != "")
            {
                // If the chat was open when a panel appeared, it is closed here, because the input
                // field below is never drawn while a panel is showing.
                if (Chatting) CloseChat();
                return;
            }
            MakeChatStyles();
            Event e = Event.current;
            // Morto (e não só nocauteado) o Enter e o botão não abrem o chat
            bool frozen = Net.I.Self.Dead && !Net.I.Self.Down;
            bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            // The Enter press that opens the chat is consumed and enter is cleared. This keeps the
            // same press from reaching the submit branch below, where empty text would return 0
            // and close the chat again.
            if (!Chatting && enter && !frozen) { OpenChat(); e.Use(); enter = false; }
            // top is the y of the input row, one row height above chatBottom; the history and the
            // tabs are stacked upward from it.
            float top = chatBottom - ChatRowH;
            // O histórico sempre aparece acima da caixa de digitar; ▲/▼ junto da caixa encolhe ou abre de vez
            bool hist = (ChatExpanded && ChatHistH >= 70f) || Chatting;
            // The open area stacks the 50 px tab strip, an 8 px gap, the history and the input
            // row. For example, ChatHistH 300 gives a height of 358 plus ChatRowH.
            Rect area = hist
                ? new Rect(ChatX, top - 8f - ChatHistH - 50f, ChatW, ChatHistH + 50f + 8f + ChatRowH)
                : new Rect(ChatX, top, ChatW, ChatRowH);
            // The rect passes through Scaled with the chat scale preference, and (ChatX,
            // chatBottom) is the point given for scaling.
            area = Scaled(area, UiPrefs.Chat, new Vector2(ChatX, chatBottom));
            float gs = UiPrefs.General;
            // TouchUi.ChatArea gets the rect multiplied by the general UI scale on every axis.
            TouchUi.ChatArea = new Rect(area.x * gs, area.y * gs, area.width * gs, area.height * gs);
            if (hist)
            {
                float histY = top - 8f - ChatHistH;
                // Abas de canal (tocáveis): o atalho /l /p /gu /g /f continua funcionando
                float tw = 123.2f;
                for (int t = 0; t < ChatTabs.Length; t++)
                {
                    // The yellow unread count is appended only to tabs other than the selected
                    // one.
                    string lab = ChatTabs[t] + (chatUnread[t] > 0 && t != chatTab ? "  <color=#ffd060>" + chatUnread[t] + "</color>" : "");
                    if (Ui.Button(new Rect(ChatX + t * (tw + 6f), histY - 50, tw, 44), "<size=16>" + lab + "</size>", t == chatTab))
                    {
                        // Selecting a tab clears its unread count and returns the scroll to the
                        // newest lines. A negative TabChannel result leaves the send channel
                        // unchanged.
                        chatTab = t; chatUnread[t] = 0; chatScroll = 0f;
                        int ch = TabChannel(t); if (ch >= 0) chatSend = ch;
                        chatPick = false;
                    }
                }
                Rect back = new Rect(ChatX, histY, ChatW, ChatHistH);
                // While typing, the background is at least 0.82 opaque, whatever lower alpha the
                // player picked.
                Tint(back, new Color(0.02f, 0.035f, 0.06f, Chatting ? Mathf.Max(0.82f, UiPrefs.ChatAlpha) : UiPrefs.ChatAlpha));
                // The text area is inset by DragSlop on the left, is 20 px narrower and has 6 px
                // of padding top and bottom.
                Rect inH = new Rect(back.x + DragSlop, back.y + 6f, back.width - 20f, back.height - 12f);
                // Rolar o histórico com o dedo (e com a roda): as linhas têm altura diferente
                var lines = ChatFiltered();
                // Lines differ in height, so the content height is the sum of LineH for each line
                // at the text width.
                float total = 0f; foreach (var l in lines) total += LineH(l, inH.width);
                // sign -1 makes a downward drag raise chatScroll and reveal older lines. The wheel
                // moves the other way, and 0 means pinned to the newest line.
                chatScroll = DragScroll("chat", back, inH.height, chatScroll, total, -1f);
                GUI.BeginGroup(inH);
                // Drawing runs bottom-up from the newest line, starting at the view height plus
                // the scroll, and stops once a line's top has gone above the group.
                float yOut = inH.height + chatScroll;
                for (int i = lines.Count - 1; i >= 0 && yOut > 0; i--)
                {
                    var l = lines[i]; float y0 = yOut - l.H;
                    // Lines whose top is still below the view are skipped. For example, with a 300
                    // px view, scroll 40 and 30 px lines, the newest starts at 310 and is hidden,
                    // while the next starts at 280 and is drawn.
                    if (y0 < inH.height) Ui.ShadowRaw(new Rect(0f, y0, inH.width, l.H), l.Text, chatStyle);
                    yOut = y0;
                }
                GUI.EndGroup();
                // Aba vazia: mostra um aviso e os atalhos
                if (lines.Count == 0)
                    Ui.Label(inH, "<size=15><color=#8a93a0>" + (chatTab == 0 ? "Nenhuma mensagem ainda." : "Nada no canal " + ChatTabs[chatTab] + " ainda.") + "\nAtalhos: /l local • /p grupo • /gu guilda • /g global • /f facção</color></size>", chatStyle);
                // ▼ Recentes só quando há um trecho mais antigo para rolar (e está aberto e não digitando)
                if (chatScroll > 1f && !chatPick && Ui.Button(new Rect(back.xMax - 156, back.yMax - 50, 146, 44), "<size=15>▼ Recentes</size>")) chatScroll = 0f;
            }
            else
            {
                // Fechado: as últimas 5 flutuam (somem em 14 s) e atualizam ao vivo
                float y = top - 6f; float winW = ChatW - 20f;
                var lines = ChatFiltered(); int shown = 0;
                // Each pass advances both shown and i, so at most five lines float. The break on
                // the first line older than 14 s relies on the list being in arrival order.
                for (int i = lines.Count - 1; i >= 0 && shown < 5; shown++, i--)
                {
                    var l = lines[i];
                    float age = now - l.T0;
                    if (age > 14f) break;
                    float lh = LineH(l, winW);
                    var sv = GUI.color;
                    // Alpha is Clamp01(14 − age), so a line stays solid until 13 s and fades over
                    // its last second; age 13.5 gives 0.5.
                    GUI.color = new Color(1, 1, 1, Mathf.Clamp01(14f - age));
                    Ui.ShadowRaw(new Rect(30, y - lh, winW, lh), l.Text, chatStyle);
                    GUI.color = sv;
                    y -= lh;
                }
            }
            if (!Chatting)
            {
                // The button receives !frozen, the same dead-but-not-down state that blocks Enter
                // above.
                if (Ui.Button(new Rect(ChatX, top, 120f, ChatRowH), "<size=18>Chat</size>", false, !frozen)) OpenChat();
                Ui.Shadow(new Rect(158, top, 442f, ChatRowH), "<size=15>Canal: <color=#" + Hex(ChanColor(chatSend)) + ">" + Social.ChannelName(chatSend) + "</color>   <color=#8a93a0>Enter para falar</color></size>", chatRow);
                // The toggle sets ChatExpanded to the opposite of what is currently displayed, not
                // to the opposite of the stored flag.
                if (Ui.Button(new Rect(608, top, 56, ChatRowH), hist ? "▼" : "▲", false))
                    ChatExpanded = !hist; // ▲/▼ junto da caixa: o jogador escolhe se o chat aparece de vez ou não
                // Returning here skips the input row and the channel picker while the chat is
                // closed.
                return;
            }
            // Entrada: canal clicável + caixa + Enviar + fechar
            Rect chanBtn = new Rect(ChatX, top, 132, ChatRowH);
            // While the picker is open the button shows as selected with an uncoloured name;
            // otherwise the name takes the channel colour. Each tap toggles chatPick.
            if (Ui.Button(chanBtn, "<size=16>" + (chatPick ? Social.ChannelName(chatSend) : "<color=#" + Hex(ChanColor(chatSend)) + ">" + Social.ChannelName(chatSend) + "</color>") + " ▾</size>", chatPick))
                chatPick = !chatPick;
            if (chanBtn.Contains(Ui.Mouse)) Ui.Tooltip = "<b>Canal de envio</b>\nToque para escolher, ou comece a mensagem com o atalho:\n/l local • /p grupo • /gu guilda • /g global • /f facção";
            Rect box = new Rect(chanBtn.xMax + 6, top, 324f, ChatRowH);
            // The field is named and focus is forced back to it on every pass, so keystrokes stay
            // in the box while the chat is open; input is capped at 160 characters.
            GUI.SetNextControlName("chat");
            chatText = GUI.TextField(box, chatText ?? "", 160, Ui.Field);
            GUI.FocusControl("chat");
            // Digitar "/g olá" no campo troca o canal e deixa só "olá" no campo
            if (chatText.Length > 2 && chatText[0] == '/')
            {
                int sp = chatText.IndexOf(' ');
                if (sp > 1)
                {
                    int ch = Social.ParseChannel(chatText.Substring(0, sp));
                    if (ch >= 0) { chatSend = ch; chatText = chatText.Substring(sp + 1); }
                }
            }
            if (chatText == "") Ui.Label(box, "<size=15><color=#6f7a8a>Mensagem…   /l /p /gu /g /f</color></size>", chatHint);
            // The countdown exists only for channel 4 and is the time left until lastGlobalSend
            // plus its cooldown. For example, sent at 100 with a 30 s cooldown, at 112.4 it shows
            // "18 s" and the button gets a false enable argument.
            float cd = chatSend == 4 ? lastGlobalSend + Social.ChatCooldown(4) - Time.time : 0f;
            bool send = Ui.Button(new Rect(box.xMax + 6, top, 110, ChatRowH), cd > 0 ? "<size=16>" + Mathf.CeilToInt(cd) + " s</size>" : "<size=17>Enviar</size>", false, cd <= 0f);
            bool close = Ui.Button(new Rect(608, top, 56, ChatRowH), "✕");
            // Enter envia; Esc fecha
            bool escape = e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape;
            // Enter and Escape are consumed so no other control reacts to the same key press.
            if (enter || escape) e.Use();
            if (close || escape) CloseChat();
            else if (enter || send)
            {
                // The result code decides whether the chat closes, keeps the box empty for a new
                // message, or keeps the text during the cooldown.
                int r = SubmitChat(chatText);
                if (r == 0) CloseChat();         // enviado
                else if (r == 1) chatText = "";  // canal mudado: limpa o campo e o chat continua aberto
                                                 // r == 2: em cooldown, mantém o texto e o chat aberto (a caixa mostra o tempo)
            }
            // Seletor de canais com tudo visível (a lista completa, sem rolagem)
            if (Chatting && chatPick)
            {
                float cw = 124f;
                for (int i = 0; i < ChatPickOrder.Length; i++)
                {
                    int ch = ChatPickOrder[i];
                    bool cur = ch == chatSend;
                    // The picker buttons form a row 58 px above the input row, each 124 px wide
                    // with 5 px gaps, in ChatPickOrder order.
                    if (Ui.Button(new Rect(ChatX + i * (cw + 5), top - 58, cw, 50), "<size=17>" + (cur ? Social.ChannelName(ch) : "<color=#" + Hex(ChanColor(ch)) + ">" + Social.ChannelName(ch) + "</color>") + "</size>", cur))
                    { chatSend = ch; chatPick = false; }
                }
            }
        }
        // Processa o texto: troca o canal por "/l …" etc., aplica o cooldown do Global e envia. Devolve 0 enviado, 1 canal mudado, 2 em cooldown
        int SubmitChat(string text)
        {
            // Null is treated as empty and whitespace is trimmed; an empty result returns 0 so the
            // caller simply closes the chat.
            text = (text ?? "").Trim();
            if (text == "") return 0; // Enter com o campo vazio fecha
            int ch = chatSend;
            if (text[0] == '/')
            {
                int sp = text.IndexOf(' ');
                // Without a space the whole text is taken as the prefix. "/p" changes the channel
                // and returns 1, while "/gu oi" switches to the parsed channel and sends "oi".
                int parsed = Social.ParseChannel(sp < 0 ? text : text.Substring(0, sp));
                // The unknown-prefix message goes out with channel argument 0, not the current
                // chatSend.
                if (parsed < 0) { Net.I.Send("chat", null, 0, 0, text); return 0; } // "/x" desconhecido vai como mensagem normal, sem cooldown
                // A recognised prefix also becomes the lasting send channel, even when a message
                // follows it.
                chatSend = ch = parsed;
                text = sp < 0 ? "" : text.Substring(sp + 1).Trim();
                // Só trocou o canal: avisa e volta para o campo
                if (text == "") { Message("Canal de envio: " + Social.ChannelName(parsed)); return 1; }
            }
            // Only channel 4 is rate limited. lastGlobalSend is stamped just before sending and
            // never while the cooldown is still running.
            if (ch == 4)
            {
                float left = lastGlobalSend + Social.ChatCooldown(4) - Time.time;
                // Returning 2 leaves the text in the box so the player can send it once the
                // countdown ends.
                if (left > 0f) { Message("Global: aguarde " + Mathf.CeilToInt(left) + " s (1 mensagem a cada " + Social.ChatCooldown(4).ToString("0") + " s)."); return 2; }
                lastGlobalSend = Time.time;
            }
            Net.I.Send("chat", null, ch, 0, text);
            return 0;
        }
        /// <summary>
        /// The result code is dropped, so outside callers learn of a cooldown or channel change
        /// only through the Message that SubmitChat shows.
        /// </summary>
        public void SendChat(string text) { SubmitChat(text); }
        // ---------------------------------------------------------------- Desenho e rolagem
        static void Tint(Rect r, Color c) { var sv = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = sv; }
        /// <summary>
        /// Four strips of thickness t make the frame. The side strips are shortened by 2t so
        /// translucent corners are not painted twice.
        /// </summary>
        static void TintFrame(Rect r, Color c, float t = 1f) { Tint(new Rect(r.x, r.y, r.width, t), c); Tint(new Rect(r.x, r.yMax - t, r.width, t), c); Tint(new Rect(r.x, r.y + t, t, r.height - 2 * t), c); Tint(new Rect(r.xMax - t, r.y + t, t, r.height - 2 * t), c); }
        // Arrasto e roda para barras/listas: o arrasto só rola depois de passar de uns 8 px (como fazem os apps); conteúdo curto (max = 0) não rola
        float DragScroll(string id, Rect hit, float viewH, float scroll, float content, float sign = 1f)
        {
            // The drag state lives in fields shared by every caller, so only the list whose id
            // matches dragId reacts to drag and release events.
            Event e = Event.current;
            // Content shorter than the view gives max 0, so scrolling clamps to 0. For example,
            // 900 px of content in a 300 px view allows 0 to 600.
            float max = Mathf.Max(0f, content - viewH);
            // MouseDown is not consumed, so buttons inside the list still receive a plain tap.
            if (e.type == EventType.MouseDown && hit.Contains(e.mousePosition)) { dragId = id; dragY = e.mousePosition.y; dragMoved = false; }
            else if (e.type == EventType.MouseDrag && dragId == id)
            {
                float d = e.mousePosition.y - dragY;
                // Past 8 px the drag takes over: hotControl is reset so the pressed button does
                // not fire, and dragY moves with the pointer so each event adds only the new
                // distance.
                if (dragMoved || Mathf.Abs(d) > 8f) { if (!dragMoved) GUIUtility.hotControl = 0; dragMoved = true; scroll -= sign * d; dragY = e.mousePosition.y; e.Use(); }
            }
            else if (e.type == EventType.MouseUp && dragId == id) { dragId = ""; if (dragMoved) { dragMoved = false; e.Use(); } }
            else if (e.type == EventType.ScrollWheel && hit.Contains(e.mousePosition)) { scroll += sign * e.delta.y * 30f; e.Use(); }
            return Mathf.Clamp(scroll, 0f, max);
        }
        // ---------------------------------------------------------------- A obra-prima: cartaz na tela (fila, um de cada vez)
        void OnMasterpiece(Ev e)
        {
            // The payload is split into name, tag, item id and zone. e.A carries the faction, e.B
            // the quality (clamped to 0–3) and e.C is copied into the stack's E.
            var p = (e.S ?? "").Split('|');
            if (p.Length < 4) return; // nome|tag|item|zona
            ItemDef it = GameData.Item(p[2]);
            // An unknown item drops the whole event, chat line included.
            if (it == null) return;
            var m = new Mp { Name = Social.CleanChat(p[0]), Tag = Social.CleanChat(p[1]), Zone = Social.CleanChat(p[3]), Faction = e.A, Item = new ItemStack(p[2], 1, Mathf.Clamp(e.B, 0, 3)) { E = e.C } };
            // At most six banners wait in the queue, but the chat line below is added even when
            // this banner is dropped.
            if (mpQueue.Count < 6) mpQueue.Enqueue(m);
            AddChat(4, "<color=#ffcf4a>◆ </color>" + Who(m.Name, m.Tag, m.Faction) + "<color=#ffcf4a> obteve <b>" + it.Name + "</b> (Obra-prima)" + (m.Zone != "" ? " em " + m.Zone : "") + "!</color>", true);
        }
        void DrawMasterpiece(float now)
        {
            // One banner shows at a time; a new one is taken from the queue only when none is
            // active, and its start time and sound are set once.
            if (mpNow == null)
            {
                if (mpQueue.Count == 0) return;
                mpNow = mpQueue.Dequeue(); mpT0 = now; Sfx.Play("level", 0.9f);
            }
            // dur is re-evaluated every frame. A banner at age 5 of 6 s ends at once if another
            // entry arrives, because dur drops to 4.5.
            float dur = mpQueue.Count > 0 ? 4.5f : 6f; // com fila, os seguintes entram rápido
            float age = now - mpT0;
            ItemDef it = GameData.Item(mpNow.Item.Id);
            // A banner whose item definition no longer resolves is discarded right away.
            if (age >= dur || it == null) { mpNow = null; return; }
            // The title and body styles are rebuilt whenever Ui.Body is replaced, so they follow
            // the current base style.
            if (mpTitle == null || mpBase != Ui.Body) { mpBase = Ui.Body; mpTitle = new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = true, clipping = TextClipping.Overflow }; mpBody = new GUIStyle(Ui.Body) { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = true }; }
            // Fades in over 0.35 s and out over the final 0.6 s; with dur 6 and age 5.7 the alpha
            // is 0.5.
            float a = Mathf.Clamp01(age / 0.35f) * Mathf.Clamp01((dur - age) / 0.6f);
            float sink = 1f - Mathf.Clamp01(age / 0.35f);
            float pulse = 0.5f + 0.5f * Mathf.Sin(age * 5.5f);
            float w = Mathf.Min(920f, Ui.W - 32f), h = 116f;
            // sink goes from 1 to 0 in the first 0.35 s, so the banner starts ChatX px higher and
            // settles at 108, or at 200 when a war is active.
            float ty = (Net.I.War != null && Net.I.War.Active ? 200f : 108f) - sink * ChatX;
            var box = new Rect(Ui.W / 2 - w / 2, ty, w, h);
            // Halo: um anel de brilho dourado por trás do cartaz, pulsando
            var st0 = GUI.color;
            // Three rings sit 5, 10 and 15 px outside the box, with alpha divided by the ring
            // number so the outer ones are fainter, all pulsing with the sine.
            for (int g = 1; g <= 3; g++) TintFrame(new Rect(box.x - g * 5f, box.y - g * 5f, box.width + g * 10f, box.height + g * 10f), new Color(1f, 0.76f, 0.22f, a * (0.30f + 0.25f * pulse) / g), 5f);
            // Corpo: pergaminho escuro com moldura dourada
            Tint(box, new Color(0.035f, 0.030f, 0.045f, 0.94f * a));
            // GUI.color carries the fade alpha into Art2D.Panel and is restored right after.
            GUI.color = new Color(1, 1, 1, a);
            Art2D.Panel(box, "hud_panel", 20, new Color(1f, 0.86f, 0.55f, 0.85f));
            GUI.color = st0;
            // Uns brilhos correndo da esquerda para a direita por cima
            GUI.BeginGroup(box);
            // The highlight moves at 520 px/s and wraps over w + 400 px, starting 200 px left of
            // the box. The group clips it to the banner.
            float sweep = Mathf.Repeat(age * 520f, w + 400f) - 200f;
            // Six 12 px strips with alpha weights 1, 2, 3, 3, 2, 1 times 0.05 form a highlight
            // that is brightest in the middle.
            for (int k = 0; k < 6; k++) Tint(new Rect(sweep + k * 12 - 36f, 0f, 12f, h), new Color(1f, 0.92f, 0.6f, a * 0.05f * (k < 3 ? (k + 1) : (6 - k))));
            GUI.EndGroup();
            TintFrame(box, new Color(1f, 0.8f, 0.32f, a), 3f);
            TintFrame(new Rect(box.x + 7f, box.y + 7f, box.width - 14f, box.height - 14f), new Color(1f, 0.85f, 0.45f, a * 0.45f), 1f);
            // Item à esquerda, dentro de uma mini-moldura dourada com brilho
            var slot = new Rect(box.x + 20f, box.y + 16f, h - 32f, h - 32f);
            Tint(new Rect(slot.x - 6f, slot.y - 6f, slot.width + 12f, slot.height + 12f), new Color(1f, 0.75f, 0.25f, a * (0.25f + 0.30f * pulse)));
            // The fade alpha stays in GUI.color for the item and both text lines, and the saved
            // colour is restored at the end.
            GUI.color = new Color(1, 1, 1, a);
            Ui.ItemSlot(slot, mpNow.Item, false);
            // Texto à direita: cabeçalho e descrição, com sombra para ler em qualquer fundo
            float tx = slot.xMax + 22f, tw = box.xMax - tx - 22f;
            Ui.Shadow(new Rect(tx, box.y + 12f, tw, 28f), "<size=17><b>◆  OBRA-PRIMA  ◆</b></size>", mpTitle, new Color(1f, 0.8f, 0.3f));
            Ui.Shadow(new Rect(tx, box.y + 42f, tw, 66f), "<size=22>" + Who(mpNow.Name, mpNow.Tag, mpNow.Faction) + " obteve <color=#ffcf4a><b>" + it.Name + "</b></color>" + (mpNow.Zone != "" ? " em <color=#cfe3ff>" + mpNow.Zone + "</color>" : "") + "!</size>", mpBody);
            GUI.color = st0;
        }
        // ---------------------------------------------------------------- Painel: guilda
        void OpenGuild(bool open)
        {
            // Closing only clears Panel. Opening resets selection, scroll and any armed
            // confirmation, and requests guild_view at once while stamping guildAsk.
            if (!open) { Panel = ""; return; }
            Panel = "guild"; selected = -1; guildScroll = 0f; guildConfirm = ""; guildAsk = Time.time;
            Net.I.Send("guild_view", null, 0, 0, null);
        }
        /// <summary>
        /// Without a guild the title is just "Guilda"; otherwise the name and tag are added.
        /// </summary>
        string GuildTitle() { var self = Net.I.Self; return self.Guild == "" ? "Guilda" : "Guilda — " + self.Guild + "  [" + self.GuildTag + "]"; }
        // Confirmação para ações destrutivas (expulsar, trocar líder, sair): o 1º toque arma, o 2º confirma (some depois de 4 s)
        bool Confirm(Rect r, string label, string key)
        {
            // An action is armed only when guildConfirm holds this exact key and was set less than
            // 4 s ago. Keys such as "kick:" plus a name keep each row's actions apart.
            bool armed = guildConfirm == key && Time.time - guildConfirmT < 4f;
            if (Ui.Button(r, armed ? "<size=16>Confirmar?</size>" : label, armed))
            {
                if (armed) { guildConfirm = ""; return true; }
                // Only one action can be armed at a time: the first tap stores its key, and
                // tapping a different action arms that one instead.
                guildConfirm = key; guildConfirmT = Time.time;
            }
            return false;
        }
        void DrawGuild(Rect b)
        {
            // Linha de validação: • em vermelho enquanto inválido, ✓ em verde quando ok (mantém o layout fixo, sem pular)
            string Ok(bool ok, string good, string bad) { return ok ? ("<color=#7fdc8a>✓ " + good + "</color>") : ("<color=#ff8a7a>• " + bad + "</color>"); }
            var self = Net.I.Self;
            var gv = Net.I.Guild;
            MakeChatStyles();
            // An empty Guild means no membership, so the founding form and any pending invite are
            // shown instead of the member list.
            if (self.Guild == "")
            {
                // Sem guilda: fundar uma (custa prata) ou aceitar um convite que já chegou
                Ui.Label(new Rect(b.x, b.y, 860, 60f), "A guilda reúne jogadores da sua facção: canal de chat próprio (aba Guilda ou /gu), a TAG aparece antes do seu nome para todos e o líder convida e organiza os membros. Até " + 50 + " membros.", Ui.Small);
                float gy = b.y + 74f;
                // The invite box appears only when GuildInvite is set, and everything below is
                // moved down 112 px to make room.
                if (self.GuildInvite != "")
                {
                    var box = new Rect(b.x, gy, 860, 92f);
                    Art2D.Panel(box, "hud_panel_soft", 16);
                    Ui.Label(new Rect(box.x + 20, box.y, 420, box.height), "Convite da guilda <b><color=#ffd060>" + self.GuildInvite + "</color></b>" + (self.GuildInviteFrom != "" ? "\n<size=15>de " + self.GuildInviteFrom + "</size>" : ""), bodyMid);
                    if (Ui.Button(new Rect(box.xMax - 420, box.y + 18, 200, 56), "Aceitar", true))
                    {
                        Net.I.Send("guild_accept");
                        Sfx.Play("chest", 0.6f);
                    }
                    if (Ui.Button(new Rect(box.xMax - 210, box.y + 18, 190, 56), "Recusar"))
                        Net.I.Send("guild_decline");
                    gy += 112f;
                }
                Ui.Label(new Rect(b.x, gy, 600, 34f), "<b>Fundar uma guilda</b>", Ui.H2);
                gy += 44f;
                Ui.Label(new Rect(b.x, gy, 520, 26f), "Nome (" + 3 + " a " + 20 + " letras)", Ui.Body);
                Ui.Label(new Rect(b.x + 560, gy, 240, 26f), "TAG (" + 2 + " a " + 4 + " letras)", Ui.Body);
                gy += 30;
                // The name field is capped at 20 characters and the tag at 4, matching the limits
                // shown in the labels.
                guildNewName = GUI.TextField(new Rect(b.x, gy, 540, 56f), guildNewName ?? "", 20, Ui.Field);
                guildNewTag = GUI.TextField(new Rect(b.x + 560, gy, 200, 56f), guildNewTag ?? "", 4, Ui.Field);
                gy += 70f;
                // Validity is checked on the cleaned strings, and the cleaned strings, not the raw
                // field text, are what guild_create sends.
                string nm = Social.CleanGuildName(guildNewName), tg = Social.CleanTag(guildNewTag);
                // The 10000-silver cost is checked against the player's own Silver before the
                // button is enabled.
                bool okName = Social.ValidGuildName(nm), okTag = Social.ValidTag(tg), okSilver = self.Silver >= 10000;
                // The name-and-tag preview line appears only once the tag is valid.
                Ui.Label(new Rect(b.x, gy, 860, 100f), "<size=16>" + Ok(okName, "Nome válido", "Nome: só letras e espaços entre palavras, " + 3 + "–" + 20 + " caracteres") + "\n" + Ok(okTag, "TAG válida", "TAG: " + 2 + "–" + 4 + " letras") + "\n" + Ok(okSilver, "Custo: " + 10000.ToString("N0", Br) + " prata", "Custo: " + 10000.ToString("N0", Br) + " prata (você tem " + self.Silver.ToString("N0", Br) + ")") + (okTag ? "\nComo fica: <color=#e8d49a>[" + tg + "]</color> <color=#" + Hex(Ui.FactionColor(self.Faction)) + ">" + self.Name + "</color>" : "") + "</size>", Ui.Body);
                gy += 112f;
                // The button is enabled only when name, tag and silver all pass.
                if (Ui.Button(new Rect(b.x, gy, 340, SmallSlot), "Fundar guilda (" + 10000.ToString("N0", Br) + ")", true, okName && okTag && okSilver))
                {
                    Net.I.Send("guild_create", null, 0, 0, nm, tg);
                    Sfx.Play("chest", 0.6f);
                }
                Ui.Label(new Rect(b.x + 900, b.y + 74f, b.width - 900, 400), "<size=16><b>Como funciona</b>\n\n• Só jogadores da " + Fac.Name(self.Faction) + ".\n• Nome e TAG são únicos no servidor.\n• O líder convida pelo nome (o jogador precisa estar conectado), expulsa e pode passar a liderança.\n• Se o líder sair, o membro mais antigo assume. Quando o último sai, a guilda acaba.</size>", Ui.Small);
                return;
            }
            // Com guilda: a lista de membros (nome, líder, online) e as ações do líder; pede os membros ao abrir e a cada 4 s
            if (Time.time - guildAsk > 4f) { guildAsk = Time.time; Net.I.Send("guild_view", null, 0, 0, null); }
            // GuildTabs receives b by reference; when it returns true, the rest of this panel is
            // not drawn.
            if (GuildTabs(ref b)) return;
            bool leader = self.GuildLeader;
            int online = 0;
            foreach (var m in gv.Members) if (m.Online) online++;
            // A missing or zero Max falls back to 50 members in the header count.
            Ui.Label(new Rect(b.x, b.y, 800, 30f), gv.Name == "" ? "Carregando a guilda..." : "Líder: <b>" + gv.Leader + "</b>   •   Membros " + gv.Members.Count + " / " + (gv.Max > 0 ? gv.Max : 50) + "   •   Conectados " + online, Ui.Body);
            var left = new Rect(b.x, b.y + 44f, 800, b.height - 44f);
            Tint(left, new Color(0.02f, 0.035f, 0.06f, 0.55f));
            TintFrame(left, new Color(0.95f, 0.78f, 0.36f, 0.3f), 1f);
            // Content height is member count times SmallSlot. The view height subtracts the 8 px
            // group inset, and sign 1 makes an upward drag scroll down the list.
            guildScroll = DragScroll("guild", left, left.height - 8f, guildScroll, gv.Members.Count * SmallSlot, 1f);
            GUI.BeginGroup(new Rect(left.x + 4f, left.y + 4f, left.width - 8f, left.height - 8f));
            float ly = -guildScroll, gw = left.width - 8f;
            for (int i = 0; i < gv.Members.Count; i++)
            {
                // Rows entirely above or below the view are skipped but still advance ly, so the
                // rows below keep their positions.
                if (ly + SmallSlot < 0f || ly > left.height) { ly += SmallSlot; continue; }
                var m = gv.Members[i];
                var row = new Rect(0, ly, gw, 60);
                if (i % 2 == 0) Tint(row, new Color(1, 1, 1, 0.04f));
                Tint(new Rect(14, row.y + row.height / 2 - 7f, 14f, 14f), m.Online ? Ui.Green : new Color(0.45f, 0.48f, 0.52f));
                string nm = m.Name;
                bool isSelf = nm == self.Name;
                // The name column is narrower for a leader, leaving room for the row's action
                // buttons. Non-leaders show GuildRankTag after the name.
                Ui.Label(new Rect(TreeGap, row.y, leader ? 250 : 360, row.height), "<b>" + nm + "</b>" + (m.Leader ? "  <color=#ffd060>(líder)</color>" : GuildRankTag(nm)) + (isSelf ? "  <color=#8a93a0>(você)</color>" : "") + "\n<size=14><color=#8a93a0>" + (m.Online ? (m.Zone != "" ? m.Zone : "conectado") : "desconectado") + "</color></size>", bodyMid);
                // The leader gets two-tap "make leader" and "kick" buttons on every other member,
                // plus the officer button.
                if (leader && !isSelf)
                {
                    if (Confirm(new Rect(gw - 330, row.y + 7, 170, 46f), "<size=16>Tornar líder</size>", "lead:" + nm))
                        Net.I.Send("guild_leader", null, 0, 0, nm);
                    if (Confirm(new Rect(gw - 152, row.y + 7, 144, 46f), "<size=16>Expulsar</size>", "kick:" + nm))
                        Net.I.Send("guild_kick", null, 0, 0, nm);
                    GuildOfficerButton(new Rect(gw - 330 - 164, row.y + 7, 156, 46f), nm);
                }
                else if (GuildOfficer && !isSelf && !m.Leader && !IsOfficerName(nm) && Confirm(new Rect(gw - 152, row.y + 7, 144, 46f), "<size=16>Expulsar</size>", "kick:" + nm))
                    Net.I.Send("guild_kick", null, 0, 0, nm);
                ly += SmallSlot;
            }
            GUI.EndGroup();
            var right = new Rect(left.xMax + 30, b.y + 44f, b.xMax - (left.xMax + 30), b.height - 44f);
            float ry = right.y;
            if (leader || GuildOfficer)
            {
                Ui.Label(new Rect(right.x, ry, right.width, 30), "<b>Convidar jogador</b>", Ui.H2);
                ry += 38;
                guildInviteName = GUI.TextField(new Rect(right.x, ry, right.width, 56), guildInviteName ?? "", 16, Ui.Field);
                ry += SmallSlot;
                // Invite is enabled only for a non-blank name; the trimmed name is sent and the
                // field cleared. The field accepts up to 16 characters.
                if (Ui.Button(new Rect(right.x, ry, right.width, 60), "Convidar", false, (guildInviteName ?? "").Trim() != ""))
                {
                    Net.I.Send("guild_invite", null, 0, 0, guildInviteName.Trim());
                    guildInviteName = "";
                }
                ry += 70;
                Ui.Label(new Rect(right.x, ry, right.width, 60), "<size=15>O jogador precisa estar conectado e ser da " + Fac.Short(self.Faction) + ". Ele aceita na tela da guilda (O).</size>", Ui.Small);
            }
            else Ui.Label(new Rect(right.x, ry, right.width, 60), "<size=16>Só o líder e os oficiais convidam e expulsam; só o líder passa a liderança.</size>", Ui.Small);
            ry += 74;
            Ui.Label(new Rect(right.x, ry, right.width, 80), "<size=16>Chat da guilda: aba <color=#73ebb8>Guilda</color> ou comece a mensagem com <b>/gu</b>.</size>", Ui.Small);
            ry += 96;
            // Leaving also takes two taps within 4 s.
            if (Confirm(new Rect(right.x, ry, right.width, 60), "Sair da guilda", "leave"))
                Net.I.Send("guild_leave");
            // The note warns a leader with other members about succession, and a lone member that
            // leaving dissolves the guild; otherwise it is blank.
            Ui.Label(new Rect(right.x, ry + 66, right.width, 60), "<size=14>" + (leader && gv.Members.Count > 1 ? "Se você sair, a liderança passa ao membro mais antigo." : gv.Members.Count <= 1 ? "Você é o último membro: sair desfaz a guilda." : "") + "</size>", Ui.Small);
        }
        // A moldura do item na caixa (cinza → verde → azul → roxo): uma obra-prima vira no mínimo roxa
        public static string LootKey(string id, int quality)
        {
            ItemDef d = GameData.Item(id);
            // Unknown and stackable items always get the plain "loot_0" frame.
            if (d == null || d.Stack) return "loot_0";
            int tier = Mathf.Clamp(quality, 0, 3);
            // Artifacts go at least one tier above their quality and never below 3. Quality 0
            // gives 3, and quality 3 gives 4, the top frame allowed by the final clamp.
            if (d.Artifact > 0) tier = Mathf.Max(tier + 1, 3);
            return "loot_" + Mathf.Clamp(tier, 0, 4);
        }
        // Som ao abrir/fechar painéis (pulado logo depois de um "pick")
        [HudUpdate]
        void StepSonsPanel()
        {
            // Compares Panel with the last value seen, so a sound plays only on a change.
            // Switching from one panel straight to another counts as opening.
            if (Panel == sonsPanel) return;

            string snd = Panel == "" ? "ui_close" : "ui_open";
            sonsPanel = Panel;
            // sonsPanel is updated even when the sound is skipped. A "pick" sound within 0.15 s of
            // unscaled time suppresses this one.
            if (Sfx.Has(snd) && Time.unscaledTime - Sfx.LastAt("pick") > 0.15f) Sfx.Play(snd, 0.6f);
        }
        // ------------------------------------------------------------------
        static string Num(int n) { return n.ToString("N0", CultureInfo.GetCultureInfo("pt-BR")); }
        // Texto de um campo → número entre min e max: só os dígitos contam ("1.000" vale 1000); sem dígitos vale min.
        static int Num(string text, int min, int max)
        {
            // -1 marks "no digit seen yet". Every digit is appended and the value is capped at
            // int.MaxValue, so long input cannot overflow.
            long v = -1;
            foreach (char ch in text ?? "")
                if (ch >= '0' && ch <= '9') v = System.Math.Min((v < 0 ? 0 : v * 10) + (ch - '0'), int.MaxValue);
            // The sign is ignored ("-5" reads as 5), no digits gives min, and the result is
            // clamped to [min, max].
            return v < 0 ? min : v < min ? min : v > max ? max : (int)v;
        }
        // 25920 → "7 h 12 min"
        static string Dur(float sec)
        {
            // Fractions are truncated and negatives read as 0. A day or more shows days and hours
            // (90000 gives "1 d 1 h"), and anything under a minute shows "0 min".
            int s = Mathf.Max(0, (int)sec);
            if (s >= 86400) return (s / 86400) + " d " + (s % 86400 / 3600) + " h";
            if (s >= 3600) return (s / 3600) + " h " + (s % 3600 / 60) + " min";
            return (s / 60) + " min";
        }
        // 150 → "2 min 30 s"
        static string FarmLeft(float sec)
        {
            // Seconds are rounded up and the second unit is zero-padded: 3725 gives "1 h 02 min",
            // and 59.2 becomes 60, giving "1 min 00 s".
            int s = Mathf.Max(0, Mathf.CeilToInt(sec));
            if (s >= 3600) return (s / 3600) + " h " + (s % 3600 / 60).ToString("00") + " min";
            if (s >= 60) return (s / 60) + " min " + (s % 60).ToString("00") + " s";
            return s + " s";
        }
    }
}
