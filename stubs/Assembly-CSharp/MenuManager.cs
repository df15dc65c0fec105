// Stand-in for the game's MenuManager (Assembly-CSharp): the main menu (present only in the menu
// scene).
using TMPro;
using Unity.Netcode;
using UnityEngine;

public partial class MenuManager : MonoBehaviour
{
    public TextMeshProUGUI menuNotificationText;

    private void Start()
    {
    }

    // LAN join: starts the client, which waits for the host's approval and hears its connection's
    // callbacks.
    public void StartAClient()
    {
        if (NetworkManager.Singleton == null) return;
        GameNetworkManager.Instance.localClientWaitingForApproval = true;
        GameNetworkManager.Instance.SubscribeToConnectionCallbacks();
        NetworkManager.Singleton.StartClient();
    }

    public void DisplayMenuNotification(string notificationText, string buttonText)
    {
        if (menuNotificationText != null) menuNotificationText.text = notificationText;
    }
}
