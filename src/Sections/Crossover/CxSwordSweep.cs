/*
 * A timed column strike given a start x, an end x and a ground y. For warn seconds a flickering
 * telegraph stands at x0. The column then moves linearly to x1 over sweep seconds, fades over 0.3
 * s, and is destroyed with its five sprites. Each sweep frame covers the x span between the last
 * and current position, so fast sweeps leave no gaps. Erasing bullets runs on every client, but
 * only the owner's copy hits enemies, once each.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    // Orbital Elemental's Energy Sword: a golden column the full height of the arena is
    // telegraphed at its start, then sweeps from one x to the other. It erases enemy bullets
    // in its path and hits each enemy it passes over once.
    public class CxSwordSweep : MonoBehaviour
    {
        private Player owner;
        private bool isOwner;
        private readonly HashSet<int> hit = new HashSet<int>();
        private bool struck;
        private float x0, x1, y, top, bottom;
        private float warn, sweep, width;
        private float age, prevX;
        private float damage, launch;

        private SpriteRenderer mark, glow, core, flare, reticle;

        internal static void Spawn(Player p, float x0, float x1, float y)
        {
            GameObject go = new GameObject("XV_CxSword");
            CxTransient.Add(go);
            CxSwordSweep s = go.AddComponent<CxSwordSweep>();
            s.owner = p;
            s.x0 = x0; s.x1 = x1; s.y = y;

            Rect b = MapBounds.Get();
            // The column starts 2 above the map bounds and ends 4 below the given y.
            s.top = b.yMax + 2f;
            s.bottom = y - 4f;
            s.warn = Mathf.Clamp(CxCfg.OeWarn.Value, 0.1f, 2f);
            s.sweep = Mathf.Clamp(CxCfg.OeSweepSeconds.Value, 0.05f, 2f);
            s.width = Mathf.Clamp(CxCfg.OeBeamWidth.Value, 0.3f, 6f);
            // The first sweep frame's span begins at the start x.
            s.prevX = x0;

            s.isOwner = Players.IsLocal(p.data);
            // Damage and launch stay zero on other clients, which never call HitEnemies.
            if (s.isOwner)
            {
                s.damage = Mathf.Max(0f, CxCfg.OeDamage.Value) * CxNet.Scale(p);
                s.launch = Mathf.Max(0f, CxCfg.OeLaunch.Value);
            }

            s.mark = CxDraw.Make("OeMark", CxSprites.SolidBeam, CxColors.A(CxColors.Gold, 0.5f), 14);
            s.glow = CxDraw.Make("OeGlow", Fx.BeamSprite, Color.clear, 15);
            s.core = CxDraw.Make("OeCore", CxSprites.SolidBeam, Color.clear, 16);
            s.flare = CxDraw.Make("OeFlare", Visuals.GlowSprite, Color.clear, 17);
            s.reticle = CxDraw.Make("OeReticle", Fx.RingSprite, CxColors.A(CxColors.Gold, 0.8f), 17);

            // The telegraph runs the whole height of the column at the sweep's start.
            Fx.Stretch(s.mark, new Vector2(x0, s.top), new Vector2(x0, s.bottom), 0.12f);
            // Marks the middle of the sweep.
            s.reticle.transform.position = new Vector3((x0 + x1) * 0.5f, y, 0f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // With warn 0.5 and sweep 0.4, the object is destroyed at 1.2 s.
            float total = warn + sweep + 0.3f;
            if (age >= total) { Destroy(gameObject); return; }

            float pulse = 2.5f + 0.4f * Mathf.Sin(age * 20f);
            reticle.transform.localScale = new Vector3(pulse, pulse, 1f);
            reticle.transform.rotation = Quaternion.Euler(0f, 0f, age * 180f);

            if (age < warn)
            {
                float u = age / warn;
                // Opacity ramps from 0.25 toward 0.8 across the warning, flickering fast.
                mark.color = CxColors.A(CxColors.Gold, 0.25f + 0.55f * u * (0.6f + 0.4f * Mathf.Sin(age * 40f)));
                return;
            }

            if (!struck)
            {
                // Flag makes the hit sound and shake fire once, on the first frame past warn.
                struck = true;
                mark.enabled = false;
                Sfx.Play("cx_orbital", 1f, 1f, 0f);
                Fx.Shake(Vector2.down * 3f);
            }

            float t = Mathf.Clamp01((age - warn) / sweep);
            // Fully lit for the whole sweep, then fades out over the last 0.3 seconds.
            float fade = age > warn + sweep ? 1f - (age - warn - sweep) / 0.3f : 1f;
            float x = Mathf.Lerp(x0, x1, t);
            Fx.Stretch(core, new Vector2(x, top), new Vector2(x, bottom), width);
            Fx.Stretch(glow, new Vector2(x, top), new Vector2(x, bottom), width * 2.4f);
            core.color = CxColors.A(Color.Lerp(CxColors.PaleGold, Color.white, 0.4f), fade);
            glow.color = CxColors.A(CxColors.Gold, 0.45f * fade);
            reticle.color = CxColors.A(CxColors.Gold, 0.8f * fade);
            flare.transform.position = new Vector3(x, bottom + 0.5f, 0f);
            float fs = width * 3.2f;
            flare.transform.localScale = new Vector3(fs, fs, 1f);
            flare.color = CxColors.A(CxColors.PaleGold, 0.9f * fade);

            // Hits and erasing stop after the frame in which the column reaches x1, so the fade
            // never touches anything.
            if (t < 1f || age - Time.deltaTime < warn + sweep)
            {
                // Span swept this frame, padded by half the width: prevX 2, x 5 and width 1 give
                // 1.5 to 5.5.
                float lo = Mathf.Min(prevX, x) - width * 0.5f;
                float hi = Mathf.Max(prevX, x) + width * 0.5f;
                EraseBullets(lo, hi);

                if (isOwner && owner != null)
                {
                    // Sign of the sweep direction, used to push enemies sideways the way the
                    // column moves.
                    HitEnemies(lo, hi, Mathf.Sign(x1 - x0));
                }

                if (Random.value < 0.6f)
                {
                    Fx.Sparks(new Vector2(x, bottom + 0.3f), Vector2.up, 140f, 3, 6f, 14f, CxColors.Gold, 0.35f, 0.12f);
                }
            }
            prevX = x;
        }

        private bool InColumn(Vector2 p, float lo, float hi, float pad)
        {
            // No upper limit: anything above bottom in the x span counts. Pad widens both sides
            // and lowers bottom.
            return p.x >= lo - pad && p.x <= hi + pad && p.y >= bottom - pad;
        }

        private void EraseBullets(float lo, float hi)
        {
            foreach (Bullets.Entry b in Bullets.All())
            {
                // Destroyed bullets and the owner's own side are skipped.
                if (b.Go == null || !Bullets.IsEnemyOf(b, owner)) continue;
                if (!InColumn(b.Go.transform.position, lo, hi, 0f)) continue;
                Bullets.Erase(b, CxColors.Gold);
            }
        }

        private void HitEnemies(float lo, float hi, float side)
        {
            foreach (Player q in CxNet.Enemies(owner))
            {
                if (hit.Contains(q.playerID)) continue;
                if (!InColumn(q.transform.position, lo, hi, Players.Radius(q))) continue;
                hit.Add(q.playerID);
                // Sideways push of 8 in the sweep direction, with launch as the upward part.
                CxNet.Hit(owner, q, Vector2.down, damage, new Vector2(side * 8f, launch), 0.6f);
                Fx.Flash(q.transform.position, 3.5f, CxColors.PaleGold, 0.18f);
            }
        }

        private void OnDestroy()
        {
            // Each sprite's object is destroyed with the sweep; null checks cover ones already
            // gone.
            if (mark != null) Destroy(mark.gameObject);
            if (glow != null) Destroy(glow.gameObject);
            if (core != null) Destroy(core.gameObject);
            if (flare != null) Destroy(flare.gameObject);
            if (reticle != null) Destroy(reticle.gameObject);
        }
    }
}
