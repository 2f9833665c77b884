/*
 * Changes balance values at runtime by writing public fields through reflection from a text of
 * path = value lines. Parse turns the text into Line records. Apply resolves each path to a static
 * field on Rules, or to a weapon, skill option, passive, mob, item or buff object, and records the
 * old value in the shared saved list before writing. RevertAll walks that list backwards to
 * restore the originals, so ApplyText always starts from the values present before the previous
 * text. Text and Version keep the last applied text and a counter of text changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Tides
{
    //<summary>Postura de balanceamento: texto com caminho.campo = valor, sobrepondo o Rules.cs sem reiniciar. A cada troca desfaz as anteriores, aplica as do texto e reconstrói os dados, então um token errado não derruba as outras.</summary>
    public static class BalanceOverrides
    {
        public static string Text = "";
        public static int Version;
        /// <summary>
        /// Gets one entry per successful write, so a field written twice has two entries. Only
        /// RevertAll empties it.
        /// </summary>
        static readonly List<Saved> saved = new List<Saved>();

        public sealed class Line { public string Path; public string Value; public int No; }

        /// <summary>
        /// Index -1 means the whole field was replaced. An Index of 0 or more means one element of
        /// an array field was.
        /// </summary>
        sealed class Saved { public object Target; public FieldInfo Field; public int Index = -1; public object Old; }

        public static List<Line> Parse(string text)
        {
            var ok = new List<Line>();
            var n = 0;
            // Carriage returns and byte order marks are stripped so that Windows line ends and a
            // leading mark do not end up inside paths or values.
            foreach (var raw in (text ?? "").Replace("\r", "").Replace("\uFEFF", "").Split('\n'))
            {
                // n counts every raw line, including blank and comment-only ones, so No matches
                // the line number the editor shows.
                n++;
                var s = raw;
                // Everything from the first '#' on is dropped, even when it appears after the '='.
                int h = s.IndexOf('#');
                if (h >= 0) s = s.Substring(0, h);
                s = s.Trim();
                if (s.Length == 0) continue;
                int e = s.IndexOf('=');
                // A line with no '=', or one that starts with '=', is kept with a null Value so
                // Apply can report it rather than skip it.
                if (e <= 0) { ok.Add(new Line { Path = s, Value = null, No = n }); continue; }
                ok.Add(new Line { Path = s.Substring(0, e).Trim(), Value = s.Substring(e + 1).Trim(), No = n });
            }
            return ok;
        }

        public static void RevertAll()
        {
            // Restoring in reverse order brings back the true original when a field was written
            // more than once. For example, if X is 1, then set to 2, then to 3, the entries hold
            // Old 1 and Old 2; undoing sets 2 and then 1.
            for (int i = saved.Count - 1; i >= 0; i--)
            {
                var s = saved[i];
                if (s.Index >= 0) ((Array)s.Field.GetValue(s.Target)).SetValue(s.Old, s.Index);
                else s.Field.SetValue(s.Target, s.Old);
            }
            saved.Clear();
        }

        //<summary>Primeiro as regras gerais (viram a base dos derivados), depois os dados (armas/monstros/itens/buffs).</summary>
        public static List<string> Apply(List<Line> lines, bool rules, bool objects)
        {
            var errs = new List<string>();
            foreach (var ln in lines)
            {
                // These two checks report only on the rules pass. ApplyText runs Apply twice over
                // the same lines, so each such error appears once.
                if (ln.Value == null) { if (rules) errs.Add("linha " + ln.No + ": falta \"= valor\""); continue; }
                var p = ln.Path.Split('.');
                if (p.Length < 2) { if (rules) errs.Add("linha " + ln.No + ": caminho curto (" + ln.Path + ")"); continue; }
                // Lines in the regras group run only in the rules pass. Every other group, unknown
                // ones included, runs only in the objects pass, which is where an unknown group is
                // reported.
                if (p[0] == "regras" ? !rules : !objects) continue;
                try
                {
                    object target; int i;
                    switch (p[0])
                    {
                        // A null target stands for the static fields of Rules; the field name is
                        // p[1].
                        case "regras": target = null; i = 1; break;
                        case "armas":
                            WeaponFamily w;
                            if (!GameData.Weapons.TryGetValue(p[1], out w)) throw new Exception("arma desconhecida " + p[1]);
                            // A path needs at least four parts to reach a skill option or passive.
                            // With only three parts, a hab or pas segment is looked up as a field
                            // of the weapon itself.
                            if (p.Length >= 4 && p[2].StartsWith("hab", StringComparison.Ordinal)) { target = GameData.OptionByPath(w, p[2]); i = 3; }
                            else if (p.Length >= 4 && p[2].StartsWith("pas", StringComparison.Ordinal)) { target = GameData.PassiveByPath(w, p[2]); i = 3; }
                            else { target = w; i = 2; }
                            break;
                        case "monstros":
                            MobDef m;
                            if (!GameData.Mobs.TryGetValue(p[1], out m)) throw new Exception("monstro desconhecido " + p[1]);
                            target = m; i = 2; break;
                        case "itens":
                            var it = GameData.Item(p[1]);
                            if (it == null) throw new Exception("item desconhecido " + p[1]);
                            target = it; i = 2; break;
                        case "buffs":
                            BuffDef b;
                            if (!GameData.Buffs.TryGetValue(p[1], out b)) throw new Exception("efeito desconhecido " + p[1]);
                            target = b; i = 2; break;
                        default: throw new Exception("grupo desconhecido " + p[0] + " (use regras, armas, monstros, itens ou buffs)");
                    }
                    // For example, "itens.X = 1" has only two parts, so i is 2 and the line fails
                    // here.
                    if (i >= p.Length) throw new Exception("falta o nome do campo");
                    var t = target == null ? typeof(Rules) : target.GetType();
                    var f = t.GetField(p[i], (target == null ? BindingFlags.Static : BindingFlags.Instance) | BindingFlags.Public);
                    if (f == null) throw new Exception("campo desconhecido " + p[i] + " em " + t.Name);
                    // Const fields cannot be set through reflection, so they are rejected with a
                    // clear message.
                    if (f.IsLiteral) throw new Exception(p[i] + " é fixo no código (constante)");
                    // Arrays are handled before the IsInitOnly check, so the elements of a
                    // readonly array field can still be changed. Only non-array readonly fields
                    // are refused.
                    if (f.FieldType.IsArray)
                    {
                        if (i + 1 >= p.Length) throw new Exception(p[i] + " é uma lista: use " + ln.Path + ".N");
                        var arr = (Array)f.GetValue(target);
                        // For example, "regras.SeedBack.2 = 1" gives index 2. A segment that is
                        // not a number throws here and becomes that line's error.
                        int idx = int.Parse(p[i + 1], CultureInfo.InvariantCulture);
                        if (idx < 0 || idx >= arr.Length) throw new Exception("posição " + idx + " fora de " + p[i] + " (0–" + (arr.Length - 1) + ")");
                        // The value is converted before anything is saved, so a bad value leaves
                        // neither a saved entry nor a write.
                        var v = Convert(ln.Value, f.FieldType.GetElementType());
                        saved.Add(new Saved { Target = target, Field = f, Index = idx, Old = arr.GetValue(idx) });
                        arr.SetValue(v, idx);
                        continue;
                    }
                    if (f.IsInitOnly) throw new Exception(p[i] + " não pode ser trocado");
                    var val = Convert(ln.Value, f.FieldType);
                    saved.Add(new Saved { Target = target, Field = f, Old = f.GetValue(target) });
                    f.SetValue(target, val);
                }
                catch (Exception e) { errs.Add("linha " + ln.No + " (" + ln.Path + "): " + e.Message); }
            }
            return errs;
        }

        static object Convert(string s, Type t)
        {
            // Numbers use invariant culture, so decimals need a dot: "1.5" parses, "1,5" throws.
            if (t == typeof(float)) return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(int)) return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            // Bool parsing never fails. "1", "true" or "sim" in any case give true, and anything
            // else gives false.
            if (t == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("sim", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(string)) return s;
            throw new Exception("tipo " + t.Name + " não ajustável");
        }

        //<summary>Desfaz tudo, aplica o texto (regras, reconstrução, dados) e devolve os erros.</summary>
        public static List<string> ApplyText(string text, bool rebuild)
        {
            text = text ?? "";
            var ls = Parse(text);
            var errs = new List<string>();
            // Reverting first returns every field to its earlier value, so lines removed from the
            // text stop having an effect.
            RevertAll();
            errs.AddRange(Apply(ls, true, false));
            // The rebuild sits between the two passes. Data derived from Rules picks up the new
            // rule values, and object lines then overwrite the rebuilt objects.
            if (rebuild) GameData.Rebuild();
            errs.AddRange(Apply(ls, false, true));
            // Version moves only when the text differs, so reapplying the same text keeps it.
            if (text != Text) Version++;
            Text = text;
            return errs;
        }
    }
}
