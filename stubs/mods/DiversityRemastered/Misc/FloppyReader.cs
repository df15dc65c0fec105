// Stand-in for the Diversity Remastered mod (not the mod itself): the floppy reader, whose model is
// shown only near the local player. While a player joins, there is no local player yet: Update
// fails at every frame.
using UnityEngine;

namespace DiversityRemastered.Misc
{
    public partial class FloppyReader : MonoBehaviour
    {
        public Renderer mesh;

        private void Update()
        {
            Transform local = StartOfRound.Instance.localPlayerController.transform;
            mesh.enabled = Vector3.Distance(local.position, transform.position) < 30f;
        }
    }
}
