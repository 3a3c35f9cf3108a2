/*
 * Builds the layout data for one two-sided arena. A single static method fills a new MapKitMap
 * with header values, then with arrays of pieces, ropes, spawns and layers, and returns it. Every
 * value is a literal, so the method reads no shared state and its calls need no set order. The
 * links that must hold are inside the data: the reference position repeats the first piece, and
 * some layers name piece indices. Most entries away from x = 0 come in pairs, with the right-hand
 * one repeating the left with x negated, so an edit usually has to be made twice.
 */
using UnityEngine;
using MapsExt;

namespace CrossverseCards.Maps.Gen
{
    /// <summary>
    /// The class has no fields, so nothing carries over from one call of its method to the next.
    /// </summary>
    [MapKitDataAttribute]
    internal static class ClockworkDepthsMap
    {
        /// <summary>
        /// The header fields are set first and the four arrays afterwards, all on the same object,
        /// so the map is complete only when the method returns.
        /// </summary>
        internal static MapKitMap Build()
        {
            // ObjectCount of 42 equals the 36 entries in Pieces plus the 6 in Spawns. RefObject 0
            // with RefX -21.7778 and RefY -17.5 matches the first entry in Pieces, so moving that
            // entry leaves these values out of step unless they change with it.
            MapKitMap mapKitMap = new MapKitMap
            {
                Key = "clockwork_depths",
                Id = "dalvovik.xv.clockwork_depths.v2",
                Name = "Clockwork Depths",
                DressId = null,
                WidthPx = 1920,
                HeightPx = 1080,
                ViewportPx = 1080,
                ObjectCount = 42,
                RefObject = 0,
                RefX = -21.7778f,
                RefY = -17.5f,
                HideThemeParticles = true
            };
            // Entries are indexed from 0 in written order, and layers below cite those indices, so
            // inserting or reordering shifts what they must match. Read as centred boxes, the
            // floor slabs meet edge to edge: the 16-wide middle one spans -8 to 8, and 21.7778
            // minus half of 27.5556 is also 8. Each key list starts by repeating its piece's own
            // values with 1 and 0 last. The ±26.5 lists move y between -12.35 and 7.75, a span of
            // 20.1. The 17-wide centre list steps its angle to -30, -60 and back, then 30, 60 and
            // back.
            mapKitMap.Pieces = new MapKitPiece[]
            {
                MK.P(0, -21.7778f, -17.5f, 27.5556f, 5f, 0f, null, true),
                MK.P(0, 0f, -18.5f, 16f, 3f, 0f, null, true),
                MK.P(4, 0f, -17f, 2.2f, 2.2f, 0f, null, true),
                MK.P(0, -32.7778f, -12.9f, 5.5556f, 4.2f, 0f, null, true),
                MK.P(0, -35.0278f, -1.05f, 1.0556f, 19.5f, 0f, null, true),
                MK.P(0, -30.6f, 0.35f, 1f, 16.7f, 0f, null, true),
                MK.P(0, -26.5f, -12.35f, 3f, 0.7f, 0f, new MapKitKey[]
                {
                    MK.K(-26.5f, -12.35f, 3f, 0.7f, 0f, 1f, 0),
                    MK.K(-26.5f, -12.35f, 3f, 0.7f, 0f, 1.4f, 0),
                    MK.K(-26.5f, 7.75f, 3f, 0.7f, 0f, 5f, 3),
                    MK.K(-26.5f, 7.75f, 3f, 0.7f, 0f, 1.4f, 0),
                    MK.K(-26.5f, -12.35f, 3f, 0.7f, 0f, 5f, 3)
                }, true),
                MK.P(0, -21f, -11.15f, 3f, 0.7f, 0f, null, true),
                MK.P(1, -16.5f, -8.3f, 2.8f, 2.8f, 0f, new MapKitKey[]
                {
                    MK.K(-16.5f, -8.3f, 2.8f, 2.8f, 0f, 1f, 0),
                    MK.K(-16.5f, -8.3f, 2.8f, 2.8f, 22f, 1.1f, 2),
                    MK.K(-16.5f, -8.3f, 2.8f, 2.8f, 0f, 1.1f, 1),
                    MK.K(-16.5f, -8.3f, 2.8f, 2.8f, -22f, 1.1f, 2),
                    MK.K(-16.5f, -8.3f, 2.8f, 2.8f, 0f, 1.1f, 1)
                }, true),
                MK.P(0, -21f, -3.35f, 3f, 0.7f, 0f, null, true),
                MK.P(1, -16.5f, -0.5f, 2.8f, 2.8f, 0f, new MapKitKey[]
                {
                    MK.K(-16.5f, -0.5f, 2.8f, 2.8f, 0f, 1f, 0),
                    MK.K(-16.5f, -0.5f, 2.8f, 2.8f, 22f, 1.3f, 2),
                    MK.K(-16.5f, -0.5f, 2.8f, 2.8f, 0f, 1.3f, 1),
                    MK.K(-16.5f, -0.5f, 2.8f, 2.8f, -22f, 1.3f, 2),
                    MK.K(-16.5f, -0.5f, 2.8f, 2.8f, 0f, 1.3f, 1)
                }, true),
                MK.P(0, -21f, 4.45f, 3f, 0.7f, 0f, null, true),
                MK.P(1, -16.5f, 7.3f, 2.8f, 2.8f, 0f, new MapKitKey[]
                {
                    MK.K(-16.5f, 7.3f, 2.8f, 2.8f, 0f, 1f, 0),
                    MK.K(-16.5f, 7.3f, 2.8f, 2.8f, 22f, 1.5f, 2),
                    MK.K(-16.5f, 7.3f, 2.8f, 2.8f, 0f, 1.5f, 1),
                    MK.K(-16.5f, 7.3f, 2.8f, 2.8f, -22f, 1.5f, 2),
                    MK.K(-16.5f, 7.3f, 2.8f, 2.8f, 0f, 1.5f, 1)
                }, true),
                MK.P(0, -21f, 12.25f, 3f, 0.7f, 0f, null, true),
                MK.P(0, -12.5f, -11.15f, 3f, 0.7f, 0f, null, true),
                MK.P(0, -12.5f, -3.35f, 3f, 0.7f, 0f, null, true),
                MK.P(0, -12.5f, 4.45f, 3f, 0.7f, 0f, null, true),
                MK.P(0, 0f, 8.3f, 15f, 0.8f, 0f, null, true),
                MK.P(0, 0f, 12.2f, 4f, 0.8f, 0f, null, true),
                MK.P(0, 21.7778f, -17.5f, 27.5556f, 5f, 0f, null, true),
                MK.P(0, 32.7778f, -12.9f, 5.5556f, 4.2f, 0f, null, true),
                MK.P(0, 35.0278f, -1.05f, 1.0556f, 19.5f, 0f, null, true),
                MK.P(0, 30.6f, 0.35f, 1f, 16.7f, 0f, null, true),
                MK.P(0, 26.5f, -12.35f, 3f, 0.7f, 0f, new MapKitKey[]
                {
                    MK.K(26.5f, -12.35f, 3f, 0.7f, 0f, 1f, 0),
                    MK.K(26.5f, -12.35f, 3f, 0.7f, 0f, 1.4f, 0),
                    MK.K(26.5f, 7.75f, 3f, 0.7f, 0f, 5f, 3),
                    MK.K(26.5f, 7.75f, 3f, 0.7f, 0f, 1.4f, 0),
                    MK.K(26.5f, -12.35f, 3f, 0.7f, 0f, 5f, 3)
                }, true),
                MK.P(0, 21f, -11.15f, 3f, 0.7f, 0f, null, true),
                MK.P(1, 16.5f, -8.3f, 2.8f, 2.8f, 0f, new MapKitKey[]
                {
                    MK.K(16.5f, -8.3f, 2.8f, 2.8f, 0f, 1f, 0),
                    MK.K(16.5f, -8.3f, 2.8f, 2.8f, -22f, 1.1f, 2),
                    MK.K(16.5f, -8.3f, 2.8f, 2.8f, 0f, 1.1f, 1),
                    MK.K(16.5f, -8.3f, 2.8f, 2.8f, 22f, 1.1f, 2),
                    MK.K(16.5f, -8.3f, 2.8f, 2.8f, 0f, 1.1f, 1)
                }, true),
                MK.P(0, 21f, -3.35f, 3f, 0.7f, 0f, null, true),
                MK.P(1, 16.5f, -0.5f, 2.8f, 2.8f, 0f, new MapKitKey[]
                {
                    MK.K(16.5f, -0.5f, 2.8f, 2.8f, 0f, 1f, 0),
                    MK.K(16.5f, -0.5f, 2.8f, 2.8f, -22f, 1.3f, 2),
                    MK.K(16.5f, -0.5f, 2.8f, 2.8f, 0f, 1.3f, 1),
                    MK.K(16.5f, -0.5f, 2.8f, 2.8f, 22f, 1.3f, 2),
                    MK.K(16.5f, -0.5f, 2.8f, 2.8f, 0f, 1.3f, 1)
                }, true),
                MK.P(0, 21f, 4.45f, 3f, 0.7f, 0f, null, true),
                MK.P(1, 16.5f, 7.3f, 2.8f, 2.8f, 0f, new MapKitKey[]
                {
                    MK.K(16.5f, 7.3f, 2.8f, 2.8f, 0f, 1f, 0),
                    MK.K(16.5f, 7.3f, 2.8f, 2.8f, -22f, 1.5f, 2),
                    MK.K(16.5f, 7.3f, 2.8f, 2.8f, 0f, 1.5f, 1),
                    MK.K(16.5f, 7.3f, 2.8f, 2.8f, 22f, 1.5f, 2),
                    MK.K(16.5f, 7.3f, 2.8f, 2.8f, 0f, 1.5f, 1)
                }, true),
                MK.P(0, 21f, 12.25f, 3f, 0.7f, 0f, null, true),
                MK.P(0, 12.5f, -11.15f, 3f, 0.7f, 0f, null, true),
                MK.P(0, 12.5f, -3.35f, 3f, 0.7f, 0f, null, true),
                MK.P(0, 12.5f, 4.45f, 3f, 0.7f, 0f, null, true),
                MK.P(0, 0f, -1.4f, 17f, 0.8f, 0f, new MapKitKey[]
                {
                    MK.K(0f, -1.4f, 17f, 0.8f, 0f, 1f, 0),
                    MK.K(0f, -1.4f, 17f, 0.8f, 0f, 1.3f, 0),
                    MK.K(0f, -1.4f, 17f, 0.8f, -30f, 0.7f, 3),
                    MK.K(0f, -1.4f, 17f, 0.8f, -30f, 1.04f, 0),
                    MK.K(0f, -1.4f, 17f, 0.8f, -60f, 0.7f, 3),
                    MK.K(0f, -1.4f, 17f, 0.8f, -60f, 1.3f, 0),
                    MK.K(0f, -1.4f, 17f, 0.8f, -30f, 0.55f, 1),
                    MK.K(0f, -1.4f, 17f, 0.8f, 0f, 0.55f, 2),
                    MK.K(0f, -1.4f, 17f, 0.8f, 0f, 1.3f, 0),
                    MK.K(0f, -1.4f, 17f, 0.8f, 30f, 0.7f, 3),
                    MK.K(0f, -1.4f, 17f, 0.8f, 30f, 1.04f, 0),
                    MK.K(0f, -1.4f, 17f, 0.8f, 60f, 0.7f, 3),
                    MK.K(0f, -1.4f, 17f, 0.8f, 60f, 1.3f, 0),
                    MK.K(0f, -1.4f, 17f, 0.8f, 30f, 0.55f, 1),
                    MK.K(0f, -1.4f, 17f, 0.8f, 0f, 0.55f, 2)
                }, true),
                MK.P(0, 0f, -13.35f, 3.2f, 0.7f, 0f, new MapKitKey[]
                {
                    MK.K(0f, -13.35f, 3.2f, 0.7f, 0f, 1f, 0),
                    MK.K(-5f, -13.35f, 3.2f, 0.7f, 0f, 1.6f, 3),
                    MK.K(-5f, -13.35f, 3.2f, 0.7f, 0f, 1f, 0),
                    MK.K(5f, -13.35f, 3.2f, 0.7f, 0f, 2.8f, 3),
                    MK.K(5f, -13.35f, 3.2f, 0.7f, 0f, 1f, 0),
                    MK.K(0f, -13.35f, 3.2f, 0.7f, 0f, 1.6f, 3)
                }, true)
            };
            // Ropes gets an empty array rather than staying unset, so the map has no ropes.
            mapKitMap.Ropes = new MapKitRope[0];
            // The second value alternates 0 and 1, and each 1-entry sits at the negated x of the
            // 0-entry before it. Each y is 1.1 above the top of a piece read as a centred box:
            // -17.5 + 5/2 = -15 under -13.9, -12.9 + 4.2/2 = -10.8 under -9.7, and 4.45 + 0.7/2 =
            // 4.8 under 5.9.
            mapKitMap.Spawns = new MapKitSpawn[]
            {
                MK.S(0, 0, -18.5f, -13.9f),
                MK.S(1, 1, 18.5f, -13.9f),
                MK.S(2, 0, -32.8f, -9.7f),
                MK.S(3, 1, 32.8f, -9.7f),
                MK.S(4, 0, -21f, 5.9f),
                MK.S(5, 1, 21f, 5.9f)
            };
            // Entries whose first value is 4 copy the position and size of a keyed piece and put
            // that piece's index in the tenth slot (6, 8, 10, 12, 23, 25, 27, 29, 34, 35). Every
            // other entry has -1 there, so moving a keyed piece means editing both places. The
            // first entry's 568.8889 by 320 keeps the 1920 by 1080 ratio of the header. Decorative
            // entries use ids 100 to 122 in the eighth slot, each once. Right-hand copies negate x
            // and width, and the gear pairs also negate the twelfth value.
            mapKitMap.Layers = new MapKitLayer[]
            {
                MK.L(0, null, 0f, 0f, 568.8889f, 320f, 0f, 0, 168170751u, -1, 0, 0f, 0f, 0f),
                MK.L(1, "bg", 0f, 0f, 77.1111f, 46f, 0f, 0, 4294967295u, -1, 0, 0f, 0f, 0f),
                MK.L(1, "gear_big", -31f, 9.5f, 12f, 12f, 0f, 100, 4294967180u, -1, 1, 6f, 0f, 0f),
                MK.L(1, "gear_big", 31f, 9.5f, -12f, 12f, 0f, 101, 4294967180u, -1, 1, -6f, 0f, 0f),
                MK.L(1, "gear_small", -27.6f, 16.8f, 5f, 5f, 0f, 102, 4294967168u, -1, 1, -14.4f, 0f, 0f),
                MK.L(1, "gear_small", 27.6f, 16.8f, -5f, 5f, 0f, 103, 4294967168u, -1, 1, 14.4f, 0f, 0f),
                MK.L(1, "gear_small", -14f, -9f, 5f, 5f, 0f, 104, 4294967155u, -1, 1, 10f, 0f, 0f),
                MK.L(1, "gear_small", 14f, -9f, -5f, 5f, 0f, 105, 4294967155u, -1, 1, -10f, 0f, 0f),
                MK.L(1, "face_gear0", 0f, -1.4f, 10f, 10f, 0f, 106, 4294967147u, -1, 1, 4f, 0f, 0f),
                MK.L(1, "face_gear1", -5.6f, -6f, 5.2f, 5.2f, 0f, 107, 4294967147u, -1, 1, -7.7f, 0f, 7f),
                MK.L(1, "face_gear2", 5.2f, 3f, 4.4f, 4.4f, 0f, 108, 4294967147u, -1, 1, -9.1f, 0f, 14f),
                MK.L(1, "face_gear3", 5.6f, -6.4f, 3.4f, 3.4f, 0f, 109, 4294967147u, -1, 1, 11.8f, 0f, 21f),
                MK.L(1, "hourglass_icon", -6.5f, 15f, 4f, 7f, 0f, 110, 4294967155u, -1, 2, 0.15f, 7f, 0f),
                MK.L(1, "hourglass_icon", 6.5f, 15f, -4f, 7f, 0f, 111, 4294967155u, -1, 2, 0.15f, 7f, 0f),
                MK.L(1, "clock_ring", 0f, -1.4f, 25f, 25f, 0f, 112, 4294967193u, -1, 1, -3f, 0f, 0f),
                MK.L(1, "shimmer", -26.5f, 2f, 1.9f, 36f, 0f, 113, 4294967218u, -1, 4, 0.6f, 0.35f, -26.5f),
                MK.L(1, "shimmer", 26.5f, 2f, -1.9f, 36f, 0f, 114, 4294967218u, -1, 4, 0.6f, 0.35f, -26.5f),
                MK.L(1, "shimmer", -9.2f, 2f, 0.6f, 36f, 0f, 115, 4294967218u, -1, 4, 0.6f, 0.35f, -9.2f),
                MK.L(1, "shimmer", 9.2f, 2f, -0.6f, 36f, 0f, 116, 4294967218u, -1, 4, 0.6f, 0.35f, -9.2f),
                MK.L(1, "wisps", -20f, -8f, 22f, 14f, 0f, 117, 4294967129u, -1, 2, 0.9f, 6f, 0f),
                MK.L(1, "wisps", 20f, -8f, -22f, 14f, 0f, 118, 4294967129u, -1, 2, 0.9f, 6f, 0f),
                MK.L(1, "brazier", -30.6f, 10.2f, 2f, 3f, 0f, 119, 4294967282u, -1, 4, 0.35f, 0.6f, -30.6f),
                MK.L(1, "brazier", 30.6f, 10.2f, -2f, 3f, 0f, 120, 4294967282u, -1, 4, 0.35f, 0.6f, -30.6f),
                MK.L(1, "brazier", -31.6f, -9.3f, 2f, 3f, 0f, 121, 4294967282u, -1, 4, 0.35f, 0.6f, -31.6f),
                MK.L(1, "brazier", 31.6f, -9.3f, -2f, 3f, 0f, 122, 4294967282u, -1, 4, 0.35f, 0.6f, -31.6f),
                MK.L(3, "paint", 0f, -3.7f, 71.7111f, 33.2f, 0f, 0, 4294967295u, -1, 0, 0f, 0f, 0f),
                MK.L(4, "skin0", -26.5f, -12.35f, 3f, 0.7f, 0f, 0, 4294967295u, 6, 0, 0f, 0f, 0f),
                MK.L(4, "skin1", -16.5f, -8.3f, 2.8f, 2.8f, 0f, 0, 4294967295u, 8, 0, 0f, 0f, 0f),
                MK.L(4, "skin1", -16.5f, -0.5f, 2.8f, 2.8f, 0f, 0, 4294967295u, 10, 0, 0f, 0f, 0f),
                MK.L(4, "skin1", -16.5f, 7.3f, 2.8f, 2.8f, 0f, 0, 4294967295u, 12, 0, 0f, 0f, 0f),
                MK.L(4, "skin0", 26.5f, -12.35f, 3f, 0.7f, 0f, 0, 4294967295u, 23, 0, 0f, 0f, 0f),
                MK.L(4, "skin1", 16.5f, -8.3f, 2.8f, 2.8f, 0f, 0, 4294967295u, 25, 0, 0f, 0f, 0f),
                MK.L(4, "skin1", 16.5f, -0.5f, 2.8f, 2.8f, 0f, 0, 4294967295u, 27, 0, 0f, 0f, 0f),
                MK.L(4, "skin1", 16.5f, 7.3f, 2.8f, 2.8f, 0f, 0, 4294967295u, 29, 0, 0f, 0f, 0f),
                MK.L(4, "skin2", 0f, -1.4f, 17f, 0.8f, 0f, 0, 4294967295u, 34, 0, 0f, 0f, 0f),
                MK.L(4, "skin3", 0f, -13.35f, 3.2f, 0.7f, 0f, 0, 4294967295u, 35, 0, 0f, 0f, 0f),
                MK.L(5, "dust", 0f, 0f, 70f, 38f, 0f, 0, 4294967086u, -1, 2, 0.6f, 9f, 0f)
            };
            // Nothing is cached, so each call returns a separate map whose arrays can be changed
            // without touching the result of another call.
            return mapKitMap;
        }
    }
}
