/*
 * Integer codes for map kit pieces and layers, kept as constants rather than enums.
 */
namespace CrossverseCards.Maps
{
    internal static class MapKitKind
    {
        internal const int Ground = 0;
        internal const int GroundCircle = 1;
        internal const int Box = 2;
        internal const int BoxDestructible = 3;
        internal const int Saw = 4;
        internal const int SawDynamic = 5;
        internal const int Ball = 6;
    }

    internal static class MapKitLayerKind
    {
        internal const int Base = 0;
        internal const int Back = 1;
        /// <summary>
        /// This first set skips 2, going from Back = 1 to Paint = 3.
        /// </summary>
        internal const int Paint = 3;
        internal const int Skin = 4;
        internal const int Front = 5;
        /// <summary>
        /// A second set starts here and reuses 0 and 1, so a value alone does not tell which set it
        /// belongs to.
        /// </summary>
        internal const int None = 0;
        internal const int Spin = 1;
        internal const int Bob = 2;
        internal const int Sway = 3;
        internal const int Flicker = 4;
        internal const int Drift = 5;
        internal const int Pulse = 6;
    }
}
