/*
 * Counts hits the owner deals to others and, once the count reaches a threshold that falls with
 * more copies, detonates a shockwave around the owner. Bind hooks OnDealt to the owner's stat
 * modifiers, and OnDealt raises charges on every client. Only the local owner calls Release, which
 * damages and launches enemies in range and then broadcasts McuPowerFx, so each client plays the
 * effect and zeroes that player's charges. Instances join McuRegistry on Awake and leave it on
 * OnDestroy, which lets ResetAll zero every stone.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using System;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// The Power Stone (Thor): counts damage DEALT to opponents; once enough hits have landed,
    /// the owner releases a shockwave that damages and launches every enemy in range.
    ///
    /// Damage charging: CharacterStatModifiers.DealtDamageAction drives the count; near-duplicate
    /// events from one hit are collapsed.
    ///
    /// Stacking: copies lower the required charge and widen and strengthen the blast.
    /// </summary>
    public class McuPowerStone : Technique, IMcuGauge
    {
        /// <summary>
        /// Hits counted toward the next shockwave, kept between 0 and Need by OnDealt and zeroed by
        /// Release, McuPowerFx and ResetAll.
        /// </summary>
        internal int charges;

        public int GaugeOrder { get { return 60; } }
        public int GaugeCount { get { return Need; } }
        public int GaugeLit { get { return Mathf.Min(charges, Need); } }
        public Color GaugeColor { get { return McuColors.Purple; } }

        CharacterStatModifiers bound;
        /// <summary>
        /// Time of the last counted hit; it starts negative so the first hit is never filtered.
        /// </summary>
        float lastCount = -1f;

        int Copies { get { return McuStack.Copies(player, "Power Stone", McuCfg.PsMax.Value); } }

        internal int Need { get { return NeedFor(Copies); } }

        /// <summary>
        /// Each copy past the first lowers the requirement by one, floored at the clamped minimum:
        /// with PsHits 5 and PsMinHits 2, one copy needs 5, three need 3 and five or more need 2. A
        /// copies value of 0 is treated as 1.
        /// </summary>
        internal static int NeedFor(int copies)
        {
            int max = Mathf.Clamp(McuCfg.PsHits.Value, 1, 12);
            return Mathf.Max(Mathf.Clamp(McuCfg.PsMinHits.Value, 1, max), max - (Mathf.Max(1, copies) - 1));
        }

        protected override void Awake()
        {
            base.Awake();
            McuRegistry<McuPowerStone>.All.Add(this);
        }

        internal static void ResetAll()
        {
            McuRegistry<McuPowerStone>.ForEach(s => s.charges = 0);
        }

        void Start()
        {
            McuHud.Ensure(player);
            Bind();
        }

        /// <summary>
        /// Swaps the subscription only when data.stats has changed, and unsubscribes the old object
        /// first so OnDealt is never attached twice.
        /// </summary>
        void Bind()
        {
            var s = data != null ? data.stats : null;
            if (s == bound) return;
            if (bound != null) bound.DealtDamageAction -= OnDealt;
            bound = s;
            if (bound != null) bound.DealtDamageAction += OnDealt;
        }

        void OnDealt(Vector2 damage, bool selfDamage)
        {
            try
            {
                if (selfDamage || !Alive || damage == Vector2.zero) return;
                // One bullet fires at most a few of these events; collapse near-duplicates.
                if (Time.time - lastCount < 0.1f) return;
                // The window runs from the last counted event, not the last event: events at 0.00,
                // 0.05 and 0.12 s count twice.
                lastCount = Time.time;

                charges = Mathf.Min(charges + 1, Need);
                // Every client counts, but only the owner's client fires, so the shockwave is
                // decided once and reaches the others through the RPC.
                if (charges >= Need && IsLocal) Release();
            }
            catch (Exception e) { McuLog.Warn("Power Stone", e); }
        }

        /// <summary>Fully charged: detonate around this player and launch everyone caught in it.</summary>
        void Release()
        {
            charges = 0;
            Vector2 center = (Vector2)transform.position;
            int copies = Copies;
            // The radius grows per extra copy and never drops below 1: PsRadius 6 with
            // PsStackRadius 1 and three copies gives 8.
            float radius = Mathf.Max(1f, McuCfg.PsRadius.Value + Mathf.Max(0f, McuCfg.PsStackRadius.Value) * (copies - 1));
            // With PsDamage 40, PsStackDamage 0.5 and three copies, damage is 40 × 2 = 80 before
            // the gun's DamageScale.
            float damage = Mathf.Max(0f, McuCfg.PsDamage.Value) * (1f + Mathf.Max(0f, McuCfg.PsStackDamage.Value) * (copies - 1))
                         * DamageScale(Gun);
            float launch = Mathf.Max(0f, McuCfg.PsLaunch.Value);

            int hit = 0;
            foreach (Player target in McuNet.Enemies(player))
            {
                Vector2 tp = (Vector2)target.transform.position;
                float dist = Vector2.Distance(tp, center);
                // The range test adds the target's body radius, so a target whose edge touches the
                // blast is hit.
                if (dist > radius + Players.Radius(target)) continue;
                // Strength falls from full at the center to half at the edge. Targets caught only
                // through their body radius have dist/radius above 1, which the clamp holds at
                // half.
                float f = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(dist / radius));
                // A target standing at the center is pushed straight up, which avoids dividing by
                // a near-zero distance.
                Vector2 away = dist > 0.05f ? (tp - center) / dist : Vector2.up;
                McuNet.Damage(target, player, away, damage * f);
                McuNet.Launch(target, (away + Vector2.up * 0.25f).normalized * launch * f, 0.5f);
                hit++;
            }
            McuPowerFx(player.playerID, center.x, center.y, radius);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(McuPowerStone), nameof(McuPowerFx), player.playerID, center.x, center.y, radius);
            McuLog.Once("power", $"Power Stone shockwave released ({hit} hit, {copies} copies, radius {radius:0.#}).");
        }

        void OnDestroy()
        {
            if (bound != null) bound.DealtDamageAction -= OnDealt;
            McuRegistry<McuPowerStone>.All.Remove(this);
        }

        [UnboundRPC]
        public static void McuPowerFx(int playerID, float x, float y, float radius)
        {
            // Zeroing the charges on every client restarts the counts that remote copies keep in
            // OnDealt together with the owner's count.
            Player p = Players.ById(playerID);
            if (p != null)
            {
                var sp = p.GetComponent<McuPowerStone>();
                if (sp != null) sp.charges = 0;
            }

            var at = new Vector2(x, y);
            Sfx.Play("mcu_power", 1f, 1f);
            Fx.Flash(at, radius * 1.4f, McuColors.A(McuColors.Purple, 0.75f), 0.30f);
            Fx.Flash(at, radius * 0.6f, McuColors.A(Color.white, 0.9f), 0.15f);
            Fx.Ring(at, 0.5f, radius * 2f, McuColors.A(McuColors.Purple, 1f), 0.35f);
            Fx.Ring(at, 0.3f, radius * 1.5f, McuColors.A(new Color(1f, 0.7f, 1f), 0.9f), 0.28f);
            Fx.Spawn(McuSprites.Gem, at, 0f, 0.6f, 2.4f, McuColors.A(McuColors.Purple, 0.95f), 0.35f, order: 19);
            // Sixteen sparks at 22.5° steps cover the full circle.
            for (int i = 0; i < 16; i++)
            {
                float a = i * 22.5f * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Fx.Spark(at + dir * 0.8f, dir * UnityEngine.Random.Range(14f, 24f), 0.18f,
                    McuColors.A(McuColors.Purple, 1f), 0.35f, 18);
            }
            Fx.Shake(Vector2.up * 1.4f);
        }
    }
}
