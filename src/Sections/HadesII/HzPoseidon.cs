using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Poseidon, Wave Strike: a splash that hurts every enemy near the hit, plus a throw that
    // launches the struck enemy into the air.
    public class HzPoseidon : HzBoonBase, IHzOnHit
    {
        protected override string Title => "Wave Strike";
        public int HitOrder => 3;
        private readonly PerTarget gate = new PerTarget();
        // Splash damage grows with copies and the owner's damage scale.
        internal float SplashDamage => Mathf.Max(0f, HzCfg.PosSplash.Value) * Copies * HzBoon.Scale(player);

        public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
        {
            // Holding HzBoiling turns Wave Strike off; otherwise once per enemy per cooldown.
            if (Has<HzBoiling>()) return;
            if (!gate.Ready(target, HzCfg.PosCooldown.Value)) return;
            // The hit velocity sets the direction; with none, it falls back to the direction from
            // the owner to the target, and then to right.
            Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : ((Vector2)(target.transform.position - player.transform.position)).normalized;
            if (dir.sqrMagnitude < 0.01f) dir = Vector2.right;
            float radius = Mathf.Max(0.5f, HzCfg.PosRadius.Value) * HzBoon.Size(player);
            float splash = SplashDamage;
            // Every enemy in the radius takes the splash, pushed away from the hit point.
            foreach (var e in HzBoon.EnemiesIn(player, point, radius).ToArray())
                HzBoon.Hurt(e, player, splash, (Vector2)e.transform.position - point);
            // The struck enemy is thrown along the hit, tilted upward; more copies throw harder, up to a cap.
            float throwSpeed = Mathf.Min(Mathf.Max(0f, HzCfg.PosSpeed.Value) * Copies, Mathf.Max(0f, HzCfg.PosSpeedMax.Value));
            Vector2 throwDir = (dir + Vector2.up * Mathf.Max(0f, HzCfg.PosUp.Value)).normalized;
            if (HzBoon.IsEnemy(player, target)) HzNet.Launch(target, throwDir * throwSpeed, Mathf.Max(0f, HzCfg.PosFlying.Value));
            HzNet.Fx(HzFxKind.Splash, target.playerID, point.x, point.y, dir.x, dir.y, radius);
            HzLog.Once("poseidon", string.Format("Wave Strike splashed for the first time ({0:0} damage, throw {1:0}).", splash, throwSpeed));
        }

        internal override void ResetRound() => gate.Clear();
    }
}
