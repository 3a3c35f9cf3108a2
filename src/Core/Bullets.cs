/*
 * Keeps a registry of every bullet the game initialises, filled by a Harmony postfix on
 * Gun.BulletInit, so effects can query bullets, filter them by owner and destroy those in an area.
 * Entries are appended on spawn and dropped lazily by Prune, which runs at most once per frame and
 * removes destroyed or inactive bullets, so callers can still meet entries whose objects died
 * later that frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CrossverseCards.Core
{
    internal static class Bullets
    {
        internal sealed class Entry
        {
            public GameObject Go;
            public MoveTransform Move;
            public ProjectileHit Hit;
            public Player Owner;
            public int Id;
        }

        /// <summary>
        /// Shared list of tracked bullets; pruned on Add once it holds 256 entries, and on each All
        /// or AllNoCopy call.
        /// </summary>
        private static readonly List<Entry> Live = new List<Entry>();
        private static int lastPruneFrame = -1;

        internal static void Add(GameObject bullet, Player owner)
        {
            if (bullet == null) return;
            if (Live.Count >= 256) Prune();
            Live.Add(new Entry
            {
                Go = bullet,
                Move = bullet.GetComponent<MoveTransform>(),
                Hit = bullet.GetComponent<ProjectileHit>(),
                Owner = owner,
                Id = bullet.GetInstanceID()
            });
        }

        private static void Prune()
        {
            // The frame guard keeps repeated queries within one frame from rescanning the list.
            if (lastPruneFrame == Time.frameCount) return;
            lastPruneFrame = Time.frameCount;
            Live.RemoveAll(e => e.Go == null || !e.Go.activeInHierarchy);
        }

        internal static List<Entry> All()
        {
            Prune();
            // A copy, so callers may spawn bullets while iterating without changing the list they
            // enumerate.
            return new List<Entry>(Live);
        }

        internal static List<Entry> AllNoCopy()
        {
            Prune();
            // Returns the shared list itself; adding a bullet while a caller enumerates it would
            // throw InvalidOperationException.
            return Live;
        }

        internal static bool IsEnemyOf(Entry e, Player p)
        {
            // Ownerless bullets count as enemies of everyone; a player's own and teammates'
            // bullets do not.
            return e != null && p != null && (e.Owner == null || (e.Owner != p && !(e.Owner.teamID == p.teamID)));
        }

        internal static void Erase(Entry e, Color poof)
        {
            if (e == null || e.Go == null) return;
            Fx.Flash(e.Go.transform.position, 0.7f, poof, 0.12f);
            UnityEngine.Object.Destroy(e.Go);
        }

        internal static int EraseInCapsule(Vector2 a, Vector2 b, float radius, Player protect, Color poof)
        {
            int n = 0;
            foreach (Entry e in All())
            {
                if (e.Go == null) continue;
                // With protect null every bullet in range is erased, whoever owns it.
                if (protect != null && !IsEnemyOf(e, protect)) continue;
                if (DistanceToSegment(e.Go.transform.position, a, b) <= radius)
                {
                    Erase(e, poof);
                    n++;
                }
            }
            return n;
        }

        internal static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // A segment shorter than 0.001 units is treated as the point a.
            if (len2 < 0.000001f) return Vector2.Distance(p, a);
            // Projects p onto ab, clamped to the ends; e.g. a (0,0), b (4,0), p (5,3) gives t 1.25
            // clamped to 1 and distance √10 ≈ 3.16.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
            return Vector2.Distance(p, a + ab * t);
        }
    }

    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class BulletInitPatch
    {
        private static void Postfix(Gun __instance, GameObject bullet)
        {
            try
            {
                Bullets.Add(bullet, __instance != null ? __instance.player : null);
            }
            catch (Exception e)
            {
                // Logged and swallowed so a registry failure never breaks the game's own bullet
                // setup.
                Plugin.Log?.LogWarning("Bullet registry: " + e.Message);
            }
        }
    }
}
