/*
 * Turns attacks reported on WfBus into fusion shots. Each WfEffect subscribes to the bus while it
 * is enabled. When an attack comes from its own local, living player with a weapon in its fusion's
 * mix, it checks the cooldown or combo-throw window and then its Accept filter before calling
 * WfNet.Fire. Fire spawns the shot on this client and, when networked, sends the same ten values
 * to the others, where WfFire rebuilds a WfShot and hands it to WfRiders.Spawn. A static list of
 * live effects lets ResetAll zero every cooldown at once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion;

public abstract class WfEffect : Technique
{
	/// <summary>
	/// Holds every effect that has passed Awake and not yet been destroyed, so ResetAll can reach
	/// them all.
	/// </summary>
	private static readonly List<WfEffect> AllLive = new List<WfEffect>();

	internal float readyAt;

	/// <summary>
	/// Time of the last slash that fired. The starting value of -10 keeps the combo window shut,
	/// since Time.time is never negative.
	/// </summary>
	private float lastCutAt = -10f;

	/// <summary>
	/// Guards the bus subscription, so OnDestroy can call OnDisable again without removing the
	/// handler a second time.
	/// </summary>
	private bool subscribed;

	internal abstract WfFusion Fusion { get; }

	protected abstract float Cooldown { get; }

	protected override void Awake()
	{
		base.Awake();
		AllLive.Add(this);
	}

	private void OnEnable()
	{
		if (!subscribed)
		{
			WfBus.Attack += OnAttack;
			subscribed = true;
		}
	}

	private void OnDisable()
	{
		if (subscribed)
		{
			WfBus.Attack -= OnAttack;
			subscribed = false;
		}
	}

	private void OnDestroy()
	{
		OnDisable();
		AllLive.Remove(this);
	}

	internal static void ResetAll()
	{
		// Unity's null check is true for destroyed objects, so stale entries are dropped before
		// cooldowns are reset.
		AllLive.RemoveAll((WfEffect e) => e == null);
		foreach (WfEffect item in AllLive)
		{
			item.readyAt = 0f;
		}
	}

	private protected virtual bool Accept(WfAttack a)
	{
		return true;
	}

	private void OnAttack(WfAttack a)
	{
		if (!(a.P != player) && IsLocal && Alive && Fusion.Mixes(a.Weapon))
		{
			// A throw within 1.5 s of a fired slash ignores the cooldown. For example, a slash at
			// t=10 with a 0.8 s cooldown sets readyAt to 10.8, yet a throw at t=10.5 still fires.
			bool comboThrow = a.Kind == WfKind.Throw && Time.time - lastCutAt < 1.5f;
			if (!(Time.time < readyAt) || comboThrow)
			{
				if (Accept(a))
				{
					// Cooldowns under 0.15 s, including zero or negative config values, are raised
					// to 0.15 s.
					readyAt = Time.time + Mathf.Max(0.15f, Cooldown);
					// Any firing that is not a slash closes the window, so a combo throw cannot
					// chain into another combo throw.
					lastCutAt = ((a.Kind == WfKind.Slash) ? Time.time : (-10f));
					WfNet.Fire(player, Fusion.Index, a);
					WfLog.Once("fire:" + Fusion.Index, Fusion.Title + " fired off " + a.Weapon + " (" + a.Kind + ").");
				}
			}
		}
	}
}
public static class WfNet
{
	internal static void Fire(Player p, int fusion, WfAttack a)
	{
		// Runs locally first; RPC_Others skips the sender, so no client spawns the shot twice.
		WfFire(p.playerID, fusion, (int)a.Kind, a.Origin.x, a.Origin.y, a.Dir.x, a.Dir.y, a.End.x, a.End.y, a.Power);
		if (Players.Networked)
		{
			NetworkingManager.RPC_Others(typeof(WfNet), "WfFire", new object[10]
			{
				p.playerID, fusion, (int)a.Kind, a.Origin.x, a.Origin.y, a.Dir.x, a.Dir.y, a.End.x, a.End.y, a.Power
			});
		}
	}

	[UnboundRPC]
	public static void WfFire(int playerID, int fusion, int kind, float ox, float oy, float dx, float dy, float ex, float ey, float power)
	{
		Player p = Players.ById(playerID);
		if (!(p == null) && !(p.data == null) && !p.data.dead)
		{
			try
			{
				Vector2 dir = new Vector2(dx, dy);
				// A zero direction would normalise to zero, so it falls back to right.
				if (dir.sqrMagnitude < 1E-09f)
				{
					dir = Vector2.right;
				}
				WfKind wfKind = (WfKind)kind;
				float powerT = Mathf.Clamp01(power);
				float tapPower = WfCfg.TapPower.Value;
				float fullPower = WfCfg.FullPower.Value;
				float k;
				switch (wfKind)
				{
				default:
					k = 1f;
					break;
				case WfKind.Punch:
				case WfKind.Beam:
					// With the default settings of 0.6 and 1.25, power 0.5 gives 0.925.
					k = Mathf.Lerp(tapPower, fullPower, powerT);
					break;
				case WfKind.Throw:
					k = 1.15f;
					break;
				}
				WfShot shot = new WfShot
				{
					P = p,
					IsOwner = Players.IsLocal(p.data),
					Kind = wfKind,
					Origin = new Vector2(ox, oy),
					Dir = dir.normalized,
					End = new Vector2(ex, ey),
					Power = powerT,
					K = Mathf.Max(0.1f, k),
					Scale = CxNet.Scale(p)
				};
				WfRiders.Spawn(fusion, shot);
			}
			catch (Exception e)
			{
				WfLog.Warn("spawn " + fusion, e);
			}
		}
	}
}
public class WfCrescentEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.Crescent;

	protected override float Cooldown => WfCfg.CrCooldown.Value;
}
public class WfBladewingEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.Bladewing;

	protected override float Cooldown => WfCfg.BwCooldown.Value;
}
public class WfRicochetEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.Ricochet;

	protected override float Cooldown => WfCfg.RcCooldown.Value;

	private protected override bool Accept(WfAttack a)
	{
		// Attacks that are not beams always pass; beams pass only when WfRicochet.EndsOnWall
		// returns true.
		return a.Kind != WfKind.Beam || WfRicochet.EndsOnWall(a.Origin, a.Dir, a.End, out var _);
	}
}
public class WfBrimEdgeEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.BrimEdge;

	protected override float Cooldown => WfCfg.BeCooldown.Value;
}
public class WfBlastCrowsEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.BlastCrows;

	protected override float Cooldown => WfCfg.BcCooldown.Value;
}
public class WfOverloadEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.Overload;

	protected override float Cooldown => WfCfg.OoCooldown.Value;
}
public class WfBloodRingEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.BloodRing;

	protected override float Cooldown => WfCfg.BrCooldown.Value;
}
public class WfSentinelEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.Sentinel;

	protected override float Cooldown => WfCfg.SnCooldown.Value;
}
public class WfHellbirdEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.Hellbird;

	protected override float Cooldown => WfCfg.HbCooldown.Value;
}
public class WfHelixEffect : WfEffect
{
	internal override WfFusion Fusion => WfFusions.Helix;

	protected override float Cooldown => WfCfg.HxCooldown.Value;
}
internal struct WfShot
{
	public Player P;

	public bool IsOwner;

	public WfKind Kind;

	public Vector2 Origin;

	public Vector2 Dir;

	public Vector2 End;

	public float Power;

	public float K;

	public float Scale;

	/// <summary>
	/// Dir turned 90° anticlockwise, so Dir (1,0) gives (0,1).
	/// </summary>
	public Vector2 Perp => new Vector2(0f - Dir.y, Dir.x);
}
