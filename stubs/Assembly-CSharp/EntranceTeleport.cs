// Stand-in for the game's EntranceTeleport (Assembly-CSharp): a door between outside and inside,
// linked to its other side.
using Unity.Netcode;
using UnityEngine;

public partial class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    // True on the outside door (the one that leads into the building).
    public bool isEntranceToBuilding;
    public EntranceTeleport exitScript;

    // Links this door to the door of the same id on the other side; false when there is none.
    public bool FindExitPoint()
    {
        foreach (EntranceTeleport other in FindObjectsOfType<EntranceTeleport>())
        {
            if (other == this || other.entranceId != entranceId || other.isEntranceToBuilding == isEntranceToBuilding)
                continue;
            exitScript = other;
            return true;
        }
        return false;
    }

    // Gives the player going through the reverb settings of the side it arrives on.
    public void SetAudioPreset(int playerObj)
    {
        AudioReverbPresets presets = FindObjectOfType<AudioReverbPresets>();
        if (presets == null || StartOfRound.Instance == null)
            return;
        if (playerObj < 0 || playerObj >= StartOfRound.Instance.allPlayerScripts.Length)
            return;
        StartOfRound.Instance.allPlayerScripts[playerObj].currentAudioTrigger = null;
    }
}
