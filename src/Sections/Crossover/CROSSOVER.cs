/*
 * Shared pieces for the crossover fusions: a colour palette, logging that reports each key or
 * failing location only once, number formatting for card stat text, and the BepInEx settings every
 * fusion reads through static entries. Those entries stay null until CxCfg.Bind runs, so it has to
 * run before any of them is read. Objects the fusions spawn are recorded in CxTransient so
 * ClearAll can destroy them together. CxOwn checks a player's current card titles to decide
 * whether both halves of a fusion are held. CxRegistry keeps the live effects and visits them so
 * that one failing effect cannot stop the rest.
 */
namespace CrossverseCards.Sections.Crossover
{
    // ───────────────────────────────── shared pieces ──────────────────────────
    internal static class CxColors
    {
        /// <summary>
        /// Returns a copy of c with only the alpha replaced, e.g. A(Gold, 0.5f) keeps Gold's red,
        /// green and blue and gives alpha 0.5.
        /// </summary>
        internal static UnityEngine.Color A(UnityEngine.Color c, float a) { return new UnityEngine.Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Every palette colour is fully opaque (alpha 1); translucent variants are made at use
        /// time with A.
        /// </summary>
        internal static readonly UnityEngine.Color Violet      = new UnityEngine.Color(0.72f, 0.35f, 1.00f, 1f);
        internal static readonly UnityEngine.Color VioletCore  = new UnityEngine.Color(0.95f, 0.85f, 1.00f, 1f);
        internal static readonly UnityEngine.Color KiBlue      = new UnityEngine.Color(0.35f, 0.70f, 1.00f, 1f);
        internal static readonly UnityEngine.Color CurseRed    = new UnityEngine.Color(1.00f, 0.25f, 0.25f, 1f);
        internal static readonly UnityEngine.Color Gold        = new UnityEngine.Color(1.00f, 0.83f, 0.30f, 1f);
        internal static readonly UnityEngine.Color PaleGold    = new UnityEngine.Color(1.00f, 0.96f, 0.75f, 1f);
        internal static readonly UnityEngine.Color Crimson     = new UnityEngine.Color(1.00f, 0.20f, 0.32f, 1f);
        internal static readonly UnityEngine.Color DiscPink    = new UnityEngine.Color(1.00f, 0.60f, 0.75f, 1f);
        internal static readonly UnityEngine.Color Gamma       = new UnityEngine.Color(0.45f, 1.00f, 0.35f, 1f);
        internal static readonly UnityEngine.Color Chrome      = new UnityEngine.Color(0.80f, 0.86f, 0.95f, 1f);
        internal static readonly UnityEngine.Color SawOrange   = new UnityEngine.Color(1.00f, 0.55f, 0.15f, 1f);
        internal static readonly UnityEngine.Color Bolt        = new UnityEngine.Color(1.00f, 0.92f, 0.35f, 1f);
        internal static readonly UnityEngine.Color StormBlue   = new UnityEngine.Color(0.60f, 0.80f, 1.00f, 1f);
        internal static readonly UnityEngine.Color Wire        = new UnityEngine.Color(0.40f, 1.00f, 0.95f, 1f);
        internal static readonly UnityEngine.Color WebWhite    = new UnityEngine.Color(0.95f, 0.97f, 1.00f, 1f);
        internal static readonly UnityEngine.Color Clap        = new UnityEngine.Color(1.00f, 0.70f, 0.30f, 1f);
        internal static readonly UnityEngine.Color ClapBlue    = new UnityEngine.Color(0.55f, 0.75f, 1.00f, 1f);
        internal static readonly UnityEngine.Color Rift        = new UnityEngine.Color(0.30f, 0.95f, 0.75f, 1f);
        internal static readonly UnityEngine.Color RiftBlue    = new UnityEngine.Color(0.30f, 0.55f, 1.00f, 1f);
        internal static readonly UnityEngine.Color Code        = new UnityEngine.Color(0.40f, 1.00f, 0.55f, 1f);
        internal static readonly UnityEngine.Color Heal        = new UnityEngine.Color(0.55f, 1.00f, 0.60f, 1f);
        internal static readonly UnityEngine.Color Wheel       = new UnityEngine.Color(0.95f, 0.90f, 0.75f, 1f);
        internal static readonly UnityEngine.Color Steel       = new UnityEngine.Color(0.70f, 0.80f, 0.95f, 1f);
        internal static readonly UnityEngine.Color PetalPink   = new UnityEngine.Color(1.00f, 0.72f, 0.85f, 1f);
        internal static readonly UnityEngine.Color Senzu       = new UnityEngine.Color(0.55f, 0.90f, 0.35f, 1f);
    }

