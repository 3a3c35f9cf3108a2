/*
 * Shared helpers for the Arcana cards: card titles and colors, once-only logging, number
 * formatting for card text, player lookups, damage and targeting, and per-player state for hurt
 * times and slows. Card counting compares cardName against the ArcNames strings exactly. ArcHurt
 * and ArcStatus keep static dictionaries keyed by playerID and timed with Time.time, so peers
 * agree only if each peer writes them the same way. ArcNet applies knockback and slows by running
 * the handler locally and then sending the same RPC to the other peers. A launch only changes
 * velocity on the peer that controls the target.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.HadesIIArcana
{
    /// <summary>
    /// Titles must equal the cards' cardName exactly, case included, because Count matches with ==.
    /// </summary>
    internal static class ArcNames
    {
        internal const string Wayward = "The Wayward Son";
        internal const string Huntress = "The Huntress";
        internal const string Titan = "The Titan";
        internal const string Sorceress = "The Sorceress";
        internal const string Death = "Death";
        internal const string Moon = "The Moon";
        internal const string MoonWater = "Moon Water";
        internal const string Eclipse = "Total Eclipse";
        internal const string WolfHowl = "Wolf Howl";
        internal const string Staff = "Witch's Staff";
        internal const string Blades = "Sister Blades";
        internal const string Axe = "Moonstone Axe";
        internal const string Circe = "Aspect of Circe";
        internal const string Selene = "Aspect of Selene";

        /// <summary>
        /// Groups in the shape Arc.HasAny takes, which is true when the player has any one of the
        /// titles.
        /// </summary>
        internal static readonly string[] Hexes = { MoonWater, Eclipse, WolfHowl };
        internal static readonly string[] BaseArcana = { Wayward, Huntress, Titan, Sorceress };
    }

    internal static class ArcColors
    {
        /// <summary>
        /// Color is a struct, so c is a copy. A returns the color with a new alpha, for example
        /// A(Violet, 0.5f), and leaves the shared constants unchanged.
        /// </summary>
        internal static Color A(Color c, float a) { c.a = a; return c; }
        internal static readonly Color Violet = new Color(0.62f, 0.42f, 1f, 1f);
        internal static readonly Color DeepViolet = new Color(0.32f, 0.14f, 0.62f, 1f);
        internal static readonly Color Silver = new Color(0.88f, 0.90f, 1f, 1f);
        internal static readonly Color Moon = new Color(0.96f, 0.95f, 1f, 1f);
        internal static readonly Color Teal = new Color(0.33f, 0.90f, 0.85f, 1f);
        internal static readonly Color DeepTeal = new Color(0.08f, 0.45f, 0.50f, 1f);
        internal static readonly Color Umbra = new Color(0.06f, 0.03f, 0.12f, 1f);
        internal static readonly Color Rose = new Color(1f, 0.55f, 0.85f, 1f);
    }

    /// <summary>
    /// Reports a caught error once per message, so a card that throws each hit
    /// cannot flood the log.
    /// </summary>
    internal static class ArcLog
    {
        /// <summary>
        /// Once and Warn share this set. Warn prefixes its keys with "warn:", so the two collide
        /// only if a Once key also starts that way. Nothing here removes entries except nothing at
        /// all: no key is ever reported twice.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        internal static void Once(string key, string message)
        {
            // HashSet.Add returns false for a key already present, which suppresses repeats. The
            // key is recorded even when Plugin.Log is null, so that message is never reported
            // later.
            if (Seen.Add(key))
                Plugin.Log?.LogInfo("[HADES II ARCANA] " + message);
        }

        internal static void Warn(string where, System.Exception e)
        {
            // Unwraps one level of InnerException, so a wrapper such as reflection's
            // TargetInvocationException shows the underlying message.
            if (Seen.Add("warn:" + where))
                Plugin.Log?.LogWarning("[HADES II ARCANA] " + where + ": " +
                    ((e.InnerException ?? e).Message + " (further errors here hidden)"));
        }
    }

    internal static class ArcFmt
    {
        internal static string Secs(float v)
        {
            // Uses fewer decimals as the value grows: 0.35 gives 0.35s, 3.5 gives 3.5s and 12.4
            // gives 12s. ToString follows the current culture, so the decimal mark may be a comma.
            return v.ToString(v < 1f ? "0.##" : v < 10f ? "0.#" : "0") + "s";
        }
        internal static string Num(float v) { return v.ToString("0.#"); }
        /// <summary>
        /// Pct always carries a sign: 0.2 gives +20%, −0.25 gives −25% and 0 gives +0%. Share has
        /// no sign, so 0.4 gives 40%.
        /// </summary>
        internal static string Pct(float frac) { return (frac >= 0 ? "+" : "-") + Mathf.RoundToInt(Mathf.Abs(frac) * 100f) + "%"; }
        internal static string Share(float frac) { return Mathf.RoundToInt(frac * 100f) + "%"; }
    }

    /// <summary>Lookups and targeting shared by the Arcana cards.</summary>
    internal static class Arc
    {
        /// <summary>How many of <paramref name="title"/> a player holds.</summary>
        internal static int Count(Player p, string title)
        {
            // Counts copies by exact cardName and skips null entries. It gives a number for
            // per-copy scaling, while Has only answers yes or no through CardGate.
            if (p == null || p.data == null || p.data.currentCards == null) return 0;
            var list = p.data.currentCards; int n = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].cardName == title) n++;
            return n;
        }

        internal static bool Has(Player p, string title)
        {
            return CardGate.Has(p, title);
        }

        internal static bool HasAny(Player p, string[] titles)
        {
            for (int i = 0; i < titles.Length; i++)
                if (Has(p, titles[i])) return true;
            return false;
        }

        /// <summary>An enemy of <paramref name="owner"/>: alive, another player.</summary>
        internal static bool IsEnemy(Player owner, Player p)
        {
            // The owner itself, same-team players, dead players and players whose object is
            // inactive are not enemies. A null owner or target gives false.
            return p != null && owner != null && p != owner && p.data != null
                && !p.data.dead && p.gameObject.activeInHierarchy
                && (p.teamID != owner.teamID);
        }

        /// <summary>Every enemy of <paramref name="owner"/>.</summary>
        internal static IEnumerable<Player> Enemies(Player owner)
        {
            var all = PlayerManager.instance == null ? null : PlayerManager.instance.players;
            if (all == null) yield break;
            // The iterator runs lazily between yields, so it walks a copy of the list. Changes to
            // the players list during the loop do not disturb it.
            var snapshot = all.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
                if (IsEnemy(owner, snapshot[i])) yield return snapshot[i];
        }

        internal static Gun GunOf(Player p)
        {
            if (p == null || p.data == null || p.data.weaponHandler == null) return null;
            return p.data.weaponHandler.gun;
        }

        /// <summary>How strong the owner's gun makes a Nocturnal Arm effect, 1 past vanilla.</summary>
        internal static float Scale(Player owner)
        {
            float v = Technique.DamageScale(GunOf(owner));
            // Both bounds floor at 0.25. With the default cap of 2.5, a gun scale of 4 gives 2.5
            // and 0.1 gives 0.25; a cap set to 0.1 pins every result at 0.25.
            return Mathf.Clamp(v, 0.25f, Mathf.Max(0.25f, ArcCfg.MaxDamageScale.Value));
        }

        /// <summary>Whether the player is guarding.</summary>
        internal static bool Blocking(Player p)
        {
            return p != null && p.data != null && p.data.block != null && p.data.block.IsBlocking();
        }

        /// <summary>Damage routed through the game's own damage pipeline.</summary>
        internal static void Hurt(Player target, Player dealer, float damage, Vector2 dir)
        {
            if (target == null || target.data == null || target.data.dead || damage <= 0f) return;
            var hp = target.data.healthHandler;
            if (hp == null) return;
            // A near-zero direction falls back to straight down, so the damage passed on is still
            // the unit direction scaled by the amount.
            Vector2 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.down;
            hp.CallTakeDamage(d * damage, target.transform.position, null, dealer, true);
        }

        /// <summary>The enemy nearest to a point, within a range; null if none.</summary>
        internal static Player Nearest(Player owner, Vector2 from, float range)
        {
            // bestD starts at range, so only enemies within range, inclusive, qualify. Because the
            // test is <=, a later enemy at an equal distance replaces an earlier one.
            Player best = null; float bestD = range;
            foreach (var e in Enemies(owner))
            {
                float d = Vector2.Distance(from, e.transform.position);
                if (d <= bestD) { bestD = d; best = e; }
            }
            return best;
        }

        /// <summary>Copies of The Moon held, capped, against the configured values.</summary>
        internal static float MoonPower(Player p)
        {
            // n is the number of copies capped at MoMaxCopies, with a negative cap treated as 0.
            // Four copies at 0.1 give 1.4, and zero copies give exactly 1.
            int n = Mathf.Min(Count(p, ArcNames.Moon), Mathf.Max(0, ArcCfg.MoMaxCopies.Value));
            return 1f + n * Mathf.Max(0f, ArcCfg.MoPower.Value);
        }

        internal static float MoonCharge(Player p)
        {
            int n = Mathf.Min(Count(p, ArcNames.Moon), Mathf.Max(0, ArcCfg.MoMaxCopies.Value));
            return 1f + n * Mathf.Max(0f, ArcCfg.MoCharge.Value);
        }

        /// <summary>The direction a player is aiming, or right if there is none.</summary>
        internal static Vector2 AimOf(Player p)
        {
            if (p == null || p.data == null) return Vector2.right;
            // Prefers the live input aim, then the stored aimDirection. A squared length under
            // 0.01, meaning a length under 0.1, counts as no aim.
            Vector2 d = p.data.input != null ? (Vector2)p.data.input.aimDirection : Vector2.zero;
            if (d.sqrMagnitude < 0.01f) d = p.data.aimDirection;
            return d.sqrMagnitude > 0.01f ? d.normalized : Vector2.right;
        }
    }

    /// <summary>
    /// Time since each player was last hurt. The Huntress scales on it, and the
    /// value has to be the same on every peer.
    /// </summary>
    internal static class ArcHurt
    {
        /// <summary>
        /// Holds the Time.time of each player's last hurt, keyed by playerID. Since returns 999 for
        /// a player never marked, so that player counts as long unhurt.
        /// </summary>
        private static readonly Dictionary<int, float> Last = new Dictionary<int, float>();

        internal static void Mark(Player p)
        {
            if (p != null) Last[p.playerID] = Time.time;
        }

        internal static float Since(Player p)
        {
            float t;
            if (p != null && Last.TryGetValue(p.playerID, out t)) return Time.time - t;
            return 999f;
        }

        internal static void Clear() { Last.Clear(); }
    }

    /// <summary>
    /// Per-player status timers the Sorceress and the Aspect of Circe write and
    /// the local client reads. They run on every peer; only the reading is local.
    /// </summary>
    internal static class ArcStatus
    {
        /// <summary>
        /// Until is an absolute Time.time. Amount is the share of movement removed, and it is
        /// clamped to 0..1 only when read.
        /// </summary>
        private struct Timed { public float Until; public float Amount; }
        private static readonly Dictionary<int, Timed> Slow = new Dictionary<int, Timed>();

        internal static void SetSlow(int id, float seconds, float amount)
        {
            Timed t;
            // An existing slow is kept only if it both ends later and is at least as strong;
            // otherwise the new one replaces it. For example, a 2 s slow at 0.45 met by a 1 s slow
            // at 0.5 becomes 1 s at 0.5.
            if (Slow.TryGetValue(id, out t) && t.Until > Time.time + seconds && t.Amount >= amount)
                return;
            Slow[id] = new Timed { Until = Time.time + seconds, Amount = amount };
        }

        internal static float SlowAmount(Player p)
        {
            Timed t;
            // Expired entries stay in the dictionary but read as 0.
            if (p == null || !Slow.TryGetValue(p.playerID, out t) || Time.time >= t.Until) return 0f;
            return Mathf.Clamp01(t.Amount);
        }

        internal static void Clear() { Slow.Clear(); }
    }

    public static class ArcNet
    {
        internal static void Launch(Player target, Vector2 velocity, float flying)
        {
            if (target == null) return;
            // Runs the handler here first and sends it to the other peers only when networked, so
            // offline play still launches. Each peer then checks whether it controls the target.
            ArcRpcLaunch(target.playerID, velocity.x, velocity.y, flying);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ArcNet), nameof(ArcRpcLaunch),
                    target.playerID, velocity.x, velocity.y, flying);
        }

        /// <summary>
        /// Reflects PlayerVelocity's private velocity field. If the field is not found this is
        /// null, and launches then only set flying time.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo VelocityField =
            AccessTools.Field(typeof(PlayerVelocity), "velocity");

        [UnboundRPC]
        public static void ArcRpcLaunch(int playerID, float vx, float vy, float flying)
        {
            Player target = Players.ById(playerID);
            if (target == null || target.data == null || target.data.dead) return;
            // Only the peer that controls the target moves it. A blocking target ignores the
            // launch entirely, flying time included.
            if (!Players.IsLocal(target.data)) return;
            if (Arc.Blocking(target)) return;
            try
            {
                if (VelocityField != null && target.data.playerVel != null)
                {
                    var v = new Vector2(vx, vy);
                    // A near-zero push returns here, before flying time is applied.
                    if (v.sqrMagnitude < 0.0001f) return;
                    var cur = (Vector2)VelocityField.GetValue(target.data.playerVel);
                    // along is the current speed already in the push direction, floored at 0. The
                    // result replaces the whole velocity and drops any sideways part. With v =
                    // (20,0): current (5,3) gives (25,0); current (30,0) gives (39,0), because the
                    // extra is capped at |v| − 1 = 19; current (−10,0) gives (20,0).
                    float along = Mathf.Max(0f, Vector2.Dot(cur, v.normalized));
                    VelocityField.SetValue(target.data.playerVel,
                        v + v.normalized * Mathf.Min(along, v.magnitude - 1f));
                }
                if (flying > 0f && target.data.healthHandler != null)
                    target.data.healthHandler.flyingFor = Mathf.Max(
                        target.data.healthHandler.flyingFor, flying);
            }
            catch (System.Exception e) { ArcLog.Warn("Launch", e); }
        }

        /// <summary>Slows a player's movement, on every peer.</summary>
        internal static void Slow(Player target, float seconds, float amount)
        {
            if (target == null) return;
            // Runs locally and on the other peers, so every peer's ArcStatus holds the same timer.
            ArcRpcSlow(target.playerID, seconds, amount);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ArcNet), nameof(ArcRpcSlow),
                    target.playerID, seconds, amount);
        }

        [UnboundRPC]
        public static void ArcRpcSlow(int playerID, float seconds, float amount)
        {
            try
            {
                ArcStatus.SetSlow(playerID, seconds, amount);
                // The timer is set before the lookup, so a slow is recorded even for an id that
                // matches no player.
                Player p = Players.ById(playerID);
                if (p != null) ArcStatusFx.Ensure(p);
            }
            catch (System.Exception e) { ArcLog.Warn("Slow", e); }
        }
    }
}
