// The start: a console program that does the host's part. It loads the plug-ins as BepInEx does,
// sets up the scene as ROUNDS does, and then, as the arguments say, lists cards, deals hands, gives
// cards, loads a map and runs a battle, printing what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using MapsExt;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Returns 2 after printing the usage when the arguments do not parse, 1 when a named map is
    /// not found, and 0 otherwise. Boot has to run first, because it builds the scene objects and
    /// adds the plug-ins that every later step uses. The map or default floor comes before the
    /// players, because LoadMap replaces the spawn points that MakePlayers reads.
    /// </summary>
    private static int Main(string[] args)
    {
        // Both the default for new threads and the current thread use the invariant culture, so
        // printed numbers and the int.Parse calls in Options read and write "1.5" the same way on
        // every machine.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var o = Options.Parse(args);
        if (o == null)
        {
            Console.WriteLine(Options.Usage);
            return 2;
        }
        // Seeding from --seed (1 when absent) makes anything drawn from UnityEngine.Random give
        // the same sequence for the same seed.
        UnityEngine.Random.InitState(o.Seed);
        Host.Boot(o.ConfigDir, o.Quiet);

        if (o.List) Host.ListCards();
        Player me = null, foe = null;
        if (o.Map != null && !Host.LoadMap(o.Map)) return 1;
        // Without --map, a flat floor and two walls are built, and the two default spawn points
        // stay in use.
        if (o.Map == null) Host.DefaultFloor();
        (me, foe) = Host.MakePlayers();
        // An empty list gives no cards, so leaving out --cards or --foe adds nothing.
        Host.Give(me, o.Cards);
        Host.Give(foe, o.Foe);
        // Hands are dealt only after the given cards, and only when --deal is above zero.
        if (o.Deal > 0) Host.Deal(me, o.Deal, o.HandSize);
        // Seconds defaults to 0, so a battle runs only when --seconds is given a positive value.
        if (o.Seconds > 0f) Host.Battle(me, foe, o.Seconds, o.Points);
        return 0;
    }

    /// <summary>
    /// Parsed command-line settings. The field initialisers are the defaults, and Parse overwrites
    /// them flag by flag.
    /// </summary>
    private sealed class Options
    {
        /// <summary>
        /// Without --config, a "crossverse-config" folder under the current working directory is
        /// used. Boot creates it if it is missing.
        /// </summary>
        public string ConfigDir = Path.Combine(Directory.GetCurrentDirectory(), "crossverse-config");
        public bool List, Quiet;
        public List<string> Cards = new List<string>(), Foe = new List<string>();
        /// <summary>
        /// A Deal of 0 means no hands. The defaults are a hand size of 5, one point and seed 1.
        /// </summary>
        public int Deal, HandSize = 5, Points = 1, Seed = 1;
        public string Map;
        public float Seconds;

        public const string Usage =
            "usage: dotnet run --project example -- [--config DIR] [--list] [--cards \"A,B\"] [--foe \"C,D\"]\n" +
            "       [--deal N] [--hand SIZE] [--map NAME] [--seconds S] [--points N] [--seed N] [--quiet]";

        /// <summary>
        /// Returns null for an unknown flag, a flag with no value after it, or a number that does
        /// not parse, because any exception is caught here; Main then prints the usage. The --cards
        /// and --foe flags append, so "--cards A --cards B,C" gives A, B, C, while a repeated
        /// scalar flag keeps its last value.
        /// </summary>
        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Next moves i onto the value, so the for loop skips it. When the flag is the last
                // argument, Next throws, and the catch below turns that into null.
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(a);
                try
                {
                    switch (a)
                    {
                        case "--config": o.ConfigDir = Path.GetFullPath(Next()); break;
                        case "--list": o.List = true; break;
                        case "--quiet": o.Quiet = true; break;
                        case "--cards": o.Cards.AddRange(Split(Next())); break;
                        case "--foe": o.Foe.AddRange(Split(Next())); break;
                        case "--deal": o.Deal = int.Parse(Next()); break;
                        case "--hand": o.HandSize = int.Parse(Next()); break;
                        case "--map": o.Map = Next(); break;
                        case "--seconds": o.Seconds = float.Parse(Next(), CultureInfo.InvariantCulture); break;
                        case "--points": o.Points = int.Parse(Next()); break;
                        case "--seed": o.Seed = int.Parse(Next()); break;
                        default: return null;
                    }
                }
                catch (Exception) { return null; }
            }
            return o;
        }

        /// <summary>
        /// Splits on commas, trims each part and drops empty parts, so "A, ,B " gives A and B.
        /// </summary>
        private static IEnumerable<string> Split(string s) => s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);
    }
}

