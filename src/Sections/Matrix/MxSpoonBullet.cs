/*
 * Gives a Spoon holder's bullets a short homing phase. The postfix on Gun.ApplyProjectileStats
 * adds MxSpoonBullet and calls Init, which stores the owner, the MoveTransform and a turn rate
 * scaled by copies. Update then turns the velocity toward the nearest foe in a forward cone,
 * searching again every 0.1 s, until the bullet is older than SpoonBulletSeconds. The same postfix
 * passes the local player's bullets to MxEmpoweredShot.OnBulletSetup.
 */
using UnityEngine;
using HarmonyLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // There Is No Spoon bends its holder's bullets toward foes ahead of them for a short
    // time after firing; extra copies bend harder.

    // Turns a bullet toward the nearest living foe inside its forward cone.
    public class MxSpoonBullet : MonoBehaviour
    {
        private MoveTransform move;
        private Player owner;
        private Player target;
        private float retarget;
        private float age;
        /// <summary>
        /// The maximum turn in degrees per second, because it is multiplied by dt and clamped
        /// against SignedAngle.
        /// </summary>
        private float turn;

        internal void Init(Player shooter)
        {
            owner = shooter;
            move = GetComponent<MoveTransform>();
            int copies = MxStack.Copies(shooter, "There Is No Spoon", MxConfig.SpoonMax.Value);
            turn = Mathf.Max(0f, MxConfig.SpoonBulletBend.Value) *
                   (1f + Mathf.Max(0f, MxConfig.SpoonStackBend.Value) * (copies - 1));
            // The component disables itself when it can't steer or has no turn rate, so Update
            // never runs for it.
            enabled = move != null && owner != null && turn > 0f;
        }

        private void Update()
        {
            float dt = TimeHandler.deltaTime;
            if (dt <= 0f || move == null || owner == null)
                return;
            age += dt;
            // Past SpoonBulletSeconds (at least 0.1 s) the component disables itself, and nothing
            // here turns it back on.
            if (age > Mathf.Max(0.1f, MxConfig.SpoonBulletSeconds.Value))
            {
                enabled = false;
                return;
            }

            Vector2 vel = (Vector2)move.velocity;
            float speed = vel.magnitude;
            if (speed < 1f)
                return;

            retarget -= dt;
            // Searches every 0.1 s, or at once when the target is gone or dead.
            if (retarget <= 0f || target == null || target.data == null || target.data.dead)
            {
                retarget = 0.1f;
                target = Find(vel / speed);
            }
            if (target == null)
                return;

            Vector2 to = (Vector2)target.transform.position - (Vector2)transform.position;
            if (to.sqrMagnitude < 0.01f)
                return;

            // Turn toward the target by at most the bend rate this frame.
            float wanted = Vector2.SignedAngle(vel, to);
            // For example, a turn rate of 180 and dt of 0.02 allow 3.6° this frame, so a target
            // 10° off is reached over several frames.
            float max = turn * dt;
            MxNet.Turn(move, Mathf.Clamp(wanted, -max, max));
        }

        private Player Find(Vector2 heading)
        {
            if (PlayerManager.instance == null)
                return null;
            float range = Mathf.Max(0f, MxConfig.SpoonBulletRange.Value);
            // The cone half-angle is clamped to 1–180° and compared as a cosine. At 180 the cosine
            // is −1, so every direction passes.
            float cos = Mathf.Cos(Mathf.Clamp(MxConfig.SpoonBulletCone.Value, 1f, 180f) * Mathf.Deg2Rad);
            Vector2 from = transform.position;
            Player best = null;
            // Starting at range² both limits the range and, as it shrinks, keeps only nearer foes.
            float bestSqr = range * range;
            foreach (var q in PlayerManager.instance.players)
            {
                if (q == null || q == owner || q.data == null || q.data.dead)
                    continue;
                if (q.teamID == owner.teamID || !q.gameObject.activeInHierarchy)
                    continue;
                Vector2 d = (Vector2)q.transform.position - from;
                float sqr = d.sqrMagnitude;
                // A foe almost exactly on the bullet is skipped so the normalisation doesn't
                // divide by near zero.
                if (sqr > bestSqr || sqr < 0.0001f)
                    continue;
                if (Vector2.Dot(d / Mathf.Sqrt(sqr), heading) < cos)
                    continue;
                best = q;
                bestSqr = sqr;
            }
            return best;
        }
    }

    // After Gun.ApplyProjectileStats: give a Spoon holder's bullet its bend, and apply the
    // local player's empowered shot.
    [HarmonyPatch(typeof(Gun), "ApplyProjectileStats")]
    internal static class MxGunPassSetupPatch
    {
        private static void Postfix(Gun __instance, GameObject obj)
        {
            if (obj == null || __instance == null)
                return;
            try
            {
                Player shooter = __instance.player;
                if (shooter == null || shooter.data == null)
                    return;

                // Added at most once per bullet object, and only when the shooter has MxSpoon and
                // SpoonBulletBend is positive.
                if (shooter.GetComponent<MxSpoon>() != null && MxConfig.SpoonBulletBend.Value > 0f &&
                    obj.GetComponent<MxSpoonBullet>() == null)
                {
                    obj.AddComponent<MxSpoonBullet>().Init(shooter);
                    MxLog.First("spoon_bullet", "There Is No Spoon: first own bullet set up to bend toward foes.");
                }

                if (Players.IsLocal(shooter.data))
                    MxEmpoweredShot.OnBulletSetup(shooter, obj);
            }
            catch (System.Exception e) { MxLog.Warn("gunpass_setup", "Bullet setup (Spoon bend / empowered shot): " + e.Message); }
        }
    }
}
