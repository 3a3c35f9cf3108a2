/*
 * Static helpers shared by the HadesII boons. They cover enemy tests, reading the owner's gun
 * damage scale, area size from Apollo copies, dealing damage through the target's HealthHandler,
 * radius queries over all players, lightning bolts and resolving an aim direction. None of them
 * keeps state except the reusable result list of EnemiesIn.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    internal static class HzBoon
    {
        /// <summary>
        /// An enemy must be a different, living, active player on another team. Missing players or
        /// data count as not enemies.
        /// </summary>
        internal static bool IsEnemy(Player owner, Player p)
        {
            return p != null && owner != null && p != owner && p.data != null && !p.data.dead
                && p.gameObject.activeInHierarchy && p.teamID != owner.teamID;
        }

        internal static Gun GunOf(Player p)
        {
            return p != null && p.data != null && p.data.weaponHandler != null ? p.data.weaponHandler.gun : null;
        }

        internal static float Scale(Player owner)
        {
            // Clamped to between 0.5 and MaxScale, and the upper bound never drops below 0.5.
            // Example: a damage scale of 3 with MaxScale 2 gives 2.
            return Mathf.Clamp(Technique.DamageScale(GunOf(owner)), 0.5f, Mathf.Max(0.5f, HzCfg.MaxScale.Value));
        }

        internal static float Size(Player owner)
        {
            HzApollo a = owner != null ? owner.GetComponent<HzApollo>() : null;
            // Example: ApoSize 0.15 with 2 Apollo copies gives 1.3. Without an Apollo component
            // the size is 1.
            return a == null ? 1f : 1f + Mathf.Max(0f, HzCfg.ApoSize.Value) * a.Copies;
        }

        internal static void Hurt(Player target, Player dealer, float damage, Vector2 dir)
        {
            if (target == null || target.data == null || target.data.dead || damage <= 0f) return;
            HealthHandler h = target.data.healthHandler;
            if (h == null) return;
            // A near-zero direction falls back to down, so the damage vector never collapses to
            // zero.
            Vector2 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.down;
            h.CallTakeDamage(d * damage, target.transform.position, null, dealer, true);
        }

        internal static bool Blocking(Player p)
        {
            return p != null && p.data != null && p.data.block != null && p.data.block.IsBlocking();
        }

        internal static List<Player> EnemiesIn(Player owner, Vector2 at, float radius)
        {
            // The same list is cleared and returned on every call, so callers that keep it across
            // other calls must copy it.
            Found.Clear();
            if (PlayerManager.instance == null) return Found;
            foreach (Player p in PlayerManager.instance.players)
                if (IsEnemy(owner, p) && ((Vector2)p.transform.position - at).magnitude <= radius + Players.Radius(p)) Found.Add(p);
            return Found;
        }

        internal static void CallBolt(Player owner, Player target, float damage)
        {
            if (owner == null || target == null) return;
            Vector2 pos = target.transform.position;
            Hurt(target, owner, damage, Vector2.down);
            HzNet.Fx(HzFxKind.Bolt, target.playerID, pos.x, pos.y, 0f, 0f, 0f);
        }

        internal static Vector2 Aim(CharacterData data)
        {
            // Falls back from the live aim, to the last aim, to the character's aim, and finally
            // to right, so the result is always a unit vector.
            Vector2 a = data != null && data.input != null ? (Vector2)data.input.aimDirection : Vector2.zero;
            if (a.sqrMagnitude < 0.01f && data != null && data.input != null) a = (Vector2)data.input.lastAimDirection;
            if (a.sqrMagnitude < 0.01f && data != null) a = (Vector2)data.aimDirection;
            if (a.sqrMagnitude < 0.01f) a = Vector2.right;
            return a.normalized;
        }

        private static readonly List<Player> Found = new List<Player>();
    }
}
