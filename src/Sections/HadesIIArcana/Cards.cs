/*
 * Defines the cards of one section in two kinds. ArcCard<T> cards call Ensure<T> on the player
 * when picked and do nothing when removed. ArcStatCard cards instead write stat values in Stats.
 * Each concrete card supplies an art key, a rarity, whether it stacks, a title, a description and
 * stat lines. The numbers in that text are read from ArcCfg each time they are built, so the
 * display follows the current config. Several cards share one component type: Moon Water, Total
 * Eclipse, Wolf Howl and Selene all name ArcHexCaster, and the Staff and Circe cards both name
 * ArcStaff.
 */
using System.Linq;
using CrossverseCards.Cards;
using UnityEngine;

namespace CrossverseCards.Sections.HadesIIArcana
{
    /// <summary>Arcana: a card that adds its component to the player.</summary>
    public abstract class ArcCard<T> : XVCard where T : Component
    {
        /// <summary>
        /// Section label shared by every card derived from this class.
        /// </summary>
        protected override string Section => "HADES II ARCANA";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // A null player is skipped; otherwise the component type T is passed to Ensure for
            // this player.
            if (player != null) Ensure<T>(player);
        }
        /// <summary>
        /// Removal leaves the player untouched.
        /// </summary>
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
    }

    /// <summary>Arcana: a stat-only boon.</summary>
    public abstract class ArcStatCard : StatCard
    {
        /// <summary>
        /// Same section label as ArcCard, for the stat-only cards.
        /// </summary>
        protected override string Section => "HADES II ARCANA";
    }

    /// <summary>The Wayward Son: wounds close by themselves.</summary>
    public class ArcWaywardCard : ArcStatCard
    {
        protected override string Art => "arc_wayward";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Common;
        /// <summary>
        /// Stacks, so each extra copy applies Stats again.
        /// </summary>
        protected override bool AllowMultiple => true;
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            // Regen comes from the config with a floor of 0.
            stats.regen = Mathf.Max(0f, ArcCfg.WsRegen.Value);
            // Health is 1 plus the configured fraction, so WsHealth 0.25 gives 1.25 and a negative
            // value gives 1.
            stats.health = 1f + Mathf.Max(0f, ArcCfg.WsHealth.Value);
        }
        protected override string GetTitle() => "The Wayward Son";
        protected override string GetDescription() =>
            "Arcana. Your wounds close on their own. Stacks.";
        /// <summary>
        /// Regen is shown as a number per second, and health as a percentage of the config
        /// fraction.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Regen", "+" + ArcFmt.Num(ArcCfg.WsRegen.Value) + "/s"),
            S.Good("Health", ArcFmt.Pct(ArcCfg.WsHealth.Value)),
        };
        /// <summary>
        /// Boons use EvilPurple, hexes ColdBlue, Omega techniques TechWhite and combos MagicPink.
        /// </summary>
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>The Huntress: unhurt for long enough and your hits bite harder.</summary>
    public class ArcHuntressCard : ArcCard<ArcHuntress>
    {
        protected override string Art => "arc_huntress";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Common;
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "The Huntress";
        /// <summary>
        /// The calm time is read from HuCalm when the description is built, so it follows config
        /// changes.
        /// </summary>
        protected override string GetDescription() =>
            "Arcana. Unhurt for " + ArcFmt.Secs(ArcCfg.HuCalm.Value) +
            "? Your hits deal more damage. Stacks.";
        /// <summary>
        /// Only the bonus size appears here; the behaviour belongs to the ArcHuntress component
        /// that this card ensures.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Unhurt damage", ArcFmt.Pct(ArcCfg.HuBonus.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>The Titan: hit a healthy foe and you hit harder, and more health.</summary>
    public class ArcTitanCard : ArcStatCard
    {
        protected override string Art => "arc_titan";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Common;
        protected override bool AllowMultiple => true;
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            // Stats sets only health, to 1 plus TiHealth with a floor of 1.
            stats.health = 1f + Mathf.Max(0f, ArcCfg.TiHealth.Value);
        }
        protected override string GetTitle() => "The Titan";
        /// <summary>
        /// TiThreshold is formatted as a share of health: the foe must stay above it for the bonus
        /// described.
        /// </summary>
        protected override string GetDescription() =>
            "Arcana. Hit harder while the enemy is above " +
            ArcFmt.Share(ArcCfg.TiThreshold.Value) + " health. Stacks.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Vs healthy", ArcFmt.Pct(ArcCfg.TiBonus.Value)),
            S.Good("Health", ArcFmt.Pct(ArcCfg.TiHealth.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>The Sorceress: heavy hits slow time around you.</summary>
    public class ArcSorceressCard : ArcCard<ArcSorceress>
    {
        protected override string Art => "arc_sorceress";
        /// <summary>
        /// One of the Uncommon boons; Wayward Son, Huntress and Titan are Common, and Death is
        /// Rare.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "The Sorceress";
        protected override string GetDescription() =>
            "Arcana. A heavy hit slows time around you. Stacks: slows longer.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Slow time", ArcFmt.Secs(ArcCfg.SoSeconds.Value)),
            S.Good("Enemy bullets", ArcFmt.Pct(Mathf.Clamp01(ArcCfg.SoBulletSpeed.Value) - 1f)),
            S.Good("Cooldown", ArcFmt.Secs(ArcCfg.SoCooldown.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>Death defiance: one lethal hit per point leaves you standing.</summary>
    public class ArcDeathCard : ArcCard<ArcDeath>
    {
        protected override string Art => "arc_death";
        /// <summary>
        /// Rare, and it does not override AllowMultiple, unlike the other boons here.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Rare;
        protected override string GetTitle() => "Death";
        protected override string GetDescription() =>
            "Arcana. Once per point, a lethal hit leaves you standing instead.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Cheat death", "1/pt"),
            S.Good("Revive HP", ArcFmt.Share(ArcCfg.DeHealth.Value)),
            S.Good("Invulnerable", ArcFmt.Secs(ArcCfg.DeInvuln.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>Stat boon: faster hexes, harder hexes.</summary>
    public class ArcMoonCard : ArcStatCard
    {
        protected override string Art => "arc_moon";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "The Moon";
        protected override string GetDescription() =>
            "Arcana. Your hex charges faster and strikes harder. Stacks.";
        /// <summary>
        /// Both hex bonuses are shown as percentages of the config fractions.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Hex charge", ArcFmt.Pct(ArcCfg.MoCharge.Value)),
            S.Good("Hex power", ArcFmt.Pct(ArcCfg.MoPower.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.EvilPurple;
    }

    // ------------------------------------------------------------------ //
    // Hexes (moon-gated second-block spells)
    // ------------------------------------------------------------------ //

    public class ArcMoonWaterCard : ArcCard<ArcHexCaster>
    {
        /// <summary>
        /// Each hex card ensures ArcHexCaster and shows HxSeconds as the time the moon takes to
        /// fill.
        /// </summary>
        protected override string Art => "arc_moonwater";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Moon Water";
        protected override string GetDescription() =>
            "Hex. Double-tap block at full moon: heal and wash away bullets.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Heal", ArcFmt.Share(ArcCfg.MwHeal.Value)),
            S.Good("Moon fills", ArcFmt.Secs(ArcCfg.HxSeconds.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.ColdBlue;
    }

    public class ArcEclipseCard : ArcCard<ArcHexCaster>
    {
        protected override string Art => "arc_eclipse";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Total Eclipse";
        protected override string GetDescription() =>
            "Hex. Double-tap block at full moon: a dark moon crashes on a foe.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Damage", ArcFmt.Num(ArcCfg.EcDamage.Value)),
            S.Good("Radius", ArcFmt.Num(ArcCfg.EcRadius.Value)),
            S.Good("Moon fills", ArcFmt.Secs(ArcCfg.HxSeconds.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.ColdBlue;
    }

    public class ArcWolfHowlCard : ArcCard<ArcHexCaster>
    {
        protected override string Art => "arc_wolfhowl";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Wolf Howl";
        protected override string GetDescription() =>
            "Hex. Double-tap block at full moon: spectral wolves hunt foes.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Wolves", UnityEngine.Mathf.Clamp(ArcCfg.WhWolves.Value, 1, 8).ToString()),
            S.Good("Bite", ArcFmt.Num(ArcCfg.WhDamage.Value)),
            S.Good("Moon fills", ArcFmt.Secs(ArcCfg.HxSeconds.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.ColdBlue;
    }

    // ------------------------------------------------------------------ //
    // Omega techniques
    // ------------------------------------------------------------------ //

    public class ArcStaffCard : ArcCard<ArcStaff>
    {
        protected override string Art => "arc_staff";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Witch's Staff";
        protected override string GetDescription() =>
            "Omega. Block: loose a moonlit crescent that cuts through foes.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Crescent", ArcFmt.Num(ArcCfg.StDamage.Value)),
            S.Good("Cooldown", ArcFmt.Secs(ArcCfg.StCooldown.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.TechWhite;
    }

    public class ArcBladesCard : ArcCard<ArcBlades>
    {
        protected override string Art => "arc_blades";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Sister Blades";
        protected override string GetDescription() =>
            "Omega. Block: dash and slash foes. Hits from behind cut deeper.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Slash", ArcFmt.Num(ArcCfg.SbDamage.Value)),
            S.Good("Backstab", "x" + ArcFmt.Num(ArcCfg.SbBackstab.Value)),
            S.Good("Cooldown", ArcFmt.Secs(ArcCfg.SbCooldown.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.TechWhite;
    }

    /// <summary>
    /// Ensures ArcAxe, whose cleave uses the AxDamage and AxCooldown values shown here.
    /// </summary>
    public class ArcAxeCard : ArcCard<ArcAxe>
    {
        protected override string Art => "arc_axe";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Moonstone Axe";
        protected override string GetDescription() =>
            "Omega. Block: a heavy cleave that throws foes, and you guard.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Cleave", ArcFmt.Num(ArcCfg.AxDamage.Value)),
            S.Good("Guard", ArcFmt.Pct(-Mathf.Clamp01(ArcCfg.AxGuard.Value))),
            S.Good("Cooldown", ArcFmt.Secs(ArcCfg.AxCooldown.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.TechWhite;
    }

    // ------------------------------------------------------------------ //
    // Combos
    // ------------------------------------------------------------------ //

    /// <summary>Circe: with the Staff, the block becomes a sweeping crescent and time slows.</summary>
    public class ArcCirceCard : ArcCard<ArcStaff>
    {
        protected override string Art => "arc_circe";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Aspect of Circe";
        protected override string GetDescription() =>
            "Staff + Sorceress: block looses a huge crescent and slows time.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Crescent", "x" + ArcFmt.Num(ArcCfg.CiDamageMult.Value)),
            S.Good("Cut foes", "Slowed"),
            S.Good("Cooldown", ArcFmt.Secs(ArcCfg.CiCooldown.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.MagicPink;
    }

    /// <summary>Selene: while you hold the Moon, every hex echoes.</summary>
    public class ArcSeleneCard : ArcCard<ArcHexCaster>
    {
        protected override string Art => "arc_selene";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Aspect of Selene";
        protected override string GetDescription() =>
            "Hex + The Moon: every hex casts twice. Points start at full moon.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Echo cast", ArcFmt.Share(ArcCfg.SeEchoPower.Value)),
            S.Good("Echo after", ArcFmt.Secs(ArcCfg.SeEchoDelay.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.MagicPink;
    }
}
