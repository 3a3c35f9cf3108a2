/*
 * A Harmony postfix on CardChoice.GetRanomCard. When a draw returns The One, Picker finds the
 * picking player and Qualifies checks for Red Pill plus at least OneNeeded other listed cards. If
 * the picker doesn't qualify, the draw is replaced by calling the original method again. The
 * rerolling flag makes the nested calls skip this postfix.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // The gate: "The One" is only offered to a picker who holds Red Pill and enough of the
    // other THE MATRIX cards. An ineligible draw is rerolled in place.
    [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
    internal static class MxOneGatePatch
    {
        /// <summary>
        /// Rerolls call the method through reflection, and Harmony's postfix still runs on those
        /// calls, which is why the rerolling flag is needed.
        /// </summary>
        private static readonly MethodInfo Original = AccessTools.Method(typeof(CardChoice), "GetRanomCard");
        private static readonly FieldInfo PickerTypeField = AccessTools.Field(typeof(CardChoice), "pickerType");
        private static bool rerolling;

        internal static bool Qualifies(Player p)
        {
            if (!CardGate.Has(p, "Red Pill"))
                return false;

            // A negative OneNeeded counts as zero, so only Red Pill is then needed.
            int needed = Mathf.Max(0, MxConfig.OneNeeded.Value);
            int other = 0;
            foreach (string n in MxNames.All)
            {
                if (n == "Red Pill" || n == "The One")
                    continue;
                if (CardGate.Has(p, n))
                    other++;
            }
            return other >= needed;
        }

        private static bool IsOne(GameObject card)
        {
            var info = card != null ? card.GetComponent<CardInfo>() : null;
            return info != null && info.cardName == "The One";
        }

        private static Player Picker(CardChoice cc)
        {
            var pm = PlayerManager.instance;
            if (cc == null || pm == null || pm.players == null)
                return null;
            int id = cc.pickrID;
            if (id < 0)
                return null;

            object type = PickerTypeField != null ? PickerTypeField.GetValue(cc) : null;
            // When pickerType converts to 0, pickrID is treated as a team ID and the team's first
            // player is used. Otherwise it is tried as an index into players, then looked up as a
            // player ID.
            if (type != null && Convert.ToInt32(type) == 0)
            {
                var team = pm.GetPlayersInTeam(id);
                return team != null && team.Length > 0 ? team[0] : null;
            }

            if (id < pm.players.Count && pm.players[id] != null)
                return pm.players[id];
            return Players.ById(id);
        }

        // Rerolls up to 60 times; if none of them works, the last draw stands.
        private static void Postfix(CardChoice __instance, ref GameObject __result)
        {
            if (rerolling || Original == null || __instance == null || !IsOne(__result))
                return;

            rerolling = true;
            try
            {
                Player picker = Picker(__instance);
                // Pickers that can't be resolved are let through, as are qualified ones.
                if (picker == null || Qualifies(picker))
                    return;

                // Stops when a draw isn't The One, after 60 tries, or when the original returns
                // null, which keeps the previous result.
                for (int tries = 0; tries < 60 && IsOne(__result); tries++)
                {
                    var retry = Original.Invoke(__instance, null) as GameObject;
                    if (retry == null)
                        break;
                    __result = retry;
                }
                MxLog.First("onegate", "The One gate rerolled a card the picker didn't qualify for (Red Pill + other THE MATRIX cards).");
                return;
            }
            catch (System.Exception e)
            {
                // Reflection wraps exceptions in TargetInvocationException, so the inner message
                // is logged when there is one.
                Plugin.Log?.LogWarning("[THE MATRIX] The One gate reroll failed: " + (e.InnerException ?? e).Message);
            }
            finally
            {
                // Clears the flag on every exit, including the early return for qualified pickers.
                rerolling = false;
            }
        }
    }
}
