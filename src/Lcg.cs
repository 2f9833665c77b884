/*
 * Deterministic xorshift generator that gives repeatable floats and ints from an integer seed.
 */
namespace Tides
{
    // Gerador determinístico (xorshift) para sorteios reproduzíveis por semente.
    public sealed class Lcg
    {
        uint s;

        public Lcg(int seed) { s = unchecked((uint)seed * 2654435761u + 12345u); }

        public uint NextU()
        {
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            return s;
        }

        /// <summary>
        /// The low 24 bits divided by 2^24 give a value in [0, 1).
        /// </summary>
        public float Next() { return (NextU() & 0xFFFFFFu) / 16777216f; }

        public float Range(float a, float b) { return a + (b - a) * Next(); }

        /// <summary>
        /// Truncates, so results run from a to bExclusive − 1: Int(3, 7) with Next = 0.5 gives 5.
        /// </summary>
        public int Int(int a, int bExclusive) { return a + (int)(Next() * (bExclusive - a)); }
    }
}
