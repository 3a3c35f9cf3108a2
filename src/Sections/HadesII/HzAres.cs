/*
 * Listens for the owning character's blocks and, on the local live player, hurls a damaging rift
 * along the aim, placed just short of any terrain in the way. Start hooks BlockAction and
 * OnDestroy unhooks it. Dps is recomputed on every read from config, copy count and player scale.
 */
using System;
using UnityEngine;
using CrossverseCards.Core;

namespace CrossverseCards.Sections.HadesII
{
    /// <summary>Blade Rift: each block hurls a damaging rift along the aim, stopped short of terrain.</summary>
    public class HzAres : HzBoonBase
    {
        private Block block;
        /// <summary>
        /// Starts at -9 so the first block can never fall inside the 0.1 s debounce window.
        /// </summary>
        private float lastBlock = -9f;

        protected override string Title { get { return "Blade Rift"; } }

        internal float Dps
        {
            get { return Mathf.Max(0f, HzCfg.AresDps.Value) * Copies * HzBoon.Scale(player); }
        }

        private void Start()
        {
            block = data != null ? data.block : null;
            if (block != null) block.BlockAction += OnBlock;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (block != null) block.BlockAction -= OnBlock;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            try
            {
                // One rift per block, even when several triggers fire together.
                if (Time.time - lastBlock < 0.1f) return;
                lastBlock = Time.time;
                // The stamp is set before this check, so repeat triggers are swallowed on every
                // client, but only the local, alive owner spawns a rift.
                if (!IsLocal || !Alive) return;

                Vector2 from = player.transform.position;
                Vector2 aim = HzBoon.Aim(data);
                float range = Mathf.Max(0f, HzCfg.AresRange.Value);
                Vector2 normal;
                // Pulls the rift 0.6 units back from the terrain and floors it at zero. If
                // CastTerrain reports 5, the rift sits 4.4 along the aim; anything under 0.6 puts
                // it on the player.
                float dist = Mathf.Max(0f, Technique.CastTerrain(from, aim, range, out normal) - 0.6f);
                Vector2 at = from + aim * dist;
                // The radius is floored at 0.5 before the size multiplier is applied.
                float radius = Mathf.Max(0.5f, HzCfg.AresRadius.Value) * HzBoon.Size(player);
                float seconds = Mathf.Max(0.2f, HzCfg.AresSeconds.Value);
                HzRift.Spawn(player, at, radius, seconds, Dps);
                HzLog.Once("ares", string.Format("Blade Rift hurled its first rift ({0:0}/s, radius {1:0.#}).", Dps, radius));
            }
            catch (Exception e) { HzLog.Warn("Blade Rift block", e); }
        }
    }
}
