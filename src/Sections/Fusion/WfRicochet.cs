// ================================================================
// 反骨ノ牙 ─ 不屈魔法反 / 轟砲 / 魔閃. A golden line that bounces off walls.
// For a beam it starts where the beam struck a wall; otherwise it starts just
// ahead of the shot's origin.
// ================================================================
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    /// <summary>
    /// Each segment runs until it meets terrain or runs out of length, and reflects off walls until
    /// the bounce count or the length budget is used up.
    /// </summary>
    internal static class WfRicochet
    {
        // True if the beam's recorded end lies on terrain, so a reflection can
        // start from it.
        internal static bool EndsOnWall(Vector2 origin, Vector2 dir, Vector2 end, out Vector2 normal)
        {
            float reach = (end - origin).magnitude;
            // Casting 0.4 past the recorded end lets a wall that sits right at the end point
            // register.
            float wall = Technique.CastTerrain(origin, dir, reach + 0.4f, out normal);
            // Must have struck something, and that something must be the end
            // point (the beam could have ended short of any wall).
            return normal != Vector2.zero && wall <= reach + 0.35f;
        }

        internal static void Spawn(WfShot s)
        {
            Vector2 pos, dir;
            if (s.Kind == WfKind.Beam)
            {
                // A beam that ended in open air makes no ricochet at all.
                if (!EndsOnWall(s.Origin, s.Dir, s.End, out var n)) return;
                dir = Vector2.Reflect(s.Dir, n).normalized;
                pos = s.End + n * 0.06f;            // nudged off the surface so the next cast doesn't start inside it
                Fx.Flash(s.End, 1.2f, WfColors.A(WfColors.GoldCore, 0.95f), 0.12f);
            }
            else
            {
                pos = WfUtil.Ahead(s.Origin, s.Dir, 0.4f);
                dir = s.Dir;
            }

            float remaining   = Mathf.Clamp(WfCfg.RcLength.Value, 3f, 80);
            int bounces       = Mathf.Clamp(WfCfg.RcBounces.Value, 0, 6);
            float width       = Mathf.Max(0.06f, WfCfg.RcWidth.Value) * Mathf.Lerp(0.85f, 1.3f, WfRiders.Grow(s));
            float damage      = Mathf.Max(0, WfCfg.RcDamage.Value) * s.K * s.Scale;

            // A single shared set of struck players is passed to every segment, so a bounce back
            // across an enemy doesn't hit it twice.
            var struck = new HashSet<int>();
            int bounced = 0;
            // With bounces = 2 there are up to 3 segments, and the loop stops early once less than
            // 0.3 of length remains.
            for (int segment = 0; segment <= bounces && remaining > 0.3f; segment++)
            {
                float wall = Technique.CastTerrain(pos, dir, remaining, out var n);
                Vector2 end = pos + dir * wall;
                // Later segments linger 0.04 s longer each, so the bounced line fades out in order
                // along its path.
                WfLine.Spawn(s, pos, end, width, 0.2f + 0.04f * segment, damage,
                    WfColors.Gold, WfColors.GoldCore, Vector2.zero, struck);
                remaining -= wall;
                // A zero normal means the cast hit nothing, so the segment ran its full remaining
                // length.
                if (n == Vector2.zero || segment == bounces) break;

                Fx.Flash(end, 1.1f, WfColors.A(WfColors.GoldCore, 0.9f), 0.12f);
                Fx.Sparks(end, n, 70, 8, 5, 14, WfColors.Gold, 0.22f);
                dir = Vector2.Reflect(dir, n).normalized;
                pos = end + n * 0.06f;
                bounced++;
            }
            Sfx.Play("wf_zap", 0.8f, 1.1f);
            if (bounced > 0) Sfx.Play("wf_ricochet", 0.8f, Random.Range(0.95f, 1.1f));
        }
    }
}
