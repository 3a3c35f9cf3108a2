/*
 * Gives a player flight on a fuel reserve, plus the aura, ring and fuel bar drawn around them.
 * TickFlight takes the caller's velocity by reference for a time step, either burning fuel to push
 * it upward or recharging, and Recharge can also be called on its own. Fuel starts at -1 as a "not
 * yet filled" mark, and whichever of Start, TickFlight or Recharge runs first fills it to MaxFuel.
 * Update reads the flying state from the mover, not from TickFlight, and the static RefuelAll
 * refills every instance at once.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Matrix;

/// <summary>
/// The One: flight on a fuel reserve. Holding jump in the air, a moment after jumping, burns fuel
/// to climb toward a set speed; otherwise the reserve refills, faster on the ground. An aura and a
/// ring surround the body, and the owner sees a fuel bar while the reserve is not full.
/// </summary>
public class MxOne : Technique
{
    /// <summary>
    /// Refills the reserve of every The One in the scene.
    /// </summary>
    internal static void RefuelAll()
    {
        // Scans the whole scene on each call, so instances whose Start has not run yet also end up
        // full.
        foreach (MxOne one in UnityEngine.Object.FindObjectsOfType<MxOne>())
            one.fuel = one.MaxFuel;
    }

    private MxMover mover;
    /// <summary>
    /// Negative means unfilled. TickFlight and Recharge fill it when they see a negative value, in
    /// case they run before Start.
    /// </summary>
    private float fuel = -1f;
    private float nextJet;
    private float nextSpark;
    private bool loggedFlight;
    private SpriteRenderer aura;
    private SpriteRenderer ring;
    private SpriteRenderer bar;
    private SpriteRenderer barBack;

    /// <summary>
    /// The 0.1 s floor keeps the reserve positive, so the fill fraction in ShowBar never divides by
    /// zero.
    /// </summary>
    private float MaxFuel => Mathf.Max(0.1f, MxConfig.OneFlightSeconds.Value);

    private void Start()
    {
        mover = MxMover.For(player);
        fuel = MaxFuel;
    }

    /// <summary>While jump is held in the air and fuel remains, burns fuel and accelerates the given
    /// velocity upward and returns true; otherwise recharges the reserve and returns false.</summary>
    internal bool TickFlight(ref Vector2 v, float dt)
    {
        if (fuel < 0f)
            fuel = MaxFuel;
        GeneralInput input = data.input;
        // The 0.12 s wait after the jump means that holding jump through a jump only starts flight
        // once it has passed. Stunned input, being grounded or an empty reserve all fall through
        // to Recharge.
        if (input != null && input.jumpIsPressed && !input.stunnedInput && !data.isGrounded && data.sinceJump > 0.12f && fuel > 0f)
        {
            // Drains one unit per second of flight and clamps at zero, so MaxFuel 2 gives 2 s of
            // held flight.
            fuel = Mathf.Max(0f, fuel - dt);
            float climb = Mathf.Max(0.5f, MxConfig.OneFlySpeed.Value);
            // Only raises v.y toward climb and leaves a faster upward speed alone. With v.y 0,
            // climb 5, accel 20 and dt 0.02, v.y becomes 0.4.
            if (v.y < climb)
                v.y = Mathf.MoveTowards(v.y, climb, Mathf.Max(1f, MxConfig.OneFlyAccel.Value) * dt);
            if (!loggedFlight)
            {
                loggedFlight = true;
                MxLog.First("one_fly", "The One flight active for the first time.");
            }
            return true;
        }
        // Every step that is not flying recharges, in the air as well as on the ground.
        Recharge(dt);
        return false;
    }

    /// <summary>Refills the reserve at the grounded or airborne rate.</summary>
    internal void Recharge(float dt)
    {
        if (fuel < 0f)
            fuel = MaxFuel;
        // A null data falls back to the air rate. Negative rates clamp to zero, so the reserve
        // never drains here.
        float rate = data != null && data.isGrounded ? MxConfig.OneRegenGround.Value : MxConfig.OneRegenAir.Value;
        fuel = Mathf.Min(MaxFuel, fuel + Mathf.Max(0f, rate) * dt);
    }

    private void Update()
    {
        bool show = Alive && BodyVisibility.Visible(player);
        // Creates the sprites on first use. The ring is made together with the aura, so checking
        // the aura alone covers both.
        if (aura == null)
        {
            aura = Fx.MakeSprite("XV_MxOneAura", Visuals.GlowSprite, MxColors.A(MxColors.Green, 0.15f), 11);
            ring = Fx.MakeSprite("XV_MxOneRing", Fx.RingSprite, MxColors.A(MxColors.Pale, 0.2f), 12);
            BodyVisibility.SortWithBody(player, aura, false);
        }
        aura.enabled = ring.enabled = show;
        if (!show)
        {
            ShowBar(false);
            return;
        }

        bool flying = mover != null && mover.AirState == 2;
        float r = Players.Radius(player);
        float pulse = 1f + 0.04f * Mathf.Sin(Time.time * 3f);
        Vector2 c = player.transform.position;
        // With r 1 in flight, the pulse of 0.96 to 1.04 makes the diameter swing between about
        // 4.03 and 4.37.
        float d = r * (flying ? 4.2f : 3.4f) * pulse;
        aura.transform.position = c;
        aura.transform.localScale = new Vector3(d, d, 1f);
        aura.color = MxColors.A(MxColors.Green, flying ? 0.3f : 0.16f);
        float rd = r * 2.6f;
        ring.transform.position = c;
        ring.transform.localScale = new Vector3(rd, rd, 1f);
        ring.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 40f);
        ring.color = MxColors.A(MxColors.Pale, 0.18f + 0.08f * Mathf.Sin(Time.time * 5f));

        // Flight sheds a jet every 0.03 s. Otherwise a slower spark falls every 0.25 s.
        if (flying && Time.time >= nextJet)
        {
            nextJet = Time.time + 0.03f;
            Vector2 start = c + new Vector2(Random.Range(-r * 0.5f, r * 0.5f), -r * 0.9f);
            MxFx.Glyph(start, new Vector2(Random.Range(-1f, 1f), -Random.Range(6f, 10f)), 0.28f,
                MxColors.A(MxColors.Green, 0.95f), 0.4f, 0f);
            Fx.Spawn(Visuals.GlowSprite, start, 0f, r * 1.2f, r * 0.4f,
                MxColors.A(MxColors.Pale, 0.4f), 0.2f, 12);
        }
        else if (!flying && Time.time >= nextSpark)
        {
            nextSpark = Time.time + 0.25f;
            MxFx.Glyph(c + Random.insideUnitCircle * r * 1.4f, Vector2.down * 1.5f, 0.2f,
                MxColors.A(MxColors.Green, 0.55f), 0.6f, 0f);
        }

        // Only the local owner sees the bar, and only while the reserve is more than 0.01 below
        // full.
        ShowBar(IsLocal && fuel >= 0f && fuel < MaxFuel - 0.01f);
    }

    private void ShowBar(bool on)
    {
        if (!on)
        {
            // barBack is created together with bar, so the check on bar covers both.
            if (bar != null) bar.enabled = barBack.enabled = false;
            return;
        }
        if (bar == null)
        {
            barBack = Fx.MakeSprite("XV_MxOneBarBack", Fx.BeamSprite, MxColors.A(Color.black, 0.5f), 27);
            bar = Fx.MakeSprite("XV_MxOneBar", Fx.BeamSprite, MxColors.A(MxColors.Green, 0.9f), 28);
        }
        barBack.enabled = bar.enabled = true;
        // Length and offset follow the x scale. A scale of 2 gives a bar 2.8 long, 2.1 below the
        // centre.
        float scale = Mathf.Abs(transform.lossyScale.x);
        float len = 1.4f * scale;
        Vector2 a = (Vector2)transform.position + new Vector2(-len / 2f, -1.05f * scale);
        Fx.Stretch(barBack, a, a + Vector2.right * len, 0.16f);
        float frac = Mathf.Clamp01(fuel / MaxFuel);
        // The 0.02 minimum leaves a sliver at empty fuel. Below 25% the bar turns red.
        Fx.Stretch(bar, a, a + Vector2.right * Mathf.Max(0.02f, len * frac), 0.1f);
        bar.color = MxColors.A(frac < 0.25f ? MxColors.Red : MxColors.Green, 0.9f);
    }

    private void OnDisable()
    {
        if (aura != null) aura.enabled = false;
        if (ring != null) ring.enabled = false;
        ShowBar(false);
    }

    private void OnDestroy()
    {
        // Disabling only hides these sprites, so they are destroyed here.
        if (aura != null) Destroy(aura.gameObject);
        if (ring != null) Destroy(ring.gameObject);
        if (bar != null) Destroy(bar.gameObject);
        if (barBack != null) Destroy(barBack.gameObject);
    }
}
