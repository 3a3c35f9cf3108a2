using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CrossverseCards.Core;
using CrossverseCards.Util;
using HarmonyLib;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    /// <summary>Issue 17 (what a dealt hand may show) and issue 18 (the plug-in's config file).</summary>
    public class RulesAndSettingsTests
    {
        // ---------------------------------------------------------------- dealing

        private static List<CardInfo> Deal(Player p, int size) => CardChoice.instance.DealHand(p.playerID, size);

        private static bool IsVanilla(CardInfo c)
            => CardManager.cards.TryGetValue((c.sourceCard ?? c).gameObject.name, out Card k) && k.category == "Vanilla";

        private static string[] Names(IEnumerable<CardInfo> hand) => hand.Select(c => c.cardName).ToArray();

        /// <summary>Deals with the card pool cut to the named cards (and the vanilla rule off), then restores both.</summary>
        private static List<string[]> DealFrom(Player p, string[] pool, int size, int hands)
        {
            CardChoice cc = CardChoice.instance;
            CardInfo[] saved = cc.cards;
            int vanilla = VanillaSlots.PerHandSetting.Value;
            try
            {
                cc.cards = pool.Select(Game.Card).ToArray();
                VanillaSlots.PerHandSetting.Value = 0;
                return Enumerable.Range(0, hands).Select(_ => Names(Deal(p, size))).ToList();
            }
            finally
            {
                cc.cards = saved;
                VanillaSlots.PerHandSetting.Value = vanilla;
            }
        }

        [Fact]
        public void HandsDealtToAStoneHolderShowTheGauntletAndVanillaCards()
        {
            var (p0, _) = Game.Fresh();
            Game.Give(p0, "Power Stone", "Space Stone");
            Game.Frames(1);
            for (int h = 0; h < 5; h++)
            {
                List<CardInfo> hand = Deal(p0, 5);
                Assert.Equal(5, Names(hand).Distinct().Count());
                Assert.Contains("Infinity Gauntlet", Names(hand));
                Assert.True(hand.Count(IsVanilla) >= 2, string.Join(" | ", Names(hand)));
            }
        }

        // Each gate kind, through the deal: a card the picker may not take is redrawn (here to Big Bullet).
        [Theory]
        [InlineData("", "Infinity Gauntlet", false)]                     // RequireAny: a stone
        [InlineData("Power Stone", "Infinity Gauntlet", false)]          // RequireRule: two stones
        [InlineData("Power Stone,Time Stone", "Infinity Gauntlet", true)]
        [InlineData("Moon Water", "Aspect of Selene", false)]            // RequireEach: hex and The Moon
        [InlineData("Moon Water,The Moon", "Aspect of Selene", true)]
        [InlineData("Red Pill", "Blue Pill", false)]                     // Exclusive
        [InlineData("Blue Pill", "Red Pill", false)]
        [InlineData("Red Pill,Bullet Dodge,Code Rain", "The One", true)] // The One: Red Pill + two
        [InlineData("Red Pill,Bullet Dodge", "The One", false)]
        [InlineData("Lightsaber", "Kung Fu Download", false)]            // Slots: one MELEE row
        [InlineData("Razor", "Pulse Fist", false)]                       // one gun replacer
        [InlineData("Jetpack", "Jetpack", false)]                        // one of a kind
        public void AGatedCardIsDealtOnlyToAPickerWhoMayTakeIt(string held, string card, bool dealt)
        {
            var (p0, _) = Game.Fresh();
            Game.Give(p0, held.Split(',', StringSplitOptions.RemoveEmptyEntries));
            var hands = DealFrom(p0, new[] { card, "Big Bullet" }, 1, 24);
            Assert.Equal(dealt, hands.Any(h => h.Contains(card)));
        }

        // Two rows of one slot, or two weapons, never share a hand, unless the second is a combo
        // piece: with Force Push held, Lightsaber opens Force Saber Sweep.
        [Theory]
        [InlineData("", "Kung Fu Download", "Lightsaber", false)]
        [InlineData("Force Push", "Kung Fu Download", "Lightsaber", true)]
        [InlineData("", "Razor", "Pulse Fist", false)]
        public void AHandShowsTwoCardsThatClashOnlyForAComboPiece(string held, string a, string b, bool together)
        {
            var (p0, _) = Game.Fresh();
            Game.Give(p0, held.Split(',', StringSplitOptions.RemoveEmptyEntries));
            var hands = DealFrom(p0, new[] { a, b, "Force Saber Sweep", "Big Bullet" }, 2, 80);
            Assert.Equal(together, hands.Any(h => h.Contains(a) && h.Contains(b)));
            Assert.DoesNotContain(hands, h => h.Contains("Force Saber Sweep"));
        }

        // Every hand shows a card the picker's own cards unlock: the upgrade slot deals one unless
        // the hand already drew one (a held Moon that stacks counts for a hex holder).
        [Theory]
        [InlineData("Repulsor Blast", "Arc Reactor")]
        [InlineData("Moon Water,The Moon", "Aspect of Selene")]
        [InlineData("Sentinel Swarm", "Hovercraft EMP")]
        public void TheUpgradeSlotDealsTheCardThePickersCardsUnlock(string held, string unlocked)
        {
            var (p0, _) = Game.Fresh();
            Game.Give(p0, held.Split(','));
            int shown = 0;
            for (int h = 0; h < 8; h++)
            {
                List<CardInfo> hand = Deal(p0, 5);
                Assert.Contains(hand, c => UpgradeSlot.IsUpgradeFor(c.sourceCard ?? c, p0));
                if (Names(hand).Contains(unlocked)) shown++;
            }
            Assert.True(shown >= 6, unlocked + " shown in " + shown + " of 8 hands");
        }

        [Theory]
        [InlineData(3, 1)]
        [InlineData(5, 2)]
        public void EveryHandShowsItsShareOfVanillaCards(int size, int vanilla)
        {
            var (p0, _) = Game.Fresh();
            var counts = new List<int>();
            for (int h = 0; h < 20; h++)
            {
                List<CardInfo> hand = Deal(p0, size);
                Assert.Equal(size, hand.Count);
                counts.Add(hand.Count(IsVanilla));
            }
            // At least the share in every hand (a normal roll may add one), and most hands exactly it.
            Assert.All(counts, n => Assert.InRange(n, vanilla, size - 1));
            Assert.True(counts.Count(n => n == vanilla) > counts.Count / 2, string.Join(",", counts));
        }

        // ---------------------------------------------------------------- settings

        private static readonly string CfgName = Plugin.ModId + ".cfg";

        private static string Read(string text, string section, string key)
        {
            string at = null;
            foreach (string line in text.Split('\n'))
            {
                if (line.StartsWith("[")) at = line.Trim().Trim('[', ']');
                else if (at == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3).Trim();
            }
            return null;
        }

        private static string Write(string text, string section, string key, string value)
        {
            string at = null;
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("[")) at = lines[i].Trim().Trim('[', ']');
                else if (at == section && lines[i].StartsWith(key + " = ")) lines[i] = key + " = " + value;
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Runs the plug-in's own Awake against a config folder, then hands the plug-in's settings
        /// and patches back to the one the tests booted.
        /// </summary>
        private static string AwakeWith(string dir, Action whileBound = null)
        {
            Game.Boot();
            Plugin booted = Plugin.Instance;
            MethodInfo awake = typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            string path = Paths.ConfigPath;
            var go = new GameObject("PluginUnderTest");
            go.SetActive(false);   // no Awake or Start from the frame loop; called by hand below
            try
            {
                Paths.ConfigPath = dir;
                Plugin fresh = go.AddComponent<Plugin>();
                new Harmony(Plugin.ModId).UnpatchAll(Plugin.ModId);   // Awake patches again
                awake.Invoke(fresh, null);
                whileBound?.Invoke();
                return File.ReadAllText(Path.Combine(dir, CfgName));
            }
            finally
            {
                Paths.ConfigPath = path;
                UnityEngine.Object.DestroyImmediate(go);
                new Harmony(Plugin.ModId).UnpatchAll(Plugin.ModId);
                awake.Invoke(booted, null);
            }
        }

        private static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "xv-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static readonly (string section, string key)[] Tuned =
        {
            ("MARVEL - Repulsor Blast", "Damage"), ("STAR WARS - Force Push", "Damage"),
            ("THE MATRIX - Red Pill", "DamageMultiplier"), ("Sound", "Volume"),
        };

        [Fact]
        public void AFirstRunWritesEverySettingWithTheCurrentVersion()
        {
            string text = AwakeWith(Folder());
            string booted = File.ReadAllText(Path.Combine(Game.ConfigDir, CfgName));
            Assert.Equal("1", Read(text, "Meta", "ConfigVersion"));
            Assert.Equal("32", Read(text, "MARVEL - Repulsor Blast", "Damage"));
            Assert.Equal("1", Read(text, "Sound", "Volume"));
            Assert.Equal(booted.Split('\n').Count(l => l.Contains(" = ")), text.Split('\n').Count(l => l.Contains(" = ")));
        }

        // A tuned file (a MARVEL, a STAR WARS and a THE MATRIX value and the volume) under the
        // stored versions given; expected: each value after Awake.
        [Theory]
        [InlineData("0", "2", "2", "2", "32|15|1.35|1")]  // stale ConfigVersion: every non-Meta value reset
        [InlineData("1", "2", "2", "2", "50|30|2|0.5")]   // current: tuned values kept
        [InlineData("1", "1", "2", "2", "32|30|2|0.5")]   // stale section defaults: that section reset
        [InlineData("1", "2", "1", "2", "50|15|2|0.5")]
        [InlineData("1", "2", "2", "1", "50|30|1.35|0.5")]
        public void AStaleVersionResetsTunedValuesAndACurrentOneKeepsThem(string version, string marvel, string starWars, string matrix, string expected)
        {
            Game.Boot();
            string dir = Folder();
            string text = File.ReadAllText(Path.Combine(Game.ConfigDir, CfgName));
            foreach (var (section, key, value) in Tuned.Zip(new[] { "50", "30", "2", "0.5" }, (k, v) => (k.section, k.key, v)))
                text = Write(text, section, key, value);
            text = Write(text, "Meta", "ConfigVersion", version);
            text = Write(text, "Meta", "MarvelDefaultsVersion", marvel);
            text = Write(text, "Meta", "StarWarsDefaultsVersion", starWars);
            text = Write(text, "Meta", "MatrixDefaultsVersion", matrix);
            File.WriteAllText(Path.Combine(dir, CfgName), text);

            float played = -1f;
            Action<AudioSource, AudioClip, float> before = AudioSource.OnPlay;
            string saved = AwakeWith(dir, () =>
            {
                AudioSource.OnPlay = (s, c, v) => played = v;
                try { Sfx.Play("test_volume"); } finally { AudioSource.OnPlay = before; }
            });

            Assert.Equal(expected, string.Join("|", Tuned.Select(k => Read(saved, k.section, k.key))));
            foreach (var (key, stamp) in new[] { ("ConfigVersion", "1"), ("MarvelDefaultsVersion", "2"), ("StarWarsDefaultsVersion", "2"), ("MatrixDefaultsVersion", "2") })
                Assert.Equal(stamp, Read(saved, "Meta", key));
            string volume = expected.Split('|')[3];
            Assert.Equal(float.Parse(volume, System.Globalization.CultureInfo.InvariantCulture), played, 3);
        }
    }
}
