/*
 * Blocking fires a pair of mirrored blades. The local owner broadcasts origin and aim, and every
 * client runs CxDsThrow to spawn one CxScissorDisc on each side of the aim line. Each disc follows
 * the curved path given by At. On every client it erases enemy bullets near it and carves thin
 * platforms. Only the owner's copy tests enemies and sends hits, each enemy at most once per disc.
 * Settings are read and clamped at spawn, so a change applies to the next throw.
 */
using CrossverseCards.Core;
using CrossverseCards.Terrain;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    // Destructo Scissors: blocking throws two spinning discs along the aim. They erase enemy
    // bullets they touch, hit each enemy once and carve the thin platforms along their path.
    public class CxScissorsEffect : CxFusionEffect
    {
        internal override CxFusion Fusion { get { return CxFusions.Scissors; } }
        protected override bool UsesBlock { get { return true; } }
        protected override void OnBlock()
        {
            if (!IsLocal || !Alive || !Ready) return;
            StartCooldown(CxCfg.DsCooldown.Value);

            Vector2 aim = AimOwner();
            Vector2 origin = (Vector2)transform.position;
            // Direct call for the owner, RPC for others, so each client spawns its discs once.
            CxDsThrow(player.playerID, origin.x, origin.y, aim.x, aim.y);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(CxScissorsEffect), nameof(CxDsThrow),
                    player.playerID, origin.x, origin.y, aim.x, aim.y);
            }

            CxLog.Once("scissors", "Destructo Scissors thrown.");
        }

        [UnboundRPC]
        public static void CxDsThrow(int playerID, float ox, float oy, float dx, float dy)
        {
            Player owner = Players.ById(playerID);
            if (owner == null || owner.data == null) return;
            Vector2 aim = new Vector2(dx, dy);
            if (aim.sqrMagnitude < 0.0001f) aim = Vector2.right;
            aim.Normalize();
            // Starts 0.2 beyond the owner's radius, so the blades begin clear of the body.
            Vector2 origin = new Vector2(ox, oy) + aim * (Players.Radius(owner) + 0.2f);
            CxScissorDisc.Spawn(owner, origin, aim, 1f);
            CxScissorDisc.Spawn(owner, origin, aim, -1f);
            Sfx.Play("cx_disc", 0.9f, 1f, 0f);
        }
    }

    // One blade of the pair: flies out along the aim up to its range, spinning, and cuts
    // platforms as it goes. The carving is local; the hit is networked per player by the owner.
    public class CxScissorDisc : MonoBehaviour
    {
        private Player owner;
        private bool isOwner;
        /// <summary>
        /// IDs already struck by this disc. Each disc keeps its own set, so one enemy can take a
        /// hit from each blade.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> hit = new System.Collections.Generic.HashSet<int>();
        private Vector2 start, dir, perp;
        private float side;                // +1 or -1: the side of the aim line the blade starts on
        private float speed, range, spread, crossAt;
        private float radius;
        private float travelled;
        private float nextCut;
        private const float CutStep = 7.5f;
        private float damage;

        private SpriteRenderer disc, glow;

        internal static void Spawn(Player p, Vector2 origin, Vector2 dir, float side)
        {
            GameObject go = new GameObject("XV_CxDisc");
            CxTransient.Add(go);
            CxScissorDisc d = go.AddComponent<CxScissorDisc>();
            d.owner = p;
            d.start = origin;
            d.dir = dir;
            d.perp = new Vector2(-dir.y, dir.x);
            d.side = side;
            d.speed = Mathf.Max(5f, CxCfg.DsSpeed.Value);
            d.range = Mathf.Clamp(CxCfg.DsRange.Value, 3f, 100f);
            d.spread = Mathf.Clamp(CxCfg.DsSpread.Value, 0f, 4f);
            // The minimum of 1 also keeps At from dividing by zero.
            d.crossAt = Mathf.Max(1f, CxCfg.DsCrossAt.Value);
            d.radius = Mathf.Clamp(CxCfg.DsDiameter.Value, 0.3f, 4f) * 0.5f;
            // End of the next carve segment; the first covers 0 to CutStep.
            d.nextCut = CutStep;

            // Damage is only worked out where hits are sent.
            d.isOwner = Players.IsLocal(p.data);
            if (d.isOwner)
            {
                d.damage = Mathf.Max(0f, CxCfg.DsDamage.Value) * CxNet.Scale(p);
            }

            d.glow = CxDraw.Make("DsGlow", Visuals.GlowSprite, CxColors.A(CxColors.Crimson, 0.55f), 15);
            d.disc = CxDraw.Make("DsDisc", CxSprites.Disc, Color.white, 16);
            d.Place();
        }

        // Where the blade is `s` units along. The two blades start `spread` apart on either
        // side of the line, meet at `crossAt` and cross over after it.
        private Vector2 At(float s)
        {
            // Offset shrinks linearly. With crossAt 6 and spread 1, the offset is 1 on the blade's
            // side at s 0, 0 at s 6, and 1 on the other side at s 12.
            float k = 1f - s / crossAt;
            return start + dir * s + perp * side * spread * k;
        }

        private void Place()
        {
            // Clamped so the last frame's overshoot is not drawn past the end.
            Vector2 at = At(Mathf.Min(travelled, range));
            disc.transform.position = at;
            disc.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
            // Opposite sides spin opposite ways at 1400 degrees per second.
            disc.transform.rotation = Quaternion.Euler(0f, 0f, -Time.time * 1400f * side);
            disc.color = Color.Lerp(Color.white, CxColors.DiscPink, 0.25f + 0.2f * Mathf.Sin(Time.time * 30f));
            glow.transform.position = at;
            glow.transform.localScale = new Vector3(radius * 4f, radius * 4f, 1f);
        }

        private void Update()
        {
            // Taken before advancing, so the hit test covers the whole segment swept this frame
            // and a fast disc cannot skip an enemy.
            Vector2 from = At(Mathf.Min(travelled, range));
            travelled += speed * Time.deltaTime;
            Place();
            Vector2 to = At(Mathf.Min(travelled, range));

            // Bullets slice on contact.
            CxAim.EraseNear(to, radius + 0.2f, owner, CxColors.Crimson);

            // Capped at range, so Update never carves the last partial segment.
            CutUpTo(Mathf.Min(travelled, range));

            if (Random.value < 0.5f)
            {
                Fx.Spark(to, -dir * 6f + Random.insideUnitCircle * 2f, 0.12f, CxColors.DiscPink, 0.2f, 17);
            }

            if (isOwner && owner != null)
            {
                foreach (Player q in CxNet.Enemies(owner))
                {
                    if (hit.Contains(q.playerID)) continue;
                    // Hit when the enemy's centre is within both radii of that segment.
                    if (CxAim.DistToSegment(q.transform.position, from, to) > radius + Players.Radius(q)) continue;
                    hit.Add(q.playerID);
                    CxNet.Hit(owner, q, dir, damage, dir * 12f + Vector2.up * 4f, 0.25f);
                    Fx.Sparks(q.transform.position, dir, 60f, 8, 8f, 18f, CxColors.Crimson, 0.25f, 0.12f);
                    Sfx.Play("cx_cut", 0.7f, Random.Range(0.9f, 1.1f), 0f);
                }
            }

            // Reaching range is the only way this disc ends itself.
            if (travelled >= range)
            {
                Destroy(gameObject);
            }
        }

        // Carves the path in steps of CutStep as the disc advances, each step once.
        private void CutUpTo(float dist)
        {
            if (!CxCfg.DsCut.Value) return;
            float r = Mathf.Clamp(CxCfg.DsCutRadius.Value, 0f, 2f);
            if (r <= 0f) return;
            // Carves each segment whose end the disc has passed, and stops once a segment would
            // start at or past range. With range 20, Update carves 0–7.5 and 7.5–15. The 15–20
            // segment (nextCut 22.5) waits until OnDestroy passes 27.5.
            while (nextCut - CutStep < range && nextCut <= dist + 0.001f)
            {
                try
                {
                    // The end is clamped to range, so the last segment stops where the disc did.
                    int n = TerrainCarve.CarveCapsule(At(nextCut - CutStep), At(Mathf.Min(nextCut, range)),
                        r, CarveFilter.ThinOnly, 1.3f);
                    if (n > 0) CxLog.Once("scissors_cut", "Destructo Scissors sliced " + n + " platform(s).");
                }
                catch (System.Exception e) { CxLog.Warn("Scissors cut", e); }
                nextCut += CutStep;
            }
        }

        private void OnDestroy()
        {
            // Only a disc that reached its range carves its final partial segment.
            if (travelled >= range) CutUpTo(range + CutStep);
            if (disc != null) Destroy(disc.gameObject);
            if (glow != null) Destroy(glow.gameObject);
        }
    }
}
