using System;
using HarmonyLib;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Absorbs incoming damage with the body's arc reactor, shrinking or cancelling the hit.
    /// Also records every hit that is not blocked on the damage clock, which Healing Factor reads.
    /// Hits on bodies that are not playing, dead, respawning or blocking are left alone.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
    static class McuDamagePatch
    {
        [HarmonyPriority(Priority.HigherThanNormal)]
        static void Prefix(HealthHandler __instance, CharacterData ___data, ref Vector2 damage, bool ignoreBlock, bool __runOriginal)
        {
            // Skips when an earlier prefix already cancelled the original or the hit is empty.
            if (!__runOriginal || ___data == null || __instance == null || damage == Vector2.zero)
            {
                return;
            }

            try
            {
                if (!___data.isPlaying || ___data.dead || __instance.isRespawning)
                {
                    return;
                }

                // Blocked hits are not noted on the damage clock and never drain the reactor.
                if (___data.block != null && ___data.block.IsBlocking() && !ignoreBlock)
                {
                    return;
                }

                // Noted before the reactor check, so even a fully absorbed hit resets Healing
                // Factor's delay.
                McuDamageClock.Note(___data.player);

                McuArcReactor reactor = ___data.GetComponent<McuArcReactor>();
                if (reactor == null)
                {
                    return;
                }

                float raw = damage.magnitude;
                float left = reactor.Absorb(raw);
                if (left <= 0.0001f)
                {
                    damage = Vector2.zero;
                }
                else if (left < raw)
                {
                    // Keeps the hit's direction and scales its length to what the reactor left.
                    damage = damage / raw * left;
                }
            }
            catch (Exception e)
            {
                McuLog.Warn("Damage hook", e);
            }
        }
    }
}
