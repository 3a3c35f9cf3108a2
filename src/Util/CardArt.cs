using UnityEngine;

namespace CrossverseCards.Util
{
    /// <summary>
    /// Builds a card's art object from its ArtSpec layers.
    /// </summary>
    internal static class CardArt
    {
        private static Sprite blank;

        /// <summary>
        /// The art for the key: one child sprite per layer, in order; a key without layers gets a
        /// single blank sprite.
        /// </summary>
        internal static GameObject Get(string key)
        {
            GameObject art = new GameObject("XV_Art_" + key);
            // The art is a template the game copies into each card, so it outlives scene loads.
            Object.DontDestroyOnLoad(art);
            ArtSpec.Layer[] layers = null;
            if (ArtSpec.Cards != null) ArtSpec.Cards.TryGetValue(key, out layers);
            if (layers == null || layers.Length == 0)
            {
                Visuals.MakeWorldSprite("Blank", art.transform, Blank, Color.white, 0, 0);
                return art;
            }
            for (int i = 0; i < layers.Length; i++)
            {
                // A missing image leaves its layer blank, so the others still line up in order.
                Texture2D tex = Core.Fx.LoadTexture("CrossverseCards.Art." + layers[i].Image + ".png");
                Sprite sprite = tex == null ? Blank : Sprite.Create(
                    tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
                Visuals.MakeWorldSprite(layers[i].Image, art.transform, sprite, Color.white, 0, i);
            }
            return art;
        }

        // A fully transparent one-unit square.
        private static Sprite Blank
        {
            get
            {
                if (blank != null) return blank;
                Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++) t.SetPixel(x, y, Color.clear);
                }
                t.Apply();
                blank = Sprite.Create(t, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
                blank.name = "XV_ArtBlank";
                return blank;
            }
        }
    }
}
