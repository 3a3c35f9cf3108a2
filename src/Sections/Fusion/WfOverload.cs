// ================================================================
// 魔導ノ雷愕 ─ 魔導雷球 / 魔電乱舞 / 魔王雷. A charge ball that crackles at the
// nearest enemy while it flies, and tears the glyphs apart where it pops.
// ================================================================
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;
using Visuals = CrossverseCards.Util.Visuals;

namespace CrossverseCards.Sections.Fusion
{
    /// <summary>
    /// Flies an orb that slows down, starting just ahead of the shot's origin. Each frame it erases
    /// glyphs around itself, and on a timer it zaps the nearest enemy; when its life runs out it
    /// bursts into an area blast. Spawn reads every value from config, scales the damage by K and
    /// Scale, and creates three sprite objects that Draw moves each frame and OnDestroy removes.
    /// Burst destroys the object, so it runs only once.
    /// </summary>
    public class WfOverload : MonoBehaviour
    {
        WfShot s;
        Vector2 pos, vel;
        float age, life, zapT;
        float zapDmg, burstDmg, radius;

        SpriteRenderer glow, core, ring;

        internal static void Spawn(WfShot s)
        {
            var o = new GameObject("XV_WfOrb"); WfLive.Add(o);
            var c = o.AddComponent<WfOverload>();
            c.s = s;
            c.pos = WfUtil.Ahead(s.Origin, s.Dir, 0.5f);
            c.vel = s.Dir * Mathf.Max(0, WfCfg.OoSpeed.Value);
            c.life = Mathf.Clamp(WfCfg.OoLife.Value, 0.3f, 5f);
            // The first zap comes 0.12 s after spawn. After that, each zap waits for the
            // configured interval, which has a floor of 0.08 s.
            c.zapT = 0.12f;
            c.zapDmg = Mathf.Max(0, WfCfg.OoZapDamage.Value) * s.K * s.Scale;
            c.burstDmg = Mathf.Max(0, WfCfg.OoBurstDamage.Value) * s.K * s.Scale;
            c.radius = Mathf.Clamp(WfCfg.OoBurstRadius.Value, 0.5f, 8) * Mathf.Lerp(0.9f, 1.2f, WfRiders.Grow(s));
            c.glow = WfUtil.Make("OrbGlow", Visuals.GlowSprite, WfColors.A(WfColors.Gold, 0.6f), 14);
            c.ring = WfUtil.Make("OrbRing", Fx.RingSprite, WfColors.A(WfColors.Pulse, 0.8f), 15);
            c.core = WfUtil.Make("OrbCore", Visuals.GlowSprite, WfColors.GoldCore, 16);
            c.Draw();
            Sfx.Play("wf_orb", 0.8f, Random.Range(0.95f, 1.05f));
        }

        void Update()
        {
            if (s.P == null) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            age += dt;

            // Drag slows it down over its life; terrain ahead stops it dead.
            vel *= Mathf.Exp(-3.2f * dt);
            // The exponential drag does not depend on frame rate, and after one second only about
            // 4% of the launch speed remains.
            var d = vel * dt;
            float dist = d.magnitude;
            if (dist > 0.0001f)
            {
                // If terrain lies within the step plus 0.35, the orb stops for good instead of
                // moving. It stays in place, still zapping, until it bursts.
                if (Technique.CastTerrain(pos, d / dist, dist + 0.35f, out _) < dist + 0.35f) vel = Vector2.zero;
                else pos += d;
            }
            CxAim.EraseNear(pos, 0.6f, s.P, WfColors.Gold);

            zapT -= dt;
            if (zapT <= 0)
            {
                zapT = Mathf.Max(0.08f, WfCfg.OoZapInterval.Value);
                var t = WfUtil.Nearest(s.P, pos, Mathf.Max(1f, WfCfg.OoZapRange.Value), true);
                if (t != null)
                {
                    var tp = (Vector2)t.transform.position;
                    CxDraw.Bolt(pos, tp, WfColors.Gold, 0.09f, 0.12f, 6, 0.4f);
                    Fx.Flash(tp, 0.9f, WfColors.A(WfColors.GoldCore, 0.9f), 0.1f);
                    Sfx.Play("wf_zap", 0.35f, Random.Range(1.1f, 1.3f));
                    // The zap deals damage with zero knockback, pointing from the orb to the
                    // target.
                    WfUtil.Hit(s, t, tp - pos, zapDmg, Vector2.zero, 0.3f);
                }
            }
            // A constant crackle around it, so it reads as a charged thing and
            // not just a dot that arrived.
            if (Random.value < 0.25f)
                CxDraw.Bolt(pos, pos + Random.insideUnitCircle * 0.9f, WfColors.GoldCore, 0.04f, 0.06f, 3, 0.2f);

            Draw();
            if (age >= life) Burst();
        }

        void Draw()
        {
            // The scale wobbles by 12% and then swells by up to 25% over the last 0.3 s. For
            // example, 0.15 s before the end of its life, the swell adds 0.125.
            float pulse = 1 + 0.12f * Mathf.Sin(age * 30) + 0.25f * Mathf.Clamp01((age - life + 0.3f) / 0.3f);
            glow.transform.position = pos; glow.transform.localScale = Vector3.one * 1.7f * pulse;
            core.transform.position = pos; core.transform.localScale = Vector3.one * 0.55f * pulse;
            ring.transform.position = pos; ring.transform.rotation = Quaternion.Euler(0, 0, age * 400);
            ring.transform.localScale = Vector3.one * 1.3f * pulse;
        }

        void Burst()
        {
            Fx.Flash(pos, radius * 1.8f, WfColors.A(WfColors.GoldCore, 0.95f), 0.2f);
            Fx.Ring(pos, 0.3f, radius * 2, WfColors.Pulse, 0.3f);
            Fx.Ring(pos, 0.2f, radius * 1.4f, WfColors.Gold, 0.22f);
            Fx.Sparks(pos, Vector2.up, 360, 16, 6, 18, WfColors.Gold, 0.3f, 0.13f);
            for (int i = 0; i < 5; i++)
                CxDraw.Bolt(pos, pos + Random.insideUnitCircle.normalized * radius, WfColors.GoldCore,
                    0.06f, 0.12f, 4, 0.3f);
            Sfx.Play("wf_blast", 0.85f, 1.1f);
            CxAim.EraseNear(pos, radius, s.P, WfColors.Gold);
            // The knockback here is a fixed 15, while the bomb crows read theirs from config.
            WfRiders.Blast(s, pos, radius, burstDmg, 15);
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (glow != null) Destroy(glow.gameObject);
            if (core != null) Destroy(core.gameObject);
            if (ring != null) Destroy(ring.gameObject);
        }
    }
}
