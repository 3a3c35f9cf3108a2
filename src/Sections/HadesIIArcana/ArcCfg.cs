/*
 * Declares every tunable number of the Hades II Arcana section as a static BepInEx config entry
 * and creates them all in one Bind call. Bind must run before any entry is read, because each
 * field stays null until it does. Each entry is filed under a section named for its card and a
 * key, with a default value and a description that players see in the config file. Code that uses
 * an entry reads .Value at the point of use, as Arc does for MaxDamageScale and the Moon entries,
 * and it clamps or floors them there.
 */
using BepInEx.Configuration;

namespace CrossverseCards.Sections.HadesIIArcana
{
    internal static class ArcCfg
    {
        /// <summary>
        /// Arc.Scale reads this as the upper clamp on the gun damage multiplier. Arc floors the cap
        /// itself at 0.25, so any setting below 0.25 still yields 0.25.
        /// </summary>
        internal static ConfigEntry<float> MaxDamageScale;
        /// <summary>
        /// Per-copy values for The Wayward Son. Their descriptions give regen in health per second
        /// and the health bonus as a share of max health.
        /// </summary>
        internal static ConfigEntry<float> WsRegen, WsHealth;
        /// <summary>
        /// Going by its description, HuCalm is compared against the time since the player was last
        /// hurt. With defaults, HuMaxCopies of 5 caps the bonus at 5 × 0.2 = +100%.
        /// </summary>
        internal static ConfigEntry<float> HuBonus, HuCalm;
        internal static ConfigEntry<int> HuMaxCopies;
        /// <summary>
        /// TiThreshold is a share of max health from 0 to 1. With defaults, four counted copies cap
        /// the Titan damage bonus at 4 × 0.25 = +100%.
        /// </summary>
        internal static ConfigEntry<float> TiBonus, TiThreshold, TiHealth;
        internal static ConfigEntry<int> TiMaxCopies;
        /// <summary>
        /// By their descriptions, the slow lasts SoSeconds plus SoSecondsPerCopy for each copy
        /// after the first, capped at SoMaxSeconds. With defaults, three copies give 1.5 + 2 × 0.5
        /// = 2.5 s, and five give 3.5 s.
        /// </summary>
        internal static ConfigEntry<float> SoThreshold, SoSeconds, SoSecondsPerCopy, SoMaxSeconds;
        /// <summary>
        /// SoBulletSpeed is the share of speed kept and SoEnemySlow the share taken away. The
        /// defaults leave enemy bullets at 25% speed and enemies at 55% of their movement speed.
        /// </summary>
        internal static ConfigEntry<float> SoRadius, SoBulletSpeed, SoEnemySlow, SoCooldown;
        internal static ConfigEntry<float> DeHealth, DeInvuln;
        /// <summary>
        /// Arc.MoonCharge and Arc.MoonPower turn these into multipliers of 1 + copies × value, with
        /// copies capped by MoMaxCopies and negatives floored at 0. Four copies give 2.4× charge
        /// speed and 1.4× hex power.
        /// </summary>
        internal static ConfigEntry<float> MoCharge, MoPower;
        internal static ConfigEntry<int> MoMaxCopies;
        /// <summary>
        /// Moon charge is a share from 0 to 1 of a full moon. HxStart at 0.35 starts each point
        /// about a third full, and at the default HxTaken a 50 damage hit taken adds 0.4.
        /// </summary>
        internal static ConfigEntry<float> HxSeconds, HxDealt, HxTaken, HxStart, HxTapWindow, HxMinGap;
        /// <summary>
        /// MwHeal is a share of max health, and MwEraseRadius is a distance in world units.
        /// </summary>
        internal static ConfigEntry<float> MwHeal, MwEraseRadius;
        /// <summary>
        /// By their descriptions, the shadow tracks for EcTrack seconds and lands at EcDelay. With
        /// defaults it sits still for 0.85 − 0.45 = 0.4 s before the impact.
        /// </summary>
        internal static ConfigEntry<float> EcDamage, EcRadius, EcTrack, EcDelay, EcKnock, EcRange;
        /// <summary>
        /// The descriptions say wolf damage is multiplied by the gun damage multiplier, which
        /// MaxDamageScale caps. Three wolves at 22 with a 2.5 cap can deal at most 3 × 22 × 2.5 =
        /// 165.
        /// </summary>
        internal static ConfigEntry<int> WhWolves;
        internal static ConfigEntry<float> WhDamage, WhSpeed, WhLife, WhTurn, WhKnock;
        /// <summary>
        /// At StSpeed 34, a crescent covers its 22 range in about 0.65 s unless a wall stops it
        /// first.
        /// </summary>
        internal static ConfigEntry<float> StDamage, StWidth, StSpeed, StRange, StPush, StCooldown;
        /// <summary>
        /// A backstab multiplies SbDamage, so the defaults give 34 × 1.5 = 51 before the gun
        /// multiplier. At 62 speed, the 6-unit dash lasts about 0.1 s.
        /// </summary>
        internal static ConfigEntry<float> SbDamage, SbBackstab, SbDistance, SbSpeed, SbReach, SbCooldown;
        /// <summary>
        /// AxGuard is the share of damage removed, so 0.4 lets 60% through during the
        /// AxGuardSeconds after the cleave.
        /// </summary>
        internal static ConfigEntry<float> AxDamage, AxRadius, AxWindup, AxKnock, AxGuard, AxGuardSeconds, AxCooldown;
        /// <summary>
        /// By their descriptions, these multiply the Witch's Staff crescent. With defaults that
        /// gives 32 × 1.4 = 44.8 damage and 2.4 × 1.5 = 3.6 width.
        /// </summary>
        internal static ConfigEntry<float> CiDamageMult, CiWidthMult, CiSlow, CiSlowSeconds, CiCooldown;
        /// <summary>
        /// EchoPower is a fraction of the first cast's damage and healing.
        /// </summary>
        internal static ConfigEntry<float> SeEchoDelay, SeEchoPower;
        /// <summary>
        /// This is the only bool entry in the section. When it is on, the description has the moon
        /// start each point full instead of at HxStart.
        /// </summary>
        internal static ConfigEntry<bool> SeStartFull;

