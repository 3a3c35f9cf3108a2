/*
 * Adjusts damage, movement and jumping through three Harmony prefixes on the game's own handlers.
 * The damage prefix drops a hit outright while the taker counts as Impervious. Otherwise it scales
 * the hit down by the attacker's weakness, then reports it to an HzHera on the attacker. The move
 * prefix zeroes input for Frozen players and trims horizontal input by Chill stacks. The jump
 * prefix refuses non-forced jumps while Frozen. Each prefix catches its own exceptions, so a
 * failure here still lets the original run.
 */
using HarmonyLib;
using UnityEngine;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.HadesII
{
    [HarmonyPatch(typeof(HealthHandler), "CallTakeDamage")]
    internal static class HzDamagePatch
    {
        /// <summary>
        /// Low priority makes this run after higher-priority prefixes, so __runOriginal already
        /// reflects whether one of them skipped the original.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(ref Vector2 damage, Player damagingPlayer, CharacterData ___data, bool __runOriginal)
        {
            // Preserve other mods' prefix decisions.
            if (!__runOriginal) return false;
            try
            {
                if (___data == null || damage == Vector2.zero) return true;
                Player taker = ___data.player;
                // Only damage from someone else is cancelled by Impervious; self-damage still
                // lands.
                if (taker != null && damagingPlayer != taker && HzState.Impervious(taker))
                {
                    HzLog.Once("hermes_phase", "Hyper Sprint: damage ignored during a dash for the first time.");
                    return false;
                }
                // Self-inflicted or sourceless damage skips weakness and Hera reporting.
                if (damagingPlayer == null || damagingPlayer == taker) return true;

                float weak = HzState.WeakAmount(damagingPlayer);
                // Example: weak 0.25 turns damage (0, 40) into (0, 30) before the original applies
                // it.
                if (weak > 0f) damage = damage * (1f - weak);

                // Hera sees the already weakened magnitude. It is told only on the attacker's
                // local client, only when the target is not blocking, and never while
                // HzHera.Echoing is set.
                if (!HzHera.Echoing && ___data.block != null && !___data.block.IsBlocking()
                    && Players.IsLocal(damagingPlayer.data))
                {
                    HzHera hera = damagingPlayer.GetComponent<HzHera>();
                    if (hera != null)
                        hera.OnDamageDealt(taker, damage.magnitude);
                }
            }
            catch (System.Exception e) { HzLog.Warn("Damage", e); }
            return true;
        }
    }

    // Frozen players cannot move; Chill slows horizontal movement.
    [HarmonyPatch(typeof(PlayerMovement), "Move")]
    internal static class HzMovePatch
    {
        private static void Prefix(ref Vector2 direction, CharacterData ___data)
        {
            if (___data == null || direction == Vector2.zero) return;
            try
            {
                Player player = ___data.player;
                if (HzState.Frozen(player)) { direction = Vector2.zero; return; }
                int chill = HzState.ChillStacks(player);
                if (chill > 0)
                    direction.x *= 1f - Mathf.Clamp(chill * Mathf.Max(0f, HzCfg.DemSlow.Value), 0f, 0.7f);
            }
            catch (System.Exception e) { HzLog.Warn("Chill", e); }
        }
    }

    // A Frozen player cannot skip or double jump. Jump itself still runs where it should.
    [HarmonyPatch(typeof(PlayerJump), "Jump")]
    internal static class HzJumpPatch
    {
        private static bool Prefix(bool forceJump, CharacterData ___data)
        {
            // Forced jumps bypass the Frozen check entirely.
            if (forceJump || ___data == null) return true;
            try
            {
                if (HzState.Frozen(___data.player))
                {
                    HzLog.Once("freeze_jump", "Ice Strike: a Frozen player's jump was blocked for the first time.");
                    return false;
                }
            }
            catch (System.Exception e) { HzLog.Warn("Freeze jump", e); }
            return true;
        }
    }
}