    /// <summary>
    /// Logging that says each thing once, so a message or failure that repeats every frame shows up
    /// in the log a single time.
    /// </summary>
    internal static class CxLog
    {
        /// <summary>
        /// Keys already reported, shared by Once and Warn; Warn prefixes its keys with "warn:" so a
        /// failing location and an info key of the same name don't block each other. Nothing in the
        /// class removes keys, so each key is reported at most once for the life of the process.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Seen
            = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Only the key decides whether this logs; a later call with the same key but a different
        /// message is dropped.
        /// </summary>
        internal static void Once(string key, string message)
        {
            // The key is marked as seen even when Plugin.Log is null, so a message dropped before
            // the logger exists is not retried later.
            if (Seen.Add(key)) Plugin.Log?.LogInfo("[CROSSOVER] " + message);
        }

        internal static void Warn(string where, System.Exception e)
        {
            // Reports the inner exception's message when there is one, so a wrapping exception
            // shows the underlying cause; only the first failure at each location is logged.
            if (Seen.Add("warn:" + where))
                Plugin.Log?.LogWarning("[CROSSOVER] " + where + ": " + (e.InnerException ?? e).Message);
        }
    }

    /// <summary>
    /// Formats numbers for the stat text on cards.
    /// </summary>
    internal static class CxFmt
    {
        /// <summary>
        /// Below 10 one optional decimal is kept, from 10 up it rounds to whole seconds: 0.4 gives
        /// "0.4s", 5 gives "5s", 12.6 gives "13s". The decimal separator follows the current
        /// culture.
        /// </summary>
        internal static string Secs(float v) { return v.ToString(v < 10f ? "0.#" : "0") + "s"; }
        /// <summary>
        /// Rounds to a whole number with no decimals, e.g. 18.4 gives "18".
        /// </summary>
        internal static string Num(float v) { return v.ToString("0"); }
        /// <summary>
        /// Takes a fraction, not a percent: 0.6 becomes "60%", 0.35 becomes "35%".
        /// </summary>
        internal static string Pct(float share) { return UnityEngine.Mathf.RoundToInt(share * 100f) + "%"; }
    }

    // ─────────────────────────────────── settings ─────────────────────────────
    internal static class CxCfg
    {
        /// <summary>
        /// Every entry here is null until Bind runs. The card stat methods read .Value at the
        /// moment they are called, so they always show the current setting.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> DamageScaling;

        /// <summary>
        /// Each fusion has its own group of entries, and Bind places each group under its own
        /// config section.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> HkCooldown, HkCharge, HkDamage, HkRadius,
                                                                 HkSpeed, HkRange, HkLaunch, HkCarveRadius;
        internal static BepInEx.Configuration.ConfigEntry<bool>  HkCarve;

        internal static BepInEx.Configuration.ConfigEntry<float> OeCooldown, OeWarn, OeSweepSeconds, OeSweepWidth,
                                                                 OeBeamWidth, OeDamage, OeLaunch, OeRange;

        internal static BepInEx.Configuration.ConfigEntry<float> DsCooldown, DsDamage, DsSpeed, DsRange,
                                                                 DsDiameter, DsCrossAt, DsSpread, DsCutRadius;
        internal static BepInEx.Configuration.ConfigEntry<bool>  DsCut;

