using UnityEngine;
using System;
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // ---------------------------------------------------------------------
    //  Stop Bullets.
    //  When an enemy bullet is about to reach the caster, raises a field
    //  that freezes enemy bullets inside a cone in front of the caster
    //  (radius grows with extra copies). They hang for [StopHold] seconds,
    //  then drop and are destroyed. The freeze writes
    //  SimulatedObject.simulationSpeed through a cached reflection field,
    //  so it runs on every machine once the field is raised.
    //  The field also has a Bullet Time mode that shows a bubble around
    //  the caster and, on release, beams the frozen bullets at the nearest
    //  enemy for damage. Enemy bullets only, never the caster's own.
    // ---------------------------------------------------------------------
    public class MxStop : Technique
    {
        private float readyAt;
        private SpriteRenderer chip;

        internal static void ClearAll()
        {
            foreach (MxStop s in FindObjectsOfType<MxStop>()) s.readyAt = 0f;
            // Releases every active field's bullets, not only cooldowns.
            foreach (MxStopField f in FindObjectsOfType<MxStopField>()) f.DropAll();
        }

        /// <summary>
        /// Freeze radius: base plus one step per extra card copy.
        /// </summary>
        internal static float RadiusFor(Player p)
        {
            // Radius is at least 1. For example, a base of 3, 1.5 per copy and 3 copies gives 3 +
            // 1.5 * 2 = 6.
            return Mathf.Max(1f, MxConfig.StopRadius.Value
                                 + Mathf.Max(0f, MxConfig.StopStackRadius.Value) * (MxStack.Copies(p, "Stop Bullets", MxConfig.StopMax.Value) - 1));
        }

        internal static float CooldownFor(Player p)
        {
            return MxConfig.StopCooldown.Value * MxStack.Pow(p, "Stop Bullets", MxConfig.StopMax.Value, MxConfig.StopStackCd.Value);
        }

        private void Update()
        {
            bool lockBt = MxStack.BulletTime(player);
            ShowChip(!lockBt && Alive && Time.time >= readyAt && BodyVisibility.Visible(player));
            // The chip is still updated on every machine. Only the owning client detects incoming
            // bullets and fires.
            if (lockBt || !IsLocal || !Alive || Time.time < readyAt) return;
            if (Detect(out Vector2 dir)) Fire(dir);
        }

        private bool Detect(out Vector2 dir)
        {
            dir = Vector2.zero;
            Vector2 pos = transform.position;
            // The trigger tube is the body radius plus 0.9. Its width is separate from the freeze
            // radius.
            float coneR = Players.Radius(player) + 0.9f;
            float react = Mathf.Clamp(MxConfig.StopReaction.Value, 0.05f, 2f);
            foreach (Bullets.Entry e in Bullets.AllNoCopy())
            {
                if (e.Go == null || e.Move == null || !Bullets.IsEnemyOf(e, player)) continue;
                if (e.Go.GetComponent<MxFrozen>() != null) continue;
                Vector2 bp = e.Go.transform.position, vel = e.Move.velocity;
                float speedSq = vel.sqrMagnitude;
                // Bullets slower than 1 unit/s are ignored. This also keeps the later division by
                // speedSq away from zero.
                if (speedSq < 1f) continue;
                Vector2 to = pos - bp;
                // Bullets further than 30 units away are skipped (900 is 30 squared).
                if (to.sqrMagnitude > 900f) continue;
                // ahead is the time in seconds until the bullet is closest to the caster. A
                // negative value means it is moving away. For example, 6 units at 20 units/s gives
                // 0.3 s.
                float ahead = Vector2.Dot(to, vel) / speedSq;
                // Only bullets reaching their closest point within the reaction window, clamped to
                // 0.05–2 s, are counted.
                if (ahead < 0f || ahead > react) continue;
                Vector2 closest = bp + vel * ahead;
                if ((closest - pos).sqrMagnitude > coneR * coneR) continue;
                // Aims the field at the bullet. If the bullet is almost on top of the caster, it
                // faces the bullet's incoming direction instead.
                dir = (bp - pos).sqrMagnitude > 0.01f ? (bp - pos).normalized : -vel.normalized;
                return true;
            }
            return false;
        }

        private void Fire(Vector2 dir)
        {
            float hold = Mathf.Max(0.2f, MxConfig.StopHold.Value);
            RPCA_MxStop(player.playerID, dir.x, dir.y, hold);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(MxStop), nameof(RPCA_MxStop), player.playerID, dir.x, dir.y, hold);
            MxLog.First("stop", "Stop Bullets fired for the first time (" + hold.ToString("0.0") + "s hold).");
        }

        [UnboundRPC]
        public static void RPCA_MxStop(int playerID, float dx, float dy, float hold)
        {
            Player player = Players.ById(playerID);
            // A dead caster on the receiving machine raises no field.
            if (player == null || player.data == null || player.data.dead) return;
            MxStop s = player.GetComponent<MxStop>();
            // The cooldown covers at least the hold, so a new field cannot replace one that is
            // still holding.
            if (s != null) s.readyAt = Time.time + Mathf.Max(hold, CooldownFor(player));
            MxStopField.Raise(player, new Vector2(dx, dy), hold, RadiusFor(player), MxConfig.StopCone.Value, false);
        }

        // -- ready chip: shown above the caster while the catch is ready ----
        private void ShowChip(bool on)
        {
            if (!on) { if (chip != null) chip.enabled = false; return; }
            if (chip == null) chip = Fx.MakeSprite("XV_MxStopChip", MxSprites.Halt, Color.white, 28);
            chip.enabled = true;
            float scale = Mathf.Abs(transform.lossyScale.x);
            chip.transform.position = transform.position
                                      + new Vector3(0f, 1.25f * scale + 0.05f * Mathf.Sin(Time.time * 3f), 0f);
            float size = 0.38f * scale;
            chip.transform.localScale = new Vector3(size, size, 1f);
            chip.color = MxColors.A(MxColors.Green, 0.65f + 0.2f * Mathf.Sin(Time.time * 5f));
        }

        private void OnDisable() { if (chip != null) chip.enabled = false; }

        private void OnDestroy() { if (chip != null) Destroy(chip.gameObject); }
    }

    /// <summary>Marks a bullet whose sim speed is pinned at zero by a field.</summary>
    public class MxFrozen : MonoBehaviour
    {
        internal MoveTransform Move;
        internal Behaviour Trail;        // RayCast trail kept off while frozen
        internal float NextRipple;
        internal bool TrailWasOn;
        /// <summary>
        /// The sim speed read at freeze time, put back if the field is destroyed before it drops.
        /// </summary>
        internal float BaseSim = 1f;     // restored if the field is destroyed without dropping
    }

    /// <summary>
    /// The raised "stop" palm in front of the caster while the freeze holds.
    /// Ordinary Stop lasts [StopHold] and then drops what it caught; the
    /// Bullet Time mode shows a bubble instead and on release beams the
    /// caught bullets at the nearest enemy. A dead or deactivated caster
    /// drops the field immediately.
    /// </summary>
    public class MxStopField : MonoBehaviour
    {
        private static readonly Dictionary<int, MxStopField> ByPlayer = new Dictionary<int, MxStopField>();

        private readonly List<MxFrozen> frozen = new List<MxFrozen>();
        private Player owner;
        private Vector2 dir;
        private float life;
        private float age;
        private float radius;
        private float cosHalf;
        private SpriteRenderer halo;
        private SpriteRenderer palm;
        private float nextWave;
        private bool dropped;
        private bool bulletTime;

        internal static void Raise(Player p, Vector2 dir, float seconds, float radius, float coneDeg, bool bulletTime)
        {
            // One field per player. A new raise drops the old field's bullets first, and does not
            // hand them over.
            if (ByPlayer.TryGetValue(p.playerID, out MxStopField old) && old != null) old.DropAll();
            MxStopField f = new GameObject("XV_MxStopField").AddComponent<MxStopField>();
            f.owner = p;
            f.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
            f.life = seconds;
            f.radius = Mathf.Max(1f, radius);
            f.bulletTime = bulletTime;
            // cosHalf is the cosine of half the cone. 90° gives cos 45° ≈ 0.707. 360° gives -1,
            // which lets every direction pass.
            f.cosHalf = Mathf.Cos(Mathf.Clamp(coneDeg, 10f, 360f) * 0.5f * Mathf.Deg2Rad);
            f.halo = Fx.MakeSprite("XV_MxStopHalo", Visuals.GlowSprite, MxColors.A(MxColors.Green, 0f), 12);
            f.palm = Fx.MakeSprite("XV_MxStopPalm", MxSprites.Halt, MxColors.A(Color.white, 0f), 20);
            ByPlayer[p.playerID] = f;
            Sfx.Play("mx_freeze", 0.9f);
            if (BodyVisibility.Visible(p))
            {
                Vector2 snap = (Vector2)p.transform.position + f.dir * 1.1f;
                MxFx.Ripple(snap, 4f, MxColors.A(MxColors.Pale, 0.9f), 0.4f);
                Fx.Flash(snap, 2.5f, MxColors.A(MxColors.Green, 0.8f), 0.2f);
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            bool ownerAlive = owner != null && owner.data != null && !owner.data.dead && owner.gameObject.activeInHierarchy;
            if (!ownerAlive || age >= life)
            {
                // In Bullet Time, timing out also counts as a release. A dead caster's bullets are
                // just dropped.
                if (ownerAlive && bulletTime) ReturnFire(); // expiry is a release too
                DropAll();
                return;
            }
            Vector2 pos = owner.transform.position;
            float ownerR = Players.Radius(owner);

            // Catch: everything close around the caster, plus bullets within
            // the cone out to the field radius, measured from the caster.
            foreach (Bullets.Entry e in Bullets.AllNoCopy())
            {
                if (e.Go == null || e.Move == null || !Bullets.IsEnemyOf(e, owner)) continue;
                // A bullet already held by any field is never frozen again.
                if (e.Go.GetComponent<MxFrozen>() != null) continue;
                Vector2 off = (Vector2)e.Go.transform.position - pos;
                float dist = off.magnitude;
                if (dist > radius) continue;
                // Inside the body radius plus 1.2, bullets freeze from any direction. Beyond that,
                // only bullets inside the cone are caught.
                if (dist >= ownerR + 1.2f && Vector2.Dot(off / Mathf.Max(0.001f, dist), dir) < cosHalf) continue;
                Freeze(e);
            }

            // Hold them: re-drive the sim speed to zero every frame.
            for (int i = frozen.Count - 1; i >= 0; i--)
            {
                MxFrozen f = frozen[i];
                if (f == null || f.Move == null) { frozen.RemoveAt(i); continue; }
                if (MxNet.SimSpeedField != null) MxNet.SimSpeedField.SetValue(f.Move, 0f);
                if (Time.time >= f.NextRipple)
                {
                    f.NextRipple = Time.time + 0.35f;
                    Fx.Ring(f.transform.position, 0.2f, 1.1f, MxColors.A(MxColors.Pale, 0.6f), 0.35f);
                }
            }

            // Show the effect only for viewers who can actually see the
            // caster; the freeze itself never stops for camouflage.
            bool vis = BodyVisibility.Visible(owner);
            // Opens over 0.12 s and fades over the last 0.25 s of life.
            float open = Mathf.Clamp01(age / 0.12f);
            float closing = Mathf.Clamp01((life - age) / 0.25f);
            // Bullet Time draws the bubble and returns, leaving the palm hidden.
            if (bulletTime) { DrawBubble(pos, vis, open, closing); return; }
            Vector2 c = pos + dir * (ownerR + 0.5f);
            halo.enabled = vis;
            palm.enabled = vis;
            halo.transform.position = (Vector3)(c + dir * radius * 0.35f);
            halo.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            halo.transform.localScale = new Vector3(radius * 0.9f * open, radius * 1.4f * open, 1f);
            halo.color = MxColors.A(MxColors.Green, 0.12f * closing);

            palm.transform.position = (Vector3)c;
            palm.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
            float s = 0.9f * open * (1f + 0.05f * Mathf.Sin(age * 20f));
            palm.transform.localScale = new Vector3(s, s, 1f);
            palm.color = MxColors.A(MxColors.Pale, 0.85f * closing);

            if (vis && Time.time >= nextWave)
            {
                nextWave = Time.time + 0.3f;
                Fx.Ring(c + dir * 0.4f, 0.3f, radius * 0.8f, MxColors.A(MxColors.Green, 0.35f * closing), 0.45f);
            }
        }

        /// <summary>
        /// The Bullet Time bubble: a halo around the body instead of the
        /// directional palm, with glyphs drifting down through it.
        /// </summary>
        private void DrawBubble(Vector2 pos, bool vis, float open, float closing)
        {
            halo.enabled = vis;
            palm.enabled = false;
            halo.transform.position = (Vector3)pos;
            halo.transform.rotation = Quaternion.identity;
            float d = radius * 2f * open;
            halo.transform.localScale = new Vector3(d, d, 1f);
            halo.color = MxColors.A(MxColors.Green, 0.10f * closing);
            if (vis && Time.time >= nextWave)
            {
                nextWave = Time.time + 0.35f;
                Fx.Ring(pos, radius * 0.3f, radius * 2f, MxColors.A(MxColors.Pale, 0.3f * closing), 0.6f);
                MxFx.Glyph(pos + UnityEngine.Random.insideUnitCircle * radius * 0.8f,
                    Vector2.down * 1.5f, 0.3f, MxColors.A(MxColors.Green, 0.7f), 0.7f, 0f);
            }
        }

        /// <summary>
        /// Release: each frozen bullet beams at the nearest enemy and is
        /// destroyed; the local owner then deals [BtReturnDamage] per bullet,
        /// counting at most [BtMaxReturned] bullets.
        /// </summary>
        private void ReturnFire()
        {
            Player target = null;
            float best = float.MaxValue;
            Vector2 pos = owner.transform.position;
            foreach (Player p in MxNet.Enemies(owner))
            {
                float d = ((Vector2)p.transform.position - pos).sqrMagnitude;
                if (d < best) { best = d; target = p; }
            }
            int count = 0;
            foreach (MxFrozen f in frozen) if (f != null) count++;
            // With no enemy or no frozen bullets, the bullets are left for DropAll to drop rather
            // than beamed.
            if (target == null || count == 0) { return; }
            Vector2 at = target.transform.position;
            foreach (MxFrozen f in frozen)
            {
                if (f == null) continue;
                Vector2 from = f.transform.position;
                Fx.Beam(from, at, 0.1f, MxColors.A(MxColors.Pale, 0.85f), 0.18f);
                Fx.Beam(from, at, 0.3f, MxColors.A(MxColors.Green, 0.3f), 0.22f);
                MxFx.Ripple(from, 1.2f, MxColors.A(MxColors.Pale, 0.8f), 0.25f);
                Destroy(f.gameObject);
            }
            frozen.Clear();
            Fx.Flash(at, 2.4f, MxColors.A(MxColors.Green, 0.8f), 0.2f);
            MxFx.CodeBurst(at, 10, 1f, MxColors.A(MxColors.Green, 0.95f), 0.6f, 0.3f);
            Sfx.Play("mx_zap", 0.8f, 0.8f);
            // Every machine shows the beams, but only the owner deals damage, so each hit is
            // applied once.
            if (!Players.IsLocal(owner.data)) return;
            // Damage counts at most BtMaxReturned bullets. For example, 7 bullets with a cap of 5
            // at 10 damage each gives 50.
            float dmg = Mathf.Min(count, Mathf.Max(0, MxConfig.BtMaxReturned.Value))
                        * Mathf.Max(0f, MxConfig.BtReturnDamage.Value);
            if (dmg > 0f) Technique.HitAnyone(target, owner, at - pos, dmg, 0f, 0.3f);
            MxLog.First("bullettime_return", "Bullet Time hurled " + count +
                                 " frozen bullets back (" + dmg.ToString("0") + " damage).");
        }

        private void Freeze(Bullets.Entry b)
        {
            MxFrozen f = b.Go.AddComponent<MxFrozen>();
            f.Move = b.Move;
            // The original speed is read before it is zeroed, so OnDestroy can restore it.
            f.BaseSim = MxNet.SimSpeedField != null ? (float)MxNet.SimSpeedField.GetValue(b.Move) : 1f;
            RayCastTrail tr = b.Go.GetComponent<RayCastTrail>();
            // The trail is turned off while frozen and its previous state saved for a restore.
            if (tr != null) { f.Trail = tr; f.TrailWasOn = tr.enabled; tr.enabled = false; }
            if (MxNet.SimSpeedField != null) MxNet.SimSpeedField.SetValue(b.Move, 0f);
            frozen.Add(f);
            MxLog.First("freeze", "Stop Bullets froze an enemy bullet for the first time.");
            MxFx.Ripple((Vector2)b.Go.transform.position, 1.4f, MxColors.A(MxColors.Pale, 0.9f), 0.3f);
        }

        internal void DropAll()
        {
            // Guards against a second call, for example from Raise and then Update in the same
            // frame.
            if (dropped) return;
            dropped = true;
            bool any = false;
            foreach (MxFrozen f in frozen)
            {
                if (f == null) continue;
                any = true;
                Vector2 p = f.transform.position;
                Vector2 v = f.Move != null ? f.Move.velocity : Vector2.right;
                MxFx.DropSlug(p, v.sqrMagnitude > 0.01f ? v.normalized : Vector2.right, 0.55f);
                Destroy(f.gameObject);
            }
            frozen.Clear();
            if (any) Sfx.Play("mx_drop", 0.7f);
            // Only clears the registry entry if it still points at this field, so a newer field
            // for the same player stays registered.
            if (owner != null && ByPlayer.TryGetValue(owner.playerID, out MxStopField cur) && cur == this)
                ByPlayer.Remove(owner.playerID);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // When a field is destroyed without dropping, its bullets are released: speed and
            // trail are restored and only the marker is removed.
            if (!dropped) // destroyed without dropping: release the bullets
                foreach (MxFrozen f in frozen)
                    if (f != null)
                    {
                        if (f.Move != null && MxNet.SimSpeedField != null) MxNet.SimSpeedField.SetValue(f.Move, f.BaseSim);
                        if (f.Trail != null) f.Trail.enabled = f.TrailWasOn;
                        Destroy(f);
                    }
            if (halo != null) Destroy(halo.gameObject);
            if (palm != null) Destroy(palm.gameObject);
        }
    }
}
