using System;
using System.Collections.Generic;
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Demeter, Ice Strike: builds Chill per hit; enough stacks inside the decay window freeze
    // the target for a beat and deal shatter damage.
    public class HzDemeter : HzBoonBase, IHzOnHit
    {
        protected override string Title => "Ice Strike";
        public int HitOrder => 2;

        // Each copy lowers the threshold by 1 (down to DemStacksMin).
        internal int FreezeAt => Mathf.Max(Mathf.Max(1, HzCfg.DemStacksMin.Value), HzCfg.DemStacks.Value - (Copies - 1));

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            // Holding HzFreezerBurn turns off the plain chill on hit.
            if (Has<HzFreezerBurn>()) return;
            AddChill(target);
        }

        // Returns true when the hit froze the target.
        internal bool AddChill(Player target)
        {
            if (target == null || target.data == null || target.data.dead) return false;
            if (immuneUntil.TryGetValue(target.playerID, out var imm) && Time.time < imm) return false;
            // Per-target gate between chill stacks.
            if (!gate.Ready(target, HzCfg.DemGate.Value)) return false;
            float decay = Mathf.Max(0.5f, HzCfg.DemDecay.Value);
            stacks.TryGetValue(target.playerID, out var st);
            // Stacks older than the decay window start over from zero instead of carrying on.
            if (Time.time > st.Until) st.Count = 0;
            st.Count++;
            st.Until = Time.time + decay;
            var at = (Vector2)target.transform.position;
            if (st.Count >= FreezeAt)
            {
                // The stack is cleared on freeze, and immunity covers the freeze plus DemImmune,
                // so a chain freeze cannot land at once.
                stacks.Remove(target.playerID);
                float freeze = Mathf.Max(0.1f, HzCfg.DemFreeze.Value);
                immuneUntil[target.playerID] = Time.time + freeze + Mathf.Max(0f, HzCfg.DemImmune.Value);
                var dmg = Mathf.Max(0f, HzCfg.DemShatter.Value) * Copies * HzBoon.Scale(player);
                HzNet.Fx(HzFxKind.Freeze, target.playerID, at.x, at.y, freeze, 0f, 0f);
                HzBoon.Hurt(target, player, dmg, Vector2.up);
                HzLog.Once("demeter_freeze", string.Format("Ice Strike Froze an enemy for the first time ({0:0} damage, {1:0.#}s).", dmg, freeze));
                // With Freezer Burn, the fresh freeze detonates.
                var freezerBurn = player.GetComponent<HzFreezerBurn>();
                if (freezerBurn != null) freezerBurn.Detonate(target);
                return true;
            }
            // Stack is a struct, so the changed copy has to be written back.
            stacks[target.playerID] = st;
            HzNet.Fx(HzFxKind.Chill, target.playerID, at.x, at.y, st.Count, decay, 0f);
            HzLog.Once("demeter", "Ice Strike chilled an enemy for the first time.");
            return false;
        }

        internal override void ResetRound()
        {
            stacks.Clear();
            immuneUntil.Clear();
            gate.Clear();
        }

        private struct Stack { public int Count; public float Until; }
        private readonly Dictionary<int, Stack> stacks = new Dictionary<int, Stack>();
        private readonly Dictionary<int, float> immuneUntil = new Dictionary<int, float>();
        private readonly PerTarget gate = new PerTarget();
    }
}
