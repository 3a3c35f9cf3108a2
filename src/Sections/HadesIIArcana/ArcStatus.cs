/*
 * Draws a turning clock over any player slowed by ArcStatus or by a time bubble, and holds small
 * static helpers that layer flashes, rings, stars and sparks for moon effects. Ensure attaches the
 * clock component to a player, reusing it if present. The clock is a separate sprite that is
 * created on first need, hidden while the player is not slowed and destroyed along with the
 * component.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesIIArcana
{
    // worn over the body: a turning clock over a slowed player
    public class ArcStatusFx : MonoBehaviour
    {
        private Player player;
        private SpriteRenderer clock;
        internal static ArcStatusFx Ensure(Player p)
        { return p.GetComponent<ArcStatusFx>() ?? p.gameObject.AddComponent<ArcStatusFx>(); }

        private void Awake() { player = GetComponent<Player>(); }
        private void LateUpdate()
        {
            if (player == null) { return; }
            // The stronger of the two slow sources drives the display.
            float slow = Mathf.Max(ArcStatus.SlowAmount(player), ArcTimeBubble.SlowAt(player));
            bool shown = slow > 0f && BodyVisibility.Visible(player);
            // The clock is only disabled here, so it can be reused when a slow comes back.
            if (!shown) { if (clock != null) { clock.enabled = false; } return; }
            if (clock == null)
            { clock = Fx.MakeSprite("XV_ArcSlowClock", ArcSprites.Clock, Color.white, 26); }
            clock.enabled = true;
            float radius = Players.Radius(player);
            clock.transform.position = player.transform.position;
            float size = radius * 3.4f;
            clock.transform.localScale = new Vector3(size, size, 1f);
            // Turns clockwise at 30° per second.
            clock.transform.rotation = Quaternion.Euler(0f, 0f, -Time.time * 30f);
            // Alpha rises with slow: a slow of 0.4 gives 0.55.
            clock.color = ArcColors.A(ArcColors.Violet, 0.35f + 0.5f * slow);
        }
        private void OnDisable() { if (clock != null) { clock.enabled = false; } }
        private void OnDestroy()
        { if (clock != null) { UnityEngine.Object.Destroy(clock.gameObject); } }
    }

    internal static class ArcFx
    {
        internal static void MoonBurst(Vector2 at, float size, Color c)
        {
            Fx.Flash(at, size, ArcColors.A(c, 0.8f), 0.2f);
            Fx.Ring(at, size * 0.15f, size, ArcColors.A(ArcColors.Silver, 0.9f), 0.3f);
            Fx.Ring(at, size * 0.1f, size * 0.7f, ArcColors.A(c, 0.9f), 0.35f);
            Fx.Sparks(at, Vector2.up, 360f, 12, 4f, 12f, ArcColors.Silver, 0.35f, 0.12f);
        }
        internal static void Stars(Vector2 at, float radius, int n, Color c)
        {
            // Scatters n stars at random points inside the disc. An n of zero or less draws
            // nothing.
            for (int i = 0; i < n; i++)
            {
                Fx.Star(at + UnityEngine.Random.insideUnitCircle * radius,
                    UnityEngine.Random.Range(0.4f, 0.9f), ArcColors.A(c, 0.9f),
                    UnityEngine.Random.Range(0.2f, 0.4f));
            }
        }
        internal static void Glint(Vector2 at, float size)
        {
            Fx.Star(at, size, ArcColors.A(ArcColors.Moon, 1f), 0.25f);
            Fx.Star(at, size * 0.55f, Color.white, 0.18f);
            Fx.Sparks(at, Vector2.up, 360f, 10, 6f, 14f, ArcColors.Silver, 0.25f, 0.1f);
        }
    }
}
