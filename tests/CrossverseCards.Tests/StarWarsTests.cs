/*
 * Exercises the Star Wars cards end to end through the Game test harness. Each test starts a fresh
 * two-player match, hands cards to a player by name and steps whole frames. It then asserts
 * health, velocity, stats or effect components. PressBlock is the shared way to tap the block
 * input that most Force powers use. The gate theory asks CardGate whether a card may be dealt. The
 * config theory rebinds SwCfg to a scratch file and always binds the live file back afterwards.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.StarWars;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    public class StarWarsTests
    {
        /// <summary>
        /// Holds shieldWasPressed for exactly one frame and then clears it, so each call is a
        /// single tap; leaving it set would read as a new press every frame.
        /// </summary>
        private static void PressBlock(Player p)
        {
            p.data.input.shieldWasPressed = true;
            Game.Frames(1);
            p.data.input.shieldWasPressed = false;
        }

        [Fact]
        public void ForcePushBlockHurtsAndThrowsTheFoeAndLightsItsDot()
        {
            // Judging by the assertions, a fresh match starts both players at 100 health. The
            // argument sets how far apart they stand.
            var (a, b) = Game.Fresh(6f);
            Game.Give(a, "Force Push");
            Game.Frames(40);
            Game.Aim(a, b);
            PressBlock(a);
            Game.Frames(2);
            // 100 - 85 means the push dealt 15 damage. A throw faster than 10 units per second
            // along +x means b is knocked away from a.
            Assert.Equal(85f, b.data.health, 1);
            Assert.True(b.data.playerVel.Velocity.x > 10f);
            Assert.NotNull(a.GetComponent<SwHud>());
            Assert.Contains(Object.FindObjectsOfType<SpriteRenderer>(), r => r.name == "XV_SwHudDot" && r.enabled);
        }

        [Theory]
        [InlineData("Saber Throw", "", false)]
        [InlineData("Saber Throw", "Lightsaber", true)]
        [InlineData("Kyber Crystal", "Force Push", false)]
        [InlineData("Kyber Crystal", "Lightsaber", true)]
        [InlineData("Light Side Mastery", "Lightsaber", false)]
        [InlineData("Light Side Mastery", "Force Jump", true)]
        [InlineData("Dark Side Mastery", "Force Choke", true)]
        [InlineData("Dark Side Mastery", "Force Choke,Light Side Mastery", false)]
        [InlineData("Light Side Mastery", "Force Pull,Dark Side Mastery", false)]
        [InlineData("Force Saber Sweep", "Lightsaber", false)]
        [InlineData("Force Saber Sweep", "Force Push", false)]
        [InlineData("Force Saber Sweep", "Lightsaber,Force Push", true)]
        public void GatesDecideWhichStarWarsCardsMayBeDealt(string card, string held, bool allowed)
        {
            var (a, _) = Game.Fresh();
            // Splitting "" yields one empty entry, which the length filter drops, so the "" case
            // gives no cards at all. A comma list gives several cards.
            Game.Give(a, held.Split(',').Where(s => s.Length > 0).ToArray());
            Assert.Equal(allowed, CardGate.Allowed(Game.Card(card), a));
        }

        [Theory]
        [InlineData(2f, false)]
        [InlineData(8f, true)]
        [InlineData(30f, false)]
        public void ForcePullYanksOnlyVictimsInsideItsRangeAndThenCoolsDown(float gap, bool pulled)
        {
            // Only the 8-unit gap is expected to pull. The 2-unit and 30-unit gaps fall outside
            // the range in both directions.
            var (a, b) = Game.Fresh(gap);
            Game.Give(a, "Force Pull");
            Game.Frames(2);
            b.data.healthHandler.CallTakeDamage(Vector2.right * 5f, b.transform.position, null, a);
            Game.Frames(1);
            // A pull drags b back toward a, which shows as x velocity below -5. The same case must
            // leave the gauge spent, since the pull starts the cooldown.
            Assert.Equal(pulled, b.data.playerVel.Velocity.x < -5f);
            Assert.Equal(!pulled, a.GetComponent<SwForcePullEffect>().GaugeReady);
        }

        [Fact]
        public void ForceChokeHoldsAndHurtsTheAttackerThenLetsGo()
        {
            var (a, b) = Game.Fresh(8f);
            Game.Give(a, "Force Choke");
            Game.Frames(2);
            b.transform.position += Vector3.up * 4f;
            // Here b is the attacker hitting the choke holder, so b is the one choked; 100 - 88
            // means the choke costs b 12 health.
            a.data.healthHandler.CallTakeDamage(Vector2.right * 10f, a.transform.position, null, b);
            Assert.Equal(88f, b.data.health, 1);
            float x = b.transform.position.x, y = b.transform.position.y;
            // b pushes left every frame for 50 frames. The hold must keep b stunned, pin its x and
            // stop it from sinking below where it was lifted.
            for (int i = 0; i < 50; i++) { b.data.input.direction = Vector3.left; Game.Frames(1); }
            Assert.True(b.data.input.stunnedInput);
            Assert.Equal(x, b.transform.position.x, 2);
            Assert.True(b.transform.position.y >= y);
            // After 30 more frames the choke has ended and b has control again.
            Game.Frames(30);
            Assert.False(b.data.input.stunnedInput);
        }

        [Fact]
        public void ForceLightningStreamsIntoTheAimedFoeChainsOnAndDrainsLife()
        {
            var (a, b) = Game.Fresh(8f);
            // The third player stands near b so the lightning can chain from b to c.
            Player c = PlayerManager.instance.CreatePlayer(1, new Vector2(9f, -3.5f));
            Game.Give(a, "Force Lightning");
            Game.Frames(2);
            a.data.health = 50f;
            Game.Aim(a, b);
            PressBlock(a);
            Game.Frames(60);
            Assert.Equal(50f, b.data.health, 1);
            Assert.Equal(65f, c.data.health, 1);
            // b loses 50 and c loses 35, 85 in all. a gets back 25% of that: 50 + 21.25 = 71.25.
            Assert.Equal(50f + 0.25f * 85f, a.data.health, 1);
        }

        [Fact]
        public void BeskarSoftensEveryBulletAndSendsSomeBack()
        {
            int softened = 0, ricochets = 0;
            for (int k = 0; k < 20; k++)
            {
                // Each of the 20 rounds uses its own k and lifts b by a further 0.13 units. This
                // varies where the bullet strikes so both outcomes turn up.
                var (a, b) = Game.Fresh(8f, k);
                Game.Give(a, "Beskar Armor");
                Game.Frames(2);
                Assert.Equal(110f, a.data.maxHealth, 1);
                b.transform.position += new Vector3(0f, k * 0.13f, 0f);
                Game.Aim(b, a);
                // The shot is fired straight from gun.Attack, so the aim set on the input is also
                // copied into data.aimDirection before firing.
                b.data.aimDirection = b.data.input.aimDirection;
                b.data.weaponHandler.gun.Attack(0f, true);
                Game.Frames(20);
                float taken = 110f - a.data.health;
                // Each bullet either does nothing to a, a ricochet, or takes exactly 38.5 off a's
                // raised 110 max health, a softened hit. Anything in between fails.
                Assert.True(taken < 0.1f || Mathf.Abs(taken - 38.5f) < 0.1f, "took " + taken);
                if (taken < 0.1f) ricochets++; else softened++;
            }
            // Across the rounds at least one bullet must bounce, and softened hits must outnumber
            // bounces.
            Assert.True(ricochets > 0 && softened > ricochets);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ForceJumpAddsAJumpHeightAndFloatPerCopy(int copies)
        {
            var (a, _) = Game.Fresh();
            Game.Give(a, Enumerable.Repeat("Force Jump", copies).ToArray());
            Assert.Equal(copies, a.data.stats.numberOfJumps);
            // Each copy multiplies jump by 1.25 and gravity by 0.88. Two copies give 1.5625 and
            // 0.7744, plus one extra jump per copy.
            Assert.Equal(Mathf.Pow(1.25f, copies), a.data.stats.jump, 3);
            Assert.Equal(Mathf.Pow(0.88f, copies), a.data.stats.gravity, 3);
        }

        [Fact]
        public void SaberThrowFliesOnASecondPressAndCutsOutAndBack()
        {
            var (a, b) = Game.Fresh(8f);
            Game.Give(a, "Lightsaber", "Saber Throw");
            Game.Frames(2);
            Game.Aim(a, b);
            // The first tap alone does not launch the saber. A second tap 10 frames later does.
            PressBlock(a);
            Assert.False(SwThrownSaber.InFlight(a));
            Game.Frames(10);
            PressBlock(a);
            Assert.True(SwThrownSaber.InFlight(a));
            Game.Frames(80);
            Assert.False(SwThrownSaber.InFlight(a));
            // After 80 frames the saber is back, and b has lost 70 from the cuts on the way out
            // and back.
            Assert.Equal(30f, b.data.health, 1);
        }

        [Theory]
        [InlineData("Light Side Mastery", 15f, 15f, 1.75f)]
        [InlineData("Dark Side Mastery", 21f, 6.3f, 2.5f)]
        public void MasteriesChangeWhatAForcePushDealsHealsAndCosts(string mastery, float damage, float heal, float cooldown)
        {
            var (a, b) = Game.Fresh(6f);
            Game.Give(a, "Force Push", mastery);
            Game.Frames(2);
            a.data.health = 50f;
            Game.Aim(a, b);
            PressBlock(a);
            // Light Side gives 15 damage, heals the full 15 and leaves a 1.75 s cooldown. Dark
            // Side gives 21 damage and heals 30% of it (6.3), with a 2.5 s cooldown.
            Assert.Equal(100f - damage, b.data.health, 1);
            Assert.Equal(50f + heal, a.data.health, 1);
            Assert.InRange(a.GetComponent<SwForcePushEffect>().readyAt - Time.time, cooldown - 0.02f, cooldown + 0.02f);
        }

        [Fact]
        public void SaberSweepSwingsAndPushesOnOneBlock()
        {
            var (a, b) = Game.Fresh(6f);
            Game.Give(a, "Lightsaber", "Force Push", "Force Saber Sweep");
            Game.Frames(2);
            Game.Aim(a, b);
            PressBlock(a);
            Assert.True(a.GetComponent<SwLightsaberEffect>().Swinging);
            // A single tap both starts the saber swing and pushes; together they take 18 off b.
            Assert.Equal(82f, b.data.health, 1);
        }

        [Fact]
        public void JetpackFliesOnAHeldJumpUntilTheFuelRunsOutAndRefillsOnTheGround()
        {
            var (a, _) = Game.Fresh();
            Game.Give(a, "Jetpack");
            Game.Frames(2);
            a.data.input.jumpWasPressed = a.data.input.jumpIsPressed = true;
            Game.Frames(1);
            a.data.input.jumpWasPressed = false;
            Game.Frames(60);
            Assert.True(a.data.playerVel.Velocity.y > 10f);
            Game.Frames(90);
            // After 150 frames of held jump the fuel is gone and the upward speed has dropped
            // below 8.
            Assert.True(a.data.playerVel.Velocity.y < 8f);
            a.data.input.jumpIsPressed = false;
            // Waits up to 400 frames to land, then gives 90 grounded frames for the fuel to refill
            // before flying again.
            for (int i = 0; i < 400 && !a.data.isGrounded; i++) Game.Frames(1);
            Game.Frames(90);
            a.data.input.jumpWasPressed = a.data.input.jumpIsPressed = true;
            Game.Frames(1);
            a.data.input.jumpWasPressed = false;
            Game.Frames(60);
            Assert.True(a.data.playerVel.Velocity.y > 10f);
        }

        [Fact]
        public void DetonatorBlastFallsOffWithDistanceAndThrowsItsOwner()
        {
            var (a, b) = Game.Fresh(4f);
            Game.Give(a, "Thermal Detonator");
            Game.Frames(2);
            // The detonator is thrown almost straight down, slightly toward b, so it goes off at
            // a's feet about 4 units from b.
            a.data.input.aimDirection = new Vector3(0.02f, -1f, 0f).normalized;
            PressBlock(a);
            // Steps until the grenade object is gone, meaning it has exploded, or 120 frames pass.
            // One more frame lets the blast apply.
            for (int i = 0; i < 120 && Object.FindObjectOfType<SwGrenade>() != null; i++) Game.Frames(1);
            Game.Frames(1);
            // At this distance the blast is expected to take between 32.5 and 50 off b. a takes no
            // damage but is still thrown upward.
            Assert.InRange(100f - b.data.health, 32.5f, 50f);
            Assert.Equal(100f, a.data.health, 1);
            Assert.True(a.data.playerVel.Velocity.y > 5f);
        }

        [Theory]
        [InlineData(1, 50f)]
        [InlineData(2, 77f)]
        public void ConfigResetsStarWarsValuesOnlyWhileItsDefaultsVersionIsOld(int marker, float cut)
        {
            Game.Boot();
            string path = Path.Combine(Game.ConfigDir, "sw-" + marker + ".cfg");
            // The file states a defaults version and a custom CutDamage of 77. At version 1 the
            // value is reset to the default 50; at version 2 the custom 77 is kept.
            File.WriteAllText(path, "[Meta]\nStarWarsDefaultsVersion = " + marker + "\n\n[STAR WARS - Lightsaber]\nCutDamage = 77\n");
            ConfigFile live = SwCfg.LsDamage.ConfigFile;
            try
            {
                // The true flag saves the file on creation. The assertion after the read shows
                // that binding always rewrites the stored version to 2.
                SwCfg.Bind(new ConfigFile(path, true));
                Assert.Equal(cut, SwCfg.LsDamage.Value);
                Assert.Contains("StarWarsDefaultsVersion = 2", File.ReadAllText(path));
            }
            finally { SwCfg.Bind(live); }
        }
    }
}
