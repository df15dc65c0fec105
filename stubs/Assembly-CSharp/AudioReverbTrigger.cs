// Stand-in for the game's AudioReverbTrigger (Assembly-CSharp): a reverb zone and its ambience
// changes for the player inside it.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class AudioReverbTrigger : NetworkBehaviour
{
    public switchToAudio[] audioChanges = new switchToAudio[0];

    // The zone's sources that it turns on start silent; a change without a source fails here.
    public void Start()
    {
        if (audioChanges == null)
            return;
        foreach (switchToAudio change in audioChanges)
            if (change.turnAudioOn)
                change.audio.Stop();
    }

    // Every frame a player stays in the zone; a player not yet in this zone gets its changes.
    public void OnTriggerStay(Collider other)
    {
        if (other == null || !other.CompareTag("Player"))
            return;
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null || player.currentAudioTrigger == this)
            return;
        ChangeAudioReverbForPlayer(player);
    }

    // Looks the presets up, then plays or stops the zone's sources (a disabled source is started
    // all the same).
    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript)
    {
        AudioReverbPresets presets = FindObjectOfType<AudioReverbPresets>();
        if (presets == null || pScript == null)
            return;
        pScript.currentAudioTrigger = this;
        if (audioChanges == null)
            return;
        foreach (switchToAudio change in audioChanges)
        {
            if (change == null || change.audio == null)
                continue;
            if (change.turnAudioOn)
                change.audio.Play();
            else
                change.audio.Stop();
        }
    }
}
