using System.Collections.Generic;
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Hera, Sworn Strike: the hit marks your enemy Hitched; while it lasts, a share of the
    // damage they take gathers in a pool that lands as a single echo after a delay.
    // With Heaven's Vow the echo is multiplied and lands as a bolt.
    public class HzHera : HzBoonBase, IHzOnHit
    {
        protected override string Title => "Sworn Strike";
        public int HitOrder => 0;
        // Set while an echo's damage is being dealt.
        internal static bool Echoing;
        // More copies echo a bigger slice, capped: HeraShare * copies, never past HeraShareMax.
        internal float Share => Mathf.Min(Mathf.Max(0f, HzCfg.HeraShare.Value) * Copies, Mathf.Max(0f, HzCfg.HeraShareMax.Value));

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel) => Hitch(target);

        internal void Hitch(Player target)
        {
            if (target == null) return;
            float hold = Mathf.Max(0.3f, HzCfg.HeraSeconds.Value);
            // Checked before the expiry is extended, so it tells whether this hit starts a new
            // mark.
            bool fresh = !IsHitched(target);
            hitchedUntil[target.playerID] = Time.time + hold;
            // Re-hits within half a second of the last sync extend the mark without a new effect.
            lastSync.TryGetValue(target.playerID, out var last);
            // Throttles network effects: the mark's expiry is always refreshed, but the effect is
            // sent at most every 0.5 seconds per target.
            if (!fresh && Time.time - last < 0.5f) return;
            lastSync[target.playerID] = Time.time;
            var at = (Vector2)target.transform.position;
            HzNet.Fx(HzFxKind.Hitch, target.playerID, at.x, at.y, hold, player.playerID, 0f);
            if (fresh) HzLog.Once("hera", "Sworn Strike Hitched an enemy for the first time.");
        }

        internal bool IsHitched(Player target)
            => target != null && hitchedUntil.TryGetValue(target.playerID, out var t) && Time.time < t;

        // A share of the damage dealt to a Hitched enemy goes into its pool.
        internal void OnDamageDealt(Player target, float damage)
        {
            if (damage <= 0f || !IsHitched(target)) return;
            AddToPool(target, damage * Share);
        }

        internal void AddToPool(Player target, float amount)
        {
            if (target == null || amount <= 0f) return;
            // Damage merges into a pool already waiting instead of starting a second one;
            // the existing pool decides when it lands.
            if (!pools.TryGetValue(target.playerID, out var pool))
            {
                bool vow = Has<HzVow>();
                // The delay is fixed when the pool opens; gaining or losing Vow later does not
                // move Due.
                float wait = Mathf.Max(0.1f, vow ? HzCfg.VowDelay.Value : HzCfg.HeraDelay.Value);
                pool = new Pool { Due = Time.time + wait };
                pools[target.playerID] = pool;
            }
            pool.Amount += amount;
        }

        protected override void Tick()
        {
            // Only the owner's client delivers echoes, so damage is not dealt twice online.
            if (pools.Count == 0 || !IsLocal) return;
            due.Clear();
            foreach (var kv in pools)
                if (Time.time >= kv.Value.Due) due.Add(kv.Key);
            // Due ids are gathered first because removing from pools while enumerating it would
            // throw.
            foreach (var id in due)
            {
                var pool = pools[id];
                pools.Remove(id);
                var target = Players.ById(id);
                // Pools under 0.5 damage, or on a target that is no longer an enemy, are dropped
                // without an echo.
                if (HzBoon.IsEnemy(player, target) && pool.Amount >= 0.5f) Deliver(target, pool.Amount);
            }
        }

        private void Deliver(Player target, float amount)
        {
            bool vow = Has<HzVow>();
            // With Heaven's Vow the echo is multiplied.
            float total = vow ? amount * Mathf.Max(0f, HzCfg.VowMult.Value) : amount;
            var at = (Vector2)target.transform.position;
            // The flag is cleared in finally so a throwing Hurt cannot leave it stuck on.
            Echoing = true;
            try
            {
                HzBoon.Hurt(target, player, total, Vector2.down);
            }
            finally
            {
                Echoing = false;
            }
            if (vow)
            {
                // Effect size is 0.8 plus total divided by 60, clamped to 0.8 to 1.8; for example
                // 60 damage gives 1.8.
                HzNet.Fx(HzFxKind.VowBolt, target.playerID, at.x, at.y, Mathf.Clamp(0.8f + total / 60f, 0.8f, 1.8f), 0f, 0f);
                HzLog.Once("vow", string.Format("Heaven's Vow landed its first royal bolt ({0:0} damage).", total));
            }
            else
            {
                HzNet.Fx(HzFxKind.Echo, target.playerID, at.x, at.y, 0f, 0f, 0f);
                HzLog.Once("hera_echo", string.Format("Sworn Strike echoed for the first time ({0:0} damage).", total));
            }
        }

        internal override void ResetRound()
        {
            hitchedUntil.Clear();
            lastSync.Clear();
            pools.Clear();
        }

        private sealed class Pool { public float Amount; public float Due; }
        private readonly Dictionary<int, float> hitchedUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, float> lastSync = new Dictionary<int, float>();
        private readonly Dictionary<int, Pool> pools = new Dictionary<int, Pool>();
        private readonly List<int> due = new List<int>();
    }
}
