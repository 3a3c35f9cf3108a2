/*
 * Base class for the boon components that sit on a player object: it caches that object's Player
 * and CharacterData, and keeps every live boon in a static list so ResetAll can reset each one
 * between rounds. The copy count is read by card Title and cached, so hot paths can read Copies
 * cheaply. After a card is removed, Update checks the count later and destroys the component once
 * no copy is left; otherwise it runs the subclass Tick each frame.
 */
using System.Collections.Generic;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Shared base for every boon: copy counting, per-round reset and a per-frame Tick.
    public abstract class HzBoonBase : MonoBehaviour
    {
        protected Player player;
        protected CharacterData data;
        protected abstract string Title { get; }

        protected virtual void Awake()
        {
            player = GetComponent<Player>();
            data = GetComponent<CharacterData>();
            // Registration here pairs with the removal in OnDestroy, so the static list only holds
            // live components.
            All.Add(this);
        }

        protected virtual void OnDestroy() => All.Remove(this);

        protected bool IsLocal => Players.IsLocal(data);
        protected bool Alive => data != null && !data.dead && data.isPlaying;
        internal Player Owner => player;

        // The copy count is re-read at most every quarter second.
        internal int Copies
        {
            get
            {
                // The initial copiesAt of -1 makes the first read count at once. Until then the
                // cached value of 1 stands.
                if (Time.unscaledTime >= copiesAt)
                {
                    copiesAt = Time.unscaledTime + 0.25f;
                    copies = HzCfg.Cap(HzCards.Count(player, Title));
                }
                return copies;
            }
        }

        internal void CardAdded()
        {
            // Clearing recheckAt cancels a pending removal check, so a card removed and re-added
            // within 0.25s keeps the boon.
            recheckAt = -1f;
            copiesAt = -1f;
        }

        // After a removal the boon checks again shortly and goes away when no copy is left.
        internal void CardRemoved()
        {
            copiesAt = -1f;
            recheckAt = Time.unscaledTime + 0.25f;
        }

        private void Update()
        {
            if (recheckAt > 0f && Time.unscaledTime >= recheckAt)
            {
                recheckAt = -1f;
                // When the count is still zero, the component is destroyed and Tick is skipped for
                // that frame.
                if (HzCards.Count(player, Title) <= 0)
                {
                    Destroy(this);
                    return;
                }
            }
            try
            {
                // Exceptions from Tick are logged and swallowed, so one failing boon does not stop
                // the others or the removal check.
                Tick();
            }
            catch (System.Exception e)
            {
                HzLog.Warn(GetType().Name + " tick", e);
            }
        }

        protected virtual void Tick() { }

        internal virtual void ResetRound() { }

        internal static void ResetAll()
        {
            // The loop runs over a snapshot array, so a reset that destroys a boon cannot change
            // the list while it is being walked. The null check skips components that Unity has
            // already destroyed.
            foreach (var boon in All.ToArray())
            {
                if (boon == null) continue;
                try
                {
                    boon.ResetRound();
                }
                catch (System.Exception e)
                {
                    HzLog.Warn(boon.GetType().Name + " reset", e);
                }
            }
        }

        protected bool Has<T>() where T : Component => player != null && player.GetComponent<T>() != null;

        private int copies = 1;
        private float copiesAt = -1f;
        private float recheckAt = -1f;
        private static readonly List<HzBoonBase> All = new List<HzBoonBase>();

        // Lets each target through at most once per given number of seconds.
        protected sealed class PerTarget
        {
            internal bool Ready(Player p, float seconds)
            {
                if (p == null) return false;
                // A call that is turned away does not push the deadline out. With seconds 0.2: a
                // call at 1.0 passes, at 1.1 fails, and at 1.2 passes again. This uses scaled
                // Time.time, while Copies uses unscaled time.
                if (next.TryGetValue(p.playerID, out var until) && Time.time < until) return false;
                // A negative seconds value is clamped to 0, which lets every hit through.
                next[p.playerID] = Time.time + Mathf.Max(0f, seconds);
                return true;
            }

            internal void Clear() => next.Clear();

            private readonly Dictionary<int, float> next = new Dictionary<int, float>();
        }
    }
}