        internal static BepInEx.Configuration.ConfigEntry<float> GkCooldown, GkMinDamage, GkMaxDamage,
                                                                 GkMinReach, GkMaxReach, GkCone, GkLaunch,
                                                                 GkRageLaunch;

        internal static BepInEx.Configuration.ConfigEntry<float> CdSeconds, CdTickDamage, CdTickInterval,
                                                                 CdRipDamage, CdWidth, CdMinDash, CdWatch;

        internal static BepInEx.Configuration.ConfigEntry<float> TsCooldown, TsDamage, TsPathRadius, TsChainDamage,
                                                                 TsChainRange, TsLandRadius;

        internal static BepInEx.Configuration.ConfigEntry<float> MwCooldown, MwDamage, MwRange, MwYank, MwWhirlRadius, MwWhirlDamage;

        internal static BepInEx.Configuration.ConfigEntry<float> TcCooldown, TcDamage, TcRadius, TcDaze, TcPush, TcMinDistance;

        internal static BepInEx.Configuration.ConfigEntry<float> TrCooldown, TrDamage, TrDelay, TrHalfWidth, TrLaunch, TrMinDistance;

        internal static BepInEx.Configuration.ConfigEntry<float> LsDamage, LsRadius, LsStall, LsSpeed, LsMaxPerSecond;

        /// <summary>
        /// Whole-number count. The Adaptation card shows at least 1 even if it is set lower.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int>   AfHits;
        internal static BepInEx.Configuration.ConfigEntry<float> AfHeal;
        internal static BepInEx.Configuration.ConfigEntry<bool>  AfWard;

        internal static BepInEx.Configuration.ConfigEntry<float> VaCooldown, VaSeconds, VaRadius, VaDamage, VaPetalRadius;
        /// <summary>
        /// The Aias card shows this clamped to 1..12.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int>   VaPetals;

        internal static BepInEx.Configuration.ConfigEntry<float> GsHealth, GsDamage, GsRadius, GsLaunch,
                                                                 GsCooldown, GsBigHeal, GsLow;
        internal static BepInEx.Configuration.ConfigEntry<bool>  GsRefill;

        /// <summary>
        /// Creates or loads every entry from the given config file, each with its section, key,
        /// default and description. Bind does no range checks, so the users of each value must
        /// clamp it where needed, as the card stat methods do. Changing a section or key name means
        /// an existing saved value no longer matches that entry.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            // Described as a 0 to 1 blend, but nothing here enforces that range.
            DamageScaling = c.Bind("CROSSOVER - General", "DamageScaling", 0.6f,
                "How much fusion damage follows your gun damage (0 = fixed numbers, 1 = fully, like bullets).");

            HkCooldown    = c.Bind("CROSSOVER - Hollow Kamehameha", "Cooldown",        5f,   "Seconds between violet orbs (block to fire).");
            HkCharge      = c.Bind("CROSSOVER - Hollow Kamehameha", "ChargeSeconds",   0.4f, "Red and blue ki spin together for this long before the orb fires.");
            HkDamage      = c.Bind("CROSSOVER - Hollow Kamehameha", "Damage",          70f,  "Damage to each enemy the orb touches (once each).");
            HkRadius      = c.Bind("CROSSOVER - Hollow Kamehameha", "OrbRadius",       1.3f, "Orb radius (drawn size = hit size).");
            HkSpeed       = c.Bind("CROSSOVER - Hollow Kamehameha", "Speed",           30f,  "Orb speed in units per second.");
            HkRange       = c.Bind("CROSSOVER - Hollow Kamehameha", "Range",           42f,  "How far the orb rolls. It goes through walls.");
            HkLaunch      = c.Bind("CROSSOVER - Hollow Kamehameha", "LaunchSpeed",     26f,  "Speed enemies are thrown along the orb's path.");
            HkCarve       = c.Bind("CROSSOVER - Hollow Kamehameha", "CarveTerrain",    true, "The orb bores a tunnel through the map. Every player must use the same setting.");
            HkCarveRadius = c.Bind("CROSSOVER - Hollow Kamehameha", "CarveRadius",     1.1f, "Half-height of the tunnel.");

