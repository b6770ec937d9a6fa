/*
 * Stand-in for the game's own classes (assembly Assembly-CSharp, global namespace): just the
 * members the plug-in reads. The example host builds the scene from them.
 */
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour { public CharacterData data; }

public class CharacterData : MonoBehaviour
{
    public Collider2D mainCol;
    public PhotonView view;
}

public class HoverEvent : MonoBehaviour { }

public class ListMenuPage : MonoBehaviour { }

public class ListMenu : MonoBehaviour
{
    public static ListMenu instance;
    public ListMenuPage selectedPage;
}
