/*
 * Draws the reputation tab and the routine HUD, and turns server events into toasts and chat
 * lines. The reputation tab shows the score, a band bar, a threshold table, Hostile Mode status
 * and bail buttons. Net pushes views through RoutineReply, and OnChalEv and OnAchEv queue toasts
 * in rtToasts, which DrawRoutineHud shows one at a time. SplitTitle parses "rank|title|glow"
 * strings into per-entity caches that DrawTitles reads each frame. StepRoutine resets
 * per-character state when the name changes, toggles Activities on its key and polls agenda and
 * achievements while that panel is open. The style and truncation helpers cache their results so a
 * frame allocates as little as possible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    /// <summary>Modo Hostil + painel de Reputação (aba do painel de conquistas);
    ///     recebe o estado de rotina do <see cref="Net"/> e mostra os toasts.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays the tab out top to bottom inside b, advancing y after each block, so reordering
        /// blocks means moving their y increments with them.
        /// </summary>
        [HudPanel("rep", "Reputação")]
        private void DrawRepPanel(Rect b)
        {
            SelfState s = Net.I.Self;
            // band indexes BandColor, RepBand.Name and RepBand.Effect; the range table below makes
            // 0 the highest band and 5 the lowest.
            int rep = s.Rep, band = s.RepBand;
            float y = b.y;

            Ui.Label(new Rect(b.x, y, b.width, 44), "<size=30><b>" + rep + "</b></size>   <color=#"
                + UnityEngine.ColorUtility.ToHtmlStringRGB(BandColor(band)) + "><size=26>"
                + RepBand.Name(band) + "</size></color>", Ui.H1);
            y += 50;

            // Faixa: Respeitado ← 0 → Procurado, com os limiares marcados
            Rect bar = new Rect(b.x, y, b.width, 26);
            // Maps a reputation value linearly onto the bar: RepMin lands at bar.x and RepMax at
            // bar.xMax, so a value halfway between them lands at bar.x + width / 2.
            float X(int r) => bar.x + bar.width * (r - Rules.RepMin) / (float)(Rules.RepMax - Rules.RepMin);
            Ui.Fill(bar, new Color(0.05f, 0.06f, 0.09f, 0.9f));
            // Seven ascending thresholds bound six segments, so marks must stay one longer than
            // bandAt or marks[i + 1] goes out of range.
            int[] marks = { Rules.RepMin, Rules.RepWanted, Rules.RepCriminal, Rules.RepSuspect,
                Rules.RepRespected, Rules.RepHonored, Rules.RepMax };
            // Segment i, read left to right from low to high reputation, is coloured as band
            // bandAt[i], so the leftmost segment is band 5 and the rightmost is band 0.
            int[] bandAt = { 5, 4, 3, 2, 1, 0 };
            for (int i = 0; i < bandAt.Length; i++)
            {
                Color col = BandColor(bandAt[i]);
                // The width loses 1 px to leave a gap between segments, and only the player's
                // current band is drawn nearly opaque.
                Ui.Fill(new Rect(X(marks[i]), bar.y + 4, X(marks[i + 1]) - X(marks[i]) - 1, bar.height - 8),
                    new Color(col.r, col.g, col.b, bandAt[i] == band ? 0.85f : 0.3f));
            }
            // The white cursor is clamped so a score past either end still shows at the bar's edge
            // instead of off it.
            Ui.Fill(new Rect(X(Mathf.Clamp(rep, Rules.RepMin, Rules.RepMax)) - 2, bar.y - 4, 4, bar.height + 8), Color.white);
            y += 34;

            // Tabela de limites, faixa atual destacada
            for (int i = 0; i < RepBand.Names.Length; i++)
            {
                Color col = BandColor(i);
                // Bands 4 and 3 include their upper threshold, while band 2 stops one below
                // RepRespected and band 1 one below RepHonored. The default arm is band 5,
                // RepWanted or less.
                string range = i switch
                {
                    4 => (Rules.RepWanted + 1) + " a " + Rules.RepCriminal,
                    3 => (Rules.RepCriminal + 1) + " a " + Rules.RepSuspect,
                    2 => (Rules.RepSuspect + 1) + " a " + (Rules.RepRespected - 1),
                    1 => Rules.RepRespected + " a " + (Rules.RepHonored - 1),
                    0 => Rules.RepHonored + " ou mais",
                    _ => Rules.RepWanted + " ou menos",
                };
                Rect row = new Rect(b.x, y, b.width, 26);
                if (i == band) Ui.Fill(row, new Color(col.r, col.g, col.b, 0.12f));
                Ui.Label(new Rect(row.x + 8, row.y, 190, 26), "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(col) + "><b>" + RepBand.Name(i) + "</b></color>", Ui.Body);
                Ui.Label(new Rect(row.x + 200, row.y, 190, 26), "<size=15>" + range + "</size>", Ui.Small);
                Ui.Label(new Rect(row.x + 400, row.y, row.width - 400, 26), "<size=15>" + RepBand.Effect(i) + "</size>", Ui.Small);
                y += 28;
            }
            y += 8;

            // Marca de Criminoso e Modo Hostil (cooldown persistente)
            float crime = CrimeLeftNow, hostIn = HostileInNow;
            // The criminal mark takes priority over any pending switch. HostileTo 1 means turning
            // on and 0 turning off, and a negative value means no switch is pending, which the
            // button label also relies on.
            string status = crime > 0
                ? "<color=#ff5a4a><b>Marca de Criminoso: " + Mmss(crime) + "</b></color> — o Modo Hostil fica ligado e o Retorno à Cidade não funciona."
                : s.HostileTo == 1 ? "Modo Hostil ligando em " + Mathf.CeilToInt(hostIn) + " s."
                : s.HostileTo == 0 ? "Modo Hostil desligando em " + Mathf.CeilToInt(hostIn) + " s sem combate."
                : s.Hostile ? "<color=#ffa040><b>Modo Hostil ligado.</b></color>"
                : "Modo Hostil desligado: ninguém da sua facção pode atacar você nas zonas amarelas.";
            Ui.Label(new Rect(b.x, y, b.width - 300, 50), status, Ui.Body);
            // Toggling is blocked only while the criminal mark runs and the mode is already on, so
            // a marked player who is not hostile can still press it.
            bool canToggle = !(crime > 0 && s.Hostile);
            // The label reads Cancel while a switch is pending, otherwise Off or On from the
            // current state, and the button is highlighted while hostile.
            if (Ui.Button(new Rect(b.xMax - 290, y, 290, 46),
                (s.HostileTo >= 0 ? "Cancelar" : s.Hostile ? "Desligar" : "Ligar") + " Modo Hostil [" + Binds.ShortOf("hostile") + "]",
                s.Hostile, canToggle)) ToggleHostile();
            y += 56;

            Ui.Label(new Rect(b.x, y, b.width, 26), "<size=15>Hoje: +" + s.RepDayGain + " de " + Rules.RepDayCap
                + " por abates (sem teto enquanto negativa)  •  fiança " + s.RepBailToday + " de " + Rules.RepBailDay
                + "  •  desafio diário +" + Rules.RepDaily + "</size>", Ui.Small);
            y += 30;

            // Bail is offered only while reputation is negative.
            if (rep < 0)
            {
                bool judge = NearJudge();
                // Caps a purchase at both the debt back to zero and what is left of today's bail
                // allowance; with rep −7, RepBailDay 20 and 15 already bailed, room = min(7, 5) =
                // 5.
                int room = Mathf.Min(-rep, Rules.RepBailDay - s.RepBailToday);
                Ui.Label(new Rect(b.x, y, b.width, 26), "<b>Fiança</b> — +1 de reputação a cada " + Rules.RepBailSilver
                    + " de prata" + (judge ? "" : " (fale com o Juiz do fortim ou com o Mestre de Guerra)"), Ui.Body);
                y += 30;
                float bx = b.x;
                // Each BailSteps amount is capped at room, and the loop stops at the first capped
                // amount of zero or less, so no buttons appear once the allowance is spent.
                foreach (int qty in BailSteps)
                {
                    int n = Mathf.Min(qty, room);
                    if (n <= 0) break;
                    // Enabled only near a judge and with enough silver for that amount. The
                    // request carries the silver to pay, n times RepBailSilver, not the reputation
                    // count.
                    if (Ui.Button(new Rect(bx, y, 230, 42), "+" + n + "  (" + (n * Rules.RepBailSilver) + " prata)",
                        false, judge && s.Silver >= n * Rules.RepBailSilver))
                        Net.I.Send("rep_bail", a: n * Rules.RepBailSilver);
                    bx += 240;
                }
                y += 50;
            }

            // Keeps at least 60 px of height even when y has already passed the bottom of b.
            Ui.Label(new Rect(b.x, y, b.width, Mathf.Max(60, b.yMax - y)),
                "<size=15><b>Honra</b> é a moeda do PvP (loja do Mestre de Guerra). <b>Reputação</b> é o seu comportamento: "
                + "só nas zonas amarelas atacar um inocente da sua facção custa (golpe −" + Rules.RepHit
                + ", derrubar −" + Rules.RepDown + ") e caçar criminosos rende (+" + Rules.RepBounty + "). "
                + "<b>Infâmia</b> é a pontuação das fendas e masmorras corrompidas. Monstros e desafios diários também sobem a reputação.</size>",
                Ui.Small);
        }

        /// <summary>Chamado pelo Net a cada resposta de estado: estado de rotina e toasts.</summary>

        public static void RoutineReply(TickReply reply)
        {
            // The Ver > 0 checks keep an empty or unversioned view from replacing cached
            // achievement or agenda data.
            if (reply == null) return;
            if (reply.Ach != null && reply.Ach.Ver > 0) AchData = reply.Ach;
            if (reply.Agenda != null && reply.Agenda.Ver > 0) AgendaData = reply.Agenda;
        }

        // ---- Títulos: separador "4º do servidor|Mestre das Lâminas|1", memória estável por id da entidade ----

        public static string SplitTitle(int id, string g)
        {
            g = g ?? "";
            // When the entity's string is unchanged, the cached rank is returned without
            // re-parsing; entTag is written alongside entG, so the lookup always finds it.
            if (entG.TryGetValue(id, out string old) && old == g) return entTag[id];
            // Past 400 entries all four caches are cleared together so they never disagree about
            // an id.
            if (entG.Count > 400) { entG.Clear(); entTag.Clear(); entTitle.Clear(); entGlow.Clear(); }
            string rank = g, title = "";
            bool glow = false;
            // A string without '|' is taken whole as the rank, with no title and no glow.
            if (g.IndexOf('|') >= 0)
            {
                string[] p = g.Split('|');
                rank = p[0];
                // For "4º do servidor|Mestre das Lâminas|1" this yields rank "4º do servidor", the
                // cleaned title "Mestre das Lâminas" and glow true; glow needs the third field to
                // be exactly "1".
                title = p.Length > 1 ? Social.CleanChat(p[1]) : "";
                glow = p.Length > 2 && p[2] == "1";
            }
            entG[id] = g;
            entTag[id] = rank;
            // Removing the entry matters when an entity's string changes to one without a title,
            // otherwise the old title would keep drawing.
            if (title != "") entTitle[id] = title; else entTitle.Remove(id);
            if (glow) entGlow.Add(id); else entGlow.Remove(id);
            return rank;
        }

        /// <summary>Título notável de uma entidade ("" se não tem).</summary>
        public static string TitleOf(int entId) { return entTitle.TryGetValue(entId, out var t) ? t : ""; }

        /// <summary>
        /// Draws each cached title under its entity's name and a gold pulse behind the name for
        /// glowing entities.
        /// </summary>
        [HudDraw(Order = 5)]
        private void DrawTitles()
        {
            // Skips all work when nothing is cached, when there is no entity manager, or when the
            // local player is dead.
            if ((entTitle.Count == 0 && entGlow.Count == 0) || !Game.I.Entities || Net.I.Self.Dead) return;
            Vector3 camPos = Game.I.Player.Cam.transform.position;
            foreach (EntityView v in Game.I.Entities.Views.Values)
            {
                // Only live views with Type 0 are considered.
                if (!v || v.Type != 0) continue;
                bool hasTitle = entTitle.TryGetValue(v.Id, out string title), glow = entGlow.Contains(v.Id);
                if (!hasTitle && !glow) continue;
                // Titles are hidden beyond 60 units from the camera.
                if (Vector3.Distance(camPos, v.transform.position) >= 60f) continue;
                // Screen2 projects the entity's top point to the screen; rows that fail to project
                // or fall under the top-right HUD are skipped.
                if (!Screen2(v.Top, out Vector2 s, out _) || UnderTopRightHud(s)) continue;
                if (glow)
                {
                    // pulso dourado suave (1º do servidor) por trás do nome e do título
                    Color prev = GUI.color;
                    // Alpha swings between 0 and 0.6 around 0.3, and the name is redrawn in that
                    // gold tint behind the normal nameplate.
                    GUI.color = new Color(1f, 0.86f, 0.35f, 0.3f + 0.3f * Mathf.Sin(Time.time * 3.2f));
                    GUI.Label(new Rect(s.x - 300, s.y - 46, 600, 24), (v.Tag != "" ? "[" + v.Tag + "] " : "") + v.Name, NameStyle);
                    GUI.color = prev;
                }
                if (hasTitle)
                    Ui.Shadow(new Rect(s.x - 300, s.y - (v.State != EntityState.Sitting ? 12 : 22), 600, 18),
                        "<size=14><i>" + title + "</i></size>", NameStyle, new Color(0.95f, 0.86f, 0.62f));
            }
        }

        // ---- Toasts e diários (server/src/Routine.cs) ----
        private static string ActKey { get { return Binds.ShortOf("activities"); } }

        /// <summary>
        /// C selects the message: 1 completed, 2 unlocked, 3 added to Activities; any other value
        /// shows nothing.
        /// </summary>
        [HudEv("chal")]
        private void OnChalEv(Ev e)
        {
            if (e.C == 1) { Feed("Desafio concluído: " + e.S, Ui.Gold); Sfx.Play("quest", 0.6f); }
            else if (e.C == 2) { Feed(e.S + " liberado (" + ActKey + ")", Ui.Gold); Sfx.Play("level", 0.7f); }
            else if (e.C == 3) Feed(e.S + " em Atividades (" + ActKey + ")", new Color(0.72f, 0.9f, 1f));
        }

        [HudEv("ach")]
        private void OnAchEv(Ev e)
        {
            // A null S becomes one empty field, so f[0] always exists.
            string[] f = (e.S ?? "").Split('|');
            // A is one-based: A = 1 gives grade 0, and anything above 3 clamps to 2. Grade 3 is
            // used only for point milestones.
            int grade = Mathf.Clamp(e.A - 1, 0, 2);
            // Needs at least three fields: f[0] is the achievement, f[2] the player and the
            // optional f[3], with e.B, goes to Who.
            if (e.C == 1) // ◆ 1º do servidor — aviso em todas as telas (chat)
            {
                if (f.Length < 3) return;
                string who = Who(Social.CleanChat(f[2]), f.Length > 3 ? Social.CleanChat(f[3]) : "", e.B);
                AddChat(4, "<color=#ffcf4a>◆ </color>" + who + "<color=#ffcf4a> " + L.T("é o primeiro do servidor a fechar a conquista") + " <b>" + L.T(f[0]) + "</b>!</color>", true);
                Feed("1º do servidor: " + f[2] + " — " + f[0], Ui.Gold);
                return;
            }
            // Milestone toasts are always queued, while ordinary achievement toasts are dropped
            // once six are waiting.
            if (e.C == 2) // marco de pontos (+ título)
            {
                rtToasts.Enqueue(new RtToast { Head = "MARCO DE CONQUISTAS", Title = f[0],
                    Sub = Routine.Num(e.B) + " pontos de conquista", Grade = 3 });
                AskAch();
                return;
            }
            string title = f.Length > 1 ? f[1] : "";
            // When the queue is full the toast is skipped, but the chat line below is still
            // written.
            if (rtToasts.Count < 6)
                rtToasts.Enqueue(new RtToast { Head = "CONQUISTA", Title = f[0] + " — " + Routine.GradeName[grade],
                    Sub = "+" + e.B + " pontos" + (title != "" ? "  •  título liberado: " + title : ""), Grade = grade });
            ChatSys("Conquista: " + f[0] + " — " + Routine.GradeName[grade] + (title != "" ? " (título: " + title + ")" : ""), true);
            AskAch();
        }

        /// <summary>Aba Atividades ▸ Conquistas: pede o catálogo a cada 4 s enquanto aberta.</summary>
        private void AskAch()
        {
            // Refreshes only on the Achievements tab of Activities, and stamps achAsk so
            // StepRoutine's 4 s poll restarts from now.
            if (Panel == "activities" && actTab == 2) { achAsk = Time.unscaledTime; Net.I.Send("ach_view"); }
        }

        /// <summary>Medalha de graduação, pixel art (bronze, prata, ouro, mitológica).</summary>
        private static void Medal(Rect r, int grade, bool on)
        {
            // Sprite art is tried first; only when it fails is a coloured octagon, or a plain
            // fill, drawn with a dark frame.
            grade = Mathf.Clamp(grade, 0, 3);
            Color tint = on ? Color.white : new Color(0.25f, 0.27f, 0.31f, 0.75f);
            if (Art2D.DrawFit(r, Routine.GradeIcon[grade], tint)) return;
            // Grade 0 is bronze, 1 silver, 2 gold and 3 the pale blue used for the highest grade;
            // the off state replaces all of them with grey.
            Color c = grade == 2 ? new Color(0.95f, 0.78f, 0.36f) : grade == 1 ? new Color(0.79f, 0.83f, 0.87f)
                : grade == 0 ? new Color(0.8f, 0.55f, 0.32f) : new Color(0.72f, 0.92f, 0.98f);
            if (!on) c = new Color(0.22f, 0.24f, 0.28f, 0.9f);
            Rect disc = new Rect(r.x + r.width * 0.12f, r.y + r.height * 0.12f,
                r.width * 0.76f, r.height * 0.76f);
            if (!Art2D.Draw(disc, "hud_octagon_fill", c)) Ui.Fill(disc, c);
            Ui.Frame(disc, new Color(0f, 0f, 0f, 0.55f));
        }

        /// <summary>Ícone de imagem do catálogo, com glifo do tema cravado por cima quando a arte não cabe.</summary>
        private static void IconOr(Rect r, string icon, string glyph, Color col, string fallbackIcon = null)
        {
            // Tries the icon, then the fallback icon, and only then draws a slot panel with the
            // glyph on top.
            if (Art2D.DrawFit(r, icon)) return;
            if (fallbackIcon != null && Art2D.DrawFit(r, fallbackIcon)) return;
            Art2D.Panel(r, "hud_slot", 8);
            Ui.Shadow(r, "<b>" + glyph + "</b>", Ui.Center, col);
        }

        /// <summary>Texto contornado: quatro cópias pretas deslocadas 1 px de tela desenham o contorno;
        /// depois o texto colorido por cima.</summary>
        private static void Outline(Rect r, string text, GUIStyle style, Color? color = null)
        {
            // Draws only in the Repaint event, since the labels would draw nothing in the other
            // IMGUI events.
            if (Event.current.type != EventType.Repaint) return;
            text = L.T(text);
            Color prev = GUI.color;
            // o is one screen pixel in canvas points, with the scale rounded and kept at least 1:
            // at Ui.Scale 0.5, o = 1 / 0.5 = 2 points.
            float o = Mathf.Max(1f, Mathf.Round(Ui.Scale)) / Mathf.Max(0.01f, Ui.Scale); // 1 px da TELA em pontos do Canvas
            // The outline alpha follows the caller's GUI.color alpha, so a fading toast fades its
            // outline too.
            GUI.color = new Color(0f, 0f, 0f, 0.8f * prev.a);
            GUI.Label(new Rect(r.x - o, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x + o, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y - o, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y + o, r.width, r.height), text, style);
            Color col = color ?? Color.white;
            GUI.color = new Color(col.r, col.g, col.b, prev.a);
            GUI.Label(r, text, style);
            GUI.color = prev;
        }

        /// <summary>Barra pixel-art com o texto contornado em cima (lida com a gravura embutida do skin).</summary>
        private static void BarOutlined(Rect r, float pct, string fill, string text, Color tint)
        {
            // Draws the bar first so the outlined text lands on top of it.
            Art2D.Bar(r, pct, fill, null, tint);
            Outline(r, text, Ui.Center);
        }

        // Estilos de texto cacheados: "new GUIStyle..." a cada frame era a principal fonte de lixo do GC
        private GUIStyle ClipLine(bool right = false)
        {
            // Both clip styles are rebuilt together whenever Ui.Body is replaced, so they never
            // hold an old skin.
            if (clipLeftStyle == null || clipBase != Ui.Body)
            {
                clipBase = Ui.Body;
                clipLeftStyle = new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset() };
                clipRightStyle = new GUIStyle(Ui.Body) { alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset() };
            }
            return right ? clipRightStyle : clipLeftStyle;
        }
        private GUIStyle Para(int size)
        {
            // A new Ui.Body invalidates every cached size at once.
            if (paraBase != Ui.Body) { paraBase = Ui.Body; paraStyles.Clear(); }
            if (!paraStyles.TryGetValue(size, out GUIStyle s))
                paraStyles[size] = s = new GUIStyle(Ui.Body) { fontSize = size, padding = new RectOffset(), clipping = TextClipping.Clip };
            return s;
        }

        /// <summary>
        /// Reuses sStat for left alignment and caches one right-aligned copy, rebuilt when sStat
        /// changes.
        /// </summary>
        private void StatText(Rect r, string text, Color c, bool right)
        {
            if (statRightStyle == null || statRightBase != sStat)
            {
                statRightBase = sStat;
                statRightStyle = new GUIStyle(sStat) { alignment = TextAnchor.MiddleRight };
            }
            Ui.ShadowRaw(r, text, right ? statRightStyle : sStat, c);
        }

        /// <summary>Trunca "…" até caber, com cache: antes era um loop de IMGUI POR LINHA do HUD.</summary>
        private string FitStat(string text, int size, float width)
        {
            // The key holds size, whole-pixel width, language and text, since each of them changes
            // the truncated result.
            string key = size + "|" + width.ToString("0") + "|" + L.Lang + "|" + text;
            if (fitCache.TryGetValue(key, out string cached)) return cached;
            // Past 200 entries the whole cache is dropped instead of evicting single keys.
            if (fitCache.Count > 200) fitCache.Clear();
            string full = L.T(text), vis = full;
            int len = full.Length;
            // Removes one character per pass and re-measures with the size tag applied. Trailing
            // spaces are trimmed before "…", and the loop stops at four characters even if the
            // text still overflows.
            while (len > 4 && sStat.CalcSize(new GUIContent("<size=" + size + ">" + vis + "</size>")).x > width)
            { len--; vis = full.Substring(0, len).TrimEnd() + "…"; }
            fitCache[key] = vis;
            return vis;
        }

        /// <summary>Desafios compactos do dia e toast de conquista no centro da tela.</summary>
        [HudDraw(Order = 60)]
        private void DrawRoutineHud()
        {
            SelfState self = Net.I.Self;
            float now = Time.time;
            DrawChalCompact(self, now);
            // While the player is dead or down, or another central notice is showing, the start
            // time is pushed to now each frame, so the toast keeps its full life for later.
            if (self.Dead || self.Down) { if (rtToast != null) rtToastT0 = now; return; } // morto ou caído: o aviso espera
            if (CenterBusy) { if (rtToast != null) rtToastT0 = now; return; } // outro aviso central em andamento prevalece
            if (rtToast == null && rtToasts.Count > 0)
            {
                // Only one toast is shown at a time; the next is dequeued after the current one
                // expires.
                rtToast = rtToasts.Dequeue(); rtToastT0 = now; Sfx.Play("achievement", 0.8f, "level");
            }
            if (rtToast == null) return;
            // A toast lasts 3 s when others are waiting and 5 s otherwise.
            float life = rtToasts.Count > 0 ? 3f : 5f;
            float age = now - rtToastT0;
            if (age > life) { rtToast = null; return; }
            // Fades in over 0.25 s and out over the last 0.6 s; at life 5 and age 4.7 the alpha is
            // 1 × (0.3 / 0.6) = 0.5.
            float a = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((life - age) / 0.6f);
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            Rect r = new Rect(Ui.W / 2f - 300, 330, 600, 92);
            Art2D.Panel(r, "hud_panel", 20, new Color(1f, 0.93f, 0.72f));
            Medal(new Rect(r.x + 14, r.y + 12, 68, 68), rtToast.Grade, true);
            Ui.Shadow(new Rect(r.x + 96, r.y + 6, r.width - 110, 20), rtToast.Head, sCaps, Amber);
            Ui.Shadow(new Rect(r.x + 96, r.y + 26, r.width - 110, 34), rtToast.Title, sTitle);
            Ui.Shadow(new Rect(r.x + 96, r.y + 62, r.width - 110, 22), "<size=15>" + rtToast.Sub + "</size>", sStat, Ivory);
            GUI.color = prev;
        }

        /// <summary>Desafios do dia no HUD (padrão ligado).</summary>
        private static bool ChalHud
        {
            // Defaults to 1, so the compact challenges show until the player turns them off.
            get { return PlayerPrefs.GetInt("tides.ui.chalhud", 1) == 1; }
            set { PlayerPrefs.SetInt("tides.ui.chalhud", value ? 1 : 0); }
        }

        /// <summary>Desafios do dia compactos no HUD: só no layout de PC, com algo não
        ///     retirado ou o baú diário pendente.</summary>
        private void DrawChalCompact(SelfState self, float now)
        {
            // Reset on every call and set again only when the list is drawn, so other code reads 0
            // while it is hidden.
            chalBottom = 0f;
            ChalState daily = self.Daily;
            if (daily == null || daily.Items == null || daily.Items.Count == 0) return;
            // On a new period progress is snapshotted without flashing; −99 keeps every flash
            // timer expired.
            if (chalSeenDay != daily.Period)
            {
                chalSeenDay = daily.Period;
                for (int j = 0; j < chalSeen.Length; j++) { chalSeen[j] = j < daily.Items.Count ? daily.Items[j].Prog : 0; chalFlash[j] = -99f; }
            }
            // Any change in progress flashes its row white for 1.6 s.
            for (int i = 0; i < daily.Items.Count && i < chalSeen.Length; i++)
                if (daily.Items[i].Prog != chalSeen[i]) { chalSeen[i] = daily.Items[i].Prog; chalFlash[i] = now; }
            // Progress tracking above runs even while hidden, so showing the list later does not
            // flash stale changes.
            if (!PcLayout || !ChalHud || self.Dead || Panel != "" || Placing) return;
            bool any = false;
            foreach (ChalItem it in daily.Items) if (!it.Claimed) any = true;
            int done = 0;
            foreach (ChalItem it in daily.Items) if (it.Done) done++;
            // The chest is pending when it is unopened and every item is done.
            bool chestNow = !daily.Chest && done >= daily.Items.Count;
            if (!any && !chestNow) return;
            // Scales only this block by UiPrefs.Left around the origin; no return follows this
            // line, so keep is always restored at the end.
            Matrix4x4 keep = ScaleAround(UiPrefs.Left, Vector2.zero); // escala só os diários
            // Starts below the party list, 26 px per member plus one row for a pending invite.
            float x = 34, y = partyY + self.Party.Count * 26 + (self.PartyInvite != "" ? 26 : 0) + 10; const float cw = 310;
            int n = chestNow ? 1 : 0;
            // n counts exactly the rows drawn below, so the panel height matches them.
            foreach (ChalItem it in daily.Items) if (!it.Claimed && GameData.Challenge(it.Id) != null) n++;
            Art2D.Panel(new Rect(26, y - 6, 430, 36 + n * 23), "hud_panel_soft", 16, new Color(1f, 1f, 1f, 0.82f));
            Ui.Shadow(new Rect(x, y, 406, 20), "<color=#" + Hex(Amber) + ">◆</color>   DESAFIOS DO DIA  <color=#c9d1dc>(" + ActKey + ")</color>", sCaps, Amber);
            y += 24;
            for (int i = 0; i < daily.Items.Count; i++)
            {
                ChalItem it = daily.Items[i]; if (it.Claimed) continue;
                ChallengeDef def = GameData.Challenge(it.Id); if (def == null) continue;
                bool flash = i < chalFlash.Length && now - chalFlash[i] < 1.6f;
                Color line = flash ? Color.white : it.Done ? new Color(0.5f, 0.86f, 0.54f) : new Color(Ivory.r, Ivory.g, Ivory.b, 0.92f);
                StatText(new Rect(x, y, cw, 22), "<size=16>" + (it.Done ? "✔ " : "") + FitStat(def.TextFor(it.Goal), 16, cw - (it.Done ? 22 : 2)) + "</size>", line, false);
                StatText(new Rect(x + cw, y, 96, 22), "<size=16><b>" + (it.Done ? "<color=#f2c75c>" + L.T("retire") + "</color>" : Routine.Num(it.Prog) + " / " + Routine.Num(it.Goal)) + "</b></size>", flash || it.Done ? Color.white : Ivory, true);
                y += 23;
            }
            if (chestNow) Ui.Label(new Rect(x, y, 406, 22), "<size=16><color=#f2c75c>Baú Diário pronto — abra em Atividades</color></size>", sStat);
            // chalBottom is multiplied by the scale so it is in unscaled screen units for other
            // layout code.
            chalBottom = (y + (chestNow ? 22 : 0) + 8) * UiPrefs.Left;
            GUI.matrix = keep;
        }

        /// <summary>Abre o painel de Atividades em uma aba e pede agenda e conquistas.</summary>
        public void ShowActivities(int tab = 0)
        {
            // Opening resets selection and scroll, clamps the tab to 0..2 and requests both views
            // at once instead of waiting for the poll.
            Panel = "activities"; actTab = Mathf.Clamp(tab, 0, 2); npc = null;
            selected = -1;
            achScroll = titleScroll = agendaScroll = 0f; agendaAuto = true;
            agendaAsk = achAsk = Time.unscaledTime;
            Net.I.Send("agenda_view");
            Net.I.Send("ach_view");
        }

        /// <summary>Filtro das categorias de conquistas: "" = todas.</summary>
        public void SelectAchCat(string cat)
        {
            achCat = cat; achScroll = 0f;
        }

        /// <summary>Tecla de Atividades e pedidos periódicos de agenda e conquistas com o painel aberto.</summary>
        [HudUpdate]
        private void StepRoutine()
        {
            SelfState self = Net.I.Self;
            // A change of character name throws away the cached views and toasts, and −1 forces
            // DrawChalCompact to reseed its progress snapshot.
            if (routineFor != self.Name)
            {
                routineFor = self.Name;
                AchData = new AchView(); AgendaData = new AgendaView(); rtToasts.Clear(); rtToast = null; chalSeenDay = -1;
            }
            // The key works only when not typing, with no focused control and no placement, and
            // only from no panel, Activities or one of the listed panels.
            if (!Chatting && !self.Dead && !Placing && GUIUtility.keyboardControl == 0 && Keys.Act("activities")
                && (Panel == "" || Panel == "activities" || Panel == "inv" || Panel == "mastery" || Panel == "party" || Panel == "map" || Panel == "pass" || Panel == "premium" || Panel == "skins" || Panel == "guild"))
            {
                // Reopening keeps the last tab instead of returning to the first.
                if (Panel == "activities") { Panel = ""; } else { ShowActivities(actTab); }
            }
            if (Panel != "activities") return;
            float now = Time.unscaledTime;
            // While Activities is open the agenda is polled every 5 s, and achievements every 4 s
            // but only on tab 2.
            if (now - agendaAsk > 5f) { agendaAsk = now; Net.I.Send("agenda_view"); }
            if (actTab == 2 && now - achAsk > 4f) { achAsk = now; Net.I.Send("ach_view"); }
        }

        /// <summary>
        /// Opens Activities directly on tab 1.
        /// </summary>
        private void PassChalButton(Rect b)
        {
            if (Ui.Button(new Rect(b.xMax - 330, b.y - 64, 262, 40), "<size=17>Desafios (" + ActKey + ")</size>", false, true))
                ShowActivities(1);
        }

        /// <summary>
        /// Counts claimable items plus an unopened chest. The daily chest needs every item done,
        /// the weekly one min(ChalWeeklyNeed, count); with 5 weekly items, a need of 3 and 3 done
        /// but unclaimed, weekly adds 3 + 1 = 4.
        /// </summary>
        private static int RoutineReady(SelfState self)
        {
            int ready = 0; // diário e semanal se somam aqui
            for (int which = 0; which < 2; which++)
            {
                ChalState cs = which == 0 ? self.Daily : self.Weekly;
                if (cs == null || cs.Items == null || cs.Items.Count == 0) continue;
                int done = 0;
                foreach (ChalItem it in cs.Items) { if (it.Done) done++; if (it.Done && !it.Claimed) ready++; }
                if (!cs.Chest && done >= (which == 0 ? cs.Items.Count : Mathf.Min(Rules.ChalWeeklyNeed, cs.Items.Count))) ready++;
            }
            return ready;
        }

        /// <summary>Bloco Rotina: botão que abre Atividades, com a contagem de prêmios prontos.</summary>
        private void MenuRotina(Rect b)
        {
            // Clicking opens tab 1 when prizes are waiting and the last tab otherwise, and returns
            // at once so the rest of the block is skipped for that frame.
            SelfState self = Net.I.Self;
            float x = b.xMax - 330, y = b.y + 14;
            int ready = RoutineReady(self);
            Ui.Label(new Rect(x, y, 300, 28), "<b>Rotina</b>", Ui.H2); y += 36;
            if (IconButton(new Rect(x, y, 300, ChatRowH), "ic_chal_daily", "Atividades (" + ActKey + ")" + (ready > 0 ? "  •  " + ready : ""), false, true, 16))
                { ShowActivities(ready > 0 ? 1 : actTab); return; }
            y += 60;
            Ui.Label(new Rect(x, y, 300, 70), "<size=13><color=#9aa6b5>Agenda do dia, desafios diários e semanais, conquistas e títulos."
                + (ready > 0 ? " Há prêmio esperando retirada." : "") + "</color></size>", Ui.Small);
        }

        /// <summary>
        /// Zero or less reads "agora", under 60 s reads "menos de 1 min", and longer times go
        /// through Dur.
        /// </summary>
        private static string LeftText(float sec)
        {
            if (sec <= 0f) return "agora";
            if (sec < 60f) return "menos de 1 min";
            return Dur(sec);
        }
    }
}
