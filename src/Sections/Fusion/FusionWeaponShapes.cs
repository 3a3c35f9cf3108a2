/*
 * Two weapon shapes, a fixed beam segment (WfLine) and a blade that travels (WfCrescent), each
 * living on its own GameObject registered with WfLive. On every peer they erase bullets with
 * Bullets.EraseInCapsule, but hits are applied only where the shot's IsOwner is true. Each shape
 * keeps a set of player IDs it has already struck, so an enemy is hit at most once per set. WfLine
 * draws through a WfStrip and fades over its duration. WfCrescent moves by a terrain cast each
 * frame and lays out two sprites in Place.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    // A straight beam segment drawn as a glow, body and core strip; while it is
    // fresh it erases bullets and hits each enemy once.
    public class WfLine : MonoBehaviour
    {
        /// <summary>
        /// The two endpoints are kept as an array so they can go straight to WfStrip.Draw with a
        /// count of 2.
        /// </summary>
        private readonly Vector2[] pts = new Vector2[2];
        private WfShot s;
        private Vector2 dir;
        private Vector2 launch;
        private float width;
        private float dur;
        private float age;
        private float damage;
        /// <summary>
        /// When Spawn receives a shared set, several segments use the same set, so an enemy crossed
        /// by more than one of them is hit only once.
        /// </summary>
        private HashSet<int> hit;
        private WfStrip strip;
        private Color body;

        internal static void Spawn(WfShot s, Vector2 a, Vector2 b, float width, float dur,
            float damage, Color body, Color core, Vector2 launch, HashSet<int> shared = null)
        {
            // A segment shorter than 0.05 units (0.0025 squared) creates nothing: no object, no
            // flash and no damage.
            if ((b - a).sqrMagnitude < 0.0025f) return;
            var go = new GameObject("XV_WfLine");
            WfLive.Add(go);
            var l = go.AddComponent<WfLine>();
            l.s = s;
            l.pts[0] = a;
            l.pts[1] = b;
            l.dir = (b - a).normalized;
            // The minimum width of 0.04 and the minimum duration of 0.05 keep the beam visible,
            // and they keep age / dur in Tick from dividing by zero.
            l.width = Mathf.Max(0.04f, width);
            l.dur = Mathf.Max(0.05f, dur);
            l.damage = damage;
            l.launch = launch;
            l.body = body;
            l.hit = shared ?? new HashSet<int>();
            l.strip = new WfStrip(body, core);
            Fx.Flash(a, 0.7f + width * 2.5f, WfColors.A(body, 0.9f), 0.1f);
            // Ticking at once means the beam draws and strikes in its spawn frame rather than
            // waiting for the first Update.
            l.Tick();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= dur)
            {
                Destroy(gameObject);
                return;
            }
            Tick();
        }

        private void Tick()
        {
            // Worked example: with dur 0.5 and age 0.4, p is 0.8 and alpha is 1 - 0.2/0.4 = 0.5,
            // so the strip is drawn at 0.875 × width and no damage is dealt.
            var p = age / dur;
            // Full force for the first 60%, then fades out.
            var alpha = p < 0.6f ? 1f : Mathf.Clamp01(1f - (p - 0.6f) / 0.4f);
            // The drawn width shrinks toward 75% of the full width as alpha falls to zero.
            strip.Draw(pts, 2, width * (0.75f + 0.25f * alpha), alpha);
            if (p > 0.7f) return; // damage/erase window while it is still real
            var a = pts[0];
            var b = pts[1];
            // Bullet erasure reaches 0.15 units past the beam's half width and runs before the
            // owner check, so every peer clears bullets.
            Bullets.EraseInCapsule(a, b, width * 0.5f + 0.15f, s.P, body);
            if (!s.IsOwner) return;
            foreach (var e in WfUtil.Enemies(s.P))
            {
                if (hit.Contains(e.playerID)) continue;
                var pos = (Vector2)e.transform.position;
                // An enemy counts as touched when its centre lies within half the beam width plus
                // 60% of its own radius from the segment.
                if (Bullets.DistanceToSegment(pos, a, b) > width * 0.5f + Players.Radius(e) * 0.6f) continue;
                hit.Add(e.playerID);
                WfUtil.Hit(s, e, dir, damage, launch, 0.25f);
                Fx.Sparks(pos, dir, 70f, 8, 6f, 16f, body, 0.22f, 0.1f);
            }
        }

        private void OnDestroy()
        {
            // The strip's renderers are separate GameObjects, so they must be released here or
            // they stay in the scene.
            strip?.Destroy();
        }
    }

    // Crescent: a fast blade that flies straight ahead, erasing bullets and
    // hitting enemies along its front, and bursts when it meets terrain or
    // its range runs out.
    public class WfCrescent : MonoBehaviour
    {
        /// <summary>
        /// Extra reach beyond an enemy's radius within which the blade front counts as touching it.
        /// </summary>
        private const float Band = 0.35f;

        private readonly HashSet<int> hit = new HashSet<int>();
        private WfShot s;
        private Vector2 pos;
        private Vector2 dir;
        private Vector2 perp;
        private float speed;
        private float range;
        private float travelled;
        private float half;
        private float damage;
        private float launch;
        private float age;
        private SpriteRenderer blade;
        private SpriteRenderer glow;

        internal static void Spawn(WfShot s)
        {
            var go = new GameObject("XV_WfCrescent");
            WfLive.Add(go);
            var c = go.AddComponent<WfCrescent>();
            // k runs from 0 to 1 with shot power and scales the height, range, launch and sound
            // pitch below.
            var k = WfRiders.Grow(s);
            c.s = s;
            c.dir = s.Dir; // straight ahead
            c.perp = s.Perp;
            // Born just ahead of the origin, short of any terrain.
            c.pos = WfUtil.Ahead(s.Origin, s.Dir, 0.5f);
            // Worked example: with CrHeight 2 and k 0.5, half is 2 × 0.5 × 1.125 = 1.125.
            c.half = Mathf.Max(0.3f, WfCfg.CrHeight.Value) * 0.5f * Mathf.Lerp(0.85f, 1.4f, k);
            c.speed = Mathf.Max(4f, WfCfg.CrSpeed.Value);
            // Range is clamped to between 2 and 60 units before scaling, so the config cannot make
            // it vanish or grow without limit.
            c.range = Mathf.Clamp(WfCfg.CrRange.Value, 2f, 60f) * Mathf.Lerp(0.9f, 1.15f, k);
            c.damage = Mathf.Max(0f, WfCfg.CrDamage.Value) * s.K * s.Scale;
            c.launch = Mathf.Max(0f, WfCfg.CrLaunch.Value) * Mathf.Lerp(0.7f, 1.2f, k);
            c.glow = WfUtil.Make("CrGlow", Visuals.GlowSprite, WfColors.A(WfColors.Pulse, 0.5f), 15);
            c.blade = WfUtil.Make("Cr", WfUtil.Crescent, WfColors.PulseCore, 16);
            // The sprites are laid out at full alpha before the first Update so they do not show
            // at their default transform for a frame.
            c.Place(1f);
            Sfx.Play("wf_crescent", 0.85f, Mathf.Lerp(1.15f, 0.9f, k), 0f);
            Fx.Flash(c.pos, 1.4f + c.half, WfColors.A(WfColors.Pulse, 0.8f), 0.12f);
        }

        private void Place(float alpha)
        {
            // Scale the blade sprite to the crescent's half height.
            var len = half / 0.445f;
            var ang = WfUtil.Angle(dir);
            // The blade sprite sits 0.2 × len behind pos along the flight direction, while the
            // glow stays centred on pos.
            blade.transform.position = pos - dir * 0.2f * len;
            blade.transform.rotation = Quaternion.Euler(0f, 0f, ang);
            blade.transform.localScale = new Vector3(len, len, 1f);
            blade.color = WfColors.A(Color.Lerp(WfColors.PulseCore, WfColors.Pulse, 0.25f + 0.2f * Mathf.Sin(age * 40f)), alpha);
            glow.transform.position = pos;
            glow.transform.rotation = Quaternion.Euler(0f, 0f, ang);
            glow.transform.localScale = new Vector3(half * 1.6f, half * 3f, 1f);
            glow.color = WfColors.A(WfColors.Pulse, 0.45f * alpha);
        }

        private void Update()
        {
            // The blade is removed once its shooter reference is null.
            if (s.P == null)
            {
                Destroy(gameObject);
                return;
            }
            var dt = Time.deltaTime;
            age += dt;
            var step = speed * dt;
            // The cast reaches 0.05 past this frame's step, so terrain just beyond the step also
            // ends the flight. In that case advance equals the clipped distance, which can be
            // slightly longer than the step.
            var clipped = Technique.CastTerrain(pos, dir, step + 0.05f, out var stop);
            var ended = clipped < step + 0.05f;
            var prev = pos;
            var advance = ended ? clipped : step;
            pos += dir * advance;
            travelled += advance;

            // The blade front kills anything in its path this frame, including
            // across the old position so fast blades cannot tunnel.
            var tip = pos + perp * half;
            var bottom = pos - perp * half;
            // The second capsule sits at the midpoint of the frame's movement. Its radius grows
            // with advance, for example 0.45 + 0.6 × 0.75 = 0.9 for a 0.6 step, which covers both
            // prev and pos.
            var swept = (prev + pos) * 0.5f;
            var tip2 = swept + perp * half;
            var bottom2 = swept - perp * half;
            Bullets.EraseInCapsule(tip, bottom, 0.45f, s.P, WfColors.Pulse);
            Bullets.EraseInCapsule(tip2, bottom2, 0.45f + advance * 0.75f, s.P, WfColors.Pulse);

            if (s.IsOwner)
            {
                foreach (var e in WfUtil.Enemies(s.P))
                {
                    if (hit.Contains(e.playerID)) continue;
                    var pp = (Vector2)e.transform.position;
                    var near = Band + Players.Radius(e);
                    // An enemy is struck if it is near either the current front or the swept
                    // front.
                    if (Bullets.DistanceToSegment(pp, tip, bottom) > near
                        && Bullets.DistanceToSegment(pp, tip2, bottom2) > near) continue;
                    hit.Add(e.playerID);
                    // Knockback follows the flight direction scaled by launch, plus a fixed 4
                    // upward.
                    WfUtil.Hit(s, e, dir, damage, dir * launch + Vector2.up * 4f, Band);
                    Fx.Sparks(pp, dir, 70f, 10, 8f, 20f, WfColors.Pulse, 0.25f, 0.12f);
                    Sfx.Play("wf_hit", 0.7f, Random.Range(0.9f, 1.1f), 0f);
                }
            }

            // About 60% of frames emit one spark at a random height along the blade, drifting
            // backward.
            if (Random.value < 0.6f)
                Fx.Spark(pos + perp * Random.Range(-half, half), -dir * 5f + Random.insideUnitCircle * 2f,
                    0.1f, WfColors.Pulse, 0.2f, 17);

            // Thins out as it spends its range.
            var left = range - travelled;
            // The fade starts in the last quarter of the range, or the last 0.5 units if that is
            // longer. For example, with range 20 the alpha is 1 until 5 units remain and 0.5 at
            // 2.5 units left.
            Place(Mathf.Clamp01(left / Mathf.Max(0.5f, range * 0.25f)));
            // Hitting terrain ends the blade with a flash and a ring.
            if (ended)
            {
                Fx.Flash(pos, 1.6f, WfColors.A(WfColors.PulseCore, 0.9f), 0.14f);
                Fx.Ring(pos, 0.3f, 1.8f, WfColors.Pulse, 0.2f);
                Destroy(gameObject);
                return;
            }
            // Running out of range removes the blade without the flash or ring.
            if (travelled >= range) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Blade and glow were made as their own GameObjects through WfUtil.Make, so they are
            // destroyed explicitly with this object.
            if (blade != null) Destroy(blade.gameObject);
            if (glow != null) Destroy(glow.gameObject);
        }
    }
}
