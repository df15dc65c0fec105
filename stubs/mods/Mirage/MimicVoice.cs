// Stand-in for the Mirage mod (not the mod itself): a monster's copied voice. Mirage's module
// MimicVoice holds the component MimicVoice (the nested name Mirage.Unity.MimicVoice+MimicVoice;
// an interface stands for the module here, since C# forbids a class nested in a class of the same
// name). Awake prepares the voice on the voice chat at once: while a player is still joining, voice
// chat has not started and it throws.
using UnityEngine;

namespace Mirage.Unity
{
    public partial interface MimicVoice
    {
        public partial class MimicVoice : MonoBehaviour
        {
            public string voiceChannel;

            private void Awake()
            {
                voiceChannel = Hook.Dissonance.getDissonance().name + "/" + gameObject.name;
            }
        }
    }
}
