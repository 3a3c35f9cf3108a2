/*
 * Crossover section wiring: BindConfig binds the CxCfg settings and registers one
 * CardGate.RequireEach entry per fusion in CxFusions.All. Build registers the thirteen Cx card
 * types with CustomCard, and both round hooks run CxReset.All.
 */
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Crossover;
using UnboundLib.Cards;

namespace CrossverseCards.Sections
{
    internal static class CrossoverSection
    {
        internal const string Name = "CROSSOVER";

        internal static void BindConfig(ConfigFile cfg)
        {
            CxCfg.Bind(cfg);
            foreach (CxFusion fusion in CxFusions.All)
            {
                // Each fusion title is gated by two groups, GroupA then GroupB, passed as separate
                // arrays to RequireEach rather than merged into one list.
                CardGate.RequireEach(fusion.Title, new string[][] { fusion.GroupA, fusion.GroupB });
            }
        }

        internal static void Build()
        {
            CustomCard.BuildCard<CxHollowCard>();
            CustomCard.BuildCard<CxOrbitalCard>();
            CustomCard.BuildCard<CxScissorsCard>();
            CustomCard.BuildCard<CxGammaCard>();
            CustomCard.BuildCard<CxChainsawCard>();
            CustomCard.BuildCard<CxThunderCard>();
            CustomCard.BuildCard<CxWireCard>();
            CustomCard.BuildCard<CxClapCard>();
            CustomCard.BuildCard<CxRiftCard>();
            CustomCard.BuildCard<CxSpoonCard>();
            CustomCard.BuildCard<CxAdaptCard>();
            CustomCard.BuildCard<CxAiasCard>();
            CustomCard.BuildCard<CxSenzuCard>();
        }

        /// <summary>
        /// Battle start and point end share the same reset, so Cx state is cleared at both
        /// boundaries.
        /// </summary>
        internal static void OnBattleStart()
        {
            CxReset.All();
        }

        internal static void OnPointEnd()
        {
            CxReset.All();
        }
    }
}
