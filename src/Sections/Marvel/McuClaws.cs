/*
 * Gives each living local owner a proximity melee attack: every frame, once its cooldown has
 * passed, it picks the nearest enemy within reach and not behind a wall, then slashes it. A slash
 * deals damage and knockback unless the target is blocking. It plays the effect locally and sends
 * the same RPC to the other clients. All clients share the readyAt timestamp: Slash and McuClawFx
 * set it, RearmAll zeroes it and GaugeLit reads it. Instances join the registry in Awake and leave
 * it in OnDestroy, which keeps RearmAll's sweep current.
 */
using System;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    public class McuClaws : Technique, IMcuGauge
    {
        /// <summary>
        /// Time.time at which the next slash is allowed; 0 makes it ready at once.
        /// </summary>
        internal float readyAt;

        public int GaugeOrder { get { return 50; } }
        public int GaugeCount { get { return 1; } }
        /// <summary>
        /// The single gauge pip lights as soon as the cooldown has elapsed.
        /// </summary>
        public int GaugeLit { get { return Time.time >= readyAt ? 1 : 0; } }
        public Color GaugeColor { get { return McuColors.Adamantium; } }

        protected override void Awake()
        {
            base.Awake();
            McuRegistry<McuClaws>.All.Add(this);
        }

        /// <summary>
        /// Makes every registered instance ready immediately.
        /// </summary>
        internal static void RearmAll()
        {
            McuRegistry<McuClaws>.ForEach(delegate(McuClaws c)
            {
                c.readyAt = 0f;
            });
        }

        private void Start()
        {
            McuHud.Ensure(player);
        }

        private void Update()
        {
            // Only the local owner picks targets; other clients get the outcome through McuClawFx.
            if (!IsLocal || !Alive || Time.time < readyAt)
            {
                return;
            }

            try
            {
                Vector2 me = transform.position;
                float r = Players.Radius(player);
                float reach = Mathf.Max(0.2f, McuCfg.AcReach.Value);

                Player best = null;
                // The best gap starts at reach and shrinks with each accepted enemy, so the loop
                // keeps the nearest one; on an exact tie the later enemy wins. For example, radii
                // 0.5 and 0.5 with centres 2 apart give a gap of 1, which passes a reach of 1.2.
                float gap = reach;
                foreach (Player q in McuNet.Enemies(player))
                {
                    Vector2 mid = q.transform.position;
                    // Edge-to-edge distance, which goes negative when the bodies overlap.
                    float g = Vector2.Distance(me, mid) - r - Players.Radius(q);
                    if (g > gap || McuAim.Wall(me, mid))
                    {
                        continue;
                    }

                    best = q;
                    gap = g;
                }

                if (best != null)
                {
                    Slash(best);
                }
            }
            catch (Exception e)
            {
                McuLog.Warn("Adamantium Claws", e);
            }
        }

        private void Slash(Player t)
        {
            // Cooldown is floored at 0.15 s and set before anything else, so a throw further down
            // still leaves it set and the owner does not retry every frame.
            readyAt = Time.time + Mathf.Max(0.15f, McuCfg.AcCooldown.Value);

            Vector2 me = transform.position;
            Vector2 at = t.transform.position;
            // When the centres coincide there is no direction to normalize, so it falls back to
            // right.
            Vector2 dir = (at - me).sqrMagnitude > 0.0001f ? (at - me).normalized : Vector2.right;

            bool blocked = McuNet.Blocking(t);
            if (!blocked)
            {
                McuNet.Damage(t, player, dir, Mathf.Max(0f, McuCfg.AcDamage.Value));
                // Knockback is tilted upward: a direction of (1,0) becomes (1,0.3), normalized to
                // about (0.958,0.287).
                McuNet.Launch(t, (dir + Vector2.up * 0.3f).normalized * Mathf.Max(0f, McuCfg.AcKnock.Value), 0.3f);
            }

            // Runs locally first, then on the other clients.
            McuClawFx(player.playerID, at.x, at.y, dir.x, dir.y, blocked);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(McuClaws), nameof(McuClawFx), player.playerID, at.x, at.y, dir.x, dir.y, blocked);
            }

            McuLog.Once("claws", $"Adamantium Claws slashed player {t.playerID} (blocked: {blocked}).");
        }

        private void OnDestroy()
        {
            McuRegistry<McuClaws>.All.Remove(this);
        }

        [UnboundRPC]
        public static void McuClawFx(int playerID, float x, float y, float dx, float dy, bool blocked)
        {
            Player o = Players.ById(playerID);
            if (o != null)
            {
                McuClaws c = o.GetComponent<McuClaws>();
                if (c != null)
                {
                    c.readyAt = Time.time + Mathf.Max(0.15f, McuCfg.AcCooldown.Value);
                }
            }

            Vector2 at = new Vector2(x, y);
            Vector2 dir = new Vector2(dx, dy);
            // Hit direction in degrees; the slash sprite is turned a further 90 degrees with up to
            // 20 degrees of random jitter.
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            // A blocked slash plays a softer, higher sound and sparks back along -dir, and returns
            // before the hit visuals.
            if (blocked)
            {
                Sfx.Play("mcu_claw", 0.6f, 1.3f, 0f);
                Fx.Sparks(at, -dir, 90f, 10, 6f, 12f, McuColors.Adamantium, 0.25f, 0.12f);
                return;
            }

            Sfx.Play("mcu_claw", 0.9f, UnityEngine.Random.Range(0.95f, 1.08f));
            Fx.Spawn(McuSprites.Slash, at, ang + 90f + UnityEngine.Random.Range(-20f, 20f), 1.6f, 2.5f, Color.white, 0.24f, ZDraw.ImpactFx);
            Fx.Flash(at, 2f, McuColors.A(McuColors.Adamantium, 0.8f), 0.14f);
            Fx.Sparks(at, dir, 70f, 12, 8f, 16f, McuColors.Red, 0.3f, 0.12f);
            Fx.Shake(dir * 0.5f);
        }
    }
}