            OeCooldown   = c.Bind("CROSSOVER - Orbital Excalibur", "Cooldown",       5f,    "Seconds before another damaging hit can call the sword.");
            OeWarn       = c.Bind("CROSSOVER - Orbital Excalibur", "WarningSeconds", 0.55f, "A thin golden line marks where the sword comes down.");
            OeSweepSeconds = c.Bind("CROSSOVER - Orbital Excalibur", "SweepSeconds", 0.35f, "How long the falling blade takes to sweep across.");
            OeSweepWidth = c.Bind("CROSSOVER - Orbital Excalibur", "SweepWidth",     7f,    "How far the blade sweeps, centred on the foe you hit.");
            OeBeamWidth  = c.Bind("CROSSOVER - Orbital Excalibur", "BladeWidth",     2f,    "Width of the blade of light (drawn width = hit width).");
            OeDamage     = c.Bind("CROSSOVER - Orbital Excalibur", "Damage",         60f,   "Damage to each enemy the blade crosses (once each).");
            OeLaunch     = c.Bind("CROSSOVER - Orbital Excalibur", "LaunchSpeed",    28f,   "Upward throw speed on a hit.");
            OeRange      = c.Bind("CROSSOVER - Orbital Excalibur", "MaxRange",       40f,   "Only hits on enemies within this distance of you call the sword.");

            DsCooldown = c.Bind("CROSSOVER - Destructo Scissors", "Cooldown",       3f,    "Seconds between throws (block to throw).");
            DsDamage   = c.Bind("CROSSOVER - Destructo Scissors", "Damage",         30f,   "Damage per disc to each enemy it cuts.");
            DsSpeed    = c.Bind("CROSSOVER - Destructo Scissors", "Speed",          40f,   "Disc speed.");
            DsRange    = c.Bind("CROSSOVER - Destructo Scissors", "Range",          30f,   "How far the discs fly. They pass through walls.");
            DsDiameter = c.Bind("CROSSOVER - Destructo Scissors", "Diameter",       1.4f,  "Disc diameter (drawn size = hit size).");
            DsCrossAt  = c.Bind("CROSSOVER - Destructo Scissors", "CrossDistance",  7f,    "The two discs cross this far ahead of you, like closing scissors.");
            DsSpread   = c.Bind("CROSSOVER - Destructo Scissors", "StartSpread",    1.1f,  "How far above and below your aim each disc starts.");
            DsCut      = c.Bind("CROSSOVER - Destructo Scissors", "CutPlatforms",   true,  "Discs slice thin platforms they cross. Every player must use the same setting.");
            DsCutRadius = c.Bind("CROSSOVER - Destructo Scissors", "CutRadius",     0.45f, "Half-width of the slot a disc slices.");

            GkCooldown = c.Bind("CROSSOVER - Gamma Knuckles", "Cooldown",            2.5f, "Seconds between gamma waves (block to punch).");
            GkMinDamage = c.Bind("CROSSOVER - Gamma Knuckles", "DamageAtFullHealth", 25f,  "Wave damage while you're unhurt.");
            GkMaxDamage = c.Bind("CROSSOVER - Gamma Knuckles", "DamageAtLowHealth",  75f,  "Wave damage near 0 health (it grows with the health you're missing).");
            GkMinReach  = c.Bind("CROSSOVER - Gamma Knuckles", "ReachAtFullHealth",  5f,   "Wave reach while unhurt.");
            GkMaxReach  = c.Bind("CROSSOVER - Gamma Knuckles", "ReachAtLowHealth",   9f,   "Wave reach near 0 health.");
            GkCone      = c.Bind("CROSSOVER - Gamma Knuckles", "ConeDegrees",        80f,  "Full width of the wave's cone along your aim.");
            GkLaunch    = c.Bind("CROSSOVER - Gamma Knuckles", "LaunchSpeed",        22f,  "Throw speed at full health.");
            GkRageLaunch = c.Bind("CROSSOVER - Gamma Knuckles", "ExtraLaunchAtLowHealth", 14f, "Extra throw speed near 0 health.");

