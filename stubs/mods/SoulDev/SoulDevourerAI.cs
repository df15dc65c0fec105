// Stand-in for the Soul Devourer mod (not the mod itself): its cry, played on every client. An
// interrupted cry starts again from the point it asks for, which may lie past the end of the clip
// (30 s of a 21 s clip), or in a streamed clip not loaded yet: "invalid seek position", and the cry
// starts from the beginning.
using UnityEngine;

namespace SoulDev
{
    public class SoulDevourerAI : EnemyAI
    {
        public AudioClip moaiSound;

        public void moaiSoundPlayClientRpc(float startTime)
        {
            creatureVoice.clip = moaiSound;
            creatureVoice.time = startTime;
            creatureVoice.Play();
        }
    }
}
