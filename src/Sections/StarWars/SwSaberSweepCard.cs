/*
 * Defines the Force Saber Sweep combo card, which changes no base stats and relies on
 * SwSaberSweepEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwSaberSweepCard : ComponentCard<SwSaberSweepEffect> {
    protected override string Art { get { return "sw_sabersweep"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override string GetTitle() { return "Force Saber Sweep"; }
    protected override string GetDescription() { return "Combo: one block swings your saber AND unleashes a Force Push."; }
    protected override CardInfoStat[] GetStats() {
      // The cooldown shown is the raw SsCooldown. SwSaberSweepEffect floors the cooldown it
      // actually uses at 0.3 s, so a config value of 0.1 shows 0.1 here but acts as 0.3.
      return new[] {
        S.Good("Saber Reach", S.Pct(SwCfg.SsReach.Value)),
        S.Good("Push Power", S.Pct(SwCfg.SsPushPower.Value)),
        S.Good("Cooldown", SwFmt.Secs(SwCfg.SsCooldown.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }
  }
}
