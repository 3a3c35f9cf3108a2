/*
 * Defines the stackable Thermal Detonator card, which changes no base stats itself. The grenade
 * thrown on block belongs to SwDetonatorEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwDetonatorCard : ComponentCard<SwDetonatorEffect> {
    protected override string Art { get { return "sw_detonator"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override bool AllowMultiple { get { return true; } }
    protected override string GetTitle() { return "Thermal Detonator"; }
    protected override string GetDescription() { return "Block: lob a timed grenade that blasts a crater. Stacks: bigger blast."; }
    /// <summary>
    /// Each Td* value gets the formatter for its unit: a plain number for damage, a distance for
    /// radius and seconds for cooldown. The figures are the base config values and are not scaled
    /// by the number of copies held.
    /// </summary>
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Blast Damage", SwFmt.Num(SwCfg.TdDamage.Value)),
        S.Good("Radius", SwFmt.Dist(SwCfg.TdRadius.Value)),
        S.Good("Cooldown", SwFmt.Secs(SwCfg.TdCooldown.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DestructiveRed;
    }
  }
}
