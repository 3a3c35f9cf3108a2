/*
 * Defines the Beskar Armor card, which can be taken more than once. On pickup it sets a health
 * multiplier from config. Its three stat lines are built from the same config entries. Bullet
 * handling is left to SwBeskarEffect, the type argument of its base class.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.StarWars {
  public class SwBeskarCard : ComponentCard<SwBeskarEffect> {
    protected override string Art { get { return "sw_beskar"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    /// <summary>
    /// Health reads the same config entry that the Health stat line shows, so the card text and the
    /// applied value stay in step.
    /// </summary>
    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
      stats.health = SwCfg.BkHealth.Value;
    }
    protected override bool AllowMultiple { get { return true; } }
    protected override string GetTitle() { return "Beskar Armor"; }
    protected override string GetDescription() { return "Bullets hit you softer, and some ricochet right back. Stacks."; }
    protected override CardInfoStat[] GetStats() {
      // Bullet Damage shows what remains after the reduction. The reduction is clamped to 0..1
      // first, so 0.25 is passed to S.Pct as 0.75 and 1.4 is passed as 0.
      return new[] {
        S.Good("Bullet Damage", S.Pct(1f - Mathf.Clamp01(SwCfg.BkReduction.Value))),
        S.Good("Ricochet", SwFmt.Share(SwCfg.BkRicochet.Value)),
        S.Good("Health", S.Pct(SwCfg.BkHealth.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.TechWhite;
    }
  }
}
