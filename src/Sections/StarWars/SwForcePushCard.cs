/*
 * Defines the stackable Force Push card. On pickup it sets gun knockback from a clamped config
 * value and shows that same value. The blocking wave is left to SwForcePushEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnityEngine;

namespace CrossverseCards.Sections.StarWars {
  public class SwForcePushCard : ComponentCard<SwForcePushEffect> {
    protected override string Art { get { return "sw_forcepush"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    protected override bool AllowMultiple { get { return true; } }

    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
      // Gun knockback uses the clamped property rather than the raw config value, so the shot push
      // matches the Bullet Push line.
      gun.knockback = Knockback;
    }

    /// <summary>
    /// Clamped to 0.5..4, so a config value of 10 becomes 4 and 0.1 becomes 0.5 in both the applied
    /// stat and the card text.
    /// </summary>
    private static float Knockback { get { return Mathf.Clamp(SwCfg.FpGunKnockback.Value, 0.5f, 4f); } }

    protected override string GetTitle() { return "Force Push"; }
    protected override string GetDescription() { return "Block: a Force wave hurls foes and their bullets away. Shots push too."; }
    protected override CardInfoStat[] GetStats() {
      return new[] {
        S.Good("Bullet Push", S.Pct(Knockback)),
        S.Good("Power/Copy", "+" + SwFmt.Share(SwCfg.FpStackPower.Value)),
        S.Good("Cooldown", SwFmt.Secs(SwCfg.FpCooldown.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.DefensiveBlue;
    }
  }
}
