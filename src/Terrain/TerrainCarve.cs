using System;
using CrossverseCards.Core;
using UnityEngine;

namespace CrossverseCards.Terrain
{
    /// <summary>
    /// Cuts map terrain out of a circle or a capsule. A box is split on a fixed grid and rebuilt
    /// from the cells left outside the shape; other pieces go whole when their centre is inside.
    /// Only geometry decides, so every client carves the same.
    /// </summary>
    internal static class TerrainCarve
    {
        // Grid step for splitting boxes, in world units.
        private const float Cell = 0.25f;

        /// <summary>
        /// Carves the capsule of the given radius around the segment a-b; returns the pieces carved.
        /// With ThinOnly only pieces thinner than thinMax are cut.
        /// </summary>
        internal static int CarveCapsule(Vector2 a, Vector2 b, float radius, CarveFilter filter, float thinMax)
        {
            Vector2 ab = b - a;
            float len2 = Mathf.Max(ab.sqrMagnitude, 1e-8f);
            return Carve((a + b) * 0.5f, ab.magnitude * 0.5f + radius, filter, thinMax, p =>
            {
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
                return (p - (a + ab * t)).sqrMagnitude <= radius * radius;
            });
        }

        /// <summary>
        /// Carves the circle around center; returns the pieces carved. With ThinOnly only pieces
        /// thinner than thinMax are cut.
        /// </summary>
        internal static int CarveCircle(Vector2 center, float radius, CarveFilter filter, float thinMax)
        {
            return Carve(center, radius, filter, thinMax, p => (p - center).sqrMagnitude <= radius * radius);
        }

        private static int Carve(Vector2 at, float reach, CarveFilter filter, float thinMax, Func<Vector2, bool> inside)
        {
            int carved = 0;
            foreach (Collider2D c in Physics2D.OverlapCircleAll(at, reach, Technique.TerrainMask))
            {
                // The same terrain test as Technique's casts: no triggers, players or bullets.
                if (c.isTrigger || c.GetComponentInParent<Player>() != null || c.GetComponentInParent<ProjectileHit>() != null) continue;
                BoxCollider2D box = c as BoxCollider2D;
                Vector2 size = box != null
                    ? Vector2.Scale(box.size, box.transform.lossyScale)
                    : (Vector2)c.bounds.size;
                size = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
                if (filter == CarveFilter.ThinOnly && Mathf.Min(size.x, size.y) >= thinMax) continue;
                // Moving boxes (a body, or a map kit piece's mover) are not split, since their
                // pieces would lose what moves them.
                bool cut = box != null && c.attachedRigidbody == null && c.GetComponentInParent<Maps.MapKitMover>() == null
                    ? Split(box, size, inside)
                    : inside(c.bounds.center);
                if (!cut) continue;
                // Deactivated at once, so casts and later carves this frame already pass through.
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
                carved++;
            }
            return carved;
        }

        /// <summary>
        /// Rebuilds the box from the grid cells whose centres lie outside the shape, merged into as
        /// few rectangles as a row-then-column sweep finds; false when no cell is inside.
        /// </summary>
        private static bool Split(BoxCollider2D box, Vector2 size, Func<Vector2, bool> inside)
        {
            Transform tr = box.transform;
            Vector2 right = tr.rotation * Vector3.right;
            Vector2 up = tr.rotation * Vector3.up;
            int nx = Mathf.Max(1, Mathf.CeilToInt(size.x / Cell - 0.01f));
            int ny = Mathf.Max(1, Mathf.CeilToInt(size.y / Cell - 0.01f));
            float cw = size.x / nx, ch = size.y / ny;
            Vector2 corner = (Vector2)tr.TransformPoint(box.offset) - right * size.x * 0.5f - up * size.y * 0.5f;
            bool[,] keep = new bool[nx, ny];
            bool any = false;
            for (int j = 0; j < ny; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    keep[i, j] = !inside(corner + right * ((i + 0.5f) * cw) + up * ((j + 0.5f) * ch));
                    any |= !keep[i, j];
                }
            }
            if (!any) return false;
            for (int j = 0; j < ny; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    if (!keep[i, j]) continue;
                    int i1 = i;
                    while (i1 < nx && keep[i1, j]) i1++;
                    int j1 = j + 1;
                    while (j1 < ny && RowKept(keep, i, i1, j1)) j1++;
                    for (int y = j; y < j1; y++)
                    {
                        for (int x = i; x < i1; x++) keep[x, y] = false;
                    }
                    Tile(box, corner + right * ((i + i1) * 0.5f * cw) + up * ((j + j1) * 0.5f * ch),
                        new Vector2((i1 - i) * cw, (j1 - j) * ch));
                }
            }
            return true;
        }

        private static bool RowKept(bool[,] keep, int from, int to, int row)
        {
            for (int i = from; i < to; i++)
            {
                if (!keep[i, row]) return false;
            }
            return true;
        }

        /// <summary>
        /// One remaining rectangle of the box: a sibling with a unit collider scaled to the size,
        /// the box's colour and sorting on CarveGfx's square, and a copy of its ground mask.
        /// </summary>
        private static void Tile(BoxCollider2D box, Vector2 center, Vector2 size)
        {
            GameObject src = box.gameObject;
            GameObject go = new GameObject(src.name);
            go.layer = src.layer;
            Transform parent = src.transform.parent;
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(center.x, center.y, src.transform.position.z);
            go.transform.rotation = src.transform.rotation;
            Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
            go.transform.localScale = new Vector3(size.x / ps.x, size.y / ps.y, 1f);
            go.AddComponent<BoxCollider2D>().size = Vector2.one;
            SpriteRenderer from = src.GetComponent<SpriteRenderer>();
            if (from != null)
            {
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = CarveGfx.Square;
                sr.color = from.color;
                sr.sortingLayerID = from.sortingLayerID;
                sr.sortingOrder = from.sortingOrder;
            }
            // The mask lets the map's ground fill show through the tile, as through the box.
            Component mask = CarveGfx.GetMask(src);
            if (mask == null)
            {
                Component[] masks = CarveGfx.GetMasksInChildren(src);
                if (masks.Length > 0) mask = masks[0];
            }
            if (mask != null) CarveGfx.CloneMask(mask, go, CarveGfx.Square, true);
        }
    }
}
