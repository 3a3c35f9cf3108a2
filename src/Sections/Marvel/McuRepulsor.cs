using System;
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Marvel;

/// <summary>The Iron Man repulsor blast: an instant held beam in the aim direction that
/// wounds everyone it crosses and flings them away. It goes off when the player blocks,
/// on its own cooldown. Every client draws the blast.</summary>
public class McuRepulsor : BlockTechnique, IMcuGauge
{
    internal float readyAt;

    public int GaugeOrder => 10;
    public int GaugeCount => 1;
    /// <summary>
    /// The gauge lights once the cooldown has passed.
    /// </summary>
    public int GaugeLit => Time.time >= readyAt ? 1 : 0;
    public Color GaugeColor => McuColors.Repulsor;

    protected override void Awake()
    {
        base.Awake();
        McuRegistry<McuRepulsor>.All.Add(this);
    }

    protected override void Started() => McuHud.Ensure(player);
    protected override void OnDestroy()
    {
        base.OnDestroy();
        McuRegistry<McuRepulsor>.All.Remove(this);
    }

    /// <summary>Makes every repulsor ready to fire again.</summary>
    internal static void RearmAll()
    {
        // Setting readyAt to 0 makes the Time.time comparison pass at once.
        McuRegistry<McuRepulsor>.ForEach(r => r.readyAt = 0f);
    }

    /// <summary>The blast width for this player: the base width times the linear stacking
    /// of Repulsor Blast copies, scaled further by their own Arc Reactor.</summary>
    internal static float WidthFor(Player p)
    {
        // The width is floored at 0.2 before the stacking multiplier. Arc Reactor owners get a
        // further multiplier, floored at 0.2.
        float width = Mathf.Max(0.2f, McuCfg.RpWidth.Value)
            * McuStack.Linear(p, "Repulsor Blast", McuCfg.RpMax.Value, McuCfg.RpStackWidth.Value);
        if (p != null && p.GetComponent<McuArcReactor>() != null) width *= Mathf.Max(0.2f, McuCfg.ArRepulsorWidth.Value);
        return width;
    }

    /// <summary>The blast damage for this player.</summary>
    internal static float DamageFor(Player p) =>
        Mathf.Max(0f, McuCfg.RpDamage.Value) * McuStack.Linear(p, "Repulsor Blast", McuCfg.RpMax.Value, McuCfg.RpStackDamage.Value);

    internal float Width => WidthFor(player);

    protected override void OnBlock()
    {
        // Only the local, living owner fires, which keeps damage from being applied once per
        // client.
        if (!IsLocal || !Alive || Time.time < readyAt) return;
        // no blast while the unibeam is active
        if (McuStack.Unibeam(player)) return;
        // The cooldown is floored at 0.3 seconds, so blocking every frame cannot fire a stream of
        // beams.
        readyAt = Time.time + Mathf.Max(0.3f, McuCfg.RpCooldown.Value);

        var aim = AimOwner();
        float max = Mathf.Max(2f, McuCfg.RpLength.Value);
        float width = Width;
        float dmg = DamageFor(player) * Technique.DamageScale(Gun);
        int hit = Beam(player, data, aim, max, width, dmg,
            Mathf.Max(0f, McuCfg.RpLaunch.Value), Mathf.Max(0f, McuCfg.RpRecoil.Value),
            out var origin, out var end, out bool hitWall);

        McuRepulsorFx(player.playerID, origin.x, origin.y, end.x, end.y, width, hitWall);
        if (Players.Networked)
            NetworkingManager.RPC_Others(typeof(McuRepulsor), nameof(McuRepulsorFx),
                new object[] { player.playerID, origin.x, origin.y, end.x, end.y, width, hitWall });
        McuLog.Once("repulsor",
            $"Repulsor Blast fired (width {width:0.00}, length {Vector2.Distance(origin, end):0.0}, {hit} hit, {McuStack.Count(player, "Repulsor Blast")} copies).");
    }

    // ---- the beam ------

