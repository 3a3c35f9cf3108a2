/*
 * Defines the cards for three fusions, each tied to its effect type through the CxCard generic
 * argument. Each card takes its title from CxFusions and uses a fixed art key and theme. Its stat
 * lines are built from CxCfg values when they are requested, so CxCfg.Bind must have run first.
 * Only the Senzu card also changes a character stat, raising health.
 */
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    // ───────────────────────────────── Adaptation Factor ──────────────────────
    // Every few hits from the same foe heal part of their damage back and can
    // shrug off that foe's next hit.
    public class CxAdaptCard : CxCard<CxAdaptEffect>
    {
        protected override string Art { get { return "cx_adapt"; } }

        /// <summary>
        /// The title is not written here; it comes from the Adapt entry in CxFusions.
        /// </summary>
        protected override string GetTitle() { return CxFusions.Adapt.Title; }

        protected override string GetDescription()
        {
            return "Every 3rd hit from a foe: heal it back and shrug off their next hit.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // AfHits is shown as at least 1 and AfHeal as a percent, so the defaults 3 and 0.6
            // give "3 hits" and "60%". The shrug-off line reads "1 hit" or "No" depending on
            // AfWard.
            return new CardInfoStat[]
            {
                CrossverseCards.Cards.S.Good("Wheel Turn", Mathf.Max(1, CxCfg.AfHits.Value).ToString() + " hits"),
                CrossverseCards.Cards.S.Good("Heal Back", CxFmt.Pct(CxCfg.AfHeal.Value)),
                CrossverseCards.Cards.S.Good("Shrug Off", CxCfg.AfWard.Value ? "1 hit" : "No")
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.PoisonGreen;
        }
    }

    // ────────────────────────────────── Vibranium Aias ───────────────────────
    // Block raises a ring of petals; each eats a bullet and flings a disc.
    public class CxAiasCard : CxCard<CxAiasEffect>
    {
        protected override string Art { get { return "cx_aias"; } }

        protected override string GetTitle() { return CxFusions.Aias.Title; }

        protected override string GetDescription()
        {
            return "Block: metal petals orbit you; each eats a bullet and flings a disc.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The petal count is shown clamped to 1..12, so 7 shows "7" and 20 shows "12". A
            // cooldown of 4 shows as "4s".
            return new CardInfoStat[]
            {
                CrossverseCards.Cards.S.Good("Petals", Mathf.Clamp(CxCfg.VaPetals.Value, 1, 12).ToString()),
                CrossverseCards.Cards.S.Good("Disc Damage", CxFmt.Num(CxCfg.VaDamage.Value)),
                CrossverseCards.Cards.S.Good("Cooldown", CxFmt.Secs(CxCfg.VaCooldown.Value))
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DefensiveBlue;
        }
    }

    // ───────────────────────────────────── Golden Senzu ───────────────────────
    // Extra max health; surviving a killing blow or a big heal while low sends
    // out a golden nova and readies the block.
    public class CxSenzuCard : CxCard<CxSenzuEffect>
    {
        protected override string Art { get { return "cx_senzu"; } }

        protected override string GetTitle() { return CxFusions.Senzu.Title; }

        protected override string GetDescription()
        {
            return "Survive a killing blow or heal big when low: golden nova, block ready.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // The health line adds a plus sign to the percent, so 0.2 gives "+20%". A nova damage
            // of 50 gives "50", and the block line reads "Refill" or "-".
            return new CardInfoStat[]
            {
                CrossverseCards.Cards.S.Good("Health", "+" + CxFmt.Pct(CxCfg.GsHealth.Value)),
                CrossverseCards.Cards.S.Good("Nova Damage", CxFmt.Num(CxCfg.GsDamage.Value)),
                CrossverseCards.Cards.S.Good("Block", CxCfg.GsRefill.Value ? "Refill" : "-")
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.FirepowerYellow;
        }

        /// <summary>
        /// Receives the gun, stat and block objects; this card changes only the health stat.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            // The bonus is clamped to 0..3 before being added to 1, so the default 0.2 gives 1.2
            // and a setting of 5 gives 4.
            stats.health = 1f + Mathf.Clamp(CxCfg.GsHealth.Value, 0f, 3f);
        }
    }
}
