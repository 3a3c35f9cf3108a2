using CrossverseCards.Sections.Marvel;

namespace CrossverseCards.Sections
{
    internal static partial class MarvelSection
    {
        /// <summary>
        /// Transient objects are cleared and per-point uses re-armed at every point end and battle
        /// start; the Power Stone's charge is reset only at battle start.
        /// </summary>
        private static void Clear(bool battleStart)
        {
            Try(McuHammer.ClearAll);
            Try(McuShieldDisc.ClearAll);
            Try(McuTimeField.ClearAll);
            Try(McuDash.ClearAll);
            Try(McuBoosts.ClearAll);
            Try(McuDamageClock.Clear);
            Try(McuGauntlet.UsedThisPoint.Clear);
            Try(McuRepulsor.RearmAll);
            Try(McuUnibeam.RearmAll);
            Try(McuMjolnir.RearmAll);
            Try(McuTwinStorm.RearmAll);
            Try(McuShieldThrow.RearmAll);
            Try(McuClaws.RearmAll);
            Try(McuSpaceStone.RearmAll);
            Try(McuSpiderSense.RearmAll);
            Try(McuWebShooters.RearmAll);
            Try(McuTimeStone.RearmAll);
            Try(McuArcReactor.RearmAll);
            // Everything below runs only at battle start.
            if (!battleStart) return;
            Try(McuPowerStone.ResetAll);
        }
    }
}
