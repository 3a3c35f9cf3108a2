/*
 * Blocking turns into a lightning cast. The local caster picks up to three enemies: the
 * best-scored visible one, then up to two chained neighbours. It broadcasts SwLightning, so every
 * client arms the cooldown and spawns an SwLightningFx. Damage and healing run only on the casting
 * client, in the Stream coroutine. SwLightningFx is a throwaway object per cast that redraws
 * zigzag bolts on a short jitter timer until the channel ends or the caster dies.
 */
using System.Collections;
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;


namespace CrossverseCards.Sections.StarWars
{
    /// <summary>
    /// Force Lightning - the gun's block becomes lightning. The best-placed
    /// visible enemy in reach takes sustained damage for a short channel, the arc
    /// chains to more enemies nearby with strength falling off per jump, and a
    /// share of the unblocked damage dealt heals the caster.
    /// </summary>
    public class SwForceLightningEffect : BlockTechnique, ISwGauge
    {
        /// <summary>
        /// Set inside SwLightning, so it is armed the same way on the caster's client and on remote
        /// clients.
        /// </summary>
        internal float readyAt = 0f;
        /// <summary>
        /// Handle to the running damage channel, kept so a recast or ResetAll can stop it.
        /// </summary>
        private Coroutine stream;

        // ISwGauge - HUD primitives keyed off GaugeColor, not hardcoded per power.
        public int   GaugeOrder => 40;
        public bool  GaugeReady => Time.time >= readyAt;
        public Color GaugeColor => SwColors.LightningOf(this.player);

        protected override void Awake()
        {
            base.Awake();
            // Registration lets ResetAll reach every live instance.
            SwRegistry<SwForceLightningEffect>.All.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SwRegistry<SwForceLightningEffect>.All.Remove(this);
        }

        protected override void Started()
        {
            SwHud.Ensure(this.player);
        }

        internal static void ResetAll()
        {
            SwRegistry<SwForceLightningEffect>.ForEach(s =>
            {
                s.readyAt = 0f;
                // Stopping the coroutine here keeps a channel in progress from dealing further
                // ticks after a reset.
                if (s.stream != null) s.StopCoroutine(s.stream);
                s.stream = null;
            });
        }

        protected override void OnBlock()
        {
            if (!this.IsLocal || !this.Alive || Time.time < this.readyAt) return;
            Vector2 aim = this.AimOwner();
            Vector2 origin = this.player.transform.position;
            List<Player> targets = PickTargets(origin, aim);

            // Targets travel as three plain ids with -1 for an empty slot. PickTargets returns at
            // most three players: one first pick plus at most two chains.
            int t0 = targets.Count > 0 ? targets[0].playerID : -1;
            int t1 = targets.Count > 1 ? targets[1].playerID : -1;
            int t2 = targets.Count > 2 ? targets[2].playerID : -1;
            float secs = Mathf.Clamp(SwCfg.FlSeconds.Value, 0.1f, 3f);
            // The local call goes through the same path as the RPC, so the caster's cooldown and
            // visuals match the other clients.
            SwLightning(this.player.playerID, aim.x, aim.y, t0, t1, t2, secs);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(SwForceLightningEffect), nameof(SwLightning),
                    this.player.playerID, aim.x, aim.y, t0, t1, t2, secs);

            // A cast is possible once the cooldown (as short as 0.2 s) ends, while the channel can
            // last up to 3 s. Stopping the old stream keeps two channels from ticking at once.
            if (this.stream != null) this.StopCoroutine(this.stream);
            // With no targets, no damage runs, but the fx still draws its three-bolt fork.
            if (targets.Count > 0) this.stream = this.StartCoroutine(this.Stream(targets, secs));

            SwForce.OnUse(this.player);
            SwLog.Once("lightning", $"Force Lightning cast ({targets.Count} targets).");
        }

