/*
 * Defines the card faces for the Matrix techniques. Each class pairs ComponentCard with a
 * component type and supplies an art key, section label, title, description, stat lines and theme
 * colour. Some cards also set a rarity or allow multiple copies. Stat lines and the switching
 * descriptions read the live config values each time they are built, so the text follows the
 * current config. Only Rooftop Leap and The One override Stats to change base stats; the other
 * cards only describe numbers.
 */
using UnityEngine;
using CrossverseCards.Cards;

namespace CrossverseCards.Sections.Matrix
{
    /// <summary>"Bullet dodge" - block to lean back and hover while enemy bullets pass through you.</summary>
    public class MxDodgeCard : ComponentCard<MxDodge>
    {
        /// <summary>
        /// Key used to find the card art.
        /// </summary>
        protected override string Art => "mx_bulletdodge";
        /// <summary>
        /// Label that groups every card in this file under one section.
        /// </summary>
        protected override string Section => "THE MATRIX";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Lets a player take several copies; the per-copy stat lines on stacking cards describe
        /// what each extra copy adds.
        /// </summary>
        protected override bool AllowMultiple => true;

        protected override string GetTitle() { return "Bullet Dodge"; }

        protected override string GetDescription()
        {
            // The text changes on a threshold: a multiplier above 1 adds the next-shot bonus line,
            // and 1 or below leaves it out.
            return MxConfig.DodgeShotMult.Value > 1f
                ? "Block: lean back and hover; bullets pass through. Next shot hits hard."
                : "Block: lean back and hover. Enemy bullets pass right through you.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Values come straight from config, formatted by MxText, so the card shows the
            // configured numbers.
            return new[]
            {
                S.Good("Dodge", MxText.Sec(MxConfig.DodgeDuration.Value)),
                S.Good("Cooldown", MxText.Sec(MxConfig.DodgeCooldown.Value)),
                S.Good("Cooldown/Copy", MxText.Less(MxConfig.DodgeStackCd.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    /// <summary>"There is no spoon" - enemy bullets near you bend away. Stacks.</summary>
    public class MxSpoonCard : ComponentCard<MxSpoon>
    {
        protected override string Art => "mx_nospoon";
        protected override string Section => "THE MATRIX";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override bool AllowMultiple => true;

        protected override string GetTitle() { return "There Is No Spoon"; }

        protected override string GetDescription()
        {
            // Mentions friendly bullets bending toward foes only when the bullet bend setting is
            // positive.
            return MxConfig.SpoonBulletBend.Value > 0f
                ? "Enemy bullets near you bend away; yours bend toward foes. Stacks."
                : "Enemy bullets that come close to you bend away. Stacks.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // Three lines: radius, base bend rate, and the extra bend per copy.
            return new[]
            {
                S.Good("Bend radius", MxText.Num(MxConfig.SpoonRadius.Value)),
                S.Good("Bend", MxConfig.SpoonBend.Value.ToString("0") + "°/s"),
                S.Good("Bend/Copy", "+" + MxText.Pct01(Mathf.Max(0f, MxConfig.SpoonStackBend.Value))),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    /// <summary>"Kung fu download" - a rapid close-range combo shredding the nearest enemy.</summary>
    public class MxKungFuCard : ComponentCard<MxKungFu>
    {
        /// <summary>
        /// This card keeps the default rarity and multiplicity, since it overrides neither.
        /// </summary>
        protected override string Art => "mx_kungfu";
        protected override string Section => "THE MATRIX";

        protected override string GetTitle() { return "Kung Fu Download"; }
        /// <summary>
        /// The description is fixed text and does not depend on config.
        /// </summary>
        protected override string GetDescription() { return "Block: a rapid kung fu combo. Every strike lands harder."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Strikes", Mathf.Clamp(MxConfig.KfHits.Value, 1, 12).ToString()),
                S.Good("Finisher", MxText.Dmg(MxConfig.KfLastDamage.Value)),
                S.Good("Cooldown", MxText.Sec(MxConfig.KfCooldown.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    /// <summary>"Replication" - jumping in mid-air leaves a decoy that draws fire, then pops.</summary>
    public class MxReplicationCard : ComponentCard<MxReplication>
    {
        protected override string Art => "mx_replication";
        protected override string Section => "THE MATRIX";

        protected override string GetTitle() { return "Replication"; }
        /// <summary>
        /// The decoy is described as triggered by a mid-air jump rather than by block.
        /// </summary>
        protected override string GetDescription() { return "Jump in mid-air: leave a decoy that pulls in enemy shots, then pops."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Decoy", MxText.Sec(MxConfig.RepLifetime.Value)),
                S.Good("Pop", MxText.Dmg(MxConfig.RepPopDamage.Value)),
                S.Good("Cooldown", MxText.Sec(MxConfig.RepCooldown.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    /// <summary>"Sentinel swarm" - hunter drones orbit you and zap nearby foes. More drones per copy.</summary>
    public class MxSentinelCard : ComponentCard<MxSentinel>
    {
        protected override string Art => "mx_sentinel";
        protected override string Section => "THE MATRIX";
        protected override bool AllowMultiple => true;

        protected override string GetTitle() { return "Sentinel Swarm"; }

        protected override string GetDescription()
        {
            // Negative per-copy values show as +0, so a config of -2 reads "+0 drones per copy."
            return "Hunter drones orbit you and zap nearby foes. " + string.Format("+{0} drones per copy.", Mathf.Max(0, MxConfig.SenStackDrones.Value));
        }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Drones", Mathf.Clamp(MxConfig.SenDrones.Value, 1, 6).ToString()),
                S.Good("Zap", MxText.Dmg(MxConfig.SenDamage.Value)),
                S.Good("Every", MxText.Sec(MxConfig.SenInterval.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    /// <summary>"Rooftop leap" - huge jumps; hold jump to glide down gently.</summary>
    public class MxLeapCard : ComponentCard<MxLeap>
    {
        protected override string Art => "mx_rooftop";
        protected override string Section => "THE MATRIX";
        /// <summary>
        /// Common rarity, which makes this card more frequent than the Uncommon and Rare cards
        /// here.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Common;

        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            // Sets the jump stat from config, floored at 0.1 so a zero or negative value cannot
            // zero or flip it.
            stats.jump = Mathf.Max(0.1f, MxConfig.LeapJump.Value);
        }

        protected override string GetTitle() { return "Rooftop Leap"; }
        protected override string GetDescription() { return "Huge jumps. Hold jump while falling to glide down slowly."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Jump height", S.Pct(MxConfig.LeapJump.Value)),
                S.Good("Glide", "Hold"),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    /// <summary>"Code rain" - your hits leave falling green code that burns the hit target.</summary>
    public class MxCodeRainCard : ComponentCard<MxCodeRain>
    {
        protected override string Art => "mx_coderain";
        protected override string Section => "THE MATRIX";
        protected override bool AllowMultiple => true;

        protected override string GetTitle() { return "Code Rain"; }
        protected override string GetDescription() { return "Your hits leave falling green code that burns over time. Stacks."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Burn damage", "+" + MxText.Pct01(Mathf.Max(0f, MxConfig.CodeFraction.Value))),
                S.Good("Burn time", MxText.Sec(MxConfig.CodeSeconds.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    /// <summary>"Stop bullets" - bullets about to hit you freeze near you, then drop.</summary>
    public class MxStopCard : ComponentCard<MxStop>
    {
        protected override string Art => "mx_stopbullets";
        protected override string Section => "THE MATRIX";
        /// <summary>
        /// Uncommon and stackable like Bullet Dodge.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        protected override bool AllowMultiple => true;

        protected override string GetTitle() { return "Stop Bullets"; }
        /// <summary>
        /// Auto: the description marks this as needing no button press.
        /// </summary>
        protected override string GetDescription() { return "Auto: bullets about to hit you freeze in mid-air, then drop. Stacks."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Freeze", MxText.Sec(MxConfig.StopHold.Value)),
                S.Good("Cooldown", MxText.Sec(MxConfig.StopCooldown.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    /// <summary>"The One" - free flight, much stronger.</summary>
    public class MxOneCard : ComponentCard<MxOne>
    {
        protected override string Art => "mx_theone";
        protected override string Section => "THE MATRIX";
        /// <summary>
        /// The only Rare card in this file.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Rare;

        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            // Damage, health and speed are each floored at 0.1, so a zero or negative config value
            // still leaves a positive stat.
            gun.damage = Mathf.Max(0.1f, MxConfig.OneDamage.Value);
            stats.health = Mathf.Max(0.1f, MxConfig.OneHealth.Value);
            stats.movementSpeed = Mathf.Max(0.1f, MxConfig.OneSpeed.Value);
        }

        protected override string GetTitle() { return "The One"; }
        protected override string GetDescription() { return "Hold jump in mid-air to fly. Stronger, tougher, faster."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Damage", S.Pct(MxConfig.OneDamage.Value)),
                S.Good("Health", S.Pct(MxConfig.OneHealth.Value)),
                S.Good("Speed", S.Pct(MxConfig.OneSpeed.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    /// <summary>"Hovercraft EMP" - a block that locks nearby blocks, jams guns and kills bullets.</summary>
    public class MxEmpCard : ComponentCard<MxEmp>
    {
        protected override string Art => "mx_emp";
        protected override string Section => "THE MATRIX";
        protected override bool AllowMultiple => true;

        protected override string GetTitle() { return "Hovercraft EMP"; }
        /// <summary>
        /// Stacks is stated in the text, matching AllowMultiple above.
        /// </summary>
        protected override string GetDescription() { return "Block: a pulse locks enemy blocks, jams guns, kills bullets. Stacks."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Block lock", MxText.Sec(MxConfig.EmpBlockLock.Value)),
                S.Good("Gun jam", MxText.Sec(MxConfig.EmpJam.Value)),
                S.Good("Cooldown", MxText.Sec(MxConfig.EmpCooldown.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    /// <summary>"Glitch in the system" - getting hit teleports you a short hop away.</summary>
    public class MxGlitchCard : ComponentCard<MxGlitch>
    {
        protected override string Art => "mx_glitch";
        protected override string Section => "THE MATRIX";
        protected override bool AllowMultiple => true;

        protected override string GetTitle() { return "Glitch in the System"; }
        /// <summary>
        /// The trigger is taking a hit, not a button press.
        /// </summary>
        protected override string GetDescription() { return "When you get hit, glitch out and teleport a short hop away. Stacks."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Teleport", MxText.Num(MxConfig.GlitchDistance.Value)),
                S.Good("Cooldown", MxText.Sec(MxConfig.GlitchCooldown.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    /// <summary>"Bullet time" - a block that freezes nearby bullets and flings them back.</summary>
    public class MxBulletTimeCard : ComponentCard<MxBulletTime>
    {
        protected override string Art => "mx_bullettime";
        protected override string Section => "THE MATRIX";
        /// <summary>
        /// Not stackable: this card does not override AllowMultiple.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;

        protected override string GetTitle() { return "Bullet Time"; }
        /// <summary>
        /// Combo describes freezing bullets and flinging them back alongside the dodge.
        /// </summary>
        protected override string GetDescription() { return "Combo: block to dodge while nearby bullets freeze, then fly back."; }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Bullet Time", MxText.Sec(MxConfig.BtSeconds.Value)),
                S.Good("Return/Bullet", MxText.Num(MxConfig.BtReturnDamage.Value)),
                S.Good("Cooldown", MxText.Sec(MxConfig.BtCooldown.Value)),
            };
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }
}
