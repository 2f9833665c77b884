/*
 * Maps faction numbers to display names, a capital city key and the enemy faction.
 */
namespace Tides
{
    // Facções: nomes, capital e inimiga.
    public static class Fac
    {
        public const int None = 0, Pirates = 1, Elves = 2;

        public static string Name(int f)
        {
            switch (f)
            {
                case Elves: return "Aliança de Sylvaris";
                case Pirates: return "Irmandade da Maré Negra";
            }
            // Any value other than Elves or Pirates, None included, gets the neutral name.
            return "Neutro";
        }

        public static string Short(int f)
        {
            switch (f)
            {
                case Elves: return "Sylvaris";
                case Pirates: return "Maré Negra";
            }
            return "Neutro";
        }

        /// <summary>
        /// Only Pirates maps to "porto", and every other value gets "elarion"; Enemy likewise
        /// returns Pirates for every value other than Pirates.
        /// </summary>
        public static string Capital(int f) { return f == Pirates ? "porto" : "elarion"; }

        public static int Enemy(int f) { return f == Pirates ? Elves : Pirates; }
    }
}
