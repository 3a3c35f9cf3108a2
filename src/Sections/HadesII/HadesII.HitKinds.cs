/*
 * Effect kinds, pop kinds and IHzOnHit, a hook that receives the struck player, the hit point and
 * the velocity.
 */
using UnityEngine;
using UnboundLib;
using Photon.Pun;

namespace CrossverseCards.Sections.HadesII
{
    internal enum HzFxKind
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no member.
        /// </summary>
        Bolt = 1,
        VowBolt,
        Echo,
        Hitch,
        Splash,
        Blast,
        Geyser,
        Chill,
        Freeze,
        Scorch,
        Detonate,
        Daze,
        Weak,
        Charm,
        Phase,
    }

    internal enum HzPop
    {
        Weak,
        Chill,
        Daze,
        Hitch,
        Scorch,
        Charm,
    }

    internal interface IHzOnHit
    {
        /// <summary>
        /// Each implementer reports an integer order alongside its hit handler.
        /// </summary>
        int HitOrder { get; }

        void OnBulletHit(Player target, Vector2 point, Vector2 vel);
    }
}
