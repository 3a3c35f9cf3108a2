using UnityEngine;

namespace CrossverseCards.Sections.StarWars
{
    // Colours shared by the cards and their cues, so every colour in this mod is easy to find
    // and change in one place.
    internal static class SwColors
    {
        internal static readonly Color SaberBlue = new Color(0.32f, 0.68f, 1f, 1f);
        internal static readonly Color SaberRed = new Color(1f, 0.16f, 0.18f, 1f);
        internal static readonly Color Force = new Color(0.72f, 0.84f, 1f, 1f);
        internal static readonly Color Lightning = new Color(0.62f, 0.72f, 1f, 1f);
        internal static readonly Color DarkLightning = new Color(0.78f, 0.52f, 1f, 1f);
        internal static readonly Color Hold = new Color(0.72f, 0.68f, 1f, 1f);
        internal static readonly Color DarkHold = new Color(1f, 0.32f, 0.36f, 1f);
        internal static readonly Color Fire = new Color(1f, 0.55f, 0.18f, 1f);
        internal static readonly Color Hot = new Color(1f, 0.93f, 0.7f, 1f);
        internal static readonly Color Silver = new Color(0.86f, 0.9f, 0.96f, 1f);
        internal static readonly Color Heal = new Color(0.55f, 1f, 0.75f, 1f);

        /// <summary>
        /// Color is a struct, so this edits a copy and the shared readonly colours are never
        /// changed.
        /// </summary>
        internal static Color A(Color c, float a)
        {
            c.a = a;
            return c;
        }

        // Lightsaber colour by side: red for the Dark Side, blue otherwise.
        internal static Color Saber(Player p) => SwForce.Dark(p) ? SaberRed : SaberBlue;

        // Force lightning by side: violet for the Dark Side, white-blue otherwise.
        internal static Color LightningOf(Player p) => SwForce.Dark(p) ? DarkLightning : Lightning;

        // Force Choke grip by side: red for the Dark Side, pale violet otherwise.
        internal static Color HoldOf(Player p) => SwForce.Dark(p) ? DarkHold : Hold;
    }
}
