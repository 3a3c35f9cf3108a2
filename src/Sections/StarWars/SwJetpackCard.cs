/*
 * Defines the Jetpack card, which changes no base stats. Flight while jump is held in mid-air is
 * left to SwJetpackEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwJetpackCard : ComponentCard<SwJetpackEffect> {
    protected override string Art { get { return "sw_jetpack"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override string GetTitle() { return "Jetpack"; }
    protected override string GetDescription() { return "Hold jump in mid-air to fly. Fuel refills on the ground."; }
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Fuel", SwFmt.Secs(SwCfg.JpFuel.Value)),
        S.Good("Rise Speed", SwFmt.Num(SwCfg.JpRise.Value)),
        S.Good("Ground Refill", SwCfg.JpRefill.Value.ToString("0.#") + "/s")
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.TechWhite;
    }
  }
}
