/*
 * Tracks Force Choke holds. The SwHold RPC runs on every client: it keeps the latest end time per
 * target id, restarts the caster's choke cooldown and shows one SwHoldFx per target. On the
 * target's own client it also records the PlayerVelocity in LocalHeld and extends a SwHeldLock,
 * which keeps input stunned each frame until the hold ends and then restores it. IsHeld and
 * HoldsVelocity answer queries against the current time. Release and ClearAll undo all three.
 */
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.StarWars
{
    public static class SwHeld
    {
        /// <summary>
        /// Target playerID mapped to the Time.time when the hold ends. Expired entries stay in the
        /// map, and IsHeld compares them with the current time.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, float> Until = new System.Collections.Generic.Dictionary<int, float>();
        /// <summary>
        /// Filled only on the held player's own client.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<PlayerVelocity, float> LocalHeld =
            new System.Collections.Generic.Dictionary<PlayerVelocity, float>();

        internal static bool IsHeld(Player p)
        {
            float until;
            return p != null && Until.TryGetValue(p.playerID, out until) && Time.time < until;
        }

        // Whether this local PlayerVelocity is still held; expired entries are dropped.
        internal static bool HoldsVelocity(PlayerVelocity pv)
        {
            float until;
            if (pv == null || !LocalHeld.TryGetValue(pv, out until)) return false;
            if (Time.time < until) return true;
            // Expired entries are dropped lazily, the first time one is queried after it expires.
            LocalHeld.Remove(pv);
            return false;
        }

        // Force Choke: holds the target in place and shows the hold on every client.
        [UnboundRPC]
        public static void SwHold(int targetID, int casterID, float seconds)
        {
            var target = Util.Players.ById(targetID);
            var caster = Util.Players.ById(casterID);
            if (target == null || target.data == null || target.data.dead) return;

            float until = Time.time + seconds;
            float prev;
            // Holds only ever get longer. Example: a hold until 12 followed by a new one until 10
            // stays at 12.
            if (!Until.TryGetValue(targetID, out prev) || prev < until) Until[targetID] = until;

            // Restart the caster's Force Choke cooldown.
            var choke = caster != null ? caster.GetComponent<SwForceChokeEffect>() : null;
            // The cooldown restarts on every client, so each client's gauge for the caster agrees.
            if (choke != null) choke.readyAt = Time.time + SwForceChokeEffect.CooldownFor(caster);

            var color = SwColors.HoldOf(caster);
            SwHoldFx.Show(target, caster, seconds, color);
            if (Util.Players.IsLocal(target.data))
            {
                // Same longest-wins rule as Until.
                if (target.data.playerVel != null) LocalHeld[target.data.playerVel] = LocalHeld.TryGetValue(target.data.playerVel, out prev) ? Mathf.Max(prev, until) : until;

                (target.GetComponent<SwHeldLock>() ?? target.gameObject.AddComponent<SwHeldLock>()).Hold(until);

                SwLog.Once("held", $"Held in place by Force Choke for {seconds:0.0}s.");
            }

            Util.Sfx.Play("sw_hold", 0.8f, Random.Range(0.95f, 1.05f));
        }

        /// <summary>
        /// Clears the shared end time, the local velocity entry and the input lock.
        /// </summary>
        internal static void Release(Player p)
        {
            if (p == null) return;
            Until.Remove(p.playerID);
            if (p.data != null && p.data.playerVel != null) LocalHeld.Remove(p.data.playerVel);
            var l = p.GetComponent<SwHeldLock>();
            if (l != null) l.Release();
        }

        internal static void ClearAll()
        {
            Until.Clear();
            LocalHeld.Clear();
            foreach (var l in Object.FindObjectsOfType<SwHeldLock>()) if (l != null) l.Release();
            SwHoldFx.ClearAll();
        }
    }

    public class SwHeldLock : MonoBehaviour
    {
        /// <summary>
        /// Lets Apply ignore players that are not local.
        /// </summary>
        CharacterData data;
        float until;
        /// <summary>
        /// Records whether this lock set stunnedInput, so it only restores input it changed itself.
        /// </summary>
        bool applied;

        void Awake() { data = GetComponent<CharacterData>(); }

        /// <summary>
        /// Keeps the later end time, re-enables Update and stuns input at once.
        /// </summary>
        internal void Hold(float t) { until = Mathf.Max(until, t); enabled = true; Apply(); }

        /// <summary>
        /// Ending the hold and applying right away restores input that same frame.
        /// </summary>
        internal void Release() { until = 0f; Apply(); }

        void Update() { Apply(); }

        void Apply()
        {
            // Only the held player's own client changes its input.
            if (data == null || data.input == null || !Util.Players.IsLocal(data)) return;
            if (Time.time < until && !data.dead)
            {
                data.input.stunnedInput = true;
                applied = true;
                return;
            }
            if (applied)
            {
                // Restores the real stun state rather than false, so a separate stun keeps its
                // effect.
                data.input.stunnedInput = data.isStunned;
                applied = false;
                // Releases the velocity hold together with the input.
                if (data.playerVel != null) SwHeld.LocalHeld.Remove(data.playerVel);
            }
        }

        void OnDisable()
        {
            until = 0f;
            if (applied && data != null && data.input != null)
            {
                data.input.stunnedInput = data.isStunned;
                applied = false;
            }
            // LocalHeld is cleared even when input was never changed.
            if (data != null && data.playerVel != null) SwHeld.LocalHeld.Remove(data.playerVel);
        }
    }

    // Force Choke presentation: a glow and spinning rings around the victim while the hold lasts.
    public class SwHoldFx : MonoBehaviour
    {
        /// <summary>
        /// At most one effect per player id; Show replaces any older one.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, SwHoldFx> ByPlayer =
            new System.Collections.Generic.Dictionary<int, SwHoldFx>();

        Player target;
        Color color;
        float life;
        float age;
        float moteTimer;
        SpriteRenderer glow;
        readonly System.Collections.Generic.List<SpriteRenderer> rings = new System.Collections.Generic.List<SpriteRenderer>();

        internal static void Show(Player t, Player caster, float seconds, Color color)
        {
            SwHoldFx old;
            if (ByPlayer.TryGetValue(t.playerID, out old) && old != null) Destroy(old.gameObject);

            var o = new GameObject("XV_SwHold");
            var fx = o.AddComponent<SwHoldFx>();
            fx.target = t;
            fx.color = color;
            fx.life = seconds;
            // Glow and rings are children of o, so destroying o removes them. They start clear
            // until Update colors them.
            fx.glow = Core.Fx.MakeSprite("XV_SwHoldGlow", SwSprites.Glow, Color.clear, 13, o.transform);
            for (int i = 0; i < 3; i++)
                fx.rings.Add(Core.Fx.MakeSprite("XV_SwHoldRing", SwSprites.Ring, Color.clear, 20 + i, o.transform));
            ByPlayer[t.playerID] = fx;

            if (caster != null && Core.BodyVisibility.Visible(caster))
                Core.Fx.Beam(caster.transform.position, t.transform.position, 0.25f, SwColors.A(color, 0.35f), 0.3f);
            Core.Fx.Ring(t.transform.position, 3.2f, 1.2f, SwColors.A(color, 0.9f), 0.25f);
        }

        internal static void ClearAll()
        {
            foreach (var f in new System.Collections.Generic.List<SwHoldFx>(ByPlayer.Values))
                if (f != null) Destroy(f.gameObject);
            ByPlayer.Clear();
        }

        void Update()
        {
            age += Time.deltaTime;
            // Death, deactivation, a lost target or the end of the hold removes the effect.
            if (target == null || target.data == null || target.data.dead || !target.gameObject.activeInHierarchy || age >= life)
            { Destroy(gameObject); return; }

            // While the target is invisible the sprites hide, but age keeps running, so the effect
            // still ends on time.
            bool vis = Core.BodyVisibility.Visible(target);
            glow.enabled = vis;
            foreach (var r in rings) r.enabled = vis;
            if (!vis) return;

            float s = SwAim.Scale(target);
            Vector2 p = target.transform.position;
            transform.position = new Vector3(p.x, p.y, 0f);

            // Fades in over 0.15 seconds and out over the last 0.2. Example: life 2 at age 1.9
            // gives a tail of 0.5.
            float fade = Mathf.Clamp01(age / 0.15f);
            float tail = Mathf.Clamp01((life - age) / 0.2f);

            float g = 2.8f * s * (1f + 0.08f * Mathf.Sin(age * 14f));
            glow.transform.localScale = new Vector3(g, g, 1f);
            glow.color = SwColors.A(color, 0.3f * tail * fade);

            for (int i = 0; i < rings.Count; i++)
            {
                var rg = rings[i];
                // The three rings start 60 degrees apart and turn at 90, 125 and 160 degrees per
                // second.
                float rot = 25f + i * 60f + age * (90f + i * 35f);
                // Flattens the rings to height ratios of 0.35, 0.45 and 0.55 so they look tilted.
                float squash = 0.35f + 0.1f * i;
                // During the fade-in the rings close in from 3.2 to 1.9, 1.78 and 1.66, all scaled
                // by body size.
                float r = s * Mathf.Lerp(3.2f, 1.9f - i * 0.12f, fade) * (1f + 0.05f * Mathf.Sin(age * 20f + i));
                rg.transform.localRotation = Quaternion.Euler(0f, 0f, rot);
                rg.transform.localScale = new Vector3(r, r * squash, 1f);
                rg.color = SwColors.A(Color.Lerp(color, Color.white, 0.25f * i), 0.85f * tail);
            }

            // Shed wisps rising off the victim while choked.
            moteTimer -= Time.deltaTime;
            if (moteTimer <= 0f)
            {
                // Emits at most one wisp per frame, about every 0.06 seconds.
                moteTimer = 0.06f;
                Core.Fx.Spark(p + Random.insideUnitCircle * 0.9f * s, Vector2.up * Random.Range(1f, 3f), 0.1f,
                    SwColors.A(color, 0.9f), 0.4f, 17);
            }
        }

        void OnDestroy()
        {
            SwHoldFx cur;
            // Show may already have stored a newer effect for this player, so only its own entry
            // is removed.
            if (target != null && ByPlayer.TryGetValue(target.playerID, out cur) && cur == this)
                ByPlayer.Remove(target.playerID);
        }
    }
}
