/*
 * Tracks how far the body's health has fallen and turns it into a rage tier from 0 to 8. On a tier
 * change, or when the Gamma Rage copy count changes, it rewrites the player's "mcu_rage" boost,
 * scaled by the tier fraction and the copy count. Rising tiers also play a sound and a ring. A
 * glow sprite follows the body, growing, tinting and throbbing with the tier. The tier value -1
 * means nothing has been applied yet. OnDisable resets it, and OnDestroy clears the boost and the
 * sprite.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Gamma Rage: the wounded grow stronger. As health falls toward the configured threshold the
    /// rage climbs in eight steps (bigger, stronger and faster), plus a throbbing aura.
    /// </summary>
    public class McuGammaRage : MonoBehaviour
    {
        private const int Steps = 8;
        private Player player;
        private CharacterData data;
        /// <summary>
        /// The -1 start differs from any computed step, so the first Update always applies; the
        /// tier &gt;= 0 check then skips the rise flash.
        /// </summary>
        private int tier = -1;
        /// <summary>
        /// Copy count at the last Apply; while raging it is compared every 30 frames so a copy
        /// change is picked up without a tier change.
        /// </summary>
        private int appliedCopies;
        /// <summary>
        /// Set to 1 on a rise and drained at 2 per second, so it fades over 0.5 s.
        /// </summary>
        private float pulse;
        private SpriteRenderer aura;

        private void Awake()
        {
            player = GetComponent<Player>();
            data = GetComponent<CharacterData>();
        }

        /// <summary>0..1, reaching full at the configured life threshold.</summary>
        internal float Rage
        {
            get
            {
                if (data == null || data.maxHealth <= 0f)
                {
                    return 0f;
                }

                // Example: GrFullAt 0.25 makes the divisor 0.75, so health at 50% gives
                // (1-0.5)/0.75 ≈ 0.667 and health at 25% or lower gives 1. The floor is capped at
                // 0.95, so the divisor stays at least 0.05.
                float floor = Mathf.Clamp(McuCfg.GrFullAt.Value, 0f, 0.95f);
                float frac = Mathf.Clamp01(data.health / data.maxHealth);
                return Mathf.Clamp01((1f - frac) / Mathf.Max(0.05f, 1f - floor));
            }
        }

        private void Update()
        {
            if (data == null || player == null)
            {
                return;
            }

            bool alive = data.isPlaying && !data.dead;
            // The 0.0001 absorbs float error right on a boundary; 0.667×8 gives step 5. A dead or
            // non-playing body drops to 0, which clears the boost.
            int step = alive ? Mathf.FloorToInt(Rage * Steps + 0.0001f) : 0;
            if (step != tier)
            {
                if (step > tier && tier >= 0 && alive && BodyVisibility.Visible(player))
                {
                    pulse = 1f;
                    Sfx.Play("mcu_rage", 0.4f + 0.08f * step, 1.1f - 0.04f * step);
                    Fx.Ring(transform.position, 0.5f, 3f + step * 0.3f, McuColors.A(McuColors.Gamma, 0.8f), 0.3f);
                }

                tier = step;
                Apply();
            }
            else if (tier > 0 && Time.frameCount % 30 == 0 && McuStack.Count(player, "Gamma Rage") != appliedCopies)
            {
                Apply();
            }

            pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 2f);
            DrawAura();
        }

        private void Apply()
        {
            appliedCopies = McuStack.Count(player, "Gamma Rage");
            // Tier 0 removes the boost entirely instead of setting neutral factors.
            if (tier <= 0)
            {
                McuBoosts.Clear(player, "mcu_rage");
                return;
            }

            int copies = McuStack.Copies(player, "Gamma Rage", McuCfg.GrMax.Value);
            float frac = (float)tier / Steps;
            // Example: GrSize 0.2, GrSizeExtra 0.1 and 3 copies give 0.4; at tier 4 (frac 0.5) the
            // fourth factor is 1.2.
            float bigger = Mathf.Max(0f, McuCfg.GrSize.Value) + Mathf.Max(0f, McuCfg.GrSizeExtra.Value) * (copies - 1);

            // The first, third and fourth factors scale with copies and tier fraction; the second
            // stays 1 and the last 0.
            McuBoosts.Set(player, "mcu_rage",
                1f + Mathf.Max(0f, McuCfg.GrMove.Value) * copies * frac,
                1f,
                1f + Mathf.Max(0f, McuCfg.GrDamage.Value) * copies * frac,
                1f + bigger * frac,
                0f);

            if (tier == Steps)
            {
                McuLog.Once("rage", $"Gamma Rage reached full rage ({copies} copies).");
            }
        }

        private void DrawAura()
        {
            if (tier <= 0 || !BodyVisibility.Visible(player))
            {
                if (aura != null)
                {
                    aura.enabled = false;
                }

                return;
            }

            if (aura == null)
            {
                aura = Fx.MakeSprite("XV_McuGammaAura", Visuals.GlowSprite, Color.white, ZDraw.Aura);
            }

            aura.enabled = true;
            float frac = (float)tier / Steps;
            // Base size runs from 3 radii at low tiers to 4.5 at tier 8, with an 8% sine wobble
            // that speeds up from 6 to 12 rad/s and up to 30% more from the pulse.
            float s = Players.Radius(player) * (3f + 1.5f * frac) * (1f + 0.08f * Mathf.Sin(Time.time * (6f + 6f * frac)) + pulse * 0.3f);
            aura.transform.position = player.transform.position;
            aura.transform.localScale = new Vector3(s, s, 1f);
            // Alpha runs from 0.12 up to 0.42 with the tier, plus up to 0.3 while pulsing.
            aura.color = McuColors.A(McuColors.Gamma, 0.12f + 0.3f * frac + 0.3f * pulse);
        }

        private void OnDisable()
        {
            // Resetting to -1 makes re-enabling reapply the boost without a flash.
            tier = -1;
            if (aura != null)
            {
                aura.enabled = false;
            }
        }

        private void OnDestroy()
        {
            if (player != null)
            {
                McuBoosts.Clear(player, "mcu_rage");
            }

            if (aura != null)
            {
                UnityEngine.Object.Destroy(aura.gameObject);
            }
        }
    }
}
