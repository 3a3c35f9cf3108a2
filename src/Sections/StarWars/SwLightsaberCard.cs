/*
 * Defines the Lightsaber card, which changes no base stats. Swinging and reflecting are left to
 * SwLightsaberEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwLightsaberCard : ComponentCard<SwLightsaberEffect> {
    protected override string Art { get { return "sw_lightsaber"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override string GetTitle() { return "Lightsaber"; }
    protected override string GetDescription() { return "Block: swing a lightsaber that cuts foes and reflects bullets back."; }
    protected override CardInfoStat[] GetStats() {
      // Reach is shown as a distance and cut damage as a plain number. The reflect multiplier goes
      // through SwFmt.Share as a proportion of the incoming bullet.
      return new[] {
        S.Good("Cut Damage", SwFmt.Num(SwCfg.LsDamage.Value)),
        S.Good("Reach", SwFmt.Dist(SwCfg.LsReach.Value)),
        S.Good("Reflect Dmg", SwFmt.Share(SwCfg.LsReflectMult.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }
  }
}
