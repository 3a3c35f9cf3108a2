/*
 * Marvel section: BindConfig binds McuCfg, and Build registers the CardGate rules before building
 * sixteen Mcu card types. Gates unlock follow-up cards from named prerequisites, the Infinity
 * Gauntlet also gets a stone-count rule, and Unibeam and Twin Storm get RequireEach pairs. The
 * round hooks call Clear with true at battle start and false at point end. Try logs a failing
 * cleanup step through McuLog instead of letting the exception propagate.
 */
using System;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Marvel;
using UnboundLib.Cards;
using UnityEngine;

namespace CrossverseCards.Sections
{
    internal static partial class MarvelSection
    {
        internal const string Name = "MARVEL";

        internal static void BindConfig(ConfigFile cfg)
        {
            McuCfg.Bind(cfg);
        }

        internal static void Build()
        {
            CardGate.RequireAny("Arc Reactor", new string[] { "Repulsor Blast" });
            CardGate.RequireAny("Spider-Sense", new string[] { "Web Shooters" });
            CardGate.RequireAny("Stormbreaker", new string[] { "Mjolnir" });
            CardGate.RequireAny("Healing Factor", new string[] { "Adamantium Claws", "Gamma Rage" });
            CardGate.RequireAny("Infinity Gauntlet", new string[] { "Power Stone", "Space Stone", "Time Stone" });
            // The rule compares the player's stone count from McuGauntletGatePatch.Stones with
            // IgStones clamped to 1..3: a setting of 0 becomes 1 and 5 becomes 3. A player with 2
            // stones therefore passes for any setting of 2 or less.
            CardGate.RequireRule("Infinity Gauntlet", (Player p) => McuGauntletGatePatch.Stones(p) >= Mathf.Clamp(McuCfg.IgStones.Value, 1, 3));
            // Each combo gets two single-name groups, one per component card.
            CardGate.RequireEach("Unibeam", new string[][] { new string[] { "Repulsor Blast" }, new string[] { "Arc Reactor" } });
            CardGate.RequireEach("Twin Storm", new string[][] { new string[] { "Mjolnir" }, new string[] { "Stormbreaker" } });
            CustomCard.BuildCard<McuRepulsorCard>();
            CustomCard.BuildCard<McuWebCard>();
            CustomCard.BuildCard<McuMjolnirCard>();
            CustomCard.BuildCard<McuShieldCard>();
            CustomCard.BuildCard<McuClawsCard>();
            CustomCard.BuildCard<McuRageCard>();
            CustomCard.BuildCard<McuPowerCard>();
            CustomCard.BuildCard<McuSpaceCard>();
            CustomCard.BuildCard<McuTimeCard>();
            CustomCard.BuildCard<McuReactorCard>();
            CustomCard.BuildCard<McuSenseCard>();
            CustomCard.BuildCard<McuStormCard>();
            CustomCard.BuildCard<McuHealingCard>();
            CustomCard.BuildCard<McuGauntletCard>();
            CustomCard.BuildCard<McuUnibeamCard>();
            CustomCard.BuildCard<McuTwinStormCard>();
            Plugin.Log?.LogInfo("[MARVEL] Section built: 16 cards (2 combos).");
        }

        internal static void OnBattleStart()
        {
            Clear(true);
        }

        internal static void OnPointEnd()
        {
            Clear(false);
        }

        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                McuLog.Warn("Round reset", e);
            }
        }
    }
}
