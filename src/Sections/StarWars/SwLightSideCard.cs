/*
 * Defines the Light Side Mastery card. On pickup it sets a health multiplier from config; healing
 * and faster recharge are left to SwLightSideEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars {
  public class SwLightSideCard : ComponentCard<SwLightSideEffect> {
    protected override string Art { get { return "sw_lightside"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
      // Health comes from LiHealth, the same entry the Health line shows through S.Pct.
      stats.health = SwCfg.LiHealth.Value;
    }
    protected override string GetTitle() { return "Light Side Mastery"; }
    protected override string GetDescription() { return "Your Force powers heal you and recharge faster."; }
    protected override CardInfoStat[] GetStats() {
      // Force Heal is a flat amount formatted by SwFmt.Num with a plus sign added here. The
      // cooldown and health lines are multipliers shown through S.Pct.
      return new[] {
        S.Good("Force Heal", "+" + SwFmt.Num(SwCfg.LiHeal.Value)),
        S.Good("Force Cooldown", S.Pct(SwCfg.LiCooldown.Value)),
        S.Good("Health", S.Pct(SwCfg.LiHealth.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }
  }
}
