/*
 * Decides whether a player's own body art is showing and which renderer is that body, so effects
 * can skip or layer around it. Each player gets one BodyVisibility, added on first use, that
 * caches the Art child and the largest non-mod renderer under it. Check reuses that cached
 * renderer while it stays enabled and otherwise searches again at most once every 0.25 s of
 * unscaled time. SortWithBody uses the same body renderer to put an extra sprite on the body's
 * sorting layer, just behind or just in front of the player's other sprites.
 */
using UnityEngine;

namespace CrossverseCards.Core
{
    public class BodyVisibility : MonoBehaviour
    {
        private Transform art;
        private Renderer body;
        /// <summary>
        /// Unscaled time before which a new search is skipped; throttles Find, which walks every
        /// child renderer under Art.
        /// </summary>
        private float nextSearch;
        /// <summary>
        /// Answer returned while a search is throttled and no cached body is usable; starts true so
        /// a player counts as visible before the first search.
        /// </summary>
        private bool lastResult = true;

        /// <summary>
        /// False for a missing, dead or inactive player; otherwise the answer of Check, adding the
        /// component on first use.
        /// </summary>
        internal static bool Visible(Player p)
        {
            if (p == null || p.data == null || p.data.dead || !p.gameObject.activeInHierarchy) return false;
            BodyVisibility v = p.GetComponent<BodyVisibility>() ?? p.gameObject.AddComponent<BodyVisibility>();
            return v.Check();
        }

        /// <summary>
        /// Runs Check first so the cached renderer is refreshed; can still return null when Art has
        /// no usable renderer or the search is throttled.
        /// </summary>
        internal static Renderer BodyRenderer(Player p)
        {
            if (p == null) return null;
            BodyVisibility v = p.GetComponent<BodyVisibility>() ?? p.gameObject.AddComponent<BodyVisibility>();
            v.Check();
            return v.body;
        }

        private bool Check()
        {
            if (art == null) art = transform.Find("Art");
            // A player with no Art child is treated as visible.
            if (art == null) return true;
            if (!art.gameObject.activeInHierarchy) return false;
            bool anyRenderer;
            if (body != null && body.gameObject.activeInHierarchy)
            {
                if (body.enabled)
                {
                    lastResult = true;
                    return true;
                }
                if (Time.unscaledTime < nextSearch)
                {
                    lastResult = false;
                    return false;
                }
                nextSearch = Time.unscaledTime + 0.25f;
                // In this branch anyRenderer is ignored: an empty search keeps the old disabled
                // body and reports hidden.
                Renderer found = Find(out anyRenderer);
                if (found != null) body = found;
                lastResult = found != null;
                return lastResult;
            }
            body = null;
            if (Time.unscaledTime < nextSearch) return lastResult;
            nextSearch = Time.unscaledTime + 0.25f;
            body = Find(out anyRenderer);
            // No non-mod renderer at all counts as visible, while renderers that exist but are all
            // disabled count as hidden.
            lastResult = body != null || !anyRenderer;
            return lastResult;
        }

        /// <summary>
        /// True for objects whose name starts with one of the listed prefixes; Find and
        /// SortWithBody skip these.
        /// </summary>
        internal static bool IsModVisual(Component c)
        {
            string n = c.gameObject.name;
            return n.StartsWith("JJK_") || n.StartsWith("RR_") || n.StartsWith("MV_") || n.StartsWith("OV_")
                || n.StartsWith("AV_") || n.StartsWith("XV_") || n.StartsWith("SV_") || n.StartsWith("GV_");
        }

        /// <summary>
        /// Picks the enabled sprite renderer with the largest world area, sprite bounds times lossy
        /// scale; e.g. a 2×1 unit sprite at scale 0.5 scores 0.5. Inactive children are skipped,
        /// and anyRenderer reports whether any non-mod candidate existed even if disabled.
        /// </summary>
        private Renderer Find(out bool anyRenderer)
        {
            anyRenderer = false;
            Renderer best = null;
            float bestArea = 0f;
            foreach (SpriteRenderer sr in art.GetComponentsInChildren<SpriteRenderer>(false))
            {
                if (sr == null || IsModVisual(sr) || sr.sprite == null) continue;
                anyRenderer = true;
                if (!sr.enabled) continue;
                Vector3 size = sr.sprite.bounds.size;
                Vector3 scale = sr.transform.lossyScale;
                float area = Mathf.Abs(size.x * scale.x * size.y * scale.y);
                if (best == null || area > bestArea)
                {
                    best = sr;
                    bestArea = area;
                }
            }
            // Falls back to generic renderers only when no sprite renderer with a sprite was seen;
            // if such sprites exist but are all disabled, null is returned.
            if (best != null || anyRenderer) return best;
            foreach (Renderer r in art.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || IsModVisual(r)) continue;
                anyRenderer = true;
                if (!r.enabled) continue;
                Vector3 size = r.bounds.size;
                float area = size.x * size.y;
                if (best == null || area > bestArea)
                {
                    best = r;
                    bestArea = area;
                }
            }
            return best;
        }

        /// <summary>
        /// Sets sr's sorting layer to the body's, else the first player sprite's, and its order one
        /// below the lowest or one above the highest among the player's other sprites, inactive
        /// ones included; e.g. orders 3 to 7 give 2 behind or 8 in front. Sprites are searched
        /// under Art, or under the player itself when Art is absent.
        /// </summary>
        internal static void SortWithBody(Player p, SpriteRenderer sr, bool behind)
        {
            if (p == null || sr == null) return;
            Transform root = p.transform.Find("Art");
            if (root == null) root = p.transform;
            bool found = false;
            int layer = 0;
            int minOrder = 0;
            int maxOrder = 0;
            foreach (SpriteRenderer other in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (other == null || other == sr || IsModVisual(other)) continue;
                if (!found)
                {
                    layer = other.sortingLayerID;
                    minOrder = maxOrder = other.sortingOrder;
                    found = true;
                }
                else
                {
                    if (other.sortingOrder < minOrder) minOrder = other.sortingOrder;
                    if (other.sortingOrder > maxOrder) maxOrder = other.sortingOrder;
                }
            }
            Renderer bodyRenderer = BodyRenderer(p);
            if (bodyRenderer != null) layer = bodyRenderer.sortingLayerID;
            // With no other sprite but a body renderer, min and max stay 0, so the order becomes
            // -1 or 1.
            if (!found && bodyRenderer == null) return;
            sr.sortingLayerID = layer;
            sr.sortingOrder = behind ? minOrder - 1 : maxOrder + 1;
        }
    }
}
