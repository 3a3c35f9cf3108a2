using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;

namespace CrossverseCards.Sections.HadesIIArcana
{
    /// <summary>
    /// The Huntress (per copy): "unhurt" means no incoming damage of your own for the
    /// calm time. Primed, the holder hears a one-time ping, and an unmistakable moon +
    /// star glint orbits you: everyone sees it.
    /// </summary>
    public class ArcHuntress : ArcTechnique
    {
        protected override string[] Titles { get { return new string[] { "The Huntress" }; } }

        private SpriteRenderer glint;
        private SpriteRenderer moon;
        private float k;
        private bool wasPrimed;

        // alive and unhurt for at least the calm time
        internal static bool Primed(Player p)
        {
            // A null or dead player is never primed; a negative calm time counts as zero.
            return p != null && p.data != null && !p.data.dead
                   && ArcHurt.Since(p) >= Mathf.Max(0f, ArcCfg.HuCalm.Value);
        }

        protected override void Update()
        {
            base.Update();
            bool primed = Alive && Primed(player);
            // just became primed while we're holding it: one "I'm hunting" ping
            if (primed && !wasPrimed && IsLocal)
            {
                Sfx.Play("arc_ping", 0.35f, 1.2f, 0f);
                ArcLog.Once("huntress", "The Huntress primed for the first time (unhurt bonus up).");
            }
            wasPrimed = primed;
            // Fades in over about a third of a second and out over an eighth, so losing the prime
            // is quick to see.
            k = Mathf.MoveTowards(k, primed ? 1f : 0f, Time.deltaTime * (primed ? 3f : 8f));
            if (k <= 0.01f || !BodyVisibility.Visible(player))
            {
                // hide directly so no stale glint stays
                if (glint != null) glint.enabled = false;
                if (moon != null) moon.enabled = false;
                return;
            }
            // Sprites are made lazily the first time the glint shows and are destroyed in
            // OnDestroy.
            if (moon == null) moon = Fx.MakeSprite("XV_ArcHuntMoon", ArcSprites.Crescent, Color.white, 27, null);
            if (glint == null) glint = Fx.MakeSprite("XV_ArcHuntGlint", Visuals.StarSprite, Color.white, 28, null);
            moon.enabled = glint.enabled = true;
            float scale = Mathf.Abs(transform.lossyScale.x);
            float a = Time.time * 2.4f;
            Vector2 c = transform.position;
            // Elliptical orbit 1.25 wide and 0.75 tall, scaled with the player.
            Vector2 off = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f) * 1.25f * scale;
            moon.transform.position = c + off;
            float ms = 0.42f * scale * k;
            moon.transform.localScale = new Vector3(ms, ms, 1f);
            moon.transform.rotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f);
            moon.color = ArcColors.A(ArcColors.Silver, 0.85f * k);
            // The star sits just outside the moon on the same orbit.
            glint.transform.position = c + off * 1.02f;
            float gs = (0.30f + 0.12f * Mathf.Sin(Time.time * 11f)) * scale * k;
            glint.transform.localScale = new Vector3(gs, gs, 1f);
            glint.color = ArcColors.A(Color.white, 0.9f * k);
        }

        private void OnDisable()
        {
            if (glint != null) glint.enabled = false;
            if (moon != null) moon.enabled = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (glint != null) Destroy(glint.gameObject);
            if (moon != null) Destroy(moon.gameObject);
        }
    }
}
