using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CrossverseCards.Core
{
    /// <summary>
    /// A dedicated draft slot for card unlocks and combos. Once per hand, with the configured chance, one slot is
    /// chosen: when its draw is about to happen and the picker qualifies for a card that every installed mod's gate
    /// allows only because of something the picker owns, that card is dealt instead of the normal roll. At most one
    /// such card appears in a hand; the next hand rolls the chance again.
    ///
    /// It is an ordinary slot, never an extra card: it only decides which card that slot reveals.
    /// </summary>
    internal static class UpgradeSlot
    {
        internal static ConfigEntry<bool> Enabled;

        internal static ConfigEntry<float> Chance;

        // Known card-gate patches ("assembly", "namespace.Class"). Each is applied only when that mod is installed.
        private static readonly (string asm, string type)[] Gates =
        {
            ("RedRisingCards", "RedRisingCards.Patches.CardGate"),
            ("JJKCards", "JJKCards.Core.PathGate"),
            ("MultiverseCards", "MultiverseCards.Core.CardGate"),
            ("OtherverseCards", "OtherverseCards.Core.CardGate"),
            ("AnimeverseCards", "AnimeverseCards.Core.CardGate"),
            ("CrossverseCards", "CrossverseCards.Core.CardGate"),
            ("StandverseCards", "StandverseCards.Core.CardGate"),
            ("GameverseCards", "GameverseCards.Core.CardGate"),
        };

        /// <summary>
        /// True when every gate allows the card for this picker now, but would not with an empty hand:
        /// the card is unlocked by something the picker owns.
        /// </summary>

        internal static bool IsUpgradeFor(CardInfo card, Player p)
        {
            if (card == null || p == null || p.data == null || p.data.currentCards == null)
            {
                return false;
            }
            // Every mod's gate must allow it, exactly as the spawn would.
            if (!AllGatesAllow(card, p))
            {
                return false;
            }
            // The hand is swapped for an empty list and restored in finally, even if a gate
            // throws. Gates must not keep a reference to the temporary list.
            List<CardInfo> saved = p.data.currentCards;
            p.data.currentCards = new List<CardInfo>();
            try
            {
                // With nothing applied, a gated card that is still allowed is just new, not an upgrade.
                return !AllGatesAllow(card, p);
            }
            finally
            {
                p.data.currentCards = saved;
            }
        }

        // The installed mods' card gates, resolved once.
        private static List<MethodInfo> gateMethods;

        // Nesting depth of SpawnUniqueCard, so only the outermost spawn is handled.
        private static int spawnDepth;

        // True once the current hand has its one qualifying card, so later slots of the same hand draw normally.
        private static bool handHasUpgrade;

        // One-time log of the qualifying card chosen for a hand, so the mod is verifiable in the console.
        private static bool loggedOnce;

        internal static GameObject PendingForce;

        private static string pendingName;

        // The slot of the current hand reserved for an upgrade, or -1 when none.
        private static int forcedSlot = -1;

        internal static void BindConfig(ConfigFile cfg)
        {
            UpgradeSlot.Enabled = cfg.Bind<bool>("Upgrade Slot", "Enabled", true, "Deal one unlock or combo card you qualify for (from any dalvovik mod) into every hand, ignoring rarity.");
            UpgradeSlot.Chance = cfg.Bind<float>("Upgrade Slot", "Chance", 1f, "Chance per hand (0 to 1) that the upgrade slot is used when you qualify for something.");
        }

        // Resolves the card gates once and reuses them, instead of scanning every type on every check.
        private static List<MethodInfo> GateMethods()
        {
            if (UpgradeSlot.gateMethods != null)
            {
                return UpgradeSlot.gateMethods;
            }
            UpgradeSlot.gateMethods = new List<MethodInfo>();
            // Look each gate type up in the loaded assembly that carries that mod's name.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an;
                // Some assemblies can throw when asked for their name; those are skipped.
                try { an = a.GetName().Name; } catch { continue; }
                foreach (var g in UpgradeSlot.Gates)
                {
                    if (an != g.asm)
                    {
                        continue;
                    }
                    Type t = a.GetType(g.type, false);
                    // Only a static Allowed(CardInfo, Player) is accepted. Any other signature
                    // counts as not found and is logged.
                    MethodInfo m = (t != null) ? t.GetMethod("Allowed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(CardInfo), typeof(Player) }, null) : null;
                    if (m != null)
                    {
                        UpgradeSlot.gateMethods.Add(m);
                    }
                    else
                    {
                        Plugin.Log?.LogWarning("[UPGRADE SLOT] gate " + g.type + " not found in " + g.asm);
                    }
                }
            }
            Plugin.Log?.LogInfo(string.Format("[UPGRADE SLOT] using {0} dalvovik card gates", UpgradeSlot.gateMethods.Count));
            return UpgradeSlot.gateMethods;
        }

        // True when every installed mod's card gate allows this card for this player; a gate that throws refuses.
        internal static bool AllGatesAllow(CardInfo card, Player p)
        {
            // One argument array is reused for every gate call.
            object[] args = new object[] { card, p };
            foreach (MethodInfo m in UpgradeSlot.GateMethods())
            {
                try
                {
                    if (!(bool)m.Invoke(null, args))
                    {
                        return false;
                    }
                }
                catch
                {
                    // A gate that throws, or returns something that cannot be cast to bool,
                    // refuses the card.
                    return false;
                }
            }
            return true;
        }

        /// <summary>True when the player already holds a card of that name.</summary>

        internal static bool Owns(Player p, string name)
        {
            foreach (CardInfo c in p.data.currentCards)
            {
                if (c != null && c.cardName == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when a card the player holds blacklists one of this card's categories.</summary>

        internal static bool BlacklistedByOwned(CardInfo card, Player p)
        {
            // A card without categories can never be blacklisted.
            if (card.categories == null)
            {
                return false;
            }
            foreach (CardInfo owned in p.data.currentCards)
            {
                if (owned == null || owned.blacklistedCategories == null)
                {
                    continue;
                }
                foreach (CardCategory cat in card.categories)
                {
                    if (Array.IndexOf<CardCategory>(owned.blacklistedCategories, cat) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The spawn field that holds this spawn's cards, resolved once instead of per spawn.
        private static readonly FieldInfo SpawnedField = AccessTools.Field(typeof(CardChoice), "spawnedCards");

        // The fixed hand slots, used to read the hand size at the start of a spawn.
        private static readonly FieldInfo ChildrenField = AccessTools.Field(typeof(CardChoice), "children");

        // The card choice's picker type, read to decide whether the pick is made by a team or a single player.
        private static readonly FieldInfo PickerTypeField = AccessTools.Field(typeof(CardChoice), "pickerType");

        // The picker for this spawn: the first player of team pickrID for a team pick, else the player with that id.
        internal static Player Picker(CardChoice cc)
        {
            PlayerManager pm = PlayerManager.instance;
            if (cc == null || pm == null || pm.players == null)
            {
                return null;
            }
            // A negative id means there is no picker.
            int id = cc.pickrID;
            if (id < 0)
            {
                return null;
            }
            // A team pick qualifies against the first player of that team.
            object pt = (UpgradeSlot.PickerTypeField != null) ? UpgradeSlot.PickerTypeField.GetValue(cc) : null;
            // A picker type of 0 is treated as a team pick.
            if (pt != null && Convert.ToInt32(pt) == 0)
            {
                Player[] team = pm.GetPlayersInTeam(id);
                if (team == null || team.Length == 0)
                {
                    return null;
                }
                return team[0];
            }
            // Tries the id as a list index first, then falls back to matching playerID.
            if (id < pm.players.Count && pm.players[id] != null)
            {
                return pm.players[id];
            }
            foreach (Player pl in pm.players)
            {
                if (pl != null && pl.playerID == id)
                {
                    return pl;
                }
            }
            return null;
        }

        private static GameObject ChooseUpgrade(CardChoice cc, Player p, List<GameObject> hand)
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
            // The picker must be able to pick the card: not already in the hand, not owned, not blacklisted by an
            // owned card, and unlocked by what the picker owns.
            List<CardInfo> ups = new List<CardInfo>();
            foreach (CardInfo c in cc.cards)
            {
                // A candidate must be absent from the hand, unowned, not blacklisted, and qualify
                // only because of owned cards.
                if (c == null || c.gameObject == null || taken.Contains(c.cardName) || UpgradeSlot.Owns(p, c.cardName) || UpgradeSlot.BlacklistedByOwned(c, p) || !IsUpgradeFor(c, p))
                {
                    continue;
                }
                ups.Add(c);
            }
            // Uniform pick among the qualifying cards, with no rarity weighting.
            return (ups.Count > 0) ? ups[UnityEngine.Random.Range(0, ups.Count)].gameObject : null;
        }

        [HarmonyPatch(typeof(CardChoice), "SpawnUniqueCard")]
        internal static class SpawnPatch
        {
            // Before the outermost spawn, picks the card the next draw deals: the upgrade in the hand's chosen slot,
            // otherwise a vanilla slot card.
            private static void Prefix(CardChoice __instance)
            {
                // Nested SpawnUniqueCard calls only bump the depth. The Finalizer undoes the bump
                // even when the spawn throws.
                if (UpgradeSlot.spawnDepth++ > 0)
                {
                    return;
                }
                // Clears any card a previous spawn left unconsumed.
                UpgradeSlot.PendingForce = null;
                bool enabled = UpgradeSlot.Enabled != null && UpgradeSlot.Enabled.Value;
                List<GameObject> spawned = null;
                int index = 0;
                try
                {
                    spawned = UpgradeSlot.SpawnedField?.GetValue(__instance) as List<GameObject>;
                    // The number of cards already spawned is this spawn's slot index.
                    index = (spawned != null) ? spawned.Count : 0;

                    if (index == 0)
                    {
                        // A new hand starts. Roll, once per hand, the chance that the upgrade slot is used and which slot it is.
                        Transform[] ch = UpgradeSlot.ChildrenField?.GetValue(__instance) as Transform[];
                        // Falls back to 5 slots when the hand slots cannot be read.
                        int size = (ch != null && ch.Length > 0) ? ch.Length : 5;
                        UpgradeSlot.handHasUpgrade = false;
                        // Chance is clamped to 0–1. At 1 the slot is always reserved, since
                        // Random.value never exceeds 1.
                        UpgradeSlot.forcedSlot = enabled && UnityEngine.Random.value <= Mathf.Clamp01(UpgradeSlot.Chance.Value) ? UnityEngine.Random.Range(0, size) : -1;
                        VanillaSlots.NewHand(size, UpgradeSlot.forcedSlot);
                    }
                    if (enabled && index == UpgradeSlot.forcedSlot && !UpgradeSlot.handHasUpgrade)
                    {
                        Player p = UpgradeSlot.Picker(__instance);
                        if (p != null)
                        {
                            UpgradeSlot.PendingForce = UpgradeSlot.ChooseUpgrade(__instance, p, spawned);
                            UpgradeSlot.pendingName = (UpgradeSlot.PendingForce != null) ? UpgradeSlot.PendingForce.GetComponent<CardInfo>()?.cardName : null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    UpgradeSlot.PendingForce = null;
                    Plugin.Log?.LogWarning("[UPGRADE SLOT] choosing failed: " + ex.Message);
                }
                // The upgrade slot is passed to the vanilla rule only while an upgrade is still
                // pending, so the rule skips that slot in its count.
                if (UpgradeSlot.PendingForce == null)
                {
                    // Nothing qualifying for this player: the Vanilla rule fills its slot instead.
                    UpgradeSlot.PendingForce = VanillaSlots.ChooseFor(__instance, index, spawned, (enabled && !UpgradeSlot.handHasUpgrade) ? UpgradeSlot.forcedSlot : -1);
                }
            }

            // After the outermost spawn, reports the dealt card to the Vanilla rule and marks the hand once an
            // upgrade has been dealt.
            private static void Postfix(CardChoice __instance, GameObject __result)
            {
                // The Finalizer runs after this, so the outermost spawn still sees a depth of 1
                // here.
                if (UpgradeSlot.spawnDepth != 1)
                {
                    return;
                }
                // Clears a forced card that GetRanomCard never consumed, so it cannot leak into a
                // later draw.
                UpgradeSlot.PendingForce = null;
                try
                {
                    CardInfo r = (__result != null) ? __result.GetComponent<CardInfo>() : null;
                    // A spawned copy is resolved to its source card, so gates and the vanilla
                    // lookup see the original.
                    CardInfo real = (r != null && r.sourceCard != null) ? r.sourceCard : r;
                    // Reported for every outermost spawn, so the vanilla count includes cards
                    // dealt by the normal roll.
                    VanillaSlots.AfterSlot(real);
                    if (real == null || UpgradeSlot.handHasUpgrade)
                    {
                        return;
                    }
                    Player p = UpgradeSlot.Picker(__instance);
                    // Any qualifying card marks the hand, even one dealt by a normal roll, so no
                    // second upgrade is forced.
                    if (p != null && UpgradeSlot.IsUpgradeFor(real, p))
                    {
                        UpgradeSlot.handHasUpgrade = true;
                        if (!UpgradeSlot.loggedOnce && UpgradeSlot.pendingName != null)
                        {
                            UpgradeSlot.loggedOnce = true;
                            Plugin.Log?.LogInfo("[UPGRADE SLOT] dealt " + real.cardName + " (chosen: " + UpgradeSlot.pendingName + ")");
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    UpgradeSlot.pendingName = null;
                }
            }

            private static void Finalizer()
            {
                // Clamped at 0 so an unmatched Finalizer cannot drive the depth negative.
                UpgradeSlot.spawnDepth = Mathf.Max(0, UpgradeSlot.spawnDepth - 1);
            }
        }

        // Deal the chosen card instead of rolling, ahead of other GetRanomCard prefixes.
        [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
        internal static class DealPatch
        {
            /// <summary>
            /// Runs first so the chosen card wins over other prefixes. The card is cleared on use,
            /// so it is dealt only once.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ref GameObject __result)
            {
                GameObject f = UpgradeSlot.PendingForce;
                if (f == null)
                {
                    return true;
                }
                UpgradeSlot.PendingForce = null;
                __result = f;
                return false;
            }
        }
    }
}
