/*
 * Runs a thrown grenade ability that detonates into an area blast. Blocking on the owner's client
 * throws the grenade. The throw runs locally and is sent to the other clients with the same id, so
 * each client spawns and simulates a matching SwGrenade and restarts the thrower's readyAt
 * cooldown. Only the owner's copy decides when it explodes, either on touching an enemy or when
 * the fuse ends, and it then calls SwBoom locally and by RPC. SwBoom finds the grenade by owner
 * playerID and id and removes it. It plays the visuals and optional crater on every client, but
 * applies damage and knockback only on the owner's client.
 */
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using CrossverseCards.Core;

// Thermal Detonator: a thrown grenade with an area blast and a terrain crater.
namespace CrossverseCards.Sections.StarWars
{
    public class SwDetonatorEffect : BlockTechnique, ISwGauge
    {
        /// <summary>
        /// Time.time at which the next throw is allowed. Every client that receives SwThrowGrenade
        /// sets it, so the gauge matches on each client, and ResetAll sets it to 0.
        /// </summary>
        internal float readyAt;

        public int GaugeOrder { get { return 60; } }
        public bool GaugeReady { get { return Time.time >= readyAt; } }
        public Color GaugeColor { get { return SwColors.Fire; } }

        protected override void Awake()
        {
            base.Awake();
            SwRegistry<SwDetonatorEffect>.All.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SwRegistry<SwDetonatorEffect>.All.Remove(this);
        }

        protected override void Started()
        {
            SwHud.Ensure(player);
        }

        /// <summary>
        /// Passes the card name and the configured maximum to SwStack.Copies; the stacking formulas
        /// below use the result minus one as the number of extra copies.
        /// </summary>
        static int Copies(Player p) { return SwStack.Copies(p, "Thermal Detonator", SwCfg.TdMax.Value); }

        internal static float RadiusFor(Player p)
        {
            // Base radius plus the stack growth for each extra copy, with negative growth treated
            // as 0 and the result never below 0.5. Example: TdRadius 3, TdStackRadius 1, 3 copies
            // gives 3 + 1 * 2 = 5.
            return Mathf.Max(0.5f, SwCfg.TdRadius.Value + Mathf.Max(0f, SwCfg.TdStackRadius.Value) * (Copies(p) - 1));
        }

        internal static void ResetAll()
        {
            SwRegistry<SwDetonatorEffect>.ForEach(s => s.readyAt = 0f);
        }

        /// <summary>
        /// Counts per effect instance from 1; the pair of playerID and id is what SwGrenade.Remove
        /// matches on.
        /// </summary>
        int nextId = 1;

        protected override void OnBlock()
        {
            // Only the owning client throws, and only while alive and off cooldown; the cooldown
            // itself starts in SwThrowGrenade.
            if (!IsLocal || !Alive || Time.time < readyAt) return;

            Vector2 aim = AimOwner();
            float s = SwAim.Scale(player);
            Vector2 from = player.transform.position;
            Vector2 pos = from + aim * 0.8f * s;
            // When the spot 0.8 scaled units ahead along the aim is inside terrain within 0.3, the
            // grenade starts at the player's position instead of inside the wall.
            if (Technique.OverlapsTerrain(pos, 0.3f)) pos = from;

            // Aim times speed (at least 2) plus an upward 4 for an arc, then 30% of the player's
            // velocity read through the reflected field. Example: aim (1,0) with speed 10 gives
            // (10,4) before adding that share.
            Vector2 vel = aim * Mathf.Max(2f, SwCfg.TdSpeed.Value) + Vector2.up * 4f;
            if (SwNet.VelocityField != null && data.playerVel != null)
                vel += (Vector2)SwNet.VelocityField.GetValue(data.playerVel) * 0.3f;

            // Fuse is kept between 0.2 and 6 seconds, and the same value goes to every client.
            float fuse = Mathf.Clamp(SwCfg.TdFuse.Value, 0.2f, 6f);
            int id = nextId++;
            // Runs locally first, then sends identical arguments to the other clients so they all
            // simulate the same throw.
            SwThrowGrenade(player.playerID, id, pos.x, pos.y, vel.x, vel.y, fuse);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(SwDetonatorEffect), nameof(SwThrowGrenade),
                    player.playerID, id, pos.x, pos.y, vel.x, vel.y, fuse);

            SwLog.Once("detonator", "Thermal Detonator thrown.");
        }

