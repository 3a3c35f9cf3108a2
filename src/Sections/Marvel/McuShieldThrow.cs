/*
 * Throws a shield when the owner fires. McuShieldThrow watches the current gun's shot event; when
 * the local owner is alive, off cooldown and has no disc flying, it picks a start point and calls
 * McuShieldToss locally and by RPC, so every client spawns its own McuShieldDisc with the same id.
 * Each disc flies out, bounces off terrain a limited number of times, then homes back to its
 * owner. It is destroyed when caught, when the owner dies or leaves, or after five seconds. Every
 * client's disc erases the hostile bullets that client decides and announces them through
 * McuShieldEat. Only the owner's disc strikes enemies, and it broadcasts McuShieldHitFx.
 */
using System;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// Captain America's Vibranium Shield: firing deploys a flying shield. It travels out until its
    /// flight time runs out, bounces off terrain, then returns to the owner. While it flies:
    ///  - enemy bullets that reach it are STOPPED (cancelled) by it, and
    ///  - enemies it strikes take bullet damage plus a launch.
    /// Re-firing is gated by a cooldown, shown on the gauge. ONE shield per player at a time.
    ///
    /// If the owner dies, leaves, or the shield outlives its maximum life, the shield is destroyed.
    /// </summary>
    public class McuShieldThrow : Technique, IMcuGauge
    {
        /// <summary>
        /// Time.time at which the next throw is allowed. It is set by OnShoot and again by
        /// McuShieldToss on every client, and zeroed by RearmAll.
        /// </summary>
        internal float readyAt;
        Gun boundGun;

        public int GaugeOrder { get { return 40; } }
        public int GaugeCount { get { return 1; } }
        /// <summary>
        /// Lit only when the cooldown has passed and no disc of this player is flying, the same two
        /// checks that OnShoot applies.
        /// </summary>
        public int GaugeLit { get { return Time.time >= readyAt && !McuShieldDisc.InFlight(player) ? 1 : 0; } }
        public Color GaugeColor { get { return McuColors.Steel; } }

        protected override void Awake()
        {
            base.Awake();
            McuRegistry<McuShieldThrow>.All.Add(this);
        }

        // Sudden-death re-arm: drop the attack cooldown.
        internal static void RearmAll()
        {
            McuRegistry<McuShieldThrow>.ForEach(s => s.readyAt = 0f);
        }

        void Start()
        {
            McuHud.Ensure(player);
            Bind();
        }

        /// <summary>
        /// Bind is retried every 30 frames, so a replaced gun is picked up within 30 frames.
        /// </summary>
        void Update()
        {
            // The weapon swaps weapon objects (and this gun's event with it): follow.
            if (Time.frameCount % 30 == 0) Bind();
        }

        /// <summary>
        /// Moves OnShoot from the old gun to the current one only when they differ, and unbinds
        /// first so a gun never carries the handler twice.
        /// </summary>
        void Bind()
        {
            var g = Gun;
            if (g == boundGun) return;
            Unbind();
            boundGun = g;
            if (boundGun != null) boundGun.ShootPojectileAction += OnShoot;
        }

        void Unbind()
        {
            if (boundGun != null) boundGun.ShootPojectileAction -= OnShoot;
            boundGun = null;
        }

        void OnDestroy()
        {
            Unbind();
            McuRegistry<McuShieldThrow>.All.Remove(this);
        }

        void OnShoot(GameObject bullet)
        {
            try
            {
                // Only the owner's client decides throws; other clients learn of them through
                // McuShieldToss.
                if (!IsLocal || !Alive) return;
                if (Time.time < readyAt || McuShieldDisc.InFlight(player)) return;

                // The cooldown is at least 0.3 s whatever VsCooldown holds, and it counts from the
                // shot, not from the shield's return.
                readyAt = Time.time + Mathf.Max(0.3f, McuCfg.VsCooldown.Value);

                var dir = AimOwner();
                // The disc starts just outside the owner's body along the aim. If that point
                // overlaps terrain, it falls back to the owner's center.
                var from = (Vector2)transform.position + dir * (Players.Radius(player) + 0.4f);
                if (OverlapsTerrain(from, 0.3f)) from = transform.position;

                // A fresh id ties the local disc to its remote copies, and Spawn uses it to ignore
                // a second spawn of the same throw.
                int id = McuIds.Next();
                McuShieldToss(player.playerID, id, from.x, from.y, dir.x, dir.y);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(McuShieldThrow), nameof(McuShieldToss), player.playerID, id, from.x, from.y, dir.x, dir.y);
                McuLog.Once("shield", "Vibranium Shield thrown.");
            }
            catch (Exception e) { McuLog.Warn("Vibranium Shield", e); }
        }

        [UnboundRPC]
        public static void McuShieldToss(int playerID, int id, float ox, float oy, float dx, float dy)
        {
            Player shooter = Players.ById(playerID);
            if (shooter == null || shooter.data == null) return;
            var t = shooter.GetComponent<McuShieldThrow>();
            // Receivers arm the cooldown too, so every client's gauge shows the same state.
            if (t != null) t.readyAt = Time.time + Mathf.Max(0.3f, McuCfg.VsCooldown.Value);

            Vector2 d = new Vector2(dx, dy);
            // A zero direction would normalize to zero and leave the disc motionless, so it
            // defaults to right.
            if (d.sqrMagnitude < 0.0001f) d = Vector2.right;
            McuShieldDisc.Spawn(shooter, id, new Vector2(ox, oy), d.normalized);
        }

        [UnboundRPC]
        public static void McuShieldEat(int shieldOwnerID, float x, float y)
        {
            // Runs only on clients other than the one that stopped the bullet. Each removes its
            // own copy, choosing the nearest enemy bullet that this client does not decide,
            // because a bullet this client decides is stopped by its own disc in StopBullets.
            Player shieldOwner = Players.ById(shieldOwnerID);
            if (shieldOwner == null) return;
            var pos = new Vector2(x, y);

            // Erase the nearest hostile bullet whose fate this client does not decide.
            Bullets.Entry best = null;
            // The starting distance caps the search: a bullet 2 units or more from the reported
            // point is never chosen.
            float bestD = 2f;
            foreach (var e in Bullets.All())
            {
                if (e.Go == null || !Bullets.IsEnemyOf(e, shieldOwner)) continue;
                if (!McuShieldDisc.ShooterDecides(e))
                {
                    float d = Vector2.Distance(e.Go.transform.position, pos);
                    if (d < bestD) { best = e; bestD = d; }
                }
            }
            if (best != null) Bullets.Erase(best, McuColors.A(McuColors.Steel, 0.8f));
            // The ping plays even when no matching bullet is found.
            McuShieldDisc.Ping(pos);
        }

        [UnboundRPC]
        public static void McuShieldHitFx(float x, float y, float dx, float dy)
        {
            var p = new Vector2(x, y); var d = new Vector2(dx, dy);
            Sfx.Play("mcu_shield_hit", 0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
            Fx.Flash(p, 2.4f, McuColors.A(McuColors.Steel, 0.9f), 0.18f);
            Fx.Ring(p, 0.3f, 2.4f, McuColors.A(Color.white, 0.9f), 0.22f);
            Fx.Sparks(p, d, 110f, 12, 6f, 14f, McuColors.Gold, 0.30f, 0.12f);
            Fx.Shake(d * 0.7f);
        }
    }

    /// <summary>
    /// The live vibranium shield disc owned by one player. Every client flies its own copy;
    /// only the owner's client strikes enemies. A dead or missing owner destroys the disc.
    /// </summary>
    public class McuShieldDisc : MonoBehaviour
    {
        /// <summary>
        /// A linear scan of live discs by owner id; OnShoot and the gauge use it to hold each
        /// player to one shield in flight.
        /// </summary>
        internal static bool InFlight(Player p)
        {
            if (p == null) return false;
            foreach (var s in All) if (s != null && s.ownerId == p.playerID) return true;
            return false;
        }

        // A bullet's fate is decided by the client that controls its hit; failing that, by its
        // shooter's client.
        internal static bool ShooterDecides(Bullets.Entry e)
        {
            // Reads the private hasControl flag of ProjectileHit by reflection. When the flag can
            // be read, its value is the answer, even when it is false.
            try { if (e.Hit != null && HasControlField != null) return (bool)HasControlField.GetValue(e.Hit); }
            catch { }
            // The fallback is whether the bullet's owner is local. It applies when the bullet has
            // no hit component, the field was not found or reading it threw.
            return e.Owner != null && Players.IsLocal(e.Owner.data);
        }

        /// <summary>
        /// Hard lifetime in seconds; Update destroys the disc once it is past this, whether or not
        /// it has come back.
        /// </summary>
        const float MaxLife = 5f;

        static readonly System.Collections.Generic.List<McuShieldDisc> All = new System.Collections.Generic.List<McuShieldDisc>();
        static readonly System.Reflection.FieldInfo HasControlField = HarmonyLib.AccessTools.Field(typeof(ProjectileHit), "hasControl");

        Player owner;
        int ownerId;
        int id;
        int bounces;
        bool isOwner;
        bool returning;
        /// <summary>
        /// Ids of players already hit by this disc, so each enemy is struck at most once per throw.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> struck = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Ids of bullets already erased by this disc, so a bullet is erased and announced at most
        /// once.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> eaten = new System.Collections.Generic.HashSet<int>();

        Vector2 pos, dir;
        float speed, age, spin, trail, radius;
        SpriteRenderer body;
        SpriteRenderer glow;

        internal static void Spawn(Player owner, int id, Vector2 from, Vector2 dir)
        {
            // A disc with the same owner and id already exists, so a repeated delivery of the same
            // throw is ignored.
            foreach (var s in All) if (s != null && s.ownerId == owner.playerID && s.id == id) return;

            var go = new GameObject("XV_McuShield");
            var d = go.AddComponent<McuShieldDisc>();
            d.owner = owner;
            d.ownerId = owner.playerID;
            d.id = id;
            // Decided once at spawn; only the owner's copy runs StrikeEnemies.
            d.isOwner = Players.IsLocal(owner.data);
            d.pos = from;
            d.dir = dir;
            d.speed = Mathf.Max(5f, McuCfg.VsSpeed.Value);
            d.radius = Mathf.Max(0.3f, McuCfg.VsRadius.Value);
            // The bounce count is clamped to 0–12.
            d.bounces = Mathf.Clamp(McuCfg.VsBounces.Value, 0, 12);
            d.glow = Fx.MakeSprite("XV_McuShieldGlow", Visuals.GlowSprite, Color.clear, order: 16);
            d.body = Fx.MakeSprite("XV_McuShieldBody", McuSprites.Shield, Color.white, order: 18);
            All.Add(d);

            Sfx.Play("mcu_shield_throw", 0.85f, UnityEngine.Random.Range(0.97f, 1.05f));
            d.Draw();
        }

        internal static void ClearAll()
        {
            // Loops over a copy and clears the list at once because Unity defers Destroy to the
            // end of the frame; InFlight then reports no discs immediately.
            foreach (var s in All.ToArray())
                if (s != null) Destroy(s.gameObject);
            All.Clear();
        }

        internal static void Ping(Vector2 at)
        {
            Sfx.Play("mcu_shield_ping", 0.6f, UnityEngine.Random.Range(0.95f, 1.15f));
            Fx.Flash(at, 1.2f, McuColors.A(Color.white, 0.8f), 0.12f);
            Fx.Sparks(at, Vector2.up, 360f, 6, 4f, 10f, McuColors.Steel, 0.25f, 0.12f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;

            // These checks run before any movement, so a disc whose owner died, left or went
            // inactive neither blocks nor strikes in that frame.
            if (owner == null || age > MaxLife || owner.data == null || owner.data.dead || !owner.gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }

            try
            {
                var prev = pos;
                // prev is captured before moving so StrikeEnemies can test the whole path covered
                // this frame. When Homeward catches the disc it returns false, and the rest is
                // skipped because the object is being destroyed.
                if (!returning) Outbound(dt);
                else if (!Homeward(dt)) return;

                StopBullets();
                if (isOwner) StrikeEnemies(prev);
                Draw();
            }
            catch (Exception e) { McuLog.Warn("Shield flight", e); Destroy(gameObject); }
        }

        void Outbound(float dt)
        {
            float step = speed * dt;
            Vector2 endPoint, normal;
            // The cast reaches 0.6 radius past the step so the disc's leading edge, not its
            // center, meets the wall; the next line then sets the center back by that amount.
            if (Technique.CastTerrainHit(pos, dir, step + radius * 0.6f, out endPoint, out normal))
            {
                pos = endPoint - dir * (radius * 0.6f);
                // A bounce needs a remaining bounce and a usable normal; without either, touching
                // terrain starts the return.
                if (bounces > 0 && normal.sqrMagnitude > 0.01f)
                {
                    bounces--;
                    dir = Vector2.Reflect(dir, normal.normalized).normalized;
                    Sfx.Play("mcu_shield_ping", 0.7f, 0.85f);
                    Fx.Sparks(endPoint, normal, 120f, 10, 5f, 12f, McuColors.Gold, 0.30f, 0.12f);
                    Fx.Flash(endPoint, 1.2f, McuColors.A(McuColors.Steel, 0.7f), 0.12f);
                }
                else
                {
                    returning = true;
                }
            }
            else
            {
                pos += dir * step;
                // Outbound time is measured from spawn with a floor of 0.2 s, so time spent
                // bouncing counts toward it.
                if (age >= Mathf.Max(0.2f, McuCfg.VsSeconds.Value)) returning = true;
            }
        }

        /// <summary>Fly back to the owner; returns false once caught or invalid. Unstoppable by bullets.</summary>
        bool Homeward(float dt)
        {
            Vector2 target = (Vector2)owner.transform.position;
            Vector2 to = target - pos;
            float len = to.magnitude;
            // The return is 10% faster than the outbound flight and does no terrain cast.
            float step = speed * 1.1f;
            // The catch distance is at least one frame's travel, so the disc cannot step past the
            // owner. With speed 20 at 60 fps a step is about 0.37, so the 0.8 floor applies, plus
            // 40% of the owner's radius.
            if (len <= Mathf.Max(0.8f, step * dt) + Players.Radius(owner) * 0.4f)
            {
                if (BodyVisibility.Visible(owner))
                {
                    Sfx.Play("mcu_shield_catch", 0.7f, 1f);
                    Fx.Flash(target, 1.5f, McuColors.A(McuColors.Steel, 0.6f), 0.15f);
                }
                Destroy(gameObject);
                return false;
            }
            dir = to / len;
            pos += dir * step * dt;
            return true;
        }

        /// <summary>The shield is a physical wall: bullets touching its disc are stopped by it,
        /// but only by the one who decides that bullet's fate.</summary>
        void StopBullets()
        {
            // Squared distances avoid a square root per bullet. A bullet is blocked when its
            // center lies within the disc radius; the bullet's own size is not counted.
            float r2 = radius * radius;
            foreach (var e in Bullets.All())
            {
                if (e.Go == null || !Bullets.IsEnemyOf(e, owner)) continue;
                var bp = (Vector2)e.Go.transform.position;
                if ((bp - pos).sqrMagnitude > r2) continue;
                // Each client erases only the bullets it decides, then tells the others through
                // McuShieldEat so they drop their copies.
                if (!ShooterDecides(e)) continue;
                if (eaten.Contains(e.Id)) continue;
                eaten.Add(e.Id);
                Bullets.Erase(e, McuColors.A(McuColors.Steel, 0.9f));
                Ping(bp);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(McuShieldThrow), nameof(McuShieldThrow.McuShieldEat), ownerId, bp.x, bp.y);
                McuLog.Once("shield_eat", "Vibranium Shield stopped an enemy bullet.");
            }
        }

        /// <summary>Strikes are adjudicated by the throw's own client only; each enemy is hit once.</summary>
        void StrikeEnemies(Vector2 prev)
        {
            foreach (Player target in McuNet.Enemies(owner))
            {
                if (struck.Contains(target.playerID)) continue;
                var tp = (Vector2)target.transform.position;
                // Distance is measured to the segment from last frame's position, so a fast disc
                // cannot skip over a target between frames.
                if (Bullets.DistanceToSegment(tp, prev, pos) > radius + Players.Radius(target)) continue;

                struck.Add(target.playerID);
                // Damage scales with the owner's current gun, read at the moment of the strike.
                Gun gun = owner.data.weaponHandler != null ? owner.data.weaponHandler.gun : null;
                McuNet.Damage(target, owner, dir, Mathf.Max(0f, McuCfg.VsDamage.Value) * Technique.DamageScale(gun));
                // The knockback direction is tilted slightly upward before normalizing and is
                // scaled by VsKnock.
                McuNet.Launch(target, (dir + Vector2.up * 0.3f).normalized * Mathf.Max(0f, McuCfg.VsKnock.Value), 0.4f);
                McuShieldThrow.McuShieldHitFx(tp.x, tp.y, dir.x, dir.y);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(McuShieldThrow), nameof(McuShieldThrow.McuShieldHitFx), tp.x, tp.y, dir.x, dir.y);
                McuLog.Once("shield_hit", $"Vibranium Shield struck player {target.playerID}.");
            }
        }

        void Draw()
        {
            // The spin advances 1000 degrees per second.
            spin += Time.deltaTime * 1000f;
            body.transform.position = new Vector3(pos.x, pos.y, 0f);
            body.transform.rotation = Quaternion.Euler(0f, 0f, spin);
            float bs = radius * 2.2f;
            body.transform.localScale = new Vector3(bs, bs, 1f);
            glow.transform.position = body.transform.position;
            float gs = radius * 3.6f;
            glow.transform.localScale = new Vector3(gs, gs, 1f);
            glow.color = McuColors.A(McuColors.Steel, 0.35f);

            // Leaves one ghost copy every 0.025 s, and the countdown keeps that rate independent
            // of frame rate. Below 40 fps it spawns one per frame.
            trail -= Time.deltaTime;
            if (trail > 0f) return;
            trail = 0.025f;
            Fx.Spawn(McuSprites.Shield, pos, spin, bs * 0.95f, bs * 0.8f, McuColors.A(McuColors.Steel, 0.25f), 0.12f, order: 15);
        }

        void OnDestroy()
        {
            // The body and glow sprites are separate objects made by Fx.MakeSprite, so they are
            // destroyed here along with leaving All.
            All.Remove(this);
            if (body != null) Destroy(body.gameObject);
            if (glow != null) Destroy(glow.gameObject);
        }
    }
}
