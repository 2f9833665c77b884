/*
 * Immediate-mode GUI toolkit for a 1920x1080 virtual canvas. Begin sets the scale matrix and
 * builds the shared styles once, so it runs each frame before any drawing helper. Label, Button
 * and the shadowed text helpers pass their text through Fit. For clipped styles, Fit may grow the
 * rect or shrink the font, caching each result, and then hands the original and adjusted text to
 * CheckFit. When the detector is on, CheckFit measures on Repaint and logs text that is cut off,
 * leaks out of its box or was adjusted, once per distinct label, keeping counts per screen for
 * CutSummary. ItemSlot sets the shared Tooltip string on hover, and DrawTooltip draws it and
 * clears it, so it runs after the slots in the same frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public static class Ui
    {
        /// <summary>
        /// Detector de texto cortado (só leitura: não muda o desenho).
        /// Liga com -textoCortado, com -autotest (menos na tela de latência)
        /// ou com TIDES_TEXTO_CORTADO=1: mede cada rótulo com wordWrap/clipping
        /// como são desenhados e avisa quando passam da caixa ou da borda da
        /// tela. Guarda de repetidos, para não inundar o console.
        /// </summary>
        public static bool CutCheck = CutInit();
        /// <summary>
        /// Reads the command line once, at static initialisation. "-textoCortado" turns the
        /// detector on at once. "-autotest" turns it on unless the next argument contains
        /// "latencia": "-autotest latencia_x" gives false, while a bare "-autotest" gives true.
        /// Otherwise it is on only when TIDES_TEXTO_CORTADO is exactly "1". Any exception leaves it
        /// off.
        /// </summary>
        static bool CutInit()
        {
            try
            {
                var a = Environment.GetCommandLineArgs();
                bool auto = false, lat = false;
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] == "-textoCortado") return true;
                    // If "-autotest" appears more than once, the last occurrence decides lat,
                    // because each one overwrites it.
                    if (a[i] == "-autotest") { auto = true; lat = i + 1 < a.Length && a[i + 1].Contains("latencia"); }
                }
                return (auto && !lat)
                    || Environment.GetEnvironmentVariable("TIDES_TEXTO_CORTADO") == "1";
            }
            catch { return false; }
        }
        /// <summary>
        /// When true, CheckFit skips the screen-edge test and only compares text against its own
        /// box. Nothing in this file sets it.
        /// </summary>
        public static bool CutNoEdge;
        /// <summary>
        /// Set by the caller to name the current screen. It prefixes every log line and keys the
        /// per-screen counters, and an empty value becomes "?" in both places.
        /// </summary>
        public static string Tela = "";
        /// <summary>
        /// Per-screen counts of cut, leaking and self-adjusted texts. CheckFit increments them and
        /// CutSummary reads them. They are never cleared here.
        /// </summary>
        static Dictionary<string, int> cutByTela = new Dictionary<string, int>();
        static Dictionary<string, int> leakByTela = new Dictionary<string, int>();
        static Dictionary<string, int> adjByTela = new Dictionary<string, int>();
        /// <summary>
        /// Identifiers already reported, so a label drawn every frame logs only once. Once it holds
        /// more than 20000 entries, CheckFit stops reporting or counting anything new.
        /// </summary>
        static HashSet<string> cutSeen = new HashSet<string>();
        /// <summary>
        /// Scratch GUIContent shared by CheckFit, FitMeasure, FitCompute and LabelEllipsis. Every
        /// measurement overwrites its text, so no caller may rely on its contents after another
        /// measurement.
        /// </summary>
        static GUIContent cutTmp = new GUIContent();
        /// <summary>
        /// Strips rich-text tags so the logged text and its identifier do not depend on markup.
        /// </summary>
        static System.Text.RegularExpressions.Regex cutTags =
            new System.Text.RegularExpressions.Regex("<[^>]*>");
        /// <summary>
        /// Collapses each run of digits to "#". Counters and timers therefore share one identifier:
        /// "Prata 120" and "Prata 95" both become "Prata #".
        /// </summary>
        static System.Text.RegularExpressions.Regex cutDigits =
            new System.Text.RegularExpressions.Regex("[0-9]+");
        /// <summary>
        /// Screen name plus language code, resolution and UI scale percentage. For example, Tela
        /// "Loja" at 1280x720 with UiPrefs.General 1.25 gives "Loja[&lt;code&gt; 1280x720 125%]". A
        /// change of language, resolution or scale therefore reports the same label again.
        /// </summary>
        static string TelaTag => (string.IsNullOrEmpty(Tela) ? "?" : Tela)
            + "[" + L.Codes[L.Lang] + " " + Screen.width + "x" + Screen.height + " "
            + Mathf.RoundToInt(UiPrefs.General * 100f) + "%]";
        /// <summary>
        /// Pixel slack used by CheckFit and FitCompute: text up to 1.5 px larger than its box still
        /// counts as fitting.
        /// </summary>
        const float CutTol = 1.5f;
        /// <summary>
        /// Marca um texto que naquela tela não coube: imprime no console quem,
        /// onde e quanto faltava (a tela com idioma, tamanho e escala), para
        /// achar e corrigir na hora sem abrir uma foto. Chame no frame de
        /// desenho, com o mesmo rect/style/wordWrap do GUI.Label.
        /// </summary>
        public static void CheckFit(Rect r, string text, GUIStyle s, char kind = 'L', string fixNote = null, bool edgeOnly = false)
        {
            // Does nothing when the detector is off, there is no style or there is no text, so the
            // cost when off is one check.
            if (!CutCheck || s == null || string.IsNullOrEmpty(text)) return;
            var e = Event.current;
            // Measures only on Repaint. The same GUI code also runs for Layout and input events,
            // and without this line each label would be measured several times per frame.
            if (e == null || e.type != EventType.Repaint) return;
            // A dica confere sempre; o resto confere uma de cada três vezes
            // (o que importa é achar).
            if (kind != 'T' && !FakeMouse.HasValue && Time.frameCount % 3 != 0) return;
            // Degenerate rects, narrower or shorter than 2 px, are ignored.
            if (r.width < 2f || r.height < 2f) return;
            try
            {
                // Clears image and tooltip so the measurement covers text only, as in the plain
                // text Label call.
                cutTmp.text = text; cutTmp.image = null; cutTmp.tooltip = null;
                float w, h;
                if (s.wordWrap)
                {
                    // com quebra, o que confere é a altura no rect como ele está
                    h = s.CalcHeight(cutTmp, r.width);
                    // Width is capped at the rect width, so for wrapped text the width check below
                    // never fires and only height matters.
                    w = Mathf.Min(r.width, s.CalcSize(cutTmp).x);
                }
                else
                {
                    var idl = s.CalcSize(cutTmp);
                    // Without wrap, the text takes its natural single-block size.
                    w = idl.x; h = idl.y;
                }
                // Clipping.Clip corta em seco na borda da caixa; sem ele, um leve
                // estouro (< 4px) na altura ainda não conta como cortado.
                bool clip = s.clipping == TextClipping.Clip;
                bool overflow = !s.wordWrap && w > r.width + CutTol;
                // For a 30 px tall box holding text that needs 33 px, a Clip style reports cut (33
                // > 31.5). Any other clipping mode does not (33 is not above 34).
                bool cutTall = h > r.height + (clip ? CutTol : 4f);
                bool cutEdge = false;
                // Fit uses edgeOnly for its second call on the rect it already enlarged, so only
                // the screen-edge test below can flag it.
                if (edgeOnly) { overflow = cutTall = false; }                // já medido no estilo da casa
                // rect atrás de transform ou num passe com outra matriz: a borda
                // na tela não reflete o rect.
                bool xform = (GUIUtility.GUIToScreenPoint(Vector2.zero) - (Vector2)GUI.matrix.MultiplyPoint3x4(Vector3.zero)).sqrMagnitude > 0.5f;
                // The edge test is also skipped when a fixNote is passed. In that case Fit makes a
                // second, edgeOnly call on the adjusted rect that does the edge test.
                if (!CutNoEdge && fixNote == null && !xform)
                {
                    // o Label desenha onde o CalcSize mede: Clip ocupa no máximo a caixa, o
                    // resto mede o texto; o alignment ancora na caixa
                    float mw = clip ? Mathf.Min(w, r.width) : w;
                    float mh = clip ? Mathf.Min(h, r.height) : h;
                    float txL, tyT;
                    // TextAnchor values run UpperLeft=0 to LowerRight=8 in rows of three, so %3
                    // gives the column and /3 the row. MiddleRight=5 gives column 2, which is
                    // right-aligned (txL = xMax - mw), and row 1, which is vertically centred.
                    switch ((int)s.alignment % 3) { case 1: txL = r.center.x - mw / 2; break; case 0: txL = r.x; break; default: txL = r.xMax - mw; break; }
                    switch ((int)s.alignment / 3) { case 1: tyT = r.center.y - mh / 2; break; case 0: tyT = r.y; break; default: tyT = r.yMax - mh; break; }
                    // The padded top-left and bottom-right corners of the text are mapped to
                    // screen pixels. Anything more than 2 px beyond the screen counts as cut at
                    // the edge.
                    var head = GUIUtility.GUIToScreenPoint(new Vector2(txL + s.padding.left, tyT + s.padding.top));
                    var tail = GUIUtility.GUIToScreenPoint(new Vector2(txL + mw - s.padding.right, tyT + mh - s.padding.bottom));
                    cutEdge = head.x < -2 || head.y < -2
                           || tail.x > Screen.width + 2 || tail.y > Screen.height + 2;
                }
                // Text that fits in its box and on screen is never logged.
                if (!overflow && !cutTall && !cutEdge) return;
                // fonte ajustada sozinha pelo Fit (fixNote) é contada à parte,
                // porque ela resolve sozinha
                bool selfAdjust = fixNote != null && !cutEdge;
                // The bitwise "|" binds tighter than "&&", so this reads !selfAdjust && (cutEdge
                // || clip). A non-clipped style that overflows its box without reaching the edge
                // is counted as "vaza", not as cut.
                bool cut = !selfAdjust && cutEdge | clip;
                string tela = TelaTag;
                // tags somem e dígitos viram # no identificador
                string txt = cutTags.Replace(text, "").Replace("\n", " / ");
                // Text made only of tags or whitespace produces no report.
                if (txt.Trim().Length == 0) return;
                // The identifier joins the screen tag, the digit-normalised text, the integer rect
                // size and the kind. The same text in a box of a different size is reported
                // separately.
                string idt = tela + "|" + cutDigits.Replace(txt, "#") + "|" + (int)r.width + "x" + (int)r.height + "|" + kind;
                if (cutSeen.Contains(idt) || cutSeen.Count > 20000) return;
                cutSeen.Add(idt);
                // Long texts are logged as their first 137 characters plus "...", so at most 140
                // characters.
                if (txt.Length > 140) txt = txt.Substring(0, 137) + "...";
                // The registry follows the same classification as the log prefix: ajustado,
                // cortado or vaza.
                var reg = selfAdjust ? adjByTela : cut ? cutByTela : leakByTela;
                string key = string.IsNullOrEmpty(Tela) ? "?" : Tela;
                reg.TryGetValue(key, out var n);
                reg[key] = n + 1;
                if (selfAdjust) AdjLogged++; else if (cut) CutLogged++; else LeakLogged++;
                // "precisa" shows the measured size rounded up, and "tem" shows the rect rounded.
                // For wrapped text the needed width never exceeds the box width.
                Debug.Log("[" + (selfAdjust ? "ajustado: " + fixNote : cut ? "cortado" : "vaza") + "] " + tela
                    + " '" + txt + "' precisa " + Mathf.CeilToInt(w) + "x" + Mathf.CeilToInt(h)
                    + ", tem " + Mathf.RoundToInt(r.width) + "x" + Mathf.RoundToInt(r.height)
                    + (cutEdge ? " borda da tela" : "")
                    + " (" + (kind == 'S' ? "sombra" : kind == 'L' ? "rótulo" : kind == 'B' ? "botão" : "dica")
                    + (s.wordWrap ? ", quebra" : "") + "; " + Caller() + ")");
            }
            catch (Exception ex)
            {
                // Any failure turns the detector off for the rest of the run, so one bad
                // measurement cannot spam an exception every frame.
                CutCheck = false;
                Debug.LogWarning("[cortado] detector desligado: " + ex.Message);
            }
        }
        /// <summary>
        /// Names the first method outside Ui and Art2D that led to this check, looking at most 12
        /// frames. It skips its own frame and CheckFit's, and Fit, Label and Button frames are
        /// passed over because they belong to Ui. It returns "Type.Method", or "?" when no such
        /// frame is found or the stack cannot be read.
        /// </summary>
        static string Caller()
        {
            try
            {
                var st = new System.Diagnostics.StackTrace(2, false);
                for (int i = 0; i < st.FrameCount && i < 12; i++)
                {
                    var m = st.GetFrame(i).GetMethod();
                    if (m == null) continue;
                    var t = m.DeclaringType;
                    if (t == typeof(Ui) || t == typeof(Art2D)) continue;
                    return (t != null ? t.Name + "." : "") + m.Name;
                }
            }
            catch { }
            return "?";
        }
        /// <summary>
        /// Session-wide totals incremented by CheckFit alongside the per-screen dictionaries.
        /// </summary>
        public static int CutLogged, LeakLogged, AdjLogged;
        /// <summary>
        /// One totals line, then one line per screen name found in any of the three registries, in
        /// sorted order. A screen missing from a registry shows 0 for that column.
        /// </summary>
        public static string CutSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("textos cortados: " + CutLogged + ", vazando da caixa: " + LeakLogged + ", ajustados sozinhos: " + AdjLogged);
            var toda = new SortedSet<string>(cutByTela.Keys);
            toda.UnionWith(leakByTela.Keys);
            toda.UnionWith(adjByTela.Keys);
            foreach (var t in toda)
            {
                cutByTela.TryGetValue(t, out int c);
                leakByTela.TryGetValue(t, out int l);
                adjByTela.TryGetValue(t, out int a);
                sb.Append("\n  " + t + ": " + c + " cortados, " + l + " vazando, " + a + " ajustados");
            }
            return sb.ToString();
        }

        // ---- ajuste sozinho ---------------------------------------------
        // Texto com Clip que a caixa nao comporta ganha o que falta, nessa
        // ordem e so quando precisa:
        //   1. a caixa cresce na altura que texto e fonte pedem, ancorada
        //      pelo alignment do estilo
        //   2. a fonte diminui 7% a 28%, e se numa linha so ainda nao couber
        //      na altura, a caixa cresce
        // Nao encosta em nada que cabe; o que nem assim cabe fica como esta e
        // emite o aviso.
        public static bool AutoFit = true;
        /// <summary>
        /// Fit results keyed by style reference, text and rounded rect size. The whole cache is
        /// dropped once it passes 5000 entries, instead of evicting single entries.
        /// </summary>
        static Dictionary<FitKey, FitRes> fitCache = new Dictionary<FitKey, FitRes>();
        /// <summary>
        /// Reduced-size copies of styles, keyed by the style hash shifted left 8 bits XOR the font
        /// size. The same style at the same size reuses one copy, and this cache is never cleared.
        /// </summary>
        static Dictionary<long, GUIStyle> fitStyles = new Dictionary<long, GUIStyle>();
        /// <summary>
        /// Shared result meaning the text already fits: Ok is true and Change is false, so Fit
        /// leaves the rect, text and style alone.
        /// </summary>
        static FitRes fitNone = new FitRes { Ok = true };
        /// <summary>
        /// Equality compares the style by reference, so two styles with identical settings get
        /// separate entries. GetHashCode needs T to be non-null, which Fit ensures by returning
        /// early on empty text.
        /// </summary>
        struct FitKey : IEquatable<FitKey>
        {
            public GUIStyle S; public string T; public int W; public int H;
            public bool Equals(FitKey o) { return ReferenceEquals(S, o.S) && W == o.W && H == o.H && string.Equals(T, o.T); }
            public override bool Equals(object o) { return o is FitKey f && Equals(f); }
            public override int GetHashCode() { return ((T.GetHashCode() * 397) ^ (S != null ? S.GetHashCode() : 0)) * 31 + W * 7919 + H; }
        }
        /// <summary>
        /// Change means the caller must switch to Text and Style and move the rect by Dy and grow
        /// it by Dh. Ok says whether the result fits. Note describes what was done, for the log.
        /// </summary>
        sealed class FitRes
        {
            public bool Change, Ok;
            public float Dy, Dh;
            public string Text;
            public GUIStyle Style;
            public string Note;
        }
        /// <summary>
        /// Inline size tags are scaled along with the style font, so explicitly sized spans shrink
        /// too.
        /// </summary>
        static System.Text.RegularExpressions.Regex fitSize =
            new System.Text.RegularExpressions.Regex("<size=([0-9]+)>");
        /// <summary>
        /// Tried in order, and the first factor that fits wins. For a 19 pt font the candidates are
        /// 18, 16, 15 and 14 pt (17.67, 16.34, 15.01 and 13.68 rounded).
        /// </summary>
        static float[] FitSteps = { 0.93f, 0.86f, 0.79f, 0.72f };

        static GUIStyle FitStyle(GUIStyle s, int size)
        {
            long k = ((long)s.GetHashCode() << 8) ^ size;
            if (!fitStyles.TryGetValue(k, out var ns))
            { ns = new GUIStyle(s) { fontSize = size }; fitStyles[k] = ns; }
            return ns;
        }
        /// <summary>
        /// Measures the same way CheckFit does, so Fit's decision and the later check agree.
        /// Wrapped text is capped at width w and measured for height at w, and unwrapped text uses
        /// its natural size.
        /// </summary>
        static Vector2 FitMeasure(GUIStyle s, string t, float w)
        {
            cutTmp.text = t; cutTmp.image = null; cutTmp.tooltip = null;
            if (!s.wordWrap) return s.CalcSize(cutTmp);
            return new Vector2(Mathf.Min(w, s.CalcSize(cutTmp).x), s.CalcHeight(cutTmp, w));
        }
        /// <summary>
        /// Replaces the rect, text and style in place when an adjustment applies, and the caller
        /// then draws with the replaced values. Only Clip styles on rects of at least 4x4 are
        /// adjusted, and only while AutoFit is on. Everything else just goes to CheckFit. Outside a
        /// GUI event it returns without doing either.
        /// </summary>
        static void Fit(ref Rect r, ref string t, ref GUIStyle s, char kind)
        {
            if (s == null || string.IsNullOrEmpty(t) || Event.current == null) return;
            // The originals are kept so that CheckFit judges what the caller asked for, not the
            // adjusted version.
            var r0 = r; var t0 = t; var s0 = s;
            if (AutoFit && s.clipping == TextClipping.Clip && r.width >= 4f && r.height >= 4f)
            {
                var k = new FitKey { S = s, T = t, W = Mathf.RoundToInt(r.width), H = Mathf.RoundToInt(r.height) };
                if (!fitCache.TryGetValue(k, out var f))
                { if (fitCache.Count > 5000) fitCache.Clear(); f = FitCompute(r, t, s); fitCache[k] = f; }
                if (f.Change)
                {
                    // Dh enlarges the box and Dy shifts it up according to the vertical anchor, so
                    // the text stays where its alignment puts it.
                    r = new Rect(r.x, r.y + f.Dy, r.width, r.height + f.Dh);
                    t = f.Text; s = f.Style;
                }
                // confere o texto original e, se mudou, a borda do ajustado
                CheckFit(r0, t0, s0, kind, f.Ok && f.Change ? f.Note : null);
                // Checks whether the enlarged or shrunk text now crosses the screen edge, which
                // the first call did not test.
                if (f.Change) CheckFit(r, t, s, kind, null, edgeOnly: true);
            }
            else CheckFit(r0, t0, s0, kind);
        }
        /// <summary>
        /// Tries, in order: no change, growing the box for unwrapped text that fits in width,
        /// growing it for single-line wrapped text, and shrinking the font through FitSteps.
        /// </summary>
        static FitRes FitCompute(Rect r, string t, GUIStyle s)
        {
            var n = FitMeasure(s, t, r.width);
            // Wrapped text always passes the width test, because its measured width is capped at
            // the rect width.
            bool wOk = s.wordWrap || n.x <= r.width + CutTol, hOk = n.y <= r.height + CutTol;
            if (wOk && hOk) return fitNone;
            // Unwrapped text that fits in width but not in height only needs a taller box.
            if (!s.wordWrap && wOk)
                return Grow(r, s, n.y, t, s, "caixa " + Mathf.CeilToInt(n.y) + " px de altura");
            // uma linha só que cabe na largura: só falta altura, a caixa cresce
            bool oneLine = s.wordWrap && t.IndexOf('\n') < 0;
            // A wrapped string with no newline whose natural width fits occupies one line, so only
            // height is short and growing the box is enough.
            if (oneLine)
            {
                cutTmp.text = t;
                if (s.CalcSize(cutTmp).x <= r.width + CutTol)
                    return Grow(r, s, n.y, t, s, "caixa " + Mathf.CeilToInt(n.y) + " px de altura");
            }
            // A fontSize of 0 means the style uses its default size, which is taken as 14 here. No
            // step goes below 8 pt.
            int size = s.fontSize > 0 ? s.fontSize : 14;
            foreach (float st in FitSteps)
            {
                var s2 = FitStyle(s, Mathf.Max(8, Mathf.RoundToInt(size * st)));
                // Each inline size tag is scaled by the same factor, with the same 8 pt minimum.
                // For example, "<size=12>" at 0.86 becomes "<size=10>".
                string t2 = fitSize.Replace(t, m => "<size="
                    + Mathf.Max(8, Mathf.RoundToInt(int.Parse(m.Groups[1].Value) * st)) + ">");
                var n2 = FitMeasure(s2, t2, r.width);
                // Success means height fits for wrapped text and width fits for unwrapped text.
                if (s2.wordWrap ? n2.y <= r.height + CutTol : n2.x <= r.width + CutTol)
                {
                    string note = "letra " + Mathf.RoundToInt(st * 100f) + "%";
                    // A smaller unwrapped font can fit in width yet still be taller than the box.
                    // In that case the box also grows, using the reduced style.
                    return !s2.wordWrap && n2.y > r.height + CutTol
                        ? Grow(r, s2, n2.y, t2, s2, note + ", caixa " + Mathf.CeilToInt(n2.y) + " px de altura")
                        : new FitRes { Change = true, Ok = true, Text = t2, Style = s2, Note = note };
                }
            }
            // No step fits. The text is left as it was, and Ok false makes CheckFit log it as cut.
            return new FitRes { Change = false, Ok = false };
        }
        /// <summary>
        /// Grows the box by the missing height. Top-anchored text keeps its top edge, centred text
        /// spreads half up and half down, and bottom-anchored text keeps its bottom edge. For a 30
        /// px MiddleLeft box that needs 40 px, Dh is 10 and Dy is -5.
        /// </summary>
        static FitRes Grow(Rect r, GUIStyle s, float needH, string t, GUIStyle st, string note)
        {
            float dh = needH - r.height;
            int anc = (int)s.alignment / 3;
            return new FitRes { Change = true, Ok = true, Text = t, Style = st, Dh = dh,
                Dy = anc == 1 ? -dh / 2f : anc == 0 ? 0f : -dh, Note = note };
        }

        /// <summary>
        /// Truncated strings keyed by style hash, width, language and full text. The whole cache is
        /// cleared once it passes 1000 entries.
        /// </summary>
        static Dictionary<string, string> ellCache = new Dictionary<string, string>();

        /// <summary>
        /// Translates the body, and if pre+body+post is too wide, binary-searches the longest body
        /// prefix that still fits with "…" appended. The prefix is trimmed of trailing spaces and
        /// pre and post are kept intact. The result then goes through Fit and is drawn. The style
        /// must not be null, because its hash is part of the key.
        /// </summary>
        public static void LabelEllipsis(Rect r, string pre, string text, string post, GUIStyle s)
        {
            string body = L.T(text ?? "");
            string key = s.GetHashCode() + "|" + (int)r.width + "|" + L.Lang + "|" + pre + body + post;
            if (!ellCache.TryGetValue(key, out var full))
            {
                if (ellCache.Count > 1000) ellCache.Clear();
                full = pre + body + post;
                cutTmp.text = full; cutTmp.image = null;
                if (s.CalcSize(cutTmp).x > r.width)
                {
                    // lo starts at 1, so a non-empty body always keeps at least one character,
                    // even when that still overflows.
                    int lo = Mathf.Min(1, body.Length), hi = body.Length;
                    while (lo < hi)
                    {
                        // Rounding the midpoint up makes lo = m always move forward, so the search
                        // ends.
                        int m = (lo + hi + 1) / 2;
                        cutTmp.text = pre + body.Substring(0, m).TrimEnd() + "…" + post;
                        if (s.CalcSize(cutTmp).x <= r.width) lo = m; else hi = m - 1;
                    }
                    full = pre + body.Substring(0, lo).TrimEnd() + "…" + post;
                }
                ellCache[key] = full;
            }
            var style = s;
            Fit(ref r, ref full, ref style, 'L');
            GUI.Label(r, full, style);
        }

        /// <summary>
        /// Written by Begin each frame. W and H are the canvas size in GUI units after scaling, and
        /// they stay at 1920x1080 only at the reference height with General 1.
        /// </summary>
        public static float Scale = 1f;
        public static float W = 1920, H = 1080;
        public static readonly Color Gold = new Color(0.95f, 0.78f, 0.36f);
        public static readonly Color Ink = new Color(0.05f, 0.07f, 0.11f, 0.92f);
        public static readonly Color Panel2 = new Color(0.1f, 0.13f, 0.19f, 0.95f);
        public static readonly Color Line = new Color(0.95f, 0.78f, 0.36f, 0.55f);
        public static readonly Color Red = new Color(0.86f, 0.25f, 0.22f);
        public static readonly Color Green = new Color(0.35f, 0.8f, 0.42f);
        public static readonly Color Blue = new Color(0.33f, 0.62f, 0.95f);
        public static readonly Color Purple = new Color(0.7f, 0.42f, 0.95f);
        /// <summary>
        /// Seven entries, indexed by tier clamped to 0..6 in ItemSlot and Describe.
        /// </summary>
        public static readonly Color[] TierColor =
        {
            Color.gray, new Color(0.72f,0.72f,0.72f), new Color(0.4f,0.8f,0.45f),
            new Color(0.35f,0.62f,0.98f), new Color(0.98f,0.72f,0.25f),
            new Color(0.74f,0.45f,0.98f), new Color(0.96f,0.32f,0.42f),
        };
        /// <summary>
        /// Four entries, indexed by quality clamped to 0..3.
        /// </summary>
        public static readonly Color[] QualityColor =
        {
            Color.white, new Color(0.5f,0.9f,0.5f), new Color(0.45f,0.7f,1f),
            new Color(1f,0.75f,0.3f)
        };
        /// <summary>
        /// One 1x1 texture per colour, created on demand by Tex and kept for the whole session.
        /// </summary>
        static Dictionary<Color, Texture2D> solid = new Dictionary<Color, Texture2D>();

        /// <summary>
        /// These stay null until the first Begin call, so any drawing helper used before Begin runs
        /// into null styles.
        /// </summary>
        public static GUIStyle Title, H1, H2, Body, Small, Center, Btn, BtnSel, Field, Tip, Big, Right, Tiny;
        static bool ready;
        /// <summary>
        /// Set during drawing, by ItemSlot on hover; the last writer in a frame wins. DrawTooltip
        /// draws it and then empties it.
        /// </summary>
        public static string Tooltip = "";

        /// <summary>
        /// Returns the cached texture unless it was destroyed: Unity's null comparison is true for
        /// destroyed objects, and then a new one is made. HideAndDontSave keeps the texture out of
        /// scenes and saved assets.
        /// </summary>
        public static Texture2D Tex(Color c)
        {
            Texture2D t;
            if (solid.TryGetValue(c, out t) && t != null) return t;
            t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c); t.Apply();
            solid[c] = t;
            return t;
        }

        /// <summary>
        /// In the arena, factions 1 and 2 become team sides: the player's own team is blue and the
        /// other is red. Outside the arena, 2 is green, 1 is red and anything else is white.
        /// </summary>
        public static Color FactionColor(int f)
        {
            // Dentro da arena, facção vira lado do time (vermelho inimigo).
            if (Net.I != null && Net.I.Self != null && Net.I.Self.Arena.In
                && (f == 1 || f == 2))
                return f == Net.I.Self.Arena.Team ? Ui.Blue : Ui.Red;
            switch (f)
            {
                case 2: return new Color(0.36f, 0.82f, 0.50f);
                case 1: return new Color(0.9f, 0.3f, 0.26f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Must run at the start of each GUI pass. For 2560x1440 with General 1, Scale is 1.333 and
        /// the canvas stays 1920x1080. For 1280x720 with General 1.25, Scale is 0.833 and the
        /// canvas is 1536x864.
        /// </summary>
        public static void Begin()
        {
            // 1920x1080 do jeito que sempre foi: escala 1
            Scale = Screen.height / 1080f * UiPrefs.General;
            W = Screen.width / Scale; H = Screen.height / Scale;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Scale, Scale, 1));
            // Styles are built once. If Title has gone null they are rebuilt, even though ready is
            // already set.
            if (ready && Title != null) return;
            ready = true;

            // Inside Begin, calls to L reach this local factory. Every label style it makes wraps
            // and accepts rich text.
            GUIStyle L(int size, FontStyle fs, TextAnchor a, Color c)
                => new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, fontStyle = fs, alignment = a, wordWrap = true, richText = true,
                    normal = { textColor = c }
                };
            Title = L(64, FontStyle.Bold, TextAnchor.MiddleCenter, Gold);
            Big = L(38, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            H1 = L(30, FontStyle.Bold, TextAnchor.MiddleLeft, Gold);
            H2 = L(22, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            Body = L(19, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.9f, 0.92f, 0.95f));
            Small = L(16, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.72f, 0.76f, 0.82f));
            Tiny = L(13, FontStyle.Bold, TextAnchor.LowerRight, Color.white);
            Center = L(19, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            Right = L(19, FontStyle.Normal, TextAnchor.MiddleRight, Color.white);
            // Tip inherits Body's font size and wrapping, adding padding and a dark background.
            Tip = new GUIStyle(Body)
            {
                padding = new RectOffset(12, 12, 10, 10),
                normal = { background = Tex(new Color(0.02f, 0.03f, 0.05f, 0.97f)), textColor = Color.white },
            };
            Btn = new GUIStyle(GUI.skin.button)
            {
                fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = true, richText = true
            };
            Btn.normal.background = Tex(new Color(0.16f, 0.21f, 0.3f, 0.98f));
            Btn.hover.background = Tex(new Color(0.24f, 0.32f, 0.46f, 1f));
            Btn.active.background = Tex(new Color(0.45f, 0.36f, 0.16f, 1f));
            Btn.normal.textColor = Btn.hover.textColor = Btn.active.textColor = Color.white;
            Btn.border = new RectOffset(0, 0, 0, 0);
            // Fallback selected-button style copied from the coloured Btn. It is replaced below
            // when button art exists.
            BtnSel = new GUIStyle(Btn);
            BtnSel.normal.background = BtnSel.hover.background = Tex(new Color(0.62f, 0.48f, 0.18f, 1f));

            // Arte pintada dos botões (PNG de moldura de 9 fatias); sem ela ficam as cores.
            var art = Art2D.Tex("btn_normal");
            // Unity's implicit bool conversion is false both for a missing texture and for a
            // destroyed one.
            if (art)
            {
                Btn.normal.background = art;
                Btn.hover.background = Art2D.Tex("btn_hover") ?? art;
                Btn.active.background = Art2D.Tex("btn_pressed") ?? art;
                Btn.border = new RectOffset(14, 14, 14, 14);
                Btn.padding = new RectOffset(12, 12, 6, 8);
                var gol = Art2D.Tex("btn_gold_normal") ?? art;
                // Rebuilt from the art-bearing Btn so the selected style inherits its border and
                // padding, with dark text on the gold frame.
                BtnSel = new GUIStyle(Btn);
                BtnSel.normal.background = gol;
                BtnSel.hover.background = Art2D.Tex("btn_gold_hover") ?? gol;
                BtnSel.active.background = Art2D.Tex("btn_gold_pressed") ?? gol;
                BtnSel.normal.textColor = BtnSel.hover.textColor = BtnSel.active.textColor
                    = new Color(0.16f, 0.10f, 0.03f);
            }
            var panelArt = Art2D.Tex("hud_panel");
            if (panelArt)
            {
                Tip.normal.background = panelArt;
                Tip.border = new RectOffset(20, 20, 20, 20);
                Tip.padding = new RectOffset(18, 18, 14, 16);
            }
            // When a serif font is present, titles switch to it and lose the bold style.
            if (Art2D.Serif)
            {
                Title.font = Art2D.Serif; H1.font = Art2D.Serif; Big.font = Art2D.Serif;
                Title.fontStyle = FontStyle.Normal; H1.fontStyle = FontStyle.Normal; Big.fontStyle = FontStyle.Normal;
            }
            Field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 22, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(12, 12, 6, 6),
            };
            Field.normal.background = Field.focused.background = Field.hover.background
                = Tex(new Color(0.03f, 0.04f, 0.07f, 1f));
            Field.normal.textColor = Field.focused.textColor = Field.hover.textColor = Color.white;
        }

        /// <summary>
        /// GUI.color tints DrawTexture, so it is set to white for an exact colour and restored
        /// afterwards.
        /// </summary>
        public static void Fill(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(r, Tex(c));
            GUI.color = old;
        }

        /// <summary>
        /// Draws four strips of thickness t inside the rect; the corners are painted twice.
        /// </summary>
        public static void Frame(Rect r, Color c, float t = 2f)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>
        /// The title is drawn with GUI.Label directly, so it goes through neither Fit nor CheckFit.
        /// Its divider sits 52 px below the panel top.
        /// </summary>
        public static void Panel(Rect r, string title = null)
        {
            Art2D.Panel(r, "hud_panel", 20);
            if (title != null)
            {
                GUI.Label(new Rect(r.x + 26, r.y + 2, r.width - 52, 52), L.T(title), H1);
                Fill(new Rect(r.x + 18, r.y + 52, r.width - 36, 1), Line);
            }
        }

        /// <summary>
        /// Combines the requested enabled state with the enclosing GUI.enabled and restores the
        /// outer value, so a disabled parent stays disabled. The text is translated and fitted
        /// before drawing.
        /// </summary>
        public static bool Button(Rect r, string text, bool selected = false, bool enabled = true)
        {
            var old = GUI.enabled; GUI.enabled = old && enabled;
            var t = L.T(text);
            var st = selected ? BtnSel : Btn;
            Fit(ref r, ref t, ref st, 'B');
            bool b = GUI.Button(r, t, st);
            GUI.enabled = old;
            return b;
        }

        /// <summary>
        /// Draws the track, fill and knob itself, then lays an invisible HorizontalSlider over them
        /// for input. Mathf.InverseLerp clamps t to 0..1, so out-of-range values draw at an end.
        /// </summary>
        public static float Slider(Rect r, float value, float min, float max)
        {
            float t = Mathf.InverseLerp(min, max, value);
            var track = new Rect(r.x, r.center.y - 7, r.width, 14);
            Art2D.Panel(track, "hud_slot", 6);
            Fill(new Rect(track.x + 3, track.y + 3, (track.width - 6) * t, track.height - 6),
                new Color(0.95f, 0.66f, 0.22f, 0.9f));
            // The knob travels between x+13 and xMax-13, the same span as the invisible slider
            // rect below, so the drawn knob and the input stay aligned.
            float kx = Mathf.Lerp(r.x + 13, r.xMax - 13, t);
            var knob = new Rect(kx - 15, r.center.y - 15, 30, 30);
            // The knob is highlighted while the mouse is over the slider, or over the knob while
            // any control holds hotControl.
            bool hot = r.Contains(Mouse) || (GUIUtility.hotControl != 0 && knob.Contains(Mouse));
            if (!Art2D.Draw(knob, "slider_knob", hot ? Color.white : new Color(0.88f, 0.88f, 0.88f)))
            {
                Fill(knob, Gold); Frame(knob, Color.black, 1);
            }
            // a área inteira responde (estilo transparente embaixo)
            return GUI.HorizontalSlider(new Rect(r.x + 13, r.y, r.width - 26, r.height),
                value, min, max, GUIStyle.none, GUIStyle.none);
        }

        /// <summary>
        /// The fill is inset by 2 px and pct is clamped to 0..1. Optional text is drawn centred
        /// with a shadow.
        /// </summary>
        public static void Bar(Rect r, float pct, Color c, string text = null)
        {
            Fill(r, new Color(0, 0, 0, 0.65f));
            Fill(new Rect(r.x + 2, r.y + 2, (r.width - 4) * Mathf.Clamp01(pct), r.height - 4), c);
            if (text != null) Shadow(r, text, Center);
        }

        public static void Shadow(Rect r, string text, GUIStyle style, Color? color = null)
            => ShadowRaw(r, L.T(text), style, color);

        public static void Label(Rect r, string text, GUIStyle style)
        {
            var t = L.T(text);
            Fit(ref r, ref t, ref style, 'L');
            GUI.Label(r, t, style);
        }

        /// <summary>
        /// Uses the active skin's label style, which may differ from the styles built in Begin.
        /// </summary>
        public static void Label(Rect r, string text) // estilo padrão da skin
        {
            var t = L.T(text);
            var st = GUI.skin.label;
            Fit(ref r, ref t, ref st, 'L');
            GUI.Label(r, t, st);
        }

        /// <summary>
        /// Fits first, so the shadow and the text share the same adjusted rect and style. The
        /// shadow is black at 60% of the current alpha, and the optional colour keeps that alpha
        /// too.
        /// </summary>
        public static void ShadowRaw(Rect r, string text, GUIStyle style, Color? color = null)
        {
            Fit(ref r, ref text, ref style, 'S');
            var old = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.6f * old.a);
            // deslocamento de 1 pixel de tela, arredondado pela escala
            float px = Mathf.Max(1f, Mathf.Round(Scale)) / Mathf.Max(0.01f, Scale);
            GUI.Label(new Rect(r.x + px, r.y + px, r.width, r.height), text, style);
            GUI.color = color.HasValue ? new Color(color.Value.r, color.Value.g, color.Value.b, old.a) : old;
            GUI.Label(r, text, style);
            GUI.color = old;
        }

        // ---------------- Mouse ----------------
        /// <summary>
        /// Posição do mouse no desenho. Sem FakeMouse vale
        /// Event.current.mousePosition; com ele (em coordenada de tela), um
        /// teste posiciona o cursor onde quiser.
        /// </summary>
        public static Vector2? FakeMouse;
        /// <summary>
        /// FakeMouse is in screen coordinates and is converted through the current GUI mapping.
        /// Without it, this reads Event.current and so needs an active GUI event.
        /// </summary>
        public static Vector2 Mouse => FakeMouse.HasValue
            ? GUIUtility.ScreenToGUIPoint(FakeMouse.Value)
            : Event.current.mousePosition;
        static GUIStyle tierStyle, tierBase;
        /// <summary>
        /// Lazily copies Tiny as lower-left, unwrapped and overflowing, and rebuilds the copy
        /// whenever Tiny is replaced.
        /// </summary>
        static GUIStyle TierStyle
        {
            get
            {
                if (tierStyle == null || tierBase != Tiny)
                {
                    tierBase = Tiny;
                    tierStyle = new GUIStyle(Tiny)
                        { alignment = TextAnchor.LowerLeft, wordWrap = false, clipping = TextClipping.Overflow };
                }
                return tierStyle;
            }
        }
        /// <summary>
        /// Returns true only when a clickable, non-empty slot is clicked. Empty slots, or slots
        /// whose id has no definition, draw the empty frame and return false.
        /// </summary>
        public static bool ItemSlot(Rect r, ItemStack st, bool clickable = true)
        {
            var d = st == null || st.Empty ? null : GameData.Item(st.Id);
            if (d == null)
            {
                if (!Art2D.Draw(r, "slot_empty", new Color(1, 1, 1, 0.85f)))
                {
                    Fill(r, new Color(0.07f, 0.09f, 0.13f, 0.95f));
                    Frame(r, new Color(1f, 1f, 1f, 0.12f), 1);
                }
                return false;
            }
            int tier = Mathf.Clamp(d.Tier, 0, 6);
            // The tier badge is shown for every item except seeds, materials without a family, and
            // mount_feed.
            bool isGear = d.Kind != "seed" && (d.Kind != "mat" || !string.IsNullOrEmpty(d.Family)) && d.Id != "mount_feed";
            var col = TierColor[tier];

            // Moldura por qualidade (slot_t0 para empilháveis); cor do tier em fallback.
            string frame = d.Stack ? "slot_t0" : "slot_t" + (Mathf.Clamp(st.Q, 0, 3) + 1);
            {
                if (!Art2D.Draw(r, frame))
                {
                    Fill(r, new Color(0.07f, 0.09f, 0.13f, 0.95f));
                    Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6),
                        new Color(col.r * 0.28f, col.g * 0.28f, col.b * 0.28f, 1f));
                    Frame(r, col, 2);
                }
            }

            // Item encantado: halo pulsante da cor do encanto (`.N`), maior que o slot
            if (st.E > 0)
            {
                // The halo extends 10% of the width on each side. Its alpha is (0.55+0.15E) times
                // a pulse between 0.5 and 1.0, so E=1 swings between 0.35 and 0.7.
                float m = r.width * 0.10f;
                Color qc = ItemAura.QualityColor(st.E);
                Art2D.Draw(new Rect(r.x - m, r.y - m, r.width + m * 2, r.height + m * 2), "slot_hover",
                    new Color(qc.r, qc.g, qc.b,
                        (0.55f + 0.15f * st.E) * (0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 2.4f))));
            }

            // Ícone real preenche o slot; sem arte, sigla e tier/nome em texto.
            string icon = Art2D.ItemIcon(d);
            // The icon is drawn 6% larger on each side than the slot.
            float inset = r.width * 0.06f;
            if (!Art2D.Draw(new Rect(r.x - inset, r.y - inset, r.width + inset * 2, r.height + inset * 2), icon))
            {
                // Without icon art, the slot shows the glyph plus "T<tier>" for equipment kinds,
                // or a short name for everything else.
                GUI.Label(new Rect(r.x, r.y + 4, r.width, r.height * .5f), "<b>" + Glyph(d) + "</b>", Center);
                GUI.Label(new Rect(r.x, r.y + r.height * .48f, r.width, r.height * .3f),
                    "<size=12>" + (d.Kind == "weapon" || d.Kind == "armor" || d.Kind == "mount" || d.Kind == "bag" || d.Kind == "cape" ? "T" + d.Tier : ShortName(d)) + "</size>", Center);
            }
            // Número do tier no canto de baixo (fora semente, ração de montaria
            // e material sem família).
            if (isGear)
            {
                // The tier badge uses 15 pt on slots wider than 70 units, otherwise 13 pt, in the
                // tier colour.
                Shadow(new Rect(r.x + 6, r.yMax - 34, r.width, 26), "<size=" + (r.width > 70 ? 15 : 13) + "><b>T" + d.Tier + "</b></size>",
                    TierStyle, col);
            }

            // The stack count is drawn only above 1, in the lower right through Tiny's alignment.
            if (st.N > 1)
            {
                Shadow(new Rect(r.x, r.y, r.width - 6, r.height - 3), "<size=" + (r.width > 70 ? 16 : 14) + ">" + st.N + "</size>",
                    Tiny);
            }
            // The enchant label builds a new upper-left style on every draw.
            if (st.E > 0)
            {
                // `.N` no canto de cima-esquerda, na cor da qualidade do encanto.
                Shadow(new Rect(r.x + 5, r.y + 2, r.width, 18),
                    "<size=" + (r.width > 70 ? 16 : 14) + "><b>." + st.E + "</b></size>",
                    new GUIStyle(Tiny) { alignment = TextAnchor.UpperLeft },
                    ItemAura.QualityColor(st.E));
            }
            // Painel rachado com a durabilidade zerada; senão, barra (vermelha abaixo de 30%).
            if (!d.Stack && st.D <= 0) Art2D.DrawFit(r, "durability_broken");
            else if (!d.Stack && st.D < 100)
            {
                // The bar length is D/100 of the inner width, so D=45 fills 45%. It turns red
                // below 30.
                Fill(new Rect(r.x + 6, r.yMax - 7, r.width - 12, 4), new Color(0, 0, 0, .7f));
                Fill(new Rect(r.x + 6, r.yMax - 7, (r.width - 12) * st.D / 100f,
                    4), st.D < 30 ? Red : Green);
            }
            // Needs a connected Net instance; OtherFaction returns false when there is no player
            // state.
            if (Net.I != null && OtherFaction(d, Net.I.Self))
            {
                // Emblema da outra facção pintado no canto (gancho de pintura por chave;
                // sem a arte fica um selo colorido no lugar).
                float em = Mathf.Round(Mathf.Clamp(r.width * 0.3f, 12f, 26f));
                // The emblem is a square 30% of the slot width, kept between 12 and 26 units, 3
                // units in from the top-right corner.
                var er = new Rect(r.xMax - em - 3, r.y + 3, em, em);
                if (!Art2D.DrawFit(er, Art2D.Emblem(d.Faction), new Color(1f, 1f, 1f, 0.9f)))
                    Fill(new Rect(er.x + em * 0.25f, er.y + em * 0.25f, em * 0.5f, em * 0.5f),
                        FactionColor(d.Faction));
            }
            // Hovering draws the highlight and replaces Tooltip, so the last hovered slot drawn in
            // the frame supplies the tooltip.
            if (r.Contains(Mouse)) { Art2D.Draw(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), "slot_hover"); Tooltip = Describe(st); }
            // An invisible button over the whole slot captures the click after everything else is
            // drawn.
            return clickable && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Names of up to 9 characters are kept. Longer ones become their first 8 characters plus
        /// ".", so "Machadinha" becomes "Machadin.".
        /// </summary>
        static string ShortName(ItemDef d)
        {
            var n = d.Name; if (n.Length <= 9) return n; return n.Substring(0, 8) + ".";
        }

        /// <summary>
        /// Three-letter text fallback for items without icon art. Weapon families not listed fall
        /// back to "FOG", and other kinds with an unlisted family fall back to "ITM".
        /// </summary>
        public static string Glyph(ItemDef d)
        {
            switch (d.Kind)
            {
                case "weapon":
                    switch (d.Family)
                    {
                        case "pistol": case "dualpistol": return "PIS";
                        case "rifle": return "MOS";
                        case "bomb": return "BOM";
                        case "bow": return "ARC";
                        case "sword": return "ESP";
                        case "rapier": return "RAP";
                        case "sabre": return "SAB";
                        case "boardaxe": case "axes": return "MAC";
                        case "flask": return "FRA";
                        case "hammer": return "MAR";
                        case "frost": return "GEL";
                        case "occult": return "OCU";
                        case "life": return "VID";
                        case "blunderbuss": return "BAC";
                        case "spear": return "LAN";
                        case "coral": return "COR";
                        default: return "FOG";
                    }
                case "armor":
                    // Any armour slot other than head or chest gets the boots glyph.
                    return d.Slot == "head" ? "ELM" : d.Slot == "chest" ? "PEI" : "BOT";
                case "offhand": return "MÃO";
                case "mount": return "MNT";
                case "bag": return "MOC";
                case "cape": return "CAP";
                case "potion": return "POÇ";
                case "food": return "COM";
                case "seed": return "SEM";
                default:
                    switch (d.Family)
                    {
                        case "wood": return "MAD";
                        case "ore": return "MIN";
                        case "fiber": return "FIB";
                        case "hide": return "PEL";
                        case "plank": return "TÁB";
                        case "bar": return "BAR";
                        case "cloth": return "TEC";
                        case "leather": return "COU";
                        case "essence": return "ESS";
                        default: return "ITM";
                    }
            }
        }

        /// <summary>
        /// True only for an item that has a faction and an equipment slot and that GameData.CanUse
        /// rejects for the player's faction.
        /// </summary>
        public static bool OtherFaction(ItemDef d, SelfState self)
            => d != null && self != null && d.Faction != Fac.None
               && !string.IsNullOrEmpty(d.Slot) && !GameData.CanUse(d, self.Faction);

        /// <summary>
        /// Any armour family other than plate or leather is named as cloth.
        /// </summary>
        static string TypeName(string type)
            => type == "plate" ? "placas" : type == "leather" ? "couro" : "tecido";

        /// <summary>
        /// Builds the rich-text tooltip: the name in its tier colour, then enchant, quality and the
        /// faction warning, then the description. Unknown ids give "". Without player state the
        /// text stops after the description, because every stat line depends on the player's
        /// mastery and specialisation.
        /// </summary>
        public static string Describe(ItemStack st)
        {
            // Signed, coloured number: values of 0 or more are green with "+", and negative values
            // are red and keep their own minus sign.
            string Sg(int v) => (v >= 0 ? "<color=#7ee07e>+" : "<color=#ff8070>") + v + "</color>";
            var d = GameData.Item(st.Id);
            if (d == null) return "";
            var self = Net.I != null ? Net.I.Self : null;
            string n = "<b><color=#" + ColorUtility.ToHtmlStringRGB(TierColor[Mathf.Clamp(d.Tier, 0, 6)]) + ">" + d.Name + "</color></b>"
                + (st.E > 0 ? "  <b><color=#" + ColorUtility.ToHtmlStringRGB(ItemAura.QualityColor(st.E)) + ">." + st.E + "</color></b>" : "");
            if (!d.Stack)
                n += "  <color=#" + ColorUtility.ToHtmlStringRGB(QualityColor[Mathf.Clamp(st.Q, 0, 3)]) + ">" + Rules.QualityName[Mathf.Clamp(st.Q, 0, 3)] + "</color>";
            if (OtherFaction(d, self))
                n += "\n<b><color=#ff9a70>Item da outra facção: não pode ser equipado; venda no Mercado</color></b>";
            n += "\n<size=15>" + d.Desc + "</size>";
            if (self == null) return n;
            if (d.Kind == "weapon")
            {
                var fam = GameData.Weapons[d.Family];
                int mast = self.MasteryOf(fam.Id);
                // The artifact level is clamped into the ArtifactPower table, and non-artifacts
                // add 0 power.
                float power = d.Artifact > 0 ? Rules.ArtifactPower[Mathf.Clamp(d.Artifact, 0, Rules.ArtifactPower.Length - 1)] : 0;
                // An artifact-specific skill replaces the family skill at the same index when
                // GameData has one.
                SkillDef sk(int i) => GameData.ArtSkillOf(d.Id, i) ?? fam.Skills[i];
                // The interval is formatted with a comma as the decimal separator.
                n += "\nDano: <b>" + Rules.WeaponDamage(fam, d.Tier, st.Q, mast, GameData.SpecPower(self.Spec, d) + power).ToString("0") + "</b> a cada " + fam.Interval.ToString("0.0#").Replace('.', ',') + "s   Alcance: " + fam.Range.ToString("0") + "m";
                n += "\nPoder do item: " + Rules.ItemPower(d.Tier, st.Q, mast, GameData.SpecPower(self.Spec, d))
                   + "   Maestria exigida: " + Rules.TierMastery[d.Tier] + " (você: " + mast + ")";
                n += Hud.PowerText(self, d, st.Q, mast);
                for (int i = 0; fam.Skills != null && i < fam.Skills.Length; i++)
                {
                    var sd = sk(i);
                    // The skill is highlighted as an artifact skill only when it is a different
                    // object from the family's own skill.
                    bool artBright = !ReferenceEquals(sd, fam.Skills[i]);
                    n += "\n<size=15>" + (artBright ? "<color=#ffb347>" : "") + "[" + (i + 1) + "] <b>" + sd.Name + "</b>"
                       + (artBright ? " (artefato)</color>" : "") + " — " + sd.Desc + " <color=#aaaaaa>(" + sd.Cd.ToString("0")
                       + "s, maestria " + sd.Unlock + ")</color></size>";
                }
                if (d.Artifact > 0) n += "\n<color=#ffb347>Artefato Rúnico: +" + Rules.ArtifactPower[Mathf.Clamp(d.Artifact, 0, Rules.ArtifactPower.Length - 1)]
                    + " de Poder. Usa a maestria de " + fam.Name + "; especialização própria.</color>";
                // Habilidades extras da família (mesma lista do K)
                int extra = GameData.ExtraOptions(fam).Count;
                if (extra > 0)
                    n += "\n<size=15><color=#ffd060>+" + extra + " opções de habilidade para escolher (K: Maestria)</color></size>";
                n += "\nFacção: " + Fac.Short(d.Faction);
            }
            else if (d.Kind == "armor")
            {
                // Combines the quality multiplier with the specialisation power multiplier. Hp and
                // Armor are truncated after scaling.
                float q = Rules.QualityMul(d.Tier, st.Q);
                q *= Rules.PowerMul(d.Tier, GameData.SpecPower(self.Spec, d));
                n += "\nVida +" + (int)(d.Hp * q) + "   Armadura +" + (int)(d.Armor * q);
                n += "\nMaestria exigida: " + Rules.TierMastery[d.Tier] + " (você: " + self.MasteryOf("a_" + d.Family) + ")";
                n += Hud.SpecText(self, d);
                // Comparação com a peça equipada no mesmo slot — quando o item que
                // está na sacola não é o que está (ou iria) vestido ali.
                var cur = d.Slot == "head" ? self.Head : d.Slot == "chest" ? self.Chest : self.Boots;
                // No comparison when the slot is empty, when the stack shown is the one already
                // equipped, or when the equipped id has no definition.
                var cd = cur != null && !cur.Empty && !ReferenceEquals(cur, st) ? GameData.Item(cur.Id) : null;
                if (cd != null && cd.Kind == "armor")
                {
                    float qc = Rules.QualityMul(cd.Tier, cur.Q) * Rules.PowerMul(cd.Tier, GameData.SpecPower(self.Spec, cd));
                    // Both sides are truncated before subtracting, so the shown differences match
                    // the integers displayed on each item.
                    int dv = (int)(d.Hp * q) - (int)(cd.Hp * qc), da = (int)(d.Armor * q) - (int)(cd.Armor * qc);
                    var sk = GameData.ArmorSkill(d.Family, d.Slot);
                    var csk = GameData.ArmorSkill(cd.Family, cd.Slot);
                    n += "\n<size=14><color=#aab4c0>Comparado com a equipada (" + cd.Name + "):</color> vida " + Sg(dv) + ", armadura " + Sg(da)
                       + (cd.Family != d.Family ? "; troca " + TypeName(cd.Family) + " por " + TypeName(d.Family) + (csk != null && sk != null ? " (" + csk.Name + " → " + sk.Name + ")" : "") : "") + "</size>";
                }
            }
            else if (d.Kind == "cape") n += "\nSlot: capa" + (d.Faction != Fac.None ? "   Facção: " + Fac.Short(d.Faction) : "");
            else if (d.Kind == "bag") n += "\nCarga extra: +" + d.Carry.ToString("0") + " kg";
            else if (d.Kind == "potion")
                n += "\nCura " + d.Heal + " de vida.";
            if (d.Kind == "weapon" || d.Kind == "offhand")
                n += Hud.HandsTip(self, d, st);
            // Off-hand items get no enchant line.
            if (d.Kind != "offhand")
            {
                // Encantamento atual, ou onde encantar (runas).
                if (st.E > 0)
                    n += "\n<color=#" + ColorUtility.ToHtmlStringRGB(ItemAura.QualityColor(st.E)) + ">Encantamento ." + st.E + ": "
                       + Rules.EnchantText(d, st.E) + "</color>";
                else if (Rules.Enchantable(d))
                    n += "\n<color=#8a93a0>Pode ser encantado na " + (Rules.EnchantStation(d) == "forja" ? "Forja" : "Armaria") + " (runas, sem chance de falha).</color>";
            }
            // Stackable items show no durability.
            if (!d.Stack) n += "\nDurabilidade: " + st.D + "%";
            n += "\n<size=14>Peso " + d.Weight.ToString("0.##") + " kg • Valor de venda " + GameData.SellPrice(d) + " prata</size>";
            return n;
        }

        /// <summary>
        /// Does nothing when no Tooltip was set this frame, and clears it after drawing, so it must
        /// run after every slot has been drawn. The box starts 460 wide and is widened to at most
        /// 760 (or W-20) only if its height would exceed the screen.
        /// </summary>
        public static void DrawTooltip()
        {
            if (string.IsNullOrEmpty(Tooltip)) return;
            var c = new GUIContent(L.T(Tooltip));
            // Texto longo que passa da altura da tela: dá mais largura à dica
            // (até 760) e mede de novo.
            float w = 460f;
            // The height is measured 8 units narrower than the box, plus 4 units of slack, so the
            // drawn label is not shorter than its content.
            float h = Tip.CalcHeight(c, w - 8) + 4;
            if (h > H - 20)
            {
                w = Mathf.Min(760f, W - 20);
                h = Tip.CalcHeight(c, w - 8) + 4;
            }
            var m = Mouse;
            // The tooltip sits 22 units right of and below the cursor, clamped to stay 10 units
            // inside the canvas.
            float x = Mathf.Max(10, Mathf.Min(m.x + 22, W - w - 10));
            float y = Mathf.Max(10, Mathf.Min(m.y + 22, H - h - 10));
            // a medida da dica bate com a caixa que o Label faz logo abaixo
            CheckFit(new Rect(x, y, w, h), c.text, Tip, 'T');
            GUI.Label(new Rect(x, y, w, h), c, Tip);
            Tooltip = "";
        }

        /// <summary>
        /// Negative values show "00:00" and fractions are dropped: 125.9 gives "02:05". From 100
        /// minutes upwards the minutes show three digits.
        /// </summary>
        public static string Mmss(float sec)
        {
            int s = Mathf.Max(0, (int)sec);
            return (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }
    }
}
