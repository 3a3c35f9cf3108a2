/*
 * Loads a named map and checks its spawn count, and that its moving pieces move and can still be
 * stood on. It then carves circles out of slabs built in the test, checking the filter that spares
 * thick ground and that a piece moved by the map kit is removed whole rather than cut. Each test
 * destroys what it created so later tests start from an empty scene.
 */
using System.Linq;
using CrossverseCards.Terrain;
using MapsExt;
using UnityEngine;
using Xunit;

namespace CrossverseCards.Tests
{
    public class MapAndTerrainTests
    {
        [Fact]
        public void ClockworkDepthsLoadsWithSpawnsAndItsLiftsAndPendulumsMove()
        {
            Game.Boot();
            CustomMap map = MapsExtended.Find("Clockwork Depths");
            Assert.NotNull(map);
            // The map root is destroyed in the finally block, so a failed assertion still does not
            // leave the map in the scene.
            GameObject root = MapsExtended.LoadMap(map);
            try
            {
                Assert.Equal(6, MapsExtended.Spawns(map).Length);
                Transform lift = root.transform.Find("Ground 6");
                Transform pendulum = root.transform.Find("GroundCircle 8");
                Vector3 liftStart = lift.position;
                float swingStart = pendulum.eulerAngles.z;
                // Over these 300 frames the lift must climb more than 5 units and the pendulum's z
                // angle must change from its start.
                Game.Frames(300);
                Assert.True(lift.position.y - liftStart.y > 5f, "the lift rises through its keys");
                Assert.NotEqual(swingStart, pendulum.eulerAngles.z);
                // The ray starts 3 units above the lift and reaches 5 units down, so it hits only
                // if the lift still has a Default-layer collider at its new height.
                Assert.NotNull(Physics2D.Raycast(lift.position + Vector3.up * 3f, Vector2.down, 5f, LayerMask.GetMask("Default")).collider);
            }
            finally { Object.DestroyImmediate(root); }
        }

        [Theory]
        [InlineData(CarveFilter.All, 0.4f, true)]
        [InlineData(CarveFilter.All, 3f, true)]
        [InlineData(CarveFilter.ThinOnly, 0.4f, true)]
        [InlineData(CarveFilter.ThinOnly, 3f, false)]
        // A piece the map kit moves is not split: cut off its centre it stays whole, over its centre it goes whole.
        [InlineData(CarveFilter.All, 0.4f, false, true, 103f)]
        [InlineData(CarveFilter.All, 0.4f, true, true, 100f)]
        public void CarvingOpensTerrainAndThinOnlySparesThickGround(CarveFilter filter, float thickness, bool opens, bool moving = false, float at = 100f)
        {
            Game.Boot();
            var slab = new GameObject("Slab");
            // The slab spans x 96 to 104 (width 8 around x 100). A circle of radius 2 at x 103
            // covers 101 to 105 and only overlaps its edge, while one at x 100 covers its centre.
            slab.transform.position = new Vector3(100f, 0f, 0f);
            slab.transform.localScale = new Vector3(8f, thickness, 1f);
            slab.AddComponent<BoxCollider2D>();
            if (moving) slab.AddComponent<CrossverseCards.Maps.MapKitMover>();
            // The probe ray runs from y 4 down to y −4, crossing even the 3-unit slab, so it
            // reports a hole only if carving removed the ground at x.
            Vector2 above = new Vector2(at, 4f);
            Assert.NotNull(Physics2D.Raycast(above, Vector2.down, 8f, LayerMask.GetMask("Default")).collider);
            int carved = TerrainCarve.CarveCircle(new Vector2(at, 0f), 2f, filter, 1.3f);
            bool hole = Physics2D.Raycast(above, Vector2.down, 8f, LayerMask.GetMask("Default")).collider == null;
            Assert.Equal(opens, hole);
            Assert.Equal(opens, carved > 0);
            // Destroys every object right of x 90, which removes the slab and anything else placed
            // in that region.
            foreach (GameObject g in Object.FindObjectsOfType<GameObject>().Where(g => g.transform.position.x > 90f)) Object.DestroyImmediate(g);
        }
    }
}
