// ================================================================
// 頭翼 ─ 凶ノ頭翼 / 爆苛狂刃 / 魔陽翼. A flock of small dark birds launched
// from the shot's origin.
//
// One component, three modes:
//   Slash  — flies straight for a beat, then curves toward the nearest enemy.
//            Hitting an enemy cuts it; hitting terrain makes it vanish.
//   Bomb   — same homing, but any contact (enemy, terrain or end of life)
//            detonates it.
//   Hover  — decelerates over its short life, then fires a piercing line at
//            the nearest enemy, or down the shot's heading if there is none.
//
// Slash crows erase enemy glyphs along their path.
// Spawn order is a burst from the origin, fanned across the shot's heading.
// ================================================================
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;
using Visuals = CrossverseCards.Util.Visuals;

namespace CrossverseCards.Sections.Fusion
{
    /// <summary>
    /// Runs one crow projectile per component. The three static spawners fan crows out around the
    /// shot's heading and set their speed, turn rate, life, damage and colours after Make builds
    /// the object and its two sprites. Each Update follows one branch: a fading crow drifts and
    /// dims, a Hover crow slows down and then calls FireLine, and a Slash or Bomb crow homes,
    /// checks terrain, checks enemies, then checks its life. Bomb crows end in Detonate, which
    /// destroys the crow at once, while the other outcomes go through StartFade. OnDestroy removes
    /// the body and halo sprite objects.
    /// </summary>
    public class WfCrow : MonoBehaviour
    {
        enum Mode { Slash, Bomb, Hover }
        Mode mode;
        WfShot s;
        Vector2 pos, dir;
        /// <summary>
        /// speed is in units per second, turn is in degrees per second, life, straight and age are
        /// in seconds, and seek is the search range passed to Nearest.
        /// </summary>
        float speed, turn, life, age, straight, seek, size, phase;
        float damage;
        int index;

        SpriteRenderer body, halo;
        Color tint, glowColor;

        static WfCrow Make(WfShot s, Mode m, Vector2 dir, int index)
        {
            var o = new GameObject("XV_WfCrow"); WfLive.Add(o);
            var c = o.AddComponent<WfCrow>();
            // dir is normalized here, so every later move of dir * speed * dt covers exactly speed
            // units per second.
            c.s = s; c.mode = m; c.dir = dir.normalized; c.index = index;
            c.pos = WfUtil.Ahead(s.Origin, c.dir, 0.4f);
            // The phase offset makes crows in the same burst flap out of step, since Draw picks
            // the wing frame from age plus phase.
            c.phase = index * 0.37f;
            c.halo = WfUtil.Make("CrowHalo", Visuals.GlowSprite, Color.clear, 14);
            c.body = WfUtil.Make("Crow", WfUtil.CrowA, Color.white, 16);
            return c;
        }

        internal static void SpawnBladewing(WfShot s)
        {
            // A Throw adds one crow, and the total is clamped to 1..6.
            int n = Mathf.Clamp(WfCfg.BwCrows.Value + (s.Kind == WfKind.Throw ? 1 : 0), 1, 6);
            for (int i = 0; i < n; i++)
            {
                // The fan is centred on the heading with 26 degrees between crows, so three crows
                // fly at -26, 0 and +26 degrees.
                var c = Make(s, Mode.Slash, WfUtil.Rotate(s.Dir, (i - (n - 1) * 0.5f) * 26f), i);
                c.speed = Mathf.Max(4, WfCfg.BwSpeed.Value);
                c.turn = Mathf.Max(0, WfCfg.BwTurn.Value);
                c.life = Mathf.Clamp(WfCfg.BwLife.Value, 0.3f, 5f);
                c.straight = 0.14f;                          // a beat of straight cut first
                c.seek = Mathf.Max(1f, WfCfg.BwRange.Value);
                c.size = 0.75f;
                c.damage = Mathf.Max(0, WfCfg.BwDamage.Value) * s.K * s.Scale;
                c.tint = WfColors.Steel; c.glowColor = WfColors.CrowSheen;
                // Drawing once here places the sprites before the first Update runs.
                c.Draw(1);
            }
            Sfx.Play("wf_crow", 0.8f, Random.Range(1.05f, 1.2f));
        }

        internal static void SpawnBlast(WfShot s)
        {
            // Only a Punch with Power of at least 0.9 launches two bombs, at -14 and +14 degrees;
            // anything else launches one bomb straight ahead.
            int n = s.Kind == WfKind.Punch && s.Power >= 0.9f ? 2 : 1;
            for (int i = 0; i < n; i++)
            {
                float off = n == 1 ? 0 : (i == 0 ? -14f : 14f);
                var c = Make(s, Mode.Bomb, WfUtil.Rotate(s.Dir, off), i);
                c.speed = Mathf.Max(4, WfCfg.BcSpeed.Value);
                c.turn = 360f;                               // homes on whoever is near
                c.life = Mathf.Clamp(WfCfg.BcLife.Value, 0.3f, 5f);
                c.straight = 0.12f;
                c.seek = 18f;
                c.size = 0.85f;
                c.damage = Mathf.Max(0, WfCfg.BcDamage.Value) * s.K * s.Scale;
                c.tint = new Color(0.45f, 0.4f, 0.6f, 1); c.glowColor = WfColors.Pulse;
                c.Draw(1);
            }
            Sfx.Play("wf_crow", 0.7f, 0.9f);
        }

