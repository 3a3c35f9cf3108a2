/*
 * Supplies the visual pieces for the Star Wars cards: sprite lookups with fallbacks, a blade
 * drawer, a travelling bolt, an above-head gauge display and a jittering zigzag line. SwBlade and
 * SwZigzag are plain classes that own their sprite objects, so the caller must Draw them each
 * frame and Destroy them when finished. SwBolt and SwHud are components that Unity drives through
 * Update and LateUpdate. Each frame a bolt checks terrain before enemies, and only the copy whose
 * owner is local deals damage. SwHud rescans the player's components for gauges every half second
 * and grows its dot pool to fit.
 */
using System.Collections.Generic;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// Sprites for the Star Wars cards, each falling back to a built-in sprite if its picture fails to load.
    /// </summary>
    internal static class SwSprites
    {
        /// <summary>
        /// Each getter calls Fx.Sprite again on every read. When that call returns null, the ??
        /// operator hands back the built-in sprite instead.
        /// </summary>
        internal static Sprite Hilt   { get { return CrossverseCards.Core.Fx.Sprite("sw_hilt", 1f, 0.5f) ?? Fx.BeamSprite; } }
        internal static Sprite Grenade { get { return CrossverseCards.Core.Fx.Sprite("sw_grenade", 0.5f, 0.5f) ?? Visuals.DotSprite; } }
        internal static Sprite Arc    { get { return CrossverseCards.Core.Fx.Sprite("sw_arc", 0.5f, 0.5f) ?? Fx.RingSprite; } }
        internal static Sprite Flame  { get { return CrossverseCards.Core.Fx.Sprite("sw_flame", 0.5f, 1f) ?? Visuals.GlowSprite; } }
        /// <summary>
        /// These three have no picture of their own and pass straight through to the built-in
        /// sprites.
        /// </summary>
        internal static Sprite Glow   { get { return Visuals.GlowSprite; } }
        internal static Sprite Ring   { get { return Fx.RingSprite; } }
        internal static Sprite Beam   { get { return Fx.BeamSprite; } }
    }

    /// <summary>
    /// One beam (a bright glow under a white core, a tip glow and an optional hilt). Purely visual.
    /// </summary>
    internal sealed class SwBlade
    {
        /// <summary>
        /// Glow and core share the beam sprite. Hilt stays null when the blade is built without
        /// one, so every method checks it before use.
        /// </summary>
        private readonly SpriteRenderer glow, core, tip, hilt;

        /// <summary>
        /// Order is the base sorting order: glow draws at order, core and tip one above it, and the
        /// hilt two above so it covers the blade. Blade pieces start as Color.clear, so they stay
        /// invisible until the first Draw, while the hilt starts white.
        /// </summary>
        internal SwBlade(int order, bool withHilt)
        {
            glow = Fx.MakeSprite("XV_SwBladeGlow", SwSprites.Beam, Color.clear, order, null);
            core = Fx.MakeSprite("XV_SwBladeCore", SwSprites.Beam, Color.clear, order + 1, null);
            tip = Fx.MakeSprite("XV_SwBladeTip", SwSprites.Glow, Color.clear, order + 1, null);
            if (withHilt) hilt = Fx.MakeSprite("XV_SwHilt", SwSprites.Hilt, Color.white, order + 2, null);
        }

        /// <summary>Lays a blade from a to b; thin cores + wide glows.</summary>
        internal void Draw(Vector2 a, Vector2 b, float width, Color color, float alpha, bool hot, float hiltLen)
        {
            // The beam hides when alpha is at most 0.01 or the blade is under 0.02 units long
            // (0.0004 is 0.02 squared). The hilt depends only on alpha, so a fully retracted blade
            // still shows its hilt.
            bool show = alpha > 0.01f && (b - a).sqrMagnitude > 0.0004f;
            glow.enabled = core.enabled = tip.enabled = show;
            if (hilt != null) hilt.enabled = alpha > 0.01f;

            Vector2 d = b - a;
            // This is the angle of a→b in degrees, used only to turn the hilt along the blade.
            // When a equals b, Atan2(0,0) gives 0, so the hilt lies along +x.
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            if (hilt != null && hilt.enabled)
            {
                hilt.transform.position = new Vector3(a.x, a.y, 0f);
                hilt.transform.rotation = Quaternion.Euler(0f, 0f, ang);
                hilt.transform.localScale = new Vector3(hiltLen, hiltLen, 1f);
                // The hilt fades in 1.5 times faster than the blade: at alpha 0.5 the hilt is at
                // 0.75, and it is fully opaque from about 0.67.
                hilt.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha * 1.5f));
            }
            // The hilt is placed before this return, so a hidden beam still leaves the hilt
            // positioned and turned.
            if (!show) return;

            // Hot widens every layer: glow 2.9× instead of 2.4× width, core 0.9× instead of 0.75×,
            // tip 2.6× instead of 2.1×. For example, width 0.2 when hot gives a 0.58 glow and a
            // 0.18 core.
            Fx.Stretch(glow, a, b, width * (hot ? 2.9f : 2.4f));
            glow.color = SwColors.A(color, 0.85f * alpha);
            Fx.Stretch(core, a, b, width * (hot ? 0.9f : 0.75f));
            core.color = new Color(1f, 1f, 1f, alpha);
            tip.transform.position = new Vector3(b.x, b.y, 0f);
            float s = width * (hot ? 2.6f : 2.1f);
            tip.transform.localScale = new Vector3(s, s, 1f);
            // The tip colour sits halfway between the blade colour and white.
            tip.color = SwColors.A(Color.Lerp(color, Color.white, 0.5f), 0.9f * alpha);
        }

        /// <summary>
        /// Hide keeps the renderers, and the next Draw turns them back on.
        /// </summary>
        internal void Hide() { glow.enabled = core.enabled = tip.enabled = false; if (hilt != null) hilt.enabled = false; }

        /// <summary>
        /// SwBlade is not a component, so this call is the only place its four sprite objects are
        /// removed.
        /// </summary>
        internal void Destroy()
        {
            if (glow != null) Object.Destroy(glow.gameObject);
            if (core != null) Object.Destroy(core.gameObject);
            if (tip != null) Object.Destroy(tip.gameObject);
            if (hilt != null) Object.Destroy(hilt.gameObject);
        }
    }

    /// <summary>
    /// One in-flight bolt: a drawn head and trail swept each frame against terrain and enemy bodies;
    /// only the owner's copy deals damage.
    /// </summary>
    public class SwBolt : MonoBehaviour
    {
        private Player owner;
        private bool isOwner;
        private Vector2 pos, dir;
        private float speed, damage, age, width, trail;
        private Color color;
        private SpriteRenderer glow, core, head;
        /// <summary>
        /// The same constant limits both lifetime in seconds and trail length in units.
        /// </summary>
        private const float Life = 1.6f;

        /// <summary>
        /// Nothing is created for a null owner or for a direction shorter than 0.01. Speed has a
        /// floor of 5 units per second, and isOwner is decided once here.
        /// </summary>
        internal static void Spawn(Player owner, Vector2 from, Vector2 dir, float speed, float damage, Color color, float width = 0.2f)
        {
            if (owner == null || dir.sqrMagnitude < 0.0001f) return;
            SwBolt b = new GameObject("XV_SwBolt").AddComponent<SwBolt>();
            b.owner = owner; b.isOwner = Players.IsLocal(owner.data);
            b.pos = from; b.dir = dir.normalized; b.speed = Mathf.Max(5f, speed); b.damage = damage;
            b.color = color; b.width = width;
            b.glow = Fx.MakeSprite("XV_SwBoltGlow", SwSprites.Beam, SwColors.A(color, 0.9f), 17, null);
            b.core = Fx.MakeSprite("XV_SwBoltCore", SwSprites.Beam, Color.white, 18, null);
            b.head = Fx.MakeSprite("XV_SwBoltHead", SwSprites.Glow, SwColors.A(Color.Lerp(color, Color.white, 0.4f), 0.95f), 18, null);
            // Trail is still 0 at this point, so Draw's 0.05 minimum gives a short stub on the
            // first frame.
            b.Draw();
        }

        internal static void ClearAll()
        {
            // This destroys every bolt in the scene, whoever its owner is.
            foreach (SwBolt b in FindObjectsOfType<SwBolt>())
                if (b != null) Destroy(b.gameObject);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // The bolt is removed once its owner is gone or its age passes Life.
            if (owner == null || age > Life) { Destroy(gameObject); return; }
            float step = speed * dt;
            Vector2 to = pos + dir * step;
            // terrain first, then the enemy bodies along the swept line
            Vector2 at;
            // The cast covers only this frame's step. On a hit, the sweep is cut at the hit point
            // so enemies behind the wall are not reached.
            bool hitGround = Technique.CastTerrainHit(pos, dir, step, out at, out Vector2 n);
            if (hitGround) to = at;
            Vector2 impact;
            // Enemy contact is tested on the shortened segment and takes priority. If a wall and
            // an enemy are both crossed this frame, the bolt ends at the enemy.
            if (Contact(pos, to, out impact)) { End(impact); return; }
            // The trail grows by the distance travelled, up to Life. For example, speed 20 and dt
            // 0.02 give a 0.4 step, so the cap of 1.6 is reached after four frames.
            trail = Mathf.Min(Life, trail + step);
            pos = to;
            Draw();
            // On a ground hit the bolt is first moved and drawn at the wall, then ends there with
            // impact effects.
            if (hitGround) { End(at); return; }
            // When MapBounds.Contains(pos, 6f) is false, the bolt is destroyed without a flash or
            // sparks.
            if (!MapBounds.Contains(pos, 6f)) Destroy(gameObject);
        }

        /// <summary>
        /// This returns the first enemy, in SwAim.Enemies order, whose centre lies within radius +
        /// width + 0.15 of the segment. The impact point is that enemy's position, not the nearest
        /// point on the segment. Copies that do not own the bolt still stop and show the impact;
        /// they just deal no damage.
        /// </summary>
        private bool Contact(Vector2 a, Vector2 b, out Vector2 at)
        {
            at = b;
            foreach (Player e in SwAim.Enemies(owner))
            {
                Vector2 p = e.transform.position;
                if (Bullets.DistanceToSegment(p, a, b) > Players.Radius(e) + width + 0.15f) continue;
                at = p;
                if (isOwner && damage > 0f)
                    Technique.HitAnyone(e, owner, dir, damage, 0f, 0.3f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sparks are thrown back along -dir, then the bolt destroys itself.
        /// </summary>
        private void End(Vector2 at)
        {
            Fx.Flash(at, 1.3f, SwColors.A(color, 0.8f), 0.14f);
            Fx.Sparks(at, -dir, 110f, 6, 3f, 9f, Color.Lerp(color, Color.white, 0.35f), 0.25f, 0.1f);
            Destroy(gameObject);
        }

        private void Draw()
        {
            // The tail sits trail units behind the head, at least 0.05, so the stretched sprites
            // never have zero length.
            Vector2 a = pos - dir * Mathf.Max(0.05f, trail);
            Fx.Stretch(glow, a, pos, width * 2.6f);
            Fx.Stretch(core, a, pos, width * 0.8f);
            head.transform.position = new Vector3(pos.x, pos.y, 0f);
            head.transform.localScale = new Vector3(width * 3f, width * 3f, 1f);
        }

        /// <summary>
        /// The three sprites are separate GameObjects, so every path that destroys the bolt also
        /// removes them here.
        /// </summary>
        private void OnDestroy()
        {
            if (glow != null) Object.Destroy(glow.gameObject);
            if (core != null) Object.Destroy(core.gameObject);
            if (head != null) Object.Destroy(head.gameObject);
        }
    }

    /// <summary>
    /// Dots above the head, one per enabled <see cref="ISwGauge"/> component on the player,
    /// sorted by GaugeOrder and lit while their gauge reports ready.
    /// </summary>
    public class SwHud : MonoBehaviour
    {
        /// <summary>
        /// The gauges list is rebuilt on each scan. Dots and halos are parallel pools that only
        /// grow, and index i pairs a dot with its halo.
        /// </summary>
        private readonly List<ISwGauge> gauges = new List<ISwGauge>();
        private readonly List<SpriteRenderer> dots = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> halos = new List<SpriteRenderer>();
        private Player player;
        private CharacterData data;
        private float nextScan;

        /// <summary>
        /// This adds at most one SwHud per player.
        /// </summary>
        internal static void Ensure(Player p)
        {
            if (p != null && p.GetComponent<SwHud>() == null) p.gameObject.AddComponent<SwHud>();
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            data = GetComponent<CharacterData>();
        }

        private void LateUpdate()
        {
            if (player == null || data == null) return;
            if (Time.time >= nextScan)
            {
                // Scanning every 0.5 s means a gauge component that is enabled, disabled or added
                // can take up to half a second to appear or vanish.
                nextScan = Time.time + 0.5f;
                gauges.Clear();
                foreach (MonoBehaviour m in GetComponents<MonoBehaviour>())
                    if (m is ISwGauge g && m.enabled) gauges.Add(g);
                gauges.Sort((a, b) => a.GaugeOrder.CompareTo(b.GaugeOrder));
            }
            int n = gauges.Count;
            // Dots show only with at least one gauge, a playing character and a visible body.
            bool vis = n > 0 && data.isPlaying && BodyVisibility.Visible(player);
            // The pool grows to n but never shrinks; the loop below turns off any dots beyond n.
            while (dots.Count < n)
            {
                halos.Add(Fx.MakeSprite("XV_SwHudHalo", Visuals.GlowSprite, Color.white, 26, null));
                dots.Add(Fx.MakeSprite("XV_SwHudDot", Visuals.DotSprite, Color.white, 27, null));
            }
            for (int i = 0; i < dots.Count; i++)
            {
                bool on = vis && i < n;
                dots[i].enabled = on;
                halos[i].enabled = on;
            }
            if (!vis) return;

            // Height above the player is 1.42 × scale. The scale uses the absolute x scale with a
            // floor of 0.8, so flipped or shrunken players keep the dots clear of the head.
            float scale = Mathf.Max(0.8f, Mathf.Abs(transform.lossyScale.x));
            Vector2 above = (Vector2)transform.position + Vector2.up * (1.42f * scale);
            for (int i = 0; i < n; i++)
            {
                ISwGauge g = gauges[i];
                bool ready = g.GaugeReady;
                // Dots are centred and spaced 0.2 apart: with n = 3 the offsets are -0.2, 0 and
                // 0.2.
                float x = above.x + (i - (n - 1) * 0.5f) * 0.2f;
                float s = ready ? 0.13f : 0.075f;
                var d = dots[i];
                d.transform.position = new Vector3(x, above.y, 0f);
                d.transform.localScale = new Vector3(s, s, 1f);
                d.color = ready ? g.GaugeColor : new Color(1f, 1f, 1f, 0.25f);
                var h = halos[i];
                // This overrides the earlier enable, so a halo shows only while its gauge is
                // ready.
                h.enabled = ready;
                // The halo pulses ±12% around 0.34. Its phase is offset by index so neighbouring
                // halos do not pulse together.
                float hs = 0.34f * (1f + 0.12f * Mathf.Sin(Time.time * 5f + i));
                h.transform.position = d.transform.position;
                h.transform.localScale = new Vector3(hs, hs, 1f);
                h.color = SwColors.A(g.GaugeColor, 0.45f);
            }
        }

        /// <summary>
        /// LateUpdate stops while the component is disabled, so the sprites are hidden here
        /// instead.
        /// </summary>
        private void OnDisable()
        {
            foreach (SpriteRenderer r in dots) if (r != null) r.enabled = false;
            foreach (SpriteRenderer r in halos) if (r != null) r.enabled = false;
        }

        private void OnDestroy()
        {
            foreach (SpriteRenderer r in dots) if (r != null) Destroy(r.gameObject);
            foreach (SpriteRenderer r in halos) if (r != null) Destroy(r.gameObject);
        }
    }

    /// <summary>
    /// A jagged COSMETIC line between two points: a few stretched segments that jitter in place
    /// each frame for the electric look. Purely visual.
    /// </summary>
    internal sealed class SwZigzag
    {
        /// <summary>
        /// There is one glow and one core renderer per segment, and pts holds segments + 1 joints.
        /// </summary>
        private readonly List<SpriteRenderer> glow = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> core = new List<SpriteRenderer>();
        private readonly Vector2[] pts;
        private readonly System.Random rnd;

        /// <summary>
        /// Segments are clamped to 2–24. The seeded System.Random makes the jitter sequence repeat
        /// for equal seeds.
        /// </summary>
        internal SwZigzag(int segments, int seed)
        {
            segments = Mathf.Clamp(segments, 2, 24);
            pts = new Vector2[segments + 1];
            rnd = new System.Random(seed);
            for (int i = 0; i < segments; i++)
            {
                glow.Add(Fx.MakeSprite("XV_SwZapGlow", SwSprites.Beam, Color.clear, 16, null));
                core.Add(Fx.MakeSprite("XV_SwZapCore", SwSprites.Beam, Color.clear, 17, null));
            }
        }

        internal void Draw(Vector2 a, Vector2 b, float jag, float width, Color color, float alpha)
        {
            int n = glow.Count;
            Vector2 d = b - a;
            // This is a unit perpendicular to the line, falling back to up when a and b nearly
            // coincide.
            Vector2 across = d.sqrMagnitude > 0.0001f ? new Vector2(-d.y, d.x).normalized : Vector2.up;
            for (int i = 0; i <= n; i++)
            {
                float t = (float)i / n;
                // Both endpoints stay pinned. Inner joints move a random amount in [-jag, jag]
                // scaled by sin(tπ), so the largest swing is mid-line. For example, with n = 4,
                // the joint at t = 0.5 gets the full jag and t = 0.25 gets about 0.71 of it.
                float wiggle = (i == 0 || i == n) ? 0f : ((float)rnd.NextDouble() * 2f - 1f) * jag * Mathf.Sin(t * Mathf.PI);
                pts[i] = a + d * t + across * wiggle;
            }
            // Joints are computed even when alpha hides the segments, so Point still reflects this
            // frame.
            for (int i = 0; i < n; i++)
            {
                glow[i].enabled = core[i].enabled = alpha > 0.01f;
                if (alpha <= 0.01f) continue;
                Fx.Stretch(glow[i], pts[i], pts[i + 1], width * 3f);
                glow[i].color = SwColors.A(color, 0.7f * alpha);
                Fx.Stretch(core[i], pts[i], pts[i + 1], width);
                core[i].color = new Color(1f, 1f, 1f, alpha);
            }
        }

        /// <summary>
        /// Point returns joints from the last Draw. The index is clamped, so out-of-range values
        /// return an endpoint, and before any Draw every joint is zero.
        /// </summary>
        internal Vector2 Point(int i) { return pts[Mathf.Clamp(i, 0, pts.Length - 1)]; }

        internal void Hide()
        {
            foreach (SpriteRenderer r in glow) if (r != null) r.enabled = false;
            foreach (SpriteRenderer r in core) if (r != null) r.enabled = false;
        }

        /// <summary>
        /// Like SwBlade, this class is not a component, so its segment sprites are removed only by
        /// this call.
        /// </summary>
        internal void Destroy()
        {
            foreach (SpriteRenderer r in glow) if (r != null) Object.Destroy(r.gameObject);
            foreach (SpriteRenderer r in core) if (r != null) Object.Destroy(r.gameObject);
        }
    }

    /// <summary>
    /// Both are empty components with no fields or methods.
    /// </summary>
    public class SwLightSideEffect : MonoBehaviour { }
    public class SwDarkSideEffect : MonoBehaviour { }
}
