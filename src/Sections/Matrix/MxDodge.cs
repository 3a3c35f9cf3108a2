/*
 * Bullet Dodge lets a player turn a block into a short window in which enemy bullets pass through
 * them. When the local living player blocks outside Bullet Time and off cooldown, the dodge
 * deadline is recorded on every machine through an RPC, and the body leans, hovers and arms an
 * empowered shot. A Harmony prefix on ProjectileHit.Hit reads the shared deadline table and
 * cancels hits from other teams' bullets while the window is open, unless the target is blocking.
 * Update draws ghosts and an aura during the window and prunes expired entries, and disabling or
 * destroying the component removes the player's entry.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    public class MxDodge : BlockTechnique
    {
        /// <summary>
        /// Maps playerID to the Time.time when that player's dodge ends. It is shared by all
        /// instances and read by the hit patch, where Count == 0 gives a cheap early exit.
        /// </summary>
        internal static readonly Dictionary<int, float> Until = new Dictionary<int, float>();
        /// <summary>
        /// Instance IDs of bullets already reported as passing, so a bullet overlapping the hitbox
        /// over several hits triggers pass effects once.
        /// </summary>
        private static readonly HashSet<int> Passed = new HashSet<int>();
        /// <summary>
        /// One throttle shared by every dodger, so simultaneous passes play at most one sound per
        /// 0.1 s.
        /// </summary>
        private static float lastPassSound;
        private float readyAt;
        private float nextGhost;
        private SpriteRenderer aura;

        protected override void Started()
        {
            MxMover.For(player);
        }

        internal static bool IsDodging(Player p)
        {
            float t;
            return p != null && Until.Count > 0 && Until.TryGetValue(p.playerID, out t) && Time.time < t;
        }

        internal static void ClearAll()
        {
            Until.Clear();
            Passed.Clear();
            foreach (MxDodge d in FindObjectsOfType<MxDodge>()) d.readyAt = 0f;
        }

        private static int Copies(Player p)
        {
            return MxStack.Copies(p, "Bullet Dodge", MxConfig.DodgeMax.Value);
        }

        internal static float DurationFor(Player p)
        {
            // Extra copies lengthen the window, and a negative stack time counts as zero. Example:
            // duration 0.6, stack time 0.2 and 3 copies give 0.6 + 0.2 × 2 = 1.0 s, with a floor
            // of 0.1 s.
            return Mathf.Max(0.1f, MxConfig.DodgeDuration.Value + Mathf.Max(0f, MxConfig.DodgeStackTime.Value) * (Copies(p) - 1));
        }

        internal static float CooldownFor(Player p)
        {
            return MxConfig.DodgeCooldown.Value * MxStack.Pow(p, "Bullet Dodge", MxConfig.DodgeMax.Value, MxConfig.DodgeStackCd.Value);
        }

        protected override void OnBlock()
        {
            // Only the owning machine starts a dodge; other machines learn of it through the RPC.
            if (!IsLocal || !Alive || Time.time < readyAt || MxStack.BulletTime(player)) return;
            float dur = DurationFor(player);
            // The duration is computed once and sent, so every machine opens the same window. It
            // is applied locally first because RPC_Others skips the sender.
            RPCA_MxDodge(player.playerID, dur);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(MxDodge), nameof(RPCA_MxDodge), player.playerID, dur);
            LeanAndHover(player, data, AimOwner(), dur);
            MxLog.First("dodge", "Bullet Dodge fired for the first time (" + dur.ToString("0.0") +
                                 "s window, cooldown " + CooldownFor(player).ToString("0.0") + "s).");
        }

        internal static void LeanAndHover(Player player, CharacterData data, Vector2 aim, float dur)
        {
            MxMover mv = MxMover.For(player);
            // Leans away from the aim: aim.x = 0.8 gives side −1. Within ±0.15 of vertical, the
            // side is picked at random.
            float side = Mathf.Abs(aim.x) > 0.15f ? -Mathf.Sign(aim.x)
                : (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            float leanSpeed = MxConfig.DodgeLeanSpeed.Value;
            // A lean speed of 0.1 or less skips the lunge, but hover and the empowered shot still
            // apply.
            if (leanSpeed > 0.1f)
                mv.Lunge(new Vector2(side, 0.5f), leanSpeed, Mathf.Max(0.02f, MxConfig.DodgeLeanTime.Value), 0.35f, 1, "Bullet Dodge lean");
            mv.Hover(dur, MxConfig.DodgeHoverFall.Value);
            MxEmpoweredShot.Arm(player, MxConfig.DodgeShotMult.Value, MxConfig.DodgeShotWindow.Value);
        }

        [UnboundRPC]
        public static void RPCA_MxDodge(int playerID, float duration)
        {
            Player player = Players.ById(playerID);
            MxDodge d = player != null ? player.GetComponent<MxDodge>() : null;
            if (d != null) d.Begin(duration);
        }

        private void Begin(float duration)
        {
            Until[player.playerID] = Time.time + duration;
            // Readiness never comes before the window ends. Example: cooldown 0.5 and duration 1.0
            // make the player ready 1.0 s later.
            readyAt = Time.time + Mathf.Max(CooldownFor(player), duration);
            nextGhost = 0f;
            Sfx.Play("mx_dodge", 0.85f);
            // The sound plays regardless; only the visuals depend on whether the body can be seen.
            if (!BodyVisibility.Visible(player)) return;
            Vector2 c = transform.position;
            float r = Players.Radius(player);
            MxFx.Ripple(c, r * 5f, MxColors.A(MxColors.Green, 0.85f), 0.35f);
            MxFx.CodeBurst(c, 8, r * 2f, MxColors.A(MxColors.Green, 0.9f), 0.7f, 0.32f);
        }

        /// <summary>A bullet just passed through a dodging target's hitbox.</summary>
        internal static void OnPass(Player target, ProjectileHit bullet)
        {
            int id = bullet.GetInstanceID();
            // HashSet.Add returns false for an ID already present.
            if (!Passed.Add(id)) return;
            // Past 512 entries the set is emptied whole to cap its size.
            if (Passed.Count > 512) Passed.Clear();
            MxLog.First("pass", "Bullet Dodge let an enemy bullet pass through for the first time.");
            if (!BodyVisibility.Visible(target)) return;
            Vector2 at = bullet.transform.position;
            MxFx.Ripple(at, 1.6f, MxColors.A(MxColors.Pale, 0.9f), 0.3f);
            Fx.Ring(at, 0.4f, 2.6f, MxColors.A(MxColors.Green, 0.5f), 0.45f);
            if (Time.time - lastPassSound > 0.1f)
            {
                lastPassSound = Time.time;
                Sfx.Play("mx_ripple", 0.6f, UnityEngine.Random.Range(0.9f, 1.15f));
            }
        }

        private void Update()
        {
            // Runs on every machine, since the RPC fills Until everywhere.
            if (Alive && IsDodging(player))
            {
                bool vis = BodyVisibility.Visible(player);
                if (vis && Time.time >= nextGhost)
                {
                    nextGhost = Time.time + 0.05f;
                    MxFx.Ghost(player, MxColors.Green, 0.3f, 0.35f);
                    if (UnityEngine.Random.value < 0.5f)
                        MxFx.Glyph(transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 0.9f,
                            Vector2.down * 4f, 0.28f, MxColors.A(MxColors.Green, 0.9f), 0.5f, 0f);
                }

                if (aura == null)
                    aura = Fx.MakeSprite("XV_MxDodgeAura", Fx.RingSprite, MxColors.A(MxColors.Green, 0.5f), 12);
                aura.enabled = vis;
                float r = Players.Radius(player);
                // Fades over the final 0.3 s: with 0.15 s left, left = 0.5 and alpha = 0.275.
                float left = Mathf.Clamp01((Until[player.playerID] - Time.time) / 0.3f);
                float size = r * 3.2f * (1f + 0.06f * Mathf.Sin(Time.time * 18f));
                aura.transform.position = transform.position;
                aura.transform.localScale = new Vector3(size, size, 1f);
                aura.color = MxColors.A(MxColors.Green, 0.55f * left);
            }
            else
            {
                // Dropping the expired entry lets Until.Count fall back to zero, which keeps the
                // hit patch's early exit cheap.
                if (player != null && Until.TryGetValue(player.playerID, out float t) && Time.time >= t)
                    Until.Remove(player.playerID);
                if (aura != null) aura.enabled = false;
            }
        }

        private void OnDisable()
        {
            // Without this removal, a disabled player's window could still cancel hits until it
            // timed out.
            if (player != null) Until.Remove(player.playerID);
            if (aura != null) aura.enabled = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (player != null) Until.Remove(player.playerID);
            if (aura != null) UnityEngine.Object.Destroy(aura.gameObject);
        }
    }

    /// <summary>
    /// Bullet Dodge: a bullet from another team that hits a dodging target
    /// skips its hit and is reported as passing through, unless the target
    /// is blocking.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit), new Type[] { typeof(HitInfo), typeof(bool) })]
    internal static class MxDodgeHitPatch
    {
        // Priority 600 runs this prefix ahead of default-priority (400) prefixes.
        [HarmonyPriority(600)]
        private static bool Prefix(ProjectileHit __instance, HitInfo hit, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix already skipped the hit, so the dodge
            // leaves it alone.
            if (MxDodge.Until.Count == 0 || !__runOriginal || __instance == null || hit == null || hit.transform == null) return true;
            try
            {
                Player target = hit.transform.GetComponentInParent<Player>();
                if (target == null || !MxDodge.IsDodging(target)) return true;
                if (MxNet.Blocking(target)) return true; // Blocking beats dodging
                Player shooter = __instance.ownPlayer;
                // Own and teammate bullets resolve normally; a bullet with no owner is treated as
                // hostile.
                if (shooter != null && (shooter == target || shooter.teamID == target.teamID)) return true;
                MxDodge.OnPass(target, __instance);
                return false; // bullet keeps flying un-hit
            }
            catch (Exception ex) { MxLog.Warn("dodgehit", "Bullet Dodge hit check failed: " + ex.Message); return true; }
        }
    }
}
