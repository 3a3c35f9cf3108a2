/*
 * Two carve filter options, All and ThinOnly, with All as default.
 */
using UnityEngine;

namespace CrossverseCards.Terrain
{
    public enum CarveFilter { All, ThinOnly }
}
