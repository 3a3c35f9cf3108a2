using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CrossverseCards.Core
{
    // One of a kind, per hand: no dealt hand shows two things you could only ever KEEP ONE
    // of — a second weapon, or a second card from the same slot (throw-style extras like
    // Sister Blades ride with their group). Re-rolls instead of hiding a pick, so a hand
    // always has 3 genuinely different options. Combo pieces are exempt (a second piece of
    // YOUR build card still gets offered — the connector upgrade board does the same).
    internal static class HandRules
    {
        internal static ConfigEntry<bool> Enabled;

        internal static void BindConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Hand Rules", "OnePerHand", true,
                "A dealt hand never shows two weapons (gun replacers) or two cards from the same "
                + "slot you could only keep one of, unless the second is a combo piece for your "
                + "build.");
        }

        // The mutually-exclusive groups a card belongs to: its whole SLOT, or a keep-one
        // weapon cluster. Throw-style extras like Sister Blades belong to GUN.
        private static IEnumerable<KeyValuePair<string, int>> Groups(string name)
        {
            // The weapon's index in GunReplacers is its row, so any two different gun replacers
            // fall in different rows of GUN and clash.
            if (CardGate.GunReplacers.Contains(name))
                yield return new KeyValuePair<string, int>(
                    "GUN", Array.IndexOf(CardGate.GunReplacers.ToArray(), name));
            // A card listed in several slots yields one group for each of them.
            for (int s = 0; s < Slots.Table.Length; s++)
                for (int f = 0; f < Slots.Table[s].Length; f++)
                    if (Array.IndexOf(Slots.Table[s][f], name) >= 0)
                        yield return new KeyValuePair<string, int>(Slots.Names[s], f);
        }

        // Would a fresh copy of `name` clash with the cards already in this hand?
        // A clash is another card in the same group but a different row of it.
        private static bool Clashes(string name, List<GameObject> hand)
        {
            // An empty or missing hand never clashes.
            if (hand == null || hand.Count == 0) return false;
            var mine = new List<KeyValuePair<string, int>>(Groups(name));
            if (mine.Count == 0) return false;     // not in any exclusive group → no possible clash
            foreach (var go in hand)
            {
                var chInfo = go != null ? go.GetComponent<CardInfo>() : null;
                // Copies of the same card are skipped, so a duplicate is never treated as a clash.
                if (chInfo == null || chInfo.cardName == name) continue;  // same card is allowed
                foreach (var theirs in Groups(chInfo.cardName))
                    foreach (var own in mine)
                        if (theirs.Key == own.Key && theirs.Value != own.Value) return true;
            }
            return false;
        }
        // A combo piece joins a build that WANTS IT: something it enables, or that enables
        // something else already held — same connections the upgrade board conducts on.
        private static bool IsComboPiece(CardChoice cc, CardInfo piece, Player p)
        {
            if (cc.cards == null || p == null || p.data == null || p.data.currentCards == null)
                return false;
            var held = p.data.currentCards;
            var with = new List<CardInfo>(held); with.Add(piece);
            var alone = new List<CardInfo> { piece };
            try
            {
                foreach (var card in cc.cards)
                {
                    if (card == null || card == piece || card.cardName == piece.cardName) continue;
                    // A card the player is already offered gains nothing from this piece, so it
                    // cannot make the piece a combo piece.
                    if (UpgradeSlot.AllGatesAllow(card, p)) continue;   // offered anyway → no pull
                    // currentCards is swapped temporarily to test the gates. The finally block
                    // restores the held list even if a gate throws.
                    p.data.currentCards = with;
                    bool inBuild = UpgradeSlot.AllGatesAllow(card, p);
                    p.data.currentCards = alone;
                    bool standalone = UpgradeSlot.AllGatesAllow(card, p);
                    p.data.currentCards = held;
                    // The card opens only with the piece added to the held cards, not with the
                    // piece on its own. So the piece links into the existing build.
                    if (inBuild && !standalone) return true;
                }
            }
            finally { p.data.currentCards = held; }
            return false;
        }

        private static readonly MethodInfo Original =
            AccessTools.Method(typeof(CardChoice), "GetRanomCard");
        private static readonly FieldInfo SpawnedField =
            AccessTools.Field(typeof(CardChoice), "spawnedCards");
        /// <summary>
        /// rerolling stops recursion, because Original.Invoke runs back through this same postfix.
        /// </summary>
        private static bool rerolling;
        private static bool loggedOnce;

        /// <summary>
        /// Re-deals a card that clashes with the hand, unless it is a combo piece for the
        /// picker's build. Bounded retries.
        /// </summary>
        [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
        internal static class DealPatch
        {
            /// <summary>
            /// Running last means this patch sees the result after every other postfix has changed
            /// it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CardChoice __instance, ref GameObject __result)
            {
                if (rerolling || Enabled == null || !Enabled.Value
                    || __result == null || Original == null) return;
                var hand = SpawnedField?.GetValue(__instance) as List<GameObject>;
                var chosen = __result.GetComponent<CardInfo>();
                if (chosen == null || !Clashes(chosen.cardName, hand)) return;
                Player picker;
                // If the picker cannot be found, the deal is left as it is rather than failing.
                try { picker = UpgradeSlot.Picker(__instance); } catch { return; }
                if (picker == null) return;   // nobody predictable picking → leave untouched

                rerolling = true;
                try
                {
                    if (IsComboPiece(__instance, chosen, picker)) return;   // keep; seed the build
                    string before = chosen.cardName;
                    // At most 30 redeals. If every one clashes, the last card dealt is kept.
                    for (int i = 0; i < 30; i++)      // bounded, so it always ends
                    {
                        var next = Original.Invoke(__instance, null) as GameObject;
                        if (next == null) break;
                        __result = next;
                        var ci = next.GetComponent<CardInfo>();
                        if (ci == null || !Clashes(ci.cardName, hand)
                            || IsComboPiece(__instance, ci, picker)) break;
                    }
                    // The flag is static, so the message is logged once per session, not once per
                    // reroll.
                    if (!loggedOnce)
                    {
                        loggedOnce = true;
                        Plugin.Log?.LogInfo("[HAND RULES] rerolled " + before
                            + ": the hand already had a card you could only keep one of.");
                    }
                }
                catch (Exception ex)
                { Plugin.Log?.LogWarning("[HAND RULES] reroll failed: " + (ex.InnerException ?? ex).Message); }
                finally { rerolling = false; }
            }
        }
    }
}
