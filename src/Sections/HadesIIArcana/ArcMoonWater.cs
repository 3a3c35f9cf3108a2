/*
 * Resolves the Moon Water hex on each peer that runs it. It heals the caster by a configured share
 * of max health scaled by power, then erases each enemy bullet within a configured radius of the
 * caster, then plays the sound and, when the body is visible, the effects. Echo casts use a
 * quieter, higher-pitched sound and smaller flash, crescent and drops.
 */
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesIIArcana
{
    // bring your water and the moon: heal and scrub a ring clean of bullets
    internal static class ArcMoonWater
    {
        internal static void Cast(Player p, float power, bool echo)
        {
            var hh = p.data.healthHandler;
            // For example, max health 100, MwHeal 0.2 and power 1.5 give a heal of 30. A power of
            // zero or below gives no heal.
            float heal = p.data.maxHealth * Mathf.Clamp01(ArcCfg.MwHeal.Value) * Mathf.Max(0f, power);
            if (hh != null && heal > 0f) { hh.Heal(heal); }
            // the wash: enemy bullets inside the radius are erased
            float radius = Mathf.Max(0f, ArcCfg.MwEraseRadius.Value);
            Vector2 at = p.transform.position;
            int washed = 0;
            // A radius of zero or below turns the wash off, and the rings are then drawn with zero
            // size.
            if (radius > 0f)
            {
                foreach (var e in Bullets.All())
                {
                    // Bullets with no object, or that are not enemies of the caster, are skipped.
                    if (e.Go == null || !Bullets.IsEnemyOf(e, p)) { continue; }
                    if (Vector2.Distance(e.Go.transform.position, at) > radius) { continue; }
                    Bullets.Erase(e, ArcColors.A(ArcColors.Teal, 0.9f));
                    washed++;
                }
            }
            if (washed > 0)
            { ArcLog.Once("moonwater_wash", "Moon Water washed away an enemy bullet for the first time."); }
            Sfx.Play("arc_water", echo ? 0.6f : 0.9f, echo ? 1.15f : 1f);
            // The sound plays even when the body is hidden, but the visuals do not.
            if (!BodyVisibility.Visible(p)) { return; }
            float k = echo ? 0.75f : 1f;
            Fx.Flash(at, 4.5f * k, ArcColors.A(ArcColors.Teal, 0.7f), 0.25f);
            Fx.Ring(at, 0.4f, radius * 2f, ArcColors.A(ArcColors.Teal, 0.9f), 0.4f);
            Fx.Ring(at, 0.3f, radius * 1.4f, ArcColors.A(ArcColors.Silver, 0.9f), 0.35f);
            Fx.Spawn(ArcSprites.Crescent, at + Vector2.up * 1.6f, 0f, 0.6f, 2.2f * k,
                ArcColors.A(ArcColors.Moon, 0.9f), 0.5f, 19);
            for (int i = 0; i < 16; i++)
            {
                // The 16 drops fan from 60° to 120° in 4° steps, each with up to ±8° jitter, so
                // they spray upward.
                float a = (60f + i * (60f / 15f) + UnityEngine.Random.Range(-8f, 8f)) * Mathf.Deg2Rad;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(5f, 11f);
                Fx.Drift(ArcSprites.Drop, at, d, UnityEngine.Random.Range(0.25f, 0.45f) * k,
                    ArcColors.A(ArcColors.Teal, 0.95f), 0.6f, 0f, 18);
            }
            Fx.Sparks(at, Vector2.up, 200f, 12, 3f, 9f, ArcColors.Silver, 0.5f, 0.1f);
        }
    }
}
