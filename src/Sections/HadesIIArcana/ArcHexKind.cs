/*
 * Hex kinds, with None as the default zero value.
 */
using UnityEngine;
using UnboundLib;
using Photon.Pun;
using TMPro;
using CrossverseCards.Cards;

namespace CrossverseCards.Sections.HadesIIArcana
{
    internal enum ArcHexKind { None, MoonWater, Eclipse, WolfHowl }
}
