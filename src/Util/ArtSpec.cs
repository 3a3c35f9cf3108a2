/*
 * Holds a shared lookup from string keys to arrays of Layer values.
 */
using System.Collections.Generic;

namespace CrossverseCards.Util
{
    internal static partial class ArtSpec
    {
        /// <summary>
        /// Readonly fixes only the reference; dictionary entries can still change.
        /// </summary>
        internal static readonly Dictionary<string, Layer[]> Cards;
    }
}
