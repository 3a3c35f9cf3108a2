using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover;

/// <summary>
/// Thunderstorm Flash: a dash or teleport of 2.5+ units calls down a storm. Enemies along
/// the flash path are struck, a chain bolt leaps from each struck enemy to the nearest
/// un-struck one, and if nobody was on the path the landing point is struck instead.
/// </summary>
public class CxThunderEffect : CxFusionEffect
{
    internal override CxFusion Fusion => CxFusions.Thunder;

    private CxMotion motion;

    protected override void Start()
    {
        base.Start();
        // Only the owning client subscribes, so damage and the storm RPC come from one machine;
        // remote copies leave motion null.
        if (!IsLocal) return;
        motion = CxMotion.For(player);
        motion.Dashed += OnMove;
        motion.Teleported += OnMove;
    }

    protected override void OnDestroy()
    {
        if (motion != null)
        {
            motion.Dashed -= OnMove;
            motion.Teleported -= OnMove;
        }
        base.OnDestroy();
    }

    private void OnMove(Vector2 from, Vector2 to)
    {
        if (!Alive || !Ready || !Fused) return;
        // A move shorter than 2.5 units returns before StartCooldown, so short hops never spend
        // the cooldown.
        if (Vector2.Distance(from, to) < 2.5f) return;           // long moves only
        StartCooldown(CxCfg.TsCooldown.Value);

        float scale = Scale();
        // Path radius is floored at 0.5, so a zero or negative setting still strikes enemies right
        // on the line.
        float pathR = Mathf.Max(0.5f, CxCfg.TsPathRadius.Value);
        var hits = new List<Vector2>();
        var hitIds = new HashSet<int>();

        // 1) Enemies along the flash path get jolted where they stand.
        var enemies = CxNet.Enemies(player);
        foreach (var e in enemies)
        {
            float d = CxAim.DistToSegment(e.transform.position, from, to);
            // Enemy radius widens the band: with radius 1.5 and body radius 0.5, a centre 2 units
            // off the segment still counts.
            if (d > pathR + Players.Radius(e)) continue;
            hitIds.Add(e.playerID);
            hits.Add(e.transform.position);
            CxNet.Hit(player, e, Vector2.down,
                Mathf.Max(0f, CxCfg.TsDamage.Value) * scale, new Vector2(0f, 14f), 0.3f);
        }

        // 2) Chain: the nearest un-struck enemy to each struck enemy gets zapped.
        var chainTargets = new List<Vector2>();
        foreach (var e in enemies)
        {
            if (!hitIds.Contains(e.playerID)) continue;
            Player best = null;
            // Each chain search starts at the chain range (floor 0.5), so only a closer un-struck
            // enemy can be picked.
            float bestD = Mathf.Max(0.5f, CxCfg.TsChainRange.Value);
            foreach (var other in enemies)
            {
                if (hitIds.Contains(other.playerID)) continue;
                float d = Vector2.Distance(e.transform.position, other.transform.position);
                if (d < bestD) { bestD = d; best = other; }
            }
            if (best == null) continue;
            // Marking the chain target struck keeps later sources from picking it again, and its
            // position is not added to hits.
            hitIds.Add(best.playerID);
            // Arc endpoints are stored in pairs, source then target; the RPC draws them two at a
            // time.
            chainTargets.Add(e.transform.position);
            chainTargets.Add(best.transform.position);
            CxNet.Hit(player, best, Vector2.down,
                Mathf.Max(0f, CxCfg.TsChainDamage.Value) * scale, Vector2.zero, 0.4f);
        }

        // 3) Nobody on the path: strike the landing point instead.
        if (hits.Count == 0)
        {
            // The landing point is drawn as a strike even when no enemy is inside the landing
            // radius.
            hits.Add(to);
            float r = Mathf.Max(0f, CxCfg.TsLandRadius.Value);
            foreach (var e in enemies)
            {
                if (Vector2.Distance(e.transform.position, to) > r + Players.Radius(e)) continue;
                CxNet.Hit(player, e, Vector2.down,
                    Mathf.Max(0f, CxCfg.TsDamage.Value) * scale, new Vector2(0f, 14f), 0.3f);
            }
        }

        string strikePath = CxPath.Encode(hits);
        string arcs = CxPath.Encode(chainTargets);
        // Drawn locally first, then sent to others, because RPC_Others skips the sender.
        CxTsStorm(player.playerID, from.x, from.y, to.x, to.y, strikePath, arcs);
        if (Players.Networked)
            NetworkingManager.RPC_Others(typeof(CxThunderEffect),
                nameof(CxTsStorm), player.playerID, from.x, from.y, to.x, to.y, strikePath, arcs);
        CxLog.Once("thunder", $"Thunderstorm Flash struck {hits.Count} point(s).");
    }

    /// <summary>Everyone sees the flash bolt, each strike and the chain arcs.</summary>
    [UnboundRPC]
    public static void CxTsStorm(int playerID, float ax, float ay, float bx, float by,
        string strikes, string arcs)
    {
        var owner = Players.ById(playerID);
        if (owner == null || owner.data == null) return;
        Vector2 a = new Vector2(ax, ay);
        Vector2 b = new Vector2(bx, by);
        CxDraw.Bolt(a, b, CxColors.Bolt, 0.25f, 0.3f, 8, 0.5f);
        foreach (Vector2 s in CxPath.Decode(strikes))
            CxDraw.SkyBolt(s, CxColors.Bolt, 0.35f, 0.3f);
        var arcPoints = CxPath.Decode(arcs);
        // Reading in steps of two ignores a stray last point if the decoded list has an odd count.
        for (int i = 0; i + 1 < arcPoints.Count; i += 2)
            CxDraw.Bolt(arcPoints[i], arcPoints[i + 1], CxColors.StormBlue, 0.2f, 0.3f, 7, 0.6f);
        Sfx.Play("cx_thunder", 1f, Random.Range(0.95f, 1.08f));
        Fx.Shake(Vector2.down * 2f);
    }
}
