/*
 * Keeps at most one pending damage multiplier per player ID. Arm stores a charge, capping the
 * multiplier at 5 and its life at 8 s. The gun patch calls OnBulletSetup for each of the local
 * player's bullets. The first bullet after arming opens a 0.06 s volley window, and every bullet
 * set up in that window gets the multiplier and a glow. The charge is dropped by the first bullet
 * set up after the window closes or after an unused charge expires, or by ClearAll.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // A damage multiplier armed for the local player's next shot. Every bullet of the
    // volley fired within a short window gets it, then the charge is spent.
    internal static class MxEmpoweredShot
    {
        /// <summary>
        /// Bullets set up within this many seconds of the first empowered one count as the same
        /// volley, so every bullet of a multi-bullet shot is boosted.
        /// </summary>
        private const float VolleyWindow = 0.06f;

        private static readonly Dictionary<int, Charge> Charges = new Dictionary<int, Charge>();

        private sealed class Charge
        {
            public float Until;
            public float VolleyUntil;
            /// <summary>
            /// False until the first bullet uses the charge. After that only VolleyUntil is
            /// checked, not Until.
            /// </summary>
            public bool Firing;
            public float Mult = 1f;
        }

        internal static void Arm(Player p, float mult, float seconds)
        {
            // Only the local player can be armed, which matches the IsLocal check in the gun
            // patch. A multiplier of 1 or less, or a non-positive duration, is ignored.
            if (p == null || p.data == null || p.data.dead || !Players.IsLocal(p.data))
                return;
            if (mult <= 1f || seconds <= 0f)
                return;

            // Arming again replaces any existing charge, even one in the middle of a volley.
            Charges[p.playerID] = new Charge
            {
                Mult = Mathf.Min(mult, 5f),
                Until = Time.time + Mathf.Min(seconds, 8f)
            };
            MxLog.First("empower_arm", $"Bullet Dodge armed an empowered shot for the first time (x{mult:0.##}).");
        }

        internal static void ClearAll()
        {
            Charges.Clear();
        }

        internal static void OnBulletSetup(Player owner, GameObject obj)
        {
            Charge charge;
            if (!Charges.TryGetValue(owner.playerID, out charge))
                return;

            float now = Time.time;
            if (charge.Firing)
            {
                if (now > charge.VolleyUntil)
                {
                    Charges.Remove(owner.playerID);
                    return;
                }
            }
            else
            {
                if (now > charge.Until)
                {
                    Charges.Remove(owner.playerID);
                    return;
                }
                charge.Firing = true;
                charge.VolleyUntil = now + VolleyWindow;
            }

            // The volley window is already open at this point, so a bullet without a ProjectileHit
            // still starts the window, though it gets no boost.
            var hit = obj.GetComponent<ProjectileHit>();
            if (hit == null)
                return;
            hit.damage *= charge.Mult;
            if (obj.GetComponent<MxEmpoweredBullet>() == null)
                obj.AddComponent<MxEmpoweredBullet>();
            MxLog.First("empower_shot", $"Bullet Dodge: first empowered shot (x{charge.Mult:0.##}).");
        }

        [UnboundRPC]
        public static void RPCA_MxEmpowerFx(float x, float y)
        {
            try
            {
                var at = new Vector2(x, y);
                Fx.Flash(at, 2.2f, MxColors.A(MxColors.Green, 0.8f), 0.18f);
                Fx.Ring(at, 0.3f, 1.8f, MxColors.Pale, 0.25f);
                Fx.Star(at, 1.4f, MxColors.Pale, 0.3f);
                Sfx.Play("mx_zap", 0.7f, Random.Range(1.1f, 1.25f), 0f);
            }
            catch (System.Exception e) { MxLog.Warn("empower_fx", "Empowered shot visual: " + e.Message); }
        }
    }

    // A pulsing green glow on an empowered bullet.
    public class MxEmpoweredBullet : MonoBehaviour
    {
        internal bool Flashed;
        private SpriteRenderer glow;

        private void Start()
        {
            glow = Fx.MakeSprite("XV_MxEmpoweredGlow", Visuals.GlowSprite, MxColors.A(MxColors.Green, 0.85f), 16, transform);
            glow.transform.localPosition = Vector3.zero;
        }

        private void Update()
        {
            if (glow == null)
                return;
            Vector3 scale = transform.lossyScale;
            // Dividing by the bullet's absolute world x scale keeps the glow the same world size
            // on any bullet. A scale near zero falls back to 1 so nothing is divided by it.
            float inverse = Mathf.Abs(scale.x) > 0.001f ? 1f / Mathf.Abs(scale.x) : 1f;
            // A sine at 28 rad/s pulses the size ±25% about 4.5 times per second.
            float s = (1f + 0.25f * Mathf.Sin(Time.time * 28f)) * inverse;
            glow.transform.localScale = new Vector3(s, s, 1f);
        }
    }
}
