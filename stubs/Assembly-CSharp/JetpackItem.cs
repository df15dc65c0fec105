// Stand-in for the game's JetpackItem (Assembly-CSharp): the jetpack; switching it on looks up the
// reverb presets in the scene.
using UnityEngine;

public partial class JetpackItem : GrabbableObject
{
    public void ActivateJetpack()
    {
        AudioReverbPresets presets = Object.FindObjectOfType<AudioReverbPresets>();
        isBeingUsed = true;
    }
}
