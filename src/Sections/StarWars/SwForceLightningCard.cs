/*
 * Defines the stackable Force Lightning card, which changes no base stats. Its chain lightning on
 * block belongs to SwForceLightningEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwForceLightningCard : ComponentCard<SwForceLightningEffect> {
    protected override string Art { get { return "sw_lightning"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override bool AllowMultiple { get { return true; } }
    protected override string GetTitle() { return "Force Lightning"; }
    protected override string GetDescription() { return "Block: chain lightning arcs to foes near your aim, draining life."; }
    /// <summary>
    /// Damage is the base amount for one copy. Damage/Copy shows FlStackDamage through SwFmt.Share
    /// with a plus sign prepended here, describing what each extra copy adds.
    /// </summary>
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Damage", SwFmt.Num(SwCfg.FlDamage.Value)),
        S.Good("Damage/Copy", "+" + SwFmt.Share(SwCfg.FlStackDamage.Value)),
        S.Good("Cooldown", SwFmt.Secs(SwCfg.FlCooldown.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.EvilPurple;
    }
  }
}