    /// <summary>An instant held beam from a character. Walls stop it, everyone within it
    /// is wounded and flung at the blast's angle, and the caster may be recoiled along it.
    /// Returns the number of enemies hit.</summary>
    internal static int Beam(Player player, CharacterData data, Vector2 aim, float max,
        float width, float dmg, float launch, float recoil, out Vector2 origin, out Vector2 end, out bool hitWall)
    {
        // Ahead of the owner's body, so the beam starts at the muzzle.
        origin = Technique.Ahead(player.transform.position, aim, Players.Radius(player) + 0.15f);
        float reach = Technique.CastTerrain(origin, aim, max, out _);
        end = origin + aim * reach;
        // A reach even 0.05 short of full length counts as a wall hit, which draws the sparks at
        // the end.
        hitWall = reach < max - 0.05f;
        int hit = 0;
        foreach (var h in McuNet.Enemies(player))
        {
            if (Bullets.DistanceToSegment(h.transform.position, origin, end) > width * 0.5f + Players.Radius(h)) continue;
            // Blocking enemies still receive the damage and launch calls but are left out of the
            // returned hit count.
            if (!McuNet.Blocking(h)) hit++;
            McuNet.Damage(h, player, aim, dmg);
            McuNet.Launch(h, (aim + Vector2.up * 0.2f).normalized * launch, 0.5f);
        }
        // Recoil: push the caster back along the beam.
        if (recoil > 0f && McuNet.VelocityField != null && data != null && data.playerVel != null)
        {
            var v = McuNet.Velocity(data);
            // Velocity is written through a reflected field, so recoil runs only when that field
            // was found.
            McuNet.VelocityField.SetValue(data.playerVel, v - aim * recoil);
        }
        return hit;
    }

    [UnboundLib.Networking.UnboundRPC]
    public static void McuRepulsorFx(int playerID, float ox, float oy, float ex, float ey,
        float width, bool hitWall)
    {
        var p = Players.ById(playerID);
        if (p == null) return;
        var r = p.GetComponent<McuRepulsor>();
        // Remote clients restart the caster's cooldown on receipt, so their gauge matches the
        // owner's.
        if (r != null) r.readyAt = Time.time + Mathf.Max(0.3f, McuCfg.RpCooldown.Value);

        var origin = new Vector2(ox, oy);
        var end = new Vector2(ex, ey);
        // A zero-length beam, fired right against a wall, falls back to pointing right so the
        // sparks and shake still have a direction.
        var dir = (end - origin).sqrMagnitude > 0.0001f ? (end - origin).normalized : Vector2.right;

        Sfx.Play("mcu_repulsor", 0.9f, UnityEngine.Random.Range(0.95f, 1.06f));
        Fx.Beam(origin, end, width, McuColors.A(McuColors.Repulsor, 0.85f), 0.28f);
        Fx.Beam(origin, end, width * 0.45f, Color.white, 0.22f);
        Fx.Flash(origin, 2.2f, McuColors.A(McuColors.Repulsor, 0.95f), 0.18f);
        Fx.Ring(origin, 0.2f, 1.6f, McuColors.A(Color.white, 0.9f), 0.2f);
        for (int i = 1; i <= 3; i++)
            Fx.Ring(Vector2.Lerp(origin, end, i / 4f), width * 0.4f, width * 1.4f, McuColors.A(McuColors.Repulsor, 0.7f), 0.22f + i * 0.03f);
        if (hitWall) Fx.Sparks(end, -dir, 120f, 12, 5f, 13f, McuColors.Repulsor, 0.35f);
        Fx.Flash(end, 1.6f, McuColors.A(McuColors.Repulsor, 0.8f));
        Fx.Shake(dir * 0.6f);
    }
}

/// <summary>Iron Man's arc reactor: a shield that soaks damage for a while, then knits
/// itself back together when the player goes a moment unhurt.</summary>
public class McuArcReactor : MonoBehaviour
{
    Player player;
    CharacterData data;
    internal float shield;
    float flash;
    SpriteRenderer ring, glow;

    /// <summary>
    /// The maximum shield scales with the number of copies and can change mid-round. Update clamps
    /// the shield down when the maximum drops.
    /// </summary>
    internal float Max => Mathf.Max(0f, McuCfg.ArShield.Value) * Copies;
    int Copies => McuStack.Copies(player, "Arc Reactor", McuCfg.ArMax.Value);

    void Awake()
    {
        player = GetComponent<Player>();
        data = GetComponent<CharacterData>();
        // The shield starts full.
        shield = Max;
        McuRegistry<McuArcReactor>.All.Add(this);
    }

    /// <summary>Refills every reactor's shield.</summary>
    internal static void RearmAll()
    {
        McuRegistry<McuArcReactor>.ForEach(a => a.shield = a.Max);
    }