/// <summary>What ROUNDS and BepInEx do for the plug-in, and the printing of what happens.</summary>
internal static class Host
{
    /// <summary>
    /// Set once by Boot and read by the log and heal printers on every call.
    /// </summary>
    private static bool quiet;
    /// <summary>
    /// The time prefix of every event line, with two decimals, such as "[1.50s]".
    /// </summary>
    private static string T => "[" + Time.time.ToString("0.00") + "s]";

    /// <summary>
    /// Must run once before any other Host method: it points the config path at the folder and
    /// creates it, hooks every log, damage, heal, death, revive and sound event to console output,
    /// builds the scene singletons, adds the plug-ins and steps one frame.
    /// </summary>
    public static void Boot(string configDir, bool quietLogs)
    {
        quiet = quietLogs;
        Paths.ConfigPath = configDir;
        Directory.CreateDirectory(configDir);
        ManualLogSource.Sink = (level, source, text) =>
        {
            // In quiet mode only levels at or below Warning are printed; otherwise everything is
            // printed.
            if (!quiet || level <= LogLevel.Warning) Console.WriteLine($"{T} LOG [{level}:{source}] {text}");
        };
        UnityEngine.Debug.Sink = text => { if (!quiet) Console.WriteLine($"{T} {text}"); };
        HealthHandler.OnDamaged = (by, to, amount) =>
            Console.WriteLine($"{T} DAMAGE {Name(by)} -> {Name(to)}: {amount:0.0} (hp {to.data.health:0.0}/{to.data.maxHealth:0})");
        // Heals of 0.5 or more are always printed; smaller ones only when not quiet, which keeps
        // regeneration ticks out of quiet output.
        HealthHandler.OnHealed = (p, amount) => { if (amount >= 0.5f || !quiet) Console.WriteLine($"{T} HEAL {Name(p)} +{amount:0.00} (hp {p.data.health:0.0})"); };
        HealthHandler.OnDied = p => Console.WriteLine($"{T} DEATH {Name(p)}");
        HealthHandler.OnRevived = p => Console.WriteLine($"{T} REVIVE {Name(p)}");
        // A null clip prints an empty name rather than failing.
        AudioSource.OnPlay = (src, clip, volume) => Console.WriteLine($"{T} SOUND {clip?.name} vol {volume:0.00} pitch {src.pitch:0.00}");

        // The game's scene: players, the card choice, the camera, UnboundLib.
        new GameObject("PlayerManager").AddComponent<PlayerManager>();
        // These objects exist before any plug-in component is added in the loop below.
        new GameObject("CardChoice").AddComponent<CardChoice>();
        new GameObject("MainCamera").AddComponent<MainCam>();
        new GameObject("Unbound").AddComponent<Unbound>();

        // BepInEx: each installed plug-in's assembly, its plug-in classes added (Awake); Start on the first frame.
        var loader = new GameObject("BepInEx_Manager");
        // Plug-ins are added in this fixed order. A mod whose assembly cannot be found is reported
        // and skipped, and the rest still load.
        foreach (string mod in new[] { "RedRisingCards", "JJKCards", "MultiverseCards", "CrossverseCards" })
        {
            Assembly asm;
            // Only a FileNotFoundException counts as "not installed"; any other load failure
            // propagates out of Boot.
            try { asm = Assembly.Load(mod); }
            catch (FileNotFoundException) { Console.WriteLine($"mod {mod} is not installed"); continue; }
            // Every concrete BaseUnityPlugin subclass in the assembly becomes a component on the
            // one loader object.
            foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                loader.AddComponent(t);
        }
        Engine.Frame();
    }

