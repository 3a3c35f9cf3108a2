/*
 * Lets a player block to start a timed dodge and a full-circle stop field, with a cooldown and a
 * floating ready marker. OnBlock runs only on the owning client: it checks the cooldown, works out
 * a duration and radius, and applies the effect locally. It then sends the same RPC to every other
 * client. The RPC restarts the owner's cooldown on each client, opens the dodge window, raises the
 * stop field and draws the visuals. Update reads readyAt every frame to show or hide the marker,
 * and ClearAll resets readyAt everywhere.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;

namespace CrossverseCards.Sections.Matrix
{
    /// <summary>Bullet time - block to dodge while a stop field around you freezes nearby bullets.</summary>
    public class MxBulletTime : BlockTechnique
    {
        /// <summary>
        /// Time.time at which the technique can fire again; the default 0 means it is ready at
        /// once.
        /// </summary>
        private float readyAt;
        /// <summary>
        /// Ready marker, created on first use by ShowChip and destroyed together with this
        /// component.
        /// </summary>
        private SpriteRenderer chip;

        protected override void Started()
        {
            MxMover.For(player);
        }

        // Makes every bullet time ready again.
        internal static void ClearAll()
        {
            // Setting readyAt to zero makes Time.time >= readyAt true, so every instance in the
            // scene is ready on the next check.
            foreach (MxBulletTime bt in FindObjectsOfType<MxBulletTime>()) { bt.readyAt = 0f; }
        }

        /// <summary>
        /// The 0.5 s floor keeps a zero or negative config value from allowing back-to-back
        /// activations.
        /// </summary>
        private static float Cooldown { get { return Mathf.Max(0.5f, MxConfig.BtCooldown.Value); } }

        protected override void OnBlock()
        {
            // Only the local owner starts the effect; other clients receive it through the RPC.
            if (!IsLocal || !Alive || Time.time < readyAt) { return; }
            // Uses the longer of the configured time and the dodge duration, then clamps it; with
            // config 2 and dodge 5 the result is 5, which clamps to 4.
            float seconds = Mathf.Clamp(Mathf.Max(MxConfig.BtSeconds.Value, MxDodge.DurationFor(player)), 0.3f, 4f);
            // The radius is at least 1, or 85% of the stop radius if that is larger; with config 3
            // and stop radius 5 it is max(3, 4.25) = 4.25.
            float radius = Mathf.Max(Mathf.Max(1f, MxConfig.BtRadius.Value), MxStop.RadiusFor(player) * 0.85f);
            readyAt = Time.time + Cooldown;
            // The effect is applied here directly and RPC_Others skips this client, so it runs
            // once on each client.
            RPCA_MxBulletTime(player.playerID, seconds, radius);
            if (Util.Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(MxBulletTime), nameof(RPCA_MxBulletTime), new object[] { player.playerID, seconds, radius });
            }
            // The lean-and-hover movement starts only on the activating client.
            MxDodge.LeanAndHover(player, data, AimOwner(), seconds);
            MxLog.First("bullettime", string.Format("Bullet Time fired for the first time ({0:0.0}s, radius {1:0.0}).", seconds, radius));
        }

        [UnboundRPC]
        public static void RPCA_MxBulletTime(int playerID, float seconds, float radius)
        {
            Player player = Util.Players.ById(playerID);
            // A missing or dead player gets nothing, and their cooldown is not restarted.
            if (player == null || player.data == null || player.data.dead) { return; }
            MxBulletTime owner = player.GetComponent<MxBulletTime>();
            // Keeps every client's copy on the same cooldown, so the ready marker hides
            // everywhere.
            if (owner != null) { owner.readyAt = Time.time + Cooldown; }
            if (player.GetComponent<MxDodge>() != null)
            {
                MxDodge.RPCA_MxDodge(playerID, seconds);
            }
            else
            {
                // No dodge card: still open the shared dodge window.
                MxDodge.Until[playerID] = Time.time + seconds;
            }
            // The 360 value makes the field a full circle around the player.
            MxStopField.Raise(player, Vector2.up, seconds, radius, 360f, true);
            if (CrossverseCards.Core.BodyVisibility.Visible(player))
            {
                Vector2 pos = player.transform.position;
                MxFx.Ripple(pos, radius * 1.6f, MxColors.A(MxColors.Pale, 0.9f), 0.45f);
                Fx.Flash(pos, radius, MxColors.A(MxColors.Green, 0.45f), 0.3f);
            }
        }

        private void Update()
        {
            // The marker shows only while the player is alive, off cooldown and visible.
            ShowChip(Alive && Time.time >= readyAt && CrossverseCards.Core.BodyVisibility.Visible(player));
        }

        private void ShowChip(bool on)
        {
            if (!on)
            {
                if (chip != null) { chip.enabled = false; }
                return;
            }
            if (chip == null)
            {
                chip = Fx.MakeSprite("XV_MxBulletTimeChip", MxSprites.Halt, Color.white, 28, null);
            }
            chip.enabled = true;
            // Scaling by the player's world scale keeps the marker's offset and size in proportion
            // to the body; the sine adds a 0.05-unit bob.
            float mag = Mathf.Abs(transform.lossyScale.x);
            chip.transform.position = transform.position + new Vector3(0f, 1.25f * mag + 0.05f * Mathf.Sin(Time.time * 3f), 0f);
            float size = 0.42f * mag;
            chip.transform.localScale = new Vector3(size, size, 1f);
            // The alpha pulses between 0.5 and 0.9.
            chip.color = MxColors.A(MxColors.Pale, 0.7f + 0.2f * Mathf.Sin(Time.time * 5f));
        }

        private void OnDisable()
        {
            // Hides the marker while the component is disabled, because Update no longer runs to
            // hide it.
            if (chip != null) { chip.enabled = false; }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The marker is a separate object, so it is destroyed explicitly.
            if (chip != null) { Destroy(chip.gameObject); }
        }
    }
}
