/*
 * Declares every tunable value of the MARVEL cards as a BepInEx config entry and defines the
 * Unibeam block technique that reads several of them. Bind fills the static entries and then calls
 * ResetIfOld, which puts all MARVEL entries back to their defaults whenever the stored defaults
 * version is older than DefaultsVersion. On the owner's machine, McuUnibeam's OnBlock checks its
 * cooldown and computes width and damage from McuRepulsor's helpers. It fires the beam through
 * McuRepulsor.Beam, then runs McuUnibeamFx locally and sends it to other clients by RPC. That
 * handler syncs the Unibeam and Repulsor cooldowns, refills the Arc Reactor shield and draws the
 * effects on each machine.
 */
namespace CrossverseCards.Sections.Marvel
{
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx.Configuration;
    using UnityEngine;

    // Every MARVEL parameter with its default, in sections "MARVEL - <Card>".
    internal static class McuCfg
    {
        // Bump when the defaults below change: older MARVEL values are reset to the defaults on load.
        private const int DefaultsVersion = 2;
        /// <summary>
        /// The static entries stay null until Bind has run, so reading any .Value earlier throws
        /// NullReferenceException. This group is bound in the "MARVEL - Repulsor Blast" section;
        /// RpRecoil is also read by the Unibeam shot below.
        /// </summary>
        internal static ConfigEntry<float> RpCooldown;
        internal static ConfigEntry<float> RpDamage;
        internal static ConfigEntry<float> RpWidth;
        internal static ConfigEntry<float> RpLength;
        internal static ConfigEntry<float> RpLaunch;
        internal static ConfigEntry<float> RpRecoil;
        internal static ConfigEntry<float> RpStackDamage;
        internal static ConfigEntry<float> RpStackWidth;
        internal static ConfigEntry<int> RpMax;

        /// <summary>
        /// Bound in the "MARVEL - Arc Reactor" section; ArFireRate, declared further down, belongs
        /// to the same section.
        /// </summary>
        internal static ConfigEntry<float> ArBlockCd;
        internal static ConfigEntry<float> ArShield;
        internal static ConfigEntry<float> ArDelay;
        internal static ConfigEntry<float> ArRate;
        internal static ConfigEntry<float> ArRepulsorWidth;
        internal static ConfigEntry<int> ArMax;

        /// <summary>
        /// Bound in the "MARVEL - Web Shooters" section.
        /// </summary>
        internal static ConfigEntry<float> WbCooldown;
        internal static ConfigEntry<float> WbZipRange;
        internal static ConfigEntry<float> WbZipSpeed;
        internal static ConfigEntry<float> WbWebRange;
        internal static ConfigEntry<float> WbAssist;
        internal static ConfigEntry<float> WbSlow;
        internal static ConfigEntry<float> WbSlowSeconds;
        internal static ConfigEntry<float> WbYank;
        internal static ConfigEntry<float> WbBulletSlow;

        /// <summary>
        /// Declared apart from the Ar group, but Bind stores it under "MARVEL - Arc Reactor", so it
        /// is reset along with that section.
        /// </summary>
        internal static ConfigEntry<float> ArFireRate;

        /// <summary>
        /// Bound in the "MARVEL - Spider-Sense" section.
        /// </summary>
        internal static ConfigEntry<float> SsCooldown;
        internal static ConfigEntry<float> SsWarn;
        internal static ConfigEntry<float> SsMargin;
        internal static ConfigEntry<float> SsSpeed;
        internal static ConfigEntry<float> SsSeconds;
        internal static ConfigEntry<float> SsDodge;
        internal static ConfigEntry<float> SsStackCd;
        internal static ConfigEntry<int> SsMax;

        /// <summary>
        /// Mjolnir entries; the Sb group that follows is bound in its own "MARVEL - Stormbreaker"
        /// section.
        /// </summary>
        internal static ConfigEntry<float> MjCooldown;
        internal static ConfigEntry<float> MjSpeed;
        internal static ConfigEntry<float> MjRange;
        internal static ConfigEntry<float> MjDamage;
        internal static ConfigEntry<float> MjKnock;
        internal static ConfigEntry<float> MjBoltDamage;
        internal static ConfigEntry<float> MjBoltRadius;

        internal static ConfigEntry<float> SbBoltDamage;
        internal static ConfigEntry<float> SbRadiusMult;
        internal static ConfigEntry<float> SbChainRange;
        internal static ConfigEntry<float> SbChainDamage;
        internal static ConfigEntry<float> SbSpeedMult;
        internal static ConfigEntry<int> SbChains;