        /// <summary>
        /// Renaming a section or key makes BepInEx treat it as a new entry, so a player's saved
        /// value under the old name is no longer read and the default returns.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // The section string groups entries under one header per card in the .cfg file. The
            // third argument is what a fresh config file gets.
            MaxDamageScale = c.Bind("HADES II ARCANA - Shared", "MaxDamageScale", 2.5f,
                "Cap on how much your gun damage multiplier scales hex and Nocturnal Arm damage (vanilla gun = 1).");

            WsRegen = c.Bind("HADES II ARCANA - The Wayward Son", "RegenPerCopy", 4f, "Health regenerated per second, per copy.");
            WsHealth = c.Bind("HADES II ARCANA - The Wayward Son", "HealthPerCopy", 0.15f, "Max health bonus per copy (0.15 = +15%).");

            HuBonus = c.Bind("HADES II ARCANA - The Huntress", "DamageBonusPerCopy", 0.2f,
                "Extra damage per copy while you have not been hurt for CalmSeconds (0.2 = +20%).");
            HuCalm = c.Bind("HADES II ARCANA - The Huntress", "CalmSeconds", 1.5f, "Seconds without taking damage before the bonus is up.");
            HuMaxCopies = c.Bind("HADES II ARCANA - The Huntress", "MaxCopiesCounted", 5, "Copies beyond this add nothing.");

            TiBonus = c.Bind("HADES II ARCANA - The Titan", "DamageBonusPerCopy", 0.25f,
                "Extra damage per copy against enemies above HealthThreshold.");
            TiThreshold = c.Bind("HADES II ARCANA - The Titan", "HealthThreshold", 0.6f,
                "The bonus applies while the enemy has more than this share of their max health.");
            TiHealth = c.Bind("HADES II ARCANA - The Titan", "HealthPerCopy", 0.1f, "Max health bonus per copy.");
            TiMaxCopies = c.Bind("HADES II ARCANA - The Titan", "MaxCopiesCounted", 4, "Copies beyond this add no damage.");

            SoThreshold = c.Bind("HADES II ARCANA - The Sorceress", "HeavyHitShare", 0.1f,
                "A hit that takes at least this share of your max health slows time around you.");
            SoSeconds = c.Bind("HADES II ARCANA - The Sorceress", "SlowSeconds", 1.5f, "How long time stays slowed (one copy).");
            SoSecondsPerCopy = c.Bind("HADES II ARCANA - The Sorceress", "SlowSecondsPerExtraCopy", 0.5f,
                "Extra slow time per copy after the first.");
            SoMaxSeconds = c.Bind("HADES II ARCANA - The Sorceress", "MaxSlowSeconds", 3.5f, "Cap on the slow time.");
            SoRadius = c.Bind("HADES II ARCANA - The Sorceress", "Radius", 7f, "Radius of the slowed zone around you.");
            SoBulletSpeed = c.Bind("HADES II ARCANA - The Sorceress", "EnemyBulletSpeed", 0.25f,
                "Enemy bullets inside the zone move at this share of their speed.");
            SoEnemySlow = c.Bind("HADES II ARCANA - The Sorceress", "EnemyMoveSlow", 0.45f,
                "Enemies inside the zone lose this share of their movement speed.");
            SoCooldown = c.Bind("HADES II ARCANA - The Sorceress", "Cooldown", 5f,
                "Seconds before another heavy hit can slow time again.");