            CdSeconds   = c.Bind("CROSSOVER - Chainsaw Drill", "TrailSeconds",    1.6f, "How long the saw trail keeps running.");
            CdTickDamage = c.Bind("CROSSOVER - Chainsaw Drill", "TickDamage",     9f,   "Damage per shred tick to an enemy touching the trail.");
            CdTickInterval = c.Bind("CROSSOVER - Chainsaw Drill", "TickInterval", 0.2f, "Seconds between shred ticks.");
            CdRipDamage = c.Bind("CROSSOVER - Chainsaw Drill", "RipDamage",       18f,  "Extra damage to enemies on the path when the trail appears.");
            CdWidth     = c.Bind("CROSSOVER - Chainsaw Drill", "TrailWidth",      1.6f, "Trail thickness (drawn = hit).");
            CdMinDash   = c.Bind("CROSSOVER - Chainsaw Drill", "MinDashLength",   2.5f, "A block that moves you less than this leaves no trail.");
            CdWatch     = c.Bind("CROSSOVER - Chainsaw Drill", "WatchSeconds",    0.5f, "How long after a block your path is traced.");

            TsCooldown = c.Bind("CROSSOVER - Thunderstorm Flash", "Cooldown",       2f,   "Seconds between storms.");
            TsDamage   = c.Bind("CROSSOVER - Thunderstorm Flash", "BoltDamage",     32f,  "Bolt damage to each enemy near your dash or flash path.");
            TsPathRadius = c.Bind("CROSSOVER - Thunderstorm Flash", "PathRadius",   4f,   "Enemies this close to the path get struck.");
            TsChainDamage = c.Bind("CROSSOVER - Thunderstorm Flash", "ChainDamage", 16f,  "Each bolt arcs on to one more enemy nearby for this much.");
            TsChainRange = c.Bind("CROSSOVER - Thunderstorm Flash", "ChainRange",   6f,   "Arc range.");
            TsLandRadius = c.Bind("CROSSOVER - Thunderstorm Flash", "LandingRadius", 2.5f, "With nobody near the path, a bolt still strikes where you land (this radius).");

            MwCooldown = c.Bind("CROSSOVER - Monowire Web", "Cooldown",       2.2f, "Seconds between lashes (jump in mid-air with no jumps left).");
            MwDamage   = c.Bind("CROSSOVER - Monowire Web", "Damage",         30f,  "Wire damage.");
            MwRange    = c.Bind("CROSSOVER - Monowire Web", "Range",          15f,  "Reach to the nearest enemy you can see.");
            MwYank     = c.Bind("CROSSOVER - Monowire Web", "YankSpeed",      24f,  "Speed the lashed enemy is pulled toward you.");
            MwWhirlRadius = c.Bind("CROSSOVER - Monowire Web", "WhirlRadius", 4f,   "Nobody in reach: the wire whirls around you, cutting bullets.");
            MwWhirlDamage = c.Bind("CROSSOVER - Monowire Web", "WhirlDamage", 20f,  "Whirl damage to enemies inside it.");

            TcCooldown = c.Bind("CROSSOVER - Transmission Clap", "Cooldown",    2f,   "Seconds between claps.");
            TcDamage   = c.Bind("CROSSOVER - Transmission Clap", "Damage",      24f,  "Clap damage (at the spot you left and where you arrive; once per enemy).");
            TcRadius   = c.Bind("CROSSOVER - Transmission Clap", "Radius",      4.2f, "Clap radius.");
            TcDaze     = c.Bind("CROSSOVER - Transmission Clap", "DazeSeconds", 0.5f, "Clapped enemies can't act for this long (gravity still pulls).");
            TcPush     = c.Bind("CROSSOVER - Transmission Clap", "PushSpeed",   14f,  "Clapped enemies are pushed away from the clap.");
            TcMinDistance = c.Bind("CROSSOVER - Transmission Clap", "MinTeleport", 3f, "Position jumps shorter than this aren't teleports.");

