/*
 * Builds one-shot visual and sound effects for the section's boons out of core Fx primitives
 * (beams, flashes, rings, sparks, drifting sprites, stars, shake) plus Sfx clips. Lightning draws
 * a jagged two-layer polyline with side forks; Bolt and VowBolt aim it from a randomized point
 * above the target. Feathers and Shards scatter sprites evenly around a full circle. Positions and
 * timings use UnityEngine.Random, so repeated calls look different. Veer keeps one static
 * timestamp that limits how often its sound plays.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Effects use core Fx and generated sprites only; no external art pipeline.
    internal static class HzFx
    {
        /// <summary>
        /// Splits a to b into roughly 1.3-unit segments, clamped to 3..18. Example: distance 13
        /// gives 10 segments, and distance 2 rounds to 2 and is raised to 3. Every segment is drawn
        /// twice: a wide translucent tinted glow that lasts a bit longer, then a thin white core.
        /// </summary>
        internal static void Lightning(Vector2 a, Vector2 b, Color color, float width, float life, int forks = 2)
        {
            Vector2 span = b - a;
            float dist = span.magnitude;
            // Very short spans draw nothing, which also keeps the division by dist on the next
            // line away from zero.
            if (dist < 0.05f) return;

            // Unit vector perpendicular to the bolt, used for sideways jitter and fork tilt.
            Vector2 across = new Vector2(-span.y, span.x) / dist;
            int segments = Mathf.Clamp(Mathf.RoundToInt(dist / 1.3f), 3, 18);

            Vector2 prev = a;
            List<Vector2> path = new List<Vector2> { a };
            for (int i = 1; i <= segments; i++)
            {
                Vector2 at = a + span * ((float)i / segments);
                if (i < segments)
                    at += across * Random.Range(-0.7f, 0.7f) * Mathf.Min(1f, dist / 6f);
                Fx.Beam(prev, at, width * 2.6f, HzColors.A(color, 0.35f), life * 1.2f);
                Fx.Beam(prev, at, width, Color.white, life);
                path.Add(at);
                prev = at;
            }

            // Short side forks, each with a kink partway along.
            for (int k = 0; k < forks && path.Count > 3; k++)
            {
                // The integer Range excludes its upper bound, so forks root at index 1 through
                // Count-3, never at either endpoint. Example: 11 points allow indices 1..8.
                Vector2 root = path[Random.Range(1, path.Count - 2)];
                // Forks lean along the main bolt but tilt randomly to either side.
                Vector2 dir = (span.normalized + across * Random.Range(-1.2f, 1.2f)).normalized;
                Vector2 kink = root + dir * Random.Range(1f, 2.2f) + across * Random.Range(-0.4f, 0.4f);
                Vector2 tip = kink + dir * Random.Range(0.8f, 1.8f);
                Fx.Beam(root, kink, width * 0.55f, HzColors.A(color, 0.85f), life * 0.8f);
                Fx.Beam(kink, tip, width * 0.4f, HzColors.A(color, 0.7f), life * 0.7f);
            }
        }

        // A point in the sky above the target, where a strike starts.
        private static Vector2 Sky(Vector2 at)
        {
            // Falls back to 16 units above if reading MapBounds throws. Otherwise it aims 2 above
            // the map top, kept between 9 and 22 units above the target. Example: target y 0 and
            // top 5 gives min(22, 7) = 7, raised to 9.
            float top = at.y + 16f;
            try { top = Mathf.Max(at.y + 9f, Mathf.Min(at.y + 22f, MapBounds.Top + 2f)); } catch { }
            return new Vector2(at.x + Random.Range(-2.5f, 2.5f), top);
        }

        // Standard state-application bolt.
        internal static void Bolt(Vector2 at)
        {
            Vector2 high = Sky(at);
            Lightning(high, at, HzColors.Gold, 0.24f, 0.2f, 2);
            Fx.Flash(at, 3.2f, HzColors.A(HzColors.Bolt, 0.9f), 0.16f);
            Fx.Ring(at, 0.3f, 2.6f, HzColors.Gold, 0.25f);
            Fx.Sparks(at, Vector2.up, 200f, 10, 5f, 14f, HzColors.Gold, 0.3f, 0.12f);
            Fx.Shake(Vector2.down * 0.35f);
            global::CrossverseCards.Util.Sfx.Play("h2_bolt", 0.6f, Random.Range(0.92f, 1.08f));
        }

        // 2xVow: heavier two-from-above strike with an Eye mark and a feather burst.
        internal static void VowBolt(Vector2 at, float size)
        {
            // Caller size is clamped so the effect scale stays between 0.8x and 2x.
            float s = Mathf.Clamp(size, 0.8f, 2f);
            Vector2 high = Sky(at);
            Lightning(high, at, HzColors.Violet, 0.42f * s, 0.28f, 3);
            // The second, thinner gold bolt starts 1.2 units right of the first, so the two
            // converge on the target.
            Lightning(high + Vector2.right * 1.2f, at, HzColors.Gold, 0.26f * s, 0.24f, 2);
            Fx.Flash(at, 4.4f * s, HzColors.A(HzColors.Gold, 0.9f), 0.2f);
            Fx.Ring(at, 0.4f, 4.2f * s, HzColors.Violet, 0.35f);
            Fx.Ring(at, 0.2f, 3f * s, HzColors.Gold, 0.3f);
            Sprite eye = HzSprites.Eye;
            // The eye mark is skipped when its sprite is unavailable; the rest of the strike still
            // plays.
            if (eye != null)
                Fx.Spawn(eye, at, Random.Range(0f, 360f), 1.2f, 3.2f * s, HzColors.A(Color.white, 0.9f), 0.35f, 18);
            Feathers(at, 6, 0.55f);
            Fx.Sparks(at, Vector2.up, 360f, 18, 6f, 16f, HzColors.Gold, 0.35f, 0.14f);
            Fx.Shake(Vector2.down * 0.8f);
            global::CrossverseCards.Util.Sfx.Play("h2_vow", 0.85f, Random.Range(0.95f, 1.05f));
        }

        private static void Feathers(Vector2 at, int n, float size)
        {
            Sprite feather = HzSprites.Feather;
            for (int i = 0; i < n; i++)
            {
                // Angles are evenly spaced with ±15° jitter. Example: n = 6 places feathers near
                // 0°, 60°, 120° and so on.
                float a = i * (360f / n) + Random.Range(-15f, 15f);
                Vector2 drift = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * Random.Range(3f, 6f);
                Fx.Drift(feather, at, drift, size * Random.Range(0.8f, 1.2f), Color.white, 0.6f, Random.Range(-200f, 200f));
            }
        }

        // A Hermes dash lighting an Echo up.
        internal static void Echo(Vector2 at)
        {
            Fx.Flash(at, 2.8f, HzColors.A(HzColors.Violet, 0.8f), 0.18f);
            Fx.Ring(at, 0.3f, 2.6f, HzColors.Violet, 0.3f);
            Fx.Ring(at, 0.2f, 1.8f, HzColors.Peacock, 0.26f);
            Sprite eye = HzSprites.Eye;
            if (eye != null)
                Fx.Spawn(eye, at, Random.Range(0f, 360f), 0.8f, 2.2f, HzColors.A(Color.white, 0.85f), 0.3f, 18);
            Feathers(at, 4, 0.45f);
            global::CrossverseCards.Util.Sfx.Play("h2_echo", 0.6f, Random.Range(0.95f, 1.08f));
        }

        // Poseidon's shot: a burst of spray, an expanding wave, and forward splashing streaks.
        internal static void Splash(Vector2 at, Vector2 dir, float radius)
        {
            // A zero or near-zero direction falls back to right, so Normalize never works on a
            // zero vector.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.right;
            dir.Normalize();
            // Radius is floored at 1 so small splashes stay visible.
            float r = Mathf.Max(1f, radius);
            Fx.Flash(at, r * 1.1f, HzColors.A(HzColors.Sea, 0.7f), 0.18f);
            Fx.Ring(at, 0.3f, r * 1.2f, HzColors.Foam, 0.3f);
            Fx.Ring(at, 0.2f, r * 0.85f, HzColors.Sea, 0.35f);
            Fx.Sparks(at, dir, 90f, 16, 6f, 18f, HzColors.Foam, 0.4f, 0.14f);
            Fx.Sparks(at, dir, 120f, 10, 4f, 10f, HzColors.Sea, 0.45f, 0.18f);
            Vector2 side = new Vector2(-dir.y, dir.x);
            for (int k = 0; k < 5; k++) // forward-sweeping jet of foam streaks
            {
                // spread runs 0, 0.25, 0.5, 0.75, 1. It places the five streaks across 2.2 units
                // centred on the hit, starting 0.6 units behind it. Streak length is 1.4 at the
                // edges and 2.2 in the middle, following the sine.
                float spread = k / 4f;
                Vector2 from = at - dir * 0.6f + side * (spread - 0.5f) * 2.2f;
                Vector2 to = from + dir * (1.4f + 0.8f * Mathf.Sin(spread * Mathf.PI));
                Fx.Beam(from, to, 0.14f, HzColors.A(HzColors.Foam, 0.75f), 0.22f);
            }
            global::CrossverseCards.Util.Sfx.Play("h2_splash", 0.6f, Random.Range(0.92f, 1.08f));
        }

        // The shared hit-burst for Hephaestus's cinders.
        internal static void Blast(Vector2 at, float radius)
        {
            float r = Mathf.Max(1f, radius);
            Fx.Flash(at, r * 1.9f, HzColors.A(HzColors.Lava, 0.9f), 0.22f);
            Fx.Flash(at, r * 1.1f, HzColors.A(Color.white, 0.8f), 0.12f);
            Fx.Ring(at, 0.4f, r * 2f, HzColors.Lava, 0.32f);
            Fx.Ring(at, 0.3f, r * 1.5f, HzColors.Bronze, 0.3f);
            Fx.Sparks(at, Vector2.up, 360f, 22, 6f, 18f, HzColors.Lava, 0.45f, 0.16f);
            Fx.Sparks(at, Vector2.up, 140f, 12, 4f, 10f, HzColors.Gold, 0.6f, 0.12f);
            Sprite puff = HzSprites.Puff;
            for (int i = 0; i < 6; i++)
            {
                // Puffs drift in a random direction with a constant 2-unit upward bias, so the
                // smoke tends to rise.
                Vector2 drift = Random.insideUnitCircle * 3f + Vector2.up * 2f;
                Fx.Drift(puff, at + Random.insideUnitCircle * r * 0.4f, drift, r * 0.45f,
                    new Color(0.35f, 0.28f, 0.26f, 0.7f), 0.6f, Random.Range(-90f, 90f), 12);
            }
            Fx.Star(at, r * 0.9f, HzColors.Gold, 0.22f);
            Fx.Shake(Vector2.up * 0.9f);
            global::CrossverseCards.Util.Sfx.Play("h2_blast", 0.85f, Random.Range(0.93f, 1.06f));
        }

        // Poseidon's Geyser: a vertical surge - foam rising in a column around a low foamy burst.
        internal static void Geyser(Vector2 at, float radius)
        {
            float r = Mathf.Max(1f, radius);
            Fx.Flash(at, r * 1.8f, HzColors.A(HzColors.Sea, 0.75f), 0.22f);
            Fx.Flash(at + Vector2.up * 1.5f, r * 1.3f, HzColors.A(HzColors.Lava, 0.6f), 0.18f);
            Fx.Ring(at, 0.4f, r * 2f, HzColors.Foam, 0.35f);
            Fx.Ring(at, 0.3f, r * 1.4f, HzColors.Lava, 0.3f);
            Sprite puff = HzSprites.Puff;
            for (int i = 0; i < 14; i++) // a column of spray climbing skyward
            {
                // Puffs start spread ±0.45r horizontally near the ground and drift up 9 to 18
                // units, forming a column.
                Vector2 from = at + new Vector2(Random.Range(-r * 0.45f, r * 0.45f), Random.Range(-0.3f, 0.6f));
                Vector2 drift = new Vector2(Random.Range(-1.5f, 1.5f), Random.Range(9f, 18f));
                Fx.Drift(puff, from, drift, Random.Range(0.8f, 1.5f),
                    HzColors.A(HzColors.Steam, 0.8f), Random.Range(0.45f, 0.75f), Random.Range(-60f, 60f), 14);
            }
            Fx.Sparks(at, Vector2.up, 50f, 18, 10f, 24f, HzColors.Foam, 0.45f, 0.14f);
            Fx.Sparks(at, Vector2.up, 70f, 10, 8f, 18f, HzColors.Lava, 0.4f, 0.12f);
            Fx.Shake(Vector2.up * 1.1f);
            global::CrossverseCards.Util.Sfx.Play("h2_geyser", 0.9f, Random.Range(0.95f, 1.05f));
        }

        // Freeze bloom: a flash, an expanding ring, and a quick outward scatter of shards.
        internal static void Freeze(Vector2 at)
        {
            Fx.Flash(at, 3.8f, HzColors.A(HzColors.Ice, 0.9f), 0.2f);
            Fx.Ring(at, 0.3f, 3.6f, HzColors.Ice, 0.3f);
            Shards(at, 10, Color.white);
            Fx.Sparks(at, Vector2.up, 360f, 14, 5f, 12f, Color.white, 0.3f, 0.1f);
            Fx.Shake(Vector2.up * 0.5f);
            global::CrossverseCards.Util.Sfx.Play("h2_freeze", 0.8f, Random.Range(0.95f, 1.08f));
        }

        private static void Shards(Vector2 at, int n, Color tint)
        {
            Sprite shard = HzSprites.Shard;
            for (int i = 0; i < n; i++)
            {
                float a = i * (360f / n) + Random.Range(-12f, 12f);
                Vector2 drift = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * Random.Range(7f, 13f);
                Fx.Drift(shard, at, drift, Random.Range(0.35f, 0.6f), tint, 0.5f, Random.Range(-400f, 400f), 18);
            }
        }

        // Hitting a chilled target with a fireball: a frostfire cloud bursting outward.
        internal static void Detonate(Vector2 at, float damage)
        {
            // Scale grows with damage. Example: 0 damage gives 0.8, 40 gives 1.3, and 80 or more
            // is capped at 1.8.
            float s = Mathf.Clamp(0.8f + damage / 80f, 0.8f, 1.8f);
            Fx.Flash(at, 4.4f * s, HzColors.A(HzColors.Frostfire, 0.9f), 0.24f);
            Fx.Flash(at, 2.6f * s, HzColors.A(HzColors.Flame, 0.8f), 0.18f);
            Fx.Ring(at, 0.4f, 4.4f * s, HzColors.Ice, 0.35f);
            Fx.Ring(at, 0.3f, 3.2f * s, HzColors.Flame, 0.3f);
            Shards(at, 12, new Color(0.8f, 0.9f, 1f));
            Sprite flame = HzSprites.Flame;
            for (int i = 0; i < 8; i++) // an alternating frostfire ring
            {
                float a = i * 45f + Random.Range(-10f, 10f);
                Vector2 drift = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * Random.Range(5f, 9f);
                // Flames sit about 45° apart and alternate colours: even indices use Frostfire,
                // odd ones Flame.
                Fx.Drift(flame, at, drift, Random.Range(0.5f, 0.8f), i % 2 == 0 ? HzColors.Frostfire : HzColors.Flame, 0.45f, 0f);
            }
            Fx.Sparks(at, Vector2.up, 360f, 20, 6f, 16f, HzColors.Flame, 0.4f, 0.14f);
            Fx.Shake(Vector2.up * 1f);
            global::CrossverseCards.Util.Sfx.Play("h2_detonate", 0.9f, Random.Range(0.95f, 1.05f));
        }

        internal static void Veer(Vector2 at)
        {
            Fx.Star(at, 1.3f, HzColors.Sun, 0.2f);
            Fx.Ring(at, 0.2f, 1.1f, HzColors.A(HzColors.Sun, 0.8f), 0.2f);
            // The star and ring always show, but the sound plays at most once per 0.12 seconds
            // across all calls, so bursts of veered bullets don't stack it.
            if (Time.time - lastVeerSound < 0.12f) return;
            lastVeerSound = Time.time;
            global::CrossverseCards.Util.Sfx.Play("h2_veer", 0.45f, Random.Range(0.95f, 1.1f));
        }

        /// <summary>
        /// Starts far in the past so the first Veer call always plays its sound.
        /// </summary>
        static float lastVeerSound = -9f;
    }
}
