/*
 * Harmony postfix on CardChoice's GetRanomCard that swaps a freshly dealt weapon card for a fusion
 * card. When the SecondWeaponFuses setting is on and the dealt card is a weapon, it looks up the
 * fusion between the picker's held weapon and the dealt card's name. The swap happens only if the
 * picker does not already own that fusion, it is not already among the cards on offer, and it can
 * be found in the choice's card list. Any exception is logged, and __result keeps whatever value
 * it had when the exception was thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    // Weapon+weapon fusion: a second weapon card is immediately transformed
    // into another title.
    [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
    internal static class WfDealPatch
    {
        /// <summary>
        /// Reflection handle to CardChoice's private spawnedCards list. If the field is not found,
        /// InHand treats the title as absent.
        /// </summary>
        private static readonly FieldInfo SpawnedField = AccessTools.Field(typeof(CardChoice), "spawnedCards");

        /// <summary>
        /// First priority runs this postfix ahead of other postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(CardChoice __instance, ref GameObject __result)
        {
            // The config entry is null-checked as well as read, so the patch does nothing until
            // the setting exists.
            if (__result == null || WfCfg.SecondWeaponFuses == null || !WfCfg.SecondWeaponFuses.Value) return;
            try
            {
                var incoming = __result.GetComponent<CardInfo>();
                if (incoming == null || !WfWeapons.IsWeapon(incoming.cardName)) return;
                var holder = UpgradeSlot.Picker(__instance);
                var heldWeapon = WfWeapons.Held(holder);
                var fusion = WfFusions.For(heldWeapon, incoming.cardName);
                // Checking both the picker's cards and the current offer keeps the same fusion
                // title from being dealt twice.
                if (fusion == null || Owns(holder, fusion.Title) || InHand(__instance, fusion.Title)) return;
                var card = Find(__instance, fusion.Title);
                if (card == null) return;
                __result = card.gameObject;
                // The log key includes the fusion index, so each fusion has its own entry.
                WfLog.Once("deal:" + fusion.Index, incoming.cardName + " dealt to a " + heldWeapon + " holder became " + fusion.Title + ".");
            }
            catch (Exception e) { WfLog.Warn("deal", e); }
        }

        static bool Owns(Player p, string title)
        {
            // Ownership is matched by cardName only.
            foreach (var card in p.data.currentCards) if (card != null && card.cardName == title) return true;
            return false;
        }

        static bool InHand(CardChoice cc, string title)
        {
            var spawned = SpawnedField?.GetValue(cc) as List<GameObject>;
            if (spawned == null) return false;
            foreach (var go in spawned)
            {
                var card = go != null ? go.GetComponent<CardInfo>() : null;
                if (card != null && card.cardName == title) return true;
            }
            return false;
        }

        static CardInfo Find(CardChoice cc, string title)
        {
            // Only the first card in cc.cards whose name matches is returned.
            if (cc.cards == null) return null;
            foreach (var card in cc.cards)
                if (card != null && card.cardName == title) return card;
            return null;
        }
    }
}
