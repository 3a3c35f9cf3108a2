/*
 * Shared helpers for the Marvel cards: fixed colour constants, once-only logging, per-type lists
 * of live components, copy counting that turns repeat cards into stacking factors, id allocation,
 * and a per-player record of when damage was last taken. All state here is static and lasts the
 * whole session. Registry entries are added and removed by the components themselves. The damage
 * clock is keyed only by playerID and is emptied through McuDamageClock.Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrossverseCards.Core;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    internal static class McuColors
    {
        /// <summary>
        /// Keeps the colour's RGB and swaps in alpha a, so the constants below can be faded without
        /// new literals.
        /// </summary>
        internal static Color A(Color c, float a) => new Color(c.r, c.g, c.b, a);

        internal static readonly Color Red       = new Color(0.95f, 0.16f, 0.14f, 1f);
        internal static readonly Color Gold      = new Color(1.00f, 0.80f, 0.25f, 1f);
        internal static readonly Color PaleGold  = new Color(1.00f, 0.95f, 0.70f, 1f);
        internal static readonly Color Purple    = new Color(0.66f, 0.30f, 1.00f, 1f);
        internal static readonly Color Steel     = new Color(0.55f, 0.72f, 0.95f, 1f);
        internal static readonly Color Repulsor  = new Color(0.72f, 0.92f, 1.00f, 1f);
        internal static readonly Color Lightning = new Color(0.72f, 0.85f, 1.00f, 1f);
        internal static readonly Color Web       = new Color(0.94f, 0.96f, 1.00f, 1f);
        internal static readonly Color Gamma     = new Color(0.45f, 1.00f, 0.35f, 1f);
        internal static readonly Color Heal      = new Color(0.60f, 1.00f, 0.55f, 1f);
        internal static readonly Color Space     = new Color(0.25f, 0.55f, 1.00f, 1f);
        internal static readonly Color Time      = new Color(0.30f, 1.00f, 0.55f, 1f);
        internal static readonly Color Adamantium= new Color(0.86f, 0.90f, 0.96f, 1f);
    }

    /// <summary>One line of output per failure kind, never per frame.</summary>
    internal static class McuLog
    {
        /// <summary>
        /// Shared by Once and Warn; keys are never removed, so each key logs at most once per
        /// session.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        internal static void Once(string key, string message)
        {
            if (Seen.Add(key)) Plugin.Log?.LogInfo("[MARVEL] " + message);
        }

        internal static void Warn(string where, Exception e)
        {
            // The "warn:" prefix keeps warning keys apart from Once keys. The inner exception is
            // preferred because reflective calls wrap the real error in an outer one.
            if (Seen.Add("warn:" + where))
                Plugin.Log?.LogWarning("[MARVEL] " + where + ": " + (e.InnerException ?? e).Message);
        }
    }

    /// <summary>Scene-wide instance registry.</summary>
    internal static class McuRegistry<T> where T : Component
    {
        /// <summary>
        /// Components add themselves in Awake and remove themselves in OnDestroy, as McuTwinStorm
        /// does.
        /// </summary>
        internal static readonly List<T> All = new List<T>();

        internal static void ForEach(Action<T> a)
        {
            // Iterates a snapshot so the action may add or remove entries. Destroyed Unity objects
            // compare equal to null and are skipped. A throwing action is logged once per type and
            // the remaining entries still run.
            foreach (T t in All.ToArray())
            {
                if (t == null) continue;
                try { a(t); }
                catch (Exception e) { McuLog.Warn(typeof(T).Name, e); }
            }
        }
    }

    /// <summary>Copies of a card in the current build, counted from CharacterData.currentCards.</summary>
    internal static class McuStack
    {
        /// <summary>
        /// Matches cardName exactly, and a missing player, data or card list counts as zero. Copies
        /// clamps this count into 1..cap, so zero copies still acts as one. For example, Linear
        /// with cap 3 and per 0.25 gives 1.5 for four copies, and Pow with mult 0.8 gives 0.64 for
        /// three copies.
        /// </summary>
        internal static int Count(Player p, string title)
        {
            if (p == null || p.data == null || p.data.currentCards == null) return 0;
            int n = 0;
            foreach (CardInfo c in p.data.currentCards)
            {
                if (c != null && c.cardName == title) n++;
            }
            return n;
        }

        /// <summary>Copies of a card, clamped between 1 and `cap`.</summary>
        internal static int Copies(Player p, string title, int cap)
            => Mathf.Clamp(Count(p, title), 1, Mathf.Max(1, cap));

        /// <summary>1 + per extra copy, never applied for a first copy, under a hard cap.</summary>
        internal static float Linear(Player p, string title, int cap, float per)
            => 1f + Mathf.Max(0f, per) * (Copies(p, title, cap) - 1);

        /// <summary>mult^(copies-1): each extra copy multiplies again.</summary>
        internal static float Pow(Player p, string title, int cap, float mult)
            => Mathf.Pow(Mathf.Clamp(mult, 0.05f, 1f), Copies(p, title, cap) - 1);
        
        /// <summary>
        /// True whenever the player carries an McuUnibeam component, whatever its enabled state.
        /// </summary>
        internal static bool Unibeam(Player p)
            => p != null && p.GetComponent<McuUnibeam>() != null;

        internal static bool TwinStorm(Player p)
            => p != null && p.GetComponent<McuTwinStorm>() != null;
    }

    /// <summary>Globally unique ids for projectiles and web lines.</summary>
    internal static class McuIds
    {
        private static int next = 1;
        /// <summary>
        /// Masking keeps every id within 0..0x3FFFFFFF and non-negative, even after the counter
        /// overflows.
        /// </summary>
        internal static int Next() => (next++) & 0x3FFFFFFF;
    }

    /// <summary>The moment each player last took damage from a recorded source, keyed by player.</summary>
    internal static class McuDamageClock
    {
        /// <summary>
        /// Keyed by playerID and written with Time.time.
        /// </summary>
        private static readonly Dictionary<int, float> Last = new Dictionary<int, float>();

        internal static void Note(Player p) { if (p != null) Last[p.playerID] = Time.time; }

        /// <summary>
        /// A player never noted reports 999 seconds, so it passes any "long ago" threshold below
        /// that.
        /// </summary>
        internal static float Since(Player p) => p != null && Last.TryGetValue(p.playerID, out float t)
            ? Time.time - t : 999f;

        internal static void Clear() => Last.Clear();
    }
}
