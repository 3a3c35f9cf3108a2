using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Spider-Sense (one glowing gauge pip): the moment an enemy bullet is on course to
    /// pass within reach inside the warning window, a short boost engages and a sideways
    /// dodge steps out of its line; then a cooldown. Your own shots don't trigger it, and
    /// terrain between you and the bullet blocks it.
    /// 
    /// Detection is one sweep per frame over the shared Bullets index —
    /// closest-approach of straight-line motion inside the trigger window.
    /// </summary>
    public class McuSpiderSense : Core.Technique, IMcuGauge
    {
        internal float readyAt;

        public int GaugeOrder { get { return 25; } }
        public int GaugeCount { get { return 1; } }
        /// <summary>
        /// The single pip lights once the cooldown has run out.
        /// </summary>
        public int GaugeLit { get { return Time.time >= readyAt ? 1 : 0; } }
        public Color GaugeColor { get { return McuColors.Red; } }

        protected override void Awake()
        {
            base.Awake();
            McuRegistry<McuSpiderSense>.All.Add(this);
        }

        internal static void RearmAll()
        {
            // Zero means ready on the next frame, since Time.time is always at least 0.
            McuRegistry<McuSpiderSense>.ForEach(delegate (McuSpiderSense s) { s.readyAt = 0f; });
        }

        private void Start() { McuHud.Ensure(player); }

        private void Update()
        {
            // Only the owning client detects; the others learn of a trigger through the RPC.
            if (!IsLocal || !Alive) return;
            if (Time.time < readyAt) return;
            try
            {
                Vector2 me = transform.position;
                // Reach is the body radius plus a non-negative margin, so a near miss still
                // counts.
                float myR = Players.Radius(player) + Mathf.Max(0f, McuCfg.SsMargin.Value);
                float warn = Mathf.Clamp(McuCfg.SsWarn.Value, 0.02f, 2f);
                foreach (Bullets.Entry e in Bullets.AllNoCopy())
                {
                    if (e.Go == null || e.Move == null || !Bullets.IsEnemyOf(e, player)) continue;
                    Vector2 pos = e.Go.transform.position;
                    Vector2 vel = e.Move.velocity;
                    float vmag2 = vel.sqrMagnitude;
                    // Speed below 1 u/s is skipped, which also keeps the division by vmag2 away
                    // from zero.
                    if (vmag2 < 1f) continue;                       // not flying (held/turret at rest)
                    Vector2 rel = me - pos;
                    if (rel.sqrMagnitude > 900f) continue;          // >30u: not worth checking
                    // Time along the bullet's straight path to its closest point to us: rel·vel /
                    // |vel|². A negative value means it is moving away.
                    float t = Vector2.Dot(rel, vel) / vmag2;        // time of closest approach
                    if (t < 0f || t > warn) continue;
                    Vector2 closest = pos + vel * t;
                    if ((closest - me).sqrMagnitude > myR * myR) continue;
                    if (McuAim.Wall(pos, closest)) continue;        // terrain in the way: safe
                    // One trigger per frame at most; the cooldown set in Trigger stops the sweep
                    // on later frames.
                    Trigger(pos, vel);
                    return;
                }
            }
            catch (Exception e)
            {
                McuLog.Warn("Spider-Sense", e);
            }
        }

        /// <summary>
        /// Cooldown scaled by the stack factor for the number of copies, never below 0.3 s.
        /// </summary>
        internal static float CooldownFor(Player p)
        {
            // each extra copy cuts the cooldown (floor 0.3 s)
            return Mathf.Max(0.3f, McuCfg.SsCooldown.Value * McuStack.Pow(p, "Spider-Sense",
                McuCfg.SsMax.Value, McuCfg.SsStackCd.Value));
        }

        private void Trigger(Vector2 bulletPos, Vector2 bulletVel)
        {
            // The cooldown is armed first, so a failure further down cannot make it fire every
            // frame.
            readyAt = Time.time + CooldownFor(player);
            float mult = Mathf.Max(1f, McuCfg.SsSpeed.Value);
            float seconds = Mathf.Max(0.05f, McuCfg.SsSeconds.Value);
            // Runs the boost and effects locally at once; the RPC repeats it on the other clients.
            McuSenseFx(player.playerID, mult, seconds);             // local burst + others
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(McuSpiderSense), nameof(McuSenseFx),
                    player.playerID, mult, seconds);
            // the dodge: Spider-Sense is a REFLEX, so spidey instinctively steps out of the
            // line — a perpendicular dash across the threat, lasting 0.3 s; no cooldown of
            // its own — the burst cooldown gates both.
            float off = Mathf.Max(0f, McuCfg.SsDodge.Value);
            if (off > 0.05f)
            {
                Vector2 me = transform.position;
                // Normal to the bullet's path; the sign below picks the side we already stand on,
                // with exactly on the line going to the positive side.
                Vector2 perp = (new Vector2(-bulletVel.y, bulletVel.x)).normalized;
                float side = Mathf.Sign(Vector2.Dot(me - bulletPos, perp));   // step away from its line
                if (side == 0f) side = 1f;
                // on the ground, a dodge that points down or runs flat is tilted upward
                Vector2 pivot = perp * side;
                // Grounded: if the dodge points down or barely up (y under 0.2), 0.6 up is added
                // so it lifts off the floor.
                if (data.isGrounded && pivot.y < 0.2f) { perp = (pivot + Vector2.up * 0.6f).normalized; pivot = perp; }
                Vector2 dir = pivot;
                // If less than 60 percent of the dash distance is clear, the other side is tried,
                // and if both are blocked it goes straight up. perp is only reused here as the out
                // parameter.
                if (CastTerrain(me, dir, off + Players.Radius(player), out perp) < off * 0.6f)
                {
                    dir = -dir;                                        // that side is walled: other way
                    if (CastTerrain(me, dir, off + Players.Radius(player), out perp) < off * 0.6f) dir = Vector2.up;
                }
                McuDash.Begin(player, dir, off, 34f, 0.3f, "Spider-Sense");
            }
            McuLog.Once("sense", "Spider-Sense warned of an incoming bullet and dodged.");
        }

        private void OnDestroy()
        {
            McuRegistry<McuSpiderSense>.All.Remove(this);
        }

        // ===================================================================
        // Visuals (static → RPC-safe)
        // ===================================================================
        [UnboundRPC]
        public static void McuSenseFx(int playerID, float mult, float seconds)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead) return;
            McuSpiderSense me = p.GetComponent<McuSpiderSense>();
            // Every client sets the same cooldown, so the gauge reads the same everywhere.
            if (me != null) me.readyAt = Time.time + CooldownFor(p);   // everyone's gauge on my clock
            McuBoosts.Set(p, "mcu_sense", mult, 1f, 1f, 1f, seconds);
            // Boost and cooldown apply even to a hidden body; only sound and visuals are skipped.
            if (!Core.BodyVisibility.Visible(p)) return;
            Sfx.Play("mcu_sense", 0.8f, 1f, 0f);
            Vector2 c = p.transform.position;
            float r = Players.Radius(p);
            // six jagged slashes flash red above the head
            Vector2 head = c + Vector2.up * r * 1.1f;
            for (int k = 0; k < 6; k++)
            {
                // Six slashes fan from 35° to 145° in 22° steps, an arc over the head.
                float ang = (35f + k * 22f) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Vector2 a0 = head + dir * r * 0.9f;
                Vector2 a1 = head + dir * r * 1.6f;
                Vector2 a2 = head + dir * r * 2.3f;
                // A sideways offset moves the middle joint of each slash so the two segments make
                // a zig-zag.
                Vector2 bend = new Vector2(-dir.y, dir.x) * r * 0.18f;
                Fx.Beam(a0, a1 + bend, 0.09f, McuColors.A(McuColors.Red, 0.95f), 0.3f);
                Fx.Beam(a1 + bend, a2 - bend, 0.09f, McuColors.A(McuColors.Red, 0.95f), 0.3f);
            }
            Fx.Flash(c, r * 5f, McuColors.A(McuColors.Red, 0.5f), 0.2f);
            Fx.Ring(c, r * 1.2f, r * 4.5f, McuColors.A(Color.white, 0.8f), 0.25f);
        }
    }
}
