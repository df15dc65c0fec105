using System;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Ship Windows : la fenêtre au sol du vaisseau est marquée « toujours débloquée » chez ce
    /// joueur, quel que soit son fichier de réglages. Si le registre des fenêtres de Ship Windows
    /// n'est pas encore rempli, on réessaie chaque seconde pendant 30 secondes.
    /// </summary>
    internal static class ShipWindowsFloorLockFix
    {
        /// <summary>
        /// Matched against windowName, ignoring case.
        /// </summary>
        internal static string WindowName = "Floor Window";

        /// <summary>
        /// Returns true once Ship Windows is present, even if the lock is still pending in the
        /// retry.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type sw = TypeIndex.Find("ShipWindows.ShipWindows");
            if (sw == null || AccessTools.Field(sw, "windowRegistry") == null)
            {
                return false;
            }
            if (!Lock(sw) && Plugin.Instance != null)
            {
                // The coroutine needs the plugin's MonoBehaviour; without one, no retry happens.
                Plugin.Instance.StartCoroutine(Retry(sw));
            }
            return true;
        }

        private static IEnumerator Retry(Type sw)
        {
            // Une tentative par seconde, le temps que Ship Windows remplisse son registre.
            for (int i = 0; i < 30; i++)
            {
                yield return new WaitForSeconds(1f);
                if (Lock(sw))
                {
                    yield break;
                }
            }
            Plugin.Log.LogWarning("ShipWindows : fenêtre « " + WindowName + " » introuvable dans sa liste ; pas verrouillée.");
        }

        /// <summary>
        /// Returning true ends the retries, both on success and after an exception, which is
        /// logged. False is returned only when the registry is not ready or the window is not
        /// listed.
        /// </summary>
        private static bool Lock(Type sw)
        {
            try
            {
                object reg = AccessTools.Field(sw, "windowRegistry").GetValue(null);
                IEnumerable windows = reg != null
                    ? Traverse.Create(reg).Property("Windows").GetValue() as IEnumerable
                    : null;
                if (windows == null)
                {
                    return false; // registre pas encore rempli
                }
                foreach (object w in windows)
                {
                    if (!string.Equals(Traverse.Create(w).Field("windowName").GetValue() as string,
                        WindowName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The earlier value is read only for the log line.
                    bool before = (bool)Traverse.Create(w).Field("alwaysUnlocked").GetValue();
                    Traverse.Create(w).Field("alwaysUnlocked").SetValue(true);
                    Plugin.Log.LogInfo("ShipWindows : fenêtre au sol verrouillée « toujours présente » "
                        + "chez ce joueur (son fichier de réglages disait "
                        + before.ToString() + ").");
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ShipWindows : fenêtre au sol pas verrouillée (" + e.GetType().Name + ").");
                return true;
            }
            return false;
        }
    }
}
