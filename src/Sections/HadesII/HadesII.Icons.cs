/*
 * Named sprites for the HadesII effects. Each property calls Fx.Sprite on every access, with a
 * name and a pivot, and falls back to a built-in glow, star or ring sprite when that lookup
 * returns null.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    internal static class HzSprites
    {
        internal static Sprite Heart { get { return Fx.Sprite("h2_heart", 0.5f, 0.5f) ?? Visuals.GlowSprite; } }
        internal static Sprite Snow { get { return Fx.Sprite("h2_snow", 0.5f, 0.5f) ?? Visuals.StarSprite; } }
        internal static Sprite IceBlock { get { return Fx.Sprite("h2_ice", 0.5f, 0.5f) ?? Visuals.GlowSprite; } }
        internal static Sprite Sun { get { return Fx.Sprite("h2_sun", 0.5f, 0.5f) ?? Visuals.StarSprite; } }
        internal static Sprite Eye { get { return Fx.Sprite("h2_eye", 0.5f, 0.5f) ?? Fx.RingSprite; } }
        /// <summary>
        /// Flame and blade use a low vertical pivot (0.2 and 0.1), so they grow from near their
        /// base rather than from their center.
        /// </summary>
        internal static Sprite Flame { get { return Fx.Sprite("h2_flame", 0.5f, 0.2f) ?? Visuals.GlowSprite; } }
        internal static Sprite Blade { get { return Fx.Sprite("h2_blade", 0.5f, 0.1f) ?? Visuals.StarSprite; } }
        internal static Sprite Wing { get { return Fx.Sprite("h2_wing", 0.5f, 0.5f) ?? Visuals.GlowSprite; } }
        internal static Sprite Shard { get { return Fx.Sprite("h2_shard", 0.5f, 0.5f) ?? Visuals.StarSprite; } }
        internal static Sprite CharmIcon { get { return Fx.Sprite("h2_charm", 0.5f, 0.5f) ?? Visuals.GlowSprite; } }
        internal static Sprite Sigil { get { return Fx.Sprite("h2_rift", 0.5f, 0.5f) ?? Fx.RingSprite; } }
        internal static Sprite Feather { get { return Fx.Sprite("h2_feather", 0.5f, 0.5f) ?? Visuals.GlowSprite; } }
        internal static Sprite Puff { get { return Fx.Sprite("h2_puff", 0.5f, 0.5f) ?? Visuals.GlowSprite; } }
    }
}
