/*
 * Matrix section: BindConfig binds MxConfig, and Build registers fourteen Mx card types and then
 * its CardGate rules. The round hooks clear ten kinds of transient Mx state, and battle start also
 * refuels through MxOne.RefuelAll after clearing. Unlike the Hades sections, each hook wraps its
 * whole sequence in a single try, so an exception ends that hook and is logged as a warning with
 * the phase name.
 */
using System;
using BepInEx.Configuration;
using CrossverseCards.Core;
using CrossverseCards.Sections.Matrix;
using UnboundLib.Cards;

namespace CrossverseCards.Sections
{
    internal static class MatrixSection
    {
        internal const string Name = "THE MATRIX";

        internal static void BindConfig(ConfigFile cfg)
        {
            MxConfig.Bind(cfg);
        }

        internal static void Build()
        {
            CustomCard.BuildCard<MxRedPillCard>();
            CustomCard.BuildCard<MxBluePillCard>();
            CustomCard.BuildCard<MxDodgeCard>();
            CustomCard.BuildCard<MxSpoonCard>();
            CustomCard.BuildCard<MxKungFuCard>();
            CustomCard.BuildCard<MxReplicationCard>();
            CustomCard.BuildCard<MxSentinelCard>();
            CustomCard.BuildCard<MxLeapCard>();
            CustomCard.BuildCard<MxCodeRainCard>();
            CustomCard.BuildCard<MxStopCard>();
            CustomCard.BuildCard<MxOneCard>();
            CustomCard.BuildCard<MxEmpCard>();
            CustomCard.BuildCard<MxGlitchCard>();
            CustomCard.BuildCard<MxBulletTimeCard>();
            CardGate.Exclusive(new string[] { "Red Pill", "Blue Pill" });
            CardGate.RequireAny("Stop Bullets", new string[] { "Bullet Dodge", "There Is No Spoon" });
            CardGate.RequireAny("The One", new string[] { "Red Pill" });
            // The One carries two gates: a RequireAny on Red Pill and a per-player rule from
            // MxOneGatePatch.Qualifies.
            CardGate.RequireRule("The One", new Func<Player, bool>(MxOneGatePatch.Qualifies));
            CardGate.RequireAny("Hovercraft EMP", new string[] { "Sentinel Swarm", "Code Rain" });
            CardGate.RequireAny("Glitch in the System", new string[] { "Replication", "Blue Pill", "Rooftop Leap" });
            CardGate.RequireEach("Bullet Time", new string[][] { new string[] { "Bullet Dodge" }, new string[] { "Stop Bullets" } });
            Plugin.Log?.LogInfo("[THE MATRIX] Section built: 14 cards (1 combo).");
        }

        internal static void OnBattleStart()
        {
            try
            {
                ClearTransient();
                // RefuelAll runs only after ClearTransient returns; if any ClearAll throws, the
                // remaining clears and the refuel are skipped for this battle start.
                MxOne.RefuelAll();
            }
            catch (Exception e)
            {
                // The whole exception, not only its message, goes into the log.
                Plugin.Log?.LogWarning("[THE MATRIX] battle start: " + e);
            }
        }

        internal static void OnPointEnd()
        {
            try
            {
                ClearTransient();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[THE MATRIX] point end: " + e);
            }
        }

        /// <summary>
        /// Both hooks share this method, and the ten calls run in this order, starting with MxMover
        /// and ending with MxBulletTime.
        /// </summary>
        private static void ClearTransient()
        {
            MxMover.ClearAll();
            MxDodge.ClearAll();
            MxEmpoweredShot.ClearAll();
            MxStop.ClearAll();
            MxKungFu.ClearAll();
            MxReplication.ClearAll();
            MxSentinel.ClearAll();
            MxEmp.ClearAll();
            MxGlitch.ClearAll();
            MxBulletTime.ClearAll();
        }
    }
}
