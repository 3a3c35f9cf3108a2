using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover;

/// <summary>
/// Tesseract Rift: when Instant Transmission actually carries you far enough, the straight
/// line you crossed becomes a tear - a beam from your departure point to your arrival that,
/// after a short unstable delay, snaps open. It erases bullets in the rift and wounds
/// enemies across it.
/// </summary>
public class CxRiftEffect : CxFusionEffect
{
    internal override CxFusion Fusion => CxFusions.Rift;

    private CxMotion motion;

    protected override void Start()
    {
        base.Start();
        if (!IsLocal) return;
        motion = CxMotion.For(player);
        motion.Teleported += OnTeleport;
    }

    protected override void OnDestroy()
    {
        if (motion != null) motion.Teleported -= OnTeleport;
        base.OnDestroy();
    }

    private void OnTeleport(Vector2 from, Vector2 to)
    {
        if (!Alive || !Ready || !Fused) return;
        // Minimum distance is floored at 0.5, so a very short teleport opens no rift.
        if (Vector2.Distance(from, to) < Mathf.Max(0.5f, CxCfg.TrMinDistance.Value)) return;
        StartCooldown(CxCfg.TrCooldown.Value);
        // Runs the RPC body locally so the caster also spawns a CxRift; only that copy deals
        // damage.
        CxTrRift(player.playerID, from.x, from.y, to.x, to.y);
        if (Players.Networked)
            NetworkingManager.RPC_Others(typeof(CxRiftEffect),
                nameof(CxTrRift), player.playerID, from.x, from.y, to.x, to.y);
        CxLog.Once("rift", $"Tesseract Rift opened ({Vector2.Distance(from, to):0.0} units).");
    }

    /// <summary>Everyone sees the rift: a quivering beam, then the tear.</summary>
    [UnboundRPC]
    public static void CxTrRift(int playerID, float ax, float ay, float bx, float by)
    {
        var owner = Players.ById(playerID);
        if (owner == null || owner.data == null) return;
        CxRift.Spawn(owner, new Vector2(ax, ay), new Vector2(bx, by));
        Sfx.Play("cx_rift_open", 0.8f, 1f);
    }
}

/// <summary>
/// The open rift itself: a beam across the crossed line with spinning rings at both ends
/// that quivers as it destabilises, then tears - erasing bullets along its width and
/// damaging enemies the tear crosses (scaled by the owner). Self-contained and timed; every
/// client animates and erases locally, the owner alone deals damage.
/// </summary>
public class CxRift : MonoBehaviour
{
    private Player owner;
    private bool isOwner;
    private bool snapped;
    private Vector2 a, b;
    private float delay, half;
    private float age;
    private SpriteRenderer core, glow;
    private SpriteRenderer endA, endB;

