/*
 * Draws two sine streams, gold and red, half a wave apart, that corkscrew outward from just ahead
 * of the shot. Spawn fixes the geometry and damage once and draws the first frame immediately.
 * After that, Update calls Tick every frame. Tick rebuilds both polylines and erases enemy bullets
 * in a capsule around the stream. On the owning side only, it hits each enemy at most once per
 * stream. After dur, the streams fade for 0.12 s and the object destroys itself.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    // ===================================================================
    // TWO HELIX -- Assassin Form art
    // A gold (electric) stream and a red (energy) stream, a half-wave apart, corkscrew
    // forward from the fighter.
    // ===================================================================
    public class WfHelix : MonoBehaviour
    {
        private const float Wavelength = 3.2f;
        private const float GoldWidth = 0.14f;
        private const float RedWidth = 0.30f;

        private WfShot s;
        private Vector2 o;
        private Vector2 dir;
        private Vector2 perp;
        private float len;
        private float amp;
        private float dur;
        private float age;
        private float goldDmg;
        private float redDmg;
        private int n;

        /// <summary>
        /// Each stream has its own set, so one enemy can take both the gold and the red hit from
        /// the same helix, each once.
        /// </summary>
        private readonly HashSet<int> hitGold = new HashSet<int>();
        private readonly HashSet<int> hitRed = new HashSet<int>();
        private Vector2[] gold;
        private Vector2[] red;
        private WfStrip goldStrip;
        private WfStrip redStrip;

        internal static void Spawn(WfShot s)
        {
            var go = new GameObject("XV_WfHelix");
            WfLive.Add(go);
            var h = go.AddComponent<WfHelix>();
            float g = WfRiders.Grow(s);
            h.s = s;
            h.dir = s.Dir;
            h.perp = s.Perp;
            h.o = WfUtil.Ahead(s.Origin, s.Dir, 0.35f);
            // Length is clamped to 2..40 and scaled by 0.9..1.1 with Grow (Lerp clamps its
            // factor). It is then passed through WfUtil.Clip from the start point along dir.
            h.len = WfUtil.Clip(h.o, h.dir,
                Mathf.Clamp(WfCfg.HxLength.Value, 2f, 40f) * Mathf.Lerp(0.9f, 1.1f, g));
            h.amp = Mathf.Clamp(WfCfg.HxAmplitude.Value, 0.1f, 2f);
            h.dur = Mathf.Clamp(WfCfg.HxSeconds.Value, 0.08f, 1.5f);
            h.goldDmg = Mathf.Max(0f, WfCfg.HxGoldDamage.Value) * s.K * s.Scale;
            h.redDmg = Mathf.Max(0f, WfCfg.HxRedDamage.Value) * s.K * s.Scale;
            // About one segment per 0.6 units, kept between 6 and 24: len 9 gives 15, len 2 gives
            // 6 and len 30 gives 24.
            h.n = Mathf.Clamp((int)(h.len / 0.6f), 6, 24);
            h.gold = new Vector2[h.n + 1];
            h.red = new Vector2[h.n + 1];
            h.goldStrip = new WfStrip(WfColors.Gold, WfColors.GoldCore, 17, false);
            h.redStrip = new WfStrip(WfColors.Blood, WfColors.BloodCore, 15, false);

            Fx.Flash(h.o, 1.8f, WfColors.A(Color.Lerp(WfColors.Gold, WfColors.Blood, 0.5f), 0.9f), 0.14f);
            Sfx.Play("wf_helix", 0.9f, Random.Range(0.97f, 1.05f));
            h.Tick();  // first frame right away
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The object lives 0.12 s past dur so Tick can fade the strips out before it goes.
            if (age > dur + 0.12f) { Destroy(gameObject); return; }
            Tick();
        }

        // ============== drawing ==============
        // Red leads gold by half a wave, and both grow out of the fighter.
        private void Build(Vector2[] pts, float shift, float phase)
        {
            for (int i = 0; i <= n; i++)
            {
                float t = len * i / n;
                float env = Mathf.Clamp01(t / 1.2f);  // no kink at the origin
                // Subtracting phase moves each crest toward larger t as phase grows, so the wave
                // travels outward. A shift of PI puts red on the opposite side from gold at every
                // point.
                float off = amp * env * Mathf.Sin(t / Wavelength * Mathf.PI * 2f - phase + shift);
                pts[i] = o + dir * t + perp * off;
            }
        }

        private void Tick()
        {
            bool live = age < dur;
            // Alpha is 1 while live, then drops linearly to 0 over 0.12 s. Width shrinks with it,
            // down to 70%.
            float a = live ? 1f : Mathf.Clamp01(1f - (age - dur) / 0.12f);
            float phase = age * 22f;  // corkscrew
            Build(gold, 0f, phase);
            Build(red, Mathf.PI, phase);
            goldStrip.Draw(gold, n + 1, GoldWidth * (0.7f + 0.3f * a), a);
            redStrip.Draw(red, n + 1, RedWidth * (0.7f + 0.3f * a), a);

            // Tip spark.
            if (Random.value < 0.6f)
                Fx.Spark(o + dir * len, Random.insideUnitCircle * 4f, 0.12f, WfColors.Gold, 0.2f, 17);

            // Once dur has passed, the streams only fade: they no longer erase bullets or hit
            // enemies.
            if (!live) return;

            // Bullets are erased in a capsule around the whole stream.
            Bullets.EraseInCapsule(o, o + dir * len, amp + 0.25f, s.P, WfColors.Blood);

            // Only the owner's instance deals damage. Every instance still draws the streams and
            // erases bullets.
            if (!s.IsOwner) return;

            foreach (var p in WfUtil.Enemies(s.P))
            {
                Vector2 pp = p.transform.position;
                float rr = Util.Players.Radius(p) * 0.6f;
                // Enemies are tested against the points built this frame, so they are judged by
                // where the wave is now. Gold allows 0.07 and red allows 0.15, each plus 60% of
                // the enemy radius.
                if (!hitGold.Contains(p.playerID) && CxAim.DistToPath(pp, gold) <= 0.07f + rr)
                {
                    hitGold.Add(p.playerID);
                    WfUtil.Hit(s, p, dir, goldDmg, Vector2.zero, RedWidth);
                    Fx.Sparks(pp, dir, 70f, 6, 5f, 14f, WfColors.Gold, 0.20f, 0.1f);
                }
                if (!hitRed.Contains(p.playerID) && CxAim.DistToPath(pp, red) <= 0.15f + rr)
                {
                    hitRed.Add(p.playerID);
                    // Only the red hit passes a non-zero vector, dir*10 plus 3 upward; the gold
                    // hit passes Vector2.zero.
                    WfUtil.Hit(s, p, dir, redDmg, dir * 10f + Vector2.up * 3f, RedWidth);
                    Fx.Sparks(pp, dir, 70f, 8, 6f, 16f, WfColors.Blood, 0.22f, 0.12f);
                }
            }
        }

        private void OnDestroy()
        {
            goldStrip?.Destroy();
            redStrip?.Destroy();
        }
    }
}
