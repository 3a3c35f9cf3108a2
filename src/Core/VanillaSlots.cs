using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib.Utils;
using UnityEngine;

namespace CrossverseCards.Core
{
    /// <summary>
    /// A HAND RULE: every hand shows a set number of cards from the base game. The setting counts for a 5-card hand
    /// and is scaled to other hand sizes (never the whole hand). At the start of a hand, that many slots other than
    /// the upgrade slot are planned; each planned slot deals a rarity-weighted vanilla card the picker can take:
    /// not already in the hand, not owned (unless it allows multiples), not blacklisted by an owned card, no gun-lock
    /// clash, and allowed by every gate. When nothing qualifies the slot rolls normally, and a later slot is forced
    /// so the count is still met.
    ///
    /// Vanilla is a CATEGORY: a card belongs to it when it is registered under the category "Vanilla".
    /// </summary>
    internal static class VanillaSlots
    {
        internal static ConfigEntry<int> PerHandSetting;

        private const string VanillaCategory = "Vanilla";

        private const int DefaultHandSize = 5;

        // ---- the current hand's plan and the current slot's candidate ----

        private static int need;        // vanilla cards this hand must show
        private static int handSize = DefaultHandSize;   // slots in this hand
        private static int dealt;       // vanilla cards already dealt in this hand
        private static readonly HashSet<int> ChosenSlots = new HashSet<int>();   // planned non-upgrade-slot indices that carry the cards
        private static string pendingName;  // candidate of the current slot

        // One-time logs, so the rule is verifiable in the console without spam.
        private static bool loggedDealt;

        private static bool loggedReplaced;

        private static bool loggedEmpty;

        internal static void BindConfig(ConfigFile cfg)
        {
            VanillaSlots.PerHandSetting = cfg.Bind<int>("Hand Rules", "VanillaCardsPerHand", 2, "Every hand you are dealt shows at least this many base-game (vanilla) cards. Counted for a 5-card hand and scaled for other hand sizes, never the whole hand. 0 turns it off.");
        }

        /// <summary>The number of vanilla slots a hand of this size must show; 0 when the rule is off or the hand too small.</summary>

        internal static int PerHand(int size)
        {
            int s = (VanillaSlots.PerHandSetting != null) ? VanillaSlots.PerHandSetting.Value : 0;
            if (s <= 0 || size <= 1)
            {
                return 0;
            }
            // Scaled from a 5-card hand and rounded to the nearest whole number, then clamped to
            // 1..size-1. A setting of 2 gives 2 for 5 slots, 1 for 3 slots (1.2), and 3 for 8
            // slots (3.2).
            return Mathf.Clamp(Mathf.RoundToInt((float)s * (float)size / (float)VanillaSlots.DefaultHandSize), 1, size - 1);
        }

        /// <summary>True when the card is in the Vanilla category.</summary>

        internal static bool IsVanilla(CardInfo card)
        {
            if (card == null)
            {
                return false;
            }
            Dictionary<string, Card> dict = CardManager.cards;
            Card c;
            // Looked up by the card object's name in the registry. A card missing from the
            // registry is not vanilla.
            return dict != null && dict.TryGetValue(card.gameObject.name, out c) && c != null && c.category == VanillaCategory;
        }

        /// <summary>
        /// Plans a freshly rolled hand: picks up to PerHand() distinct non-upgrade-slot indices to carry vanilla
        /// cards, so the count scales with the hand size.
        /// </summary>

        internal static void NewHand(int size, int upgradeSlot)
        {
            VanillaSlots.handSize = size;
            VanillaSlots.dealt = 0;
            VanillaSlots.pendingName = null;
            VanillaSlots.ChosenSlots.Clear();
            VanillaSlots.need = VanillaSlots.PerHand(size);
            if (VanillaSlots.need <= 0)
            {
                return;
            }
            List<int> pool = new List<int>();
            for (int i = 0; i < size; i++)
            {
                if (i != upgradeSlot)
                {
                    pool.Add(i);
                }
            }
            // When the upgrade slot takes one of too few slots, fewer slots are planned than need.
            for (int k = 0; k < VanillaSlots.need && pool.Count > 0; k++)
            {
                int j = UnityEngine.Random.Range(0, pool.Count);
                VanillaSlots.ChosenSlots.Add(pool[j]);
                pool.RemoveAt(j);
            }
        }

        /// <summary>
        /// The vanilla card to deal in this slot, or null to let it roll normally. Only planned slots deal one,
        /// unless the slots left are needed to meet the count.
        /// </summary>