        /// <summary>
        /// Vibranium Shield, then Adamantium Claws, each in its own section.
        /// </summary>
        internal static ConfigEntry<float> VsCooldown;
        internal static ConfigEntry<float> VsSpeed;
        internal static ConfigEntry<float> VsSeconds;
        internal static ConfigEntry<float> VsDamage;
        internal static ConfigEntry<float> VsKnock;
        internal static ConfigEntry<float> VsRadius;
        internal static ConfigEntry<int> VsBounces;

        internal static ConfigEntry<float> AcCooldown;
        internal static ConfigEntry<float> AcReach;
        internal static ConfigEntry<float> AcDamage;
        internal static ConfigEntry<float> AcKnock;
        internal static ConfigEntry<float> AcMove;

        /// <summary>
        /// Healing Factor, then Gamma Rage; both have a MaxCopies entry as an int.
        /// </summary>
        internal static ConfigEntry<float> HfDelay;
        internal static ConfigEntry<float> HfFast;
        internal static ConfigEntry<float> HfSlow;
        internal static ConfigEntry<float> HfHealth;
        internal static ConfigEntry<int> HfMax;

        internal static ConfigEntry<float> GrDamage;
        internal static ConfigEntry<float> GrSize;
        internal static ConfigEntry<float> GrSizeExtra;
        internal static ConfigEntry<float> GrMove;
        internal static ConfigEntry<float> GrHealth;
        internal static ConfigEntry<float> GrFullAt;
        internal static ConfigEntry<int> GrMax;

        /// <summary>
        /// Power Stone has three int entries (hits, minimum hits, max copies); the others are
        /// floats.
        /// </summary>
        internal static ConfigEntry<int> PsHits;
        internal static ConfigEntry<int> PsMinHits;
        internal static ConfigEntry<int> PsMax;
        internal static ConfigEntry<float> PsRadius;
        internal static ConfigEntry<float> PsDamage;
        internal static ConfigEntry<float> PsLaunch;
        internal static ConfigEntry<float> PsGunDamage;
        internal static ConfigEntry<float> PsStackDamage;
        internal static ConfigEntry<float> PsStackRadius;

        /// <summary>
        /// Space Stone, Time Stone and Infinity Gauntlet groups, each bound in its own "MARVEL - "
        /// section.
        /// </summary>
        internal static ConfigEntry<float> SpCooldown;
        internal static ConfigEntry<float> SpDistance;
        internal static ConfigEntry<float> SpWindow;

        internal static ConfigEntry<float> TsThreshold;
        internal static ConfigEntry<float> TsSeconds;
        internal static ConfigEntry<float> TsRadius;
        internal static ConfigEntry<float> TsMove;
        internal static ConfigEntry<float> TsFire;
        internal static ConfigEntry<float> TsBullets;
        internal static ConfigEntry<float> TsRewake;
        internal static ConfigEntry<int> TsMax;

        internal static ConfigEntry<float> IgFraction;
        internal static ConfigEntry<float> IgDamage;
        internal static ConfigEntry<float> IgHealth;
        internal static ConfigEntry<int> IgStones;

        /// <summary>
        /// Only these Unibeam entries, plus RpRecoil, are read by McuUnibeam in this file;
        /// TwCooldown and TwSpread belong to the "MARVEL - Twin Storm" section.
        /// </summary>
        internal static ConfigEntry<float> UbCooldown;
        internal static ConfigEntry<float> UbDamageMult;
        internal static ConfigEntry<float> UbWidthMult;
        internal static ConfigEntry<float> UbLength;
        internal static ConfigEntry<float> UbLaunch;
        internal static ConfigEntry<float> UbShieldRefill;

        internal static ConfigEntry<float> TwCooldown;
        internal static ConfigEntry<float> TwSpread;

