/*
 * Describes one attack as a single record: player, weapon name, kind, origin, direction, end point
 * and power.
 */
using UnityEngine;

namespace CrossverseCards.Sections.Fusion
{
    internal struct WfAttack
    {
        public Player P;
        public string Weapon;
        public WfKind Kind;
        public Vector2 Origin;
        public Vector2 Dir;
        public Vector2 End;
        public float Power;
    }

    internal enum WfKind
    {
        Slash,
        Throw,
        Punch,
        Crow,
        Beam,
        Brimstone,
    }
}
