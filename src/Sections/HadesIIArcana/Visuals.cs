/*
 * Provides arcana sprite lookups with fallback art, plus base classes for arcana passives.
 * ArcTechnique registers each instance in a shared list so ResetAll can reset all of them between
 * rounds. Every half second, starting 1.5 s after Awake, each technique destroys itself once its
 * player holds none of its titles. ArcBlockTechnique subscribes to the player's block event in
 * Start and forwards it to OnBlock, dropping repeats within 0.1 s.
 */
using System;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesIIArcana
{
    // petition images; falls back to flat art if a PNG is missing
    internal static class ArcSprites
    {
        /// <summary>
        /// Each property calls Fx.Sprite again on every access and falls back when that returns
        /// null.
        /// </summary>
        internal static Sprite Crescent => Fx.Sprite("arc_crescent") ?? Visuals.GlowSprite;
        internal static Sprite FullMoon => Fx.Sprite("arc_moon") ?? Visuals.DotSprite;
        internal static Sprite Wolf => Fx.Sprite("arc_wolf") ?? Visuals.GlowSprite;
        internal static Sprite Skull => Fx.Sprite("arc_skull") ?? Visuals.StarSprite;
        internal static Sprite Slash => Fx.Sprite("arc_slash") ?? Visuals.GlowSprite;
        internal static Sprite Cleave => Fx.Sprite("arc_cleave") ?? Fx.RingSprite;
        internal static Sprite Clock => Fx.Sprite("arc_clock") ?? Fx.RingSprite;
        internal static Sprite Eclipse => Fx.Sprite("arc_eclipse") ?? Visuals.DotSprite;
        internal static Sprite Drop => Fx.Sprite("arc_drop") ?? Visuals.DotSprite;
        internal static Sprite Blade => Fx.Sprite("arc_blade") ?? Visuals.StarSprite;
    }

    // passives that remove themselves once their cards are gone
    public abstract class ArcTechnique : Technique
    {
        /// <summary>
        /// Shared by every subclass. Awake adds to it and OnDestroy removes from it.
        /// </summary>
        private static readonly System.Collections.Generic.List<ArcTechnique> All =
            new System.Collections.Generic.List<ArcTechnique>();
        private float nextOwnCheck;
        protected abstract string[] Titles { get; }
        protected override void Awake()
        {
            base.Awake();
            All.Add(this);
            // Uses unscaled time so slow motion does not change the check interval.
            nextOwnCheck = Time.unscaledTime + 1.5f;
        }
        protected virtual void OnDestroy() { All.Remove(this); }
        protected virtual void Update()
        {
            // re-check card ownership every half second
            if (Time.unscaledTime < nextOwnCheck) { return; }
            nextOwnCheck = Time.unscaledTime + 0.5f;
            // The check is skipped while the player is null.
            if (player != null && !Arc.HasAny(player, Titles))
            { UnityEngine.Object.Destroy(this); }
        }
        internal virtual void ResetRound(bool battleStart) { }
        internal static void ResetAll(bool battleStart)
        {
            // Iterates over a copy so changes to the list during the loop cannot break
            // enumeration. Null entries are skipped.
            foreach (var c in All.ToArray())
            {
                if (c == null) { continue; }
                // Each reset is caught separately, so one failing technique does not stop the
                // others.
                try { c.ResetRound(battleStart); }
                catch (Exception e) { ArcLog.Warn(c.GetType().Name + " reset", e); }
            }
        }
    }

    public abstract class ArcBlockTechnique : ArcTechnique
    {
        private Block block;
        private float lastBlock = -10f;
        protected abstract void OnBlock();
        /// <summary>
        /// A subclass that overrides Start must call this, or OnBlock is never raised.
        /// </summary>
        protected virtual void Start()
        {
            block = data != null ? data.block : null;
            if (block != null) { block.BlockAction += HandleBlock; }
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Unsubscribes from the same block that Start captured.
            if (block != null) { block.BlockAction -= HandleBlock; }
        }
        private void HandleBlock(BlockTrigger.BlockTriggerType trigger)
        {
            try
            {
                if (data == null || player == null) { return; }
                // Block events within 0.1 s of the last handled one are dropped, so a burst of
                // triggers runs OnBlock once.
                if (Time.time - lastBlock < 0.1f) { return; }
                lastBlock = Time.time;
                OnBlock();
            }
            catch (Exception e) { ArcLog.Warn(GetType().Name + " block", e); }
        }
    }
}
