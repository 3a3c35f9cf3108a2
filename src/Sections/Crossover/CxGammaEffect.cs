/*
 * Turns a block into a cone-shaped strike whose strength follows missing health. The local owner
 * computes rage, reach, damage and launch. It draws the wave through CxGkWave and sends the same
 * values to the other clients, which run CxGkWave only to draw the wave and play its sound. Hits
 * are applied only by the owner, after the broadcast.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    // The Gamma Knuckles fusion: blocking sends a wave along the aim whose reach, damage and
    // launch grow as the holder's health falls.
    //
    // The owner decides the hits; the wave itself is drawn on every client.
    public class CxGammaEffect : CxFusionEffect
    {
        internal override CxFusion Fusion { get { return CxFusions.Gamma; } }
        protected override bool UsesBlock { get { return true; } }
        protected override void OnBlock()
        {
            // Remote copies of the effect return here, so cooldown and hits happen once, on the
            // owner's client.
            if (!IsLocal || !Alive || !Ready) return;
            StartCooldown(CxCfg.GkCooldown.Value);

            // Rage is the missing share of health: 25 of 100 gives 0.75. A zero max gives 0
            // instead of dividing by zero, and health above max clamps to 0.
            float lost = data.maxHealth > 0f ? Mathf.Clamp01(1f - data.health / data.maxHealth) : 0f;
            float reach = Mathf.Lerp(CxCfg.GkMinReach.Value, CxCfg.GkMaxReach.Value, lost);
            float damage = Mathf.Lerp(CxCfg.GkMinDamage.Value, CxCfg.GkMaxDamage.Value, lost) * Scale();
            // Halved because Vector2.Angle measures to one side of the aim: 90 gives 45 either
            // way. At 360 the limit is 180, which Angle never exceeds, so the test passes
            // everyone.
            float half = Mathf.Clamp(CxCfg.GkCone.Value, 10f, 360f) * 0.5f;
            // Unlike reach and damage, launch is a base plus a rage bonus, reaching GkLaunch +
            // GkRageLaunch at full rage.
            float launch = CxCfg.GkLaunch.Value + CxCfg.GkRageLaunch.Value * lost;

            Vector2 aim = AimOwner();
            Vector2 origin = (Vector2)transform.position;
            // Called directly rather than by RPC, so the owner sees the wave at once; RPC_Others
            // leaves the owner out, so it is not drawn twice.
            CxGkWave(player.playerID, origin.x, origin.y, aim.x, aim.y, reach, lost);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(CxGammaEffect), nameof(CxGkWave),
                    player.playerID, origin.x, origin.y, aim.x, aim.y, reach, lost);
            }

            // Every enemy within reach, inside the cone and in clear sight is hit.
            foreach (Player q in CxNet.Enemies(player))
            {
                Vector2 to = (Vector2)q.transform.position - origin;
                float dist = to.magnitude;
                // Reach is padded by the target's radius, so touching the body's edge counts.
                if (dist > reach + Players.Radius(q)) continue;
                // Within 0.5 units the cone test is skipped, since the angle of a nearly zero
                // vector means nothing.
                if (dist > 0.5f && Vector2.Angle(aim, to) > half) continue;
                if (!CxAim.Clear(origin, q.transform.position)) continue;
                // Knockback tilts the aim up by 0.3 before normalising, then scales it by launch.
                CxNet.Hit(player, q, aim, damage, (aim + Vector2.up * 0.3f).normalized * launch, 0.5f);
            }

            CxLog.Once("gamma", "Gamma Knuckles wave (rage " + lost.ToString("0.00")
                + ", reach " + reach.ToString("0.0") + ", damage " + damage.ToString("0") + ").");
        }

        [UnboundRPC]
        public static void CxGkWave(int playerID, float ox, float oy, float dx, float dy, float reach, float rage)
        {
            Player owner = Players.ById(playerID);
            if (owner == null || owner.data == null) return;
            Vector2 aim = new Vector2(dx, dy);
            if (aim.sqrMagnitude < 0.0001f) aim = Vector2.right;
            CxGammaWave.Spawn(new Vector2(ox, oy), aim.normalized, reach, rage);
            // As rage goes from 0 to 1, the second argument rises from 0.9 to 1.1 and the third
            // falls from 1.05 to 0.9.
            Sfx.Play("cx_gamma", 0.9f + 0.2f * rage, 1.05f - 0.15f * rage, 0f);
        }
    }
}
