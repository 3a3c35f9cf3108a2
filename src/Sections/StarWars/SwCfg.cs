/*
 * Declares every tunable of the STAR WARS cards as a BepInEx config entry and binds them all in
 * one call, with one section per card whose name starts with "STAR WARS - ". Bind assigns the
 * static fields that the cards read through .Value. It then finishes with ResetIfOld, which
 * compares a version number stored under "Meta" with DefaultsVersion and, when the stored number
 * is lower, puts every entry in those sections back to its default. Other code in the document
 * reads some entries directly, such as SwForce scaling Force cooldown, damage, launch and heals by
 * the mastery entries.
 */
using BepInEx.Configuration;

namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// Holds only static state, so every reader shares the one set of entries bound from the
    /// ConfigFile passed to Bind.
    /// </summary>
    internal static class SwCfg
    {
        // Bump to reset every STAR WARS value to the current defaults on the next launch.
        private const int DefaultsVersion = 2;

        /// <summary>
        /// Every field here is null until Bind runs, so reading .Value earlier (for example
        /// SwForce.Cooldown reading LiCooldown) throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<float> LsDamage, LsReach, LsCooldown, LsWindow, LsKnock;
        internal static ConfigEntry<float> LsReflectMult, LsReflectSpeed, LsReflectMin;
        internal static ConfigEntry<float> StDamage, StRange, StSpeed, StCooldown, StHitRadius;
        internal static ConfigEntry<float> KyDamage, KyReach, KyBlockCd;
        /// <summary>
        /// Copy caps are int entries because Bind takes the entry's type from its default, so 3
        /// makes a ConfigEntry&lt;int&gt; and the file holds whole numbers for them.
        /// </summary>
        internal static ConfigEntry<int> KyMax;
        internal static ConfigEntry<float> FpRange, FpAngle, FpDamage, FpLaunch, FpCooldown, FpBulletSpeed;
        internal static ConfigEntry<float> FpStackPower, FpStackRange, FpGunKnockback;
        internal static ConfigEntry<int> FpMax;
        internal static ConfigEntry<float> PlSpeed, PlCooldown, PlMinRange, PlMaxRange, PlStackCd;
        internal static ConfigEntry<int> PlMax;
        internal static ConfigEntry<float> FlRange, FlDamage, FlChainRange, FlChainMult, FlSeconds, FlDrain, FlCooldown, FlStackDamage;
        internal static ConfigEntry<int> FlTicks, FlChains, FlMax;
        internal static ConfigEntry<float> FcSeconds, FcCooldown, FcDamage, FcRange, FcStackCd, FcStackHold;
        internal static ConfigEntry<int> FcMax;
        internal static ConfigEntry<int> FjJumps;
        internal static ConfigEntry<float> FjHeight, FjGravity;
        internal static ConfigEntry<float> TdFuse, TdSpeed, TdRadius, TdDamage, TdEdge, TdLaunch, TdCrater;
        internal static ConfigEntry<float> TdCooldown, TdStackDamage, TdStackRadius;
        internal static ConfigEntry<int> TdMax;
        /// <summary>
        /// The two bool entries of the Thermal Detonator section; ResetIfOld puts them back to true
        /// like the numeric entries, since it works on boxed values.
        /// </summary>
        internal static ConfigEntry<bool> TdCarve, TdSelfKnock;
        internal static ConfigEntry<float> JpFuel, JpRise, JpAccel, JpRefill, JpAirRefill, JpHoldDelay;
        internal static ConfigEntry<float> BkReduction, BkRicochet, BkRicochetDamage, BkHealth;
        internal static ConfigEntry<float> BkStackReduction, BkStackRicochet, BkMaxReduction;
        internal static ConfigEntry<int> BkMax;
        /// <summary>
        /// SwForce reads LiHeal and LiCooldown only for players carrying SwLightSideEffect;
        /// LiCooldown is clamped to 0.1–5 there, so 0.7 stays 0.7 while a 0 in the file becomes
        /// 0.1.
        /// </summary>
        internal static ConfigEntry<float> LiHeal, LiCooldown, LiHealth;
        /// <summary>
        /// For players carrying SwDarkSideEffect, SwForce floors DaDamage and DaLaunch at 0, and
        /// OnDamage heals damage times DaLifesteal: 40 damage at 0.3 heals 12, while 1 damage heals
        /// 0.3 and is skipped as not above 0.5.
        /// </summary>
        internal static ConfigEntry<float> DaDamage, DaLifesteal, DaLaunch;
        internal static ConfigEntry<float> SsCooldown, SsReach, SsPushRange, SsPushPower;

        internal static void Bind(ConfigFile c)
        {
            // Section names must keep the "STAR WARS - " prefix, because ResetIfOld picks its
            // entries by that prefix; a section renamed without it is never reset, and renaming a
            // key or section makes Bind read a brand-new entry at its default.
            LsDamage = c.Bind("STAR WARS - Lightsaber", "CutDamage", 50f, "Damage of a saber swing, times your gun damage multiplier (vanilla bullet = 55).");
            LsReach = c.Bind("STAR WARS - Lightsaber", "Reach", 3.2f, "Reach of the swing from your centre, in world units (bullets inside it are reflected).");
            LsCooldown = c.Bind("STAR WARS - Lightsaber", "Cooldown", 0.9f, "Minimum seconds between swings (on top of the block cooldown).");
            LsWindow = c.Bind("STAR WARS - Lightsaber", "DeflectSeconds", 0.38f, "How long a swing cuts and reflects.");
            LsKnock = c.Bind("STAR WARS - Lightsaber", "KnockbackSpeed", 14f, "Speed enemies are knocked away by a cut.");
            LsReflectMult = c.Bind("STAR WARS - Lightsaber", "ReflectDamageMultiplier", 1f, "A reflected bolt deals the bullet's damage times this.");
            // Bind order only decides when each field is assigned; entries are looked up by
            // section and key, so binding ReflectMin before ReflectSpeed changes nothing that is
            // read.
            LsReflectMin = c.Bind("STAR WARS - Lightsaber", "ReflectMinDamage", 12f, "Least damage a reflected bolt deals.");
            LsReflectSpeed = c.Bind("STAR WARS - Lightsaber", "ReflectSpeed", 60f, "Speed of reflected bolts (they fly along your aim).");

            // A Bind keeps the value already stored under its key, so changing a default here
            // reaches existing installs only after DefaultsVersion is raised.
            StDamage = c.Bind("STAR WARS - Saber Throw", "Damage", 35f, "Damage each time the thrown saber passes through an enemy (once out, once back), times your gun damage multiplier.");
            StRange = c.Bind("STAR WARS - Saber Throw", "Range", 11f, "How far the saber flies before it turns back.");
            StSpeed = c.Bind("STAR WARS - Saber Throw", "Speed", 32f, "Flight speed.");
            StCooldown = c.Bind("STAR WARS - Saber Throw", "Cooldown", 3f, "Seconds between throws (counted from the throw).");
            StHitRadius = c.Bind("STAR WARS - Saber Throw", "HitRadius", 1.4f, "Radius of the spinning blade (enemies and bullets inside are cut).");

            KyDamage = c.Bind("STAR WARS - Kyber Crystal", "SaberDamageMultiplier", 1.5f, "Lightsaber and Saber Throw damage multiplier (each further copy adds the same bonus again).");
            KyReach = c.Bind("STAR WARS - Kyber Crystal", "SaberReachMultiplier", 1.3f, "Lightsaber reach multiplier (each further copy adds half this bonus).");
            KyBlockCd = c.Bind("STAR WARS - Kyber Crystal", "BlockCooldownMultiplier", 0.85f, "Block cooldown multiplier (per copy, it compounds).");
            KyMax = c.Bind("STAR WARS - Kyber Crystal", "MaxCopies", 3, "Copies that count for stacking (saber damage adds up per copy, reach grows half as fast).");

            FpRange = c.Bind("STAR WARS - Force Push", "Range", 9f, "Reach of the cone.");
            // The value is a half-angle, so the default 55 spans a 110-degree cone in total.
            FpAngle = c.Bind("STAR WARS - Force Push", "HalfAngle", 55f, "Half-angle of the cone in degrees (enemies very close are pushed whatever the angle).");
            FpDamage = c.Bind("STAR WARS - Force Push", "Damage", 15f, "Damage, times your gun damage multiplier.");
            FpLaunch = c.Bind("STAR WARS - Force Push", "LaunchSpeed", 34f, "Speed enemies are thrown at point blank (less at the edge).");
            FpCooldown = c.Bind("STAR WARS - Force Push", "Cooldown", 2.5f, "Minimum seconds between pushes (on top of the block cooldown).");
            FpBulletSpeed = c.Bind("STAR WARS - Force Push", "BulletSpeed", 45f, "Enemy bullets in the cone are flung away at least this fast.");
            FpStackPower = c.Bind("STAR WARS - Force Push", "StackPower", 0.3f, "Extra damage and launch per extra copy (0.3 = +30%).");
            FpStackRange = c.Bind("STAR WARS - Force Push", "StackRange", 1.5f, "Extra cone reach per extra copy.");
            FpGunKnockback = c.Bind("STAR WARS - Force Push", "BulletKnockbackMultiplier", 1.3f, "Gun effect: the Force rides your shots: bullet knockback x this per copy (a normal stat: 1.3 = +30%).");
            FpMax = c.Bind("STAR WARS - Force Push", "MaxCopies", 3, "Copies that count for stacking.");

            PlSpeed = c.Bind("STAR WARS - Force Pull", "MaxPullSpeed", 30f, "Speed the enemy is yanked toward you (scales down for close enemies).");
            PlCooldown = c.Bind("STAR WARS - Force Pull", "Cooldown", 3f, "Seconds between pulls.");
            PlMinRange = c.Bind("STAR WARS - Force Pull", "MinRange", 3f, "Enemies closer than this are not pulled.");
            PlMaxRange = c.Bind("STAR WARS - Force Pull", "MaxRange", 22f, "Enemies farther than this are not pulled.");
            PlStackCd = c.Bind("STAR WARS - Force Pull", "StackCooldownMultiplier", 0.75f, "Cooldown multiplier per extra copy.");
            PlMax = c.Bind("STAR WARS - Force Pull", "MaxCopies", 3, "Copies that count for stacking.");

            FlRange = c.Bind("STAR WARS - Force Lightning", "Range", 13f, "Reach of the first arc (it picks the enemy nearest your aim).");
            FlDamage = c.Bind("STAR WARS - Force Lightning", "Damage", 50f, "Total damage to the first target over the whole stream, times your gun damage multiplier.");
            FlTicks = c.Bind("STAR WARS - Force Lightning", "Ticks", 5, "Damage ticks over the stream.");
            FlSeconds = c.Bind("STAR WARS - Force Lightning", "Seconds", 0.7f, "How long the lightning streams.");
            FlChains = c.Bind("STAR WARS - Force Lightning", "Chains", 2, "Extra enemies the lightning jumps to.");
            FlChainRange = c.Bind("STAR WARS - Force Lightning", "ChainRange", 7f, "Farthest jump between enemies.");
            FlChainMult = c.Bind("STAR WARS - Force Lightning", "ChainDamageMultiplier", 0.7f, "Each jump deals this share of the previous target's damage.");
            FlDrain = c.Bind("STAR WARS - Force Lightning", "LifeDrain", 0.25f, "Share of the damage dealt that heals you.");
            FlCooldown = c.Bind("STAR WARS - Force Lightning", "Cooldown", 3f, "Minimum seconds between casts (on top of the block cooldown).");
            FlStackDamage = c.Bind("STAR WARS - Force Lightning", "StackDamage", 0.4f, "Extra lightning damage per extra copy (0.4 = +40%).");
            FlMax = c.Bind("STAR WARS - Force Lightning", "MaxCopies", 3, "Copies that count for stacking.");

            FcSeconds = c.Bind("STAR WARS - Force Choke", "HoldSeconds", 1.1f, "How long the attacker is held in place (they cannot move or act).");
            FcCooldown = c.Bind("STAR WARS - Force Choke", "Cooldown", 5f, "Seconds between holds.");
            FcDamage = c.Bind("STAR WARS - Force Choke", "Damage", 12f, "Damage dealt when the hold starts, times your gun damage multiplier.");
            FcRange = c.Bind("STAR WARS - Force Choke", "Range", 30f, "Attackers farther than this are not held.");
            FcStackCd = c.Bind("STAR WARS - Force Choke", "StackCooldownMultiplier", 0.8f, "Cooldown multiplier per extra copy.");
            FcStackHold = c.Bind("STAR WARS - Force Choke", "StackHoldSeconds", 0.2f, "Extra hold time per extra copy.");
            FcMax = c.Bind("STAR WARS - Force Choke", "MaxCopies", 3, "Copies that count for stacking.");

            FjJumps = c.Bind("STAR WARS - Force Jump", "ExtraJumps", 1, "Extra mid-air jumps per copy (the card stacks).");
            FjHeight = c.Bind("STAR WARS - Force Jump", "JumpMultiplier", 1.25f, "Jump strength multiplier (per copy, it compounds).");
            FjGravity = c.Bind("STAR WARS - Force Jump", "GravityMultiplier", 0.88f, "Gravity multiplier (lower = floatier; per copy, it compounds).");

            TdFuse = c.Bind("STAR WARS - Thermal Detonator", "FuseSeconds", 1.3f, "Seconds before the grenade blows (it also blows on touching an enemy).");
            TdSpeed = c.Bind("STAR WARS - Thermal Detonator", "ThrowSpeed", 24f, "Throw speed along your aim.");
            TdRadius = c.Bind("STAR WARS - Thermal Detonator", "BlastRadius", 4.5f, "Radius of the blast.");
            TdDamage = c.Bind("STAR WARS - Thermal Detonator", "Damage", 65f, "Damage at the centre, times your gun damage multiplier.");
            TdEdge = c.Bind("STAR WARS - Thermal Detonator", "EdgeFraction", 0.5f, "Share of damage and launch left at the edge of the blast.");
            TdLaunch = c.Bind("STAR WARS - Thermal Detonator", "LaunchSpeed", 32f, "Speed enemies are thrown out of the blast (centre).");
            TdCarve = c.Bind("STAR WARS - Thermal Detonator", "CarveTerrain", true, "The blast blows a crater in the map. Every player must use the same setting.");
            TdCrater = c.Bind("STAR WARS - Thermal Detonator", "CraterRadius", 2.4f, "Radius of the crater.");
            TdSelfKnock = c.Bind("STAR WARS - Thermal Detonator", "SelfKnockback", true, "Your own blast throws you too (no damage): grenade jumps.");
            TdCooldown = c.Bind("STAR WARS - Thermal Detonator", "Cooldown", 4f, "Minimum seconds between grenades (on top of the block cooldown).");
            TdStackDamage = c.Bind("STAR WARS - Thermal Detonator", "StackDamage", 0.3f, "Extra blast damage per extra copy (0.3 = +30%).");
            TdStackRadius = c.Bind("STAR WARS - Thermal Detonator", "StackRadius", 0.6f, "Extra blast radius per extra copy (the crater grows half as much).");
            TdMax = c.Bind("STAR WARS - Thermal Detonator", "MaxCopies", 3, "Copies that count for stacking.");

            JpFuel = c.Bind("STAR WARS - Jetpack", "FuelSeconds", 2f, "Seconds of flight on a full tank.");
            JpRise = c.Bind("STAR WARS - Jetpack", "RiseSpeed", 11f, "Upward speed the jets climb to.");
            JpAccel = c.Bind("STAR WARS - Jetpack", "Acceleration", 70f, "How fast the jets reach the rise speed.");
            JpRefill = c.Bind("STAR WARS - Jetpack", "GroundRefillPerSecond", 1.6f, "Fuel seconds regained per second on the ground.");
            JpAirRefill = c.Bind("STAR WARS - Jetpack", "AirRefillPerSecond", 0.25f, "Fuel seconds regained per second in the air while not flying.");
            JpHoldDelay = c.Bind("STAR WARS - Jetpack", "HoldDelay", 0.14f, "Seconds you must hold jump in the air before the jets fire (taps still jump).");

            BkReduction = c.Bind("STAR WARS - Beskar Armor", "BulletDamageReduction", 0.3f, "Share of bullet damage the armor stops.");
            BkRicochet = c.Bind("STAR WARS - Beskar Armor", "RicochetChance", 0.25f, "Chance a bullet glances off completely and flies back as a bolt.");
            BkRicochetDamage = c.Bind("STAR WARS - Beskar Armor", "RicochetDamageMultiplier", 0.5f, "A ricochet bolt deals the bullet's damage times this.");
            BkHealth = c.Bind("STAR WARS - Beskar Armor", "HealthMultiplier", 1.1f, "Max health multiplier (per copy, it compounds).");
            BkStackReduction = c.Bind("STAR WARS - Beskar Armor", "StackReduction", 0.15f, "Extra bullet damage stopped per extra copy.");
            BkStackRicochet = c.Bind("STAR WARS - Beskar Armor", "StackRicochet", 0.1f, "Extra ricochet chance per extra copy.");
            BkMaxReduction = c.Bind("STAR WARS - Beskar Armor", "MaxReduction", 0.6f, "Most bullet damage the armor can stop, whatever the copies.");
            BkMax = c.Bind("STAR WARS - Beskar Armor", "MaxCopies", 3, "Copies that count for stacking.");

            // SwForce.OnUse floors this at 0 and returns when it is 0, so setting 0 turns the
            // Light Side heal off without touching the card's other entries.
            LiHeal = c.Bind("STAR WARS - Light Side Mastery", "HealPerForceUse", 15f, "Health restored every time one of your Force powers fires.");
            LiCooldown = c.Bind("STAR WARS - Light Side Mastery", "ForceCooldownMultiplier", 0.7f, "Cooldown multiplier for Force Push, Pull, Lightning and Choke.");
            LiHealth = c.Bind("STAR WARS - Light Side Mastery", "HealthMultiplier", 1.2f, "Max health multiplier.");
            DaDamage = c.Bind("STAR WARS - Dark Side Mastery", "ForceDamageMultiplier", 1.4f, "Damage multiplier for Force Push, Lightning and Choke.");
            DaLifesteal = c.Bind("STAR WARS - Dark Side Mastery", "ForceLifesteal", 0.3f, "Share of Force damage dealt that heals you.");
            DaLaunch = c.Bind("STAR WARS - Dark Side Mastery", "ForceLaunchMultiplier", 1.25f, "Launch speed multiplier for Force Push and Pull.");
            SsCooldown = c.Bind("STAR WARS - Force Saber Sweep", "Cooldown", 1.6f, "Seconds between sweeps (block triggers it; it replaces the Lightsaber swing and Force Push).");
            SsReach = c.Bind("STAR WARS - Force Saber Sweep", "SaberReachMultiplier", 1.2f, "Lightsaber reach multiplier during a sweep.");
            SsPushRange = c.Bind("STAR WARS - Force Saber Sweep", "PushRangeMultiplier", 1.2f, "Force Push reach multiplier during a sweep.");
            SsPushPower = c.Bind("STAR WARS - Force Saber Sweep", "PushPowerMultiplier", 1.2f, "Force Push damage and launch multiplier during a sweep.");

            // Must stay after every Bind above: c.Keys lists only entries bound so far, so calling
            // it first would find no STAR WARS entry, still store version 2, and leave old values
            // in place for good.
            ResetIfOld(c);
        }

        // BepInEx keeps old values in the file even after the defaults in code change, so a
        // rebalance shipped in an update never reaches people who ran an earlier version of
        // the mod. A hidden version number decides instead: once it is older than the code's
        // these cards' settings go back to the defaults (other packs keep their own settings),
        // and anyone who edits the file afterwards just keeps the edits.
        private static void ResetIfOld(ConfigFile c)
        {
            // Default 0 means a file without this key, whether from a fresh install or from before
            // the key existed, counts as version 0 and is reset; on a fresh install the entries
            // already hold defaults, so only the version changes. The "Meta" section lacks the
            // prefix, so the loop below never resets this counter.
            ConfigEntry<int> version = c.Bind("Meta", "StarWarsDefaultsVersion", 0, "Internal. Lets updates reset the STAR WARS defaults.");
            // With DefaultsVersion 2, a stored 2 or higher returns at once and keeps every hand
            // edit; a stored 0 or 1 falls through to the reset.
            if (version.Value >= DefaultsVersion)
            {
                return;
            }
            // Iterates a copy of the key list, so the loop never enumerates the file's live
            // collection while entries are written.
            foreach (ConfigDefinition key in new System.Collections.Generic.List<ConfigDefinition>(c.Keys))
            {
                // Entries of every other section, including other card packs, are left as they
                // are.
                if (key.Section.StartsWith("STAR WARS - "))
                {
                    // Setting BoxedValue through the untyped entry lets this one line reset float,
                    // int and bool entries alike.
                    c[key].BoxedValue = c[key].DefaultValue;
                }
            }

            // The version is stored only after the reset, and Save writes it out so the next
            // launch takes the early return.
            version.Value = DefaultsVersion;
            c.Save();
        }
    }
}
