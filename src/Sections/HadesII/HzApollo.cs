using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Apollo, Nova Strike: the hit Dazes the target for a short moment, giving their shots a
    // chance to veer.
    public class HzApollo : HzBoonBase, IHzOnHit
    {
        protected override string Title => "Nova Strike";
        public int HitOrder => 1;

        // The veer chance grows with copies, capped at ApoChanceMax.
        internal float Chance => Mathf.Min(Mathf.Max(0f, HzCfg.ApoChance.Value) * Copies, Mathf.Clamp01(HzCfg.ApoChanceMax.Value));

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            // Holding HzCharm turns Nova Strike off.
            if (Has<HzCharm>()) return;
            // Per-enemy throttle.
            if (!gate.Ready(target, 0.2f)) return;
            float seconds = Mathf.Max(0.2f, HzCfg.ApoSeconds.Value);
            var at = (Vector2)target.transform.position;
            HzNet.Fx(HzFxKind.Daze, target.playerID, at.x, at.y, seconds, Chance, 0f);
            HzLog.Once("apollo", string.Format("Nova Strike Dazed an enemy for the first time ({0:0}% veer).", Chance * 100f));
        }

        internal override void ResetRound() => gate.Clear();

        private readonly PerTarget gate = new PerTarget();
    }
}
