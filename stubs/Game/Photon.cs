/*
 * Stand-in for Photon (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun): an in-process room
 * with players and their custom properties. No network: the example host sets the room, the local
 * player and what other players' clients would have published.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }
    }
}

namespace Photon.Realtime
{
    public class Room { public string Name; }

    public class Player
    {
        public Player(bool isLocal) { IsLocal = isLocal; }
        public bool IsLocal { get; }
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();

        // Merged at once and accepted, as Photon answers in a room.
        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Photon.Realtime.Room CurrentRoom { get; set; }
        public static bool OfflineMode { get; set; }
        public static Photon.Realtime.Player LocalPlayer { get; set; } = new Photon.Realtime.Player(true);
    }

    public class PhotonView : MonoBehaviour
    {
        public Photon.Realtime.Player Owner;
        public bool IsMine { get { return Owner != null && Owner.IsLocal; } }
    }
}
