using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Aphrodite, Flutter Strike: Weak on hit (their damage lowered); enemies within close
    // range take more damage, ramping to a cap.
    public class HzAphrodite : HzBoonBase, IHzOnHit
    {
        protected override string Title => "Flutter Strike";
        public int HitOrder => 1;
        private readonly PerTarget gate = new PerTarget();
        /// <summary>
        /// The Weak amount grows with copies, capped at AphWeakMax clamped to the range 0 to 1.
        /// </summary>
        internal float Weak => Mathf.Min(Mathf.Max(0f, HzCfg.AphWeak.Value) * Copies, Mathf.Clamp01(HzCfg.AphWeakMax.Value));

        // While a target is within AphRange, incoming damage grows per copy up to AphCloseMax.
        internal float CloseMult(Player target)
        {
            if (target == null || player == null) return 1f;
            if (((Vector2)(target.transform.position - player.transform.position)).magnitude > Mathf.Max(0f, HzCfg.AphRange.Value)) return 1f;
            // For example 0.1 per copy with two copies and a cap of 0.3 gives a 1.2 times damage
            // multiplier.
            return 1f + Mathf.Min(Mathf.Max(0f, HzCfg.AphClose.Value) * Copies, Mathf.Max(0f, HzCfg.AphCloseMax.Value));
        }

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            // Holding HzCharm turns Flutter Strike off, and each enemy is throttled to once every
            // 0.2 seconds.
            if (Has<HzCharm>()) return;
            if (!gate.Ready(target, 0.2f)) return;
            float seconds = Mathf.Max(0.2f, HzCfg.AphSeconds.Value);
            var at = (Vector2)target.transform.position;
            HzNet.Fx(HzFxKind.Weak, target.playerID, at.x, at.y, seconds, Weak, 0f);
            HzLog.Once("aphrodite", string.Format("Flutter Strike made an enemy Weak for the first time (-{0:0}% damage).", Weak * 100f));
        }

        internal override void ResetRound() => gate.Clear();
    }
}
