/*
 * A double-tap horizontal dash and its visuals. HzHermes reads input only on the local player and
 * detects two taps in the same direction inside a time window. It then calls HzDasher.Begin,
 * starts its cooldown and broadcasts a Phase effect, which on each peer sets phase state and
 * spawns an HzTrail. HzDasher registers itself in the static Dashing map keyed by PlayerVelocity.
 * Each physics step, whatever drives the dash finds it there and calls Tick, which writes the
 * private velocity field through reflection until the distance or time budget runs out. Update is
 * a watchdog: if no tick has arrived within 0.5 s, it warns once and ends the dash.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    /// <summary>
    /// The double-tap dash takes over PlayerVelocity's velocity for a few physics ticks; it is
    /// driven from PlayerVelocity.FixedUpdate.
    /// </summary>
    public class HzDasher : MonoBehaviour
    {
        /// <summary>
        /// One entry per PlayerVelocity. End removes an entry only while this component still owns
        /// it.
        /// </summary>
        internal static readonly Dictionary<PlayerVelocity, HzDasher> Dashing = new Dictionary<PlayerVelocity, HzDasher>();

        private CharacterData data;
        private PlayerVelocity vel;
        private Vector2 dir;
        private Vector2 start;
        /// <summary>
        /// Distance still to cover. timeLeft is a separate time budget, so a blocked dash still
        /// ends.
        /// </summary>
        private float left;
        private float timeLeft;
        private float speed;
        private float startedAt;
        private int ticks;
        /// <summary>
        /// The missing-tick warning is logged at most once per component.
        /// </summary>
        private bool warned;

        internal bool IsDashing { get { return vel != null && left > 0f; } }

        /// <summary>
        /// Returns false, and changes nothing, when the player, its velocity or the reflected field
        /// is missing, or when the direction is near zero. Otherwise it reuses or adds the
        /// component and ends any dash already running.
        /// </summary>
        internal static bool Begin(Player p, Vector2 direction, float distance, float dashSpeed)
        {
            if (p == null || p.data == null || p.data.playerVel == null || HzNet.VelocityField == null) return false;
            if (direction.sqrMagnitude < 0.0001f) return false;
            HzDasher d = p.GetComponent<HzDasher>() ?? p.gameObject.AddComponent<HzDasher>();
            d.data = p.data;
            d.End();
            d.dir = direction.normalized;
            d.speed = Mathf.Max(5f, dashSpeed);
            d.left = Mathf.Max(0.5f, distance);
            // Example: 4 units at speed 20 gives 4 / 20 × 1.6 + 0.05 = 0.37 s before the dash is
            // cut off.
            d.timeLeft = d.left / d.speed * 1.6f + 0.05f;
            d.vel = p.data.playerVel;
            d.start = (Vector2)p.transform.position;
            d.startedAt = Time.time;
            d.ticks = 0;
            Dashing[d.vel] = d;
            // The velocity is set right away, so the first physics step already moves at dash
            // speed.
            HzNet.VelocityField.SetValue(d.vel, d.dir * d.speed);
            return true;
        }

        internal static bool IsDashingNow(Player p)
        {
            HzDasher d = p != null ? p.GetComponent<HzDasher>() : null;
            return d != null && d.IsDashing;
        }

        private void Update()
        {
            // A dash that has run 0.5 s without a single Tick means nothing is driving it, so it
            // is ended rather than left running.
            if (vel != null && ticks == 0 && Time.time - startedAt > 0.5f)
            {
                if (!warned)
                {
                    warned = true;
                    Plugin.Log?.LogWarning("[HADES II] A dash started but PlayerVelocity.FixedUpdate never ticked it: HzPhysicsPatch is not running.");
                }
                End();
            }
        }

        internal void Tick(PlayerVelocity pv)
        {
            // A call for a different PlayerVelocity, or a missing field, ends the dash.
            if (pv == null || pv != vel || HzNet.VelocityField == null) { End(); return; }
            // Physics time is scaled by the game's time scale, so slow motion stretches the dash
            // instead of shortening it.
            float dt = Time.fixedDeltaTime * Mathf.Max(0f, TimeHandler.timeScale);
            bool alive = data != null && !data.dead && data.isPlaying && !data.isStunned;
            // When the dash finishes or the player dies, stops playing or is stunned, speed along
            // the dash is trimmed to 30%. Example: at speed 20 the cap is 6, so a forward
            // component of 18 loses 12, while sideways motion is kept.
            if (left <= 0.001f || timeLeft <= 0f || !alive)
            {
                Vector2 cur = (Vector2)HzNet.VelocityField.GetValue(pv);
                float along = Vector2.Dot(cur, dir);
                float keep = speed * 0.3f;
                if (along > keep)
                    HzNet.VelocityField.SetValue(pv, cur - dir * (along - keep));
                End();
                return;
            }
            // A zero time step consumes neither distance nor time.
            if (dt <= 0f) return;
            // The last step is sized to land exactly. Example: at speed 20 and dt 0.02 a step
            // would cover 0.4, but with 0.25 left the velocity becomes 12.5.
            float step = speed * dt > left ? left / dt : speed;
            HzNet.VelocityField.SetValue(pv, dir * step);
            left -= step * dt;
            timeLeft -= dt;
            ticks++;
        }

        /// <summary>
        /// Logs the first successful dash with its distance. Clearing vel makes IsDashing false and
        /// lets Begin start fresh.
        /// </summary>
        internal void End()
        {
            if (vel != null && ticks > 0)
            {
                float dist = ((Vector2)transform.position - start).magnitude;
                HzLog.Once("dash_ok", string.Format("Hyper Sprint dash OK: moved {0:0.00} units in {1} physics ticks.", dist, ticks));
            }
            HzDasher owner;
            if (vel != null && Dashing.TryGetValue(vel, out owner) && owner == this) Dashing.Remove(vel);
            vel = null;
            left = 0f;
            timeLeft = 0f;
        }

        internal static void StopAll()
        {
            // Works on a copy because End removes entries from Dashing.
            foreach (HzDasher d in new List<HzDasher>(Dashing.Values))
                if (d != null) d.End();
            Dashing.Clear();
        }

        /// <summary>
        /// Disabling or destroying the component ends its dash, so no stale entry stays in Dashing.
        /// </summary>
        private void OnDisable() { End(); }
        private void OnDestroy() { End(); }
    }

    /// <summary>Hyper Sprint: double-tap left or right to dash.</summary>
    public class HzHermes : HzBoonBase
    {
        private float readyAt;
        /// <summary>
        /// Starts far in the past, so the first tap of a round can never be read as a double tap.
        /// </summary>
        private float lastTap = -9f;
        private int lastSign;
        /// <summary>
        /// True once the stick has returned near the center. A held direction therefore counts as a
        /// single tap.
        /// </summary>
        private bool neutral = true;

        protected override string Title { get { return "Hyper Sprint"; } }

        internal float Cooldown
        {
            // Example: a base of 2.0, 0.3 per extra copy and 3 copies give 1.4 s, never below
            // max(0.1, HerCooldownMin).
            get { return Mathf.Max(Mathf.Max(0.1f, HzCfg.HerCooldownMin.Value), HzCfg.HerCooldown.Value - Mathf.Max(0f, HzCfg.HerCooldownPerCopy.Value) * (Copies - 1)); }
        }

        protected override void Tick()
        {
            if (!IsLocal || data == null || data.input == null) return;
            float axis = data.input.direction.x;
            // Hysteresis: a tap needs more than 0.6 on the axis, but neutral is restored only
            // below 0.3. Values between the two neither tap nor reset.
            int sign = axis > 0.6f ? 1 : axis < -0.6f ? -1 : 0;
            if (sign == 0)
            {
                if (Mathf.Abs(axis) < 0.3f) neutral = true;
                return;
            }
            if (!neutral) return;
            neutral = false;
            float window = Mathf.Clamp(HzCfg.HerTap.Value, 0.1f, 0.6f);
            bool ok = Alive && !data.isStunned && !data.input.stunnedInput && Time.time >= readyAt && !HzDasher.IsDashingNow(player) && !HzState.Frozen(player);
            // A matching tap that is blocked by cooldown, stun, a dash in progress or freezing
            // falls through and is recorded as a fresh first tap.
            if (sign == lastSign && Time.time - lastTap <= window && ok)
            {
                // Cleared so a third tap cannot chain with the second into another dash.
                lastSign = 0;
                float dist = Mathf.Max(0.5f, HzCfg.HerDist.Value);
                float dashSpeed = Mathf.Max(5f, HzCfg.HerDashSpeed.Value);
                Vector2 dir = new Vector2(sign, 0f);
                // If Begin fails, no cooldown is spent.
                if (!HzDasher.Begin(player, dir, dist, dashSpeed)) return;
                readyAt = Time.time + Cooldown;
                // In the Phase effect, x and y carry the dash direction, not a position. a is the
                // phase time and b is the trail time, which is the dash's duration plus 0.1 s.
                HzNet.Fx(HzFxKind.Phase, player.playerID, dir.x, dir.y, Mathf.Max(0f, HzCfg.HerPhase.Value), dist / dashSpeed + 0.1f, 0f);
                HzLog.Once("hermes", "Hyper Sprint double-tap dash fired for the first time.");
                return;
            }
            lastSign = sign;
            lastTap = Time.time;
        }

        internal override void ResetRound()
        {
            readyAt = 0f;
        }
    }

    /// <summary>A short dash streak and phase afterimage.</summary>
    public class HzTrail : MonoBehaviour
    {
        private Player player;
        private Vector2 dir;
        private float life;
        private float age;
        private float timer;

        /// <summary>
        /// The trail object is created even when the body is hidden, so afterimages start once it
        /// becomes visible. The one-time burst and sound play only if the body is visible right
        /// now.
        /// </summary>
        internal static void Show(Player p, Vector2 dir, float seconds)
        {
            if (p == null) return;
            HzTrail t = new GameObject("XV_HzTrail").AddComponent<HzTrail>();
            t.player = p;
            t.dir = dir;
            t.life = Mathf.Max(0.1f, seconds);
            if (!BodyVisibility.Visible(p)) return;
            Vector2 pos = p.transform.position;
            Fx.Flash(pos, 3f, HzColors.A(HzColors.Amber, 0.8f), 0.18f);
            Fx.Ring(pos, 0.4f, 2.4f, HzColors.Gold, 0.25f);
            Fx.Sparks(pos, -dir, 60f, 10, 6f, 14f, HzColors.Amber, 0.3f, 0.12f);
            Sfx.Play("h2_dash", 0.7f, Random.Range(0.95f, 1.08f), 0f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The trail removes itself when its life runs out or the player is gone.
            if (player == null || age >= life) { Destroy(gameObject); return; }
            if (!BodyVisibility.Visible(player)) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // Emits an afterimage every 0.025 s while visible.
            timer = 0.025f;
            float scale = Mathf.Max(0.8f, Mathf.Abs(player.transform.lossyScale.x));
            Vector2 pos = player.transform.position;
            Fx.Spawn(Visuals.GlowSprite, pos, 0f, 1.6f * scale, 1f * scale, HzColors.A(HzColors.Amber, 0.45f), 0.22f, 12);
            // Wings spawn on the side behind the dash and drift that way.
            float flip = dir.x >= 0f ? -1f : 1f;
            Fx.Drift(HzSprites.Wing, pos + new Vector2(flip * 0.4f, 0.5f) * scale, new Vector2(flip * 3f, 1.5f), 0.55f * scale, HzColors.A(Color.white, 0.8f), 0.3f, 0f, 14);
        }
    }
}
