/*
 * Wraps bullet hit handling with a Harmony prefix and postfix on ProjectileHit.RPCA_DoHit. The
 * prefix acts only when the original will run, this client has control, the hit wasn't blocked and
 * the shooter has an HzBoonBase hitting an enemy. It records an HzHitState and may temporarily
 * raise the projectile's damage multiplier for HzAphrodite's close-range bonus. Harmony hands that
 * state to the postfix. The postfix restores the multiplier, then calls each enabled IHzOnHit
 * component on the shooter in HitOrder.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.HadesII
{
    /// <summary>
    /// Carries one hit from prefix to postfix; OldMult is written back only when Scaled is true.
    /// </summary>
    internal sealed class HzHitState
    {
        public Player Shooter;
        public Player Target;
        public float OldMult;
        public bool Scaled;
    }

    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class HzHitPatch
    {
        /// <summary>
        /// Shared list reused every hit. The postfix loops over a ToArray copy, so a handler that
        /// triggers another hit and refills Buffer cannot disturb the running loop.
        /// </summary>
        static readonly List<IHzOnHit> Buffer = new List<IHzOnHit>();
        // Comparison delegates are allocated once; this sort path otherwise creates garbage every bullet hit.
        static readonly Comparison<IHzOnHit> ByOrder = (a, b) => a.HitOrder.CompareTo(b.HitOrder);

        // Runs after other prefixes: remembers the hit and applies the close-range multiplier for this hit only.
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(ProjectileHit __instance,
                                   bool ___hasControl, int viewID, bool wasBlocked,
                                   bool __runOriginal, out HzHitState __state)
        {
            __state = null;
            try
            {
                // Leaving __state null makes the postfix return at once for every filtered-out
                // hit.
                if (!__runOriginal || !___hasControl || wasBlocked
                    || viewID == -1 || __instance == null) return;
                Player shooter = __instance.ownPlayer;
                if (shooter == null || shooter.GetComponent<HzBoonBase>() == null) return;   // most players carry no boon

                PhotonView view = PhotonView.Find(viewID);
                // The hit object's PhotonView supplies the target; a non-player object yields
                // null, which IsEnemy then has to reject.
                Player target = view != null ? view.GetComponent<Player>() : null;
                if (!HzBoon.IsEnemy(shooter, target)) return;

                var state = new HzHitState
                {
                    Shooter = shooter, Target = target,
                    OldMult = __instance.dealDamageMultiplierr,
                };

                HzAphrodite aphrodite = shooter.GetComponent<HzAphrodite>();
                if (aphrodite != null)
                {
                    float mult = aphrodite.CloseMult(target);
                    // Multipliers at or barely above 1 change nothing and leave Scaled false, so
                    // the postfix won't restore anything.
                    if (mult > 1.001f)
                    {
                        state.Scaled = true;
                        // Example: old multiplier 1 and mult 1.5 means the original deals 1.5x,
                        // and the postfix puts 1 back.
                        __instance.dealDamageMultiplierr *= mult;
                        HzLog.Once("aphrodite_close",
                            $"Flutter Strike close-range bonus applied for the first time (x{mult:0.##}).");
                    }
                }
                __state = state;
            }
            catch (Exception e) { HzLog.Warn("Hit prefix", e); }
        }

        // Restore Strike's temporary hit multiplier after hit effects, then tell live bonuses what happened.
        private static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel,
                                    HzHitState __state)
        {
            if (__state == null) return;
            try
            {
                // Restoring first keeps the bonus confined to this one hit, even if a handler
                // later throws.
                if (__state.Scaled && __instance != null)
                    __instance.dealDamageMultiplierr = __state.OldMult;

                Player shooter = __state.Shooter;
                Player target = __state.Target;
                // Enemy status is checked again after the original hit and again before each
                // handler, so dispatch stops as soon as the pair no longer qualifies.
                if (!HzBoon.IsEnemy(shooter, target)) return;

                Buffer.Clear();
                foreach (MonoBehaviour mb in shooter.GetComponents<MonoBehaviour>())
                    if (mb is IHzOnHit h && mb.enabled) Buffer.Add(h);
                Buffer.Sort(ByOrder);
                foreach (IHzOnHit h in Buffer.ToArray())
                {
                    if (!HzBoon.IsEnemy(shooter, target)) break;
                    // Each handler has its own try, so one failing bonus doesn't stop the later
                    // ones.
                    try { h.OnBulletHit(target, hitPoint, vel); }
                    catch (Exception e) { HzLog.Warn(h.GetType().Name + " hit", e); }
                }
            }
            catch (Exception e) { HzLog.Warn("Hit postfix", e); }
        }
    }
}