        /// <summary>
        /// Must be called once with the plugin's ConfigFile before any entry is read. Each call to
        /// ConfigFile.Bind registers the section/key pair and returns an entry holding the stored
        /// value, or the default when the file has none. Renaming a section or key therefore starts
        /// a fresh entry and leaves the old stored value unused.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Every section name here begins with "MARVEL - ". ResetIfOld matches on that prefix,
            // so a new MARVEL section must keep it to be covered by the version reset.
            RpCooldown = c.Bind("MARVEL - Repulsor Blast", "Cooldown", 2.5f, "Seconds between blasts (block triggers it).");
            RpDamage = c.Bind("MARVEL - Repulsor Blast", "Damage", 32f, "Beam damage, times your gun damage multiplier.");
            RpWidth = c.Bind("MARVEL - Repulsor Blast", "BeamWidth", 1.1f, "Beam thickness in world units (drawn width = hit width).");
            RpLength = c.Bind("MARVEL - Repulsor Blast", "BeamLength", 16f, "Beam length. It stops at walls.");
            RpLaunch = c.Bind("MARVEL - Repulsor Blast", "LaunchSpeed", 34f, "Speed enemies are thrown along the beam.");
            RpRecoil = c.Bind("MARVEL - Repulsor Blast", "RecoilSpeed", 10f, "Speed you are pushed back when you fire (0 = none).");
            RpStackDamage = c.Bind("MARVEL - Repulsor Blast", "StackDamage", 0.5f, "Extra beam damage per extra copy (0.5 = +50% of the base per copy).");
            RpStackWidth = c.Bind("MARVEL - Repulsor Blast", "StackWidth", 0.15f, "Extra beam width per extra copy (0.15 = +15% per copy).");
            RpMax = c.Bind("MARVEL - Repulsor Blast", "MaxCopies", 4, "Copies that count for stacking.");

            ArBlockCd = c.Bind("MARVEL - Arc Reactor", "BlockCooldownMultiplier", 0.8f, "Block cooldown multiplier (per copy, it compounds).");
            ArShield = c.Bind("MARVEL - Arc Reactor", "Shield", 30f, "Shield points per copy: damage the reactor soaks before your health takes any.");
            ArDelay = c.Bind("MARVEL - Arc Reactor", "RechargeDelay", 2f, "Seconds without taking damage before the shield recharges.");
            // Bound out of declaration order but into the Arc Reactor section; order of Bind calls
            // has no effect on which section an entry lands in.
            ArFireRate = c.Bind("MARVEL - Arc Reactor", "FireRateMultiplier", 1.15f, "Gun effect: the reactor powers your gun too: fire rate x this per copy (a normal stat: 1.15 = +15%).");
            ArRate = c.Bind("MARVEL - Arc Reactor", "RechargePerSecond", 20f, "Shield points recharged per second, per copy.");
            ArRepulsorWidth = c.Bind("MARVEL - Arc Reactor", "RepulsorWidthMultiplier", 1.35f, "Repulsor Blast beam width multiplier when you also own Arc Reactor.");
            ArMax = c.Bind("MARVEL - Arc Reactor", "MaxCopies", 4, "Copies that count for stacking.");

            WbCooldown = c.Bind("MARVEL - Web Shooters", "Cooldown", 2.2f, "Seconds between webs (jump in mid-air with no jumps left).");
            WbZipRange = c.Bind("MARVEL - Web Shooters", "ZipRange", 16f, "Farthest wall a web can grab to zip to.");
            WbZipSpeed = c.Bind("MARVEL - Web Shooters", "ZipSpeed", 50f, "Zip speed.");
            WbWebRange = c.Bind("MARVEL - Web Shooters", "WebEnemyRange", 20f, "Range at which an enemy near your aim gets webbed instead.");
            WbAssist = c.Bind("MARVEL - Web Shooters", "AimAssistDegrees", 18f, "How close to your aim an enemy must be to be webbed.");
            WbSlow = c.Bind("MARVEL - Web Shooters", "SlowMultiplier", 0.45f, "Webbed enemies' movement speed multiplier.");
            WbSlowSeconds = c.Bind("MARVEL - Web Shooters", "SlowSeconds", 2.5f, "How long the web slows them.");
            WbBulletSlow = c.Bind("MARVEL - Web Shooters", "BulletHitSlow", 0.25f, "Gun effect: your bullets carry web fluid: vanilla slow-on-hit stat (0.25 = 25%, fading over about a second).");
            WbYank = c.Bind("MARVEL - Web Shooters", "YankSpeed", 14f, "Speed a webbed enemy is yanked toward you (0 = none).");

