using System;
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;


namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// Force Pull - when you hit an enemy with your gun, you yank them back toward you
    /// with a small upward lift. Only applies when the victim is within the configured
    /// minimum and maximum range; copies shorten the cooldown.
    /// </summary>
    public class SwForcePullEffect : Technique, ISwGauge
    {
        internal float readyAt = 0f;

        // ISwGauge - HUD primitives keyed off GaugeColor, not hardcoded per power.
        public int   GaugeOrder => 30;
        public bool  GaugeReady => Time.time >= readyAt;
        /// <summary>
        /// The same colour is used for the tether in SwPullFx; the two must be changed together.
        /// </summary>
        public Color GaugeColor => new Color(0.6f, 0.8f, 1f, 1f);

        protected override void Awake()
        {
            base.Awake();
            SwRegistry<SwForcePullEffect>.All.Add(this);
        }

        void Start()
        {
            SwHud.Ensure(this.player);
        }

        void OnDestroy()
        {
            SwRegistry<SwForcePullEffect>.All.Remove(this);
        }

        internal static void ResetAll()
        {
            SwRegistry<SwForcePullEffect>.ForEach(s => s.readyAt = 0f);
        }

        internal static float CooldownFor(Player p)
        {
            // A copy-based power factor applied to the base cooldown, never below 0.3 s. Example:
            // 6 * 1 * 0.8^2 = 3.84.
            return Mathf.Max(0.3f, SwCfg.PlCooldown.Value * SwForce.Cooldown(p)
                * SwStack.Pow(p, "Force Pull", SwCfg.PlMax.Value, SwCfg.PlStackCd.Value));
        }

        /// <summary>Called when this player's gun damaged a victim.</summary>
        internal void OnDealtDamage(Player victim)
        {
            if (!this.IsLocal || !this.Alive || Time.time < this.readyAt) return;
            // A held victim is skipped so the pull does not fight the Force Choke hold.
            if (!this.IsEnemy(victim) || SwHeld.IsHeld(victim)) return;

            Vector2 toMe = (Vector2)this.player.transform.position - (Vector2)victim.transform.position;
            float dist = toMe.magnitude;
            float minR = Mathf.Max(0f, SwCfg.PlMinRange.Value);
            float maxR = Mathf.Max(1f, SwCfg.PlMaxRange.Value);
            // minR is 0 or more, so dist is positive past this check and the division below is
            // finite whenever minR > 0.
            if (dist < minR || dist > maxR) return;                  // outside the configured range window

            // The local cooldown is armed at once; SwPullFx arms it again on every client, this
            // one included.
            this.readyAt = Time.time + CooldownFor(this.player);

            // Pull straight toward the caster with a small lift.
            float speed = Mathf.Clamp(dist * 2.4f, 12f, Mathf.Max(12f, SwCfg.PlSpeed.Value))
                        * SwForce.Launch(this.player);
            Vector2 pull = (toMe / dist) + Vector2.up * 0.22f; // tiny lift, never a fling
            Vector2 dir = pull.normalized;

            SwNet.Launch(victim, dir * speed, 0.5f);

            SwPullFx(this.player.playerID, victim.playerID);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(SwForcePullEffect), nameof(SwPullFx),
                    this.player.playerID, victim.playerID);

            SwForce.OnUse(this.player);
            SwLog.Once("pull", $"Force Pull yanked an enemy from {dist:0.0} units.");
        }

        /// <summary>Every client arms the caster's cooldown and shows the tether.</summary>
        [UnboundRPC]
        public static void SwPullFx(int playerID, int targetID)
        {
            Player caster = Players.ById(playerID);
            Player target = Players.ById(targetID);
            // No dead-player check here, unlike the other RPCs, so a tether shows even if the
            // target just died.
            if (caster == null || target == null) return;

            SwForcePullEffect self = caster.GetComponent<SwForcePullEffect>();
            if (self != null)
                self.readyAt = Time.time + CooldownFor(caster);

            Vector2 tPos = (Vector2)target.transform.position;
            Vector2 cPos = (Vector2)caster.transform.position;

            Vector2 toCaster = cPos - tPos;
            // A perpendicular vector spreads the strands; if the two players overlap, up is used
            // instead.
            Vector2 side = toCaster.sqrMagnitude > 0.001f
                ? new Vector2(-toCaster.y, toCaster.x).normalized
                : Vector2.up;
            Color col = new Color(0.6f, 0.8f, 1f, 1f);
            // One tether is a line - five strands give it some body for the moment it lasts.
            for (int i = -2; i <= 2; i++)
            {
                Vector2 off = side * (i * 0.28f);
                // The strands pinch toward the caster, with the offset cut to 30% at that end, and
                // the outer strands are dimmer.
                Fx.Beam(tPos + off, cPos + off * 0.3f, 0.12f, SwColors.A(col, 0.55f - Mathf.Abs(i) * 0.12f), 0.30f);
            }
            Fx.Ring(tPos, 2.6f, 0.4f, SwColors.A(col, 0.9f), 0.30f);
            Fx.Flash(tPos, 2.2f, SwColors.A(col, 0.6f), 0.20f);
            Fx.Flash(cPos, 1.6f, SwColors.A(col, 0.5f), 0.20f);

            // Debris streaming along the pull toward the caster.
            Fx.Sparks(tPos, toCaster, spread: 60f, count: 10, speedMin: 6f, speedMax: 16f,
                      color: col, life: 0.11f);
            Sfx.Play("sw_pull", 0.85f, UnityEngine.Random.Range(0.95f, 1.05f));
        }
    }
}
