/*
 * Declares the gauge contract for this section and a table of name constants. IMcuGauge exposes an
 * order, a segment count, how many are lit and a colour. McuNames holds display strings, so each
 * name lives in one place and every use shares the same spelling.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnboundLib;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using CrossverseCards.Cards;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>
    /// A gauge is shown as GaugeCount segments, of which GaugeLit are lit, drawn in GaugeColor.
    /// </summary>
    internal interface IMcuGauge
    {
        int GaugeOrder { get; }
        int GaugeCount { get; }
        int GaugeLit { get; }
        Color GaugeColor { get; }
    }

    /// <summary>
    /// Display names; a change here changes every place that reads the constant.
    /// </summary>
    internal static class McuNames
    {
        internal const string Repulsor = "Repulsor Blast";
        internal const string Reactor = "Arc Reactor";
        internal const string Web = "Web Shooters";
        internal const string Sense = "Spider-Sense";
        internal const string Mjolnir = "Mjolnir";
        internal const string Storm = "Stormbreaker";
        internal const string Shield = "Vibranium Shield";
        internal const string Claws = "Adamantium Claws";
        internal const string Healing = "Healing Factor";
        internal const string Rage = "Gamma Rage";
        internal const string Power = "Power Stone";
        internal const string Space = "Space Stone";
        internal const string Time = "Time Stone";
        internal const string Gauntlet = "Infinity Gauntlet";
        internal const string Unibeam = "Unibeam";
        internal const string TwinStorm = "Twin Storm";
    }
}
