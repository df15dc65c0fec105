// Stand-in for the game's StartOfRound (Assembly-CSharp): the ship and the round's state (players,
// moons, phase), with the RPCs and steps the fixes patch.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    // Client id -> index in allPlayerScripts, for every player the game has accepted.
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    // Players besides the host.
    public int connectedPlayersAmount;
    public int livingPlayers;
    public bool localPlayerUsingController;
    public bool allowLocalPlayerDeath = true;

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int defaultPlanet;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipIsLeaving;

    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public Transform elevatorTransform;
    public Camera activeCamera;
    public GameObject explosionPrefab;
    // Body prefabs, by death kind (PlayerControllerB.SpawnDeadBody uses them).
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public int collidersAndRoomMaskAndDefault = ~0;

    // Players revived at the end of a round; EndOfGame waits until all of them are.
    private int playersRevived;
    // Clients that told the server their scene is loaded.
    public List<ulong> fullyLoadedPlayers = new List<ulong>();

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
    }

    // Local player left the game: nothing of the round is modelled here.
    public void OnLocalDisconnect()
    {
    }

    // Server: the lever starts the landing.
    public void StartGame()
    {
        inShipPhase = false;
    }

    // Every player: the ship goes to another moon; the terminal's credits follow the server's.
    public void ChangeLevelClientRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
    }

    // The ship is back in orbit and may land again.
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipIsLeaving = false;
    }

    // The ship has left the moon.
    public void ShipHasLeft()
    {
        shipIsLeaving = false;
        inShipPhase = true;
    }

    public void OnShipLandedMiscEvents()
    {
    }

    // End of a round: waits until every player is revived, then the ship is back in orbit. A
    // player who never reports stops the ship here for ever.
    public IEnumerator EndOfGame(int bodiesInsured = 0)
    {
        playersRevived = 0;
        yield return new WaitUntil(() => playersRevived >= connectedPlayersAmount + 1);
        playersRevived = 0;
        inShipPhase = true;
    }

    // Server: one more player is revived (EndOfGame waits for these).
    public void PlayerHasRevivedServerRpc()
    {
        playersRevived++;
    }

    private const uint PlayerLoadedServerRpcId = 4249638645u;

    // Server: a client's scene is loaded. A client sends it as soon as its scene is loaded,
    // spawned or not: sent before this object is spawned on the client, it names network object
    // 0 and the server never runs it.
    [ServerRpc(RequireOwnership = false)]
    public void PlayerLoadedServerRpc(ulong clientId)
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Server && (nm.IsClient || nm.IsHost))
        {
            ServerRpcParams p = default;
            FastBufferWriter w = __beginSendServerRpc(PlayerLoadedServerRpcId, p, RpcDelivery.Reliable);
            w.WriteValueSafe(in clientId);
            __endSendServerRpc(ref w, PlayerLoadedServerRpcId, p, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Server || !(nm.IsServer || nm.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        if (!fullyLoadedPlayers.Contains(clientId)) fullyLoadedPlayers.Add(clientId);
    }

    private static void __rpc_handler_PlayerLoadedServerRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out ulong clientId);
        target.__rpc_exec_stage = __RpcExecStage.Server;
        ((StartOfRound)target).PlayerLoadedServerRpc(clientId);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(PlayerLoadedServerRpcId, __rpc_handler_PlayerLoadedServerRpc, "PlayerLoadedServerRpc");
        base.__initializeRpcs();
    }

    // Every player: the server accepted a client and gave it a player slot.
    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, int assignedPlayerObjectId)
    {
        ClientPlayerList[clientId] = assignedPlayerObjectId;
        connectedPlayersAmount = connectedPlayers;
        PlayerControllerB player = allPlayerScripts[assignedPlayerObjectId];
        player.actualClientId = clientId;
        player.isPlayerControlled = true;
    }

    // Server: a joining client asks for the items players already hold.
    public void SyncAlreadyHeldObjectsServerRpc(int joiningClientId)
    {
    }

    // A joining client: the host's ship items are stored in the ship (parented to the elevator).
    public void SyncShipUnlockablesClientRpc()
    {
        foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g.isInShipRoom || g.isInElevator) g.transform.SetParent(elevatorTransform, true);
        }
    }

    // Gives each player slot the voice object found at the same index among every
    // PlayerVoiceIngameSettings, inactive ones included.
    public void RefreshPlayerVoicePlaybackObjects()
    {
        PlayerVoiceIngameSettings[] voices = Object.FindObjectsOfType<PlayerVoiceIngameSettings>(true);
        for (int i = 0; i < allPlayerScripts.Length && i < voices.Length; i++)
        {
            if (allPlayerScripts[i] == null) continue;
            allPlayerScripts[i].currentVoiceChatIngameSettings = voices[i];
            allPlayerScripts[i].currentVoiceChatAudioSource = voices[i].voiceAudio;
        }
    }
}
