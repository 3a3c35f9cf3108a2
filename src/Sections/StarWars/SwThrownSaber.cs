using System.Collections.Generic;
using UnboundLib;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars;

/// <summary>
/// A thrown lightsaber: it spins along the aim out to its range, turning back early if it strikes a
/// wall, then flies home to its owner. Every client flies its own copy; only the owner's copy cuts.
///
/// Cuts on the way out and on the way back are tracked separately, so an enemy can be cut once
/// in each pass.
/// </summary>
public class SwThrownSaber : MonoBehaviour
{
    /// <summary>
    /// Hard cap on flight time, after which the saber is removed even if it never returned.
    /// </summary>
    private const float MaxLife = 3.5f;

    /// <summary>
    /// One saber per owner ID; InFlight and the throw gate rely on this entry existing until the
    /// saber is destroyed.
    /// </summary>
    private static readonly Dictionary<int, SwThrownSaber> ByOwner = new Dictionary<int, SwThrownSaber>();

    private Player owner;
    private bool isOwner;
    private bool returning;
    private Vector2 pos;
    private Vector2 dir;
    private float damage;
    private float age;
    private float travelled;
    private float spin;
    private float trailTimer;
    private float soundTimer;
    private Color color;
    private bool hot;
    private SwBlade blade;
    private SpriteRenderer aura;

    /// <summary>Triggers cut once per enemy per pass.</summary>
    private readonly HashSet<int> hitOut = new HashSet<int>();
    private readonly HashSet<int> hitBack = new HashSet<int>();

    internal static bool InFlight(Player p)
    {
        // Unity's overloaded null check also treats a destroyed saber still in the map as not in
        // flight.
        return p != null && ByOwner.TryGetValue(p.playerID, out SwThrownSaber s) && s != null;
    }

    /// <summary>Spawns the flying blade on this client, replacing any earlier one of the same owner.
    /// Called on the owner's client when they throw, and on every other client when the throw RPC lands.</summary>
    internal static void Launch(Player p, Vector2 from, Vector2 dir, float damage)
    {
        if (ByOwner.TryGetValue(p.playerID, out SwThrownSaber old) && old != null)
            Destroy(old.gameObject);

        var go = new GameObject("XV_SwThrownSaber");
        var f = go.AddComponent<SwThrownSaber>();
        f.owner = p;
        f.isOwner = Players.IsLocal(p.data);
        f.pos = from;
        // A zero aim falls back to flying right so normalisation never divides by zero.
        f.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
        f.damage = damage;
        f.color = SwColors.Saber(p);
        f.hot = SwLightsaberEffect.Kyber(p);
        f.blade = new SwBlade(19, withHilt: true);
        f.aura = Fx.MakeSprite("XV_SwThrowAura", SwSprites.Glow, SwColors.A(f.color, 0.25f), 15);
        ByOwner[p.playerID] = f;
        Sfx.Play("sw_ignite", 0.4f, 1.1f);
        Sfx.Play("sw_throw", 0.7f);
    }

    internal static void ClearAll()
    {
        // Iterates a copy because OnDestroy removes entries from the dictionary.
        foreach (var saber in new List<SwThrownSaber>(ByOwner.Values))
            if (saber != null) Destroy(saber.gameObject);
        ByOwner.Clear();
    }

    /// <summary>
    /// At least 0.4 units, 15% wider for Kyber blades: 0.4 becomes 0.46.
    /// </summary>
    private float Radius => Mathf.Max(0.4f, SwCfg.StHitRadius.Value) * (hot ? 1.15f : 1f);

