using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Gel à l'atterrissage (LethalCCTV / Y4NGZCore) : PlacementPackCatalog.FindPackFiles fouillait
    // tout le dossier des plugins à la recherche des packs de placement, une fois par salle. Une liste
    // lue sur le disque est rendue pendant 30 s à la place ; une copie est donnée à chaque fois, pour
    // qu'un appelant qui la modifie ne modifie pas la liste gardée.
    internal static class Y4ngzPlacementScanCache
    {
        private const float KeepSeconds = 30f;
        private static string[] _files;
        private static float _at;
        private static int _hits;

        internal static bool Apply(Harmony h)
        {
            Type catalog = TypeIndex.Find("Y4NGZCompany.Facility.Interior.Placement.PlacementPackCatalog");
            MethodInfo find = catalog == null ? null : AccessTools.Method(catalog, "FindPackFiles");
            if (find == null)
            {
                return false;
            }
            h.Patch(find,
                prefix: new HarmonyMethod(typeof(Y4ngzPlacementScanCache), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(Y4ngzPlacementScanCache), nameof(Postfix)));
            return true;
        }

        // __state is true when the answer came from the cache, so the postfix keeps its timestamp.
        private static bool Prefix(ref string[] __result, out bool __state)
        {
            __state = false;
            if (_files != null && Time.realtimeSinceStartup - _at < KeepSeconds)
            {
                __result = (string[])_files.Clone();
                __state = true;
                if (++_hits == 1)
                {
                    Plugin.Log.LogInfo("Y4NGZ : liste des packs de placement reprise de la mémoire (" + _files.Length + " fichier(s)) ; le dossier des mods est refouillé au plus toutes les " + KeepSeconds + " s.");
                }
                return false;
            }
            return true;
        }

        private static void Postfix(string[] __result, bool __state)
        {
            if (__state)
            {
                return;
            }
            // An empty list is kept too.
            _files = (string[])__result.Clone();
            _at = Time.realtimeSinceStartup;
        }
    }
}
