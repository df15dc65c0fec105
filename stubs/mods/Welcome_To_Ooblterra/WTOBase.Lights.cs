// Stand-in for the Welcome To Ooblterra mod (not the mod itself): its light swap, run every frame.
// Each time it asks whether the moon is Ooblterra, then walks every light of the scene to give the
// game's sun and indirect light its own names, even when they already have them.
using UnityEngine;

namespace Welcome_To_Ooblterra
{
    public partial class WTOBase
    {
        public static void SpoofLightValues()
        {
            if (!IsOnOoblterra()) return;
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return;
            foreach (Light light in Object.FindObjectsOfType<Light>())
            {
                if (light == tod.sunDirect) light.name = "ActualSun";
                else if (light == tod.sunIndirect) light.name = "ActualIndirect";
            }
        }
    }
}
