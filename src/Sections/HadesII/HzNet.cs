/*
 * Networked effects for the HadesII boons. Launch and Fx run their handler on the local peer
 * first, then send the same arguments to the other peers when the game is networked. HzRpcLaunch
 * changes velocity only on the peer where the target is local, so knockback is applied once to the
 * authoritative body. HzRpcFx unpacks its generic float arguments by effect kind into HzState
 * changes, status pops and visuals. Exceptions in either handler are logged instead of thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace CrossverseCards.Sections.HadesII
{
    public static class HzNet
    {
        /// <summary>
        /// The private velocity field of PlayerVelocity, read through reflection. It may be null,
        /// and callers check for that.
        /// </summary>
        internal static readonly FieldInfo VelocityField = AccessTools.Field(typeof(PlayerVelocity), "velocity");

        internal static void Launch(Player target, Vector2 velocity, float flying)
        {
            if (target == null) return;
            HzRpcLaunch(target.playerID, velocity.x, velocity.y, flying);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(HzNet), nameof(HzRpcLaunch), target.playerID, velocity.x, velocity.y, flying);
        }

        [UnboundRPC]
        public static void HzRpcLaunch(int playerID, float vx, float vy, float flying)
        {
            Player target = Players.ById(playerID);
            // Only the peer that controls the target changes its velocity. A blocking target
            // ignores the launch.
            if (target == null || target.data == null || target.data.dead || !Players.IsLocal(target.data)) return;
            if (target.data.block != null && target.data.block.IsBlocking()) return;
            try
            {
                if (VelocityField != null && target.data.playerVel != null)
                {
                    Vector2 cur = (Vector2)VelocityField.GetValue(target.data.playerVel);
                    Vector2 dir = new Vector2(vx, vy);
                    if (dir.sqrMagnitude < 0.0001f) return;
                    float with = Mathf.Max(0f, Vector2.Dot(cur, dir.normalized));
                    // Velocity already moving along the launch is kept, up to 8. Example: a launch
                    // of (0, 12) while rising at 5 gives (0, 17), and while rising at 20 gives (0,
                    // 20).
                    VelocityField.SetValue(target.data.playerVel, dir + dir.normalized * Mathf.Min(with, 8f));
                }
                if (flying > 0f && target.data.healthHandler != null)
                    target.data.healthHandler.flyingFor = Mathf.Max(target.data.healthHandler.flyingFor, flying);
            }
            catch (Exception exc) { HzLog.Warn("Launch", exc); }
        }

        /// <summary>
        /// a, b and c mean different things for each kind, and HzRpcFx unpacks them case by case.
        /// </summary>
        internal static void Fx(HzFxKind kind, int playerID, float x, float y, float a, float b, float c = 0f)
        {
            HzRpcFx((int)kind, playerID, x, y, a, b, c);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(HzNet), nameof(HzRpcFx), (int)kind, playerID, x, y, a, b, c);
        }

        [UnboundRPC]
        public static void HzRpcFx(int kind, int playerID, float x, float y, float a, float b, float c)
        {
            try
            {
                Vector2 pos = new Vector2(x, y);
                Player owner = Players.ById(playerID);
                switch ((HzFxKind)kind)
                {
                    case HzFxKind.Bolt: HzFx.Bolt(pos); break;
                    case HzFxKind.VowBolt: HzFx.VowBolt(pos, a); break;
                    case HzFxKind.Echo: HzFx.Echo(pos); break;
                    case HzFxKind.Hitch:
                        HzState.SetHitch(playerID, a, Mathf.RoundToInt(b));
                        if (owner != null) HzStatusFx.Ensure(owner).Pop(HzPop.Hitch);
                        break;
                    case HzFxKind.Splash: HzFx.Splash(pos, new Vector2(a, b), c); break;
                    case HzFxKind.Blast: HzFx.Blast(pos, a); break;
                    // b carries Boiling Point's cooldown, so each peer's copy of the boon is
                    // marked used.
                    case HzFxKind.Geyser:
                        HzFx.Geyser(pos, a);
                        HzBoiling bo = owner != null ? owner.GetComponent<HzBoiling>() : null;
                        if (bo != null) bo.MarkUsed(b);
                        break;
                    case HzFxKind.Chill:
                        HzState.SetChill(playerID, Mathf.RoundToInt(a), b);
                        if (owner != null) HzStatusFx.Ensure(owner).Pop(HzPop.Chill);
                        break;
                    case HzFxKind.Freeze:
                        // Freezing clears any Chill stack before setting the freeze time.
                        HzState.SetChill(playerID, 0, 0f);
                        HzState.SetFreeze(playerID, a);
                        if (owner != null) HzStatusFx.Ensure(owner);
                        HzFx.Freeze(pos);
                        break;
                    case HzFxKind.Scorch:
                        // c is a float flag: anything above 0.5 counts as true.
                        HzState.SetScorch(playerID, Mathf.RoundToInt(a), b, c > 0.5f);
                        if (owner != null && a > 0) HzStatusFx.Ensure(owner).Pop(HzPop.Scorch);
                        break;
                    case HzFxKind.Detonate:
                        // Detonation clears the Scorch stack on every peer, matching the Hestia
                        // stack that TakeAll drained.
                        HzState.SetScorch(playerID, 0, 0f, false);
                        HzFx.Detonate(pos, a);
                        break;
                    case HzFxKind.Daze:
                        HzState.SetDaze(playerID, a, b);
                        if (owner != null) HzStatusFx.Ensure(owner).Pop(HzPop.Daze);
                        break;
                    case HzFxKind.Weak:
                        HzState.SetWeak(playerID, a, b);
                        if (owner != null) HzStatusFx.Ensure(owner).Pop(HzPop.Weak);
                        break;
                    // a is the duration, b the weakness and c the veer chance. One effect sets
                    // Weak, Daze and Charm together.
                    case HzFxKind.Charm:
                        HzState.SetWeak(playerID, a, b);
                        HzState.SetDaze(playerID, a, c);
                        HzState.SetCharm(playerID, a);
                        if (owner != null) HzStatusFx.Ensure(owner).Pop(HzPop.Charm);
                        break;
                    case HzFxKind.Phase:
                        HzState.SetPhase(playerID, a);
                        // Here x and y are the dash direction and b is the trail's lifetime.
                        if (owner != null) HzTrail.Show(owner, new Vector2(x, y), b);
                        break;
                }
            }
            catch (Exception exc) { HzLog.Warn("Fx " + kind.ToString(), exc); }
        }
    }
}
