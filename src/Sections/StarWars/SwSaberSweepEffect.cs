/*
 * On block, the local living owner, once off cooldown, aims once and drives the Lightsaber and
 * Force Push effects on the same object, using the sweep's own reach, range and power. It then
 * plays the visual burst locally and asks the other clients to play it too. SwSweepFx is the
 * visual path on every client and also re-arms readyAt there, so each client's gauge agrees.
 * Instances join SwRegistry so ResetAll can reach them, and they report to the HUD through
 * ISwGauge.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;

namespace CrossverseCards.Sections.StarWars {
  // Force Saber Sweep combo: ONE block swings your lightsaber AND unleashes a Force
  // Push, all aimed at your cursor. Needs both Lightsaber and Force Push.
  public class SwSaberSweepEffect : BlockTechnique, ISwGauge {
    public int GaugeOrder { get { return 5; } }
    public bool GaugeReady { get { return Time.time >= readyAt; } }
    public Color GaugeColor { get { return SwColors.Saber(player); } }
    /// <summary>
    /// Time.time at or after which the sweep may fire again; 0 means ready, which is what ResetAll
    /// restores.
    /// </summary>
    internal float readyAt;

    protected override void Awake() {
      base.Awake();
      // Paired with the removal in OnDestroy, so ResetAll does not keep reaching an instance after
      // it is destroyed.
      SwRegistry<SwSaberSweepEffect>.All.Add(this);
    }
    protected override void OnDestroy() {
      base.OnDestroy();
      SwRegistry<SwSaberSweepEffect>.All.Remove(this);
    }
    protected override void Started() { SwHud.Ensure(player); }
    internal static void ResetAll() { SwRegistry<SwSaberSweepEffect>.ForEach(s => s.readyAt = 0f); }

    private static float Cooldown { get { return Mathf.Max(0.3f, SwCfg.SsCooldown.Value); } }

    protected override void OnBlock() {
      // Only the owning client decides to fire; other clients receive the visuals through the RPC
      // below.
      if (!IsLocal || !Alive) return;
      if (Time.time < readyAt) return;

      SwLightsaberEffect saber = GetComponent<SwLightsaberEffect>();
      SwForcePushEffect push = GetComponent<SwForcePushEffect>();
      // Returns before arming the cooldown when neither partner effect exists, so a sweep that
      // would do nothing costs no cooldown. With only one partner present, that one still fires.
      if (saber == null && push == null) return;

      readyAt = Time.time + Cooldown;
      // Aim is read once, so the saber, the push and the visuals all share the same direction.
      Vector2 dir = AimOwner();
      if (saber != null) saber.Swing(dir, SwCfg.SsReach.Value);
      if (push != null) push.Fire(dir, SwCfg.SsPushRange.Value, SwCfg.SsPushPower.Value);
      // Called directly here because RPC_Others does not reach the sender. The remote calls also
      // re-arm readyAt on the other clients.
      SwSweepFx(player.playerID, dir.x, dir.y);
      if (Players.Networked)
        NetworkingManager.RPC_Others(typeof(SwSaberSweepEffect), nameof(SwSweepFx), player.playerID, dir.x, dir.y);
      SwLog.Once("sweep", string.Format("Force Saber Sweep fired (saber: {0}, push: {1}).",
        saber != null, push != null));
    }

    [UnboundRPC]
    public static void SwSweepFx(int playerID, float dx, float dy) {
      Player p = Players.ById(playerID);
      // Unknown or dead players get neither visuals nor a cooldown update.
      if (p == null || p.data == null || p.data.dead) return;
      SwSaberSweepEffect s = p.GetComponent<SwSaberSweepEffect>();
      // On remote clients this mirrors the owner's cooldown for the gauge. On the owner it writes
      // the same value that OnBlock has just set.
      if (s != null) s.readyAt = Time.time + Cooldown;

      Vector2 dir = new Vector2(dx, dy);
      // A near-zero direction from the network falls back to facing right, so the waves and sparks
      // still have a direction.
      dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
      Vector2 o = p.transform.position;
      Color c = SwColors.Saber(p);
      // Visual reach is the player's push range times SsPushRange, with the multiplier floored at
      // 0.2. A range of 10 with SsPushRange 0.1 gives 10 × 0.2 = 2.
      float reach = SwForcePushEffect.RangeFor(p) * Mathf.Max(0.2f, SwCfg.SsPushRange.Value);
      float angle = Mathf.Clamp(SwCfg.FpAngle.Value, 5f, 180f);
      SwWave.Launch(o, dir, reach * 0.9f, angle, SwColors.A(c, 0.9f), 0.03f);
      SwWave.Launch(o, dir, reach * 0.6f, angle, SwColors.A(Color.Lerp(c, Color.white, 0.5f), 0.8f), 0.09f);
      float scale = SwAim.Scale(p);
      // Offsets are multiplied by SwAim.Scale, so the flash and sparks sit the same proportional
      // distance ahead of players of any size.
      Fx.Flash(o + dir * 1.2f * scale, 3f * scale, SwColors.A(c, 0.6f), 0.18f);
      Fx.Sparks(o + dir * 1.4f * scale, dir, angle * 2f, 14, 12f, 28f,
        Color.Lerp(c, Color.white, 0.3f), 0.35f, 0.12f);
      Sfx.Play("sw_swing", 0.9f, 0.85f, 0f);
    }
  }
}
