using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover;

/// <summary>
/// Monowire Web: jump off a wall, then press Jump again in mid-air to fire a wire.
/// It lashes the nearest enemy within range - a taut line that erases shots it
/// brushes, hauls the target toward you, and chips it; with no one to lash, it whirls
/// and sweeps the area.
/// </summary>
public class CxWireEffect : CxFusionEffect
{
    internal override CxFusion Fusion => CxFusions.Wire;

    private PlayerJump boundJump;
    private int lastJumpFrame = -1;

    protected override void Start()
    {
        base.Start();
        BindJump();
    }

    /// <summary>Hook whatever PlayerJump object this player has.</summary>
    private void BindJump()
    {
        // Rebinding compares the current jump object with the bound one, so a repeat call with the
        // same object changes nothing.
        PlayerJump jump = data != null ? data.jump : null;
        if (jump == boundJump) return;
        // The old handler is removed before the new one is added, so OnJump is never attached
        // twice.
        if (boundJump != null) boundJump.JumpAction -= OnJump;
        boundJump = jump;
        if (boundJump != null) boundJump.JumpAction += OnJump;
    }

    /// <summary>
    /// Records the frame of a normal jump, so the same press does not also fire the wire.
    /// </summary>
    private void OnJump() => lastJumpFrame = Time.frameCount;

    private void Update()
    {
        // Rebinds once every 60 frames in case data.jump was replaced.
        if (Time.frameCount % 60 == 0) BindJump();       // cheap self-heal if the jump object swapped
    }

    private void LateUpdate()
    {
        try
        {
            // Runs in LateUpdate so a jump handled earlier this frame has already set
            // lastJumpFrame.
            if (!IsLocal || data == null || data.input == null) return;
            var input = data.input;
            // A press already used by a normal jump this frame is skipped.
            if (!input.jumpWasPressed || lastJumpFrame == Time.frameCount) return;
            if (!Alive || data.isStunned || input.stunnedInput || !Ready) return;
            // Airborne with no jumps left: the press is a spent mid-air jump.
            if (data.isGrounded || data.currentJumps > 0) return;       // need a spent mid-air jump
            // Needs more than 0.1 s since the wall grab and at least 0.1 s since the last jump.
            if (data.sinceWallGrab <= 0.1f || data.sinceJump < 0.1f) return;
            if (!Fused) return;
            Fire();
        }
        catch (System.Exception ex) { CxLog.Warn("Monowire Web", ex); }
    }

    private void Fire()
    {
        // Cooldown starts before the target search, so lash and whirl cost the same.
        StartCooldown(CxCfg.MwCooldown.Value);
        Vector2 origin = transform.position;
        float scale = Scale();

        // Range is floored at 2 units, whatever the setting.
        Player target = CxAim.Nearest(player, origin, Mathf.Max(2f, CxCfg.MwRange.Value), true);
        if (target != null)
        {
            Vector2 at = target.transform.position;
            CxMwLash(player.playerID, origin.x, origin.y, at.x, at.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(CxWireEffect), nameof(CxMwLash),
                    player.playerID, origin.x, origin.y, at.x, at.y);
            // pull points from the target toward the caster; the knockback adds 0.2 up before
            // normalising, then scales by the yank setting.
            Vector2 pull = (origin - at).normalized;   // toward us, yanking a little upward
            CxNet.Hit(player, target, -pull,
                Mathf.Max(0f, CxCfg.MwDamage.Value) * scale,
                (pull + Vector2.up * 0.2f).normalized * Mathf.Max(0f, CxCfg.MwYank.Value), 0.4f);
            CxLog.Once("wire_lash", $"Monowire Web lashed player {target.playerID}.");
        }
        else
        {
            // Whirl radius is floored at 0.5, and the RPC sends this value so every client erases
            // the same area.
            float r = Mathf.Max(0.5f, CxCfg.MwWhirlRadius.Value);
            CxMwWhirl(player.playerID, origin.x, origin.y, r);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(CxWireEffect), nameof(CxMwWhirl),
                    player.playerID, origin.x, origin.y, r);
            foreach (var e in CxNet.Enemies(player))
            {
                if (Vector2.Distance(e.transform.position, origin) > r + Players.Radius(e)) continue;
                // Each enemy is pushed straight outward from the caster.
                CxNet.Hit(player, e, (Vector2)e.transform.position - origin,
                    Mathf.Max(0f, CxCfg.MwWhirlDamage.Value) * scale, Vector2.zero, 0.4f);
            }
            CxLog.Once("wire_whirl", "Monowire Web whirled (nobody in reach).");
        }
    }

    protected override void OnDestroy()
    {
        if (boundJump != null) boundJump.JumpAction -= OnJump;
        base.OnDestroy();
    }

    /// <summary>Everyone sees the wire; bullets the line crosses are erased.</summary>
    [UnboundRPC]
    public static void CxMwLash(int playerID, float ax, float ay, float bx, float by)
    {
        var owner = Players.ById(playerID);
        if (owner == null || owner.data == null) return;
        Vector2 a = new Vector2(ax, ay);
        Vector2 b = new Vector2(bx, by);
        // Every client erases bullets along the line itself; the RPC sends only the endpoints.
        Bullets.EraseInCapsule(a, b, 0.5f, owner, CxColors.Wire);
        CxWireFx.Lash(a, b);
        Sfx.Play("cx_wire", 0.9f, 1f);
    }

    /// <summary>Everyone sees the whirl; bullets near the caster are erased.</summary>
    [UnboundRPC]
    public static void CxMwWhirl(int playerID, float x, float y, float r)
    {
        var owner = Players.ById(playerID);
        if (owner == null || owner.data == null) return;
        CxAim.EraseNear(new Vector2(x, y), r, owner, CxColors.Wire);
        CxWireFx.Whirl(owner, r);
        Sfx.Play("cx_wire", 0.8f, 0.85f);
    }
}

