using CrossverseCards.Core;
using UnityEngine;

namespace CrossverseCards.Util
{
    /// <summary>
    /// White procedural sprites, one world unit wide and tinted through SpriteRenderer.color, and
    /// the helper that puts a sprite into the world.
    /// </summary>
    internal static class Visuals
    {
        private const int Size = 64;
        private static Sprite dot, glow, star;

        /// <summary>A solid disc with a one-pixel soft edge.</summary>
        internal static Sprite DotSprite
        {
            get
            {
                if (dot != null) return dot;
                return dot = Make("XV_Dot", r => Mathf.Clamp01((1f - r) * Size * 0.5f));
            }
        }

        /// <summary>A soft round glow, brightest at the centre and fading to nothing at the rim.</summary>
        internal static Sprite GlowSprite
        {
            get
            {
                if (glow != null) return glow;
                return glow = Make("XV_Glow", r => { float a = Mathf.Clamp01(1f - r); return a * a; });
            }
        }

        /// <summary>A four-pointed star, its points along the axes.</summary>
        internal static Sprite StarSprite
        {
            get
            {
                if (star != null) return star;
                Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                float c = (Size - 1) * 0.5f;
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float u = (x - c) / c, v = (y - c) / c;
                        float r = Mathf.Sqrt(u * u + v * v);
                        // The outline reaches the rim along the axes and pulls in to 0.22 between
                        // the points.
                        float edge = 0.22f + 0.78f * Mathf.Pow(Mathf.Abs(Mathf.Cos(2f * Mathf.Atan2(v, u))), 8f);
                        float a = Mathf.Clamp01((edge - r) * c);
                        t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }
                // The "XV_" prefix makes BodyVisibility treat it as an effect.
                return star = ProcSprites.Make(t, new Vector2(0.5f, 0.5f), "XV_Star");
            }
        }

        /// <summary>
        /// A new GameObject with a SpriteRenderer showing the sprite in the colour, on the sorting
        /// layer and at the sorting order given, under parent when there is one.
        /// </summary>
        internal static SpriteRenderer MakeWorldSprite(string name, Transform parent, Sprite sprite,
            Color color, int sortingLayerID, int order)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = color;
            sr.sortingLayerID = sortingLayerID;
            sr.sortingOrder = order;
            return sr;
        }

        // Alpha as a function of the distance from the centre, 1 at the rim.
        private static Sprite Make(string name, System.Func<float, float> alpha)
        {
            Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            float c = (Size - 1) * 0.5f;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(r)));
                }
            }
            return ProcSprites.Make(t, new Vector2(0.5f, 0.5f), name);
        }
    }
}
