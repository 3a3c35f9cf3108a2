/*
 * Exercises the arcana cards in a live two-player battle built by the Game helper. Each test gives
 * cards by name, steps frames and checks health, death, hex charge or spawned objects against
 * values read from ArcCfg. The three private helpers stand in for the player: a one-frame block
 * press, a damage hit credited to another player, and a move to the next point through the
 * game-mode hooks. Config times in seconds become frame counts by multiplying by 60 and adding a
 * few frames of margin.
 */
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Sections.HadesIIArcana;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    /// <summary>HADES II ARCANA: the section in a battle, its gates, hexes and Death.</summary>
    public class ArcanaTests
    {
        /// <summary>
        /// Sets the block flag for exactly one frame, then clears it, so each call is one press; a
        /// double tap is two calls a few frames apart.
        /// </summary>
        private static void Press(Player p)
        {
            p.data.input.shieldWasPressed = true;
            Game.Frames(1);
            p.data.input.shieldWasPressed = false;
        }

        /// <summary>
        /// The damage vector is straight down with length equal to amount, and `by` is passed as
        /// the damaging player so that hits are credited to the attacker.
        /// </summary>
        private static void Hit(Player victim, Player by, float amount)
            => victim.data.healthHandler.CallTakeDamage(Vector2.down * amount, victim.transform.position, null, by, true);

        /// <summary>
        /// Ends the point, revives everyone, then starts the next battle, so a player killed in the
        /// last point is alive again when the new point begins.
        /// </summary>
        private static void NextPoint()
        {
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            foreach (Player p in PlayerManager.instance.players) p.data.healthHandler.Revive();
            GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
            Game.Frames(2);
        }

        [Fact]
        public void StaffBlockLoosesACrescentThatCutsTheFoe()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Witch's Staff");
            Game.Frames(2);
            Game.Aim(a, b);
            Press(a);
            Game.Frames(30);
            // Compares to one decimal place: the foe must have lost exactly one crescent's damage
            // over the 30 frames.
            Assert.Equal(b.data.maxHealth - ArcCfg.StDamage.Value, b.data.health, 1);
        }

        [Theory]
        // Hexes exclude each other; The Moon needs a hex; Death needs a base arcana.
        [InlineData("Total Eclipse", "Moon Water", false)]
        [InlineData("Moon Water", "Wolf Howl,Sister Blades", false)]
        [InlineData("Wolf Howl", "The Huntress", true)]
        [InlineData("Wolf Howl", "", false)]
        [InlineData("The Moon", "", false)]
        [InlineData("The Moon", "Total Eclipse", true)]
        [InlineData("Death", "Witch's Staff", false)]
        [InlineData("Death", "The Titan", true)]
        // Blades and Axe exclude each other.
        [InlineData("Moonstone Axe", "Sister Blades", false)]
        [InlineData("Sister Blades", "The Huntress", true)]
        // Circe needs both the Staff and the Sorceress; Selene a hex and The Moon.
        [InlineData("Aspect of Circe", "Witch's Staff", false)]
        [InlineData("Aspect of Circe", "Witch's Staff,The Sorceress", true)]
        [InlineData("Aspect of Selene", "The Moon", false)]
        [InlineData("Aspect of Selene", "Moon Water,The Moon", true)]
        public void GatesFollowTheHeldCards(string card, string held, bool allowed)
        {
            var (a, _) = Game.Fresh();
            // RemoveEmptyEntries makes an empty held string give no cards, so the "" rows test a
            // player who holds nothing.
            Game.Give(a, held.Split(',', System.StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(allowed, CardGate.Allowed(Game.Card(card), a));
        }

        [Fact]
        public void DeathCancelsOneLethalHitPerPoint()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "The Titan", "Death");
            Game.Frames(2);
            Hit(a, b, 500f);
            Assert.False(a.data.dead);
            // The 500 hit was lethal, so Death leaves the player at the DeHealth fraction of max
            // health rather than dead.
            Assert.Equal(a.data.maxHealth * ArcCfg.DeHealth.Value, a.data.health, 1);
            // Invulnerable for a moment: a hit now does nothing.
            Hit(a, b, 10f);
            Assert.Equal(a.data.maxHealth * ArcCfg.DeHealth.Value, a.data.health, 1);
            // Waits out the invulnerability plus 5 frames; for example, 1.5 seconds gives 90 + 5 =
            // 95 frames.
            Game.Frames(Mathf.CeilToInt(ArcCfg.DeInvuln.Value * 60f) + 5);
            Hit(a, b, 500f);
            Assert.True(a.data.dead);

            // The next point brings the charge back.
            NextPoint();
            // Alive again after the revive in NextPoint, and the next lethal hit is cancelled too,
            // so the charge was restored.
            Assert.False(a.data.dead);
            Hit(a, b, 500f);
            Assert.False(a.data.dead);
        }

        [Theory]
        [InlineData("Moon Water")]
        [InlineData("Total Eclipse")]
        [InlineData("Wolf Howl")]
        public void HexCastsOnlyOnADoubleTapAtFullMoon(string hex)
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, hex);
            Game.Frames(2);
            var caster = a.GetComponent<ArcHexCaster>();
            Assert.NotNull(caster);
            Assert.True(caster.Charge < 0.999f);
            // Not full: a double tap is spent without a cast.
            float before = caster.Charge;
            Press(a); Game.Frames(3); Press(a);
            // Charge may still rise while idle; the check is only that the failed double tap did
            // not spend it.
            Assert.True(caster.Charge >= before);

            // HxSeconds of frames plus 10 is long enough to fill the charge from where it started.
            Game.Frames(Mathf.CeilToInt(ArcCfg.HxSeconds.Value * 60f) + 10);
            Assert.True(caster.Charge >= 0.999f);
            // A single press does not cast.
            Press(a);
            Game.Frames(40);
            Assert.True(caster.Charge >= 0.999f);
            Press(a); Game.Frames(3); Press(a);
            // Below 0.1 means the double tap at full charge cast the hex and used up the charge.
            Assert.True(caster.Charge < 0.1f);
        }

        [Fact]
        public void SeleneStartsEachPointFullAndEchoes()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Wolf Howl", "The Moon", "Aspect of Selene");
            NextPoint();
            var caster = a.GetComponent<ArcHexCaster>();
            Assert.True(caster.Charge >= 0.999f);
            Game.Aim(a, b);
            Press(a); Game.Frames(3); Press(a);
            Game.Frames(Mathf.CeilToInt((ArcCfg.SeEchoDelay.Value + ArcCfg.WhLife.Value) * 60f) + 10);
            // More than the first pack alone can bite: the echo pack bit too.
            float pack = ArcCfg.WhDamage.Value * Arc.MoonPower(a) * ArcCfg.WhWolves.Value;
            Assert.True(b.data.dead || b.data.maxHealth - b.data.health > pack + 0.5f);
        }

        [Fact]
        public void PointEndClearsAHexStillFalling()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Total Eclipse");
            Game.Frames(2);
            a.GetComponent<ArcHexCaster>().Charge = 1f;
            Press(a); Game.Frames(3); Press(a);
            var age = typeof(ArcEclipse).GetField("age", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            ArcEclipse moon = Object.FindObjectsOfType<ArcEclipse>().Single();
            // Up to the last frame before it lands, then the point ends.
            while ((float)age.GetValue(moon) + Time.deltaTime < Mathf.Max(0.3f, ArcCfg.EcDelay.Value)) Game.Frames(1);
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            Game.Frames(10);
            Assert.Equal(b.data.maxHealth, b.data.health);
            Assert.Empty(Object.FindObjectsOfType<ArcEclipse>());
        }

        [Theory]
        // Huntress: unhurt for the calm time, hits deal more; Titan: more against a healthy foe.
        [InlineData("The Huntress", 100f, 1.2f)]
        [InlineData("The Titan", 100f, 1.25f)]
        [InlineData("The Titan", 50f, 1f)]
        public void DamageBoonsScaleHits(string card, float foeHealth, float mult)
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, card);
            // Waits out the Huntress calm time in every row, so a Titan row differs only in the
            // card.
            Game.Frames(Mathf.CeilToInt(ArcCfg.HuCalm.Value * 60f) + 5);
            b.data.health = foeHealth;
            Hit(b, a, 10f);
            // For example, the Titan at 100 foe health gives 100 − 10 × 1.25 = 87.5; at 50 the
            // multiplier is 1, leaving 40.
            Assert.Equal(foeHealth - 10f * mult, b.data.health, 2);
        }

        [Fact]
        public void SorceressBubbleOpensOnABigHitAndSlowsTheFoe()
        {
            var (a, b) = Game.Fresh(4f);
            Game.Give(a, "The Sorceress");
            Game.Frames(2);
            Hit(a, b, 1f);
            Game.Frames(1);
            Assert.Equal(0f, ArcTimeBubble.SlowAt(b));
            // One point over the threshold fraction of max health, after the small hit above left
            // the slow at zero.
            Hit(a, b, a.data.maxHealth * ArcCfg.SoThreshold.Value + 1f);
            Game.Frames(1);
            Assert.Equal(ArcCfg.SoEnemySlow.Value, ArcTimeBubble.SlowAt(b), 3);
            Assert.NotNull(b.GetComponent<ArcStatusFx>());
        }
    }
}
