/*
 * Defines the MARVEL section's cards. Each class binds one component type through ComponentCard
 * and supplies art key, section, rarity, title, description, stat rows and theme colour. Some
 * override Stats to set gun or character modifiers straight from McuCfg. Some set AllowMultiple so
 * the card can be taken again. Stat rows and the Power Stone description read config each time
 * they are built, and the McuFmt helpers turn raw config numbers into the short strings shown on
 * the card.
 */
using UnityEngine;
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Marvel
{
    // The cards. Each is a plain ComponentCard; everything they do lives in their component.
    // Stats lines read the config so a retune is reflected on the card.
    // Config formatting helpers.
    internal static class McuFmt
    {
        /// <summary>
        /// Shows one optional decimal below ten seconds and whole seconds from ten up, so 2.5 gives
        /// "2.5s", 3 gives "3s" because "#" drops a zero decimal, and 12.4 gives "12s";
        /// float.ToString uses the current culture's decimal separator.
        /// </summary>
        internal static string Secs(float v) { return v.ToString(v < 10f ? "0.#" : "0") + "s"; }
        /// <summary>
        /// Rounds to a whole number with no unit, so 12.6 gives "13".
        /// </summary>
        internal static string Num(float v) => v.ToString("0");
        /// <summary>
        /// Takes a fraction rather than a percent: 0.35 gives "35%".
        /// </summary>
        internal static string Pct(float share) => Mathf.RoundToInt(share * 100f) + "%";
        /// <summary>
        /// Shows a fractional bonus as a signed percent: 0.25 gives "+25%".
        /// </summary>
        internal static string Plus(float bonus) => "+" + Mathf.RoundToInt(bonus * 100f) + "%";
        /// <summary>
        /// Turns a multiplier into the reduction it causes after clamping it to 0..1: 0.7 gives
        /// "-30%", and anything of 1 or more gives "-0%".
        /// </summary>
        internal static string Less(float mult) => "-" + Mathf.RoundToInt((1f - Mathf.Clamp01(mult)) * 100f) + "%";
    }

    public class McuRepulsorCard : ComponentCard<McuRepulsor>
    {
        protected override string Art => "mcu_repulsor";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Repulsor Blast";
        protected override string GetDescription() => "Block: fire a palm beam that blasts enemies away. Stacks.";
        /// <summary>
        /// Per Copy goes through Plus, so RpStackDamage is read as a fraction per extra copy: 0.2
        /// shows "+20%".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Beam Damage", McuFmt.Num(McuCfg.RpDamage.Value)), S.Good("Per Copy", McuFmt.Plus(McuCfg.RpStackDamage.Value)), S.Good("Cooldown", McuFmt.Secs(McuCfg.RpCooldown.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    public class McuWebCard : ComponentCard<McuWebShooters>
    {
        protected override string Art => "mcu_web";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// The gun modifier and the Bullets Slow row both read BulletSlow, so the card text always
        /// matches the value applied.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { gun.slow = BulletSlow; }
        /// <summary>
        /// Caps the configured value at 0.9 and floors it at 0: a config of 1.2 applies 0.9 and
        /// shows "90%".
        /// </summary>
        private static float BulletSlow => Mathf.Clamp(McuCfg.WbBulletSlow.Value, 0f, 0.9f);

        protected override string GetTitle() => "Web Shooters";
        protected override string GetDescription() => "Jump in mid-air with no jumps left: web-zip to a wall or web a foe.";
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Web Slow", McuFmt.Pct(1f - Mathf.Clamp01(McuCfg.WbSlow.Value))),
                S.Good("Bullets Slow", McuFmt.Pct(BulletSlow)),
                S.Good("Cooldown", McuFmt.Secs(McuCfg.WbCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    }

    public class McuMjolnirCard : ComponentCard<McuMjolnir>
    {
        protected override string Art => "mcu_mjolnir";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Mjolnir";
        protected override string GetDescription() => "Block: hurl a hammer that returns. Its strikes call lightning.";
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Hammer Damage", McuFmt.Num(McuCfg.MjDamage.Value)), S.Good("Lightning", McuFmt.Num(McuCfg.MjBoltDamage.Value)), S.Good("Cooldown", McuFmt.Secs(McuCfg.MjCooldown.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    public class McuShieldCard : ComponentCard<McuShieldThrow>
    {
        protected override string Art => "mcu_shield";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Vibranium Shield";
        protected override string GetDescription() => "Shots also throw a ricocheting shield that stops bullets and returns.";
        /// <summary>
        /// The ricochet count is clamped to 0..12 for display, so a config of 20 shows "12".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Shield Damage", McuFmt.Num(McuCfg.VsDamage.Value)), S.Good("Ricochets", Mathf.Clamp(McuCfg.VsBounces.Value, 0, 12).ToString()), S.Good("Cooldown", McuFmt.Secs(McuCfg.VsCooldown.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    public class McuClawsCard : ComponentCard<McuClaws>
    {
        protected override string Art => "mcu_claws";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Movement speed is set from config as is, with no clamp, and the same value feeds the
        /// Move Speed row.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { stats.movementSpeed = McuCfg.AcMove.Value; }
        protected override string GetTitle() => "Adamantium Claws";
        protected override string GetDescription() => "Enemies who get close are slashed automatically.";
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Slash Damage", McuFmt.Num(McuCfg.AcDamage.Value)), S.Good("Slash Every", McuFmt.Secs(McuCfg.AcCooldown.Value)), S.Good("Move Speed", S.Pct(McuCfg.AcMove.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
    }

    public class McuRageCard : ComponentCard<McuGammaRage>
    {
        protected override string Art => "mcu_rage";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Health modifier comes straight from config and matches the Health row.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { stats.health = McuCfg.GrHealth.Value; }
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Gamma Rage";
        protected override string GetDescription() => "The more hurt you are, the bigger and harder-hitting. Stacks.";
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Max Damage", McuFmt.Plus(McuCfg.GrDamage.Value)), S.Good("Max Size", McuFmt.Plus(McuCfg.GrSize.Value)), S.Good("Health", S.Pct(McuCfg.GrHealth.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
    }

    public class McuPowerCard : ComponentCard<McuPowerStone>
    {
        protected override string Art => "mcu_power";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Gun damage modifier is taken from PsGunDamage, the same value the Damage row displays.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { gun.damage = McuCfg.PsGunDamage.Value; }
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Power Stone";
        /// <summary>
        /// The hit count is asked of McuPowerStone.NeedFor with one copy each time the description
        /// is built, so the text follows retuned config.
        /// </summary>
        protected override string GetDescription() => $"Every {McuPowerStone.NeedFor(1)} hits: a purple shockwave. Each copy: 1 hit less, bigger.";
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Wave Damage", McuFmt.Num(McuCfg.PsDamage.Value)),
                S.Good("Wave Radius", McuFmt.Num(McuCfg.PsRadius.Value)),
                S.Good("Damage", S.Pct(McuCfg.PsGunDamage.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    public class McuSpaceCard : ComponentCard<McuSpaceStone>
    {
        protected override string Art => "mcu_space";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override string GetTitle() => "Space Stone";
        protected override string GetDescription() => "Double-tap block: teleport along your aim.";
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Teleport", McuFmt.Num(McuCfg.SpDistance.Value)), S.Good("Cooldown", McuFmt.Secs(McuCfg.SpCooldown.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    public class McuTimeCard : ComponentCard<McuTimeStone>
    {
        protected override string Art => "mcu_time";
        protected override string Section => "MARVEL";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Time Stone";
        protected override string GetDescription() => "At low health, time crawls for foes around you. 1 use/point per copy.";
        /// <summary>
        /// Threshold is clamped to 0..1 and shown as a percent, while enemy speed shows one minus
        /// the clamped TsMove with a minus sign: TsThreshold 0.3 shows "30%", TsMove 0.4 shows
        /// "-60%".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Below Health", McuFmt.Pct(Mathf.Clamp01(McuCfg.TsThreshold.Value))), S.Good("Enemy Speed", "-" + McuFmt.Pct(1f - Mathf.Clamp01(McuCfg.TsMove.Value))), S.Good("Duration", McuFmt.Secs(McuCfg.TsSeconds.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
    }
}
