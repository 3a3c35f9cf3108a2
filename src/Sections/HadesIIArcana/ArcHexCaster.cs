/*
 * Keeps one charge value per player that fills over time and from damage, and spends it when the
 * local owner double-taps block, casting whichever hex the player's cards select. Update and
 * AddDamage both add charge scaled by Arc.MoonCharge, but neither adds any until lockUntil has
 * passed. Cast runs ArcRpcHex locally and sends the same RPC to the other peers, so each peer
 * zeroes the charge, sets the lock and spawns the effect from the same aim, target and seed. With
 * Aspect of Selene, a delayed echo replays the hex at scaled power without spending charge. Draw
 * shows the charge as a moon ringed by twelve dots.
 */
using System;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace CrossverseCards.Sections.HadesIIArcana
{
    // one charge bar for all three shared hexes: double-tap block to cast the full one
    public class ArcHexCaster : ArcTechnique
    {
        /// <summary>
        /// Kept between 0 and 1, and 0.999 or more counts as full to absorb float drift. It is
        /// internal so the static RPC can zero it.
        /// </summary>
        internal float Charge;
        private float lockUntil;
        /// <summary>
        /// Starts far in the past so the first press can never count as the second tap of a pair.
        /// </summary>
        private float lastPress = -10f;
        /// <summary>
        /// A negative value means no echo is pending.
        /// </summary>
        private float echoAt = -1f;
        private float readyPop;
        private float echoPower;
        private ArcHexKind echoKind;
        /// <summary>
        /// Holds the previous frame's full state, so the ready pop and sound fire only on the frame
        /// the charge becomes full.
        /// </summary>
        private bool wasFull;
        protected override string[] Titles => ArcNames.Hexes;
        private bool started;
        /// <summary>
        /// AddDamage ignores damage until this has run, so no charge is added before the starting
        /// value is set.
        /// </summary>
        private void Start() { Charge = StartValue(player); started = true; }
        internal static float StartValue(Player p)
        {
            // For example, HxStart set to 1.4 without Selene gives 1, and -0.2 gives 0.
            if (Arc.Has(p, "Aspect of Selene") && ArcCfg.SeStartFull.Value) { return 1f; }
            return Mathf.Clamp01(ArcCfg.HxStart.Value);
        }
        /// <summary>
        /// Clears the lock and any pending echo so neither carries into the new round. wasFull is
        /// taken from the starting charge, so a player who starts full gets no ready pop.
        /// </summary>
        internal override void ResetRound(bool battleStart)
        { Charge = StartValue(player); lockUntil = 0f; echoAt = -1f; wasFull = Charge >= 0.999f; }
        internal static ArcHexKind KindOf(Player p)
        {
            // The order of the checks sets priority: a player holding both Total Eclipse and Wolf
            // Howl casts Eclipse.
            if (Arc.Has(p, "Total Eclipse")) { return ArcHexKind.Eclipse; }
            if (Arc.Has(p, "Wolf Howl")) { return ArcHexKind.WolfHowl; }
            if (Arc.Has(p, "Moon Water")) { return ArcHexKind.MoonWater; }
            return ArcHexKind.None;
        }
        internal void AddDamage(float amount, bool dealt)
        {
            if (!started || Time.time < lockUntil || amount <= 0f) { return; }
            float rate = dealt ? ArcCfg.HxDealt.Value : ArcCfg.HxTaken.Value;
            // Gain is amount times rate times MoonCharge, capped at 1, and a negative rate counts
            // as 0. For example, 25 damage dealt with HxDealt 0.01 and MoonCharge 1 adds 0.25.
            Charge = Mathf.Min(1f, Charge + amount * Mathf.Max(0f, rate) * Arc.MoonCharge(player));
        }

        protected override void Update()
        {
            base.Update();
            if (!Alive) { Hide(); return; }
            float dt = Time.deltaTime;
            if (Time.time >= lockUntil)
            {
                // At MoonCharge 1, HxSeconds is the time to fill from empty, floored at 0.3 s.
                // With HxSeconds 10 at 60 fps, each frame adds about 0.0017.
                Charge = Mathf.Min(1f, Charge + (dt / Mathf.Max(
                    ArcCfg.HxSeconds.Value, 0.3f)) * Arc.MoonCharge(player));
            }
            bool full = Charge >= 0.999f;
            // Every peer shows the pop, but only the owner hears the sound.
            if (full && !wasFull) { readyPop = 1f; if (IsLocal) { Sfx.Play("arc_ready", 0.45f); } }
            wasFull = full;
            // The pop decays from 1 to 0 over 0.4 s.
            readyPop = Mathf.MoveTowards(readyPop, 0f, dt * 2.5f);
            // Only the owner reads input and fires the echo. Other peers receive both through the
            // RPC.
            if (IsLocal)
            {
                ReadInput(full);
                if (echoAt > 0f && Time.time >= echoAt)
                {
                    echoAt = -1f;
                    if (echoKind != ArcHexKind.None) { Send(echoKind, echoPower, true); }
                }
            }
            Draw(full);
        }
        private void ReadInput(bool full)
        {
            if (data.input == null || !data.input.shieldWasPressed) { return; }
            float now = Time.time;
            float window = Mathf.Clamp(ArcCfg.HxTapWindow.Value, 0.1f, 0.8f);
            // The window is clamped to 0.1–0.8 s. A second press inside it resets lastPress, so a
            // third quick press starts a new pair. A pair pressed while not full, or while
            // stunned, is used up without casting.
            if (now - lastPress <= window) { lastPress = -10f; if (full && !data.isStunned && !data.input.stunnedInput) { Cast(); } }
            else { lastPress = now; }
        }
        private void Cast()
        {
            ArcHexKind kind = KindOf(player);
            // With no hex card, nothing is sent and the charge is kept.
            if (kind == ArcHexKind.None) { return; }
            float power = Arc.MoonPower(player);
            Send(kind, power, false);
            ArcLog.Once("hex_" + kind.ToString(), string.Format(
                "Hex {0} cast for the first time (power {1:0.00}).", kind, power));
            if (Arc.Has(player, "Aspect of Selene"))
            {
                // A new cast before the echo fires overwrites the pending echo. The delay is
                // clamped to 0.1–3 s, and a negative SeEchoPower gives an echo of zero power.
                echoAt = Time.time + Mathf.Clamp(ArcCfg.SeEchoDelay.Value, 0.1f, 3f);
                echoKind = kind; echoPower = power * Mathf.Max(0f, ArcCfg.SeEchoPower.Value);
            }
        }
        private void Send(ArcHexKind kind, float power, bool echo)
        {
            if (!Alive) { return; }
            Vector2 aim = AimOwner();
            // Eclipse looks for a target within its own range (at least 1). Every other hex uses
            // 60.
            float pickRange = kind == ArcHexKind.Eclipse
                ? Mathf.Max(1f, ArcCfg.EcRange.Value) : 60f;
            Player target = Arc.Nearest(player, transform.position, pickRange);
            int tid = target != null ? target.playerID : -1;
            // The seed is rolled once on the caster and passed to every peer so Wolf Howl is given
            // the same seed everywhere.
            int seed = UnityEngine.Random.Range(1, 1 << 20);
            // The hex runs locally first. RPC_Others then covers only the other peers, so the
            // caster does not run it twice.
            ArcRpcHex(player.playerID, (int)kind, aim.x, aim.y, tid, power, echo, seed);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(ArcHexCaster), nameof(ArcRpcHex),
                    player.playerID, (int)kind, aim.x, aim.y, tid, power, echo, seed);
            }
            if (echo) { ArcLog.Once("selene", "Aspect of Selene echoed a hex for the first time."); }
        }

        // every peer casts here
        [UnboundRPC]
        public static void ArcRpcHex(int playerID, int kind, float ax, float ay,
            int targetID, float power, bool echo, int seed)
        {
            try
            {
                var p = Players.ById(playerID);
                // Casts from missing or dead players are dropped on every peer.
                if (p == null || p.data == null || p.data.dead) { return; }
                var caster = p.GetComponent<ArcHexCaster>();
                var hk = (ArcHexKind)kind;
                // Only a real cast spends the charge. The lock is the larger of the hex's own lock
                // and HxMinGap clamped to 0–6. For example, Eclipse with EcDelay 1 locks for 1.2
                // s, or for 2 s if HxMinGap is 2.
                if (!echo && caster != null)
                {
                    // Clearing wasFull lets the ready pop fire again after recharging.
                    caster.Charge = 0f; caster.wasFull = false;
                    float floor = Mathf.Max(LockSeconds(hk), Mathf.Clamp(ArcCfg.HxMinGap.Value, 0f, 6f));
                    caster.lockUntil = Time.time + floor;
                }
                Player target = targetID >= 0 ? Players.ById(targetID) : null;
                Vector2 aim = new Vector2(ax, ay);
                // A near-zero aim becomes right, so Normalize never works on a zero vector.
                if (aim.sqrMagnitude < 0.0001f) { aim = Vector2.right; }
                aim.Normalize();
                // None, or any unknown int, matches no case and casts nothing.
                switch (hk)
                {
                    case ArcHexKind.MoonWater: ArcMoonWater.Cast(p, power, echo); break;
                    case ArcHexKind.Eclipse: ArcEclipse.Spawn(p, target, aim, power, echo); break;
                    case ArcHexKind.WolfHowl: ArcWolf.Pack(p, target, aim, power, echo, seed); break;
                }
            }
            catch (Exception e) { ArcLog.Warn("Hex", e); }
        }
        /// <summary>
        /// Eclipse locks for its delay (at least 0.3) plus 0.2. Wolf Howl locks for WhLife clamped
        /// to 0.3–2. Moon Water and any other kind lock for 0.6.
        /// </summary>
        private static float LockSeconds(ArcHexKind k)
        {
            switch (k)
            {
                case ArcHexKind.Eclipse: return Mathf.Max(0.3f, ArcCfg.EcDelay.Value) + 0.2f;
                case ArcHexKind.WolfHowl: return Mathf.Clamp(ArcCfg.WhLife.Value, 0.3f, 2f);
                default: return 0.6f;
            }
        }

        /// <summary>
        /// Created lazily in Draw, disabled by Hide and destroyed in OnDestroy.
        /// </summary>
        private readonly SpriteRenderer[] dots = new SpriteRenderer[12];
        private SpriteRenderer moon, glow;
        private void Draw(bool full)
        {
            if (!BodyVisibility.Visible(player)) { Hide(); return; }
            // Every offset and size is multiplied by f so the gauge follows the player's size. The
            // absolute value keeps it positive when the scale is mirrored.
            float f = Mathf.Abs(transform.lossyScale.x);
            Vector2 at = (Vector2)transform.position + new Vector2(-0.85f, 1.3f) * f;
            if (moon == null)
            { moon = Fx.MakeSprite("XV_ArcHexMoon", ArcSprites.FullMoon, Color.white, 28); }
            if (glow == null)
            { glow = Fx.MakeSprite("XV_ArcHexGlow", Visuals.GlowSprite, Color.white, 27); }
            moon.enabled = glow.enabled = true;
            float bob = 0.04f * Mathf.Sin(Time.time * 2.5f);
            moon.transform.position = glow.transform.position = (Vector3)(at + Vector2.up * bob);
            // The base size of 0.36·f grows by up to 35% during the ready pop and wobbles by 6%
            // while full.
            float ms = 0.36f * f * (1f + 0.35f * readyPop + (full ? 0.06f * Mathf.Sin(Time.time * 6f) : 0f));
            moon.transform.localScale = new Vector3(ms, ms, 1f);
            moon.color = full ? Color.white : ArcColors.A(ArcColors.Violet, 0.35f + 0.4f * Charge);
            float gs = ms * (full ? 3.2f : 2.2f);
            glow.transform.localScale = new Vector3(gs, gs, 1f);
            glow.color = ArcColors.A(full ? ArcColors.Teal : ArcColors.DeepViolet,
                full ? 0.55f + 0.2f * Mathf.Sin(Time.time * 6f) : 0.3f);
            // twelve phase slots, lit up to the current charge; teal when spendable
            int lit = Mathf.FloorToInt(Charge * dots.Length + 0.001f);
            for (int i = 0; i < dots.Length; i++)
            {
                if (dots[i] == null)
                { dots[i] = Fx.MakeSprite("XV_ArcHexDot", Visuals.DotSprite, Color.white, 28); }
                var d = dots[i]; d.enabled = true;
                // Slot 0 sits at the top (90°), and each later slot steps 30° clockwise.
                float a = (90f - i * 30f) * Mathf.Deg2Rad;
                d.transform.position = (Vector3)(at + Vector2.up * bob
                    + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (0.34f * f));
                float ds = 0.075f * f * (i < lit ? 1.15f : 0.8f);
                d.transform.localScale = new Vector3(ds, ds, 1f);
                d.color = i < lit
                    ? (full ? ArcColors.A(ArcColors.Teal, 1f) : ArcColors.A(ArcColors.Silver, 0.95f))
                    : ArcColors.A(ArcColors.DeepViolet, 0.5f);
            }
        }
        private void Hide()
        {
            if (moon != null) { moon.enabled = false; }
            if (glow != null) { glow.enabled = false; }
            foreach (var d in dots) { if (d != null) { d.enabled = false; } }
        }
        /// <summary>
        /// The sprites are separate objects, so they are hidden here or they would stay on screen.
        /// </summary>
        private void OnDisable() { Hide(); }
        /// <summary>
        /// base.OnDestroy removes this technique from the shared list before the sprite objects are
        /// destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (moon != null) { UnityEngine.Object.Destroy(moon.gameObject); }
            if (glow != null) { UnityEngine.Object.Destroy(glow.gameObject); }
            foreach (var d in dots) { if (d != null) { UnityEngine.Object.Destroy(d.gameObject); } }
        }
    }
}