        /// <summary>The arc: the best visible enemy by distance and aim, then nearby ones chained.</summary>
        private List<Player> PickTargets(Vector2 c, Vector2 aim)
        {
            List<Player> list = new List<Player>();
            float reach = Mathf.Max(1f, SwCfg.FlRange.Value);
            Player nearest = null; float best = float.MaxValue;
            foreach (Player e in SwAim.Enemies(this.player))
            {
                if (!CrossverseCards.Core.BodyVisibility.Visible(e)) continue;
                Vector2 to = (Vector2)e.transform.position - c;
                float d = to.magnitude;
                // Reach is extended by the enemy's radius, so touching the body's edge counts.
                if (d > reach + Players.Radius(e)) continue;
                // Lower is better: distance as a fraction of reach plus angle off aim, weighted by
                // 1.2. With reach 10, an enemy 5 ahead scores 0.5, while one 2 away at 90° scores
                // 0.2 + 0.6 = 0.8, so the first wins.
                float score = d / reach + Vector2.Angle(aim, to) / 180f * 1.2f;
                if (score < best) { best = score; nearest = e; }
            }
            if (nearest == null) return list;
            list.Add(nearest);

            // Capped at 2, which keeps the list within the three RPC slots.
            int chains = Mathf.Clamp(SwCfg.FlChains.Value, 0, 2);
            float chainReach = Mathf.Max(0.5f, SwCfg.FlChainRange.Value);
            for (int i = 0; i < chains; i++)
            {
                // Each link starts from the last target added, so the chain walks from enemy to
                // enemy.
                Vector2 from = (Vector2)list[list.Count - 1].transform.position;
                // Starting at chainReach means only enemies strictly closer than the chain range can
                // be picked.
                Player next = null; float bestD = chainReach;
                // Chained picks skip the visibility and aim checks used for the first target and
                // look only at distance.
                foreach (Player e in SwAim.Enemies(this.player))
                {
                    if (list.Contains(e)) continue;
                    float d = Vector2.Distance(from, (Vector2)e.transform.position);
                    if (d < bestD) { bestD = d; next = e; }
                }
                if (next == null) break;
                list.Add(next);
            }
            return list;
        }

        /// <summary>
        /// Damage ticks spread over the channel. Each chained jump delivers less,
        /// and a share of the unblocked damage heals the caster.
        /// </summary>
        private IEnumerator Stream(List<Player> targets, float secs)
        {
            int ticks = Mathf.Clamp(SwCfg.FlTicks.Value, 1, 20);
            // Total damage is fixed when the channel starts, so stat changes during the channel do
            // not apply.
            float total = Mathf.Max(0f, SwCfg.FlDamage.Value) * Technique.DamageScale(this.Gun)
                        * SwForce.Damage(this.player)
                        * SwStack.Linear(this.player, "Force Lightning", SwCfg.FlMax.Value, SwCfg.FlStackDamage.Value);
            float mult  = Mathf.Clamp01(SwCfg.FlChainMult.Value);
            float drain = Mathf.Max(0f, SwCfg.FlDrain.Value);
            float healed = 0f;

            for (int i = 0; i < ticks; i++)
            {
                // The first tick comes after one interval, not at cast. For example, 1 s over 5
                // ticks means damage at 0.2, 0.4 … 1.0 s.
                yield return new WaitForSeconds(secs / ticks);
                // The channel ends early if the caster dies.
                if (!Alive) break;
                float share = total / ticks;
                float heal = 0f;
                for (int k = 0; k < targets.Count; k++)
                {
                    Player t = targets[k];
                    // Hostility is checked again each tick, so a target that stops counting as an
                    // enemy takes no further damage.
                    if (!this.IsEnemy(t)) continue;
                    // Falloff is geometric by chain position. With mult 0.5 and a share of 4, the
                    // three targets take 4, 2 and 1.
                    float dmg = share * Mathf.Pow(mult, k);
                    bool shielded = SwAim.Blocking(t);
                    Vector2 dir = (Vector2)t.transform.position - (Vector2)this.player.transform.position;
                    HitPlayer(t, dir, dmg, 0f, 0.25f);
                    if (!shielded)
                    {
                        // Only unblocked damage feeds the heal.
                        heal += dmg * drain;
                        SwForce.OnDamage(this.player, t, dmg);
                    }
                }
                // A tick's heal of 0.05 or less is dropped, not carried over to the next tick.
                if (heal > 0.05f)
                {
                    SwNet.Heal(this.player, heal);
                    healed += heal;
                }
            }
            // Clearing the handle marks that no channel is running.
            this.stream = null;
            SwLog.Once("lightning_drain", $"Force Lightning stream finished (drained {healed:0.#}).");
        }

