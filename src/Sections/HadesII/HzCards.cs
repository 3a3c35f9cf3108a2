/*
 * Defines the HADES II cards, each tying one boon component type T to a card so that picking or
 * dropping the card drives that boon on the player. The add and remove hooks live in one generic
 * base. The god and duo intermediates each change a single property, and each concrete card
 * supplies only presentation: art key, title, description, theme and stat lines. Stat lines are
 * rebuilt from HzCfg config entries every time GetStats runs, formatted through HzFmt or S, so the
 * card text follows the configured values rather than fixed numbers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib.Cards;
using CrossverseCards.Cards;

namespace CrossverseCards.Sections.HadesII;

// One card per boon. Adding a card ensures its boon on the player and tells the
// boon; removing it tells the boon too. Duo cards are Uncommon.
public abstract class HzBoonCard<T> : XVCard where T : HzBoonBase
{
    /// <summary>
    /// Every card here inherits this section name from HzBoonCard, since none overrides it.
    /// </summary>
    protected override string Section => "HADES II";
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // A null player returns before Ensure, so no boon component is created and no CardAdded is
        // sent.
        if (player == null) return;
        // The boon is ensured first so that CardAdded always has a component of type T to run on.
        var b = Ensure<T>(player);
        b.CardAdded();
    }
    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // Removal looks the component up with GetComponent instead of Ensure, so dropping a card
        // never adds a boon. A null player, or one without the boon, gives null and the
        // notification is skipped.
        T b = player != null ? player.GetComponent<T>() : null;
        if (b != null) b.CardRemoved();
    }
}

/// <summary>
/// Base for the god boons: the same add and remove flow as HzBoonCard, differing only in the
/// override below.
/// </summary>
public abstract class HzStackCard<T> : HzBoonCard<T> where T : HzBoonBase
{
    /// <summary>
    /// Only this intermediate turns AllowMultiple on. God cards get it, while duo cards extend
    /// HzBoonCard through HzDuoCard and keep the base value.
    /// </summary>
    protected override bool AllowMultiple => true;
}

public abstract class HzDuoCard<T> : HzBoonCard<T> where T : HzBoonBase
{
    /// <summary>
    /// This rarity override is the only member HzDuoCard adds, and it applies to all four duo
    /// cards.
    /// </summary>
    protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
}

// ---------- gods ----------

public class HzZeusCard : HzStackCard<HzZeus>
{
    protected override string Art => "h2_zeus";
    protected override string GetTitle() => "Heaven Strike";
    protected override string GetDescription() => "Hits call a lightning bolt down on the foe.";
    /// <summary>
    /// Num output is prefixed with "+" for the bolt damage. The cooldown goes through Secs with no
    /// sign and is labelled as a per-foe interval.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Bolt Damage", "+" + HzFmt.Num(HzCfg.ZeusDamage.Value)),
        S.Good("Per Foe", HzFmt.Secs(HzCfg.ZeusCooldown.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
}
public class HzHeraCard : HzStackCard<HzHera>
{
    protected override string Art => "h2_hera";
    protected override string GetTitle() => "Sworn Strike";
    protected override string GetDescription() => "Hits Hitch foes: damage you deal them echoes again soon after.";
    /// <summary>
    /// The Hitch share is shown as a percentage with "+", and the Hitch length as a time.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Echo", "+" + HzFmt.Pct(HzCfg.HeraShare.Value)),
        S.Good("Hitch", HzFmt.Secs(HzCfg.HeraSeconds.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
}
public class HzPoseidonCard : HzStackCard<HzPoseidon>
{
    protected override string Art => "h2_poseidon";
    protected override string GetTitle() => "Wave Strike";
    protected override string GetDescription() => "Hits crash like a wave: a splash and a hard knockback.";
    /// <summary>
    /// Both values are shown as plain numbers with a "+" prefix: splash amount and knockback speed.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Splash", "+" + HzFmt.Num(HzCfg.PosSplash.Value)),
        S.Good("Knockback", "+" + HzFmt.Num(HzCfg.PosSpeed.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveWhite;
}
public class HzDemeterCard : HzStackCard<HzDemeter>
{
    protected override string Art => "h2_demeter";
    protected override string GetTitle() => "Ice Strike";
    protected override string GetDescription() => "Hits Chill and slow foes. Full Chill Freezes them solid.";
    /// <summary>
    /// DemStacks is concatenated unformatted, so a setting of 3 reads "3 hits". The shatter damage
    /// and freeze time go through HzFmt.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Freeze At", HzCfg.DemStacks.Value + " hits"),
        S.Good("Shatter", "+" + HzFmt.Num(HzCfg.DemShatter.Value)),
        S.Good("Frozen", HzFmt.Secs(HzCfg.DemFreeze.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
}
public class HzApolloCard : HzStackCard<HzApollo>
{
    protected override string Art => "h2_apollo";
    protected override string GetTitle() => "Nova Strike";
    protected override string GetDescription() => "Hits Daze foes: their shots may veer off. Your blasts grow.";
    /// <summary>
    /// Three stat lines here, versus two on most cards: veer chance and blast size as percentages,
    /// plus the Daze time.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Veer Chance", "+" + HzFmt.Pct(HzCfg.ApoChance.Value)),
        S.Good("Blast Size", "+" + HzFmt.Pct(HzCfg.ApoSize.Value)),
        S.Good("Daze", HzFmt.Secs(HzCfg.ApoSeconds.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
}
public class HzAphroditeCard : HzStackCard<HzAphrodite>
{
    protected override string Art => "h2_aphrodite";
    protected override string GetTitle() => "Flutter Strike";
    protected override string GetDescription() => "Hits make foes Weak. Deal bonus damage to foes up close.";
    /// <summary>
    /// Weak is a reduction on the foe, so its percentage carries a "-" prefix instead of "+".
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Close Damage", "+" + HzFmt.Pct(HzCfg.AphClose.Value)),
        S.Good("Weak", "-" + HzFmt.Pct(HzCfg.AphWeak.Value)),
        S.Good("Weak Time", HzFmt.Secs(HzCfg.AphSeconds.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
}
public class HzHephaestusCard : HzStackCard<HzHephaestus>
{
    protected override string Art => "h2_hephaestus";
    protected override string GetTitle() => "Volcanic Strike";
    protected override string GetDescription() => "Every few hits set off a fiery Blast around the foe.";
    /// <summary>
    /// The hit interval is floored at 1 before display, so a configured 0 or a negative value reads
    /// "1 hits".
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Blast Damage", "+" + HzFmt.Num(HzCfg.HepDamage.Value)),
        S.Good("Every", System.Math.Max(1, HzCfg.HepHits.Value) + " hits"),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;
}
public class HzHestiaCard : HzStackCard<HzHestia>
{
    protected override string Art => "h2_hestia";
    protected override string GetTitle() => "Flame Strike";
    protected override string GetDescription() => "Hits Scorch foes: stacking burns that deal damage over time.";
    /// <summary>
    /// Per-stack burn is formatted with "0.#", so 1.5 shows "+1.5/s" and 2 shows "+2/s". Max stacks
    /// is floored at 1 for display.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Per Stack", "+" + HzCfg.HesDps.Value.ToString("0.#") + "/s"),
        S.Good("Max Stacks", System.Math.Max(1, HzCfg.HesMax.Value).ToString()),
        S.Good("Burn", HzFmt.Secs(HzCfg.HesSeconds.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
}
public class HzAresCard : HzStackCard<HzAres>
{
    protected override string Art => "h2_ares";
    protected override string GetTitle() => "Blade Rift";
    protected override string GetDescription() => "Blocking hurls a Blade Rift that shreds foes inside it.";
    /// <summary>
    /// The rift damage is a per-second rate, so "/s" is appended after the Num text.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Rift Damage", "+" + HzFmt.Num(HzCfg.AresDps.Value) + "/s"),
        S.Good("Rift", HzFmt.Secs(HzCfg.AresSeconds.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
}
public class HzHermesCard : HzStackCard<HzHermes>
{
    protected override string Art => "h2_hermes";
    /// <summary>
    /// Hermes is the only god card that sets its own rarity; the others keep the NormalRarity
    /// XVCard provides.
    /// </summary>
    protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Common;
    protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
    {
        // This assigns movementSpeed outright rather than scaling the current value. The 0.1 floor
        // keeps it positive: HerSpeed 1.3 sets 1.3, while HerSpeed 0 or below sets 0.1.
        stats.movementSpeed = Mathf.Max(0.1f, HzCfg.HerSpeed.Value);
    }
    protected override string GetTitle() => "Hyper Sprint";
    protected override string GetDescription() => "Double-tap left or right to dash, briefly impervious.";
    /// <summary>
    /// The Move Speed line formats the raw HerSpeed through S.Pct, and the dash cooldown is shown
    /// as a time.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Move Speed", S.Pct(HzCfg.HerSpeed.Value)),
        S.Good("Dash Cooldown", HzFmt.Secs(HzCfg.HerCooldown.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
}

// ---------- duos ----------

public class HzVowCard : HzDuoCard<HzVow>
{
    protected override string Art => "h2_vow";
    protected override string GetTitle() => "Heaven's Vow";
    protected override string GetDescription() => "Duo: your bolts fuse with Hitch echoes into one royal bolt.";
    /// <summary>
    /// VowMult uses "0.##" after an "x", so 1.5 reads "x1.5" and 2 reads "x2".
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Fused Bolt", "x" + HzCfg.VowMult.Value.ToString("0.##")),
        S.Good("Echo Delay", HzFmt.Secs(HzCfg.VowDelay.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
}
public class HzBoilCard : HzDuoCard<HzBoiling>
{
    protected override string Art => "h2_boil";
    protected override string GetTitle() => "Boiling Point";
    protected override string GetDescription() => "Duo: splash and Blast fuse. Every few seconds a hit erupts a geyser.";
    /// <summary>
    /// "Launch" is fixed text, unlike the other two lines, which come from BoilMult and
    /// BoilCooldown.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Geyser", "x" + HzCfg.BoilMult.Value.ToString("0.##")),
        S.Good("Launch", "Huge"),
        S.Good("Cooldown", HzFmt.Secs(HzCfg.BoilCooldown.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveWhite;
}
public class HzFreezerCard : HzDuoCard<HzFreezerBurn>
{
    protected override string Art => "h2_freezer";
    protected override string GetTitle() => "Freezer Burn";
    protected override string GetDescription() => "Duo: Scorch burns hotter, and a Freeze detonates all of it at once.";
    /// <summary>
    /// The Scorch multiplier uses S.Pct, like the Hermes speed line, rather than HzFmt.Pct.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Scorch", S.Pct(HzCfg.FbScorchMult.Value)),
        S.Good("Detonation", HzFmt.Secs(HzCfg.FbDetonate.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
}
public class HzCharmCard : HzDuoCard<HzCharm>
{
    protected override string Art => "h2_charm";
    protected override string GetTitle() => "Dazzling Charm";
    protected override string GetDescription() => "Duo: Daze and Weak fuse into Charm, stronger and longer.";
    /// <summary>
    /// Charm reuses the Daze and Weak stat layout, reading its own ChChance, ChWeak and ChSeconds
    /// entries instead of the Apollo and Aphrodite ones.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Veer Chance", "+" + HzFmt.Pct(HzCfg.ChChance.Value)),
        S.Good("Weak", "-" + HzFmt.Pct(HzCfg.ChWeak.Value)),
        S.Good("Charm", HzFmt.Secs(HzCfg.ChSeconds.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
}
