/*
 * When the local owner teleports far enough while alive, ready and fused, this starts the cooldown
 * and shows a clap at both endpoints, sending the same visual call to other clients in networked
 * play. Only the owner applies damage, knockback and daze, to enemies within the radius of either
 * endpoint. The static RPC only draws and plays sound.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover;

/// <summary>
/// Transmission Clap: when Instant Transmission actually moves you far enough, both the
/// departure and the landing point clap - a burst of thunder and light that jolts and
/// dazes enemies too close to either end.
/// </summary>
public class CxClapEffect : CxFusionEffect
{
    internal override CxFusion Fusion => CxFusions.Clap;

    private CxMotion motion;

    protected override void Start()
    {
        base.Start();
        // Only the owner's copy subscribes, so hits are dealt once and remote copies get visuals
        // through the RPC alone.
        if (!IsLocal) return;
        motion = CxMotion.For(player);
        motion.Teleported += OnTeleport;
    }

    protected override void OnDestroy()
    {
        // motion stays null on non-local copies, which never subscribed.
        if (motion != null) motion.Teleported -= OnTeleport;
        base.OnDestroy();
    }

    private void OnTeleport(Vector2 from, Vector2 to)
    {
        if (!Alive || !Ready || !Fused) return;
        // The 0.5 floor applies even when the config is lower; a configured 0.2 still needs a
        // 0.5-unit teleport.
        if (Vector2.Distance(from, to) < Mathf.Max(0.5f, CxCfg.TcMinDistance.Value)) return;
        StartCooldown(CxCfg.TcCooldown.Value);

        float r = Mathf.Max(0.5f, CxCfg.TcRadius.Value);
        CxTcClap(player.playerID, from.x, from.y, to.x, to.y, r);
        if (Players.Networked)
            NetworkingManager.RPC_Others(typeof(CxClapEffect),
                nameof(CxTcClap), player.playerID, from.x, from.y, to.x, to.y, r);

        float damage = Mathf.Max(0f, CxCfg.TcDamage.Value) * Scale();
        foreach (var e in CxNet.Enemies(player))
        {
            Vector2 pos = e.transform.position;
            float dFrom = Vector2.Distance(pos, from);
            float dTo = Vector2.Distance(pos, to);
            Vector2 center = dFrom < dTo ? from : to;          // the nearer clap
            // The test uses the nearer endpoint: with r 2 and enemy radius 0.5, an enemy 1 unit
            // from the departure and 5 from the arrival is hit and pushed away from the departure.
            if (Mathf.Min(dFrom, dTo) > r + Players.Radius(e)) continue;
            Vector2 dir = pos - center;
            // Avoids normalizing a near-zero vector when the enemy stands on the clap centre.
            if (dir.sqrMagnitude < 0.01f) dir = Vector2.up;
            CxNet.Hit(player, e, dir, damage,
                (dir.normalized + Vector2.up * 0.3f).normalized * Mathf.Max(0f, CxCfg.TcPush.Value), 0.3f);
            CxDaze.Apply(e, Mathf.Max(0f, CxCfg.TcDaze.Value));
        }
        CxLog.Once("clap", $"Transmission Clap ({Vector2.Distance(from, to):0.0} unit teleport).");
    }

    [UnboundRPC]
    public static void CxTcClap(int playerID, float ax, float ay, float bx, float by, float r)
    {
        var owner = Players.ById(playerID);
        if (owner == null || owner.data == null) return;
        foreach (Vector2 at in new[] { new Vector2(ax, ay), new Vector2(bx, by) })
        {
            Fx.Flash(at, 3.5f, CxColors.A(Color.white, 0.95f), 0.14f);
            Fx.Ring(at, 0.4f, r * 2f, CxColors.Clap, 0.28f);
            Fx.Ring(at, 0.2f, r * 1.4f, CxColors.ClapBlue, 0.22f);
            Fx.Sparks(at, Vector2.up, 360f, 14, 8f, 20f, CxColors.Clap, 0.3f, 0.12f);
        }
        CxDraw.Bolt(new Vector2(ax, ay), new Vector2(bx, by), CxColors.A(CxColors.ClapBlue, 0.6f),
            0.1f, 0.2f, 6, 0.3f);
        Sfx.Play("cx_clap", 1f, 1f);
        Fx.Shake(Vector2.up * 1.5f);
    }
}
