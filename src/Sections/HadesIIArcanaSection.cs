/*
 * Hades II Arcana section: BindConfig binds ArcCfg, and Build registers fourteen Arc cards and
 * then the CardGate rules: two exclusive groups, three RequireAny unlocks and two RequireEach
 * aspect gates. Both round hooks go through Clear, which runs eight Arc cleanup calls in a fixed
 * order. Each call is wrapped by Try, so a throw is logged through ArcLog and the remaining steps
 * still run.
 */
using System;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.HadesIIArcana;
using UnboundLib.Cards;

namespace CrossverseCards.Sections
{
    internal static class HadesIIArcanaSection
    {
        internal const string Name = "HADES II ARCANA";

        internal static void BindConfig(ConfigFile cfg)
        {
            ArcCfg.Bind(cfg);
        }

        internal static void Build()
        {
            CustomCard.BuildCard<ArcWaywardCard>();
            CustomCard.BuildCard<ArcHuntressCard>();
            CustomCard.BuildCard<ArcTitanCard>();
            CustomCard.BuildCard<ArcSorceressCard>();
            CustomCard.BuildCard<ArcMoonWaterCard>();
            CustomCard.BuildCard<ArcEclipseCard>();
            CustomCard.BuildCard<ArcStaffCard>();
            CustomCard.BuildCard<ArcBladesCard>();
            CustomCard.BuildCard<ArcAxeCard>();
            CustomCard.BuildCard<ArcDeathCard>();
            CustomCard.BuildCard<ArcMoonCard>();
            CustomCard.BuildCard<ArcWolfHowlCard>();
            CustomCard.BuildCard<ArcCirceCard>();
            CustomCard.BuildCard<ArcSeleneCard>();
            // Exclusive takes one group of names per call, so the hex list and the Sister
            // Blades/Moonstone Axe pair are two separate groups.
            CardGate.Exclusive(ArcNames.Hexes);
            CardGate.Exclusive(new string[] { "Sister Blades", "Moonstone Axe" });
            CardGate.RequireAny("Death", ArcNames.BaseArcana);
            CardGate.RequireAny("The Moon", ArcNames.Hexes);
            CardGate.RequireAny("Wolf Howl", new string[] { "The Huntress", "Sister Blades" });
            // Each inner array is one group for RequireEach: here there are two single-name
            // groups, while Selene below pairs the whole hex list with The Moon.
            CardGate.RequireEach("Aspect of Circe", new string[][] { new string[] { "Witch's Staff" }, new string[] { "The Sorceress" } });
            CardGate.RequireEach("Aspect of Selene", new string[][] { ArcNames.Hexes, new string[] { "The Moon" } });
            Plugin.Log?.LogInfo("[HADES II ARCANA] Section built: 14 cards (3 unlocks, 2 Aspect combos).");
        }

        internal static void OnBattleStart()
        {
            Clear(true);
        }

        internal static void OnPointEnd()
        {
            Clear(false);
        }

        private static void Clear(bool battleStart)
        {
            // Only ArcTechnique.ResetAll sees the battleStart flag; the other seven steps run the
            // same way at battle start and at point end.
            Try(() => ArcTechnique.ResetAll(battleStart));
            Try(ArcTimeBubble.ClearAll);
            Try(ArcEclipse.ClearAll);
            Try(ArcWolf.ClearAll);
            Try(ArcCrescent.ClearAll);
            Try(ArcDasher.StopAll);
            Try(ArcStatus.Clear);
            Try(ArcHurt.Clear);
        }

        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ArcLog.Warn("Round reset", e);
            }
        }
    }
}
