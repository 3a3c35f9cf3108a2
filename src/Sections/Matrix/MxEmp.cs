/*
 * Runs a block-triggered pulse. On the owning client, OnBlock works out a radius from the stack
 * count and runs RPCA_MxEmpPulse both locally and, when networked, on the other clients. That RPC
 * sets readyAt, erases bullets inside the circle and draws the burst. OnBlock then tests each
 * enemy against the radius and damages those inside, and RPCA_MxEmpHit caps their block counter,
 * silences them and attaches MxEmpFx. readyAt is the shared state: OnBlock reads it, the pulse RPC
 * writes it, Update reads it to show the ready chip, and ClearAll zeroes it.
 */
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // "Hovercraft EMP" — a Block technique. Blocking with the EMP ready sends out a pulse
    // that erases the bullets around you, damages every foe inside it, pushes back their
    // block cooldown and silences their gun. Extra copies add radius and block-lock and
    // stretch the cooldown. With no foe inside you still pay the cooldown.
    // The pulse and the hit are both broadcast as RPCs.
    public class MxEmp : BlockTechnique
    {
        /// <summary>
        /// Time.time when the next pulse may fire; zero means ready. Only RPCA_MxEmpPulse writes it
        /// during play, on every client, so remote chips stay in step.
        /// </summary>
        private float readyAt;
        private SpriteRenderer chip;

        internal static void ClearAll()
        {
            foreach (var e in Object.FindObjectsOfType<MxEmp>())
                e.readyAt = 0f;
        }

        private static int Copies(Player p)
        {
            return MxStack.Copies(p, "Hovercraft EMP", MxConfig.EmpMax.Value);
        }

        internal static float CooldownFor(Player p)
        {
            int max = MxConfig.EmpMax.Value;
            return Mathf.Max(0.5f, MxConfig.EmpCooldown.Value * MxStack.Pow(p, "Hovercraft EMP", max, MxConfig.EmpStackCd.Value));
        }

        protected override void OnBlock()
        {
            // Non-owners, dead players and a running cooldown return here, so the pulse and hits
            // are broadcast once, by the owner.
            if (!IsLocal || !Alive || Time.time < readyAt)
                return;

            Vector2 center = transform.position;
            int copies = Copies(player);
            // The radius grows by EmpStackRadius per extra copy, a negative stack value counts as
            // zero, and the floor is 0.5. For example, EmpRadius 4, stack 1 and 3 copies give 4 +
            // 1 × 2 = 6.
            float radius = Mathf.Max(0.5f, MxConfig.EmpRadius.Value + Mathf.Max(0f, MxConfig.EmpStackRadius.Value) * (copies - 1));

            // The local client calls it directly and the other clients get it through RPC_Others.
            // Offline, the direct call is the only one.
            RPCA_MxEmpPulse(player.playerID, center.x, center.y, radius);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(MxEmp), nameof(RPCA_MxEmpPulse), player.playerID, center.x, center.y, radius);

            float lockSeconds = Mathf.Max(0f, MxConfig.EmpBlockLock.Value + Mathf.Max(0f, MxConfig.EmpStackLock.Value) * (copies - 1));
            float jamSeconds = Mathf.Max(0f, MxConfig.EmpJam.Value);
            float damage = Mathf.Max(0f, MxConfig.EmpDamage.Value);

            foreach (var foe in MxNet.Enemies(player))
            {
                // A foe counts if its centre is within the pulse radius plus its own body radius.
                // Squared lengths are compared, so no square root is needed.
                Vector2 toFoe = (Vector2)foe.transform.position - center;
                float reach = radius + Players.Radius(foe);
                if (toFoe.sqrMagnitude > reach * reach)
                    continue;

                if (damage > 0f)
                    HitPlayer(foe, toFoe.sqrMagnitude > 0.01f ? toFoe : Vector2.up, damage, 0f, 0.25f);
                RPCA_MxEmpHit(foe.playerID, lockSeconds, jamSeconds);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(MxEmp), nameof(RPCA_MxEmpHit), foe.playerID, lockSeconds, jamSeconds);
                MxLog.First("emp_hit", $"EMP caught an enemy for the first time (block locked {lockSeconds:0.0}s, gun jammed {jamSeconds:0.0}s).");
            }
            MxLog.First("emp", $"EMP fired for the first time (radius {radius:0.0}, {copies} copies).");
        }

        // Every client: start the cooldown clock, clear the bullets, and show it.
        [UnboundRPC]
        public static void RPCA_MxEmpPulse(int playerID, float x, float y, float radius)
        {
            Player p = Players.ById(playerID);
            if (p == null)
                return;
            // Players without an MxEmp component still get the bullet clearing and the visuals;
            // only the cooldown is skipped.
            var self = p.GetComponent<MxEmp>();
            if (self != null)
                self.readyAt = Time.time + CooldownFor(p);

            var center = new Vector2(x, y);
            // Passing the centre as both capsule ends makes the erase area a plain circle of the
            // pulse radius.
            int erased = Bullets.EraseInCapsule(center, center, radius, p, MxColors.A(MxColors.Pale, 0.8f));
            if (erased > 0)
                MxLog.First("emp_bullets", "EMP fizzled enemy bullets for the first time.");

            Sfx.Play("mx_emp", 0.95f, 1f, 0f);
            Fx.Flash(center, radius * 0.8f, MxColors.A(MxColors.Pale, 0.7f), 0.2f);
            Fx.Ring(center, 0.5f, radius * 2f, MxColors.A(MxColors.Pale, 0.95f), 0.35f);
            Fx.Ring(center, 0.3f, radius * 1.7f, MxColors.A(MxColors.Green, 0.8f), 0.45f);
            Fx.Ring(center, 0.2f, radius * 1.2f, MxColors.A(Color.white, 0.6f), 0.3f);
            // Eight arcs, one every 45° with up to ±0.3 rad of jitter, each reaching 60–100% of
            // the radius.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 2f / 8f + Random.Range(-0.3f, 0.3f);
                Vector2 to = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * Random.Range(0.6f, 1.0f);
                MxFx.Arc(center, to, MxColors.A(MxColors.Pale, 0.85f), 0.08f, 0.15f, 5);
            }
            Fx.Shake(Vector2.up * 0.7f);
        }

        // Every client: push back the target's block cooldown and silence their gun.
        [UnboundRPC]
        public static void RPCA_MxEmpHit(int targetID, float lockSeconds, float jamSeconds)
        {
            Player p = Players.ById(targetID);
            if (p == null || p.data == null || p.data.dead)
                return;

            try
            {
                var block = p.data.block;
                // Caps counter at Cooldown() minus the lock, and Min never raises a counter that
                // is already lower. For example, a cooldown of 4 and a lock of 1.5 cap it at 2.5.
                if (block != null && lockSeconds > 0f)
                    block.counter = Mathf.Min(block.counter, block.Cooldown() - lockSeconds);
                if (jamSeconds > 0f && p.data.silenceHandler != null)
                    p.data.silenceHandler.RPCA_AddSilence(jamSeconds);
            }
            catch (System.Exception e) { MxLog.Warn("emp", "EMP hit failed: " + e.Message); }

            // Reuses an existing MxEmpFx so repeated hits extend one effect. This line runs even
            // if the try block above threw.
            var fxc = p.GetComponent<MxEmpFx>() ?? p.gameObject.AddComponent<MxEmpFx>();
            fxc.Refresh(lockSeconds);
        }

        // ---------------------------------------------------------------
        // Cooldown chip.
        // ---------------------------------------------------------------

        private void Update()
        {
            ShowChip(Alive && Time.time >= readyAt && BodyVisibility.Visible(player));
        }

        private void ShowChip(bool on)
        {
            // A pulsing pale ring above the head while the EMP is ready.
            if (!on)
            {
                if (chip != null) chip.enabled = false;
                return;
            }
            if (chip == null)
                chip = Fx.MakeSprite("XV_MxEmpChip", Fx.RingSprite, Color.white, 28);
            chip.enabled = true;
            float scale = Mathf.Abs(transform.lossyScale.x);
            chip.transform.position = transform.position + new Vector3(-0.75f * scale, 1.05f * scale, 0f);
            // Repeat(time × 1.5, 1) is a sawtooth that restarts every 2/3 s. Over each cycle the
            // size grows by up to 15% while alpha falls from 0.8 to 0.4, then both snap back.
            float s = 0.32f * scale * (1f + 0.15f * Mathf.Repeat(Time.time * 1.5f, 1f));
            chip.transform.localScale = new Vector3(s, s, 1f);
            chip.color = MxColors.A(MxColors.Pale, 0.8f - 0.4f * Mathf.Repeat(Time.time * 1.5f, 1f));
        }

        private void OnDisable()
        {
            if (chip != null)
                chip.enabled = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (chip != null) Object.Destroy(chip.gameObject);
        }
    }
}
