using System;
using HarmonyLib;
using UnityEngine;

namespace CrossverseCards.Sections.HadesIIArcana
{
    // ===================== cross-cutting game hooks =====================

    /// <summary>One place that turns "this player took damage" into every passive that cares. Kept out of
    /// the patch so the dealer/victim bookkeeping is easy to follow and to change.</summary>
    internal static class ArcEvents
    {
        /// <summary>
        /// Returns early on zero or negative amounts, so a hit that healed or was fully blocked
        /// triggers nothing. Self-damage feeds only the victim's caster, never the dealer's too.
        /// </summary>
        internal static void OnDamage(Player victim, Player dealer, float amount)
        {
            if (victim == null || amount <= 0f) return;
            ArcHurt.Mark(victim);

            var vc = victim.GetComponent<ArcHexCaster>();
            if (vc != null) vc.AddDamage(amount, false);
            if (dealer != null && dealer != victim)
            {
                var dc = dealer.GetComponent<ArcHexCaster>();
                if (dc != null) dc.AddDamage(amount, true);
            }
            var spell = victim.GetComponent<ArcSorceress>();
            if (spell != null) spell.OnHurt(amount);
        }
    }

    /// <summary>Reports every completed hit with the health it actually removed.</summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class ArcDamageEventPatch
    {
        /// <summary>
        /// Runs first so the health is captured before any other prefix changes it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CharacterData ___data, out float __state)
        {
            // The health before the hit, stored so the Postfix can compare it with the health
            // after.
            __state = ___data != null ? ___data.health : 0f;
        }

        private static void Postfix(CharacterData ___data, Player damagingPlayer, float __state)
        {
            if (___data == null) return;
            try
            {
                // Measured, not estimated: the health that actually went.
                float delta = __state - ___data.health;
                // Anything below 0.01 is treated as noise and not reported.
                if (delta > 0.01f) ArcEvents.OnDamage(___data.player, damagingPlayer, delta);
            }
            catch (Exception e) { ArcLog.Warn("Damage event", e); }
        }
    }

    /// <summary>Lets a player's death handler intercept damage before it lands.</summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class ArcDeathPatch
    {
        /// <summary>
        /// Very low priority means this runs after the other prefixes. __runOriginal lets it stand
        /// down when an earlier prefix has already cancelled the hit.
        /// </summary>
        [HarmonyPriority(Priority.VeryLow)]
        private static bool Prefix(HealthHandler __instance, CharacterData ___data, Vector2 damage, bool lethal,
            bool ignoreBlock, bool __runOriginal)
        {
            if (!__runOriginal || ___data == null || __instance == null || __instance.isRespawning) return true;
            try
            {
                var d = ___data.GetComponent<ArcDeath>();
                // Returning false cancels DoDamage completely, so the damage event patch sees no
                // change in health.
                return d == null || d.Intercept(damage, lethal, ignoreBlock);
            }
            catch (Exception e) { ArcLog.Warn("Death", e); return true; }
        }
    }