            SsCooldown = c.Bind("MARVEL - Spider-Sense", "Cooldown", 3.5f, "Seconds before it can warn you again.");
            SsWarn = c.Bind("MARVEL - Spider-Sense", "WarningSeconds", 0.3f, "A bullet that will reach you within this many seconds sets it off.");
            SsMargin = c.Bind("MARVEL - Spider-Sense", "Margin", 0.5f, "Extra distance around your body that counts as 'about to hit'.");
            SsSpeed = c.Bind("MARVEL - Spider-Sense", "SpeedMultiplier", 1.6f, "Movement speed multiplier after the warning.");
            SsSeconds = c.Bind("MARVEL - Spider-Sense", "SpeedSeconds", 1.2f, "How long the speed lasts.");
            SsDodge = c.Bind("MARVEL - Spider-Sense", "DodgeDistance", 2.6f, "Length of the automatic sidestep out of the bullet's path (0 = none).");
            SsStackCd = c.Bind("MARVEL - Spider-Sense", "StackCooldownMultiplier", 0.75f, "Cooldown multiplier per extra copy.");
            SsMax = c.Bind("MARVEL - Spider-Sense", "MaxCopies", 3, "Copies that count for stacking.");

            MjCooldown = c.Bind("MARVEL - Mjolnir", "Cooldown", 3f, "Seconds between throws (block triggers it; the hammer must be back).");
            MjSpeed = c.Bind("MARVEL - Mjolnir", "Speed", 40f, "Hammer flight speed.");
            MjRange = c.Bind("MARVEL - Mjolnir", "Range", 18f, "Distance before the hammer flies back.");
            MjDamage = c.Bind("MARVEL - Mjolnir", "HammerDamage", 30f, "Hammer impact damage, times your gun damage multiplier.");
            MjKnock = c.Bind("MARVEL - Mjolnir", "KnockbackSpeed", 26f, "Speed the hammer throws enemies.");
            MjBoltDamage = c.Bind("MARVEL - Mjolnir", "LightningDamage", 22f, "Lightning damage around the struck enemy, times your gun damage multiplier.");
            MjBoltRadius = c.Bind("MARVEL - Mjolnir", "LightningRadius", 2.6f, "Lightning strike radius.");

            SbBoltDamage = c.Bind("MARVEL - Stormbreaker", "ExtraLightningDamage", 18f, "Extra lightning damage per strike, times your gun damage multiplier.");
            SbRadiusMult = c.Bind("MARVEL - Stormbreaker", "LightningRadiusMultiplier", 1.7f, "Lightning radius multiplier.");
            // An int entry among floats; the type of the default value (2, not 2f) fixes the
            // entry's type.
            SbChains = c.Bind("MARVEL - Stormbreaker", "Chains", 2, "Extra enemies the lightning arcs to.");
            SbChainRange = c.Bind("MARVEL - Stormbreaker", "ChainRange", 12f, "How far the lightning arcs.");
            SbChainDamage = c.Bind("MARVEL - Stormbreaker", "ChainDamage", 16f, "Damage per arc, times your gun damage multiplier.");
            SbSpeedMult = c.Bind("MARVEL - Stormbreaker", "HammerSpeedMultiplier", 1.25f, "Hammer speed multiplier. Also strikes where the hammer turns back.");

            VsCooldown = c.Bind("MARVEL - Vibranium Shield", "Cooldown", 3f, "Seconds between throws (your first shot after it is back and ready throws it).");
            VsSpeed = c.Bind("MARVEL - Vibranium Shield", "Speed", 36f, "Shield flight speed.");
            VsSeconds = c.Bind("MARVEL - Vibranium Shield", "OutboundSeconds", 1.1f, "Seconds the shield flies (ricocheting) before it comes back.");
            VsBounces = c.Bind("MARVEL - Vibranium Shield", "Ricochets", 3, "Wall ricochets before it comes back early.");
            VsDamage = c.Bind("MARVEL - Vibranium Shield", "Damage", 26f, "Damage to each enemy it strikes (once per throw), times your gun damage multiplier.");
            VsKnock = c.Bind("MARVEL - Vibranium Shield", "KnockbackSpeed", 20f, "Speed the shield throws enemies.");
            VsRadius = c.Bind("MARVEL - Vibranium Shield", "Radius", 0.9f, "Shield radius: enemy bullets inside it are stopped.");

            AcCooldown = c.Bind("MARVEL - Adamantium Claws", "Cooldown", 0.85f, "Seconds between automatic slashes.");
            AcReach = c.Bind("MARVEL - Adamantium Claws", "Reach", 2.4f, "Gap between you and an enemy at which the claws slash.");
            AcDamage = c.Bind("MARVEL - Adamantium Claws", "Damage", 26f, "Slash damage (flat).");
            AcKnock = c.Bind("MARVEL - Adamantium Claws", "KnockbackSpeed", 14f, "Speed a slash throws the enemy.");
            AcMove = c.Bind("MARVEL - Adamantium Claws", "MovementSpeedMultiplier", 1.1f, "Movement speed multiplier.");

