using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Tides
{
    /// <summary>
    /// Runtime localization (pt / es / en). The game's texts are written in Portuguese; T() returns
    /// the text in the chosen language. Sources: Resources/Lang/traducao.tsv, one line per text with
    /// one column per language (lines starting with '=' are exact matches, all others are templates).
    /// Lookup order: exact line -> templates (longest first) -> leave the original text untouched.
    /// The choice is stored in PlayerPrefs. Portuguese (column 0) returns every call unchanged.
    /// Numbers that change between lines are normalized into a placeholder when matching and
    /// substituted back untouched, so templates work for every instance.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// Order matches the sheet columns (0 Portuguese, 1 Spanish, 2 English), and the code here
        /// is what gets stored in PlayerPrefs.
        /// </summary>
        public static readonly string[] Codes = { "pt", "es", "en" };
        public static readonly string[] Names = { "Português", "Español", "English" };

        private const string Pref = "tides.lang";
        private static int lang = -1; // lazy: PlayerPrefs cannot be read during static initializer construction
        public static int Lang {
            // An unknown stored code gives IndexOf -1, which the clamp turns into 0, so Portuguese
            // is the fallback.
            get { if (lang < 0) lang = Mathf.Clamp(Array.IndexOf(Codes, PlayerPrefs.GetString(Pref, "pt")), 0, 2); return lang; }
            // Cached results belong to the previous language, so they must go. Load also clears
            // them when the column changes.
            set { lang = Mathf.Clamp(value, 0, 2); PlayerPrefs.SetString(Pref, Codes[lang]); cache.Clear(); }
        }

        private static int loadedFor = -1;
        private static string[] from, to;     // templates aligned, longest source first; numbers as \uE000
        private static int[] firstChar;
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> exact = new Dictionary<string, string>();
        private const char Num = '\uE000';
        private static readonly Regex numRx = new Regex(@"[0-9]+(?:[.,][0-9]+)*");
        /// <summary>
        /// Keyed by the number-masked text, so "5 gold" and "7 gold" share one template search and
        /// differ only when filled.
        /// </summary>
        private static readonly Dictionary<string, string> tmpl = new Dictionary<string, string>(); // normalized input -> filled template or null
        /// <summary>
        /// In a filled template this marks a plain number hole. The next char is 0xE100 plus the
        /// index of the original number.
        /// </summary>
        private const char NumOut = '\uE001';
        /// <summary>
        /// Same layout as NumOut, but Fill also appends an English ordinal suffix.
        /// </summary>
        private const char NumOrd = '\uE002';

        public static bool MissCheck = MissInit();
        public static readonly int[] MissCount = new int[3];

        /// <summary>Localized version of <paramref name="s"/> (original returned unchanged when untranslatable).</summary>
        public static string T(string s)
        {
            int l = Lang;
            if (l == 0 || string.IsNullOrEmpty(s)) return s;
            // Load runs only when the language differs from the loaded column.
            if (loadedFor != l) Load(l);
            if (cache.TryGetValue(s, out var hit)) return hit;
            // Clearing everything at the cap keeps memory bounded for texts that change every
            // frame.
            if (cache.Count > 6000) cache.Clear();
            // Exact keys keep their literal digits, so this must be tried before normalizing.
            if (exact.TryGetValue(s, out hit)) { cache[s] = hit; return hit; }
            var nums = new List<string>();
            string norm = Normalize(s, nums);
            if (!tmpl.TryGetValue(norm, out string tp))
            {
                if (tmpl.Count > 6000) tmpl.Clear();
                tp = Template(s, norm);
                tmpl[norm] = tp;
            }
            // No template matched: Spanish returns the text as is, and English only swaps number
            // separators.
            hit = tp == null ? (l == 2 ? EnNums(s) : s) : Fill(tp, nums, l == 2);
            cache[s] = hit;
            return hit;
        }

        /// <summary>"4.350,45" -> "4,350.45", "475" -> "475", "1.234.567" -> "1,234,567" (3-digit
        /// groups only; anything else is returned untouched).</summary>
        public static string EnNum(string v)
        {
            int comma = v.IndexOf(','), dot = v.IndexOf('.');
            if (comma < 0 && dot < 0) return v;
            // More than one comma, or a dot after the comma (e.g. "1,5.3"), is not a Portuguese
            // number and stays untouched.
            if (comma >= 0 && (v.IndexOf(',', comma + 1) >= 0 || v.IndexOf('.', comma) >= 0)) return v;
            if (dot >= 0)
            {
                string[] parts = (comma >= 0 ? v.Substring(0, comma) : v).Split('.');
                // Dot groups must be 1–3 digits and then exactly 3, so "12.5" stays as is while
                // "1,5" becomes "1.5".
                if (parts[0].Length < 1 || parts[0].Length > 3) return v;
                for (int k = 1; k < parts.Length; k++) if (parts[k].Length != 3) return v;
            }
            var sb = new StringBuilder(v.Length);
            foreach (char c in v) sb.Append(c == '.' ? ',' : c == ',' ? '.' : c);
            return sb.ToString();
        }

        /// <summary>English number swap for strings no template matched (numbers inside rich-text
        /// tags are left alone).</summary>
        private static string EnNums(string s)
        {
            if (s.IndexOf(',') < 0 && s.IndexOf('.') < 0) return s;
            return numRx.Replace(s, m => InsideTag(s, m.Index) ? m.Value : EnNum(m.Value));
        }

        private static bool Word(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>Text with real numbers replaced by \uE000 tokens (collected in emission order).</summary>
        private static string Normalize(string s, List<string> nums)
        {
            var sb = new StringBuilder(s.Length);
            int last = 0;
            foreach (Match m in numRx.Matches(s))
            {
                // Numbers inside tags such as sizes stay literal, so tags must match the sheet
                // exactly.
                if (InsideTag(s, m.Index)) continue;
                sb.Append(s, last, m.Index - last).Append(Num);
                nums.Add(m.Value);
                last = m.Index + m.Length;
            }
            return sb.Append(s, last, s.Length - last).ToString();
        }

        /// <summary>Translated template whose number holes carry the index of the original number,
        /// or null when no template matched. Templates are applied longest first, only at word
        /// boundaries and outside rich-text tags.</summary>
        private static string Template(string s, string norm)
        {
            bool alpha = false;
            foreach (char c in norm) if (char.IsLetter(c)) { alpha = true; break; }
            // A text with no letters has nothing to translate, and the null result makes T fall
            // back to EnNums.
            if (!alpha) return null;          // numbers-only line
            var order = new List<int>();      // original number index per remaining \uE000 token, in order
            int idx = 0;
            foreach (char c in norm) if (c == Num) order.Add(idx++);
            string work = norm;
            var subs = new List<string>();
            for (int k = 0; k < from.Length; k++)
            {
                string f = from[k];
                if (f.Length > work.Length) continue;
                int at = work.IndexOf(f, StringComparison.Ordinal);
                while (at >= 0)
                {
                    int end = at + f.Length;
                    // The boundary test applies only when the template edge is itself a word char,
                    // so a template starting with punctuation may match right after a letter.
                    bool wb = at == 0 || !Word(work[at - 1]) || !Word(f[0]), // both boundaries hold
                         we = end >= work.Length || !Word(work[end]) || !Word(f[f.Length - 1]);
                    if (wb && we && !InsideTag(work, at))
                    {
                        int before = 0, within = 0;
                        // Numbers before the match give the offset into order, and those within it
                        // are the ones this template consumes.
                        for (int t = 0; t < at; t++) if (work[t] == Num) before++;
                        for (int t = at; t < end; t++) if (work[t] == Num) within++;
                        string repl = to[k];
                        if (within > 0 || repl.IndexOf(Num) >= 0)
                        {
                            var pb = new StringBuilder(repl.Length + 8);
                            int w = 0;
                            for (int t = 0; t < repl.Length; t++)
                            {
                                char c = repl[t];
                                if (c != Num) { pb.Append(c); continue; }
                                // The w-th hole of the translation takes the w-th number inside
                                // the match. Holes beyond that count have no value.
                                int p = w < within && before + w < order.Count ? order[before + w] : -1;
                                w++;
                                if (p < 0) continue; // missing value: drop the (surplus) hole
                                // Only after a hole that received a value, since the suffix is
                                // computed from that value.
                                bool ord = OrdinalNext(repl, t); // "{0}st"/"{0}th" -> computed ordinal suffix
                                pb.Append(ord ? '\uE002' : '\uE001').Append((char)(0xE100 + p));
                                // Skips the literal two-letter suffix, which Fill replaces with
                                // the computed one.
                                if (ord) t += 2;
                            }
                            repl = pb.ToString();
                            // The consumed numbers leave work with the match, so the indexes in
                            // order must shrink with them.
                            if (within > 0) order.RemoveRange(before, Mathf.Min(within, order.Count - before));
                        }
                        string tok = "\x01" + subs.Count + "\x02"; // survives any later replacement pass
                        subs.Add(repl);
                        work = work.Substring(0, at) + tok + work.Substring(end);
                        // The search resumes after the token, so the replacement itself is never
                        // rescanned.
                        at = work.IndexOf(f, at + tok.Length, StringComparison.Ordinal);
                    }
                    else at = work.IndexOf(f, at + 1, StringComparison.Ordinal);
                }
            }
            if (MissCheck) CheckMiss(s, work); // scan while composed templates are still intact
            if (subs.Count == 0) return null;
            var sb = new StringBuilder(work.Length + 32);
            int numIdx = 0;
            for (int k = 0; k < work.Length; k++)
            {
                if (work[k] == '\x01')
                {
                    int e = work.IndexOf('\x02', k);
                    sb.Append(subs[int.Parse(work.Substring(k + 1, e - k - 1))]);
                    k = e;
                }
                else if (work[k] == Num) { if (numIdx < order.Count) sb.Append('\uE001').Append((char)(0xE100 + order[numIdx])); numIdx++; }
                else sb.Append(work[k]);
            }
            return sb.ToString();
        }

        private static string Fill(string tp, List<string> nums, bool en)
        {
            if (tp.IndexOf('\uE001') < 0 && tp.IndexOf('\uE002') < 0) return tp;
            var sb = new StringBuilder(tp.Length + 16);
            for (int k = 0; k < tp.Length; k++)
            {
                char c = tp[k];
                if (c == '\uE001' || c == '\uE002') // holes carry the original index
                {
                    if (k + 1 < tp.Length)
                    {
                        int p = tp[++k] - 0xE100;
                        // An index outside the list gives an empty value.
                        string n = p >= 0 && p < nums.Count ? nums[p] : "";
                        sb.Append(en ? EnNum(n) : n);
                        if (c == '\uE002') // English ordinal suffix for the value
                        {
                            if (int.TryParse(n, out int ord))
                            {
                                // 11, 12 and 13 (and 111 and so on) take "th". Otherwise the last
                                // digit decides: 1st, 22nd, 103rd.
                                int m = ord % 100, d = ord % 10;
                                sb.Append(m >= 11 && m <= 13 ? "th" : d == 3 ? "rd" : d == 2 ? "nd" : d == 1 ? "st" : "th");
                            }
                            else sb.Append("th");
                        }
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A hole followed by "st"/"nd"/"rd"/"th" at word END (not inside a longer word):
        /// the suffix is then computed from the value.</summary>
        private static bool OrdinalNext(string tr, int at)
        {
            // A hole needs two more chars after it for a suffix.
            if (at + 3 > tr.Length) return false;
            string suf = tr.Substring(at + 1, 2);
            if (suf != "st" && suf != "nd" && suf != "rd" && suf != "th") return false;
            // "{0}th" counts, but "{0}the" does not, because a letter follows.
            return at + 3 >= tr.Length || !char.IsLetter(tr[at + 3]);
        }

        /// <summary>True when <paramref name="at"/> sits strictly inside a rich-text tag
        /// (the nearest angle bracket before it is an opening one).</summary>
        private static bool InsideTag(string w, int at)
        {
            // LastIndexOf searches backwards from the char before at. When neither bracket is found,
            // both are -1 and the result is false.
            if (at <= 0) return false;
            int open = w.LastIndexOf('<', at - 1), close = w.LastIndexOf('>', at - 1);
            return open > close;
        }

        // ----------------------------------------------------- missing-translation detector

        /// <summary>True under -semTraducao, under -autotest (unless the next argument names the
        /// latency test) or with TIDES_SEM_TRADUCAO=1.</summary>
        private static bool MissInit()
        {
            try
            {
                bool auto = false, latency = false;
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] == "-semTraducao") return true;
                    // The latency check looks only at the argument right after the last -autotest.
                    if (a[i] == "-autotest") { auto = true; latency = i + 1 < a.Length && a[i + 1].Contains("latencia"); }
                }
                return (auto && !latency) || Environment.GetEnvironmentVariable("TIDES_SEM_TRADUCAO") == "1";
            }
            catch { return false; }
        }

        /// <summary>Words a translator may leave untouched: anything with digits, units, proper
        /// names and short words without lowercase letters.</summary>
        public static bool Ignorable(string w)
        {
            foreach (char c in w) if (char.IsDigit(c) || c == '\uE000') return true;
            if (Units.Contains(w) || ProperNames.Contains(w)) return true;
            // Words of up to five chars with no lowercase letter are treated as acronyms or keys.
            if (w.Length <= 5) { bool lower = true; foreach (char c in w) if (char.IsLetter(c) && !char.IsUpper(c)) { lower = false; break; } if (lower) return true; }
            return false;
        }

        /// <summary>Leftover translatable words of one text (paragraph breaks between lines; null when
        /// everything translatable was translated or protected).</summary>
        public static string Leftover(string work)
        {
            // Translated pieces and tags become line breaks, so leftover words on either side are
            // reported separately.
            string[] lines = missMark.Replace(work, "\n").Split('\n');
            StringBuilder rest = null;
            foreach (string line in lines)
            {
                bool any = false;
                foreach (Match m in missWord.Matches(line)) if (!Ignorable(m.Value)) { any = true; break; }
                if (!any) continue;
                string clean = line.Trim(' ', '\t', '.', ',', ':', ';', '!', '?', '(', ')', '[', ']', '"', '\'', '•', '—', '-', '–', '/', '|', '+', '%', '×', '→');
                if (rest == null) rest = new StringBuilder(); else rest.Append(" ¦ ");
                rest.Append(clean);
            }
            return rest?.ToString();
        }

        /// <summary>Logs source words that reach the screen untranslated, once per unique
        /// (language, text with digits masked); switches itself off on error.</summary>
        private static void CheckMiss(string s, string work)
        {
            try
            {
                string rest = Leftover(work);
                if (rest == null) return;
                // Masking digits logs texts that differ only in numbers once per language.
                string key = lang + "|" + missDigits.Replace(s, "#");
                // Past 30000 keys nothing new is logged, which bounds memory.
                if (missSeen.Contains(key) || missSeen.Count > 30000) return;
                missSeen.Add(key);
                MissCount[lang]++;
                string orig = Regex.Replace(s, "<[^>]*>", "").Replace("\n", " / ");
                // 157 chars plus "..." keeps the log at 160.
                if (orig.Length > 160) orig = orig.Substring(0, 157) + "...";
                Debug.Log("[semtrad] " + rest + " | " + orig + " (" + Codes[lang] + ")");
            }
            catch (Exception e) { MissCheck = false; Debug.LogWarning("[semtrad] detector desligado: " + e.Message); }
        }

        /// <summary>Unique untranslated texts logged so far (Spanish + English).</summary>
        public static string MissSummary() => "textos sem tradução: espanhol " + MissCount[1] + ", inglês " + MissCount[2];

        // ------------------------------------------------------------------- loading

        public static readonly HashSet<string> ProperNames = new HashSet<string>(StringComparer.Ordinal)
        { "Tidefall", "Sylvaris", "Elarion", "Morgath", "Kraken", "Mithril", "Adamantita", "Oricalco", "Pix", "Discord", "QA", "Premium", "PvP", "PvE", "Mouse", "Shift", "Ctrl", "Alt", "Tab", "Enter", "Esc" };
        private static readonly HashSet<string> Units = new HashSet<string>(StringComparer.Ordinal)
        { "kg", "ms", "m", "s", "h", "min", "x", "km", "px", "d", "pts", "º", "ª" };
        private static readonly HashSet<string> missSeen = new HashSet<string>();
        private static readonly Regex missMark = new Regex(@"\x01[0-9]+\x02|<[^>]*>"); // template holes + rich-text tags
        private static readonly Regex missWord = new Regex(@"[\p{L}\uE000][\p{L}\p{N}'’\uE000]*");
        private static readonly Regex missDigits = new Regex(@"[0-9]+");

        private static void Load(int col)
        {
            // This is set first, so a missing sheet is not reloaded on every call.
            loadedFor = col;
            cache.Clear(); exact.Clear(); tmpl.Clear();
            var list = new List<KeyValuePair<string, string>>();
            var tsv = Resources.Load<TextAsset>("Lang/traducao");
            if (tsv)
            {
                // Source lines that appear more than once: the first one wins, unless it was an
                // identity line and a real translation follows.
                var dup = new Dictionary<string, int>();
                foreach (string ln in tsv.text.Split('\n'))
                {
                    string[] c = ln.TrimEnd('\r').Split('\t');
                    // Lines need all three columns. Shorter sources are skipped, which also drops
                    // a bare "=", and so are empty cells (not yet translated), so their text stays.
                    if (c.Length < 3 || c[0].Length < 2 || c[col].Length == 0) continue;
                    // Exact lines are not number-normalized, and a later duplicate overwrites an
                    // earlier one.
                    if (c[0][0] == '=') exact[c[0].Substring(1)] = c[col];
                    else
                    {
                        string from = NormNum(c[0]), to = NormNum(c[col]);
                        bool alpha = false; foreach (char ch in from) if (char.IsLetter(ch)) { alpha = true; break; }
                        if (!alpha || from.Length < 2) continue; // numbers-only lines
                        if (dup.TryGetValue(from, out int at))
                        { if (list[at].Value == from && to != from) list[at] = new KeyValuePair<string, string>(from, to); } // identity (untranslatable word) yields to the translation
                        else { dup[from] = list.Count; list.Add(new KeyValuePair<string, string>(from, to)); }
                    }
                }
            }
            // Longest first lets whole phrases claim the text before their sub-words. List.Sort is
            // not stable, so the order of equal-length keys is not fixed.
            list.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            from = new string[list.Count]; to = new string[list.Count];
            for (int k = 0; k < list.Count; k++) { from[k] = list[k].Key; to[k] = list[k].Value; }
        }

        /// <summary>Digit runs in a sheet line become holes: tables are normalized, so literal
        /// digits enter them only inside rich-text tags.</summary>
        private static string NormNum(string s)
        {
            return numRx.Replace(s, m => InsideTag(s, m.Index) ? m.Value : Num.ToString());
        }
    }
}
