// Stand-in for the FacilityMeltdown mod (not the mod itself): the final explosion, whose fog grows
// with it. Awake looks for the fog on the explosion's own object only, while the prefab has it on
// a child, so the fog is never found and never grows.
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
    public class FacilityExplosionHandler : MonoBehaviour
    {
        private LocalVolumetricFog fog;
        private float lifetime;

        private void Awake()
        {
            fog = GetComponent<LocalVolumetricFog>();
        }

        private void Update()
        {
            lifetime += Time.deltaTime;
            if (fog != null) fog.parameters.size = Vector3.one * (10f + lifetime * 50f);
        }
    }
}
