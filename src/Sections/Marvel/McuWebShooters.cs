/*
 * On the local client, a jump pressed in the air that did not start a real jump fires the shooter.
 * Fire first looks for an enemy near the aim within web range. If it finds none, it zips the
 * wearer toward terrain along the aim. Either result runs its handler locally and sends it by RPC
 * to the other clients. Each handler sets readyAt on its client, so every client shares the
 * cooldown and plays the strand effects. The player's jump is watched through a JumpAction
 * subscription, which is rebound whenever the jump component changes.
 */
using System;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Marvel
{
    // Web Shooters: a jump pressed in the air with no jumps left fires a web. A web that catches
    // an enemy slows him and pulls him in; otherwise the wearer zips toward where it lands.
    public class McuWebShooters : Technique, IMcuGauge
    {
        /// <summary>
        /// Holds the Time.time at which the next shot is allowed. Fire and both RPC handlers set
        /// it.
        /// </summary>
        internal float readyAt;
        /// <summary>
        /// Records the frame of the last real jump, stamped by OnJump.
        /// </summary>
        private int lastJumpFrame = -1;

        public int GaugeOrder { get { return 20; } }
        public int GaugeCount { get { return 1; } }
        public int GaugeLit { get { return Time.time >= readyAt ? 1 : 0; } }
        public Color GaugeColor { get { return McuColors.Web; } }

        protected override void Awake() { base.Awake(); McuRegistry<McuWebShooters>.All.Add(this); }

        /// <summary>
        /// Setting it to zero makes every shooter ready at once.
        /// </summary>
        internal static void RearmAll() { McuRegistry<McuWebShooters>.ForEach(w => w.readyAt = 0f); }

        private void Start() { McuHud.Ensure(player); BindJump(); }

        // The frame of the player's own jump is kept, so a press that jumped does not also fire.
        private PlayerJump boundJump;

        private void BindJump()
        {
            PlayerJump j = data != null ? data.jump : null;
            // Rebinds only when the jump component has changed. The old handler is removed first,
            // so OnJump is never subscribed twice.
            if (j == boundJump) return;
            if (boundJump != null) boundJump.JumpAction -= OnJump;
            boundJump = j;
            if (boundJump != null) boundJump.JumpAction += OnJump;
        }
        private void OnJump() { lastJumpFrame = Time.frameCount; }
        private void Update()
        {
            // Checks every 60 frames in case data.jump has been replaced since Start.
            if (Time.frameCount % 60 == 0) BindJump();
        }

        private void LateUpdate()
        {
            try
            {
                if (!IsLocal || data == null || data.input == null) return;
                GeneralInput input = data.input;
                // Skips a press on the frame a real jump was recorded, so one press does not both
                // jump and fire.
                if (!input.jumpWasPressed || lastJumpFrame == Time.frameCount) return;
                if (!Alive || data.isStunned || input.stunnedInput || Time.time < readyAt) return;
                // The wearer must be airborne with no jumps left, more than 0.1 s past a wall
                // grab, and at least 0.1 s past the last jump.
                if (data.isGrounded || data.currentJumps > 0 || data.sinceWallGrab <= 0.1f || data.sinceJump < 0.1f) return;
                Fire();
            }
            catch (Exception ex) { McuLog.Warn("Web Shooters", ex); }
        }

        // The shot: a strand to an enemy near the aim inside web range, or else a zip toward terrain.
        private void Fire()
        {
            Vector2 aim = AimOwner();
            // Starts the shot just outside the wearer's body.
            Vector2 start = Ahead(transform.position, aim, Players.Radius(player) + 0.1f);

            // The web range is at least 2, and the assist angle is clamped to 0 through 90
            // degrees.
            Player caught = McuAim.Assist(player, start, aim, Mathf.Max(2f, McuCfg.WbWebRange.Value), Mathf.Clamp(McuCfg.WbAssist.Value, 0f, 90f));
            if (caught != null)
            {
                readyAt = Time.time + Mathf.Max(0.2f, McuCfg.WbCooldown.Value);
                bool blocking = McuNet.Blocking(caught);
                float slow = Mathf.Clamp(McuCfg.WbSlow.Value, 0.05f, 1f);
                // A blocking target gets a hold of 0 and no yank. The handler then only sprays
                // sparks.
                float hold = blocking ? 0f : Mathf.Max(0.1f, McuCfg.WbSlowSeconds.Value);
                McuWebHit(player.playerID, caught.playerID, slow, hold);
                if (Players.Networked) NetworkingManager.RPC_Others(typeof(McuWebShooters), nameof(McuWebHit),
                    player.playerID, caught.playerID, slow, hold);

                float yank = Mathf.Max(0f, McuCfg.WbYank.Value);
                if (yank > 0f && !blocking)
                {
                    Vector2 t = (Vector2)transform.position - (Vector2)caught.transform.position;
                    // Pulls toward the wearer with a slight upward tilt. A target directly to the
                    // right is pulled left and a little up.
                    Vector2 dir = (t.normalized + Vector2.up * 0.25f).normalized;
                    McuNet.Launch(caught, dir * yank, 0.3f);
                }
                McuLog.Once("web_hit", "Web Shooters webbed player " + caught.playerID + " (" + slow.ToString("0.##") + "x speed for " + hold.ToString("0.#") + "s).");
                return;
            }

            float maxRange = Mathf.Max(2f, McuCfg.WbZipRange.Value);
            Vector2 point; Vector2 normal;
            bool hit = Technique.CastTerrainHit(start, aim, maxRange, out point, out normal);
            // A hit stops short of the wall by the body radius plus 0.3. A miss dashes 60% of the
            // range but draws the strand to 75%. With a range of 10, a miss dashes 6 and draws the
            // strand 7.5 out.
            float reach = hit ? Vector2.Distance(start, point) - Players.Radius(player) - 0.3f : maxRange * 0.6f;
            if (!hit) point = start + aim * maxRange * 0.75f;
            // Zips shorter than 0.8 are dropped without spending the cooldown.
            if (reach < 0.8f) return;

            float speed = Mathf.Max(5f, McuCfg.WbZipSpeed.Value);
            // The cooldown starts only if the dash actually began.
            if (!McuDash.Begin(player, aim, reach, speed, 0.4f, "Web zip")) return;

            readyAt = Time.time + Mathf.Max(0.2f, McuCfg.WbCooldown.Value);
            // Shows the strand for the travel time plus 0.12 s. A reach of 6 at speed 20 gives
            // 0.42 s.
            float seconds = reach / speed + 0.12f;
            McuWebZip(player.playerID, point.x, point.y, seconds, hit);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(McuWebShooters), nameof(McuWebZip), player.playerID, point.x, point.y, seconds, hit);
            McuLog.Once("web_zip", "Web Shooters zip fired (" + reach.ToString("0.0") + " units, grabbed wall: " + hit + ").");
        }

        private void OnDestroy()
        {
            if (boundJump != null) boundJump.JumpAction -= OnJump;
            McuRegistry<McuWebShooters>.All.Remove(this);
        }

        [UnboundRPC]
        public static void McuWebZip(int playerID, float ax, float ay, float seconds, bool grabbed)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead) return;
            McuWebShooters w = p.GetComponent<McuWebShooters>();
            // Sets the cooldown on every client, so each client's gauge agrees.
            if (w != null) w.readyAt = Time.time + Mathf.Max(0.2f, McuCfg.WbCooldown.Value);

            Sfx.Play("mcu_web", 0.85f, UnityEngine.Random.Range(0.95f, 1.1f), 0f);
            McuWebStrand.Show(p, null, new Vector2(ax, ay), seconds);
            if (grabbed) Fx.Spawn(McuSprites.Web, new Vector2(ax, ay), UnityEngine.Random.Range(0f, 360f), 0.6f, 1.4f, Color.white, seconds + 0.4f, 15);
        }

        [UnboundRPC]
        public static void McuWebHit(int ownerID, int targetID, float slow, float seconds)
        {
            Player o = Players.ById(ownerID);
            Player t = Players.ById(targetID);
            if (o != null) { McuWebShooters w = o.GetComponent<McuWebShooters>(); if (w != null) w.readyAt = Time.time + Mathf.Max(0.2f, McuCfg.WbCooldown.Value); }
            if (t == null || t.data == null || t.data.dead) return;

            Sfx.Play("mcu_web", 0.9f, 0.9f, 0f);
            if (o != null) McuWebStrand.Show(o, t, t.transform.position, 0.35f);
            // A hold of 0 means the target was blocking, so no slow is applied.
            if (seconds <= 0f) { Fx.Sparks(t.transform.position, Vector2.up, 360f, 8, 3f, 8f, McuColors.Web, 0.3f, 0.12f); return; }
            McuBoosts.Set(t, "mcu_web", slow, 1f, 1f, 1f, seconds);
            McuWebbed.Show(t, seconds);
        }
    }
}
