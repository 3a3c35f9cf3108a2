/*
 * Checks that each crossover fusion card works only while its owner also holds a partner card from
 * each of its two groups. Every test builds a battle through Game.Fresh, hands out cards, advances
 * frames and then reads health, input or ownership state. The local Give resolves titles against
 * every loaded card and registers a new one for any title no mod has built. Block presses the
 * shield for exactly one frame, and most tests use it to set off a card's block-triggered effect.
 */
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    /// <summary>The CROSSOVER section: fusion cards act only while both partners are held.</summary>
    public class CrossoverTests
    {
        /// <summary>Gives cards by title; a title no loaded mod builds becomes a plain card of another mod, as in the example.</summary>
        private static void Give(Player p, params string[] titles)
        {
            // Titles are picked one at a time, in the order they are given.
            foreach (string t in titles)
            {
                // Takes the first loaded card whose title matches exactly, or null when no loaded
                // card has that title.
                CardInfo c = CardManager.cards.Values.Select(k => k.cardInfo).FirstOrDefault(k => k.cardName == t);
                if (c == null)
                {
                    var go = new GameObject("__other__" + t);
                    // The object is made inactive before any component is added, so Unity does not
                    // run the new components' Awake.
                    go.SetActive(false);
                    c = go.AddComponent<CardInfo>();
                    c.cardName = t;
                    // ApplyCardStats is added because picking goes through
                    // GetComponent<ApplyCardStats>(). Without it the pick below would run on null.
                    go.AddComponent<ApplyCardStats>();
                    CardManager.Add(c, "Other mods");
                }
                // Every card, found or newly built, goes through the game's own pick path for this
                // player's id.
                c.GetComponent<ApplyCardStats>().Pick(p.playerID);
            }
        }

        /// <summary>
        /// The shield is held for one frame and then released, so each call counts as a single
        /// block press.
        /// </summary>
        private static void Block(Player p)
        {
            p.data.input.shieldWasPressed = true;
            Game.Frames(1);
            p.data.input.shieldWasPressed = false;
        }

        /// <summary>
        /// Kamehameha with either Hollow Purple or Red counts as fused. Kamehameha alone, or Blue
        /// and Red without it, stays inert.
        /// </summary>
        [Theory]
        [InlineData(true, "Hollow Purple", "Kamehameha")]
        [InlineData(true, "Red", "Kamehameha")]
        [InlineData(false, "Kamehameha")]
        [InlineData(false, "Blue", "Red")]
        public void HollowKamehamehaFiresOnBlockOnlyWhileFused(bool fused, params string[] partners)
        {
            var (a, b) = Game.Fresh(8f);
            Give(a, "Hollow Kamehameha");
            Give(a, partners);
            Game.Frames(2);
            Game.Aim(a, b);
            Block(a);
            // Sixty frames give the orb time to cross the 8-unit gap. A fused hit must deal at
            // least 50, and an inert card must leave b untouched.
            Game.Frames(60);
            if (fused) Assert.True(b.data.health <= b.data.maxHealth - 50f, "orb hit for " + (b.data.maxHealth - b.data.health));
            else Assert.Equal(b.data.maxHealth, b.data.health);
        }

        /// <summary>
        /// Covers no partners, group A only, group B only and both groups, and only the last case
        /// is expected to pass.
        /// </summary>
        [Theory]
        [InlineData(new string[0], false)]
        [InlineData(new[] { "A" }, false)]
        [InlineData(new[] { "B" }, false)]
        [InlineData(new[] { "A", "B" }, true)]
        public void EveryFusionIsBuiltGatedAndFusedOnBothGroups(string[] sides, bool both)
        {
            var (a, _) = Game.Fresh();
            foreach (CxFusion f in CxFusions.All)
            {
                // The hand is emptied for each fusion, so cards given for one fusion cannot
                // satisfy the next.
                a.data.currentCards.Clear();
                if (sides.Contains("A")) Give(a, f.GroupA.Last());
                if (sides.Contains("B")) Give(a, f.GroupB.Last());
                // The ownership check and the deal gate must agree for every fusion.
                Assert.Equal(both, CxOwn.Fused(a, f));
                Assert.Equal(both, CardGate.Allowed(Game.Card(f.Title), a));
            }
            // The set of CROSSOVER cards and the set of fusion titles are compared after sorting,
            // so any extra, missing or renamed card fails.
            var built = CardManager.cards.Values.Where(c => c.category == "CROSSOVER").Select(c => c.cardInfo.cardName);
            Assert.Equal(built.OrderBy(t => t), CxFusions.All.Select(f => f.Title).OrderBy(t => t));
        }

        [Fact]
        public void CooldownHoldsUntilThePointEndResetsIt()
        {
            var (a, b) = Game.Fresh(8f);
            Give(a, "Gamma Knuckles", "Gorilla Arms", "Gamma Rage");
            Game.Frames(2);
            // Returns the damage that one block deals to b.
            float Punch()
            {
                // Up close and with the block ready, so only the card's own cooldown can stop the wave.
                Game.Frames(10);
                a.transform.position = b.transform.position - new Vector3(3f, 0f, 0f);
                // The block cooldown is cleared before each punch, so a zero result can only come
                // from the card's own cooldown.
                a.data.block.ResetCD(false);
                Game.Frames(1);
                Game.Aim(a, b);
                float before = b.data.health;
                Block(a);
                return before - b.data.health;
            }
            Assert.True(Punch() > 0f);
            // A second punch in the same point must deal nothing.
            Assert.Equal(0f, Punch());
            // The point-end hook must clear that cooldown, so the third punch hits again.
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            Assert.True(Punch() > 0f);
        }

        [Fact]
        public void OrbitalExcaliburSweepHitsAFoeAtItsFarEnd()
        {
            var (a, b) = Game.Fresh(8f);
            // Standing just inside the blade's reach at the sweep's end (x1 = 7.5), past the band
            // of the last frame before the column arrives there.
            Player c = PlayerManager.instance.CreatePlayer(1, new Vector2(8.7f, -3.5f));
            Give(a, "Orbital Excalibur", "Excalibur", "Orbital Strike");
            Game.Frames(2);
            // The configured sweep time is saved here and restored in the finally block, so later
            // tests see the original value.
            float sweep = CxCfg.OeSweepSeconds.Value;
            try
            {
                // With a 0.06 s sweep the column crosses its span in a few large frame steps, so c
                // tests whether the last band still reaches the far end.
                CxCfg.OeSweepSeconds.Value = 0.06f;
                CxNet.Hit(a, b, Vector2.right, 1f, Vector2.zero);
                Game.Frames(90);
            }
            finally { CxCfg.OeSweepSeconds.Value = sweep; }
            // Both b and c must lose at least 60 health from the one hit.
            Assert.True(b.data.health <= b.data.maxHealth - 60f);
            Assert.True(c.data.health <= c.data.maxHealth - 60f);
        }

        [Fact]
        public void ChainsawDrillDashAfterBlockLeavesATrailThatShreds()
        {
            var (a, b) = Game.Fresh(6f);
            Give(a, "Chainsaw Drill", "Chainsaw Heart", "Helldiver");
            Game.Frames(40);
            Block(a);
            for (int i = 0; i < 10; i++)
            {
                // The player's private velocity is written through reflection every frame. This
                // forces a dash to the right at 40 units per second for ten frames, straight
                // through b.
                CxNet.VelocityField.SetValue(a.data.playerVel, new Vector2(40f, 0f));
                Game.Frames(1);
            }
            Game.Frames(30);
            // The message reports the damage taken when the check fails.
            Assert.True(b.data.health <= b.data.maxHealth - 27f, "shred " + (b.data.maxHealth - b.data.health));
        }

        [Fact]
        public void LimitlessSpoonTurnsAStalledEnemyBulletIntoAShard()
        {
            var (a, b) = Game.Fresh(12f);
            Give(a, "Limitless Spoon", "Infinity", "There Is No Spoon");
            Game.Frames(2);
            Game.Aim(b, a);
            // b fires one shot at a, held for one frame.
            b.data.input.shootWasPressed = b.data.input.shootIsPressed = true;
            Game.Frames(1);
            b.data.input.shootWasPressed = b.data.input.shootIsPressed = false;
            for (int i = 0; i < 40; i++)
            {
                // What the partner does: enemy bullets slow down near the holder.
                foreach (Bullets.Entry e in Bullets.All())
                    if (Vector2.Distance(e.Go.transform.position, a.transform.position) < 4f) e.Move.velocity *= 0.5f;
                Game.Frames(1);
            }
            // a must stay unhurt while b takes damage, so the stalled bullet was turned back
            // against its own shooter.
            Assert.Equal(a.data.maxHealth, a.data.health);
            Assert.True(b.data.health < b.data.maxHealth);
        }

        [Fact]
        public void AdaptationFactorHealsOnTheThirdHitAndWardsTheNext()
        {
            var (a, b) = Game.Fresh();
            Give(a, "Adaptation Factor", "Mahoraga", "Healing Factor");
            Game.Frames(2);
            float max = a.data.maxHealth;
            CxNet.Hit(b, a, Vector2.left, 10f, Vector2.zero);
            CxNet.Hit(b, a, Vector2.left, 10f, Vector2.zero);
            // Two hits of 10 leave a at max minus 20, with no heal yet.
            Assert.Equal(max - 20f, a.data.health, 2);
            CxNet.Hit(b, a, Vector2.left, 10f, Vector2.zero);
            // The third hit takes 10 and then heals 18, which leaves max minus 12.
            Assert.Equal(max - 30f + 18f, a.data.health, 2);
            CxNet.Hit(b, a, Vector2.left, 10f, Vector2.zero);
            // The fourth hit is warded, so health stays at max minus 12.
            Assert.Equal(max - 12f, a.data.health, 2);
        }

        [Fact]
        public void GoldenSenzuBigHealFromLowSetsOffTheNova()
        {
            var (a, b) = Game.Fresh(4f);
            Give(a, "Golden Senzu", "Aureate Armor", "Senzu Bean");
            // After the three picks, max health must be 120, checked to one decimal.
            Assert.Equal(120f, a.data.maxHealth, 1);
            Game.Frames(2);
            // Dropping to 20 of 120 and then healing 60 gives a large heal from low health.
            a.data.health = 20f;
            Game.Frames(2);
            a.data.healthHandler.Heal(60f);
            Game.Frames(2);
            // b stands 4 units away and must take damage from the nova.
            Assert.True(b.data.health < b.data.maxHealth);
        }

        [Fact]
        public void TransmissionClapHurtsAndDazesAtTheLandingEnd()
        {
            var (a, b) = Game.Fresh(10f);
            Give(a, "Transmission Clap", "Instant Transmission", "Boogie Woogie");
            Game.Frames(40);
            // Puts a 1.5 units to the left of b.
            a.transform.position = b.transform.position - new Vector3(1.5f, 0f, 0f);
            Game.Frames(1);
            Assert.True(b.data.health < b.data.maxHealth);
            // b must be both hurt and stunned.
            Assert.True(b.data.input.stunnedInput);
        }

        [Fact]
        public void DestructoScissorsSliceAThinPlatformButNotTheFloor()
        {
            var (a, b) = Game.Fresh(10f);
            Give(a, "Destructo Scissors", "Scissor Blade", "Destructo Disc");
            // The name "TestFloor" lets the next Game.Fresh clear the platform.
            var wall = new GameObject("TestFloor");
            wall.transform.position = new Vector3(0f, -3.5f, 0f);
            // The platform is 0.5 wide and 4 tall, centered on the players' height between them.
            wall.transform.localScale = new Vector3(0.5f, 4f, 1f);
            wall.AddComponent<BoxCollider2D>();
            // Game.Fresh's floor is the only collider with an x scale of 80, so this finds it.
            var floor = Object.FindObjectsOfType<BoxCollider2D>().First(c => c.transform.localScale.x == 80f);
            Game.Frames(2);
            Game.Aim(a, b);
            Block(a);
            Game.Frames(60);
            // Unity's overloaded equality makes a destroyed object compare equal to null.
            Assert.True(wall == null);
            Assert.True(floor != null);
            Assert.True(b.data.health <= b.data.maxHealth - 40f);
        }
    }
}