            DeHealth = c.Bind("HADES II ARCANA - Death", "ReviveHealthShare", 0.4f,
                "Share of max health you keep when a lethal hit is cheated (once per point).");
            DeInvuln = c.Bind("HADES II ARCANA - Death", "InvulnerableSeconds", 1.2f, "Invulnerability right after cheating death.");

            MoCharge = c.Bind("HADES II ARCANA - The Moon", "HexChargePerCopy", 0.35f,
                "Hex charge speed bonus per copy (0.35 = 35% faster).");
            MoPower = c.Bind("HADES II ARCANA - The Moon", "HexPowerPerCopy", 0.1f,
                "Hex damage and healing bonus per copy.");
            MoMaxCopies = c.Bind("HADES II ARCANA - The Moon", "MaxCopiesCounted", 4, "Copies beyond this add nothing.");

            HxSeconds = c.Bind("HADES II ARCANA - Hex Moon", "SecondsToCharge", 3.5f,
                "Seconds for an empty moon to fill on its own (every hex).");
            HxDealt = c.Bind("HADES II ARCANA - Hex Moon", "ChargePerDamageDealt", 0.006f,
                "Moon charge per point of damage you deal (0.006: a 55 damage hit fills 33%).");
            HxTaken = c.Bind("HADES II ARCANA - Hex Moon", "ChargePerDamageTaken", 0.008f, "Moon charge per point of damage you take.");
            HxStart = c.Bind("HADES II ARCANA - Hex Moon", "StartCharge", 0.35f,
                "Moon charge at the start of each point.");
            HxTapWindow = c.Bind("HADES II ARCANA - Hex Moon", "DoubleTapSeconds", 0.35f,
                "Most time between the two block presses that cast a full hex.");
            HxMinGap = c.Bind("HADES II ARCANA - Hex Moon", "MinSecondsBetweenCasts", 2f,
                "The moon stays empty at least this long after a cast, however much damage flows.");

            MwHeal = c.Bind("HADES II ARCANA - Moon Water", "HealShare", 0.35f, "Share of max health restored.");
            MwEraseRadius = c.Bind("HADES II ARCANA - Moon Water", "BulletWashRadius", 4f, "Enemy bullets this close are washed away.");

            EcDamage = c.Bind("HADES II ARCANA - Total Eclipse", "Damage", 60f,
                "Impact damage, times your gun damage multiplier.");
            EcRadius = c.Bind("HADES II ARCANA - Total Eclipse", "Radius", 4.5f, "Impact radius.");
            EcTrack = c.Bind("HADES II ARCANA - Total Eclipse", "TrackSeconds", 0.45f,
                "The shadow follows the target this long, then stays put.");
            EcDelay = c.Bind("HADES II ARCANA - Total Eclipse", "ImpactDelay", 0.85f, "Seconds from the cast to the impact.");
            EcKnock = c.Bind("HADES II ARCANA - Total Eclipse", "KnockbackSpeed", 26f, "Speed enemies are thrown at by the impact.");
            EcRange = c.Bind("HADES II ARCANA - Total Eclipse", "TargetRange", 40f,
                "Farthest enemy the eclipse can find (else it falls where you aim).");

            WhWolves = c.Bind("HADES II ARCANA - Wolf Howl", "Wolves", 3, "Spectral wolves per howl.");
            WhDamage = c.Bind("HADES II ARCANA - Wolf Howl", "DamagePerWolf", 22f,
                "Damage of each wolf, times your gun damage multiplier.");
            WhSpeed = c.Bind("HADES II ARCANA - Wolf Howl", "Speed", 30f, "Wolf speed.");
            WhLife = c.Bind("HADES II ARCANA - Wolf Howl", "Seconds", 1.4f, "How long the wolves hunt.");
            WhTurn = c.Bind("HADES II ARCANA - Wolf Howl", "TurnDegreesPerSecond", 260f, "How hard the wolves turn toward their prey.");
            WhKnock = c.Bind("HADES II ARCANA - Wolf Howl", "KnockbackSpeed", 16f, "Speed a wolf bite throws the enemy at.");

