using System;

namespace Tides
{
    // Ouro da conta: taxa do mercado de ouro e pacotes de Premium comprados com ouro.
    public static class GoldRules
    {
        /// <summary>The gold market fee: 3% of the silver, paid by whoever sells the gold.</summary>
        public const int FeePermille = 30;
        /// <summary>
        /// Rounded up, at least 1 on any trade, so small trades still pay; nothing trades for 0.
        /// </summary>
        public static int Fee(long silver) => silver <= 0 ? 0 : (int)Math.Max(1L, (silver * FeePermille + 999L) / 1000L);

        /// <summary>Premium packs, the same day counts as the Premium seals; PremiumGold[i] buys PremiumDays[i].</summary>
        public static readonly int[] PremiumDays = { 3, 7, 30 };
        public static readonly int[] PremiumGold = { 150, 315, 1200 };

        /// <summary>Saving per day against the smallest pack: 7 days is 10% off, 30 days 20%. Unknown counts give 0.</summary>
        public static float PremiumDiscount(int days)
        {
            int i = Array.IndexOf(PremiumDays, days);
            if (i <= 0) return 0f;
            return 1f - (PremiumGold[i] / (float)days) / (PremiumGold[0] / (float)PremiumDays[0]);
        }
    }
}
