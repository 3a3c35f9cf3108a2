using System;
using BepInEx.Configuration;
using CrossverseCards.Cards;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion;

// These two cards repeat WeaponFusion.cs's copies, which match the code; only those are built.
#if WF_PIECE_DUPLICATES
/// <summary>
/// One card per fusion; the effect type parameter supplies the behaviour, and this class only
/// supplies the art key, title, text, stats and theme shown on the card.
/// </summary>
public class WfCrescentCard : WfCard<WfCrescentEffect>
{
	protected override string Art => "wf_crescent";

	protected override string GetTitle()
	{
		// Title comes from the shared fusion table so the card and the effect's log line always
		// use the same name.
		return WfFusions.Crescent.Title;
	}

	protected override string GetDescription()
	{
		return "Hit with both your Pulse Fist and your Razor to throw a Crescent - a leaping arc of light that tears through every enemy it crosses.";
	}

	/// <summary>
	/// Stats read the live config values each time they are built, so edits to the config file show
	/// up in card text without code changes.
	/// </summary>
	protected override CardInfoStat[] GetStats()
	{
		return new CardInfoStat[3]
		{
			S.Good("Damage", CxFmt.Num(WfCfg.CrDamage.Value)),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.CrCooldown.Value)),
			S.Good("Range", WfCfg.CrRange.Value.ToString("0.#"))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.FirepowerYellow;
	}
}
/// <summary>
/// Bladewing's crow count is shown as a plain integer; a Razor throw adds one more crow than this
/// number.
/// </summary>
public class WfBladewingCard : WfCard<WfBladewingEffect>
{
	protected override string Art => "wf_bladewing";

	protected override string GetTitle()
	{
		return WfFusions.Bladewing.Title;
	}

	protected override string GetDescription()
	{
		// The size tag shrinks only the second line; keep it closed or the rest of the card text
		// inherits the smaller size.
		return "Hit with both your Pulse Fist and your Black Bird to throw a flock of Bladewings - unseen golden blades that hunt, bind and harvest.\n<size=80%>Sins: blades deal Black Bird damage and milk YOUR drained blood (F3).</size>";
	}

	protected override CardInfoStat[] GetStats()
	{
		return new CardInfoStat[3]
		{
			S.Good("Crows", WfCfg.BwCrows.Value.ToString()),
			S.Good("Damage", CxFmt.Num(WfCfg.BwDamage.Value)),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.BwCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.FirepowerYellow;
	}
}
#endif
/// <summary>
/// Ricochet only fires on a Discharge beam when that beam ends on a wall; Razor cuts always
/// qualify.
/// </summary>
public class WfRicochetCard : WfCard<WfRicochetEffect>
{
	protected override string Art => "wf_ricochet";

	protected override string GetTitle()
	{
		return WfFusions.Ricochet.Title;
	}

	protected override string GetDescription()
	{
		return "Razor cuts fire a gold beam and Discharge beams bounce off walls.";
	}

	protected override CardInfoStat[] GetStats()
	{
		return new CardInfoStat[3]
		{
			S.Good("Beam Dmg", CxFmt.Num(WfCfg.RcDamage.Value)),
			S.Good("Bounces", WfCfg.RcBounces.Value.ToString()),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.RcCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.FirepowerYellow;
	}
}
public class WfBrimEdgeCard : WfCard<WfBrimEdgeEffect>
{
	protected override string Art => "wf_brimedge";

	protected override string GetTitle()
	{
		return WfFusions.BrimEdge.Title;
	}

	protected override string GetDescription()
	{
		return "Razor or Brimstone attacks also sweep a blood beam in a wide arc.";
	}

	protected override CardInfoStat[] GetStats()
	{
		// The arc is shown in degrees with a degree sign appended, matching the degrees unit of
		// the Arc setting.
		return new CardInfoStat[3]
		{
			S.Good("Sweep Dmg", CxFmt.Num(WfCfg.BeDamage.Value)),
			S.Good("Arc", CxFmt.Num(WfCfg.BeArc.Value) + "°"),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.BeCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.DestructiveRed;
	}
}
public class WfBlastCrowsCard : WfCard<WfBlastCrowsEffect>
{
	protected override string Art => "wf_blastcrows";

	protected override string GetTitle()
	{
		return WfFusions.BlastCrows.Title;
	}