            StDamage = c.Bind("HADES II ARCANA - Witchs Staff", "Damage", 32f,
                "Crescent damage, times your gun damage multiplier.");
            StWidth = c.Bind("HADES II ARCANA - Witchs Staff", "Width", 2.4f, "Height of the crescent (hit width).");
            StSpeed = c.Bind("HADES II ARCANA - Witchs Staff", "Speed", 34f, "Crescent speed.");
            StRange = c.Bind("HADES II ARCANA - Witchs Staff", "Range", 22f, "Crescent range (it also stops at walls).");
            StPush = c.Bind("HADES II ARCANA - Witchs Staff", "PushSpeed", 12f, "Speed the crescent pushes enemies at.");
            StCooldown = c.Bind("HADES II ARCANA - Witchs Staff", "Cooldown", 3f, "Seconds between crescents.");

            SbDamage = c.Bind("HADES II ARCANA - Sister Blades", "Damage", 34f,
                "Damage of the twin slash, times your gun damage multiplier.");
            SbBackstab = c.Bind("HADES II ARCANA - Sister Blades", "BackstabMultiplier", 1.5f,
                "Damage multiplier when the enemy is aiming away from you.");
            SbDistance = c.Bind("HADES II ARCANA - Sister Blades", "DashDistance", 6f, "Dash length.");
            SbSpeed = c.Bind("HADES II ARCANA - Sister Blades", "DashSpeed", 62f, "Dash speed.");
            SbReach = c.Bind("HADES II ARCANA - Sister Blades", "Reach", 1.7f, "Enemies this close to your dash path are slashed.");
            SbCooldown = c.Bind("HADES II ARCANA - Sister Blades", "Cooldown", 2.5f, "Seconds between dashes.");

            AxDamage = c.Bind("HADES II ARCANA - Moonstone Axe", "Damage", 50f,
                "Cleave damage, times your gun damage multiplier.");
            AxRadius = c.Bind("HADES II ARCANA - Moonstone Axe", "Radius", 3.4f, "Cleave reach in front of you.");
            AxWindup = c.Bind("HADES II ARCANA - Moonstone Axe", "WindupSeconds", 0.18f,
                "Delay between the block and the cleave landing.");
            AxKnock = c.Bind("HADES II ARCANA - Moonstone Axe", "KnockbackSpeed", 28f, "Speed the cleave throws enemies at.");
            AxGuard = c.Bind("HADES II ARCANA - Moonstone Axe", "GuardDamageReduction", 0.4f,
                "Share of damage you shrug off while guarding.");
            AxGuardSeconds = c.Bind("HADES II ARCANA - Moonstone Axe", "GuardSeconds", 1.2f,
                "How long the guard lasts after the cleave.");
            AxCooldown = c.Bind("HADES II ARCANA - Moonstone Axe", "Cooldown", 3.5f, "Seconds between cleaves.");

            CiDamageMult = c.Bind("HADES II ARCANA - Aspect of Circe", "DamageMultiplier", 1.4f, "Crescent damage multiplier.");
            CiWidthMult = c.Bind("HADES II ARCANA - Aspect of Circe", "WidthMultiplier", 1.5f, "Crescent size multiplier.");
            CiSlow = c.Bind("HADES II ARCANA - Aspect of Circe", "EnemySlow", 0.45f,
                "Enemies the crescent cuts lose this share of their movement speed.");
            CiSlowSeconds = c.Bind("HADES II ARCANA - Aspect of Circe", "SlowSeconds", 1.5f, "How long that slow lasts.");
            CiCooldown = c.Bind("HADES II ARCANA - Aspect of Circe", "Cooldown", 3.5f, "Seconds between crescents.");

            SeEchoDelay = c.Bind("HADES II ARCANA - Aspect of Selene", "EchoDelay", 0.8f, "Seconds after a hex before its echo casts.");
            SeEchoPower = c.Bind("HADES II ARCANA - Aspect of Selene", "EchoPower", 0.6f,
                "Power of the echo cast (0.6 = 60% damage/healing).");
            SeStartFull = c.Bind("HADES II ARCANA - Aspect of Selene", "StartPointsFull", true, "Your moon starts each point full.");
        }
    }
}
