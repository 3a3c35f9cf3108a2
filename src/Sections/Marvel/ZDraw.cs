namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Sorting orders shared by MARVEL effects, matching the values the other Marvel sprites use.
    /// </summary>
    internal static class ZDraw
    {
        /// <summary>Glows that sit around a player, under the player's effects.</summary>
        internal const int Aura = 10;
        /// <summary>Short hit flashes and slashes, over most other effects.</summary>
        internal const int ImpactFx = 19;
    }
}
