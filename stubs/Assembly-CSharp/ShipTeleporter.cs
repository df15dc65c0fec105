// Stand-in for the game's ShipTeleporter (Assembly-CSharp): the ship's teleporters; both moves look
// up the reverb presets in the scene.
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class ShipTeleporter : NetworkBehaviour
{
    // Player the next beam-up brings back to the ship.
    public PlayerControllerB playerToBeamUp;
    public Transform teleporterPosition;

    // Inverse teleporter: the player is sent into the building at teleportPos.
    public void TeleportPlayerOutWithInverseTeleporter(int playerObj, Vector3 teleportPos)
    {
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerObj];
        AudioReverbPresets presets = Object.FindObjectOfType<AudioReverbPresets>();
        player.transform.position = teleportPos;
        player.isInsideFactory = true;
    }

    // After the beam delay, the player is brought back to the ship.
    private IEnumerator beamUpPlayer()
    {
        yield return new WaitForSeconds(3f);
        PlayerControllerB player = playerToBeamUp;
        if (player == null) yield break;
        AudioReverbPresets presets = Object.FindObjectOfType<AudioReverbPresets>();
        if (teleporterPosition != null) player.transform.position = teleporterPosition.position;
        player.isInsideFactory = false;
    }
}