            HfDelay = c.Bind("MARVEL - Healing Factor", "Delay", 1.5f, "Seconds without taking damage before fast regeneration starts.");
            HfFast = c.Bind("MARVEL - Healing Factor", "FastRegen", 0.12f, "Share of max health regenerated per second after the delay, per copy.");
            HfSlow = c.Bind("MARVEL - Healing Factor", "SlowRegen", 0.025f, "Share of max health regenerated per second while taking damage, per copy.");
            HfHealth = c.Bind("MARVEL - Healing Factor", "HealthMultiplier", 1.2f, "Max health multiplier (per copy, it compounds).");
            HfMax = c.Bind("MARVEL - Healing Factor", "MaxCopies", 3, "Copies that count for stacking.");

            GrDamage = c.Bind("MARVEL - Gamma Rage", "MaxDamageBonus", 0.8f, "Extra gun damage at full rage, per copy (0.8 = +80%).");
            GrSize = c.Bind("MARVEL - Gamma Rage", "MaxSizeBonus", 0.3f, "Extra size at full rage for the first copy (0.3 = +30%).");
            GrSizeExtra = c.Bind("MARVEL - Gamma Rage", "ExtraCopySizeBonus", 0.1f, "Extra size at full rage for each further copy.");
            GrMove = c.Bind("MARVEL - Gamma Rage", "MaxSpeedBonus", 0.15f, "Extra movement speed at full rage, per copy.");
            GrHealth = c.Bind("MARVEL - Gamma Rage", "HealthMultiplier", 1.15f, "Max health multiplier (per copy, it compounds).");
            GrFullAt = c.Bind("MARVEL - Gamma Rage", "FullRageHealth", 0.2f, "Health share at which rage is full (it builds from full health down to this).");
            GrMax = c.Bind("MARVEL - Gamma Rage", "MaxCopies", 3, "Copies that count for stacking.");

            PsHits = c.Bind("MARVEL - Power Stone", "HitsToCharge", 3, "Hits you land to charge the stone (one copy).");
            PsMinHits = c.Bind("MARVEL - Power Stone", "MinHitsToCharge", 2, "Each extra copy needs one hit less, down to this.");
            PsRadius = c.Bind("MARVEL - Power Stone", "Radius", 7f, "Shockwave radius.");
            PsDamage = c.Bind("MARVEL - Power Stone", "Damage", 36f, "Shockwave damage at the centre (half at the edge), times your gun damage multiplier.");
            PsLaunch = c.Bind("MARVEL - Power Stone", "LaunchSpeed", 30f, "Speed enemies are thrown out of the shockwave.");
            PsGunDamage = c.Bind("MARVEL - Power Stone", "DamageMultiplier", 1.1f, "Gun damage multiplier (per copy, it compounds).");
            PsStackDamage = c.Bind("MARVEL - Power Stone", "StackDamage", 0.35f, "Extra shockwave damage per extra copy (0.35 = +35% of the base).");
            PsStackRadius = c.Bind("MARVEL - Power Stone", "StackRadius", 1f, "Extra shockwave radius per extra copy.");
            PsMax = c.Bind("MARVEL - Power Stone", "MaxCopies", 3, "Copies that count for stacking.");

            SpCooldown = c.Bind("MARVEL - Space Stone", "Cooldown", 3f, "Seconds between teleports.");
            SpDistance = c.Bind("MARVEL - Space Stone", "Distance", 12f, "Teleport distance along your aim (stops short of walls).");
            SpWindow = c.Bind("MARVEL - Space Stone", "DoubleTapSeconds", 0.35f, "Two block presses within this many seconds teleport you.");

            TsThreshold = c.Bind("MARVEL - Time Stone", "HealthThreshold", 0.35f, "The stone wakes when your health drops below this share (one use per point per copy).");
            TsSeconds = c.Bind("MARVEL - Time Stone", "Seconds", 3.5f, "How long time bends.");
            TsRadius = c.Bind("MARVEL - Time Stone", "Radius", 9f, "Radius of the bent-time field around you.");
            TsMove = c.Bind("MARVEL - Time Stone", "EnemySpeedMultiplier", 0.4f, "Movement speed multiplier of enemies inside the field.");
            TsFire = c.Bind("MARVEL - Time Stone", "EnemyFireRateMultiplier", 0.5f, "Fire rate multiplier of enemies inside the field.");
            TsBullets = c.Bind("MARVEL - Time Stone", "BulletSpeedMultiplier", 0.25f, "Speed multiplier of enemy bullets inside the field.");
            TsRewake = c.Bind("MARVEL - Time Stone", "RewakeSeconds", 1f, "With uses left, seconds after a field ends before it can wake again.");
            TsMax = c.Bind("MARVEL - Time Stone", "MaxCopies", 3, "Copies that count (uses per point).");

