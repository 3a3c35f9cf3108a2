/*
 * Forges a fused weapon from any two of five cross-mod weapons and rebroadcasts each weapon's
 * attacks as WfAttack events for the fusion effects. WfBus uses Harmony to patch attack methods in
 * other mods' assemblies that it finds at runtime. Each patch resolves the owning player and, only
 * on the local owner's machine, calls Raise, which throttles, sanitises and fans the attack out to
 * subscribers of Attack. WfFusions maps an unordered weapon pair to one of ten fusions, and the
 * cards take their titles from that table. WfReset and WfLive clear effect state and spawned
 * objects so each round starts empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using HarmonyLib;
using Sirenix.Serialization;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion;

/// Four cross-mod weapons (Razor, Pulse Fist, Black Bird, Energy Discharge) and one crossmod mask
/// (Azazel's Soul). Take them two at a time to forge a fused weapon.
internal static class WfWeapons
{
    /// <summary>
    /// These titles are compared with card names by exact, case-sensitive string equality, so they
    /// must match the other mods' card names character for character.
    /// </summary>
    internal const string Razor = "Razor";
    internal const string Fist = "Pulse Fist";
    internal const string Bird = "Black Bird";
    internal const string Discharge = "Energy Discharge";
    internal const string Azazel = "Azazel's Soul";

    internal static readonly string[] All = { Razor, Fist, Bird, Discharge, Azazel };

    /// <summary>
    /// Any title not among these five, including null, returns false.
    /// </summary>
    internal static bool IsWeapon(string title) => Array.IndexOf(All, title) >= 0;

    /// A weapon in this collection the player carries.
    internal static string Held(Player p)
    {
        // Missing player data gives null, the same result as carrying none of the weapons.
        if (p == null || p.data == null || p.data.currentCards == null) return null;
        // This walks the cards in the order the player holds them, so with two weapons held it
        // returns whichever comes first.
        foreach (var card in p.data.currentCards)
            if (card != null && IsWeapon(card.cardName)) return card.cardName;
        return null;
    }
}

/// <summary>
/// One fusion recipe: a stable Index, the card title, and the two weapon titles A and B that forge
/// it.
/// </summary>
internal sealed class WfFusion
{
    /// <summary>
    /// Each Index equals the fusion's position in WfFusions.All.
    /// </summary>
    internal readonly int Index;
    internal readonly string Title;
    internal readonly string A, B;

    internal WfFusion(int index, string title, string a, string b)
    {
        Index = index;
        Title = title;
        A = a;
        B = b;
    }

    /// <summary>
    /// Membership test used by WfFusions.For, which calls it once for each weapon of the pair.
    /// </summary>
    internal bool Mixes(string weapon) => weapon == A || weapon == B;
}

internal static class WfFusions
{
    /// <summary>
    /// Five weapons taken two at a time give exactly ten unordered pairs, and each has one entry
    /// here.
    /// </summary>
    internal static readonly WfFusion Crescent   = new WfFusion(0, "Pulse Crescent",       WfWeapons.Razor, WfWeapons.Fist);
    internal static readonly WfFusion Bladewing  = new WfFusion(1, "Bladewing Crows",      WfWeapons.Razor, WfWeapons.Bird);
    internal static readonly WfFusion Ricochet   = new WfFusion(2, "Ricochet Edge",        WfWeapons.Razor, WfWeapons.Discharge);
    internal static readonly WfFusion BrimEdge   = new WfFusion(3, "Brimstone Edge",       WfWeapons.Razor, WfWeapons.Azazel);
    internal static readonly WfFusion BlastCrows = new WfFusion(4, "Blast Crows",          WfWeapons.Fist, WfWeapons.Bird);
    internal static readonly WfFusion Overload   = new WfFusion(5, "Overload Orb",         WfWeapons.Fist, WfWeapons.Discharge);
    internal static readonly WfFusion BloodRing  = new WfFusion(6, "Blood Ring",           WfWeapons.Fist, WfWeapons.Azazel);
    internal static readonly WfFusion Sentinel   = new WfFusion(7, "Sentinel Crows",       WfWeapons.Bird, WfWeapons.Discharge);
    internal static readonly WfFusion Hellbird   = new WfFusion(8, "Hellbird Flock",       WfWeapons.Bird, WfWeapons.Azazel);
    internal static readonly WfFusion Helix      = new WfFusion(9, "Helix Beam",           WfWeapons.Discharge, WfWeapons.Azazel);

    /// <summary>
    /// This order matches each entry's Index, from 0 to 9.
    /// </summary>
    internal static readonly WfFusion[] All =
    {
        Crescent, Bladewing, Ricochet, BrimEdge, BlastCrows,
        Overload, BloodRing, Sentinel, Hellbird, Helix
    };

    /// The fusion a pair of weapons forges (order doesn't matter); null for the same weapon twice.
    internal static WfFusion For(string a, string b)
    {
        // Rejecting a == b means that a match below must cover both A and B, so the pair order
        // doesn't matter.
        if (a == null || b == null || a == b) return null;
        // Scans in Index order. An unknown title matches nothing and the method returns null.
        foreach (var f in All)
            if (f.Mixes(a) && f.Mixes(b)) return f;
        return null;
    }
}

internal static class WfReset
{
    /// <summary>
    /// Effect state is reset first, then tracked objects are destroyed. A failure is logged once
    /// under "Reset" and is not rethrown, so the caller carries on.
    /// </summary>
    internal static void All()
    {
        try
        {
            WfEffect.ResetAll();
            WfLive.ClearAll();
        }
        catch (Exception e)
        {
            WfLog.Warn("Reset", e);
        }
    }
}

/// Keeps track of what the section allocated, so a new round starts bare.
internal static class WfLive
{
    /// <summary>
    /// Unity objects destroyed elsewhere compare equal to null, so entries can go stale while they
    /// sit in this list.
    /// </summary>
    private static readonly List<GameObject> Live = new List<GameObject>();

    internal static void Add(GameObject go)
    {
        // Once the list passes 96 entries, destroyed ones are pruned before adding, which bounds
        // growth within a round without scanning on every add.
        if (Live.Count > 96) Live.RemoveAll(g => g == null);
        Live.Add(go);
    }

    internal static void ClearAll()
    {
        // Iterates over a copy so the list is not walked while objects are being destroyed, and
        // skips entries that are already gone.
        foreach (var go in Live.ToArray()) if (go != null) UnityEngine.Object.Destroy(go);
        Live.Clear();
    }
}

internal static class WfLog
{
    /// <summary>
    /// Keys are never removed from this set, so each message appears at most once for the life of
    /// the process.
    /// </summary>
    private static readonly HashSet<string> Seen = new HashSet<string>();

    internal static void Once(string key, string message)
    {
        if (Seen.Add(key)) Plugin.Log?.LogInfo($"[WEAPON FUSION] {message}");
    }

    internal static void Warn(string where, Exception e)
    {
        // The key is the location and not the message, so only the first exception from each place
        // is logged. For example, a second, different failure in "razor cut hook" stays silent.
        string key = "warn:" + where;
        if (Seen.Add(key)) Plugin.Log?.LogWarning($"[WEAPON FUSION] {where}: {(e.InnerException ?? e).Message}");
    }
}

/// Listens for the weapons' attacks and re-broadcasts each one for the fusion effects.
internal static class WfBus
{
    /// <summary>
    /// Describes one patch target: the assembly name, the full type name, the method name and its
    /// parameter types, plus the name of the WfBus method to apply as the patch.
    /// </summary>
    private sealed class Hook
    {
        internal string Key, Asm, Type, Method, Patch;
        internal Type[] Args;
        internal bool Prefix;
        /// <summary>
        /// Tries caps attempts at two. Done stops a hook from being patched a second time.
        /// </summary>
        internal int Tries;
        internal bool Done;
    }

    /// <summary>
    /// The Patch names must match the private static methods below, because Install resolves them
    /// by name through AccessTools.
    /// </summary>
    private static readonly Hook[] Hooks = {
        new Hook { Key = "razor cut", Asm = "RedRisingCards", Type = "RedRisingCards.Effects.RazorEffect",
            Method = "OwnerSwing", Args = new[] { typeof(Vector2) }, Patch = nameof(RazorCut) },
        new Hook { Key = "razor throw", Asm = "RedRisingCards", Type = "RedRisingCards.Effects.RazorEffect",
            Method = "OnJavelinSpawned", Args = new[] { typeof(GameObject) }, Patch = nameof(RazorThrow) },
        new Hook { Key = "pulse fist", Asm = "RedRisingCards", Type = "RedRisingCards.Effects.PulseFistEffect",
            Method = "OnFired", Args = Type.EmptyTypes, Patch = nameof(FistFired), Prefix = true },
        new Hook { Key = "black bird", Asm = "JJKCards", Type = "JJKCards.Kits.BlackBirdEffect",
            Method = "MakeBird", Args = new[] { typeof(GameObject) }, Patch = nameof(BirdShot) },
        new Hook { Key = "energy discharge", Asm = "JJKCards", Type = "JJKCards.Kits.DischargeEffect",
            Method = "RPCA_Beam", Args = new[] { typeof(int), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) }, Patch = nameof(DischargeBeam) },
        new Hook { Key = "brimstone", Asm = "MultiverseCards", Type = "MultiverseCards.Kits.AzazelEffect",
            Method = "RPCA_Brimstone", Args = new[] { typeof(int), typeof(float), typeof(float), typeof(float), typeof(float) }, Patch = nameof(Brimstone) },
    };

    private static Harmony harmony;
    /// <summary>
    /// Keyed by playerID * 8 + kind. For example, player 2 with kind value 3 gives key 19.
    /// </summary>
    private static readonly Dictionary<int, float> LastRaise = new Dictionary<int, float>();

    internal static event Action<WfAttack> Attack;

    /// <summary>
    /// Safe to call more than once. A hook whose assembly is absent is tried a second time, in case
    /// that mod loads later. A missing method or a thrown exception sets Tries to 2, so that hook
    /// is not retried.
    /// </summary>
    internal static void Install()
    {
        foreach (var h in Hooks)
        {
            if (h.Done || h.Tries >= 2) continue;
            h.Tries++;
            try
            {
                Assembly asm = FindAssembly(h.Asm);
                if (asm == null)
                {
                    // The absence is reported only on the second miss, so a mod that appears by
                    // the second call is never reported.
                    if (h.Tries >= 2) WfLog.Once("absent:" + h.Key, $"{h.Asm} isn't loaded: no {h.Key} fusions from it.");
                    continue;
                }
                Type type = asm.GetType(h.Type, false);
                MethodInfo method = type != null
                    ? AccessTools.Method(type, h.Method, h.Args)
                    : null;
                if (method == null)
                {
                    h.Tries = 2; // not retried
                    Plugin.Log?.LogWarning($"[WEAPON FUSION] hook {h.Type}.{h.Method} not found: {h.Key} fusions won't fire.");
                    continue;
                }
                // The Harmony instance is created lazily, only when the first patch is about to be
                // applied.
                if (harmony == null) harmony = new Harmony("com.cardsmith.rounds.crossversecards.weaponfusion");
                var patch = new HarmonyMethod(AccessTools.Method(typeof(WfBus), h.Patch));
                // Most hooks run as postfixes. Pulse Fist is a prefix because it must read state
                // before the original method changes it.
                if (h.Prefix) harmony.Patch(method, prefix: patch);
                else harmony.Patch(method, postfix: patch);
                h.Done = true;
                WfLog.Once("hook:" + h.Key, $"hooked {h.Key} ({h.Type}.{h.Method}).");
            }
            catch (Exception e)
            {
                h.Tries = 2;
                Plugin.Log?.LogWarning($"[WEAPON FUSION] hooking {h.Key} failed: {(e.InnerException ?? e).Message}");
            }
        }
    }

    private static Assembly FindAssembly(string name)
    {
        // An assembly whose name can't be read throws inside the loop. It is skipped, so one bad
        // assembly doesn't end the search.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try { if (asm.GetName().Name == name) return asm; }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Collects every hook's attack into one WfAttack and hands it to each subscriber.
    /// </summary>
    private static void Raise(Player p, string weapon, WfKind kind, Vector2 origin, Vector2 dir, float power, Vector2 end)
    {
        // Nothing is raised without subscribers, or for a missing or dead player.
        if (Attack == null || p == null || p.data == null || p.data.dead) return;
        // A near-zero direction falls back to the player's aim, so Dir is never normalised from a
        // zero vector.
        if (dir.sqrMagnitude < 1e-4f) dir = Aim(p);
        int keyPlayer = p.playerID * 8 + (int)kind;
        // This drops a second attack of the same kind from the same player within 0.08 s, for
        // instance when two hooks fire for one swing.
        if (LastRaise.TryGetValue(keyPlayer, out float at) && Time.time - at < 0.08f) return;
        LastRaise[keyPlayer] = Time.time;
        // Power is clamped to the range 0 to 1. The origin is pulled back out of any terrain
        // between the player and the attack.
        var a = new WfAttack { P = p, Weapon = weapon, Kind = kind, Origin = OutOfWalls(p, origin), Dir = dir.normalized, End = end, Power = Mathf.Clamp01(power) };
        // Each handler is called separately, so an exception in one is logged and the rest still
        // run.
        foreach (Action<WfAttack> h in Attack.GetInvocationList())
        {
            try { h(a); }
            catch (Exception e) { WfLog.Warn("attack handler", e); }
        }
    }

    // An attack can spawn inside a wall when the player's shot against one: Pulse Fist's burst
    // itself detonates on the first thing it touches. Pull the launch point to the terrain.
    private static Vector2 OutOfWalls(Player p, Vector2 origin)
    {
        Vector2 from = p.transform.position;
        Vector2 to = origin - from;
        float range = to.magnitude;
        // An origin within 0.05 of the player is kept as it is, which also avoids dividing by a
        // near-zero range.
        if (range < 0.05f) return origin;
        float hit = Technique.CastTerrain(from, to / range, range, out _);
        // If terrain lies before the origin, the point is set 0.08 short of the hit, but no closer
        // than the player. For example, with a range of 1.0 and a hit at 0.5, the point lands 0.42
        // along the line.
        return hit < range ? from + to / range * Mathf.Max(0f, hit - 0.08f) : origin;
    }

    /// <summary>
    /// Hooks act only for players whose data Players.IsLocal reports as local, so each attack is
    /// raised once, on the owner's machine.
    /// </summary>
    private static bool Owner(Player p) => p != null && p.data != null && Players.IsLocal(p.data);
    private static Player PlayerOf(Component c) => c != null ? c.GetComponent<Player>() : null;

    /// <summary>
    /// Falls back in this order: the input aim, then the last input aim, then the character's aim,
    /// then right. Lengths below 0.1 (squared, 0.01) count as no aim, so the result is always a
    /// unit vector.
    /// </summary>
    internal static Vector2 Aim(Player p)
    {
        CharacterData data = p != null ? p.data : null;
        Vector2 d = Vector2.zero;
        if (data != null && data.input != null)
        {
            d = data.input.aimDirection;
            if (d.sqrMagnitude < 0.01f) d = data.input.lastAimDirection;
        }
        if (d.sqrMagnitude < 0.01f && data != null) d = data.aimDirection;
        if (d.sqrMagnitude < 0.01f) d = Vector2.right;
        return d.normalized;
    }

    private static Vector2 Hand(Player p)
    {
        Gun gun = p.data.weaponHandler != null ? p.data.weaponHandler.gun : null;
        if (gun != null && gun.shootPosition != null) return gun.shootPosition.position;
        // With no gun muzzle, the point sits 0.6 units from the body along the aim.
        return (Vector2)p.transform.position + Aim(p) * 0.6f;
    }

    /// <summary>
    /// Prefers the bullet's MoveTransform velocity, then its forward axis, then the player's aim.
    /// </summary>
    private static Vector2 BulletDir(GameObject bullet, Player p)
    {
        var move = bullet.GetComponent<MoveTransform>();
        if (move != null && move.velocity.sqrMagnitude > 0.01f) return move.velocity.normalized;
        Vector2 f = bullet.transform.forward;
        return f.sqrMagnitude > 0.01f ? f.normalized : Aim(p);
    }

    // ------------------------------ the hook targets -----------------------------------

    private static void RazorCut(MonoBehaviour __instance, Vector2 aim)
    {
        try
        {
            // Harmony passes the patched component as __instance. Its GameObject is expected to
            // carry the Player.
            Player p = PlayerOf(__instance);
            if (!Owner(p)) return;
            // A slash starts at the player's body at full power and has no end point.
            Raise(p, WfWeapons.Razor, WfKind.Slash, p.transform.position, aim, 1f, Vector2.zero);
        }
        catch (Exception e) { WfLog.Warn("razor cut hook", e); }
    }

    private static void RazorThrow(MonoBehaviour __instance, GameObject bullet)
    {
        try
        {
            Player p = PlayerOf(__instance);
            if (!Owner(p) || bullet == null) return;
            // A thrown Razor starts at the spawned projectile and follows the projectile's own
            // direction.
            Raise(p, WfWeapons.Razor, WfKind.Throw, bullet.transform.position, BulletDir(bullet, p), 1f, Vector2.zero);
        }
        catch (Exception e) { WfLog.Warn("razor throw hook", e); }
    }

    // Prefix: charge is read before the effect zeroes it and starts the burst.
    private static void FistFired(MonoBehaviour __instance, float ___charge)
    {
        try
        {
            Player p = PlayerOf(__instance);
            if (!Owner(p)) return;
            Raise(p, WfWeapons.Fist, WfKind.Punch, Hand(p), Aim(p), ___charge, Vector2.zero);
        }
        catch (Exception e) { WfLog.Warn("pulse fist hook", e); }
    }

    private static void BirdShot(MonoBehaviour __instance, GameObject bullet)
    {
        try
        {
            Player p = PlayerOf(__instance);
            if (!Owner(p) || bullet == null) return;
            // The spawned bullet only has to be present; the attack is aimed from the hand, not
            // from the bullet.
            Raise(p, WfWeapons.Bird, WfKind.Crow, Hand(p), Aim(p), 1f, Vector2.zero);
        }
        catch (Exception e) { WfLog.Warn("black bird hook", e); }
    }

    private static void DischargeBeam(int playerID, float ox, float oy, float ex, float ey, float power)
    {
        try
        {
            // These targets are RPC methods that identify the player by ID, so the player is
            // looked up rather than taken from a component.
            Player p = Players.ById(playerID);
            if (!Owner(p)) return;
            var origin = new Vector2(ox, oy);
            var end = new Vector2(ex, ey);
            // The beam's direction comes from the segment from origin to end, and the end point is
            // passed on for effects that need it.
            Raise(p, WfWeapons.Discharge, WfKind.Beam, origin, end - origin, power, end);
        }
        catch (Exception e) { WfLog.Warn("discharge hook", e); }
    }

    private static void Brimstone(int playerID, float ax, float ay)
    {
        try
        {
            Player p = Players.ById(playerID);
            if (!Owner(p)) return;
            // The anchor sits 0.12 units above the body, scaled by the body's height. At a scale
            // of 2 it is 0.24 up.
            float scale = Mathf.Abs(p.transform.lossyScale.y);
            Vector2 anchor = (Vector2)p.transform.position + Vector2.up * 0.12f * scale;
            Raise(p, WfWeapons.Azazel, WfKind.Brimstone, anchor, new Vector2(ax, ay), 1f, Vector2.zero);
        }
        catch (Exception e) { WfLog.Warn("brimstone hook", e); }
    }
}

// ===================================================================================
// THE CARDS
// ===================================================================================

public abstract class WfCard<T> : ComponentCard<T> where T : Component
{
    /// <summary>
    /// Gives every fusion card the section label and uncommon rarity.
    /// </summary>
    protected override string Section => "WEAPON FUSION";
    protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
}

/// Pulse Crescent: Razor and Pulse Fist together.
public class WfCrescentCard : WfCard<WfCrescentEffect>
{
    protected override string Art => "wf_crescent";
    /// <summary>
    /// The title comes from the fusion table, so the card name and the WfFusion title stay
    /// identical.
    /// </summary>
    protected override string GetTitle() => WfFusions.Crescent.Title;
    protected override string GetDescription() => "Razor or Pulse Fist attacks also launch a crescent that cuts bullets.";
    /// <summary>
    /// Stats read the current config values each time this runs.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Crescent Dmg", CxFmt.Num(WfCfg.CrDamage.Value)), S.Good("Range", CxFmt.Num(WfCfg.CrRange.Value)),
        S.Good("Cooldown", CxFmt.Secs(WfCfg.CrCooldown.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
}

/// Bladewing Crows: Razor and Black Bird together.
public class WfBladewingCard : WfCard<WfBladewingEffect>
{
    protected override string Art => "wf_bladewing";
    /// <summary>
    /// Taken from WfFusions.Bladewing, the Razor and Black Bird pair.
    /// </summary>
    protected override string GetTitle() => WfFusions.Bladewing.Title;
    protected override string GetDescription() => "Razor or Black Bird attacks also release steel crows that slash foes.";
    /// <summary>
    /// The crow count is shown as a whole number, while damage and cooldown go through the
    /// section's number and seconds formatting.
    /// </summary>
    protected override CardInfoStat[] GetStats() => new[]
    {
        S.Good("Crows", WfCfg.BwCrows.Value.ToString()), S.Good("Slash Dmg", CxFmt.Num(WfCfg.BwDamage.Value)),
        S.Good("Cooldown", CxFmt.Secs(WfCfg.BwCooldown.Value)),
    };
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
}
