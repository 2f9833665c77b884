using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tides
{
    // Regras do contrato de conta (cadastro, e-mail) e estados de corpo conhecidos.
    public static class Proto
    {
        /// <summary>
        /// Buff ids that show on the body (Ent.B); GameData's builds add to it.
        /// </summary>
        public static readonly HashSet<string> BodyStates = new HashSet<string>();

        static readonly Regex emailRx = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        /// <summary>Trimmed and lower-case; null gives "".</summary>
        public static string CleanEmail(string e) => (e ?? "").Trim().ToLowerInvariant();

        /// <summary>Trimmed, with runs of spaces collapsed to one; null gives "".</summary>
        public static string CleanName(string n) => Regex.Replace((n ?? "").Trim(), @"\s+", " ");

        /// <summary>One @, a dot in the domain, no spaces, at most 254 characters (after cleaning).</summary>
        public static bool ValidEmail(string e)
        {
            e = CleanEmail(e);
            return e.Length <= 254 && emailRx.IsMatch(e);
        }

        /// <summary>2 to 40 characters of letters, with spaces, apostrophes, hyphens and dots between them.</summary>
        public static bool ValidFullName(string n)
        {
            n = CleanName(n);
            return n.Length >= 2 && n.Length <= 40 && n.Count(char.IsLetter) >= 2
                   && n.All(c => char.IsLetter(c) || c == ' ' || c == '\'' || c == '-' || c == '.');
        }

        /// <summary>"joao@x.com" shows as "j***@x.com"; text without @ comes back as is.</summary>
        public static string MaskEmail(string e)
        {
            e ??= "";
            int at = e.IndexOf('@');
            return at <= 0 ? e : e[0] + "***" + e.Substring(at);
        }
    }
}
