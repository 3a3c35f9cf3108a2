using System;
using System.Collections.Generic;
using System.Linq;
using CrossverseCards.Sections.Fusion;
using RedRisingCards.Effects;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    public class FusionTests
    {
        /// Objects named `name` that `act` brings into the scene.
        private static int Spawned(string name, Action act)
        {
            var before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).Select(g => g.GetInstanceID()));
            act();
            return UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == name && !before.Contains(g.GetInstanceID()));
        }

        private static void Shoot(Player p) => p.data.weaponHandler.gun.Attack(0f, true);

        /// Fresh players with no bullets left over from other tests, then a few frames so the bus's
        /// 80 ms repeat filter forgets the last test's attacks.
        private static (Player, Player) Fresh()
        {
            foreach (var shot in UnityEngine.Object.FindObjectsOfType<ProjectileHit>()) UnityEngine.Object.DestroyImmediate(shot.gameObject);
            var (a, b) = Game.Fresh();
            Game.Frames(6);
            return (a, b);
        }

        /// A wall behind the foe (named like the test floor, so the next Fresh clears it).
        private static void WallAt(float x)
        {
            var wall = new GameObject("TestFloor");
            wall.transform.position = new Vector3(x, 0f, 0f);
            wall.transform.localScale = new Vector3(1f, 20f, 1f);
            wall.AddComponent<BoxCollider2D>();
        }

        [Fact]
        public void PulseCrescentFromARazorSwingFliesAheadHitsAndKnocksTheFoeBack()
        {
            var (a, b) = Fresh();
            Game.Give(a, "Pulse Crescent", "Razor");
            Game.Aim(a, b);
            float x0 = b.transform.position.x;
            Assert.Equal(1, Spawned("XV_WfCrescent", () => Shoot(a)));
            Game.Frames(30);
            Assert.True(b.data.health < b.data.maxHealth, "the crescent reached the foe 8 units ahead");
            Assert.True(b.transform.position.x > x0, "the foe was thrown away from the shooter");
        }

        [Theory]
        [InlineData("Pulse Crescent", "Razor", "XV_WfCrescent")]
        [InlineData("Pulse Crescent", "Pulse Fist", "XV_WfCrescent")]
        [InlineData("Bladewing Crows", "Razor", "XV_WfCrow")]
        [InlineData("Bladewing Crows", "Black Bird", "XV_WfCrow")]
        [InlineData("Ricochet Edge", "Razor", "XV_WfLine")]
        [InlineData("Ricochet Edge", "Energy Discharge", "XV_WfLine")]
        [InlineData("Brimstone Edge", "Razor", "XV_WfBrimEdge")]
        [InlineData("Brimstone Edge", "Azazel's Soul", "XV_WfBrimEdge")]
        [InlineData("Blast Crows", "Pulse Fist", "XV_WfCrow")]
        [InlineData("Blast Crows", "Black Bird", "XV_WfCrow")]
        [InlineData("Overload Orb", "Pulse Fist", "XV_WfOrb")]
        [InlineData("Overload Orb", "Energy Discharge", "XV_WfOrb")]
        [InlineData("Blood Ring", "Pulse Fist", "XV_WfRing")]
        [InlineData("Blood Ring", "Azazel's Soul", "XV_WfRing")]
        [InlineData("Sentinel Crows", "Black Bird", "XV_WfSentinel")]
        [InlineData("Sentinel Crows", "Energy Discharge", "XV_WfSentinel")]
        [InlineData("Hellbird Flock", "Black Bird", "XV_WfCrow")]
        [InlineData("Hellbird Flock", "Azazel's Soul", "XV_WfCrow")]
        [InlineData("Helix Beam", "Energy Discharge", "XV_WfHelix")]
        [InlineData("Helix Beam", "Azazel's Soul", "XV_WfHelix")]
        public void EachFusionFiresItsOwnRiderWhenEitherWeaponAttacks(string fusion, string weapon, string rider)
        {
            var (a, b) = Fresh();
            WallAt(9f); // a Discharge beam must end on a wall for the ricochet
            Game.Give(a, fusion, weapon);
            Game.Aim(a, b);
            Assert.True(Spawned(rider, () => Shoot(a)) > 0);
        }

        // ---- the cut-then-throw combo: a Razor throw within 1.5 s of a cut skips the cooldown, once

        [Theory]
        [InlineData(0.1f, 1)]  // throw right after the cut, inside the cooldown: fires
        [InlineData(1.7f, 0)]  // the window has passed and the cooldown still runs: held back
        public void AThrowSoonAfterACutSkipsTheCooldownOnce(float gap, int expected)
        {
            var (a, b) = Fresh();
            float cd = WfCfg.CrCooldown.Value;
            WfCfg.CrCooldown.Value = 3f;
            try
            {
                Game.Give(a, "Pulse Crescent", "Razor");
                Game.Aim(a, b);
                var razor = a.GetComponent<RazorEffect>();
                Assert.Equal(1, Spawned("XV_WfCrescent", () => razor.OwnerSwing(Vector2.right)));
                Game.Frames(Mathf.RoundToInt(gap * 60f));
                Assert.Equal(expected, Spawned("XV_WfCrescent", () => razor.OnJavelinSpawned(Javelin(a))));
                // One cut unlocks at most one throw.
                Game.Frames(10);
                Assert.Equal(0, Spawned("XV_WfCrescent", () => razor.OnJavelinSpawned(Javelin(a))));
            }
            finally { WfCfg.CrCooldown.Value = cd; }
        }

        private static GameObject Javelin(Player a)
        {
            var j = new GameObject("RR_Javelin");
            j.transform.position = a.transform.position + Vector3.right;
            j.AddComponent<ProjectileHit>();
            j.AddComponent<MoveTransform>();
            return j;
        }

        // ---- the second-weapon deal

        /// The titles of 12 one-card hands drawn from a pool of the weapon (5 in 6 draws) and the
        /// fusion (the deal finds it in the pool, as in the game).
        private static string[] Deal(Player p, string weapon, string fusion)
        {
            var cc = CardChoice.instance;
            var pool = cc.cards;
            cc.cards = Enumerable.Repeat(Game.Card(weapon), 50).Append(Game.Card(fusion)).ToArray();
            try { return Enumerable.Range(0, 12).Select(_ => cc.DealHand(p.playerID, 1).Single().cardName).Distinct().ToArray(); }
            finally { cc.cards = pool; }
        }

        [Theory]
        [InlineData("Razor", "Pulse Fist", "Pulse Crescent")]
        [InlineData("Pulse Fist", "Razor", "Pulse Crescent")]
        [InlineData("Black Bird", "Razor", "Bladewing Crows")]
        [InlineData("Energy Discharge", "Razor", "Ricochet Edge")]
        [InlineData("Razor", "Azazel's Soul", "Brimstone Edge")]
        [InlineData("Pulse Fist", "Black Bird", "Blast Crows")]
        [InlineData("Energy Discharge", "Pulse Fist", "Overload Orb")]
        [InlineData("Azazel's Soul", "Pulse Fist", "Blood Ring")]
        [InlineData("Black Bird", "Energy Discharge", "Sentinel Crows")]
        [InlineData("Azazel's Soul", "Black Bird", "Hellbird Flock")]
        [InlineData("Energy Discharge", "Azazel's Soul", "Helix Beam")]
        public void ASecondWeaponDealtBecomesTheFusion(string held, string dealt, string fusion)
        {
            var (a, _) = Fresh();
            Game.Give(a, held);
            Assert.Equal(new[] { fusion }, Deal(a, dealt, fusion));
        }

        [Theory]
        [InlineData("Big Bullet")]            // no weapon held: nothing to fuse with
        [InlineData("Razor,Pulse Crescent")]  // the fusion is owned already: never offered twice
        public void TheDealtWeaponStaysItselfOtherwise(string held)
        {
            var (a, _) = Fresh();
            Game.Give(a, held.Split(','));
            Assert.Contains("Pulse Fist", Deal(a, "Pulse Fist", "Pulse Crescent"));
        }

        // ---- the section's reset at point end

        [Fact]
        public void PointEndClearsRidersAndCooldowns()
        {
            var (a, b) = Fresh();
            Game.Give(a, "Sentinel Crows", "Black Bird");
            Game.Aim(a, b);
            Assert.Equal(1, Spawned("XV_WfSentinel", () => Shoot(a)));
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            Game.Frames(1);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<WfSentinel>());
            Game.Frames(6); // past the bus's 80 ms repeat filter, well inside the 0.5 s cooldown
            Assert.Equal(1, Spawned("XV_WfSentinel", () => Shoot(a)));
        }
    }
}
