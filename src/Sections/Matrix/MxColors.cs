/*
 * Shared opaque RGBA colours for the Matrix section, plus a helper that gives any colour a new
 * alpha while keeping its RGB.
 */
using UnityEngine;

namespace CrossverseCards.Sections.Matrix
{
    internal static class MxColors
    {
        internal static readonly Color Green = new Color(0.22f, 1f, 0.38f, 1f);
        internal static readonly Color Pale = new Color(0.75f, 1f, 0.8f, 1f);
        internal static readonly Color Deep = new Color(0.05f, 0.55f, 0.16f, 1f);
        internal static readonly Color Red = new Color(1f, 0.2f, 0.22f, 1f);
        internal static readonly Color Blue = new Color(0.3f, 0.6f, 1f, 1f);
        internal static readonly Color Brass = new Color(0.95f, 0.78f, 0.4f, 1f);

        /// <summary>
        /// Only alpha changes; for example, A(Green, 0.5f) gives (0.22, 1, 0.38, 0.5).
        /// </summary>
        internal static Color A(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }
    }
}
