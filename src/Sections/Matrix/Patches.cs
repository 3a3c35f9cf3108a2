/*
 * Adds three Matrix card techniques and a hit-marker patch, each split into a local decision
 * followed by an Unbound RPC that replays the effect on every peer. The Harmony postfix lets only
 * the peer controlling a projectile flag an empowered bullet's first enemy hit, then broadcasts
 * the marker effect. MxKungFu turns a local block into a timed punch combo that every peer
 * animates, while only the owner's client deals damage and knockback. MxReplication turns an
 * airborne jump into an MxDecoy, which each peer spawns as its own object; it bends and swallows
 * enemy bullets every frame until it pops. The per-component readyAt cooldowns are reset by the
 * static ClearAll methods.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // "Empowered Shot", receiving end. Shows the hit marker for everyone when an empowered
    // bullet lands on an enemy.
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class MxEmpoweredHitPatch
    {
        /// <summary>
        /// ___hasControl is the injected private field of ProjectileHit, so the body runs on just
        /// one peer per hit; that peer shows the effect itself and relays it, so each peer sees the
        /// marker once.
        /// </summary>
        private static void Postfix(ProjectileHit __instance, bool ___hasControl,
            Vector2 hitPoint, int viewID, bool wasBlocked)
        {
            if (!___hasControl || wasBlocked || viewID == -1 || __instance == null) return;
            try
            {
                var em = __instance.GetComponent<MxEmpoweredBullet>();
                // Flashed is set before anything is broadcast, so a bullet that hits again after
                // its first tag produces no second marker.
                if (em == null || em.Flashed) return;
                var pv = PhotonView.Find(viewID);
                var hitPlayer = pv != null ? pv.GetComponent<Player>() : null;
                var owner = __instance.ownPlayer;
                // Views without a Player component, hits on the shooter and ownerless projectiles
                // all stop here.
                if (hitPlayer == null || owner == null || hitPlayer == owner) return;
                if (hitPlayer.teamID == owner.teamID) return; // never tags a teammate
                em.Flashed = true;
                MxEmpoweredShot.RPCA_MxEmpowerFx(hitPoint.x, hitPoint.y);
                // Calling locally first and then RPC_Others keeps the shooter from receiving its
                // own broadcast.
                if (Players.Networked) NetworkingManager.RPC_Others(typeof(MxEmpoweredShot),
                    nameof(MxEmpoweredShot.RPCA_MxEmpowerFx), hitPoint.x, hitPoint.y);
            }
            catch (System.Exception e) { MxLog.Warn("empower_hit", "Empowered shot hit: " + e.Message); }
        }
    }

    // "Kung Fu Download". A block runs a punch sequence along the aim, with an optional surge
    // that carries the body along with the combo.
    public class MxKungFu : BlockTechnique
    {
        protected override void Started() { MxMover.For(player); }

        internal static void ClearAll()
        {
            // Resets the cooldown and cancels any running combo on every instance in the scene,
            // not only the local player's.
            foreach (var k in Object.FindObjectsOfType<MxKungFu>())
            {
                k.readyAt = 0f;
                k.comboOn = false;
            }
        }

        protected override void OnBlock()
        {
            // Only the owning client decides to fire; the clamped hit count and gap travel in the
            // RPC, so every peer runs the same timing whatever its own config says.
            if (!IsLocal || !Alive) return;
            if (Time.time < readyAt) return;
            var aim = AimOwner();
            // For example, KfHits 20 becomes 12, and 0 becomes 1; an interval of 0.01 becomes 0.03
            // seconds.
            int hits = Mathf.Clamp(MxConfig.KfHits.Value, 1, 12);
            float gap = Mathf.Clamp(MxConfig.KfInterval.Value, 0.03f, 1f);
            // The sender runs Begin too, and Begin is what sets readyAt, so the cooldown check
            // above depends on this local call.
            RPCA_MxKungFu(player.playerID, aim.x, aim.y, hits, gap);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(MxKungFu),
                nameof(RPCA_MxKungFu), player.playerID, aim.x, aim.y, hits, gap);

            // The surge lasts the whole combo plus a quarter of a second.
            float lungeSpeed = MxConfig.KfLungeSpeed.Value;
            if (lungeSpeed > 0.1f)
            {
                var surge = aim;
                // Grounded and aiming down at (0.1, -0.9) gives (0.1, 0), whose squared length of
                // 0.01 falls below 0.09, so the surge becomes (1, 0) from the sign of aim.x; an x
                // of exactly 0 also counts as right.
                if (data.isGrounded && surge.y < 0f) surge.y = 0f; // launch along the floor, never through it
                if (surge.sqrMagnitude < 0.09f) surge = new Vector2(Mathf.Sign(aim.x == 0f ? 1f : aim.x), 0f);
                // The surge lasts hits * gap, for example 5 hits at 0.1 s gives 0.5 s, plus the
                // quarter second.
                MxMover.For(player).Lunge(surge, lungeSpeed, hits * gap, 0.25f, 2, "Kung Fu Download surge");
            }
            MxLog.First("kungfu", $"Kung Fu Download fired for the first time ({hits} hits, {gap:0.00}s apart).");
        }

        [UnboundRPC]
        public static void RPCA_MxKungFu(int playerID, float ax, float ay, int hits, float interval)
        {
            var p = Players.ById(playerID);
            var kf = p != null ? p.GetComponent<MxKungFu>() : null;
            // If the player or its MxKungFu is missing on this peer, the combo is silently skipped
            // there.
            if (kf != null) kf.Begin(new Vector2(ax, ay), hits, interval);
        }

        /// <summary>
        /// readyAt is the Time.time before which blocks are ignored; done counts strikes already
        /// fired; hitThisStrike is reused for every strike to keep targets unique.
        /// </summary>
        private float readyAt;
        private bool comboOn;
        private Vector2 aim;
        private int hits, done;
        private float interval, startedAt;
        private readonly HashSet<int> hitThisStrike = new HashSet<int>();

        private void Begin(Vector2 a, int n, float gap)
        {
            // A near-zero aim falls back to facing right, so the strike geometry never uses a zero
            // direction.
            aim = a.sqrMagnitude > 0.0001f ? a.normalized : Vector2.right;
            hits = n; interval = gap; done = 0;
            startedAt = Time.time;
            comboOn = true;
            // Cooldown covers the whole combo, so the pattern cannot be abused as permanent uptime.
            readyAt = Time.time + Mathf.Max(MxConfig.KfCooldown.Value, n * gap);
            Sfx.Play("mx_download", 0.7f, 1f, 0f);
            if (BodyVisibility.Visible(player))
                MxFx.CodeBurst(transform.position, 10, 1.2f, MxColors.A(MxColors.Green, 0.95f), 0.5f, 0.3f);
        }

        private void Update()
        {
            if (!comboOn) return;
            // Dying cancels the strikes that remain.
            if (!Alive) { comboOn = false; return; }
            // Strike i fires at startedAt + (i + 0.5) * interval; with a 0.1 s interval that is
            // 0.05 s, 0.15 s, 0.25 s and so on. The loop catches up several strikes after a long
            // frame instead of dropping them.
            while (comboOn && Time.time >= startedAt + (done + 0.5f) * interval)
            {
                Strike(done);
                done++;
                if (done >= hits) comboOn = false;
            }
        }

        private void Strike(int i)
        {
            // With 5 hits, strike 2 gets k = 0.5; a single-hit combo uses k = 1 and is treated as
            // the finisher.
            float k = hits > 1 ? (float)i / (hits - 1) : 1f; // 0 on the jab, 1 on the finale
            bool finisher = i == hits - 1;
            float reach = Mathf.Max(0.3f, MxConfig.KfReach.Value);
            float rad = Mathf.Max(0.3f, MxConfig.KfRadius.Value);
            Vector2 from = transform.position;
            // A little lateral stagger so consecutive punches are not dead-collinear.
            var side = new Vector2(-aim.y, aim.x) * (i % 2 == 0 ? 0.35f : -0.35f) * (finisher ? 0f : 1f);
            var fist = from + aim * reach + side;

            if (BodyVisibility.Visible(player))
            {
                float size = Mathf.Lerp(1.2f, 2.6f, k);
                Fx.Star(fist, size * 1.2f, MxColors.A(MxColors.Pale, 0.95f), 0.18f);
                Fx.Flash(fist, size, MxColors.A(MxColors.Green, 0.8f), 0.14f);
                Fx.Ring(fist, 0.2f, size * (finisher ? 1.6f : 1f), MxColors.A(MxColors.Green, 0.9f), 0.22f);
                Fx.Beam(from, fist + aim * 0.4f, 0.12f + 0.12f * k, MxColors.A(MxColors.Pale, 0.7f), 0.1f);
                Fx.Sparks(fist, aim, 70f, 5 + i * 2, 6f, 14f, MxColors.Green, 0.25f, 0.1f);
                if (finisher) { MxFx.CodeBurst(fist, 12, 1.4f, MxColors.A(MxColors.Green, 0.95f), 0.6f, 0.34f); Fx.Shake(aim * 0.8f); }
            }
            Sfx.Play("mx_punch", 0.55f + 0.15f * k, 0.9f + 0.25f * k, 0f);
            // Every peer runs the visuals and sound above, but only the owner applies damage
            // below, so each blow lands once.
            if (!IsLocal) return;

            // Damage escalates to the finale; the launch lives on the finisher alone. Each enemy
            // takes at most one blow per strike.
            float dmg = Mathf.Lerp(Mathf.Max(0f, MxConfig.KfFirstDamage.Value), Mathf.Max(0f, MxConfig.KfLastDamage.Value), k);
            hitThisStrike.Clear();
            foreach (var p in MxNet.Enemies(player))
            {
                // Comparing squared distance with the squared sum of both radii tests the overlap
                // without a square root.
                float r = rad + Players.Radius(p);
                if (((Vector2)p.transform.position - fist).sqrMagnitude > r * r) continue;
                // Skips a player that Enemies yields twice, so no one takes two blows from one
                // strike.
                if (!hitThisStrike.Add(p.playerID)) continue;
                HitPlayer(p, aim, dmg, 0f, 0.25f);
                if (finisher && !MxNet.Blocking(p))
                {
                    float launch = Mathf.Max(0f, MxConfig.KfLaunch.Value);
                    // The 0.3 upward tilt is added before normalizing, so the knock's strength
                    // equals launch and only its angle rises.
                    if (launch > 0f) MxNet.Knock(p, (aim + Vector2.up * 0.3f).normalized * launch, 0.5f);
                }
                MxLog.First("kungfu_hit", "Kung Fu Download landed a strike for the first time.");
            }
        }

        /// <summary>
        /// A disabled component gets no Update calls; clearing comboOn keeps it from firing a burst
        /// of overdue strikes once it is re-enabled.
        /// </summary>
        private void OnDisable() { comboOn = false; }
    }

    // "Replication Technique". An airborne jump press leaves a decoy behind.
    public class MxReplication : Technique
    {
        /// <summary>
        /// Time.time before which another decoy is refused; the RPC handler also sets it on every
        /// peer.
        /// </summary>
        private float readyAt;

        internal static void ClearAll()
        {
            foreach (var r in Object.FindObjectsOfType<MxReplication>()) r.readyAt = 0f;
            foreach (var d in Object.FindObjectsOfType<MxDecoy>()) Object.Destroy(d.gameObject);
        }

        private void LateUpdate()
        {
            if (!IsLocal || !Alive) return;
            // Checked in LateUpdate, once per frame, against the frame's jump-press flag.
            if (data.input == null || !data.input.jumpWasPressed) return;
            float now = Time.time;
            if (now < readyAt) return;
            // Stun hijacks the jump key, so a stunned press is the game's, not the card's.
            if (data.isStunned || data.input.stunnedInput) return;
            // Airborne only, and not right after touching a wall.
            if (data.isGrounded || data.sinceGrounded < 0.12f) return;
            if (data.isWallGrab || data.sinceWallGrab < 0.12f) return;

            var at = (Vector2)transform.position;
            float life = Mathf.Max(0.3f, MxConfig.RepLifetime.Value);
            // The minimum cooldown is 0.2 s whatever the config says.
            readyAt = now + Mathf.Max(0.2f, MxConfig.RepCooldown.Value);
            RPCA_MxDecoy(player.playerID, at.x, at.y, life);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(MxReplication),
                nameof(RPCA_MxDecoy), player.playerID, at.x, at.y, life);
            MxLog.First("decoy", $"Replication decoy spawned for the first time ({life:0.0}s).");
        }

        [UnboundRPC]
        public static void RPCA_MxDecoy(int playerID, float x, float y, float life)
        {
            var p = Players.ById(playerID);
            // Dead or missing players get no decoy, even if the RPC was already in flight.
            if (p == null || p.data == null || p.data.dead) return;
            var st = p.GetComponent<MxReplication>();
            if (st != null) st.readyAt = Time.time + Mathf.Max(0.2f, MxConfig.RepCooldown.Value);
            // Each peer builds its own decoy locally; the decoy itself is never sent over the
            // network.
            MxDecoy.Spawn(p, new Vector2(x, y), life);
        }
    }

    // The decoy itself: a faint hologram tinted with the donor's team color that bends passing
    // enemy bullets toward itself, swallows those that get close, and pops as an AoE.
    public class MxDecoy : MonoBehaviour
    {
        /// <summary>
        /// absorbed counts swallowed bullets toward the pop limit; pulled holds bullet ids that
        /// already showed the capture ring.
        /// </summary>
        private Player owner;
        private float life, age, radius;
        private float nextGlyph, nextScan;
        private int absorbed;
        private bool popped;
        private Color body;
        private SpriteRenderer disc, halo, rim;
        private readonly HashSet<int> pulled = new HashSet<int>();

        internal static void Spawn(Player p, Vector2 at, float life)
        {
            var go = new GameObject("XV_MxDecoy");
            go.transform.position = new Vector3(at.x, at.y, 0f);
            var c = go.AddComponent<MxDecoy>();
            c.owner = p;
            c.life = life;
            c.radius = Players.Radius(p);
            c.body = MxColors.Green;
            // If the team color lookup fails or returns null, the body stays plain green;
            // otherwise it is the team color moved 35% toward green.
            try
            {
                var tc = p.GetTeamColors();
                if (tc != null) c.body = Color.Lerp(tc.color, MxColors.Green, 0.35f);
            }
            catch { }
            c.halo = Fx.MakeSprite("XV_MxDecoyHalo", Visuals.GlowSprite, MxColors.A(MxColors.Green, 0.25f), 11, go.transform);
            c.disc = Fx.MakeSprite("XV_MxDecoyBody", Visuals.DotSprite, MxColors.A(c.body, 0.6f), 12, go.transform);
            c.rim = Fx.MakeSprite("XV_MxDecoyRim", Fx.RingSprite, MxColors.A(MxColors.Pale, 0.8f), 13, go.transform);
            Sfx.Play("mx_decoy", 0.75f, 1f, 0f);
            MxFx.Tear(at, c.radius * 1.6f, c.radius, 5, 0.18f);
            MxFx.CodeBurst(at, 8, c.radius * 1.5f, MxColors.A(MxColors.Green, 0.9f), 0.6f, 0.32f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Losing the owner removes the decoy without popping it, so no blast is dealt.
            if (owner == null) { Object.Destroy(gameObject); return; }
            // Pops when its lifetime runs out or it has swallowed enough bullets.
            if (!popped && (age >= life ||
                absorbed >= Mathf.Max(1, MxConfig.RepMaxAbsorb.Value))) { Pop(); return; }

            var at = (Vector2)transform.position;
            Pull(at, dt);

            float r = radius;
            // About 8% of frames dim to 0.35 alpha; in the last 0.6 s the fade swings between 0.2
            // and 1.0 at sin(40 * age).
            float flick = Random.value < 0.08f ? 0.35f : 1f;
            float fade = (life - age) < 0.6f ? 0.6f + 0.4f * Mathf.Sin(age * 40f) : 1f;
            // About 10% of frames shift the body sideways by up to 0.12 for a glitch look.
            float jam = Random.value < 0.1f ? Random.Range(-0.12f, 0.12f) : 0f;
            disc.transform.localPosition = new Vector3(jam, 0f, 0f);
            disc.transform.localScale = new Vector3(r * 2f, r * 2f, 1f);
            disc.color = MxColors.A(body, 0.55f * flick * fade);
            halo.transform.localScale = new Vector3(r * 3.6f, r * 3.6f, 1f);
            halo.color = MxColors.A(MxColors.Green, (0.18f + 0.06f * Mathf.Sin(age * 9f)) * fade);
            float pulse = r * 2.3f * (1f + 0.05f * Mathf.Sin(age * 14f));
            rim.transform.localScale = new Vector3(pulse, pulse, 1f);
            rim.color = MxColors.A(MxColors.Pale, 0.7f * flick * fade);

            // A scanline crosses the body at a random height every 0.08 to 0.2 s, and a falling
            // glyph spawns every 0.09 s.
            if (age >= nextScan)
            {
                nextScan = age + Random.Range(0.08f, 0.2f);
                float y = Random.Range(-r, r);
                Fx.Beam(at + new Vector2(-r, y), at + new Vector2(r, y), 0.05f,
                    MxColors.A(MxColors.Pale, 0.7f), 0.08f);
            }
            if (age >= nextGlyph)
            {
                nextGlyph = age + 0.09f;
                MxFx.Glyph(at + new Vector2(Random.Range(-r, r), Random.Range(-r * 0.5f, r)),
                    Vector2.down * Random.Range(2.5f, 5f), 0.26f, MxColors.A(MxColors.Green, 0.85f), 0.55f, 0f);
            }
        }

        // Bends enemy bullets in range toward the decoy and swallows those that come close.
        private void Pull(Vector2 c, float dt)
        {
            float pullR = Mathf.Max(0.5f, MxConfig.RepPullRadius.Value);
            // The swallow radius grows with the body; a config of 0.5 and a radius of 1 give 1.0.
            float absorbR = Mathf.Max(0.2f, MxConfig.RepAbsorbRadius.Value) + radius * 0.5f;
            float rate = Mathf.Max(0f, MxConfig.RepPullRate.Value);
            // This runs on every peer, each steering and destroying the bullets in its own scene.
            foreach (var e in Bullets.All())
            {
                var go = e.Go;
                if (go == null || e.Move == null) continue;
                if (!Bullets.IsEnemyOf(e, owner)) continue;
                if (go.GetComponent<MxFrozen>() != null) continue; // frozen bullets are left alone
                var bp = (Vector2)go.transform.position;
                Vector2 off = c - bp;
                float dist = off.magnitude;
                if (dist > pullR) continue;
                if (dist <= absorbR)
                {
                    absorbed++;
                    Fx.Ring(bp, 0.2f, 1.3f, MxColors.A(MxColors.Pale, 0.9f), 0.25f);
                    MxFx.CodeBurst(bp, 3, 0.4f, MxColors.A(MxColors.Green, 0.9f), 0.4f, 0.24f);
                    // Swallowed bullets are destroyed outright and skip steering.
                    Object.Destroy(go);
                    MxLog.First("decoy_eat", "Replication decoy swallowed an enemy bullet for the first time.");
                    continue;
                }
                var v = (Vector2)e.Move.velocity;
                // Bullets slower than 1 unit per second are left alone, as is everything when the
                // rate is 0.
                if (v.sqrMagnitude < 1f || rate <= 0f) continue;
                // Cap the turn at the configured rate along the bullet's own path - the offset is an
                // arc, not instant lock-on.
                Vector3 nv = Vector3.RotateTowards((Vector3)v, (Vector3)(off.normalized * v.magnitude),
                    rate * Mathf.Deg2Rad * dt, 0f);
                // Only x and y are replaced; the original z velocity is kept.
                e.Move.velocity = new Vector3(nv.x, nv.y, e.Move.velocity.z);
                if (pulled.Add(e.Id)) Fx.Ring(bp, 0.2f, 1f, MxColors.A(MxColors.Green, 0.6f), 0.2f);
            }
            // Ids live until the bullet despawns; long-lived bullets simply get the visual once per decoy.
            if (pulled.Count > 512) pulled.Clear();
        }

        /// <summary>
        /// The flash, ring, tear, code burst and sparks below play on every peer; damage and
        /// knockback follow on the owner's client only.
        /// </summary>
        private void Pop()
        {
            popped = true;
            var at = (Vector2)transform.position;
            float pr = Mathf.Max(0.3f, MxConfig.RepPopRadius.Value);
            Sfx.Play("mx_pop", 0.85f, 1f, 0f);
            Fx.Flash(at, pr * 1.2f, MxColors.A(MxColors.Green, 0.85f), 0.2f);
            Fx.Ring(at, 0.3f, pr * 2f, MxColors.A(MxColors.Pale, 0.95f), 0.3f);
            MxFx.Tear(at, pr * 0.8f, pr * 0.5f, 7, 0.18f);
            MxFx.CodeBurst(at, 18, pr * 0.7f, MxColors.A(MxColors.Green, 0.95f), 0.8f, 0.34f);
            Fx.Sparks(at, Vector2.up, 360f, 14, 5f, 12f, MxColors.Green, 0.35f, 0.12f);

            // The blast is the donor's AoE, so the donor alone applies it, once, to enemies only.
            // Everyone else still sees the burst above.
            if (owner != null && Players.IsLocal(owner.data))
            {
                float dmg = Mathf.Max(0f, MxConfig.RepPopDamage.Value);
                var st = owner.GetComponent<MxReplication>();
                foreach (var p in MxNet.Enemies(owner))
                {
                    var to = (Vector2)p.transform.position - at;
                    float rr = pr + Players.Radius(p);
                    if (to.sqrMagnitude > rr * rr) continue;
                    if (dmg > 0f)
                    {
                        // An enemy within 0.1 of the centre is hit straight up instead of along a
                        // near-zero vector. Without an MxReplication on the owner, HitAnyone is
                        // used with 0.3 in place of 0.25.
                        if (st != null) st.HitPlayer(p, to.sqrMagnitude > 0.01f ? to : Vector2.up, dmg, 0f, 0.25f);
                        else Technique.HitAnyone(p, owner, to, dmg, 0f, 0.3f);
                    }
                    // Shielded targets are not knocked back.
                    if (!MxNet.Blocking(p))
                        MxNet.Knock(p, (to.normalized + Vector2.up * 0.4f).normalized * 16f, 0.3f);
                    // A target exactly at the centre gives a zero direction, so (0, 0.4)
                    // normalizes to straight up, at a strength of 16.
                    MxLog.First("decoy_pop", "Replication decoy pop hit an enemy for the first time.");
                }
            }
            // Each peer destroys its own decoy after the pop.
            Object.Destroy(gameObject);
        }
    }
}
