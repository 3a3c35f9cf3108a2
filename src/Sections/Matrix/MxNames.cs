/*
 * Holds the fourteen Matrix card titles as string constants, with All gathering them in one array;
 * a title must equal CardInfo.cardName exactly, since MxStack.Count compares with case-sensitive
 * ==.
 */
namespace CrossverseCards.Sections.Matrix
{
    internal static class MxNames
    {
        internal const string RedPill = "Red Pill";
        internal const string BluePill = "Blue Pill";
        internal const string Dodge = "Bullet Dodge";
        internal const string Spoon = "There Is No Spoon";
        internal const string KungFu = "Kung Fu Download";
        internal const string Replication = "Replication";
        internal const string Sentinel = "Sentinel Swarm";
        internal const string Leap = "Rooftop Leap";
        internal const string CodeRain = "Code Rain";
        internal const string Stop = "Stop Bullets";
        internal const string One = "The One";
        /// <summary>
        /// This title differs from its config section "THE MATRIX - EMP", so card titles and
        /// section names cannot be used interchangeably.
        /// </summary>
        internal const string Emp = "Hovercraft EMP";
        internal const string Glitch = "Glitch in the System";
        internal const string BulletTime = "Bullet Time";

        /// <summary>
        /// All lists the titles in declaration order; a new title constant must also be added here
        /// to be included.
        /// </summary>
        internal static readonly string[] All = new string[]
        {
            RedPill, BluePill, Dodge, Spoon, KungFu, Replication, Sentinel, Leap, CodeRain, Stop, One, Emp, Glitch, BulletTime,
        };
    }
}
