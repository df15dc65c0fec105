// Stand-in for the game's GameNetworkManager (Assembly-CSharp): its Start, run once in the main
// menu before the first frame, when every mod has loaded and no session is running yet.
using UnityEngine;

public partial class GameNetworkManager : MonoBehaviour
{
    // The game readies its network session here (Steam or LAN); the stand-in has nothing to set
    // up, the menu's NetworkManager already has its transport.
    private void Start()
    {
    }
}
