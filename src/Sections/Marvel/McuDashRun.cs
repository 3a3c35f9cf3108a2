/*
 * Holds the mutable state of one dash in progress (owner, cached player components, direction,
 * start point, speed, remaining distance and time, ticks and tag) with no behaviour of its own.
 */
using CrossverseCards.Core;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.Marvel
{
    /// <summary>One live dash.</summary>
    internal sealed class McuDashRun
    {
        public Player Owner;
        public CharacterData Data;
        public PlayerVelocity Pv;
        public Vector2 Dir;
        public Vector2 StartPos;
        public float Speed;
        public float Left, TimeLeft, ExitKeep, StartedAt;
        public int Ticks;
        public bool Seen;
        public string Tag;
    }
}