    /// <summary>
    /// Gives "P0" and "P1" for the two players and "(none)" when there is no player, for example
    /// damage with no source.
    /// </summary>
    public static string Name(Player p) => p == null ? "(none)" : "P" + p.playerID;

    public static void ListCards()
    {
        // GroupBy keeps categories in the order they first appear among the registered cards. A
        // card added by OtherModCard appears under "Other mods".
        foreach (var section in CardManager.cards.Values.GroupBy(c => c.category))
        {
            Console.WriteLine($"== {section.Key} ({section.Count()} cards)");
            foreach (Card c in section)
            {
                CardInfo i = c.cardInfo;
                // Each stat is printed as its sign, name and amount, joined by "; ".
                string stats = string.Join("; ", i.cardStats.Select(s => (s.positive ? "+" : "-") + " " + s.stat + " " + s.amount));
                Console.WriteLine($"  {i.cardName} [{i.rarity}] {stats}");
            }
        }
    }

    /// <summary>
    /// Returns false and lists the known map names when the name is not found. On success it prints
    /// every map object and replaces the spawn points with the map's own spawn points.
    /// </summary>
    public static bool LoadMap(string name)
    {
        CustomMap map = MapsExtended.Find(name);
        if (map == null)
        {
            Console.WriteLine($"no map named '{name}'; maps: " + string.Join(", ", MapsExtended.maps.Select(m => m.name)));
            return false;
        }
        MapsExtended.LoadMap(map);
        Console.WriteLine($"MAP {map.name}: {map.mapObjects.Count} objects");
        foreach (MapObjectData d in map.mapObjects)
            Console.WriteLine($"  {d.kind} '{d.name}' at {d.position} scale {d.scale} rot {d.rotation:0}");
        spawns = MapsExtended.Spawns(map);
        return true;
    }

    /// <summary>
    /// By default the two players start 16 units apart. The default floor spans y -6 to -4, so at y
    /// -3 they start one unit above it.
    /// </summary>
    private static Vector2[] spawns = { new Vector2(-8f, -3f), new Vector2(8f, -3f) };

