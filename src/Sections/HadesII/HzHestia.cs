using System.Collections.Generic;
using UnityEngine;
using CrossverseCards.Cards;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.HadesII;

// A hit against a foe stacks Scorch on them -- each stack a slice of Dps, for up
// to a capped number of stacks, and each refreshing the whole burn. On the local
// owner, every foe with stacked Scorch burns for `stacks * Dps` per second, ticked
// at a configured step. With Freezer Burn, hits add no Scorch here; TakeAll hands
// a foe's whole pile over at once.
public class HzHestia : HzBoonBase, IHzOnHit
{
    /// <summary>
    /// Keyed by playerID. An entry outlives its burn until Tick or TakeAll removes it, so every
    /// reader must check Until itself.
    /// </summary>
    private readonly Dictionary<int, Stack> stacks = new Dictionary<int, Stack>();
    /// <summary>
    /// Scratch key list reused each tick so Tick can remove entries from stacks while walking them
    /// without a fresh allocation.
    /// </summary>
    private readonly List<int> ids = new List<int>();
    private readonly PerTarget gate = new PerTarget();
    private float nextTick;

    protected override string Title => "Flame Strike";
    public int HitOrder => 2;
    private float Dps => Mathf.Max(0f, HzCfg.HesDps.Value) * Copies * HzBoon.Scale(player);

    public void OnBulletHit(Player target, Vector2 point, Vector2 vel)
    {
        if (Has<HzFreezerBurn>())
        {
            return;
        }
        AddScorch(target, 1f, false);
    }

    internal void AddScorch(Player target, float mult, bool frost)
    {
        if (target == null || target.data == null || target.data.dead) return;
        if (!gate.Ready(target, HzCfg.HesGate.Value)) return;
        int max = Mathf.Clamp(HzCfg.HesMax.Value, 1, 30);
        float secs = Mathf.Max(0.5f, HzCfg.HesSeconds.Value);
        stacks.TryGetValue(target.playerID, out Stack s);
        // A lapsed burn starts over from zero rather than resuming its old count.
        if (Time.time > s.Until) s.Count = 0;
        s.Count = Mathf.Min(max, s.Count + 1);  // stacks, up to the cap
        s.Until = Time.time + secs;             // each one refreshes the whole burn
        // Mult and Frost come from the latest hit only; a plain hit after a frosty one overwrites
        // both for the whole pile.
        s.Mult = Mathf.Max(0f, mult);
        s.Frost = frost;
        stacks[target.playerID] = s;
        // Starts the tick clock only when it has lapsed, so new hits never push back a tick that
        // is already due.
        if (nextTick < Time.time) nextTick = Time.time + Mathf.Max(0.1f, HzCfg.HesTick.Value);
        var p = (Vector2)target.transform.position;
        HzNet.Fx(HzFxKind.Scorch, target.playerID, p.x, p.y, s.Count, secs, frost ? 1f : 0f);
        HzLog.Once("hestia", "Flame Strike applied its first Scorch stack.");
    }

    // Hands over the target's Scorch pile, clearing it.
    internal float TakeAll(Player target)
    {
        if (target == null || !stacks.TryGetValue(target.playerID, out Stack s)) return 0f;
        stacks.Remove(target.playerID);
        // The entry is removed before this check so that an expired pile is cleared as well, yet
        // yields nothing.
        if (Time.time > s.Until) return 0f;
        // Example: 3 stacks, Dps 2, Mult 1.5 gives 9 per second of burn, handed over as one lump.
        return s.Count * Dps * s.Mult;
    }

    protected override void Tick()
    {
        // Only the owner's client deals burn damage; other clients keep stacks only to drive their
        // effects.
        if (stacks.Count == 0 || !IsLocal || Time.time < nextTick) return;
        float step = Mathf.Max(0.1f, HzCfg.HesTick.Value);
        nextTick = Time.time + step;
        ids.Clear();
        ids.AddRange(stacks.Keys);
        foreach (int id in ids)
        {
            Stack s = stacks[id];
            Player t = Players.ById(id);
            bool gone = t == null || t.data == null || t.data.dead || !t.gameObject.activeInHierarchy;
            if (gone || Time.time > s.Until)
            {
                stacks.Remove(id);
                // A dead or missing foe gets no clear message; only a live foe whose burn ran out
                // has its bar zeroed.
                if (!gone) HzNet.Fx(HzFxKind.Scorch, id, 0f, 0f, 0f, 0f, 0f); // clear their bar
                continue;
            }
            // Damage is per second scaled by the step. Example: 2 stacks, Dps 3, Mult 1, step 0.5
            // gives 3 per tick.
            HzBoon.Hurt(t, player, s.Count * Dps * s.Mult * step, Vector2.down);
            HzLog.Once("hestia_tick", $"Flame Strike dealt its first Scorch tick ({s.Count} stack(s)).");
        }
    }

    internal override void ResetRound()
    {
        stacks.Clear();
        gate.Clear();
    }

    private struct Stack
    {
        public int Count;
        public float Until;
        public float Mult;
        public bool Frost;
    }
}
