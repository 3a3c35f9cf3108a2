/*
 * Each Update recomputes the field radius and bend strength from the card count and config. It
 * then turns the velocity of every enemy bullet inside the field that is closing on the player,
 * scaled by distance and by game-time delta. The touched set marks bullets already bent, so each
 * bullet's first bend gets a ripple and a rate-limited sound. ShowField draws the ring while the
 * player is visible.
 */
using System.Collections.Generic;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    /// <summary>
    /// Agent Smith's bullet bending. While the player is alive, every enemy bullet that heads toward them within
    /// the bend radius is steered aside, more weakly toward the edge of the field. More copies extend the radius
    /// and increase the bend strength. The field is passive and always on.
    /// </summary>
    public class MxSpoon : Technique
    {
        /// <summary>
        /// lastSound limits bend sounds to one per 0.15 s, and nextRipple limits field rings to one
        /// per 0.2 s.
        /// </summary>
        private float lastSound, nextRipple;
        private readonly HashSet<int> touched = new HashSet<int>();
        private SpriteRenderer field;

        private void Update()
        {
            if (data == null || !Alive) { if (field != null) field.enabled = false; return; }
            int n = MxStack.Copies(player, "There Is No Spoon", MxConfig.SpoonMax.Value);
            // The body radius is added after the 0.5 floor. For example, SpoonRadius 3, stack 1
            // and 2 copies give 4 + body radius 0.5 = 4.5.
            float R = Mathf.Max(0.5f, MxConfig.SpoonRadius.Value + Mathf.Max(0f, MxConfig.SpoonStackRadius.Value) * (n - 1)) + Players.Radius(player);
            float r2 = R * R;
            float strength = Mathf.Max(0f, MxConfig.SpoonBend.Value);
            float stackBend = Mathf.Max(0f, MxConfig.SpoonStackBend.Value);
            strength = strength * (1f + stackBend * (n - 1));
            float edge = Mathf.Clamp01(MxConfig.SpoonEdgeFactor.Value);
            // Scaling by TimeHandler.timeScale slows or stops the bending with game time; a
            // negative scale counts as zero.
            float dt = Time.deltaTime * Mathf.Max(0f, TimeHandler.timeScale);

            Vector2 me = transform.position;
            bool vis = BodyVisibility.Visible(player);
            bool bentAny = false;
            if (strength > 0f && dt > 0f)
            {
                foreach (Bullets.Entry b in Bullets.AllNoCopy())
                {
                    if (b.Go == null || b.Move == null) continue;
                    if (!Bullets.IsEnemyOf(b, player)) continue;
                    Vector2 bpos = (Vector2)b.Go.transform.position;
                    Vector2 off = me - bpos;
                    float d2 = off.sqrMagnitude;
                    if (d2 > r2) continue;

                    Vector2 vel = (Vector2)b.Move.velocity;
                    if (vel.sqrMagnitude < 1f) continue;
                    // A positive dot product counts any component toward the player, even for a
                    // nearly sideways bullet.
                    if (Vector2.Dot(vel, off) <= 0f) continue; // predominantly moving away from the bending player

                    float dist = Mathf.Sqrt(d2);
                    // Full strength at the centre, falling linearly to the edge factor at R. For
                    // example, an edge factor of 0.3 at half the radius gives 0.65.
                    float falloffF = Mathf.Lerp(1f, edge, dist / R);
                    float cross = MxNet.Cross(vel, off);
                    // The turn sign is the opposite of the cross product's sign, which depends on
                    // which side of the bullet's path the player is on. A dead-on bullet has a
                    // near-zero cross, so even IDs turn +1 and odd IDs −1, and each bullet keeps
                    // the same choice every frame.
                    float dir = Mathf.Abs(cross) > 0.0001f ? -Mathf.Sign(cross) : (((b.Id & 1) == 0) ? 1f : -1f);
                    MxNet.Turn(b.Move, dir * strength * falloffF * dt);
                    bentAny = true;

                    // HashSet.Add is false for a known ID, so the ripple and sound happen once per
                    // bullet. Later frames only spawn a glow 35% of the time.
                    if (touched.Add(b.Id))
                    {
                        MxLog.First("spoon", "There Is No Spoon bent an enemy bullet for the first time.");
                        if (vis)
                            MxFx.Ripple(bpos, 1.2f, MxColors.A(MxColors.Pale, 0.8f), 0.25f);
                        if (Time.time - lastSound > 0.15f)
                        {
                            lastSound = Time.time;
                            Sfx.Play("mx_bend", 0.5f, Random.Range(0.9f, 1.12f));
                        }
                    }
                    else if (vis && Random.value < 0.35f)
                    {
                        Fx.Spawn(Visuals.GlowSprite, bpos, 0f, 0.5f, 0.2f, MxColors.A(MxColors.Green, 0.45f), 0.25f, 12);
                    }
                }
            }
            // Clearing bounds the set's size, but a still-live bullet can then ripple and play the
            // sound once more.
            if (touched.Count > 1024) touched.Clear();
            if (vis && bentAny && Time.time >= nextRipple)
            {
                nextRipple = Time.time + 0.2f;
                Fx.Ring(me, R * 0.6f, R * 2f, MxColors.A(MxColors.Green, 0.25f), 0.35f);
            }
            ShowField(vis, R);
        }

        private void ShowField(bool on, float R)
        {
            if (!on) { if (field != null) field.enabled = false; return; }
            if (field == null)
                field = Fx.MakeSprite("XV_MxSpoonField", Fx.RingSprite, MxColors.A(MxColors.Green, 0.1f), 11);
            field.enabled = true;
            float s = R * 2f * (1f + 0.02f * Mathf.Sin(Time.time * 4f));
            field.transform.position = transform.position;
            field.transform.localScale = new Vector3(s, s, 1f);
            field.color = MxColors.A(MxColors.Green, 0.08f + 0.04f * Mathf.Sin(Time.time * 2.3f));
        }

        private void OnDisable() { if (field != null) field.enabled = false; }
        private void OnDestroy() { if (field != null) Object.Destroy(field.gameObject); }
    }
}
