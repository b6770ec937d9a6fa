/*
 * Stand-in for the lobby add-on (assembly RoundsWithFriends): the selection view with the members
 * that OrbPNG.Start looks up by reflection.
 */
using UnityEngine;

namespace RWF
{
    public class LobbyCharacter { public Photon.Realtime.Player networkPlayer; }
}

namespace RWF.UI
{
    public class PrivateRoomCharacterSelectionInstance : MonoBehaviour
    {
        public LobbyCharacter currentPlayer { get; set; }
        public int currentlySelectedFace;
        public HoverEvent[] buttons;
    }
}
