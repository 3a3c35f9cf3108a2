using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Matrix;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    /// <summary>THE MATRIX: the section in a battle, and the rules its cards rest on.</summary>
    public class MatrixTests
    {
        private static int Live(string name)
            => Object.FindObjectsOfType<SpriteRenderer>().Count(s => s.gameObject.name == name && s.enabled);

        /// <summary>Aims the shooter at the target, lets the aim settle one frame, then fires once.</summary>
        private static void Shoot(Player from, Player at)
        {
            Game.Aim(from, at);
            Game.Frames(1);
            from.data.weaponHandler.gun.Attack(0f);
        }

        [Fact]
        public void SentinelSwarm_InABattle_TwoCopiesOrbitFiveDronesThatStrikeTheFoe()
        {
            var (a, b) = Game.Fresh(6f);
            Game.Give(a, "Sentinel Swarm", "Sentinel Swarm");
            Game.Frames(90);
            Assert.Equal(5, Live("XV_MxSentinel"));
            Assert.Equal(100f - MxConfig.SenDamage.Value, b.data.health, 2);
        }

        // The One's gate: Red Pill plus OneNeeded (2) other THE MATRIX cards; Bullet Time counts like any other.
        [Theory]
        [InlineData(false, "Red Pill")]
        [InlineData(false, "Red Pill", "Bullet Dodge")]
        [InlineData(true, "Red Pill", "Bullet Dodge", "Stop Bullets")]
        [InlineData(true, "Red Pill", "Bullet Time", "Stop Bullets")]
        [InlineData(true, "Red Pill", "Bullet Time", "Code Rain")]
        [InlineData(false, "Bullet Dodge", "Stop Bullets", "Code Rain")]
        [InlineData(false, "Red Pill", "Red Pill", "Bullet Dodge")]
        public void TheOne_IsOfferedOnlyWithRedPillAndEnoughOtherMatrixCards(bool offered, params string[] held)
        {
            var (a, _) = Game.Fresh();
            Game.Give(a, held);
            Assert.Equal(offered, MxOneGatePatch.Qualifies(a));
            Assert.Equal(offered, CardGate.Allowed(Game.Card("The One"), a));
        }

        [Fact]
        public void MatrixNames_ListEveryCardTheSectionBuilds()
        {
            Game.Boot();
            var built = CardManager.cards.Values.Where(c => c.category == "THE MATRIX").Select(c => c.cardInfo.cardName);
            Assert.Equal(built.OrderBy(n => n), MxNames.All.OrderBy(n => n));
        }

        // Red and Blue Pill exclude each other; the combo cards need their parts.
        [Theory]
        [InlineData("Blue Pill", false, "Red Pill")]
        [InlineData("Red Pill", false, "Blue Pill")]
        [InlineData("Stop Bullets", false, "Code Rain")]
        [InlineData("Stop Bullets", true, "There Is No Spoon")]
        [InlineData("Hovercraft EMP", true, "Code Rain")]
        [InlineData("Hovercraft EMP", false, "Rooftop Leap")]
        [InlineData("Glitch in the System", true, "Blue Pill")]
        [InlineData("Bullet Time", false, "Bullet Dodge")]
        [InlineData("Bullet Time", true, "Bullet Dodge", "Stop Bullets")]
        public void Gates_OfferACardOnlyWithItsParts(string card, bool offered, params string[] held)
        {
            var (a, _) = Game.Fresh();
            Game.Give(a, held);
            Assert.Equal(offered, CardGate.Allowed(Game.Card(card), a));
        }

        // The pills stack: each copy multiplies again (and Blue Pill's regen adds up).
        [Theory]
        [InlineData("Red Pill", 64f, 1.8225f, 0f)]
        [InlineData("Blue Pill", 225f, 0.81f, 6f)]
        public void Pills_StackPerCopy(string pill, float maxHealth, float damage, float regen)
        {
            var (a, _) = Game.Fresh();
            Game.Give(a, pill, pill);
            Assert.Equal(maxHealth, a.data.maxHealth, 2);
            Assert.Equal(damage, a.data.weaponHandler.gun.damage, 2);
            Assert.Equal(regen, a.data.stats.regen, 3);
        }

        // Bullet Dodge: while the window is open an enemy bullet flies on through the body.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BulletDodge_LetsEnemyBulletsPassThroughOnlyWhileDodging(bool dodging)
        {
            var (a, b) = Game.Fresh(8f);
            Game.Give(a, "Bullet Dodge");
            if (dodging) MxDodge.RPCA_MxDodge(a.playerID, 1f);
            Shoot(b, a);
            Game.Frames(90);
            Assert.Equal(dodging ? 100f : 45f, a.data.health, 2);
            Assert.DoesNotContain(Object.FindObjectsOfType<ProjectileHit>(), h => h.ownPlayer == b && h.transform.position.x > a.transform.position.x);
        }

        // Stop Bullets: an incoming bullet raises the field, hangs frozen, then drops; the ready chip waits out the cooldown.
        [Fact]
        public void StopBullets_FreezesTheIncomingBulletThenDropsIt_ChipHiddenWhileRecharging()
        {
            var (a, b) = Game.Fresh(8f);
            Game.Give(a, "Bullet Dodge", "Stop Bullets");
            Game.Frames(2);
            Assert.Equal(1, Live("XV_MxStopChip"));
            Shoot(b, a);
            Game.Frames(30);
            Assert.Single(Object.FindObjectsOfType<MxFrozen>());
            Assert.Equal(0, Live("XV_MxStopChip"));
            Game.Frames(90);
            Assert.Empty(Object.FindObjectsOfType<MxFrozen>());
            Assert.Equal(100f, a.data.health, 2);
        }

        // The One: holding jump in mid-air burns fuel (the bar shows it), and battle start refuels.
        [Fact]
        public void TheOne_FlightBurnsFuelShownOnTheBar_BattleStartRefuels()
        {
            var (a, _) = Game.Fresh();
            Game.Give(a, "Red Pill", "Bullet Dodge", "Stop Bullets", "The One");
            Game.Frames(2);
            float y = a.transform.position.y;
            a.data.input.jumpWasPressed = a.data.input.jumpIsPressed = true;
            Game.Frames(1);
            a.data.input.jumpWasPressed = false;
            Game.Frames(60);
            Assert.True(a.transform.position.y > y + 8f);
            var bar = Object.FindObjectsOfType<SpriteRenderer>().Single(s => s.gameObject.name == "XV_MxOneBar" && s.enabled);
            float len = bar.transform.localScale.x;
            Game.Frames(20);
            Assert.True(bar.transform.localScale.x < len);
            a.data.input.jumpIsPressed = false;
            GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
            Game.Frames(1);
            Assert.False(bar.enabled);
        }

        // EMP: a block erases enemy bullets near the user, damages and locks the foe's block and gun.
        [Fact]
        public void HovercraftEmp_OnBlock_ErasesBulletsDamagesLocksBlockAndSilencesGun()
        {
            var (a, b) = Game.Fresh(6f);
            Game.Give(a, "Hovercraft EMP");
            Shoot(b, a);
            Game.Frames(2);
            a.data.block.TryBlock();
            Game.Frames(1);
            Assert.DoesNotContain(Object.FindObjectsOfType<ProjectileHit>(), h => h.ownPlayer == b);
            Assert.Equal(100f - MxConfig.EmpDamage.Value, b.data.health, 2);
            Assert.True(b.data.block.IsOnCD());
            Assert.True(b.data.input.silencedInput);
            Assert.Equal(100f, a.data.health, 2);
        }

        // The section's config: a file saved under an older DefaultsVersion gets THE MATRIX defaults back; a current one keeps tuned values.
        [Theory]
        [InlineData(1, 1.35f)]
        [InlineData(2, 2f)]
        public void MatrixConfig_ResetsTunedValuesOnlyForAnOlderDefaultsVersion(int version, float expected)
        {
            Game.Boot();
            string path = Path.Combine(Game.ConfigDir, "matrix-" + version + ".cfg");
            File.WriteAllText(path, "[THE MATRIX - Red Pill]\nDamageMultiplier = 2\n\n[Meta]\nMatrixDefaultsVersion = " + version + "\n");
            try
            {
                MxConfig.Bind(new ConfigFile(path, true));
                Assert.Equal(expected, MxConfig.RedDamage.Value);
                Assert.Contains("MatrixDefaultsVersion = 2", File.ReadAllText(path));
            }
            finally
            {
                MxConfig.Bind(Plugin.SoundVolume.ConfigFile);
            }
        }
    }
}
