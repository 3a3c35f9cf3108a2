/*
 * Declares every Matrix setting as a static BepInEx config entry and binds each one with its
 * default and description in Bind. ResetIfOld then compares a stored version number with
 * DefaultsVersion. If the stored number is older, it overwrites every entry in a "THE MATRIX - "
 * section with its default and saves the file. Bind must run before any entry's Value is read,
 * because the fields stay null until it assigns them. ResetIfOld is called last, so every Matrix
 * entry is already registered in the file's keys when its loop walks them.
 */
using BepInEx.Configuration;

namespace CrossverseCards.Sections.Matrix
{
    internal static class MxConfig
    {
        /// <summary>
        /// Raising this number makes the next Bind reset all Matrix settings to their defaults
        /// once, which discards values users have edited; a file stored with version 1 is reset,
        /// while one stored with 2 is left alone.
        /// </summary>
        private const int DefaultsVersion = 2;

        internal static ConfigEntry<float> RedDamage, RedSpeed, RedHealth;
        internal static ConfigEntry<float> BlueHealth, BlueRegen, BlueDamage;
        internal static ConfigEntry<float> DodgeDuration, DodgeCooldown, DodgeHoverFall;
        internal static ConfigEntry<float> DodgeLeanSpeed, DodgeLeanTime, DodgeStackCd, DodgeStackTime;
        /// <summary>
        /// MaxCopies entries are plain ints; if one is passed as the cap to MxStack.Copies, a value
        /// of 0 or below still counts as one copy there.
        /// </summary>
        internal static ConfigEntry<int> DodgeMax;
        internal static ConfigEntry<float> SpoonRadius, SpoonBend, SpoonEdgeFactor;
        internal static ConfigEntry<float> SpoonStackBend, SpoonStackRadius;
        internal static ConfigEntry<float> DodgeShotMult, DodgeShotWindow;
        internal static ConfigEntry<float> SpoonBulletBend, SpoonBulletCone, SpoonBulletRange, SpoonBulletSeconds;
        internal static ConfigEntry<int> SpoonMax;
        internal static ConfigEntry<int> KfHits;
        internal static ConfigEntry<float> KfFirstDamage, KfLastDamage, KfInterval, KfReach, KfRadius, KfLaunch;
        internal static ConfigEntry<float> KfLungeSpeed, KfCooldown;
        internal static ConfigEntry<float> RepCooldown, RepLifetime, RepPullRadius, RepPullRate, RepAbsorbRadius, RepPopDamage, RepPopRadius;
        internal static ConfigEntry<int> RepMaxAbsorb;
        internal static ConfigEntry<int> SenDrones, SenStackDrones, SenMax;
        internal static ConfigEntry<float> SenInterval, SenRange, SenDamage, SenStackInterval;
        /// <summary>
        /// The only boolean entry in the set.
        /// </summary>
        internal static ConfigEntry<bool> SenLineOfSight;
        internal static ConfigEntry<float> LeapJump, LeapGlideFall;
        internal static ConfigEntry<float> CodeFraction, CodeSeconds, CodeInterval;
        internal static ConfigEntry<int> CodeMax;
        internal static ConfigEntry<float> StopHold, StopCooldown, StopRadius, StopCone, StopReaction;
        internal static ConfigEntry<float> StopStackCd, StopStackRadius;
        internal static ConfigEntry<int> StopMax;
        internal static ConfigEntry<float> OneDamage, OneHealth, OneSpeed;
        internal static ConfigEntry<float> OneFlightSeconds, OneFlySpeed, OneFlyAccel, OneRegenGround, OneRegenAir;
        internal static ConfigEntry<int> OneNeeded;
        internal static ConfigEntry<float> EmpCooldown, EmpRadius, EmpBlockLock, EmpJam, EmpDamage;
        internal static ConfigEntry<float> EmpStackCd, EmpStackRadius, EmpStackLock;
        internal static ConfigEntry<int> EmpMax;
        internal static ConfigEntry<float> GlitchCooldown, GlitchDistance, GlitchMinDamage, GlitchStackCd;
        internal static ConfigEntry<int> GlitchMax;
        internal static ConfigEntry<float> BtCooldown, BtSeconds, BtRadius, BtReturnDamage;
        internal static ConfigEntry<int> BtMaxReturned;

