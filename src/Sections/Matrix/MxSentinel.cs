/*
 * Runs a ring of drones around a player that take turns striking the nearest enemy. Start sizes
 * the drone array, and Update re-sizes it every half second as copies change, moves each drone by
 * its state (orbit, dart, return) and on the owner's client calls TryStrike when nextStrike is
 * due. TryStrike picks a target and the next idle drone in turn, then starts the dart on every
 * client through RPCA_MxSentinel. When a dart's progress reaches 1, Arrive plays the hit effects
 * everywhere but deals damage only on the owner's client. ClearAll, OnDisable and OnDestroy reset
 * or tear down the shared drone state.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    /// <summary>
    /// Agent Smith's drone swarm. A ring of drones orbits the player. At a set interval, the next waiting drone
    /// darts at the nearest enemy in range, stings it and flies back to the ring. Line of sight can be required.
    /// More copies add drones and shorten the interval. Up to nine drones can exist at once.
    /// </summary>
    public class MxSentinel : Technique
    {
        /// <summary>
        /// Leg durations in seconds; T grows by dt divided by these, so T reaching 1 ends the leg.
        /// </summary>
        private const float DartTime = 0.2f;
        private const float ReturnTime = 0.35f;

        private class Drone
        {
            public SpriteRenderer Sr, Glow;
            public int State;      // 0 = orbit, 1 = dart (to target), 2 = return
            /// <summary>
            /// Progress of the current dart or return leg, 0 at its start.
            /// </summary>
            public float T;
            /// <summary>
            /// Pos is the drawn position each frame; From is where the current leg began.
            /// </summary>
            public Vector2 Pos, From;
            /// <summary>
            /// Set when a dart starts and cleared in Arrive.
            /// </summary>
            public Player Target;
        }

        /// <summary>
        /// Null until Start runs; Update and the RPC ignore the component while it is null.
        /// </summary>
        private Drone[] drones;
        /// <summary>
        /// nextStrike is the earliest time TryStrike may run; nextCountCheck throttles Resize to
        /// every 0.5 s.
        /// </summary>
        private float nextStrike, nextCountCheck;
        /// <summary>
        /// Round-robin start index for choosing which idle drone launches next.
        /// </summary>
        private int nextDrone;

        private int Copies => MxStack.Copies(player, "Sentinel Swarm", MxConfig.SenMax.Value);
        /// <summary>
        /// Base drones clamped to 1..6 plus extra drones per copy beyond the first (negatives count
        /// as 0), total clamped to 1..9: SenDrones 3, SenStackDrones 2 and 3 copies give 3 + 2*2 =
        /// 7.
        /// </summary>
        private int Count => Mathf.Clamp(Mathf.Clamp(MxConfig.SenDrones.Value, 1, 6) + Mathf.Max(0, MxConfig.SenStackDrones.Value) * (Copies - 1), 1, 9);
        /// <summary>
        /// Each extra copy multiplies the interval by a factor held in 0.2..1, with a floor of 0.25
        /// s: SenInterval 2, factor 0.8 and 3 copies give 2 * 0.64 = 1.28 s.
        /// </summary>
        private float Interval => Mathf.Max(0.25f, MxConfig.SenInterval.Value * Mathf.Pow(Mathf.Clamp(MxConfig.SenStackInterval.Value, 0.2f, 1f), Copies - 1));

        /// <summary>
        /// Affects every instance in the scene: delays strikes by one second and puts all drones
        /// back into orbit, from which they glide to their slots.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (MxSentinel c in Object.FindObjectsOfType<MxSentinel>())
            {
                c.nextStrike = Time.time + 1f;
                if (c.drones != null)
                    foreach (Drone d in c.drones) d.State = 0;
            }
        }

        private void Start()
        {
            // The array must exist before Update does anything; the first strike then waits one
            // second.
            Resize(Count);
            nextStrike = Time.time + 1f;
        }

        /// <summary>
        /// Keeps existing drones by index, creates new ones at the player's position and destroys
        /// the sprite objects of drones past the new size; an unchanged size returns at once.
        /// </summary>
        private void Resize(int n)
        {
            Drone[] old = drones ?? new Drone[0];
            if (old.Length == n) return;
            Drone[] fresh = new Drone[n];
            for (int i = 0; i < n; i++)
            {
                if (i < old.Length) fresh[i] = old[i];
                else fresh[i] = new Drone
                {
                    Sr = Fx.MakeSprite("XV_MxSentinel", MxSprites.Drone, Color.white, 18),
                    Glow = Fx.MakeSprite("XV_MxSentinelGlow", Visuals.GlowSprite, MxColors.A(MxColors.Red, 0.3f), 17),
                    Pos = (Vector2)transform.position
                };
            }
            for (int i = n; i < old.Length; i++)
            {
                if (old[i].Sr != null) Object.Destroy(old[i].Sr.gameObject);
                if (old[i].Glow != null) Object.Destroy(old[i].Glow.gameObject);
            }
            drones = fresh;
            // Keeps the round-robin index inside the array after it shrinks.
            if (nextDrone >= n) nextDrone = 0;
            if (n > 3) MxLog.First("sentinel_stack", "Sentinel Swarm grew to " + n + " drones.");
        }

        // drones circle the player in a gentle drift
        private Vector2 Slot(int i)
        {
            // MATRIX-ONLY: the orbit ring grows with how large the player is **drawn**,
            // so a ballooned body does not leave the drones sitting at the old rim.
            float f = Mathf.Max(0.8f, Mathf.Abs(transform.lossyScale.x));
            // The phase advances 1.7 radians per second and drones are spaced evenly, 90 degrees
            // apart with four; Max(1, ...) avoids dividing by zero.
            float a = Time.time * 1.7f + i * Mathf.PI * 2f / Mathf.Max(1, drones.Length);
            // An ellipse 1.7 wide and 0.6 tall, centred 0.9 above the player, all scaled by f: a
            // body scale of 2 makes the half-width 3.4.
            return (Vector2)transform.position + new Vector2(Mathf.Cos(a) * 1.7f, 0.9f + Mathf.Sin(a) * 0.6f) * f;
        }

        private void Update()
        {
            if (drones == null) return;
            // Picks up copies gained or lost without checking every frame.
            if (Time.time >= nextCountCheck) { nextCountCheck = Time.time + 0.5f; Resize(Count); }
            // When dead or hidden the drones still move but are not drawn and leave no trail.
            bool vis = Alive && BodyVisibility.Visible(player);
            float dt = Time.deltaTime;

            for (int i = 0; i < drones.Length; i++)
            {
                Drone d = drones[i];
                Vector2 slot = Slot(i);
                if (d.State == 1)
                {
                    d.T += dt / DartTime;
                    Vector2 aim = d.Target != null ? (Vector2)d.Target.transform.position : slot;
                    // Squaring T eases the dart in so it accelerates, and the aim tracks the
                    // target live, heading for the slot if the target is gone.
                    d.Pos = Vector2.Lerp(d.From, aim, Mathf.Clamp01(d.T * d.T));
                    // Trail puffs appear on about 60% of frames.
                    if (vis && Random.value < 0.6f)
                        Fx.Spawn(Visuals.GlowSprite, d.Pos, 0f, 0.5f, DartTime, MxColors.A(MxColors.Red, 0.5f), DartTime, 12);
                    if (d.T >= 1f) Arrive(d);
                }
                else if (d.State == 2)
                {
                    d.T += dt / ReturnTime;
                    float u = Mathf.Clamp01(d.T);
                    // u*(2-u) eases out, so the drone slows near its slot: u = 0.5 covers 75% of
                    // the way.
                    d.Pos = Vector2.Lerp(d.From, slot, u * (2f - u));
                    if (d.T >= 1f) d.State = 0;
                }
                else
                {
                    // Frame-rate independent smoothing toward the moving slot: at 60 fps about 18%
                    // of the gap closes each frame.
                    d.Pos = Vector2.Lerp(d.Pos, slot, 1f - Mathf.Exp(-12f * dt));
                }

                d.Sr.enabled = d.Glow.enabled = vis;
                if (vis)
                {
                    // MATRIX-ONLY: drones shrink/grow with the body too.
                    float s = (d.State == 1 ? 1.2f : 0.95f) * Mathf.Max(0.8f, Mathf.Abs(transform.lossyScale.x));
                    d.Sr.transform.position = d.Pos;
                    d.Sr.transform.localScale = new Vector3(s, s, 1f);
                    Vector2 dir = d.State == 1 && d.Target != null ? (Vector2)d.Target.transform.position - d.Pos : Vector2.up;
                    // Subtracting 90 degrees points the sprite's up axis at the target; otherwise
                    // the drone wobbles by up to 12 degrees.
                    float rot = d.State == 1 ? Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f : Mathf.Sin(Time.time * 3f + i) * 12f;
                    d.Sr.transform.rotation = Quaternion.Euler(0f, 0f, rot);
                    d.Glow.transform.position = d.Pos;
                    // The glow pulses between 0.95 and 1.25 times the drone scale.
                    float gs = s * (1.1f + 0.15f * Mathf.Sin(Time.time * 8f + i));
                    d.Glow.transform.localScale = new Vector3(gs, gs, 1f);
                }
            }

            // Only the owner's client chooses strikes; other clients act only on the RPC.
            if (IsLocal && Alive && Time.time >= nextStrike) TryStrike();
        }

        private void TryStrike()
        {
            // If no target or idle drone is found, the next try comes after DartTime rather than a
            // full interval.
            nextStrike = Time.time + DartTime;
            // nearest enemy, with line of sight if enabled
            Player target = null;
            // Starting best at the range, at least 1, means only enemies within range qualify,
            // each closer one replacing it.
            float best = Mathf.Max(1f, MxConfig.SenRange.Value);
            Vector2 from = transform.position;
            foreach (Player e in MxNet.Enemies(player))
            {
                Vector2 diff = (Vector2)e.transform.position - from;
                float dist = diff.magnitude;
                if (dist > best) continue;
                // Skipped when closer than 0.5; otherwise blocked if CastTerrain returns less than
                // the distance minus 0.3.
                if (MxConfig.SenLineOfSight.Value && dist > 0.5f && Technique.CastTerrain(from, diff / dist, dist, out _) < dist - 0.3f)
                    continue;
                target = e;
                best = dist;
            }
            if (target == null) return;

            // the next drone in turn that is waiting at the ring strikes
            int launched = -1;
            for (int n = 0; n < drones.Length; n++)
            {
                // Scans from nextDrone and wraps: with 5 drones and nextDrone 3 it checks 3, 4, 0,
                // 1, 2; the modulo also absorbs nextDrone equal to the length.
                int c = (nextDrone + n) % drones.Length;
                if (drones[c].State == 0) { launched = c; break; }
            }
            if (launched < 0) return;
            nextDrone = launched + 1;
            nextStrike = Time.time + Interval;
            // Runs locally first, then on other clients when networked, so every client starts the
            // same dart.
            RPCA_MxSentinel(player.playerID, launched, target.playerID);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(MxSentinel), nameof(RPCA_MxSentinel), player.playerID, launched, target.playerID);
            MxLog.First("sentinel", "Sentinel Swarm sent a drone for the first time.");
        }

        [UnboundRPC]
        public static void RPCA_MxSentinel(int ownerID, int drone, int targetID)
        {
            Player owner = Players.ById(ownerID);
            MxSentinel c = owner != null ? owner.GetComponent<MxSentinel>() : null;
            Player target = Players.ById(targetID);
            // Drops the call if owner, component, target or drone index does not resolve on this
            // client; an index past a smaller array here is ignored.
            if (c == null || c.drones == null || target == null || drone < 0 || drone >= c.drones.Length) return;
            Drone d = c.drones[drone];
            d.State = 1;
            d.T = 0f;
            // The dart starts from where the drone is drawn now, even if it was mid-return.
            d.From = d.Pos;
            d.Target = target;
            Sfx.Play("mx_sentinel", 0.45f, Random.Range(0.95f, 1.1f));
        }

        private void Arrive(Drone d)
        {
            d.State = 2;
            d.T = 0f;
            d.From = d.Pos;
            Player target = d.Target;
            d.Target = null;
            // A target that is gone or dead gets no effects, sound or damage; the drone still
            // returns.
            if (target == null || target.data == null || target.data.dead) return;
            Vector2 at = target.transform.position;
            if (BodyVisibility.Visible(player))
            {
                MxFx.Arc(d.Pos + Vector2.up * DartTime, at, MxColors.A(MxColors.Red, 0.9f), 0.12f, 0.12f, 4);
                MxFx.Arc(d.Pos, at, MxColors.A(Color.white, 0.8f), 0.05f, 0.1f, 4);
                Fx.Flash(at, 1.6f, MxColors.A(MxColors.Red, 0.7f), 0.12f);
                Fx.Sparks(at, (at - d.From).normalized, 140f, 8, 4f, 10f, MxColors.Red, 0.25f, 0.1f);
            }
            Sfx.Play("mx_zap", 0.5f, Random.Range(0.95f, 1.1f));
            // Effects and sound play on every client, but damage is applied only by the owner and
            // only to an enemy.
            if (!IsLocal || !IsEnemy(target)) return;
            float dmg = Mathf.Max(0f, MxConfig.SenDamage.Value);
            // Damage pushes along the line from the dart's start to the target; a config of zero
            // or less deals no hit.
            if (dmg > 0f) HitPlayer(target, at - d.From, dmg, 0f, 0.25f);
        }

        /// <summary>
        /// Sends drones back to orbit and hides them; when the component is enabled again, Update
        /// sets visibility once more.
        /// </summary>
        private void OnDisable()
        {
            if (drones == null) return;
            foreach (Drone d in drones)
            {
                d.State = 0;
                d.Target = null;
                if (d.Sr != null) d.Sr.enabled = false;
                if (d.Glow != null) d.Glow.enabled = false;
            }
        }
        /// <summary>
        /// Destroys each drone's sprite objects, as Resize does for drones it drops.
        /// </summary>
        private void OnDestroy()
        {
            if (drones == null) return;
            foreach (Drone d in drones)
            {
                if (d.Sr != null) Object.Destroy(d.Sr.gameObject);
                if (d.Glow != null) Object.Destroy(d.Glow.gameObject);
            }
        }
    }
}
