using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// A "glide" dash done with a Harmony prefix on PlayerVelocity.FixedUpdate -- no coroutine.
    ///
    /// Every tick the prefix writes the dash velocity into PlayerVelocity's velocity field, so the
    /// dash owns the tick. The run ends by dropping the velocity along the dash direction toward
    /// the exit speed (never negating it).
    ///
    /// Defensive details:
    /// * the prefix only does work while a dash is registered for that body (a Dictionary probe per
    ///   body per tick), so it is inert otherwise;
    /// * a run ends when its distance is covered, its time budget runs out, or the body is dead,
    ///   not playing, stunned, not simulated here or inactive;
    /// * a watchdog Update ends runs whose body is gone, that were never ticked, or that are older
    ///   than three seconds.
    /// </summary>
    static class McuDash
    {
        /// <summary>The live glides, keyed by the body being glided. At most one per body.</summary>
        internal static readonly Dictionary<PlayerVelocity, McuDashRun> Runs =
            new Dictionary<PlayerVelocity, McuDashRun>();

        /// <summary>
        /// Starts a glide. At most ONE live glide per body: starting a new one finishes the
        /// previous run without an exit glide. The most recent caller owns the ride.
        /// </summary>
        internal static bool Begin(Player p, Vector2 dir, float distance, float speed, float exitKeep, string tag)
        {
            // Without the reflected velocity field there is no way to drive the body, so the dash
            // refuses to start.
            if (p == null || p.data == null || p.data.playerVel == null || McuNet.VelocityField == null)
            {
                return false;
            }

            // Near-zero distance, speed or direction would give a run that ends on its first tick
            // or divides by a tiny speed.
            if (distance <= 0.05f || speed <= 0.5f || dir.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            PlayerVelocity pv = p.data.playerVel;

            McuDashRun previous;
            if (Runs.TryGetValue(pv, out previous))
            {
                // The displaced run ends with no exit glide, so the new dash starts from the
                // velocity it sets itself.
                Finish(previous, false);
            }

            McuDashRun r = new McuDashRun
            {
                Owner = p,
                Data = p.data,
                Pv = pv,
                Dir = dir.normalized,
                Speed = speed,
                Left = distance,
                TimeLeft = distance / speed * 1.6f + 0.05f,
                ExitKeep = Mathf.Clamp01(exitKeep),
                StartedAt = Time.time,
                StartPos = p.transform.position,
                Tag = tag,
            };
            Runs[pv] = r;

            // Give it momentum now; the ticks carry the dash from here.
            McuNet.VelocityField.SetValue(pv, r.Dir * speed);

            // The watchdog host must exist before any run can be reaped; Ensure is a no-op once
            // created.
            McuRunner.Ensure();

            return true;
        }

        /// <summary>True while a body is being glided.</summary>
        internal static bool IsDashing(CharacterData d)
        {
            // The Count check keeps the common no-dash case from hashing on every gravity tick.
            return d != null && d.playerVel != null && Runs.Count > 0 && Runs.ContainsKey(d.playerVel);
        }

        /// <summary>Called from the PlayerVelocity.FixedUpdate prefix: push one tick of the ride.</summary>
        internal static void Tick(PlayerVelocity pv)
        {
            McuDashRun r;
            if (!Runs.TryGetValue(pv, out r))
            {
                return;
            }

            // Marks the patch as live, which keeps the watchdog's stall check from reaping this
            // run.
            r.Seen = true;

            CharacterData d = r.Data;
            // If the simulated field cannot be found, the body is treated as simulated rather than
            // stopping every dash.
            bool simulated = McuNet.SimulatedField == null || (bool)McuNet.SimulatedField.GetValue(pv);
            bool driven = d != null && !d.dead && d.isPlaying && !d.isStunned
                          && simulated && r.Owner != null && r.Owner.gameObject.activeInHierarchy;

            // Scaled by the game's time scale so slow motion shortens each step; a negative scale
            // is floored to zero.
            float dt = Time.fixedDeltaTime * Mathf.Max(0f, TimeHandler.timeScale);

            // End checks run before the paused-time return, so a dead or stunned body is released
            // even while time is frozen.
            if (r.Left <= 0.001f || r.TimeLeft <= 0f || !driven)
            {
                Finish(r, true);
                return;
            }

            // With zero time there is nothing to move; the run waits with its budget intact.
            if (dt <= 0f)
            {
                return;
            }

            // The last tick slows so it lands exactly on the remaining distance, e.g. 0.1 left at
            // speed 20 and dt 0.02 gives 5/s.
            float spd = r.Speed * dt > r.Left ? r.Left / dt : r.Speed;

            McuNet.VelocityField.SetValue(pv, r.Dir * spd);

            r.Left -= spd * dt;
            r.TimeLeft -= dt;
            r.Ticks++;
        }

        /// <summary>Ends a run, optionally gliding the departing body out at the exit speed.</summary>
        internal static void Finish(McuDashRun run, bool glide)
        {
            if (run == null)
            {
                return;
            }

            McuDashRun current;
            // Only removes the entry if it is still this run, so finishing a replaced run cannot
            // evict its successor.
            if (Runs.TryGetValue(run.Pv, out current) && ReferenceEquals(current, run))
            {
                Runs.Remove(run.Pv);
            }

            try
            {
                if (glide && run.Pv != null && McuNet.VelocityField != null)
                {
                    Vector2 v = (Vector2)McuNet.VelocityField.GetValue(run.Pv);
                    float along = Vector2.Dot(v, run.Dir);
                    float keep = run.Speed * run.ExitKeep;

                    // Only trims speed along the dash direction down to the exit share; sideways
                    // motion and slower speeds are left as is.
                    if (along > keep)
                    {
                        McuNet.VelocityField.SetValue(run.Pv, v - run.Dir * (along - keep));
                    }
                }

                // Logs only for runs that actually ticked, as proof the physics patch is active.
                if (run.Ticks > 0 && run.Owner != null)
                {
                    float moved = ((Vector2)run.Owner.transform.position - run.StartPos).magnitude;
                    McuLog.Once("dash:" + run.Tag,
                        $"{run.Tag} dash OK (McuDashPatch on PlayerVelocity.FixedUpdate is running): moved {moved:0.0} units in {run.Ticks} ticks.");
                }
            }
            catch (Exception e)
            {
                McuLog.Warn("Dash end", e);
            }
        }

        /// <summary>Ends runs whose body or owner is gone, that never ticked, or that ran too long.</summary>
        internal static void Watchdog()
        {
            if (Runs.Count == 0)
            {
                return;
            }

            List<McuDashRun> dead = null;
            foreach (McuDashRun r in Runs.Values)
            {
                bool gone = r.Owner == null || r.Pv == null || !r.Owner.gameObject.activeInHierarchy;
                // A run never ticked within half a second means the FixedUpdate prefix is not
                // applied.
                bool stalled = !r.Seen && Time.time - r.StartedAt > 0.5f;
                if (stalled)
                {
                    McuLog.Once("dashstall",
                        "A dash started but PlayerVelocity.FixedUpdate never ticked it: McuDashPatch is not running.");
                }

                // Three seconds is a hard ceiling independent of each run's own time budget.
                if (gone || stalled || Time.time - r.StartedAt > 3f)
                {
                    (dead ?? (dead = new List<McuDashRun>())).Add(r);
                }
            }

            // Finishing happens after the loop because Finish removes entries from the dictionary
            // being enumerated.
            if (dead != null)
            {
                foreach (var r in dead)
                {
                    Finish(r, false);
                }
            }
        }

        internal static void ClearAll()
        {
            // Iterates a copy since Finish mutates the dictionary.
            foreach (var r in new List<McuDashRun>(Runs.Values))
            {
                Finish(r, false);
            }

            Runs.Clear();
        }
    }

    /// <summary>
    /// Runs before PlayerVelocity.FixedUpdate and drives the ride. When nothing is dashing it is inert.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
    static class McuDashPatch
    {
        private static void Prefix(PlayerVelocity __instance)
        {
            // Cheap exit keeps the prefix negligible on every body when no dash is live.
            if (McuDash.Runs.Count == 0 || __instance == null)
            {
                return;
            }

            try
            {
                McuDash.Tick(__instance);
            }
            catch (Exception e)
            {
                // Abort THIS run; never let the prefix throw into the game's physics tick.
                McuDash.Runs.Remove(__instance);
                // The run is dropped without an exit glide; the body keeps whatever velocity the
                // failed tick left.
                McuLog.Warn("Dash tick", e);
            }
        }
    }

    /// <summary>
    /// Skips Gravity.FixedUpdate for a body while it is dashing, so the ride owns the path.
    /// Passes the original through untouched when no dash is registered.
    /// </summary>
    [HarmonyPatch(typeof(Gravity), "FixedUpdate")]
    static class McuDashGravityPatch
    {
        private static bool Prefix(Gravity __instance)
        {
            if (McuDash.Runs.Count == 0 || __instance == null)
            {
                return true;
            }

            // Returning false skips the original gravity step for the dashing body only.
            return !McuDash.IsDashing(__instance.GetComponent<CharacterData>());
        }
    }

    /// <summary>
    /// A persistent body-less object that runs the dash watchdog every frame.
    /// </summary>
    public class McuRunner : MonoBehaviour
    {
        private static McuRunner instance;

        internal static void Ensure()
        {
            if (instance != null)
            {
                return;
            }

            GameObject g = new GameObject("XV_McuRunner");
            // Survives scene loads so the watchdog keeps running between rounds.
            UnityEngine.Object.DontDestroyOnLoad(g);
            instance = g.AddComponent<McuRunner>();
        }

        private void Update()
        {
            try
            {
                McuDash.Watchdog();
            }
            catch (Exception e)
            {
                McuLog.Warn("Runner", e);
            }
        }
    }
}
