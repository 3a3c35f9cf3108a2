/*
 * Defines the stackable Kyber Crystal card. On pickup it sets a block cooldown multiplier; its
 * saber effects belong to SwKyberEffect.
 */
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.StarWars {
  public class SwKyberCard : ComponentCard<SwKyberEffect> {
    protected override string Art { get { return "sw_kyber"; } }
    protected override string Section { get { return StarWarsSection.Name; } }
    protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    /// <summary>
    /// Only the block cooldown is applied here. The saber damage and reach shown on the card are
    /// not set by this method.
    /// </summary>
    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
      block.cdMultiplier = SwCfg.KyBlockCd.Value;
    }
    protected override bool AllowMultiple { get { return true; } }
    protected override string GetTitle() { return "Kyber Crystal"; }
    protected override string GetDescription() { return "A focusing crystal: your saber burns hotter and longer. Stacks."; }
    protected override CardInfoStat[] GetStats() {
      // Block Cooldown shows the same KyBlockCd value that Stats writes into the block's cooldown
      // multiplier, so the two cannot drift apart.
      return new[] {
        S.Good("Saber Damage", S.Pct(SwCfg.KyDamage.Value)),
        S.Good("Saber Reach", S.Pct(SwCfg.KyReach.Value)),
        S.Good("Block Cooldown", S.Pct(SwCfg.KyBlockCd.Value))
      };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() {
      return CardThemeColor.CardThemeColorType.ColdBlue;
    }
  }
}
