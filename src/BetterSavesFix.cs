using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LCBetterSaves pose un postfixe sur le MenuManager ; ce filtre ne le laisse s'exécuter
    // que si le panneau des fichiers du menu hôte est présent dans la scène.
    internal static class BetterSavesFix
    {
        private const string FilesPanel = "Canvas/MenuContainer/LobbyHostSettings/FilesPanel";

        /// <summary>
        /// Returns false and patches nothing when LCBetterSaves or its Postfix(MenuManager) cannot
        /// be found.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("LCBetterSaves.Plugin");
            MethodInfo pose = t == null ? null
                : AccessTools.Method(t, "Postfix", new Type[] { typeof(MenuManager) });
            if (pose == null)
                return false;
            h.Patch(pose, prefix: new HarmonyMethod(typeof(BetterSavesFix), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Returning false skips the LCBetterSaves postfix, so it only runs while the host files
        /// panel exists.
        /// </summary>
        private static bool Prefix()
        {
            // GameObject.Find ne trouve que les objets actifs
            return GameObject.Find(FilesPanel) != null;
        }
    }
}
