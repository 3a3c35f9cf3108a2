/*
 * Adds per-step physics hooks and a bullet hook. The PlayerVelocity prefix advances any HzDasher
 * registered in HzDasher.Dashing for that body. It also damps a Frozen local player's velocity
 * through a reflected field. The Gravity prefix skips gravity for a dashing player. The BulletInit
 * postfix may rotate a Dazed shooter's bullet, taking the roll, the angle and the sign from a hash
 * of the bullet's view ID and random seed, so every client picks the same outcome.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.HadesII
{
    // Drives active dashes each physics step and damps a Frozen local player's velocity.
    [HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
    internal static class HzPhysicsPatch
    {
        private static void Prefix(PlayerVelocity __instance, CharacterData ___data)
        {
            if (__instance == null) return;
            try
            {
                HzDasher d;
                // The Count check is a cheap exit for the usual case where nobody is dashing.
                if (HzDasher.Dashing.Count > 0 && HzDasher.Dashing.TryGetValue(__instance, out d))
                {
                    // Entries whose dasher compares null, for example a destroyed component, are
                    // removed rather than ticked.
                    if (d == null) HzDasher.Dashing.Remove(__instance);
                    else d.Tick(__instance);
                }

                if (___data != null && HzNet.VelocityField != null
                    && HzState.Frozen(___data.player) && Players.IsLocal(___data))
                {
                    // Velocity is read and written by reflection. Each step keeps 60% of
                    // horizontal speed and clamps upward speed to 0, so a Frozen player can fall
                    // but not rise. Example: (10, 5) becomes (6, 0).
                    var v = (Vector2)HzNet.VelocityField.GetValue(__instance);
                    HzNet.VelocityField.SetValue(__instance, new Vector2(v.x * 0.6f, Mathf.Min(v.y, 0f)));
                }
            }
            catch (System.Exception e)
            {
                // Dropping the entry stops a failing dash from throwing on every physics step.
                HzDasher.Dashing.Remove(__instance);
                HzLog.Warn("Physics", e);
            }
        }
    }

    // Gravity is suspended while a player is dashing.
    [HarmonyPatch(typeof(Gravity), "FixedUpdate")]
    internal static class HzGravityPatch
    {
        private static bool Prefix(Gravity __instance)
        {
            if (HzDasher.Dashing.Count == 0 || __instance == null) return true;
            HzDasher d = __instance.GetComponent<HzDasher>();
            // Returning false skips the original gravity step only while this player's dasher
            // reports IsDashing.
            return d == null || !d.IsDashing;
        }
    }

    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class HzDazeVeerPatch
    {
        private static void Postfix(Gun __instance, GameObject bullet, float randomSeed)
        {
            try
            {
                if (bullet == null || __instance == null) return;
                float chance = HzState.DazeChance(__instance.player);
                if (chance <= 0f) return;
                // The chance is rolled per bullet.
                int viewID = bullet.GetComponent<PhotonView>() != null ? bullet.GetComponent<PhotonView>().ViewID : 0;
                uint h = Hash(viewID, randomSeed);
                // The low 16 bits map to 0..1; the bullet veers only when that roll is below
                // chance. Example: chance 0.25 veers rolls under 0.25.
                if ((float)(h & 0xFFFFu) / 65535f >= chance) return;

                // Bits 16–30 choose a point between the configured min and max angles, and bit 31
                // picks the sign. Example: t 0.5 with 5 and 15 gives ±10°.
                float t = (float)((h >> 16) & 0x7FFFu) / 32767f;
                float degrees = Mathf.Lerp(Mathf.Max(0f, HzCfg.ApoVeerMin.Value),
                                           Mathf.Max(0f, HzCfg.ApoVeerMax.Value), t)
                                * ((h & 0x80000000u) != 0u ? -1f : 1f);
                Quaternion wobble = Quaternion.AngleAxis(degrees, Vector3.forward);
                bullet.transform.rotation = wobble * bullet.transform.rotation;
                // Turn the travel direction with it, not only the graphic.
                MoveTransform move = bullet.GetComponent<MoveTransform>();
                // Velocity is rotated by the same angle; near-zero velocity is left as is.
                if (move != null && move.velocity.sqrMagnitude > 0.01f)
                    move.velocity = wobble * move.velocity;
                HzFx.Veer(bullet.transform.position);
                HzLog.Once("apollo_veer", $"Nova Strike: a Dazed player's shot veered for the first time ({degrees:0} degrees).");
            }
            catch (System.Exception e) { HzLog.Warn("Daze veer", e); }
        }

        // Deterministic on both clients for the same bullet, without a shared RNG stream.
        static uint Hash(int viewID, float seed)
        {
            unchecked
            {
                // FNV-1a offset basis and prime mix in the view ID and the rounded seed. The
                // shift-multiply rounds that follow spread the bits so the low, middle and top
                // bits can be used separately.
                int x = (int)2166136261u;
                x = (x ^ viewID) * 16777619;
                x = (x ^ Mathf.RoundToInt(seed * 1000003f)) * 16777619;
                x = (x ^ (int)((uint)x >> 15)) * 739982445;
                x = (x ^ (int)((uint)x >> 12)) * 695872825;
                x = (x ^ (int)((uint)x >> 15));
                return (uint)x;
            }
        }
    }
}
