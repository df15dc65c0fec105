// Stand-in for the Diversity Remastered mod (not the mod itself): the Bracken's revamp component,
// which flickers the powered light nearest to the Bracken. It takes DiversityManager.brackenLights
// as it is: with an empty list no light is found and the flicker fails (an error at every check,
// about 50 a second), with a null list the loop itself fails.
using UnityEngine;

namespace DiversityRemastered.Monsters
{
    public partial class BrakenRevamp : MonoBehaviour
    {
        public void CheckLights()
        {
            Animator nearest = null;
            float best = float.MaxValue;
            foreach (Animator light in DiversityManager.brackenLights)
            {
                float distance = Vector3.Distance(light.transform.position, transform.position);
                if (distance < best)
                {
                    best = distance;
                    nearest = light;
                }
            }
            nearest.SetTrigger("Flicker");
        }
    }
}
