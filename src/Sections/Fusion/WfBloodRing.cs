/*
 * Spawns a drifting ring of red energy just ahead of a shot. The ring grows fast to full radius
 * and then fades out. Each frame, Update redraws the ring as a closed polyline and erases enemy
 * bullets that lie on its band. On the owning side only, it also deals capped, ticked damage to
 * enemies the band overlaps. The object removes itself when its life ends or the shot's player is
 * gone.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using Players = CrossverseCards.Util.Players;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    // ===================================================================
    // CROSSED BLADES -- Wave Form art
    // Expanding slow RING of red energy; hurts foes as it passes; erases bullets.
    // ===================================================================
    public class WfBloodRing : MonoBehaviour
    {
        /// <summary>
        /// N segments are drawn from N+1 points, and the last point repeats the first so the loop
        /// closes.
        /// </summary>
        private const int N = 24;
        private const float TickEvery = 0.12f;

        private WfShot s;
        private Vector2 center;
        private Vector2 vel;
        private float age;
        private float life;
        private float r0;
        private float r1;
        private float band;
        private float perTick;
        private float max;

        private readonly Vector2[] pts = new Vector2[N + 1];
        /// <summary>
        /// Per-enemy state keyed by playerID: the earliest time the next tick may land, and the
        /// damage this ring has dealt so far. Both belong to this ring alone, so each new ring
        /// starts from zero.
        /// </summary>
        private readonly Dictionary<int, float> nextTick = new Dictionary<int, float>();
        private readonly Dictionary<int, float> dealt = new Dictionary<int, float>();

        private WfStrip strip;
        private SpriteRenderer glow;

        internal static void Spawn(WfShot s)
        {
            var go = new GameObject("XV_WfRing");
            WfLive.Add(go);
            var r = go.AddComponent<WfBloodRing>();
            r.s = s;
            r.center = s.Origin + s.Dir * 0.8f;
            r.vel = s.Dir * Mathf.Max(1f, WfCfg.BrSpeed.Value);
            r.life = Mathf.Clamp(WfCfg.BrLife.Value, 0.2f, 4f);
            r.r0 = 0.45f;
            r.r1 = Mathf.Clamp(WfCfg.BrRadius.Value, 0.6f, 8f) * Mathf.Lerp(0.9f, 1.2f, WfRiders.Grow(s));
            r.band = Mathf.Max(0.08f, WfCfg.BrBand.Value);
            // Total damage one enemy can take from this ring. Each tick deals half of it. With max
            // 20, a tick gives 10, the next tick at least 0.12 s later gives another 10, and after
            // that further contact does nothing.
            r.max = Mathf.Max(0f, WfCfg.BrDamage.Value) * s.K * s.Scale;
            r.perTick = r.max / 2f;
            r.strip = new WfStrip(WfColors.Blood, WfColors.BloodCore, 16, false);
            r.glow = WfUtil.Make("RingGlow", Fx.RingSprite, WfColors.A(WfColors.Blood, 0.30f), 14);

            Sfx.Play("wf_ring", 0.85f, Random.Range(0.95f, 1.05f));
            Fx.Flash(r.center, 1.5f, WfColors.A(WfColors.Blood, 0.9f), 0.12f);
        }

        private void Update()
        {
            if (s.P == null) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            age += dt;
            float f = Mathf.Clamp01(age / life);

            // Grows fast, then barely moves: the band lingers and sweeps over the enemy.
            float r = Mathf.Lerp(r0, r1, 1f - (1f - f) * (1f - f));
            center += vel * dt;

            for (int i = 0; i <= N; i++)
            {
                float ang = i * Mathf.PI * 2f / N;
                pts[i] = center + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
            }
            // Full brightness for the first 80% of life, then a linear fade; f = 0.9 gives e =
            // 0.5.
            float e = f < 0.8f ? 1f : Mathf.Clamp01(1f - (f - 0.8f) / 0.2f);
            strip.Draw(pts, N + 1, band, e);
            glow.transform.position = center;
            glow.transform.localScale = Vector3.one * (r / r0);
            glow.color = WfColors.A(WfColors.Blood, 0.30f * e);

            // A bullet is erased only when its distance from the centre is within this slack of
            // the current radius. That means only the band clears bullets; the inside of the ring
            // does not.
            float halfb = band * 0.5f + 0.15f;
            foreach (var b in Bullets.All())
            {
                if (b.Go == null || !Bullets.IsEnemyOf(b, s.P)) continue;
                if (Mathf.Abs(Vector2.Distance(b.Go.transform.position, center) - r) <= halfb)
                    Bullets.Erase(b, WfColors.Blood);
            }

            // Damage is dealt only where s.IsOwner holds. Other instances still draw the ring and
            // erase bullets.
            if (s.IsOwner)
            {
                foreach (var pl in WfUtil.Enemies(s.P))
                {
                    int id = pl.playerID;
                    Vector2 pp = pl.transform.position;
                    if (Mathf.Abs(Vector2.Distance(pp, center) - r) > band * 0.5f + Players.Radius(pl) * 0.6f)
                        continue;
                    if (nextTick.TryGetValue(id, out float nt) && Time.time < nt) continue;
                    dealt.TryGetValue(id, out float d);
                    // The 0.01 margin stops float error in the running sum from allowing a tiny
                    // extra tick.
                    if (d >= max - 0.01f) continue;

                    float part = Mathf.Min(perTick, max - d);
                    dealt[id] = d + part;
                    nextTick[id] = Time.time + TickEvery;
                    WfUtil.Hit(s, pl, vel, part, Vector2.zero, 0.3f);
                    Fx.Sparks(pp, vel.normalized, 90f, 6, 5f, 12f, WfColors.Blood, 0.20f, 0.1f);
                }
            }

            if (age >= life) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            strip?.Destroy();
            if (glow != null) Destroy(glow.gameObject);
        }
    }

}
