/*
 * Defines the stackable Force Pull card, which changes no base stats. The pull triggered by
 * damaging an enemy is left to SwForcePullEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwForcePullCard : ComponentCard<SwForcePullEffect> {
    protected override string Art { get { return "sw_forcepull"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override bool AllowMultiple { get { return true; } }
    protected override string GetTitle() { return "Force Pull"; }
    protected override string GetDescription() { return "Damaging an enemy yanks them toward you with the Force. Stacks."; }
    /// <summary>
    /// PlStackCd is read as the share of cooldown that remains per copy, clamped to 0..1. One minus
    /// it is shown with a minus sign, so 0.8 reads as a cut of 0.2 through SwFmt.Share, and 1.5
    /// shows as a cut of 0.
    /// </summary>
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Pull Speed", SwFmt.Num(SwCfg.PlSpeed.Value)),
        S.Good("Cooldown", SwFmt.Secs(SwCfg.PlCooldown.Value)),
        S.Good("Cooldown/Copy", "-" + SwFmt.Share(1f - UnityEngine.Mathf.Clamp01(SwCfg.PlStackCd.Value)))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }
  }
}
