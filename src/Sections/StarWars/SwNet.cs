/*
 * SwAim gives the cards their shared tests: who is an enemy, who is blocking, bearer scale, 2D
 * rotation, and which client controls a bullet copy, over the Bullets registry. SwNet applies
 * launches and heals by running the RPC body locally and then sending the same call to the other
 * clients when Players.Networked is set. SwLaunch acts only on the client where the victim is
 * local and skips blocking or held players, writing the private velocity field through reflection.
 * SwHeal heals on every client that runs it and shows a cue where the body is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// Targeting helpers shared by the Star Wars cards.
    /// </summary>
    internal static class SwAim
    {
        /// <summary>
        /// AccessTools.Field returns null when the field is missing, and ShooterDecides then falls
        /// back to whether the bullet's owner is local.
        /// </summary>
        private static readonly FieldInfo HasControlField = AccessTools.Field(typeof(ProjectileHit), "hasControl");

        internal static bool IsEnemy(Player owner, Player p)
        {
            // Excludes self, teammates, dead and inactive players; both players must be non-null.
            return p != null && owner != null && p != owner && p.data != null && !p.data.dead
                   && p.gameObject.activeInHierarchy && p.teamID != owner.teamID;
        }

        /// <summary>True while a player's own block is guarding (and may therefore shrug effects off).</summary>
        internal static bool Blocking(Player p)
        {
            return p != null && p.data != null && p.data.block != null && p.data.block.IsBlocking();
        }

        /// <summary>Beam and texture size scale with the bearer.</summary>
        internal static float Scale(Player p) { return p == null ? 1f : Mathf.Clamp(Mathf.Abs(p.transform.lossyScale.x), 0.8f, 1.8f); }

        /// <summary>Counter-clockwise 2D rotation, degrees.</summary>
        internal static Vector2 Rotate(Vector2 v, float deg)
        {
            // Example: (1,0) rotated by 90 gives (0,1); negative degrees turn clockwise.
            float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        internal static IEnumerable<Player> Enemies(Player owner)
        {
            if (PlayerManager.instance == null) yield break;
            // Iterates a copy of the player list, so a change to the list between yields does not
            // break the loop.
            foreach (Player c in PlayerManager.instance.players.ToArray())
                if (IsEnemy(owner, c)) yield return c;
        }

        /// <summary>Whether THIS client may change a cluster entry.</summary>
        internal static bool ShooterDecides(Bullets.Entry e)
        {
            // The bullet's hasControl wins when it can be read; on a null hit, a missing field or
            // a failed read it falls back to whether the owner is local.
            try { if (e.Hit != null && HasControlField != null) return (bool)HasControlField.GetValue(e.Hit); }
            catch { }
            return e.Owner != null && Players.IsLocal(e.Owner.data);
        }

        /// <summary>Damage of a detected bullet after the game's multiplier (0 means none).</summary>
        internal static float BulletDamage(ProjectileHit h) { return h == null ? 0f : Mathf.Max(0f, h.damage * h.dealDamageMultiplierr); }

        /// <summary>Erases the nearest enemy bullet copy near a point that this client does not control.</summary>
        internal static void EraseRemoteCopy(Player protect, Vector2 at, Color poof)
        {
            Bullets.Entry best = null;
            // The starting distance doubles as the search radius: only a copy nearer than 1.8
            // world units qualifies, and the nearest of those is erased.
            float bestD = 1.8f;
            foreach (Bullets.Entry e in Bullets.All())
            {
                if (e.Go == null || !Bullets.IsEnemyOf(e, protect) || ShooterDecides(e)) continue;
                float d = Vector2.Distance(e.Go.transform.position, at);
                if (d < bestD) { best = e; bestD = d; }
            }
            if (best != null) Bullets.Erase(best, poof);
        }
    }

    /// <summary>
    /// The networked path for launch and heal.
    /// </summary>
    public static class SwNet
    {
        /// <summary>Yanks the victim's body along a velocity, capping how much existing momentum is kept.</summary>
        internal static void Launch(Player target, Vector2 velocity, float flying)
        {
            if (target == null) return;
            SwLaunch(target.playerID, velocity.x, velocity.y, flying);
            // SwLaunch acts only where Players.IsLocal holds for the victim, so of all clients
            // running this call just that one moves the body.
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(SwNet), nameof(SwLaunch),
                target.playerID, velocity.x, velocity.y, flying);
        }

        [UnboundRPC]
        public static void SwLaunch(int playerID, float vx, float vy, float flying)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead || !Players.IsLocal(p.data)) return;
            // A blocking or held victim ignores the launch entirely.
            if (SwAim.Blocking(p) || SwHeld.IsHeld(p)) return;
            try
            {
                if (VelocityField != null && p.data.playerVel != null)
                {
                    Vector2 cur = (Vector2)VelocityField.GetValue(p.data.playerVel);
                    Vector2 add = new Vector2(vx, vy);
                    float along = add.sqrMagnitude > 0.0001f ? Mathf.Max(0f, Vector2.Dot(cur, add.normalized)) : 0f;
                    // Keeps at most 8 of the current speed along the push: add (20,0) on cur (5,3)
                    // gives (25,0); cur (15,0) gives (28,0); cur (-10,0) gives (20,0); sideways
                    // speed is dropped.
                    Vector2 next = add + (add.sqrMagnitude > 0.0001f ? add.normalized * Mathf.Min(along, 8f) : Vector2.zero);
                    VelocityField.SetValue(p.data.playerVel, next);
                }
                // Flying flags only extend.
                if (flying > 0f && p.data.healthHandler != null)
                    p.data.healthHandler.flyingFor = Mathf.Max(p.data.healthHandler.flyingFor, flying);
            }
            catch (Exception ex) { SwLog.Warn("Launch", ex); }
        }

        internal static readonly FieldInfo VelocityField =
            AccessTools.Field(typeof(PlayerVelocity), "velocity");

        internal static void Heal(Player target, float amount)
        {
            if (target == null || amount <= 0f) return;
            SwHeal(target.playerID, amount);
            // Unlike SwLaunch, SwHeal has no locality check, so each client that runs it raises
            // its own copy of the health by the same amount.
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(SwNet), nameof(SwHeal), target.playerID, amount);
        }

        [UnboundRPC]
        public static void SwHeal(int playerID, float amount)
        {
            Player p = Players.ById(playerID);
            // Dead players are not healed.
            if (p == null || p.data == null || p.data.dead || p.data.healthHandler == null) return;
            p.data.healthHandler.Heal(amount);
            if (BodyVisibility.Visible(p))
            {
                Vector2 at = p.transform.position;
                Fx.Flash(at, 2.2f * SwAim.Scale(p), SwColors.A(SwColors.Heal, 0.45f), 0.25f);
                Fx.Sparks(at, Vector2.up, 120f, 6, 2f, 5f, SwColors.Heal, 0.45f, 0.1f);
            }
        }
    }
}
