using CrossverseCards.Core;
using CrossverseCards.Util;
using System;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// The Space Stone (Red Skull): press block (shield button) twice within the window to
    /// teleport a fixed distance in the aim direction, then wait out the cooldown.
    /// The destination is clamped to any wall along the line (never through a map object) and
    /// kept inside the map bounds. Momentum is mostly shed on arrival.
    /// </summary>
    public class McuSpaceStone : Technique, IMcuGauge
    {
        internal float readyAt;
        /// <summary>
        /// Starts far in the past so the first press only opens the window and never teleports.
        /// </summary>
        float lastPress = -10f;

        public int GaugeOrder { get { return 70; } }
        public int GaugeCount { get { return 1; } }
        public int GaugeLit { get { return Time.time >= readyAt ? 1 : 0; } }
        public Color GaugeColor { get { return McuColors.Space; } }

        protected override void Awake()
        {
            base.Awake();
            McuRegistry<McuSpaceStone>.All.Add(this);
        }

        internal static void RearmAll()
        {
            McuRegistry<McuSpaceStone>.ForEach(s => s.readyAt = 0f);
        }

        void Start()
        {
            McuHud.Ensure(player);
        }

        void Update()
        {
            // Button edge read straight off the input (stock trigger pattern).
            if (!IsLocal || data == null || data.input == null || !data.input.shieldWasPressed) return;
            try
            {
                float now = Time.time;
                if (now - lastPress <= Mathf.Max(0.05f, McuCfg.SpWindow.Value))
                {
                    // Window closed on THIS press: no triple-press chaining across a lingering value.
                    lastPress = -10f;
                    if (!Alive || data.isStunned || now < readyAt) return;
                    Teleport();
                }
                else
                {
                    lastPress = now;
                }
            }
            catch (Exception e) { McuLog.Warn("Space Stone", e); }
        }

        void Teleport()
        {
            Vector2 from = (Vector2)transform.position;
            Vector2 dir = AimOwner();
            float radius = Players.Radius(player);
            float dist = Mathf.Max(1f, McuCfg.SpDistance.Value);

            // Cast to the desired end plus our own radius so the body, not its center, stops
            // against walls: then stop just short of the wall and never off the map.
            float hit = CastTerrain(from, dir, dist + radius, out Vector2 hitPoint);
            // Stops 0.25 units short of the wall, minus the body radius; a clear cast reaches the
            // full distance.
            float reach = Mathf.Min(hit - radius - 0.25f, dist);
            Vector2 to = from + dir * Mathf.Max(0f, reach);
            to = MapBounds.Clamp(to, radius + 0.5f);
            // If that spot still pokes into terrain, pull back along the line toward `from`.
            for (int step = 0; step < 12 && OverlapsTerrain(to, radius * 0.9f); step++)
                to = Vector2.MoveTowards(to, from, 0.5f);
            // Still wedged (or a no-op jump): decline WITHOUT arming the cooldown or
            // announcing the RPC, so the stone is not burned.
            if (Vector2.Distance(from, to) < 1.2f || OverlapsTerrain(to, radius * 0.9f)) return;

            readyAt = Time.time + Mathf.Max(0.2f, McuCfg.SpCooldown.Value);
            McuSpaceWarp(player.playerID, from.x, from.y, to.x, to.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(McuSpaceStone), nameof(McuSpaceStone.McuSpaceWarp), player.playerID, from.x, from.y, to.x, to.y);
            // Velocity is cut to 35% locally only; the owner's client moves its own body.
            Warp.ScaleVelocity(player, 0.35f);
            McuLog.Once("space", $"Space Stone teleport ({Vector2.Distance(from, to):0.0} units).");
        }

        void OnDestroy()
        {
            McuRegistry<McuSpaceStone>.All.Remove(this);
        }

        [UnboundRPC]
        public static void McuSpaceWarp(int playerID, float fx, float fy, float tx, float ty)
        {
            Player p = Players.ById(playerID);
            // A dead target is neither moved nor given the cooldown.
            if (p == null || p.data == null || p.data.dead) return;
            var sp = p.GetComponent<McuSpaceStone>();
            if (sp != null) sp.readyAt = Time.time + Mathf.Max(0.2f, McuCfg.SpCooldown.Value);

            var from = new Vector2(fx, fy);
            var to = new Vector2(tx, ty);
            Warp.MoveTo(p, to);
            if (!BodyVisibility.Visible(p)) return;
            Sfx.Play("mcu_space", 0.9f, 1f);
            foreach (var at in new[] { from, to })
            {
                Fx.Spinner(Fx.RingSprite, at, 2.6f, McuColors.A(McuColors.Space, 0.95f), 0.4f, 540f, 16);
                Fx.Flash(at, 3f, McuColors.A(McuColors.Space, 0.7f), 0.25f);
                Fx.Spawn(McuSprites.Gem, at, 45f, 0.4f, 1.4f, McuColors.A(new Color(0.6f, 0.8f, 1f), 0.9f), 0.3f, order: 18);
            }
            var path = to - from;
            for (int i = 0; i < 10; i++)
                Fx.Spark(Vector2.Lerp(from, to, i / 9f), path.normalized * 3f + UnityEngine.Random.insideUnitCircle * 2f,
                    0.13f, McuColors.A(McuColors.Space, 0.9f), 0.35f, 16);
        }
    }
}
