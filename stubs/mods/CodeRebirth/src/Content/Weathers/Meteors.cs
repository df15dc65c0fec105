// Stand-in for the CodeRebirth mod (not the mod itself): a meteor of the meteor shower. The mod
// mutes decorative meteors by turning their sound source off, yet Start plays that source anyway
// ("Can not play a disabled audio source").
using Unity.Netcode;
using UnityEngine;

namespace CodeRebirth.src.Content.Weathers
{
    public partial class Meteors : NetworkBehaviour
    {
        public AudioSource travelAudio;

        private void Start()
        {
            travelAudio.Play();
        }
    }
}
