/*
 * Reads and writes the HADES II boon settings, display names, colors, one-time logging and text
 * formatting, counts owned boon copies, and tracks timed conditions on each player. HzCfg.Bind has
 * to run before any entry's Value is read, because every entry stays null until then. HzCfg.Cap
 * reads MaxCopies, so it depends on that too. HzState keeps eight static dictionaries keyed by
 * playerID. Each entry expires against Unity's Time.time rather than being removed, so an expired
 * entry reads as absent until it is overwritten or HzState.Clear runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;

namespace CrossverseCards.Sections.HadesII
{
    /// <summary>
    /// Every ConfigEntry field stays null until Bind assigns it. Reading any .Value earlier throws,
    /// so Bind must be called first.
    /// </summary>
    internal static class HzCfg
    {
        /// <summary>
        /// Each float setting is assigned exactly once in Bind, under a config section named after
        /// its boon. The field name alone does not show the section, so check Bind for the key that
        /// backs each field.
        /// </summary>
        internal static ConfigEntry<float> MaxScale, ZeusDamage, ZeusCooldown,
            HeraShare, HeraShareMax, HeraSeconds, HeraDelay,
            PosSpeed, PosSpeedMax, PosUp, PosFlying, PosCooldown, PosSplash, PosRadius,
            DemSlow, DemDecay, DemFreeze, DemShatter, DemImmune, DemGate,
            ApoChance, ApoChanceMax, ApoSeconds, ApoVeerMin, ApoVeerMax, ApoSize,
            AphClose, AphCloseMax, AphRange, AphWeak, AphWeakMax, AphSeconds,
            HepDamage, HepRadius, HepKnock, HepMinGap,
            HesDps, HesSeconds, HesTick, HesGate,
            AresDps, AresSeconds, AresRadius, AresRange,
            HerSpeed, HerDist, HerDashSpeed, HerCooldown, HerCooldownPerCopy, HerCooldownMin, HerTap, HerPhase,
            VowMult, VowDelay, BoilCooldown, BoilMult, BoilLaunch, BoilRadius, BoilFlying,
            FbScorchMult, FbDetonate, ChChance, ChWeak, ChSeconds;
        /// <summary>
        /// Integer settings bound in Bind. MaxCopies also sets the upper bound that Cap enforces.
        /// </summary>
        internal static ConfigEntry<int> MaxCopies, DemStacks, DemStacksMin, HepHits, HesMax;

        /// <summary>
        /// BepInEx looks up each setting by its section and key strings and uses the given default
        /// only when the config file has no value yet. Renaming either string makes a fresh setting
        /// with its default, and any value saved under the old key is no longer read. The
        /// description strings only appear in the config file; the behaviour they describe is not
        /// applied here.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // The default of 2 is only the value written to a new config file. Nothing in this
            // method clamps what a user saves.
            MaxScale = c.Bind("HADES II - Shared", "MaxDamageScale", 2f, "Cap on how much your gun damage multiplier scales boon damage (bolts, blasts, rifts, burns). Floor is 0.5.");
            MaxCopies = c.Bind("HADES II - Shared", "MaxCopiesCounted", 4, "Stacked boons count at most this many copies.");

            ZeusDamage = c.Bind("HADES II - Heaven Strike", "BoltDamagePerCopy", 16f, "Damage of the lightning bolt a bullet hit calls down, per copy (vanilla bullet = 55), times your gun damage multiplier.");
            ZeusCooldown = c.Bind("HADES II - Heaven Strike", "SecondsPerTarget", 0.4f, "At most one bolt per enemy per this many seconds (shotguns don't call ten bolts).");

            HeraShare = c.Bind("HADES II - Sworn Strike", "EchoSharePerCopy", 0.25f, "Share of the damage you deal a Hitched enemy that echoes onto them again, per copy.");
            HeraShareMax = c.Bind("HADES II - Sworn Strike", "EchoShareMax", 0.75f, "Most echo share with many copies.");
            HeraSeconds = c.Bind("HADES II - Sworn Strike", "HitchSeconds", 3f, "How long a hit keeps the enemy Hitched.");
            HeraDelay = c.Bind("HADES II - Sworn Strike", "EchoDelay", 0.6f, "Seconds between the first pooled damage and its echo (the pool lands as one hit).");

            PosSpeed = c.Bind("HADES II - Wave Strike", "KnockbackSpeedPerCopy", 22f, "Speed an enemy is thrown at when your bullet hits them, per copy.");
            PosSpeedMax = c.Bind("HADES II - Wave Strike", "KnockbackSpeedMax", 40f, "Most throw speed with many copies.");
            PosUp = c.Bind("HADES II - Wave Strike", "UpwardBias", 0.35f, "How much the throw is tilted upward (0 = along the bullet).");
            PosFlying = c.Bind("HADES II - Wave Strike", "FlyingSeconds", 0.4f, "Seconds the thrown enemy has little air control.");
            PosCooldown = c.Bind("HADES II - Wave Strike", "SecondsPerTarget", 0.45f, "At most one wave per enemy per this many seconds.");
            PosSplash = c.Bind("HADES II - Wave Strike", "SplashDamagePerCopy", 10f, "Splash damage to every enemy near the hit, per copy, times your gun damage multiplier.");
            PosRadius = c.Bind("HADES II - Wave Strike", "SplashRadius", 2.4f, "Radius of the splash.");

            DemSlow = c.Bind("HADES II - Ice Strike", "SlowPerStack", 0.08f, "Movement slow per Chill stack (0.08 = 8%, capped at 70%).");
            DemDecay = c.Bind("HADES II - Ice Strike", "DecaySeconds", 2.5f, "Chill wears off this long after your last hit.");
            // FreezeStacks and FreezeStacksMin are both integers. This method does not check that
            // the minimum is below the base count.
            DemStacks = c.Bind("HADES II - Ice Strike", "FreezeStacks", 7, "Chill stacks that Freeze the enemy with one copy.");
            DemStacksMin = c.Bind("HADES II - Ice Strike", "FreezeStacksMin", 3, "Each extra copy needs one stack less, down to this.");
            DemFreeze = c.Bind("HADES II - Ice Strike", "FreezeSeconds", 0.9f, "How long a Freeze locks the enemy's movement and jumps (they can still shoot and block).");
            DemShatter = c.Bind("HADES II - Ice Strike", "ShatterDamagePerCopy", 20f, "Damage when the enemy Freezes, per copy, times your gun damage multiplier.");
            DemImmune = c.Bind("HADES II - Ice Strike", "ChillImmuneSeconds", 1.2f, "After a Freeze ends, the enemy can't be Chilled for this long (no perma-freeze).");
            DemGate = c.Bind("HADES II - Ice Strike", "SecondsPerStack", 0.12f, "At most one Chill stack per enemy per this many seconds (a shotgun volley isn't a full Freeze).");

            ApoChance = c.Bind("HADES II - Nova Strike", "VeerChancePerCopy", 0.3f, "Chance each shot of a Dazed enemy veers off course, per copy.");
            ApoChanceMax = c.Bind("HADES II - Nova Strike", "VeerChanceMax", 0.75f, "Most veer chance with many copies.");
            ApoSeconds = c.Bind("HADES II - Nova Strike", "DazeSeconds", 2.5f, "How long a hit leaves the enemy Dazed.");
            ApoVeerMin = c.Bind("HADES II - Nova Strike", "VeerMinDegrees", 18f, "Smallest turn of a veering shot.");
            ApoVeerMax = c.Bind("HADES II - Nova Strike", "VeerMaxDegrees", 40f, "Largest turn of a veering shot.");
            ApoSize = c.Bind("HADES II - Nova Strike", "BlastSizePerCopy", 0.25f, "Extra radius of your HADES II area effects (splash, Blast, Blade Rift, geyser), per copy.");

            AphClose = c.Bind("HADES II - Flutter Strike", "CloseDamagePerCopy", 0.3f, "Extra bullet damage against an enemy within CloseRange, per copy.");
            AphCloseMax = c.Bind("HADES II - Flutter Strike", "CloseDamageMax", 0.9f, "Most close-range bonus with many copies.");
            AphRange = c.Bind("HADES II - Flutter Strike", "CloseRange", 8f, "Distance counted as up close.");
            AphWeak = c.Bind("HADES II - Flutter Strike", "WeakPerCopy", 0.2f, "Share of damage a Weak enemy no longer deals, per copy.");
            AphWeakMax = c.Bind("HADES II - Flutter Strike", "WeakMax", 0.45f, "Most Weak with many copies.");
            AphSeconds = c.Bind("HADES II - Flutter Strike", "WeakSeconds", 3f, "How long Weak lasts after your last hit.");

            HepHits = c.Bind("HADES II - Volcanic Strike", "HitsPerBlast", 3, "Every this many bullet hits sets off a Blast.");
            HepDamage = c.Bind("HADES II - Volcanic Strike", "BlastDamagePerCopy", 30f, "Blast damage per copy, times your gun damage multiplier.");
            HepRadius = c.Bind("HADES II - Volcanic Strike", "BlastRadius", 3f, "Blast radius.");
            HepKnock = c.Bind("HADES II - Volcanic Strike", "BlastKnockback", 18f, "Speed enemies are thrown away from the Blast.");
            HepMinGap = c.Bind("HADES II - Volcanic Strike", "MinSecondsBetweenBlasts", 0.7f, "At least this long between two Blasts.");

            HesDps = c.Bind("HADES II - Flame Strike", "DamagePerStackPerSecondPerCopy", 3f, "Damage per second of each Scorch stack, per copy.");
            HesMax = c.Bind("HADES II - Flame Strike", "MaxStacks", 6, "Most Scorch stacks on one enemy.");
            HesSeconds = c.Bind("HADES II - Flame Strike", "Seconds", 3f, "Scorch lasts this long after your last hit.");
            HesTick = c.Bind("HADES II - Flame Strike", "TickSeconds", 0.5f, "Seconds between Scorch damage ticks.");
            HesGate = c.Bind("HADES II - Flame Strike", "SecondsPerStack", 0.12f, "At most one Scorch stack per enemy per this many seconds.");

            AresDps = c.Bind("HADES II - Blade Rift", "DamagePerSecondPerCopy", 30f, "Damage per second to enemies inside the rift, per copy, times your gun damage multiplier.");
            AresSeconds = c.Bind("HADES II - Blade Rift", "RiftSeconds", 1.6f, "How long the rift spins.");
            AresRadius = c.Bind("HADES II - Blade Rift", "RiftRadius", 2.6f, "Rift radius.");
            AresRange = c.Bind("HADES II - Blade Rift", "ThrowRange", 7f, "How far toward your aim the rift is hurled (stops at walls).");

            HerSpeed = c.Bind("HADES II - Hyper Sprint", "MovementSpeedPerCopy", 1.15f, "Movement speed multiplier of each copy.");
            HerDist = c.Bind("HADES II - Hyper Sprint", "DashDistance", 6f, "Dash length.");
            HerDashSpeed = c.Bind("HADES II - Hyper Sprint", "DashSpeed", 60f, "Dash speed.");
            HerCooldown = c.Bind("HADES II - Hyper Sprint", "DashCooldown", 2f, "Seconds between dashes with one copy.");
            HerCooldownPerCopy = c.Bind("HADES II - Hyper Sprint", "CooldownCutPerExtraCopy", 0.3f, "Each extra copy shortens the dash cooldown by this much.");
            HerCooldownMin = c.Bind("HADES II - Hyper Sprint", "DashCooldownMin", 1.1f, "Shortest dash cooldown.");
            HerTap = c.Bind("HADES II - Hyper Sprint", "DoubleTapSeconds", 0.25f, "Most time between the two taps.");
            HerPhase = c.Bind("HADES II - Hyper Sprint", "ImperviousSeconds", 0.2f, "Damage is ignored this long from the start of a dash.");

            // The section text here is "Heavens Vow", while HzNames.Vow is "Heaven's Vow". Config
            // sections and card titles are separate strings, so changing one does not change the
            // other.
            VowMult = c.Bind("HADES II - Heavens Vow", "FusedMultiplier", 1.5f, "Your bolts join the Hitch echo pool; the pool lands as one royal bolt times this.");
            VowDelay = c.Bind("HADES II - Heavens Vow", "EchoDelay", 0.45f, "Echo delay while you own Heavens Vow.");

            BoilCooldown = c.Bind("HADES II - Boiling Point", "Cooldown", 1.5f, "Seconds between geysers (the next hit after this erupts).");
            BoilMult = c.Bind("HADES II - Boiling Point", "DamageMultiplier", 1.3f, "Geyser damage = (Blast damage + splash damage) times this.");
            BoilLaunch = c.Bind("HADES II - Boiling Point", "LaunchSpeed", 34f, "Speed enemies in the geyser are launched upward.");
            BoilRadius = c.Bind("HADES II - Boiling Point", "Radius", 3.4f, "Geyser radius.");
            BoilFlying = c.Bind("HADES II - Boiling Point", "FlyingSeconds", 0.6f, "Seconds launched enemies have little air control.");

            FbScorchMult = c.Bind("HADES II - Freezer Burn", "ScorchMultiplier", 1.5f, "Scorch damage multiplier while you own Freezer Burn.");
            FbDetonate = c.Bind("HADES II - Freezer Burn", "DetonateSeconds", 2.5f, "A Freeze detonates the enemy's Scorch: they take this many seconds of its burn at once.");

            ChChance = c.Bind("HADES II - Dazzling Charm", "ExtraVeerChance", 0.25f, "Charm adds this to the Nova Strike veer chance.");
            ChWeak = c.Bind("HADES II - Dazzling Charm", "ExtraWeak", 0.15f, "Charm adds this to the Flutter Strike Weak.");
            ChSeconds = c.Bind("HADES II - Dazzling Charm", "CharmSeconds", 3.5f, "How long Charm lasts after your last hit.");
        }

        /// <summary>
        /// Clamps a copy count into 1..max(1, MaxCopies). Examples: 0 copies gives 1, so a caller
        /// passing zero still gets one copy's worth. 6 copies with MaxCopies 4 gives 4. If
        /// MaxCopies is set to 0 or below, the inner Max keeps the upper bound at 1, so Clamp never
        /// gets a range with min above max.
        /// </summary>
        internal static int Cap(int copies) { return Mathf.Clamp(copies, 1, Mathf.Max(1, MaxCopies.Value)); }
    }

    /// <summary>
    /// HzCards.Count matches these strings exactly and case-sensitively against cardName. Any
    /// change here must match the card title character for character, apostrophes included.
    /// </summary>
    internal static class HzNames
    {
        /// <summary>
        /// Constants are compiled into every place that reads them, so their text is fixed at build
        /// time.
        /// </summary>
        internal const string Zeus = "Heaven Strike", Hera = "Sworn Strike", Poseidon = "Wave Strike",
            Demeter = "Ice Strike", Apollo = "Nova Strike", Aphrodite = "Flutter Strike",
            Hephaestus = "Volcanic Strike", Hestia = "Flame Strike", Ares = "Blade Rift", Hermes = "Hyper Sprint";
        internal const string Vow = "Heaven's Vow", Boil = "Boiling Point", Freezer = "Freezer Burn", Charm = "Dazzling Charm";
        /// <summary>
        /// Maps each duo boon name to the two base boon names it pairs. There are four entries,
        /// each with exactly two names. A lookup with any other name throws KeyNotFoundException
        /// unless TryGetValue is used.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Duos = new Dictionary<string, string[]>
        {
            { Vow, new[] { Zeus, Hera } }, { Boil, new[] { Poseidon, Hephaestus } },
            { Freezer, new[] { Demeter, Hestia } }, { Charm, new[] { Apollo, Aphrodite } },
        };
    }

    internal static class HzColors
    {
        /// <summary>
        /// Returns the color with only alpha replaced. Color is a struct, so the caller's variable
        /// is unchanged. For example, A(Gold, 0.5f) gives Gold at half opacity.
        /// </summary>
        internal static Color A(Color c, float a) { c.a = a; return c; }
        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so every color here is fully
        /// opaque until passed through A.
        /// </summary>
        internal static readonly Color Gold = new Color(1.00f, 0.84f, 0.30f);     // Zeus, Heaven Strike
        internal static readonly Color Bolt = new Color(0.85f, 0.93f, 1.00f);
        internal static readonly Color Violet = new Color(0.66f, 0.42f, 1.00f);   // royal
        internal static readonly Color Peacock = new Color(0.12f, 0.80f, 0.72f);  // Hera, Sworn Strike
        internal static readonly Color Sea = new Color(0.20f, 0.60f, 1.00f);      // Poseidon, Wave Strike
        internal static readonly Color Foam = new Color(0.80f, 0.95f, 1.00f);
        internal static readonly Color Ice = new Color(0.60f, 0.90f, 1.00f);      // Demeter, Ice Strike
        internal static readonly Color Sun = new Color(1.00f, 0.78f, 0.25f);      // Apollo, Nova Strike
        internal static readonly Color Pink = new Color(1.00f, 0.45f, 0.75f);     // Aphrodite, Flutter Strike
        internal static readonly Color Lava = new Color(1.00f, 0.45f, 0.10f);     // Hephaestus, Volcanic Strike
        internal static readonly Color Bronze = new Color(0.85f, 0.55f, 0.25f);
        internal static readonly Color Flame = new Color(1.00f, 0.32f, 0.16f);    // Hestia, Flame Strike
        internal static readonly Color Blood = new Color(0.90f, 0.12f, 0.14f);    // Ares, Blade Rift
        internal static readonly Color Steel = new Color(0.90f, 0.93f, 1.00f);
        internal static readonly Color Amber = new Color(1.00f, 0.70f, 0.20f);    // Hermes, Hyper Sprint
        internal static readonly Color Steam = new Color(0.92f, 0.97f, 1.00f);
        internal static readonly Color Frostfire = new Color(0.45f, 0.60f, 1.00f);
    }

    internal static class HzLog
    {
        /// <summary>
        /// One set is shared by Once and Warn, and keys are never removed. Each distinct key
        /// therefore logs at most once for as long as this static class lives.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Seen.Add runs before the log call. If Plugin.Log is null, the key is still marked as
        /// seen, and that message will not appear later even after a logger exists.
        /// </summary>
        internal static void Once(string key, string message) { if (Seen.Add(key)) Plugin.Log?.LogInfo("[HADES II] " + message); }
        /// <summary>
        /// The "warn:" prefix keeps warning keys apart from Once keys with the same text. The
        /// message comes from the inner exception when one exists, otherwise from the exception
        /// itself. Only the first failure at each location is logged, and later ones, even with
        /// different exceptions, are dropped.
        /// </summary>
        internal static void Warn(string where, Exception e) { if (Seen.Add("warn:" + where)) Plugin.Log?.LogWarning("[HADES II] " + where + ": " + (e.InnerException ?? e).Message + " (further errors here hidden)"); }
    }

    internal static class HzFmt
    {
        /// <summary>
        /// Picks the number of decimals by size. Examples: 0.25 gives "0.25s", 2.5 gives "2.5s", 12
        /// gives "12s". A value like 9.96 rounds to "10s" under the "0.#" format. Negative values
        /// take the first branch. ToString(format) uses the current culture's decimal separator.
        /// </summary>
        internal static string Secs(float v) { return v.ToString(v < 1 ? "0.##" : v < 10 ? "0.#" : "0") + "s"; }
        /// <summary>
        /// Rounds to a whole number with no unit, so 16.6 gives "17".
        /// </summary>
        internal static string Num(float v) { return v.ToString("0"); }
        /// <summary>
        /// Takes a fraction, not a percent. For example, 0.08 gives "8%" and 0.75 gives "75%".
        /// Passing 8 by mistake would give "800%".
        /// </summary>
        internal static string Pct(float frac) { return Mathf.RoundToInt(frac * 100f) + "%"; }
    }

    // Copies of a named boon this player owns.
    internal static class HzCards
    {
        /// <summary>
        /// Returns 0 for a null player, null data or null card list. It skips null cards and counts
        /// every exact title match, so duplicates add up: three copies of one boon return 3. The
        /// result is not capped here; callers apply HzCfg.Cap when they need the limit.
        /// </summary>
        internal static int Count(Player p, string title)
        {
            if (p == null || p.data == null || p.data.currentCards == null) return 0;
            var n = 0;
            foreach (var c in p.data.currentCards) if (c != null && c.cardName == title) n++;
            return n;
        }
    }

    // Timed condition state kept per player.
    internal static class HzState
    {
        /// <summary>
        /// Until is an absolute Time.time expiry. The meaning of A, B and N depends on the
        /// dictionary holding the entry, as noted on each field below.
        /// </summary>
        private struct Timed { public float Until; public float A, B; public int N; }
        /// <summary>
        /// Every dictionary is keyed by Player.playerID, not by the Player object. A player who
        /// keeps the same ID keeps any unexpired entry.
        /// </summary>
        private static readonly Dictionary<int, Timed> Weak = new Dictionary<int, Timed>();       // amount
        private static readonly Dictionary<int, Timed> Chill = new Dictionary<int, Timed>();       // stacks
        private static readonly Dictionary<int, Timed> Freeze = new Dictionary<int, Timed>();      // A = full duration
        /// <summary>
        /// B holds 1 or 0 rather than a bool so that all conditions can share the one Timed struct.
        /// </summary>
        private static readonly Dictionary<int, Timed> Scorch = new Dictionary<int, Timed>();      // stacks; B=1 frost
        private static readonly Dictionary<int, Timed> Daze = new Dictionary<int, Timed>();        // chance
        /// <summary>
        /// N holds the playerID of the player who applied the Hitch.
        /// </summary>
        private static readonly Dictionary<int, Timed> Hitch = new Dictionary<int, Timed>();       // by
        private static readonly Dictionary<int, Timed> Charm = new Dictionary<int, Timed>();
        private static readonly Dictionary<int, Timed> Phase = new Dictionary<int, Timed>();

        /// <summary>
        /// Returns false for a null player, a missing entry, or an expired one, and in those cases
        /// t comes back as the default struct. An expired entry stays in the dictionary; it only
        /// reads as absent. Time.time equal to Until already counts as expired.
        /// </summary>
        private static bool Get(Dictionary<int, Timed> d, Player p, out Timed t) { t = default(Timed); return p != null && d.TryGetValue(p.playerID, out t) && Time.time < t.Until; }

        /// <summary>
        /// Each setter replaces the whole entry. It restarts the duration and overwrites the old
        /// value rather than adding to it. For example, SetWeak with 0.2 after a Weak of 0.45
        /// leaves 0.2, so any stacking has to be worked out by the caller before calling.
        /// </summary>
        internal static void SetWeak(int id, float secs, float amount) { Weak[id] = new Timed { Until = Time.time + secs, A = amount }; }
        /// <summary>
        /// The caller supplies the full new stack count. Passing 1 after 5 stacks resets the count
        /// to 1.
        /// </summary>
        internal static void SetChill(int id, int stacks, float secs) { Chill[id] = new Timed { Until = Time.time + secs, N = stacks }; }
        /// <summary>
        /// A stores the full duration, raised to at least 0.05 so FreezeLeft never divides by zero.
        /// With secs 0, Until equals the current time, so the player does not read as frozen even
        /// within that same frame.
        /// </summary>
        internal static void SetFreeze(int id, float secs) { Freeze[id] = new Timed { Until = Time.time + secs, A = Mathf.Max(0.05f, secs) }; }
        /// <summary>
        /// The frost flag is written as 1 or 0 and read back by ScorchStacks with a 0.5 threshold.
        /// </summary>
        internal static void SetScorch(int id, int stacks, float secs, bool frost) { Scorch[id] = new Timed { Until = Time.time + secs, N = stacks, B = frost ? 1 : 0 }; }
        internal static void SetDaze(int id, float secs, float chance) { Daze[id] = new Timed { Until = Time.time + secs, A = chance }; }
        /// <summary>
        /// Stores the applying player's ID in N. Only one owner is kept, so a second player's Hitch
        /// replaces the first.
        /// </summary>
        internal static void SetHitch(int id, float secs, int ownerID) { Hitch[id] = new Timed { Until = Time.time + secs, N = ownerID }; }
        internal static void SetCharm(int id, float secs) { Charm[id] = new Timed { Until = Time.time + secs }; }
        internal static void SetPhase(int id, float secs) { Phase[id] = new Timed { Until = Time.time + secs }; }

        /// <summary>
        /// The stored amount is clamped to 0..1 on read, not on write. A Weak stored as 1.3
        /// therefore reads as 1.
        /// </summary>
        internal static float WeakAmount(Player p) { Timed t; return Get(Weak, p, out t) ? Mathf.Clamp01(t.A) : 0f; }
        /// <summary>
        /// Returns 0 once Chill has expired, even if the stored count was high.
        /// </summary>
        internal static int ChillStacks(Player p) { Timed t; return Get(Chill, p, out t) ? t.N : 0; }
        internal static bool Frozen(Player p) { Timed t; return Get(Freeze, p, out t); }
        // How far along its Freeze is: 1 as it lands, down to 0 as it ends.
        internal static float FreezeLeft(Player p) { Timed t; return Get(Freeze, p, out t) ? Mathf.Clamp01((t.Until - Time.time) / t.A) : 0f; }
        /// <summary>
        /// frost is always set, and it is false whenever no unexpired Scorch exists. When Scorch is
        /// active, the stack count is returned as stored, with no clamp.
        /// </summary>
        internal static int ScorchStacks(Player p, out bool frost) { frost = false; Timed t; if (!Get(Scorch, p, out t)) return 0; frost = t.B > 0.5f; return t.N; }
        /// <summary>
        /// Like WeakAmount, the chance is clamped to 0..1 when read.
        /// </summary>
        internal static float DazeChance(Player p) { Timed t; return Get(Daze, p, out t) ? Mathf.Clamp01(t.A) : 0f; }
        /// <summary>
        /// Returns -1 when the player is not Hitched, so callers must check for -1 before treating
        /// the result as a playerID.
        /// </summary>
        internal static int HitchedBy(Player p) { Timed t; return Get(Hitch, p, out t) ? t.N : -1; }
        internal static bool Charmed(Player p) { Timed t; return Get(Charm, p, out t); }
        /// <summary>
        /// Reads the Phase dictionary, filled by SetPhase, which has no stored value apart from its
        /// expiry.
        /// </summary>
        internal static bool Impervious(Player p) { Timed t; return Get(Phase, p, out t); }

        /// <summary>
        /// Empties all eight dictionaries at once. Nothing else removes entries, so expired entries
        /// build up until this runs.
        /// </summary>
        internal static void Clear() { Weak.Clear(); Chill.Clear(); Freeze.Clear(); Scorch.Clear(); Daze.Clear(); Hitch.Clear(); Charm.Clear(); Phase.Clear(); }
    }
}
