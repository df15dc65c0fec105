// Stand-in for the Chameleon mod (not the mod itself): gives the interior's steel doors the
// material of the interior, recognising each door by its model's name. A door object without a
// model (mesh) throws on its name and stops the whole pass: the doors after it keep the wrong
// material.
using UnityEngine;

namespace Chameleon.Overrides
{
    public static partial class DoorMaterialsFixer
    {
        public static Material doorMaterial;

        public static void Apply()
        {
            foreach (MeshRenderer renderer in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (!renderer.gameObject.name.StartsWith("SteelDoor")) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter.sharedMesh.name == "SteelDoor") renderer.sharedMaterial = doorMaterial;
            }
        }
    }
}
