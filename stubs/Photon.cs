// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): offline mode only. Each PhotonView has an id
// and is found by it; IsMine is true for everything on this machine.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static int nextId = 1;
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        public int ViewID { get; private set; }
        public bool IsMine => true;

        private void Awake() { ViewID = nextId++; views[ViewID] = this; }
        private void OnDestroy() => views.Remove(ViewID);

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;
    }

    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; } = true;
        public static bool InRoom => false;
    }
}

// The mod imports Photon.Realtime but calls nothing in it.
namespace Photon.Realtime
{
    internal static class RealtimeNamespace { }
}
