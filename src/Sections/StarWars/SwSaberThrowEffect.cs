using System.Collections.Generic;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars;

/// <summary>
/// Saber Throw. Pressing block again while it is on cooldown hurls the saber ahead along your aim:
/// it flies out to a set range, or until it strikes a wall, then comes back to you on every client.
/// </summary>
public class SwSaberThrowEffect : Technique, ISwGauge
{
    internal static void ResetAll()
    {
        SwRegistry<SwSaberThrowEffect>.ForEach(s => s.readyAt = 0f);
    }

    public int GaugeOrder => 10;
    /// <summary>
    /// Ready only when the cooldown has passed and this player's saber is back, matching the throw
    /// condition in LateUpdate.
    /// </summary>
    public bool GaugeReady => Time.time >= readyAt && !SwThrownSaber.InFlight(player);
    public Color GaugeColor => SwColors.Saber(player);
    internal float readyAt;
    private bool prevOnCd;

    protected override void Awake()
    {
        base.Awake();
        SwRegistry<SwSaberThrowEffect>.All.Add(this);
    }

    private void Start()
    {
        SwHud.Ensure(player);
    }

    private void OnDestroy()
    {
        SwRegistry<SwSaberThrowEffect>.All.Remove(this);
    }

    /// <summary>Throws when block is pressed again during its cooldown, a moment after the block
    /// itself, once the throw is off cooldown and no saber is already in flight.</summary>
    private void LateUpdate()
    {
        // Only the local owner reads input; other clients launch through the RPC.
        if (!IsLocal || data == null || data.input == null || data.block == null) return;
        Block block = data.block;
        bool onCd = block.IsOnCD();
        // prevOnCd requires block to have been on cooldown on the previous frame too, so the press
        // that starts the block cannot also throw; sinceBlock > 0.12 adds a short delay after the
        // block.
        if (data.input.shieldWasPressed && prevOnCd && onCd && block.sinceBlock > 0.12f &&
            Alive && Time.time >= readyAt && !SwThrownSaber.InFlight(player))
        {
            Vector2 aim = AimOwner();
            Vector2 c = Ahead(player.transform.position, aim, 0.6f * SwAim.Scale(player));
            // Launches locally first, then tells the others, so the owner's copy exists the same
            // frame.
            SwSaberThrow(player.playerID, c.x, c.y, aim.x, aim.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(SwSaberThrowEffect), nameof(SwSaberThrow), player.playerID, c.x, c.y, aim.x, aim.y);
            SwLog.Once("throw", "Saber Throw hurled the saber.");
        }
        // Updated every frame, including frames where the throw was skipped.
        prevOnCd = onCd;
    }

    /// <summary>Broadcast from the owner; every client launches the saber, and only the owner's copy
    /// carries the caster's damage.</summary>
    [UnboundRPC]
    public static void SwSaberThrow(int playerID, float x, float y, float dx, float dy)
    {
        Player p = Players.ById(playerID);
        if (p == null || p.data == null || p.data.dead) return;
        var tech = p.GetComponent<SwSaberThrowEffect>();
        if (tech != null)
            tech.readyAt = Time.time + Mathf.Max(0.3f, SwCfg.StCooldown.Value);
        float damage = 0f;
        // Damage stays 0 on remote clients, so their copies only erase bullets and never cut.
        if (Players.IsLocal(p.data))
        {
            Gun gun = p.data.weaponHandler != null ? p.data.weaponHandler.gun : null;
            damage = Mathf.Max(0f, SwCfg.StDamage.Value) * Technique.DamageScale(gun) * SwLightsaberEffect.DamageMult(p);
        }
        SwThrownSaber.Launch(p, new Vector2(x, y), new Vector2(dx, dy), damage);
    }
}
