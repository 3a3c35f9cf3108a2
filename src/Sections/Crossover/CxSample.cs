/*
 * Holds a float T together with a 2D point P.
 */
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    internal struct CxSample
    {
        public float T;
        public Vector2 P;
    }
}
