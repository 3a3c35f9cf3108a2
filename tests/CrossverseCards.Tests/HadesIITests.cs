/*
 * Tests the Hades II boon section: strike boons that act on a bullet hit, scaling by copies up to
 * a cap, chill, freeze, scorch and third-hit blasts, duo cards, and a dash. Each test starts a
 * battle with Game.Fresh and gives boons through Game.Give. It then reads results from b's health,
 * from HzState queries, or from the boon components added to the player. The local Shoot helper
 * presses fire for one frame and then waits.
 */
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Sections.HadesII;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    public class HadesIITests
    {
        /// <summary>
        /// Aims, presses shoot for one frame, releases it, then waits the given number of frames.
        /// </summary>
        private static void Shoot(Player from, Player at, int frames)
        {
            Game.Aim(from, at);
            from.data.input.shootWasPressed = true;
            Game.Frames(1);
            from.data.input.shootWasPressed = false;
            Game.Frames(frames);
        }

        [Fact]
        public void HeavenAndSwornStrikeActOnABattleHit()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Heaven Strike", "Sworn Strike");
            Shoot(a, b, 20);
            // The bullet (55) and the bolt (16) land; the target is Hitched, so the bolt's share echoes.
            Assert.Equal(100f - 55f - 16f, b.data.health, 1);
            // b must now be Hitched by a's player id.
            Assert.Equal(a.playerID, HzState.HitchedBy(b));
            Game.Frames(50);
            // After 50 more frames the echo adds 16 × 0.25 = 4, leaving 100 − 55 − 16 − 4 = 25.
            Assert.Equal(100f - 55f - 16f - 16f * 0.25f, b.data.health, 1);
            Assert.NotNull(b.GetComponent<HzStatusFx>());
            // Some enabled sprite named "XV_HzEye" must be in the scene.
            Assert.Contains(Object.FindObjectsOfType<SpriteRenderer>(), r => r.name == "XV_HzEye" && r.enabled);
        }

        // Copies are counted by title and capped at MaxCopiesCounted (4).
        [Theory]
        [InlineData("Heaven Strike", 1, 16f)]
        [InlineData("Heaven Strike", 6, 64f)]
        [InlineData("Sworn Strike", 4, 0.75f)]
        [InlineData("Ice Strike", 3, 5f)]
        [InlineData("Hyper Sprint", 3, 1.4f)]
        public void CopiesScaleTheBoonUpToTheCap(string title, int copies, float expected)
        {
            var (a, _) = Game.Fresh();
            Game.Give(a, Enumerable.Repeat(title, copies).ToArray());
            Game.Frames(1);
            // Reads the value each title scales. Any title not listed falls through to the
            // HzHermes cooldown.
            float got = title switch
            {
                "Heaven Strike" => a.GetComponent<HzZeus>().BoltDamage,
                "Sworn Strike" => a.GetComponent<HzHera>().Share,
                "Ice Strike" => a.GetComponent<HzDemeter>().FreezeAt,
                _ => a.GetComponent<HzHermes>().Cooldown,
            };
            Assert.Equal(expected, got, 3);
        }

        [Fact]
        public void ChillStacksSlowThenFreezeLocksMovementAndShatters()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Ice Strike");
            HzDemeter dem = a.GetComponent<HzDemeter>();
            for (int i = 1; i <= 6; i++)
            {
                // Each of the first six chills returns false, with no freeze yet, and raises the
                // stack count by one.
                Assert.False(dem.AddChill(b));
                Assert.Equal(i, HzState.ChillStacks(b));
                Game.Frames(8);
            }
            b.data.input.direction = Vector3.right;
            Game.Frames(30);
            // 6 stacks at 8% each: walking speed 10 falls to 5.2.
            Assert.InRange(b.data.playerVel.Velocity.x, 4.5f, 5.6f);
            // The seventh chill returns true and freezes b, clears the stacks and deals 20.
            Assert.True(dem.AddChill(b));
            Assert.True(HzState.Frozen(b));
            Assert.Equal(0, HzState.ChillStacks(b));
            Assert.Equal(100f - 20f, b.data.health, 1);
            float x = b.transform.position.x;
            // b tries to jump for 20 frames. Moving less than 0.3 and staying grounded shows that
            // movement is locked.
            b.data.input.jumpWasPressed = true;
            Game.Frames(20);
            b.data.input.jumpWasPressed = false;
            Assert.True(b.transform.position.x - x < 0.3f);
            Assert.True(b.data.isGrounded);
            // Immune after the Freeze: no new stack at once.
            Assert.False(dem.AddChill(b));
            Assert.Equal(0, HzState.ChillStacks(b));
        }

        [Fact]
        public void ScorchStacksToItsCapAndBurns()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Flame Strike");
            HzHestia hes = a.GetComponent<HzHestia>();
            // Eight applications are made, but stacks stop at 6.
            for (int i = 0; i < 8; i++) { hes.AddScorch(b, 1f, false); Game.Frames(8); }
            Assert.Equal(6, HzState.ScorchStacks(b, out bool frost));
            // Only Flame Strike is held, so the frost flag stays false.
            Assert.False(frost);
            float hp = b.data.health;
            Game.Frames(62);
            // Ticks of 6 stacks * 3/s * 0.5 s.
            float burnt = hp - b.data.health;
            // The burn must be a positive whole multiple of 9, within 0.01, without fixing how
            // many ticks landed.
            Assert.True(burnt >= 9f - 0.01f && Mathf.Abs(burnt / 9f - Mathf.Round(burnt / 9f)) < 0.01f, "burnt " + burnt);
            // TakeAll returns 6 stacks × 3 = 18 and clears them, so a second call returns 0.
            Assert.Equal(6 * 3f, hes.TakeAll(b), 2);
            Assert.Equal(0f, hes.TakeAll(b));
        }

        [Fact]
        public void VolcanicStrikeBlastsOnEveryThirdHit()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Volcanic Strike");
            HzHephaestus hep = a.GetComponent<HzHephaestus>();
            float[] after = new float[4];
            for (int i = 0; i < 4; i++) { hep.OnBulletHit(b, b.transform.position, Vector2.right); after[i] = b.data.health; Game.Frames(60); }
            // The first two hits deal nothing, the third blasts for 30, and the fourth starts a
            // new count.
            Assert.Equal(new[] { 100f, 100f, 70f, 70f }, after);
        }

        [Theory]
        [InlineData("Heaven's Vow")]
        [InlineData("Boiling Point")]
        [InlineData("Freezer Burn")]
        [InlineData("Dazzling Charm")]
        public void DuoIsDealtOnlyWithBothGods(string duo)
        {
            var (a, b) = Game.Fresh();
            CardInfo card = Game.Card(duo);
            // Gives the two god cards that the duo needs.
            string[] gods = HzNames.Duos[duo];
            Assert.False(CardGate.Allowed(card, a));
            Game.Give(a, gods[0]);
            Game.Give(b, gods[1]);
            // Splitting the gods between two players allows the duo to neither of them.
            Assert.False(CardGate.Allowed(card, a));
            Assert.False(CardGate.Allowed(card, b));
            Game.Give(a, gods[1]);
            Assert.True(CardGate.Allowed(card, a));
        }

        [Fact]
        public void DuosTakeOverTheirGodsHits()
        {
            var (a, b) = Game.Fresh(12f);
            Game.Give(a, "Wave Strike", "Volcanic Strike", "Boiling Point", "Ice Strike", "Flame Strike", "Freezer Burn",
                "Nova Strike", "Flutter Strike", "Dazzling Charm");
            // Two Huge cards raise b's health to the 400 the next check starts from.
            Game.Give(b, "Huge", "Huge");
            Shoot(a, b, 20);
            // Bullet 55 (not up close) + one geyser (30 Blast + 10 splash) * 1.3; no separate splash or Blast.
            Assert.Equal(400f - 55f - 52f, b.data.health, 1);
            // A single hit leaves one scorch stack with frost, one chill stack, a charm, weak 0.35
            // and daze chance 0.55.
            Assert.Equal(1, HzState.ScorchStacks(b, out bool frost));
            Assert.True(frost);
            Assert.Equal(1, HzState.ChillStacks(b));
            Assert.True(HzState.Charmed(b));
            Assert.Equal(0.35f, HzState.WeakAmount(b), 3);
            Assert.Equal(0.55f, HzState.DazeChance(b), 3);
        }

        [Fact]
        public void HyperSprintDoubleTapDashesImpervious()
        {
            var (a, b) = Game.Fresh();
            Game.Give(a, "Hyper Sprint");
            Game.Frames(10);
            float x = a.transform.position.x;
            // Right three times, neutral three times, then right again makes a double tap.
            foreach (int s in new[] { 1, 1, 1, 0, 0, 0, 1 }) { a.data.input.direction = new Vector3(s, 0f, 0f); Game.Frames(1); }
            a.data.input.direction = Vector3.zero;
            Assert.True(HzDasher.IsDashingNow(a));
            a.data.healthHandler.CallTakeDamage(Vector2.up * 30f, a.transform.position, null, b);
            // A 30-damage hit during the dash is ignored.
            Assert.Equal(100f, a.data.health);
            Game.Frames(20);
            Assert.True(a.transform.position.x - x > 4f, "moved " + (a.transform.position.x - x));
            a.data.healthHandler.CallTakeDamage(Vector2.up * 30f, a.transform.position, null, b);
            // Once the dash is over, the same hit takes a down to 70.
            Assert.Equal(70f, a.data.health);
        }
    }
}