        /// <summary>
        /// Each Bind call registers one entry by section plus key, reading the stored value if the
        /// file has one and writing the default otherwise; the default's type fixes the entry's
        /// type, so 1.35f makes a float entry and 3 makes an int entry.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The section text is part of the stored key, so renaming a section or key creates a
            // fresh entry at its default and leaves the old value behind; every Matrix section
            // must keep the "THE MATRIX - " prefix for ResetIfOld to reach it.
            RedDamage = cfg.Bind("THE MATRIX - Red Pill", "DamageMultiplier", 1.35f, "Gun damage multiplier.");
            // As the descriptions state, speed and health compound per copy: two Red Pills would
            // give 1.12 × 1.12 ≈ 1.25 speed and 0.8 × 0.8 = 0.64 health.
            RedSpeed = cfg.Bind("THE MATRIX - Red Pill", "MoveSpeedMultiplier", 1.12f, "Movement speed multiplier (per copy, it compounds).");
            RedHealth = cfg.Bind("THE MATRIX - Red Pill", "HealthMultiplier", 0.8f, "Max health multiplier (the drawback; per copy, it compounds).");
            // HealthMultiplier and DamageMultiplier are reused as key names under Red Pill and The
            // One; because entries are keyed by section plus key, each section keeps its own
            // value.
            BlueHealth = cfg.Bind("THE MATRIX - Blue Pill", "HealthMultiplier", 1.5f, "Max health multiplier.");
            BlueRegen = cfg.Bind("THE MATRIX - Blue Pill", "RegenPerSecond", 3f, "Health regenerated per second, per copy (added to vanilla regeneration).");
            BlueDamage = cfg.Bind("THE MATRIX - Blue Pill", "DamageMultiplier", 0.9f, "Gun damage multiplier (the drawback).");
            // No acceptable-value range is attached to any binding here, so this class accepts any
            // number, including zero or negative seconds.
            DodgeDuration = cfg.Bind("THE MATRIX - Bullet Dodge", "Duration", 1.1f, "Seconds enemy bullets pass through you after the block.");
            DodgeCooldown = cfg.Bind("THE MATRIX - Bullet Dodge", "Cooldown", 4f, "Seconds between dodges (block still works in between).");
            DodgeHoverFall = cfg.Bind("THE MATRIX - Bullet Dodge", "HoverFallSpeed", 1.5f, "Fastest you fall while dodging (you hover in a slow glide).");
            DodgeLeanSpeed = cfg.Bind("THE MATRIX - Bullet Dodge", "LeanSpeed", 11f, "Speed of the short lean away from your aim that starts the dodge (0 = no lean).");
            DodgeLeanTime = cfg.Bind("THE MATRIX - Bullet Dodge", "LeanSeconds", 0.15f, "Length of that lean.");
            // Defaults below 1 like this one suit the compounding shape of MxStack.Pow, which
            // clamps a multiplier into 0.05–1; with 0.8 and three copies, that gives 0.8² = 0.64,
            // which would turn the 4 s cooldown into 2.56 s.
            DodgeStackCd = cfg.Bind("THE MATRIX - Bullet Dodge", "StackCooldownMultiplier", 0.8f, "Cooldown multiplier per extra copy.");
            // The description adds these seconds per extra copy, so with DodgeMax at 3 and three
            // copies, the dodge lasts 1.1 + 0.2 × 2 = 1.5 s.
            DodgeStackTime = cfg.Bind("THE MATRIX - Bullet Dodge", "StackDuration", 0.2f, "Extra dodge seconds per extra copy.");
            DodgeMax = cfg.Bind("THE MATRIX - Bullet Dodge", "MaxCopies", 3, "Copies that count for stacking.");
            // A value of 1 is described as off, since multiplying the shot's damage by 1 leaves it
            // unchanged.
            DodgeShotMult = cfg.Bind("THE MATRIX - Bullet Dodge", "NextShotDamageMultiplier", 1.35f, "Gun effect: after a dodge starts, your next shot (the whole volley) deals this much damage. 1 = off.");
            DodgeShotWindow = cfg.Bind("THE MATRIX - Bullet Dodge", "NextShotWindow", 2.5f, "Seconds after the dodge starts that the empowered shot waits for you to fire.");
            // With the defaults, the descriptions give 280°/s of bend close in and 280 × 0.3 =
            // 84°/s at the edge of the radius.
            SpoonRadius = cfg.Bind("THE MATRIX - There Is No Spoon", "Radius", 4.5f, "Enemy bullets inside this radius (plus your body radius) bend away from you.");
            SpoonBend = cfg.Bind("THE MATRIX - There Is No Spoon", "BendDegreesPerSecond", 280f, "How fast a bullet next to you turns away (degrees per second).");
            SpoonEdgeFactor = cfg.Bind("THE MATRIX - There Is No Spoon", "EdgeFactor", 0.3f, "Share of the bend a bullet gets at the edge of the radius (1 = same as up close).");
            // This is a fraction per extra copy, the same 1 + per × (copies − 1) shape that
            // MxStack.Linear computes; by the description, four copies give 1 + 0.5 × 3 = 2.5
            // times the bend.
            SpoonStackBend = cfg.Bind("THE MATRIX - There Is No Spoon", "StackBend", 0.5f, "Extra bend per extra copy (0.5 = +50%).");
            SpoonStackRadius = cfg.Bind("THE MATRIX - There Is No Spoon", "StackRadius", 0.75f, "Extra radius per extra copy.");
            SpoonMax = cfg.Bind("THE MATRIX - There Is No Spoon", "MaxCopies", 4, "Copies that count for stacking.");
            SpoonBulletBend = cfg.Bind("THE MATRIX - There Is No Spoon", "BulletBendDegreesPerSecond", 70f, "Gun effect: your own bullets bend toward the nearest foe ahead of them this fast (StackBend adds per extra copy; 0 = off).");
            SpoonBulletCone = cfg.Bind("THE MATRIX - There Is No Spoon", "BulletBendCone", 30f, "Only foes within this many degrees either side of a bullet's path pull it.");
            SpoonBulletRange = cfg.Bind("THE MATRIX - There Is No Spoon", "BulletBendRange", 14f, "Only foes this close to a bullet pull it.");
            SpoonBulletSeconds = cfg.Bind("THE MATRIX - There Is No Spoon", "BulletBendSeconds", 1.2f, "Seconds after the shot a bullet keeps bending.");
            // Only the first and last strike damages are configured, and the description has the
            // strikes in between ramp up; with the defaults, four strikes 0.1 s apart span 0.3 s
            // from first to last.
            KfHits = cfg.Bind("THE MATRIX - Kung Fu Download", "Hits", 4, "Strikes in the combo.");
            KfFirstDamage = cfg.Bind("THE MATRIX - Kung Fu Download", "FirstHitDamage", 10f, "Damage of the first strike (flat; vanilla bullet = 55).");
            KfLastDamage = cfg.Bind("THE MATRIX - Kung Fu Download", "LastHitDamage", 32f, "Damage of the finishing strike (the ones between ramp up).");
            KfInterval = cfg.Bind("THE MATRIX - Kung Fu Download", "SecondsBetweenHits", 0.1f, "Time between strikes.");
            KfReach = cfg.Bind("THE MATRIX - Kung Fu Download", "Reach", 1.7f, "Distance in front of you where each strike lands.");
            KfRadius = cfg.Bind("THE MATRIX - Kung Fu Download", "HitRadius", 1.8f, "Radius of each strike (plus the enemy's body radius).");
            KfLaunch = cfg.Bind("THE MATRIX - Kung Fu Download", "FinisherLaunchSpeed", 32f, "Speed the finishing strike throws enemies at (set on their own client).");
            KfLungeSpeed = cfg.Bind("THE MATRIX - Kung Fu Download", "LungeSpeed", 12f, "You surge along your aim at this speed during the combo (0 = stand still).");
            KfCooldown = cfg.Bind("THE MATRIX - Kung Fu Download", "Cooldown", 3f, "Seconds between combos.");
            // Per the descriptions, a decoy ends after Lifetime seconds or once MaxAbsorbed
            // bullets are swallowed, whichever comes first, and its pop then deals PopDamage
            // within PopRadius.
            RepCooldown = cfg.Bind("THE MATRIX - Replication", "Cooldown", 4f, "Seconds between decoys.");
            RepLifetime = cfg.Bind("THE MATRIX - Replication", "Lifetime", 3f, "Seconds a decoy lasts before it pops.");
            RepPullRadius = cfg.Bind("THE MATRIX - Replication", "PullRadius", 5.5f, "Enemy bullets inside this radius curve into the decoy.");
            RepPullRate = cfg.Bind("THE MATRIX - Replication", "PullDegreesPerSecond", 600f, "How fast pulled bullets turn toward the decoy.");
            RepAbsorbRadius = cfg.Bind("THE MATRIX - Replication", "AbsorbRadius", 0.9f, "Bullets this close to the decoy are swallowed.");
            RepMaxAbsorb = cfg.Bind("THE MATRIX - Replication", "MaxAbsorbed", 4, "Bullets a decoy swallows before it pops early.");
            RepPopDamage = cfg.Bind("THE MATRIX - Replication", "PopDamage", 30f, "Damage to enemies near the decoy when it pops.");
            RepPopRadius = cfg.Bind("THE MATRIX - Replication", "PopRadius", 3.5f, "Radius of the pop.");
            // Because no range is attached, the 1-to-6 and at-most-9 limits in the descriptions
            // are not enforced by this Bind; the defaults give 3 + 2 × (3 − 1) = 7 drones at
            // SenMax copies.
            SenDrones = cfg.Bind("THE MATRIX - Sentinel Swarm", "Drones", 3, "Drones orbiting you with one copy (1 to 6).");
            SenStackDrones = cfg.Bind("THE MATRIX - Sentinel Swarm", "StackDrones", 2, "Extra drones per extra copy (at most 9 in all).");
            // Read as a per-copy multiplier, three copies bring the 1 s interval down to 1 × 0.7²
            // = 0.49 s, the compounding shape that MxStack.Pow yields.
            SenStackInterval = cfg.Bind("THE MATRIX - Sentinel Swarm", "StackIntervalMultiplier", 0.7f, "Time between strikes multiplier per extra copy (more drones strike more often).");
            SenMax = cfg.Bind("THE MATRIX - Sentinel Swarm", "MaxCopies", 3, "Copies that count for stacking.");
            SenInterval = cfg.Bind("THE MATRIX - Sentinel Swarm", "SecondsBetweenStrikes", 1f, "Time between drone strikes (the drones take turns).");
            SenRange = cfg.Bind("THE MATRIX - Sentinel Swarm", "Range", 13f, "Farthest enemy a drone will hunt.");
            SenDamage = cfg.Bind("THE MATRIX - Sentinel Swarm", "Damage", 12f, "Damage of each strike (flat).");
            SenLineOfSight = cfg.Bind("THE MATRIX - Sentinel Swarm", "NeedLineOfSight", true, "Drones only hunt enemies you can see (no striking through walls).");
            LeapJump = cfg.Bind("THE MATRIX - Rooftop Leap", "JumpMultiplier", 1.6f, "Jump height multiplier.");
            LeapGlideFall = cfg.Bind("THE MATRIX - Rooftop Leap", "GlideFallSpeed", 3.5f, "Fastest you fall while holding jump in mid-air.");
            // By the description, two copies on a 50-damage bullet add 50 × 0.4 × 2 = 40 damage
            // over 2.5 s; at 0.25 s ticks, that is 10 ticks of 4.
            CodeFraction = cfg.Bind("THE MATRIX - Code Rain", "DamageFraction", 0.4f, "Extra damage over time per hit, as a share of that bullet's damage, per copy.");
            CodeSeconds = cfg.Bind("THE MATRIX - Code Rain", "Seconds", 2.5f, "Seconds the code keeps burning.");
            CodeMax = cfg.Bind("THE MATRIX - Code Rain", "MaxCopies", 4, "Copies that count for stacking.");
            CodeInterval = cfg.Bind("THE MATRIX - Code Rain", "TickInterval", 0.25f, "Seconds between damage ticks.");
            // ReactionSeconds is a time-to-impact threshold rather than a distance; by its
            // description, a bullet moving 60 units per second triggers at 60 × 0.45 = 27 units
            // away.
            StopHold = cfg.Bind("THE MATRIX - Stop Bullets", "HoldSeconds", 1.5f, "Seconds bullets hang frozen before they drop (new bullets freeze too meanwhile).");
            StopCooldown = cfg.Bind("THE MATRIX - Stop Bullets", "Cooldown", 5f, "Seconds between stops.");
            StopRadius = cfg.Bind("THE MATRIX - Stop Bullets", "Radius", 8f, "Reach of the freezing field in front of you.");
            // This is the full width of the field, so the default 150 covers 75 degrees on each
            // side if split evenly, unlike BulletBendCone, which is measured on each side.
            StopCone = cfg.Bind("THE MATRIX - Stop Bullets", "ConeDegrees", 150f, "Width of the field in degrees.");
            StopReaction = cfg.Bind("THE MATRIX - Stop Bullets", "ReactionSeconds", 0.45f, "Triggers when an enemy bullet is this many seconds from hitting you.");
            StopStackCd = cfg.Bind("THE MATRIX - Stop Bullets", "StackCooldownMultiplier", 0.8f, "Cooldown multiplier per extra copy.");
            StopStackRadius = cfg.Bind("THE MATRIX - Stop Bullets", "StackRadius", 1f, "Extra field reach per extra copy.");
            StopMax = cfg.Bind("THE MATRIX - Stop Bullets", "MaxCopies", 3, "Copies that count for stacking.");
            OneDamage = cfg.Bind("THE MATRIX - The One", "DamageMultiplier", 1.3f, "Gun damage multiplier.");
            OneHealth = cfg.Bind("THE MATRIX - The One", "HealthMultiplier", 1.3f, "Max health multiplier.");
            OneSpeed = cfg.Bind("THE MATRIX - The One", "MoveSpeedMultiplier", 1.2f, "Movement speed multiplier.");
            // With the defaults, an empty 1.8 s flight charge refills in 1.8 / 1.5 = 1.2 s on the
            // ground, or 1.8 / 0.35 ≈ 5.1 s in the air without flying.
            OneFlightSeconds = cfg.Bind("THE MATRIX - The One", "FlightSeconds", 1.8f, "Seconds of flight on a full charge (recharges while not flying).");
            OneFlySpeed = cfg.Bind("THE MATRIX - The One", "FlySpeed", 10f, "Upward speed while flying.");
            OneFlyAccel = cfg.Bind("THE MATRIX - The One", "FlyAcceleration", 70f, "How fast you reach that speed.");
            OneRegenGround = cfg.Bind("THE MATRIX - The One", "RechargePerSecondGrounded", 1.5f, "Flight seconds recharged per second on the ground.");
            OneRegenAir = cfg.Bind("THE MATRIX - The One", "RechargePerSecondAirborne", 0.35f, "Flight seconds recharged per second in the air (not flying).");
            OneNeeded = cfg.Bind("THE MATRIX - The One", "OtherMatrixCardsNeeded", 2, "Besides Red Pill, how many other THE MATRIX cards you need before The One can be offered.");
            // This section is named "EMP", while the card title in MxNames is "Hovercraft EMP".
            // Its stack values mix shapes: at three copies, the descriptions give a radius of 7.5
            // + 1.5 × 2 = 10.5, a block lock of 2.5 + 0.5 × 2 = 3.5 s, and a cooldown of 5 × 0.85²
            // ≈ 3.61 s.
            EmpCooldown = cfg.Bind("THE MATRIX - EMP", "Cooldown", 5f, "Seconds between pulses.");
            EmpRadius = cfg.Bind("THE MATRIX - EMP", "Radius", 7.5f, "Radius of the pulse.");
            EmpBlockLock = cfg.Bind("THE MATRIX - EMP", "BlockLockSeconds", 2.5f, "Seconds enemies caught in the pulse cannot block.");
            EmpJam = cfg.Bind("THE MATRIX - EMP", "GunJamSeconds", 0.6f, "Seconds enemies caught in the pulse cannot shoot (vanilla silence).");
            EmpDamage = cfg.Bind("THE MATRIX - EMP", "Damage", 10f, "Damage to enemies caught in the pulse.");
            EmpStackCd = cfg.Bind("THE MATRIX - EMP", "StackCooldownMultiplier", 0.85f, "Cooldown multiplier per extra copy.");
            EmpStackRadius = cfg.Bind("THE MATRIX - EMP", "StackRadius", 1.5f, "Extra pulse radius per extra copy.");
            EmpStackLock = cfg.Bind("THE MATRIX - EMP", "StackBlockLockSeconds", 0.5f, "Extra block-lock seconds per extra copy.");
            EmpMax = cfg.Bind("THE MATRIX - EMP", "MaxCopies", 3, "Copies that count for stacking.");
            // With three copies, the compounding cooldown multiplier would give 3.5 × 0.75² ≈ 1.97
            // s between glitches.
            GlitchCooldown = cfg.Bind("THE MATRIX - Glitch in the System", "Cooldown", 3.5f, "Seconds between glitches.");
            GlitchDistance = cfg.Bind("THE MATRIX - Glitch in the System", "Distance", 6f, "How far a glitch teleports you.");
            GlitchMinDamage = cfg.Bind("THE MATRIX - Glitch in the System", "MinDamage", 8f, "Hits smaller than this don't trigger a glitch.");
            GlitchStackCd = cfg.Bind("THE MATRIX - Glitch in the System", "StackCooldownMultiplier", 0.75f, "Cooldown multiplier per extra copy.");
            GlitchMax = cfg.Bind("THE MATRIX - Glitch in the System", "MaxCopies", 3, "Copies that count for stacking.");
            // MxStack.BulletTime tests for an MxBulletTime component on a player. The return
            // damage is capped by MaxReturned, so ten frozen bullets still count as 6 × 16 = 96
            // damage.
            BtCooldown = cfg.Bind("THE MATRIX - Bullet Time", "Cooldown", 4f, "Seconds between uses (block triggers it; it replaces Bullet Dodge and Stop Bullets).");
            BtSeconds = cfg.Bind("THE MATRIX - Bullet Time", "Seconds", 1.6f, "Seconds you dodge while every enemy bullet around you hangs frozen.");
            BtRadius = cfg.Bind("THE MATRIX - Bullet Time", "Radius", 7f, "Radius of the freezing field all around you.");
            BtReturnDamage = cfg.Bind("THE MATRIX - Bullet Time", "ReturnDamage", 16f, "Damage per frozen bullet hurled back at the nearest enemy when it ends (flat).");
            BtMaxReturned = cfg.Bind("THE MATRIX - Bullet Time", "MaxReturned", 6, "Most frozen bullets that count for the return damage.");
            ResetIfOld(cfg);
        }

        private static void ResetIfOld(ConfigFile c)
        {
            // Binding this with a default of 0 means a file without the key reads as version 0, so
            // the first run also resets everything to defaults and then records the version. The
            // entry lives in "Meta", outside the prefix, so the loop below never resets it.
            ConfigEntry<int> v = c.Bind("Meta", "MatrixDefaultsVersion", 0, "Internal. Lets updates reset the THE MATRIX defaults.");
            if (v.Value >= DefaultsVersion) return;
            // The loop walks a copied list of keys, a fixed snapshot, while it writes values back
            // through the same config.
            foreach (ConfigDefinition d in new System.Collections.Generic.List<ConfigDefinition>(c.Keys))
            {
                // The default is assigned through BoxedValue, which fits every entry type; only
                // sections starting with the exact, case-sensitive prefix are touched.
                if (d.Section.StartsWith("THE MATRIX - ")) c[d].BoxedValue = c[d].DefaultValue;
            }
            // The version is written only after every reset, and Save then persists the whole
            // file, so the reset happens once per DefaultsVersion.
            v.Value = DefaultsVersion;
            c.Save();
        }
    }
}
