// Stand-in for the CullFactory mod (not the mod itself): while its culling runs, the interior's LOD
// groups switch to their lower levels ten times farther (every height divided by 10, no lower than
// 0.001) and get their own levels back afterwards. The small heights of Mones' Attic and Basement
// groups all land on 0.001: the levels are no longer in strictly decreasing order and SetLODs
// refuses them (an error per group, LOD culling left as it was).
using System.Collections.Generic;
using UnityEngine;

namespace CullFactory.Behaviours.CullingMethods
{
    public class CullingMethod : MonoBehaviour
    {
        private readonly Dictionary<LODGroup, LOD[]> originalLODs = new Dictionary<LODGroup, LOD[]>();

        private void OnEnable()
        {
            DisableInteriorLODCulling();
        }

        private void OnDisable()
        {
            RestoreInteriorLODCulling();
        }

        private void DisableInteriorLODCulling()
        {
            foreach (LODGroup group in FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
            {
                LOD[] lods = group.GetLODs();
                originalLODs[group] = group.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                    lods[i].screenRelativeTransitionHeight = Mathf.Max(0.001f, lods[i].screenRelativeTransitionHeight / 10f);
                group.SetLODs(lods);
            }
        }

        private void RestoreInteriorLODCulling()
        {
            foreach (KeyValuePair<LODGroup, LOD[]> entry in originalLODs)
                if (entry.Key != null) entry.Key.SetLODs(entry.Value);
            originalLODs.Clear();
        }
    }
}