        [UnboundRPC]
        public static void SwThrowGrenade(int playerID, int id, float x, float y, float vx, float vy, float fuse)
        {
            var p = Util.Players.ById(playerID);
            // An unknown player or missing data ends the call, with no grenade and no cooldown.
            if (p == null || p.data == null) return;

            var effect = p.GetComponent<SwDetonatorEffect>();
            // Cooldown is at least 0.3 seconds.
            if (effect != null) effect.readyAt = Time.time + Mathf.Max(0.3f, SwCfg.TdCooldown.Value);

            SwGrenade.Spawn(p, id, new Vector2(x, y), new Vector2(vx, vy), fuse);
            Util.Sfx.Play("sw_throw", 0.5f, 1.35f);
        }

        [UnboundRPC]
        public static void SwBoom(int playerID, int id, float x, float y)
        {
            var p = Util.Players.ById(playerID);
            var at = new Vector2(x, y);
            SwGrenade.Remove(playerID, id);

            // If the player is gone, the blast uses 1 copy and the base radius, clamped the same
            // way as RadiusFor.
            int copies = p != null ? Copies(p) : 1;
            float radius = p != null ? RadiusFor(p) : Mathf.Max(0.5f, SwCfg.TdRadius.Value);

            Core.Fx.Flash(at, radius * 2.6f, SwColors.A(SwColors.Hot, 0.95f), 0.22f);
            Core.Fx.Flash(at, radius * 1.6f, SwColors.A(Color.white, 0.9f), 0.1f);
            Core.Fx.Ring(at, 0.4f, radius * 2.1f, SwColors.A(SwColors.Fire, 0.95f), 0.35f);
            Core.Fx.Ring(at, 0.3f, radius * 1.5f, SwColors.A(Color.white, 0.8f), 0.25f);
            Core.Fx.Sparks(at, Vector2.up, 360f, 28, 8f, 24f, SwColors.Fire, 0.55f, 0.16f);
            Core.Fx.Sparks(at, Vector2.up, 360f, 14, 5f, 16f, SwColors.Hot, 0.45f, 0.12f);
            // Seven grey smoke puffs scattered within 40% of the radius, drifting upward.
            for (int i = 0; i < 7; i++)
            {
                var drift = Random.insideUnitCircle * 3f + Vector2.up * 1.5f;
                Core.Fx.Drift(Util.Visuals.GlowSprite, at + Random.insideUnitCircle * radius * 0.4f, drift,
                    radius * Random.Range(0.5f, 0.9f), new Color(0.35f, 0.33f, 0.36f, 0.55f), Random.Range(0.6f, 1.1f), 0f, 12);
            }
            Core.Fx.Shake(Vector2.up * 3f);
            Util.Sfx.Play("sw_boom", 1f, Random.Range(0.95f, 1.05f));

            // Terrain crater at the blast point.
            if (SwCfg.TdCarve.Value)
            {
                try
                {
                    // Crater grows at half the radius stack rate per extra copy. Example: TdCrater
                    // 2, TdStackRadius 1, 3 copies gives 2 + 0.5 * 2 = 3. Radii of 0.05 or less
                    // are skipped, and exceptions are only logged so the blast still deals damage.
                    float crater = Mathf.Max(0f, SwCfg.TdCrater.Value + Mathf.Max(0f, SwCfg.TdStackRadius.Value) * 0.5f * (copies - 1));
                    if (crater > 0.05f)
                        Terrain.TerrainCarve.CarveCircle(at, crater, Terrain.CarveFilter.All, 1.3f);
                }
                catch (System.Exception ex) { SwLog.Warn("Thermal Detonator crater", ex); }
            }

            SwLog.Once("boom", $"Thermal Detonator blew at ({x:0.0},{y:0.0}), radius {radius:0.0} ({copies} copies).");

            // Everything above runs on every client, and only the owner's client applies damage
            // and knockback.
            if (p == null || p.data == null || !Util.Players.IsLocal(p.data)) return;
            var gun = p.data.weaponHandler != null ? p.data.weaponHandler.gun : null;
            // Damage is scaled by the gun and by the stack bonus. Example: TdDamage 50, scale 1,
            // TdStackDamage 0.5, 3 copies gives 50 * (1 + 0.5 * 2) = 100.
            float damage = Mathf.Max(0f, SwCfg.TdDamage.Value) * Technique.DamageScale(gun) * (1f + Mathf.Max(0f, SwCfg.TdStackDamage.Value) * (copies - 1));
            float edge = Mathf.Clamp01(SwCfg.TdEdge.Value);
            float launch = Mathf.Max(0f, SwCfg.TdLaunch.Value);

            foreach (var e in SwAim.Enemies(p))
            {
                Vector2 d = (Vector2)e.transform.position - at;
                float dist = d.magnitude;
                // The reach includes the enemy's body radius, so a body that overlaps the edge is
                // still hit.
                if (dist > radius + Util.Players.Radius(e)) continue;
                // Falloff goes from 1 at the center to TdEdge at the radius and stays at TdEdge
                // past it. Example: TdEdge 0.4 at half the radius gives 0.7.
                float falloff = Mathf.Lerp(1f, edge, Mathf.Clamp01(dist / radius));
                // A target almost at the center is pushed straight up, and every push is tilted
                // upward by 0.35 before normalizing.
                Vector2 dir = dist > 0.05f ? d / dist : Vector2.up;
                dir = (dir + Vector2.up * 0.35f).normalized;
                Technique.HitAnyone(e, p, dir, damage * falloff, 0f, 0.3f);
                SwNet.Launch(e, dir * launch * falloff, 0.8f);
            }

            // The owner knocks himself too (standing close - a sideways Rocket Jump).
            if (SwCfg.TdSelfKnock.Value && !p.data.dead)
            {
                Vector2 d = (Vector2)p.transform.position - at;
                float dist = d.magnitude;
                // Self knockback applies only within 85% of the radius, at 70% of launch strength
                // scaled from 1 at the center to 0.5 at the radius, with a stronger upward tilt of
                // 0.5.
                if (dist < radius * 0.85f)
                {
                    Vector2 dir = dist > 0.05f ? d / dist : Vector2.up;
                    dir = (dir + Vector2.up * 0.5f).normalized;
                    SwNet.Launch(p, dir * launch * 0.7f * Mathf.Lerp(1f, 0.5f, dist / radius), 0.4f);
                }
            }
        }
    }

    // Visible thermal detonator: thrown, arcs, bounces, beeps, blows at zero (or on proximity).
    public class SwGrenade : MonoBehaviour
    {
        /// <summary>
        /// All live grenades across owners. Remove and ClearAll loop over a copy because destroying
        /// a grenade removes it from this list in OnDestroy.
        /// </summary>
        static readonly System.Collections.Generic.List<SwGrenade> Live = new System.Collections.Generic.List<SwGrenade>();

        Player owner;
        int id;
        /// <summary>
        /// True only on the thrower's client, which is the only one that checks contact and fuse
        /// and triggers SwBoom.
        /// </summary>
        bool isOwner;
        /// <summary>
        /// Once set, the next Update destroys the object, so one grenade explodes at most once.
        /// </summary>
        bool boomed;
        Vector2 pos;
        Vector2 vel;
        float fuse;
        float age;
        float rot;
        float beepTimer;

        SpriteRenderer body;
        SpriteRenderer lamp;
        SpriteRenderer halo;

        const float Gravity = 32f;
        const float Radius = 0.26f;

        internal static void Spawn(Player owner, int id, Vector2 from, Vector2 vel, float fuse)
        {
            var g = new GameObject("XV_SwGrenade").AddComponent<SwGrenade>();
            g.owner = owner;
            g.id = id;
            g.isOwner = Util.Players.IsLocal(owner.data);
            g.pos = from;
            g.vel = vel;
            g.fuse = fuse;

            g.halo = Core.Fx.MakeSprite("XV_SwGrenadeHalo", Util.Visuals.GlowSprite, SwColors.A(SwColors.Fire, 0.3f), 16);
            g.body = Core.Fx.MakeSprite("XV_SwGrenadeBody", SwSprites.Grenade, Color.white, 17);
            g.lamp = Core.Fx.MakeSprite("XV_SwGrenadeLamp", Util.Visuals.GlowSprite, new Color(1f, 0.2f, 0.15f, 1f), 18);
            Live.Add(g);
            // Places the sprites right away so they appear before the first Update.
            g.Place();
        }

        internal static void Remove(int ownerID, int id)
        {
            foreach (var g in Live.ToArray())
            {
                if (g == null || g.owner == null) continue;
                if (g.owner.playerID == ownerID && g.id == id)
                {
                    // Marking boomed also stops Update from doing anything else before the
                    // deferred destroy.
                    g.boomed = true;
                    Destroy(g.gameObject);
                }
            }
        }

        internal static void ClearAll()
        {
            foreach (var g in Live.ToArray()) if (g != null) Destroy(g.gameObject);
            Live.Clear();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // A departed owner or a finished blast ends the grenade.
            if (owner == null || boomed) { Destroy(gameObject); return; }
            // Copies on other clients destroy themselves 1.5 seconds after the fuse in case the
            // SwBoom RPC never arrives.
            if (!isOwner && age > fuse + 1.5f) { Destroy(gameObject); return; }

            Step(dt);

            if (isOwner)
            {
                bool contact = false;
                foreach (var e in SwAim.Enemies(owner))
                {
                    // Contact means the enemy's radius, the grenade radius and a 0.1 margin
                    // overlap.
                    if (Vector2.Distance(e.transform.position, pos) <= Util.Players.Radius(e) + Radius + 0.1f)
                    { contact = true; break; }
                }
                if (contact || age >= fuse)
                {
                    // boomed is set first, and SwBoom then removes this same grenade through
                    // Remove. The return skips drawing it again.
                    boomed = true;
                    SwDetonatorEffect.SwBoom(owner.playerID, id, pos.x, pos.y);
                    if (Util.Players.Networked)
                        NetworkingManager.RPC_Others(typeof(SwDetonatorEffect), nameof(SwDetonatorEffect.SwBoom),
                            owner.playerID, id, pos.x, pos.y);
                    return;
                }
            }

            // Cooking: the lamp arms red and beeps faster as the fuse runs out.
            float remaining = Mathf.Max(0f, fuse - age);
            // Blink rate runs from 3 per second at the throw to 12 at zero. Example: fuse 3 with
            // 1.5 left gives 7.5.
            float beepRate = Mathf.Lerp(12f, 3f, Mathf.Clamp01(remaining / Mathf.Max(0.2f, fuse)));
            bool blip = (Mathf.Repeat(age * beepRate, 1f) < 0.5f);
            lamp.color = new Color(1f, 0.2f, 0.15f, blip ? 1f : 0.2f);

            beepTimer -= dt;
            if (beepTimer <= 0f)
            {
                // The beep sounds every two blink cycles, and its pitch rises from 1 to 1.4 as the
                // fuse runs out.
                beepTimer = 1f / beepRate * 2f;
                Util.Sfx.Play("sw_beep", 0.28f, 1f + (1f - remaining / Mathf.Max(0.2f, fuse)) * 0.4f);
            }

            Place();
        }

        // Gravity, terrain bounces, tumbling spin.
        void Step(float dt)
        {
            // Gravity acts first, so the terrain cast checks this frame's full move.
            vel.y -= Gravity * dt;
            var move = vel * dt;
            float dist = move.magnitude;
            if (dist > 0.00001f)
            {
                Vector2 dir = move / dist;
                Vector2 hit, normal;
                // The cast reaches an extra Radius so the grenade's edge, not its center, meets
                // the surface.
                if (Technique.CastTerrainHit(pos, dir, dist + Radius, out hit, out normal))
                {
                    // A near-zero normal is replaced by the reverse of the motion.
                    if (normal.sqrMagnitude < 0.01f) normal = -dir;
                    // Moves back so the surface is just touched, then 0.02 off it, so the next
                    // cast does not start inside terrain.
                    pos = hit - dir * Radius + normal * 0.02f;
                    var norm = Vector2.Dot(vel, normal) * normal;
                    var tangent = vel - norm;
                    // Keeps 75% of the sliding speed and reflects 45% of the speed into the
                    // surface. Example: (4,-10) on a floor with normal (0,1) becomes (3,4.5).
                    vel = tangent * 0.75f - norm * 0.45f;
                    if (vel.magnitude > 3f) Util.Sfx.Play("sw_clang", 0.22f, 1.5f);
                    // Below a speed of 1 the grenade comes to rest instead of jittering.
                    if (vel.sqrMagnitude < 1f) vel = Vector2.zero;
                }
                else pos += move;
            }
            // Spin follows horizontal speed, so moving right turns the angle down.
            rot -= vel.x * 60f * dt;
            // Beyond the map bounds plus a margin of 10, the grenade's velocity is zeroed each
            // frame.
            if (!Core.MapBounds.Contains(pos, 10f)) { vel = Vector2.zero; }
        }

        void Place()
        {
            var p = new Vector3(pos.x, pos.y, 0f);
            body.transform.position = p;
            body.transform.rotation = Quaternion.Euler(0f, 0f, rot);
            body.transform.localScale = new Vector3(0.62f, 0.62f, 1f);

            halo.transform.position = p;
            halo.transform.localScale = new Vector3(1.4f, 1.4f, 1f);

            // The lamp rides on the grenade's local "up" (its roll) so it tumbles with it.
            float a = rot * Mathf.Deg2Rad;
            // The lamp sits 0.05 along the rotated up axis: (0,0.05) at 0 degrees and (-0.05,0) at
            // 90 degrees.
            Vector2 lampPos = pos + new Vector2(-Mathf.Sin(a), Mathf.Cos(a)) * 0.05f;
            lamp.transform.position = new Vector3(lampPos.x, lampPos.y, 0f);
            lamp.transform.localScale = new Vector3(0.42f, 0.42f, 1f);
        }

        void OnDestroy()
        {
            // The three sprites are separate objects, so they are destroyed here together with the
            // list entry.
            Live.Remove(this);
            if (body != null) Destroy(body.gameObject);
            if (lamp != null) Destroy(lamp.gameObject);
            if (halo != null) Destroy(halo.gameObject);
        }
    }
}
