/*
 * Three on-hit boons and a detonation hook. Each one looks up its partner boon components on the
 * same player, such as Hephaestus, Poseidon, Hestia, Demeter, Apollo and Aphrodite, and falls back
 * to config values when a partner is absent. Damage goes through HzBoon.Hurt and knockback through
 * HzNet.Launch. Status effects are sent through HzNet.Fx, which applies them on every peer.
 * Boiling Point's cooldown is set on the peer that fires it, and set again on every peer when the
 * Geyser effect arrives and calls MarkUsed. That lets remote copies show the ready-state steam
 * puffs at the right times.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    public class HzVow : HzBoonBase
    {
        protected override string Title { get { return "Heaven's Vow"; } }
    }

    /// <summary>Boiling Point: on-hit geysers that hurt and launch nearby enemies.</summary>
    public class HzBoiling : HzBoonBase, IHzOnHit
    {
        /// <summary>
        /// Time when the next geyser may fire. OnBulletHit and MarkUsed set it, Tick reads it, and
        /// ResetRound sets it back to zero.
        /// </summary>
        private float readyAt;
        private float nextPuff;

        protected override string Title { get { return "Boiling Point"; } }
        public int HitOrder { get { return 3; } }

        /// <summary>
        /// Called from the Geyser effect on every peer, including the one that fired, with the same
        /// cooldown, so readyAt agrees everywhere. A negative cooldown counts as zero.
        /// </summary>
        internal void MarkUsed(float cooldown)
        {
            readyAt = Time.time + Mathf.Max(0f, cooldown);
        }

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            if (Time.time < readyAt) return;
            // The cooldown is floored at 0.2 s and also travels in the Geyser effect, so MarkUsed
            // on each peer uses this exact value.
            float cooldown = Mathf.Max(0.2f, HzCfg.BoilCooldown.Value);
            readyAt = Time.time + cooldown;
            HzHephaestus heph = player.GetComponent<HzHephaestus>();
            HzPoseidon pos = player.GetComponent<HzPoseidon>();
            // Example: with no Hephaestus or Poseidon component, HepDamage 20, PosSplash 10, Scale
            // 1 and BoilMult 1.5 give (20 + 10) × 1.5 = 45 damage to each enemy in range.
            float dmg = ((heph != null ? heph.BlastDamage : Mathf.Max(0f, HzCfg.HepDamage.Value) * HzBoon.Scale(player)) +
                         (pos != null ? pos.SplashDamage : Mathf.Max(0f, HzCfg.PosSplash.Value) * HzBoon.Scale(player)))
                        * Mathf.Max(0f, HzCfg.BoilMult.Value);
            float radius = Mathf.Max(0.5f, HzCfg.BoilRadius.Value) * HzBoon.Size(player);
            float launch = Mathf.Max(0f, HzCfg.BoilLaunch.Value);
            float flying = Mathf.Max(0f, HzCfg.BoilFlying.Value);
            // EnemiesIn returns one shared static list. Copying it keeps this loop intact if Hurt
            // or Launch leads to another EnemiesIn call that refills the list.
            foreach (Player p in HzBoon.EnemiesIn(player, point, radius).ToArray())
            {
                // The horizontal offset is clamped to ±1 and then scaled by 6. An enemy 0.4 units
                // right of the hit is pushed right at 2.4, and one 3 units left is pushed left at
                // 6.
                float side = Mathf.Clamp(p.transform.position.x - point.x, -1f, 1f);
                HzBoon.Hurt(p, player, dmg, Vector2.up);
                HzNet.Launch(p, new Vector2(side * 6f, launch), flying);
            }
            HzNet.Fx(HzFxKind.Geyser, player.playerID, point.x, point.y, radius, cooldown, 0f);
            HzLog.Once("boil", string.Format("Boiling Point erupted its first geyser ({0:0} damage, launch {1:0}).", dmg, launch));
        }

        protected override void Tick()
        {
            // Puffs show only while the geyser is ready, at most every 0.12 s, and only when the
            // owner is alive and visible.
            if (Time.time < readyAt || Time.time < nextPuff || player == null || !Alive || !BodyVisibility.Visible(player)) return;
            nextPuff = Time.time + 0.12f;
            float r = Players.Radius(player);
            Vector2 at = (Vector2)player.transform.position + new Vector2(Random.Range(-r, r), r * 0.6f);
            Fx.Drift(HzSprites.Puff, at, new Vector2(Random.Range(-0.5f, 0.5f), Random.Range(1.5f, 2.5f)), Random.Range(0.3f, 0.5f), HzColors.A(HzColors.Steam, 0.55f), 0.5f, Random.Range(-60f, 60f), 13);
        }

        internal override void ResetRound()
        {
            readyAt = 0f;
            nextPuff = 0f;
        }
    }

    /// <summary>Freezer Burn: every hit stacks Scorch; Detonate consumes the whole stack.</summary>
    public class HzFreezerBurn : HzBoonBase, IHzOnHit
    {
        protected override string Title { get { return "Freezer Burn"; } }
        public int HitOrder { get { return 2; } }

        /// <summary>
        /// Scorch is added to whatever target was hit, while Chill is added only when the target
        /// counts as an enemy.
        /// </summary>
        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            HzHestia hes = player.GetComponent<HzHestia>();
            HzDemeter dem = player.GetComponent<HzDemeter>();
            if (hes != null) hes.AddScorch(target, Mathf.Max(0f, HzCfg.FbScorchMult.Value), true);
            if (dem != null && HzBoon.IsEnemy(player, target)) dem.AddChill(target);
        }

        /// <summary>
        /// Takes the target's whole Scorch stack from the Hestia component and multiplies it by
        /// FbDetonate. Example: a stack worth 12 with FbDetonate 2.5 deals 30. An empty stack gives
        /// 0 and stops before any damage or effect.
        /// </summary>
        internal void Detonate(Player target)
        {
            HzHestia hes = player.GetComponent<HzHestia>();
            if (hes == null || target == null) return;
            float dmg = hes.TakeAll(target) * Mathf.Max(0f, HzCfg.FbDetonate.Value);
            if (dmg <= 0f) return;
            Vector2 pos = target.transform.position;
            HzBoon.Hurt(target, player, dmg, Vector2.up);
            HzNet.Fx(HzFxKind.Detonate, target.playerID, pos.x, pos.y, dmg, 0f, 0f);
            HzLog.Once("freezer", string.Format("Freezer Burn detonated Scorch for the first time ({0:0} damage).", dmg));
        }
    }

    /// <summary>Dazzling Charm: on-hit charm.</summary>
    public class HzCharm : HzBoonBase, IHzOnHit
    {
        /// <summary>
        /// Per-target gate, so each enemy can be charmed at most once per 0.2 s.
        /// </summary>
        private readonly PerTarget gate = new PerTarget();

        protected override string Title { get { return "Dazzling Charm"; } }
        public int HitOrder { get { return 1; } }

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            if (!gate.Ready(target, 0.2f)) return;
            HzApollo apo = player.GetComponent<HzApollo>();
            HzAphrodite aph = player.GetComponent<HzAphrodite>();
            // Example: an Apollo chance of 0.3 plus ChChance 0.25 gives 0.55. Weakness is capped
            // at 0.8, however many sources add to it.
            float chance = Mathf.Clamp01((apo != null ? apo.Chance : 0f) + Mathf.Max(0f, HzCfg.ChChance.Value));
            float weak = Mathf.Clamp((aph != null ? aph.Weak : 0f) + Mathf.Max(0f, HzCfg.ChWeak.Value), 0f, 0.8f);
            float seconds = Mathf.Max(0.2f, HzCfg.ChSeconds.Value);
            Vector2 pos = target.transform.position;
            // No damage is dealt here. The charm works entirely through the Charm effect, which
            // sets Weak, Daze and Charm state on every peer for the given number of seconds.
            HzNet.Fx(HzFxKind.Charm, target.playerID, pos.x, pos.y, seconds, weak, chance);
            HzLog.Once("charm", string.Format("Dazzling Charm charmed an enemy for the first time ({0:0}% veer, -{1:0}% damage).", chance * 100f, weak * 100f));
        }

        internal override void ResetRound()
        {
            gate.Clear();
        }
    }
}
