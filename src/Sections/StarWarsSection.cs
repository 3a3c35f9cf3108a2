using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.StarWars;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace CrossverseCards.Sections {
  // Star Wars – Lightsabers and the Force. Blocks cut and reflect shots, crackling
  // lightning chains to foes, the Force pushes and pulls, and jump can turn into a
  // jetpack.
  internal static class StarWarsSection {
    internal const string Name = "STAR WARS";

    /// <summary>
    /// Config entries are bound here so that every SwCfg value read by the cards and effects exists
    /// before Build runs.
    /// </summary>
    internal static void BindConfig(ConfigFile cfg) { SwCfg.Bind(cfg); }

    internal static void Build() {
      // Gates are keyed by card title, so each string must match the GetTitle of its card exactly
      // or the gate matches nothing.
      CardGate.RequireAny("Saber Throw", "Lightsaber");
      CardGate.RequireAny("Kyber Crystal", "Lightsaber");
      CardGate.RequireAny("Light Side Mastery", "Force Push", "Force Pull", "Force Lightning", "Force Choke", "Force Jump");
      CardGate.RequireAny("Dark Side Mastery", "Force Push", "Force Pull", "Force Lightning", "Force Choke", "Force Jump");
      // The two masteries exclude each other, so a player holding one can never be offered the
      // other.
      CardGate.Exclusive("Light Side Mastery", "Dark Side Mastery");
      // The combo needs both Lightsaber and Force Push, not either one.
      CardGate.RequireEach("Force Saber Sweep", new[] { "Lightsaber" }, new[] { "Force Push" });

      CustomCard.BuildCard<SwLightsaberCard>();
      CustomCard.BuildCard<SwForcePushCard>();
      CustomCard.BuildCard<SwForcePullCard>();
      CustomCard.BuildCard<SwForceLightningCard>();
      CustomCard.BuildCard<SwForceChokeCard>();
      CustomCard.BuildCard<SwForceJumpCard>();
      CustomCard.BuildCard<SwDetonatorCard>();
      CustomCard.BuildCard<SwJetpackCard>();
      CustomCard.BuildCard<SwBeskarCard>();
      CustomCard.BuildCard<SwSaberThrowCard>();
      CustomCard.BuildCard<SwKyberCard>();
      CustomCard.BuildCard<SwLightSideCard>();
      CustomCard.BuildCard<SwDarkSideCard>();
      CustomCard.BuildCard<SwSaberSweepCard>();
      // The count in this message is hand-written and must be updated whenever a BuildCard line is
      // added or removed.
      Plugin.Log?.LogInfo("[STAR WARS] Section built: 14 cards (1 combo).");
    }

    // Per-round bookkeeping. The bodies die with the round (scene reload), but the
    // static trackers would keep stale references into them, so clear them all at
    // the start of a battle and at the end of each point.
    internal static void OnBattleStart() { Clear(battleStart: true); }
    internal static void OnPointEnd() { Clear(battleStart: false); }

    /// <summary>
    /// Transient trackers are cleared at every point end, while effect cooldowns and counters are
    /// reset only at battle start. A mid-battle point keeps per-effect state.
    /// </summary>
    private static void Clear(bool battleStart) {
      Try(SwHeld.ClearAll);
      Try(SwBolt.ClearAll);
      Try(SwThrownSaber.ClearAll);
      Try(SwSaberSwingFx.ClearAll);
      Try(SwLightningFx.ClearAll);
      Try(SwGrenade.ClearAll);
      Try(SwJetpackEffect.ResetAll);
      // Everything below runs only at battle start.
      if (!battleStart) return;
      Try(SwLightsaberEffect.ResetAll);
      Try(SwSaberThrowEffect.ResetAll);
      Try(SwForcePushEffect.ResetAll);
      Try(SwForcePullEffect.ResetAll);
      Try(SwForceLightningEffect.ResetAll);
      Try(SwForceChokeEffect.ResetAll);
      Try(SwDetonatorEffect.ResetAll);
      Try(SwSaberSweepEffect.ResetAll);
    }

    /// <summary>
    /// Each reset is isolated so one throwing tracker cannot stop the rest from clearing. Failures
    /// are only logged.
    /// </summary>
    private static void Try(System.Action a) {
      try { a(); } catch (System.Exception e) { SwLog.Warn("Round reset", e); }
    }
  }
}
