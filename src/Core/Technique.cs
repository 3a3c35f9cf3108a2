using System;
using UnityEngine;

namespace CrossverseCards.Core
{
    /// <summary>
    /// One special ability a card grants, held as a component on the player. Provides the shared helpers
    /// techniques use: the owner's aim, terrain casts and overlaps, hitting players, and the owner's gun scaling.
    /// </summary>
    public abstract class Technique : MonoBehaviour
    {
        protected Player player;             // the player this technique is attached to
        protected CharacterData data;        // that player's data (shortcut)

        /// <summary>The player this technique is attached to (null until it has been attached).</summary>

        internal Player Owner
        {
            get
            {
                return this.player;
            }
        }

        /// <summary>Resolves the owner's Player and CharacterData.</summary>

        protected virtual void Awake()
        {
            this.player = base.GetComponent<Player>();
            this.data = base.GetComponent<CharacterData>();
        }

        // ---- small shared helpers used by several techniques ----

        /// <summary>True when this technique's owner is the player controlling this machine.</summary>

        protected bool IsLocal
        {
            get
            {
                return CrossverseCards.Util.Players.IsLocal(this.data);
            }
        }

        /// <summary>True while the owner is alive and in a round.</summary>

        protected bool Alive
        {
            get
            {
                return this.data != null && !this.data.dead && this.data.isPlaying;
            }
        }

        /// <summary>The owner's aim, never zero: falls back through the input's last aim, the character's aim, then right.</summary>

        protected Vector2 AimOwner()
        {
            // Each fallback treats an aim shorter than 0.1 (squared length under 0.01) as no aim.
            // The order is the input's current aim, then its last aim, then the character's aim,
            // then right, so the result is never zero.
            Vector2 v = (this.data.input != null) ? (Vector2)this.data.input.aimDirection : Vector2.zero;
            if (v.sqrMagnitude < 0.01f && this.data.input != null)
            {
                v = this.data.input.lastAimDirection;
            }
            if (v.sqrMagnitude < 0.01f)
            {
                v = this.data.aimDirection;
            }
            if (v.sqrMagnitude < 0.01f)
            {
                v = Vector2.right;
            }
            // Normalized so callers can scale it by a distance directly.
            return v.normalized;
        }

        /// <summary>The distance along dir to the nearest solid terrain, or maxDist when there is none; normal is that surface's normal.</summary>

        internal static float CastTerrain(Vector2 origin, Vector2 dir, float maxDist, out Vector2 normal)
        {
            normal = Vector2.zero;
            // Uses a shared 24-entry buffer, so no allocation per cast. Hits beyond 24 are
            // dropped, and the buffer is only valid until the next cast.
            int n = Physics2D.RaycastNonAlloc(origin, dir, Technique.RayBuffer, maxDist, Technique.TerrainMask);
            float d = maxDist;
            for (int i = 0; i < n; i++)
            {
                RaycastHit2D h = Technique.RayBuffer[i];
                Collider2D c = h.collider;
                // Keeps only the nearest solid hit. It skips triggers and zero-distance hits from
                // a ray that starts inside a collider. It also skips players and projectiles, so
                // only terrain stops the cast.
                if (!(c == null) && !c.isTrigger && !(h.distance <= 0f) && !(c.GetComponentInParent<Player>() != null) && !(c.GetComponentInParent<ProjectileHit>() != null) && h.distance < d)
                {
                    d = h.distance;
                    normal = h.normal;
                }
            }
            return d;
        }

        /// <summary>The point `offset` ahead along dir, stopped just short of any terrain in the way.</summary>

        internal static Vector2 Ahead(Vector2 origin, Vector2 dir, float offset)
        {
            Vector2 n;
            // Casts 0.1 past the offset and stops 0.08 short of any wall. With offset 2 and a wall
            // at 1.5 this gives 1.42; with no wall it gives min(2, 2.02) = 2. A wall at 0.05
            // clamps the result to 0, the origin itself.
            float d = Technique.CastTerrain(origin, dir, offset + 0.1f, out n);
            float shrunk = Mathf.Min(offset, d - 0.08f);
            return origin + dir * Mathf.Max(0f, shrunk);
        }

        /// <summary>True when a circle of the given radius at the point overlaps terrain.</summary>