    /// <summary>Plant a rift from <paramref name="a"/> to <paramref name="b"/> for <paramref name="p"/>.</summary>
    internal static void Spawn(Player p, Vector2 a, Vector2 b)
    {
        var go = new GameObject("XV_CxRift");
        CxTransient.Add(go);
        var r = go.AddComponent<CxRift>();
        r.owner = p; r.a = a; r.b = b;
        // Both values are clamped so bad settings cannot make a zero delay (a divide by zero in
        // Update) or a huge width.
        r.delay = Mathf.Clamp(CxCfg.TrDelay.Value, 0.05f, 1.5f);
        r.half = Mathf.Clamp(CxCfg.TrHalfWidth.Value, 0.2f, 4f);
        // Set on every client; only the local owner's copy applies damage in Snap.
        r.isOwner = Players.IsLocal(p.data);
        r.glow = CxDraw.Make("TrGlow", Fx.BeamSprite, Color.clear, 14);
        r.core = CxDraw.Make("TrCore", CxSprites.SolidBeam, Color.clear, 15);
        r.endA = CxDraw.Make("TrEndA", Fx.RingSprite, Color.clear, 16);
        r.endB = CxDraw.Make("TrEndB", Fx.RingSprite, Color.clear, 16);
        r.endA.transform.position = a;
        r.endB.transform.position = b;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Total life is the delay plus a 0.25 s tear; for delay 0.5 the object is gone at 0.75 s.
        if (age >= delay + 0.25f) { Destroy(gameObject); return; }
        float spin = age * 400f;
        endA.transform.rotation = Quaternion.Euler(0f, 0f, spin);
        endB.transform.rotation = Quaternion.Euler(0f, 0f, -spin);
        if (age < delay)
        {
            // Destabilising: the line quivers as it brightens, still intact.
            float t = age / delay;
            // Width grows to 60% of the half width and shakes by 15% at 60 rad/s.
            float w = Mathf.Lerp(0.1f, half * 0.6f, t) * (1f + 0.15f * Mathf.Sin(age * 60f));
            Fx.Stretch(core, a, b, w);
            Fx.Stretch(glow, a, b, w * 3f);
            core.color = CxColors.A(Color.Lerp(CxColors.RiftBlue, CxColors.Rift, t), 0.5f + 0.3f * t);
            glow.color = CxColors.A(CxColors.RiftBlue, 0.35f);
            float s = 1.2f + 1.5f * t;
            endA.transform.localScale = endB.transform.localScale = new Vector3(s, s, 1f);
            endA.color = endB.color = CxColors.A(CxColors.Rift, 0.8f);
            return;
        }
        // snapped makes Snap run exactly once, on the first frame past the delay.
        if (!snapped)
        {
            snapped = true;
            Snap();
        }
        // For delay 0.5 and age 0.6, f is 0.6, so the tear is drawn at 60% width.
        float f = 1f - (age - delay) / 0.25f;      // the tear fades
        Fx.Stretch(core, a, b, half * 2f * f);
        Fx.Stretch(glow, a, b, half * 3f * f);
        core.color = CxColors.A(Color.white, f);
        glow.color = CxColors.A(CxColors.Rift, 0.5f * f);
        endA.color = endB.color = CxColors.A(CxColors.Rift, f);
    }

    private void Snap()
    {
        // Bullets are erased on every client, before the owner check, so all screens agree.
        Bullets.EraseInCapsule(a, b, half, owner, CxColors.Rift);
        Fx.Flash((a + b) * 0.5f, Vector2.Distance(a, b) * 0.6f + 2f, CxColors.A(CxColors.Rift, 0.6f), 0.18f);
        Sfx.Play("cx_rift", 1f, 1f);
        Fx.Shake((b - a).normalized * 1.5f);
        if (!isOwner || owner == null) return;
        float dmg = Mathf.Max(0f, CxCfg.TrDamage.Value) * CxNet.Scale(owner);
        Vector2 along = b - a;
        // For a near-zero rift the side direction falls back to up.
        Vector2 perp = along.sqrMagnitude > 0.0001f ? new Vector2(-along.y, along.x).normalized : Vector2.up;
        foreach (var e in CxNet.Enemies(owner))
        {
            Vector2 at = e.transform.position;
            if (CxAim.DistToSegment(at, a, b) > half + Players.Radius(e)) continue;
            // An enemy is thrown out on the side of the line it stands on.
            Vector2 dir = Vector2.Dot(at - a, perp) >= 0f ? perp : -perp;   // thrown sideways out of the tear
            CxNet.Hit(owner, e, dir, dmg,
                (dir + Vector2.up * 0.35f).normalized * Mathf.Max(0f, CxCfg.TrLaunch.Value), 0.4f);
            Fx.Sparks(at, dir, 120f, 10, 8f, 18f, CxColors.Rift, 0.25f, 0.12f);
        }
    }

    private void OnDestroy()
    {
        if (core != null) Destroy(core.gameObject);
        if (glow != null) Destroy(glow.gameObject);
        if (endA != null) Destroy(endA.gameObject);
        if (endB != null) Destroy(endB.gameObject);
    }
}