            TrCooldown = c.Bind("CROSSOVER - Tesseract Rift", "Cooldown",      2f,   "Seconds between rifts.");
            TrDamage   = c.Bind("CROSSOVER - Tesseract Rift", "Damage",        40f,  "Damage to each enemy on the rift when it snaps.");
            TrDelay    = c.Bind("CROSSOVER - Tesseract Rift", "SnapDelay",     0.3f, "The rift hangs open this long, then snaps shut.");
            TrHalfWidth = c.Bind("CROSSOVER - Tesseract Rift", "HalfWidth",    1.4f, "Enemies this close to the line are cut (drawn = hit).");
            TrLaunch   = c.Bind("CROSSOVER - Tesseract Rift", "LaunchSpeed",   18f,  "Enemies are thrown off the line.");
            TrMinDistance = c.Bind("CROSSOVER - Tesseract Rift", "MinTeleport", 3f, "Position jumps shorter than this aren't teleports.");

            LsDamage   = c.Bind("CROSSOVER - Limitless Spoon", "ShardDamage",      14f,  "Damage of each shard sent back.");
            LsRadius   = c.Bind("CROSSOVER - Limitless Spoon", "Radius",           4.5f, "Stalled enemy bullets within this distance dissolve.");
            LsStall    = c.Bind("CROSSOVER - Limitless Spoon", "StallShare",       0.45f, "A bullet counts as stalled below this share of its top speed.");
            LsSpeed    = c.Bind("CROSSOVER - Limitless Spoon", "ShardSpeed",       45f,  "Shard speed.");
            LsMaxPerSecond = c.Bind("CROSSOVER - Limitless Spoon", "MaxShardsPerSecond", 8f, "Cap on shards (extra stalled bullets still dissolve).");

            AfHits = c.Bind("CROSSOVER - Adaptation Factor", "HitsPerTurn",    3,    "Hits from the same enemy that turn the wheel.");
            AfHeal = c.Bind("CROSSOVER - Adaptation Factor", "HealShare",      0.6f, "Share of those hits' damage healed back when it turns.");
            AfWard = c.Bind("CROSSOVER - Adaptation Factor", "ShrugOffNextHit", true, "After a turn, the next hit from that enemy does nothing.");

            VaCooldown = c.Bind("CROSSOVER - Vibranium Aias", "Cooldown",      4f,   "Seconds between petal rings (block to raise).");
            VaPetals   = c.Bind("CROSSOVER - Vibranium Aias", "Petals",        7,    "Petals per ring. Each eats one enemy bullet.");
            VaSeconds  = c.Bind("CROSSOVER - Vibranium Aias", "Seconds",       3f,   "How long the ring orbits you.");
            VaRadius   = c.Bind("CROSSOVER - Vibranium Aias", "OrbitRadius",   2.3f, "Orbit radius.");
            VaPetalRadius = c.Bind("CROSSOVER - Vibranium Aias", "PetalRadius", 0.8f, "Petal size (drawn = catch size).");
            VaDamage   = c.Bind("CROSSOVER - Vibranium Aias", "DiscDamage",    18f,  "Damage of the disc each broken petal flings at the nearest enemy.");

            GsHealth   = c.Bind("CROSSOVER - Golden Senzu", "HealthBonus",        0.2f, "Extra max health.");
            GsDamage   = c.Bind("CROSSOVER - Golden Senzu", "NovaDamage",         50f,  "Nova damage at the centre (60% at the edge).");
            GsRadius   = c.Bind("CROSSOVER - Golden Senzu", "NovaRadius",         6f,   "Nova radius.");
            GsLaunch   = c.Bind("CROSSOVER - Golden Senzu", "LaunchSpeed",        30f,  "Throw speed of the nova.");
            GsCooldown = c.Bind("CROSSOVER - Golden Senzu", "Cooldown",           2f,   "Seconds between novas.");
            GsBigHeal  = c.Bind("CROSSOVER - Golden Senzu", "BigHealShare",       0.3f, "A heal of at least this share of max health within 0.35s counts as big.");
            GsLow      = c.Bind("CROSSOVER - Golden Senzu", "LowShare",           0.35f, "...if your health was at or below this share just before.");
            GsRefill   = c.Bind("CROSSOVER - Golden Senzu", "RefillBlock",        true, "The nova also makes your block ready again.");
        }
    }

