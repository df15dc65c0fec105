using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  Creepy Doll : AssignMaterial est sauté (résultat 0) quand le
    //  renderer est un VFXRenderer, dont le matériau ne peut pas être
    //  changé (« not allowed to set the material of a VFXRenderer »).
    // ================================================================
    internal static class CreepyDollVfxFix
    {
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("Y4NGZCreepyDoll.Plugin");
            var m = t == null ? null :
                AccessTools.Method(t, "AssignMaterial");
            if (m == null) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(CreepyDollVfxFix), "Avant"));
            return true;
        }

        private static bool Avant(Renderer renderer, ref int __result)
        {
            // The renderer is matched by type name, so no reference to the VFX assembly is needed.
            // Types with other names are not matched.
            if (renderer == null || renderer.GetType().Name != "VFXRenderer") return true;
            // The caller receives 0 in place of the original method's result.
            __result = 0;
            if (!_dit)
            {
                _dit = true;
                Plugin.Log.LogInfo("Creepy Doll : l'effet visuel VFX « " + renderer.name
                    + " » garde son matériau pendant la réparation visuelle (avant : « not allowed to set the material of a VFXRenderer »).");
            }
            // AssignMaterial is skipped only for VFXRenderer; every other renderer goes through
            // it.
            return false;
        }
    }
}