    /// <summary>The combat-side damage modifiers, applied before a hit is taken.</summary>
    [HarmonyPatch(typeof(HealthHandler), "CallTakeDamage")]
    internal static class ArcDamagePatch
    {
        private static void Prefix(ref Vector2 damage, Player damagingPlayer, CharacterData ___data)
        {
            // Only the multiplier is applied, so a zero vector would stay zero anyway.
            if (___data == null || damage == Vector2.zero) return;
            try
            {
                float mult = 1f;

                // The Huntress on an enemy, capped by the configured number of copies.
                Player target = ___data.player;
                // Only enemies on another team are boosted. Self-damage and friendly fire are left
                // unchanged.
                if (damagingPlayer != null && target != null && damagingPlayer != target && damagingPlayer.teamID != target.teamID)
                {
                    int copies = Mathf.Min(Arc.Count(damagingPlayer, "The Huntress"),
                        Mathf.Max(0, ArcCfg.HuMaxCopies.Value));
                    if (copies > 0 && ArcHuntress.Primed(damagingPlayer))
                    {
                        // The bonus stacks additively per copy: 2 copies at 0.25 gives ×1.5.
                        mult *= 1f + copies * Mathf.Max(0f, ArcCfg.HuBonus.Value);
                        ArcLog.Once("huntress_hit", "The Huntress boosted a hit for the first time.");
                    }
                    // The Titan on a healthy enemy (health above the threshold share of its max): a raw
                    // multiply per copy.
                    int titans = Mathf.Min(Arc.Count(damagingPlayer, "The Titan"),
                        Mathf.Max(0, ArcCfg.TiMaxCopies.Value));
                    if (titans > 0 && ___data.maxHealth > 0f
                        && ___data.health > ___data.maxHealth * Mathf.Clamp01(ArcCfg.TiThreshold.Value))
                    {
                        mult *= 1f + titans * Mathf.Max(0f, ArcCfg.TiBonus.Value);
                        ArcLog.Once("titan_hit", "The Titan boosted a hit on a healthy enemy for the first time.");
                    }
                }

                // Moonstone Axe guard on its own bearer (never against self).
                if (___data.player != null && (damagingPlayer == null || damagingPlayer != ___data.player))
                {
                    var axe = ___data.player.GetComponent<ArcAxe>();
                    if (axe != null && axe.GuardActive)
                    {
                        // The guard is clamped to 1 so the multiplier can't go negative. A guard
                        // of 1 cancels the hit completely.
                        mult *= 1f - Mathf.Clamp01(ArcCfg.AxGuard.Value);
                        ArcLog.Once("axe_guard", "Moonstone Axe guard reduced a hit for the first time.");
                    }
                }

                // The multipliers compound: Huntress ×1.5 with a 0.4 guard gives ×0.9.
                if (mult != 1f) damage = damage * mult;
            }
            catch (Exception e) { ArcLog.Warn("Damage modifiers", e); }
        }
    }

    /// <summary>Status slows and time bubbles scale horizontal movement intent, never teleport.</summary>
    [HarmonyPatch(typeof(PlayerMovement), "Move")]
    internal static class ArcSlowMovePatch
    {
        private static void Prefix(ref Vector2 direction, CharacterData ___data)
        {
            // Only horizontal intent is scaled, so jumping is not affected by slows.
            if (___data == null || direction.x == 0f) return;
            try
            {
                var p = ___data.player;
                // The slows don't stack. The stronger of the status and the bubble wins.
                float slow = Mathf.Max(ArcStatus.SlowAmount(p), ArcTimeBubble.SlowAt(p));
                if (slow <= 0f) return;
                // Capped at 85% so a slowed player can always move a little.
                direction.x *= 1f - Mathf.Clamp(slow, 0f, 0.85f);
            }
            catch (Exception e) { ArcLog.Warn("Slow", e); }
        }
    }

    /// <summary>Drives an active dash every physics step; the gravity patch below holds gravity off
    /// while a dash runs.</summary>
    [HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
    internal static class ArcDashPatch
    {
        private static void Prefix(PlayerVelocity __instance)
        {
            if (ArcDasher.Dashing.Count == 0 || __instance == null) return;
            try
            {
                // TryGetValue + reference compare (not ContainsKey + indexer): costs one dictionary lookup, not two,
                // on a prefix that runs every FixedUpdate for every player. Stale entries are pruned here instead of
                // letting the dictionary fill forever (a hook firing mid-dash with the dasher already destroyed).
                ArcDasher d;
                if (!ArcDasher.Dashing.TryGetValue(__instance, out d)) return;
                if (d == null) { ArcDasher.Dashing.Remove(__instance); return; }
                d.Tick(__instance);
            }
            catch (Exception e) { ArcDasher.Dashing.Remove(__instance); ArcLog.Warn("Dash", e); }
        }
    }

    [HarmonyPatch(typeof(Gravity), "FixedUpdate")]
    internal static class ArcDashGravityPatch
    {
        private static bool Prefix(Gravity __instance)
        {
            if (ArcDasher.Dashing.Count == 0 || __instance == null) return true;
            // Cheap scene-wide gate first (the count almost always is zero), one component lookup only for
            // the rare player that is actually dashing right now.
            var d = __instance.GetComponent<ArcDasher>();
            // Returning false skips the whole Gravity.FixedUpdate for as long as the dash runs.
            return d == null || !d.IsDashing;
        }
    }
}
