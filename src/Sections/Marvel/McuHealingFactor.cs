using System;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Healing Factor: the body heals a fraction of its maximum health per second, more with more
    /// copies, switching to the fast rate once <see cref="McuCfg.HfDelay"/> seconds pass with no hit.
    /// </summary>
    public class McuHealingFactor : MonoBehaviour
    {
        private Player player;
        private CharacterData data;
        private float pending;
        private float tick;
        private float sparkle;

        private void Awake()
        {
            player = GetComponent<Player>();
            data = GetComponent<CharacterData>();
        }

        private void Update()
        {
            if (data == null || player == null || data.dead || !data.isPlaying || data.healthHandler == null)
            {
                return;
            }

            // The bank is emptied at full health so stored healing cannot land after the next hit.
            if (data.health >= data.maxHealth)
            {
                pending = 0f;
                return;
            }

            // Fast rate begins once the time since the last unblocked hit reaches the delay.
            bool fast = McuDamageClock.Since(player) >= Mathf.Max(0f, McuCfg.HfDelay.Value);
            int copies = McuStack.Copies(player, "Healing Factor", McuCfg.HfMax.Value);
            // Rate is a fraction of max health per second, times copies; e.g. 0.05 with 2 copies
            // heals 10% a second.
            float rate = Mathf.Max(0f, fast ? McuCfg.HfFast.Value : McuCfg.HfSlow.Value) * copies;

            // Accrue every frame; dump the bank on a 5Hz cadence so the heal lands readably.
            pending += data.maxHealth * rate * Time.deltaTime;

            tick -= Time.deltaTime;
            if (tick <= 0f && pending > 0f)
            {
                // Heals land at most every 0.2 s, the accrued bank being paid in one call.
                tick = 0.2f;
                float amount = pending;
                pending = 0f;
                try
                {
                    data.healthHandler.Heal(amount);
                }
                catch (Exception e)
                {
                    McuLog.Warn("Healing Factor", e);
                }

                if (fast)
                {
                    McuLog.Once("heal", $"Healing Factor fast regeneration kicked in ({copies} copies, {rate * 100f:0}%/s).");
                }
            }

            // Sparkles only show during fast regeneration on a visible body.
            if (!fast || !BodyVisibility.Visible(player))
            {
                return;
            }

            // Trickle of green at the outline while it is mending, so the effect reads.
            sparkle -= Time.deltaTime;
            if (sparkle > 0f)
            {
                return;
            }

            sparkle = 0.08f;
            float r = Players.Radius(player);
            Fx.Spark((Vector2)transform.position + new Vector2(UnityEngine.Random.Range(-r, r), UnityEngine.Random.Range(-r, r * 0.5f)),
                Vector2.up * UnityEngine.Random.Range(2f, 4f), 0.12f, McuColors.A(McuColors.Heal, 0.9f), 0.45f);
        }
    }
}
