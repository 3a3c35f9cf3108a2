using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;

namespace CrossverseCards.Sections.HadesIIArcana
{
    /// <summary>
    /// The Sorceress (per copy): taking a hit worth at least the threshold share of max HP
    /// opens a time bubble around you that slows enemy bullets and enemies inside. The first
    /// cast of a round is free, cooldown after. Aspect of Circe suppresses it.
    /// </summary>
    public class ArcSorceress : ArcTechnique
    {
        protected override string[] Titles { get { return new string[] { "The Sorceress" }; } }

        private float readyAt;

        // duration grows with each extra copy, up to a cap
        internal static float Seconds(Player p)
        {
            // At least one copy is counted, so the extra-copy term is never negative.
            int count = Mathf.Max(1, Arc.Count(p, "The Sorceress"));
            // Base at least 0.3 s plus the per-copy bonus, capped by the maximum; the cap also has
            // a 0.3 s floor.
            return Mathf.Min(Mathf.Max(0.3f, ArcCfg.SoMaxSeconds.Value),
                Mathf.Max(0.3f, ArcCfg.SoSeconds.Value) + (count - 1) * Mathf.Max(0f, ArcCfg.SoSecondsPerCopy.Value));
        }

        // bubble radius grows with the copies: +0.5u per extra copy over the base
        internal static float Radius(Player p)
        {
            // Example: base 3 with three copies gives 3 + 0.5 × 2 = 4.
            return Mathf.Max(1f, ArcCfg.SoRadius.Value)
                   + 0.5f * (Mathf.Max(1, Arc.Count(p, "The Sorceress")) - 1);
        }

        // a hit worth at least the threshold share of max HP opens the bubble
        internal void OnHurt(float amount)
        {
            if (!IsLocal || !Alive || Time.time < readyAt) return;
            // A max HP of zero or below would make every hit meet the threshold.
            if (data.maxHealth <= 0f) return;
            if (Arc.Has(player, "Aspect of Circe")) return;
            // Threshold clamped to 0..1: with 0.25 and 100 max HP, a 25-damage hit triggers.
            if (amount < data.maxHealth * Mathf.Clamp01(ArcCfg.SoThreshold.Value)) return;
            // The cooldown is armed before broadcasting so another hit in the same frame cannot
            // cast twice.
            readyAt = Time.time + Mathf.Max(0.5f, ArcCfg.SoCooldown.Value);
            float seconds = Seconds(player);
            ArcTimeBubble.Broadcast(player, seconds, Radius(player));
            ArcLog.Once("sorceress", string.Format("The Sorceress slowed time for the first time ({0:0.0}s).", seconds));
        }

        /// <summary>
        /// Zeroing readyAt makes the first cast of each round free.
        /// </summary>
        internal override void ResetRound(bool battleStart) { readyAt = 0f; }
    }
}
