/*
 * Base for fusion effect components. Each registers with CxRegistry from Awake until destroyed and
 * caches whether its player owns the fusion. It offers a cooldown timer and, when UsesBlock is
 * true, forwards block events to OnBlock.
 */
using System;
using UnityEngine;
using CrossverseCards.Core;

namespace CrossverseCards.Sections.Crossover
{
    /// <summary>Base for a component added by a Crossover Fusion card. Active while the fusion is owned.</summary>
    public abstract class CxFusionEffect : Technique
    {
        internal float readyAt;
        private float nextOwnCheck;
        private bool owns;
        private Block block;
        private float lastBlock = -10f;

        internal abstract CxFusion Fusion { get; }

        protected virtual bool UsesBlock => false;

        protected override void Awake()
        {
            base.Awake();
            CxRegistry.Add(this);
        }

        protected virtual void Start()
        {
            // Subscribes in Start when UsesBlock is true; OnDestroy unsubscribes.
            if (UsesBlock)
            {
                block = data != null ? data.block : null;
                if (block != null) block.BlockAction += HandleBlock;
            }
        }

        protected virtual void OnDestroy()
        {
            if (block != null) block.BlockAction -= HandleBlock;
            CxRegistry.Remove(this);
        }

        protected bool Fused
        {
            get
            {
                // Ownership is rechecked at most every 0.5 seconds of unscaled time, and the
                // cached answer is returned in between.
                if (Time.unscaledTime >= nextOwnCheck)
                {
                    nextOwnCheck = Time.unscaledTime + 0.5f;
                    owns = CxOwn.Fused(player, Fusion);
                }
                return owns;
            }
        }

        protected bool Ready => Time.time >= readyAt;

        /// <summary>
        /// Cooldowns last at least 0.2 seconds.
        /// </summary>
        protected void StartCooldown(float seconds) { readyAt = Time.time + Mathf.Max(0.2f, seconds); }

        internal virtual void ResetForPoint() { readyAt = 0f; }

        private void HandleBlock(BlockTrigger.BlockTriggerType trigger)
        {
            try
            {
                if (data == null || player == null) return;
                // Block events within 0.1 seconds of the last one are ignored, and lastBlock
                // updates even when not fused.
                if (Time.time - lastBlock < 0.1f) return;
                lastBlock = Time.time;
                if (!Fused) return;
                OnBlock();
            }
            catch (Exception ex) { CxLog.Warn(GetType().Name + " block", ex); }
        }

        protected virtual void OnBlock() { }

        internal float Scale() { return CxNet.Scale(player); }
    }
}