        internal static GameObject ChooseFor(CardChoice cc, int idx, List<GameObject> hand, int upgradeSlot)
        {
            VanillaSlots.pendingName = null;
            if (VanillaSlots.need <= 0 || VanillaSlots.dealt >= VanillaSlots.need || cc == null)
            {
                return null;
            }
            try
            {
                // Count the slots left in this hand (the upgrade slot excluded); when they are no more than the cards
                // still owed, this slot must deal one.
                int left = 0;
                // Counts this slot plus every later slot other than the upgrade slot. With 5
                // slots, index 3 and upgrade slot 4, left is 1.
                for (int i = idx; i < Mathf.Max(VanillaSlots.handSize, idx + 1); i++)
                {
                    if (i == idx || i != upgradeSlot)
                    {
                        left++;
                    }
                }
                // When the cards still owed equal or exceed the slots left, any slot deals one.
                // This catches up after a planned slot fell through.
                bool force = VanillaSlots.need - VanillaSlots.dealt >= left;
                if (!VanillaSlots.ChosenSlots.Contains(idx) && !force)
                {
                    return null;
                }
                Player p = UpgradeSlot.Picker(cc);
                if (p == null || p.data == null || p.data.currentCards == null)
                {
                    return null;
                }
                CardInfo found = VanillaSlots.Choose(cc, p, hand);
                if (found == null)
                {
                    if (!VanillaSlots.loggedEmpty)
                    {
                        VanillaSlots.loggedEmpty = true;
                        Plugin.Log?.LogInfo("[HAND RULES] vanilla slot: no vanilla card is enabled and allowed for this picker; slot rolled normally.");
                    }
                    return null;
                }
                VanillaSlots.pendingName = found.cardName;
                return found.gameObject;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[HAND RULES] vanilla slot failed: " + e.Message);
                return null;
            }
        }

        /// <summary>Called after every spawn: counts a dealt vanilla card and logs, once each, the first vanilla deal and the first planned card another rule replaced.</summary>

        internal static void AfterSlot(CardInfo dealtSource)
        {
            if (VanillaSlots.need <= 0)
            {
                VanillaSlots.pendingName = null;
                return;
            }
            try
            {
                // Any vanilla card counts toward the quota, planned or not, so a normal roll can
                // fulfill it.
                bool isVanilla = VanillaSlots.IsVanilla(dealtSource);
                if (isVanilla)
                {
                    VanillaSlots.dealt++;
                }
                // With no candidate this slot, a dealt vanilla card is counted but not logged.
                if (VanillaSlots.pendingName == null)
                {
                    // This slot had no vanilla candidate: nothing to log.
                    return;
                }
                if (isVanilla && !VanillaSlots.loggedDealt)
                {
                    VanillaSlots.loggedDealt = true;
                    Plugin.Log?.LogInfo(string.Format("[HAND RULES] vanilla slot: dealt {0} ({1} of {2} slots per hand are vanilla).", dealtSource.cardName, VanillaSlots.need, VanillaSlots.handSize));
                }
                else if (!isVanilla && !VanillaSlots.loggedReplaced)
                {
                    VanillaSlots.loggedReplaced = true;
                    Plugin.Log?.LogInfo("[HAND RULES] vanilla slot: " + VanillaSlots.pendingName + " was replaced by " + ((dealtSource != null) ? dealtSource.cardName : "nothing") + " (another rule); a later slot catches up.");
                }
            }
            catch
            {
            }
            finally
            {
                VanillaSlots.pendingName = null;
            }
        }

        // A weighted roll over the vanilla cards the picker qualifies for, weighted by rarity. Every gate the
        // spawn itself uses decides eligibility, and the picker's own blacklist is respected.
        private static CardInfo Choose(CardChoice cc, Player p, List<GameObject> hand)
        {
            if (cc.cards == null)
            {
                return null;
            }
            HashSet<string> taken = new HashSet<string>();
            if (hand != null)
            {
                foreach (GameObject h in hand)
                {
                    CardInfo ci = (h != null) ? h.GetComponent<CardInfo>() : null;
                    if (ci != null)
                    {
                        taken.Add(ci.cardName);
                    }
                }
            }
            List<CardInfo> eligible = new List<CardInfo>();
            float total = 0f;
            foreach (CardInfo c in cc.cards)
            {
                // Cards that allow multiples may be dealt even when already owned.
                if (c == null || c.gameObject == null || !VanillaSlots.IsVanilla(c) || taken.Contains(c.cardName)
                    || UpgradeSlot.BlacklistedByOwned(c, p) || VanillaSlots.LockedGunClash(c, p)
                    || (!c.allowMultiple && UpgradeSlot.Owns(p, c.cardName)) || !UpgradeSlot.AllGatesAllow(c, p))
                {
                    continue;
                }
                eligible.Add(c);
                total += VanillaSlots.Weight(c);
            }
            if (eligible.Count == 0)
            {
                return null;
            }
            // Weighted pick: two commons and one rare total 21, so each common is chosen about 10
            // times in 21.
            float r = UnityEngine.Random.Range(0f, total);
            foreach (CardInfo e in eligible)
            {
                r -= VanillaSlots.Weight(e);
                if (r <= 0f)
                {
                    return e;
                }
            }
            // Reached only when float rounding leaves r slightly above 0 after the last
            // subtraction.
            return eligible[eligible.Count - 1];
        }

        // Rarity weights: commons 10, uncommons 4, everything else 1.
        private static float Weight(CardInfo c)
        {
            switch (c.rarity)
            {
                case CardInfo.Rarity.Common:
                    return 10f;
                case CardInfo.Rarity.Uncommon:
                    return 4f;
                default:
                    return 1f;
            }
        }

        // True when the card locks the gun to default and the player's held gun already does.
        private static bool LockedGunClash(CardInfo card, Player p)
        {
            // Only cards whose Gun locks to default can clash.
            Gun g = card.GetComponent<Gun>();
            if (g == null || !g.lockGunToDefault)
            {
                return false;
            }
            Holding h = p.data.GetComponent<Holding>();
            Gun held = (h != null && h.holdable != null) ? h.holdable.GetComponent<Gun>() : null;
            return held != null && held.lockGunToDefault;
        }
    }
}