	protected override string GetDescription()
	{
		return "Pulse Fist or Black Bird attacks send crows that burst in blasts.";
	}

	protected override CardInfoStat[] GetStats()
	{
		return new CardInfoStat[3]
		{
			S.Good("Blast Dmg", CxFmt.Num(WfCfg.BcDamage.Value)),
			S.Good("Radius", WfCfg.BcRadius.Value.ToString("0.#")),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.BcCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.EvilPurple;
	}
}
public class WfOverloadCard : WfCard<WfOverloadEffect>
{
	protected override string Art => "wf_overload";

	protected override string GetTitle()
	{
		return WfFusions.Overload.Title;
	}

	protected override string GetDescription()
	{
		return "Pulse Fist or Discharge attacks launch an orb that zaps, then bursts.";
	}

	protected override CardInfoStat[] GetStats()
	{
		return new CardInfoStat[3]
		{
			S.Good("Zap Dmg", CxFmt.Num(WfCfg.OoZapDamage.Value)),
			S.Good("Burst Dmg", CxFmt.Num(WfCfg.OoBurstDamage.Value)),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.OoCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.FirepowerYellow;
	}
}
public class WfBloodRingCard : WfCard<WfBloodRingEffect>
{
	protected override string Art => "wf_bloodring";

	protected override string GetTitle()
	{
		return WfFusions.BloodRing.Title;
	}

	protected override string GetDescription()
	{
		return "Pulse Fist or Brimstone attacks launch a growing blood laser ring.";
	}

	protected override CardInfoStat[] GetStats()
	{
		// Walls is a fixed label, not a config value; the ring's speed setting states that it
		// passes through walls.
		return new CardInfoStat[3]
		{
			S.Good("Ring Dmg", CxFmt.Num(WfCfg.BrDamage.Value)),
			S.Good("Walls", "Passes"),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.BrCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.DestructiveRed;
	}
}
public class WfSentinelCard : WfCard<WfSentinelEffect>
{
	protected override string Art => "wf_sentinel";

	protected override string GetTitle()
	{
		return WfFusions.Sentinel.Title;
	}

	protected override string GetDescription()
	{
		return "Black Bird or Discharge attacks add orbiting crows that fire beams.";
	}

	protected override CardInfoStat[] GetStats()
	{
		// Sentinel shows max crows and crow life instead of cooldown, since crows stack up to the
		// cap and expire by life.
		return new CardInfoStat[3]
		{
			S.Good("Beam Dmg", CxFmt.Num(WfCfg.SnDamage.Value)),
			S.Good("Max Crows", WfCfg.SnMax.Value.ToString()),
			S.Good("Crow Life", CxFmt.Secs(WfCfg.SnLife.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.EvilPurple;
	}
}
public class WfHellbirdCard : WfCard<WfHellbirdEffect>
{
	protected override string Art => "wf_hellbird";

	protected override string GetTitle()
	{
		return WfFusions.Hellbird.Title;
	}

	protected override string GetDescription()
	{
		return "Black Bird or Brimstone attacks loose crows that fire blood beams.";
	}

	protected override CardInfoStat[] GetStats()
	{
		return new CardInfoStat[3]
		{
			S.Good("Crows", WfCfg.HbCrows.Value.ToString()),
			S.Good("Beam Dmg", CxFmt.Num(WfCfg.HbDamage.Value)),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.HbCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.DestructiveRed;
	}
}
public class WfHelixCard : WfCard<WfHelixEffect>
{
	protected override string Art => "wf_helix";

	protected override string GetTitle()
	{
		return WfFusions.Helix.Title;
	}

	protected override string GetDescription()
	{
		return "Discharge or Brimstone attacks also fire twin lasers in a helix.";
	}

	protected override CardInfoStat[] GetStats()
	{
		return new CardInfoStat[3]
		{
			S.Good("Gold Dmg", CxFmt.Num(WfCfg.HxGoldDamage.Value)),
			S.Good("Red Dmg", CxFmt.Num(WfCfg.HxRedDamage.Value)),
			S.Good("Cooldown", CxFmt.Secs(WfCfg.HxCooldown.Value))
		};
	}

	protected override CardThemeColor.CardThemeColorType GetTheme()
	{
		return CardThemeColor.CardThemeColorType.MagicPink;
	}
}
