// Stand-in for the WesleysInteriorTools mod (not the mod itself): an interior object shown only
// when the local player is one of the listed players. The event reads the local player at once: while
// a player is still joining there is none yet, and it throws.
using System;
using UnityEngine;

namespace WesleysInteriorTools.Features
{
    public partial class SteamIdEvent : MonoBehaviour
    {
        public string[] playerNames = new string[0];
        public GameObject eventObject;

        public void RunEvent()
        {
            string name = GameNetworkManager.Instance.localPlayerController.playerUsername;
            if (Array.IndexOf(playerNames, name) >= 0 && eventObject != null) eventObject.SetActive(true);
        }
    }
}
