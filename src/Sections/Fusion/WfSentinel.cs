/*
 * Spawns gold crows that circle the shot's player, zap the nearest enemy in range at intervals,
 * and leave after their lifetime. A static per-player list caps how many crows a player has at
 * once. Spawn prunes dead or leaving crows, evicts the oldest when at the cap, and spaces new
 * crows around the orbit. Each crow's Update moves it, counts down to its next zap, and calls
 * Leave when its time is up or its player is gone. OnDestroy removes its sprites and takes it off
 * the list.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    // ===================================================================
    // RAVENS -- Transform Form art
    // Crows of gold ki orbit the fighter, fling a short lightning zap at the nearest
    // enemy, and flicker away after their time. Orbits the FIGHTER, not the enemy.
    // ===================================================================
    public class WfSentinel : MonoBehaviour
    {
        /// <summary>
        /// Live crows per owner playerID, oldest first. The dictionary is shared by all crows, so
        /// eviction in Spawn works across separate shots.
        /// </summary>
        private static readonly Dictionary<int, List<WfSentinel>> ByOwner =
            new Dictionary<int, List<WfSentinel>>();

        private WfShot s;
        private Vector2 pos;
        private Vector2 facing = Vector2.right;
        private float ang;
        private float age;
        private float life;
        private float fireT;
        private float damage;
        private SpriteRenderer body;
        private SpriteRenderer halo;
        private bool leaving;

        internal static void Spawn(WfShot s)
        {
            int owner = s.P.playerID;
            if (!ByOwner.TryGetValue(owner, out var mine))
            {
                mine = new List<WfSentinel>();
                ByOwner[owner] = mine;
            }
            // Destroyed crows compare equal to null in Unity. Leaving crows stay in the scene
            // until Destroy takes effect. Neither kind should count against the cap.
            mine.RemoveAll(c => c == null || c.leaving);

            // A beam with Power of at least 0.9 spawns two crows; every other shot spawns one.
            int want = s.Kind == WfKind.Beam && s.Power >= 0.9f ? 2 : 1;
            int max = Mathf.Clamp(WfCfg.SnMax.Value, 1, 8);

            for (int i = 0; i < want; i++)
            {
                // Evicts from the front until there is room. With SnMax 3 and three live crows,
                // the oldest leaves before the new one is added.
                while (mine.Count >= max)
                {
                    var oldest = mine[0];
                    mine.RemoveAt(0);
                    if (oldest != null) oldest.Leave();
                }

                var go = new GameObject("XV_WfSentinel");
                WfLive.Add(go);
                var c = go.AddComponent<WfSentinel>();
                c.s = s;
                // Example: with max 4 and one crow already listed, the new crow starts 90 degrees
                // further round.
                c.ang = WfUtil.Angle(s.Dir) + 180f + mine.Count * (360f / max);  // spaced, opposite shot
                c.life = Mathf.Clamp(WfCfg.SnLife.Value, 0.5f, 10f);
                // The second crow of a pair fires 0.15 s after the first.
                c.fireT = 0.25f + 0.15f * i;                                     // staggered first zap
                c.damage = Mathf.Max(0f, WfCfg.SnDamage.Value) * s.K * s.Scale;
                c.halo = WfUtil.Make("SnHalo", Visuals.GlowSprite, WfColors.A(WfColors.Gold, 0.35f), 14);
                c.body = WfUtil.Make("SnCrow", WfUtil.CrowA, WfColors.Crow, 16);
                // Calling Place with dt 0 sets the first position and sprites without advancing
                // the orbit angle.
                c.Place(0f);
                mine.Add(c);
                Fx.Flash(c.pos, 0.9f, WfColors.A(WfColors.CrowSheen, 0.8f), 0.12f);
            }
            Sfx.Play("wf_crow", 0.6f, 1.25f);
        }

        // ============== orbit ==============
        private void Place(float dt)
        {
            float radius = Mathf.Clamp(WfCfg.SnRadius.Value, 0.6f, 5f);
            ang += 210f * dt;  // deg/sec
            float r = ang * Mathf.Deg2Rad;
            Vector2 centre = s.P.transform.position;
            pos = centre + new Vector2(Mathf.Cos(r), Mathf.Sin(r)) * radius
                         + Vector2.up * 0.15f * Mathf.Sin(age * 6f);
            facing = new Vector2(-Mathf.Sin(r), Mathf.Cos(r));  // tangent to the orbit

            // Two wing frames alternate while flying.
            float alpha = Mathf.Clamp01(Mathf.Min(age / 0.15f + 0.3f, (life - age) / 0.3f));
            // The frame index flips every 1/12 s, so the wing sprite switches twelve times a
            // second.
            bool flap = ((int)(age * 12f) & 1) == 0;
            body.sprite = flap ? WfUtil.CrowA : WfUtil.CrowB;
            WfUtil.Face(body.transform, pos, facing, 0.62f);
            // alpha starts at 0.3, reaches full at about 0.1 s of age, and falls to zero over the
            // last 0.3 s of life.
            body.color = WfColors.A(Color.Lerp(WfColors.Crow, WfColors.CrowSheen, 0.35f), alpha);
            halo.transform.position = pos;
            halo.transform.localScale = Vector3.one * (0.9f + 0.1f * Mathf.Sin(age * 20f));
            halo.color = WfColors.A(WfColors.Gold, 0.35f * alpha);
        }

        private void Update()
        {
            // If the player is gone, the crow leaves at once without moving or firing.
            if (WfRiders.Gone(s.P)) { Leave(); return; }
            float dt = Time.deltaTime;
            age += dt;
            Place(dt);

            fireT -= dt;
            if (fireT <= 0f)
            {
                // The timer resets on every expiry, whether or not a target is found. A crow with
                // nothing to hit therefore waits a full interval before looking again.
                fireT = Mathf.Max(0.15f, WfCfg.SnInterval.Value);
                float zapRange = Mathf.Max(1f, WfCfg.SnRange.Value);
                // Sight-gated: a crow behind a wall can't zap through it. And the zap is
                // a real segment, not a global ray -- it ends at the wall.
                bool sights = CxAim.Clear(s.P.transform.position, pos);
                Player target = sights ? WfUtil.Nearest(s.P, pos, zapRange, true) : null;
                if (target != null)
                {
                    Vector2 toward = ((Vector2)target.transform.position - pos).normalized;
                    float zapLen = WfUtil.Clip(pos, toward, zapRange);
                    WfLine.Spawn(s, pos, pos + toward * zapLen, 0.12f, 0.12f, damage,
                                 WfColors.Gold, WfColors.GoldCore, Vector2.zero, null);
                    Sfx.Play("wf_zap", 0.3f, 1.3f);
                }
            }

            if (age >= life) Leave();
        }

        private void Leave()
        {
            // This guard limits Leave to one flash and one Destroy, since both Spawn's eviction
            // and Update can call it.
            if (leaving) return;
            leaving = true;
            Fx.Flash(pos, 0.7f, WfColors.A(WfColors.CrowSheen, 0.7f), 0.1f);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (body != null) Destroy(body.gameObject);
            if (halo != null) Destroy(halo.gameObject);
            // Removing a crow the list no longer holds, as happens after eviction, does nothing.
            if (s.P != null && ByOwner.TryGetValue(s.P.playerID, out var mine))
                mine.Remove(this);
        }
    }

}
