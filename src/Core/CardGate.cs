/*
 * Filters which cards a player may be offered: cards register requirements and exclusions, and a
 * Harmony postfix on the card draw keeps redrawing until the drawn card passes Allowed. Rules live
 * in static tables filled through RequireAny, RequireEach, RequireRule and Exclusive. The first
 * three replace any earlier rule for the same card name, while Exclusive adds another group.
 * Allowed matches cards by exact cardName against the player's current cards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrossverseCards.Core
{
    internal static class CardGate
    {
        /// <summary>
        /// These cards exclude each other: holding any one of them, the same card included, blocks
        /// drawing any of them.
        /// </summary>
        internal static readonly List<string> GunReplacers = new List<string>
        {
            "Razor", "Pulse Fist", "Black Bird", "Energy Discharge", "Azazel's Soul"
        };

        private static readonly Dictionary<string, string[]> Requires = new Dictionary<string, string[]>();
        private static readonly List<string[]> ExclusiveGroups = new List<string[]>();
        private static readonly Dictionary<string, string[][]> RequiresEach = new Dictionary<string, string[][]>();
        private static readonly Dictionary<string, Func<Player, bool>> Rules = new Dictionary<string, Func<Player, bool>>();

        internal static void RequireAny(string card, params string[] anyOf) { Requires[card] = anyOf; }

        internal static void RequireRule(string card, Func<Player, bool> rule) { Rules[card] = rule; }

        internal static void RequireEach(string card, params string[][] groups) { RequiresEach[card] = groups; }

        internal static void Exclusive(params string[] group) { ExclusiveGroups.Add(group); }

        internal static bool Has(Player p, string cardName)
        {
            if (p == null || p.data == null || p.data.currentCards == null) return false;
            foreach (CardInfo c in p.data.currentCards)
                if (c != null && c.cardName == cardName) return true;
            return false;
        }

        internal static bool Allowed(CardInfo card, Player p)
        {
            // A null card or player is never blocked.
            if (card == null || p == null) return true;
            // Slots.Allowed is checked first; failing it rejects the card before any name-based
            // rule.
            if (!Slots.Allowed(card, p)) return false;
            string n = card.cardName;
            if (GunReplacers.Contains(n))
            {
                foreach (string other in GunReplacers)
                    if (Has(p, other)) return false;
            }
            string[] need;
            if (Requires.TryGetValue(n, out need))
            {
                bool any = false;
                foreach (string x in need)
                    if (Has(p, x)) { any = true; break; }
                if (!any) return false;
            }
            string[][] groups;
            // Each group needs at least one held card; e.g. groups {A,B} and {C} accept a player
            // holding B and C but not one holding only A.
            if (RequiresEach.TryGetValue(n, out groups))
            {
                foreach (string[] g in groups)
                {
                    bool any = false;
                    foreach (string x in g)
                        if (Has(p, x)) { any = true; break; }
                    if (!any) return false;
                }
            }
            foreach (string[] g in ExclusiveGroups)
            {
                // Unlike gun replacers, an exclusive group does not block a second copy of the
                // same card.
                if (Array.IndexOf(g, n) < 0) continue;
                foreach (string other in g)
                    if (other != n && Has(p, other)) return false;
            }
            Func<Player, bool> rule;
            if (Rules.TryGetValue(n, out rule))
            {
                // A rule that throws is ignored, so the card stays allowed.
                try { if (!rule(p)) return false; } catch { }
            }
            return true;
        }
    }

    /// <summary>
    /// Patches the game's method under its own spelling, GetRanomCard.
    /// </summary>
    [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
    internal static class CardGatePatch
    {
        private static readonly MethodInfo Original =
            AccessTools.Method(typeof(CardChoice), "GetRanomCard");
        private static readonly FieldInfo PickerTypeField =
            AccessTools.Field(typeof(CardChoice), "pickerType");

        /// <summary>
        /// Maps the chooser's pickrID to a player: when pickerType reads as 0 the id is a team and
        /// that team's first player is used, otherwise it is a player index with Util.Players.ById
        /// as fallback. Convert.ToInt32 handles the field arriving from reflection as a boxed
        /// value.
        /// </summary>
        private static Player Picker(CardChoice cc)
        {
            PlayerManager pm = PlayerManager.instance;
            if (cc == null || pm == null || pm.players == null) return null;
            int id = cc.pickrID;
            if (id < 0) return null;
            object kind = PickerTypeField != null ? PickerTypeField.GetValue(cc) : null;
            if (kind != null && Convert.ToInt32(kind) == 0)
            {
                Player[] team = pm.GetPlayersInTeam(id);
                return team == null || team.Length == 0 ? null : team[0];
            }
            if (id < pm.players.Count && pm.players[id] != null) return pm.players[id];
            return Util.Players.ById(id);
        }

        /// <summary>
        /// Set while rerolling, because Original.Invoke runs the patched method again and would
        /// re-enter this postfix.
        /// </summary>
        private static bool rerolling;

        private static void Postfix(CardChoice __instance, ref GameObject __result)
        {
            if (rerolling || Original == null || __instance == null || __result == null) return;
            rerolling = true;
            try
            {
                Player p = Picker(__instance);
                if (p == null) return;
                // Up to 60 redraws; the card from the 60th redraw is kept without a further check,
                // and a null redraw keeps the previous card.
                for (int i = 0; i < 60 && __result != null; i++)
                {
                    if (CardGate.Allowed(__result.GetComponent<CardInfo>(), p)) break;
                    GameObject again = Original.Invoke(__instance, null) as GameObject;
                    if (again == null) break;
                    __result = again;
                }
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions from the invoked method in a
                // TargetInvocationException, so the inner message is logged.
                Plugin.Log?.LogWarning("Card gate reroll failed: " + (e.InnerException ?? e).Message);
            }
            finally
            {
                // Cleared in finally so early returns and failures do not leave gating switched
                // off for later draws.
                rerolling = false;
            }
        }
    }
}
