/*
 * When the local player is damaged by an enemy standing within range, this holds that attacker in
 * place for a while, optionally damages them, and starts a cooldown. OnWasDamaged runs the checks
 * and arms readyAt. It applies the hold locally through SwHeld.SwHold and then sends the same call
 * to the other clients over RPC. Each instance joins SwRegistry in Awake and leaves it in
 * OnDestroy, so ResetAll can clear every cooldown. readyAt is also what the HUD gauge reads
 * through GaugeReady.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;


namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// Force Choke - when an enemy within range hits you, you grab them and hold
    /// them in place for a moment, optionally dealing damage. Copies lengthen the
    /// hold and shorten the cooldown.
    /// </summary>
    public class SwForceChokeEffect : Technique, ISwGauge
    {
        /// <summary>
        /// Time.time at which the choke may trigger again; 0 means it is ready at once.
        /// </summary>
        internal float readyAt = 0f;

        // ISwGauge - HUD primitives keyed off GaugeColor, not hardcoded per power.
        public int   GaugeOrder => 50;
        public bool  GaugeReady => Time.time >= readyAt;
        public Color GaugeColor => SwColors.HoldOf(this.player);

        protected override void Awake()
        {
            base.Awake();
            // Registration lets ResetAll reach every live instance.
            SwRegistry<SwForceChokeEffect>.All.Add(this);
        }

        void Start()
        {
            SwHud.Ensure(this.player);
        }

        void OnDestroy()
        {
            SwRegistry<SwForceChokeEffect>.All.Remove(this);
        }

        internal static void ResetAll()
        {
            SwRegistry<SwForceChokeEffect>.ForEach(s => s.readyAt = 0f);
        }

        internal static float CooldownFor(Player p)
        {
            // The cooldown is the configured base times the Force cooldown multiplier times the
            // stacked copy factor, floored at 0.5 seconds. For example, a product of 0.3 still
            // yields 0.5.
            return Mathf.Max(0.5f, SwCfg.FcCooldown.Value * SwForce.Cooldown(p)
                * SwStack.Pow(p, "Force Choke", SwCfg.FcMax.Value, SwCfg.FcStackCd.Value));
        }

        /// <summary>Called when an attacker damaged this player.</summary>
        internal void OnWasDamaged(Player attacker)
        {
            // Only the owning client decides; other clients learn of the hold through the RPC
            // below.
            if (!this.IsLocal || !this.Alive || Time.time < this.readyAt) return;
            // An attacker who is already held is not grabbed again.
            if (!this.IsEnemy(attacker) || SwHeld.IsHeld(attacker)) return;
            if (SwHeld.IsHeld(this.player)) return;                    // can't choke while you're the one held

            float dist = Vector2.Distance(
                (Vector2)this.player.transform.position, (Vector2)attacker.transform.position);
            // Range is floored at 1 unit even if the config is smaller.
            if (dist > Mathf.Max(1f, SwCfg.FcRange.Value)) return;

            // The copy count is capped at FcMax.
            int copies = SwStack.Copies(this.player, "Force Choke", SwCfg.FcMax.Value);
            // Each copy beyond the first adds FcStackHold seconds, and a negative setting counts
            // as 0. The result is clamped to 0.1–5. For example, base 1, extra 0.5 and 3 copies
            // give 1 + 0.5·2 = 2 seconds.
            float secs = Mathf.Clamp(
                SwCfg.FcSeconds.Value + Mathf.Max(0f, SwCfg.FcStackHold.Value) * (copies - 1),
                0.1f, 5f);

            // The cooldown is armed only on this client and is not sent to the others.
            this.readyAt = Time.time + CooldownFor(this.player);
            SwHeld.SwHold(attacker.playerID, this.player.playerID, secs);
            if (CrossverseCards.Util.Players.Networked)
                UnboundLib.NetworkingManager.RPC_Others(typeof(SwHeld), nameof(SwHeld.SwHold),
                    attacker.playerID, this.player.playerID, secs);

            float damage = Mathf.Max(0f, SwCfg.FcDamage.Value) * Technique.DamageScale(this.Gun)
                         * SwForce.Damage(this.player);
            if (damage > 0f)
            {
                // Blocking is sampled before the hit; a blocked hit is not reported to
                // SwForce.OnDamage.
                bool shielded = SwAim.Blocking(attacker);
                HitPlayer(attacker, Vector2.up, damage, 0f, 0.25f);
                if (!shielded) SwForce.OnDamage(this.player, attacker, damage);
            }

            SwForce.OnUse(this.player);
            SwLog.Once("choke", $"Force Choke held an attacker for {secs:0.0}s ({copies} copies).");
        }
    }
}
