/*
 * Declares every Weapon Fusion setting and the shared colour palette. Bind registers each entry
 * with BepInEx under a general section plus one section per fusion. Until Bind runs, every field
 * here is null, so it must come before any card or effect reads a value. Readers call .Value on
 * each use rather than caching it, so they always see the entry's current value. WfColors holds
 * fixed opaque colours, and A returns a copy of one with a new alpha.
 */
using System;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.Fusion;

internal static class WfCfg
{
	/// <summary>
	/// Section name for the settings shared by all fusions.
	/// </summary>
	private const string G = "WEAPON FUSION - General";

	internal static ConfigEntry<bool> SecondWeaponFuses;

	/// <summary>
	/// TapPower and FullPower are the two ends of the strength lerp that WfNet.WfFire applies to
	/// Punch and Beam shots according to charge. Throws use a fixed 1.15 and other kinds use 1, so
	/// these two settings do not affect them.
	/// </summary>
	internal static ConfigEntry<float> TapPower;

	internal static ConfigEntry<float> FullPower;

	/// <summary>
	/// Each fusion's Cooldown entry feeds its effect's Cooldown property, which WfEffect floors at
	/// 0.15 s, so any value below that acts as 0.15.
	/// </summary>
	internal static ConfigEntry<float> CrCooldown;

	internal static ConfigEntry<float> CrDamage;

	internal static ConfigEntry<float> CrSpeed;

	/// <summary>
	/// The Crescent card formats this with one optional decimal, so 12 shows as 12 and 12.5 shows
	/// as 12.5.
	/// </summary>
	internal static ConfigEntry<float> CrRange;

	internal static ConfigEntry<float> CrHeight;

	internal static ConfigEntry<float> CrLaunch;

	internal static ConfigEntry<float> BwCooldown;

	internal static ConfigEntry<float> BwDamage;

	internal static ConfigEntry<float> BwSpeed;

	internal static ConfigEntry<float> BwTurn;

	internal static ConfigEntry<float> BwLife;

	internal static ConfigEntry<float> BwRange;

	/// <summary>
	/// An int, shown as a plain number on the Bladewing card.
	/// </summary>
	internal static ConfigEntry<int> BwCrows;

	internal static ConfigEntry<float> RcCooldown;

	internal static ConfigEntry<float> RcDamage;

	internal static ConfigEntry<float> RcLength;

	internal static ConfigEntry<float> RcWidth;

	/// <summary>
	/// Bounce count is an int shown as-is on the Ricochet card, while Length is spread across all
	/// segments rather than applied per bounce.
	/// </summary>
	internal static ConfigEntry<int> RcBounces;

	internal static ConfigEntry<float> BeCooldown;

	internal static ConfigEntry<float> BeDamage;

	internal static ConfigEntry<float> BeLength;

	internal static ConfigEntry<float> BeWidth;

	/// <summary>
	/// Measured in degrees; the Brim Edge card shows it with a degree sign appended.
	/// </summary>
	internal static ConfigEntry<float> BeArc;

	internal static ConfigEntry<float> BeSweep;

	internal static ConfigEntry<float> BcCooldown;

	internal static ConfigEntry<float> BcDamage;

	internal static ConfigEntry<float> BcRadius;

	internal static ConfigEntry<float> BcSpeed;

	internal static ConfigEntry<float> BcLife;

	internal static ConfigEntry<float> BcLaunch;

	internal static ConfigEntry<float> OoCooldown;

	internal static ConfigEntry<float> OoZapDamage;

	internal static ConfigEntry<float> OoZapInterval;

	internal static ConfigEntry<float> OoZapRange;

	internal static ConfigEntry<float> OoBurstDamage;

	internal static ConfigEntry<float> OoBurstRadius;

	internal static ConfigEntry<float> OoLife;

	internal static ConfigEntry<float> OoSpeed;

	internal static ConfigEntry<float> BrCooldown;

	internal static ConfigEntry<float> BrDamage;

	internal static ConfigEntry<float> BrRadius;

	internal static ConfigEntry<float> BrSpeed;

	internal static ConfigEntry<float> BrLife;

	internal static ConfigEntry<float> BrBand;

	/// <summary>
	/// The Sentinel card does not show this cooldown, showing max crows and crow life instead, but
	/// the effect still reads it.
	/// </summary>
	internal static ConfigEntry<float> SnCooldown;

	internal static ConfigEntry<float> SnDamage;

	internal static ConfigEntry<float> SnInterval;

	internal static ConfigEntry<float> SnRange;

	internal static ConfigEntry<float> SnLife;

	internal static ConfigEntry<float> SnRadius;

	/// <summary>
	/// An int cap on how many crows can be active at once; the card shows it as Max Crows.
	/// </summary>
	internal static ConfigEntry<int> SnMax;

	internal static ConfigEntry<float> HbCooldown;

	internal static ConfigEntry<float> HbDamage;

	internal static ConfigEntry<float> HbSpread;

	internal static ConfigEntry<float> HbLength;

	internal static ConfigEntry<float> HbWidth;

