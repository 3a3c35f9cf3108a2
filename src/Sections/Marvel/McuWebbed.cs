/*
 * Draws a pulsing web splat around a webbed player. Show refreshes an existing splat or creates a
 * child object on the player with a sprite under it. Update ages it, resizes it against the
 * player's scale, sways and fades it, and destroys it on expiry or when the player dies or is
 * gone.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Visual for a player glued by webbing: a pulsing translucent web splat around the body.
    /// No own logic; this only draws.
    /// </summary>
    public class McuWebbed : MonoBehaviour
    {
        private Player player;
        private float life;
        private float age;
        private SpriteRenderer splat;

        internal static void Show(Player p, float seconds)
        {
            McuWebbed existing = p.GetComponentInChildren<McuWebbed>();
            // Setting life to age plus seconds makes the remaining time exactly seconds. For
            // example, with age 1 and seconds 2, life becomes 3.
            if (existing != null) { existing.life = existing.age + seconds; return; }     // refresh
            GameObject go = new GameObject("XV_McuWebbed");
            // Parented to the player so the splat follows the body.
            go.transform.SetParent(p.transform, false);
            McuWebbed w = go.AddComponent<McuWebbed>();
            w.player = p; w.life = seconds;
            w.splat = Fx.MakeSprite("XV_McuWebbedSplat", McuSprites.Web, Color.white, 22, go.transform);
        }

        void Update()
        {
            age += Time.deltaTime;
            if (player == null || age >= life || player.data == null || player.data.dead)
            { Destroy(gameObject); return; }
            bool visible = Core.BodyVisibility.Visible(player);
            splat.enabled = visible;
            if (!visible) return;
            float scale = Mathf.Abs(player.transform.lossyScale.x);
            // Dividing by the parent's scale keeps the world size at 2.6 radius. With radius 1 and
            // scale 2, s is about 1.3 locally, which is 2.6 in the world.
            float inv = 1f / Mathf.Max(0.01f, scale);
            float r = Players.Radius(player);
            float s = r * 2.6f * inv * (1f + 0.04f * Mathf.Sin(age * 7f));
            splat.transform.localScale = new Vector3(s, s, 1f);
            splat.transform.localRotation = Quaternion.Euler(0f, 0f, 15f * Mathf.Sin(age * 2f));
            // Fades in over 0.08 s and out over the last 0.30 s.
            float fade = Mathf.Clamp01((life - age) / 0.30f) * Mathf.Clamp01(age / 0.08f);
            splat.color = new Color(1f, 1f, 1f, 0.80f * fade);
        }
    }
}