    public static void DefaultFloor()
    {
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -5f, 0f);
        // The collider takes the 60 by 2 scale, so the floor runs from x -30 to 30, and the walls
        // at x ±30 close it off.
        floor.transform.localScale = new Vector3(60f, 2f, 1f);
        floor.AddComponent<BoxCollider2D>();
        var wallL = new GameObject("WallLeft");
        wallL.transform.position = new Vector3(-30f, 5f, 0f);
        wallL.transform.localScale = new Vector3(2f, 22f, 1f);
        wallL.AddComponent<BoxCollider2D>();
        var wallR = new GameObject("WallRight");
        wallR.transform.position = new Vector3(30f, 5f, 0f);
        wallR.transform.localScale = new Vector3(2f, 22f, 1f);
        wallR.AddComponent<BoxCollider2D>();
    }

    public static (Player, Player) MakePlayers()
    {
        Player a = PlayerManager.instance.CreatePlayer(0, spawns[0]);
        // When a map has only one spawn point, both players start on it.
        Player b = PlayerManager.instance.CreatePlayer(1, spawns[Math.Min(1, spawns.Length - 1)]);
        // One frame lets the new players initialise before cards are given.
        Engine.Frame();
        return (a, b);
    }

    /// <summary>Gives named cards through the game's pick path; an unknown name is a plain card of another mod.</summary>
    public static void Give(Player p, IEnumerable<string> names)
    {
        foreach (string n in names)
        {
            // The lookup order is the manager's exact-name lookup, then a case-insensitive match
            // on the card name, and finally a new stand-alone card. A repeated name is picked
            // again, giving another copy.
            CardInfo card = CardManager.GetCardInfoWithName(n)
                ?? CardManager.cards.Values.Select(c => c.cardInfo).FirstOrDefault(c => string.Equals(c.cardName, n, StringComparison.OrdinalIgnoreCase))
                ?? OtherModCard(n);
            card.GetComponent<ApplyCardStats>().Pick(p.playerID);
            Console.WriteLine($"{T} PICK {Name(p)} takes {card.cardName} (now {p.data.currentCards.Count} cards, hp {p.data.health:0}/{p.data.maxHealth:0})");
        }
    }

    /// <summary>
    /// Builds a card with no stats, on an inactive GameObject, and registers it under "Other mods".
    /// That lets ListCards and Section find it, and a later Give of the same name finds it instead
    /// of building another.
    /// </summary>
    private static CardInfo OtherModCard(string name)
    {
        var go = new GameObject("__other__" + name);
        go.SetActive(false);
        CardInfo info = go.AddComponent<CardInfo>();
        info.cardName = name;
        go.AddComponent<ApplyCardStats>();
        CardManager.Add(info, "Other mods");
        return info;
    }

    public static void Deal(Player p, int hands, int size)
    {
        // Hands are numbered from 1. Each hand comes from the card choice for this player, and
        // each card is printed with its section.
        for (int h = 1; h <= hands; h++)
        {
            List<CardInfo> hand = CardChoice.instance.DealHand(p.playerID, size);
            Console.WriteLine($"HAND {h} for {Name(p)}: " + string.Join(" | ", hand.Select(c => c.cardName + " (" + Section(c) + ")")));
        }
    }

    private static string Section(CardInfo c)
    {
        // A dealt copy is traced back to its source card, because the registry is keyed by the
        // source GameObject's name. A card that is not registered shows "?".
        CardInfo src = c.sourceCard ?? c;
        return CardManager.cards.TryGetValue(src.gameObject.name, out Card k) ? k.category : "?";
    }

    /// <summary>Battles of the given length at 60 frames a second, between the battle-start and point-end hooks.</summary>
    public static void Battle(Player a, Player b, float seconds, int points)
    {
        for (int point = 1; point <= points; point++)
        {
            // From the second point on, both players are revived and put back on their spawn
            // point, chosen by player ID modulo the number of spawn points, and one frame settles
            // them.
            if (point > 1)
            {
                foreach (Player p in new[] { a, b })
                {
                    p.data.healthHandler.Revive();
                    p.transform.position = spawns[p.playerID % spawns.Length];
                }
                Engine.Frame();
            }
            Console.WriteLine($"{T} === POINT {point}: battle start");
            GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
            // 2.5 seconds gives 150 frames. The second player's rhythm runs 45 frames ahead, so
            // the two do not jump, block and shoot on the same frames.
            int frames = Mathf.RoundToInt(seconds * 60f);
            for (int f = 0; f < frames; f++)
            {
                Drive(a, b, f);
                Drive(b, a, f + 45);
                Engine.Frame();
                // Once per simulated second (frames 59, 119, …) it prints both players' status and
                // any map pieces that moved.
                if ((f + 1) % 60 == 0)
                {
                    foreach (Player p in new[] { a, b }) Status(p);
                    MapMotion();
                }
                // A death ends the point early, but the point-end hook below still fires.
                if (a.data.dead || b.data.dead) break;
            }
            Console.WriteLine($"{T} === POINT {point}: point end");
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            Engine.Frame();
        }
        foreach (Player p in new[] { a, b })
            Console.WriteLine($"END {Name(p)} hp {p.data.health:0.0}/{p.data.maxHealth:0.0}{(p.data.dead ? " dead" : "")}");
    }

    /// <summary>
    /// Keeps the last pose seen for each map piece across seconds and across points, so a move is
    /// judged against the previous check.
    /// </summary>
    private static readonly Dictionary<Transform, (Vector3, float)> lastPose = new Dictionary<Transform, (Vector3, float)>();

    /// <summary>Prints the map pieces that moved or turned since the last second.</summary>
    private static void MapMotion()
    {
        if (MapsExtended.LoadedRoot == null) return;
        foreach (Transform t in MapsExtended.LoadedRoot.transform)
        {
            // Only direct children of the loaded map with a 2D collider are tracked.
            if (t.GetComponent<Collider2D>() == null) continue;
            var pose = (t.position, t.eulerAngles.z);
            // A piece seen for the first time is only recorded. After that, any change of
            // position, or a turn of more than 0.01 degrees, is printed. DeltaAngle handles the
            // wrap, so 359° to 1° counts as 2°.
            if (lastPose.TryGetValue(t, out var was) && (was.Item1 != pose.Item1 || Mathf.Abs(Mathf.DeltaAngle(was.Item2, pose.Item2)) > 0.01f))
                Console.WriteLine($"{T} MAP {t.name} moved to {(Vector2)t.position} rot {pose.Item2:0.0}");
            lastPose[t] = pose;
        }
    }

    private static void Status(Player p)
    {
        Vector2 v = p.data.playerVel.Velocity;
        Console.WriteLine($"{T} {Name(p)} pos {(Vector2)p.transform.position} vel {v} hp {p.data.health:0.0}/{p.data.maxHealth:0}" +
            $"{(p.data.isGrounded ? " grounded" : " airborne")}{(p.data.block.IsOnCD() ? " block-cd" : "")}{(p.data.dead ? " DEAD" : "")}");
    }

    /// <summary>
    /// One fixed rhythm that holds every input the cards read, over a 3 s cycle: aim at the other player;
    /// walk toward them (away when close, but rushing into reach once), with a double tap left or right; a jump, a mid-air jump, a
    /// mid-air press with no jumps left and a held jump in mid-air; a block, a double-tap block and a
    /// press while the block recharges; shooting.
    /// </summary>
    private static void Drive(Player me, Player other, int frame)
    {
        GeneralInput input = me.data.input;
        // The same 180-frame cycle repeats every 3 s. For the second player, offset by 45, frame 0
        // of the first player is frame 45 of the cycle.
        int f = frame % 180;
        Vector2 to = other.transform.position - me.transform.position;
        // When the two players overlap exactly, aim defaults to the right, so it never has a zero
        // direction.
        input.aimDirection = to.sqrMagnitude > 0f ? (Vector3)to.normalized : Vector3.right;
        float toward = Mathf.Sign(to.x);
        // Farther than 7 units apart it walks toward the other player, and closer than that it
        // backs away. The rush and double tap below override this on their frames.
        float walk = Mathf.Abs(to.x) > 7f ? toward : -toward;
        // A rush into melee reach each cycle.
        if (f >= 100 && f < 145) walk = Mathf.Abs(to.x) > 1.5f ? toward : 0f;
        // The double tap: from rest, press, release, press within a quarter second.
        if (f >= 146 && f < 150) walk = 0f;
        else if (f >= 150 && f < 153) walk = toward;
        else if (f >= 153 && f < 157) walk = 0f;
        else if (f >= 157 && f < 162) walk = toward;
        input.direction = new Vector3(walk, 0f, 0f);
        // Jumps: from the ground, again in mid-air, once more with no jumps left, then held while falling.
        input.jumpWasPressed = f == 0 || f == 14 || f == 26 || f == 40;
        // Jump is held on each press frame and continuously from frame 40 to 79, which is the held
        // jump while falling.
        input.jumpIsPressed = input.jumpWasPressed || (f >= 40 && f < 80);
        // Block: once, a double tap after the cooldown, and a press while it recharges.
        input.shieldWasPressed = f == 90 || f == 96 || f == 120;
        // Shooting: a press every second; the gun fires when ready.
        input.shootWasPressed = f % 60 == 5;
        // The shoot button is pressed at frames 5, 65 and 125 of each cycle and held for three
        // frames each time.
        input.shootIsPressed = f % 60 >= 5 && f % 60 < 8;
    }
}
