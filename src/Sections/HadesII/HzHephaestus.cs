using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Hephaestus, Volcanic Strike: every few hits, a blast around the hit that damages and
    // knocks back nearby enemies.
    public class HzHephaestus : HzBoonBase, IHzOnHit
    {
        protected override string Title => "Volcanic Strike";
        public int HitOrder => 3;
        private int hits;
        private float nextBlast;
        // Blast damage grows with copies and the owner's damage scale.
        internal float BlastDamage => Mathf.Max(0f, HzCfg.HepDamage.Value) * Copies * HzBoon.Scale(player);

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            // Holding HzBoiling turns Volcanic Strike off.
            if (Has<HzBoiling>()) return;
            hits++;
            // With HepHits at 3, every third counted hit can set off a blast.
            if (hits < Mathf.Max(1, HzCfg.HepHits.Value)) return;
            // Blasts keep a minimum gap; hits keep counting while waiting.
            if (Time.time < nextBlast) return;
            hits = 0;
            nextBlast = Time.time + Mathf.Max(0f, HzCfg.HepMinGap.Value);
            float radius = Mathf.Max(0.5f, HzCfg.HepRadius.Value) * HzBoon.Size(player);
            float dmg = BlastDamage;
            float knock = Mathf.Max(0f, HzCfg.HepKnock.Value);
            foreach (var e in HzBoon.EnemiesIn(player, point, radius).ToArray())
            {
                var away = (Vector2)e.transform.position - point;
                // An enemy standing right on the hit point is pushed up so the direction is never
                // zero.
                if (away.sqrMagnitude < 0.01f) away = Vector2.up;
                HzBoon.Hurt(e, player, dmg, away);
                if (knock > 0f) HzNet.Launch(e, (away.normalized + Vector2.up * 0.4f).normalized * knock, 0.3f);
            }
            HzNet.Fx(HzFxKind.Blast, player.playerID, point.x, point.y, radius, 0f, 0f);
            HzLog.Once("hephaestus", string.Format("Volcanic Strike set off its first Blast ({0:0} damage, radius {1:0.#}).", dmg, radius));
        }

        internal override void ResetRound()
        {
            hits = 0;
            nextBlast = 0f;
        }
    }
}