    private void Update()
    {
        float dt = Time.deltaTime;
        age += dt;
        if (owner == null || owner.data == null || owner.data.dead ||
            !owner.gameObject.activeInHierarchy || age > MaxLife)
        {
            Destroy(gameObject);
            return;
        }

        float speed = Mathf.Max(5f, SwCfg.StSpeed.Value);
        Vector2 stepOut, from;
        if (!returning)
        {
            float move = speed * dt;
            // A wall in the way turns the saber back where it struck.
            if (Technique.CastTerrainHit(pos, dir, move + 0.35f, out Vector2 wall, out _))
            {
                returning = true;
                Fx.Sparks(wall, -dir, 120f, 10, 4f, 12f, Color.Lerp(color, Color.white, 0.3f), 0.3f, 0.12f);
                Sfx.Play("sw_hit", 0.5f, 1.2f);
                stepOut = Vector2.zero;
            }
            else
            {
                stepOut = dir * move;
                travelled += move;
                // Range is at least 2 units; the final outbound step may overshoot it by up to one
                // frame's move.
                if (travelled >= Mathf.Max(2f, SwCfg.StRange.Value))
                    returning = true;
            }
        }
        else
        {
            Vector2 home = owner.transform.position;
            Vector2 toHome = home - pos;
            float d = toHome.magnitude;
            // Within 0.8 units counts as caught, which also stops it orbiting a moving owner.
            if (d < 0.8f)
            {
                // Back in the owner's hand.
                Fx.Flash(home, 1.6f, SwColors.A(color, 0.6f), 0.14f);
                Destroy(gameObject);
                return;
            }
            // Returns 20% faster than it flew out and never oversteps the owner: at speed 20 and
            // dt 0.02 it moves at most 0.48.
            stepOut = toHome / d * Mathf.Min(d, speed * 1.2f * dt);
        }
        from = pos;
        pos += stepOut;
        // Contact tests the whole segment moved this frame, so a fast saber cannot skip over a
        // target between frames.
        Contact(from, pos);

        spin += (hot ? 1260f : 1080f) * dt;
        float a = spin * Mathf.Deg2Rad;
        Vector2 axis = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        Vector2 bladeA = pos - axis * 0.15f;
        Vector2 bladeB = pos + axis * (Radius - 0.05f);
        float bladeWidth = hot ? 0.17f : 0.14f;
        blade.Draw(bladeA, bladeB, bladeWidth, color, 1f, hot, 0.45f);
        aura.transform.position = new Vector3(pos.x, pos.y, 0f);
        // The aura's diameter is 2.4 times the hit radius.
        float ar = Radius * 2.4f;
        aura.transform.localScale = new Vector3(ar, ar, 1f);

        trailTimer -= dt;
        if (trailTimer <= 0f)
        {
            trailTimer = 0.016f;
            Fx.Beam(bladeA, bladeB, bladeWidth * 3f, SwColors.A(color, 0.28f), 0.1f);
        }
        soundTimer -= dt;
        if (soundTimer <= 0f)
        {
            soundTimer = 0.3f;
            Sfx.Play("sw_swing", 0.3f, 1.25f);
        }
    }

    /// <summary>Erases enemy bullets the blade passes over on every client, and on the owner's client
    /// cuts each enemy in reach once per pass for the throw damage.</summary>
    private void Contact(Vector2 a, Vector2 b)
    {
        float r = Radius;
        foreach (var e in Bullets.All())
        {
            if (e.Go == null) continue;
            if (!Bullets.IsEnemyOf(e, owner)) continue;
            if (Bullets.DistanceToSegment(e.Go.transform.position, a, b) > r) continue;
            Bullets.Erase(e, SwColors.A(color, 0.8f));
        }
        // Bullet erasing above runs on every client; damage, knockback and cut effects only from
        // the owner's copy.
        if (!isOwner || damage <= 0f) return;
        // The set follows the current pass, so an enemy cut going out can be cut again on the way
        // back.
        HashSet<int> done = returning ? hitBack : hitOut;
        foreach (Player enemy in SwAim.Enemies(owner))
        {
            if (done.Contains(enemy.playerID)) continue;
            if (Bullets.DistanceToSegment(enemy.transform.position, a, b) > r + Players.Radius(enemy)) continue;
            done.Add(enemy.playerID);
            // Falls back to the throw direction when the saber did not move this frame.
            Vector2 pushDir = (b - a).sqrMagnitude > 0.0001f ? (b - a).normalized : dir;
            Technique.HitAnyone(enemy, owner, pushDir, damage, 0f, 0.3f);
            SwNet.Launch(enemy, (pushDir + Vector2.up * 0.35f).normalized * 12f, 0.3f);
            SwLightsaberEffect.SwSaberCutFx(owner.playerID, enemy.playerID);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(SwLightsaberEffect), nameof(SwLightsaberEffect.SwSaberCutFx), owner.playerID, enemy.playerID);
            SwLog.Once("throw_hit", $"Saber Throw cut an enemy for {damage:0}.");
        }
    }

    private void OnDestroy()
    {
        blade?.Destroy();
        if (aura != null) Destroy(aura.gameObject);
        // Removes the entry only if it still points here, so a replaced saber does not unregister
        // the new one.
        if (owner != null && ByOwner.TryGetValue(owner.playerID, out SwThrownSaber cur) && ReferenceEquals(cur, this))
            ByOwner.Remove(owner.playerID);
    }
}
