using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
	// The Matrix's movement: lunges, hover, the Leap glide and flight.
	//
	// A body's velocity is written only here, and only on the machine that
	// owns it, from a PREFIX on PlayerVelocity.FixedUpdate (see MxMovePatch
	// below). While a mover suppresses gravity, Gravity.FixedUpdate is
	// skipped (see MxGravityPatch).

	public class MxMover : MonoBehaviour
	{
		// velocity is the ONLY field we ever write, and only from this file.
		CharacterData data;
		Player player;
		PlayerVelocity pv;
		internal bool SuppressGravity;

		// One body, one lunge: a lower priority does not cut into a running
		// higher-priority lunge.
		bool lunging;
		int lungePriority;
		Vector2 lungeDir;
		float lungeSpeed;
		float lungeUntil;
		float lungeKeep;
		float hoverUntil;
		float hoverFall;
		int lungeTicks;
		string lungeTag;
		Vector2 lungeStart;

		internal bool Lunging { get { return lunging; } }

		internal static readonly Dictionary<PlayerVelocity, MxMover> ByVel = new Dictionary<PlayerVelocity, MxMover>();

		internal static MxMover For(Player p)
		{
			if (p == null) return null;
			var mp = p.GetComponent<MxMover>();
			// Creates the mover on first use, so callers never get a null for a live player.
			return mp != null ? mp : p.gameObject.AddComponent<MxMover>();
		}

		void Awake()
		{
			data = GetComponent<CharacterData>();
			player = GetComponent<Player>();
			Register();
		}

		void Register()
		{
			// Registers only once, and only once PlayerVelocity exists; a second call does
			// nothing.
			if (pv != null || data == null || data.playerVel == null) return;
			pv = data.playerVel;
			ByVel[pv] = this;
		}

		internal void Lunge(Vector2 dir, float speed, float seconds, float keep, int priority, string tag)
		{
			if (dir.sqrMagnitude < 1e-4f || speed <= 0.1f || seconds <= 0f) return;
			// Once the lunge time runs out, a lunge of any priority may take over again.
			if (lunging && priority < lungePriority && Time.time < lungeUntil) return;
			Register();
			lunging = true;
			lungePriority = priority;
			lungeDir = dir.normalized;
			lungeSpeed = speed;
			lungeUntil = Time.time + seconds;
			lungeKeep = Mathf.Clamp01(keep);
			lungeTicks = 0;
			lungeTag = tag;
			lungeStart = (Vector2)transform.position;
		}

		internal void Hover(float seconds, float fall)
		{
			Register();
			// Hover time only ever gets longer, but the latest call always sets the fall speed.
			hoverUntil = Mathf.Max(hoverUntil, Time.time + seconds);
			hoverFall = Mathf.Max(0f, fall);
		}

		internal void Clear()
		{
			lunging = false;
			hoverUntil = 0f;
			SuppressGravity = false;
		}

		internal static void ClearAll()
		{
			// Iterates a copy, so Clear cannot change the dictionary during the loop.
			foreach (var mover in new List<MxMover>(ByVel.Values))
			{
				if (mover != null) mover.Clear();
			}
		}

		// 0 none, 1 gliding, 2 flight stick.
		internal int AirState;

		// Called from the PlayerVelocity.FixedUpdate prefix, before the game
		// moves the body.
		internal void Tick()
		{
			// Cleared first, so an early return leaves gravity running.
			SuppressGravity = false;
			if (data == null || pv == null || MxNet.VelocityField == null) return;
			// Only the owning machine writes velocity; other machines learn just AirState through
			// RPCA_MxAir.
			if (!Players.IsLocal(data)) return;
			if (!data.isPlaying || data.dead) { lunging = false; SetAir(0); return; }

			bool live = !data.isStunned && MxNet.Simulated(data);
			// Scaled by the game's time scale; it is zero while time is frozen.
			float dt = Time.fixedDeltaTime * Mathf.Max(0f, TimeHandler.timeScale);
			var vel = (Vector2)MxNet.VelocityField.GetValue(pv);
			bool changed = false;
			int air = 0;

			if (lunging)
			{
				if (Time.time >= lungeUntil || !live)
				{
					lunging = false;
					float fwd = Vector2.Dot(vel, lungeDir);
					float keep = lungeSpeed * lungeKeep;
					// On exit the forward speed is capped to lungeSpeed * keep; sideways speed is
					// left untouched.
					if (fwd > keep) { vel -= lungeDir * (fwd - keep); changed = true; }
					if (lungeTicks > 0)
						MxLog.First("lunge:" + lungeTag, string.Format(
							"{0} movement OK (MxMovePatch on PlayerVelocity.FixedUpdate runs): moved {1:0.0} units in {2} ticks.",
							lungeTag, ((Vector2)transform.position - lungeStart).magnitude, lungeTicks));
				}
				else
				{
					// The lunge replaces the velocity outright on every tick, so gravity and input
					// have no effect while it runs.
					vel = lungeDir * lungeSpeed;
					changed = true;
					SuppressGravity = true;
					lungeTicks++;
				}
			}

			if (!lunging && live)
			{
				// Hover caps the fall speed.
				if (Time.time < hoverUntil)
				{
					if (vel.y < -hoverFall) { vel.y = -hoverFall; changed = true; }
					SuppressGravity = true;
				}
				// A flight stick steers the body itself.
				var stick = GetComponent<MxOne>();
				if (stick != null && stick.TickFlight(ref vel, dt))
				{
					changed = true; SuppressGravity = true; air = 2;
				}
				// Leap's rooftop glide: falling while still holding jump.
				// Damping, not an override of jumpIsPressed.
				else if (GetComponent<MxLeap>() != null && data.input != null
						 && data.input.jumpIsPressed && !data.isGrounded && data.sinceGrounded > 0.1f && vel.y < 0f)
				{
					float fall = Mathf.Max(0.2f, MxConfig.LeapGlideFall.Value);
					if (vel.y < -fall) { vel.y = Mathf.MoveTowards(vel.y, -fall, 120f * dt); changed = true; }
					SuppressGravity = true;
					air = 1;
					MxLog.First("glide", "Rooftop Leap glide active for the first time.");
				}
			}
			else
			{
				// The flight stick recharges only while lunging or not live, that is, while it
				// cannot be steering.
				var stick = GetComponent<MxOne>();
				if (stick != null) stick.Recharge(dt);
			}

			// Written back only on change, so ticks that change nothing keep the game's own value.
			if (changed) MxNet.VelocityField.SetValue(pv, vel);
			SetAir(air);
		}

		int sentState = 0, pendingState = -1;
		float nextSend;

		void SetAir(int state)
		{
			// Nothing to do unless the state changed or an earlier change still waits to be sent.
			if (state == AirState && pendingState < 0) return;
			AirState = state;
			pendingState = state;
			if (Time.time < nextSend) return;
			Flush();
		}

		// Sends a changed air state to the others, at most every 0.08 s.
		void Flush()
		{
			if (pendingState < 0 || player == null) return;
			int want = pendingState; pendingState = -1;
			// A change that flipped back before sending is dropped without an RPC.
			if (want == sentState) return;
			sentState = want;
			nextSend = Time.time + 0.08f;
			if (Players.Networked)
				NetworkingManager.RPC_Others(typeof(MxMover), nameof(RPCA_MxAir), player.playerID, want);
		}

		void Update()
		{
			// The PlayerVelocity may not have been there at Awake.
			if (pv == null) Register();

			// Sends a change that the rate limit held back, even if Tick stops calling SetAir.
			if (pendingState >= 0 && Time.time >= nextSend) Flush();
		}

		[UnboundRPC]
		public static void RPCA_MxAir(int playerID, int state)
		{
			var p = Players.ById(playerID);
			var mp = p != null ? p.GetComponent<MxMover>() : null;
			// The owner ignores echoes, because its own Tick sets its AirState.
			if (mp != null && !Players.IsLocal(p.data)) mp.AirState = state;
		}

		void OnDisable() { Clear(); AirState = 0; }

		void OnDestroy()
		{
			MxMover cur;
			// Removes the entry only if it still points to this mover, so a newer mover for the
			// same body keeps its entry.
			if (pv != null && ByVel.TryGetValue(pv, out cur) && cur == this) ByVel.Remove(pv);
		}
	}

	// Runs the body's mover before PlayerVelocity moves it.
	[HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
	static class MxMovePatch
	{
		static void Prefix(PlayerVelocity __instance)
		{
			if (MxMover.ByVel.Count == 0 || __instance == null) return;
			try
			{
				MxMover mp;
				if (MxMover.ByVel.TryGetValue(__instance, out mp))
				{
					// A destroyed mover compares equal to null in Unity; its stale entry is
					// removed here.
					if (mp == null) MxMover.ByVel.Remove(__instance);
					else mp.Tick();
				}
			}
			catch (Exception e) { MxLog.Warn("move", "Movement tick failed (further errors hidden): " + e); }
		}
	}

	// Skips gravity while the body's mover suppresses it.
	[HarmonyPatch(typeof(Gravity), "FixedUpdate")]
	static class MxGravityPatch
	{
		static bool Prefix(Gravity __instance)
		{
			if (MxMover.ByVel.Count == 0 || __instance == null) return true;
			var mp = __instance.GetComponent<MxMover>();
			// Returning false skips the game's gravity for this tick only.
			return mp == null || !mp.SuppressGravity;
		}
	}
}
