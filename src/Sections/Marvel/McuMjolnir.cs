/*
 * Turns a block into a hammer throw along the aim direction. The throw needs a living local owner,
 * an elapsed cooldown, no hammer of this player in flight, and McuStack.TwinStorm returning false.
 * The owner sets the cooldown, computes a spawn point just outside the body and takes a fresh id.
 * It then runs McuHammerThrow locally and on every other client. Each client rearms the cooldown
 * and spawns the hammer under the same (playerID, id) pair, which McuHammerTurn uses later to find
 * it. The class also holds static RPC handlers for strike and arc effects; McuStormbreaker is an
 * empty marker whose presence is only logged here.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Mjolnir: blocking hurls the hammer in the aim direction, once per cooldown and only while
    /// no hammer of this player is already in flight.
    /// </summary>
    public class McuMjolnir : BlockTechnique, IMcuGauge
    {
        /// <summary>
        /// Time.time after which a throw is allowed; 0 means ready.
        /// </summary>
        internal float readyAt;

        public int GaugeOrder { get { return 30; } }
        public int GaugeCount { get { return 1; } }

        public int GaugeLit
        {
            get
            {
                // Lit only when the cooldown is over and no hammer of this player is in flight,
                // matching the checks in OnBlock.
                return Time.time >= readyAt && !McuHammer.InFlight(player) ? 1 : 0;
            }
        }

        public Color GaugeColor { get { return McuColors.Lightning; } }

        protected override void Awake()
        {
            base.Awake();
            McuRegistry<McuMjolnir>.All.Add(this);
        }

        protected override void Started()
        {
            McuHud.Ensure(player);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            McuRegistry<McuMjolnir>.All.Remove(this);
        }

        /// <summary>
        /// Zeroes the cooldown of every instance in the registry that Awake and OnDestroy maintain.
        /// </summary>
        internal static void RearmAll()
        {
            McuRegistry<McuMjolnir>.ForEach(delegate(McuMjolnir m)
            {
                m.readyAt = 0f;
            });
        }

        protected override void OnBlock()
        {
            if (!IsLocal || !Alive || Time.time < readyAt || McuHammer.InFlight(player) || McuStack.TwinStorm(player))
            {
                return;
            }

            // Cooldown is floored at 0.3 s and set before the throw is built.
            readyAt = Time.time + Mathf.Max(0.3f, McuCfg.MjCooldown.Value);

            Vector2 aim = AimOwner();
            // Starts 0.3 units beyond the body radius along the aim, so the hammer spawns clear of
            // the thrower.
            Vector2 origin = Technique.Ahead(transform.position, aim, Players.Radius(player) + 0.3f);
            // Shared with every client so later McuHammerTurn calls address the same hammer.
            int id = McuIds.Next();

            McuHammerThrow(player.playerID, id, origin.x, origin.y, aim.x, aim.y);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(McuMjolnir), nameof(McuHammerThrow),
                    player.playerID, id, origin.x, origin.y, aim.x, aim.y);
            }

            McuLog.Once("mjolnir", $"Mjolnir thrown (Stormbreaker: {GetComponent<McuStormbreaker>() != null}).");
        }

        /// <summary>Owner + every bystander build the thrown hammer.</summary>
        [UnboundRPC]
        public static void McuHammerThrow(int playerID, int id, float ox, float oy, float dx, float dy)
        {
            Player o = Players.ById(playerID);
            if (o == null || o.data == null)
            {
                return;
            }

            McuMjolnir m = o.GetComponent<McuMjolnir>();
            if (m != null)
            {
                // Runs on the sender and on every receiver, so each client's gauge shows the same
                // cooldown.
                m.readyAt = Time.time + Mathf.Max(0.3f, McuCfg.MjCooldown.Value);
            }

            Vector2 dir = new Vector2(dx, dy);
            // A near-zero aim cannot be normalized; it falls back to right.
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = Vector2.right;
            }

            McuHammer.Spawn(o, id, new Vector2(ox, oy), dir.normalized, 0);
        }

        [UnboundRPC]
        public static void McuHammerTurn(int playerID, int id, float x, float y)
        {
            // Looks the hammer up by thrower and id; does nothing if none is found.
            McuHammer h = McuHammer.Find(playerID, id);
            if (h != null)
            {
                h.TurnAt(new Vector2(x, y), false);
            }
        }

        [UnboundRPC]
        public static void McuBoltFx(float x, float y, float radius, bool storm)
        {
            // A storm strike uses the big thunder sound at full volume, pale gold and the branched
            // big sky bolt; otherwise the smaller sound at 0.85 in lightning colour.
            Sfx.Play(storm ? "mcu_thunder_big" : "mcu_thunder", storm ? 1f : 0.85f, UnityEngine.Random.Range(0.95f, 1.05f));
            McuFx.SkyBolt(new Vector2(x, y), radius, storm ? McuColors.PaleGold : McuColors.Lightning, storm);
        }

        [UnboundRPC]
        public static void McuArcFx(float x0, float y0, float x1, float y1)
        {
            // Pale gold jagged bolt between the two points, with a flash at the end point.
            McuFx.Bolt(new Vector2(x0, y0), new Vector2(x1, y1), 0.22f, McuColors.PaleGold, 0.25f, 6, 0.25f);
            Fx.Flash(new Vector2(x1, y1), 2f, McuColors.A(McuColors.PaleGold, 0.8f), 0.18f);
        }
    }

    /// <summary>Marker component for Stormbreaker.</summary>
    public class McuStormbreaker : MonoBehaviour { }
}