/// <summary>
/// Visuals for a Monowire Web lash or whirl: a taut line with twin strands to the target,
/// or a whirl of tether dashes around the caster. Pure visuals; timed.
/// </summary>
public class CxWireFx : MonoBehaviour
{
    /// <summary>
    /// Holds three lines for a lash and twelve for a whirl; Apply indexes them to match.
    /// </summary>
    private readonly System.Collections.Generic.List<SpriteRenderer> lines =
        new System.Collections.Generic.List<SpriteRenderer>();
    private Player follow;             // whirl: trail around this player
    private Vector2 a, b;              // lash: caster and target
    private float radius;
    private float age, life;
    private bool whirl;

    /// <summary>A taut wire from <paramref name="a"/> to <paramref name="b"/>; a flash at the end.</summary>
    internal static void Lash(Vector2 a, Vector2 b)
    {
        var go = new GameObject("XV_CxWire");
        CxTransient.Add(go);
        var f = go.AddComponent<CxWireFx>();
        // A lash lasts 0.3 s and keeps fixed endpoints; it does not follow either player.
        f.a = a; f.b = b; f.life = 0.3f;
        for (int i = 0; i < 3; i++)
            f.lines.Add(CxDraw.Make("MwLine", CxSprites.SolidBeam, Color.clear, 16));
        Fx.Flash(b, 2.5f, CxColors.A(CxColors.Wire, 0.9f), 0.15f);
        Fx.Sparks(b, a - b, 90f, 10, 8f, 18f, CxColors.Wire, 0.25f, 0.12f);
        f.Apply();
    }

    /// <summary>Tether dashes chasing each other around the caster.</summary>
    internal static void Whirl(Player p, float r)
    {
        var go = new GameObject("XV_CxWhirl");
        CxTransient.Add(go);
        var f = go.AddComponent<CxWireFx>();
        f.follow = p; f.radius = r; f.whirl = true; f.life = 0.35f;
        for (int i = 0; i < 12; i++)
            f.lines.Add(CxDraw.Make("MwWhirl", CxSprites.SolidBeam, Color.clear, 16));
        f.Apply();
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The object is destroyed once age reaches life, and OnDestroy removes the sprite objects
        // too.
        if (age >= life) { Destroy(gameObject); return; }
        Apply();
    }

    private void Apply()
    {
        // Fade runs from 1 to 0 over the lifetime.
        float f = 1f - age / life;
        if (!whirl)
        {
            Vector2 dir = b - a;
            // For a near-zero wire the strands spread along Vector2.up so normalising a zero
            // vector is avoided.
            Vector2 perp = dir.sqrMagnitude > 0.0001f ? new Vector2(-dir.y, dir.x).normalized : Vector2.up;
            Fx.Stretch(lines[0], a, b, 0.12f);
            lines[0].color = CxColors.A(CxColors.Wire, f);
            Fx.Stretch(lines[1], a, b + perp * 0.7f, 0.06f);   // twin strands
            Fx.Stretch(lines[2], a, b - perp * 0.7f, 0.06f);
            lines[1].color = lines[2].color = CxColors.A(CxColors.WebWhite, 0.8f * f);
            return;
        }
        // If the followed player is gone, the whirl centres on a, which a whirl never sets.
        Vector2 c = follow != null ? (Vector2)follow.transform.position : a;
        float spin = age * 1500f;
        for (int i = 0; i < lines.Count; i++)
        {
            // Twelve 30-degree arcs make a full circle; spinning 1500 degrees per second turns it
            // about 1.5 times in 0.35 s.
            float a0 = (spin + i * 30f) * Mathf.Deg2Rad;
            float a1 = (spin + i * 30f + 30f) * Mathf.Deg2Rad;
            Vector2 p0 = c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * radius;
            Vector2 p1 = c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * radius;
            Fx.Stretch(lines[i], p0, p1, 0.1f);
            lines[i].color = CxColors.A(i % 2 == 0 ? CxColors.Wire : CxColors.WebWhite, f);
        }
    }

    private void OnDestroy()
    {
        foreach (var r in lines) if (r != null) Destroy(r.gameObject);
    }
}
