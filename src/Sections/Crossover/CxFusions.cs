/*
 * Defines the Crossover fusion table and the card classes that present each fusion. CxFusions
 * holds one CxFusion per fusion, which is a display title plus two lists of names, and collects
 * them all in All. Each card class takes its title from its matching entry. Its stats text reads
 * CxCfg config values each time GetStats runs. CxCard fixes the section label and normal rarity
 * that all these cards share. CxReset.All runs a per-point reset over the registry, clears the
 * transient and daze stores and restarts motions.
 */
using System;
using BepInEx.Configuration;
using CrossverseCards.Cards;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    // ===================================================================
    // The CROSSOVER section.
    // ===================================================================
    internal sealed class CxFusion
    {
        /// <summary>
        /// Text shown as the card title. Each card class below returns it from GetTitle, so
        /// renaming a fusion here renames its card.
        /// </summary>
        internal readonly string Title;
        /// <summary>
        /// Each fusion carries two name lists. Hollow's first list holds three names, and every
        /// other list holds one. The arrays are kept as passed, not copied. readonly only stops the
        /// fields from being reassigned; it does not stop edits to the elements.
        /// </summary>
        internal readonly string[] GroupA;
        internal readonly string[] GroupB;

        internal CxFusion(string title, string[] a, string[] b)
        {
            Title = title;
            GroupA = a;
            GroupB = b;
        }
    }

    /// <summary>
    /// Fixed table of the thirteen fusions, built once when the class is first used. The entries
    /// are shared instances; each card does not get its own copy.
    /// </summary>
    internal static class CxFusions
    {
        internal static readonly CxFusion Hollow = new CxFusion("Hollow Kamehameha",
            new[] { "Hollow Purple", "Blue", "Red" }, new[] { "Kamehameha" });
        internal static readonly CxFusion Orbital = new CxFusion("Orbital Excalibur",
            new[] { "Excalibur" }, new[] { "Orbital Strike" });
        internal static readonly CxFusion Scissors = new CxFusion("Destructo Scissors",
            new[] { "Scissor Blade" }, new[] { "Destructo Disc" });
        internal static readonly CxFusion Gamma = new CxFusion("Gamma Knuckles",
            new[] { "Gorilla Arms" }, new[] { "Gamma Rage" });
        internal static readonly CxFusion Chainsaw = new CxFusion("Chainsaw Drill",
            new[] { "Chainsaw Heart" }, new[] { "Helldiver" });
        internal static readonly CxFusion Thunder = new CxFusion("Thunderstorm Flash",
            new[] { "Thunder Breathing" }, new[] { "Storm Knight" });
        internal static readonly CxFusion Wire = new CxFusion("Monowire Web",
            new[] { "Web Shooters" }, new[] { "Monowire" });
        internal static readonly CxFusion Clap = new CxFusion("Transmission Clap",
            new[] { "Instant Transmission" }, new[] { "Boogie Woogie" });
        internal static readonly CxFusion Rift = new CxFusion("Tesseract Rift",
            new[] { "Portal Gun" }, new[] { "Space Stone" });
        internal static readonly CxFusion Spoon = new CxFusion("Limitless Spoon",
            new[] { "Infinity" }, new[] { "There Is No Spoon" });
        internal static readonly CxFusion Adapt = new CxFusion("Adaptation Factor",
            new[] { "Mahoraga" }, new[] { "Healing Factor" });
        internal static readonly CxFusion Aias = new CxFusion("Vibranium Aias",
            new[] { "Rho Aias" }, new[] { "Vibranium Shield" });
        internal static readonly CxFusion Senzu = new CxFusion("Golden Senzu",
            new[] { "Aureate Armor" }, new[] { "Senzu Bean" });

        /// <summary>
        /// Static fields initialise in text order, so this array must stay below the entries it
        /// lists; placed above them, it would capture nulls. Its order matches the declarations.
        /// </summary>
        internal static readonly CxFusion[] All =
        {
            Hollow, Orbital, Scissors, Gamma, Chainsaw, Thunder, Wire, Clap,
            Rift, Spoon, Adapt, Aias, Senzu,
        };
    }

    internal static class CxReset
    {
        /// <summary>
        /// Resets all Crossover runtime state in a fixed order. Each registered entry resets itself
        /// first, then the transient and daze stores are cleared, then motions restart. A throw in
        /// any step skips the steps after it and is logged as a warning tagged Reset instead of
        /// reaching the caller.
        /// </summary>
        internal static void All()
        {
            try
            {
                // Runs before the ClearAll calls, so every registered entry resets while transient
                // and daze state is still in place.
                CxRegistry.ForEach(f => f.ResetForPoint());
                CxTransient.ClearAll();
                CxDaze.ClearAll();
                CxMotion.RestartAll();
            }
            catch (Exception e) { CxLog.Warn("Reset", e); }
        }
    }

    /// <summary>
    /// Common base for the cards below. T is the component type handed to ComponentCard. This layer
    /// fixes only the section label and the normal rarity; each subclass supplies its art key,
    /// title, description, stats and theme.
    /// </summary>
    public abstract class CxCard<T> : ComponentCard<T> where T : Component
    {
        protected override string Section { get { return "CROSSOVER"; } }
        /// <summary>
        /// Every card shown here keeps Uncommon, since none overrides this.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    }

    // ============================ HOLLOW KAMEHAMEHA ============================
    public class CxHollowCard : CxCard<CxHollowEffect>
    {
        protected override string Art { get { return "cx_hollow"; } }
        protected override string GetTitle() { return CxFusions.Hollow.Title; }
        protected override string GetDescription() { return "Block: red and blue ki fuse into a violet orb that tunnels the map."; }
        /// <summary>
        /// Stat text is built from CxCfg values on each call, so it follows the current config
        /// rather than a value captured when the card was made.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Orb Damage", CxFmt.Num(CxCfg.HkDamage.Value)),
                S.Good("Pierces", "Walls"),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.HkCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    // ============================ ORBITAL EXCALIBUR ============================
    public class CxOrbitalCard : CxCard<CxOrbitalEffect>
    {
        protected override string Art { get { return "cx_orbital"; } }
        protected override string GetTitle() { return CxFusions.Orbital.Title; }
        protected override string GetDescription() { return "Your hits call a golden sword down from orbit to sweep through foes."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Blade Damage", CxFmt.Num(CxCfg.OeDamage.Value)),
                S.Good("Sweep", CxFmt.Num(CxCfg.OeSweepWidth.Value)),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.OeCooldown.Value))
            };
        }
        /// <summary>
        /// Several cards share a theme: DestructiveRed here and on Thunderstorm Flash, FireRed on
        /// Scissors and Chainsaw, NatureBrown on both teleport cards, and TechWhite on Hollow and
        /// Spoon.
        /// </summary>
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    // ============================ DESTRUCTO SCISSORS ============================
    public class CxScissorsCard : CxCard<CxScissorsEffect>
    {
        protected override string Art { get { return "cx_scissors"; } }
        protected override string GetTitle() { return CxFusions.Scissors.Title; }
        protected override string GetDescription() { return "Block: two crossing ki discs cut through foes, bullets and platforms."; }
        protected override CardInfoStat[] GetStats()
        {
            // The damage cell is prefixed with 2x because two discs are thrown, so it reads 2x
            // followed by the formatted DsDamage value.
            return new[]
            {
                S.Good("Disc Damage", "2x" + CxFmt.Num(CxCfg.DsDamage.Value)),
                S.Good("Range", CxFmt.Num(CxCfg.DsRange.Value)),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.DsCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FireRed; }
    }

    // ============================ GAMMA KNUCKLES ============================
    public class CxGammaCard : CxCard<CxGammaEffect>
    {
        protected override string Art { get { return "cx_gamma"; } }
        protected override string GetTitle() { return CxFusions.Gamma.Title; }
        protected override string GetDescription() { return "Block: a gamma shockwave follows your punch. It grows as you get hurt."; }
        protected override CardInfoStat[] GetStats()
        {
            // Damage and reach show as min-max ranges joined by a hyphen, each end formatted
            // separately by CxFmt.Num.
            return new[]
            {
                S.Good("Wave Damage", CxFmt.Num(CxCfg.GkMinDamage.Value) + "-" + CxFmt.Num(CxCfg.GkMaxDamage.Value)),
                S.Good("Reach", CxFmt.Num(CxCfg.GkMinReach.Value) + "-" + CxFmt.Num(CxCfg.GkMaxReach.Value)),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.GkCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    // ============================ CHAINSAW DRILL ============================
    public class CxChainsawCard : CxCard<CxChainsawEffect>
    {
        protected override string Art { get { return "cx_chainsaw"; } }
        protected override string GetTitle() { return CxFusions.Chainsaw.Title; }
        protected override string GetDescription() { return "Block dashes leave a roaring saw trail that shreds foes and bullets."; }
        protected override CardInfoStat[] GetStats()
        {
            // The tick interval skips CxFmt and uses the format 0.0#, which keeps one or two
            // decimals: 0.25 prints 0.25, 0.5 prints 0.5 and 1 prints 1.0. A Shred cell then reads
            // the damage text, a slash, that number and s.
            return new[]
            {
                S.Good("Rip", CxFmt.Num(CxCfg.CdRipDamage.Value)),
                S.Good("Shred", CxFmt.Num(CxCfg.CdTickDamage.Value) + "/" + CxCfg.CdTickInterval.Value.ToString("0.0#") + "s"),
                S.Good("Trail", CxFmt.Secs(CxCfg.CdSeconds.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FireRed; }
    }

    // ============================ THUNDERSTORM FLASH ============================
    public class CxThunderCard : CxCard<CxThunderEffect>
    {
        protected override string Art { get { return "cx_thunder"; } }
        protected override string GetTitle() { return CxFusions.Thunder.Title; }
        protected override string GetDescription() { return "Every dash or flash calls thunderbolts down on foes near your path."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Bolt Damage", CxFmt.Num(CxCfg.TsDamage.Value)),
                S.Good("Arc", CxFmt.Num(CxCfg.TsChainDamage.Value)),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.TsCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    // ============================ MONOWIRE WEB ============================
    public class CxWireCard : CxCard<CxWireEffect>
    {
        protected override string Art { get { return "cx_wire"; } }
        protected override string GetTitle() { return CxFusions.Wire.Title; }
        protected override string GetDescription() { return "Jump in mid-air with no jumps left: a monowire lashes and yanks a foe."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Wire Damage", CxFmt.Num(CxCfg.MwDamage.Value)),
                S.Good("Reach", CxFmt.Num(CxCfg.MwRange.Value)),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.MwCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
    }

    // ============================ TRANSMISSION CLAP ============================
    public class CxClapCard : CxCard<CxClapEffect>
    {
        protected override string Art { get { return "cx_clap"; } }
        protected override string GetTitle() { return CxFusions.Clap.Title; }
        protected override string GetDescription() { return "Every teleport claps: shockwaves at both ends hurt and daze foes."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Clap Damage", CxFmt.Num(CxCfg.TcDamage.Value)),
                S.Good("Daze", CxFmt.Secs(CxCfg.TcDaze.Value)),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.TcCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.NatureBrown; }
    }

    // ============================ TESSERACT RIFT ============================
    public class CxRiftCard : CxCard<CxRiftEffect>
    {
        protected override string Art { get { return "cx_rift"; } }
        protected override string GetTitle() { return CxFusions.Rift.Title; }
        protected override string GetDescription() { return "Every teleport tears a rift behind you that snaps shut on foes in it."; }
        protected override CardInfoStat[] GetStats()
        {
            // Snap shows TrDelay using the seconds formatter, the same as the cooldown row.
            return new[]
            {
                S.Good("Rift Damage", CxFmt.Num(CxCfg.TrDamage.Value)),
                S.Good("Snap", CxFmt.Secs(CxCfg.TrDelay.Value)),
                S.Good("Cooldown", CxFmt.Secs(CxCfg.TrCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.NatureBrown; }
    }

    // ============================ LIMITLESS SPOON ============================
    public class CxSpoonCard : CxCard<CxSpoonEffect>
    {
        protected override string Art { get { return "cx_spoon"; } }
        protected override string GetTitle() { return CxFusions.Spoon.Title; }
        protected override string GetDescription() { return "Bullets that stall near you dissolve and fly back at their shooter."; }
        protected override CardInfoStat[] GetStats()
        {
            // Only two stats and no cooldown row. The radius uses the format 0.#, so 2.5 shows as
            // 2.5 and 3 shows as 3.
            return new[]
            {
                S.Good("Shard Damage", CxFmt.Num(CxCfg.LsDamage.Value)),
                S.Good("Field", CxCfg.LsRadius.Value.ToString("0.#"))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }
}