    // ───────────────────────────── garbage collection ─────────────────────────
    /// <summary>Every object the fusions make comes through here, so they can
    /// all be taken away at once.</summary>
    internal static class CxTransient
    {
        /// <summary>
        /// Objects spawned by the fusions, in the order added. It may still hold entries Unity has
        /// since destroyed, and those compare equal to null.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.GameObject> Live
            = new System.Collections.Generic.List<UnityEngine.GameObject>();

        /// <summary>
        /// Null objects are ignored.
        /// </summary>
        internal static void Add(UnityEngine.GameObject go)
        {
            if (go == null) return;
            // Once more than 64 entries are held, destroyed objects are dropped before the add, so
            // the list only grows past that while that many are still alive. For example, 65
            // entries with 60 destroyed shrink to 5, and the new object makes 6.
            if (Live.Count > 64) Live.RemoveAll(g => g == null);
            Live.Add(go);
        }

        internal static void ClearAll()
        {
            // Iterates a copy so the list is not changed mid-loop, and skips objects already
            // destroyed. Unity carries out Destroy after the current frame's update, so the
            // objects can still be seen until then.
            foreach (var go in Live.ToArray()) if (go != null) UnityEngine.Object.Destroy(go);
            // The list is emptied right away, so anything added after this call is tracked afresh.
            Live.Clear();
        }
    }

    // ─────────────────────────── who owns which card ──────────────────────────
    internal static class CxOwn
    {
        /// <summary>
        /// True when the player holds at least one card whose cardName exactly matches one of the
        /// titles (whole string, case-sensitive). A missing player, data or card list counts as
        /// holding nothing, and null cards are skipped.
        /// </summary>
        internal static bool Any(Player p, string[] titles)
        {
            if (p == null || p.data == null || p.data.currentCards == null) return false;
            foreach (var c in p.data.currentCards)
                if (c != null && System.Array.IndexOf(titles, c.cardName) >= 0) return true;
            return false;
        }

        /// <summary>
        /// A fusion counts as held when the player has a card from GroupA and a card from GroupB,
        /// and a null fusion never does. A single card whose title is in both groups satisfies both
        /// checks.
        /// </summary>
        internal static bool Fused(Player p, CxFusion f)
        {
            return f != null && Any(p, f.GroupA) && Any(p, f.GroupB);
        }
    }

    // ─────────────────────────── roster of effects on screen ──────────────────
    /// <summary>The live fusion effects.</summary>
    internal static class CxRegistry
    {
        /// <summary>
        /// Holds each effect at most once, because Add ignores nulls and repeats.
        /// </summary>
        private static readonly System.Collections.Generic.List<CxFusionEffect> All
            = new System.Collections.Generic.List<CxFusionEffect>();

        internal static void Add(CxFusionEffect f)
        {
            if (f != null && !All.Contains(f)) All.Add(f);
        }

        /// <summary>
        /// Removing an effect that is not listed does nothing.
        /// </summary>
        internal static void Remove(CxFusionEffect f) { All.Remove(f); }

        /// <summary>
        /// Visits a snapshot of the list, so the action may add or remove effects without
        /// disturbing the loop. Effects added during the loop are first visited on the next call.
        /// </summary>
        internal static void ForEach(System.Action<CxFusionEffect> a)
        {
            foreach (var f in All.ToArray())
            {
                // Null entries stay in the list but are skipped here.
                if (f == null) continue;
                // An exception from one effect is caught and logged once per effect type name, and
                // the loop carries on with the remaining effects.
                try { a(f); }
                catch (System.Exception e) { CxLog.Warn(f.GetType().Name, e); }
            }
        }
    }
}
