/*
 * Declares the gauge contract for this section and its name constants. Unlike the count-based
 * gauge elsewhere, ISwGauge has only an on/off ready flag, an order and a colour. SwNames keeps
 * each display string in one place.
 */
using UnityEngine;
using Photon.Pun;
using UnboundLib;
using HarmonyLib;
using TMPro;
using CrossverseCards.Cards;

namespace CrossverseCards.Sections.StarWars
{
    internal interface ISwGauge
    {
        int GaugeOrder { get; }
        /// <summary>
        /// A single flag rather than a count, so the gauge is either ready or not.
        /// </summary>
        bool GaugeReady { get; }
        Color GaugeColor { get; }
    }

    internal static class SwNames
    {
        /// <summary>
        /// Display names; a change here changes every place that reads the constant.
        /// </summary>
        internal const string Lightsaber = "Lightsaber";
        internal const string SaberThrow = "Saber Throw";
        internal const string Kyber = "Kyber Crystal";
        internal const string Push = "Force Push";
        internal const string Pull = "Force Pull";
        internal const string Lightning = "Force Lightning";
        internal const string Choke = "Force Choke";
        internal const string Jump = "Force Jump";
        internal const string Detonator = "Thermal Detonator";
        internal const string Jetpack = "Jetpack";
        internal const string Beskar = "Beskar Armor";
        internal const string Light = "Light Side Mastery";
        internal const string Dark = "Dark Side Mastery";
        internal const string Sweep = "Force Saber Sweep";
    }
}
