/*
 * Shared combat helpers for crossover fusion effects: enemy selection, damage scaling, hits with
 * knockback, a daze that locks input, aim and bullet-erasing queries, procedural sprites,
 * lightning drawing and a travelling shard projectile. Launches, dazes and spoon shards run their
 * handler locally, then send the same call to other clients when Players.Networked is set. Each
 * handler changes velocity or input only on the client where the target is local. The spoon effect
 * records each nearby enemy bullet's peak speed, erases bullets that have slowed below a fraction
 * of it, and on the local client fires a shard back through CxLsShard.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CrossverseCards.Sections.Crossover
{
    public static class CxNet
    {
        /// <summary>
        /// Reflection handle on PlayerVelocity's non-public velocity field; it is null if the field
        /// is not found, and Velocity and CxLaunchRpc check for that before use.
        /// </summary>
        internal static readonly FieldInfo VelocityField =
            AccessTools.Field(typeof(PlayerVelocity), "velocity");

        /// <summary>
        /// A null owner or target gives false; an enemy must be a different, live, active player on
        /// another team.
        /// </summary>
        internal static bool IsEnemy(Player owner, Player p)
            => p != null && owner != null && p != owner && p.data != null && !p.data.dead
               && p.gameObject.activeInHierarchy && p.teamID != owner.teamID;

        internal static bool Blocking(Player p)
            => p != null && p.data != null && p.data.block != null && p.data.block.IsBlocking();

        internal static List<Player> Enemies(Player owner)
        {
            var list = new List<Player>();
            // Returns an empty list rather than null before the player manager is ready, so
            // callers can iterate without checks.
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return list;
            foreach (var p in PlayerManager.instance.players)
                if (IsEnemy(owner, p)) list.Add(p);
            return list;
        }

        internal static Vector2 Velocity(CharacterData d)
        {
            // Zero is returned both for missing data and when the reflected field was not found.
            if (d == null || d.playerVel == null || VelocityField == null) return Vector2.zero;
            return (Vector2)VelocityField.GetValue(d.playerVel);
        }

        internal static float Scale(Player p)
        {
            // Blends the gun's damage multiplier toward 1 by a weight clamped to 0..1 (0.6 without
            // config), then clamps to 0.5..4. Example: g 3, w 0.6 gives 1 + 2 * 0.6 = 2.2; g 10
            // gives 6.4, clamped to 4.
            float g = Technique.DamageScale(p != null && p.data != null && p.data.weaponHandler != null ? p.data.weaponHandler.gun : null);
            float w = CxCfg.DamageScaling != null ? Mathf.Clamp01(CxCfg.DamageScaling.Value) : 0.6f;
            return Mathf.Clamp(1f + (g - 1f) * w, 0.5f, 4f);
        }

        internal static void Hit(Player dealer, Player target, Vector2 dir, float damage, Vector2 launch, float flying = 0.4f)
        {
            if (target == null || target.data == null || target.data.dead) return;
            var h = target.data.healthHandler;
            if (h == null) return;
            // A near-zero direction falls back to straight up so the damage call still gets a
            // direction.
            Vector2 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.up;
            // Damage and launch are independent: zero damage with a launch only knocks back, and a
            // launch at or below speed 0.1 (squared 0.01) is dropped.
            if (damage > 0f) h.CallTakeDamage(d * damage, target.transform.position, null, dealer);
            if (launch.sqrMagnitude > 0.01f) Launch(target, launch, flying);
        }

        internal static void Launch(Player target, Vector2 velocity, float flying)
        {
            if (target == null || velocity.sqrMagnitude < 0.0001f) return;
            // Runs locally first, then on other clients; CxLaunchRpc makes only the client
            // controlling the target change its velocity.
            CxLaunchRpc(target.playerID, velocity.x, velocity.y, flying);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(CxNet), nameof(CxLaunchRpc), target.playerID, velocity.x, velocity.y, flying);
        }

        [UnboundRPC]
        public static void CxLaunchRpc(int playerID, float vx, float vy, float flying)
        {
            Player t = Players.ById(playerID);
            // Only the client controlling the target applies the push, and a blocking player
            // ignores it.
            if (t == null || t.data == null || t.data.dead || !Players.IsLocal(t.data) || Blocking(t)) return;
            try
            {
                if (VelocityField != null && t.data.playerVel != null)
                {
                    Vector2 v = (Vector2)VelocityField.GetValue(t.data.playerVel);
                    Vector2 force = new Vector2(vx, vy);
                    // Keeps up to 8 units of speed the player already had along the push direction
                    // and replaces everything else. Example: velocity (5,3), force (10,0) gives
                    // dot 5 and a new velocity of (15,0).
                    float awayComponent = Mathf.Max(0f, Vector2.Dot(v, force.normalized));
                    VelocityField.SetValue(t.data.playerVel, force + force.normalized * Mathf.Min(awayComponent, 8f));
                }
                // flyingFor is only extended, never shortened.
                if (flying > 0f && t.data.healthHandler != null)
                    t.data.healthHandler.flyingFor = Mathf.Max(t.data.healthHandler.flyingFor, flying);
            }
            catch (Exception ex) { CxLog.Warn("Launch", ex); }
        }

        internal static void HealLocal(Player p, float amount)
        {
            // Changes only this client's health value and caps it at maxHealth; no RPC is sent.
            if (p == null || p.data == null || p.data.dead || amount <= 0f) return;
            p.data.health = Mathf.Min(p.data.maxHealth, p.data.health + amount);
        }
    }

    public static class CxDaze
    {
        internal static void Apply(Player target, float seconds)
        {
            if (target == null || seconds <= 0f) return;
            // Runs locally, then on other clients, so each one draws the stars and the target's
            // own client locks input.
            CxDazeRpc(target.playerID, seconds);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(CxDaze), nameof(CxDazeRpc), target.playerID, seconds);
        }

        [UnboundRPC]
        public static void CxDazeRpc(int playerID, float seconds)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead) return;
            if (CxNet.Blocking(p)) return;
            try
            {
                // Three stars 0.5 apart above the head are drawn on every client; the input lock
                // below is set only where the player is local.
                Vector2 ep = (Vector2)p.transform.position + Vector2.up * 1.2f;
                for (int i = 0; i < 3; i++)
                    Fx.Star(ep + new Vector2((i - 1) * 0.5f, Random.Range(-0.1f, 0.2f)), 0.55f, CxColors.PaleGold, seconds);
                if (!Players.IsLocal(p.data)) return;
                // Reuses an existing lock; Hold only extends the end time, and the duration is
                // clamped to 0.05..3 seconds.
                var lk = p.GetComponent<CxDazeLock>() ?? p.gameObject.AddComponent<CxDazeLock>();
                lk.Hold(Time.time + Mathf.Clamp(seconds, 0.05f, 3f));
            }
            catch (Exception ex) { CxLog.Warn("Daze", ex); }
        }

        /// <summary>
        /// Releasing every lock gives each player back input that is governed by their real stun
        /// state.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var lk in Object.FindObjectsOfType<CxDazeLock>())
                if (lk != null) lk.Release();
        }
    }

    /// <summary>
    /// Forces stunnedInput on until a deadline. The applied flag marks that this component set it,
    /// so on expiry it is set back to the game's own isStunned value instead of being cleared
    /// outright.
    /// </summary>
    public class CxDazeLock : MonoBehaviour
    {
        private CharacterData data;
        private float until;
        private bool applied;

        private void Awake() { data = GetComponent<CharacterData>(); }

        internal void Hold(float t) { until = Mathf.Max(until, t); Apply(); }
        internal void Release() { until = 0f; Apply(); }

        /// <summary>
        /// Checked each frame so the lock is reasserted while active and released as soon as the
        /// deadline passes.
        /// </summary>
        private void Update() { Apply(); }

        private void Apply()
        {
            if (data == null || data.input == null || !Players.IsLocal(data)) return;
            if (Time.time < until && !data.dead)
            {
                data.input.stunnedInput = true;
                applied = true;
            }
            else if (applied)
            {
                data.input.stunnedInput = data.isStunned;
                applied = false;
            }
        }

        /// <summary>
        /// Clears the deadline and restores input so a disabled or destroyed lock cannot leave the
        /// player frozen.
        /// </summary>
        private void OnDisable()
        {
            until = 0f;
            if (applied && data != null && data.input != null) data.input.stunnedInput = data.isStunned;
            applied = false;
        }
    }

    internal static class CxAim
    {
        /// <summary>
        /// Line of sight holds when the terrain cast reaches within 0.3 of b; points closer than
        /// 0.05 always count as clear.
        /// </summary>
        internal static bool Clear(Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.05f) return true;
            Vector2 hp;
            float hit = Technique.CastTerrain(a, d / len, len, out hp);
            return hit >= len - 0.3f;
        }

        /// <summary>
        /// bestDist starts at range, so only enemies within range qualify and each closer one
        /// shrinks the limit; hidden bodies are skipped, and the sight cast runs only for
        /// candidates already closer.
        /// </summary>
        internal static Player Nearest(Player owner, Vector2 from, float range, bool needSight)
        {
            Player best = null;
            float bestDist = range;
            foreach (var p in CxNet.Enemies(owner))
            {
                if (!BodyVisibility.Visible(p)) continue;
                Vector2 ep = p.transform.position;
                float d = Vector2.Distance(from, ep);
                if (d > bestDist) continue;
                if (needSight && !Clear(from, ep)) continue;
                best = p;
                bestDist = d;
            }
            return best;
        }

        internal static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
            => Bullets.DistanceToSegment(p, a, b);

        /// <summary>
        /// An empty path gives float.MaxValue, one point gives the plain distance, and longer paths
        /// give the minimum over consecutive segments.
        /// </summary>
        internal static float DistToPath(Vector2 p, IList<Vector2> pts)
        {
            if (pts == null || pts.Count == 0) return float.MaxValue;
            if (pts.Count == 1) return Vector2.Distance(p, pts[0]);
            float best = float.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
                best = Mathf.Min(best, Bullets.DistanceToSegment(p, pts[i], pts[i + 1]));
            return best;
        }

        /// <summary>
        /// With protect null every bullet within radius is erased; otherwise only bullets hostile
        /// to protect. Returns how many were erased.
        /// </summary>
        internal static int EraseNear(Vector2 at, float radius, Player protect, Color poof)
        {
            int n = 0;
            float r2 = radius * radius;
            foreach (var e in Bullets.All())
            {
                if (e.Go == null) continue;
                if (protect != null && !Bullets.IsEnemyOf(e, protect)) continue;
                if (((Vector2)e.Go.transform.position - at).sqrMagnitude > r2) continue;
                Bullets.Erase(e, poof);
                n++;
            }
            return n;
        }
    }

    internal static class CxSprites
    {
        private static Sprite solidBeam;

        /// <summary>
        /// Built once and cached. Rows are opaque across the middle 88% of the height and fade
        /// linearly to 0 at the top and bottom. Example: y 63 gives d 0.984 and alpha about 0.13.
        /// The pivot (0, 0.5) and 64 pixels per unit make a 1×1 unit sprite extending right from
        /// its origin, ready to stretch along a beam.
        /// </summary>
        internal static Sprite SolidBeam
        {
            get
            {
                if (solidBeam != null) return solidBeam;
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                for (int y = 0; y < 64; y++)
                {
                    float d = Mathf.Abs((y + 0.5f) / 64f - 0.5f) * 2f;
                    float a = d < 0.88f ? 1f : Mathf.Clamp01(1f - (d - 0.88f) / 0.12f);
                    for (int x = 0; x < 64; x++) tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
                tex.Apply();
                solidBeam = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0f, 0.5f), 64f);
                solidBeam.name = "XV_CxSolidBeam";
                return solidBeam;
            }
        }

        internal static Sprite Named(string name, Sprite fallback)
        {
            // Falls back when Fx.Sprite returns null.
            Sprite s = Fx.Sprite(name, 0.5f, 0.5f);
            return s != null ? s : fallback;
        }

        /// <summary>
        /// Named is called on each access of these properties; nothing here caches the result.
        /// </summary>
        internal static Sprite Disc => Named("cx_disc", Visuals.DotSprite);
        internal static Sprite Saw => Named("cx_saw", Visuals.StarSprite);
        internal static Sprite Petal => Named("cx_petal", Visuals.DotSprite);
        internal static Sprite Shard => Named("cx_shard", Visuals.StarSprite);
        internal static Sprite Wheel => Named("cx_wheel", Fx.RingSprite);
        internal static Sprite Bean => Named("cx_bean", Visuals.DotSprite);
    }

    internal static class CxDraw
    {
        /// <summary>
        /// Splits a→b into segments and jitters each interior joint sideways by up to jag, scaled
        /// down for bolts shorter than 6 units; the endpoints stay exact. Example: length 3 limits
        /// the offset to jag * 0.5. Each segment is drawn as a wide translucent beam under a narrow
        /// core.
        /// </summary>
        internal static void Bolt(Vector2 a, Vector2 b, Color color, float width, float life, int segments = 7, float jag = 0.6f)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.05f) return;
            Vector2 perp = new Vector2(-d.y, d.x) / len;
            Vector2 prev = a;
            for (int i = 1; i <= segments; i++)
            {
                float t = i / (float)segments;
                Vector2 p = a + d * t;
                if (i < segments) p += perp * Random.Range(-jag, jag) * Mathf.Min(1f, len / 6f);
                Fx.Beam(prev, p, width * 2.6f, CxColors.A(color, 0.35f), life);
                Fx.Beam(prev, p, width, color, life);
                prev = p;
            }
        }

        internal static void SkyBolt(Vector2 at, Color color, float width, float life)
        {
            // The bolt starts above both the map top + 2 and 12 units over the target, shifted
            // randomly ±3 in x, with 10 segments and stronger jag.
            float top = MapBounds.Top + 2f;
            Bolt(new Vector2(at.x + Random.Range(-3f, 3f), Mathf.Max(top, at.y + 12f)), at, color, width, life, 10, 1.1f);
            Fx.Flash(at, 3.2f, CxColors.A(Color.white, 0.9f), 0.18f);
            Fx.Ring(at, 0.4f, 3.2f, color, 0.3f);
            Fx.Sparks(at, Vector2.up, 200f, 10, 6f, 16f, color, 0.35f, 0.13f);
        }

        internal static SpriteRenderer Make(string name, Sprite sprite, Color color, int order)
        {
            SpriteRenderer r = Fx.MakeSprite("XV_Cx" + name, sprite, color, order);
            CxTransient.Add(r.gameObject);
            return r;
        }
    }

    /// <summary>
    /// Straight-line projectile that runs on every client. It moves itself each frame and is
    /// destroyed on its first enemy, a wall or after 40 units; damage is dealt only where isOwner.
    /// </summary>
    public class CxShard : MonoBehaviour
    {
        private Player owner;
        private bool isOwner;
        private Vector2 pos;
        private Vector2 dir;
        private float speed;
        private float range;
        private float radius;
        private float travelled;
        private float damage;
        private float spin;
        private Color color;
        private SpriteRenderer sr;
        private SpriteRenderer glow;

        internal static void Spawn(Player p, Vector2 at, Vector2 dir, float speed, float damage,
            Sprite sprite, Color color, float size, float spin)
        {
            var go = new GameObject("XV_CxShard");
            CxTransient.Add(go);
            var s = go.AddComponent<CxShard>();
            s.owner = p;
            s.pos = at;
            // A zero direction defaults to right, and speed is at least 5.
            s.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
            s.speed = Mathf.Max(5f, speed);
            s.range = 40f;
            // Half the visual size serves as the radius for both wall and player tests.
            s.radius = size * 0.5f;
            s.spin = spin;
            s.color = color;
            s.isOwner = Players.IsLocal(p.data);
            s.damage = damage;
            s.glow = CxDraw.Make("ShardGlow", Visuals.GlowSprite, CxColors.A(color, 0.5f), 15);
            s.sr = CxDraw.Make("Shard", sprite, color, 16);
            s.sr.transform.localScale = new Vector3(size, size, 1f);
            s.glow.transform.localScale = new Vector3(size * 2.6f, size * 2.6f, 1f);
            s.Place();
        }

        private void Place()
        {
            sr.transform.position = pos;
            glow.transform.position = pos;
            // A nonzero spin turns the sprite steadily with time; otherwise it points along the
            // direction of travel.
            float z = spin != 0f ? Time.time * spin : Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            sr.transform.rotation = Quaternion.Euler(0f, 0f, z);
        }

        private void Update()
        {
            float step = speed * Time.deltaTime;
            Vector2 hp;
            // Casts step + radius ahead but moves only to freePath - radius so the edge stops at
            // the wall. Example: step 1, radius 0.3, wall at 0.8 means hitWall, and the shard
            // moves 0.5.
            float freePath = Technique.CastTerrain(pos, dir, step + radius, out hp);
            bool hitWall = freePath < step + radius;
            Vector2 prev = pos;
            pos += dir * Mathf.Min(step, Mathf.Max(0f, freePath - radius));
            // The full step counts toward range even when the wall cut the move short.
            travelled += step;
            Place();
            if (Random.value < 0.4f) Fx.Spark(pos, -dir * 5f, 0.08f, color, 0.15f, 17);

            foreach (var p in CxNet.Enemies(owner))
            {
                // Tests the swept segment prev→pos so fast shards do not pass through players; the
                // first enemy hit ends the shard.
                if (CxAim.DistToSegment((Vector2)p.transform.position, prev, pos) > radius + Players.Radius(p)) continue;
                if (isOwner && owner != null) CxNet.Hit(owner, p, dir, damage, Vector2.zero);
                Fx.Flash(pos, 1.6f, color, 0.12f);
                Destroy(gameObject);
                return;
            }
            if (hitWall || travelled >= range)
            {
                Fx.Flash(pos, 1f, color, 0.1f);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The renderers are separate objects, so they are destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (sr != null) Destroy(sr.gameObject);
            if (glow != null) Destroy(glow.gameObject);
        }
    }

    public class CxSpoonEffect : CxFusionEffect
    {
        /// <summary>
        /// Peak speed seen per bullet id, pruned every 2 seconds and cleared at each point.
        /// </summary>
        private readonly Dictionary<int, float> top = new Dictionary<int, float>();
        private float pruneAt;
        /// <summary>
        /// The window start and count limit how many shards are sent back per second.
        /// </summary>
        private float windowStart;
        private int shardsInWindow;

        internal override CxFusion Fusion => CxFusions.Spoon;

        private void Update()
        {
            if (data == null || data.dead || !data.isPlaying || !Fused) return;
            try
            {
                Vector2 me = transform.position;
                // The trigger radius is the configured radius (at least 0.5) plus the player's
                // radius; the stall fraction is clamped to 0.05..0.95.
                float r = Mathf.Max(0.5f, CxCfg.LsRadius.Value) + Players.Radius(player);
                float r2 = r * r;
                float frac = Mathf.Clamp(CxCfg.LsStall.Value, 0.05f, 0.95f);

                foreach (var e in Bullets.All())
                {
                    if (e.Go == null || e.Move == null || !Bullets.IsEnemyOf(e, player)) continue;
                    Vector2 ep = e.Go.transform.position;
                    float dist2 = (ep - me).sqrMagnitude;
                    // Bullets beyond 30 units are skipped entirely, so their peak is only recorded
                    // once they come within 30.
                    if (dist2 > 30f * 30f) continue;

                    float speed = e.Move.velocity.magnitude;
                    if (!top.TryGetValue(e.Id, out float peak) || speed > peak) top[e.Id] = speed;
                    // On a first sighting peak is 0, so this yields the current speed.
                    peak = Mathf.Max(peak, speed);

                    // Erases only within the trigger radius, with a peak of at least 3 and the
                    // current speed below frac × peak. Example: frac 0.5, peak 20: speed 8 is
                    // erased, speed 12 is not.
                    if (dist2 > r2 || peak < 3f || speed >= peak * frac) continue;

                    Bullets.Erase(e, CxColors.Violet);
                    Fx.Ring(ep, 0.2f, 1.3f, CxColors.Code, 0.25f);
                    // Every client erases the bullet, but only the local one fires the counter
                    // shard.
                    if (IsLocal) Counter(ep, e.Owner);
                }

                if (Time.time >= pruneAt)
                {
                    pruneAt = Time.time + 2f;
                    var alive = new HashSet<int>();
                    foreach (var e in Bullets.AllNoCopy()) alive.Add(e.Id);
                    var stale = new List<int>();
                    foreach (int id in top.Keys) if (!alive.Contains(id)) stale.Add(id);
                    foreach (int id in stale) top.Remove(id);
                }
            }
            catch (Exception ex) { CxLog.Warn("Limitless Spoon", ex); }
        }

        private void Counter(Vector2 from, Player shooter)
        {
            // At most LsMaxPerSecond (minimum 1) shards per one-second window; bullets past the
            // limit are still erased without a reply.
            if (Time.time - windowStart >= 1f) { windowStart = Time.time; shardsInWindow = 0; }
            if (shardsInWindow >= Mathf.Max(1f, CxCfg.LsMaxPerSecond.Value)) return;

            // Aims at the shooter while they are still an enemy, otherwise at the nearest visible
            // enemy within 40, without a sight check.
            Player target = CxNet.IsEnemy(player, shooter) ? shooter : CxAim.Nearest(player, from, 40f, false);
            if (target == null) return;

            shardsInWindow++;
            Vector2 me = transform.position;
            Vector2 off = from - me;
            float offMag = off.magnitude;
            // A spawn point inside terrain is replaced by Technique.Ahead from the player along
            // the same offset.
            if (offMag > 0.01f && Technique.OverlapsTerrain(from, 0.05f))
                from = Technique.Ahead(me, off / offMag, offMag);
            // The direction is computed once here and sent, so every client flies the same path.
            Vector2 dir = ((Vector2)target.transform.position - from).normalized;

            CxLsShard(player.playerID, from.x, from.y, dir.x, dir.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(CxSpoonEffect), nameof(CxLsShard), player.playerID, from.x, from.y, dir.x, dir.y);
            CxLog.Once("spoon", "Limitless Spoon sent a stalled bullet back.");
        }

        internal override void ResetForPoint() { base.ResetForPoint(); top.Clear(); }

        [UnboundRPC]
        public static void CxLsShard(int playerID, float x, float y, float dx, float dy)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null) return;
            // Damage is nonzero only on the owner's client; other clients spawn a harmless visual
            // copy.
            float dmg = Players.IsLocal(p.data) ? Mathf.Max(0f, CxCfg.LsDamage.Value) * CxNet.Scale(p) : 0f;
            CxShard.Spawn(p, new Vector2(x, y), new Vector2(dx, dy),
                CxCfg.LsSpeed.Value, dmg, CxSprites.Shard, CxColors.Violet, 0.6f, 0f);
            Sfx.Play("cx_spoon", 0.55f, Random.Range(0.92f, 1.1f));
        }
    }
}
