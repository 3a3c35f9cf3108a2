using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Sprites for the MCU section's signature effects; the DotSprite / StarSprite / RingSprite
    /// fallbacks keep everything legible when the art is missing.
    /// </summary>
    static class McuSprites
    {
        internal static Sprite Hammer { get { return Fx.Sprite("mcu_hammer", 0.5f, 0.5f) ?? Visuals.DotSprite; } }
        /// <summary>
        /// The axe falls back to the hammer sprite, not directly to the dot.
        /// </summary>
        internal static Sprite Axe { get { return Fx.Sprite("mcu_axe", 0.5f, 0.5f) ?? Hammer; } }
        internal static Sprite Shield { get { return Fx.Sprite("mcu_shield", 0.5f, 0.5f) ?? Visuals.DotSprite; } }
        internal static Sprite Slash { get { return Fx.Sprite("mcu_slash", 0.5f, 0.5f) ?? Visuals.StarSprite; } }
        internal static Sprite Web { get { return Fx.Sprite("mcu_web", 0.5f, 0.5f) ?? Fx.RingSprite; } }
        internal static Sprite Gem { get { return Fx.Sprite("mcu_gem", 0.5f, 0.5f) ?? Visuals.StarSprite; } }
        internal static Sprite Dial { get { return Fx.Sprite("mcu_dial", 0.5f, 0.5f) ?? Fx.RingSprite; } }
        internal static Sprite Hex { get { return Fx.Sprite("mcu_hex", 0.5f, 0.5f) ?? Fx.RingSprite; } }
    }

    /// <summary>Shared geometry for the section's lightning and sky strikes.</summary>
    static class McuFx
    {
        /// <summary>A jagged electric beam between two points, rebuilt as a chain of beam segments.</summary>
        internal static void Bolt(Vector2 a, Vector2 b, float width, Color c, float life, int kinks = 7, float jag = 0.18f)
        {
            Vector2 along = b - a;
            float len = along.magnitude;
            if (len < 0.05f)
            {
                return;
            }

            // Unit perpendicular used to offset kinks sideways from the straight line.
            Vector2 perp = new Vector2(-along.y, along.x) / len;
            Fx.Beam(a, b, width * 3.5f, McuColors.A(c, c.a * 0.25f), life * 0.8f); // glow under the bolt

            Vector2 prev = a;
            for (int i = 1; i <= kinks; i++)
            {
                float t = (float)i / kinks;
                // The last kink is pinned to the end point so the chain always reaches the target.
                Vector2 p = i == kinks
                    ? b
                    : a + along * t + perp * (UnityEngine.Random.Range(-1f, 1f) * len * jag / Mathf.Sqrt(kinks));
                Fx.Beam(prev, p, width, c, life);
                Fx.Beam(prev, p, width * 0.4f, Color.white, life * 0.8f); // hot core
                prev = p;
            }
        }

        /// <summary>A strike from the top of the map down to <paramref name="at"/>: branches, flash, ring, sparks, jolt.</summary>
        internal static void SkyBolt(Vector2 at, float radius, Color c, bool big)
        {
            // Starts two units above the map top so the bolt enters from off screen.
            float sky = MapBounds.Top + 2f;
            Vector2 top = new Vector2(at.x + UnityEngine.Random.Range(-3f, 3f), sky);
            Bolt(top, at, big ? 0.55f : 0.35f, c, big ? 0.35f : 0.25f, big ? 10 : 7, 0.22f);
            if (big)
            {
                Bolt(top + new Vector2(UnityEngine.Random.Range(-2f, 2f), 0f), at, 0.25f, c, 0.3f, 8, 0.3f);
            }

            Fx.Flash(at, radius * 2.6f, McuColors.A(c, 0.9f), 0.25f);
            Fx.Ring(at, 0.3f, radius * 2f, McuColors.A(Color.white, 0.9f), 0.3f);
            Fx.Sparks(at, Vector2.up, 200f, big ? 22 : 12, 6f, 18f, c, 0.35f, 0.14f);
            Fx.Shake(Vector2.down * (big ? 1.6f : 0.9f));
        }
    }
}
