using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Heaven Strike: once per enemy per cooldown, a hit calls a bolt on the struck enemy.
    // With Heaven's Vow and Sworn Strike, the bolt joins the echo pool instead.
    public class HzZeus : HzBoonBase, IHzOnHit
    {
        protected override string Title => "Heaven Strike";
        public int HitOrder => 3;
        private readonly PerTarget gate = new PerTarget();
        // Bolt damage grows with copies and the owner's damage scale.
        internal float BoltDamage => Mathf.Max(0f, HzCfg.ZeusDamage.Value) * Copies * HzBoon.Scale(player);

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            // The gate is checked before anything else, so a gated hit neither bolts nor pools.
            if (!gate.Ready(target, HzCfg.ZeusCooldown.Value)) return;
            float damage = BoltDamage;
            // With Heaven's Vow: do not call the bolt; mark the enemy and pool it instead.
            var hera = player.GetComponent<HzHera>();
            if (hera != null && Has<HzVow>())
            {
                hera.Hitch(target);
                // The pooled amount is the full bolt damage, not Share, and the pool uses
                // VowDelay.
                hera.AddToPool(target, damage);
                HzLog.Once("vow_pool", "Heaven's Vow: a bolt joined the echo pool for the first time.");
                return;
            }
            HzBoon.CallBolt(player, target, damage);
            HzLog.Once("zeus", string.Format("Heaven Strike called its first bolt ({0:0} damage).", damage));
        }

        internal override void ResetRound() => gate.Clear();
    }
}
