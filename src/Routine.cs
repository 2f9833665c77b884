/*
 * Definitions and helpers for challenges, achievements and the event agenda. Challenge and
 * achievement goals are derived from per-tier or per-step data. Routine supplies shared formatting
 * for them: singular and plural text, thousands separators, and clock times in minutes since
 * midnight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace Tides
{
    // ================= Fortes de zona ========================
    public sealed class FortDef { public string Zone, Name; public int Faction; public float X, Z; }

    public sealed class ChallengeDef
    {
        public string Id, Title, Text, Event, Needs = "", Icon = "";
        public int Count = 1, Weight = 10, Group, MinTier = 1;
        public float Scale;
        public bool Weekly;

        public int GoalFor(int tier)
        {
            // A meta é o Count, ESCALADA pelo tier
            var m = Rules.ChalTierMul[Math.Max(1, Math.Min(Rules.ChalTierMul.Length - 1, tier))];
            // For example, Count 10, Scale 0.5 and a multiplier of 2 give 10 * 1.5 = 15. Scale 0
            // keeps Count as it is, and the result is never below 1.
            return Math.Max(1, (int)Math.Round(Count * (1 + (m - 1) * Scale)));
        }

        public string TextFor(int goal) { return Routine.Plural(Text, goal); }
    }

    public sealed class AchDef
    {
        public string Id, Cat, Name, Title = "", Text, Counter, Needs = ""; public int[] Goals = { 1 };
        public bool First;
        /// <summary>
        /// In a multi-step achievement, the step index becomes a grade clamped to 0..2. A
        /// single-step achievement is always grade 2.
        /// </summary>
        public int Grade(int i) { return Goals.Length != 1 ? Math.Max(0, Math.Min(2, i)) : 2; }
        public int GoalFor(int i, int faction)
        {
            var g = Goals[Math.Max(0, Math.Min(Goals.Length - 1, i))];
            // A goal of 0 or less means "all zones" when Counter is "zones", which is the
            // faction's map count; otherwise it means 1.
            return g > 0 ? g : Counter == "zones" ? GameData.MapsFor(faction).Count : 1;
        }
        public string TextFor(int goal) { return Routine.Plural(Text, goal); }
    }

    // Medalha do personagem, pra aba Emblemas
    public sealed class AchMark { public string Title = "", Name = "", Note = ""; public int Points, Silver; public bool Glow; }

    // ================= Agenda ========================
    // dias por bits: qualquer dia = 0; senão soma os bits
    public sealed class AgendaDef
    {
        public string Id, Name, Text = "", Needs = "", Icon = "";
        public int Days, LeadMin, DurMin, WarnMin;
        public int[] At = new int[0];
        public bool Announce;
        /// <summary>
        /// Days 0 allows every day; otherwise bit 1 &lt;&lt; dow must be set. Since Mon = 1, dow 0
        /// is Monday and dow 6 (Sunday) tests 64.
        /// </summary>
        public bool OnDay(int dow) { return Days == 0 || (Days & (1 << dow)) != 0; }
    }

    public static class Routine
    {
        public const int Daily = 0, Weekly = 1;
        public const int Warn = 0, Start = 1, End = 2;
        // Bits dos dias: segunda = 1, terça = 2 ... domingo = 64
        public const int Mon = 1, Tue = 2, Wed = 4, Thu = 8, Fri = 16, Sat = 32, Sun = 64;

        public static readonly string[] GroupName = { "Combate", "Coleta e ofício", "Variado", "PvP" };
        public static readonly string[] GradeName = { "bronze", "prata", "ouro" };
        // 4º degrau: só o visual; a pontuação AchPoints segue com 3 tons
        public static readonly string[] GradeIcon = { "ic_medal_bronze", "ic_medal_silver", "ic_medal_gold", "ic_medal_platinum" };
        public static readonly string[] GradeHex = { "cd8c52", "c9d3de", "f2c75c" };
        public static readonly string[] CatId = { "combat", "dungeon", "gather", "craft", "pvp", "explore", "social", "economy" };
        public static readonly string[] CatName = { "Combate", "Masmorras", "Coleta e fazenda", "Ofícios", "PvP e guerra", "Exploração", "Social e rotina", "Economia" };
        public static readonly string[] DowShort = { "seg", "ter", "qua", "qui", "sex", "sáb", "dom" };

        public static string Plural(string text, int n)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var bar = text.IndexOf('|');
            // Text before the first '|' is used when n is 1, and the rest otherwise. For example,
            // "{n} lobo|{n} lobos" with 3 gives "3 lobos". Text without a bar is used for any n.
            var pick = bar < 0 ? text : (n == 1 ? text.Substring(0, bar) : text.Substring(bar + 1));
            return pick.Replace("{n}", Num(n));
        }

        // Só quando for imprimir pro jogador
        public static string Num(long n) { return n.ToString("N0", CultureInfo.InvariantCulture).Replace(',', '.'); }

        public static string Hhmm(int min)
        {
            // The double modulo wraps negative values and values past a day into 0..1439, so -30
            // gives "23:30" and 1500 gives "01:00".
            min = ((min % 1440) + 1440) % 1440;
            return (min / 60).ToString("00") + ":" + (min % 60).ToString("00");
        }

        public static int ParseTime(string hhmm)
        {
            var p = (hhmm ?? "").Trim().Split(':');
            int h, m = 0;
            if (p.Length == 0 || !int.TryParse(p[0], out h)) return -1;
            if (p.Length > 1 && !int.TryParse(p[1], out m)) return -1;
            // Returns minutes since midnight, or -1 when the text is invalid. "7" gives 420 and
            // "07:30" gives 450, while "24:00" is rejected. Parts after the second colon are
            // ignored.
            return h < 0 || h > 23 || m < 0 || m > 59 ? -1 : h * 60 + m;
        }

        public static int Points(AchDef d, int done)
        {
            // cada degrau tem a sua nota, igual às medalhas
            var pts = 0;
            // Each completed step adds the points for its grade, and steps beyond the number of
            // goals add nothing.
            for (var i = 0; i < done && i < d.Goals.Length; i++) pts += Rules.AchPoints[d.Grade(i)];
            return pts;
        }

        public static string CatLabel(string cat)
        {
            var i = Array.IndexOf(CatId, cat);
            // An unknown category id is shown as it is.
            return i >= 0 ? CatName[i] : cat;
        }
    }

    // ================= Questes diárias/semanais (sorteadas, progresso por personagem) =================
    [Serializable] public class ChalItem { public string Id = ""; public int Prog, Goal; public bool Done, Claimed; }

    [Serializable] public class ChalState { public int Period, Tier, Rerolls; public bool Chest; public float ResetAt; public List<ChalItem> Items = new List<ChalItem>(); }

    // ===================== Conquistas e títulos ======================
    [Serializable]
    public class AchItem { public string Id = ""; public int Val, Tier; }

    [Serializable]
    public class AchView
    {
        public int Ver, Pts; public string Title = "";
        public List<AchItem> Items = new List<AchItem>();
        public List<string> Titles = new List<string>();
        public List<int> Marks = new List<int>();
        public List<string> Firsts = new List<string>();
    }

    // ================= Agenda de eventos (visão do cliente) ======================
    [Serializable] public class AgendaItem { public string Id = "", Name = "", Text = "", Time = "", Day = "", Icon = ""; public int State, StartMin; public float At; }

    [Serializable]
    public class AgendaView
    {
        public int Ver, NowMin; public float DayResetAt, WeekResetAt; public string Clock = "", Date = "";
        public List<AgendaItem> Today = new List<AgendaItem>();
        public List<AgendaItem> Next = new List<AgendaItem>();
        public List<string> Prizes = new List<string>();
    }

}
