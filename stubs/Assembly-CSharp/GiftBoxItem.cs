// Stand-in for the game's GiftBoxItem (Assembly-CSharp): a gift box; opening it plays
// openGiftAudio with no check, so a mod box without that sound plays nothing and Unity complains.
using UnityEngine;

public partial class GiftBoxItem : GrabbableObject
{
    public AudioClip openGiftAudio;

    // Every player: the box was opened and a present came out.
    public void OpenGiftBoxClientRpc()
    {
        GetComponent<AudioSource>().PlayOneShot(openGiftAudio);
    }

    // Every player: the box was opened and was empty.
    public void OpenGiftBoxNoPresentClientRpc()
    {
        GetComponent<AudioSource>().PlayOneShot(openGiftAudio);
    }
}