        internal static void SpawnHellbird(WfShot s)
        {
            int n = Mathf.Clamp(WfCfg.HbCrows.Value, 1, 7);
            float spread = Mathf.Clamp(WfCfg.HbSpread.Value, 0, 60);
            for (int i = 0; i < n; i++)
            {
                // Spread is the gap in degrees between crows, so four crows with a spread of 20
                // sit at -30, -10, 10 and 30. Hover crows leave turn, straight and seek at zero
                // because they never home.
                var c = Make(s, Mode.Hover, WfUtil.Rotate(s.Dir, (i - (n - 1) * 0.5f) * spread), i);
                c.speed = 15; c.life = 0.34f; c.size = 0.7f;
                c.damage = Mathf.Max(0, WfCfg.HbDamage.Value) * s.K * s.Scale;
                c.tint = WfColors.Hellbird; c.glowColor = WfColors.Blood;
                c.Draw(1);
            }
            Sfx.Play("wf_crow", 0.75f, 0.8f);
        }

        // ---------------------------------------------------------------- run
        float fade = -1;

        void Update()
        {
            if (s.P == null) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            age += dt;

            // Once StartFade sets fade to zero, only this branch runs. The crow drifts at 70%
            // speed while alpha drops linearly, reaching 0.5 at 0.125 s, and it is destroyed at
            // 0.25 s.
            if (fade >= 0)
            {
                fade += dt;
                pos += dir * speed * 0.7f * dt;
                Draw(Mathf.Clamp01(1 - fade / 0.25f));
                if (fade >= 0.25f) Destroy(gameObject);
                return;
            }

            if (mode == Mode.Hover)
            {
                // Decelerates to a standstill over its life, then fires.
                float k = Mathf.Clamp01(age / life);
                // Speed falls linearly to zero over the crow's life, and the 1.6 factor sets the
                // total distance to 0.8 * speed * life, which is about 4.1 units for speed 15 and
                // life 0.34.
                float step = speed * (1 - k) * 1.6f * dt;
                if (step > 0.0001f)
                {
                    float wall = Technique.CastTerrain(pos, dir, step + 0.2f, out _);
                    // The move stops 0.2 short of any wall the cast finds, and Max(0, ...) keeps
                    // the crow from stepping backward when a wall is already closer than 0.2.
                    pos += dir * Mathf.Max(0, Mathf.Min(step, wall - 0.2f));
                }
                Draw(1);
                // FireLine ends by calling StartFade, so the next frame takes the fade branch and
                // the line fires only once.
                if (age >= life) FireLine();
                return;
            }

            // Homing (Slash / Bomb). Ignores its owner completely.
            if (age > straight)
            {
                var p = WfUtil.Nearest(s.P, pos, seek, false);
                if (p != null)
                {
                    var to = (Vector2)p.transform.position - pos;
                    float cur = WfUtil.Angle(dir), want = WfUtil.Angle(to);
                    // The heading turns by at most turn * dt degrees per frame. For example, a
                    // turn of 360 at 60 fps gives 6 degrees per frame.
                    float na = Mathf.MoveTowardsAngle(cur, want, turn * dt);
                    dir = new Vector2(Mathf.Cos(na * Mathf.Deg2Rad), Mathf.Sin(na * Mathf.Deg2Rad));
                }
            }
            var move = dir * speed * dt;
            // Terrain is tested at the next position before the crow moves. A Bomb crow detonates
            // where it is, and a Slash crow fades with a flash.
            if (Technique.OverlapsTerrain(pos + move, 0.15f))
            {
                if (mode == Mode.Bomb) { Detonate(); return; }
                StartFade(true);
                return;
            }
            pos += move;

            // Wherever they fly they scrub the glyphs that were already there.
            if (mode == Mode.Slash) CxAim.EraseNear(pos, 0.45f, s.P, WfColors.Steel);

            foreach (var e in WfUtil.Enemies(s.P))
            {
                var ep = (Vector2)e.transform.position;
                // Contact means the crow is within 0.35 plus the player's radius of the enemy's
                // centre.
                if (Vector2.Distance(pos, ep) > 0.35f + Players.Radius(e)) continue;
                if (mode == Mode.Bomb) { Detonate(); return; }

                // A Slash crow fades after its first contact, so it damages at most one enemy.
                WfUtil.Hit(s, e, dir, damage, dir * 8f + Vector2.up * 3f, 0.2f);
                var perp = new Vector2(-dir.y, dir.x);
                // This short beam crosses the enemy at right angles to the flight path and is
                // drawn as the slash mark.
                Fx.Beam(ep + perp * 0.7f - dir * 0.3f, ep - perp * 0.7f + dir * 0.3f,
                    0.14f, WfColors.A(Color.white, 0.95f), 0.14f);
                Fx.Sparks(ep, dir, 60, 8, 6, 16, WfColors.Steel, 0.2f);
                Sfx.Play("wf_hit", 0.6f, Random.Range(1.05f, 1.25f));
                StartFade(false);
                return;
            }

            if (age >= life)        { if (mode == Mode.Bomb) Detonate(); else StartFade(false); return; }
            if (mode == Mode.Slash && Random.value < 0.3f)
                Fx.Spark(pos - dir * 0.3f, -dir * 3, 0.08f, WfColors.Steel, 0.15f);

            Draw(1);
        }

