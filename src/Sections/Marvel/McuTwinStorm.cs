/*
 * Twin Storm's block ability. On the owning machine, a block throws two hammers angled a
 * configured amount either side of the aim, but only when the ability is off cooldown and no
 * hammer is already out. OnBlock picks the directions, a spawn point and two fresh ids, then runs
 * McuTwinThrow locally and sends it to the other machines, so every machine spawns the same pair.
 * McuTwinThrow resets the shared cooldown on both this component and McuMjolnir, spawns the
 * hammers and plays the thunder effects. Live instances sit in McuRegistry so that RearmAll can
 * clear every cooldown at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    // ============================================================================================
    // Twin Storm (Thor companion). Thunder and a matching hammer.
    // ============================================================================================

    /// <summary>Blocking throws the hammer and a second weapon at once.</summary>
    public class McuTwinStorm : BlockTechnique
    {
        /// <summary>
        /// Time.time at which the next throw is allowed; 0 means ready now.
        /// </summary>
        internal float readyAt;

        protected override void Awake()
        {
            base.Awake();
            // Registered here for RearmAll and removed again in OnDestroy.
            McuRegistry<McuTwinStorm>.All.Add(this);
        }

        protected override void Started()
        {
            McuHud.Ensure(player);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            McuRegistry<McuTwinStorm>.All.Remove(this);
        }

        internal static void RearmAll()
        {
            McuRegistry<McuTwinStorm>.ForEach(t => t.readyAt = 0f);
        }

        /// <summary>
        /// The configured value, floored at 0.3 seconds.
        /// </summary>
        private static float Cooldown => Mathf.Max(0.3f, McuCfg.TwCooldown.Value);

        protected override void OnBlock()
        {
            // Only the owning machine acts on blocks, and a hammer already in flight also prevents
            // a throw.
            if (!IsLocal || !Alive || Time.time < readyAt || McuHammer.InFlight(player))
            {
                return;
            }

            // Set before sending, so a second block in the same moment cannot throw again.
            readyAt = Time.time + Cooldown;

            // Both weapons are aimed `degrees` either side of the shared aim.
            Vector2 dir = AimOwner();
            float degrees = Mathf.Clamp(McuCfg.TwSpread.Value, 0f, 60f);
            // Example: aim (1, 0) at 30 degrees gives (0.866, 0.5) and (0.866, -0.5). At 0 degrees
            // both weapons fly the same way.
            Vector2 a = Rotate(dir, degrees);
            Vector2 b = Rotate(dir, -degrees);
            // Spawns just outside the player's body radius.
            Vector2 origin = Ahead((Vector2)transform.position, dir, Players.Radius(player) + 0.3f);

            // Ids are drawn on the throwing machine and sent along, so every machine tags the two
            // hammers the same way.
            int id1 = McuIds.Next();
            int id2 = McuIds.Next();
            McuTwinThrow(player.playerID, id1, id2, origin.x, origin.y, a.x, a.y, b.x, b.y);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(McuTwinStorm), nameof(McuTwinThrow), player.playerID,
                    id1, id2, origin.x, origin.y, a.x, a.y, b.x, b.y);
            }
            McuLog.Once("twinstorm", $"Twin Storm threw both weapons ({degrees:0} degrees apart from the aim).");
        }

        private static Vector2 Rotate(Vector2 v, float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c).normalized;
        }

        [UnboundRPC]
        public static void McuTwinThrow(int playerID, int id1, int id2,
            float ox, float oy, float ax, float ay, float bx, float by)
        {
            Player owner = Players.ById(playerID);
            if (owner == null || owner.data == null)
            {
                return;
            }

            // Both weapons come out of one action, so Twin Storm and the hammer share one cooldown.
            float cooldown = Cooldown;
            McuTwinStorm twin = owner.GetComponent<McuTwinStorm>();
            // Runs on every machine, so all copies agree on when both abilities are ready again.
            if (twin != null) twin.readyAt = Time.time + cooldown;
            McuMjolnir hammer = owner.GetComponent<McuMjolnir>();
            if (hammer != null) hammer.readyAt = Time.time + cooldown;

            Vector2 origin = new Vector2(ox, oy);
            Vector2 da = new Vector2(ax, ay);
            Vector2 db = new Vector2(bx, by);
            try
            {
                // A near-zero direction falls back to Vector2.right; the hammers are spawned with
                // indices 1 and 2.
                McuHammer.Spawn(owner, id1, origin,
                    da.sqrMagnitude > 0.0001f ? da.normalized : Vector2.right, 1);
                McuHammer.Spawn(owner, id2, origin,
                    db.sqrMagnitude > 0.0001f ? db.normalized : Vector2.right, 2);
            }
            catch (Exception e) { McuLog.Warn("Twin Storm throw", e); }

            // The sound plays on every machine; the flash and bolts appear only when the owner's
            // body is visible.
            Sfx.Play("mcu_thunder", 0.55f, 1.2f, 0f);
            if (BodyVisibility.Visible(owner))
            {
                Fx.Flash(origin, 2.6f, McuColors.A(McuColors.PaleGold, 0.8f), 0.18f);
                McuFx.Bolt(origin, origin + da * 2.2f, 0.12f, McuColors.Lightning, 0.12f, 4, 0.3f);
                McuFx.Bolt(origin, origin + db * 2.2f, 0.12f, McuColors.PaleGold, 0.12f, 4, 0.3f);
            }
        }
    }
}
