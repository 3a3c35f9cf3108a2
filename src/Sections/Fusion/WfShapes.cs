/*
 * WfUtil gathers the small helpers the shapes share: owner-gated hits and enemy and aim lookups
 * passed on to CxNet and CxAim, terrain casts, 2D vector math, and sprite creation registered with
 * WfLive. WfStrip draws a polyline as up to three stretched sprite layers per segment (glow, body,
 * core). It keeps those renderers in per-layer lists, reuses them across Draw calls, and hides any
 * left over. Destroy releases every pooled renderer.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    internal static class WfUtil
    {
        internal static void Hit(WfShot s, Player target, Vector2 dir, float damage, Vector2 launch, float flying = 0.3f)
        {
            // Damage is only sent from the shot's owner, and a null target is ignored.
            if (!s.IsOwner || target == null) return;
            CxNet.Hit(s.P, target, dir, damage, launch, flying);
        }

        internal static List<Player> Enemies(Player owner)
        {
            return CxNet.Enemies(owner);
        }

        internal static Player Nearest(Player owner, Vector2 from, float range, bool sight)
        {
            return CxAim.Nearest(owner, from, range, sight);
        }

        internal static float Clip(Vector2 from, Vector2 dir, float max)
        {
            return Technique.CastTerrain(from, dir, max, out _);
        }

        /// <summary>
        /// Positive degrees rotate counterclockwise, so rotating (1,0) by 90 gives (0,1).
        /// </summary>
        internal static Vector2 Rotate(Vector2 v, float deg)
        {
            var r = deg * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        internal static float Angle(Vector2 v)
        {
            return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
        }

        internal static SpriteRenderer Make(string name, Sprite sprite, Color color, int order)
        {
            // Registering each sprite with WfLive puts it in the same tracking as the shape
            // objects.
            var r = Fx.MakeSprite("XV_Wf" + name, sprite, color, order, null);
            WfLive.Add(r.gameObject);
            return r;
        }

        private static Sprite crowA;
        private static Sprite crowB;

        /// <summary>
        /// The crow sprites are cached after the first lookup. Crescent is looked up on every read,
        /// falling back to cx_arc and then the glow sprite.
        /// </summary>
        internal static Sprite CrowA => crowA != null ? crowA : (crowA = Named("wf_crow_a", Visuals.StarSprite));
        internal static Sprite CrowB => crowB != null ? crowB : (crowB = Named("wf_crow_b", Visuals.StarSprite));
        internal static Sprite Crescent => Named("wf_crescent", Named("cx_arc", Visuals.GlowSprite));

        internal static Vector2 Ahead(Vector2 origin, Vector2 dir, float offset)
        {
            var clipped = Technique.CastTerrain(origin, dir, offset + 0.1f, out _);
            // The point stays 0.08 short of terrain and never goes behind the origin. For example,
            // with offset 0.5 and a wall at 0.3, it lands 0.22 ahead, and with a wall within 0.08
            // it stays at the origin.
            return origin + dir * Mathf.Max(0f, Mathf.Min(offset, clipped - 0.08f));
        }

        private static Sprite Named(string name, Sprite fallback)
        {
            var s = Fx.Sprite(name, 0.5f, 0.5f);
            return s != null ? s : fallback;
        }

        internal static void Face(Transform t, Vector2 at, Vector2 dir, float size)
        {
            t.position = new Vector3(at.x, at.y, 0f);
            t.rotation = Quaternion.Euler(0f, 0f, Angle(dir));
            // The vertical scale is mirrored when facing left, so a sprite rotated past 90 degrees
            // is not drawn upside down.
            t.localScale = new Vector3(size, dir.x < 0f ? -size : size, 1f);
        }
    }

    internal sealed class WfStrip
    {
        private readonly Color body;
        private readonly Color core;
        private readonly int order;
        private readonly bool glow;
        private readonly List<SpriteRenderer> cores = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> bodies = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> glows = new List<SpriteRenderer>();

        internal WfStrip(Color body, Color core, int order = 16, bool glow = true)
        {
            this.body = body;
            this.core = core;
            this.order = order;
            this.glow = glow;
        }

        private SpriteRenderer Get(List<SpriteRenderer> list, int i, string name, int ord, Sprite sprite = null)
        {
            // Lists grow lazily up to index i. New renderers start white and get their colour in
            // Draw.
            while (list.Count <= i)
                list.Add(WfUtil.Make(name, sprite ?? CxSprites.SolidBeam, Color.white, ord));
            return list[i];
        }

        internal void Draw(IList<Vector2> pts, int count, float width, float alpha)
        {
            // The number of segments is count - 1, so a count of 0 or 1 draws nothing and hides
            // every pooled renderer.
            var last = Mathf.Max(0, count - 1);
            for (int i = 0; i < last; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                // Extend each segment a little so joints overlap.
                var d = b - a;
                var len = d.magnitude;
                if (len > 0.0001f)
                {
                    // Each end is pushed out by the smaller of a quarter width and 0.06. For
                    // example, a width of 0.2 extends each end by 0.05.
                    var x = d / len * Mathf.Min(width * 0.25f, 0.06f);
                    a -= x;
                    b += x;
                }
                if (glow)
                {
                    var g = Get(glows, i, "Glow", order - 1, Fx.BeamSprite);
                    // Renderers are disabled rather than destroyed when nearly transparent, so a
                    // later Draw can reuse them.
                    g.enabled = alpha > 0.01f;
                    Fx.Stretch(g, a, b, width * 1.5f);
                    g.color = WfColors.A(body, 0.3f * alpha);
                }
                var beam = Get(bodies, i, "Body", order);
                beam.enabled = alpha > 0.01f;
                Fx.Stretch(beam, a, b, width);
                beam.color = WfColors.A(body, alpha);
                var c = Get(cores, i, "Core", order + 1);
                c.enabled = alpha > 0.01f;
                Fx.Stretch(c, a, b, width * 0.42f);
                c.color = WfColors.A(core, alpha);
            }
            // Bodies and cores are created together and hidden together. Glows are handled in
            // their own loop because a strip built without glow has none.
            for (int i = last; i < bodies.Count; i++)
            {
                bodies[i].enabled = false;
                cores[i].enabled = false;
            }
            for (int i = last; i < glows.Count; i++) glows[i].enabled = false;
        }

        internal void Destroy()
        {
            foreach (var list in new[] { cores, bodies, glows })
            {
                foreach (var r in list)
                    if (r != null) Object.Destroy(r.gameObject);
                // Clearing the lists after destroying means a later Draw would build fresh
                // renderers instead of touching destroyed ones.
                list.Clear();
            }
        }
    }
}
