// Stand-in for the game's GameNetworkManager (Assembly-CSharp): the local game session (host or
// client, save file, connection callbacks, disconnection).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public string username = "Player";
    public PlayerControllerB localPlayerController;
    public bool isHostingGame;
    public bool isDisconnecting;
    public bool localClientWaitingForApproval;
    public int disconnectReason;
    // Players in the session, the host included (server side).
    public int connectedPlayers;
    public string currentSaveFileName = "LCSaveFile1";
    // True in a LAN game (played without Steam).
    public bool disableSteam;

    private void Awake()
    {
        Instance = this;
    }

    // Client: joins a lobby and waits for the host's approval.
    public void JoinLobby()
    {
        localClientWaitingForApproval = true;
    }

    // Host: starts the session from the menu, hearing the players' connections.
    public void StartHost()
    {
        isHostingGame = true;
        SubscribeToConnectionCallbacks();
        NetworkManager.Singleton.StartHost();
    }

    // The game hears the local NetworkManager's connections from the start of a session (host or
    // client) until it leaves it.
    public void SubscribeToConnectionCallbacks()
    {
        NetworkManager nm = NetworkManager.Singleton;
        nm.OnClientConnectedCallback += Singleton_OnClientConnectedCallback;
        nm.OnClientDisconnectCallback += Singleton_OnClientDisconnectCallback;
    }

    // Server: a client connected.
    public void Singleton_OnClientConnectedCallback(ulong clientId)
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) connectedPlayers++;
    }

    // Client: its own connection ended while it waited for approval: the host refused it.
    // Server: a client left. Only a client the game had accepted (in StartOfRound.ClientPlayerList)
    // is taken off the count.
    public void Singleton_OnClientDisconnectCallback(ulong clientId)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm != null && !nm.IsServer)
        {
            if (clientId == nm.LocalClientId && localClientWaitingForApproval) OnLocalClientConnectionDisapproved(clientId);
            return;
        }
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !round.ClientPlayerList.ContainsKey(clientId)) return;
        round.ClientPlayerList.Remove(clientId);
        connectedPlayers--;
    }

    // Client: the host refused the connection; the main menu shows why.
    public void OnLocalClientConnectionDisapproved(ulong clientId)
    {
        localClientWaitingForApproval = false;
        string reason = NetworkManager.Singleton != null ? NetworkManager.Singleton.DisconnectReason : null;
        MenuManager menu = Object.FindObjectOfType<MenuManager>();
        menu.DisplayMenuNotification("Connexion refusée par l'hôte : " + reason, "[ Retour ]");
    }

    public void Disconnect()
    {
        if (isDisconnecting) return;
        isDisconnecting = true;
        StartDisconnect();
    }

    public void StartDisconnect()
    {
        if (isHostingGame) SaveGame();
        NetworkManager nm = NetworkManager.Singleton;
        if (nm != null)
        {
            nm.OnClientConnectedCallback -= Singleton_OnClientConnectedCallback;
            nm.OnClientDisconnectCallback -= Singleton_OnClientDisconnectCallback;
            nm.Shutdown();
        }
        isHostingGame = false;
        localPlayerController = null;
    }

    // Host: saves the game.
    public void SaveGame()
    {
        if (!isHostingGame) return;
        SaveGameValues();
    }

    // Host: writes the round's values into the save file.
    public void SaveGameValues()
    {
        if (!isHostingGame) return;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        if (StartOfRound.Instance != null) ES3.Save("CurrentPlanetID", StartOfRound.Instance.currentLevelID, currentSaveFileName);
    }

    // Host: the crew was fired; the saved round values are erased.
    public void ResetSavedGameValues()
    {
        if (!isHostingGame) return;
        ES3.DeleteKey("GroupCredits", currentSaveFileName);
        ES3.DeleteKey("CurrentPlanetID", currentSaveFileName);
    }
}
