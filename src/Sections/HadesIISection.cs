/*
 * Hades II section: BindConfig binds HzCfg, and Build first gates every duo in HzNames.Duos, then
 * registers fourteen Hz card types. Both round hooks call the same Clear, which runs four Hz
 * cleanup calls through Try. A failing step is logged via HzLog without skipping the rest.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.HadesII;
using UnboundLib.Cards;

namespace CrossverseCards.Sections
{
    internal static class HadesIISection
    {
        internal const string Name = "HADES II";

        internal static void BindConfig(ConfigFile cfg)
        {
            HzCfg.Bind(cfg);
        }

        internal static void Build()
        {
            foreach (KeyValuePair<string, string[]> duo in HzNames.Duos)
            {
                // Each Duos entry maps a card title to its god names, and Value[0] and Value[1]
                // become two single-name groups. A value array shorter than two throws here, and
                // any entries past the second are ignored.
                CardGate.RequireEach(duo.Key, new string[][] { new string[] { duo.Value[0] }, new string[] { duo.Value[1] } });
            }
            CustomCard.BuildCard<HzZeusCard>();
            CustomCard.BuildCard<HzHeraCard>();
            CustomCard.BuildCard<HzPoseidonCard>();
            CustomCard.BuildCard<HzDemeterCard>();
            CustomCard.BuildCard<HzApolloCard>();
            CustomCard.BuildCard<HzAphroditeCard>();
            CustomCard.BuildCard<HzHephaestusCard>();
            CustomCard.BuildCard<HzHestiaCard>();
            CustomCard.BuildCard<HzAresCard>();
            CustomCard.BuildCard<HzHermesCard>();
            CustomCard.BuildCard<HzVowCard>();
            CustomCard.BuildCard<HzBoilCard>();
            CustomCard.BuildCard<HzFreezerCard>();
            CustomCard.BuildCard<HzCharmCard>();
            Plugin.Log?.LogInfo("[HADES II] Section built: 14 cards (4 Duo boons gated on both gods).");
        }

        internal static void OnBattleStart()
        {
            Clear();
        }

        internal static void OnPointEnd()
        {
            Clear();
        }

        private static void Clear()
        {
            Try(HzState.Clear);
            Try(HzDasher.StopAll);
            Try(HzRift.ClearAll);
            Try(HzBoonBase.ResetAll);
        }

        private static void Try(Action action)
        {
            try
            {
                // Exceptions are caught per action, so the sequence in Clear still completes when
                // an earlier step throws.
                action();
            }
            catch (Exception e)
            {
                HzLog.Warn("Round reset", e);
            }
        }
    }
}
