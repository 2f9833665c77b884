using System;
using System.Linq;

namespace Tides
{
    // Chat + Guilda: canais do jogador e limpeza do que entra no servidor
    public static class Social
    {
        public const int Local = 0;     // proximidade
        public const int Faction = 1;   // mesma facção
        public const int Party = 2;     // grupo
        public const int Guild = 3;     // guilda
        public const int Global = 4;    // mapa inteiro
        public const int Sys = 9;       // mensagem da casa (moderação)
        public const int ChatMax = 160;

        public const string ChatHelp = "/l local • /p grupo • /gu guilda • /g global • /f facção";

        // Recado mínimo entre cliques, por canal
        public static float ChatCooldown(int ch)
        {
            // Global waits 5 s, Faction 3 s and Local 1 s. Every other value, Party, Guild and Sys
            // included, falls to 0.5 s.
            return ch == Global ? 5f : ch == Faction ? 3f : ch == Local ? 1f : 0.5f;
        }

        public static string ChannelName(int ch)
        {
            return ch == Sys ? "Sistema" : ch == Global ? "Global" : ch == Guild ? "Guilda"
                : ch == Party ? "Grupo" : ch == Faction ? "Facção" : "Local";
        }

        /// <summary>
        /// Sys (9) lies outside 0..4, so this check rejects it along with any unknown number.
        /// </summary>
        public static bool IsChannel(int ch) { return ch >= Local && ch <= Global; }

        public static int ParseChannel(string token)
        {
            // A null token becomes empty and gets -1. Matching ignores case. "/g" is Global, while
            // Guild needs "/gu" and Party "/gr".
            switch ((token ?? "").ToLowerInvariant())
            {
                case "/l": case "/s": case "/local": return Local;
                case "/p": case "/gr": case "/grupo": case "/party": return Party;
                case "/gu": case "/guilda": case "/guild": return Guild;
                case "/g": case "/global": return Global;
                case "/f": case "/faccao": case "/facção": return Faction;
                // -1 means the token names no channel.
                default: return -1;
            }
        }

        // Texto que todo jogador vê: tira controle, quebra de linha E marcação
        // de cor (< some do balão, vira outra coisa; o balão liga/desliga
        // Rich Text e uma seta solta cortaria a mensagem inteira)
        public static string CleanChat(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(Math.Min(s.Length, ChatMax));
            var gap = false;
            foreach (var ch in s)
            {
                // The limit is checked before every character, so the output never exceeds ChatMax
                // chars.
                if (sb.Length >= ChatMax) break;
                // A run of whitespace or control chars becomes at most one space. It is dropped at
                // the start, because gap stays false while empty, and at the end, because the
                // space is only written before a visible char.
                if (char.IsControl(ch) || char.IsWhiteSpace(ch)) { gap = sb.Length > 0; continue; }
                // The pending space can take the last free slot, so the limit is checked again
                // before the character.
                if (gap) { sb.Append(' '); gap = false; if (sb.Length >= ChatMax) break; }
                // Angle brackets are swapped for look-alike chars, so a rich-text bubble never
                // sees a tag.
                sb.Append(ch == '<' ? '‹' : ch == '>' ? '›' : ch);
            }
            // Não sobra metade de um emoji/caractere raro cortado pelo limite
            if (sb.Length > 0 && char.IsHighSurrogate(sb[^1])) sb.Length--;
            return sb.ToString();
        }

        // Guilda: só letras do alfabeto e UM espaço entre palavras (nada de
        // números, símbolos ou controle) - tira as pontas também
        public static string CleanGuildName(string s)
        {
            // This only collapses runs of spaces and tabs into one space and trims the ends, e.g.
            // "  Mar   Azul " → "Mar Azul". Any other character passes through.
            return string.Join(" ", (s ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static bool ValidGuildName(string s)
        {
            // Length limits 3..20 apply to the string as given, before any cleaning.
            if (s == null || s.Length < GuildNameMin || s.Length > GuildNameMax) return false;
            // A name with extra or edge spaces, or any tab, fails here. It must already be in
            // cleaned form.
            if (s != CleanGuildName(s)) return false;
            foreach (var ch in s)
                if (!char.IsLetter(ch) && ch != ' ') return false;
            return true;
        }

        public const int GuildCost = 10000;
        public const int GuildMax = 50;
        public const int GuildNameMin = 3, GuildNameMax = 20;
        public const int TagMin = 2, TagMax = 4;

        // A tag: só letras, em maiúsculas
        public static string CleanTag(string s) { return (s ?? "").Trim().ToUpperInvariant(); }

        public static bool ValidTag(string s)
        {
            if (s == null || s.Length < TagMin || s.Length > TagMax) return false;
            // Lower-case input fails, so callers should pass CleanTag's result, e.g. "ab" → "AB".
            if (s != s.ToUpperInvariant()) return false;
            foreach (var ch in s) if (!char.IsLetter(ch)) return false;
            return true;
        }
    }
}
