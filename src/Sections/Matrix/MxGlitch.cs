/*
 * Moves its player clear of an incoming hit. OnDamaged is bound to the current stats'
 * WasDealtDamageAction in Start and rechecked every 60 frames. On the owning client, a large
 * enough non-self hit with the cooldown over makes FindSpot try rotated directions at shrinking
 * distances. The owner then sets readyAt and runs RPCA_MxGlitch locally and on the other clients,
 * which resets readyAt there, moves the player with Warp.MoveTo and draws the effects.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // "Glitch in the System" — taking a hit teleports you clear of it. The spot is picked
    // away from the hit, inside the map and off the terrain; extra copies stretch the
    // cooldown. The owner picks the spot and broadcasts it, so every client moves the
    // player to the same place.
    public class MxGlitch : Technique
    {
        private float readyAt;
        /// <summary>
        /// The stats object the handler is attached to, kept so it can be detached when data.stats
        /// changes or on destroy.
        /// </summary>
        private CharacterStatModifiers boundStats;
        private SpriteRenderer chip;

        internal static void ClearAll()
        {
            foreach (var e in Object.FindObjectsOfType<MxGlitch>())
                e.readyAt = 0f;
        }

        private void Start()
        {
            Bind();
        }

        internal static float CooldownFor(Player p)
        {
            int max = MxConfig.GlitchMax.Value;
            return Mathf.Max(0.3f, MxConfig.GlitchCooldown.Value * MxStack.Pow(p, "Glitch in the System", max, MxConfig.GlitchStackCd.Value));
        }

        /// <summary>
        /// Does nothing if the stats are unchanged, so repeated calls never subscribe twice. When
        /// the stats change, it unsubscribes from the old object before subscribing to the new one.
        /// </summary>
        private void Bind()
        {
            CharacterStatModifiers s = data != null ? data.stats : null;
            if (s == boundStats)
                return;
            if (boundStats != null)
                boundStats.WasDealtDamageAction -= OnDamaged;
            boundStats = s;
            if (boundStats != null)
                boundStats.WasDealtDamageAction += OnDamaged;
        }

        // Only the player's own machine reacts: it picks the spot, starts the cooldown and
        // broadcasts the move.
        private void OnDamaged(Vector2 damage, bool selfDamage)
        {
            try
            {
                if (!IsLocal || !Alive || selfDamage)
                    return;
                if (Time.time < readyAt)
                    return;
                // The length of the damage vector is compared with GlitchMinDamage, so small hits
                // don't teleport.
                if (damage.magnitude < Mathf.Max(0f, MxConfig.GlitchMinDamage.Value))
                    return;
                if (data.health <= 0f)
                    return;

                Vector2 from = transform.position;
                Vector2 to;
                // If no spot fits, no cooldown is spent and the next qualifying hit tries again.
                if (!FindSpot(from, damage, out to))
                    return;

                readyAt = Time.time + CooldownFor(player);
                RPCA_MxGlitch(player.playerID, from.x, from.y, to.x, to.y);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(MxGlitch), nameof(RPCA_MxGlitch),
                        player.playerID, from.x, from.y, to.x, to.y);
                MxLog.First("glitch", $"Glitch in the System teleported for the first time ({(to - from).magnitude:0.0} units).");
            }
            catch (System.Exception e) { MxLog.Warn("glitch", "Glitch failed: " + e.Message); }
        }

        // Away from the hit, biased a little up; tries wider angles, then shorter hops.
        private bool FindSpot(Vector2 from, Vector2 push, out Vector2 to)
        {
            to = from;
            float dist = Mathf.Max(1f, MxConfig.GlitchDistance.Value);
            // Body radius plus a margin, so there is room to land.
            float clear = Players.Radius(player) + 0.15f;
            Vector2 away = push.sqrMagnitude > 0.0001f ? push.normalized : Vector2.up;
            // Adding 0.35 × up before normalising tilts the escape upward. For example, a
            // rightward push (1, 0) becomes about (0.94, 0.33).
            away = (away + Vector2.up * 0.35f).normalized;

            float[] angles = { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 150f, -150f, 180f };
            // All ten angles are tried at full distance before any shorter hop, so distance wins
            // over direction, with 30 candidates in all. An angle of 180 is the reverse of the
            // away direction.
            foreach (float scale in new[] { 1f, 0.7f, 0.45f })
            {
                foreach (float a in angles)
                {
                    float r = a * Mathf.Deg2Rad;
                    // A standard counter-clockwise 2D rotation of away by r radians.
                    var dir = new Vector2(away.x * Mathf.Cos(r) - away.y * Mathf.Sin(r),
                                          away.x * Mathf.Sin(r) + away.y * Mathf.Cos(r));
                    Vector2 c = from + dir * dist * scale;
                    // The first candidate that passes the map bounds check and has no terrain
                    // within the body radius plus 0.15 is taken.
                    if (MapBounds.Contains(c, -2.5f) && !OverlapsTerrain(c, clear))
                    {
                        to = c;
                        return true;
                    }
                }
            }
            return false;
        }

        [UnboundRPC]
        public static void RPCA_MxGlitch(int playerID, float fx, float fy, float tx, float ty)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead)
                return;
            var self = p.GetComponent<MxGlitch>();
            if (self != null)
                self.readyAt = Time.time + CooldownFor(p);

            var from = new Vector2(fx, fy);
            var to = new Vector2(tx, ty);
            // Visibility is read once before the move, so the effects at both ends follow the same
            // decision.
            bool seeIt = BodyVisibility.Visible(p);
            float radius = Players.Radius(p);

            // A tear where you cut out, a tear where you land, and a beam between them;
            // drawn only when the player is visible.
            if (seeIt)
            {
                MxFx.Tear(from, radius * 1.8f, radius * 1.1f, 7, 0.2f);
                MxFx.CodeBurst(from, 10, radius * 1.4f, MxColors.A(MxColors.Green, 0.9f), 0.6f, 0.32f);
                Fx.Spawn(Visuals.DotSprite, from, 0f, radius * 2f, radius * 2.6f, MxColors.A(MxColors.Green, 0.5f), 0.25f, 12);
            }
            // The move and the sound happen whether or not the player is visible.
            Warp.MoveTo(p, to);
            Sfx.Play("mx_glitch", 0.85f, 1f, 0f);
            if (seeIt)
            {
                MxFx.Tear(to, radius * 1.8f, radius * 1.1f, 6, 0.2f);
                Fx.Ring(to, radius * 3f, radius, MxColors.A(MxColors.Pale, 0.9f), 0.25f);
                Fx.Beam(from, to, 0.08f, MxColors.A(MxColors.Green, 0.35f), 0.15f);
            }
        }

        // ---------------------------------------------------------------
        // Cooldown chip: a flickering green glyph while the glitch is ready.
        // ---------------------------------------------------------------

        private void Update()
        {
            // Catches a replaced data.stats object after Start; Bind does nothing if the stats are
            // unchanged.
            if (Time.frameCount % 60 == 0)
                Bind();
            ShowChip(Alive && Time.time >= readyAt && BodyVisibility.Visible(player));
        }

        private void ShowChip(bool on)
        {
            if (!on)
            {
                if (chip != null) chip.enabled = false;
                return;
            }
            if (chip == null)
                chip = Fx.MakeSprite("XV_MxGlitchChip", MxSprites.Glyph(3), Color.white, 28);
            chip.enabled = true;
            float scale = Mathf.Abs(transform.lossyScale.x);
            // About 6% of frames nudge the chip sideways, and about 5% dim it to 0.3 alpha, which
            // makes it flicker.
            float jitter = Random.value < 0.06f ? Random.Range(-0.08f, 0.08f) : 0f;
            // It sits on the opposite side of the head from the EMP chip (+0.75 against -0.75
            // times the scale).
            chip.transform.position = transform.position + new Vector3(0.75f * scale + jitter, 1.05f * scale, 0f);
            float s = 0.3f * scale;
            chip.transform.localScale = new Vector3(s, s, 1f);
            chip.color = MxColors.A(MxColors.Green, Random.value < 0.05f ? 0.3f : 0.85f);
        }

        private void OnDisable()
        {
            if (chip != null)
                chip.enabled = false;
        }

        /// <summary>
        /// Unsubscribes so the stats object stops calling into this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (boundStats != null)
                boundStats.WasDealtDamageAction -= OnDamaged;
            if (chip != null)
                Object.Destroy(chip.gameObject);
        }
    }
}
