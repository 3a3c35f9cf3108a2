/*
 * Defines the Dark Side Mastery card, which changes no base stats itself and hands its behaviour
 * to SwDarkSideEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwDarkSideCard : ComponentCard<SwDarkSideEffect> {
    protected override string Art { get { return "sw_darkside"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override string GetTitle() { return "Dark Side Mastery"; }
    protected override string GetDescription() { return "Your Force powers hit harder and drain life. Your saber turns red."; }
    /// <summary>
    /// The three lines read the Da* config entries each time GetStats runs. Life Drain goes through
    /// SwFmt.Share, while damage and launch go through S.Pct. The numbers are the configured base
    /// values, not anything measured from the effect.
    /// </summary>
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Force Damage", S.Pct(SwCfg.DaDamage.Value)),
        S.Good("Life Drain", SwFmt.Share(SwCfg.DaLifesteal.Value)),
        S.Good("Force Launch", S.Pct(SwCfg.DaLaunch.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DestructiveRed;
    }
  }
}