        internal static bool OverlapsTerrain(Vector2 at, float radius)
        {
            // Shares the same 24-entry non-allocating pattern as the ray cast, with the same
            // filters apart from distance.
            int n = Physics2D.OverlapCircleNonAlloc(at, radius, Technique.OverlapBuffer, Technique.TerrainMask);
            for (int i = 0; i < n; i++)
            {
                Collider2D c = Technique.OverlapBuffer[i];
                if (!(c == null) && !c.isTrigger && !(c.GetComponentInParent<Player>() != null) && !(c.GetComponentInParent<ProjectileHit>() != null))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The game's terrain mask, read once from a PlayerCollision.</summary>

        internal static int TerrainMask
        {
            get
            {
                // -2 marks the mask as not yet read. When no PlayerCollision exists, the default
                // raycast layers are returned without caching, so a later call tries again.
                if (Technique.terrainMask == -2)
                {
                    PlayerCollision pc = UnityEngine.Object.FindObjectOfType<PlayerCollision>();
                    if (pc == null)
                    {
                        return Physics2D.DefaultRaycastLayers;
                    }
                    Technique.terrainMask = pc.mask;
                }
                return Technique.terrainMask;
            }
        }

        /// <summary>
        /// Hits another player like a bullet from the owner: damage through CallTakeDamage and knockback through
        /// CallTakeForce. Missing or dead targets are skipped.
        /// </summary>

        internal void HitPlayer(Player target, Vector2 dir, float damage, float knockback, float setFlying = 0.25f)
        {
            if (target == null || target.data == null || target.data.dead)
            {
                return;
            }
            HealthHandler hh = target.data.healthHandler;
            if (hh == null)
            {
                return;
            }
            // A zero direction falls back to up, so the damage and force vectors never collapse to
            // zero.
            Vector2 n = (dir.sqrMagnitude > 0.0001f) ? dir.normalized : Vector2.up;
            if (damage > 0f)
            {
                // Damage is passed as a vector along the hit direction, with the owner credited as
                // the dealer.
                hh.CallTakeDamage(n * damage, target.transform.position, null, this.player, true);
            }
            if (knockback > 0f)
            {
                hh.CallTakeForce(n * knockback, ForceMode2D.Impulse, false, false, setFlying);
            }
        }

        /// <summary>True for a live player who is not the owner, not the owner's teammate and not dead.</summary>

        internal bool IsEnemy(Player other)
        {
            // Teammates are excluded by teamID, so this is false for the owner's whole team, not
            // just the owner.
            return other != null && this.player != null && other != this.player && other.data != null && !other.data.dead && !(other.teamID == this.player.teamID);
        }

        // ---- the owner's own weapon ----

        /// <summary>The owner's equipped gun, or null when there is none.</summary>

        internal Gun Gun
        {
            get
            {
                return (this.data != null && this.data.weaponHandler != null) ? this.data.weaponHandler.gun : null;
            }
        }

        /// <summary>The gun's damage factor (damage times bullet damage multiplier), 1 without a gun.</summary>

        internal static float DamageScale(Gun g)
        {
            // Floored at 0. A gun with damage 1.5 and multiplier 2 gives 3.
            return (g != null) ? Mathf.Max(0f, g.damage * g.bulletDamageMultiplier) : 1f;
        }

        /// <summary>The gun's attack-speed factor, clamped, divided by its attack-speed multiplier; 1 without a gun.</summary>

        internal static float AttackSpeedFactor(Gun g)
        {
            if (g == null)
            {
                return 1f;
            }
            // An attack speed of 0.3 with multiplier 1 gives 1, and 0.6 gives 2. The ratio is
            // clamped to 0.4–2.5 and the multiplier floored at 0.25, so the result stays within
            // 0.4–10.
            return Mathf.Clamp(g.attackSpeed / 0.3f, 0.4f, 2.5f) / Mathf.Max(0.25f, g.attackSpeedMultiplier);
        }

        /// <summary>
        /// Hits a player with damage and knockback dealt by the given player, who may be anyone.
        /// Missing or dead targets are skipped.
        /// </summary>

        internal static void HitAnyone(Player target, Player dealer, Vector2 dir, float damage, float knockback, float setFlying = 0.3f)
        {
            if (target == null || target.data == null || target.data.dead)
            {
                return;
            }
            HealthHandler hh = target.data.healthHandler;
            if (hh == null)
            {
                return;
            }
            // Same zero-direction fallback as HitPlayer, but the caller chooses who is credited.
            Vector2 n = (dir.sqrMagnitude > 0.0001f) ? dir.normalized : Vector2.up;
            if (damage > 0f)
            {
                hh.CallTakeDamage(n * damage, target.transform.position, null, dealer, true);
            }
            if (knockback > 0f)
            {
                hh.CallTakeForce(n * knockback, ForceMode2D.Impulse, false, false, setFlying);
            }
        }

        /// <summary>
        /// Casts a ray and reports the impact. Returns true when it connected with terrain inside the range,
        /// with the contact point and the surface normal; returns false and still sets point to the end of the
        /// ray when nothing was hit.
        /// </summary>

        internal static bool CastTerrainHit(Vector2 origin, Vector2 dir, float maxDist, out Vector2 point, out Vector2 normal)
        {
            // Set before the early returns, so callers always get the ray's end point, even on a
            // miss or invalid input.
            point = origin + dir * maxDist;
            normal = Vector2.zero;

            // A non-positive range or a near-zero direction reports no hit without casting.
            if (maxDist <= 0f || dir.sqrMagnitude < 1E-08f)
            {
                return false;
            }

            float d = CastTerrain(origin, dir.normalized, maxDist, out normal);
            if (d >= maxDist)
            {
                // CastTerrain returns exactly maxDist when nothing was hit.
                return false;
            }
            point = origin + dir.normalized * d;
            return true;
        }

        private static readonly RaycastHit2D[] RayBuffer = new RaycastHit2D[24];

        private static readonly Collider2D[] OverlapBuffer = new Collider2D[24];

        private static int terrainMask = -2;
    }

    /// <summary>
    /// A technique that reacts when its owner blocks. Subscribes to the block's BlockAction in one place, so a
    /// feature that needs one block reaction does not duplicate that plumbing.
    /// </summary>

    public abstract class BlockTechnique : Technique
    {
        /// <summary>Called once per block; a second block within 0.1s is ignored.</summary>

        protected abstract void OnBlock();

        /// <summary>Subscribes to the block (if there is one) so OnBlock runs for each of its reactions.</summary>

        protected virtual void Start()
        {
            // Uses Unity's null comparison, so destroyed data counts as missing.
            this.block = (this.data != null) ? this.data.block : null;
            if (this.block != null)
            {
                // Only wired when a Block exists; otherwise OnBlock never runs.
                this.block.BlockAction += new System.Action<BlockTrigger.BlockTriggerType>(this.HandleBlock);
            }
            // Runs after the wiring, so a subclass's setup can rely on the subscription being in
            // place.
            this.Started();
        }

        /// <summary>
        /// Called at the end of the base Start. A subclass that needs its own setup overrides this
        /// instead of Start, so it does not have to repeat the block wiring above.
        /// </summary>

        protected virtual void Started()
        {
        }

        /// <summary>Unhooks from the block when this technique is removed, so a destroyed card never keeps reacting.</summary>

        protected virtual void OnDestroy()
        {
            if (this.block != null)
            {
                // Removing a new delegate for the same method and instance unhooks the one added
                // in Start.
                this.block.BlockAction -= new System.Action<BlockTrigger.BlockTriggerType>(this.HandleBlock);
            }
        }

        private void HandleBlock(BlockTrigger.BlockTriggerType trigger)
        {
            try
            {
                // The owner may already be destroyed while the event still fires.
                if (this.data == null || this.player == null)
                {
                    return;
                }
                // Reactions arriving within 0.1s of the last handled one are dropped. Since
                // lastBlock starts at -10, the first block always passes.
                if (UnityEngine.Time.time - this.lastBlock < BlockTechnique.Debounce)
                {
                    return;
                }
                this.lastBlock = UnityEngine.Time.time;
                this.OnBlock();
            }
            catch (System.Exception e)
            {
                // The exception is logged here so one technique's failure does not propagate into
                // the block event's caller.
                Plugin.Log?.LogWarning(this.GetType().Name + " block: " + e);
            }
        }

        private const float Debounce = 0.1f;

        /// <summary>
        /// Starts far in the past so the very first block is never debounced.
        /// </summary>
        private float lastBlock = -10f;

        private Block block;
    }
}
