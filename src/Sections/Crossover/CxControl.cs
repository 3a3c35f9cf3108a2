/*
 * Follows the local player's recent movement and reports teleports and deliberate dashes; it also
 * hooks the game's damage call and runs two fused abilities. CxMotion keeps a rolling 1.5 s buffer
 * of positions. It flags a move as a teleport when the move far exceeds what the current velocity
 * explains, and as a dash when a fast, player-triggered move ends and has covered enough ground.
 * CxDamagePatch's prefix can cancel a hit with a ward and saves the pre-hit health. Its postfix
 * uses that health to tell the adapt, orbital and senzu effects about the hit. The Hollow and
 * Orbital effects act on the owner's machine and repeat each spawn to other clients by RPC; only
 * the owner's beam deals damage.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Util;
using CrossverseCards.Core;

namespace CrossverseCards.Sections.Crossover
{
    /// <summary>Remembers the last ~1.5s of a player's positions, with time.</summary>
    public class CxMotion : MonoBehaviour
    {
        /// <summary>
        /// A move counts as a teleport when it exceeds the velocity-based expectation by more than
        /// this many units.
        /// </summary>
        private const float TeleportMin = 2.5f;
        /// <summary>
        /// A dash starts at 28 units/s, ends once speed drops under 14, and is reported only if it
        /// covered at least 3 units.
        /// </summary>
        private const float DashSpeed = 28f;
        private const float DashEndSpeed = 14f;
        private const float DashMin = 3f;
        /// A jump, shield press, shot or Down-release this recent means the player asked
        /// for the dash.
        private const float InputWindow = 0.6f;

        /// <summary>
        /// Both events pass (from, to) positions and fire only on the local player's machine,
        /// because LateUpdate returns early for anyone else.
        /// </summary>
        internal event Action<Vector2, Vector2> Teleported;
        internal event Action<Vector2, Vector2> Dashed;

        private struct Sample { public float T; public Vector2 P; }

        private CharacterData data;
        private readonly List<Sample> buf = new List<Sample>();
        /// <summary>
        /// False until the first sample after a Restart; that first frame only seeds the buffer and
        /// the last position.
        /// </summary>
        private bool has;
        /// <summary>
        /// Lets LateUpdate spot the frame the player starts playing, so it can restart tracking
        /// then.
        /// </summary>
        private bool wasPlaying;
        /// <summary>
        /// Starts well in the past so that no input counts as recent before the first real press.
        /// </summary>
        private float lastInput = -10f;
        /// <summary>
        /// Last frame's Down state, kept so a release can be detected.
        /// </summary>
        private bool downHeld;
        private bool dashing;
        private Vector2 last;
        private Vector2 dashStart;
        private float dashStartT;
        /// <summary>
        /// Until this time, a teleport-sized jump restarts tracking instead of raising Teleported,
        /// for example right after a restart.
        /// </summary>
        private float ignoreUntil;

        /// <summary>
        /// Reuses the player's existing component so only one tracker per player is created.
        /// </summary>
        internal static CxMotion For(Player p) =>
            p.GetComponent<CxMotion>() ?? p.gameObject.AddComponent<CxMotion>();

        private void Awake() { data = GetComponent<CharacterData>(); }

        private void OnEnable() { Restart(); }

        /// <summary>
        /// Clears the buffer and any dash in progress and opens a 0.5 s teleport grace window;
        /// lastInput and downHeld are kept.
        /// </summary>
        internal void Restart()
        {
            has = false;
            dashing = false;
            buf.Clear();
            ignoreUntil = Time.time + 0.5f;
        }

        internal static void RestartAll()
        {
            foreach (var c in UnityEngine.Object.FindObjectsOfType<CxMotion>())
            {
                if (c != null) c.Restart();
            }
        }

        /// <summary>Buffered positions recorded at or after the given time.</summary>
        internal List<CxSample> SamplesSince(float since)
        {
            // Copies into CxSample values so the private buffer is never exposed; the buffer is
            // oldest-first, so the result is in time order.
            var outL = new List<CxSample>();
            foreach (var s in buf)
            {
                if (s.T >= since) outL.Add(new CxSample { T = s.T, P = s.P });
            }
            return outL;
        }

        private void LateUpdate()
        {
            try
            {
                // Only the local player is tracked; other clients track their own.
                if (data == null || !Players.IsLocal(data)) return;
                // While dead or not playing, keep resetting and clear wasPlaying, so the next
                // playing frame restarts with a fresh grace window.
                if (!data.dead && data.isPlaying) { } else { wasPlaying = false; Restart(); return; }
                if (!wasPlaying) { wasPlaying = true; Restart(); }

                float now = Time.time;
                var pos = (Vector2)transform.position;
                // Input is read before the checks so a press on this frame already counts toward a
                // dash.
                TrackInput(now);

                if (!has)
                {
                    has = true;
                    last = pos;
                    buf.Add(new Sample { T = now, P = pos });
                    return;
                }

                // Floored so a zero frame time cannot zero out the expected movement.
                float dt = Mathf.Max(0.0001f, Time.deltaTime);
                float moved = (pos - last).magnitude;
                // Normal movement plus a little slack; a big extra jump is a teleport.
                float normalGain = CxNet.Velocity(data).magnitude * dt * 1.6f + InputWindow;
                // Inside the grace window a big jump only restarts tracking, so no event fires.
                if (moved - normalGain > TeleportMin && now < ignoreUntil)
                {
                    Restart();
                    return;
                }
                if (moved - normalGain > TeleportMin)
                {
                    // The buffer is cleared so later speed checks never measure across the jump,
                    // and any pending dash is dropped.
                    var from = last;
                    buf.Clear();
                    dashing = false;
                    last = pos;
                    buf.Add(new Sample { T = now, P = pos });
                    CxLog.Once("teleport_seen",
                        $"Crossover saw a teleport ({moved:0.0} units).");
                    Teleported?.Invoke(from, pos);
                    return;
                }

                // Samples older than 1.5 s are trimmed from the front after each add.
                buf.Add(new Sample { T = now, P = pos });
                while (buf.Count > 0 && now - buf[0].T > 1.5f) buf.RemoveAt(0);

                // Dash tracking runs on the trimmed buffer; last is updated afterwards so the next
                // frame measures from here.
                TrackDash(now, pos);
                last = pos;
            }
            catch (Exception e)
            {
                // An error costs only this frame's tracking; the next LateUpdate starts over.
                CxLog.Warn("Motion", e);
            }
        }

        private void TrackInput(float now)
        {
            var inp = data.input;
            if (inp == null) return;
            // Down means the stick's vertical axis is below -0.5.
            bool down = inp.direction.y < -0.5f;
            // A shield, jump or shoot press, a shoot release, or letting go of Down all stamp the
            // input time.
            if (inp.shieldWasPressed || inp.jumpWasPressed || inp.shootWasPressed
                || inp.shootWasReleased || (downHeld && !down))
            {
                lastInput = now;
            }
            downHeld = down;
        }

        /// <summary>The newest buffered position at or before the given time, with its time.</summary>
        private Vector2 PosAt(float t, out float at)
        {
            // Searches from the newest sample backward, which works because samples are appended
            // in time order.
            for (int i = buf.Count - 1; i >= 0; i--)
            {
                if (buf[i].T <= t) { at = buf[i].T; return buf[i].P; }
            }
            // If no sample is old enough, the oldest is used; with an empty buffer the current
            // time is returned, so TrackDash sees a zero gap and stops.
            at = buf.Count > 0 ? buf[0].T : Time.time;
            return buf.Count > 0 ? buf[0].P : (Vector2)transform.position;
        }

        private void TrackDash(float now, Vector2 pos)
        {
            // Speed is measured against the position about 0.08 s ago; the actual gap depends on
            // the sample found.
            float back = 0.08f;
            Vector2 past = PosAt(now - back, out float pastAt);
            float gap = now - pastAt;
            // Too little time between samples to judge a speed.
            if (gap < 0.02f) return;
            Vector2 delta = pos - past;
            // Example: 2.5 units over 0.08 s is 31.25 units/s, which reaches the 28 dash
            // threshold.
            float speed = delta.magnitude / gap;

            if (!dashing)
            {
                // The dash must follow an input within 0.6 s.
                bool asked = now - lastInput <= InputWindow;
                // Being knocked through the air (flyingFor > 0) does not start a dash.
                bool launched = data.healthHandler != null && data.healthHandler.flyingFor > 0f;
                // Moves that point mostly downward, more than 85% of their length, are treated as
                // falls and ignored.
                bool falling = delta.y < -0.85f * delta.magnitude;
                if (speed >= DashSpeed && asked && !launched && !falling)
                {
                    dashing = true;
                    // The dash start is the earlier sample, so the reported distance includes the
                    // first burst.
                    dashStart = past;
                    dashStartT = now;
                }
            }
            else if (speed < DashEndSpeed || now - dashStartT > 1f)
            {
                dashing = false;
                float d = Vector2.Distance(dashStart, pos);
                if (d >= DashMin)
                {
                    CxLog.Once("dash_seen", $"Crossover saw a dash ({d:0.0} units).");
                    Dashed?.Invoke(dashStart, pos);
                }
            }
        }
    }

    /// <summary>Lets wards cancel hits and tells the effects about damage taken, dealt and survived.</summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class CxDamagePatch
    {
        /// <summary>
        /// Harmony passes this from Prefix to Postfix; the default value (Valid false) makes the
        /// postfix do nothing.
        /// </summary>
        internal struct State
        {
            public bool Valid;
            public bool WouldKill;
            public float Health;
        }

        /// <summary>
        /// Shared by both hooks: after the first error in either one, all later errors are silent.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// High priority places this prefix ahead of normal-priority prefixes, so wards can zero
        /// the damage before they see it.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer,
            bool lethal, bool ignoreBlock, CharacterData ___data, out State __state)
        {
            __state = default(State);
            try
            {
                var d = ___data;
                if (__instance == null || d == null) return;
                // Zero damage and players who are not playing, are dead or are respawning are left
                // alone.
                if (damage == Vector2.zero || !d.isPlaying || d.dead || __instance.isRespawning) return;
                // Hits the block will absorb are skipped, so they neither use up a ward nor count
                // as damage taken.
                if (!ignoreBlock && d.block != null && d.block.IsBlocking()) return;

                var adapt = __instance.GetComponent<CxAdaptEffect>();
                // A used ward zeroes the damage through the ref parameter, so the game applies
                // nothing. State stays invalid, so no effects are told.
                if (adapt != null && damagingPlayer != null && adapt.ConsumeWard(damagingPlayer))
                {
                    damage = Vector2.zero;
                    return;
                }

                __state.Valid = true;
                __state.Health = d.health;
                // Example: health 30 and damage (20, 25), length about 32, makes WouldKill true if
                // the hit is lethal.
                __state.WouldKill = lethal && damage.magnitude >= d.health;
            }
            catch (Exception e)
            {
                if (warned) return;
                warned = true;
                CxLog.Warn("Damage prefix (further errors hidden)", e);
            }
        }

        private static void Postfix(HealthHandler __instance, Player damagingPlayer, CharacterData ___data,
            State __state)
        {
            if (!__state.Valid || ___data == null) return;
            try
            {
                var victim = ___data.player;
                // The actual loss is measured after the game's own handling, so any reductions it
                // applies are included.
                float lost = __state.Health - ___data.health;
                // Only real losses dealt by an enemy feed the adapt and orbital effects.
                if (lost > 0.01f && victim != null && damagingPlayer != null
                    && CxNet.IsEnemy(damagingPlayer, victim))
                {
                    var adapt = victim.GetComponent<CxAdaptEffect>();
                    if (adapt != null) adapt.OnHitBy(damagingPlayer, lost);
                    var orbital = damagingPlayer.GetComponent<CxOrbitalEffect>();
                    if (orbital != null) orbital.OnDealtDamage(victim);
                }
                // A kill was predicted but the player is still alive, so the senzu effect is told
                // it was survived.
                if (__state.WouldKill && ___data.health > 0f && !___data.dead && victim != null)
                {
                    var senzu = victim.GetComponent<CxSenzuEffect>();
                    if (senzu != null) senzu.OnSurvivedLethal();
                }
            }
            catch (Exception e)
            {
                if (warned) return;
                warned = true;
                CxLog.Warn("Damage postfix (further errors hidden)", e);
            }
        }
    }

    /// <summary>Hollow Kamehameha: block charges two opposed orbs ahead that meet and fire.</summary>
    public class CxHollowEffect : CxFusionEffect
    {
        /// <summary>
        /// charging and chargeLeft live only on the owner's machine; other clients just see the
        /// spawned visuals.
        /// </summary>
        private bool charging;
        private float chargeLeft;

        internal override CxFusion Fusion => CxFusions.Hollow;

        protected override bool UsesBlock => true;

        protected override void OnBlock()
        {
            // Ignored while not local, dead, already charging or still on cooldown.
            if (!IsLocal || !Alive || charging) return;
            if (!Ready) return;
            StartCooldown(CxCfg.HkCooldown.Value);
            // Charge time is kept between 0.05 and 1.5 s.
            float t = Mathf.Clamp(CxCfg.HkCharge.Value, 0.05f, 1.5f);
            Vector2 aim = AimOwner();
            // Runs the RPC method locally and then sends it to the other clients, so every client
            // shows the same charge.
            CxHkCharge(player.playerID, t, aim.x, aim.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(CxHollowEffect), nameof(CxHkCharge),
                    new object[] { player.playerID, t, aim.x, aim.y });
            charging = true;
            chargeLeft = t;
        }

        private void Update()
        {
            if (!charging || !IsLocal) return;
            // Death cancels the charge; the cooldown stays spent.
            if (!Alive) { charging = false; return; }
            chargeLeft -= Time.deltaTime;
            if (chargeLeft > 0f) return;
            charging = false;
            // The aim is read again at firing time, so the beam can point elsewhere than the
            // charge did.
            Vector2 aim = AimOwner();
            var o = (Vector2)transform.position;
            // The origin is sent explicitly so every client spawns the beam from the owner's
            // position as the owner saw it.
            CxHkFire(player.playerID, o.x, o.y, aim.x, aim.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(CxHollowEffect), nameof(CxHkFire),
                    new object[] { player.playerID, o.x, o.y, aim.x, aim.y });
            CxLog.Once("hollow", $"Hollow Kamehameha fired (damage {CxCfg.HkDamage.Value:0}, " +
                $"radius {CxCfg.HkRadius.Value:0.#}).");
        }

        /// <summary>
        /// Drops a pending charge so it cannot fire into the next point.
        /// </summary>
        internal override void ResetForPoint()
        {
            base.ResetForPoint();
            charging = false;
        }

        [UnboundRPC]
        public static void CxHkCharge(int playerID, float seconds, float ax, float ay)
        {
            var p = Players.ById(playerID);
            // Dead players get no charge visual.
            if (p == null || p.data == null || p.data.dead) return;
            CxHollowCharge.Spawn(p, seconds, new Vector2(ax, ay));
            Sfx.Play("cx_hollow_charge", 0.8f);
        }

        [UnboundRPC]
        public static void CxHkFire(int playerID, float ox, float oy, float dx, float dy)
        {
            var p = Players.ById(playerID);
            if (p == null || p.data == null) return;
            Vector2 d = new Vector2(dx, dy);
            // A zero direction would normalize to nothing, so it falls back to facing right.
            if (d.sqrMagnitude < 0.0001f) d = Vector2.right;
            CxHollowOrb.Spawn(p, new Vector2(ox, oy), d.normalized);
            Sfx.Play("cx_hollow");
        }
    }

    /// <summary>Two orbs meeting ahead, spinning together, before the beam fires.</summary>
    public class CxHollowCharge : MonoBehaviour
    {
        private Player player;
        private Vector2 aim;
        private float life;
        private float age;
        private SpriteRenderer red;
        private SpriteRenderer blue;
        private SpriteRenderer glow;

        internal static void Spawn(Player p, float seconds, Vector2 aim)
        {
            var go = new GameObject("XV_CxHollowCharge");
            CxTransient.Add(go);
            var c = go.AddComponent<CxHollowCharge>();
            c.player = p;
            // The aim is stored normalized, with a fallback to facing right.
            c.aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            c.life = seconds;
            // The sprites are separate objects, not children, so OnDestroy must destroy them
            // itself.
            c.red = CxDraw.Make("HkRed", Visuals.GlowSprite, CxColors.CurseRed, 18);
            c.blue = CxDraw.Make("HkBlue", Visuals.GlowSprite, CxColors.KiBlue, 18);
            c.glow = CxDraw.Make("HkGlow", Visuals.GlowSprite, CxColors.A(CxColors.Violet, 0f), 17);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Removed once the owner is gone or dead, or 0.05 s after the charge time ends.
            if (player == null || player.data == null || player.data.dead || age >= life + 0.05f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            bool show = BodyVisibility.Visible(player);
            // The orbs hide whenever the owner's body is hidden.
            red.enabled = blue.enabled = glow.enabled = show;

            // f runs from 0 to 1 over the charge. Example: life 0.5 and age 0.25 give f 0.5, a gap
            // of 0.675 and a glow scale of 1.8.
            float f = Mathf.Clamp01(age / Mathf.Max(0.05f, life));
            Vector2 center = (Vector2)player.transform.position + aim * 1.1f;
            // The two orbs rush inward and whirl around each other as they near the meeting point.
            float gap = Mathf.Lerp(1.3f, 0.05f, f);
            // Angle in radians, turning 22 radians per second.
            float ang = age * 22f;
            Vector2 off = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * gap;
            red.transform.position = (Vector3)(center + off);
            blue.transform.position = (Vector3)(center - off);
            float grow = 0.9f + 0.4f * f;
            red.transform.localScale = new Vector3(grow, grow, 1f);
            blue.transform.localScale = new Vector3(grow, grow, 1f);
            glow.transform.position = (Vector3)center;
            float g = 0.5f + 2.6f * f;
            glow.transform.localScale = new Vector3(g, g, 1f);
            glow.color = CxColors.A(CxColors.Violet, 0.8f * f);
        }

        private void OnDestroy()
        {
            if (red != null) UnityEngine.Object.Destroy(red.gameObject);
            if (blue != null) UnityEngine.Object.Destroy(blue.gameObject);
            if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
        }
    }

    /// <summary>
    /// The beam itself: a ball travelling along the aim line, carving the map as it goes
    /// and hurting anyone in the way. It travels; it does not appear.
    /// </summary>
    public class CxHollowOrb : MonoBehaviour
    {
        /// <summary>
        /// The terrain is carved in capsules 6 units long.
        /// </summary>
        private const float CarveStep = 6f;

        /// <summary>
        /// IDs of enemies already struck, so each enemy takes this beam's damage only once.
        /// </summary>
        private readonly HashSet<int> hit = new HashSet<int>();
        private Player owner;
        /// <summary>
        /// Only the owner's client applies hits; on the others, damage and launch stay 0 and
        /// HitEnemies never runs.
        /// </summary>
        private bool isOwner;
        private Vector2 start;
        private Vector2 dir;
        private float speed;
        private float range;
        private float radius;
        private float travelled;
        private float nextCarve;
        private float damage;
        private float launch;
        private float sparkTimer;
        private SpriteRenderer halo;
        private SpriteRenderer core;
        private SpriteRenderer red;
        private SpriteRenderer blue;

        internal static void Spawn(Player p, Vector2 origin, Vector2 dir)
        {
            var go = new GameObject("XV_CxHollowOrb");
            CxTransient.Add(go);
            var o = go.AddComponent<CxHollowOrb>();
            o.owner = p;
            o.dir = dir;
            o.radius = Mathf.Clamp(CxCfg.HkRadius.Value, 0.3f, 4f);
            // The beam starts just outside the owner's body, 0.3 units past its radius.
            o.start = origin + dir * (Players.Radius(p) + 0.3f);
            o.speed = Mathf.Max(4f, CxCfg.HkSpeed.Value);
            o.range = Mathf.Clamp(CxCfg.HkRange.Value, 4f, 120f);
            // The end distance of the first carve segment.
            o.nextCarve = CarveStep;
            o.isOwner = Players.IsLocal(p.data);
            if (o.isOwner)
            {
                // The configured damage is multiplied by the owner's CxNet.Scale value.
                o.damage = Mathf.Max(0f, CxCfg.HkDamage.Value) * CxNet.Scale(p);
                o.launch = Mathf.Max(0f, CxCfg.HkLaunch.Value);
            }
            o.halo = CxDraw.Make("HkHalo", Visuals.GlowSprite, CxColors.A(CxColors.Violet, 0.55f), 15);
            o.core = CxDraw.Make("HkCore", Visuals.DotSprite, CxColors.VioletCore, 16);
            // The two charged flows, spinning around the beam core.
            o.red = CxDraw.Make("HkOrbitR", Visuals.GlowSprite, CxColors.CurseRed, 17);
            o.blue = CxDraw.Make("HkOrbitB", Visuals.GlowSprite, CxColors.KiBlue, 17);
            o.Place();
            Fx.Flash(o.start, 5f, CxColors.A(CxColors.VioletCore, 0.9f), 0.2f);
            Fx.Ring(o.start, 0.5f, 5f, CxColors.Violet, 0.3f);
            Fx.Shake(dir * 2f);
        }

        /// <summary>
        /// Clamped so the beam stops at its range even if travelled overshoots it.
        /// </summary>
        private Vector2 Pos => start + dir * Mathf.Min(travelled, range);

        private void Place()
        {
            var p = Pos;
            // The core size pulses by 6% either way.
            float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 30f);
            core.transform.position = p;
            core.transform.localScale = new Vector3(radius * 2f * pulse, radius * 2f * pulse, 1f);
            core.color = Color.Lerp(CxColors.VioletCore, CxColors.Violet,
                0.35f + 0.25f * Mathf.Sin(Time.time * 18f));
            halo.transform.position = p;
            halo.transform.localScale = new Vector3(radius * 4.5f, radius * 4.5f, 1f);
            // Red and blue flows chase each other around the core.
            float ang = Time.time * 16f;
            Vector2 off = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * radius * 0.85f;
            red.transform.position = p + off;
            blue.transform.position = p - off;
            red.transform.localScale = new Vector3(radius * 0.9f, radius * 0.9f, 1f);
            blue.transform.localScale = new Vector3(radius * 0.9f, radius * 0.9f, 1f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Positions before and after the move form the segment used by the hit test.
            var before = Pos;
            travelled += speed * dt;
            Place();
            var now = Pos;

            // EraseNear is called at the beam's head every frame with a slightly wider radius.
            CxAim.EraseNear(now, radius + 0.2f, owner, CxColors.Violet);
            CarveUpTo(Mathf.Min(travelled, range));

            sparkTimer -= dt;
            if (sparkTimer <= 0f)
            {
                // A spark is thrown behind the beam every 0.03 s, red or blue at random.
                sparkTimer = 0.03f;
                Fx.Spark(now - dir * radius, -dir * UnityEngine.Random.Range(4f, 10f)
                    + UnityEngine.Random.insideUnitCircle * 3f, 0.2f,
                    UnityEngine.Random.value < 0.5f ? CxColors.CurseRed : CxColors.KiBlue,
                    0.3f, 17);
            }

            if (isOwner && owner != null) HitEnemies(before, now);
            // At full range the beam bursts and is destroyed; OnDestroy carves the last stretch.
            if (travelled >= range)
            {
                Fx.Flash(now, radius * 6f, CxColors.A(CxColors.VioletCore, 0.9f), 0.3f);
                Fx.Ring(now, radius, radius * 5f, CxColors.Violet, 0.35f);
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>Hit anyone the moving core has reached since last frame (segment test, so
        /// a fast beam cannot step straight past a duellist).</summary>
        private void HitEnemies(Vector2 from, Vector2 to)
        {
            foreach (var e in CxNet.Enemies(owner))
            {
                if (hit.Contains(e.playerID)) continue;
                var pos = (Vector2)e.transform.position;
                // Distance to the whole segment covered this frame, against the beam radius plus
                // the enemy's body radius.
                if (CxAim.DistToSegment(pos, from, to) > radius + Players.Radius(e)) continue;
                hit.Add(e.playerID);
                // Knockback points along the beam tilted upward by 0.25, normalized and then
                // scaled by launch.
                CxNet.Hit(owner, e, dir, damage,
                    (dir + Vector2.up * 0.25f).normalized * launch, 0.5f);
                Fx.Flash(pos, 3f, CxColors.VioletCore, 0.15f);
            }
        }

        private void CarveUpTo(float dist)
        {
            // Carving is skipped when turned off in the config or when its radius is clamped to 0.
            if (!CxCfg.HkCarve.Value) return;
            float cr = Mathf.Clamp(CxCfg.HkCarveRadius.Value, 0f, 4f);
            if (cr <= 0f) return;
            // Each pass carves [nextCarve-6, min(nextCarve, range)]. Example: range 20, travelled
            // 13 carves 0-6 and 6-12, then stops because 18 > 13.
            while (nextCarve - CarveStep < range && nextCarve <= dist + 0.001f)
            {
                Carve(nextCarve - CarveStep, Mathf.Min(nextCarve, range), cr);
                nextCarve += CarveStep;
            }
        }

        private void Carve(float from, float to, float r)
        {
            try
            {
                // Returns the number of pieces carved; failures are logged and the beam carries
                // on.
                int n = Terrain.TerrainCarve.CarveCapsule(start + dir * from, start + dir * to,
                    r, Terrain.CarveFilter.All, 1.3f);
                if (n > 0) CxLog.Once("hollow_carve",
                    $"Hollow Kamehameha carved {n} map piece(s).");
            }
            catch (Exception e) { CxLog.Warn("Hollow carve", e); }
        }

        private void OnDestroy()
        {
            // Once the beam has reached its range, carve the last stretch of track.
            if (travelled >= range) CarveUpTo(range + CarveStep);
            // The sprites are separate objects, so they are destroyed along with the beam.
            if (halo != null) UnityEngine.Object.Destroy(halo.gameObject);
            if (core != null) UnityEngine.Object.Destroy(core.gameObject);
            if (red != null) UnityEngine.Object.Destroy(red.gameObject);
            if (blue != null) UnityEngine.Object.Destroy(blue.gameObject);
        }
    }

    /// <summary>Orbital Excalibur: damaging a nearby enemy calls a sword sweep across them.</summary>
    public class CxOrbitalEffect : CxFusionEffect
    {
        /// <summary>
        /// The damage postfix calls OnDealtDamage after this player hurts an enemy.
        /// </summary>
        internal override CxFusion Fusion => CxFusions.Orbital;

        /// Called when this player damages an enemy; calls the sweep on a victim within range.
        internal void OnDealtDamage(Player victim)
        {
            // Needs a local, living, ready owner and a completed fusion.
            if (!IsLocal || !Alive || !Ready || victim == null) return;
            if (!Fused) return;
            var o = (Vector2)transform.position;
            var v = (Vector2)victim.transform.position;
            // The call range is never below 2 units.
            if (Vector2.Distance(o, v) > Mathf.Max(2f, CxCfg.OeRange.Value)) return;

            StartCooldown(CxCfg.OeCooldown.Value);
            // The sweep runs from behind the victim, as seen from the attacker, to beyond it.
            // Example: attacker x 0, victim x 5, width 8 gives x0 1 and x1 9.
            float dir = v.x >= o.x ? 1f : -1f;
            float half = Mathf.Clamp(CxCfg.OeSweepWidth.Value, 0f, 30f) * 0.5f;
            float x0 = v.x - dir * half;
            float x1 = v.x + dir * half;
            // Run locally and sent to the other clients, so every client spawns the sweep.
            CxOeCall(player.playerID, x0, x1, v.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(CxOrbitalEffect), nameof(CxOeCall),
                    new object[] { player.playerID, x0, x1, v.y });
            CxLog.Once("orbital", $"Orbital Excalibur called on player {victim.playerID}.");
        }

        [UnboundRPC]
        public static void CxOeCall(int playerID, float x0, float x1, float y)
        {
            var p = Players.ById(playerID);
            // If the caller is missing on this client, no sweep appears here.
            if (p == null || p.data == null) return;
            CxSwordSweep.Spawn(p, x0, x1, y);
            Sfx.Play("cx_orbital_call", 0.9f);
        }
    }
}
