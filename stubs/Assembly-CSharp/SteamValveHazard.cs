// Stand-in for the game's SteamValveHazard (Assembly-CSharp): a steam valve that bursts and can be
// repaired.
using Unity.Netcode;
using UnityEngine;

public partial class SteamValveHazard : NetworkBehaviour
{
    public bool valveHasBurst;
    public bool valveHasBeenRepaired;
    public AudioSource valveAudio;

    // A repaired valve keeps valveHasBurst set; only its steam sound stops.
    public void Update()
    {
        if (valveAudio == null)
            return;
        bool steaming = valveHasBurst && !valveHasBeenRepaired;
        if (steaming && !valveAudio.isPlaying)
            valveAudio.Play();
        else if (!steaming && valveAudio.isPlaying)
            valveAudio.Stop();
    }
}
