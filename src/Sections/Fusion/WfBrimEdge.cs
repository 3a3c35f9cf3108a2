// ================================================================
// 月の魔弓 ─ 月影弓 / 円月味 / 覇弓. A crescent of blood that sweeps once
// from the owner's head, cutting anything it passes, then fades out. Drawn as
// a strip, never a sprite, so its length sizes the span.
// ================================================================
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    public class WfBrimEdge : MonoBehaviour
    {
        internal static void Spawn(WfShot s)
        {
            var o = new GameObject("XV_WfBrimEdge"); WfLive.Add(o);
            var c = o.AddComponent<WfBrimEdge>();
            float mid = WfUtil.Angle(s.Dir), half = Mathf.Clamp(WfCfg.BeArc.Value, 20, 300) * 0.5f;
            // Mirrored by facing, so the sweep always runs from above to below whether the shot
            // faces left or right.
            float sign = s.Dir.x >= 0 ? 1 : -1;
            // The sweep starts at a0, and lastAng also starts at a0 so the first cut covers
            // nothing behind it.
            c.s = s; c.a0 = mid + half * sign; c.a1 = mid - half * sign; c.lastAng = c.a0;
            c.sweep = Mathf.Max(0.05f, WfCfg.BeSweep.Value);
            c.len = Mathf.Clamp(WfCfg.BeLength.Value, 1, 20) * Mathf.Lerp(0.9f, 1.15f, WfRiders.Grow(s));
            c.width = Mathf.Max(0.1f, WfCfg.BeWidth.Value);
            c.damage = Mathf.Max(0, WfCfg.BeDamage.Value) * s.K * s.Scale;
            c.strip = new WfStrip(WfColors.Blood, WfColors.BloodCore, 16, false);
            Sfx.Play("wf_brim", 0.85f, Random.Range(0.97f, 1.06f));
            // Tick at zero draws the blade on the spawn frame, before the first Update.
            c.Tick(0);
        }

        WfShot s;
        float a0, a1, sweep, age, len, width, damage, lastAng;
        readonly HashSet<int> hit = new HashSet<int>();
        readonly Vector2[] pts = new Vector2[2];
        WfStrip strip;

        const float Fade = 0.12f;

        void Update()
        {
            // The blade follows the owner's head, so it ends as soon as the owner is gone.
            if (WfRiders.Gone(s.P)) { Destroy(gameObject); return; }
            age += Time.deltaTime;
            Tick(age);
            if (age > sweep + Fade) Destroy(gameObject);
        }

        Vector2 Dir(float ang) => new Vector2(Mathf.Cos(ang * Mathf.Deg2Rad), Mathf.Sin(ang * Mathf.Deg2Rad));

        // Both vertices of the span at `ang`, clipped to the first wall.
        void Segment(float ang, out Vector2 o, out Vector2 end)
        {
            var d = Dir(ang);
            o = WfUtil.Ahead(WfRiders.Head(s.P), d, 0.25f);
            end = o + d * WfUtil.Clip(o, d, len);
        }

        void Tick(float t)
        {
            // Ease-out: a fast start that settles toward the end of the swing.
            float k = Mathf.Clamp01(t / sweep);
            // For example, halfway through the sweep time the blade has covered 75% of its arc.
            k = 1 - (1 - k) * (1 - k);
            float ang = Mathf.Lerp(a0, a1, k);

            Vector2 o, end;
            Segment(ang, out o, out end);
            pts[0] = o; pts[1] = end;

            bool active = t <= sweep;
            // After the swing the blade holds its final angle and thins and fades over 0.12 s,
            // with its width never below 30%.
            float fadeK = active ? 1 : Mathf.Clamp01(1 - (t - sweep) / Fade);
            strip.Draw(pts, 2, width * (active ? 1 : Mathf.Max(0.3f, fadeK)), fadeK);
            if (Random.value < 0.5f)
                Fx.Spark(end, Random.insideUnitCircle * 4, Fade, WfColors.Blood, 0.2f);
            if (!active) return;                             // damage only while it swings

            // ----- the cut itself
            // Along the whole arc rather than just the new end, so a fast frame can't
            // step around a thin glyph.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(Mathf.DeltaAngle(lastAng, ang)) * Mathf.Deg2Rad * len / 0.3f), 1, 16);
            for (int i = 1; i <= steps; i++)
            {
                Segment(Mathf.Lerp(lastAng, ang, i / (float)steps), out var p, out var q);
                Bullets.EraseInCapsule(p, q, width * 0.5f + 0.15f, s.P, WfColors.Blood);

                // Glyph erasing runs on every client, but damage only on the owner's client.
                if (!s.IsOwner) continue;
                foreach (var e in WfUtil.Enemies(s.P))
                {
                    // Each enemy is hit once per swing, whatever the number of sub-steps or
                    // frames.
                    if (hit.Contains(e.playerID)) continue;
                    var ep = (Vector2)e.transform.position;
                    if (Bullets.DistanceToSegment(ep, p, q) > width * 0.5f + Players.Radius(e) * 0.6f) continue;
                    hit.Add(e.playerID);
                    var d = (q - p).normalized;
                    WfUtil.Hit(s, e, d, damage, d * 12f + Vector2.up * 4f, 0.3f);
                    Fx.Sparks(ep, d, 80, 10, 6, 18, WfColors.Blood, 0.25f, Fade);
                }
            }
            lastAng = ang;
        }

        void OnDestroy() => strip?.Destroy();
    }
}
