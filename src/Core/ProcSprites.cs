using UnityEngine;

namespace CrossverseCards.Core
{
    // Stand-in art for the five deathblow procs (Deus Ex Machina's FinalVerdict). Every one of
    // their visible parts came straight from the decoy pool — the same circles+blobs the
    // Laevateinn mech and ~30 deathblows share — so they all looked alike and read as white
    // pixel squares (BRAVE's hood is its all-white PartHead sprite) or "a bunch of random
    // circles". These are gradient/rim/facet sprites the mechs don't use, so the proc cards
    // finally read as themselves: an ARROW volley, StarWing's angular FEATHER, a UNICORN horn,
    // a close-range mech POD, and a SPEEDING jet.
    internal static class ProcSprites
    {
        private static Sprite arrow, wing, horn, pod, scorch, jet;

        internal static Sprite Make(Texture2D tex, Vector2 pivot, string name)
        {
            // Clamp keeps the transparent edges from wrapping into the opposite side when sampled
            // bilinearly.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply();
            // Pixels-per-unit equals the texture width, so every sprite is exactly one world unit
            // wide whatever its resolution.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, tex.width);
            s.name = name; return s;
        }

        // Pointed-shaft arrow (no fletching — a volley of huge arrows is the joke), pointing +Y.
        internal static Sprite ArrowUp
        {
            get
            {
                // Each sprite is built once and cached in a static field for the rest of the
                // session.
                if (arrow != null) return arrow;
                var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // u runs from -0.5 to 0.5 across the width, and v from 0 to 1 up the
                        // height.
                        float u = (x + 0.5f) / 64f - 0.5f, v = (y + 0.5f) / 64f;
                        float a = 0f;
                        if (v >= 0.45f && v <= 0.95f)   // head: triangle toward the tip
                            a = Mathf.Clamp01((0.45f * (0.95f - v) / 0.5f - Mathf.Abs(u)) * 64f * 0.9f);
                        // The shaft runs to 0.47, overlapping the head's base by 0.02, so no gap
                        // shows between them.
                        if (v >= 0.06f && v < 0.47f)    // shaft, with a soft bottom end
                            a = Mathf.Max(a, Mathf.Clamp01((0.15f - Mathf.Abs(u)) * 64f * 0.9f)
                                        * Mathf.Clamp01((v - 0.06f) * 64f));
                        t.SetPixel(x, y, new Color(1, 1, 1, a));
                    }
                return arrow = Make(t, new Vector2(0.5f, 0.5f), "XV_ProcArrow");
            }
        }

