/*
 * Runs a block-triggered axe cleave. The owner's block starts it, and the same start is sent to
 * the other clients, so each client then plays a windup, a delayed swing and a pulsing guard ring
 * from the same timers. OnBlock checks the cooldown and sends the aim. ArcRpcAxe finds the
 * player's component and calls Begin, which sets swingAt and guardUntil. Update fires Swing once
 * when swingAt passes and redraws the guard every frame. Only the owner's Swing applies damage and
 * knockback, and ResetRound clears the timers between rounds.
 */
using System;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesIIArcana
{
    /// <summary>
    /// Moonstone Axe: a heavy cleave. The blade throws foes aside, and the axe's
    /// owner holds a brief guard.
    /// </summary>
    public class ArcAxe : ArcBlockTechnique
    {
        /// <summary>
        /// Earliest time the next block may start a cleave; 0 means ready now.
        /// </summary>
        private float readyAt;
        private float guardUntil;
        /// <summary>
        /// Time the pending swing lands; -1 means none is pending, which Update detects with its
        /// &gt; 0 test.
        /// </summary>
        private float swingAt = -1f;
        private Vector2 swingAim;
        /// <summary>
        /// Guard ring renderer, made on first draw and then only shown or hidden until OnDestroy.
        /// </summary>
        private SpriteRenderer shell;

        protected override string[] Titles => new[] { "Moonstone Axe" };

        internal bool GuardActive => Time.time < guardUntil && Alive;

        protected override void OnBlock()
        {
            // Only the owning client starts cleaves, so the cooldown check and the RPC happen once
            // per block.
            if (!IsLocal || !Alive || Time.time < readyAt) return;
            Vector2 aim = AimOwner();
            // The cooldown has a floor of 0.3 s, whatever the config holds.
            readyAt = Time.time + Mathf.Max(0.3f, ArcCfg.AxCooldown.Value);

            // Runs here first and then on the other clients, so every client sets its timers from
            // the same aim.
            ArcRpcAxe(player.playerID, aim.x, aim.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ArcAxe), nameof(ArcRpcAxe),
                    player.playerID, aim.x, aim.y);
            ArcLog.Once("axe", "Moonstone Axe cleave fired for the first time.");
        }

        [UnboundRPC]
        public static void ArcRpcAxe(int playerID, float ax, float ay)
        {
            // Exceptions are logged and not rethrown, so a failing call stays inside this handler.
            try
            {
                Player p = Players.ById(playerID);
                var a = p != null ? p.GetComponent<ArcAxe>() : null;
                // Unknown players, players without this component and dead players are ignored.
                if (a == null || p.data == null || p.data.dead) return;
                a.Begin(new Vector2(ax, ay));
            }
            catch (Exception e) { ArcLog.Warn("Axe", e); }
        }

        private void Begin(Vector2 aim)
        {
            // A near-zero aim falls back to facing right, so the swing always has a unit
            // direction.
            swingAim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            float windup = Mathf.Clamp(ArcCfg.AxWindup.Value, 0f, 1f);
            swingAt = Time.time + windup;
            // The guard covers the windup plus AxGuardSeconds: a windup of 0.3 and a guard of 0.5
            // give guardUntil = now + 0.8.
            guardUntil = Time.time + windup + Mathf.Max(0f, ArcCfg.AxGuardSeconds.Value);

            Sfx.Play("arc_guard", 0.6f, 1f, 0f);
            if (BodyVisibility.Visible(player))
            {
                Vector2 p = transform.position;
                Fx.Flash(p - swingAim * 0.4f + Vector2.up * 0.8f, 2.4f,
                    ArcColors.A(ArcColors.Silver, 0.7f), windup + 0.1f);
                Fx.Ring(p, 0.4f, 2.6f, ArcColors.A(ArcColors.Teal, 0.8f), 0.25f);
            }
        }

        protected override void Update()
        {
            base.Update();
            if (swingAt > 0f && Time.time >= swingAt)
            {
                // Cleared before swinging so each Begin produces exactly one swing.
                swingAt = -1f;
                if (Alive) Swing();
            }
            DrawGuard();
        }

        private void Swing()
        {
            Vector2 o = transform.position;
            float r = Mathf.Max(0.5f, ArcCfg.AxRadius.Value);
            Vector2 mid = o + swingAim * r * 0.45f;
            float angle = Mathf.Atan2(swingAim.y, swingAim.x) * Mathf.Rad2Deg;

            if (BodyVisibility.Visible(player))
            {
                Fx.Spawn(ArcSprites.Cleave, o, angle, r * 1.6f, r * 2.25f,
                    ArcColors.A(ArcColors.Moon, 1f), 0.26f, 21);
                Fx.Spawn(ArcSprites.Cleave, o, angle + 14f, r * 1.4f, r * 2f,
                    ArcColors.A(ArcColors.Teal, 0.8f), 0.3f, 20);
                Fx.Flash(mid + swingAim * r * 0.4f, r * 1.6f, ArcColors.A(ArcColors.Silver, 0.8f), 0.18f);
                Fx.Sparks(mid + swingAim * r * 0.5f, swingAim, 120f, 16, 5f, 15f,
                    ArcColors.Silver, 0.35f, 0.14f);
                Fx.Shake(swingAim * 0.9f);
            }
            Sfx.Play("arc_axe", 0.9f, UnityEngine.Random.Range(0.95f, 1.05f), 0f);

            // Effects play on every client, but only the owner's client deals damage and
            // knockback, so each hit is applied once.
            if (!IsLocal) return;
            float dmg = Mathf.Max(0f, ArcCfg.AxDamage.Value) * Arc.Scale(player);
            float knock = Mathf.Max(0f, ArcCfg.AxKnock.Value);

            foreach (Player e in Arc.Enemies(player))
            {
                Vector2 d = (Vector2)e.transform.position - o;
                float dist = d.magnitude;
                // Reach includes the target's own radius, and r is at least 0.5.
                if (dist > r + Players.Radius(e)) continue;
                // Targets farther than 0.8 units and more than about 104 degrees off the aim (dot
                // below -0.25) are skipped. Closer targets are hit from any side.
                if (dist > 0.8f && Vector2.Dot(d / dist, swingAim) < -0.25f) continue;
                Arc.Hurt(e, player, dmg, swingAim);
                if (knock > 0f && !Arc.Blocking(e))
                    ArcNet.Launch(e, (swingAim + Vector2.up * 0.45f).normalized * knock, 0.5f);
                ArcLog.Once("axe_hit", "Moonstone Axe cleaved an enemy for the first time.");
            }
        }

        private void DrawGuard()
        {
            if (!GuardActive || !BodyVisibility.Visible(player))
            {
                if (shell != null) shell.enabled = false;
                return;
            }
            if (shell == null)
                shell = Fx.MakeSprite("XV_ArcAxeGuard", Fx.RingSprite, Color.white, 25);
            shell.enabled = true;
            float r0 = Players.Radius(player);
            float left = guardUntil - Time.time;
            shell.transform.position = transform.position;
            // The ring spans three player radii and pulses by 4 percent.
            float s = r0 * 3f * (1f + 0.04f * Mathf.Sin(Time.time * 18f));
            shell.transform.localScale = new Vector3(s, s, 1f);
            // Alpha fades over the guard's last third of a second: 0.1 s left gives 0.3 × 0.85 =
            // 0.255.
            shell.color = ArcColors.A(ArcColors.Teal, Mathf.Clamp01(left * 3f) * 0.85f);
        }

        internal override void ResetRound(bool battleStart)
        {
            // These values make the cleave ready at once and the guard inactive, and -1 drops any
            // pending swing. The next DrawGuard then hides the ring.
            readyAt = 0f;
            guardUntil = 0f;
            swingAt = -1f;
        }

        private void OnDisable()
        {
            if (shell != null) shell.enabled = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The guard sprite's object is destroyed together with the component.
            if (shell != null) UnityEngine.Object.Destroy(shell.gameObject);
        }
    }
}