            IgFraction = c.Bind("MARVEL - Infinity Gauntlet", "SnapFraction", 0.4f, "Share of every enemy's CURRENT health the snap removes (never kills). Once per point.");
            // Int entry; the description says stones are counted as distinct cards.
            IgStones = c.Bind("MARVEL - Infinity Gauntlet", "StonesNeeded", 2, "Different Infinity Stones you must own before the Gauntlet can be offered.");
            IgDamage = c.Bind("MARVEL - Infinity Gauntlet", "DamageMultiplier", 1.15f, "Gun damage multiplier.");
            IgHealth = c.Bind("MARVEL - Infinity Gauntlet", "HealthMultiplier", 1.15f, "Max health multiplier.");

            UbCooldown = c.Bind("MARVEL - Unibeam", "Cooldown", 2.5f, "Seconds between Unibeams (block triggers it; it replaces the Repulsor Blast).");
            UbDamageMult = c.Bind("MARVEL - Unibeam", "DamageMultiplier", 1.7f, "Damage multiplier over the Repulsor Blast beam (its stacking included).");
            UbWidthMult = c.Bind("MARVEL - Unibeam", "WidthMultiplier", 1.8f, "Width multiplier over the (reactor-widened) Repulsor beam.");
            UbLength = c.Bind("MARVEL - Unibeam", "BeamLength", 24f, "Beam length. It stops at walls.");
            UbLaunch = c.Bind("MARVEL - Unibeam", "LaunchSpeed", 42f, "Speed enemies are thrown along the beam.");
            UbShieldRefill = c.Bind("MARVEL - Unibeam", "ShieldRefillPerHit", 0.5f, "Share of the reactor shield refilled per enemy the beam hits.");

            TwCooldown = c.Bind("MARVEL - Twin Storm", "Cooldown", 3f, "Seconds between twin throws (block triggers it; both weapons must be back).");
            TwSpread = c.Bind("MARVEL - Twin Storm", "SpreadDegrees", 14f, "Angle between your aim and each weapon's flight.");

            // Must stay after all the Bind calls: the reset walks only the entries already bound
            // on this ConfigFile, so anything bound later would keep its old value.
            ResetIfOld(c);
        }

