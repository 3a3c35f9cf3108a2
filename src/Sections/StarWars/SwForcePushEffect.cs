using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;


namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// Force Push - the gun's block becomes a force blast. Blocking pushes every
    /// enemy in a cone away from you and bends the enemy bullets inside it along
    /// the push direction. Reach and power grow with each copy, up to a limit.
    /// </summary>
    public class SwForcePushEffect : BlockTechnique, ISwGauge
    {
        /// <summary>
        /// Time.time after which the push may fire again. Zero means ready; it is armed inside
        /// SwPush so every client, the caster included, shows the same cooldown.
        /// </summary>
        internal float readyAt = 0f;

        // ISwGauge - HUD primitives keyed off GaugeColor, not hardcoded per power.
        public int   GaugeOrder => 20;
        public bool  GaugeReady => Time.time >= readyAt;
        public Color GaugeColor => SwColors.Force;

        protected override void Awake()
        {
            base.Awake();
            // Registration lets ResetAll reach every live instance; OnDestroy removes it again so
            // the registry never holds destroyed components.
            SwRegistry<SwForcePushEffect>.All.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SwRegistry<SwForcePushEffect>.All.Remove(this);
        }

        protected override void Started()
        {
            SwHud.Ensure(this.player);
        }

        internal static void ResetAll()
        {
            SwRegistry<SwForcePushEffect>.ForEach(s => s.readyAt = 0f);
        }

        internal static float RangeFor(Player p)
        {
            // The first copy adds no range. Each extra copy up to FpMax adds FpStackRange, and a
            // negative stack value is treated as zero. The result is never below 1. Example: 8 + 2
            // * (3 - 1) = 12.
            return Mathf.Max(1f, SwCfg.FpRange.Value
                + Mathf.Max(0f, SwCfg.FpStackRange.Value) * (SwStack.Copies(p, "Force Push", SwCfg.FpMax.Value) - 1));
        }

        protected override void OnBlock()
        {
            // Only the owning client decides to fire. Other clients learn of it through the SwPush
            // RPC, so a push is never simulated twice.
            if (!this.IsLocal || !this.Alive || Time.time < this.readyAt) return;
            // A true result from Sweep consumes this block, and no push fires.
            if (SwStack.Sweep(this.player)) return;

            // Both multipliers at 1 give the normal push. Other callers scale reach and power
            // through Fire directly.
            this.Fire(this.AimOwner(), 1f, 1f);
        }

        /// <summary>Fires the blast. rangeMult/powerMult default to 1 (normal push).</summary>
        internal void Fire(Vector2 aim, float rangeMult, float powerMult)
        {
            Vector2 origin = this.player.transform.position;
            // A low rangeMult is floored at 0.2 so scaled pushes still reach somewhere.
            float range = RangeFor(this.player) * Mathf.Max(0.2f, rangeMult);

            // Apply locally first, then on every other client.
            SwPush(this.player.playerID, origin.x, origin.y, aim.x, aim.y, range);
            // Offline play has no peers, so the local SwPush call above is the only one.
            if (CrossverseCards.Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(SwForcePushEffect), nameof(SwPush),
                    this.player.playerID, origin.x, origin.y, aim.x, aim.y, range);

            // Half-angle of the cone in degrees. At 180 the cone becomes a full circle.
            float halfAngle = Mathf.Clamp(SwCfg.FpAngle.Value, 5f, 180f);

            float power = SwStack.Linear(this.player, "Force Push", SwCfg.FpMax.Value, SwCfg.FpStackPower.Value)
                        * Mathf.Max(0f, powerMult);
            float damage = Mathf.Max(0f, SwCfg.FpDamage.Value) * Technique.DamageScale(this.Gun)
                         * SwForce.Damage(this.player) * power;
            float launch = Mathf.Max(0f, SwCfg.FpLaunch.Value) * SwForce.Launch(this.player) * power;

            int hit = 0;
            foreach (Player enemy in SwAim.Enemies(this.player))
            {
                Vector2 to = (Vector2)enemy.transform.position - origin;
                float dist = to.magnitude;
                // The enemy's radius is added so a body whose edge touches the blast still counts.
                if (dist > range + Players.Radius(enemy)) continue;                    // outside the blast
                // Within 2.2 units the cone test is skipped, so an enemy on top of the caster is
                // pushed whatever the aim.
                if (dist > 2.2f && Vector2.Angle(aim, to) > halfAngle) continue;       // outside the cone

                // An enemy at the exact origin has no direction of its own, so the aim is used
                // instead of dividing by near zero.
                Vector2 dir = dist > 0.01f ? to / dist : aim;
                // Mostly along the aim, partly straight away from the caster.
                Vector2 shove = (aim * 0.6f + dir * 0.4f).normalized;
                // The upward bias lifts the target slightly so the launch does not drive it into
                // the floor.
                Vector2 launchDir = (shove + Vector2.up * 0.25f).normalized;

                // Stronger the closer they were.
                float near = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(dist / range));

                // The shield state is read before the hit, because the hit itself could change it.
                bool shielded = SwAim.Blocking(enemy);
                HitPlayer(enemy, launchDir, damage, 0f, 0.25f);
                SwNet.Launch(enemy, launchDir * launch * near, 0.7f);
                // Damage the enemy blocked is not reported to SwForce.
                if (!shielded) SwForce.OnDamage(this.player, enemy, damage);

                hit++;
            }

            SwForce.OnUse(this.player);
            SwLog.Once("push", $"Force Push fired ({hit} enemies in the cone, power x{power:0.00}, reach {range:0.0}).");
        }

        // ---- replicated presentation -------------------------------------------

        /// <summary>Arms the caster's cooldown and bends the enemy bullets in the cone
        /// along the push. Bullet scan runs in every client's own sim.</summary>
        [UnboundRPC]
        public static void SwPush(int playerID, float x, float y, float dx, float dy, float range)
        {
            Player caster = Players.ById(playerID);
            if (caster == null || caster.data == null || caster.data.dead) return;

            SwForcePushEffect self = caster.GetComponent<SwForcePushEffect>();
            // The cooldown has a 0.2 s floor so a zero or negative config cannot allow every-frame
            // pushes.
            if (self != null) self.readyAt = Time.time + Mathf.Max(0.2f, SwCfg.FpCooldown.Value) * SwForce.Cooldown(caster);

            Vector2 origin = new Vector2(x, y);
            Vector2 aim = new Vector2(dx, dy);
            // The aim comes over the network; a near-zero vector falls back to right so
            // normalizing cannot produce NaN.
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            range = Mathf.Max(1f, range);
            float halfAngle = Mathf.Clamp(SwCfg.FpAngle.Value, 5f, 180f);
            // Deflected bullets keep their own speed but never drop below this minimum of 5, so a
            // slow bullet is not left hanging in place.
            float minSpeed = Mathf.Max(5f, SwCfg.FpBulletSpeed.Value);

            foreach (Bullets.Entry bullet in Bullets.All())
            {
                if (bullet.Go == null || bullet.Move == null) continue;
                // Only bullets hostile to the caster are bent; the caster's own shots pass
                // untouched.
                if (!Bullets.IsEnemyOf(bullet, caster)) continue;

                Vector2 to = (Vector2)bullet.Go.transform.position - origin;
                float dist = to.magnitude;
                if (dist > range) continue;
                // The bullet cone uses a tighter point-blank radius of 1.5 than the 2.2 used for
                // players.
                if (dist > 1.5f && Vector2.Angle(aim, to) > halfAngle) continue;

                Vector2 toward = dist > 0.01f ? to / dist : aim;
                // Half aim and half radial, so bullets fan outward instead of all lining up.
                Vector2 blended = (aim * 0.5f + toward * 0.5f).normalized;
                float speed = Mathf.Max(minSpeed, ((Vector2)bullet.Move.velocity).magnitude);
                bullet.Move.velocity = blended * speed;
                Fx.Flash((Vector2)bullet.Go.transform.position, 0.8f, SwColors.A(SwColors.Force, 0.6f), 0.12f);
            }

            // SwAim.Scale sizes the effects with the caster.
            float g = SwAim.Scale(caster);
            Fx.Flash(origin + aim * 0.7f * g, 2.6f * g, SwColors.A(SwColors.Force, 0.7f), 0.18f);        // burst at origin

            // Three staggered arcs race out to the push range so its reach is visible.
            SwWave.Launch(origin, aim, range, halfAngle, SwColors.Force, 0f);
            // Each later arc starts 0.06 s after the one before and stops shorter, at 85% and then
            // 70% of the range.
            SwWave.Launch(origin, aim, range * 0.85f, halfAngle, SwColors.A(Color.white, 0.8f), 0.06f);
            SwWave.Launch(origin, aim, range * 0.70f, halfAngle, SwColors.Force, 0.12f);

            // Sparks thrown along the push direction.
            Fx.Sparks(
                origin + aim * 0.8f * g,
                aim,
                spread:    halfAngle * 2f,
                count:     18,
                speedMin:  10f,
                speedMax:  26f,
                color:     SwColors.A(SwColors.Force, 0.85f),
                life:      0.13f);

            // Screen shake along the push.
            Fx.Shake(aim * 1.2f);
            Sfx.Play("sw_push", 0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
        }
    }

    /// <summary>
    /// One arc of the Force Push blast rushing out from the caster. Short-lived;
    /// delay staggers several of them.
    /// </summary>
    public class SwWave : MonoBehaviour
    {
        internal static void Launch(Vector2 origin, Vector2 dir, float range, float halfAngle, Color color, float delay)
        {
            GameObject go = new GameObject("XV_SwWave");
            SwWave w = go.AddComponent<SwWave>();
            w.origin = origin; w.dir = dir; w.range = range; w.color = color;
            w.life = 0.32f;
            // A delayed wave exists from the start but stays invisible, since its sprite is clear
            // until its age passes zero.
            w.age = -delay;                              // negative age = not started yet
            w.angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            w.sr = Fx.MakeSprite("XV_SwWaveArc", SwSprites.Arc, Color.clear, 15, go.transform);
        }

        private SpriteRenderer sr;
        private Vector2 origin, dir;
        private float range, age, life, angle;
        private Color color;

        void Update()
        {
            this.age += Time.deltaTime;
            // The lifetime check runs before the delay check, so a wave always dies 0.32 s after
            // it becomes visible.
            if (this.age >= this.life) { Destroy(this.gameObject); return; }
            if (this.age < 0f) return;

            float t = this.age / this.life;
            // Ease-out curve. Example: t = 0.5 gives head = 0.75.
            float head = 1f - (1f - t) * (1f - t);      // fast start, gentler finish
            float radius = Mathf.Lerp(0.8f, this.range * 0.95f, head);
            float thick = Mathf.Max(1.2f, radius * 1.6f);

            // The arc's center sits behind its leading edge by a third of its thickness. The 0.3
            // floor keeps it clear of the caster.
            Vector2 c = this.origin + this.dir * Mathf.Max(0.3f, radius - 0.33f * thick);
            this.transform.position = new Vector3(c.x, c.y, 0f);
            this.transform.rotation = Quaternion.Euler(0f, 0f, this.angle);
            this.transform.localScale = new Vector3(thick * 0.7f, thick, 1f);
            this.sr.color = SwColors.A(this.color, this.color.a * 0.75f * (1f - t));
        }
    }
}
