/*
 * Simulates a thrown hammer as a standalone object that flies out, turns, and homes back to its
 * thrower until caught. Spawn registers each hammer in a shared static list keyed by owner and
 * throw id. Find and InFlight search that list, and OnDestroy removes entries from it. Each frame,
 * Update ages the hammer, runs the outbound or homeward step, then Draw places the sprites. Every
 * client moves the hammer and turns it locally, but only the owner's client deals damage,
 * knockback and bolts. The owner also broadcasts the turn point and the bolt and arc effects
 * through McuMjolnir RPCs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Marvel;

/// <summary>Mjolnir's hurled hammer. Lives on its own object and travels until it
/// returns and is caught. Each client simulates it against its local view, so every
/// player sees the hammer the moment it is thrown. Each struck player is hit once per
/// journey. The owner broadcasts where the hammer turns for home.</summary>
public class McuHammer : MonoBehaviour
{
    /// <summary>
    /// Seconds after which Update destroys the hammer whatever its phase, so a hammer that never
    /// reaches its owner still disappears.
    /// </summary>
    const float MaxLife = 4.5f;
    /// <summary>
    /// Serves both as the hit radius added to each player's radius and, halved, as the gap kept
    /// from walls.
    /// </summary>
    const float HitRadius = 0.65f;

    /// <summary>
    /// Shared by all hammers on this client; OnDestroy and ClearAll keep it in step with live
    /// objects.
    /// </summary>
    static readonly List<McuHammer> All = new();

    Player owner;
    int ownerId;
    int id;
    bool isOwner;

    bool returning;
    bool storm;
    Vector2 pos, dir;
    float speed, travelled, range;
    float age, spin, trail;
    /// <summary>
    /// Player IDs struck on the way out and on the way back; Homeward checks both sets, so each
    /// enemy is struck at most once per throw.
    /// </summary>
    readonly HashSet<int> hitOut = new();
    readonly HashSet<int> hitBack = new();

    SpriteRenderer body, glow;

    internal static bool InFlight(Player p)
    {
        if (p == null) return false;
        // True while any hammer of this owner is registered, whether outbound or homeward.
        foreach (var h in All) if (h != null && h.ownerId == p.playerID) return true;
        return false;
    }

    internal static McuHammer Find(int ownerId, int id)
    {
        foreach (var h in All) if (h != null && h.ownerId == ownerId && h.id == id) return h;
        return null;
    }

    internal static void Spawn(Player owner, int id, Vector2 from, Vector2 dir, int kind = 0)
    {
        // A repeated Spawn for the same owner and throw id is ignored, so one throw never creates
        // two hammers.
        if (Find(owner.playerID, id) != null) return;
        var go = new GameObject("XV_McuHammer");
        var h = go.AddComponent<McuHammer>();
        h.owner = owner;
        h.ownerId = owner.playerID;
        h.id = id;
        h.isOwner = Players.IsLocal(owner.data);
        // Kind 2 forces Stormbreaker and kind 0 picks it when the owner has McuStormbreaker; any
        // other kind gives a plain hammer.
        h.storm = kind == 2 || (kind == 0 && owner.GetComponent<McuStormbreaker>() != null);
        h.pos = from;
        h.dir = dir;
        // Speed is at least 5. For example, MjSpeed 20 with SbSpeedMult 1.5 gives 30 for
        // Stormbreaker and 20 otherwise.
        h.speed = Mathf.Max(5f, McuCfg.MjSpeed.Value) * (h.storm ? Mathf.Max(0.2f, McuCfg.SbSpeedMult.Value) : 1f);
        h.range = Mathf.Max(2f, McuCfg.MjRange.Value);
        h.glow = Fx.MakeSprite("XV_McuHammerGlow", Visuals.GlowSprite, Color.clear, 16);
        h.body = Fx.MakeSprite("XV_McuHammerBody", h.storm ? McuSprites.Axe : McuSprites.Hammer,
            Color.white, 18);
        All.Add(h);
        Sfx.Play("mcu_hammer_throw", 0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
        Fx.Flash(from, 1.8f, McuColors.A(McuColors.Lightning, 0.7f));
        h.Draw();
    }

    internal static void ClearAll()
    {
        // Loops over a copy and empties the list at once, so Find and InFlight stop seeing these
        // hammers before Unity finishes destroying them.
        foreach (var h in All.ToArray()) if (h != null) Destroy(h.gameObject);
        All.Clear();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        age += dt;
        if (owner == null || age > MaxLife || owner.data == null || owner.data.dead
            || !owner.gameObject.activeInHierarchy)
        {
            Destroy(gameObject);
            return;
        }
        try
        {
            if (!returning) Outbound(dt);
            else Homeward(dt);
        }
        catch (Exception ex)
        {
            McuLog.Warn("Hammer", ex);
            Destroy(gameObject);
            return;
        }
        if (this == null) return;
        Draw();
    }

    void Outbound(float dt)
    {
        float step = speed * dt;

        // it cannot pass through walls
        if (Technique.CastTerrainHit(pos, dir, step + HitRadius * 0.5f, out Vector2 wallAt, out _))
        {
            pos = wallAt - dir * (HitRadius * 0.5f);
            Fx.Sparks(pos, -dir, 120f, 10, 5f, 12f, McuColors.Steel, 0.25f);
            OwnerTurn();
            return;
        }

        var a = pos;
        var b = pos + dir * step;
        foreach (var e in McuNet.Enemies(owner))
        {
            if (hitOut.Contains(e.playerID)) continue;
            // Tests the whole segment swept this frame, so a fast hammer cannot skip past a player
            // between two frames.
            if (Bullets.DistanceToSegment(e.transform.position, a, b) > HitRadius + Players.Radius(e)) continue;
            hitOut.Add(e.playerID);
            // The first enemy struck ends the outbound leg at the end of this frame's step.
            // Non-owner clients turn locally here but do not broadcast.
            if (isOwner) OwnerStrike(e, dir, withBolt: true);
            pos = b;
            TurnAt(pos, broadcast: isOwner);
            return;
        }
        pos = b;
        travelled += step;
        // Only free flight adds to the distance travelled; a wall or an enemy turns the hammer
        // before range is reached.
        if (travelled >= range) OwnerTurn();
    }

    void OwnerTurn()
    {
        TurnAt(pos, broadcast: isOwner);
    }

    /// <summary>Switch to the homeward phase. Idempotent so a late turn message cannot
    /// snap a homeward hammer back out.</summary>
    internal void TurnAt(Vector2 at, bool broadcast)
    {
        // A turn while already homeward never sends the hammer back out. A received position moves
        // the hammer halfway toward it; the owner's own repeat call changes nothing.
        if (returning)
        {
            // already homeward: only accept small corrections
            if (!broadcast) pos = Vector2.Lerp(pos, at, 0.5f);
            return;
        }
        returning = true;
        pos = at;
        Sfx.Play("mcu_hammer_turn", 0.5f, UnityEngine.Random.Range(0.95f, 1.05f));
        if (broadcast)
        {
            // The arguments are sent in the order ownerId, id, x, y.
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(McuMjolnir), nameof(McuMjolnir.McuHammerTurn),
                    new object[] { ownerId, id, at.x, at.y });
            // Stormbreaker: detonate where a throw that struck no one ends
            if (storm && hitOut.Count == 0) OwnerBolt(at, struck: null);
        }
    }

    void Homeward(float dt)
    {
        var op = owner.transform.position;
        var to = (Vector2)op - pos;
        float dist = to.magnitude;
        // Homeward speed is 15% faster, in units per second; dt is applied where it is used below.
        float step = speed * 1.15f;
        // Catches once within the larger of 0.8 and one frame's travel, plus half the owner's
        // radius. At speed 20 and dt 0.02 the step is 0.46, so 0.8 applies; with radius 1 the
        // catch distance is 1.3.
        if (dist <= Mathf.Max(0.8f, step * dt) + Players.Radius(owner) * 0.5f)
        {
            Catch();
            return;
        }
        // Aims at the owner's current position each frame, so the hammer follows a moving thrower.
        // dist is positive here because the catch test above returns first.
        dir = to / dist;

        var a = pos;
        var b = pos + dir * step * dt;
        foreach (var e in McuNet.Enemies(owner))
        {
            // Enemies struck outbound are skipped. The loop does not stop at a hit, so several
            // enemies can be struck in one frame.
            if (hitBack.Contains(e.playerID) || hitOut.Contains(e.playerID)) continue;
            if (Bullets.DistanceToSegment(e.transform.position, a, b) > HitRadius + Players.Radius(e)) continue;
            hitBack.Add(e.playerID); // one hit per journey either way
            if (isOwner) OwnerStrike(e, dir, withBolt: false);
        }
        pos = b;
    }

    void Catch()
    {
        // Effects play only when the owner is visible, but the hammer is always destroyed.
        if (BodyVisibility.Visible(owner))
        {
            Sfx.Play("mcu_hammer_catch", 0.7f, 1f);
            Fx.Flash(owner.transform.position, 1.6f, McuColors.A(McuColors.Lightning, 0.6f));
            Fx.Sparks(owner.transform.position, dir, 100f, 8, 3f, 8f, McuColors.Lightning, 0.25f);
        }
        Destroy(gameObject);
    }

    void OwnerStrike(Player p, Vector2 d, bool withBolt)
    {
        // Damage is scaled by the owner's gun; null is passed when there is no weapon handler.
        float m = Technique.DamageScale(owner.data.weaponHandler != null ? owner.data.weaponHandler.gun : null);
        McuNet.Damage(p, owner, d, Mathf.Max(0f, McuCfg.MjDamage.Value) * m);
        // Knockback is tilted upward by 0.35 before normalizing, so victims are lifted as well as
        // pushed.
        McuNet.Launch(p, (d + Vector2.up * 0.35f).normalized * Mathf.Max(0f, McuCfg.MjKnock.Value), 0.45f);
        McuLog.Once("mjolnir_hit", $"Mjolnir struck player {p.playerID}.");
        if (withBolt) OwnerBolt(p.transform.position, p);
    }

    /// <summary>The hammer's detonation, plus Stormbreaker's chained lightning.</summary>
    void OwnerBolt(Vector2 at, Player struck)
    {
        float m = Technique.DamageScale(owner.data.weaponHandler != null ? owner.data.weaponHandler.gun : null);
        // For example, a bolt radius of 2 with SbRadiusMult 1.5 gives 3 for Stormbreaker; the
        // radius is never below 0.5.
        float radius = Mathf.Max(0.5f, McuCfg.MjBoltRadius.Value)
            * (storm ? Mathf.Max(0.2f, McuCfg.SbRadiusMult.Value) : 1f);
        float dmg = (Mathf.Max(0f, McuCfg.MjBoltDamage.Value)
            + (storm ? Mathf.Max(0f, McuCfg.SbBoltDamage.Value) : 0f)) * m;

        McuMjolnir.McuBoltFx(at.x, at.y, radius, storm);
        if (Players.Networked)
            NetworkingManager.RPC_Others(typeof(McuMjolnir), nameof(McuMjolnir.McuBoltFx),
                new object[] { at.x, at.y, radius, storm });
        var victims = new List<Player>();
        foreach (var e in McuNet.Enemies(owner))
        {
            var ep = (Vector2)e.transform.position;
            if (Vector2.Distance(ep, at) > radius + Players.Radius(e)) continue;
            // When an enemy sits at the blast centre, up is used as the push direction so it is
            // never zero.
            McuNet.Damage(e, owner, (ep - at).sqrMagnitude > 0.01f ? ep - at : Vector2.up, dmg);
            victims.Add(e);
        }

        if (!storm) return;

        // Stormbreaker: lightning chains on from the strike
        McuLog.Once("storm", "Stormbreaker lightning storm struck.");
        // At most 8 links are made; the loop also ends when no unstruck enemy is within range.
        int chains = Mathf.Clamp(McuCfg.SbChains.Value, 0, 8);
        float range = Mathf.Max(1f, McuCfg.SbChainRange.Value);
        float chainDmg = Mathf.Max(0f, McuCfg.SbChainDamage.Value) * m;
        var from = at;
        for (int i = 0; i < chains; i++)
        {
            Player next = null;
            // Only enemies strictly closer than range qualify. Each link is measured from the last
            // victim, hopping to the nearest enemy not yet struck.
            float best = range;
            foreach (var e in McuNet.Enemies(owner))
            {
                if (victims.Contains(e)) continue;
                float d = Vector2.Distance(from, e.transform.position);
                if (d < best) { best = d; next = e; }
            }
            if (next == null) break;
            var to = (Vector2)next.transform.position;
            McuMjolnir.McuArcFx(from.x, from.y, to.x, to.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(McuMjolnir), nameof(McuMjolnir.McuArcFx),
                    new object[] { from.x, from.y, to.x, to.y });
            McuNet.Damage(next, owner, to - from, chainDmg);
            victims.Add(next);
            from = to;
        }
    }

    void Draw()
    {
        // Spins 900 degrees per second and reverses direction once homeward.
        spin += Time.deltaTime * (returning ? -900f : 900f);
        body.transform.position = new Vector3(pos.x, pos.y, 0f);
        body.transform.rotation = Quaternion.Euler(0f, 0f, spin);
        float bs = storm ? 1.55f : 1.35f;
        body.transform.localScale = new Vector3(bs, bs, 1f);
        glow.transform.position = body.transform.position;
        // The glow pulses between 85% and 115% of its base size of 2.2.
        float gs = 2.2f * (1f + 0.15f * Mathf.Sin(age * 40f));
        glow.transform.localScale = new Vector3(gs, gs, 1f);
        glow.color = McuColors.A(storm ? McuColors.PaleGold : McuColors.Lightning, 0.4f);

        // a lightning trail behind it
        trail -= Time.deltaTime;
        if (trail <= 0f)
        {
            // At most one spark is made per frame, with at least 0.03 s between sparks.
            // Stormbreaker draws extra arcs more often.
            trail = 0.03f;
            var off = new Vector2(-dir.y, dir.x) * UnityEngine.Random.Range(-0.5f, 0.5f);
            Fx.Spark(pos + off, -dir * 5f + off * 8f, 0.1f, storm ? McuColors.PaleGold : McuColors.Lightning, 0.2f, 16);
            if (UnityEngine.Random.value < (storm ? 0.35f : 0.15f))
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                var arc = pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(0.8f, 1.6f);
                McuFx.Bolt(pos, arc, 0.08f, storm ? McuColors.PaleGold : McuColors.Lightning, 0.08f, 3, 0.4f);
            }
        }
    }

    void OnDestroy()
    {
        // Removing the entry makes InFlight false again. The sprites live on separate objects, so
        // they are destroyed here explicitly.
        All.Remove(this);
        if (body != null) Destroy(body.gameObject);
        if (glow != null) Destroy(glow.gameObject);
    }
}