        // ---- networking --------------------------------------------------------

        /// <summary>Arms the caster's cooldown and shows the lightning on every client.</summary>
        [UnboundRPC]
        public static void SwLightning(int playerID, float dx, float dy, int t0, int t1, int t2, float secs)
        {
            Player caster = Players.ById(playerID);
            // A missing or dead caster gets neither a cooldown nor visuals.
            if (caster == null || caster.data == null || caster.data.dead) return;
            SwForceLightningEffect self = caster.GetComponent<SwForceLightningEffect>();
            // The cooldown is floored at 0.2 seconds before the Force multiplier applies. It is
            // skipped if this client's caster has no lightning component.
            if (self != null) self.readyAt = Time.time + Mathf.Max(0.2f, SwCfg.FlCooldown.Value) * SwForce.Cooldown(caster);

            List<Player> targets = new List<Player>();
            foreach (int id in new int[] { t0, t1, t2 })
            {
                // Empty slots (-1) and ids that match no player are dropped, so the list may be
                // shorter than three.
                Player p = id >= 0 ? Players.ById(id) : null;
                if (p != null) targets.Add(p);
            }

            SwLightningFx.Show(caster, targets, new Vector2(dx, dy), secs, SwColors.LightningOf(caster));
            Sfx.Play("sw_zap", 0.85f, UnityEngine.Random.Range(0.95f, 1.05f));
        }
    }

    /// <summary>
    /// Force Lightning's visible half - a glowing hand at the caster, bolts from it to
    /// the first target and on between the chained targets. Sprite zigzags built once
    /// per cast and torn down when the channel ends.
    /// </summary>
    public class SwLightningFx : MonoBehaviour
    {
        internal static void Show(Player caster, List<Player> targets, Vector2 aim, float secs, Color color)
        {
            // Each cast gets its own GameObject, which destroys itself in Update.
            SwLightningFx fx = new GameObject("XV_SwLightning").AddComponent<SwLightningFx>();
            fx.caster = caster;
            fx.targets.AddRange(targets);
            // A zero-length aim falls back to pointing right, so the fork still has a direction.
            fx.aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            // The lifetime runs slightly past the channel so the final fade completes.
            fx.life = secs + 0.05f;
            fx.color = color;
            int seed = UnityEngine.Random.Range(1, 1 << 28);
            int n = targets.Count > 0 ? targets.Count + 1 : 3;   // two strands to the first target plus one per chain link, or a three-bolt fork
            for (int i = 0; i < n; i++)
                fx.arcs.Add(new SwZigzag(9, seed + i * 7919));
            fx.hand = Fx.MakeSprite("XV_SwZapHand", SwSprites.Glow, SwColors.A(color, 0.7f), 18, null);
        }

        internal static void ClearAll()
        {
            // Destroys every live lightning effect in the scene.
            foreach (SwLightningFx b in FindObjectsOfType<SwLightningFx>())
                if (b != null) Destroy(b.gameObject);
        }
        private readonly List<Player> targets = new List<Player>();
        private readonly List<SwZigzag> arcs = new List<SwZigzag>();
        private Player caster;
        private Vector2 aim;
        private float life, age;
        private float jitter;
        private Color color;
        private SpriteRenderer hand;

        void Update()
        {
            this.age += Time.deltaTime;
            // The effect ends the moment the caster is gone or dead, or when its lifetime runs
            // out.
            if (this.caster == null || this.caster.data == null || this.caster.data.dead || this.age >= this.life)
            { Destroy(this.gameObject); return; }

            // Bolts are redrawn only every 0.045 s and keep their last shape in between, which
            // gives the jagged flicker.
            this.jitter -= Time.deltaTime;
            if (this.jitter > 0f) return;
            this.jitter = 0.045f;   // ~22 jolts a second

            float sc = SwAim.Scale(this.caster);
            Vector2 o = this.caster.transform.position;
            // Fades out over the final 0.12 s. For example, with 0.06 s left, die is 0.5.
            float die = Mathf.Clamp01((this.life - this.age) / 0.12f);
            // Brightness varies randomly between 75% and 100% of the fade value.
            float flick = die * (0.75f + 0.25f * UnityEngine.Random.value);

            if (this.targets.Count == 0)
            {
                // Nothing in reach - a ragged bolt forking forward.
                Vector2 hp0 = o + this.aim * 0.6f * sc;
                this.hand.transform.position = new Vector3(hp0.x, hp0.y, 0f);
                this.hand.transform.localScale = Vector3.one * 1.2f * sc;
                this.hand.color = SwColors.A(this.color, 0.6f * die);
                for (int i = 0; i < this.arcs.Count; i++)
                {
                    // With the three fork arcs, i−1 spreads them at −24°, 0° and +24° off aim,
                    // each jittered by up to 8°.
                    Vector2 d = SwAim.Rotate(this.aim, (i - 1) * 24f + UnityEngine.Random.Range(-8f, 8f));
                    float far = Technique.CastTerrain(hp0, d, 5.5f, out Vector2 nHit);
                    // Each branch stops at the first terrain along it.
                    this.arcs[i].Draw(hp0, hp0 + d * far, 0.45f, 0.07f, this.color, flick);
                    // A flash marks the terrain only when a branch stopped short of its 5.5
                    // maximum.
                    if (far < 5.4f) Fx.Flash(hp0 + d * far, 0.8f, SwColors.A(this.color, 0.6f), 0.08f);
                }
                return;
            }

            // If the first target has been destroyed, the bolt aims at a point 4 units along the
            // cast aim.
            Vector2 t0 = this.targets[0] != null ? (Vector2)this.targets[0].transform.position : o + this.aim * 4f;
            Vector2 away = t0 - o;
            // This falls back to the aim when the target sits on the caster, avoiding normalizing
            // a near-zero vector.
            Vector2 dir0 = away.sqrMagnitude > 0.001f ? away.normalized : this.aim;

            Vector2 hp = o + dir0 * 0.6f * sc;
            this.hand.transform.position = new Vector3(hp.x, hp.y, 0f);
            this.hand.transform.localScale = Vector3.one * 1.3f * sc;
            this.hand.color = SwColors.A(this.color, 0.7f * die);
            this.arcs[0].Draw(hp, t0, 0.7f, 0.09f, this.color, flick);
            this.arcs[1].Draw(hp, t0, 1.0f, 0.05f, this.color, flick * 0.8f);
            Fx.Flash(t0, 1.6f, SwColors.A(this.color, 0.55f * die), 0.08f);
            // Sparks fly on about half of the redraws.
            if (UnityEngine.Random.value < 0.5f)
                Fx.Sparks(t0, -dir0, spread: 160f, count: 3, speedMin: 3f, speedMax: 9f,
                          color: Color.Lerp(this.color, Color.white, 0.5f), life: 0.09f);

            // The chain proper - between the actual entities, so the arcs move with them.
            for (int t = 1; t < this.targets.Count && (t + 1) < this.arcs.Count; t++)
            {
                Player a = this.targets[t - 1], b = this.targets[t];
                // A link is hidden while either of its players is missing or the far one is dead.
                if (a == null || b == null || b.data == null || b.data.dead) { this.arcs[t + 1].Hide(); continue; }
                Vector2 pb = b.transform.position;
                this.arcs[t + 1].Draw(a.transform.position, pb, 0.6f, 0.07f, this.color, flick);
                Fx.Flash(pb, 1.3f, SwColors.A(this.color, 0.5f * die), 0.08f);
            }
        }

        void OnDestroy()
        {
            foreach (SwZigzag z in this.arcs) z.Destroy();
            if (this.hand != null) Destroy(this.hand.gameObject);
        }
    }
}
