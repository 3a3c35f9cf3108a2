/*
 * Implements a lightsaber swing started by blocking, with Kyber Crystal cards adding damage, reach
 * and window time. The owner starts a swing in OnBlock, and Swing applies it locally and sends
 * SwSaberSwing to the others, so every client runs Begin with the same aim, reach and window.
 * While the window is open, each client deflects the enemy bullets it handles within reach and
 * reflects them as bolts through SwSaberDeflect. Only the owner cuts enemies for damage and
 * knockback. The cut and deflected sets limit each target to one hit per swing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// A marker with no members; its presence on a player is what Kyber checks.
    /// </summary>
    public class SwKyberEffect : MonoBehaviour { }

    public class SwLightsaberEffect : BlockTechnique
    {
        /// <summary>
        /// The time after which OnBlock may swing again; Begin sets it on every client.
        /// </summary>
        internal float readyAt;
        /// <summary>
        /// Starts far in the past, so Swinging is false before the first swing.
        /// </summary>
        float swingAt = -10f;
        float swingLen;
        float swingReach;
        Vector2 swingAim = Vector2.right;
        /// <summary>
        /// Hold the player ids already cut and the bullet ids already deflected during the current
        /// swing; both are cleared by Begin.
        /// </summary>
        readonly HashSet<int> cut = new HashSet<int>();
        readonly HashSet<int> deflected = new HashSet<int>();
        bool warned;

        internal bool Swinging => Time.time - swingAt < swingLen;
        internal Vector2 SwingAim => swingAim;

        protected override void Awake()
        {
            base.Awake();
            SwRegistry<SwLightsaberEffect>.All.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SwRegistry<SwLightsaberEffect>.All.Remove(this);
        }

        internal static void ResetAll()
        {
            SwRegistry<SwLightsaberEffect>.ForEach(s => { s.readyAt = 0f; s.swingAt = -10f; });
        }

        internal static bool Kyber(Player p) { return p != null && p.GetComponent<SwKyberEffect>() != null; }

        static int KyberCopies(Player p) { return SwStack.Copies(p, "Kyber Crystal", SwCfg.KyMax.Value); }

        internal static float DamageMult(Player p)
        {
            // Each Kyber copy adds KyDamage - 1. For example, a KyDamage of 1.25 with 2 copies
            // gives 1.5, and a value below 1 adds nothing.
            return Kyber(p) ? 1f + Mathf.Max(0f, SwCfg.KyDamage.Value - 1f) * KyberCopies(p) : 1f;
        }

        internal static float ReachMult(Player p)
        {
            if (!Kyber(p)) return 1f;
            // The reach bonus grows by half again for each copy after the first, with a floor of
            // 0.2. For example, a KyReach of 1.2 with 3 copies gives 1 + 0.2 * 2 = 1.4.
            return Mathf.Max(0.2f, 1f + (SwCfg.KyReach.Value - 1f) * (1f + 0.5f * (KyberCopies(p) - 1)));
        }

        /// <summary>
        /// The base reach, at least 0.8, is multiplied by the Kyber factor and by a size factor
        /// taken 60% of the way from 1 to SwAim.Scale. For example, a base of 2 with no Kyber and a
        /// scale of 1.5 gives 2 * 1.3 = 2.6.
        /// </summary>
        internal static float Reach(Player p) { return Mathf.Max(0.8f, SwCfg.LsReach.Value) * ReachMult(p) * Mathf.Lerp(1f, SwAim.Scale(p), 0.6f); }

        // ---------------------------------------------------------------- owner
        protected override void OnBlock()
        {
            // Only the owning, living player swings, and only once the cooldown has passed.
            if (!IsLocal || !Alive || Time.time < readyAt) return;
            if (SwStack.Sweep(player)) return;
            Swing(AimOwner(), 1f);
        }

        internal void Swing(Vector2 aim, float reachMult)
        {
            float reach = Reach(player) * Mathf.Max(0.2f, reachMult);
            // The window has a 0.15 s floor, and Kyber adds 0.08 s to it.
            float window = Mathf.Max(0.15f, SwCfg.LsWindow.Value) + (Kyber(player) ? 0.08f : 0f);
            SwSaberSwing(player.playerID, aim.x, aim.y, reach, window);
            if (Players.Networked) UnboundLib.NetworkingManager.RPC_Others(typeof(SwLightsaberEffect), nameof(SwSaberSwing),
                player.playerID, aim.x, aim.y, reach, window);
            SwLog.Once("saber", string.Format("Lightsaber swing (reach {0:0.0}, window {1:0.00}s).", reach, window));
        }

        // ---------------------------------------------------------------- everywhere
        [UnboundLib.Networking.UnboundRPC]
        public static void SwSaberSwing(int playerID, float ax, float ay, float reach, float window)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead) return;
            SwLightsaberEffect s = p.GetComponent<SwLightsaberEffect>();
            if (s != null) s.Begin(new Vector2(ax, ay), reach, window);
        }

        void Begin(Vector2 aim, float reach, float window)
        {
            // A near-zero aim falls back to facing right.
            swingAim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            swingReach = reach;
            swingLen = window;
            swingAt = Time.time;
            // The cooldown is counted from the start of the swing and lasts at least 0.1 s.
            readyAt = Time.time + Mathf.Max(0.1f, SwCfg.LsCooldown.Value);
            cut.Clear();
            deflected.Clear();
            SwSaberSwingFx.Show(player, swingAim, reach, window, SwColors.Saber(player), Kyber(player));
        }

        void Update()
        {
            if (!Swinging || player == null || data == null || data.dead) return;
            try
            {
                ScanBullets();
                // Deflection runs on every client, while cutting runs only on the owner, so the
                // cut's damage and knockback are applied by one client.
                if (IsLocal) Cut();
            }
            catch (Exception e)
            {
                if (warned) return;
                warned = true; SwLog.Warn("Lightsaber swing (further errors hidden)", e);
            }
        }

        // ---------------------------------------------------------------- deflect
        // Every client deflects the enemy bullets it sees within reach; the others are
        // told to erase their copy of the bullet.
        void ScanBullets()
        {
            Vector2 c = (Vector2)player.transform.position;
            // Bullets up to 0.45 beyond the blade's reach still count.
            float range = swingReach + 0.45f;
            foreach (Bullets.Entry rec in Bullets.All())
            {
                if (rec.Go == null || !Bullets.IsEnemyOf(rec, player) || deflected.Contains(rec.Id)) continue;
                Vector2 pos = (Vector2)rec.Go.transform.position;
                if ((pos - c).sqrMagnitude > range * range) continue;
                // This client handles a bullet only when SwAim.ShooterDecides returns true for it.
                if (!SwAim.ShooterDecides(rec)) continue;
                deflected.Add(rec.Id);
                float dmg = SwAim.BulletDamage(rec.Hit);
                Bullets.Erase(rec, SwColors.A(SwColors.Saber(player), 0.8f));
                // The local call passes false because this client has already erased the bullet.
                // Remote clients get true and erase their own copy near the point.
                SwSaberDeflect(player.playerID, pos.x, pos.y, dmg, false);
                if (Players.Networked) UnboundLib.NetworkingManager.RPC_Others(typeof(SwLightsaberEffect), nameof(SwSaberDeflect),
                    player.playerID, pos.x, pos.y, dmg, true);
            }
        }

        [UnboundLib.Networking.UnboundRPC]
        public static void SwSaberDeflect(int playerID, float x, float y, float bulletDamage, bool eraseCopy)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null) return;
            Vector2 at = new Vector2(x, y);
            Color c = SwColors.Saber(p);
            if (eraseCopy) SwAim.EraseRemoteCopy(p, at, SwColors.A(c, 0.8f));
            SwLightsaberEffect s = p.GetComponent<SwLightsaberEffect>();
            // The reflected bolt follows the swing aim, or points from the player toward the point
            // when the player has no saber component.
            Vector2 dir = s != null ? s.swingAim : (at - (Vector2)p.transform.position);
            // The reflected damage is the bullet's damage times LsReflectMult, but never below
            // LsReflectMin. For example, 20 damage with a mult of 1.5 and a min of 25 gives 30.
            float dmg = Mathf.Max(Mathf.Max(0f, SwCfg.LsReflectMin.Value), bulletDamage * Mathf.Max(0f, SwCfg.LsReflectMult.Value));
            SwBolt.Spawn(p, at, dir, SwCfg.LsReflectSpeed.Value, dmg, c, 0.17f);
            Fx.Flash(at, 1.5f, SwColors.A(Color.Lerp(c, Color.white, 0.4f), 0.9f), 0.12f);
            Fx.Star(at, 1.2f, Color.white, 0.18f);
            Sfx.Play("sw_deflect", 0.6f, UnityEngine.Random.Range(0.92f, 1.12f));
            SwLog.Once("deflect", "Lightsaber reflected a bullet.");
        }

        // ---------------------------------------------------------------- cut
        void Cut()
        {
            Vector2 c = (Vector2)player.transform.position;
            // Computed once per frame and shared by every enemy cut this frame.
            float dmg = Mathf.Max(0f, SwCfg.LsDamage.Value) * DamageScale(Gun) * DamageMult(player);
            foreach (Player e in SwAim.Enemies(player))
            {
                if (cut.Contains(e.playerID)) continue;
                Vector2 to = (Vector2)e.transform.position - c;
                float dist = to.magnitude;
                float body = Players.Radius(e);
                // Must be near the arc AND roughly within the swing's facing.
                if (dist > swingReach + body) continue;
                // Enemies within 1.6 units are hit from any side, while farther ones must lie
                // within 115 degrees of the aim.
                if (dist > 1.6f && Vector2.Angle(swingAim, to) > 115f) continue;
                // The terrain cast blocks the cut when it stops more than 0.1 short of the
                // target's body edge.
                if (dist > 0.3f && CastTerrain(c, to / dist, dist, out _) < dist - body - 0.1f) continue; // blade behind the platform
                cut.Add(e.playerID);
                Vector2 nrm = dist > 0.01f ? to / dist : swingAim;
                HitPlayer(e, nrm, dmg, 0f, 0.25f);
                // Knockback points from the wielder to the enemy, tilted upward by adding 0.3
                // before normalizing, and scaled by LsKnock.
                SwNet.Launch(e, (nrm + Vector2.up * 0.3f).normalized * Mathf.Max(0f, SwCfg.LsKnock.Value), 0.35f);
                // Cut effects play locally and are sent to the other clients; the damage itself
                // stays with the owner.
                SwSaberCutFx(player.playerID, e.playerID);
                if (Players.Networked) UnboundLib.NetworkingManager.RPC_Others(typeof(SwLightsaberEffect), nameof(SwSaberCutFx),
                    player.playerID, e.playerID);
                SwLog.Once("saber_cut", string.Format("Lightsaber cut an enemy for {0:0}.", dmg));
            }
        }

        [UnboundLib.Networking.UnboundRPC]
        public static void SwSaberCutFx(int playerID, int targetID)
        {
            Player a = Players.ById(playerID), v = Players.ById(targetID);
            if (a == null || v == null) return;
            Vector2 at = v.transform.position, d = at - (Vector2)a.transform.position;
            Color c = SwColors.Saber(a);
            Fx.Flash(at, 2.2f, SwColors.A(c, 0.75f), 0.15f);
            Fx.Sparks(at, d, 140f, 12, 5f, 14f, Color.Lerp(c, Color.white, 0.3f), 0.3f, 0.12f);
            Sfx.Play("sw_hit", 0.75f, UnityEngine.Random.Range(0.95f, 1.08f));
        }
    }
}
