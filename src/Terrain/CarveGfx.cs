/*
 * Graphics helpers for carved terrain: a cached white square sprite, plus access to Unity's
 * SpriteMask reached only through reflection. MasksAvailable does the one-time type and property
 * lookup that every mask helper checks first. When the lookup fails, GetMask returns null,
 * GetMasksInChildren returns an empty array and CloneMask returns null. CloneMask adds a mask to a
 * target object, copies the source mask's settings through the cached properties, and can switch
 * the new mask to a custom range on the MapParticle sorting layer.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CrossverseCards.Terrain
{
    internal static class CarveGfx
    {
        private static Sprite square;
        /// <summary>
        /// maskType stays null when the lookup failed, and looked marks that the lookup has run,
        /// whether or not it succeeded, so a failure is not retried.
        /// </summary>
        private static Type maskType;
        private static bool looked;
        /// <summary>
        /// Each cached property may be null on its own if the found type lacks it; only a missing
        /// sprite property disables masks, and Copy and Set skip the others.
        /// </summary>
        private static PropertyInfo pSprite;
        private static PropertyInfo pCutoff;
        private static PropertyInfo pCustom;
        private static PropertyInfo pFrontLayer;
        private static PropertyInfo pFrontOrder;
        private static PropertyInfo pBackLayer;
        private static PropertyInfo pBackOrder;
        private static PropertyInfo pSortPoint;

        /// <summary>A white 4x4 texture shown as a one-unit square sprite.</summary>
        internal static Sprite Square
        {
            get
            {
                // Unity's overloaded null check also catches a sprite that was destroyed, in which
                // case a new texture and sprite are built.
                if (square == null)
                {
                    Color32[] pixels = new Color32[16];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = new Color32(255, 255, 255, 255);
                    }
                    Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "lel-carve-square" };
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    // HideAndDontSave keeps the texture out of the hierarchy and scene saving and
                    // away from unused-asset unloading.
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    texture.SetPixels32(pixels);
                    // Apply uploads the pixels without updating mipmaps and marks the texture
                    // non-readable, dropping its CPU-side copy.
                    texture.Apply(false, true);
                    // Four pixels at 4 pixels per unit makes the sprite exactly one world unit
                    // wide and tall, with the pivot at its centre.
                    square = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f, 0u, SpriteMeshType.FullRect);
                    square.name = "lel-carve-square";
                    square.hideFlags = HideFlags.HideAndDontSave;
                }
                return square;
            }
        }

        /// <summary>Looks up UnityEngine.SpriteMask once by reflection.</summary>
        internal static bool MasksAvailable
        {
            get
            {
                if (!looked)
                {
                    looked = true;
                    try
                    {
                        // The assembly-qualified name is tried first; if that module name does not
                        // resolve, every loaded assembly is scanned for the type.
                        maskType = Type.GetType("UnityEngine.SpriteMask, UnityEngine.SpriteMaskModule", false);
                        if (maskType == null)
                        {
                            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                            {
                                Type found = assembly.GetType("UnityEngine.SpriteMask", false);
                                if (found != null)
                                {
                                    maskType = found;
                                    break;
                                }
                            }
                        }
                        if (maskType != null)
                        {
                            pSprite = maskType.GetProperty("sprite");
                            pCutoff = maskType.GetProperty("alphaCutoff");
                            pCustom = maskType.GetProperty("isCustomRangeActive");
                            pFrontLayer = maskType.GetProperty("frontSortingLayerID");
                            pFrontOrder = maskType.GetProperty("frontSortingOrder");
                            pBackLayer = maskType.GetProperty("backSortingLayerID");
                            pBackOrder = maskType.GetProperty("backSortingOrder");
                            pSortPoint = maskType.GetProperty("spriteSortPoint");
                            if (pSprite == null)
                            {
                                maskType = null;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        maskType = null;
                        Debug.LogWarning("[lel-carve] SpriteMask lookup failed: " + e.Message);
                    }
                    if (maskType == null)
                    {
                        Debug.LogWarning("[lel-carve] UnityEngine.SpriteMask not found; carved tiles get no mask (ground fill may look flat).");
                    }
                }
                return maskType != null;
            }
        }

        internal static Component GetMask(GameObject go)
        {
            if (!MasksAvailable)
            {
                return null;
            }
            return go.GetComponent(maskType);
        }

        internal static Component[] GetMasksInChildren(GameObject go)
        {
            if (!MasksAvailable)
            {
                return new Component[0];
            }
            // The true argument includes inactive children.
            return go.GetComponentsInChildren(maskType, true);
        }

        internal static Sprite MaskSprite(Component mask)
        {
            if (mask == null || pSprite == null)
            {
                return null;
            }
            return pSprite.GetValue(mask, null) as Sprite;
        }

        internal static Component CloneMask(Component src, GameObject dst, Sprite sprite, bool mapRange)
        {
            if (!MasksAvailable || src == null)
            {
                return null;
            }
            // The new mask takes the caller's sprite rather than the source's; the remaining
            // settings are copied from src.
            Component mask = dst.AddComponent(maskType);
            Set(pSprite, mask, sprite);
            Copy(pCutoff, src, mask);
            Copy(pCustom, src, mask);
            Copy(pFrontLayer, src, mask);
            Copy(pFrontOrder, src, mask);
            Copy(pBackLayer, src, mask);
            Copy(pBackOrder, src, mask);
            Copy(pSortPoint, src, mask);
            // SpriteMask derives from Renderer, so when both casts succeed the sorting layer and
            // order are copied too.
            Renderer srcRenderer = src as Renderer;
            Renderer dstRenderer = mask as Renderer;
            if (srcRenderer != null && dstRenderer != null)
            {
                dstRenderer.sortingLayerID = srcRenderer.sortingLayerID;
                dstRenderer.sortingOrder = srcRenderer.sortingOrder;
            }
            object custom = pCustom != null ? pCustom.GetValue(mask, null) : null;
            // The range is remapped only when mapRange is set and the clone still has no custom
            // range after copying, so a source with a custom range keeps its own values. The new
            // range spans MapParticle orders 0 to 1.
            if (mapRange && custom is bool && !(bool)custom)
            {
                int layer = SortingLayer.NameToID("MapParticle");
                Set(pCustom, mask, true);
                Set(pFrontLayer, mask, layer);
                Set(pFrontOrder, mask, 1);
                Set(pBackLayer, mask, layer);
                Set(pBackOrder, mask, 0);
            }
            return mask;
        }

        private static void Copy(PropertyInfo p, object from, object to)
        {
            if (p == null || !p.CanRead || !p.CanWrite)
            {
                return;
            }
            try
            {
                // A failed copy is swallowed so that one property cannot stop the others; Set, in
                // contrast, lets exceptions through.
                p.SetValue(to, p.GetValue(from, null), null);
            }
            catch
            {
            }
        }

        private static void Set(PropertyInfo p, object target, object value)
        {
            if (p != null && p.CanWrite)
            {
                p.SetValue(target, value, null);
            }
        }
    }
}
