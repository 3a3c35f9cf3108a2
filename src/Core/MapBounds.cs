using UnityEngine;

namespace CrossverseCards.Core
{
    // The live map rectangle (the game's MainCam), for anything that must stay on the stage.
    // Falls back to the default 71.12 × 40 stage centred on the origin when no usable
    // orthographic camera is present.
    internal static class MapBounds
    {
        private const float DefW = 71.12f;   // the map's real playing area (units)
        private const float DefH = 40f;
        internal static Rect Get()
        {
            try
            {
                Camera cam = MainCam.instance != null ? MainCam.instance.cam : null;
                // A perspective camera or an orthographic size of 1 or less falls through to the
                // default rectangle.
                if (cam != null && cam.orthographic && cam.orthographicSize > 1f)
                {
                    float h = cam.orthographicSize * 2f;
                    // Example: orthographic size 20 with aspect 16/9 gives h = 40 and w ≈ 71.1.
                    // The 0.5 floor stops the rectangle from collapsing in a very narrow view.
                    float w = h * Mathf.Max(0.5f, cam.aspect);
                    Vector3 origin = cam.transform.position;
                    return new Rect(origin.x - w / 2f, origin.y - h / 2f, w, h);
                }
            }
            catch { }
            // Also used when MainCam is absent or reading the camera throws.
            return new Rect(-DefW / 2f, -DefH / 2f, DefW, DefH);
        }
        internal static float Top { get { return Get().yMax; } }
        // Clamp position to the live map interior with margin on each side.
        internal static Vector2 Clamp(Vector2 p, float margin)
        {
            Rect r = Get();
            // The margin is capped at 45% of each side so that min stays below max. For example, a
            // width of 10 with a margin of 6 uses 4.5.
            float mx = Mathf.Min(margin, r.width * 0.45f), my = Mathf.Min(margin, r.height * 0.45f);
            return new Vector2(Mathf.Clamp(p.x, r.xMin + mx, r.xMax - mx),
                               Mathf.Clamp(p.y, r.yMin + my, r.yMax - my));
        }
        // Whether a point is inside the live map rectangle, with an optional grow margin.
        internal static bool Contains(Vector2 p, float grow = 0f)
        {
            Rect r = Get();
            // A negative grow shrinks the tested rectangle.
            return p.x >= r.xMin - grow && p.x <= r.xMax + grow
                && p.y >= r.yMin - grow && p.y <= r.yMax + grow;
        }
    }
}
