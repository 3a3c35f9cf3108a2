using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  /// <summary>
  /// This card is gated behind Lightsaber in StarWarsSection. It fires only while the block is
  /// recharging.
  /// </summary>
  public class SwSaberThrowCard : ComponentCard<SwSaberThrowEffect> {
    protected override string Art { get { return "sw_saberthrow"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override string GetTitle() { return "Saber Throw"; }
    protected override string GetDescription() { return "Press block while it recharges to hurl your saber. It flies back."; }
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Throw Damage", SwFmt.Num(SwCfg.StDamage.Value)),
        S.Good("Range", SwFmt.Num(SwCfg.StRange.Value)),
        S.Good("Cooldown", SwFmt.Secs(SwCfg.StCooldown.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }
  }
}
