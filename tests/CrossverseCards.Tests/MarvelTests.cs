/*
 * Drives MARVEL cards through a booted game. Players get cards by name, frames are stepped, and
 * blocks and point ends are simulated by setting input flags and firing game-mode hooks. The tests
 * then read health, velocity and component state. Theories pin the per-copy rules and their caps,
 * the card gates, and the config reset keyed on the stored defaults version.
 */
using System.IO;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Marvel;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    /// <summary>MARVEL: the section through the plug-in, then the rules its cards rest on.</summary>
    public class MarvelTests
    {
        /// <summary>
        /// Holds the shield press for one Game.Frames step and then clears it, so each call counts
        /// as a single block press.
        /// </summary>
        private static void Block(Player p)
        {
            p.data.input.shieldWasPressed = true;
            Game.Frames(1);
            p.data.input.shieldWasPressed = false;
        }

        /// <summary>
        /// Fires point-end and then battle-start, the order a round moves on in, with one frame for
        /// handlers to run. The Arc Reactor, Gauntlet and Time Stone tests rely on it to rearm
        /// per-point state.
        /// </summary>
        private static void PointEnd()
        {
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
            Game.Frames(1);
        }

        [Fact]
        public void RepulsorBlastOnBlockDamagesAndLaunchesTheFoeAndRecoilsTheUser()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Repulsor Blast");
            Game.Frames(2);
            Game.Aim(a, b);
            // From 100 health, one blast leaves b at 68, pushes b along +x, and recoils a along
            // −x.
            Block(a);
            Assert.Equal(100f - 32f, b.data.health, 1);
            Assert.True(b.data.playerVel.Velocity.x > 10f);
            Assert.True(a.data.playerVel.Velocity.x < -5f);
            Assert.NotNull(a.GetComponent<McuHud>());
            // On cooldown: a second block within the cooldown fires nothing.
            Game.Frames(20);
            Block(a);
            Assert.Equal(100f - 32f, b.data.health, 1);
        }

        [Fact]
        public void MjolnirWithStormbreakerStrikesWithBiggerLightningAndArcsToAnotherEnemy()
        {
            var (a, b) = Game.Fresh();
            // A third player at (12, −3.5) gives the lightning a second enemy to arc on to.
            Player c = PlayerManager.instance.CreatePlayer(1, new Vector2(12f, -3.5f));
            Game.Give(a, "Mjolnir", "Stormbreaker");
            Game.Frames(2);
            Game.Aim(a, b);
            Block(a);
            Game.Frames(20);
            Assert.Equal(100f - 30f - 40f, b.data.health, 1);   // hammer 30, lightning 22 + 18
            Assert.Equal(100f - 16f, c.data.health, 1);         // one arc on to the next enemy
        }

        [Theory]
        [InlineData(1, 32f)]
        [InlineData(2, 48f)]
        [InlineData(4, 80f)]
        [InlineData(6, 80f)]   // MaxCopies 4: copies past the cap add nothing
        public void RepulsorDamageCountsCopiesUpToTheCap(int copies, float damage)
        {
            var (a, _) = Game.Fresh();
            for (int i = 0; i < copies; i++) Game.Give(a, "Repulsor Blast");
            // McuStack counts every copy, even past the cap. Damage is 32 plus 16 per extra copy
            // up to four: 2 copies give 48, and 4 give 32 + 48 = 80.
            Assert.Equal(copies, McuStack.Count(a, "Repulsor Blast"));
            Assert.Equal(damage, McuRepulsor.DamageFor(a), 2);
        }

        [Theory]
        [InlineData(1, 3)]
        [InlineData(2, 2)]
        [InlineData(3, 2)]   // one hit less per copy, floored at MinHitsToCharge
        public void PowerStoneReleasesItsShockwaveAfterTheHitsItsCopiesNeed(int copies, int hits)
        {
            var (a, b) = Game.Fresh(4f);
            for (int i = 0; i < copies; i++) Game.Give(a, "Power Stone");
            Game.Frames(2);
            var stone = a.GetComponent<McuPowerStone>();
            // Need is 3 for one copy and drops by one per copy to a floor of 2, so 2 and 3 copies
            // both need 2 hits.
            Assert.Equal(hits, stone.Need);
            for (int i = 0; i < hits; i++)
            {
                float before = b.data.health;
                // Each hit deals 1 damage from a to b, and the 8 frames after it give the wave
                // time to land before health is read.
                McuNet.Damage(b, a, Vector2.right, 1f);
                Game.Frames(8);
                // Every hit but the last only charges; the last also releases the wave.
                if (i < hits - 1) Assert.Equal(before - 1f, b.data.health, 2);
                else Assert.True(b.data.health < before - 10f);
            }
            // Releasing the wave empties the charge counter, so the next wave again needs Need
            // hits.
            Assert.Equal(0, stone.charges);
        }

        [Fact]
        public void ArcReactorShieldSoaksPerCopyAndTheRestGoesThrough()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Repulsor Blast", "Arc Reactor");
            Game.Frames(2);
            a.data.healthHandler.CallTakeDamage(Vector2.left * 50f, a.transform.position, null, b);
            Assert.Equal(100f - 20f, a.data.health, 1);        // 30 soaked, 20 through
            Game.Give(a, "Arc Reactor");
            PointEnd();                                         // rearmed full: 2 copies = 60
            // The rearmed 60-point shield soaks this whole 50-damage hit, so health stays at the
            // 80 the first hit left.
            a.data.healthHandler.CallTakeDamage(Vector2.left * 50f, a.transform.position, null, b);
            Assert.Equal(100f - 20f, a.data.health, 1);
        }

        [Fact]
        public void InfinityGauntletSnapsOncePerPoint()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Power Stone", "Space Stone", "Infinity Gauntlet");
            Game.Frames(2);
            Block(a);
            Assert.Equal(60f, b.data.health, 1);                // 40% of current health
            a.data.block.counter = 1000f;                       // block ready again, same point
            Game.Frames(10);
            Block(a);
            Assert.Equal(60f, b.data.health, 1);
            PointEnd();
            a.data.block.counter = 1000f;
            Game.Frames(10);
            Block(a);
            // After the point end the snap works again on current health: 60 × 0.6 = 36.
            Assert.Equal(36f, b.data.health, 1);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(2, 2)]
        [InlineData(5, 3)]   // MaxCopies 3
        public void TimeStoneOpensOneFieldPerCopyPerPoint(int copies, int uses)
        {
            var (a, b) = Game.Fresh();
            for (int i = 0; i < copies; i++) Game.Give(a, "Time Stone");
            Game.Frames(2);
            var stone = a.GetComponent<McuTimeStone>();
            // Health 20 wakes the stone. Each loop turn runs 300 frames, enough for one field and
            // its rewake, so six turns try six fields and the copy cap limits uses.
            a.data.health = 20f;
            for (int i = 0; i < 6; i++) Game.Frames(60 * 5);   // field 3.5 s + rewake 1 s each
            Assert.Equal(uses, stone.used);
            Assert.Equal(0, stone.GaugeLit);
            PointEnd();                                         // re-armed; the low health wakes it at once
            // With 2 copies, used reads 2 before the point end. Afterwards the immediate wake
            // gives used 1 and leaves one lit gauge.
            Assert.Equal(1, stone.used);
            Assert.Equal(uses - 1, stone.GaugeLit);
        }

        [Theory]
        [InlineData("Infinity Gauntlet", new string[0], false)]
        [InlineData("Infinity Gauntlet", new[] { "Power Stone" }, false)]    // StonesNeeded 2
        [InlineData("Infinity Gauntlet", new[] { "Power Stone", "Time Stone" }, true)]
        [InlineData("Unibeam", new[] { "Repulsor Blast" }, false)]
        [InlineData("Unibeam", new[] { "Repulsor Blast", "Arc Reactor" }, true)]
        [InlineData("Healing Factor", new[] { "Gamma Rage" }, true)]
        [InlineData("Twin Storm", new[] { "Stormbreaker" }, false)]
        public void CardsAreOfferedOnlyWithWhatTheyNeed(string card, string[] held, bool allowed)
        {
            var (a, _) = Game.Fresh();
            foreach (string h in held) Game.Give(a, h);
            // Allowed is judged from a's held cards alone; the second player plays no part.
            Assert.Equal(allowed, CardGate.Allowed(Game.Card(card), a));
        }

        [Fact]
        public void WebShooterBulletsSlowTheFoeTheyHit()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Web Shooters");
            Game.Aim(a, b);
            a.data.weaponHandler.gun.Attack(0f);
            // Steps one frame at a time for at most 30 frames, stopping as soon as b's health
            // drops below 100.
            for (int i = 0; i < 30 && b.data.health >= 100f; i++) Game.Frames(1);
            Assert.True(b.data.health < 100f);
            Assert.True(b.data.stats.slowSlow > 0.2f);
            // After 90 more frames the slow must have worn off completely.
            Game.Frames(90);
            Assert.Equal(0f, b.data.stats.slowSlow);
        }

        [Fact]
        public void MarvelConfigIsResetOncePerDefaultsVersion()
        {
            string path = Path.Combine(Game.ConfigDir, "marvel-reset.cfg");
            try
            {
                var c = new ConfigFile(path, true);
                McuCfg.Bind(c);
                McuCfg.RpDamage.Value = 90f;
                c.Save();
                // Binding a fresh ConfigFile on the same path reads back what Save wrote, while
                // the stamp is still current.
                McuCfg.Bind(c = new ConfigFile(path, true));
                Assert.Equal(90f, McuCfg.RpDamage.Value);           // already at this version: kept
                // Rewriting the stored stamp from 2 to 1 makes the file look saved under older
                // defaults. The next Bind resets RpDamage to its default 32 and writes stamp 2
                // again.
                File.WriteAllText(path, File.ReadAllText(path).Replace("MarvelDefaultsVersion = 2", "MarvelDefaultsVersion = 1"));
                McuCfg.Bind(c = new ConfigFile(path, true));
                Assert.Equal(32f, McuCfg.RpDamage.Value);           // older version: reset to default
                Assert.Contains("MarvelDefaultsVersion = 2", File.ReadAllText(path));
            }
            finally
            {
                // Reads Config by reflection from Plugin.Instance so McuCfg is bound back to the
                // plug-in's own file and later tests don't read the temp file.
                var own = typeof(BepInEx.BaseUnityPlugin).GetProperty("Config", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                McuCfg.Bind((ConfigFile)own.GetValue(Plugin.Instance));
            }
        }
    }
}
