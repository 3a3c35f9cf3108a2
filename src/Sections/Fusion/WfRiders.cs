/*
 * Shared helpers for the fusion shapes. Spawn maps a fusion index from 0 to 9 onto its shape's
 * spawn call. Grow turns shot power into a 0 to 1 scaling factor. Head, Gone and Blast give a
 * player's head point, a liveness test, and an owner-only area hit with distance falloff.
 */
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    internal static class WfRiders
    {
        internal static void Spawn(int fusion, WfShot s)
        {
            // Indexes outside 0 to 9 fall through and spawn nothing.
            switch (fusion)
            {
                case 0: WfCrescent.Spawn(s); break;
                case 1: WfCrow.SpawnBladewing(s); break;
                case 2: WfRicochet.Spawn(s); break;
                case 3: WfBrimEdge.Spawn(s); break;
                case 4: WfCrow.SpawnBlast(s); break;
                case 5: WfOverload.Spawn(s); break;
                case 6: WfBloodRing.Spawn(s); break;
                case 7: WfSentinel.Spawn(s); break;
                case 8: WfCrow.SpawnHellbird(s); break;
                case 9: WfHelix.Spawn(s); break;
            }
        }

        // Power read for shape scaling, from tap power up to full power.
        internal static float Grow(WfShot s)
        {
            // InverseLerp clamps the result to between 0 and 1. For example, with TapPower 1,
            // FullPower 3 and K 2, the result is 0.5.
            return Mathf.InverseLerp(WfCfg.TapPower.Value, WfCfg.FullPower.Value, s.K);
        }

        internal static Vector2 Head(Player p)
        {
            var scale = Mathf.Abs(p.transform.lossyScale.y);
            // The head point is 0.12 units above the transform, scaled by the absolute vertical
            // scale so a flipped player still gets an upward offset.
            return (Vector2)p.transform.position + Vector2.up * 0.12f * scale;
        }

        internal static bool Gone(Player p)
        {
            // The null checks come before the dead and active checks, which dereference p and
            // p.data.
            return p == null || p.data == null || p.data.dead || !p.gameObject.activeInHierarchy;
        }

        internal static void Blast(WfShot s, Vector2 at, float radius, float damage, float launch)
        {
            if (!s.IsOwner) return;
            foreach (var e in WfUtil.Enemies(s.P))
            {
                var pos = (Vector2)e.transform.position;
                var dist = Vector2.Distance(at, pos);
                // Enemies beyond the radius plus their own radius, or without a clear line from
                // the blast point, are skipped.
                if (dist > radius + Players.Radius(e) || !CxAim.Clear(at, pos)) continue;
                // When an enemy is almost at the centre, the push direction falls back to straight
                // up instead of dividing by a near-zero distance.
                var away = dist > 0.05f ? (pos - at) / dist : Vector2.up;
                // Damage falls from full at the centre to 60% at the edge. For example, with
                // radius 4 and distance 2, it is 80%.
                var falloff = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(dist / Mathf.Max(0.1f, radius)));
                WfUtil.Hit(s, e, away, damage * falloff, away * launch + Vector2.up * 5f, 0.35f);
            }
        }
    }
}
