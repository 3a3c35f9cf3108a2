/*
 * Three fusion effects that protect their player. The adapt effect counts hits and summed damage
 * per attacker ID. Every few hits it heals part of that damage and can arm a ward, which the next
 * ConsumeWard call for that attacker spends to cancel one hit. The Aias effect raises a petal ring
 * on every client through an RPC when its owner blocks. Each ring erases enemy bullets that touch
 * a petal, and on the owner's client a broken petal fires a disc through a second RPC. The Senzu
 * effect samples health on the owning client and sets off a damaging nova on a sharp heal from low
 * health or after surviving a lethal hit.
 */
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    /// <summary>
    /// Defensive techniques:
    ///  - Adaptation Factor: every few hits from one attacker, the wheel turns and heals.
    ///  - Vibranium Aias: block raises a petal ring — petals break the first projectile they touch.
    ///  - Golden Senzu: adrenaline bean — massive heals, survive the killing blow, free block.
    /// </summary>
    public class CxAdaptEffect : CxFusionEffect
    {
        internal override CxFusion Fusion => CxFusions.Adapt;

        /// <summary>
        /// Both maps are keyed by attacker playerID and hold the hit count and damage total since
        /// that attacker last turned the wheel.
        /// </summary>
        private readonly Dictionary<int, int>   hits  = new Dictionary<int, int>();
        private readonly Dictionary<int, float> taken = new Dictionary<int, float>();
        /// <summary>Attackers whose next hit is shrugged off.</summary>
        private readonly HashSet<int> ward = new HashSet<int>();

        internal void OnHitBy(Player attacker, float damage)
        {
            // Hits taken while unfused or dead do not count toward the cycle at all.
            if (attacker == null || data == null || data.dead || !Fused) return;
            int ap = attacker.playerID;

            int count;
            // TryGetValue leaves count and sum at 0 for a new attacker, so the first hit starts a
            // fresh cycle.
            hits.TryGetValue(ap, out count);
            float sum;
            taken.TryGetValue(ap, out sum);
            count += 1;
            sum += damage;

            // A config value of 0 or below becomes 1, so the wheel then turns on every hit.
            int every = Mathf.Max(1, CxCfg.AfHits.Value);
            // With AfHits at 3, hits one and two only store their progress, and the third falls
            // through to turn the wheel.
            if (count < every) { hits[ap] = count; taken[ap] = sum; return; }

            // Both totals are reset before healing, so the next cycle starts at zero even if
            // healing throws.
            hits[ap] = 0;
            taken[ap] = 0f;

            // AfHeal is clamped to 0–2 of the damage summed over the cycle. For example, three
            // hits of 20 with AfHeal 0.5 heal 30.
            float heal = sum * Mathf.Clamp(CxCfg.AfHeal.Value, 0f, 2f);
            CxNet.HealLocal(player, heal);
            // The ward set holds each attacker at most once, so several turns before that attacker
            // hits again still cancel only one hit.
            if (CxCfg.AfWard.Value) ward.Add(ap);

            Vector2 at = (Vector2)transform.position + Vector2.up * 1.6f;
            // Only the visuals depend on body visibility; the sound and log entry play either way.
            if (BodyVisibility.Visible(player))
            {
                Fx.Spinner(CxSprites.Wheel, at, 1.5f, CxColors.Wheel, 0.7f, 360f, 16);
                Fx.Flash(transform.position, 3f, CxColors.A(CxColors.Heal, 0.7f), 0.25f);
                Fx.Sparks(transform.position, Vector2.up, 120f, 10, 3f, 8f, CxColors.Heal, 0.5f, 0.12f);
            }
            Sfx.Play("cx_wheel", 0.85f, 1f, 0f);
            CxLog.Once("adapt", $"Adaptation Factor turned (healed {heal:0}).");
        }

        // True means "cancel this hit".
        internal bool ConsumeWard(Player attacker)
        {
            // Remove both tests for and spends the ward, so each armed ward cancels exactly one
            // hit.
            if (attacker == null || !ward.Remove(attacker.playerID)) return false;
            if (BodyVisibility.Visible(player))
            {
                Fx.Ring(transform.position, 0.8f, 3.2f, CxColors.Wheel, 0.3f);
                Fx.Spinner(CxSprites.Wheel, (Vector2)transform.position + Vector2.up * 1.6f, 1.2f,
                           CxColors.A(CxColors.Wheel, 0.8f), 0.4f, -540f, 16);
            }
            Sfx.Play("cx_ward", 0.8f, 1f, 0f);
            CxLog.Once("adapt_ward", "Adaptation Factor shrugged off a hit.");
            return true;
        }

        /// <summary>
        /// Counts, sums and wards are cleared each point so progress never carries into the next
        /// point.
        /// </summary>
        internal override void ResetForPoint()
        {
            base.ResetForPoint();
            hits.Clear();
            taken.Clear();
            ward.Clear();
        }
    }

    public class CxAiasEffect : CxFusionEffect
    {
        internal override CxFusion Fusion => CxFusions.Aias;
        protected override bool UsesBlock => true;

        protected override void OnBlock()
        {
            // Only the owning client, while alive and off cooldown, raises the ring; the cooldown
            // starts before the raise.
            if (!IsLocal || !Alive || !Ready) return;
            StartCooldown(CxCfg.VaCooldown.Value);
            // The ring is spawned locally by a direct call and on other clients by the RPC, so
            // each client simulates its own copy.
            CxVaRaise(player.playerID);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(CxAiasEffect), nameof(CxVaRaise), player.playerID);
            CxLog.Once("aias", "Vibranium Aias raised.");
        }

        // The ring broke one petal on something at |at|: fire the disc back, aimed at the
        // nearest enemy. The local petal's hit decides; the disc itself (rings, sparks,
        // pings) is painted by everyone who sees it.
        internal void OnPetalBroke(Vector2 at)
        {
            if (!IsLocal || player == null) return;
            Vector2 me = transform.position;
            Vector2 away = at - me;
            float dist = away.magnitude;
            // When the break point is away from the player, it is replaced by Technique.Ahead
            // along the same direction and distance; a break at the player's position keeps the
            // point unchanged.
            if (dist > 0.01f) at = Technique.Ahead(me, away / dist, dist);

            // The disc starts from the adjusted point and looks for the nearest player within 35
            // units of it.
            Player target = CxAim.Nearest(player, at, 35f, false);
            // With no target, the disc flies straight outward from the player. A zero offset makes
            // Unity's normalized return a zero vector.
            Vector2 dir = target != null ? ((Vector2)target.transform.position - at).normalized : away.normalized;

            // The same coordinates go to the local call and to the RPC, so every client launches
            // an identical disc.
            CxVaDisc(player.playerID, at.x, at.y, dir.x, dir.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(CxAiasEffect), nameof(CxVaDisc), player.playerID, at.x, at.y, dir.x, dir.y);
        }

        [UnboundRPC]
        public static void CxVaRaise(int playerID)
        {
            Player p = Players.ById(playerID);
            // An unknown ID or a dead player gets no ring.
            if (p == null || p.data == null || p.data.dead) return;
            CxPetalRing.Spawn(p);
            Sfx.Play("cx_petals", 0.85f, 1f, 0f);
        }

        [UnboundRPC]
        public static void CxVaDisc(int playerID, float x, float y, float dx, float dy)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null) return;
            // Only the owner's client deals damage; everyone sees the same shard fly.
            float dmg = Players.IsLocal(p.data) ? Mathf.Max(0f, CxCfg.VaDamage.Value) * CxNet.Scale(p) : 0f;
            CxShard.Spawn(p, new Vector2(x, y), new Vector2(dx, dy),
                          40f, dmg, CxSprites.Disc, CxColors.Steel, 0.8f, -1200f);
            Sfx.Play("cx_ping", 0.7f, UnityEngine.Random.Range(0.95f, 1.1f), 0f);
        }
    }

    // A ring of petals around the player; each petal breaks on the first enemy bullet it meets.
    public class CxPetalRing : MonoBehaviour
    {
        private Player owner;
        private float life;
        private float age;
        private float orbit;      // radius of the ring
        private float petalR;
        private float phase;      // degrees, rotates
        /// <summary>
        /// petals and alive are parallel arrays indexed by petal number.
        /// </summary>
        private SpriteRenderer[] petals;
        private bool[] alive;

        internal static void Spawn(Player p)
        {
            GameObject go = new GameObject("XV_CxPetals");
            CxTransient.Add(go);
            CxPetalRing ring = go.AddComponent<CxPetalRing>();
            ring.owner = p;
            // Lifetime, ring radius and petal radius are clamped to 0.3–6 s, 1–6 units and 0.2–2
            // units.
            ring.life = Mathf.Clamp(CxCfg.VaSeconds.Value, 0.3f, 6f);
            ring.orbit = Mathf.Clamp(CxCfg.VaRadius.Value, 1f, 6f);
            ring.petalR = Mathf.Clamp(CxCfg.VaPetalRadius.Value, 0.2f, 2f);

            // The petal count is clamped to 1–12 so the arrays are never empty.
            int n = Mathf.Clamp(CxCfg.VaPetals.Value, 1, 12);
            ring.petals = new SpriteRenderer[n];
            ring.alive = new bool[n];
            for (int i = 0; i < n; i++)
            {
                ring.petals[i] = CxDraw.Make("VaPetal", CxSprites.Petal, CxColors.Steel, 16);
                ring.petals[i].transform.localScale = new Vector3(ring.petalR * 2f, ring.petalR * 2f, 1f);
                ring.alive[i] = true;
            }

            Fx.Ring(p.transform.position, 0.5f, ring.orbit * 2.4f, CxColors.PetalPink, 0.3f);
            // Placing the petals once at spawn puts them in position before the first Update runs.
            ring.Place();
        }

        private Vector2 PetalAt(int i)
        {
            // Petals are spaced evenly from the rotating phase. For example, four petals at phase
            // 0 sit at 0°, 90°, 180° and 270°.
            float ang = (phase + i * 360f / petals.Length) * Mathf.Deg2Rad;
            return (Vector2)owner.transform.position + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * orbit;
        }

        private void Place()
        {
            bool show = BodyVisibility.Visible(owner);
            // The alpha fades in over the first 0.15 s and out over the last 0.25 s. For example,
            // life 2 and age 1.9 give 0.4.
            float fade = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((life - age) / 0.25f);
            for (int i = 0; i < petals.Length; i++)
            {
                if (petals[i] == null) continue;
                // Broken petals and hidden owners only disable the renderer; positions keep
                // updating.
                petals[i].enabled = alive[i] && show;
                petals[i].transform.position = PetalAt(i);
                petals[i].transform.rotation = Quaternion.Euler(0f, 0f, phase + i * 360f / petals.Length);
                // The lerp factor swings between 0 and 0.6, so the petals shimmer from steel
                // partway toward pink.
                petals[i].color = CxColors.A(Color.Lerp(CxColors.Steel, CxColors.PetalPink,
                            0.3f + 0.3f * Mathf.Sin(age * 8f + i)), fade);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The ring ends when its owner is gone or dead or its time runs out, and OnDestroy
            // then removes the petal objects.
            if (owner == null || owner.data == null || owner.data.dead || age >= life) { Destroy(gameObject); return; }
            // The ring turns at 220 degrees per second.
            phase += 220f * Time.deltaTime;
            Place();

            // Comparing squared distances against the hit radius (petal radius plus 0.15) avoids a
            // square root per bullet.
            float hitR = petalR + 0.15f;
            float hitR2 = hitR * hitR;
            // The bullet list is fetched once per frame and shared by all petals.
            List<Bullets.Entry> bullets = Bullets.All();

            for (int i = 0; i < petals.Length; i++)
            {
                if (!alive[i]) continue;
                Vector2 at = PetalAt(i);
                foreach (Bullets.Entry e in bullets)
                {
                    if (e.Go == null || !Bullets.IsEnemyOf(e, owner)) continue;
                    Vector2 d = (Vector2)e.Go.transform.position - at;
                    if (d.sqrMagnitude > hitR2) continue;

                    // The bullet is erased; the petal is spent.
                    Bullets.Erase(e, CxColors.Steel);
                    // A spent petal is skipped from then on, so each petal erases at most one
                    // bullet in its life.
                    alive[i] = false;
                    Fx.Sparks(at, at - (Vector2)owner.transform.position, 120f, 10, 6f, 16f, CxColors.PetalPink, 0.25f, 0.12f);
                    Fx.Flash(at, 1.8f, CxColors.A(Color.white, 0.9f), 0.12f);

                    // Only the owner's client fires the disc; it is a synced network action.
                    CxAiasEffect eff = owner.GetComponent<CxAiasEffect>();
                    // OnPetalBroke returns at once on clients other than the owner's.
                    if (eff != null) eff.OnPetalBroke(at);
                    break;
                }
            }
        }

        private void OnDestroy()
        {
            if (petals == null) return;
            // Petal renderers live on their own objects, so they must be destroyed along with the
            // ring.
            foreach (SpriteRenderer s in petals) if (s != null) Destroy(s.gameObject);
        }
    }

    public class CxSenzuEffect : CxFusionEffect
    {
        internal override CxFusion Fusion => CxFusions.Senzu;

        // Rolling record of recent health samples for the big-heal trigger.
        private readonly List<Vector2> history = new List<Vector2>(); // (time, health)

        private void Update()
        {
            // Health sampling and the big-heal trigger run only on the owning client.
            if (!IsLocal) return;
            // Clearing the history while dead or unfused keeps old low samples from firing a nova
            // later.
            if (!Alive || !Fused) { history.Clear(); return; }

            float now = Time.time;
            // Max health is floored at 1 so the thresholds stay positive.
            float max = Mathf.Max(1f, data.maxHealth);
            float cur = data.health;
            // Each frame appends a (time, health) pair, and samples older than 0.35 s are then
            // dropped from the front.
            history.Add(new Vector2(now, cur));
            // Keep only the recent window.
            while (history.Count > 0 && now - history[0].x > 0.35f) history.RemoveAt(0);

            // Big heal: current health rose a lot from a low point within the window.
            float min = float.MaxValue;
            // The current sample is in the window, so min is never above cur and rise is at least
            // 0.
            foreach (Vector2 s in history) min = Mathf.Min(min, s.y);
            float rise = cur - min;
            // With max 100, GsBigHeal 0.4 and GsLow 0.3, health going from 20 to 65 within the
            // window gives a rise of 45 ≥ 40 and a low of 20 ≤ 30, so the nova fires.
            if (rise >= Mathf.Clamp01(CxCfg.GsBigHeal.Value) * max
                && min <= Mathf.Clamp01(CxCfg.GsLow.Value) * max
                && Ready)
            {
                Nova("big heal");
            }
        }

        // Called when this player survives a killing blow.
        internal void OnSurvivedLethal()
        {
            if (!IsLocal || !Alive || !Ready || !Fused) return;
            Nova("survived a killing blow");
        }

        private void Nova(string why)
        {
            // Clearing the history stops the same low sample from setting off a second nova.
            StartCooldown(CxCfg.GsCooldown.Value);
            history.Clear();

            Vector2 c = transform.position;
            float radius = Mathf.Max(0.5f, CxCfg.GsRadius.Value);
            // The visuals reach every client through the RPC, but the damage loop below runs only
            // here.
            CxGsNova(player.playerID, c.x, c.y, radius);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(CxSenzuEffect), nameof(CxGsNova), player.playerID, c.x, c.y, radius);

            float dmg = Mathf.Max(0f, CxCfg.GsDamage.Value) * Scale();
            foreach (Player e in CxNet.Enemies(player))
            {
                Vector2 delta = (Vector2)e.transform.position - c;
                float d = delta.magnitude;
                // The reach grows by each target's body radius.
                if (d > radius + Players.Radius(e)) continue;
                // Damage falls from full at the center to 0.6 at the edge. For example, a target
                // at half the radius takes 0.8 of full damage.
                float fall = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(d / radius));
                // A near-zero distance pushes straight up instead of dividing by a tiny length.
                Vector2 n = d > 0.05f ? delta / d : Vector2.up;
                // The knockback points along n tilted 0.4 upward, scaled by GsLaunch floored at 0.
                CxNet.Hit(player, e, n, dmg * fall, (n + Vector2.up * 0.4f).normalized * Mathf.Max(0f, CxCfg.GsLaunch.Value), 0.6f);
            }

            if (CxCfg.GsRefill.Value && data.block != null)
            {
                // A failed block refill is logged, so the nova still finishes and logs.
                try { data.block.ResetCD(false); }
                catch (System.Exception ex) { CxLog.Warn("Golden Senzu block refill", ex); }
            }
            CxLog.Once("senzu", $"Golden Senzu nova ({why}).");
        }

        internal override void ResetForPoint()
        {
            base.ResetForPoint();
            history.Clear();
        }

        [UnboundRPC]
        public static void CxGsNova(int playerID, float x, float y, float r)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null) return;
            Vector2 at = new Vector2(x, y);
            Core.Fx.Flash(at, r * 1.4f, CxColors.A(CxColors.PaleGold, 0.95f), 0.3f);
            Core.Fx.Ring(at, 0.6f, r * 2f, CxColors.Gold, 0.4f);
            Core.Fx.Ring(at, 0.3f, r * 1.5f, CxColors.Senzu, 0.3f);
            Core.Fx.Sparks(at, Vector2.up, 360f, 26, 10f, 26f, CxColors.Gold, 0.45f, 0.16f);
            if (BodyVisibility.Visible(p))
            {
                Core.Fx.Spinner(CxSprites.Bean, at + Vector2.up * 1.8f, 1.1f, Color.white, 0.6f, 200f, 16);
            }
            Sfx.Play("cx_nova", 1f, 1f, 0f);
            Core.Fx.Shake(Vector2.up * 3f);
        }
    }
}
