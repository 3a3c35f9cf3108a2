/*
 * Derives stack strength from the cards a player holds. Count tallies cards whose name matches a
 * title exactly, and Copies clamps that tally. Linear and Pow turn the clamped count into additive
 * or compounding multipliers.
 */
using UnityEngine;

namespace CrossverseCards.Sections.Matrix
{
    internal static class MxStack
    {
        internal static int Count(Player p, string title)
        {
            if (p == null || p.data == null || p.data.currentCards == null)
            {
                return 0;
            }
            int n = 0;
            foreach (CardInfo c in p.data.currentCards)
            {
                if (c != null && c.cardName == title)
                {
                    n = n + 1;
                }
            }
            return n;
        }

        /// <summary>
        /// The result is clamped to 1..max(1, cap), so zero copies still count as one; with a cap
        /// of 3, five copies give 3.
        /// </summary>
        internal static int Copies(Player p, string title, int cap)
        {
            return Mathf.Clamp(Count(p, title), 1, Mathf.Max(1, cap));
        }

        /// <summary>
        /// A negative per acts as 0; with per 0.5 and three copies, the result is 1 + 0.5 × 2 = 2.
        /// </summary>
        internal static float Linear(Player p, string title, int cap, float per)
        {
            return 1f + Mathf.Max(0f, per) * (Copies(p, title, cap) - 1);
        }

        /// <summary>
        /// The multiplier is clamped to 0.05–1, so the result never exceeds 1; 0.8 with three
        /// copies gives 0.8² = 0.64.
        /// </summary>
        internal static float Pow(Player p, string title, int cap, float mult)
        {
            return Mathf.Pow(Mathf.Clamp(mult, 0.05f, 1f), Copies(p, title, cap) - 1);
        }

        internal static bool BulletTime(Player p)
        {
            return p != null && p.GetComponent<MxBulletTime>() != null;
        }
    }
}
