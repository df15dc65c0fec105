// Stand-in for the LegendWeathers mod (not the mod itself): a moon tear of the Majora weather, the
// item that falls from the moon. Its falling effects (particles, sound) run while it falls; when it
// lands they stop and it leaves its impact (a crater in the moon's map container, then the game's
// explosion), without checking that the moon is still there: after the moon left,
// NullReferenceException.
using UnityEngine;

namespace LegendWeathers.BehaviourScripts
{
    public class MoonTearItem : GrabbableObject
    {
        public ParticleSystem[] fallingParticles = new ParticleSystem[0];
        public AudioSource fallingAudio;

        public void EnableFallingEffects(bool enable)
        {
            foreach (ParticleSystem particles in fallingParticles)
            {
                if (enable) particles.Play();
                else particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (enable) fallingAudio.Play();
            else fallingAudio.Stop();
            if (enable) return;
            // The impact's crater, left in the moon's map container, then the explosion.
            var crater = new GameObject("MoonTearCrater");
            crater.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform, false);
            crater.transform.position = transform.position;
            Landmine.SpawnExplosion(transform.position, true, 2f, 5f);
        }
    }
}