        /// <summary>
        /// A fade only starts the fade branch. It is the terrain case that passes poof as true to
        /// add a flash.
        /// </summary>
        void StartFade(bool poof)
        {
            fade = 0;
            if (poof) Fx.Flash(pos, 0.8f, WfColors.A(glowColor, 0.7f), 0.1f);
        }

        // Hover's parting shot: every crow fires its own line. If the crow has
        // no clear view from the owner's head, the line starts at the head.
        void FireLine()
        {
            float len = Mathf.Clamp(WfCfg.HbLength.Value, 2f, 40);
            if (!CxAim.Clear(WfRiders.Head(s.P), pos)) pos = WfRiders.Head(s.P);

            // The crow aims at the nearest target within the line length, or falls back to the
            // shot's heading if there is none.
            var t = WfUtil.Nearest(s.P, pos, len, true);
            Vector2 v = t != null ? ((Vector2)t.transform.position - pos).normalized : s.Dir;
            dir = v;
            // The line is cut at the first wall along v, and it starts 0.25 ahead of the crow.
            float end = WfUtil.Clip(pos, v, len);
            WfLine.Spawn(s, pos + v * 0.25f, pos + v * end,
                Mathf.Max(0.08f, WfCfg.HbWidth.Value), 0.22f, damage,
                WfColors.Blood, WfColors.BloodCore, v * 8f + Vector2.up * 3f);
            // Only the first crow of the fan plays the sound, so a volley is heard once.
            if (index == 0) Sfx.Play("wf_brim", 0.6f, 1.15f);

            speed = 4;                                       // peel off while it plays out
            StartFade(false);
        }

        void Detonate()
        {
            float rad = Mathf.Clamp(WfCfg.BcRadius.Value, 0.5f, 8) *
                        Mathf.Lerp(0.85f, 1.2f, WfRiders.Grow(s));
            Fx.Flash(pos, rad * 1.6f, WfColors.A(WfColors.PulseCore, 0.95f), 0.18f);
            Fx.Ring(pos, 0.3f, rad * 2, WfColors.Pulse, 0.3f);
            Fx.Sparks(pos, Vector2.up, 360, 14, 6, 18, WfColors.Pulse, 0.3f, 0.14f);
            Fx.Sparks(pos, Vector2.up, 360, 6, 3, 8, WfColors.CrowSheen, 0.4f, 0.12f);
            Sfx.Play("wf_blast", 0.9f, Random.Range(0.95f, 1.08f));
            // Glyphs are erased and the blast is applied over the same radius, and then the crow
            // is destroyed with no fade.
            CxAim.EraseNear(pos, rad, s.P, WfColors.Pulse);
            WfRiders.Blast(s, pos, rad, damage, Mathf.Max(0, WfCfg.BcLaunch.Value));
            Destroy(gameObject);
        }

        // ---------------------------------------------------------------- draw
        void Draw(float alpha)
        {
            if (body == null) return;
            // The wing frame flips 14 times a second. For example, age 0.1 with phase 0.37 gives
            // 6.58, which truncates to 6, an even number, so CrowA is shown.
            bool flap = (int)((age + phase) * 14) % 2 == 0;
            body.sprite = flap ? WfUtil.CrowA : WfUtil.CrowB;
            WfUtil.Face(body.transform, pos, dir, size);
            body.color = WfColors.A(tint, alpha);

            // A Bomb crow's halo pulses between 0.5 and 1.0 and sits 0.25 below the body; other
            // crows keep a steady halo at 1.7 times their size.
            float pulse = mode == Mode.Bomb ? 0.75f + 0.25f * Mathf.Sin(age * 25) : 1f;
            halo.transform.position = pos + (mode == Mode.Bomb ? new Vector2(0, -0.25f) : Vector2.zero);
            halo.transform.localScale = Vector3.one * size * (mode == Mode.Bomb ? 1.3f * pulse : 1.7f);
            halo.color = WfColors.A(glowColor, (mode == Mode.Bomb ? 0.8f : 0.45f) * alpha);
        }

        void OnDestroy()
        {
            if (body != null) Destroy(body.gameObject);
            if (halo != null) Destroy(halo.gameObject);
        }
    }
}