        // A hard crescent feather: dark crimson, a still darker keel lining its leading edge.
        internal static Sprite Wing
        {
            get
            {
                if (wing != null) return wing;
                var t = new Texture2D(64, 48, TextureFormat.RGBA32, false);
                Color body = new Color(0.20f, 0.05f, 0.08f, 1f), rib = new Color(0.07f, 0.01f, 0.03f, 1f);
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 48f;
                        float top = 0.5f + 0.45f * Mathf.Sqrt(u);                       // arch: camber
                        float bot = 0.42f + 0.30f * u + 0.16f * Mathf.Abs(Mathf.Sin(u * Mathf.PI * 3f)); // wavy trailing
                        if (u > 0.97f) bot = top;                                       // round root
                        // Pixels between bot and top are opaque, fading over roughly one pixel at
                        // each boundary.
                        float a = Mathf.Clamp01(Mathf.Min(top - v, v - bot) * 48f * 0.8f);
                        if (a <= 0f) { t.SetPixel(x, y, Color.clear); continue; }
                        // The keel band lies within 0.05 of the top edge. Ribs fall every third of
                        // the width.
                        Color c = (top - v < 0.05f || Mathf.Abs(Mathf.Repeat(u * 3f, 1f)) < 0.06f) ? rib : body;
                        c.a = a;
                        t.SetPixel(x, y, c);
                    }
                // The pivot sits at the left edge, centred vertically.
                return wing = Make(t, new Vector2(0f, 0.5f), "XV_ProcWing");
            }
        }

        // A curved unicorn horn: warm dark red at the base, fading to a darker tip.
        internal static Sprite Horn
        {
            get
            {
                if (horn != null) return horn;
                var t = new Texture2D(24, 40, TextureFormat.RGBA32, false);
                for (int y = 0; y < 40; y++)
                    for (int x = 0; x < 24; x++)
                    {
                        float u = (x + 0.5f) / 24f - 0.5f, v = (y + 0.5f) / 40f;
                        // The centreline curves from -0.05 at the base to 0.20 at the tip.
                        float center = 0.25f * v * v - 0.05f;                           // sways right
                        // The half-width shrinks from 0.40 at the base to 0.02 at the tip.
                        float w = 0.38f * (1f - v) + 0.02f;                              // tapers to a tip
                        float a = Mathf.Clamp01((w - Mathf.Abs(u - center)) * 24f * 0.9f);
                        Color c = Color.Lerp(new Color(0.35f, 0.07f, 0.06f, 1f),         // warm base
                                             new Color(0.10f, 0.02f, 0.02f, 1f), v);     // dark tip
                        c.a = a;
                        t.SetPixel(x, y, c);
                    }
                // The pivot is bottom-centre, so the horn grows up from its placement point.
                return horn = Make(t, new Vector2(0.5f, 0f), "XV_ProcHorn");
            }
        }

        // A pill-shaped mech pod: grey hull with a red stripe and a darker grey rail down the
        // middle (reads as a body, not a circle).
        internal static Sprite Pod
        {
            get
            {
                if (pod != null) return pod;
                var t = new Texture2D(32, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float u = (x + 0.5f) / 32f - 0.5f, v = (y + 0.5f) / 64f;
                        // The bottom quarter widens along a square root for a rounded base. The
                        // top tenth tapers to a half-width of 0.30 at v = 1.
                        float half = v < 0.25f ? 0.45f * Mathf.Sqrt(Mathf.Clamp01(v / 0.25f)) : 0.45f;
                        if (v > 0.90f) half = 0.45f - (v - 0.9f) * 1.5f;
                        float a = Mathf.Clamp01((half - Mathf.Abs(u)) * 32f);
                        Color c = new Color(0.32f, 0.33f, 0.36f, a);                   // grey plating
                        if (Mathf.Abs(v - 0.55f) < 0.05f) c = new Color(0.85f, 0.15f, 0.10f, a); // red stripe
                        // The rail is drawn after the stripe and overwrites it where they cross.
                        if (Mathf.Abs(u) < 0.08f && v > 0.3f && v < 0.85f) c = new Color(0.22f, 0.23f, 0.25f, a);
                        t.SetPixel(x, y, c);
                    }
                // The pivot is bottom-centre, at the base of the pod.
                return pod = Make(t, new Vector2(0.5f, 0f), "XV_ProcPod");
            }
        }

        // Irregular mottled scorch blot (multi-frequency angular wobble) — ground decal, not a
        // disc. Dark charcoal alpha core with an abrupt edge.
        internal static Sprite Scorch
        {
            get
            {
                if (scorch != null) return scorch;
                var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                // 31.5 is the pixel centre of a 64-wide grid, so u and v span -1 to 1.
                float c = 31.5f;
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x - c) / c, v = (y - c) / c;
                        float ang = Mathf.Atan2(v, u);
                        // The wobble varies the radius between about 0.62 and 0.98 around the
                        // edge.
                        float wob = 0.8f + 0.12f * Mathf.Sin(ang * 5f) + 0.06f * Mathf.Sin(ang * 11f + 1.3f);
                        float d = Mathf.Sqrt(u * u + v * v) / wob;
                        // After the 1.6 gain and the clamp, alpha is full where d ≤ 0.375 and
                        // falls to zero at the wobbled rim.
                        float a = Mathf.Clamp01(1f - d) * 1.6f;              // abrupt: full inside, gone by the rim
                        t.SetPixel(x, y, new Color(0.06f, 0.04f, 0.03f, Mathf.Clamp01(a) * 0.85f));
                    }
                return scorch = Make(t, new Vector2(0.5f, 0.5f), "XV_ProcScorch");
            }
        }

        // Side-view military jet (MiG-style): needle nose, swept wing below the fuselage, swept
        // tail fin, an orange afterburner at the nozzle. The whole point — Fatal Shadow reads as
        // a plane now, not a red box.
        internal static Sprite Jet
        {
            get
            {
                if (jet != null) return jet;
                var t = new Texture2D(96, 40, TextureFormat.RGBA32, false);
                for (int y = 0; y < 40; y++)
                    for (int x = 0; x < 96; x++)
                    {
                        float u = (x + 0.5f) / 96f, v = (y + 0.5f) / 40f;
                        float a = 0f; Color c = new Color(0.45f, 0.48f, 0.52f, 1f);
                        // The half-height is 0.11 along the body and narrows linearly to 0 from u
                        // = 0.8 to the nose at u = 1.
                        float half = u < 0.80f ? 0.11f : 0.11f * Mathf.Clamp01((1f - u) / 0.2f); // fuselage: long needle nose
                        // The fuselage begins at u = 0.04, leaving a gap at the nozzle that the
                        // afterburner fills.
                        if (u > 0.04f)
                            a = Mathf.Clamp01((half - Mathf.Abs(v - 0.45f)) * 40f);
                        if (u > 0.30f && u < 0.66f && v < 0.45f)   // mid wing, swept trailing edge
                        {
                            // The wing edge goes from v = 0.05 at u = 0.30 up to the centreline at
                            // u = 0.66.
                            float t2 = ((u - 0.30f) / 0.36f);
                            float edge = 0.45f - 0.40f * (1f - t2);
                            if (v > edge) { a = 1f; c = new Color(0.38f, 0.41f, 0.45f, 1f); }
                        }
                        if (u > 0.04f && u < 0.20f && v > 0.45f)   // vertical tail fin
                        {
                            float edge = 0.45f + 0.50f * (1f - ((u - 0.04f) / 0.16f));
                            if (v < edge) { a = 1f; c = new Color(0.40f, 0.43f, 0.47f, 1f); }
                        }
                        if (u > 0.66f && u < 0.80f && v > 0.50f && v < 0.62f) { a = 1f; c = new Color(0.15f, 0.22f, 0.30f, 1f); } // cockpit
                        // Later layers overwrite earlier ones, so the afterburner is drawn last
                        // and stays on top of the fuselage.
                        if (u <= 0.06f && Mathf.Abs(v - 0.45f) < 0.08f) { a = 1f; c = new Color(1f, 0.60f, 0.20f, 1f); } // afterburner
                        c.a = a;
                        t.SetPixel(x, y, c);
                    }
                return jet = Make(t, new Vector2(0.5f, 0.5f), "XV_ProcJet");
            }
        }
    }
}
