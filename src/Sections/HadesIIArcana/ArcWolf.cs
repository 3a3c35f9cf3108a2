/*
 * Spawns and flies a fan of homing wolves. Pack builds the wolves from a seeded random generator,
 * so every client with the same seed gets the same spread, speeds and animation phases, and adds
 * them to a static live list. Each Update ages the wolf and removes it when its life ends or the
 * owner is gone. Otherwise it turns the heading toward a live target at a capped rate, moves,
 * redraws, and runs a swept bite test along the path just covered. A bite deals damage only on the
 * owner's client but removes the wolf everywhere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.HadesIIArcana
{
    /// <summary>
    /// A spectral wolf of The Guardian's Howl. Wolves are transient and self-destroying, so they live in
    /// their own behaviour rather than as synced objects.
    ///
    /// Homing stays deliberately slow (it only steers at turn-rate degrees/second) so the pack reads as
    /// a pursuit the enemy can see — and can outrun by dashing. Each wolf always expires on its own timer.
    /// </summary>
    public class ArcWolf : MonoBehaviour
    {
        private Player owner;
        private Player target;
        private Vector2 pos, dir;
        private float age, life, speed, turn, power, nextMote, phase;
        private UnityEngine.SpriteRenderer body, aura;

        /// <summary>
        /// Every live wolf, for ClearAll; a wolf leaves on vanish or destruction.
        /// </summary>
        private static readonly List<ArcWolf> Live = new List<ArcWolf>();

        internal static void Pack(Player owner, Player target, Vector2 aim, float power, bool echo, int seed)
        {
            var rng = new System.Random(seed);          // deterministic fan, same on every client
            // Config is clamped to 1..8 wolves; an echo drops one, but never below 1.
            int n = Mathf.Clamp(ArcCfg.WhWolves.Value, 1, 8);
            if (echo) n = Mathf.Max(1, n - 1);          // a reflected pack has one wolf fewer
            var o = (Vector2)owner.transform.position;
            float baseA = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
            for (int i = 0; i < n; i++)
            {
                // 26° either side; a tiny deterministic jitter keeps it organic.
                float f = n == 1 ? 0f : Mathf.Lerp(-26f, 26f, i / (float)(n - 1));
                // Adds a seeded jitter of up to 4 degrees either way. The jitter, speed and phase
                // draws happen in a fixed order per wolf, so the fan matches across clients.
                float a = (baseA + f + (float)(rng.NextDouble() * 8 - 4)) * Mathf.Deg2Rad;
                var w = new GameObject("XV_ArcWolf").AddComponent<ArcWolf>();
                w.owner = owner;
                w.target = target;
                w.dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Each wolf starts 0.6 units out from the owner along its own heading.
                w.pos = o + w.dir * 0.6f;
                // Speed varies between 92% and 108% of the configured value, which is itself
                // floored at 5.
                w.speed = Mathf.Max(5f, ArcCfg.WhSpeed.Value) * (0.92f + 0.16f * (float)rng.NextDouble());
                w.life = Mathf.Max(0.3f, ArcCfg.WhLife.Value);
                w.turn = Mathf.Max(0f, ArcCfg.WhTurn.Value);
                w.power = power;
                // The random phase offsets the run bob so the wolves don't move in lockstep.
                w.phase = (float)rng.NextDouble() * 6f;
                Live.Add(w);
            }
            Sfx.Play("arc_howl", echo ? 0.6f : 0.9f, echo ? 1.1f : 1f, 0f);
            // The burst and crescent appear only when the owner's body is visible; the wolves and
            // howl spawn regardless.
            if (BodyVisibility.Visible(owner))
            {
                ArcFx.MoonBurst(o, 3.5f, ArcColors.Teal);
                Fx.Spawn(ArcSprites.Crescent, o + Vector2.up * 1.8f, 0f, 0.5f, 1.8f,
                    ArcColors.A(ArcColors.Moon, 0.9f), 0.45f, 19);
            }
        }

        internal static void ClearAll()
        {
            foreach (var w in Live.ToArray()) if (w != null) Destroy(w.gameObject);
            Live.Clear();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Checked before moving, so an expired wolf neither moves nor bites on its last frame.
            if (age >= life || owner == null) { Vanish(false); return; }

            // Turn toward the target at a capped angular speed — dash-outrunnable on purpose.
            if (target != null && target.data != null && !target.data.dead && target.gameObject.activeInHierarchy)
            {
                Vector2 want = (Vector2)target.transform.position - pos;
                // Steering is skipped within 0.1 units, where the angle to the target is unstable.
                if (want.sqrMagnitude > 0.01f)
                {
                    float cur = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                    float goal = Mathf.Atan2(want.y, want.x) * Mathf.Rad2Deg;
                    // Rotates by at most turn*dt degrees the shorter way round; at 120 degrees per
                    // second and 60 fps, that is 2 degrees a frame.
                    float na = Mathf.MoveTowardsAngle(cur, goal, turn * dt) * Mathf.Deg2Rad;
                    dir = new Vector2(Mathf.Cos(na), Mathf.Sin(na));
                }
            }
            var prev = pos;
            pos += dir * speed * dt;
            Draw();
            // Bite runs after the move, so it tests the whole path from prev to the new pos.
            Bite(prev);
        }

        /// <summary>Swept bite test so a wolf can't skip an enemy on a large frame.</summary>
        private void Bite(Vector2 prev)
        {
            // Every client runs the contact test and removes the wolf on contact, but only the
            // owner's client deals damage.
            bool local = owner != null && Players.IsLocal(owner.data);
            foreach (var pl in Arc.Enemies(owner))
            {
                // The enemy's radius is widened by 0.9 for contact.
                float r = CrossverseCards.Util.Players.Radius(pl) + 0.9f;
                if (CrossverseCards.Core.Bullets.DistanceToSegment(pl.transform.position, prev, pos) > r) continue;
                if (local)
                {
                    float dmg = Mathf.Max(0f, ArcCfg.WhDamage.Value) * power * Arc.Scale(owner);
                    Arc.Hurt(pl, owner, dmg, dir);
                    float kb = Mathf.Max(0f, ArcCfg.WhKnock.Value);
                    // Knockback leans slightly upward (0.35) and is skipped for a blocking enemy.
                    if (kb > 0f && !Arc.Blocking(pl)) ArcNet.Launch(pl, (dir + Vector2.up * 0.35f).normalized * kb, 0.3f);
                    ArcLog.Once("wolf_bite", "Wolf Howl: a wolf bit an enemy for the first time.");
                }
                // A wolf bites once; the first enemy in range ends it.
                Vanish(true);
                return;
            }
        }

        private void Draw()
        {
            if (body == null) body = Fx.MakeSprite("XV_ArcWolfBody", ArcSprites.Wolf, Color.white, 20);
            if (aura == null) aura = Fx.MakeSprite("XV_ArcWolfAura", Visuals.GlowSprite, Color.white, 19);
            // Fades in over the first 0.08 s and out over the last 0.2 s; with life 1, at age 0.9
            // the alpha is 0.5.
            float alpha = Mathf.Clamp01(age / 0.08f) * Mathf.Clamp01((life - age) / 0.2f);
            // The glyph faces one way; flip rather than rotate fully so it never lies on its back.
            bool left = dir.x < 0f;
            float bank = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            // Facing left mirrors the sprite, so the tilt is measured from 180 degrees: a heading
            // of 170 gives a tilt of -10.
            float tilt = left ? bank - 180f : bank;
            tilt = Mathf.Clamp(Mathf.DeltaAngle(0f, tilt), -40f, 40f);   // a head-tilt, not a cartwheel
            float run = Mathf.Sin((age + phase) * 22f);
            body.transform.position = pos + Vector2.up * (0.08f * run);
            body.transform.rotation = Quaternion.Euler(0f, 0f, tilt + 4f * run);
            // A negative x scale mirrors the sprite for leftward travel; the y scale breathes by
            // 5% with the run cycle.
            body.transform.localScale = new Vector3(left ? -2.1f : 2.1f, 2.1f * (1f + 0.05f * run), 1f);
            body.color = ArcColors.A(Color.white, 0.95f * alpha);
            aura.transform.position = pos;
            aura.transform.localScale = new Vector3(3.2f, 2.2f, 1f);
            aura.color = ArcColors.A(ArcColors.Teal, 0.35f * alpha);
            // Trail motes spawn at most every 0.03 s, behind the wolf and drifting backward.
            if (Time.time >= nextMote)
            {
                nextMote = Time.time + 0.03f;
                Fx.Drift(Visuals.GlowSprite, pos - dir * 0.8f + UnityEngine.Random.insideUnitCircle * 0.3f,
                    -dir * 2f, UnityEngine.Random.Range(0.3f, 0.6f),
                    ArcColors.A(ArcColors.Teal, 0.6f * alpha), 0.35f, 0f, 18);
            }
        }

        private void Vanish(bool bit)
        {
            Live.Remove(this);
            // A bite gets the full flash, ring, sparks and sound; timing out gets only a faint
            // flash.
            if (bit)
            {
                Fx.Flash(pos, 2.4f, ArcColors.A(ArcColors.Teal, 0.85f), 0.18f);
                Fx.Ring(pos, 0.3f, 2.2f, ArcColors.A(ArcColors.Silver, 0.9f), 0.25f);
                Fx.Sparks(pos, dir, 120f, 12, 5f, 14f, ArcColors.Teal, 0.3f, 0.12f);
                Sfx.Play("arc_bite", 0.7f, UnityEngine.Random.Range(0.92f, 1.1f), 0f);
            }
            else Fx.Flash(pos, 1.6f, ArcColors.A(ArcColors.Teal, 0.5f), 0.2f);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Also covers ClearAll and scene teardown, where Vanish never runs; the body and aura
            // sprites are destroyed here too.
            Live.Remove(this);
            if (body != null) Destroy(body.gameObject);
            if (aura != null) Destroy(aura.gameObject);
        }
    }
}
