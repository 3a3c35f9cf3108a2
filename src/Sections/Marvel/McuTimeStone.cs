/*
 * When the local holder's health falls below a threshold, the Time Stone opens a field, using up
 * one of its per-point uses. The trigger is sent by RPC so every client runs McuTimeBend.
 * McuTimeBend records the use and a delay before the next trigger, then McuTimeField.Open replaces
 * any field that owner already has. Each frame the field marks enemy bullets within its radius
 * with McuSlowedBullet, which lowers the bullet's simulation speed until the marks stop. It also
 * sets a short slowdown on enemies in range. Static lists of live instances let RearmAll reset
 * every stone and ClearAll remove every field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CrossverseCards.Core;
using CrossverseCards.Util;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace CrossverseCards.Sections.Marvel
{
    // The Time Stone: when the wearer's health falls below a threshold, a field opens around him
    // that slows enemy bullets inside it and makes enemies in it move and fire slower. It has a
    // limited number of uses per point, scaled by the copies he holds.
    public class McuTimeStone : Technique, IMcuGauge
    {
        /// <summary>
        /// Counts the uses spent this point. It is written by McuTimeBend on every client and reset
        /// by RearmAll.
        /// </summary>
        internal int used;
        /// <summary>
        /// Holds the Time.time before which Update will not trigger again. McuTimeBend sets it past
        /// the field's end.
        /// </summary>
        private float nextWake;

        public int GaugeOrder { get { return 80; } }
        public int GaugeCount { get { return Uses; } }
        /// <summary>
        /// The lit pips are the uses left, floored at zero.
        /// </summary>
        public int GaugeLit { get { return Mathf.Max(0, Uses - used); } }
        public Color GaugeColor { get { return McuColors.Time; } }
        /// <summary>
        /// The number of uses comes from the Time Stone copies the player holds, read through
        /// McuStack with the TsMax setting.
        /// </summary>
        private int Uses { get { return McuStack.Copies(player, "Time Stone", McuCfg.TsMax.Value); } }

        /// <summary>
        /// Registers the instance so RearmAll can reach it; OnDestroy unregisters it.
        /// </summary>
        protected override void Awake() { base.Awake(); McuRegistry<McuTimeStone>.All.Add(this); }

        internal static void RearmAll() { McuRegistry<McuTimeStone>.ForEach(s => { s.used = 0; s.nextWake = 0f; }); }

        private void Start() { McuHud.Ensure(player); }

        // It answers on its own: the moment his health falls below the threshold, the field opens.
        private void Update()
        {
            // The maxHealth check comes before the health ratio below, so that ratio never divides
            // by zero.
            if (!IsLocal || !Alive || data.maxHealth <= 0f || used >= Uses || Time.time < nextWake) return;
            // With a threshold of 0.3, 25 of 100 health (0.25) triggers the field. 30 of 100 does
            // not, because only values below the threshold count.
            if (data.health / data.maxHealth >= Mathf.Clamp01(McuCfg.TsThreshold.Value)) return;

            float seconds = Mathf.Max(0.3f, McuCfg.TsSeconds.Value);
            float radius = Mathf.Max(1f, McuCfg.TsRadius.Value);
            // Sends the absolute use number rather than an increment, so a receiver that takes the
            // maximum never counts one use twice.
            int useNumber = used + 1;
            McuTimeBend(player.playerID, seconds, radius, useNumber);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(McuTimeStone), nameof(McuTimeBend), player.playerID, seconds, radius, useNumber);
            McuLog.Once("time", "Time Stone woke at low health (" + seconds.ToString("0.#") + "s field, radius " + radius.ToString("0.#") + ", use " + useNumber + "/" + Uses + " this point).");
        }

        private void OnDestroy() { McuRegistry<McuTimeStone>.All.Remove(this); }

        [UnboundRPC]
        public static void McuTimeBend(int playerID, float seconds, float radius, int usedNow)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead) return;

            McuTimeStone s = p.GetComponent<McuTimeStone>();
            // Max keeps used from going backward. With a 3 s field and a 1 s rewake, the stone can
            // next trigger 4 s from now.
            if (s != null) { s.used = Mathf.Max(s.used, usedNow); s.nextWake = Time.time + seconds + Mathf.Max(0f, McuCfg.TsRewake.Value); }
            McuTimeField.Open(p, seconds, radius);
        }
    }

    // The field. While it is up, enemy bullets inside it slow down, and enemies inside it move
    // and fire slower. It is gone when its time is up or its owner is.
    public class McuTimeField : MonoBehaviour
    {
        /// <summary>
        /// Lists every open field. Open searches it for the owner's old field, and ClearAll empties
        /// it.
        /// </summary>
        private static readonly List<McuTimeField> All = new List<McuTimeField>();

        private Player owner;
        private float life, age, radius;
        private float tick;
        private SpriteRenderer disc, dialA, dialB, rim;

        internal static void Open(Player p, float seconds, float radius)
        {
            // Gives each owner at most one field: a new use replaces the old field rather than
            // stacking on it.
            foreach (McuTimeField o in All.ToArray())
                if (o != null && o.owner == p) UnityEngine.Object.Destroy(o.gameObject);

            McuTimeField f = new GameObject("XV_McuTimeField").AddComponent<McuTimeField>();
            f.owner = p; f.life = seconds; f.radius = radius;
            // The sprites start fully transparent; Draw sets their color and scale every frame.
            f.disc = Fx.MakeSprite("XV_McuTimeDisc", Visuals.GlowSprite, Color.clear, 9);
            f.rim = Fx.MakeSprite("XV_McuTimeRim", Fx.RingSprite, Color.clear, 12);
            f.dialA = Fx.MakeSprite("XV_McuTimeDialA", McuSprites.Dial, Color.clear, 11);
            f.dialB = Fx.MakeSprite("XV_McuTimeDialB", McuSprites.Dial, Color.clear, 11);
            All.Add(f);

            Sfx.Play("mcu_time", 1f, 1f, 0f);
            Vector2 c = p.transform.position;
            Fx.Flash(c, radius * 1.2f, McuColors.A(McuColors.Time, 0.6f), 0.3f);
            Fx.Ring(c, 0.5f, radius * 2f, McuColors.A(McuColors.Time, 1f), 0.4f);
        }

        internal static void ClearAll()
        {
            foreach (McuTimeField f in All.ToArray()) if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            // Object.Destroy takes effect later in the frame, so the list is also cleared here
            // directly.
            All.Clear();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // The field ends when its time runs out or its owner is missing, dead or inactive.
            if (owner == null || age >= life || owner.data == null || owner.data.dead || !owner.gameObject.activeInHierarchy)
            { UnityEngine.Object.Destroy(gameObject); return; }

            Vector2 c = owner.transform.position;
            try
            {
                // The slowdown is held every frame, so it lifts from a bullet as soon as it
                // leaves the field or the field is gone.
                float factor = Mathf.Clamp(McuCfg.TsBullets.Value, 0.02f, 1f);
                // Bullets are tested by squared distance from the center, which avoids a square
                // root. Enemies below count from the edge of their body, so a player merely
                // touching the rim is caught.
                float r2 = radius * radius;
                foreach (Bullets.Entry e in Bullets.AllNoCopy())
                {
                    if (e.Go == null || !Bullets.IsEnemyOf(e, owner)) continue;
                    if (((Vector2)e.Go.transform.position - c).sqrMagnitude > r2) continue;
                    // The factor is clamped to 0.02 through 1. At 0.3, a bullet inside runs at 30%
                    // of its own speed.
                    McuSlowedBullet.Hold(e, factor);
                }

                float move = Mathf.Clamp(McuCfg.TsMove.Value, 0.05f, 1f);
                float fire = Mathf.Clamp(McuCfg.TsFire.Value, 0.05f, 1f);
                foreach (Player e in McuNet.Enemies(owner))
                    if (Vector2.Distance(e.transform.position, c) <= radius + Players.Radius(e))
                        McuBoosts.Set(e, "mcu_time", move, fire, 1f, 1f, 0.15f);
            }
            catch (Exception ex) { McuLog.Warn("Time field", ex); }

            Draw(c);
        }

        private void Draw(Vector2 c)
        {
            const float spawn = 0.25f, gone = 0.35f;
            // A smoothstep grow over the first 0.25 s; at 0.125 s the field is half-size. It fades
            // out over the last 0.35 s.
            float grow = Mathf.Clamp01(age / spawn); grow = grow * grow * (3f - 2f * grow);
            float t = Mathf.Clamp01((life - age) / gone);
            // In the last second the alpha pulses between 0.4 and 1.0.
            float flick = (life - age) < 1f ? 0.7f + 0.3f * Mathf.Sin(age * 25f) : 1f;
            // This is the full diameter. A radius of 4 gives 8 at full growth, and the disc is
            // drawn 15% larger, at 9.2.
            float d = radius * 2f * grow;

            disc.transform.position = rim.transform.position = dialA.transform.position = dialB.transform.position = new Vector3(c.x, c.y, 0f);
            Transform td = disc.transform, tr = rim.transform; tr.position = td.position;
            td.localScale = new Vector3(d * 1.15f, d * 1.15f, 1f);
            disc.color = McuColors.A(McuColors.Time, 0.14f * t * flick);
            tr.localScale = new Vector3(d, d, 1f);
            rim.color = McuColors.A(McuColors.Time, 0.75f * t * flick);

            dialA.transform.localScale = new Vector3(d * 0.92f, d * 0.92f, 1f);
            dialA.transform.rotation = Quaternion.Euler(0f, 0f, -age * 30f);
            dialA.color = McuColors.A(McuColors.Time, 0.45f * t * flick);
            dialB.transform.localScale = new Vector3(d * 0.55f, d * 0.55f, 1f);
            dialB.transform.rotation = Quaternion.Euler(0f, 0f, age * 70f);
            dialB.color = McuColors.A(new Color(0.75f, 1f, 0.8f), 0.4f * t * flick);
            // Plays a tick every 0.5 s, starting on the first drawn frame, because tick starts at
            // zero.
            tick -= Time.deltaTime;
            if (tick <= 0f) { tick = 0.5f; Sfx.Play("mcu_tick", 0.35f, 1f, 0f); }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (disc != null) UnityEngine.Object.Destroy(disc.gameObject);
            if (rim != null) UnityEngine.Object.Destroy(rim.gameObject);
            if (dialA != null) UnityEngine.Object.Destroy(dialA.gameObject);
            if (dialB != null) UnityEngine.Object.Destroy(dialB.gameObject);
        }
    }

    // A bullet caught in a field. Its simulation speed is cut to a fraction while the field keeps
    // marking it, and put back to what it was once the marks stop.
    public class McuSlowedBullet : MonoBehaviour
    {
        /// <summary>
        /// simulationSpeed is private, so it is read and written by reflection.
        /// </summary>
        private static readonly FieldInfo SimSpeedField = AccessTools.Field(typeof(MoveTransform), "simulationSpeed");

        private MoveTransform move;
        /// <summary>
        /// Captured only when the component is first added. Later calls to Hold scale this stored
        /// speed again rather than compounding the slowdown.
        /// </summary>
        private float baseSpeed = 1f;
        private float lastMark;
        private float nextTrail;
        private bool applied;

        internal static void Hold(Bullets.Entry e, float factor)
        {
            if (e == null || e.Go == null || e.Move == null || SimSpeedField == null) return;
            McuSlowedBullet s = e.Go.GetComponent<McuSlowedBullet>();
            if (s == null)
            {
                s = e.Go.AddComponent<McuSlowedBullet>();
                s.move = e.Move;
                s.baseSpeed = (float)SimSpeedField.GetValue(e.Move);
                McuLog.Once("time_bullet", "Time Stone field slowed an enemy bullet.");
            }
            // Update removes the component once no mark has arrived for more than 0.08 s, which
            // puts the speed back.
            s.lastMark = Time.time;
            SimSpeedField.SetValue(s.move, s.baseSpeed * factor);
            s.applied = true;
        }

        private void Update()
        {
            // Destroy(this) removes only this component, not the bullet.
            if (Time.time - lastMark > 0.08f) { Restore(); Destroy(this); return; }
            if (Time.time >= nextTrail)
            {
                nextTrail = Time.time + 0.08f;
                Fx.Spawn(Visuals.GlowSprite, (Vector2)transform.position, 0f, 0.5f, 0.3f, McuColors.A(McuColors.Time, 0.35f), 0.3f, 12);
            }
        }

        private void Restore()
        {
            // The applied flag makes the speed reset happen once, whichever of Update, OnDisable
            // or OnDestroy comes first.
            if (!applied || move == null) return;
            SimSpeedField.SetValue(move, baseSpeed);
            applied = false;
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
}