        // Resets every MARVEL entry to its default once per defaults version.
        private static void ResetIfOld(ConfigFile c)
        {
            // Lives in the "Meta" section, so the prefix check below never resets the version
            // marker itself. A missing key reads as 0, which is below DefaultsVersion, so a fresh
            // file also passes through the reset once; there it only rewrites values that are
            // already defaults and saves.
            var version = c.Bind("Meta", "MarvelDefaultsVersion", 0, "Internal. Lets updates reset the MARVEL defaults.");
            // With DefaultsVersion 2, a stored 2 (or higher) returns at once; a stored 0 or 1
            // falls through to the reset.
            if (version.Value >= DefaultsVersion)
            {
                return;
            }
            // Iterates over a copied list of the bound definitions, so the loop does not walk the
            // live key collection while values are being written.
            foreach (var def in new List<ConfigDefinition>(c.Keys))
            {
                if (def.Section.StartsWith("MARVEL - "))
                {
                    // DefaultValue is the value passed to Bind for that entry, so the boxed type
                    // always matches the entry's own type.
                    c[def].BoxedValue = c[def].DefaultValue;
                }
            }
            // Writing the new version and saving makes the reset run only once: the next load
            // reads 2 and returns early.
            version.Value = DefaultsVersion;
            c.Save();
        }
    }
    // ---------- Unibeam ----------
    // One block = one shot (replaces Repulsor Blast): harder hitting, wider beam; refills the shield per enemy hit.
    public class McuUnibeam : CrossverseCards.Core.BlockTechnique, IMcuGauge
    {
        /// <summary>
        /// Time.time at which the next shot is allowed; 0 means ready at once. OnBlock sets it on
        /// the owner, McuUnibeamFx sets it on every machine, and RearmAll clears it.
        /// </summary>
        internal float readyAt;
        /// <summary>
        /// Gauge data read through IMcuGauge: sort position 11, a single pip, lit (1) while
        /// Time.time has reached readyAt, drawn in pale gold.
        /// </summary>
        public int GaugeOrder => 11;
        public int GaugeCount => 1;
        public int GaugeLit => Time.time >= readyAt ? 1 : 0;
        public Color GaugeColor => McuColors.PaleGold;

        /// <summary>
        /// Registers the component in the static McuRegistry list; OnDestroy removes it again, so
        /// RearmAll only reaches live components.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            McuRegistry<McuUnibeam>.All.Add(this);
        }

        /// <summary>
        /// Hands the owning player to McuHud.Ensure once the technique has started.
        /// </summary>
        protected override void Started()
        {
            McuHud.Ensure(player);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            McuRegistry<McuUnibeam>.All.Remove(this);
        }

        /// <summary>
        /// Clears readyAt on every registered Unibeam, making each ready to fire immediately.
        /// </summary>
        internal static void RearmAll()
        {
            McuRegistry<McuUnibeam>.ForEach(u => u.readyAt = 0f);
        }

        /// <summary>
        /// Floors the configured cooldown at 0.3 seconds: 2.5 stays 2.5, while 0.1, 0 or a negative
        /// value all give 0.3. Static so the RPC handler can apply it too; each machine uses its
        /// own config value.
        /// </summary>
        private static float Cooldown => Mathf.Max(0.3f, McuCfg.UbCooldown.Value);

        protected override void OnBlock()
        {
            // Only the owning client fires, and only while alive and off cooldown; remote copies
            // get their cooldown from McuUnibeamFx instead.
            if (!IsLocal || !Alive || Time.time < readyAt)
            {
                return;
            }
            // The cooldown is stamped before the beam fires, so a second block arriving in the
            // same frame is rejected by the check above.
            readyAt = Time.time + Cooldown;
            Vector2 aim = AimOwner();
            // Starts from the Repulsor width for this player and scales it by the Unibeam
            // multiplier, floored at 0.2: a base of 1.1 with the default 1.8 gives 1.98.
            float width = McuRepulsor.WidthFor(player) * Mathf.Max(0.2f, McuCfg.UbWidthMult.Value);
            // Repulsor damage times the Unibeam multiplier (floored at 0), times the gun's damage
            // scale: a base of 32 with the default 1.7 gives 54.4 before the gun scale is applied.
            float dmg = McuRepulsor.DamageFor(player) * Mathf.Max(0f, McuCfg.UbDamageMult.Value) * CrossverseCards.Core.Technique.DamageScale(Gun);
            // Length is floored at 2 world units.
            float length = Mathf.Max(2f, McuCfg.UbLength.Value);
            // McuRepulsor.Beam deals the hits and returns how many enemies were struck, plus the
            // beam's start, end and whether it ended on a wall. Recoil reuses the Repulsor recoil
            // times 1.4, so the default 10 becomes 14.
            int hits = McuRepulsor.Beam(player, data, aim, length, width, dmg,
                Mathf.Max(0f, McuCfg.UbLaunch.Value), Mathf.Max(0f, McuCfg.RpRecoil.Value) * 1.4f,
                out Vector2 origin, out Vector2 end, out bool hitWall);
            // Refill share grows with each enemy hit and is clamped to 0..1: with the default 0.5,
            // no hit gives 0, one hit gives 0.5, and three hits give 1.5, clamped to 1.
            float refill = Mathf.Clamp01(hits * Mathf.Max(0f, McuCfg.UbShieldRefill.Value));
            // Called directly as well as by RPC, because RPC_Others skips the sender; without this
            // call the shooter would get no effects, no shield refill and no Repulsor cooldown
            // sync.
            McuUnibeamFx(player.playerID, origin.x, origin.y, end.x, end.y, width, hitWall, refill);
            // Offline play skips the RPC; the direct call above already covered the only machine.
            if (CrossverseCards.Util.Players.Networked)
            {
                UnboundLib.NetworkingManager.RPC_Others(typeof(McuUnibeam), nameof(McuUnibeamFx),
                    player.playerID, origin.x, origin.y, end.x, end.y, width, hitWall, refill);
            }
            // Reports width to two decimals, damage as a whole number and the refill as a percent
            // (0.5 shows as 50%).
            McuLog.Once("unibeam", string.Format(
                "Unibeam fired (width {0:0.00}, damage {1:0}, {2} hit, shield refill {3:0}%).",
                width, dmg, hits, refill * 100f));
        }

        /// <summary>
        /// Runs on each client for the firing player, including the shooter through the direct
        /// call. An unknown player ID returns before anything changes.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void McuUnibeamFx(int playerID, float ox, float oy, float ex, float ey, float width, bool hitWall, float refill)
        {
            Player p = CrossverseCards.Util.Players.ById(playerID);
            if (p == null)
            {
                return;
            }
            // Uses this machine's configured cooldown, so remote gauges follow the local config
            // value rather than the shooter's.
            float cd = Cooldown;
            var u = p.GetComponent<McuUnibeam>();
            if (u != null)
            {
                u.readyAt = Time.time + cd;
            }
            // Also puts the Repulsor on the same cooldown, so the two block-triggered beams cannot
            // fire back to back.
            var rep = p.GetComponent<McuRepulsor>();
            if (rep != null)
            {
                rep.readyAt = Time.time + cd;
            }
            var reactor = p.GetComponent<McuArcReactor>();
            // The reactor is refilled only when the player owns one and the beam hit at least one
            // enemy.
            if (reactor != null && refill > 0f)
            {
                reactor.Refill(refill);
            }
            var o = new Vector2(ox, oy);
            var e = new Vector2(ex, ey);
            // Falls back to Vector2.right when start and end are within 0.01 units, so a
            // zero-length beam never normalises a zero vector; the direction drives the sparks and
            // the shake.
            Vector2 dir = (e - o).sqrMagnitude > 0.0001f ? (e - o).normalized : Vector2.right;
            CrossverseCards.Util.Sfx.Play("mcu_repulsor", 1f, 0.72f, 0f);
            CrossverseCards.Util.Sfx.Play("mcu_reactor_up", 0.7f, 0.8f, 0f);
            // Three beams are drawn over each other: full width, 0.6 of it and a white core at
            // 0.28, with shorter lifetimes toward the core.
            CrossverseCards.Core.Fx.Beam(o, e, width, McuColors.A(McuColors.Repulsor, 0.8f), 0.4f);
            CrossverseCards.Core.Fx.Beam(o, e, width * 0.6f, McuColors.A(McuColors.PaleGold, 0.7f), 0.34f);
            CrossverseCards.Core.Fx.Beam(o, e, width * 0.28f, Color.white, 0.3f);
            // The effects at the player's body are skipped when BodyVisibility reports the body as
            // not visible; the beam effects above and below are drawn either way.
            if (CrossverseCards.Core.BodyVisibility.Visible(p))
            {
                Vector2 at = p.transform.position;
                // The rotation argument grows with Time.time, so each shot's hex sprite starts at
                // a different angle.
                CrossverseCards.Core.Fx.Spawn(McuSprites.Hex, at, Time.time * 90f, 1.2f, 3.4f, McuColors.A(McuColors.Repulsor, 0.9f), 0.35f, 19);
                CrossverseCards.Core.Fx.Flash(at, 3.2f, McuColors.A(McuColors.PaleGold, 0.9f), 0.25f);
            }
            // One white ring at the beam's start, up to 2.4 times the beam width.
            CrossverseCards.Core.Fx.Ring(o, 0.3f, width * 2.4f, McuColors.A(Color.white, 0.95f), 0.25f);
            // Five rings spaced at 1/6 through 5/6 of the beam, each lasting 0.03 seconds longer
            // than the one before: 0.28 seconds for the first and 0.40 for the last.
            for (int i = 1; i <= 5; i++)
            {
                CrossverseCards.Core.Fx.Ring(Vector2.Lerp(o, e, i / 6f), width * 0.35f, width * 1.3f, McuColors.A(McuColors.Repulsor, 0.75f), 0.25f + i * 0.03f);
            }
            // Only a wall stop gets an impact flash at the end, sized from the beam width.
            if (hitWall)
            {
                CrossverseCards.Core.Fx.Flash(e, width * 2.2f, McuColors.A(McuColors.PaleGold, 0.9f), 0.2f);
                // Sparks are thrown back along -dir, away from the wall and toward the shooter.
                CrossverseCards.Core.Fx.Sparks(e, -dir, 150f, 22, 6f, 16f, McuColors.PaleGold, 0.35f, 0.12f);
            }
            // The screen shake follows the beam direction, scaled by 1.3.
            CrossverseCards.Core.Fx.Shake(dir * 1.3f);
        }
    }
}
