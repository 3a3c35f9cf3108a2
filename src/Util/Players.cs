using Photon.Pun;
using UnityEngine;

namespace CrossverseCards.Util
{
    /// <summary>Player lookups shared by every section.</summary>
    internal static class Players
    {
        /// <summary>The player with that id, or null.</summary>
        internal static Player ById(int playerID)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return null;
            foreach (Player p in PlayerManager.instance.players)
                if (p != null && p.playerID == playerID) return p;
            return null;
        }

        /// <summary>True when this machine controls that player; offline every local player counts.</summary>
        internal static bool IsLocal(CharacterData data)
        {
            if (data == null) return false;
            if (!Networked) return true;
            return data.view != null && data.view.IsMine;
        }

        /// <summary>True only in an online room.</summary>
        internal static bool Networked => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        /// <summary>The body radius in world units: 0.5 for a normal-size body.</summary>
        internal static float Radius(Player p)
        {
            if (p == null) return 0.5f;
            return 0.5f * Mathf.Abs(p.transform.localScale.x);
        }
    }
}
