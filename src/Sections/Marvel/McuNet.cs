/*
 * Player-level services for the Marvel cards: enemy filtering, reflective access to
 * PlayerVelocity's private velocity, and knock-back and timed boosts that run locally and are then
 * repeated to other machines over Unbound RPCs. McuAim builds on Technique.CastTerrain to find aim
 * points, check line of sight, pick the nearest enemy and give cone aim assist. McuBoosts keeps
 * named multipliers per player and rescales movement, size, gun attack speed and damage by the
 * ratio of the new product to the last-applied one, so base values are never stored. McuHud draws
 * a row of pips above the player, one per gauge step of each enabled IMcuGauge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrossverseCards.Core;
using CrossverseCards.Util;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>Player and networking helpers shared by the forms.</summary>
    public static class McuNet
    {
        /// <summary>
        /// PlayerVelocity's private fields are resolved once by name. A null result makes Velocity
        /// return zero and makes McuLaunch skip the velocity write.
        /// </summary>
        internal static readonly FieldInfo VelocityField =
            AccessTools.Field(typeof(PlayerVelocity), "velocity");
        internal static readonly FieldInfo SimulatedField =
            AccessTools.Field(typeof(PlayerVelocity), "simulated");

        /// <summary>
        /// An enemy is a different, living, active player on another team, so the owner and
        /// teammates never pass.
        /// </summary>
        internal static bool IsEnemy(Player owner, Player p)
        {
            return p != null && owner != null && p != owner && p.data != null &&
                   !p.data.dead && p.gameObject.activeInHierarchy && p.teamID != owner.teamID;
        }

        /// <summary>
        /// Null-safe: any missing link counts as not blocking.
        /// </summary>
        internal static bool Blocking(Player p)
        {
            return p != null && p.data != null && p.data.block != null && p.data.block.IsBlocking();
        }

        internal static IEnumerable<Player> Enemies(Player owner)
        {
            // Without a player manager the sequence is simply empty.
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) yield break;
            // Iterates a copy, so the player list may change while a caller is still consuming
            // this lazy sequence.
            foreach (Player p in PlayerManager.instance.players.ToArray())
            {
                if (IsEnemy(owner, p)) yield return p;
            }
        }

        internal static Vector2 Velocity(CharacterData d)
        {
            if (d == null || d.playerVel == null || VelocityField == null) return Vector2.zero;
            // Reads the private field on each call, so the value is the current velocity.
            return (Vector2)VelocityField.GetValue(d.playerVel);
        }

        /// <summary>Launch a player. Sent to every machine; only the target's own machine writes
        /// its velocity.</summary>
        internal static void Launch(Player target, Vector2 velocity, float flying)
        {
            // Near-zero impulses are dropped before any network traffic.
            if (target == null || velocity.sqrMagnitude < 1e-4f) return;
            // Called directly here and sent to all other machines. McuLaunch itself filters down
            // to the machine that controls the target, so only that machine applies the write.
            McuLaunch(target.playerID, velocity.x, velocity.y, flying);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(McuNet), nameof(McuLaunch), target.playerID,
                    velocity.x, velocity.y, flying);
            }
        }

        /// <summary>Runs on the target's own machine, so writing its velocity is legitimate.
        /// The new velocity is the impulse plus at most 8 u/s of the speed already along it.</summary>
        [UnboundRPC]
        public static void McuLaunch(int playerID, float vx, float vy, float flying)
        {
            Player p = Players.ById(playerID);
            // Every machine receives the call, but only the one controlling this player goes on.
            if (p == null || p.data == null || p.data.dead || !Players.IsLocal(p.data)) return;
            // A blocking target also gets no flying time from this launch.
            if (Blocking(p)) return;           // caught, not hit
            try
            {
                if (VelocityField != null && p.data.playerVel != null)
                {
                    Vector2 cur = (Vector2)VelocityField.GetValue(p.data.playerVel);
                    Vector2 impulse = new Vector2(vx, vy);
                    // The part of the current velocity that already points along the impulse;
                    // motion against it counts as zero.
                    float along = Mathf.Max(0f, Vector2.Dot(cur, impulse.normalized));
                    // Example: impulse (10, 0) with current velocity (12, 3) gives along 12,
                    // capped to 8, so the new velocity is (18, 0) and the sideways 3 is discarded.
                    // With current velocity (-5, 0), along is 0 and the result is just (10, 0).
                    VelocityField.SetValue(p.data.playerVel, impulse + impulse.normalized * Mathf.Min(along, 8f));
                }
                if (flying > 0f && p.data.healthHandler != null)
                {
                    // Keeps the larger of the existing and new flying time, so a short launch
                    // never cuts a longer one short.
                    p.data.healthHandler.flyingFor = Mathf.Max(p.data.healthHandler.flyingFor, flying);
                }
            }
            catch (Exception e) { McuLog.Warn("Launch", e); }
        }

        /// <summary>Deals damage through the target's health handler.</summary>
        internal static void Damage(Player target, Player dealer, Vector2 dir, float damage)
        {
            // Dead or missing targets and non-positive damage are ignored.
            if (target == null || target.data == null || target.data.dead || damage <= 0f) return;
            HealthHandler hc = target.data.healthHandler;
            if (hc == null) return;
            // The damage vector carries direction and amount together. A zero direction falls back
            // to straight up, so the amount is not lost.
            Vector2 d = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.up;
            hc.CallTakeDamage(d * damage, target.transform.position, null, dealer, true);
        }

        /// <summary>Temporary move/fire boosts through McuBoosts, sent to every machine.</summary>
        internal static void Boost(Player target, string key, float move, float fire, float seconds)
        {
            if (target == null) return;
            // Applied locally first and then repeated on every other machine, because McuBoosts
            // writes each machine's own copy of the stats.
            McuBoostRpc(target.playerID, key, move, fire, seconds);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(McuNet), nameof(McuBoostRpc), target.playerID,
                    key, move, fire, seconds);
            }
        }

        /// <summary>Runs on every machine: McuBoosts writes gun and stats directly.</summary>
        [UnboundRPC]
        public static void McuBoostRpc(int playerID, string key, float move, float fire, float seconds)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead) return;
            // Networked boosts carry only move and fire, so damage and size stay at 1. The 0.01
            // floor matters because Set treats seconds at or below zero as never expiring.
            McuBoosts.Set(p, key, move, fire, 1f, 1f, Mathf.Max(0.01f, seconds));
        }
    }

    /// <summary>Ray helpers layered on Technique.CastTerrain.</summary>
    internal static class McuAim
    {
        internal static Vector2 Point(Vector2 origin, Vector2 dir, float max)
        {
            Vector2 normal;
            float hit = Technique.CastTerrain(origin, dir, max, out normal);
            // The result is treated as a distance along dir, and the point is kept at least one
            // unit out even when terrain is nearer than that.
            return origin + dir * Mathf.Max(1f, hit);
        }

        internal static bool Wall(Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            float m = d.magnitude;
            // Segments shorter than 0.05 never count as blocked.
            if (m < 0.05f) return false;
            Vector2 n;
            // Counts as blocked only when terrain is hit more than 0.05 short of b, so a ray that
            // just reaches b's surface does not count.
            return Technique.CastTerrain(a, d / m, m, out n) < m - 0.05f;
        }

        internal static Player Nearest(Player owner, Vector2 from, float range)
        {
            Player best = null;
            // Starting at range makes range an exclusive limit; null means no enemy was nearer.
            float bestD = range;
            foreach (Player p in McuNet.Enemies(owner))
            {
                float d = Vector2.Distance(from, (Vector2)p.transform.position);
                if (d < bestD) { best = p; bestD = d; }
            }
            return best;
        }

        /// <summary>Enemy in range closest in angle to the aim line, with no wall in between.</summary>
        internal static Player Assist(Player owner, Vector2 origin, Vector2 aim, float range, float degrees)
        {
            if (aim.sqrMagnitude < 1e-4f) return null;
            Player best = null;
            // bestA starts at degrees, so only enemies within that half-angle of aim qualify, and
            // each accepted enemy narrows the cone further.
            float bestA = degrees;
            foreach (Player p in McuNet.Enemies(owner))
            {
                Vector2 to = (Vector2)p.transform.position - origin;
                float d = to.magnitude;
                // Enemies almost on the origin are skipped so that to / d cannot divide by zero.
                if (d > range || d < 0.01f) continue;
                float a = Vector2.Angle(aim, to);
                Vector2 n;
                // The angle test runs before the terrain ray, so enemies outside the cone cost no
                // cast.
                if (a > bestA) continue;
                // Terrain blocks only if it is hit before the target's body radius, so walls
                // touching or behind the target do not reject it.
                if (Technique.CastTerrain(origin, to / d, d, out n) < d - Players.Radius(p)) continue;
                best = p; bestA = a;
            }
            return best;
        }
    }

    /// <summary>
    /// Temporary move / fire / damage / size boosts for one player, applied by direct field writes.
    /// Named sources multiply together.
    /// </summary>
    public class McuBoosts : MonoBehaviour
    {
        /// <summary>
        /// One named source; its factors multiply with those of every other source in Apply.
        /// </summary>
        private sealed class Src
        {
            public float Move = 1f, Fire = 1f, Dmg = 1f, Size = 1f;
            public float Until;          // Time.time; PositiveInfinity means no expiry
        }

        private static readonly MethodInfo ConfigureSize =
            AccessTools.Method(typeof(CharacterStatModifiers), "ConfigureMassAndSize");

        /// <summary>
        /// Keyed by a caller-chosen name. Calling Set with an existing key overwrites that source
        /// instead of stacking a second one.
        /// </summary>
        private readonly Dictionary<string, Src> sources = new Dictionary<string, Src>();
        private CharacterData data;
        private Gun gunApplied;
        /// <summary>
        /// The products last written into the stats and gun. Apply multiplies each field by
        /// new/applied, so base values never need storing.
        /// </summary>
        private float moveApplied = 1f, fireApplied = 1f, dmgApplied = 1f, sizeApplied = 1f;

        internal static void Set(Player p, string key, float move, float fire, float dmg, float size, float seconds)
        {
            // Boosts are only accepted while the player is in play.
            if (p == null || p.data == null || !p.data.isPlaying) return;
            McuBoosts b = p.GetComponent<McuBoosts>() ?? p.gameObject.AddComponent<McuBoosts>();
            if (!b.sources.TryGetValue(key, out Src s)) b.sources[key] = s = new Src();
            s.Move = Mathf.Clamp(move, 0.05f, 20f);
            s.Fire = Mathf.Clamp(fire, 0.05f, 20f);
            s.Dmg = Mathf.Clamp(dmg, 0.05f, 20f);
            s.Size = Mathf.Clamp(size, 0.2f, 5f);
            // Calling Set again on a key restarts its timer from now.
            s.Until = seconds > 0f ? Time.time + seconds : float.PositiveInfinity;
            b.Apply();
        }

        internal static void Clear(Player p, string key)
        {
            McuBoosts b = p != null ? p.GetComponent<McuBoosts>() : null;
            if (b != null && b.sources.Remove(key)) b.Apply();
        }

        internal static void ClearAll()
        {
            // Covers every live McuBoosts in the scene and undoes all of their stat writes.
            foreach (McuBoosts b in FindObjectsOfType<McuBoosts>()) b.RestoreAll();
        }

        private void Awake() => data = GetComponent<CharacterData>();

        private void Update()
        {
            if (sources.Count == 0) return;
            // A player who leaves play or dies has every boost undone at once.
            if (data == null || !data.isPlaying || data.dead) { RestoreAll(); return; }
            List<string> done = null;
            foreach (var kv in sources)
                if (Time.time >= kv.Value.Until) (done ?? (done = new List<string>())).Add(kv.Key);
            if (done == null) return;
            foreach (string k in done) sources.Remove(k);
            Apply();
        }

        private void Apply()
        {
            float move = 1f, fire = 1f, dmg = 1f, size = 1f;
            // Example: sources with Move 1.5 and 2 give move 3. With no sources every product is
            // 1, which is how Apply undoes everything.
            foreach (Src s in sources.Values) { move *= s.Move; fire *= s.Fire; dmg *= s.Dmg; size *= s.Size; }

            if (data == null) data = GetComponent<CharacterData>();
            if (data == null || data.stats == null) return;
            try
            {
                if (!Mathf.Approximately(move, moveApplied))
                {
                    // Example: with 1.5 already applied and a new total of 3, movementSpeed is
                    // multiplied by 2. Removing the 1.5 source later leaves a total of 2, so it is
                    // multiplied by 2/3.
                    data.stats.movementSpeed *= move / moveApplied;
                    moveApplied = move;
                }
                if (!Mathf.Approximately(size, sizeApplied))
                {
                    data.stats.sizeMultiplier *= size / sizeApplied;
                    sizeApplied = size;
                    // Size changes are pushed through CharacterStatModifiers'
                    // ConfigureMassAndSize, called reflectively when that method is found.
                    if (ConfigureSize != null) ConfigureSize.Invoke(data.stats, null);
                }
                Gun g = data.weaponHandler != null ? data.weaponHandler.gun : null;
                // The gun instance can be replaced; restore the old gun's values before
                // tracking the new one.
                if (gunApplied != null && gunApplied != g)
                {
                    // Undoes the ratios last written to the old gun: attack speed had been divided
                    // by the fire factor and damage multiplied by the damage factor.
                    gunApplied.attackSpeed *= fireApplied;
                    gunApplied.damage /= dmgApplied;
                    gunApplied = null;
                    fireApplied = dmgApplied = 1f;
                }
                if (g != null)
                {
                    if (!Mathf.Approximately(fire, fireApplied))
                    {
                        // attackSpeed moves inversely to fire, so a fire factor of 2 halves it.
                        g.attackSpeed *= fireApplied / fire;
                        fireApplied = fire;
                    }
                    if (!Mathf.Approximately(dmg, dmgApplied))
                    {
                        g.damage *= dmg / dmgApplied;
                        dmgApplied = dmg;
                    }
                    // The gun is tracked only while it carries a factor other than 1, so a gun
                    // left at 1 is not touched on a later swap.
                    gunApplied = Mathf.Approximately(fireApplied, 1f) && Mathf.Approximately(dmgApplied, 1f) ? null : g;
                }
            }
            catch (Exception e) { McuLog.Warn("Boosts", e); }
        }

        internal void RestoreAll()
        {
            // Nothing to undo when no sources remain and every applied factor is already 1.
            if (sources.Count == 0 && Mathf.Approximately(moveApplied, 1f) && Mathf.Approximately(fireApplied, 1f) &&
                Mathf.Approximately(dmgApplied, 1f) && Mathf.Approximately(sizeApplied, 1f)) return;
            sources.Clear();
            // With no sources, Apply computes every product as 1 and divides each earlier factor
            // back out.
            Apply();
        }

        /// <summary>
        /// Disabling or destroying the component undoes its writes, so no scaling outlives it.
        /// </summary>
        private void OnDisable() => RestoreAll();
        private void OnDestroy() => RestoreAll();
    }

    /// <summary>
    /// Always-on HUD: cooldown pips for every enabled IMcuGauge on the player, drawn above the
    /// player body. Gauges are rescanned twice a second.
    /// </summary>
    public class McuHud : MonoBehaviour
    {
        private Player player;
        private CharacterData data;
        /// <summary>
        /// Rebuilt every 0.5 s from the enabled IMcuGauge components and sorted by GaugeOrder.
        /// </summary>
        private readonly List<IMcuGauge> gauges = new List<IMcuGauge>();
        /// <summary>
        /// Sprite pools grow to the largest pip total seen and never shrink; extra sprites are only
        /// disabled.
        /// </summary>
        private readonly List<SpriteRenderer> dots = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> halos = new List<SpriteRenderer>();
        private float nextScan;

        internal static void Ensure(Player p)
        {
            // Adds at most one HUD per player.
            if (p != null && p.GetComponent<McuHud>() == null) p.gameObject.AddComponent<McuHud>();
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            data = GetComponent<CharacterData>();
        }

        private void LateUpdate()
        {
            if (player == null || data == null) return;

            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.5f;
                gauges.Clear();
                foreach (MonoBehaviour m in GetComponents<MonoBehaviour>())
                    if (m is IMcuGauge g && m.enabled) gauges.Add(g);
                gauges.Sort((a, b) => a.GaugeOrder.CompareTo(b.GaugeOrder));
            }

            int total = 0;
            // Negative counts are treated as zero.
            foreach (IMcuGauge g in gauges) total += Mathf.Max(0, g.GaugeCount);
            // show needs at least one pip, the player in play and the body visible.
            bool show = total > 0 && data.isPlaying && BodyVisibility.Visible(player);

            while (dots.Count < total)
            {
                halos.Add(Fx.MakeSprite("XV_McuHudHalo", Visuals.GlowSprite, Color.white, 26));
                dots.Add(Fx.MakeSprite("XV_McuHudDot", Visuals.DotSprite, Color.white, 27));
            }
            for (int i = 0; i < dots.Count; i++)
            {
                // Sprites beyond the current total are hidden, and all of them are hidden when
                // show is false.
                bool on = show && i < total;
                dots[i].enabled = on;
                halos[i].enabled = on;
            }
            if (!show) return;

            // Pips rise with the player's scale, which is floored at 0.8 so small players still
            // get readable spacing.
            float scale = Mathf.Max(0.8f, Mathf.Abs(transform.lossyScale.x));
            Vector2 centre = (Vector2)transform.position + Vector2.up * (1.45f * scale);
            int idx = 0;
            foreach (IMcuGauge g in gauges)
            {
                int count = Mathf.Max(0, g.GaugeCount);
                int lit = g.GaugeLit;
                // idx runs across all gauges, so the pips of consecutive gauges sit in one
                // continuous row.
                for (int i = 0; i < count && idx < dots.Count; i++, idx++)
                {
                    bool full = i < lit;
                    // Pips are 0.2 apart and centred. With total 3, idx 0..2 gives offsets -0.2, 0
                    // and 0.2.
                    float x = centre.x + (idx - (total - 1) * 0.5f) * 0.2f;
                    // The first GaugeLit pips of a gauge are drawn larger in the gauge colour; the
                    // rest are small and faint white.
                    float r = full ? 0.13f : 0.075f;
                    SpriteRenderer dot = dots[idx];
                    dot.transform.position = new Vector3(x, centre.y, 0f);
                    dot.transform.localScale = new Vector3(r, r, 1f);
                    dot.color = full ? g.GaugeColor : new Color(1f, 1f, 1f, 0.25f);
                    SpriteRenderer h = halos[idx];
                    // Overrides the earlier enable, so halos show only behind lit pips.
                    h.enabled = full;
                    // Halo scale pulses 12% around 0.34 and is phase-shifted by idx, so
                    // neighbouring pips do not pulse together.
                    float pulse = 0.34f * (1f + 0.12f * Mathf.Sin(Time.time * 5f + idx));
                    h.transform.position = dot.transform.position;
                    h.transform.localScale = new Vector3(pulse, pulse, 1f);
                    h.color = McuColors.A(g.GaugeColor, 0.45f);
                }
            }
        }

        private void OnDisable()
        {
            // Only hides the sprites, which are reused if the component is enabled again.
            foreach (SpriteRenderer d in dots) if (d != null) d.enabled = false;
            foreach (SpriteRenderer h in halos) if (h != null) h.enabled = false;
        }

        private void OnDestroy()
        {
            foreach (SpriteRenderer d in dots) if (d != null) Destroy(d.gameObject);
            foreach (SpriteRenderer h in halos) if (h != null) Destroy(h.gameObject);
        }
    }
}
