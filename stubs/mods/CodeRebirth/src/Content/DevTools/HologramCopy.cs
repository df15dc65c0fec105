// Stand-in for the CodeRebirth mod (not the mod itself): the DebugStick's hologram copy. It clones the
// object and strips the clone down to its mesh, removing the components in the order they sit on
// the object, so a component another one requires is refused by the engine ("Can't remove ...").
using UnityEngine;

namespace CodeRebirth.src.Content.DevTools
{
    public partial class HologramCopy : MonoBehaviour
    {
        public GameObject HologramObject { get; private set; }

        public void SetUpHologram(GameObject original)
        {
            HologramObject = Instantiate(original, Vector3.zero, Quaternion.identity);
            HologramObject.name = HologramObject.name + " - HologramCopy";
            foreach (Component c in HologramObject.GetComponentsInChildren<Component>())
            {
                if (c is Transform || c is MeshFilter || c is Renderer) continue;
                DestroyImmediate(c);
            }
            HologramObject.SetActive(false);
        }
    }
}
