/*
 * Implements four Arcana techniques and the helpers they use: a once-per-round cheat-death, a
 * crescent fired on Block, a blade dash on Block, and the trail and dash engine behind that dash.
 * The Block techniques act only on the local player's copy. They spread their effects through
 * UnboundRPC methods, which run on this client first and then on the others when networked.
 * Crescents register in a static Live list and deal damage only on the owner's client. ArcBlades
 * moves the body through ArcDasher.Begin, which writes PlayerVelocity's velocity through
 * ArcNet.VelocityField and needs Tick to be called from outside once per physics step. ClearAll
 * and StopAll empty the static crescent and dash collections.
 */
using System.Collections.Generic;
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesIIArcana
{
    // =====================================================================
    // THIS FILE: the Arcana techniques and their helpers.
    //
    //   ArcDeath            : the refunded charge.
    //   ArcStaff            : fires the crescent on Block.
    //   ArcCrescent         : the thrown crescent.
    //   ArcBlades / ArcTrail: how Sister Blades dashes and slashes.
    //   ArcDasher           : the dash engine.
    // =====================================================================

    /// <summary>
    /// DEATH ETERNAL: start each round with one charge. A lethal hit is
    /// cancelled instead: you keep a sliver of health and go untouchable
    /// for a moment.
    /// </summary>
    public class ArcDeath : ArcTechnique
    {
        protected override string[] Titles => new[] { "Death" };

        /// <summary>
        /// Cheat-deaths left this round. Intercept spends one per saved hit, and ResetRound sets it
        /// back to one.
        /// </summary>
        internal int Charges = 1;
        /// <summary>
        /// Time.time until which every nonzero hit is cancelled. Zero means no window is open.
        /// </summary>
        private float invulnerableUntil;
        /// <summary>
        /// Icon pulse strength. A save sets it to 1, and Update eases it back to 0 at 1.5 per
        /// second, so it fades in about two-thirds of a second.
        /// </summary>
        private float beat;
        private SpriteRenderer icon;

        internal bool Invulnerable => Time.time < invulnerableUntil;

        internal override void ResetRound(bool battleStart)
        {
            // Clearing the window keeps a save made late in one round from protecting the player
            // in the next.
            invulnerableUntil = 0f;
            // Back to one charge every round.
            Charges = 1;
        }

        /// <summary>
        /// Checks a wound the player is about to take. Returns false when the
        /// hit should be cancelled.
        /// </summary>
        internal bool Intercept(Vector2 damage, bool lethal, bool ignoreBlock)
        {
            // Without character data there is nothing to judge, so the hit goes through.
            if (data == null) return true;
            // This check runs before the lethal tests, so during the window every nonzero hit is
            // dropped, lethal or not, including follow-ups in the same burst.
            if (Invulnerable && damage != Vector2.zero) return false;

            // Only a lethal, nonzero hit on a living, playing character can spend a charge.
            // Everything else passes untouched.
            if (!lethal || data.dead || !data.isPlaying || damage == Vector2.zero) return true;
            // A held block takes its own hits, leave cheat-deaths for full hits.
            if (data.block != null && data.block.IsBlocking() && !ignoreBlock) return true;

            // Would this hit end the player?
            float after = data.health - damage.magnitude;
            // Example: 30 health against damage (20, 15) has magnitude 25, so after is 5 and the
            // hit passes. At 25 health, after is 0 and the save is considered.
            if (after > 0f) return true;

            if (Charges <= 0) return true;
            Charges--;

            // The window length comes from config, floored at zero so a negative setting opens no
            // window.
            invulnerableUntil = Time.time + Mathf.Max(0f, ArcCfg.DeInvuln.Value);
            // Health is set, not added. The max-health fraction is clamped to 1%..100% and the
            // result floored at 1. Example: max 100 with DeHealth 0.05 leaves 5 health, and
            // DeHealth 0 clamps to 0.01, leaving 1.
            data.health = Mathf.Max(1f, data.maxHealth
                * Mathf.Clamp(ArcCfg.DeHealth.Value, 0.01f, 1f));
            OnSave();
            // False tells the caller to drop this hit entirely.
            return false;
        }

        private void OnSave()
        {
            beat = 1f;
            ArcLog.Once("death", "Death cheated a lethal hit for the first time.");
            Sfx.Play("arc_death", 1f, 1f);
            // The sound always plays, but the visual burst is skipped while the body is hidden.
            if (player == null || !BodyVisibility.Visible(player)) return;
            Vector2 at = (Vector2)transform.position;
            // Effect sizes are multiples of the player's radius, so they follow body size.
            float r = Players.Radius(player);
            Fx.Flash(at, r * 8f, ArcColors.A(ArcColors.Violet, 0.85f), 0.30f);
            Fx.Ring(at, r, r * 8f, ArcColors.A(ArcColors.Silver, 0.95f), 0.45f);
            Fx.Ring(at, r, r * 5f, ArcColors.A(ArcColors.DeepViolet, 0.9f), 0.4f);
            Fx.Spawn(ArcSprites.Skull, at + Vector2.up * r * 2.4f, 0f, 1f, 2.6f,
                Color.white, 0.7f, 21);
            Fx.Spawn(ArcSprites.Crescent, at, 0f, r * 2f, r * 7f,
                ArcColors.A(ArcColors.Moon, 0.9f), 0.5f, 20);
            Fx.Sparks(at, Vector2.up, 140f, 22, 6f, 16f, ArcColors.Violet, 0.6f, 0.16f);
            Fx.Sparks(at, Vector2.up, 90f, 12, 5f, 12f, ArcColors.Silver, 0.5f, 0.12f);
            Fx.Shake(Vector2.up * 1.2f);
        }

        protected override void Update()
        {
            base.Update();
            if (data == null) return;

            beat = Mathf.MoveTowards(beat, 0f, Time.deltaTime * 1.5f);
            bool visible = player != null && BodyVisibility.Visible(player);
            // The skull shows while a charge is ready. It also shows during the invulnerability
            // window after the charge is spent, when it is drawn as a flickering shield.
            bool show = visible && Charges > 0 && !data.dead && data.isPlaying;
            bool shield = visible && Invulnerable;

            if (!show && !shield)
            {
                if (icon != null) icon.enabled = false;
                return;
            }
            // Created lazily on first need and then reused, only toggled on and off.
            if (icon == null)
                icon = Fx.MakeSprite("XV_ArcDeathIcon", ArcSprites.Skull, Color.white, 28);
            icon.enabled = true;

            // Offset and size follow the absolute x scale, so a mirrored or resized body keeps the
            // icon at the same relative spot.
            float scale = Mathf.Abs(transform.lossyScale.x);
            // The size breathes by about 7% and swells up to 80% larger right after a save while
            // beat decays.
            float size = 0.40f * scale
                          * (1f + 0.07f * Mathf.Sin(Time.time * 2.6f) + beat * 0.8f);
            icon.transform.position = transform.position
                                      + new Vector3(0.85f * scale, 1.30f * scale, 0);
            icon.transform.localScale = new Vector3(size, size, 1f);
            // In the shield state the alpha swings quickly between 0 and 1. Otherwise the icon is
            // a steady, nearly opaque white.
            icon.color = shield
                ? new Color(0.8f, 0.6f, 1f, 0.5f + 0.5f * Mathf.Sin(Time.time * 30f))
                : new Color(1f, 1f, 1f, 0.9f);
        }

        /// <summary>
        /// The icon is its own object, so disabling this component must hide it explicitly, and
        /// OnDestroy removes it.
        /// </summary>
        private void OnDisable() { if (icon != null) icon.enabled = false; }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (icon != null) Destroy(icon.gameObject);
        }
    }

    /// <summary>
    /// WITCH'S STAFF: on Block the staff fires one crescent in the aim
    /// direction. With Aspect of Circe the crescent is bigger and time is
    /// slowed around the player (see <see cref="ArcSorceress"/>).
    /// </summary>
    public class ArcStaff : ArcBlockTechnique
    {
        protected override string[] Titles => new[] { "Witch's Staff", "Aspect of Circe" };

        /// <summary>
        /// Time.time before which Block does nothing. ResetRound clears it so each round starts
        /// ready.
        /// </summary>
        private float readyAt;

        protected override void OnBlock()
        {
            // Only the local owner's copy fires and broadcasts. Other copies return here, so a
            // shot is not spawned twice.
            if (!IsLocal || !Alive || Time.time < readyAt) return;
            bool circe = Arc.Has(player, "Aspect of Circe");
            Vector2 aim = AimOwner();
            // Circe uses its own cooldown. Both cooldowns are floored at 0.3 seconds.
            readyAt = Time.time + Mathf.Max(0.3f, circe
                ? ArcCfg.CiCooldown.Value : ArcCfg.StCooldown.Value);
            // Spawns the crescent on this client and, when networked, on every other client from
            // the same origin and aim.
            ArcCrescent.Broadcast(player, (Vector2)transform.position, aim, circe);

            if (circe)
            {
                // Circe also bends time when she fires.
                ArcTimeBubble.Broadcast(player, ArcSorceress.Seconds(player), ArcSorceress.Radius(player));
                ArcLog.Once("circe", "Aspect of Circe fired for the first time (crescent + slowed time).");
            }
            else ArcLog.Once("staff", "Witch's Staff crescent fired for the first time.");
        }

        internal override void ResetRound(bool battleStart) { readyAt = 0f; }
    }

    /// <summary>
    /// One crescent wave. Every client sees it travel, but only the owner's
    /// copy deals the damage. The wave is two sprites: a crescent body
    /// behind a single glow sprite.
    /// </summary>
    public class ArcCrescent : MonoBehaviour
    {
        /// <summary>
        /// The player whose client alone applies damage. If it becomes null, the crescent ends
        /// quietly.
        /// </summary>
        private Player owner;
        private Vector2 pos, dir;
        /// <summary>
        /// travelled adds the full requested step each frame, even when a wall shortens the move.
        /// </summary>
        private float speed, range, width, travelled, age, nextGhost;
        private bool big;
        private SpriteRenderer sr, halo;
        /// <summary>
        /// Player IDs already cut by this crescent, so each enemy is struck at most once per wave.
        /// </summary>
        private readonly HashSet<int> hit = new HashSet<int>();
        /// <summary>
        /// Every crescent alive on this client, kept so ClearAll can remove them all.
        /// </summary>
        private static readonly List<ArcCrescent> Live = new List<ArcCrescent>();

        /// <summary>
        /// Calls the RPC body directly for this client, then sends it to the others, so every
        /// client builds its own copy.
        /// </summary>
        internal static void Broadcast(Player p, Vector2 from, Vector2 aim, bool big)
        {
            ArcRpcCrescent(p.playerID, from.x, from.y, aim.x, aim.y, big);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ArcCrescent), nameof(ArcRpcCrescent),
                    p.playerID, from.x, from.y, aim.x, aim.y, big);
        }

        [UnboundRPC]
        public static void ArcRpcCrescent(int playerID, float ox, float oy,
            float ax, float ay, bool big)
        {
            try
            {
                Player p = Players.ById(playerID);
                // An owner who is missing or already dead on arrival gets no crescent on this
                // client.
                if (p == null || p.data == null || p.data.dead) return;

                ArcCrescent c = new GameObject("XV_ArcCrescent").AddComponent<ArcCrescent>();
                c.owner = p;
                // A near-zero aim falls back to pointing right, so dir is always unit length.
                c.dir = new Vector2(ax, ay).sqrMagnitude > 1e-4f
                    ? new Vector2(ax, ay).normalized : Vector2.right;
                // Spawns a little ahead of the body.
                c.pos = Technique.Ahead(new Vector2(ox, oy), c.dir, 0.8f);
                c.big = big;
                c.speed = Mathf.Max(5f, ArcCfg.StSpeed.Value);
                // Big crescents go 15% farther. Their width multiplier is floored at 1, so a low
                // setting cannot make them narrower than a normal one.
                c.range = Mathf.Max(2f, ArcCfg.StRange.Value) * (big ? 1.15f : 1f);
                c.width = Mathf.Max(0.5f, ArcCfg.StWidth.Value)
                          * (big ? Mathf.Max(1f, ArcCfg.CiWidthMult.Value) : 1f);
                Live.Add(c);

                Sfx.Play("arc_staff", big ? 0.95f : 0.8f, big ? 0.9f : 1f);
                if (BodyVisibility.Visible(p))
                {
                    Vector2 at = (Vector2)p.transform.position;
                    Fx.Flash(at + c.dir * 0.9f, big ? 3.2f : 2.4f,
                        ArcColors.A(ArcColors.Violet, 0.8f), 0.18f);
                    Fx.Ring(at + c.dir * 0.9f, 0.3f, big ? 2.8f : 2f,
                        ArcColors.A(ArcColors.Silver, 0.9f), 0.25f);
                }
            }
            catch (System.Exception e) { ArcLog.Warn("Crescent", e); }
        }

        internal static void ClearAll()
        {
            // Iterates over a copy because each crescent's OnDestroy also removes itself from
            // Live.
            foreach (ArcCrescent c in Live.ToArray()) if (c != null) Destroy(c.gameObject);
            Live.Clear();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (owner == null) { End(false); return; }

            Vector2 prev = pos;
            float step = speed * dt;

            // Wall first: the wave stops at the surface.
            float clear = Technique.CastTerrain(pos, dir, step + 0.35f, out Vector2 _);
            bool hitWall = clear < step + 0.35f;
            pos += dir * Mathf.Min(step, Mathf.Max(0f, clear - 0.35f));
            travelled += step;

            // Cut and Draw still run on the final frame, so an enemy between the old position and
            // the wall is still struck.
            Cut(prev);
            Draw();

            if (hitWall) { End(true); return; }
            if (travelled >= range) End(false);
        }

        private void Cut(Vector2 prev)
        {
            // Half the wave's width, laid perpendicular to its direction.
            Vector2 side = new Vector2(-dir.y, dir.x) * (width * 0.5f);
            Vector2 seg = pos - prev;
            float seg2 = seg.sqrMagnitude;
            // Every client runs hit detection and effects, but only the owner's client applies
            // damage, knockback and slow.
            bool mine = Players.IsLocal(owner.data);

            foreach (Player p in Arc.Enemies(owner))
            {
                if (hit.Contains(p.playerID)) continue;
                // Each enemy's radius gets 0.55 of padding.
                float r = Players.Radius(p) + 0.55f;
                Vector2 e = p.transform.position;
                // Distance from the body to the travelled SEGMENT, so a fast
                // wave cannot step over someone between frames.
                Vector2 near = seg2 > 1e-6f
                    ? prev + seg * Mathf.Clamp01(Vector2.Dot(e - prev, seg) / seg2) : pos;
                // The wave is a crossbar of full width centred at that point. An enemy within the
                // padded radius of the bar is cut.
                if (Bullets.DistanceToSegment(e, near - side, near + side) > r) continue;
                // Marked on every client before damage, so effects and damage happen only once per
                // enemy.
                hit.Add(p.playerID);

                Vector2 at = (Vector2)p.transform.position;
                Fx.Flash(at, 2.2f, ArcColors.A(ArcColors.Violet, 0.8f), 0.15f);
                Fx.Sparks(at, dir, 90f, 10, 6f, 16f, ArcColors.Silver, 0.25f, 0.1f);
                Sfx.Play("arc_cut", 0.6f, Random.Range(0.95f, 1.1f));

                if (!mine) continue;
                // Example: StDamage 20, Scale 1.5 and a big wave with CiDamageMult 1.4 give 20 ×
                // 1.5 × 1.4 = 42.
                float dmg = Mathf.Max(0f, ArcCfg.StDamage.Value) * Arc.Scale(owner)
                            * (big ? Mathf.Max(0f, ArcCfg.CiDamageMult.Value) : 1f);
                Arc.Hurt(p, owner, dmg, dir);
                float push = Mathf.Max(0f, ArcCfg.StPush.Value);
                // Knockback is skipped on a blocking target. It pushes along dir, tilted a quarter
                // upward before normalising.
                if (push > 0f && !Arc.Blocking(p))
                    ArcNet.Launch(p, (dir + Vector2.up * 0.25f).normalized * push, 0.25f);
                if (big)
                    ArcNet.Slow(p, Mathf.Max(0.1f, ArcCfg.CiSlowSeconds.Value),
                        Mathf.Clamp01(ArcCfg.CiSlow.Value));
                ArcLog.Once("crescent_hit", "A staff crescent cut an enemy for the first time.");
            }
        }

        private void Draw()
        {
            // The body and halo sprites are created on the first Draw and reused every frame
            // after.
            if (sr == null)
                sr = Fx.MakeSprite("XV_ArcCrescentBody", ArcSprites.Crescent,
                    Color.white, 20);
            if (halo == null)
                halo = Fx.MakeSprite("XV_ArcCrescentHalo", Visuals.GlowSprite,
                    Color.white, 19);

            float deg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            // The body grows from nothing to full size over the first 0.06 seconds.
            float grow = Mathf.Clamp01(age / 0.06f);
            float h = width * 0.5f * grow;
            sr.transform.position = pos;
            sr.transform.rotation = Quaternion.Euler(0, 0, deg);
            sr.transform.localScale = new Vector3(h, h, 1f);
            sr.color = big ? ArcColors.A(ArcColors.Rose, 1f) : Color.white;

            // Power aura, a wide soft glow behind the body.
            halo.transform.position = pos - dir * 0.2f;
            halo.transform.rotation = sr.transform.rotation;
            halo.transform.localScale = new Vector3(width * 0.9f, width * 1.3f, 1f);
            halo.color = ArcColors.A(big ? ArcColors.Rose : ArcColors.Violet, 0.4f);

            // Light trail behind it, a fading ghost on a short interval.
            if (Time.time >= nextGhost)
            {
                nextGhost = Time.time + 0.025f;
                Fx.Spawn(ArcSprites.Crescent, pos - dir * 0.3f, deg, h, h * 0.8f,
                    ArcColors.A(big ? ArcColors.Rose : ArcColors.Violet, 0.45f), 0.18f, 18);
                Fx.Drift(Visuals.StarSprite,
                    pos + new Vector2(-dir.y, dir.x) * Random.Range(-width, width) * 0.45f,
                    -dir * 3f, Random.Range(0.15f, 0.3f),
                    ArcColors.A(ArcColors.Silver, 0.9f), 0.35f, 90f, 18);
            }
        }

        /// <summary>
        /// Hitting a wall gives an impact flash with sparks thrown back. Running out of range
        /// leaves one fading crescent at the final spot.
        /// </summary>
        private void End(bool wall)
        {
            Live.Remove(this);
            if (wall)
            {
                Fx.Flash(pos, 2.4f, ArcColors.A(ArcColors.Silver, 0.8f), 0.16f);
                Fx.Sparks(pos, -dir, 140f, 10, 4f, 12f, ArcColors.Violet, 0.3f, 0.1f);
            }
            else
                Fx.Spawn(ArcSprites.Crescent, pos, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg,
                    width * 0.5f, width * 0.7f,
                    ArcColors.A(big ? ArcColors.Rose : ArcColors.Violet, 0.6f), 0.2f, 18);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Runs however the crescent is destroyed, so Live stays accurate and the body and halo
            // objects it made are removed.
            Live.Remove(this);
            if (sr != null) Destroy(sr.gameObject);
            if (halo != null) Destroy(halo.gameObject);
        }
    }

    /// <summary>
    /// SISTER BLADES: on Block, dash in the aim direction (or the facing
    /// side when not aiming), striking every enemy passed through. Hits
    /// from behind deal extra damage.
    /// </summary>
    public class ArcBlades : ArcBlockTechnique
    {
        protected override string[] Titles => new[] { "Sister Blades" };

        private float readyAt;
        /// <summary>
        /// IDs of enemies already slashed. It is cleared at each dash start, so one dash hits each
        /// enemy once.
        /// </summary>
        private readonly HashSet<int> slashed = new HashSet<int>();
        /// <summary>
        /// The end of the current slash window in Time.time. Enemy contact is checked only until
        /// then.
        /// </summary>
        private float dashUntil;
        private Vector2 dashDir;

        protected override void OnBlock()
        {
            // The local owner's copy alone starts the dash. A missing input object also stops it.
            if (!IsLocal || !Alive || Time.time < readyAt || data.input == null) return;

            // The aim direction, flattened when standing on the ground.
            Vector2 dir = AimOwner();
            // On the ground a downward aim component is dropped, so the dash runs along the floor.
            if (data.isGrounded && dir.y < 0f) dir.y = 0f;
            // If the remaining aim is shorter than 0.3, the dash goes straight left or right by
            // the sign of aim x. Zero counts as right.
            if (dir.sqrMagnitude < 0.09f)
                dir = new Vector2(AimOwner().x >= 0 ? 1f : -1f, 0);
            dir.Normalize();

            float dist = Mathf.Max(0.5f, ArcCfg.SbDistance.Value);
            float speed = Mathf.Max(5f, ArcCfg.SbSpeed.Value);
            // If ArcDasher refuses the dash, no cooldown is spent and nothing is broadcast.
            if (!ArcDasher.Begin(player, dir, dist, speed, "Sister Blades")) return;

            readyAt = Time.time + Mathf.Max(0.3f, ArcCfg.SbCooldown.Value);
            // Nominal travel time plus 0.12 seconds. Example: 6 units at speed 30 gives 0.2 + 0.12
            // = 0.32 seconds.
            float seconds = dist / speed + 0.12f;
            dashUntil = Time.time + seconds;
            dashDir = dir;
            slashed.Clear();

            // Shows the trail here and on the other clients.
            ArcRpcBladeDash(player.playerID, dir.x, dir.y, seconds);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ArcBlades),
                    nameof(ArcRpcBladeDash), player.playerID, dir.x, dir.y, seconds);
            ArcLog.Once("blades", "Sister Blades dash fired for the first time.");
        }

        protected override void Update()
        {
            base.Update();
            // Slash detection runs only on the local owner's client, and only during the dash
            // window.
            if (!IsLocal || Time.time > dashUntil || !Alive) return;
            Vector2 me = (Vector2)transform.position;
            float reach = Mathf.Max(0.3f, ArcCfg.SbReach.Value);

            foreach (Player p in Arc.Enemies(player))
            {
                if (slashed.Contains(p.playerID)) continue;
                float r = reach + Players.Radius(p);
                // Compares squared distances against reach plus the enemy's radius.
                if (((Vector2)p.transform.position - me).sqrMagnitude > r * r) continue;
                // Added before Slash, so an enemy still inside the reach next frame is not hit
                // again.
                slashed.Add(p.playerID);
                Slash(p);
            }
        }

        private void Slash(Player p)
        {
            Vector2 at = (Vector2)p.transform.position;
            Vector2 from = (Vector2)transform.position - at;
            // A backstab means the target's aim points away from the dasher. Example: the target
            // aims (1, 0) and the dasher is to its left, so from is (-1, 0), the dot is -1, below
            // -0.1, and it counts.
            bool back = from.sqrMagnitude > 1e-4f
                        && Vector2.Dot(Arc.AimOf(p), from.normalized) < -0.1f;

            // The backstab multiplier is floored at 1, so a hit from behind never does less than a
            // normal one.
            float dmg = Mathf.Max(0f, ArcCfg.SbDamage.Value) * Arc.Scale(player)
                        * (back ? Mathf.Max(1f, ArcCfg.SbBackstab.Value) : 1f);
            Arc.Hurt(p, player, dmg, dashDir);
            // A target that is not blocking is launched at a fixed 9 along the dash, tilted half a
            // unit upward.
            if (!Arc.Blocking(p))
                ArcNet.Launch(p, (dashDir + Vector2.up * 0.5f).normalized * 9f, 0.2f);

            // The slash visuals are sent to all clients. The damage was applied only here.
            ArcRpcBladeHit(at.x, at.y, dashDir.x, dashDir.y, back);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ArcBlades), nameof(ArcRpcBladeHit),
                    at.x, at.y, dashDir.x, dashDir.y, back);
            ArcLog.Once(back ? "blades_back" : "blades_hit",
                back ? "Sister Blades landed a backstab for the first time."
                     : "Sister Blades slashed an enemy for the first time.");
        }

        [UnboundRPC]
        public static void ArcRpcBladeDash(int playerID, float dx, float dy, float seconds)
        {
            Player p = Players.ById(playerID);
            // A dasher who is missing or dead on arrival gets no trail.
            if (p == null || p.data == null || p.data.dead) return;
            ArcTrail.Show(p, new Vector2(dx, dy), seconds);
        }

        [UnboundRPC]
        public static void ArcRpcBladeHit(float x, float y, float dx, float dy, bool back)
        {
            try
            {
                Vector2 at = new Vector2(x, y), dir = new Vector2(dx, dy);
                float deg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                // Two cuts, silver and teal, crossing the direction of the dash.
                Fx.Spawn(ArcSprites.Slash, at, deg + 35f, 1.2f, 3f,
                    ArcColors.A(ArcColors.Silver, 1f), 0.2f, 21);
                Fx.Spawn(ArcSprites.Slash, at, deg - 35f, 1.2f, 3f,
                    ArcColors.A(ArcColors.Teal, 1f), 0.24f, 21);
                Fx.Sparks(at, dir, 100f, 12, 6f, 16f, ArcColors.Silver, 0.25f, 0.1f);
                Sfx.Play("arc_slash", 0.75f, Random.Range(0.95f, 1.1f));

                // Backstabs add a glint, a ping and a screen shake on top of the two cuts.
                if (!back) return;
                ArcFx.Glint(at + Vector2.up * 0.4f, 2.6f);
                Sfx.Play("arc_ping", 0.7f, 1f);
                Fx.Shake(dir * 0.5f);
            }
            catch (System.Exception e) { ArcLog.Warn("Blade hit", e); }
        }

        internal override void ResetRound(bool battleStart)
        {
            // Clearing both timestamps lets the first Block of a round dash at once and stops a
            // leftover window from slashing.
            readyAt = 0f;
            dashUntil = 0f;
        }
    }

    /// <summary>
    /// The short-lived trail a blade dash leaves: a glow and two spinning
    /// blades, silver and teal, that follow the dasher. Everyone sees it,
    /// including the dasher.
    /// </summary>
    public class ArcTrail : MonoBehaviour
    {
        private Player player;
        private Vector2 dir;
        /// <summary>
        /// life is the total duration, age the time elapsed, and timer the countdown to the next
        /// spawn.
        /// </summary>
        private float life, age, timer;

        internal static void Show(Player p, Vector2 dir, float seconds)
        {
            if (p == null) return;
            ArcTrail t = new GameObject("XV_ArcTrail").AddComponent<ArcTrail>();
            t.player = p;
            t.dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.right;
            // The trail lasts at least 0.1 seconds, even for a very short dash.
            t.life = Mathf.Max(0.1f, seconds);
            // The sound plays even when the body is hidden. Only the visuals depend on visibility.
            Sfx.Play("arc_dash", 0.7f, Random.Range(0.95f, 1.08f));
            if (!BodyVisibility.Visible(p)) return;
            Vector2 at = (Vector2)p.transform.position;
            Fx.Flash(at, 2.6f, ArcColors.A(ArcColors.Teal, 0.7f), 0.16f);
            Fx.Sparks(at, -t.dir, 60f, 10, 6f, 14f, ArcColors.Silver, 0.3f, 0.1f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The trail removes itself once its life is over or the player is gone.
            if (player == null || age >= life) { Destroy(gameObject); return; }
            if (!BodyVisibility.Visible(player)) return;

            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // Spawns are throttled to one set every 0.022 seconds, whatever the frame rate.
            timer = 0.022f;

            // Scale is floored at 0.8, so a shrunken player still gets readable blades.
            float scale = Mathf.Max(0.8f, Mathf.Abs(player.transform.lossyScale.x));
            Vector2 pos = (Vector2)player.transform.position;
            // A soft body glow under both blades; each blade spins with age
            // so the blades read as rotating.
            Fx.Spawn(Visuals.GlowSprite, pos, 0f, 1.7f * scale, 1.0f * scale,
                ArcColors.A(ArcColors.Teal, 0.4f), 0.22f, 12);
            // The two blades sit 0.55 units to either side, perpendicular to the dash.
            Vector2 side = new Vector2(-dir.y, dir.x) * 0.55f * scale;
            // They spin at 1400 degrees per second, in opposite directions.
            float spin = age * 1400f;
            Fx.Spawn(ArcSprites.Blade, pos + side, spin, 0.9f * scale, 0.7f * scale,
                ArcColors.A(ArcColors.Silver, 0.85f), 0.14f, 14);
            Fx.Spawn(ArcSprites.Blade, pos - side, -spin, 0.9f * scale, 0.7f * scale,
                ArcColors.A(ArcColors.Teal, 0.85f), 0.14f, 14);
        }
    }

    /// <summary>
    /// Drives a dash by overwriting PlayerVelocity's velocity field once per
    /// physics step until the distance is covered, the time runs out or the
    /// player can no longer move.
    /// </summary>
    public class ArcDasher : MonoBehaviour
    {
        /// <summary>
        /// Active dashes, keyed by the PlayerVelocity each one drives. Begin writes an entry, and
        /// End removes only its own.
        /// </summary>
        internal static readonly Dictionary<PlayerVelocity, ArcDasher> Dashing =
            new Dictionary<PlayerVelocity, ArcDasher>();

        private CharacterData data;
        private PlayerVelocity vel;
        private Vector2 dir, start;
        private float left, timeLeft, speed, startedAt;
        /// <summary>
        /// Physics steps applied so far. Zero after 0.5 seconds makes Update warn and end the dash.
        /// </summary>
        private int ticks;
        /// <summary>
        /// Keeps the warning to once per component.
        /// </summary>
        private bool warned;
        private string who = "";

        internal bool IsDashing => vel != null && left > 0f;

        internal static bool Begin(Player p, Vector2 direction, float distance,
            float dashSpeed, string label)
        {
            // The dash needs the velocity field, so without it Begin refuses.
            if (p == null || p.data == null || p.data.playerVel == null
                || ArcNet.VelocityField == null) return false;
            if (direction.sqrMagnitude < 1e-4f) return false;

            // Each player reuses one dasher component, so a new dash replaces the old one.
            ArcDasher d = p.GetComponent<ArcDasher>() ?? p.gameObject.AddComponent<ArcDasher>();
            d.data = p.data;
            // End runs before the fields are overwritten, so the previous dash is logged and its
            // map entry dropped.
            d.End();
            d.dir = direction.normalized;
            d.speed = Mathf.Max(5f, dashSpeed);
            d.left = Mathf.Max(0.5f, distance);
            // A time budget a touch over the nominal trip, so slowdowns at the
            // end of the road do not cut the dash short.
            d.timeLeft = d.left / d.speed * 1.6f + 0.05f;
            d.vel = p.data.playerVel;
            d.start = (Vector2)p.transform.position;
            d.startedAt = Time.time;
            d.ticks = 0;
            d.who = label;
            Dashing[d.vel] = d;

            // Set the velocity right away too, not only on the next physics step.
            ArcNet.VelocityField.SetValue(d.vel, d.dir * d.speed);
            return true;
        }

        private void Update()
        {
            // Long enough for a fixed step to have fired at least once.
            if (vel != null && ticks == 0 && Time.time - startedAt > 0.5f)
            {
                if (!warned)
                {
                    warned = true;
                    Plugin.Log?.LogWarning("[HADES II ARCANA] A dash started but "
                        + "PlayerVelocity.FixedUpdate never ticked it: "
                        + "ArcDashPatch is not running.");
                }
                End();
            }
        }

        /// <summary>
        /// One physics step of the dash for this player. Ends the dash if the
        /// given velocity is not the one being driven.
        /// </summary>
        internal void Tick(PlayerVelocity pv)
        {
            // A velocity other than the one being driven ends this dash.
            if (pv == null || pv != vel || ArcNet.VelocityField == null)
            {
                End();
                return;
            }
            // The step is scaled by TimeHandler.timeScale, so slowed time slows the dash too.
            float dt = Time.fixedDeltaTime * Mathf.Max(0f, TimeHandler.timeScale);
            bool alive = data != null && !data.dead && data.isPlaying && !data.isStunned;

            if (left <= 0.001f || timeLeft <= 0f || !alive)
            {
                // Hand back what is left of the speed towards the top, and no
                // more, so a dash never turns into a launch.
                Vector2 now = (Vector2)ArcNet.VelocityField.GetValue(pv);
                float along = Vector2.Dot(now, dir);
                float rest = speed * 0.3f;
                if (along > rest)
                    ArcNet.VelocityField.SetValue(pv, now - dir * (along - rest));
                End();
                return;
            }

            // With a zero step nothing moves, so no distance or time is spent.
            if (dt <= 0f) return; // paused, do not bank distance for nothing

            // At the end of the road, stop where the body was told to stop, not
            // one step too far along it.
            float move = speed * dt > left ? left / dt : speed;
            ArcNet.VelocityField.SetValue(pv, dir * move);
            left -= move * dt;
            timeLeft -= dt;
            ticks++;
        }

        internal void End()
        {
            // A dash that ticked at least once logs its distance and step count, once per label.
            if (vel != null && ticks > 0)
            {
                float moved = ((Vector2)transform.position - start).magnitude;
                ArcLog.Once("dash_" + who, string.Format(
                    "{0} dash OK: moved {1:0.00} units in {2} physics ticks.", who, moved, ticks));
            }
            // The entry is removed only if it still points to this dasher, so a stale one never
            // drops another dash's entry.
            if (vel != null && Dashing.TryGetValue(vel, out ArcDasher me) && ReferenceEquals(me, this))
                Dashing.Remove(vel);
            vel = null;
            left = 0f;
            timeLeft = 0f;
        }

        internal static void StopAll()
        {
            // Iterates over a copy because End removes entries from Dashing.
            foreach (ArcDasher d in new List<ArcDasher>(Dashing.Values)) if (d != null) d.End();
            Dashing.Clear();
        }

        /// <summary>
        /// Disabling or destroying the component also ends the dash, so no stale map entry is left
        /// behind.
        /// </summary>
        private void OnDisable() { End(); }
        private void OnDestroy() { End(); }
    }
}
