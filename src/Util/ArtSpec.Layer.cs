namespace CrossverseCards.Util
{
    internal static partial class ArtSpec
    {
        /// <summary>
        /// One image of a card's art, drawn over the layers before it.
        /// </summary>
        internal sealed class Layer
        {
            /// <summary>Name of the embedded image, CrossverseCards.Art.&lt;Image&gt;.png.</summary>
            internal string Image;
        }
    }
}
