// Stand-in for the game's PlayerVoiceIngameSettings (Assembly-CSharp): a player's voice object.
// Turned back on (a player who came back), it keeps whatever voiceAudio it had, possibly none.
using UnityEngine;

public partial class PlayerVoiceIngameSettings : MonoBehaviour
{
    public AudioSource voiceAudio;

    private void OnEnable()
    {
    }
}
