/*
 * Defines the stackable Force Choke card, which changes no base stats itself. Holding an attacker
 * in place is left to SwForceChokeEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwForceChokeCard : ComponentCard<SwForceChokeEffect> {
    protected override string Art { get { return "sw_choke"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override bool AllowMultiple { get { return true; } }
    protected override string GetTitle() { return "Force Choke"; }
    protected override string GetDescription() { return "When an enemy hits you, the Force holds them in place. Stacks."; }
    /// <summary>
    /// Hold time and cooldown are formatted as seconds and damage as a plain number. All three come
    /// straight from the Fc* config entries and are not adjusted for extra copies.
    /// </summary>
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Hold", SwFmt.Secs(SwCfg.FcSeconds.Value)),
        S.Good("Damage", SwFmt.Num(SwCfg.FcDamage.Value)),
        S.Good("Cooldown", SwFmt.Secs(SwCfg.FcCooldown.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.EvilPurple;
    }
  }
}
