/*
 * Creates short-lived world-space effects: flashes, rings, stars, sparks, drifting and spinning
 * sprites, and beams between two points. Art comes from PNGs embedded as
 * CrossverseCards.Fx.<name>.png, decoded once and cached, or from two textures generated in code
 * on first use. Each effect is a new sprite object made through MakeSprite, placed and scaled
 * here, then handed to an animating component such as FxSprite, which grows, fades and destroys
 * its object. Every object and sprite name given here starts with XV_, a prefix
 * BodyVisibility.IsModVisual excludes from body detection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CrossverseCards.Core
{
    internal static class Fx
    {
        /// <summary>
        /// Sprites cached per texture name and pivot, since one texture may be cut with different
        /// pivots.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Names whose resource was absent or failed to decode, so later calls return null without
        /// reloading or logging again.
        /// </summary>
        private static readonly HashSet<string> MissingTextures = new HashSet<string>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        internal static Sprite Sprite(string name, float pivotX = 0.5f, float pivotY = 0.5f)
        {
            // Joining both pivots into the key means the same texture with pivot (0, 0.5) and
            // (0.5, 0) yields two separate sprites.
            string key = name + "|" + pivotX + "|" + pivotY;
            Sprite cached;
            // The null test also catches cached sprites Unity has since destroyed.
            if (Sprites.TryGetValue(key, out cached) && cached != null) return cached;
            Texture2D tex = Fx.Texture(name);
            if (tex == null) return null;
            // Pixels per unit equals the texture width, so every sprite is one world unit wide; a
            // 256×64 texture gives a 1×0.25 unit sprite.
            cached = UnityEngine.Sprite.Create(
                tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(pivotX, pivotY), tex.width);
            cached.name = "XV_" + name;
            Sprites[key] = cached;
            return cached;
        }

        internal static Texture2D Texture(string name)
        {
            Texture2D cached;
            if (Textures.TryGetValue(name, out cached) && cached != null) return cached;
            if (MissingTextures.Contains(name)) return null;
            cached = LoadTexture("CrossverseCards.Fx." + name + ".png");
            if (cached == null)
            {
                MissingTextures.Add(name);
                return null;
            }
            Textures[name] = cached;
            return cached;
        }

        internal static Sprite StripSprite(string name, out bool vertical)
        {
            vertical = false;
            Texture2D tex = Texture(name);
            if (tex == null) return null;
            // Taller than wide means the strip runs along +y and is bound at its bottom centre.
            vertical = tex.height > tex.width;
            // A strip along +x keeps the bind point at its left (-x) end.
            return vertical ? Sprite(name, 0.5f, 0f) : Sprite(name, 0f, 0.5f);
        }

        internal static void PlaceStrip(SpriteRenderer sr, bool vertical, Vector2 a, Vector2 b, float width)
        {
            if (sr == null || sr.sprite == null) return;
            Vector2 d = b - a;
            // Length is floored at 0.01 and native sizes at 0.001 so coincident points or a tiny
            // sprite never yield zero or infinite scale.
            float len = Mathf.Max(0.01f, d.magnitude);
            Vector2 native = sr.sprite.bounds.size;
            float deg = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            sr.transform.position = new Vector3(a.x, a.y, 0f);
            // The vertical sprite's long axis is +y, so it turns 90° less than the a-to-b angle;
            // scale divides by native size so the result spans exactly width by len, e.g. native
            // 0.25×1, len 3, width 0.5 gives scale (2, 3).
            if (vertical)
            {
                sr.transform.rotation = Quaternion.Euler(0f, 0f, deg - 90f);
                sr.transform.localScale = new Vector3(
                    width / Mathf.Max(0.001f, native.x), len / Mathf.Max(0.001f, native.y), 1f);
            }
            else
            {
                sr.transform.rotation = Quaternion.Euler(0f, 0f, deg);
                sr.transform.localScale = new Vector3(
                    len / Mathf.Max(0.001f, native.x), width / Mathf.Max(0.001f, native.y), 1f);
            }
        }

        internal static void Spark(Vector2 at, Vector2 velocity, float size,
            Color color, float life, int order = 17)
        {
            // Uses the shared dot sprite at sorting order 17 by default; FxSpark takes over its
            // motion and lifetime.
            SpriteRenderer sr = MakeSprite("XV_Spark", CrossverseCards.Util.Visuals.DotSprite,
                color, order);
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.gameObject.AddComponent<FxSpark>().Init(sr, velocity, size, color, life);
        }

        internal static void Sparks(Vector2 at, Vector2 dir, float spread, int count,
            float speedMin, float speedMax, Color color, float life, float size = 0.12f)
        {
            // A near-zero dir aims straight up (90°).
            float baseAngle = dir.sqrMagnitude > 0.0001f
                ? Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg : 90f;
            for (int i = 0; i < count; i++)
            {
                // spread is the full cone in degrees, each spark deviating by up to half of it;
                // dir (1,0) with spread 60 gives angles from -30 to 30.
                float a = (baseAngle + UnityEngine.Random.Range(-spread, spread) * 0.5f)
                    * Mathf.Deg2Rad;
                Vector2 v = new Vector2(Mathf.Cos(a), Mathf.Sin(a))
                    * UnityEngine.Random.Range(speedMin, speedMax);
                // Size varies by 0.7 to 1.3 and life by 0.7 to 1.2 per spark.
                Spark(at, v, size * UnityEngine.Random.Range(0.7f, 1.3f), color,
                    life * UnityEngine.Random.Range(0.7f, 1.2f));
            }
        }

        internal static void Shake(Vector2 dirForce)
        {
            // Any failure in the game's screen-shake call is swallowed so an effect never throws.
            try { GamefeelManager.GameFeel(dirForce); }
            catch { }
        }

        internal static Texture2D LoadTexture(string resource)
        {
            using (Stream s = typeof(Fx).Assembly.GetManifestResourceStream(resource))
            {
                if (s == null)
                {
                    Plugin.Log?.LogWarning("Missing resource '" + resource + "'.");
                    return null;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // size, and a false result yields null.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, ms.ToArray())) return null;
                    // Clamp keeps bilinear sampling from wrapping to the opposite edge at sprite
                    // borders.
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    return tex;
                }
            }
        }

        private static Sprite beamSprite;
        private static Sprite ringSprite;

        internal static Sprite BeamSprite
        {
            get
            {
                if (beamSprite != null) return beamSprite;
                const int w = 64, h = 64;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                // Alpha depends only on xi, which is written as the row, so the beam is uniform
                // along its length and fades across its width. u is 0 at the centre row and 1 at
                // the edges; e.g. u 0.5 gives core 0 and glow 0.3, so alpha 0.3²×1.6 = 0.144.
                for (int xi = 0; xi < w; xi++)
                {
                    float u = Mathf.Abs((xi + 0.5f) / w - 0.5f) * 2f;
                    float core = Mathf.Clamp01(1f - u / 0.35f);
                    float glow = Mathf.Clamp01(1f - u) * 0.6f;
                    float a = Mathf.Clamp01(Mathf.Max(core, glow * glow * 1.6f));
                    Color c = new Color(1f, 1f, 1f, a);
                    for (int y = 0; y < h; y++) t.SetPixel(y, xi, c);
                }
                t.Apply();
                // A left-centre pivot at 64 pixels per unit gives a 1×1 unit sprite whose x scale
                // equals beam length, as Stretch expects.
                beamSprite = UnityEngine.Sprite.Create(
                    t, new Rect(0f, 0f, w, h), new Vector2(0f, 0.5f), w);
                beamSprite.name = "XV_Beam";
                return beamSprite;
            }
        }

        internal static Sprite RingSprite
        {
            get
            {
                if (ringSprite != null) return ringSprite;
                const int size = 128;
                Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                float c = (size - 1) * 0.5f;
                for (int yi = 0; yi < size; yi++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float r = Mathf.Sqrt((x - c) * (x - c) + (yi - c) * (yi - c)) / c;
                        float line = Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.06f);
                        float glow = Mathf.Clamp01(1f - Mathf.Abs(r - 0.88f) / 0.20f) * 0.35f;
                        t.SetPixel(x, yi, new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(line, glow))));
                    }
                }
                t.Apply();
                // One unit across, so the scales passed to Ring are the ring's diameter in world
                // units.
                ringSprite = UnityEngine.Sprite.Create(
                    t, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
                ringSprite.name = "XV_Ring";
                return ringSprite;
            }
        }

        internal static SpriteRenderer MakeSprite(string name, Sprite sprite, Color color,
            int order = 14, Transform parent = null)
        {
            return CrossverseCards.Util.Visuals.MakeWorldSprite(
                name, parent, sprite, color, 0, order);
        }

        internal static void Flash(Vector2 at, float size, Color color, float life = 0.16f)
        {
            // Grows from 40% to full size on sorting order 13.
            Spawn(CrossverseCards.Util.Visuals.GlowSprite, at, 0f,
                size * 0.4f, size, color, life, 13);
        }

        internal static void Ring(Vector2 at, float from, float to, Color color, float life = 0.3f)
        {
            Spawn(RingSprite, at, 0f, from, to, color, life, 13);
        }

        internal static void Star(Vector2 at, float size, Color color, float life = 0.3f)
        {
            // Random rotation up to 90°, growing from 30% to full size on order 15.
            Spawn(CrossverseCards.Util.Visuals.StarSprite,
                at, UnityEngine.Random.Range(0f, 90f), size * 0.3f, size, color, life, 15);
        }

        internal static FxSprite Spawn(Sprite sprite, Vector2 at, float angle,
            float fromScale, float toScale, Color color, float life, int order)
        {
            // A missing sprite returns null, so callers must handle a null FxSprite.
            if (sprite == null) return null;
            SpriteRenderer sr = MakeSprite("XV_Fx", sprite, color, order);
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            FxSprite fx = sr.gameObject.AddComponent<FxSprite>();
            fx.Init(sr, fromScale, toScale, color, life);
            return fx;
        }

        internal static void Drift(Sprite sprite, Vector2 at, Vector2 velocity,
            float size, Color color, float life, float spin, int order = 15)
        {
            if (sprite == null) return;
            SpriteRenderer sr = MakeSprite("XV_Drift", sprite, color, order);
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.transform.localScale = new Vector3(size, size, 1f);
            sr.gameObject.AddComponent<FxDrift>().Init(sr, velocity, size, color, life, spin);
        }

        internal static void Spinner(Sprite sprite, Vector2 at, float size,
            Color color, float life, float degPerSec, int order = 16)
        {
            if (sprite == null) return;
            SpriteRenderer sr = MakeSprite("XV_Spinner", sprite, color, order);
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.gameObject.AddComponent<FxSpinner>().Init(sr, size, color, life, degPerSec);
        }

        internal static void Beam(Vector2 a, Vector2 b, float width, Color color, float life)
        {
            Vector2 d = b - a;
            // Beams shorter than 0.01 units are skipped.
            if (d.magnitude < 0.01f) return;
            SpriteRenderer sr = MakeSprite("XV_Beam", BeamSprite, color, 16);
            Stretch(sr, a, b, width);
            sr.gameObject.AddComponent<FxBeam>().Init(sr, width, color, life);
        }

        /// <summary>
        /// Assumes a 1×1 unit sprite pivoted at its left centre, like BeamSprite: x scale becomes
        /// the a-to-b length and y scale the width.
        /// </summary>
        internal static void Stretch(SpriteRenderer sr, Vector2 a, Vector2 b, float width)
        {
            Vector2 d = b - a;
            float len = Mathf.Max(0.01f, d.magnitude);
            sr.transform.position = new Vector3(a.x, a.y, 0f);
            sr.transform.rotation = Quaternion.Euler(
                0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            sr.transform.localScale = new Vector3(len, width, 1f);
        }
    }

    public class FxSprite : MonoBehaviour
    {
        private SpriteRenderer sr;
        private float from;
        private float to;
        private float life;
        private float age;
        private Color color;

        internal void Init(SpriteRenderer r, float fromScale, float toScale, Color c, float lifetime)
        {
            sr = r;
            from = fromScale;
            to = toScale;
            color = c;
            // Floored at 0.02 so Apply never divides by zero.
            life = Mathf.Max(0.02f, lifetime);
            // Applied once in Init so the first rendered frame already shows the start scale and
            // colour.
            Apply();
        }

        private void Update()
        {
            // Scaled deltaTime, so effects freeze while Time.timeScale is 0.
            age += Time.deltaTime;
            // Destroys itself when its time is up or its renderer is gone.
            if (age >= life || sr == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            if (sr == null) return;
            float t = age / life;
            // Scale eases out as 1-(1-t)² and alpha falls as 1-t²; e.g. at t 0.5, going from 0.4
            // to 1, scale is 0.85 and alpha is 75% of the start.
            float eased = Mathf.Lerp(from, to, 1f - (1f - t) * (1f - t));
            transform.localScale = new Vector3(eased, eased, 1f);
            Color c = color;
            c.a = color.a * (1f - t * t);
            sr.color = c;
        }
    }
}
