/*
 * Counts how often each NavMeshSurface runs AddData and, at selected counts, logs its full
 * hierarchy path, scene, agent type and position. Apply looks up the surface type by name and
 * installs a postfix, which keeps a counter for each instance ID. Logging stops after forty lines,
 * errors included.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Diagnostic : sol de navigation (NavMeshSurface) remis en place plusieurs fois,
    // signe qu'il bouge ; on note son chemin, son profil d'agent et sa position.
    internal static class NavSurfaceMoveDiagnostic
    {
        private static int _lines;
        /// <summary>
        /// Instance ID to the number of AddData calls seen; entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, int> Count = new Dictionary<int, int>();

        internal static bool Apply(Harmony h)
        {
            Type tt = TypeIndex.Find("Unity.AI.Navigation.NavMeshSurface");
            MethodInfo addData = tt != null ? AccessTools.Method(tt, "AddData") : null;
            if (addData == null) return false;
            h.Patch(addData, postfix: new HarmonyMethod(typeof(NavSurfaceMoveDiagnostic), "Postfix"));
            return true;
        }

        private static void Postfix(MonoBehaviour __instance)
        {
            try
            {
                if (__instance == null || _lines >= 40) return;
                int id = __instance.GetInstanceID();
                int n;
                // TryGetValue leaves n at 0 for a new ID, so the first call stores 1.
                Count.TryGetValue(id, out n);
                Count[id] = ++n;
                // Logs only on the 1st, 3rd, 30th and 300th call; e.g. the 2nd and the 31st are
                // silent.
                if (n != 1 && n != 3 && n != 30 && n != 300) return;

                _lines++;
                Transform t = __instance.transform;
                string chemin = t.name;
                // Walks every parent with no limit, unlike the depth-capped paths elsewhere.
                for (Transform p = t.parent; p != null; p = p.parent) chemin = p.name + "/" + chemin;
                // Read through Traverse because the instance is typed here as MonoBehaviour.
                int agent = Traverse.Create(__instance).Property("agentTypeID").GetValue<int>();
                Plugin.Log.LogInfo("Diagnostic sol de navigation : « " + chemin + " » (scène "
                    + __instance.gameObject.scene.name + ", profil d'agent " + agent
                    + ") remis en place " + n + " fois" + (n > 1 ? " : il BOUGE (chaque mouvement retire puis remet ce sol ; agents posés dessus recréés hors du maillage)" : "")
                    + ", position " + t.position.ToString("F1") + ".");
            }
            catch (Exception e) { if (_lines++ < 40) Plugin.Log.LogWarning("NavSurfaceMoveDiagnostic : " + e.Message); }
        }
    }
}
