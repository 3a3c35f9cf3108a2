using System;

namespace CrossverseCards.Core
{
    // The card groups a run can hold ONE row of at a time. Existing runs holding more than
    // their slot's limit keep them: the rule only filters NEW offers.
    //
    // Each row lists the cards behind ONE upgrade — a keep-all-copies varieties family and its
    // combo pieces count as one. Rows in the same array are mutually exclusive. Only your own
    // cards disqualify an upgrade; teammates' cards never do.
    internal static class Slots
    {
        /// <summary>
        /// Names[s] labels Table[s]. The two arrays must stay the same length and in the same
        /// order.
        /// </summary>
        internal static readonly string[] Names =
            { "MELEE", "FLIGHT", "AIRJUMP", "DOUBLETAP", "CHEATDEATH", "EVADE" };

        internal static readonly string[][][] Table = new[] {
        new[] {
            new[] { "Razor" },
            new[] { "Scissor Blade" },
            new[] { "Mantis Blades", "Gorilla Arms", "Monowire" },
            new[] { "Lightsaber" },
            new[] { "Kung Fu Download" },
            new[] { "Water Breathing", "Flame Breathing", "Thunder Breathing",
                    "Beast Breathing", "Nichirin Blade" },
            new[] { "Chainsaw Heart" },
            new[] { "Katana Arm" },
            new[] { "Inverted Spear" },
            new[] { "Adamantium Claws" },
            new[] { "Mom's Knife" },
            new[] { "Sister Blades" },
            new[] { "Moonstone Axe" },
            new[] { "Playful Cloud" },
            new[] { "Mea Culpa", "Mea Culpa Lunge", "Mea Culpa Throw", "Apodictic Heart" },
            new[] { "Ruego al Alba" },
            new[] { "Veredicto" },
            new[] { "Sarmiento & Centella" },
            new[] { "Exalted Blade", "Chromatic Blade" },
            new[] { "Charge N Slam", "Winch Claw" },
            new[] { "Knuckleblaster" },
            new[] { "Crucible" },
            new[] { "Crazy Diamond" },
            new[] { "Muda Muda Muda" },
            new[] { "Ari Ari Ari" },
            new[] { "Star Platinum" },
        },
        new[] {
            new[] { "Gravity Boots" },
            new[] { "Azazel's Soul" },
            new[] { "Kamui Shippu" },
            new[] { "Jetpack" },
            new[] { "Rooftop Leap", "The One" },
            new[] { "Archwing" },
            new[] { "The Fool" },
            // NOT "Soul Rewrite": regenerating in the air is lingering in place, not flight.
        },
        new[] {
            new[] { "Mana Burst" },
            new[] { "Special Beam Cannon" },
            new[] { "Web Shooters", "Monowire Web" },
            new[] { "Bomb Devil" },
            new[] { "Replication" },
            new[] { "Midair Clap" },
            new[] { "Bladestorm" },
            new[] { "Jump Pad" },
            new[] { "Power Within" },
            new[] { "Lion's Claw" },
            new[] { "Whiplash" },
            new[] { "Gravboot Dive" },
            new[] { "Moon Dragon Ringtail" },
            new[] { "Silver Chariot", "Road Roller", "Kyber Rapier" },
            new[] { "Sunlight Overdrive" },
            new[] { "Fixed Footing", "Fixed Bullet Hail" },
        },
        new[] {
            new[] { "Instant Transmission" },
            new[] { "Space Stone" },
            new[] { "Max Elephant" },
            new[] { "Moon Water", "Total Eclipse", "Wolf Howl" },
            new[] { "Switch Teleport", "Fatal Teleport" },
            new[] { "Infinity Castle" },
            new[] { "Dorarara" },
            new[] { "Mandom" },
            new[] { "Divine Sandstorm" },
        },
        new[] {
            new[] { "Miracle", "Lucky Streak" },   // both save from fatal + give a bonus card
            new[] { "Aureate Armor" },
            new[] { "Second Heart" },
            new[] { "Starter Cord" },
            new[] { "Causal Loop" },
            new[] { "Big Brother" },
            new[] { "Death" },
            new[] { "Hellpod Reinforce" },
            new[] { "Defibrillator" },
            new[] { "Bites the Dust" },
        },
        new[] {
            new[] { "Future Devil" },
            new[] { "Mist Breathing", "Transparent World" },
            new[] { "Ultra Instinct", "Mastered Instinct" },
            new[] { "Deja Vu" },
            new[] { "Bullet Dodge", "Bullet Time", "Stop Bullets" },
            new[] { "Spider-Sense" },
            new[] { "Transference" },
            new[] { "Bloodhound Step" },
            new[] { "Stamina Dash" },
            new[] { "Slayer Dash" },
            new[] { "King Crimson" },
            new[] { "Gold Experience Requiem" },
            new[] { "D4C Love Train" },
            new[] { "String Barrier" },
            new[] { "Gently Weeps", "Absolute Zero" },
            new[] { "Iron Camouflage", "Razor Ambush" },
        },
    };

        // May a fresh copy of this card be OFFERED under `p`'s current build? A held card that
        // doesn't allow multiples is refused, and so is any card whose slot already holds a card
        // from another row; unmanaged cards are everyone's.
        internal static bool Allowed(CardInfo card, Player p)
        {
            // Without a player or card list there is nothing to compare against, so the card is
            // offered.
            if (card == null || p == null || p.data == null || p.data.currentCards == null) return true;
            string name = card.cardName;
            // This applies to every card, listed in Table or not. Owning one copy blocks a second
            // unless allowMultiple is set.
            if (!card.allowMultiple)    // ONE of a kind, for every card in the game and every mod
                foreach (var owned in p.data.currentCards)
                    if (owned != null && owned.cardName == name) return false;
            for (int s = 0; s < Table.Length; s++)
            {
                int at = -1;
                // Only the first row that lists the name within this slot counts.
                for (int i = 0; i < Table[s].Length && at < 0; i++)
                    if (Array.IndexOf(Table[s][i], name) >= 0) at = i;
                // A card not listed in this slot is not limited by it. Other slots are still
                // checked.
                if (at < 0) continue;   // an unmanaged card
                foreach (var owned in p.data.currentCards)
                {
                    if (owned == null) continue;
                    for (int i = 0; i < Table[s].Length; i++)
                        if (i != at && Array.IndexOf(Table[s][i], owned.cardName) >= 0) return false;
                }
            }
            return true;
        }
    }
}
