// Stand-in for the Y4NGZUpgrades mod (not the mod itself): the purchase menu's preview, a copy of
// the player stripped down to what renders it. Components are removed in their order on the
// object, so one that another component requires is refused by Unity and stays on the copy.
using UnityEngine;

namespace Y4NGZUpgrades.Gui
{
    public static partial class PurchaseMenu
    {
        public static void StripCloneToRenderComponents(GameObject clone)
        {
            foreach (Component c in clone.GetComponentsInChildren<Component>(true))
            {
                if (c is Transform || c is SkinnedMeshRenderer || c is MeshRenderer || c is MeshFilter) continue;
                Object.DestroyImmediate(c);
            }
        }
    }
}