	/// <summary>
	/// An int, shown on the Hellbird card as Crows.
	/// </summary>
	internal static ConfigEntry<int> HbCrows;

	internal static ConfigEntry<float> HxCooldown;

	internal static ConfigEntry<float> HxGoldDamage;

	internal static ConfigEntry<float> HxRedDamage;

	internal static ConfigEntry<float> HxLength;

	internal static ConfigEntry<float> HxAmplitude;

	internal static ConfigEntry<float> HxSeconds;

	/// <summary>
	/// Entries are keyed by section and key together, so several sections can each own a "Cooldown"
	/// key. Renaming a section string or a key makes BepInEx create a fresh entry at its default
	/// value, and any value stored under the old name goes unread.
	/// </summary>
	internal static void Bind(ConfigFile c)
	{
		SecondWeaponFuses = c.Bind(G, "SecondWeaponFuses", defaultValue: true, "A second weapon (gun replacer) dealt to someone who already holds one shows up as the fusion of the two instead.");
		TapPower = c.Bind(G, "TapPower", 0.6f, "Fusion strength for an uncharged tap of a charge weapon (Pulse Fist, Energy Discharge).");
		FullPower = c.Bind(G, "FullPower", 1.25f, "Fusion strength for a fully charged Pulse Fist punch or Energy Discharge beam.");
		// One local string is reassigned before each group, so every Bind call binds under the
		// most recent assignment. Moving a Bind call across an assignment moves it into another
		// section.
		string section = "WEAPON FUSION - Pulse Crescent";
		CrCooldown = c.Bind(section, "Cooldown", 0.7f, "Seconds between crescents.");
		CrDamage = c.Bind(section, "Damage", 30f, "Damage to each enemy the crescent passes.");
		CrSpeed = c.Bind(section, "Speed", 26f, "Crescent speed (units/s).");
		CrRange = c.Bind(section, "Range", 12f, "How far it flies (stops at walls).");
		CrHeight = c.Bind(section, "Height", 1.8f, "Crescent height (grows up to +40% with a full charge).");
		CrLaunch = c.Bind(section, "Launch", 16f, "Throw speed given to enemies it hits.");
		section = "WEAPON FUSION - Bladewing Crows";
		BwCooldown = c.Bind(section, "Cooldown", 0.8f, "Seconds between flocks.");
		BwCrows = c.Bind(section, "Crows", 2, "Crows per attack (+1 on a Razor throw).");
		BwDamage = c.Bind(section, "Damage", 20f, "Slash damage per crow.");
		BwSpeed = c.Bind(section, "Speed", 20f, "Crow speed.");
		BwTurn = c.Bind(section, "TurnRate", 540f, "How hard crows turn toward an enemy (degrees/s).");
		BwLife = c.Bind(section, "Life", 1.6f, "Seconds a crow hunts before it flies off.");
		BwRange = c.Bind(section, "SeekRange", 16f, "How far away crows notice an enemy.");
		section = "WEAPON FUSION - Ricochet Edge";
		RcCooldown = c.Bind(section, "Cooldown", 0.6f, "Seconds between ricochet beams.");
		RcDamage = c.Bind(section, "Damage", 24f, "Damage (each enemy once per beam).");
		RcBounces = c.Bind(section, "Bounces", 2, "Wall bounces.");
		RcLength = c.Bind(section, "Length", 28f, "Total beam length over all bounces.");
		RcWidth = c.Bind(section, "Width", 0.2f, "Beam width (drawn = hit width).");
		section = "WEAPON FUSION - Brimstone Edge";
		BeCooldown = c.Bind(section, "Cooldown", 0.8f, "Seconds between sweeps.");
		BeDamage = c.Bind(section, "Damage", 36f, "Damage to each enemy the sweep crosses.");
		BeLength = c.Bind(section, "Length", 6.5f, "Beam length (stops at walls).");
		BeWidth = c.Bind(section, "Width", 0.5f, "Beam width (drawn = hit width).");
		BeArc = c.Bind(section, "Arc", 150f, "Degrees swept around your aim.");
		BeSweep = c.Bind(section, "SweepSeconds", 0.22f, "How long one sweep takes.");
		section = "WEAPON FUSION - Blast Crows";
		BcCooldown = c.Bind(section, "Cooldown", 0.9f, "Seconds between crows.");
		BcDamage = c.Bind(section, "Damage", 34f, "Blast damage.");
		BcRadius = c.Bind(section, "Radius", 2.8f, "Blast radius.");
		BcSpeed = c.Bind(section, "Speed", 16f, "Crow speed.");
		BcLife = c.Bind(section, "Life", 2f, "Seconds before a crow bursts on its own.");
		BcLaunch = c.Bind(section, "Launch", 18f, "Throw speed of the blast.");
		section = "WEAPON FUSION - Overload Orb";
		OoCooldown = c.Bind(section, "Cooldown", 1.2f, "Seconds between orbs.");
		OoZapDamage = c.Bind(section, "ZapDamage", 9f, "Damage per zap.");
		OoZapInterval = c.Bind(section, "ZapInterval", 0.3f, "Seconds between zaps.");
		OoZapRange = c.Bind(section, "ZapRange", 7f, "Zap reach (needs a clear line).");
		OoBurstDamage = c.Bind(section, "BurstDamage", 26f, "Damage of the final burst.");
		OoBurstRadius = c.Bind(section, "BurstRadius", 2.6f, "Radius of the final burst.");
		OoLife = c.Bind(section, "Life", 1.6f, "Seconds before the orb bursts.");
		OoSpeed = c.Bind(section, "Speed", 11f, "Launch speed (it slows to a hover).");
		section = "WEAPON FUSION - Blood Ring";
		BrCooldown = c.Bind(section, "Cooldown", 0.8f, "Seconds between rings.");
		// The card's Ring Dmg stat shows this cap, not a per-tick value.
		BrDamage = c.Bind(section, "Damage", 36f, "Most damage one enemy can take from one ring (dealt in ticks while touching it).");
		BrRadius = c.Bind(section, "Radius", 2f, "Final ring radius (up to +20% with a full charge).");
		// The Blood Ring card's fixed "Walls: Passes" stat mirrors this description and is not
		// tied to any config entry.
		BrSpeed = c.Bind(section, "Speed", 13f, "Ring speed (passes through walls).");
		BrLife = c.Bind(section, "Life", 0.9f, "Seconds the ring flies.");
		BrBand = c.Bind(section, "Thickness", 0.24f, "Laser band thickness (drawn = hit width).");
		section = "WEAPON FUSION - Sentinel Crows";
		SnCooldown = c.Bind(section, "Cooldown", 0.5f, "Seconds between new crows.");
		SnMax = c.Bind(section, "MaxCrows", 4, "Most crows circling you at once (the oldest leaves).");
		SnDamage = c.Bind(section, "Damage", 10f, "Damage per crow beam.");
		SnInterval = c.Bind(section, "FireInterval", 0.7f, "Seconds between each crow's beams.");
		SnRange = c.Bind(section, "Range", 10f, "Beam reach (needs a clear line).");
		SnLife = c.Bind(section, "Life", 3.5f, "Seconds a crow circles you.");
		SnRadius = c.Bind(section, "OrbitRadius", 1.6f, "Orbit radius.");
		section = "WEAPON FUSION - Hellbird Flock";
		HbCooldown = c.Bind(section, "Cooldown", 1f, "Seconds between flocks.");
		HbCrows = c.Bind(section, "Crows", 3, "Crows per flock.");
		HbDamage = c.Bind(section, "Damage", 18f, "Damage per crow beam.");
		HbSpread = c.Bind(section, "Spread", 32f, "Fan angle between crows (degrees).");
		HbLength = c.Bind(section, "Length", 12f, "Beam length (stops at walls).");
		HbWidth = c.Bind(section, "Width", 0.34f, "Beam width (drawn = hit width).");
		section = "WEAPON FUSION - Helix Beam";
		HxCooldown = c.Bind(section, "Cooldown", 0.8f, "Seconds between helixes.");
		HxGoldDamage = c.Bind(section, "GoldDamage", 16f, "Damage of the thin gold strand.");
		HxRedDamage = c.Bind(section, "RedDamage", 26f, "Damage of the thick red strand.");
		HxLength = c.Bind(section, "Length", 14f, "Length (stops at walls).");
		// Bound under the key "Twist" even though the field is HxAmplitude, so the config file
		// shows Twist.
		HxAmplitude = c.Bind(section, "Twist", 0.55f, "How far the strands swing from your aim.");
		HxSeconds = c.Bind(section, "Seconds", 0.3f, "How long the strands last.");
	}
}
/// <summary>
/// Every colour is fully opaque, and each Core variant is a paler version of its base colour.
/// </summary>
internal static class WfColors
{
	internal static readonly Color Pulse = new Color(1f, 0.6f, 0.2f, 1f);

	internal static readonly Color PulseCore = new Color(1f, 0.95f, 0.8f, 1f);

	internal static readonly Color Steel = new Color(0.82f, 0.87f, 0.97f, 1f);

	internal static readonly Color Crow = new Color(0.2f, 0.16f, 0.32f, 1f);

	internal static readonly Color CrowSheen = new Color(0.55f, 0.4f, 1f, 1f);

	internal static readonly Color Gold = new Color(1f, 0.85f, 0.35f, 1f);

	internal static readonly Color GoldCore = new Color(1f, 0.98f, 0.85f, 1f);

	internal static readonly Color Blood = new Color(0.95f, 0.1f, 0.14f, 1f);

	internal static readonly Color BloodCore = new Color(1f, 0.72f, 0.7f, 1f);

	internal static readonly Color Hellbird = new Color(0.75f, 0.12f, 0.18f, 1f);

	/// <summary>
	/// Returns a copy with only the alpha replaced: A(Gold, 0.5) gives (1, 0.85, 0.35, 0.5). Color
	/// is a struct, so the palette entry itself never changes.
	/// </summary>
	internal static Color A(Color c, float a)
	{
		return new Color(c.r, c.g, c.b, a);
	}
}
