/*
 * Holds text helpers for card stat strings and two stackable Uncommon stat cards for THE MATRIX.
 * Each card's Stats assigns multipliers read from the config, with floors applied, and GetStats
 * builds the display rows from the same config values.
 */
using CrossverseCards.Cards;
using UnityEngine;

namespace CrossverseCards.Sections.Matrix;

internal static class MxText
{
    internal static string Less(float mult)
    {
        // Turns a multiplier into a reduction, so 0.75 gives "-25%". The clamp means values above
        // 1 show "-0%" and values below 0 show "-100%".
        return "-" + ((1f - Mathf.Clamp01(mult)) * 100f).ToString("0") + "%";
    }

    internal static string Sec(float s)
    {
        // Shows at most one decimal, so 2 gives "2s" and 1.5 gives "1.5s".
        return s.ToString("0.#") + "s";
    }

    internal static string Num(float v)
    {
        return v.ToString("0.#");
    }

    internal static string Dmg(float v)
    {
        // Rounds to a whole number, so 12.6 gives "13 dmg".
        return v.ToString("0") + " dmg";
    }

    internal static string Pct01(float f01)
    {
        // Takes a fraction, so 0.35 gives "35%".
        return (f01 * 100f).ToString("0") + "%";
    }
}

/// <summary>
/// Red Pill: an Uncommon stackable stat card for The Matrix, setting damage, movement speed and
/// health multipliers from the config.
/// </summary>
public class MxRedPillCard : StatCard
{
    protected override string Art => "mx_redpill";
    protected override string Section => "THE MATRIX";
    protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
    protected override bool AllowMultiple => true;
    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
    {
        // The 0.1 floors keep a zero or negative config from zeroing damage, speed or health. The
        // values are assigned, not multiplied.
        gun.damage = Mathf.Max(0.1f, MxConfig.RedDamage.Value);
        stats.movementSpeed = Mathf.Max(0.1f, MxConfig.RedSpeed.Value);
        stats.health = Mathf.Max(0.1f, MxConfig.RedHealth.Value);
    }

    protected override string GetTitle() { return "Red Pill"; }
protected override string GetDescription() => "Hit harder, move faster. Stacks. The Blue Pill is gone for good.";
    protected override CardInfoStat[] GetStats()
    {
        // The rows show the raw config values, so when a config value is below 0.1 they differ
        // from the floored value actually applied.
        return new[]
        {
            S.Good("Damage", S.Pct(MxConfig.RedDamage.Value)),
            S.Good("Speed", S.Pct(MxConfig.RedSpeed.Value)),
            S.Bad("Health", S.Pct(MxConfig.RedHealth.Value))
        };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
}

/// <summary>Blue Pill: an Uncommon stackable stat card for The Matrix, setting health, regeneration
/// and damage from the config.</summary>
public class MxBluePillCard : StatCard
{
    protected override string Art => "mx_bluepill";
    protected override string Section => "THE MATRIX";
    protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
    protected override bool AllowMultiple => true;
    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
    {
        stats.health = Mathf.Max(0.1f, MxConfig.BlueHealth.Value);
        // Regen is floored at 0 rather than 0.1, so it can be zero.
        stats.regen = Mathf.Max(0f, MxConfig.BlueRegen.Value);
        gun.damage = Mathf.Max(0.1f, MxConfig.BlueDamage.Value);
    }

    protected override string GetTitle() { return "Blue Pill"; }
protected override string GetDescription() => "Stay sturdy and safe. Stacks. The Red Pill is gone for good.";
    protected override CardInfoStat[] GetStats()
    {
        return new[]
        {
            S.Good("Health", S.Pct(MxConfig.BlueHealth.Value)),
            S.Good("Regen", "+" + MxText.Num(MxConfig.BlueRegen.Value) + "/s"),
            S.Bad("Damage", S.Pct(MxConfig.BlueDamage.Value))
        };
    }
    protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
}
