/*
 * Weapon fusion section wiring: BindConfig binds WfCfg and gates each fusion title on its two
 * ingredient names with RequireAny. Build registers ten Wf card types and installs WfBus, and the
 * round hooks reset Wf state through WfReset.All.
 */
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Fusion;
using UnboundLib.Cards;

namespace CrossverseCards.Sections
{
    internal static class FusionSection
    {
        internal const string Name = "WEAPON FUSION";

        internal static void BindConfig(ConfigFile cfg)
        {
            WfCfg.Bind(cfg);
            foreach (WfFusion fusion in WfFusions.All)
            {
                // Unlike the crossover gates, A and B go into one flat list passed to RequireAny.
                CardGate.RequireAny(fusion.Title, new string[] { fusion.A, fusion.B });
            }
        }

        internal static void Build()
        {
            CustomCard.BuildCard<WfCrescentCard>();
            CustomCard.BuildCard<WfBladewingCard>();
            CustomCard.BuildCard<WfRicochetCard>();
            CustomCard.BuildCard<WfBrimEdgeCard>();
            CustomCard.BuildCard<WfBlastCrowsCard>();
            CustomCard.BuildCard<WfOverloadCard>();
            CustomCard.BuildCard<WfBloodRingCard>();
            CustomCard.BuildCard<WfSentinelCard>();
            CustomCard.BuildCard<WfHellbirdCard>();
            CustomCard.BuildCard<WfHelixCard>();
            WfBus.Install();
        }

        internal static void OnBattleStart()
        {
            // WfBus.Install runs here as well as at the end of Build, so it is called more than
            // once, and always before the reset.
            WfBus.Install();
            WfReset.All();
        }

        internal static void OnPointEnd()
        {
            WfReset.All();
        }
    }
}
