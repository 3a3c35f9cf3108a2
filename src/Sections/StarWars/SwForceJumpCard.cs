/*
 * Defines Force Jump as a stackable card that changes only base stats. On pickup it writes extra
 * jumps, jump height and gravity from config into the player's stat modifiers.
 */
using CrossverseCards.Cards;
using UnityEngine;

namespace CrossverseCards.Sections.StarWars {
  // Force Jump: generic stats only, no component.
  public class SwForceJumpCard : StatCard {
    protected override string Art { get { return "sw_forcejump"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Common; } }

    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
      // Jumps are clamped to 0..5 here and again in GetStats, so a config value of 8 is both
      // applied and shown as 5, and a negative one as 0. Height and gravity pass through
      // unclamped.
      stats.numberOfJumps = Mathf.Clamp(SwCfg.FjJumps.Value, 0, 5);
      stats.jump = SwCfg.FjHeight.Value;
      stats.gravity = SwCfg.FjGravity.Value;
    }
    protected override bool AllowMultiple { get { return true; } }

    protected override string GetTitle() { return "Force Jump"; }
    protected override string GetDescription() { return "Per copy: an extra jump, higher leaps and softer falls."; }
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Jumps", "+" + Mathf.Clamp(SwCfg.FjJumps.Value, 0, 5)),
        S.Good("Jump Height", S.Pct(SwCfg.FjHeight.Value)),
        S.Good("Gravity", S.Pct(SwCfg.FjGravity.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.ColdBlue;
    }
  }
}
