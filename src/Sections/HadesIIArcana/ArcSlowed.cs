/*
 * Slows enemy bullets inside time bubbles and tracks the bubbles for enemy slowdown.
 * ArcTimeBubble.Broadcast runs ArcRpcBubble locally and, when networked, on the other clients, so
 * each client builds its own bubble. Each frame a bubble centred on its owner scans all bullets. A
 * bullet entering for the first time gets an ArcSlowed that records its base simulationSpeed; the
 * bubble then joins that record's Holders and Apply recomputes the speed. Leaving the radius or
 * the bubble ending removes it from Holders and re-applies. The static Active list backs SlowAt
 * and ClearAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;

namespace CrossverseCards.Sections.HadesIIArcana
{
    /// <summary>
    /// Bullets inside any caster's time bubble: Move.simulationSpeed multiplied down by the
    /// slowest bubble holding the bullet. Once no bubble holds it, the bullet gets its
    /// recorded base speed back.
    /// </summary>
    public class ArcSlowed : MonoBehaviour
    {
        /// <summary>
        /// Assigned once when the record is created, by the bubble that first catches the bullet.
        /// </summary>
        internal MoveTransform Move;
        // every bubble currently holding this bullet
        internal readonly HashSet<ArcTimeBubble> Holders = new HashSet<ArcTimeBubble>();
        /// <summary>
        /// The bullet's simulationSpeed from before any bubble touched it; every Apply derives from
        /// it, so overlapping bubbles never compound.
        /// </summary>
        internal float BaseSim = 1f;
        /// <summary>
        /// Null if the field can't be found, in which case Apply does nothing and new records start
        /// from 1.
        /// </summary>
        internal static readonly FieldInfo SimSpeedField = AccessTools.Field(typeof(MoveTransform), "simulationSpeed");

        internal void Apply()
        {
            // Without the field or the bullet's mover there is nothing to write.
            if (Move == null || SimSpeedField == null) return;
            float best = 1f;
            // The lowest BulletSpeed among holders wins. For example, with BaseSim 1 and holders
            // at 0.25 and 0.5 the bullet runs at 0.25. When the 0.25 bubble lets go it runs at
            // 0.5, and with no holders it is back at 1.
            foreach (ArcTimeBubble h in Holders) if (h != null && h.BulletSpeed < best) best = h.BulletSpeed;
            // If every holder has turned null, best stays 1 and the bullet already runs at its
            // base speed.
            SimSpeedField.SetValue(Move, Holders.Count > 0 ? BaseSim * best : BaseSim);
        }
    }

    /// <summary>
    /// The bubble: a soft violet disc with a slowly rotating clock face, lasting `seconds`:
    /// every frame it slows enemy bullets inside (mult BulletSpeed). Enemies inside get the
    /// bubble's enemy slow through SlowAt — the strongest overlapping bubble wins.
    /// </summary>
    public class ArcTimeBubble : MonoBehaviour
    {
        private Player owner;
        private float life;
        private float age;
        private float radius;
        private float enemySlow;
        /// <summary>
        /// Multiplier for bullets inside this bubble, from 0.02 to 1; ArcSlowed.Apply reads it from
        /// every holder.
        /// </summary>
        internal float BulletSpeed = 0.25f;
        /// <summary>
        /// Records this bubble joined, so End and OnDestroy can release each one.
        /// </summary>
        private readonly List<ArcSlowed> held = new List<ArcSlowed>();
        private SpriteRenderer disc;
        private SpriteRenderer clock;
        private SpriteRenderer rim;
        private float nextMote;
        /// <summary>
        /// Live bubbles from all owners, shared across the process.
        /// </summary>
        private static readonly List<ArcTimeBubble> Active = new List<ArcTimeBubble>();

        internal static void Broadcast(Player p, float seconds, float radius)
        {
            // The same clamps are applied again in ArcRpcBubble, so remote clients never rely on
            // the sender's clamping.
            float speed = Mathf.Clamp(ArcCfg.SoBulletSpeed.Value, 0.02f, 1f);
            float slow = Mathf.Clamp01(ArcCfg.SoEnemySlow.Value);
            ArcRpcBubble(p.playerID, seconds, radius, speed, slow);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ArcTimeBubble), nameof(ArcRpcBubble),
                    p.playerID, seconds, radius, speed, slow);
        }

        [UnboundRPC]
        public static void ArcRpcBubble(int playerID, float seconds, float radius, float bulletSpeed, float enemySlow)
        {
            try
            {
                Player p = Util.Players.ById(playerID);
                if (p == null || p.data == null || p.data.dead) return;
                // Keeps one bubble per owner: a new cast ends the old one. ToArray is needed
                // because End removes entries from Active.
                foreach (ArcTimeBubble old in Active.ToArray())
                    if (old != null && old.owner == p) old.End();
                ArcTimeBubble b = new GameObject("XV_ArcTimeBubble").AddComponent<ArcTimeBubble>();
                // Floors of 0.2 s life and 0.5 radius, whatever is received.
                b.owner = p; b.life = Mathf.Max(0.2f, seconds);
                b.radius = Mathf.Max(0.5f, radius);
                b.BulletSpeed = Mathf.Clamp(bulletSpeed, 0.02f, 1f);
                b.enemySlow = Mathf.Clamp01(enemySlow);
                Active.Add(b);
                // every enemy gets its status display ready
                if (PlayerManager.instance != null)
                    foreach (Player o in PlayerManager.instance.players)
                        if (Arc.IsEnemy(p, o)) ArcStatusFx.Ensure(o);
                Sfx.Play("arc_timeslow", 0.8f, 1f, 0f);
                if (BodyVisibility.Visible(p))
                {
                    Vector2 c = p.transform.position;
                    Fx.Ring(c, 0.5f, b.radius * 2f, ArcColors.A(ArcColors.Violet, 0.9f), 0.35f);
                    Fx.Flash(c, 3.5f, ArcColors.A(ArcColors.Silver, 0.7f), 0.2f);
                }
            }
            catch (Exception e)
            {
                ArcLog.Warn("Time bubble", e);
            }
        }

        // strongest enemy slow applying to a player
        internal static float SlowAt(Player p)
        {
            // The distance is measured to the owner's current position, because the bubble moves
            // with its owner. If two enemy bubbles of 0.3 and 0.5 both cover p, the result is 0.5.
            if (p == null || Active.Count == 0) return 0f;
            float best = 0f;
            Vector2 pos = p.transform.position;
            foreach (ArcTimeBubble b in Active)
            {
                if (b == null || b.owner == null || !Arc.IsEnemy(b.owner, p)) continue;
                if (Vector2.Distance(pos, b.owner.transform.position) > b.radius) continue;
                best = Mathf.Max(best, b.enemySlow);
            }
            return best;
        }

        // new round: all bubbles gone
        internal static void ClearAll()
        {
            foreach (ArcTimeBubble b in Active.ToArray()) if (b != null) b.End();
            Active.Clear();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Checked before any slowing, so a dead or expired bubble releases its bullets through
            // End that same frame.
            if (owner == null || owner.data == null || owner.data.dead || age >= life) { End(); return; }
            Vector2 c = owner.transform.position;
            SlowBullets(c);
            Draw(c);
        }

        private void SlowBullets(Vector2 c)
        {
            float r2 = radius * radius;
            foreach (Bullets.Entry e in Bullets.AllNoCopy())
            {
                if (e == null || e.Go == null || e.Move == null || !Bullets.IsEnemyOf(e, owner)) continue;
                ArcSlowed rec = e.Go.GetComponent<ArcSlowed>();
                // Comparing squared distance with radius squared avoids a square root for each
                // bullet.
                bool inside = ((Vector2)e.Go.transform.position - c).sqrMagnitude <= r2;
                if (inside)
                {
                    // Already held: skipping it keeps held from collecting duplicates.
                    if (rec != null && rec.Holders.Contains(this)) continue;
                    if (rec == null)
                    {
                        if (e.Go.GetComponent("MxFrozen") != null) continue;   // frozen: untouchable
                        rec = e.Go.AddComponent<ArcSlowed>();
                        rec.Move = e.Move;
                        // Read before the first slow, so BaseSim is the speed the bullet had on
                        // entering.
                        rec.BaseSim = ArcSlowed.SimSpeedField != null ? (float)ArcSlowed.SimSpeedField.GetValue(e.Move) : 1f;
                        // A near-zero base is replaced by 1, so releasing the bullet never
                        // restores a stalled speed.
                        if (rec.BaseSim <= 0.01f) rec.BaseSim = 1f;
                    }
                    rec.Holders.Add(this);
                    held.Add(rec);
                    rec.Apply();
                    ArcLog.Once("bubble_bullet", "A time bubble slowed an enemy bullet for the first time.");
                }
                else if (rec != null && rec.Holders.Remove(this))
                {
                    held.Remove(rec);
                    rec.Apply();
                }
            }
        }

        private void Draw(Vector2 c)
        {
            bool showB = BodyVisibility.Visible(owner);
            // hidden owner: hide the bubble too
            float fade = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((life - age) / 0.25f);
            if (!showB)
            {
                if (disc != null) disc.enabled = false;
                if (clock != null) clock.enabled = false;
                if (rim != null) rim.enabled = false;
                return;
            }
            if (disc == null) disc = Fx.MakeSprite("XV_ArcBubbleDisc", Visuals.GlowSprite, Color.white, 3, null);
            if (clock == null) clock = Fx.MakeSprite("XV_ArcBubbleClock", ArcSprites.Clock, Color.white, 4, null);
            if (rim == null) rim = Fx.MakeSprite("XV_ArcBubbleRim", Fx.RingSprite, Color.white, 5, null);
            disc.enabled = clock.enabled = rim.enabled = true;
            // The diameter shrinks to 85% of 2·radius as fade drops to 0.
            float d = radius * 2f * (0.85f + 0.15f * fade);
            disc.transform.position = clock.transform.position = rim.transform.position = c;
            disc.transform.localScale = new Vector3(d * 1.25f, d * 1.25f, 1f);
            disc.color = ArcColors.A(ArcColors.DeepViolet, 0.28f * fade);
            clock.transform.localScale = new Vector3(d, d, 1f);
            // Turns clockwise at 25° per second of age.
            clock.transform.rotation = Quaternion.Euler(0f, 0f, -age * 25f);
            clock.color = ArcColors.A(ArcColors.Violet, 0.45f * fade);
            rim.transform.localScale = new Vector3(d * 1.02f, d * 1.02f, 1f);
            rim.color = ArcColors.A(ArcColors.Silver, (0.5f + 0.2f * Mathf.Sin(age * 12f)) * fade);
            if (Time.time >= nextMote)
            {
                // A drifting star mote about every 0.06 s, at a random point inside the radius.
                nextMote = Time.time + 0.06f;
                Vector2 mp = c + UnityEngine.Random.insideUnitCircle * radius;
                Fx.Drift(Visuals.StarSprite, mp, UnityEngine.Random.insideUnitCircle * 0.4f,
                    UnityEngine.Random.Range(0.15f, 0.35f), ArcColors.A(ArcColors.Silver, 0.8f), 0.9f, 30f, 6);
            }
        }

        internal void End()
        {
            // Each released bullet re-applies, so it falls back to the next slowest holder or to
            // its base speed.
            foreach (ArcSlowed s in held) if (s != null) { s.Holders.Remove(this); s.Apply(); }
            held.Clear();
            Active.Remove(this);
            if (this != null && gameObject != null) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Repeats the release for destruction by any path. After End, held is already empty,
            // so only the list removal and sprite cleanup do work.
            foreach (ArcSlowed s in held) if (s != null) { s.Holders.Remove(this); s.Apply(); }
            held.Clear();
            Active.Remove(this);
            foreach (SpriteRenderer r in new SpriteRenderer[] { disc, clock, rim })
                if (r != null) Destroy(r.gameObject);
        }
    }
}
