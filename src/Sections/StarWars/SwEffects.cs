/*
 * Implements a fuel-limited jetpack, the Beskar Armor damage reduction and ricochet, and the
 * Harmony patches that apply them. The owning client decides each frame whether its player jets
 * and broadcasts each change through SwJet, so every client shows flames. SetJetting records the
 * jetting body in the static Jetting map, which the PlayerVelocity and Gravity FixedUpdate
 * prefixes read to push that body upward and skip its gravity; bodies held through SwHeld get the
 * same gravity skip and a fixed velocity. The damage patch compares health before and after
 * DoDamage to notify Force Pull and Force Choke effects. The Beskar hit patch hashes shared ids so
 * every client makes the same ricochet or softening decision.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars
{
    public class SwJetpackEffect : Technique
    {
        /// <summary>
        /// Maps each body that is currently jetting to the effect driving it. The movement and
        /// gravity patches look bodies up here, so an entry must be removed when jetting stops or
        /// the effect goes away.
        /// </summary>
        internal static readonly Dictionary<PlayerVelocity, SwJetpackEffect> Jetting = new Dictionary<PlayerVelocity, SwJetpackEffect>();

        /// <summary>
        /// A negative value means not yet filled; Update sets it to Capacity on its first run. Fuel
        /// is measured in seconds of thrust, because jetting drains dt per frame.
        /// </summary>
        float fuel = -1f;
        /// <summary>
        /// Seconds since the last jetting frame. Starting at 10 puts it past the 0.6 s threshold,
        /// so the air refill rate applies from the start.
        /// </summary>
        float sinceJet = 10f;
        /// <summary>
        /// Seconds the jump input has been held continuously while airborne and eligible; it is
        /// reset to zero otherwise.
        /// </summary>
        float hold;
        float soundTimer;
        float flameTimer;
        bool jetting;
        /// <summary>
        /// flames is the visible state set by SwJet on every client. jetting is the physics state
        /// and only becomes true through the owner's OwnerUpdate.
        /// </summary>
        bool flames;
        bool logged;
        readonly SpriteRenderer[] jets = new SpriteRenderer[2];
        SpriteRenderer barBack;
        SpriteRenderer barFill;

        /// <summary>
        /// Configured capacity with a 0.2 floor, so the division fuel / Capacity in DrawBar never
        /// divides by zero.
        /// </summary>
        float Capacity => Mathf.Max(0.2f, SwCfg.JpFuel.Value);

        protected override void Awake()
        {
            base.Awake();
            SwRegistry<SwJetpackEffect>.All.Add(this);
        }

        void Start()
        {
            for (int i = 0; i < 2; i++)
                jets[i] = Fx.MakeSprite("XV_SwJetFlame", SwSprites.Flame, Color.clear, 11);
            // Only the owning client gets a fuel bar, so DrawBar returns early on other clients.
            if (IsLocal)
            {
                barBack = Fx.MakeSprite("XV_SwFuelBack", SwSprites.Beam, new Color(0f, 0f, 0f, 0.5f), 25);
                barFill = Fx.MakeSprite("XV_SwFuelFill", SwSprites.Beam, SwColors.Fire, 26);
            }
        }

        internal static void ResetAll()
        {
            // Refills every registered jetpack, releases its Jetting entry and hides its flames.
            SwRegistry<SwJetpackEffect>.ForEach(j => { j.fuel = j.Capacity; j.SetJetting(false); j.flames = false; });
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (fuel < 0f) fuel = Capacity;
            // Only the owner simulates input and fuel. Flames are drawn on every client, and the
            // bar only where it was created.
            if (IsLocal) OwnerUpdate(dt);
            DrawFlames(dt);
            DrawBar();
        }

        // ---------------------------------------------------------------- owner
        void OwnerUpdate(float dt)
        {
            if (data == null || data.input == null) return;
            // A wall grab counts as grounded, which blocks thrust and gives the ground refill
            // rate.
            bool grounded = data.isGrounded || data.isWallGrab;
            bool eligible = Alive && !data.isStunned && !data.input.stunnedInput && !SwHeld.IsHeld(player);

            // For example, with JpHoldDelay at 0.2 and 60 frames per second, jump must be held for
            // about 12 airborne frames before thrust starts. Landing or releasing jump resets the
            // count.
            if (eligible && !grounded && data.input.jumpIsPressed) hold += dt; else hold = 0f;
            // The fuel > 0.001 test cuts thrust once the tank is effectively empty.
            bool wantJet = eligible && !grounded
                && hold >= Mathf.Max(0f, SwCfg.JpHoldDelay.Value) && fuel > 0.001f;

            if (wantJet)
            {
                fuel = Mathf.Max(0f, fuel - dt);
                sinceJet = 0f;
            }
            else
            {
                sinceJet += dt;
                // The ground refill applies at once, but in the air refilling waits until 0.6 s
                // after the last jet. For example, a JpRefill of 2 refills an empty 1-second tank
                // in 0.5 s on the ground.
                float refill = grounded ? SwCfg.JpRefill.Value
                    : (sinceJet > 0.6f ? SwCfg.JpAirRefill.Value : 0f);
                fuel = Mathf.Min(Capacity, fuel + Mathf.Max(0f, refill) * dt);
            }

            // Only transitions are sent. The owner calls SwJet locally and sends the same call to
            // the others, so each client toggles its flames and plays the start sound once.
            if (wantJet != jetting)
            {
                SetJetting(wantJet);
                SwJet(player.playerID, wantJet);
                if (Players.Networked) NetworkingManager.RPC_Others(typeof(SwJetpackEffect), nameof(SwJet), player.playerID, wantJet);
                if (wantJet && !logged) { logged = true; SwLog.Once("jetpack", "Jetpack fired."); }
            }
        }

        void SetJetting(bool on)
        {
            jetting = on;
            PlayerVelocity pv = data != null ? data.playerVel : null;
            if (pv == null) return;
            // Overwriting lets the latest effect own the body. Removal only happens when this
            // effect is the registered one, so another effect's entry for the same body is left
            // intact.
            if (on) Jetting[pv] = this;
            else if (Jetting.TryGetValue(pv, out SwJetpackEffect cur) && cur == this) Jetting.Remove(pv);
        }

        /// <summary>Called from the velocity harmony patch while jetting.</summary>
        internal void TickPhysics(PlayerVelocity pv)
        {
            // Runs inside the PlayerVelocity.FixedUpdate prefix and reads and writes the velocity
            // through SwNet.VelocityField.
            if (!jetting || SwNet.VelocityField == null) return;
            // The step is scaled by the game's time scale; a negative scale is clamped to zero and
            // gives no change.
            float f = Time.fixedDeltaTime * Mathf.Max(0f, TimeHandler.timeScale);
            Vector2 v = (Vector2)SwNet.VelocityField.GetValue(pv);
            float target = Mathf.Max(1f, SwCfg.JpRise.Value);
            // Vertical speed moves toward the rise target at JpAccel per second, then 20 * f is
            // added on top while SwGravityPatch skips gravity. For example, with f = 0.02, a
            // target of 10, an accel of 50 and v.y = 0, v.y becomes 1 and then 1.4.
            v.y = Mathf.MoveTowards(v.y, target, Mathf.Max(1f, SwCfg.JpAccel.Value) * f);
            v.y += 20f * f;
            SwNet.VelocityField.SetValue(pv, v);
        }

        // ---------------------------------------------------------------- visible
        [UnboundRPC]
        public static void SwJet(int playerID, bool on)
        {
            // Runs on every client, including the owner. It only toggles flames and the start
            // effects and never touches the Jetting map.
            Player p = Players.ById(playerID);
            SwJetpackEffect jp = p != null ? p.GetComponent<SwJetpackEffect>() : null;
            if (jp == null) return;
            jp.flames = on;
            if (on)
            {
                Sfx.Play("sw_jet", 0.55f, UnityEngine.Random.Range(0.95f, 1.05f));
                // The start flash needs a visible body, but the sound plays either way.
                if (BodyVisibility.Visible(p))
                    Fx.Flash((Vector2)p.transform.position + Vector2.down * 0.6f, 1.8f, SwColors.A(SwColors.Fire, 0.7f), 0.15f);
            }
        }

        void DrawFlames(float dt)
        {
            bool show = flames && Alive && BodyVisibility.Visible(player);
            foreach (SpriteRenderer sr in jets) if (sr != null) sr.enabled = show;
            if (!show) return;

            float s = SwAim.Scale(player);
            Vector2 c = (Vector2)player.transform.position;
            // Places the two flames 0.28 to each side and 0.45 below the body, scaled by the
            // player's size factor. The flicker term ranges from 0.82 to 1.28, stretching the
            // flame height.
            for (int i = 0; i < 2; i++)
            {
                SpriteRenderer sr = jets[i];
                if (sr == null) continue;
                float side = i == 0 ? -1f : 1f;
                Vector2 at = c + new Vector2(side * 0.28f * s, -0.45f * s);
                sr.transform.position = new Vector3(at.x, at.y, 0f);
                float flick = 1f + 0.18f * Mathf.Sin(Time.time * 47f + i * 2f) + 0.1f * UnityEngine.Random.value;
                sr.transform.localScale = new Vector3(0.38f * s, 0.38f * s * flick * 1.3f, 1f);
                sr.color = new Color(1f, 1f, 1f, 0.95f);
            }

            // Emits one spark and one smoke puff every 0.035 s. The timer is reset rather than
            // accumulated, so at most one burst comes out per frame.
            flameTimer -= dt;
            if (flameTimer <= 0f)
            {
                flameTimer = 0.035f;
                Vector2 at = c + new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f) * s, -0.95f * s);
                Fx.Spark(at, new Vector2(UnityEngine.Random.Range(-1.5f, 1.5f), -UnityEngine.Random.Range(6f, 12f)),
                    0.13f, SwColors.Fire, 0.3f, 10);
                Fx.Drift(Visuals.GlowSprite, at, new Vector2(UnityEngine.Random.Range(-1f, 1f), -2f),
                    0.7f * s, new Color(0.5f, 0.5f, 0.55f, 0.35f), 0.5f, 0f, 9);
            }
            // Repeats a quieter, higher-pitched jet sound every 0.28 s while the flames show.
            soundTimer -= dt;
            if (soundTimer <= 0f)
            {
                soundTimer = 0.28f;
                Sfx.Play("sw_jet", 0.22f, UnityEngine.Random.Range(1.1f, 1.25f), 0.08f);
            }
        }

        void DrawBar()
        {
            if (barBack == null || barFill == null) return;
            // The bar shows while jetting or while fuel sits more than 0.01 below full, so it
            // hides once the tank is refilled.
            bool show = Alive && BodyVisibility.Visible(player) && (jetting || fuel < Capacity - 0.01f);
            barBack.enabled = barFill.enabled = show;
            if (!show) return;
            float s = SwAim.Scale(player);
            Vector2 left = (Vector2)player.transform.position + new Vector2(-0.55f * s, -1.05f * s);
            float fullLen = 1.1f * s;
            Fx.Stretch(barBack, left, left + Vector2.right * fullLen, 0.16f);
            // For example, a fuel of 0.2 with a capacity of 1 gives a pct of 0.2, which is below
            // 0.25, so the fill turns red and spans 0.22 * s. The 0.01 minimum keeps the fill from
            // collapsing to zero length.
            float pct = Mathf.Clamp01(fuel / Capacity);
            Fx.Stretch(barFill, left, left + Vector2.right * Mathf.Max(0.01f, fullLen * pct), 0.11f);
            barFill.color = pct < 0.25f ? new Color(1f, 0.3f, 0.2f, 1f) : SwColors.Fire;
        }

        void OnDisable()
        {
            // Releasing the map entry stops both patches from acting on this body while the
            // component is disabled.
            if (jetting) SetJetting(false);
            flames = false;
            foreach (SpriteRenderer sr in jets) if (sr != null) sr.enabled = false;
            if (barBack != null) barBack.enabled = false;
            if (barFill != null) barFill.enabled = false;
        }

        void OnDestroy()
        {
            // Called unconditionally so that no Jetting entry outlives the effect. The flame and
            // bar sprites are separate objects and must be destroyed explicitly.
            SetJetting(false);
            SwRegistry<SwJetpackEffect>.All.Remove(this);
            foreach (SpriteRenderer sr in jets) if (sr != null) Destroy(sr.gameObject);
            if (barBack != null) Destroy(barBack.gameObject);
            if (barFill != null) Destroy(barFill.gameObject);
        }
    }

    // ---------------------------------------------------------------- beskar
    public class SwBeskarEffect : MonoBehaviour
    {
        /// <summary>
        /// Counts the player's Beskar Armor copies through SwStack, capped at BkMax.
        /// </summary>
        static int Copies(Player p) { return SwStack.Copies(p, "Beskar Armor", SwCfg.BkMax.Value); }

        internal static float Reduction(Player p)
        {
            // The base reduction plus a per-extra-copy bonus, clamped to the range from 0 to
            // BkMaxReduction, and that ceiling is itself held at or below 0.95. For example, a
            // base of 0.3, a stack bonus of 0.1, 3 copies and a max of 0.6 give 0.5.
            return Mathf.Clamp(SwCfg.BkReduction.Value + Mathf.Max(0f, SwCfg.BkStackReduction.Value) * (Copies(p) - 1), 0f,
                Mathf.Clamp(SwCfg.BkMaxReduction.Value, 0f, 0.95f));
        }

        internal static float RicochetChance(Player p)
        {
            // Uses the same stacking for the ricochet chance, capped at 0.9.
            return Mathf.Clamp(SwCfg.BkRicochet.Value + Mathf.Max(0f, SwCfg.BkStackRicochet.Value) * (Copies(p) - 1), 0f, 0.9f);
        }

        /// <summary>Deterministic on every client: ids and rounded impact point + a per-roll salt.</summary>
        internal static float Roll(int bulletViewId, int targetViewId, Vector2 hitPoint, int salt)
        {
            // Unchecked arithmetic lets the XOR-multiply mixing wrap around. A final
            // shift-and-multiply step spreads the bits before the value is reduced.
            unchecked
            {
                int h = (int)2166136261;
                h = (h ^ bulletViewId) * 16777619;
                h = (h ^ targetViewId) * 16777619;
                // Rounding to eighths of a unit lets clients whose hit points differ slightly
                // still get the same roll.
                h = (h ^ Mathf.RoundToInt(hitPoint.x * 8f)) * 16777619;
                h = (h ^ Mathf.RoundToInt(hitPoint.y * 8f)) * 16777619;
                h = (h ^ salt) * 16777619;
                h = unchecked((h ^ ((int)((uint)h >> 13))) * 0x5bd1e995);
                h = h ^ ((int)((uint)h >> 15));
                // The result lies in [0, 0.9999] in steps of 0.0001. The hit patch uses salts 17
                // and 29 to draw separate values for the ricochet decision and for its spread.
                return (float)(((uint)h) % 10000u) / 10000f;
            }
        }

        /// <summary>Fires a bolt for the wearer back along the incoming path with a random spread.</summary>
        internal static void Ricochet(Player wearer, ProjectileHit bullet, Vector2 hitPoint, Vector2 vel, float spreadRoll)
        {
            // A near-zero velocity falls back to straight up.
            Vector2 incoming = vel.sqrMagnitude > 0.01f ? -vel.normalized : Vector2.up;
            // spreadRoll is in [0,1), which maps to a spread between -30 and +30 degrees around the
            // reversed incoming path.
            Vector2 outDir = SwAim.Rotate(incoming, Mathf.Lerp(-30f, 30f, spreadRoll));
            // The ricochet damage is the incoming bullet's damage times BkRicochetDamage, and the
            // bolt starts 0.3 units along its outgoing direction.
            float dmg = SwAim.BulletDamage(bullet) * Mathf.Max(0f, SwCfg.BkRicochetDamage.Value);
            SwBolt.Spawn(wearer, hitPoint + outDir * 0.3f, outDir, 55f, dmg, SwColors.Silver, 0.13f);
            Fx.Flash(hitPoint, 1.4f, SwColors.A(SwColors.Silver, 0.9f), 0.12f);
            Fx.Star(hitPoint, 1.3f, Color.white, 0.18f);
            Fx.Sparks(hitPoint, outDir, 90f, 10, 5f, 14f, new Color(1f, 0.85f, 0.5f, 1f), 0.3f, 0.1f);
            Sfx.Play("sw_clang", 0.75f, UnityEngine.Random.Range(0.95f, 1.1f));
            SwLog.Once("ricochet", "Beskar Armor: a bullet ricocheted.");
        }
    }

    // ---------------------------------------------------------------- harmony
    [HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
    static class SwMovePatch
    {
        /// <summary>
        /// Once set, later exceptions are swallowed silently.
        /// </summary>
        static bool warned;
        static void Prefix(PlayerVelocity __instance)
        {
            // Exits fast when no body is held locally and none is jetting.
            if (__instance == null || (SwHeld.LocalHeld.Count == 0 && SwJetpackEffect.Jetting.Count == 0)) return;
            try
            {
                // A held body takes priority over jetting. Its velocity is replaced every step
                // with zero horizontally and 20 * f + 0.5 upward.
                if (SwHeld.HoldsVelocity(__instance))
                {
                    if (SwNet.VelocityField != null)
                    {
                        float f = Time.fixedDeltaTime * Mathf.Max(0f, TimeHandler.timeScale);
                        SwNet.VelocityField.SetValue(__instance, new Vector2(0f, 20f * f + 0.5f));
                    }
                    return;
                }
                if (SwJetpackEffect.Jetting.TryGetValue(__instance, out SwJetpackEffect jp))
                {
                    // A destroyed effect compares equal to null under Unity's overloaded ==, so
                    // its stale entry is dropped.
                    if (jp == null) { SwJetpackEffect.Jetting.Remove(__instance); return; }
                    jp.TickPhysics(__instance);
                }
            }
            catch (Exception e)
            {
                if (warned) return;
                warned = true;
                SwLog.Warn("Movement patch (further errors hidden)", e);
            }
        }
    }

    /// <summary>Skips gravity for a held or jetting body.</summary>
    [HarmonyPatch(typeof(Gravity), "FixedUpdate")]
    static class SwGravityPatch
    {
        static bool Prefix(Gravity __instance)
        {
            // Returning false skips the stock gravity step only for held or jetting bodies; every
            // other body runs normally.
            if (__instance == null || (SwHeld.LocalHeld.Count == 0 && SwJetpackEffect.Jetting.Count == 0)) return true;
            CharacterData data = __instance.GetComponent<CharacterData>();
            PlayerVelocity pv = data != null ? data.playerVel : null;
            if (pv == null) return true;
            return !(SwHeld.HoldsVelocity(pv) || SwJetpackEffect.Jetting.ContainsKey(pv));
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    static class SwDamagePatch
    {
        static bool warned;
        /// <summary>
        /// Stores the health before damage in __state, so the postfix can tell whether health
        /// actually fell.
        /// </summary>
        static void Prefix(CharacterData ___data, out float __state)
        {
            __state = ___data != null ? ___data.health : 0f;
        }
        static void Postfix(CharacterData ___data, Player damagingPlayer, float __state)
        {
            try
            {
                // Ignores damage that lowered health by 0.01 or less, as well as self-damage and
                // team damage.
                if (___data == null || damagingPlayer == null || ___data.health >= __state - 0.01f) return;
                Player victim = ___data.player;
                if (victim == null || victim == damagingPlayer || victim.teamID == damagingPlayer.teamID) return;
                SwForcePullEffect pull = damagingPlayer.GetComponent<SwForcePullEffect>();
                // The attacker's Force Pull is told it dealt damage, and the victim's Force Choke
                // is told who hurt it.
                if (pull != null) pull.OnDealtDamage(victim);
                SwForceChokeEffect choke = victim.GetComponent<SwForceChokeEffect>();
                if (choke != null) choke.OnWasDamaged(damagingPlayer);
            }
            catch (Exception e)
            {
                if (warned) return;
                warned = true;
                SwLog.Warn("Damage trigger (further errors hidden)", e);
            }
        }
    }

    /// <summary>
    /// Beskar Armor. Every client rolls the ricochet from the bullet's PhotonView id,
    /// after the stock block check; otherwise the hit's damage multiplier is reduced.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    static class SwBeskarHitPatch
    {
        static bool warned;
        static bool Prefix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel, int viewID,
            ref bool wasBlocked, out float __state, bool __runOriginal)
        {
            __state = 0f;
            if (!__runOriginal) return false;    // already skipped by another patch
            try
            {
                // A viewID of -1 and an already blocked hit are left to the stock code.
                if (__instance == null || viewID == -1 || wasBlocked) return true;
                PhotonView wearerView = PhotonView.Find(viewID);
                Player wearer = wearerView != null ? wearerView.GetComponent<Player>() : null;
                if (wearer == null || wearer.data == null || wearer.data.dead
                    || wearer.GetComponent<SwBeskarEffect>() == null) return true;
                Player shooter = __instance.ownPlayer;
                // Only bullets from an enemy on a living Beskar wearer are affected.
                if (shooter == null || shooter == wearer || shooter.teamID == wearer.teamID) return true;

                // The bullet's view id feeds the roll, so clients that process the same hit draw
                // the same number.
                int bulletId = __instance.view != null ? __instance.view.ViewID : 0;
                float chance = SwBeskarEffect.RicochetChance(wearer);
                if (chance > 0f && SwBeskarEffect.Roll(bulletId, viewID, hitPoint, 17) < chance)
                {
                    // Salt 29 gives a second value for the spread. The bullet is then destroyed,
                    // the hit is flagged as blocked, and the stock RPCA_DoHit is skipped.
                    SwBeskarEffect.Ricochet(wearer, __instance, hitPoint, vel, SwBeskarEffect.Roll(bulletId, viewID, hitPoint, 29));
                    UnityEngine.Object.Destroy(__instance.gameObject);
                    wasBlocked = true;
                    return false;
                }

                float reduction = SwBeskarEffect.Reduction(wearer);
                if (reduction <= 0f) return true;
                // Scale dealDamageMultiplierr for this hit and restore it in the postfix.
                float m = Mathf.Clamp(1f - reduction, 0.01f, 1f);
                // A reduction below 0.001 is not applied. For example, a reduction of 0.4 gives m
                // = 0.6, so the bullet deals 60% of its damage for this hit.
                if (m >= 0.999f) return true;
                __instance.dealDamageMultiplierr *= m;
                // __state stays 0 on every path that makes no change, and the postfix treats that
                // as its signal to skip.
                __state = m;
                SwLog.Once("beskar", string.Format("Beskar Armor softened a bullet (x{0:0.00}).", m));
                return true;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; SwLog.Warn("Beskar hit (further errors hidden)", e); }
                return true;
            }
        }

        static void Postfix(ProjectileHit __instance, float __state)
        {
            // Dividing by m undoes the scaling once the stock hit has run.
            if (__state > 0f && __instance != null) __instance.dealDamageMultiplierr /= __state;
        }
    }
}
