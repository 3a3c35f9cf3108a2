using UnityEngine;

namespace CrossverseCards.Cards
{
    /// <summary>Shorthand for the card-stat lines so the descriptions stay readable.</summary>
    internal static class S
    {
        // A positive stat line.
        internal static CardInfoStat Good(string stat, string amount)
        {
            return new CardInfoStat { positive = true, stat = stat, amount = amount, simepleAmount = CardInfoStat.SimpleAmount.notAssigned };
        }

        // A negative stat line.
        internal static CardInfoStat Bad(string stat, string amount)
        {
            return new CardInfoStat { positive = false, stat = stat, amount = amount, simepleAmount = CardInfoStat.SimpleAmount.notAssigned };
        }

        /// <summary>A card multiplier as the percentage it grants, signed: 1.2 reads "+20%", 0.9 reads "-10%".</summary>

        internal static string Pct(float multiplier)
        {
            float p = (multiplier - 1f) * 100f;
            // 1.2 gives "+20%", 0.9 gives "-10%" and 1 gives "+0%". A value just below 1, such as
            // 0.999, reads "-0%".
            return (p >= 0f ? "+" : "-") + Mathf.Abs(p).ToString("0") + "%";
        }
    }
}
