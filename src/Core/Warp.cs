using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CrossverseCards.Core
{
    /// <summary>
    /// Moves a player to a point by writing the transform directly, and adjusts the player's velocity in place.
    /// </summary>
    internal static class Warp
    {
        // PlayerCollision's last position, kept in step with the transform after a warp.
        private static readonly FieldInfo LastPosField = AccessTools.Field(typeof(PlayerCollision), "lastPos");

        /// <summary>Move the player to the point (z kept), briefly ignoring walls and, for remote players, movement sync.</summary>

        internal static void MoveTo(Player p, Vector2 pos)
        {
            if (p == null)
            {
                return;
            }
            Transform t = p.transform;
            // The z value is kept so the player stays on its own depth plane.
            t.position = new Vector3(pos.x, pos.y, t.position.z);
            PlayerCollision col = p.GetComponent<PlayerCollision>();
            if (col != null)
            {
                if (Warp.LastPosField != null)
                {
                    // lastPos is kept equal to the new position so PlayerCollision does not treat
                    // the jump as movement from the old spot.
                    Warp.LastPosField.SetValue(col, pos);
                }
                // Walls are ignored for 2 frames, so a warp that lands against terrain is not
                // pushed back at once.
                col.IgnoreWallForFrames(2);
            }
            if (!CrossverseCards.Util.Players.IsLocal(p.data))
            {
                SyncPlayerMovement sync = p.GetComponent<SyncPlayerMovement>();
                if (sync != null)
                {
                    // For players not controlled here, movement sync is paused for 0.3s so it does
                    // not pull them back toward the old spot.
                    sync.SetDontSyncFor(0.3f);
                }
            }
        }

        private static readonly FieldInfo VelocityField = AccessTools.Field(typeof(PlayerVelocity), "velocity");

        /// <summary>Scale the player's current velocity in place by k.</summary>

        internal static void ScaleVelocity(Player p, float k)
        {
            if (p == null || p.data == null || p.data.playerVel == null || Warp.VelocityField == null)
            {
                return;
            }
            // Vector2 is a value type, so the scaled copy must be written back.
            Vector2 v = (Vector2)Warp.VelocityField.GetValue(p.data.playerVel);
            Warp.VelocityField.SetValue(p.data.playerVel, v * k);
        }
    }
}
