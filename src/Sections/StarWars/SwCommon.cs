using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrossverseCards.Sections.StarWars
{
    // Readable 2-3 digit numbers for card descriptions.
    internal static class SwFmt
    {
        /// <summary>
        /// Under 10 s one decimal is kept and a trailing zero dropped: 0.9 gives "0.9s", 2.0 gives
        /// "2s", 12.4 gives "12s".
        /// </summary>
        internal static string Secs(float v) => v.ToString(v < 10f ? "0.#" : "0") + "s";
        internal static string Num(float v) => v.ToString("0");
        /// <summary>
        /// One optional decimal: 3.2 gives "3.2", 11 gives "11".
        /// </summary>
        internal static string Dist(float v) => v.ToString("0.#");
        /// <summary>
        /// Takes a fraction, not a percent: 0.25 gives "25%", 0.333 gives "33%".
        /// </summary>
        internal static string Share(float v) => Mathf.RoundToInt(v * 100f) + "%";
    }

    // Card logs log once, from the first component that actually runs.
    internal static class SwLog
    {
        /// <summary>
        /// Static, so a key logs at most once per game session, whatever number of components or
        /// rounds use it.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        /// <summary>
        /// The key alone decides; a later call with the same key and a different message is
        /// dropped.
        /// </summary>
        internal static void Once(string key, string message)
        {
            if (Seen.Add(key))
            {
                // The null check lets this run before the plugin's logger is set up, at the cost
                // of dropping the message.
                Plugin.Log?.LogInfo($"[STAR WARS] {message}");
            }
        }

        // Component attach failures are logged so a card breaking through an update is findable
        // in the log instead of failing silently.
        internal static void Warn(string where, Exception e)
            => Plugin.Log?.LogWarning($"[STAR WARS] {where}: {(e.InnerException ?? e).Message}");
    }

    // Live components of a kind.
    internal static class SwRegistry<T> where T : Component
    {
        /// <summary>
        /// Components add and remove themselves; entries can still be destroyed Unity objects,
        /// which the null check below skips.
        /// </summary>
        internal static readonly List<T> All = new List<T>();

        // Callbacks iterate over a snapshot, so adding or removing from inside one cannot break the loop.
        internal static void ForEach(Action<T> a)
        {
            foreach (T x in All.ToArray())
            {
                // Unity's overloaded != treats destroyed components as null, so stale entries are
                // skipped rather than invoked.
                if (x != null)
                {
                    a(x);
                }
            }
        }
    }

    // How many copies of a card a player has, capped.
    internal static class SwStack
    {
        /// <summary>
        /// Uncapped and can be 0; exact, case-sensitive title match, so a renamed card stops
        /// counting.
        /// </summary>
        internal static int Count(Player p, string title)
        {
            if (p == null || p.data == null || p.data.currentCards == null)
            {
                return 0;
            }

            int n = 0;
            foreach (CardInfo c in p.data.currentCards)
            {
                if (c != null && c.cardName == title)
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// At least 1 even with no copies, so callers holding the effect always get base power. A
        /// cap of 0 or below acts as 1.
        /// </summary>
        internal static int Copies(Player p, string title, int cap)
            => Mathf.Clamp(Count(p, title), 1, Mathf.Max(1, cap));

        // Power that grows in a straight line: one copy is 1, two copies 1 + per, three 1 + 2*per.
        internal static float Linear(Player p, string title, int cap, float per)
            => 1f + Mathf.Max(0f, per) * (Copies(p, title, cap) - 1);

        // Multipliers that compound: 0.7 then 0.49, so each copy is noticeably better.
        internal static float Pow(Player p, string title, int cap, float mult)
            => Mathf.Pow(Mathf.Clamp(mult, 0.05f, 1f), Copies(p, title, cap) - 1);

        // True while the player carries the Force Saber Sweep effect. Unlike the card titles above,
        // this uses the component the cards mount.
        internal static bool Sweep(Player p)
            => p != null && p.GetComponent<SwSaberSweepEffect>() != null;
    }

    // Which side of the Force a player is on, from the components the mastery cards mount.
    internal static class SwForce
    {
        /// <summary>
        /// A player could carry both components; each check is independent and does not rule out
        /// the other.
        /// </summary>
        internal static bool Light(Player p) => p != null && p.GetComponent<SwLightSideEffect>() != null;
        internal static bool Dark(Player p) => p != null && p.GetComponent<SwDarkSideEffect>() != null;

        // Multipliers the mastery cards give the Force powers; 1 without the card.
        internal static float Cooldown(Player p)
            => Light(p) ? Mathf.Clamp(SwCfg.LiCooldown.Value, 0.1f, 5f) : 1f;

        /// <summary>
        /// Negative config values become 0, which removes that Force damage or launch rather than
        /// reversing it.
        /// </summary>
        internal static float Damage(Player p) => Dark(p) ? Mathf.Max(0f, SwCfg.DaDamage.Value) : 1f;
        internal static float Launch(Player p) => Dark(p) ? Mathf.Max(0f, SwCfg.DaLaunch.Value) : 1f;

        // Light Side Mastery: a heal every time one of the player's Force abilities fires.
        internal static void OnUse(Player owner)
        {
            if (owner == null || !Light(owner))
            {
                return;
            }

            float heal = Mathf.Max(0f, SwCfg.LiHeal.Value);
            // A zero setting turns the heal off without a network call.
            if (heal <= 0f)
            {
                return;
            }

            // The heal goes through SwNet so it reaches every client.
            SwNet.Heal(owner, heal);
            SwLog.Once("lightside", $"Light Side Mastery healed {heal:0} on a Force power.");
        }

        // Dark Side Mastery: lifesteal on Force damage. No lifesteal when the target is blocking.
        internal static void OnDamage(Player owner, Player target, float damage)
        {
            // The blocking check uses the target, not the owner: a blocked hit gives no heal even
            // when the damage call itself goes ahead.
            if (owner == null || damage <= 0f || !Dark(owner) || SwAim.Blocking(target))
            {
                return;
            }

            float heal = damage * Mathf.Max(0f, SwCfg.DaLifesteal.Value);
            // Heals of half a point or less are dropped, so tiny lightning ticks do not each send
            // a heal. At the default 0.3 a hit must deal more than about 1.67.
            if (heal <= 0.5f)
            {
                return;
            }

            SwNet.Heal(owner, heal);
            SwLog.Once("darkside", $"Dark Side Mastery drained {heal:0.#} from Force damage.");
        }
    }
}
