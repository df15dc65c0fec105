// Stand-in for the UniversalRadar mod (not the mod itself): the moon's terrain is copied for the
// radar map and the copy is stripped of everything but its model. Components are removed in their
// order on the object: a collider another component requires (DawnLib's DawnSurface requires its
// MeshCollider) is refused ("Can't remove MeshCollider because DawnSurface depends on it") and
// stays on the copy.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UniversalRadar.Patches
{
    public static partial class RadarContourPatches
    {
        public static HashSet<Type> keepTypes = new HashSet<Type> { typeof(MeshFilter), typeof(MeshRenderer) };
        public static HashSet<Type> disableTypes = new HashSet<Type> { typeof(Light) };

        public static void CleanComponents(GameObject obj)
        {
            foreach (Component component in obj.GetComponents<Component>())
            {
                if (component == null || component is Transform) continue;
                Type type = component.GetType();
                if (keepTypes.Contains(type)) continue;
                if (disableTypes.Contains(type))
                {
                    if (component is Behaviour behaviour) behaviour.enabled = false;
                    continue;
                }
                Object.DestroyImmediate(component);
            }
        }
    }
}
