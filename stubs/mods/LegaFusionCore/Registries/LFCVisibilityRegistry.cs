// Stand-in for the LegaFusionCore mod (not the mod itself): its registry of objects it hides on
// purpose (e.g. a player carried by a Demogorgon).
using System.Collections.Generic;
using UnityEngine;

namespace LegaFusionCore.Registries
{
    public static partial class LFCVisibilityRegistry
    {
        public static readonly HashSet<GameObject> Hidden = new HashSet<GameObject>();

        public static bool IsHidden(GameObject go) => go != null && Hidden.Contains(go);
    }
}