    /// <summary>Take a hit: the shield goes first, and whatever it cannot take goes
    /// through. Returns the damage left for the health bar.</summary>
    internal float Absorb(float damage)
    {
        // An empty shield or non-positive damage passes through unchanged. For example, a shield
        // of 30 hit for 50 returns 20.
        if (shield <= 0f || damage <= 0f) return damage;
        float taken = Mathf.Min(shield, damage);
        shield -= taken;
        flash = 1f;
        if (player != null && BodyVisibility.Visible(player))
        {
            var pos = (Vector2)player.transform.position;
            float pr = Players.Radius(player);
            Fx.Ring(pos, pr * 1.8f, pr * 3.2f, McuColors.A(McuColors.Repulsor, 0.9f), 0.2f);
            if (shield <= 0f)
            {
                Sfx.Play("mcu_reactor_break", 0.8f, 1f);
                Fx.Flash(pos, pr * 5f, McuColors.A(McuColors.Repulsor, 0.8f), 0.22f);
                Fx.Sparks(pos, Vector2.up, 360f, 14, 5f, 12f, McuColors.Repulsor, 0.35f);
            }
            else Sfx.Play("mcu_reactor_hit", 0.55f, UnityEngine.Random.Range(0.95f, 1.1f));
        }
        McuLog.Once("arc", $"Arc Reactor shield soaked {taken:0} damage.");
        return damage - taken;
    }

    /// <summary>Restores a share of the maximum shield, never past the maximum.</summary>
    internal void Refill(float share)
    {
        if (share <= 0f) return;
        // A shield at or below 0.5 counts as broken. Draw uses the same threshold, so the sound
        // plays as the ring reappears.
        bool wasDead = shield <= 0.5f;
        shield = Mathf.Min(Max, shield + Max * share);
        flash = 1f;
        if (wasDead && shield > 0.5f && player != null && BodyVisibility.Visible(player))
            Sfx.Play("mcu_reactor_up", 0.5f, 1.1f);
    }

    void Update()
    {
        if (data == null || player == null) return;
        float max = Max;
        if (shield > max) shield = max;

        // the reactor only rebuilds once the player has been left well alone
        if (data.isPlaying && !data.dead && shield < max &&
            McuDamageClock.Since(player) >= Mathf.Max(0f, McuCfg.ArDelay.Value))
        {
            bool wasDead = shield <= 0f;
            shield = Mathf.MoveTowards(shield, max,
                Mathf.Max(0f, McuCfg.ArRate.Value) * Copies * Time.deltaTime);
            if (wasDead && shield > 0f && BodyVisibility.Visible(player))
                Sfx.Play("mcu_reactor_up", 0.45f, 1f);
        }
        flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 4f);
        Draw();
    }

    void Draw()
    {
        // A shield at 0.5 or less is hidden, so tiny leftover values do not flicker the ring.
        if (!data.isPlaying || data.dead || shield <= 0.5f || !BodyVisibility.Visible(player))
        {
            if (ring != null) ring.enabled = false;
            if (glow != null) glow.enabled = false;
            return;
        }
        if (ring == null) ring = Fx.MakeSprite("XV_McuArcRing", McuSprites.Hex, Color.white, 11);
        if (glow == null) glow = Fx.MakeSprite("XV_McuArcGlow", Visuals.GlowSprite, Color.white, ZDraw.Aura);
        ring.enabled = glow.enabled = true;

        float frac = Max > 0f ? shield / Max : 0f;
        float pr = Players.Radius(player);
        var at = player.transform.position;
        float size = pr * 2.9f * (1f + 0.03f * Mathf.Sin(Time.time * 6f) + flash * 0.15f);
        ring.transform.position = at;
        ring.transform.localScale = new Vector3(size, size, 1f);
        ring.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 25f);
        ring.color = McuColors.A(McuColors.Repulsor, 0.18f + 0.3f * frac + 0.4f * flash);
        glow.transform.position = at;
        glow.transform.localScale = new Vector3(size * 1.2f, size * 1.2f, 1f);
        glow.color = McuColors.A(McuColors.Repulsor, 0.05f + 0.08f * frac + 0.25f * flash);
    }

    void OnDisable()
    {
        // hide the shield while the body is disabled
        if (ring != null) ring.enabled = false;
        if (glow != null) glow.enabled = false;
    }

    void OnDestroy()
    {
        McuRegistry<McuArcReactor>.All.Remove(this);
        if (ring != null) Destroy(ring.gameObject);
        if (glow != null) Destroy(glow.gameObject);
    }
}
