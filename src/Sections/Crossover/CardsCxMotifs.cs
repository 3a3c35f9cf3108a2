/*
 * Shares a recorded dash between clients and turns it into a damaging trail. When the owner
 * blocks, the chainsaw effect opens a short watch window that starts slightly earlier. When the
 * window closes, it picks the fast stretch of CxMotion samples, thins it to eight points and
 * checks its length. It then sends the path as a string to itself and, through an RPC, to the
 * other clients. Each client decodes the path and spawns a CxSawTrail that draws bands and blades
 * and erases enemy bullets. Only the owner's copy deals damage: an instant rip, then regular
 * ticks.
 */
using System.Collections.Generic;
using System.Globalization;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    internal static class CxPath
    {
        /// <summary>
        /// Points become "x,y" pairs joined by ';', with two decimals in the invariant culture so
        /// the separators never clash. For example, (1.234, -2) becomes "1.23,-2.00".
        /// </summary>
        internal static string Encode(IList<Vector2> pts)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            for (int i = 0; i < pts.Count; i++)
            {
                if (i > 0) b.Append(';');
                b.Append(pts[i].x.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                 .Append(pts[i].y.ToString("0.00", CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        internal static List<Vector2> Decode(string s)
        {
            List<Vector2> pts = new List<Vector2>();
            // A null or empty string gives an empty list.
            if (string.IsNullOrEmpty(s)) return pts;
            foreach (string p in s.Split(';'))
            {
                // Pairs that do not split into two parsable floats are skipped.
                string[] xy = p.Split(',');
                float x, y;
                if (xy.Length == 2
                    && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                {
                    pts.Add(new Vector2(x, y));
                }
            }
            return pts;
        }

        internal static float Length(IList<Vector2> pts)
        {
            float len = 0f;
            // The sum of the segment lengths, or 0 for fewer than two points.
            for (int i = 0; i + 1 < pts.Count; i++) len += Vector2.Distance(pts[i], pts[i + 1]);
            return len;
        }

        // Thin an over-long path to at most max evenly spaced points (the ends stay exact).
        internal static List<Vector2> Thin(IList<Vector2> pts, int max)
        {
            List<Vector2> outp = new List<Vector2>();
            if (pts.Count <= max) { outp.AddRange(pts); return outp; }
            for (int i = 0; i < max; i++)
            {
                // For example, 20 points thinned to 8 pick indices 0, 3, 5, 8, 11, 14, 16 and 19.
                int idx = Mathf.RoundToInt(i * (pts.Count - 1) / (float)(max - 1));
                outp.Add(pts[idx]);
            }
            return outp;
        }
    }

    public class CxChainsawEffect : CxFusionEffect
    {
        private float watchStart;
        private CxMotion motion;

        internal override CxFusion Fusion => CxFusions.Chainsaw;
        protected override bool UsesBlock => true;

        protected override void Start()
        {
            base.Start();
            // Only the owning client records motion, because only it analyses the dash.
            if (IsLocal) motion = CxMotion.For(player);
        }

        protected override void OnBlock()
        {
            // A block while a window is already open is ignored.
            if (!IsLocal || !Alive || watchUntil > 0f) return;
            if (motion == null) motion = CxMotion.For(player);
            // Include a couple of frames from before the block input.
            watchStart = Time.time - 0.03f;
            // The window length is clamped to 0.15–1.5 s.
            watchUntil = Time.time + Mathf.Clamp(CxCfg.CdWatch.Value, 0.15f, 1.5f);
        }

        // Once the watch window closes, turn the motion record into a trail.
        private void Update()
        {
            // A watchUntil below 0 means no window is open.
            if (watchUntil < 0f || !IsLocal) return;
            if (!Alive || motion == null) { watchUntil = -1f; return; }
            if (Time.time < watchUntil) return;
            // The window is closed before the analysis so it runs once per block.
            watchUntil = -1f;

            List<CxSample> samples = motion.SamplesSince(watchStart);

            int start = -1, end = -1;
            for (int i = 1; i < samples.Count; i++)
            {
                float dt = samples[i].T - samples[i - 1].T;
                // Samples with equal timestamps are skipped to avoid dividing by zero.
                if (dt <= 0.0001f) continue;
                // Fast segments mark the dash: the trail spans the first to the last of them.
                if (Vector2.Distance(samples[i].P, samples[i - 1].P) / dt >= 22f)
                {
                    // The span starts at the point before the first fast segment and ends after
                    // the last one. Slower segments in between are kept. A segment counts as fast
                    // at 22 units/s or more, for example 0.5 units in 0.02 s.
                    if (start < 0) start = i - 1;
                    end = i;
                }
            }
            // With no fast segment, no trail is laid.
            if (start < 0) return;

            List<Vector2> raw = new List<Vector2>();
            for (int i = start; i <= end; i++) raw.Add(samples[i].P);
            raw = CxPath.Thin(raw, 8);
            // The minimum dash length is floored at 0.5 units.
            if (CxPath.Length(raw) < Mathf.Max(0.5f, CxCfg.CdMinDash.Value)) return;

            // The owner also goes through the encoded string, so every client builds the trail
            // from the same rounded points.
            string path = CxPath.Encode(raw);
            CxCdTrail(player.playerID, path);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(CxChainsawEffect), nameof(CxCdTrail), player.playerID, path);
            CxLog.Once("chainsaw", $"Chainsaw Drill trail laid ({CxPath.Length(raw):0.0} units).");
        }

        internal override void ResetForPoint()
        {
            base.ResetForPoint();
            // A window still open at the end of a point is dropped.
            watchUntil = -1f;
        }

        [UnboundRPC]
        public static void CxCdTrail(int playerID, string path)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null) return;
            List<Vector2> pts = CxPath.Decode(path);
            // At least two points are needed to form a segment.
            if (pts.Count < 2) return;
            CxSawTrail.Spawn(p, pts);
            Sfx.Play("cx_saw", 0.85f, 1f, 0f);
        }

        /// <summary>
        /// The time the watch window closes, or -1 while idle.
        /// </summary>
        private float watchUntil = -1f;
    }

    // The trail itself: the recorded dash straight, a flat chainsaw band along it,
    // sawing chrome blades under it, and a shred of damage the whole time it lives.
    public class CxSawTrail : MonoBehaviour
    {
        private Player owner;
        private bool isOwner;
        private List<Vector2> pts;
        private float life;
        private float age;
        private float width;
        private float tickTimer;
        private float tickDamage;

        private readonly List<SpriteRenderer> bands = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> saws = new List<SpriteRenderer>();
        private readonly List<Vector2> sawAt = new List<Vector2>();

        internal static void Spawn(Player p, List<Vector2> pts)
        {
            GameObject go = new GameObject("XV_CxSawTrail");
            CxTransient.Add(go);
            CxSawTrail trail = go.AddComponent<CxSawTrail>();
            trail.owner = p;
            trail.pts = pts;
            trail.life = Mathf.Clamp(CxCfg.CdSeconds.Value, 0.2f, 4f);
            trail.width = Mathf.Clamp(CxCfg.CdWidth.Value, 0.3f, 4f);
            // isOwner is fixed at spawn and decides whether this copy deals damage.
            trail.isOwner = Players.IsLocal(p.data);

            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // Each segment gets one band stretched between its two endpoints.
                SpriteRenderer band = CxDraw.Make("CdBand", CxSprites.SolidBeam, CxColors.A(CxColors.SawOrange, 0.35f), 13);
                Fx.Stretch(band, pts[i], pts[i + 1], trail.width);
                trail.bands.Add(band);
            }

            float total = CxPath.Length(pts);
            // There is about one blade per 1.3 units, clamped to 2–14. For example, a length of
            // 6.5 gives 5 blades at 0.65, 1.95, 3.25 and so on.
            int count = Mathf.Clamp(Mathf.RoundToInt(total / 1.3f), 2, 14);
            for (int i = 0; i < count; i++)
            {
                Vector2 at = PointAt(pts, total * (i + 0.5f) / count);
                trail.sawAt.Add(at);
                SpriteRenderer s = CxDraw.Make("CdSaw", CxSprites.Saw, CxColors.Chrome, 15);
                s.transform.position = at;
                s.transform.localScale = new Vector3(trail.width, trail.width, 1f);
                trail.saws.Add(s);
            }

            // Only the technique's owner deals the shred; everyone sees the same blades.
            if (trail.isOwner)
            {
                float scale = CxNet.Scale(p);
                trail.tickDamage = Mathf.Max(0f, CxCfg.CdTickDamage.Value) * scale;
                float instant = Mathf.Max(0f, CxCfg.CdRipDamage.Value) * scale;
                // The first shred deals the rip damage plus one tick; the timer then waits one
                // interval for the next tick.
                trail.Shred(instant + trail.tickDamage);
                trail.tickTimer = Mathf.Max(0.05f, CxCfg.CdTickInterval.Value);
            }
        }

        private static Vector2 PointAt(List<Vector2> pts, float d)
        {
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                float len = Vector2.Distance(pts[i], pts[i + 1]);
                // The walk subtracts each segment's length until the distance falls inside a
                // segment. The last segment takes any overshoot, clamped to its end, and a
                // zero-length segment returns its start.
                if (d <= len || i + 2 == pts.Count)
                    return Vector2.Lerp(pts[i], pts[i + 1], len > 0.0001f ? Mathf.Clamp01(d / len) : 0f);
                d -= len;
            }
            return pts[pts.Count - 1];
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (age >= life) { Destroy(gameObject); return; }

            // Fade out over the last 0.3s.
            float fade = Mathf.Clamp01((life - age) / 0.3f);
            // The trail fades out over its last 0.3 s.
            for (int i = 0; i < saws.Count; i++)
            {
                SpriteRenderer s = saws[i];
                if (s == null) continue;
                // Each blade sits on the line but saws side to side across it.
                s.transform.rotation = Quaternion.Euler(0f, 0f, -age * 1500f - i * 23f);
                // The jitter is rerolled around the fixed sawAt point each frame, so blades shake
                // without drifting.
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.06f;
                s.transform.position = sawAt[i] + jitter;
                s.color = CxColors.A(CxColors.Chrome, fade);
            }
            foreach (SpriteRenderer band in bands)
            {
                if (band != null) band.color = CxColors.A(CxColors.SawOrange,
                                                          (0.28f + 0.1f * Mathf.Sin(age * 50f)) * fade);
            }
            // About half of the frames throw one spark from a random blade.
            if (UnityEngine.Random.value < 0.5f && sawAt.Count > 0)
            {
                Fx.Spark(sawAt[UnityEngine.Random.Range(0, sawAt.Count)],
                         UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(6f, 14f),
                         0.1f, CxColors.SawOrange, 0.2f, 17);
            }

            // The chainsaw eats bullets it passes over.
            foreach (Bullets.Entry e in Bullets.All())
            {
                if (e.Go == null || !Bullets.IsEnemyOf(e, owner)) continue;
                // Every client erases enemy bullets within half the width of the path.
                if (CxAim.DistToPath(e.Go.transform.position, pts) > width * 0.5f) continue;
                Bullets.Erase(e, CxColors.SawOrange);
            }

            // Damage ticks only on the owner's copy.
            if (!isOwner || owner == null) return;
            tickTimer -= dt;
            if (tickTimer > 0f) return;
            // Adding the interval instead of setting it keeps the cadence after frame overshoot.
            // For example, with an interval of 0.25 a timer at -0.02 becomes 0.23.
            tickTimer += Mathf.Max(0.05f, CxCfg.CdTickInterval.Value);
            Shred(tickDamage);
        }

        // Damage everyone inside the path's width. Only the owner's client calls this.
        private void Shred(float damage)
        {
            if (owner == null || damage <= 0f) return;
            foreach (Player e in CxNet.Enemies(owner))
            {
                // The reach is half the width plus the target's body radius.
                if (CxAim.DistToPath(e.transform.position, pts) > width * 0.5f + Players.Radius(e)) continue;
                // Shred hits carry no knockback.
                CxNet.Hit(owner, e, Vector2.up, damage, Vector2.zero, 0.4f);
                Fx.Sparks(e.transform.position, Vector2.up, 180f, 6, 6f, 14f, CxColors.SawOrange, 0.2f, 0.12f);
            }
        }

        private void OnDestroy()
        {
            // Bands and blades are separate objects and must be destroyed along with the trail.
            foreach (SpriteRenderer b in bands) if (b != null) Destroy(b.gameObject);
            foreach (SpriteRenderer s in saws) if (s != null) Destroy(s.gameObject);
        }
    }
}
