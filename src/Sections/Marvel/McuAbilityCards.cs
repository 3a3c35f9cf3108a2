/*
 * Seven card classes share one pattern: each derives from ComponentCard with a Marvel ability type
 * and overrides its art key, the "MARVEL" section, rarity, title, description, stat rows and theme
 * colour. The Arc Reactor, Healing Factor and Infinity Gauntlet cards also override Stats to write
 * values read from McuCfg onto the gun, block or character stats. The stat rows read the same
 * McuCfg entries, so card text follows the configuration. Arc Reactor, Spider-Sense and Healing
 * Factor return true for AllowMultiple; the other four leave it at the base class value.
 */
using CrossverseCards.Cards;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel {

	// ===================== MARVEL: ABILITY CARDS =====================
	// Unique character effects packaged as cards:
	// each card attaches a Marvel ability component and tunes a few things.

	// ---------------------------------- TONY STARK -----------------------------

	/// <summary>Uncommon: Stark's arc reactor. Faster block/gun + a recharging shield.</summary>
	public class McuReactorCard : ComponentCard<McuArcReactor> {

		protected override string Art { get { return "mcu_reactor"; } }
		protected override string Section { get { return "MARVEL"; } }
		protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }

		/// <summary>
		/// Both values come from config. The block cooldown multiplier is assigned directly. The
		/// fire rate is turned into attackSpeed by taking its reciprocal. For example, a setting of
		/// 2 gives attackSpeed 0.5, and a setting of 0.5 gives attackSpeed 2.
		/// </summary>
		protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
			block.cdMultiplier = McuCfg.ArBlockCd.Value;    // mult: lower = faster block
			gun.attackSpeed = 1f / FireRate;                 // higher fire rate
		}

		/// <summary>
		/// Stats and GetStats both read this clamped value, so the "Fire Rate" row shows the rate
		/// that is actually applied. The 0.5 to 3 range keeps 1/FireRate between 2 and about 0.33,
		/// and it prevents a division by zero when the config holds 0. A setting of 5 is applied
		/// and shown as 3.
		/// </summary>
		private static float FireRate {
			get { return UnityEngine.Mathf.Clamp(McuCfg.ArFireRate.Value, 0.5f, 3f); }
		}

		/// <summary>
		/// Returning true matches the "Stacks." promise in the description.
		/// </summary>
		protected override bool AllowMultiple { get { return true; } }

		protected override string GetTitle() { return "Arc Reactor"; }
		protected override string GetDescription() { return "Faster block and gun, wider repulsors, a recharging shield. Stacks."; }
		protected override CardInfoStat[] GetStats() {
			return new[] {
				S.Good("Block Cooldown", S.Pct(McuCfg.ArBlockCd.Value)),
				S.Good("Shield", "+" + McuFmt.Num(McuCfg.ArShield.Value)),
				S.Good("Fire Rate", S.Pct(FireRate))
			};
		}
		protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
	}

	/// <summary>Uncommon: spider sense. Dodge incoming shots for a speed burst.</summary>
	public class McuSenseCard : ComponentCard<McuSpiderSense> {

		protected override string Art { get { return "mcu_sense"; } }
		protected override string Section { get { return "MARVEL"; } }
		protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }

		protected override bool AllowMultiple { get { return true; } }

		protected override string GetTitle() { return "Spider-Sense"; }
		protected override string GetDescription() { return "A bullet about to hit you? You sense it, sidestep and speed up."; }
		/// <summary>
		/// These rows only display config values. The third row formats SsStackCd with McuFmt.Less,
		/// under a label that ties it to each extra copy of the card.
		/// </summary>
		protected override CardInfoStat[] GetStats() {
			return new[] {
				S.Good("Speed", S.Pct(McuCfg.SsSpeed.Value)),
				S.Good("Cooldown", McuFmt.Secs(McuCfg.SsCooldown.Value)),
				S.Good("Cooldown/Copy", McuFmt.Less(McuCfg.SsStackCd.Value))
			};
		}
		protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
	}

	/// <summary>Stormbreaker: Mjolnir flies faster, its lightning chains between foes.</summary>
	public class McuStormCard : ComponentCard<McuStormbreaker> {

		protected override string Art { get { return "mcu_storm"; } }
		protected override string Section { get { return "MARVEL"; } }
		protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }

		protected override string GetTitle() { return "Stormbreaker"; }
		protected override string GetDescription() { return "Mjolnir flies faster. Its lightning grows into a chaining storm."; }
		/// <summary>
		/// Only the Chains row is clamped, to 0 through 8, before it becomes text. A setting of 12
		/// displays as "8" and a negative setting displays as "0".
		/// </summary>
		protected override CardInfoStat[] GetStats() {
			return new[] {
				S.Good("Lightning", "+" + McuFmt.Num(McuCfg.SbBoltDamage.Value)),
				S.Good("Bolt Radius", S.Pct(McuCfg.SbRadiusMult.Value)),
				S.Good("Chains", Mathf.Clamp(McuCfg.SbChains.Value, 0, 8).ToString())
			};
		}
		protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
	}

	/// <summary>Wolverine: rapid regeneration after a short grace period without hits.</summary>
	public class McuHealingCard : ComponentCard<McuHealingFactor> {

		protected override string Art { get { return "mcu_healing"; } }
		protected override string Section { get { return "MARVEL"; } }
		protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }

		/// <summary>
		/// Health is assigned from HfHealth. The "Health" row in GetStats formats that same value,
		/// so the effect and the text stay in step.
		/// </summary>
		protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
			stats.health = McuCfg.HfHealth.Value;
		}

		protected override bool AllowMultiple { get { return true; } }

		protected override string GetTitle() { return "Healing Factor"; }
		protected override string GetDescription() { return "Regenerate fast once you stop taking damage for a moment. Stacks."; }
		protected override CardInfoStat[] GetStats() {
			return new[] {
				S.Good("Regen", "+" + McuFmt.Pct(McuCfg.HfFast.Value) + "/s"),
				S.Good("After", McuFmt.Secs(McuCfg.HfDelay.Value)),
				S.Good("Health", S.Pct(McuCfg.HfHealth.Value))
			};
		}
		protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
	}

	/// <summary>Unibeam: a combo move, block fires one huge chest beam.</summary>
	public class McuUnibeamCard : ComponentCard<McuUnibeam> {

		protected override string Art { get { return "mcu_unibeam"; } }
		protected override string Section { get { return "MARVEL"; } }
		protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }

		protected override string GetTitle() { return "Unibeam"; }
		protected override string GetDescription() { return "Combo: block fires one huge chest beam. Hits refill your shield."; }
		/// <summary>
		/// The shield refill is clamped to 0..1 before McuFmt.Pct formats it. A setting of 1.3 is
		/// therefore shown as a full refill rather than more than 100%.
		/// </summary>
		protected override CardInfoStat[] GetStats() {
			return new[] {
				S.Good("Beam Damage", S.Pct(McuCfg.UbDamageMult.Value)),
				S.Good("Beam Width", S.Pct(McuCfg.UbWidthMult.Value)),
				S.Good("Shield/Hit", "+" + McuFmt.Pct(Mathf.Clamp01(McuCfg.UbShieldRefill.Value)))
			};
		}
		protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
	}

	/// <summary>Thor: a combo move, block hurls hammer and axe at once.</summary>
	public class McuTwinStormCard : ComponentCard<McuTwinStorm> {

		protected override string Art { get { return "mcu_twinstorm"; } }
		protected override string Section { get { return "MARVEL"; } }
		protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }

		protected override string GetTitle() { return "Twin Storm"; }
		protected override string GetDescription() { return "Combo: block hurls hammer AND axe at once, both calling lightning."; }
		protected override CardInfoStat[] GetStats() {
			// The "Weapons" row is the fixed text "2". The spread setting is clamped to 0..60 and
			// then doubled for display. A setting of 25 shows 50°, and a setting of 90 is clamped
			// to 60 and shows 120°.
			return new[] {
				S.Good("Weapons", "2"),
				S.Good("Spread", McuFmt.Num(Mathf.Clamp(McuCfg.TwSpread.Value, 0f, 60f) * 2f) + "°"),
				S.Good("Cooldown", McuFmt.Secs(McuCfg.TwCooldown.Value))
			};
		}
		protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.NatureBrown; }
	}

	// ---------------------------------- THANOS ----------------------------------

	/// <summary>Thanos: Infinity Gauntlet. Block snaps every foe once per point.</summary>
	public class McuGauntletCard : ComponentCard<McuGauntlet> {

		protected override string Art { get { return "mcu_gauntlet"; } }
		protected override string Section { get { return "MARVEL"; } }
		protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }

		/// <summary>
		/// This card writes two config values, the damage and health values, onto the gun and the
		/// character stats. The "Damage" and "Health" rows format the same two values.
		/// </summary>
		protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
			gun.damage = McuCfg.IgDamage.Value;
			stats.health = McuCfg.IgHealth.Value;
		}

		protected override string GetTitle() { return "Infinity Gauntlet"; }
		/// <summary>
		/// The description and the "Enemy Health" row both apply Clamp01 to IgFraction before
		/// formatting, so they always show the same figure. A setting of 1.5 is shown as the full
		/// health.
		/// </summary>
		protected override string GetDescription() {
			return "Once per point, block to snap: every foe loses " + McuFmt.Pct(Mathf.Clamp01(McuCfg.IgFraction.Value)) + " of their health.";
		}
		protected override CardInfoStat[] GetStats() {
			return new[] {
				S.Good("Enemy Health", "-" + McuFmt.Pct(Mathf.Clamp01(McuCfg.IgFraction.Value))),
				S.Good("Damage", S.Pct(McuCfg.IgDamage.Value)),
				S.Good("Health", S.Pct(McuCfg.IgHealth.Value))
			};
		}
		protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
	}
}
