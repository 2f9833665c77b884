/*
 * Helpers for the HUD chat: channel colours, tab filtering, appending lines to a capped log with
 * per-tab unread counters, and cached line heights. OnChat splits an incoming "name|tag|text"
 * string, cleans each part, and hands a formatted line to AddChat. ChatSys adds system lines on
 * channel 9 and folds an identical repeat within 6 s. LineH caches each line's height per width
 * and, for lines flagged Bump, moves chatScroll so a scrolled-back view stays on the same text;
 * MakeChatStyles clears those caches when the base style changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Tides
{
    public sealed partial class Hud
    {
        // === CHAT ===
        private float ChatHistH => Chatting ? Mathf.Max(chatHistFit, 140f) : chatHistFit;
        /// <summary>
        /// The preference is read from PlayerPrefs on first access only; on a touch UI the default
        /// is collapsed.
        /// </summary>
        private bool ChatExpanded
        {
            get
            {
                if (!chatPrefLoaded) { chatPrefLoaded = true; chatExpanded = PlayerPrefs.GetInt("tides.chatOpen", TouchUi.On ? 0 : 1) == 1; }
                return chatExpanded;
            }
            set { chatExpanded = value; chatPrefLoaded = true; PlayerPrefs.SetInt("tides.chatOpen", value ? 1 : 0); }
        }
        static Color ChanColor(int ch) => ch switch
        {
            2 => new Color(0.45f, 0.72f, 1f),
            3 => new Color(0.45f, 0.92f, 0.72f),
            4 => new Color(1f, 0.64f, 0.3f),
            1 => new Color(0.8f, 0.62f, 1f),
            9 => new Color(1f, 0.82f, 0.38f),  // dourado: mensagem do sistema
            _ => new Color(0.86f, 0.88f, 0.92f),
        };
        static Color ChanText(int ch) => ch == 0 ? new Color(0.96f, 0.96f, 0.96f) : Color.Lerp(ChanColor(ch), Color.white, 0.55f);
        /// <summary>
        /// Tab 0 shows everything, tab 4 groups channels 4 and 1, and an unknown tab shows nothing.
        /// </summary>
        static bool TabShows(int tab, ChatLine l) => tab switch
        {
            0 => true,
            1 => l.Ch == 0,
            2 => l.Ch == 2,
            3 => l.Ch == 3,
            4 => l.Ch == 4 || l.Ch == 1,
            _ => false,
        };
        /// <summary>
        /// Tab 0 and unknown tabs map to -1, meaning no fixed send channel.
        /// </summary>
        static int TabChannel(int tab) => tab switch // aba → canal de envio
        {
            1 => 0,
            2 => 2,
            3 => 3,
            4 => 4,
            _ => -1,
        };
        static string Who(string name, string tag, int faction)
            => (string.IsNullOrEmpty(tag) ? "" : "<color=#e8d49a>[" + tag + "]</color> ") + "<b><color=#" + Hex(Ui.FactionColor(faction)) + ">" + name + "</color></b>";
        void AddChat(int ch, string text, bool player)
        {
            var l = new ChatLine { Ch = ch, Text = text, T0 = Time.time, Player = player };
            // A line is flagged for scroll compensation only when the view is scrolled back by
            // more than 0.5 and the line shows in the current tab.
            l.Bump = chatScroll > .5f && TabShows(chatTab, l);
            chatLog.Add(l);
            // The log is capped at ChatKeep by dropping the oldest line.
            if (chatLog.Count > ChatKeep) chatLog.RemoveAt(0);
            // Only player lines raise unread counts, for every tab except the current one and tab
            // 0 (the loop starts at 1), capped at 99.
            if (player) for (int i = 1; i < ChatTabs.Length; i++) if (i != chatTab && TabShows(i, l)) chatUnread[i] = Mathf.Min(99, chatUnread[i] + 1);
        }
        void ChatSys(string text, bool gold)
        {
            if (string.IsNullOrEmpty(text)) return;
            string msg = "<color=#" + (gold ? "ffd060" : "aeb9c9") + ">" + L.T(text) + "</color>";
            // An identical system line within 6 s only refreshes the last line's time instead of
            // adding another.
            if (chatLog.Count > 0) { var last = chatLog[chatLog.Count - 1]; if (last.Text == msg && Time.time - last.T0 < 6f) { last.T0 = Time.time; return; } }
            AddChat(9, msg, false);
        }
        void OnChat(Ev e)
        {
            // The split limit of 3 keeps any '|' inside the message text. With fewer parts, the
            // whole string becomes the text and the name and tag stay empty.
            var parts = (e.S ?? "").Split('|', 3);
            string nm = parts.Length == 3 ? Social.CleanChat(parts[0]) : "";
            string tag = parts.Length == 3 ? Social.CleanChat(parts[1]) : "";
            string txt = Social.CleanChat(parts.Length == 3 ? parts[2] : e.S);
            // Any value not accepted by Social.IsChannel falls back to channel 0.
            int ch = Social.IsChannel(e.A) ? e.A : 0;
            AddChat(ch, "<color=#" + Hex(ChanColor(ch)) + ">[" + L.T(Social.ChannelName(ch)) + "]</color> " + Who(nm, tag, e.B) + ": <color=#" + Hex(ChanText(ch)) + ">" + txt + "</color>", true);
            // The sound plays only for channels 2 and 3, and not for the player's own name.
            if ((ch == 2 || ch == 3) && nm != Net.I.Self.Name) Sfx.Play("pick", 0.25f);
        }
        void MakeChatStyles()
        {
            // Styles are rebuilt only when Ui.Body is a different object from the one they were
            // built from.
            if (chatStyle != null && chatBase == Ui.Body) return;
            chatBase = Ui.Body;
            chatStyle = new GUIStyle(Ui.Body) { fontSize = 16, wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            chatRow = new GUIStyle(chatStyle) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            chatHint = new GUIStyle(chatRow) { padding = new RectOffset(14, 8, 0, 0) };
            bodyMid = new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleLeft };
            // Zeroing HW forces LineH to measure every line again with the new style.
            foreach (var l in chatLog) l.HW = 0;
        }
        float LineH(ChatLine l, float w)
        {
            // Heights are recomputed only when the width changes, with a floor of 20 px.
            if (l.HW != w) { l.H = Mathf.Max(20f, chatStyle.CalcHeight(new GUIContent(l.Text), w)); l.HW = w; }
            if (l.Bump) { l.Bump = false; if (chatScroll > .5f) chatScroll += l.H; } // ancorado: o mesmo texto continua na mesma tela
            return l.H;
        }
        List<ChatLine> ChatFiltered()
        {
            // The same list is reused on each call, so a previous result is overwritten.
            chatView.Clear();
            foreach (var l in chatLog) if (TabShows(chatTab, l)) chatView.Add(l);
            return chatView;
        }
        void OpenChat() { Chatting = true; chatPick = false; chatScroll = 0; }
        void CloseChat() { Chatting = false; chatPick = false; chatText = ""; }
    }
}
