/*
 * Telegraphs and resolves a delayed strike. Spawn creates one object per cast and picks the
 * landing point: the target's position or, without a target, 12 units along the aim clamped inside
 * the map. It registers the strike in a static live list. Each Update advances age, lets the point
 * chase the target only while age is below the track time, redraws four sprites from progress k,
 * and calls Impact once age reaches delay. Impact plays effects wherever the strike exists but
 * applies damage only on the owner's local client, then destroys the strike. ClearAll cancels
 * every pending strike.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.HadesIIArcana
{
    // ===================== Total Eclipse (The Eclipse) =====================
    /// <summary>Total Eclipse's lunar star fall. The strike lands on the enemy's position, so the
    /// threat is read from the telegraph around it: a dark pool, a tightening rim of light and a
    /// moon falling from above, announced by a warning cue.</summary>
    public class ArcEclipse : MonoBehaviour
    {
        private Player owner;
        private Player target;
        private Vector2 pos;
        private float age, power, delay, track, radius;
        private bool echo;
        private SpriteRenderer shadow, rim, moon, corona;

        /// <summary>
        /// Every pending strike, so ClearAll can cancel them; entries leave on impact or
        /// destruction.
        /// </summary>
        private static readonly List<ArcEclipse> Live = new List<ArcEclipse>();

        internal static void Spawn(Player owner, Player target, Vector2 aim, float power, bool echo)
        {
            var e = new GameObject("XV_ArcEclipse").AddComponent<ArcEclipse>();
            e.owner = owner;
            e.target = target;
            e.power = power;
            e.echo = echo;
            e.delay = Mathf.Max(0.3f, ArcCfg.EcDelay.Value);
            // Clamped into 0..delay so tracking never outlasts the telegraph; with delay 1.2 and
            // EcTrack 2, track is 1.2.
            e.track = Mathf.Clamp(ArcCfg.EcTrack.Value, 0f, e.delay);
            // An echo strike is 15% smaller: radius 2 becomes 1.7.
            e.radius = Mathf.Max(0.5f, ArcCfg.EcRadius.Value) * (echo ? 0.85f : 1f);
            var o = (Vector2)owner.transform.position;
            e.pos = target != null ? (Vector2)target.transform.position : MapBounds.Clamp(o + aim * 12f, 2f);
            Live.Add(e);
            Sfx.Play("arc_eclipse_warn", echo ? 0.55f : 0.8f, 1f, 0f);
        }

        internal static void ClearAll()
        {
            // Works on a snapshot, and Clear empties the list at once because Unity defers
            // Destroy, so OnDestroy's removals arrive later.
            foreach (var e in Live.ToArray()) if (e != null) Destroy(e.gameObject);
            Live.Clear();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Track during the first part of the delay only — after that the strike is committed, so an enemy
            // can step out.
            if (target != null && target.data != null && !target.data.dead && target.gameObject.activeInHierarchy
                && age < track)
                pos = Vector2.MoveTowards(pos, target.transform.position, 60f * Time.deltaTime);
            // k runs from 0 at spawn to 1 at impact; with delay 1.5 and age 0.75, k is 0.5.
            float k = Mathf.Clamp01(age / delay);
            Draw(k);
            if (age >= delay) Impact();
        }

        private SpriteRenderer Make(string n, Sprite s, int order)
        { return Fx.MakeSprite("XV_ArcEclipse" + n, s, Color.white, order); }

        private void Draw(float k)
        {
            // Sprites are created lazily on the first Draw and reused every frame after.
            if (shadow == null) shadow = Make("Shadow", Visuals.GlowSprite, 6);
            if (rim == null) rim = Make("Rim", Fx.RingSprite, 7);
            if (moon == null) moon = Make("Moon", ArcSprites.Eclipse, 22);
            if (corona == null) corona = Make("Corona", Visuals.GlowSprite, 21);

            float d = radius * 2f;
            shadow.transform.position = rim.transform.position = pos;
            // Dark pool that grows with the threat.
            float s = d * (0.3f + 0.9f * k);
            shadow.transform.localScale = new Vector3(s, s * 0.5f, 1f);
            shadow.color = ArcColors.A(ArcColors.Umbra, 0.55f * k + 0.1f);
            // The rim: wide and dim when it's far off, tight and bright at the moment of impact.
            float rs = d * (1.6f - 0.6f * k);
            rim.transform.localScale = new Vector3(rs, rs, 1f);
            rim.color = ArcColors.A(ArcColors.Violet, 0.35f + 0.55f * k);

            // The moon falls from well above the landing spot.
            float fall = 1f - (k * k);
            Vector2 mp = pos + Vector2.up * (2f + 14f * fall);
            moon.transform.position = corona.transform.position = mp;
            moon.color = Color.white;
            float ms = radius * (0.9f + 0.5f * k);
            moon.transform.localScale = new Vector3(ms, ms, 1f);
            // Spins at 90 degrees per second; the negative angle turns it clockwise.
            moon.transform.rotation = Quaternion.Euler(0f, 0f, -age * 90f);
            // The corona pulses between 1.9 and 2.5 times the moon's size.
            float cs = ms * (2.2f + 0.3f * Mathf.Sin(age * 20f));
            corona.transform.localScale = new Vector3(cs, cs, 1f);
            corona.color = ArcColors.A(ArcColors.Violet, 0.5f + 0.3f * k);
        }

        /// <summary>The star lands: flashes, rings and sparks around the explosion, a shake and the impact
        /// sound, then the damage on the owning client.</summary>
        private void Impact()
        {
            // Leaves the live list immediately; the Remove in OnDestroy then finds nothing.
            Live.Remove(this);
            Vector2 p = pos;
            try
            {
                Fx.Flash(p, radius * 3f, ArcColors.A(ArcColors.Silver, 0.95f), 0.25f);
                Fx.Flash(p, radius * 2.2f, ArcColors.A(ArcColors.Violet, 0.9f), 0.35f);
                Fx.Ring(p, 0.5f, radius * 2.4f, ArcColors.A(ArcColors.Moon, 0.95f), 0.4f);
                Fx.Ring(p, 0.3f, radius * 1.7f, ArcColors.A(ArcColors.DeepViolet, 0.95f), 0.45f);
                Fx.Spawn(ArcSprites.Eclipse, p, UnityEngine.Random.Range(0f, 360f), radius * 1.2f, radius * 2.6f,
                    ArcColors.A(Color.white, 0.9f), 0.35f, 22);
                Fx.Sparks(p, Vector2.up, 360f, 26, 6f, 20f, ArcColors.Silver, 0.45f, 0.16f);
                Fx.Sparks(p, Vector2.up, 160f, 14, 4f, 12f, ArcColors.Violet, 0.5f, 0.2f);
                ArcFx.Stars(p, radius, 6, ArcColors.Moon);
                Fx.Shake(Vector2.down * (echo ? 0.8f : 1.3f));
                Sfx.Play("arc_eclipse", echo ? 0.7f : 1f, UnityEngine.Random.Range(0.95f, 1.05f), 0f);

                // Damage and knockback run only where the owner is local; the effects above run on
                // every client holding this strike.
                if (owner != null && Players.IsLocal(owner.data))
                {
                    float dmg = Mathf.Max(0f, ArcCfg.EcDamage.Value) * power * Arc.Scale(owner);
                    float kb = Mathf.Max(0f, ArcCfg.EcKnock.Value);
                    int hits = 0;
                    foreach (var pl in Arc.Enemies(owner))
                    {
                        Vector2 diff = (Vector2)pl.transform.position - p;
                        // The hit test adds the enemy's own radius, so an edge overlap still
                        // counts.
                        if (diff.magnitude > radius + Players.Radius(pl)) continue;
                        // An enemy dead centre is pushed straight up rather than along a zero
                        // vector.
                        Vector2 dir = diff.sqrMagnitude > 0.01f ? diff.normalized : Vector2.up;
                        Arc.Hurt(pl, owner, dmg, dir);
                        if (kb > 0f && !Arc.Blocking(pl))
                            ArcNet.Launch(pl, (dir + Vector2.up * 0.8f).normalized * kb, 0.5f);
                        hits++;
                    }
                    if (hits > 0) ArcLog.Once("eclipse_hit", "Total Eclipse hit an enemy for the first time.");
                }
            }
            catch (Exception ex) { ArcLog.Warn("Eclipse impact", ex); }
            // Runs even if the effects or damage threw, so a failed strike does not stay and
            // re-trigger Impact every frame.
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            foreach (var r in new[] { shadow, rim, moon, corona })
                if (r != null) Destroy(r.gameObject);
        }
    }
}
