/*
 * Draws a short-lived web strand from one player to another player, or to a fixed anchor point.
 * Show creates the object and its two beam sprites and draws at once. Update ages it and redraws
 * each frame, and it destroys itself when the source player is gone or inactive or its life runs
 * out. OnDestroy disposes the sprites.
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
    /// <summary>Web visual between Spider-Man and a web-bound player (or a fixed wall anchor).</summary>
    public class McuWebStrand : MonoBehaviour
    {
        internal static void Show(Player from, Player to, Vector2 anchor, float seconds)
        {
            McuWebStrand w = new GameObject("XV_McuWebStrand").AddComponent<McuWebStrand>();
            w.from = from; w.to = to; w.anchor = anchor;
            // Lives at least 0.1 s.
            w.life = Mathf.Max(0.1f, seconds);
            w.line = Fx.MakeSprite("XV_McuWebLine", Fx.BeamSprite, McuColors.A(McuColors.Web, 0.50f), 15, null);
            w.core = Fx.MakeSprite("XV_McuWebCore", Fx.BeamSprite, Color.white, 16, null);
            // Drawn right away so the strand appears the frame it is shown.
            w.Draw();
        }
        void Update()
        {
            age += Time.deltaTime;
            if (from == null || age >= life || !from.gameObject.activeInHierarchy)
            { Destroy(gameObject); return; }
            Draw();
        }
        void Draw()
        {
            Vector2 a = from.transform.position;
            // Falls back to the anchor while the target is null or inactive.
            Vector2 b = (to != null && to.gameObject.activeInHierarchy) ? (Vector2)to.transform.position : anchor;
            // The strand extends over 0.06 s: at age 0.03 it reaches halfway. It fades over its
            // last 0.12 s.
            float grow = Mathf.Clamp01(age / 0.06f);
            Vector2 end = Vector2.Lerp(a, b, grow);
            float fade = Mathf.Clamp01((life - age) / 0.12f);
            bool visible = Core.BodyVisibility.Visible(from);
            // Both sprites follow the source player's visibility.
            line.enabled = core.enabled = visible;
            if (!visible) return;
            Fx.Stretch(line, a, end, 0.22f);
            Fx.Stretch(core, a, end, 0.07f);
            line.color = McuColors.A(McuColors.Web, 0.45f * fade);
            core.color = new Color(1f, 1f, 1f, 0.95f * fade);
        }
        void OnDestroy()
        {
            if (line != null) Destroy(line.gameObject);
            if (core != null) Destroy(core.gameObject);
        }

        private Player from; private Player to; private Vector2 anchor;
        private float life; private float age;
        private SpriteRenderer line; private SpriteRenderer core;
    }
}
